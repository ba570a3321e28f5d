/*
 * Fills one hero's codex card from its discovery flag and its statistics, and scales the card up
 * slightly while the pointer is over it. Init sets the hero type and calls Refresh. Refresh reads
 * the discovery flag and the statistic once, then hands them to a chain of setters; each setter
 * fills one section and skips any reference left unassigned. An undiscovered hero gets the locked
 * frame, "???" for name and description, a tinted and frozen avatar, level 0 and damage "0". Each
 * Refresh destroys the previous avatar and spawns a new one. The hover tweens and OnDisable all
 * scale relative to the size captured in Awake.
 */
using DG.Tweening;
using Newtonsoft.Json;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils.Extensions;

public class CodexHeroUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	#region Constants
	/// <summary>
	/// The hover target is defaultScale times this value, so a card at (1,1,1) grows to
	/// (1.05,1.05,1.05) over HoverTweenDuration seconds.
	/// </summary>
	private const float HoverScaleMultiplier = 1.05f;
	private const float HoverTweenDuration = 0.12f;
	#endregion

	#region Private Serialized Fields
	[Header("Hero")]
	[SerializeField] private HeroType heroType;
	[SerializeField] private Image frameImage;
	[SerializeField] private Image maskImage;
	[SerializeField] private Sprite lockedFrameSprite;
	[SerializeField] private Sprite unlockedFrameSprite;
	[SerializeField] private Transform avatarParent;
	[SerializeField] private float avatarScale = 1f;
	[SerializeField] private GameObject lockedAvatarObject;
	[SerializeField] private TMP_Text nameText;
	[SerializeField] private TMP_Text descriptionText;

	[Header("Level")]
	[SerializeField] private TMP_Text levelLabelText;
	[SerializeField] private TMP_Text levelValueText;

	[Header("Damage")]
	[SerializeField] private TMP_Text damageLabelText;
	[SerializeField] private TMP_Text damageValueText;

	[Header("Assignment")]
	[SerializeField] private TMP_Text assignedLabelText;
	[SerializeField] private TMP_Text assignedValueText;

	[Header("Kills")]
	[SerializeField] private GameObject killsObject;
	[SerializeField] private TMP_Text killsLabelText;
	[SerializeField] private TMP_Text killsValueText;
	#endregion

	#region Private Fields
	/// <summary>
	/// This is the instance SetAvatar spawns under avatarParent. ClearAvatar destroys it before a
	/// new one is made, so one Refresh leaves at most one tracked avatar.
	/// </summary>
	private GameObject avatar;
	private Vector3 defaultScale;
	#endregion

	#region Public Properties
	public HeroType HeroType => heroType;
	#endregion

	#region Unity Lifecycle
	private void Awake()
	{
		// The scale is captured before any hover tween runs, so enter, exit and OnDisable all work
		// from the authored size and never from a mid-tween value.
		defaultScale = transform.localScale;
	}

	private void OnDisable()
	{
		// Kills any running hover tween and snaps back, so a card disabled while hovered comes
		// back at its normal size.
		transform.DOKill();
		transform.localScale = defaultScale;
	}
	#endregion

	#region Hover Interaction
	public void OnPointerEnter(PointerEventData eventData)
	{
		// Stopping the running tween first keeps enter and exit from both driving the scale when
		// the pointer crosses the card quickly.
		transform.DOKill();
		transform.DOScale(defaultScale * HoverScaleMultiplier, HoverTweenDuration)
			.SetEase(Ease.OutQuad);
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		transform.DOKill();
		transform.DOScale(defaultScale, HoverTweenDuration)
			.SetEase(Ease.OutSine);
	}
	#endregion

	#region Public Methods
	/// <summary>
	/// A card can instead keep its serialized heroType and call Refresh directly.
	/// </summary>
	public void Init(HeroType type)
	{
		heroType = type;
		Refresh();
	}

	public void Refresh()
	{
		// Both values are read once and shared by the setters below. The statistic may be null,
		// and each setter then shows 0.
		bool isUnlocked = StatisticsExtension.IsHeroDiscovered(heroType);
		HeroStatistic statistic = StatisticsExtension.GetHeroStatistic(heroType);

		SetFrame(isUnlocked);
		SetIdentity(isUnlocked);
		SetAvatar(isUnlocked);
		SetLevel(isUnlocked);
		SetDamage(statistic, isUnlocked);
		// The assigned count and kills are written whether or not the hero is discovered, unlike
		// level and damage.
		SetAssigned(statistic);
		SetKills(statistic);
	}
	#endregion

	#region Private Methods
	private void SetFrame(bool isUnlocked)
	{
		Sprite frameSprite = isUnlocked ? unlockedFrameSprite : lockedFrameSprite;
		SetImageSprite(frameImage, frameSprite);
		SetImageSprite(maskImage, frameSprite);
	}

	private static void SetImageSprite(Image image, Sprite sprite)
	{
		if (image == null)
		{
			return;
		}

		image.sprite = sprite;
		// With no sprite assigned, the image is hidden instead of drawing an empty graphic.
		image.enabled = sprite != null;
	}

	private void SetIdentity(bool isUnlocked)
	{
		HeroData data = GetHeroData();

		if (nameText != null)
		{
			// The name appears only when the hero is discovered and a HeroData entry with a name
			// exists; otherwise the text is "???".
			nameText.text = isUnlocked && data?.name != null
				? data.name.GetLocalizedString()
				: "???";
		}

		if (descriptionText != null)
		{
			descriptionText.text = isUnlocked ? CodexText.Get(GetDescriptionKey(), "???") : "???";
		}
	}

	private void SetAvatar(bool isUnlocked)
	{
		// Removes the tracked avatar and every other child of avatarParent, so repeated Refresh
		// calls never stack avatars.
		ClearAvatar();

		if (avatarParent == null)
		{
			if (lockedAvatarObject != null)
			{
				lockedAvatarObject.SetActive(!isUnlocked);
			}
			return;
		}

		GameObject avatarPrefab = GetHeroData()?.avatar;
		if (avatarPrefab == null)
		{
			if (lockedAvatarObject != null)
			{
				lockedAvatarObject.SetActive(!isUnlocked);
			}
			return;
		}

		// When a prefab exists, the placeholder is hidden even for locked heroes, because the
		// tinted instance stands in for it.
		if (lockedAvatarObject != null)
		{
			lockedAvatarObject.SetActive(false);
		}

		avatar = Instantiate(avatarPrefab, avatarParent);
		// This multiplies the prefab's own scale: a prefab at (2,2,1) with avatarScale 0.5 ends at
		// (1,1,0.5).
		avatar.transform.localScale *= avatarScale;

		// A locked hero shows just the silhouette: tinted, idle animation stopped.
		if (!isUnlocked)
		{
			ApplyLockedAvatarTint(avatar);
			StopAvatarAnimation(avatar);
		}
	}

	// Flat black at ~50% alpha.
	private static void ApplyLockedAvatarTint(GameObject target)
	{
		Color hidden = new Color(0f, 0f, 0f, 0.5019608f);

		// Passing true includes inactive children, so parts switched on later are already tinted.
		// Tinting both SpriteRenderer and Graphic covers sprite-based and UI-based avatars.
		foreach (SpriteRenderer renderer in target.GetComponentsInChildren<SpriteRenderer>(true))
		{
			renderer.color = hidden;
		}

		foreach (Graphic graphic in target.GetComponentsInChildren<Graphic>(true))
		{
			graphic.color = hidden;
		}
	}

	private static void StopAvatarAnimation(GameObject target)
	{
		// Disabling all three animator kinds leaves the avatar on whatever frame it had when it
		// was instantiated.
		foreach (HeroSpriteAnimator animator in target.GetComponentsInChildren<HeroSpriteAnimator>(true))
		{
			animator.enabled = false;
		}

		foreach (SpriteAnimatorUI animator in target.GetComponentsInChildren<SpriteAnimatorUI>(true))
		{
			animator.enabled = false;
		}

		foreach (Animator animator in target.GetComponentsInChildren<Animator>(true))
		{
			animator.enabled = false;
		}
	}

	private void SetLevel(bool isUnlocked)
	{
		if (levelLabelText != null)
		{
			levelLabelText.text = CodexText.GetLabel("Hero_Level", "Level");
		}

		if (levelValueText != null)
		{
			// The player hero is looked up only for a discovered hero; a null result shows level
			// 0.
			PlayerHero playerHero = isUnlocked ? GuildExtension.GetPlayerHero(heroType) : null;
			levelValueText.text = FormatNumber(playerHero?.level ?? 0);
		}
	}

	private void SetDamage(HeroStatistic statistic, bool isUnlocked)
	{
		if (damageLabelText != null)
		{
			damageLabelText.text = CodexText.GetLabel(GetDamageLabelKey(), GetDamageFallback());
		}

		if (damageValueText != null)
		{
			// The Shaman shows boosted damage and every other hero shows dealt damage.
			// GetDamageLabelKey and GetDamageFallback switch the label the same way.
			long damage = heroType == HeroType.Shaman
				? statistic?.TotalDamageBoosted ?? 0
				: statistic?.TotalDamageDealt ?? 0;

			damageValueText.text = isUnlocked ? FormatNumber(damage) : "0";
		}
	}

	private void SetAssigned(HeroStatistic statistic)
	{
		if (assignedLabelText != null)
		{
			assignedLabelText.text = CodexText.GetLabel("Hero_TimesAssignedToParty", "Times Assigned To Party");
		}

		if (assignedValueText != null)
		{
			assignedValueText.text = FormatNumber(statistic?.TimesAssignedToParty ?? 0);
		}
	}

	private void SetKills(HeroStatistic statistic)
	{
		// For the Shaman the kills block is hidden and its texts are left as they were.
		bool showKills = heroType != HeroType.Shaman;

		if (killsObject != null)
		{
			killsObject.SetActive(showKills);
		}

		if (!showKills)
		{
			return;
		}

		if (killsLabelText != null)
		{
			killsLabelText.text = CodexText.GetLabel("Hero_TotalKills", "Total Kills");
		}

		if (killsValueText != null)
		{
			killsValueText.text = FormatNumber(statistic?.TotalKills ?? 0);
		}
	}

	private void ClearAvatar()
	{
		if (avatar != null)
		{
			Destroy(avatar);
			avatar = null;
		}

		if (avatarParent == null)
		{
			return;
		}

		// Every child is removed, including objects that SetAvatar did not create.
		for (int i = avatarParent.childCount - 1; i >= 0; i--)
		{
			Destroy(avatarParent.GetChild(i).gameObject);
		}
	}

	private HeroData GetHeroData()
	{
		// Returns the first non-null entry with this hero type. It returns null when HeroesData or
		// its list is missing or nothing matches. SetIdentity and SetAvatar each call it, so one
		// Refresh scans the list twice.
		return StateManager.HeroesData?.Heroes?.FirstOrDefault(hero => hero != null && hero.heroType == heroType);
	}

	private string GetDescriptionKey()
	{
		// For example, HeroType.Shaman gives "Codex_ShamanDesc".
		return $"Codex_{heroType}Desc";
	}

	private string GetDamageLabelKey()
	{
		return heroType == HeroType.Shaman ? "Hero_TotalDamageBoosted" : "Hero_TotalDamageDealt";
	}

	private string GetDamageFallback()
	{
		return heroType == HeroType.Shaman ? "Total Damage Boosted" : "Total Damage Dealt";
	}

	private static string FormatNumber(long value)
	{
		// Every number on the card passes through here, so all of them share one FormatBigNumber
		// setting.
		return value.FormatBigNumber(2);
	}
	#endregion
}
