/*
 * Draws one codex tab as a button: a localized label, a sprite for its state, and a
 * discovered/total badge read from the game's saved data. The owning popup calls Init to wire
 * clicks and then SetState whenever the selection or unlock state changes. While the tab has
 * pending notifications and is unlocked but not selected, the button pulses in scale. Changes to
 * pending notifications arrive through a static event and re-check the pulse. Hovering or clicking
 * clears the tab's pending flag.
 */
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class CodexTabButton : MonoBehaviour, IPointerEnterHandler
{
    [SerializeField] private CodexTab tab;
    [Header("Pulse")]
    [SerializeField] private float pulseScale = 1.04f;
    [SerializeField] private float pulseDuration = 0.25f;
    [SerializeField] private TMP_Text labelText;
    [SerializeField] private TMP_Text badgeText;
    [SerializeField] private Image background;
    [SerializeField] private Sprite defaultSprite;
    [SerializeField] private Sprite selectedSprite;
    [SerializeField] private Sprite lockedSprite;

    private Button button;
    private CodexPopup popup;
    /// <summary>
    /// The looping pulse tween, or null when not pulsing; StopPulse clears it so StartPulse can
    /// tell whether one is already running.
    /// </summary>
    private Tween pulseTween;
    private bool isSelected;
    private bool isUnlocked;

    public CodexTab Tab => tab;

    /// <summary>
    /// The subscription is made here and removed in OnDisable, so an inactive button neither
    /// receives the static event nor keeps pulsing.
    /// </summary>
    private void OnEnable()
    {
        CodexNotificationCenter.PendingChanged += OnPendingChanged;
        RefreshPulse();
    }

    private void OnDisable()
    {
        CodexNotificationCenter.PendingChanged -= OnPendingChanged;
        StopPulse();
    }

    public void Init(CodexPopup owner)
    {
        popup = owner;
        button = GetComponent<Button>();
        // Removing first keeps a repeated Init from registering OnClick twice, which would select
        // the tab twice per click.
        button.onClick.RemoveListener(OnClick);
        button.onClick.AddListener(OnClick);
    }

    public void SetState(bool isSelected, bool isUnlocked)
    {
        this.isSelected = isSelected;
        this.isUnlocked = isUnlocked;

        // SetState may run before Init, so the Button is looked up here as well.
        if (button == null)
        {
            button = GetComponent<Button>();
        }

        if (labelText == null || background == null)
        {
            Debug.LogError($"CodexTabButton on {name} needs label text and background references.");
            // With a reference missing nothing is updated, including interactable and the pulse.
            return;
        }

        button.interactable = isUnlocked;
        background.sprite = GetStateSprite(isSelected, isUnlocked);

        // The enum name is the fallback, e.g. Heroes shows "Heroes" when "CodexTab_Heroes" has no
        // translation.
        labelText.text = CodexText.Get(GetTabKey(tab), tab.ToString());

        if (badgeText != null)
        {
            string badge = GetBadgeText(tab);
            // GetBadgeText returns an empty string for tabs without counts or with no data, and
            // that hides the badge object.
            badgeText.gameObject.SetActive(!string.IsNullOrEmpty(badge));
            badgeText.text = badge;
        }

        RefreshPulse();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        CodexNotificationCenter.ClearPending(tab);
        StopPulse();
    }

    private void OnClick()
    {
        CodexNotificationCenter.ClearPending(tab);
        popup?.SelectTab(tab);
    }

    private void OnPendingChanged(CodexTab changedTab)
    {
        if (changedTab != tab)
        {
            return;
        }

        RefreshPulse();
    }

    private void RefreshPulse()
    {
        // Pulsing is only wanted for an unlocked, unselected tab that still has something pending;
        // every other case stops it.
        if (isSelected || !isUnlocked || !CodexNotificationCenter.HasPending(tab))
        {
            StopPulse();
            return;
        }

        StartPulse();
    }

    private void StartPulse()
    {
        // Guards against stacking a second loop on top of the running one.
        if (pulseTween != null && pulseTween.IsActive())
        {
            return;
        }

        // Yoyo with -1 loops scales to the peak and back forever, e.g. 1 to 1.04 in 0.25 s and
        // back. SetLink ties the tween to this GameObject so it dies with it.
        pulseTween = transform
            .DOScale(Vector3.one * Mathf.Max(1f, pulseScale), Mathf.Max(0.01f, pulseDuration))
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo)
            .SetLink(gameObject);
    }

    private void StopPulse()
    {
        if (pulseTween != null && pulseTween.IsActive())
        {
            pulseTween.Kill();
            pulseTween = null;
        }

        // The scale is reset even with no active tween, so a pulse killed mid-loop never leaves
        // the button enlarged.
        transform.localScale = Vector3.one;
    }

    private Sprite GetStateSprite(bool isSelected, bool isUnlocked)
    {
        // Locked takes precedence over selected; a missing sprite for a state falls through to the
        // next choice.
        if (!isUnlocked && lockedSprite != null)
        {
            return lockedSprite;
        }

        if (isSelected && selectedSprite != null)
        {
            return selectedSprite;
        }

        // With no default sprite the background keeps whatever sprite it already has.
        return defaultSprite != null ? defaultSprite : background.sprite;
    }

    private static string GetTabKey(CodexTab tab)
    {
        switch (tab)
        {
            // Bestiary and Rooms use keys that differ from their enum names; every other tab maps
            // to "CodexTab_" plus its name.
            case CodexTab.Bestiary:
                return "CodexTab_Enemies";
            case CodexTab.Rooms:
                return "CodexTab_Dungeon";
            default:
                return $"CodexTab_{tab}";
        }
    }

    private static string GetBadgeText(CodexTab tab)
    {
        // Each count ignores null entries and None types, so the badge reads e.g. "3/10" when 3 of
        // 10 real entries are discovered.
        switch (tab)
        {
            case CodexTab.Heroes:
                return GetCount(
                    StateManager.HeroesData?.Heroes?.Count(x => x.IsCodexHero() && x.heroType.IsHeroDiscovered()) ?? 0,
                    StateManager.HeroesData?.Heroes?.Count(x => x.IsCodexHero()) ?? 0);
            case CodexTab.Abilities:
                return GetCount(
                    StateManager.PlayerAbilityData?.abilities?.Count(x => x != null && x.type != PlayerAbilityType.None && x.type.IsAbilityDiscovered()) ?? 0,
                    StateManager.PlayerAbilityData?.abilities?.Count(x => x != null && x.type != PlayerAbilityType.None) ?? 0);
            case CodexTab.Bestiary:
                return GetCount(
                    StateManager.EnemyData?.Enemies?.Count(x => x != null && x.type != EnemyType.None && x.type.IsEnemyDiscovered()) ?? 0,
                    StateManager.EnemyData?.Enemies?.Count(x => x != null && x.type != EnemyType.None) ?? 0);
            case CodexTab.Rooms:
                return GetCount(
                    StateManager.DungeonData?.Rooms?.Count(x => x != null && x.type != DungeonRoomType.None && x.type.IsRoomDiscovered()) ?? 0,
                    StateManager.DungeonData?.Rooms?.Count(x => x != null && x.type != DungeonRoomType.None) ?? 0);
            default:
                return string.Empty;
        }
    }

    private static string GetCount(int current, int total)
    {
        // A total of zero, including missing data, gives an empty badge rather than "0/0".
        if (total <= 0)
        {
            return string.Empty;
        }

        return $"{Mathf.Max(0, current)}/{Mathf.Max(0, total)}";
    }
}
