/*
 * Hosts a pannable, zoomable skill-tree view and keeps its viewport position across openings in
 * static fields shared by every instance. Show finds the component references, records the current
 * state version, and then initializes the resize and snap components with any saved state. Close
 * and OnDestroy capture the viewport back into those static fields. A static version counter lets
 * ResetSavedViewportState discard saved state, so a popup shown before a reset does not write its
 * old position afterward. Drag callbacks close the skill info popup while the viewport moves and,
 * after the drag ends, raycast under the pointer to reopen info for one of this popup's skill
 * nodes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class SkillTreePopup : Popup, ITreeViewportPopup
{
    [SerializeField] public RectTransform target;
    [SerializeField] public ResizeToChildren resizeToChildren;
    [SerializeField] private SnapViewport snapViewport;

    /// <summary>
    /// Shared raycast buffer reused by every pointer lookup; it is cleared before each use so hits
    /// from an earlier call never mix in.
    /// </summary>
    private static readonly List<RaycastResult> PointerRaycastResults = new List<RaycastResult>(8);
    private static SnapViewportState lastViewportState;
    private static bool hasLastViewportState;
    /// <summary>
    /// Bumped by each ResetSavedViewportState and compared with shownViewportStateVersion to decide
    /// whether a save is allowed.
    /// </summary>
    private static int viewportStateVersion;

    private bool isViewportDragging;
    private PointerEventData pointerEventData;
    /// <summary>
    /// Starts at -1 while viewportStateVersion starts at 0 and only grows, so an instance that was
    /// never shown never passes the save check.
    /// </summary>
    private int shownViewportStateVersion = -1;

    public bool IsViewportDragging => isViewportDragging;

    public float CurrentZoomScale
    {
        get
        {
            // Without a SnapViewport, the scale falls back to the target's x scale, and then to 1
            // if there is no target.
            if (snapViewport != null)
                return snapViewport.CurrentScale;

            return target != null ? target.localScale.x : 1f;
        }
    }

    private void Awake()
    {
        ResolveReferences();
    }

    public override void Show()
    {
        ResolveReferences();
        // Example: the popup is shown at version 2, then a reset bumps the counter to 3; Close
        // sees 2 != 3 and leaves the cleared state alone.
        shownViewportStateVersion = viewportStateVersion;
        base.Show();
        resizeToChildren?.Init(this);
        // The flag tells the viewport whether lastViewportState holds a real capture or only the
        // default value left by a reset.
        snapViewport?.Init(this, hasLastViewportState, lastViewportState);
        transform.SetAsFirstSibling();
    }

    private void ResolveReferences()
    {
        // Only fields that are still null are filled, so references set in the inspector win;
        // child searches include inactive objects.
        if (canvasGroup == null)
            canvasGroup = GetComponent<CanvasGroup>();

        if (resizeToChildren == null)
            resizeToChildren = GetComponentInChildren<ResizeToChildren>(true);

        if (snapViewport == null)
            snapViewport = GetComponentInChildren<SnapViewport>(true);

        // The target prefers the ResizeToChildren RectTransform and only then uses the viewport
        // content.
        if (target == null && resizeToChildren != null)
            target = resizeToChildren.GetComponent<RectTransform>();

        if (target == null && snapViewport != null)
            target = snapViewport.content;
    }

    public override void Close()
    {
        SaveViewportState();
        CloseSkillInfoPopup();
        base.Close();
    }

    private void OnDestroy()
    {
        // Also saves on destruction, so the position is kept even when the popup is destroyed
        // without Close.
        SaveViewportState();
    }

    // Call this when the character/tree being displayed changes, so the popup does not reopen at an unrelated position.
    public static void ResetSavedViewportState()
    {
        hasLastViewportState = false;
        lastViewportState = default;
        viewportStateVersion++;
    }

    private void SaveViewportState()
    {
        // Does nothing when there is no viewport or when a reset happened after this instance was
        // shown.
        if (snapViewport == null || shownViewportStateVersion != viewportStateVersion)
            return;

        lastViewportState = snapViewport.CaptureState();
        hasLastViewportState = true;
    }

    public void HandleViewportDragStarted()
    {
        isViewportDragging = true;
        CloseSkillInfoPopup();
    }

    public void HandleViewportDrag()
    {
        CloseSkillInfoPopup();
    }

    public void HandleViewportDragEnded()
    {
        isViewportDragging = false;
        // The info popup is restored only here, after the drag has fully ended, never during a
        // drag.
        TryShowSkillInfoPopupAtPointer();
    }

    private static void CloseSkillInfoPopup()
    {
        if (!Viewers.IsNull(ViewerType.SkillInfoPopup))
            Viewers.Popups.SkillInfoPopup().Close();
    }

    // Do not cache the node under the pointer while dragging. Only restore info after the drag has fully ended.
    private void TryShowSkillInfoPopupAtPointer()
    {
        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null)
            return;

        // Created once and then reset on each call, so data from the previous raycast is cleared.
        if (pointerEventData == null)
            pointerEventData = new PointerEventData(eventSystem);

        pointerEventData.Reset();
        pointerEventData.position = Input.mousePosition;
        PointerRaycastResults.Clear();
        eventSystem.RaycastAll(pointerEventData, PointerRaycastResults);

        // Hits are walked in RaycastAll order, and hits whose SkillUI belongs to another popup are
        // skipped; the first skill that actually shows its info stops the loop.
        for (int i = 0; i < PointerRaycastResults.Count; i++)
        {
            SkillUI skillUI = PointerRaycastResults[i].gameObject.GetComponentInParent<SkillUI>();
            if (skillUI == null || skillUI.popup != this)
                continue;

            if (skillUI.TryShowSkillInfoPopup())
                break;
        }
    }
}
