/*
 * Shows one node of an ascension tree, mirroring the state stored in AscensionExtension (revealed,
 * unlocked, purchased, purchasable) through frame and mask sprites, icons, button state and
 * connector objects. Start subscribes to unlock, purchase and coin events and then runs Init. Each
 * event handler refreshes the visuals first and then acts only when the event concerns this node
 * or one of its children. OnPurchase unlocks or reveals children through AscensionExtension, and
 * the UnlockNode handler unlocks the matching node and lights its parent's connector toward it.
 * All tweens share one nodeAnimationTween field and one cached base scale, so starting any
 * animation kills the previous one.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utils.Ascension;

public class AscensionNodeUI : DefaultButton
{
    /// <summary>
    /// A root node: Init forces it active, reveals it and discovers its children, whatever unlock
    /// state is stored.
    /// </summary>
    public bool isInitial;

    [Header("Ascension Node")]
    public AscensionTreePopup popup;
    public AscensionNodeType type;

    [Space(5)]
    public Image frame;
    public Image icon;
    public Image unknownIcon;
    [SerializeField] private Image mask;
    private Mask iconMask;

    [Header("Tree Data")]
    public Transform connectorParent;
    /// <summary>
    /// Every loop over this list skips null entries.
    /// </summary>
    public List<AscensionNodeUI> childNodes;

    [Header("Frames")]
    public Sprite unknownFrame;
    public Sprite unknownIconSprite;
    public Sprite insufficientFrame;
    public Sprite canPurchasableFrame;
    public Sprite purchasedFrame;

    [Header("Hover Animation")]
    [SerializeField] private Transform hoverBumpTarget;
    [SerializeField] private float hoverBumpScale = 1.045f;
    [SerializeField] private float hoverBumpInDuration = 0.045f;
    [SerializeField] private float hoverBumpOutDuration = 0.075f;
    [Header("Click Animation")]
    [SerializeField] private float clickBumpScale = 0.94f;
    [SerializeField] private float clickRotationAngle = 4.0f;
    [SerializeField] private float clickBumpInDuration = 0.045f;
    [SerializeField] private float clickBumpOutDuration = 0.075f;
    [Header("Reveal Animation")]
    [SerializeField] private float revealStartScale = 0.82f;
    [SerializeField] private float revealOvershootScale = 1.08f;
    [SerializeField] private float revealPopDuration = 0.12f;
    [SerializeField] private float revealSettleDuration = 0.08f;
    /// <summary>
    /// Cached before the first refresh so the icon can be switched back from unknownIconSprite once
    /// the node is revealed.
    /// </summary>
    private Sprite revealedIconSprite;
    private Vector3 hoverBumpBaseScale = Vector3.one;
    private Tween nodeAnimationTween;
    /// <summary>
    /// Stays null until GetAnimationBaseScale first runs, then stays fixed for the node's lifetime.
    /// </summary>
    private Vector3? animationBaseScale;

    /// <summary>
    /// Dark tint applied while the popup is locked and this node is not purchased.
    /// </summary>
    private static readonly Color LockedIconColor = new Color32( 77,  77,  77, 255);

    [HideInInspector]
    public bool isUnlocked;

    private void Start()
    {
        // Subscribed in Start and removed only in OnDestroy, so disabled nodes still receive these
        // events.
        GameEvents.AscensionEvents.UnlockNode += OnUnlock;
        GameEvents.AscensionEvents.PurchaseNode += OnPurchase;
        GameEvents.UpgradeEvents.UpdateCoinValue += OnCoinValueUpdate;

        Init();
    }

    public override void OnEnable()
    {
        base.OnEnable();
    }


    private void OnDestroy()
    {
        GameEvents.AscensionEvents.UnlockNode -= OnUnlock;
        GameEvents.AscensionEvents.PurchaseNode -= OnPurchase;
        GameEvents.UpgradeEvents.UpdateCoinValue -= OnCoinValueUpdate;

    }

    private void OnDisable()
    {
        // Snaps the target back to rest so a bump cut off by disabling does not leave the node
        // scaled or rotated.
        ResetAnimationTarget();
    }

    /// <summary>
    /// Every node receives every unlock event: all refresh, only the matching node unlocks, and a
    /// parent listing that type in childNodes lights the connector toward it.
    /// </summary>
    public void OnUnlock(AscensionNodeType type)
    {
        RefreshVisualState();
        if (this.type == type)
        {
            Unlock();
            return;
        }

        if (HasChildNode(type))
        {
            OpenConnectorsToChild(type);
        }
    }

    /// <summary>
    /// Connectors are cleared here and not reopened; they come back through OpenChildNodes or the
    /// parent's OpenConnectorsToChild. Children are discovered only if this node is already
    /// revealed.
    /// </summary>
    public void Unlock()
    {
        isUnlocked = true;
        ResetConnectors();
        Control(true);
        RefreshVisualState();
        PlayRevealBump();

        if (AscensionExtension.IsRevealed(type))
        {
            DiscoverChildNodes();
        }

        GameEvents.VisualEvents.UpdateAscensionTreeArea?.Invoke();
    }

    /// <summary>
    /// Switches every direct child GameObject, the button and isUnlocked together. When hiding,
    /// RefreshVisualState is skipped, so frames and icons keep their last state until the node is
    /// shown again.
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
    /// Every node refreshes, but only the purchased node opens its children, and only after storage
    /// confirms the purchase.
    /// </summary>
    public void OnPurchase(AscensionNodeType type)
    {
        RefreshVisualState();
        if (this.type != type)
            return;
        if (AscensionExtension.IsPurchased(type))
        {
            OpenChildNodes();
        }
    }

    /// <summary>
    /// Only a revealed, unpurchased node whose cost uses the changed coin type can switch between
    /// the purchasable and insufficient frames. If the cost is in coin A and coin B changes, it
    /// returns without refreshing.
    /// </summary>
    public void OnCoinValueUpdate(CoinType type)
    {
        if (!AscensionExtension.IsRevealed(this.type))
            return;
        if (AscensionExtension.IsPurchased(this.type))
            return;
        if (type != AscensionExtension.GetNodeCost(this.type).type)
            return;

        RefreshVisualState();
    }


    /// <summary>
    /// Icons are resolved and cached before the first refresh so it has sprites to apply. The
    /// initial-node branch returns before raising the tree-area event. An unlocked non-initial node
    /// sets isUnlocked directly instead of calling Control, so its child objects keep their scene
    /// state.
    /// </summary>
    public void Init()
    {
        ResolveUnknownIcon();
        CacheRevealedIcon();
        RefreshVisualState();

        if (isInitial)
        {
            Control(true);
            AscensionExtension.RevealNode(type);
            DiscoverChildNodes();
            InitConnectors();
            return;
        }

        if (!AscensionExtension.IsUnlocked(type))
        {
            Control(false);
        }
        else
        {
            isUnlocked = true;
            RefreshVisualState();
            if (AscensionExtension.IsRevealed(type))
            {
                DiscoverChildNodes();
            }
            InitConnectors();
        }

        GameEvents.VisualEvents.UpdateAscensionTreeArea?.Invoke();
    }

    /// <summary>
    /// Checks run in priority order: unrevealed, then purchased, then purchasable, then
    /// insufficient. An unrevealed node shows the unknown frame even if it is purchased.
    /// </summary>
    public void SetFrame()
    {
        if (!AscensionExtension.IsRevealed(type))
        {
            ApplyRuntimeFrame(unknownFrame);
            return;
        }

        if (AscensionExtension.IsPurchased(type))
        {
            ApplyRuntimeFrame(purchasedFrame);
            return;
        }

        if (AscensionExtension.IsPurchasable(type))
        {
            ApplyRuntimeFrame(canPurchasableFrame);
            return;
        }

        ApplyRuntimeFrame(insufficientFrame);
    }

    public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        // The hover bump always plays; the base hover handling and the info popup run only when
        // CanShowNodeInfoPopup passes.
        PlayHoverBump();

        if (!CanShowNodeInfoPopup())
            return;

        base.OnPointerEnter(eventData);
        ShowNodeInfoPopup();
    }

    public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        ResetHoverBump();
        base.OnPointerExit(eventData);

        // Closes the info popup whenever the viewer exists, even if another node opened it.
        if (!Viewers.IsNull(ViewerType.AscensionNodeInfoPopup))
            Viewers.Popups.AscensionNodeInfoPopup().Close();
    }

    public override void OnClick()
    {
        // The bump plays on every click. Unrevealed or purchased nodes, or a locked popup, stop
        // before base.OnClick. A node that is not purchasable also plays lockedSFX, and
        // PurchaseNode is still called.
        PlayClickBump();
        if (!AscensionExtension.IsRevealed(type))
            return;
        if (AscensionExtension.IsPurchased(type))
        {
            return;
        }

        if (popup != null && popup.IsLocked)
            return;

        base.OnClick();

        if (!AscensionExtension.IsPurchasable(type))
            PlaySound(lockedSFX);
        AscensionExtension.PurchaseNode(type);
    }

    /// <summary>
    /// Shows the popup outside pointer events and returns false under the same conditions that
    /// block hovering.
    /// </summary>
    public bool TryShowNodeInfoPopup()
    {
        if (!CanShowNodeInfoPopup())
            return false;

        ShowNodeInfoPopup();
        return true;
    }

    private bool CanShowNodeInfoPopup()
    {
        if (!AscensionExtension.IsRevealed(type))
            return false;

        // A popup reference is required because ShowNodeInfoPopup reads popup.CurrentZoomScale;
        // while the viewport is being dragged, nothing is shown.
        return popup != null && !popup.IsViewportDragging;
    }

    private void ShowNodeInfoPopup()
    {
        Viewers.Popups.AscensionNodeInfoPopup().Show(
            GetComponent<RectTransform>(),
            popup.CurrentZoomScale,
            type);
    }

    /// <summary>
    /// Marks children that are not yet unlocked as discovered and leaves unlocked children alone.
    /// </summary>
    public void DiscoverChildNodes()
    {
        for (int i = 0; i < childNodes.Count; i++)
        {
            AscensionNodeUI child = childNodes[i];
            if (child == null)
                continue;

            if (AscensionExtension.IsUnlocked(child.type))
                continue;

            AscensionExtension.DiscoverNode(child.type);
        }
    }

    /// <summary>
    /// A locked child is unlocked and an unlocked but unrevealed child is revealed. Both branches
    /// open the connector toward the child.
    /// </summary>
    public void OpenChildNodes()
    {
        for (int i = 0; i < childNodes.Count; i++)
        {
            AscensionNodeUI child = childNodes[i];
            if (child == null)
                continue;

            if (!AscensionExtension.IsUnlocked(child.type))
            {
                AscensionExtension.UnlockNode(child.type);
                OpenConnector(child.GetComponent<RectTransform>());
            }
            else
            {
                if (!AscensionExtension.IsRevealed(child.type))
                    AscensionExtension.RevealNode(child.type);

                OpenConnector(child.GetComponent<RectTransform>());
            }
        }
    }

    /// <summary>
    /// Rebuilds connectors from stored state by clearing all of them and lighting one per unlocked
    /// child. Children in the same direction share one slot.
    /// </summary>
    public void InitConnectors()
    {
        ResetConnectors();

        for (int i = 0; i < childNodes.Count; i++)
        {
            AscensionNodeUI child = childNodes[i];
            if (child == null)
                continue;

            if (!AscensionExtension.IsUnlocked(child.type))
                continue;

            OpenConnector(child.GetComponent<RectTransform>());
        }
    }

    public void ResetConnectors()
    {
        if (connectorParent == null)
            return;

        for (int i = 0; i < connectorParent.childCount; i++)
        {
            connectorParent.GetChild(i).gameObject.SetActive(false);
        }
    }

    public void OpenConnector(RectTransform nodeUI)
    {
        if (nodeUI == null || connectorParent == null || connectorParent.childCount == 0)
            return;

        // The angle is meaningful only when both nodes share the same parent and anchors, because
        // anchoredPosition is measured relative to them.
        Vector2 dir = (nodeUI.anchoredPosition - GetComponent<RectTransform>().anchoredPosition).normalized;
        int dirIndex = GetDirectionIndex(dir);
        // If a direction's slot is missing because there are fewer connectors than slots, no
        // connector is shown.
        if (dirIndex < 0 || dirIndex >= connectorParent.childCount)
            return;

        connectorParent.GetChild(dirIndex).gameObject.SetActive(true);
    }

    private void OpenConnectorsToChild(AscensionNodeType childType)
    {
        for (int i = 0; i < childNodes.Count; i++)
        {
            AscensionNodeUI child = childNodes[i];
            if (child == null)
                continue;

            if (child.type != childType)
                continue;

            OpenConnector(child.GetComponent<RectTransform>());
        }
    }

    private bool HasChildNode(AscensionNodeType childType)
    {
        for (int i = 0; i < childNodes.Count; i++)
        {
            AscensionNodeUI child = childNodes[i];
            if (child != null && child.type == childType)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Worked example: a child straight above gives atan2 of 90 degrees, (90+360)%360/45 = 2, so
    /// slot 2. A child down-left gives -135, which becomes 225 and slot 5.
    /// </summary>
    private int GetDirectionIndex(Vector2 dir)
    {
        // 여덟 방향 슬롯: Right 시작, CCW 45도 오프셋
        int index = Mathf.RoundToInt((Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 360f) % 360f / 45f);
        // Angles of 337.5 degrees or more round up to 8, which is past the eight slots. They wrap
        // to slot 0, so a nearly-right direction just below the axis uses the right connector.
        if (index == 8)
            index = 0;
        return index;
    }

    /// <summary>
    /// Falls back to a child named "Unknown" only when no Image is assigned.
    /// </summary>
    private void ResolveUnknownIcon()
    {
        if (unknownIcon != null)
            return;

        Transform unknown = transform.Find("Unknown");
        if (unknown != null)
            unknownIcon = unknown.GetComponent<Image>();
    }

    /// <summary>
    /// Looks up "Target/Mask" before "Mask". It runs on every refresh, but the lookup stops once
    /// mask is found.
    /// </summary>
    private void ResolveMask()
    {
        if (mask != null)
        {
            if (iconMask == null)
                iconMask = mask.GetComponent<Mask>();
            return;
        }

        Transform maskTransform = transform.Find("Target/Mask");
        if (maskTransform == null)
            maskTransform = transform.Find("Mask");

        if (maskTransform != null)
        {
            mask = maskTransform.GetComponent<Image>();
            iconMask = maskTransform.GetComponent<Mask>();
        }
    }

    private void CacheRevealedIcon()
    {
        if (icon == null)
            return;

        // Prefers the sprite already on the Image and falls back to the node data's icon. It must
        // run before any refresh swaps in unknownIconSprite, or that sprite would be cached
        // instead.
        revealedIconSprite = icon.sprite != null ? icon.sprite : AscensionExtension.GetNode(type).icon;
        if (revealedIconSprite != null)
            icon.sprite = revealedIconSprite;
    }

    /// <summary>
    /// The icon shows only when the node is unlocked; unknownIcon shows only when it is unlocked
    /// and unrevealed. For example, an unlocked, unrevealed node shows both, with the icon using
    /// unknownIconSprite.
    /// </summary>
    private void RefreshVisualState()
    {
        ResolveMask();

        SetFrame();

        bool isRevealed = AscensionExtension.IsRevealed(type);

        if (icon != null)
        {
            icon.gameObject.SetActive(isUnlocked);
            if (isRevealed)
            {
                if (revealedIconSprite != null)
                    icon.sprite = revealedIconSprite;
            }
            else if (unknownIconSprite != null)
            {
                icon.sprite = unknownIconSprite;
            }
        }

        if (unknownIcon != null)
        {
            unknownIcon.gameObject.SetActive(!isRevealed && isUnlocked);
            if (!isRevealed && unknownIconSprite != null)
                unknownIcon.sprite = unknownIconSprite;
        }

        // Purchased nodes are never treated as locked, so they stay interactable and untinted.
        bool isLocked = popup != null && popup.IsLocked && !AscensionExtension.IsPurchased(type);

        if (button != null)
        {
            button.enabled = isUnlocked;
            button.interactable = !isLocked;
        }

        Color staticIconColor = isLocked ? LockedIconColor : Color.white;

        if (icon != null)
            icon.color = staticIconColor;

        if (unknownIcon != null)
            unknownIcon.color = staticIconColor;
    }

    private void ApplyRuntimeFrame(Sprite frameSprite)
    {
        // Writes only when the sprite differs; the mask receives the same sprite so the masked
        // area follows the frame's shape.
        if (frame != null && frame.sprite != frameSprite)
            frame.sprite = frameSprite;

        if (mask != null && mask.sprite != frameSprite)
            mask.sprite = frameSprite;
    }

    private void PlayHoverBump()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
            return;

        // The base scale is the target's resting scale, not its tweened scale, so repeated
        // hovers do not compound. For example, at a resting scale of 1 the peak is 1.045.
        hoverBumpBaseScale = GetAnimationBaseScale();
        // Kills any running tween and snaps to rest before the new sequence starts from the base
        // scale.
        ResetAnimationTarget(bumpTarget);

        nodeAnimationTween = DOTween.Sequence()
            .SetTarget(bumpTarget)
            .Append(bumpTarget.DOScale(hoverBumpBaseScale * hoverBumpScale, hoverBumpInDuration)
                .SetEase(Ease.OutQuad))
            .Append(bumpTarget.DOScale(hoverBumpBaseScale, hoverBumpOutDuration)
                .SetEase(Ease.InOutSine))
            .OnComplete(() => CompleteAnimation(bumpTarget));
    }

    /// <summary>
    /// Rotation resets at once, but scale eases back to base over hoverBumpOutDuration from
    /// wherever it currently is.
    /// </summary>
    private void ResetHoverBump()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
            return;

        ResetAnimationTween(bumpTarget);
        bumpTarget.localEulerAngles = Vector3.zero;

        nodeAnimationTween = bumpTarget.DOScale(GetAnimationBaseScale(), hoverBumpOutDuration)
            .SetEase(Ease.OutQuad)
            .OnComplete(() => CompleteAnimation(bumpTarget));
    }

    /// <summary>
    /// With a base scale of 1, the node jumps to 0.82, grows to 1.08 in 0.12s, then settles to 1 in
    /// 0.08s.
    /// </summary>
    private void PlayRevealBump()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
            return;

        Vector3 baseScale = GetAnimationBaseScale();
        ResetAnimationTween(bumpTarget);

        bumpTarget.localScale = baseScale * revealStartScale;
        bumpTarget.localEulerAngles = Vector3.zero;

        nodeAnimationTween = DOTween.Sequence()
            .SetTarget(bumpTarget)
            .Append(bumpTarget.DOScale(baseScale * revealOvershootScale, revealPopDuration)
                .SetEase(Ease.OutCubic))
            .Append(bumpTarget.DOScale(baseScale, revealSettleDuration)
                .SetEase(Ease.OutSine))
            .OnComplete(() => CompleteAnimation(bumpTarget));
    }

    /// <summary>
    /// Join runs each rotation alongside the preceding scale step: a shrink to 0.94 with a 4-degree
    /// z tilt over 0.045s, then an OutBack return to base over 0.075s.
    /// </summary>
    private void PlayClickBump()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
            return;

        Vector3 baseScale = GetAnimationBaseScale();
        Vector3 baseRotation = Vector3.zero;

        ResetAnimationTween(bumpTarget);

        bumpTarget.localScale = baseScale;
        bumpTarget.localEulerAngles = baseRotation;

        nodeAnimationTween = DOTween.Sequence()
            .SetTarget(bumpTarget)
            .Append(bumpTarget.DOScale(baseScale * clickBumpScale, clickBumpInDuration)
                .SetEase(Ease.OutQuad))
            .Join(bumpTarget.DOLocalRotate(new Vector3(0, 0, clickRotationAngle), clickBumpInDuration)
                .SetEase(Ease.OutQuad))
            .Append(bumpTarget.DOScale(baseScale, clickBumpOutDuration)
                .SetEase(Ease.OutBack))
            .Join(bumpTarget.DOLocalRotate(baseRotation, clickBumpOutDuration)
                .SetEase(Ease.OutBack))
            .OnComplete(() => CompleteAnimation(bumpTarget));
    }

    /// <summary>
    /// Fallback order is the explicit target, then frame, then icon, then the inherited target.
    /// Base scale is cached from whichever target is found first.
    /// </summary>
    private Transform GetHoverBumpTarget()
    {
        if (hoverBumpTarget != null)
            return hoverBumpTarget;

        if (frame != null)
            return frame.transform;

        if (icon != null)
            return icon.transform;

        return target != null ? target.transform : null;
    }

    private Vector3 GetAnimationBaseScale()
    {
        // The base scale is the target's own resting scale, captured before any animation
        // changes it.
        if (!animationBaseScale.HasValue)
        {
            Transform bumpTarget = GetHoverBumpTarget();
            animationBaseScale = bumpTarget != null ? bumpTarget.localScale : Vector3.one;
        }
        return animationBaseScale.Value;
    }

    private void ResetAnimationTarget()
    {
        Transform bumpTarget = GetHoverBumpTarget();
        if (bumpTarget == null)
            return;

        ResetAnimationTarget(bumpTarget);
    }

    private void ResetAnimationTarget(Transform bumpTarget)
    {
        ResetAnimationTween(bumpTarget);
        ApplyBaseAnimationTransform(bumpTarget);
    }

    /// <summary>
    /// Clears the shared field and sets the target exactly to its resting scale and zero rotation.
    /// </summary>
    private void CompleteAnimation(Transform bumpTarget)
    {
        nodeAnimationTween = null;
        ApplyBaseAnimationTransform(bumpTarget);
    }

    private void ApplyBaseAnimationTransform(Transform bumpTarget)
    {
        bumpTarget.localScale = GetAnimationBaseScale();
        bumpTarget.localEulerAngles = Vector3.zero;
    }

    /// <summary>
    /// Kill(false) does not run OnComplete, so a replaced tween never triggers CompleteAnimation.
    /// DOKill also removes any other tweens targeting this transform.
    /// </summary>
    private void ResetAnimationTween(Transform bumpTarget)
    {
        nodeAnimationTween?.Kill(false);
        nodeAnimationTween = null;
        bumpTarget.DOKill();
    }
}
