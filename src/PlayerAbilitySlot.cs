/*
 * Drives one ability slot button, primary or secondary. It slides the slot between a hidden and a
 * visible anchored position, shows the chosen ability's icon and hover info, and opens the
 * selection popup on click. While the slot is empty and some owned, selectable, unassigned ability
 * exists, it pulses the slot frame. Global events are subscribed in OnEnable and removed in
 * OnDisable, and each handler feeds back into Refresh, SyncVisibility or RefreshEmptySlotPulse.
 * Awake hides the slot, then Start reveals it after startMoveDelay if player data allows, and the
 * isVisible, isHovered and isAbilitySelectionOpen flags gate both clicks and the pulse.
 */
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils;
using Utils.Extensions;
using Utils.PlayerAbilities;

public class PlayerAbilitySlot : DefaultButton
{
    /// <summary>
    /// Ability shown in this slot, where None means empty. Refresh overwrites it from the saved
    /// selection whenever player data exists.
    /// </summary>
    public PlayerAbilityType type;

    public Image icon;
    public GameObject addAbilityOBJ;

    public GameObject infoParent;

    public GameObject tutorialObject;
    public TextMeshProUGUI tutorialText;
    public RectTransform fingerIcon;

    public TextMeshProUGUI nameText;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI cooldownText;
    /// <summary>
    /// Decides which saved selection this slot reads and writes and which tutorial step it marks.
    /// It also decides whether the slot needs the secondary slot unlocked before it can show.
    /// </summary>
    [SerializeField] private PlayerAbilitySlotType slotType;
    /// <summary>
    /// Optional transform to scale for the empty-slot pulse. When unset, Awake falls back to the
    /// slot's own transform.
    /// </summary>
    [SerializeField] private Transform pulseFrameReference;

    public float moveDuration = .25f;
    public float startMoveDelay = .75f;
    /// <summary>
    /// Anchored position when shown. An animated Show jumps to hiddenPosition and tweens to this
    /// over moveDuration.
    /// </summary>
    [SerializeField] private Vector2 visiblePosition = new Vector2(-74f, 0f);
    [SerializeField] private Vector2 hiddenPosition = Vector2.zero;
    /// <summary>
    /// Multiplier on the frame's base scale at the pulse peak. With 1.08 and a base of 1, the frame
    /// yoyos between 1 and 1.08, taking 0.55 seconds each way.
    /// </summary>
    [SerializeField] private float emptySlotPulseScale = 1.08f;
    [SerializeField] private float emptySlotPulseDuration = 0.55f;

    private RectTransform slotRectTransform;
    private CanvasGroup slotCanvasGroup;
    private Transform emptySlotPulseFrame;
    private Tween emptySlotPulseTween;
    /// <summary>
    /// Set in Start so OnEnable can tell the first enable, where Start handles showing, from later
    /// re-enables.
    /// </summary>
    private bool started;
    private bool isVisible;
    private bool isHovered;
    private bool isAbilitySelectionOpen;
    /// <summary>
    /// Scale captured in Awake and restored whenever the pulse stops, so a yoyo killed mid-way
    /// never leaves the frame enlarged.
    /// </summary>
    private Vector3 emptySlotPulseFrameBaseScale = Vector3.one;

    public PlayerAbilitySlotType SlotType => slotType;

