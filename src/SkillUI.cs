/*
 * Drives one node of a skill tree: it shows the node's frame, icon and connectors according to its
 * skill's state, and buys the skill when clicked. Start subscribes to the unlock, purchase and
 * coin events, and OnDestroy unsubscribes. Each handler ends up in RefreshVisualState, which picks
 * a frame sprite from the skill's revealed, maxed and purchasable checks and swaps the icon.
 * Buying a skill's first level unlocks or reveals its child nodes and opens the connector toward
 * each one. The node also scales and rotates one target transform for hover, click and reveal
 * feedback, and the skillAnimationTween field ensures only one of these animations runs at a time.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utils.Skills;

public class SkillUI : DefaultButton
{
    /// <summary>
    /// Marks a root node: Init always shows it, reveals its skill and opens its connectors,
    /// whatever state was saved.
    /// </summary>
    public bool isInitial = false;

    [Header("Skill")]
    public SkillTreePopup popup;
    public SkillType type;

    [Space(5)]
    public Image frame;
    public Image icon;
    public Image unknownIcon;
    [SerializeField] private Image mask;
    private Mask iconMask;

    [Header("Tree Data")]
    public Transform connectorParent;
    /// <summary>
    /// Direct children in the tree; null entries are skipped by every loop below.
    /// </summary>
    public List<SkillUI> childSkills;
    
    [Header("Frames")]
    public Sprite unknownFrame;
    public Sprite unknownIconSprite;
    public Sprite insufficientFrame;
    public Sprite canPurchasableFrame;
    public Sprite maxedFrame;
    /// <summary>
    /// Per-shape sprite sets; any sprite left empty in a set falls back to the matching single
    /// sprite field above.
    /// </summary>
    [SerializeField] private SkillFrameSet[] frameSets;

    [Header("Hover Animation")]
    [SerializeField] private Transform hoverBumpTarget;
    [SerializeField] private float hoverBumpScale = 1.045f;
    [SerializeField] private float hoverBumpInDuration = 0.045f;
    [SerializeField] private float hoverBumpOutDuration = 0.075f;

    [Header("Click Animation")]
    [SerializeField] private float clickBumpScale = 0.94f;
    [SerializeField] private float clickRotationAngle = 4f;
    [SerializeField] private float clickBumpInDuration = 0.045f;
    [SerializeField] private float clickBumpOutDuration = 0.075f;

    [Header("Reveal Animation")]
    [SerializeField] private float revealStartScale = 0.82f;
    [SerializeField] private float revealOvershootScale = 1.08f;
    [SerializeField] private float revealPopDuration = 0.12f;
    [SerializeField] private float revealSettleDuration = 0.08f;

    /// <summary>
    /// The icon to show once revealed; captured by CacheRevealedIcon before anything can swap in
    /// the unknown sprite.
    /// </summary>
    private Sprite revealedIconSprite;
    private Vector3 hoverBumpBaseScale = Vector3.one;
    /// <summary>
    /// Resolved lazily on the first SetFrame call. It stays null if no set matches the shape, and
    /// then every frame comes from the fallback sprites.
    /// </summary>
    private SkillFrameSet runtimeFrameSet;
    /// <summary>
    /// Shared by every bump animation, so starting one kills whichever is still playing.
    /// </summary>
    private Tween skillAnimationTween;
    /// <summary>
    /// Resting scale multiplier for the animated transform; GetAnimationBaseScale never lets it go
    /// below 0.1.
    /// </summary>
    [SerializeField, HideInInspector] private float appliedTargetSizeScale = 1f;
    /// <summary>
    /// Mirrors Control: true while the node's children are shown; RefreshVisualState enables the
    /// button from it.
    /// </summary>
    [HideInInspector] public bool isUnlocked = false;

    void Start()
    {
        GameEvents.UpgradeEvents.UnlockSkill += OnUnlock;
        GameEvents.UpgradeEvents.PurchaseSkill += OnPurchase;
        GameEvents.UpgradeEvents.UpdateCoinValue += OnCoinValueUpdate;

        Init();
    }

    public override void OnEnable()
    {
        base.OnEnable();
    }

    /// <summary>
    /// Handlers stay subscribed while the object is disabled, and are only removed here.
    /// </summary>
    void OnDestroy()
    {
        GameEvents.UpgradeEvents.UnlockSkill -= OnUnlock;
        GameEvents.UpgradeEvents.PurchaseSkill -= OnPurchase;
        GameEvents.UpgradeEvents.UpdateCoinValue -= OnCoinValueUpdate;
    }

    private void OnDisable()
    {
        // Snaps the animated transform back to its base scale and rotation, so a node disabled
        // mid-bump does not keep a squashed or rotated look.
        ResetAnimationTarget();
    }

    /// <summary>
    /// Every node handles every unlock event: all of them refresh, the matching node unlocks
    /// itself, and a node that is its parent opens the connector toward it.
    /// </summary>
    public void OnUnlock(SkillType type)
    {
        RefreshVisualState();

        if (this.type == type)
        {
            Unlock();
        }
        else if (HasChildSkill(type))
        {
            OpenConnectorsToChild(type);
        }
    }

    /// <summary>
    /// Shows the node, clears its connectors and plays the reveal pop. Children are only discovered
    /// if the skill is already revealed at this point.
    /// </summary>
    public void Unlock()
    {
        isUnlocked = true;
        ResetConnectors();
        Control(true);
        RefreshVisualState();
        PlayRevealBump();

        if (type.IsRevealed())
        {
            DiscoverChildSkills();
        }

        GameEvents.VisualEvents.UpdateSkillTreeArea?.Invoke();
    }

    /// <summary>
    /// Hides or shows every direct child GameObject and disables or enables the button together
    /// with isUnlocked; passing false is how a locked node disappears.
    /// </summary>
    public void Control(bool val)
    {
        foreach (Transform child in transform)
        {
            child.gameObject.SetActive(val);
        }

        button.enabled = val;
        isUnlocked = val;

        if (val)
        {
            RefreshVisualState();
        }
    }

    /// <summary>
    /// A skill level of 1 right after a purchase means this was the first purchase, which opens the
    /// children; later levels only refresh visuals.
    /// </summary>
    public void OnPurchase(SkillType type)
    {
        RefreshVisualState();

        if (this.type != type)
        {
            return;
        }

        if (type.GetSkillLevel() == 1)
        {
            OpenChildSkills();
        }
    }

    public void OnCoinValueUpdate(CoinType type)
    {
        // Skips the refresh unless this node could change state: it must be revealed, below max
        // level, and its cost must be paid in the coin type that just changed.
        if (!this.type.IsRevealed() || this.type.IsMaxLevel() || type != this.type.GetSkillCost().type)
        {
            return;
        }

        RefreshVisualState();
    }

    /// <summary>
    /// CacheRevealedIcon must run before RefreshVisualState. Otherwise an unrevealed node would
    /// already show the unknown sprite, and that sprite would be cached as its real icon.
    /// </summary>
    public void Init()
    {
        ResolveUnknownIcon();
        CacheRevealedIcon();
        RefreshVisualState();

        if (isInitial)
        {
            Control(true);
            SkillExtension.RevealSkill(type);
            DiscoverChildSkills();
            InitConnectors();
            // A root node returns here, so it never raises UpdateSkillTreeArea from Init.
            return;
        }
        else
        {
            if (!type.IsUnlocked())
            {
                // Not unlocked in the saved state: the node stays hidden until an UnlockSkill
                // event names it.
                Control(false);
            }
            else
            {
                isUnlocked = true;
                RefreshVisualState();

                if (type.IsRevealed())
                {
                    DiscoverChildSkills();
                }

                // Rebuilds connectors from saved state, opening only those toward children that
                // are already unlocked.
                InitConnectors();
            }
        }

        GameEvents.VisualEvents.UpdateSkillTreeArea?.Invoke();
    }

    public void SetFrame()
    {
        // The shape depends only on the skill type, so the frame set lookup is done once and
        // cached.
        SkillFrameShape frameShape = GetFrameShape(type);
        if (runtimeFrameSet == null)
        {
            runtimeFrameSet = GetFrameSet(frameShape);
        }

        Sprite targetFrame;
        // Order sets priority: unrevealed beats maxed, maxed beats purchasable, and anything left
        // counts as insufficient.
        if (!type.IsRevealed())
        {
            targetFrame = GetFrameSprite(runtimeFrameSet, SkillFrameState.Unknown);
        }
        else if (type.IsMaxLevel())
        {
            targetFrame = GetFrameSprite(runtimeFrameSet, SkillFrameState.Maxed);
        }
        else if (type.IsPurchasable())
        {
            targetFrame = GetFrameSprite(runtimeFrameSet, SkillFrameState.Purchasable);
        }
        else
        {
            targetFrame = GetFrameSprite(runtimeFrameSet, SkillFrameState.Insufficient);
        }

        ApplyRuntimeFrame(targetFrame);
    }

    public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        // The bump plays even when the popup is not allowed; the base hover handling only runs
        // when the popup is shown.
        PlayHoverBump();

        if (!CanShowSkillInfoPopup())
        {
            return;
        }

        base.OnPointerEnter(eventData);
        ShowSkillInfoPopup();
    }

    public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        ResetHoverBump();
        base.OnPointerExit(eventData);

        // Closes the info popup on exit only if Viewers currently has one.
        if (!Viewers.IsNull(ViewerType.SkillInfoPopup))
        {
            Viewers.Popups.SkillInfoPopup().Close();
        }
    }

    public override void OnClick()
    {
        // The click bump plays on every click, including on unrevealed or maxed nodes that do
        // nothing further.
        PlayClickBump();

        if (!type.IsRevealed())
        {
            return;
        }

        if (type.IsMaxLevel())
        {
            return;
        }

        base.OnClick();

        // When the skill is not purchasable the locked sound plays, and PurchaseSkill is called in
        // both cases.
        if (!type.IsPurchasable())
        {
            PlaySound(lockedSFX);
        }

        type.PurchaseSkill();
    }

    public bool TryShowSkillInfoPopup()
    {
        if (!CanShowSkillInfoPopup())
        {
            return false;
        }

        ShowSkillInfoPopup();
        return true;
    }

    private bool CanShowSkillInfoPopup()
    {
        if (!type.IsRevealed())
        {
            return false;
        }

        // The popup is also suppressed while the tree viewport is being dragged, so panning across
        // nodes does not open it.
        return popup != null && !popup.IsViewportDragging;
    }

    private void ShowSkillInfoPopup()
    {
        Viewers.Popups.SkillInfoPopup().Show(GetComponent<RectTransform>(), popup.CurrentZoomScale, type);
    }

    public void DiscoverChildSkills()
    {
        for (int i = 0; i < childSkills.Count; i++)
        {
            SkillUI childSkill = childSkills[i];
            // Only children not yet unlocked are discovered; unlocked ones are left alone.
            if (childSkill == null || childSkill.type.IsUnlocked())
            {
                continue;
            }

            childSkill.type.DiscoverSkill();
        }
    }

    public void OpenChildSkills()
    {
        for (int i = 0; i < childSkills.Count; i++)
        {
            SkillUI childSkill = childSkills[i];
            if (childSkill == null)
            {
                continue;
            }

            // Each branch opens the connector. A child is unlocked if it was locked, revealed if
            // it was unlocked but hidden, and otherwise left as it is.
            if (!childSkill.type.IsUnlocked())
            {
                childSkill.type.UnlockSkill();
                OpenConnector(childSkill.GetComponent<RectTransform>());
            }
            else if (!childSkill.type.IsRevealed())
            {
                childSkill.type.RevealSkill();
                OpenConnector(childSkill.GetComponent<RectTransform>());
            }
            else
            {
                OpenConnector(childSkill.GetComponent<RectTransform>());
            }
        }
    }

    public void InitConnectors()
    {
        // All connectors are cleared first, so calling this again does not leave stale lines open.
        ResetConnectors();

        for (int i = 0; i < childSkills.Count; i++)
        {
            SkillUI childSkill = childSkills[i];
            if (childSkill == null || !childSkill.type.IsUnlocked())
            {
                continue;
            }

            OpenConnector(childSkill.GetComponent<RectTransform>());
        }
    }

    public void ResetConnectors()
    {
        if (connectorParent == null)
        {
            return;
        }

        for (int i = 0; i < connectorParent.childCount; i++)
        {
            connectorParent.GetChild(i).gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Picks a connector by the compass direction from this node to the target and activates the
    /// child of connectorParent at that index. Anchored positions are compared directly, so this
    /// only makes sense when both nodes share a parent.
    /// </summary>
    public void OpenConnector(RectTransform skillUI)
    {
        if (skillUI == null || connectorParent == null || connectorParent.childCount == 0)
        {
            return;
        }

        Vector2 direction = (skillUI.anchoredPosition - GetComponent<RectTransform>().anchoredPosition).normalized;
        int directionIndex = GetDirectionIndex(direction);
        // With fewer than eight connector children, directions whose index is past the last child
        // are dropped.
        if (directionIndex < 0 || directionIndex >= connectorParent.childCount)
        {
            return;
        }

        connectorParent.GetChild(directionIndex).gameObject.SetActive(true);
    }

    /// <summary>
    /// Opens connectors only for children whose type matches. A duplicate entry just reactivates
    /// the same connector.
    /// </summary>
    private void OpenConnectorsToChild(SkillType childType)
    {
        for (int i = 0; i < childSkills.Count; i++)
        {
            SkillUI childSkill = childSkills[i];
            if (childSkill != null && childSkill.type == childType)
            {
                OpenConnector(childSkill.GetComponent<RectTransform>());
            }
        }
    }

    private bool HasChildSkill(SkillType childType)
    {
        for (int i = 0; i < childSkills.Count; i++)
        {
            SkillUI childSkill = childSkills[i];
            if (childSkill != null && childSkill.type == childType)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a direction to one of eight 45-degree sectors, counterclockwise from the right. For
    /// example (0, 1) gives 90 degrees, then 90 / 45 = 2, so index 2 (up), and (-1, -1) gives -135,
    /// which becomes 225 and index 5. A zero vector gives an angle of 0, so index 0.
    /// </summary>
    private int GetDirectionIndex(Vector2 dir)
    {
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        // Adding 360 before the modulo turns Atan2's negative angles (-180 to 0) into 180 to 360.
        int index = Mathf.RoundToInt(((angle + 360f) % 360f) / 45f);
        // Angles from 337.5 up to 360 round to 8, one past the last connector. They wrap to 0.
        if (index == 8)
        {
            index = 0;
        }

        return index;
    }

    /// <summary>
    /// Keeps an assigned unknownIcon; otherwise it looks for a direct child named "Unknown" and
    /// uses its Image.
    /// </summary>
    private void ResolveUnknownIcon()
    {
        if (unknownIcon != null)
        {
            return;
        }

        Transform unknownTransform = transform.Find("Unknown");
        if (unknownTransform != null)
        {
            unknownIcon = unknownTransform.GetComponent<Image>();
        }
    }

    /// <summary>
    /// With a serialized mask only its Mask component is fetched. Otherwise it searches
    /// "Target/Mask" and then "Mask" among the children.
    /// </summary>
    private void ResolveMask()
    {
        if (mask != null)
        {
            if (iconMask == null)
            {
                iconMask = mask.GetComponent<Mask>();
            }

            return;
        }

        Transform maskTransform = transform.Find("Target/Mask");
        if (maskTransform == null)
        {
            maskTransform = transform.Find("Mask");
        }

        if (maskTransform != null)
        {
            mask = maskTransform.GetComponent<Image>();
            iconMask = maskTransform.GetComponent<Mask>();
        }
    }

    private void CacheRevealedIcon()
    {
        if (icon == null)
        {
            return;
        }

        // A sprite already set on the icon takes precedence over the icon from the skill's data.
        revealedIconSprite = icon.sprite != null ? icon.sprite : type.GetSkill().icon;
        if (revealedIconSprite != null)
        {
            icon.sprite = revealedIconSprite;
        }
    }

    /// <summary>
    /// Shared refresh used by every event: it resolves the mask, sets the frame, and swaps between
    /// the revealed icon and the unknown sprite. It also re-syncs the button with isUnlocked, so it
    /// never enables a hidden node.
    /// </summary>
    private void RefreshVisualState()
    {
        ResolveMask();
        SetFrame();

        bool isRevealed = type.IsRevealed();

        if (icon != null)
        {
            // The icon object is always shown; an unrevealed node shows unknownIconSprite in it,
            // if one is set.
            icon.gameObject.SetActive(true);

            if (isRevealed)
            {
                if (revealedIconSprite != null)
                {
                    icon.sprite = revealedIconSprite;
                }
            }
            else if (unknownIconSprite != null)
            {
                icon.sprite = unknownIconSprite;
            }
        }

        if (unknownIcon != null)
        {
            unknownIcon.gameObject.SetActive(!isRevealed);

            if (!isRevealed && unknownIconSprite != null)
            {
                unknownIcon.sprite = unknownIconSprite;
            }
        }

        if (button != null)
        {
            button.enabled = isUnlocked;
        }
    }

    private void ApplyRuntimeFrame(Sprite frameSprite)
    {
        // The mask image gets the same sprite as the frame so their shapes match. Both are written
        // only when the sprite differs.
        if (frame != null && frame.sprite != frameSprite)
        {
            frame.sprite = frameSprite;
        }

        if (mask != null && mask.sprite != frameSprite)
        {
            mask.sprite = frameSprite;
        }
    }

    /// <summary>
    /// Falls back from the inherited target to a child named "Target" and then to the frame's
    /// RectTransform, and returns null if none exist.
    /// </summary>
    private RectTransform GetFrameScaleTarget()
    {
        if (target != null)
        {
            return target.rectTransform;
        }

        Transform scaleTarget = transform.Find("Target");
        if (scaleTarget != null)
        {
            return scaleTarget.GetComponent<RectTransform>();
        }

        return frame != null ? frame.rectTransform : null;
    }

    private Sprite GetFrameSprite(SkillFrameSet frameSet, SkillFrameState state)
    {
        switch (state)
        {
            case SkillFrameState.Unknown:
                // Unknown has a three-step fallback: the set's sprite, then this node's
                // unknownFrame, then insufficientFrame.
                return frameSet?.unknownFrame != null ? frameSet.unknownFrame :
                    unknownFrame != null ? unknownFrame : insufficientFrame;
            case SkillFrameState.Insufficient:
                return frameSet?.insufficientFrame != null ? frameSet.insufficientFrame : insufficientFrame;
            case SkillFrameState.Purchasable:
                return frameSet?.canPurchasableFrame != null ? frameSet.canPurchasableFrame : canPurchasableFrame;
            case SkillFrameState.Maxed:
                return frameSet?.maxedFrame != null ? frameSet.maxedFrame : maxedFrame;
            default:
                return insufficientFrame;
        }
    }

    private SkillFrameSet GetFrameSet(SkillFrameShape shape)
    {
        if (frameSets == null)
        {
            return null;
        }

        for (int i = 0; i < frameSets.Length; i++)
        {
            if (frameSets[i] != null && frameSets[i].shape == shape)
            {
                return frameSets[i];
            }
        }

        return null;
    }

    /// <summary>
    /// The first matching check wins, and a type that matches none gets Default.
    /// </summary>
    private static SkillFrameShape GetFrameShape(SkillType skillType)
    {
        if (IsUnlockRoom(skillType))
        {
            return SkillFrameShape.Hexagon;
        }

        if (IsUnlockCoin(skillType))
        {
            return SkillFrameShape.Circle;
        }

        if (IsUnlockHero(skillType) || IsUnlockPartySlot(skillType))
        {
            return SkillFrameShape.Shield;
        }

        if (IsUnlockAbility(skillType))
        {
            return SkillFrameShape.Octagon;
        }

        if (skillType == SkillType.UnlockExpeditions)
        {
            return SkillFrameShape.Star;
        }

        if (skillType == SkillType.SecondaryAbilitySlot || skillType == SkillType.Ending1)
        {
            return SkillFrameShape.Diamond;
        }

        if (skillType == SkillType.Ending2)
        {
            return SkillFrameShape.Gate;
        }

        return SkillFrameShape.Default;
    }

    private static bool IsUnlockHero(SkillType skillType)
    {
        // These range checks compare the enum's underlying integer values, so they depend on how
        // SkillType numbers its members.
        return (int)skillType >= 700 && (int)skillType <= 750;
    }

    private static bool IsUnlockPartySlot(SkillType skillType)
    {
        return (int)skillType >= 500 && (int)skillType <= 530;
    }

    private static bool IsUnlockRoom(SkillType skillType)
    {
        return (int)skillType >= 600 && (int)skillType <= 660;
    }

    private static bool IsUnlockCoin(SkillType skillType)
    {
        return (int)skillType >= 900 && (int)skillType <= 940;
    }

    private static bool IsUnlockAbility(SkillType skillType)
    {
        switch (skillType)
        {
            case SkillType.UnlockAbility_Lightning:
            case SkillType.UnlockAbility_FallenSwords:
            case SkillType.UnlockAbility_ArrowRain:
            case SkillType.UnlockAbility_Tornado:
            case SkillType.UnlockAbility_Meteor:
            case SkillType.UnlockAbility_WarHorn:
            case SkillType.UnlockAbility_Necromancy:
                return true;
            default:
                return false;
        }
    }

    [System.Serializable]
    private class SkillFrameSet
    {
        public SkillFrameShape shape;
        public Sprite unknownFrame;
        public Sprite insufficientFrame;
        public Sprite canPurchasableFrame;
        public Sprite maxedFrame;
        /// <summary>
        /// Inspector-clamped to at least 0.1.
        /// </summary>
        [Min(0.1f)] public float scale = 1f;
    }

    private enum SkillFrameShape
    {
        Default,
        Shield,
        Hexagon,
        Circle,
        Octagon,
        Star,
        Diamond,
        Gate
    }

    private enum SkillFrameState
    {
        Unknown,
        Insufficient,
        Purchasable,
        Maxed
    }

    private void PlayHoverBump()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
        {
            return;
        }

        // The base scale is read fresh on each hover, and any running animation is cut off before
        // the new one starts from it.
        hoverBumpBaseScale = GetAnimationBaseScale();
        ResetAnimationTarget(bumpTarget);

        // With a base scale of 1 this grows to 1.045 in 0.045 s, then eases back to 1 over 0.075
        // s. SetTarget ties the sequence to the transform, so DOKill on it stops this too.
        skillAnimationTween = DOTween.Sequence()
            .SetTarget(bumpTarget)
            .Append(bumpTarget.DOScale(hoverBumpBaseScale * hoverBumpScale, hoverBumpInDuration)
                .SetEase(Ease.OutQuad))
            .Append(bumpTarget.DOScale(hoverBumpBaseScale, hoverBumpOutDuration)
                .SetEase(Ease.InOutSine))
            .OnComplete(() => CompleteAnimation(bumpTarget));
    }

    private void ResetHoverBump()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
        {
            return;
        }

        ResetAnimationTween(bumpTarget);
        // Rotation is cleared right away, because an interrupted click bump may have left the node
        // tilted.
        bumpTarget.localEulerAngles = Vector3.zero;

        skillAnimationTween = bumpTarget.DOScale(GetAnimationBaseScale(), hoverBumpOutDuration)
            .SetEase(Ease.OutQuad)
            .OnComplete(() => CompleteAnimation(bumpTarget));
    }

    private void PlayRevealBump()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
        {
            return;
        }

        Vector3 baseScale = GetAnimationBaseScale();
        ResetAnimationTween(bumpTarget);
        // Starting from 0.82 times the base, it pops to 1.08 in 0.12 s and settles to 1 in 0.08 s.
        bumpTarget.localScale = baseScale * revealStartScale;
        bumpTarget.localEulerAngles = Vector3.zero;

        skillAnimationTween = DOTween.Sequence()
            .SetTarget(bumpTarget)
            .Append(bumpTarget.DOScale(baseScale * revealOvershootScale, revealPopDuration)
                .SetEase(Ease.OutCubic))
            .Append(bumpTarget.DOScale(baseScale, revealSettleDuration)
                .SetEase(Ease.OutSine))
            .OnComplete(() => CompleteAnimation(bumpTarget));
    }

    private void PlayClickBump()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
        {
            return;
        }

        Vector3 baseScale = GetAnimationBaseScale();
        Vector3 baseEuler = Vector3.zero;
        ResetAnimationTween(bumpTarget);
        bumpTarget.localScale = baseScale;
        bumpTarget.localEulerAngles = baseEuler;

        // The first step shrinks to 0.94 while tilting 4 degrees around Z. The second step springs
        // back to base scale and zero rotation with OutBack, which briefly overshoots.
        skillAnimationTween = DOTween.Sequence()
            .SetTarget(bumpTarget)
            .Append(bumpTarget.DOScale(baseScale * clickBumpScale, clickBumpInDuration)
                .SetEase(Ease.OutQuad))
            .Join(bumpTarget.DOLocalRotate(new Vector3(0f, 0f, clickRotationAngle), clickBumpInDuration)
                .SetEase(Ease.OutQuad))
            .Append(bumpTarget.DOScale(baseScale, clickBumpOutDuration)
                .SetEase(Ease.OutBack))
            .Join(bumpTarget.DOLocalRotate(baseEuler, clickBumpOutDuration)
                .SetEase(Ease.OutBack))
            .OnComplete(() => CompleteAnimation(bumpTarget));
    }

    /// <summary>
    /// All three animations use the first available of: the serialized hoverBumpTarget, the frame,
    /// the icon, or the inherited target.
    /// </summary>
    private Transform GetHoverBumpTarget()
    {
        if (hoverBumpTarget != null)
        {
            return hoverBumpTarget;
        }

        if (frame != null)
        {
            return frame.transform;
        }

        if (icon != null)
        {
            return icon.transform;
        }

        return target != null ? target.transform : null;
    }

    private Vector3 GetAnimationBaseScale()
    {
        // Clamped at 0.1 so a zero or negative serialized value cannot collapse the node.
        return Vector3.one * Mathf.Max(0.1f, appliedTargetSizeScale);
    }

    private void ResetAnimationTarget()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
        {
            return;
        }

        ResetAnimationTarget(bumpTarget);
    }

    private void ResetAnimationTarget(Transform bumpTarget)
    {
        ResetAnimationTween(bumpTarget);
        ApplyBaseAnimationTransform(bumpTarget);
    }

    /// <summary>
    /// Clears the shared tween reference and snaps the transform to its exact base values, removing
    /// any easing error.
    /// </summary>
    private void CompleteAnimation(Transform bumpTarget)
    {
        skillAnimationTween = null;
        ApplyBaseAnimationTransform(bumpTarget);
    }

    private void ApplyBaseAnimationTransform(Transform bumpTarget)
    {
        bumpTarget.localScale = GetAnimationBaseScale();
        bumpTarget.localEulerAngles = Vector3.zero;
    }

    private void ResetAnimationTween(Transform bumpTarget)
    {
        // Both kills are needed: the first stops the tracked tween, and DOKill stops any other
        // tween on the transform.
        skillAnimationTween?.Kill();
        skillAnimationTween = null;
        bumpTarget.DOKill();
    }
}
