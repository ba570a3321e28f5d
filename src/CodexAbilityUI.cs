/*
 * Renders one codex entry for a player ability and hides its name, description and stat values
 * behind "???" until statistics mark the ability as discovered. Refresh reads the ability's
 * definition and discovery state and passes them to setters for the frame, icon, name, cooldown,
 * damage or summons, area and use count. Each setter skips references that are not assigned.
 * Pointer enter and exit scale the entry around the scale captured in Awake, and disabling the
 * entry kills the tween and snaps it back to that scale.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils.Extensions;
using Utils.PlayerAbilities;

public class CodexAbilityUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private const float HoverScaleMultiplier = 1.05f;
    private const float HoverTweenDuration = 0.12f;
    /// <summary>
    /// Near-black tint that turns the icon into a silhouette while the ability is undiscovered.
    /// </summary>
    private static readonly Color LockedIconColor = new Color32(26, 26, 26, 255);

    [Header("Ability")]
    [SerializeField] private PlayerAbilityType abilityType;
    [SerializeField] private Image frameImage;
    [SerializeField] private Image maskImage;
    [SerializeField] private Sprite lockedFrameSprite;
    [SerializeField] private Sprite unlockedFrameSprite;
    [SerializeField] private Image iconImage;
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text descriptionText;

    [Header("Stats")]
    [SerializeField] private GameObject cooldownObject;
    [SerializeField] private TMP_Text cooldownLabelText;
    [SerializeField] private TMP_Text cooldownValueText;
    [SerializeField] private GameObject totalDamageObject;
    [SerializeField] private TMP_Text totalDamageLabelText;
    [SerializeField] private TMP_Text totalDamageValueText;
    [SerializeField] private GameObject areaObject;
    [SerializeField] private TMP_Text areaLabelText;
    [SerializeField] private TMP_Text areaValueText;
    [SerializeField] private GameObject useCountObject;
    [SerializeField] private TMP_Text useCountLabelText;
    [SerializeField] private TMP_Text useCountValueText;

    /// <summary>
    /// Base scale for the hover tweens. It is captured in Awake so a hover never compounds the
    /// enlarged size.
    /// </summary>
    private Vector3 defaultScale;

    private void Awake()
    {
        defaultScale = transform.localScale;
    }

    private void OnDisable()
    {
        // Without this reset, an entry disabled in mid-hover would stay enlarged when it is shown
        // again.
        transform.DOKill();
        transform.localScale = defaultScale;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Killing the running tween first keeps enter and exit tweens from fighting.
        transform.DOKill();
        transform.DOScale(defaultScale * HoverScaleMultiplier, HoverTweenDuration).SetEase(Ease.OutBack);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        transform.DOKill();
        transform.DOScale(defaultScale, HoverTweenDuration).SetEase(Ease.OutSine);
    }

    public void Init(PlayerAbilityType type)
    {
        abilityType = type;
        Refresh();
    }

    public void Refresh()
    {
        PlayerAbility ability = abilityType.GetAbility();
        // The unlocked state here comes from discovery statistics.
        bool isUnlocked = StatisticsExtension.IsAbilityDiscovered(abilityType);

        SetFrame(isUnlocked);
        SetIcon(ability, isUnlocked);
        SetIdentity(ability, isUnlocked);
        SetCooldown(isUnlocked);
        SetTotalDamage(ability, isUnlocked);
        SetArea(isUnlocked);
        SetUseCount(isUnlocked);
    }

    private void SetFrame(bool isUnlocked)
    {
        Sprite frameSprite = isUnlocked ? unlockedFrameSprite : lockedFrameSprite;
        SetImageSprite(frameImage, frameSprite);
        // The mask receives the same sprite so its shape follows the frame. A null sprite disables
        // both images.
        SetImageSprite(maskImage, frameSprite);
    }

    private static void SetImageSprite(Image image, Sprite sprite)
    {
        if (image == null)
            return;

        image.sprite = sprite;
        image.enabled = sprite != null;
    }

    private void SetIcon(PlayerAbility ability, bool isUnlocked)
    {
        if (iconImage == null)
            return;

        Sprite sprite = ability == null ? null : ability.icon;
        // The icon is hidden when the ability has no definition or no icon. Its scale comes from
        // the ability's iconSize, or 1 when there is no definition.
        iconImage.enabled = sprite != null;
        iconImage.sprite = sprite;
        iconImage.rectTransform.localScale = Vector3.one * (ability == null ? 1f : ability.iconSize);
        // A locked icon keeps its shape but is tinted near-black.
        iconImage.color = isUnlocked ? Color.white : LockedIconColor;
    }

    private void SetIdentity(PlayerAbility ability, bool isUnlocked)
    {
        if (nameText != null)
            nameText.text = isUnlocked ? abilityType.GetName() : "???";

        if (descriptionText != null)
            descriptionText.text = isUnlocked && ability != null ? abilityType.GetDescription() : "???";
    }

    private void SetCooldown(bool isUnlocked)
    {
        SetStat(
            cooldownObject,
            cooldownLabelText,
            cooldownValueText,
            CodexText.GetLabel("AbilityInfo_Cooldown", "Cooldown"),
            isUnlocked ? $"{abilityType.GetCooldown():0.#}s" : "???"
        );
    }

    private void SetTotalDamage(PlayerAbility ability, bool isUnlocked)
    {
        string label = GetTotalDamageLabel(ability);
        string value = isUnlocked ? GetTotalDamageValue(ability) : "???";
        // This row is hidden for locked or missing abilities and for WarHorn, so its "???" value
        // is never actually displayed.
        bool isVisible = isUnlocked && ability != null && ability.type != PlayerAbilityType.WarHorn;

        SetStat(totalDamageObject, totalDamageLabelText, totalDamageValueText, label, value, isVisible);
    }

    private void SetArea(bool isUnlocked)
    {
        float radius = abilityType.GetRadius();
        // Abilities with no positive radius hide the area row entirely.
        bool isVisible = isUnlocked && radius > 0f;
        string value = isVisible ? GetAreaLabel(radius) : "???";

        SetStat(areaObject, areaLabelText, areaValueText, CodexText.GetLabel("AbilityInfo_Area", "Area"), value, isVisible);
    }

    private void SetUseCount(bool isUnlocked)
    {
        SetStat(
            useCountObject,
            useCountLabelText,
            useCountValueText,
            CodexText.GetLabel("AbilityInfo_Uses", "Uses"),
            isUnlocked ? $"{StatisticsExtension.GetAbilityStatistic(abilityType)?.UseCount ?? 0}x" : "???"
        );
    }

    /// <summary>
    /// This toggles the row first and writes the texts only when it is visible, so hidden rows keep
    /// whatever text they had before.
    /// </summary>
    private static void SetStat(GameObject statObject, TMP_Text labelText, TMP_Text valueText, string label, string value, bool isVisible = true)
    {
        if (statObject != null)
            statObject.SetActive(isVisible);

        if (!isVisible)
            return;

        if (labelText != null)
            labelText.text = label;

        if (valueText != null)
            valueText.text = value;
    }

    private static string GetTotalDamageLabel(PlayerAbility ability)
    {
        // Necromancy reuses the damage row, labelled as summons.
        if (ability != null && ability.type == PlayerAbilityType.Necromancy)
            return CodexText.GetLabel("AbilityInfo_Summons", "Summons");

        return CodexText.GetLabel("AbilityInfo_TotalDamage", "Total Damage");
    }

    private static string GetTotalDamageValue(PlayerAbility ability)
    {
        if (ability == null || ability.type == PlayerAbilityType.WarHorn)
            return string.Empty;

        if (ability.type == PlayerAbilityType.Necromancy)
            return ability.type.GetAbilityValueInt(PlayerAbilityValueType.SkeletonCount).ToString();

        // An ability that lacks the Damage upgrade flag or has a power multiplier of zero or less
        // shows an empty value in a visible row.
        if (!Supports(ability, PlayerAbilityUpgradeStat.Damage) || ability.powerMultiplier <= 0f)
            return string.Empty;

        return (StatisticsExtension.GetAbilityStatistic(ability.type)?.TotalDamageDealt ?? 0L).FormatBigNumber();
    }

    /// <summary>
    /// Radius bands: 0.8 gives Small, 1.2 gives Middle and 2 gives Large, with each boundary value
    /// belonging to the smaller band.
    /// </summary>
    private static string GetAreaLabel(float radius)
    {
        if (radius <= 1f)
            return CodexText.Get("AbilityArea_Small", "Small");

        if (radius <= 1.5f)
            return CodexText.Get("AbilityArea_Middle", "Middle");

        return CodexText.Get("AbilityArea_Large", "Large");
    }

    private static bool Supports(PlayerAbility ability, PlayerAbilityUpgradeStat stat)
    {
        // Flags test that requires every bit of stat to be present in supportedUpgradeStats.
        return ability != null && (ability.supportedUpgradeStats & stat) == stat;
    }
}