    private void Awake()
    {
        slotRectTransform = GetComponent<RectTransform>();
        // Show and Hide toggle interactable and blocksRaycasts on this group, so one is added if
        // the object lacks it.
        slotCanvasGroup = GetComponent<CanvasGroup>();
        if (slotCanvasGroup == null)
        {
            slotCanvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        emptySlotPulseFrame = pulseFrameReference != null ? pulseFrameReference : transform;
        emptySlotPulseFrameBaseScale = emptySlotPulseFrame.localScale;

        // Starts hidden and non-interactive, and Start then decides whether to reveal it.
        Hide();
        SetInfoVisible(false);
    }

    private void Start()
    {
        started = true;
        // Both arguments come from ShouldShowSlot. If the slot should show, it animates in after
        // startMoveDelay; otherwise Hide runs.
        SyncVisibility(ShouldShowSlot(), ShouldShowSlot(), startMoveDelay);
    }

    public override void OnEnable()
    {
        base.OnEnable();
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected += OnAbilitySlotSelected;
        GameEvents.PlayerAbilityEvents.AbilityUnlocked += OnAbilityUnlocked;
        GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked += OnSecondarySlotUnlocked;
        GameEvents.VisualEvents.PopupClosed += OnPopupClosed;
        GameEvents.SettingsEvents.LanguageChanged += OnLanguageChanged;
        // On re-enable the slot snaps to its correct state without animation. On the first enable
        // Start has not run yet and does this itself.
        if (started)
        {
            SyncVisibility(ShouldShowSlot(), false);
        }
    }

    private void OnDisable()
    {
        // Kills the slide tweens and the pulse and clears the hover and popup flags, so a
        // re-enabled slot starts without a stale pulse or open info.
        KillTween();
        StopEmptySlotPulse();
        isHovered = false;
        isAbilitySelectionOpen = false;
        SetInfoVisible(false);
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected -= OnAbilitySlotSelected;
        GameEvents.PlayerAbilityEvents.AbilityUnlocked -= OnAbilityUnlocked;
        GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked -= OnSecondarySlotUnlocked;
        GameEvents.VisualEvents.PopupClosed -= OnPopupClosed;
        GameEvents.SettingsEvents.LanguageChanged -= OnLanguageChanged;
    }

    public void OnLanguageChanged()
    {
        SetTutorialText();
    }

    public void SetTutorialText()
    {
        // On Steam Deck, the _Deck suffix selects a separate localisation key for the tutorial
        // text.
        string deckSuffix = SteamDeckPopupScaleUtility.IsRunningOnSteamDeck() ? "_Deck" : "";
        tutorialText.text = LocalizationManager.GetString(Table.UI, "Tutorial_AbilitySelection" + deckSuffix);
    }

    private bool ShouldShowSlot()
    {
        // Missing player data or a missing ability list counts as no abilities, which hides the
        // slot.
        bool hasAbilities = StateManager.PlayerData?.PlayerAbilities != null && StateManager.PlayerData.PlayerAbilities.Count > 0;
        if (slotType != PlayerAbilitySlotType.Secondary) return hasAbilities;

        // A secondary slot also needs the secondary slot unlocked.
        return hasAbilities && PlayerAbilityExtension.HasSecondarySlot();
    }

    public void Assign(PlayerAbilityType type)
    {
        // When SelectAbility returns false, the type, tutorials and visuals are left untouched.
        if (!PlayerAbilityExtension.SelectAbility(type, slotType)) return;

        this.type = type;

        // Assigning marks the matching tutorial step done so ControlAbilitySelectionTutorials
        // stops showing it. The Contains checks keep the list free of duplicates.
        if (slotType == PlayerAbilitySlotType.Primary && !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.AbilitySelection1))
        {
            StateManager.PlayerData.PlayerTutorials.Add(TutorialType.AbilitySelection1);
        }
        else if (slotType == PlayerAbilitySlotType.Secondary && !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.AbilitySelection2))
        {
            StateManager.PlayerData.PlayerTutorials.Add(TutorialType.AbilitySelection2);
        }

        // Refresh re-reads the selection from player data, so type ends as whatever
        // GetSelectedAbility reports.
        Refresh();
    }

    public override void OnClick()
    {
        // Clicks on a hidden slot are ignored, matching the canvas group that Hide makes
        // non-interactive.
        if (!isVisible) return;
        StopEmptySlotPulse();
        base.OnClick();
        SetInfoVisible(false);
        OnAbilitySlotClick();
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        isHovered = true;
        StopEmptySlotPulse();
        base.OnPointerEnter(eventData);
        FillInfo();
        // The info panel opens only for a visible slot holding an ability whose definition exists,
        // so empty slots show nothing on hover.
        SetInfoVisible(HasSelectedAbility());
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        isHovered = false;
        base.OnPointerExit(eventData);
        SetInfoVisible(false);
        // Leaving the slot may restart the pulse that entering stopped.
        RefreshEmptySlotPulse();
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
    }

    /// <summary>
    /// Step 1 shows on an empty primary slot once at least one ability is owned and step 1 is
    /// unfinished. Step 2 shows on an empty secondary slot once the primary is filled, two
    /// abilities are owned and step 2 is unfinished. The finger icon bobs 8 units up and back every
    /// 0.25 seconds, looping indefinitely.
    /// </summary>
    public void ControlAbilitySelectionTutorials()
    {
        // First Tutorial
        if (slotType == PlayerAbilitySlotType.Primary && StateManager.PlayerData.PlayerAbilities.Count >= 1 && type == PlayerAbilityType.None && !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.AbilitySelection1))
        {
            SetTutorialText();
            tutorialObject.SetActive(true);
            fingerIcon.DOAnchorPosY(fingerIcon.anchoredPosition.y + 8, 0.25f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutCubic);
        }
        // Second Tutorial
        else if (slotType == PlayerAbilitySlotType.Secondary && PlayerAbilityExtension.GetSelectedAbility(PlayerAbilitySlotType.Primary) != PlayerAbilityType.None && StateManager.PlayerData.PlayerAbilities.Count >= 2
            && type == PlayerAbilityType.None && !StateManager.PlayerData.PlayerTutorials.Contains(TutorialType.AbilitySelection2))
        {
            SetTutorialText();
            tutorialObject.SetActive(true);
            fingerIcon.DOAnchorPosY(fingerIcon.anchoredPosition.y + 8, 0.25f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutCubic);
        }
    }

    public void OnAbilitySlotClick()
    {
        if (!isVisible) return;

        // The tutorial hint is dismissed on every click on a visible slot, even when the popup is
        // already open.
        tutorialObject.SetActive(false);

        // Opens the popup only if none exists yet. isAbilitySelectionOpen then suppresses the
        // pulse until a selection or a PopupClosed event clears it.
        if (Viewers.IsNull(ViewerType.PlayerAbilitySelectionPopup))
        {
            isAbilitySelectionOpen = true;
            StopEmptySlotPulse();
            Viewers.Popups.PlayerAbilitySelectionPopup().Show(this);
        }
    }

    /// <summary>
    /// Every slot receives this event, but only the matching slot takes the new type. All slots
    /// re-check their pulse, because the pick may have used up the last available ability.
    /// </summary>
    private void OnAbilitySlotSelected(PlayerAbilitySlotType slotType, PlayerAbilityType type)
    {
        if (slotType == this.slotType)
        {
            this.type = type;
            isAbilitySelectionOpen = false;
            Refresh();
        }

        RefreshEmptySlotPulse();
    }

    private void OnAbilityUnlocked(PlayerAbilityType type)
    {
        // Animates only when the slot is currently hidden. An already visible slot snaps in place
        // and refreshes instead of sliding again.
        SyncVisibility(ShouldShowSlot(), !isVisible);
        RefreshEmptySlotPulse();
    }

    private void OnSecondarySlotUnlocked()
    {
        // Only secondary slots react, and they always slide in when ShouldShowSlot now allows it.
        if (slotType == PlayerAbilitySlotType.Secondary)
        {
            SyncVisibility(ShouldShowSlot(), true);
            RefreshEmptySlotPulse();
        }
    }

    private void Refresh()
    {
        if (StateManager.PlayerData != null)
        {
            // The saved selection is the source of truth, and without player data the current type
            // field is kept.
            type = PlayerAbilityExtension.GetSelectedAbility(slotType);
        }

        Sprite sp = type.GetIcon();
        // A type with no icon sprite counts as empty, which hides the icon and reveals the
        // add-ability marker.
        bool hasType = sp != null;

        if (icon != null)
        {
            icon.enabled = hasType;
            icon.sprite = sp;
            icon.rectTransform.localScale = Vector3.one * type.GetIconSize();
        }

        if (addAbilityOBJ != null)
        {
            // Hidden through CanvasGroup alpha rather than SetActive, so the object stays active
            // but is invisible and unclickable.
            SetObjectVisible(addAbilityOBJ, !hasType);
        }

        FillInfo();
        // Info is refilled but kept closed until a hover opens it.
        SetInfoVisible(false);
        RefreshEmptySlotPulse();
    }

    /// <summary>
    /// Routes to Show with the animation flag and delay, or to Hide, which ignores both.
    /// </summary>
    private void SyncVisibility(bool show, bool animate, float delay = 0f)
    {
        if (show)
        {
            Show(animate, delay);
            return;
        }

        Hide();
    }

    private void Show(bool animate, float delay = 0f)
    {
        isVisible = true;
        slotCanvasGroup.interactable = true;
        slotCanvasGroup.blocksRaycasts = true;
        // Refresh runs before positioning so the icon and type are current before the pulse and
        // tutorial checks use them.
        Refresh();

        if (!animate)
        {
            SetPosition(visiblePosition);
            RefreshEmptySlotPulse();
            ControlAbilitySelectionTutorials();
            return;
        }

        // Kills the running slides and jumps to hiddenPosition, so every animated show starts from
        // the same point.
        KillTween();
        SetPosition(hiddenPosition);

        if (slotRectTransform != null)
        {
            // The pulse and tutorial checks wait for the slide to finish, so they start at the
            // final position.
            slotRectTransform
                .DOAnchorPos(visiblePosition, moveDuration)
                .SetDelay(delay)
                .SetEase(Ease.OutQuad)
                .OnComplete(() =>
                {
                    RefreshEmptySlotPulse();
                    ControlAbilitySelectionTutorials();
                });
            return;
        }

        // When no RectTransform exists, localPosition is tweened instead. Its completion refreshes
        // the pulse but skips the tutorial check.
        transform
            .DOLocalMove(new Vector3(visiblePosition.x, visiblePosition.y, 0f), moveDuration)
            .SetDelay(delay)
            .SetEase(Ease.OutQuad)
            .OnComplete(() => RefreshEmptySlotPulse());
    }

    private void Hide()
    {
        isVisible = false;
        SetInfoVisible(false);
        // Kills any running slide before snapping to hiddenPosition, so an in-flight show cannot
        // move the slot back into view.
        KillTween();
        StopEmptySlotPulse();
        SetPosition(hiddenPosition);

        if (slotCanvasGroup != null)
        {
            slotCanvasGroup.interactable = false;
            slotCanvasGroup.blocksRaycasts = false;
        }
    }

    /// <summary>
    /// Writes anchoredPosition when a RectTransform exists, otherwise localPosition with z set to
    /// 0.
    /// </summary>
    private void SetPosition(Vector2 position)
    {
        if (slotRectTransform != null)
        {
            slotRectTransform.anchoredPosition = position;
            return;
        }

        transform.localPosition = new Vector3(position.x, position.y, 0f);
    }

    private void FillInfo()
    {
        if (!HasSelectedAbility()) return;

        // An ability type without a definition closes the panel instead of filling it.
        if (type.GetAbility() == null)
        {
            SetInfoVisible(false);
            return;
        }

        if (nameText != null)
        {
            nameText.text = type.GetName();
        }

        if (cooldownText != null)
        {
            // The cooldown is formatted with at most one decimal, so 3 shows as 3 and 1.5 as 1.5.
            cooldownText.text = LocalizationManager.GetString(Table.UI, "Cooldown_Seconds").Format(type.GetCooldown().ToString("0.#"));
        }

        if (descriptionText != null)
        {
            descriptionText.text = type.GetDescription();
        }
    }

    /// <summary>
    /// Gates both FillInfo and whether a hover opens the panel.
    /// </summary>
    private bool HasSelectedAbility() => isVisible && type != PlayerAbilityType.None && type.GetAbility() != null;

    private void SetInfoVisible(bool visible)
    {
        if (infoParent != null) infoParent.SetActive(visible);
    }

    private void SetObjectVisible(GameObject targetObject, bool visible)
    {
        CanvasGroup canvasGroup = targetObject.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = targetObject.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }

    private void RefreshEmptySlotPulse()
    {
        if (ShouldPulseEmptySlot())
        {
            StartEmptySlotPulse();
            return;
        }

        StopEmptySlotPulse();
    }

    /// <summary>
    /// Pulses only while the slot is visible, not hovered, has no selection popup open, is empty,
    /// and some ability could still go into it.
    /// </summary>
    private bool ShouldPulseEmptySlot() => isVisible && !isHovered && !isAbilitySelectionOpen && type == PlayerAbilityType.None && HasAvailableAbilityForSlot();

    private void OnPopupClosed(ViewerType viewerType)
    {
        if (viewerType != ViewerType.PlayerAbilitySelectionPopup) return;

        isAbilitySelectionOpen = false;
        RefreshEmptySlotPulse();
    }

    /// <summary>
    /// Scans owned abilities for one that is not None, is selectable and sits in no slot. The first
    /// such ability returns true.
    /// </summary>
    private bool HasAvailableAbilityForSlot()
    {
        if (StateManager.PlayerData?.PlayerAbilities == null) return false;

        for (int i = 0; i < StateManager.PlayerData.PlayerAbilities.Count; i++)
        {
            PlayerAbilityType ability = StateManager.PlayerData.PlayerAbilities[i];
            if (ability == PlayerAbilityType.None) continue;
            if (!ability.IsSelectable()) continue;
            if (PlayerAbilityExtension.IsSelectedInAnySlot(ability)) continue;
            return true;
        }

        return false;
    }

    private void StartEmptySlotPulse()
    {
        // Returns when a pulse is already running, so repeated refreshes never stack tweens.
        if (emptySlotPulseFrame == null || emptySlotPulseTween != null) return;

        // OnKill clears the handle however the tween dies, letting a later StartEmptySlotPulse
        // create a fresh one.
        emptySlotPulseTween = emptySlotPulseFrame
            .DOScale(emptySlotPulseFrameBaseScale * emptySlotPulseScale, emptySlotPulseDuration)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo)
            .OnKill(() => emptySlotPulseTween = null);
    }

    private void StopEmptySlotPulse()
    {
        if (emptySlotPulseTween != null)
        {
            emptySlotPulseTween.Kill();
            emptySlotPulseTween = null;
        }

        if (emptySlotPulseFrame != null)
        {
            // Restores the base scale captured in Awake, because the killed yoyo may have stopped
            // mid-way.
            emptySlotPulseFrame.localScale = emptySlotPulseFrameBaseScale;
        }
    }

    /// <summary>
    /// Kills tweens on both the RectTransform and the transform, covering both movement paths that
    /// Show uses.
    /// </summary>
    private void KillTween()
    {
        if (slotRectTransform != null)
        {
            slotRectTransform.DOKill();
        }

        transform.DOKill();
    }
}
