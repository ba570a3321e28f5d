/*
 * Hosts the pannable, zoomable ascension tree, finding its viewport parts and restoring the last
 * viewport state kept in static fields. It shows the ascension token balance and a finalize button
 * gated by the unlock flag. Drag callbacks close the node info popup during a drag and, on
 * release, raycast at the mouse to reopen it for the node under the pointer. Closing or destroying
 * saves the viewport state for the next instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Utils.Coins;

public class AscensionTreePopup : Popup, ITreeViewportPopup
{
    /// <summary>
    /// One list is shared by every pointer raycast and cleared before each use.
    /// </summary>
    static readonly List<RaycastResult> PointerRaycastResults = new List<RaycastResult>(8);

    [SerializeField] public RectTransform target;
    [SerializeField] public ResizeToChildren resizeToChildren;
    [SerializeField] private SnapViewport snapViewport;

    [Header("Finalize")]
    [SerializeField] private GameObject finalizeButton;
    [SerializeField] private GameObject interactableIndicator;

    [Header("Resource")]
    [SerializeField] private Transform resources;
    [SerializeField] private GameObject resourceUIPrefab;

    /// <summary>
    /// Static, so the state outlives each popup instance; hasLastViewportState stays false until
    /// the first save and tells the viewport whether lastViewportState holds a capture.
    /// </summary>
    static SnapViewportState lastViewportState;
    static bool hasLastViewportState;

    bool isViewportDragging;
    PointerEventData pointerEventData;
    ResourceUI ascensionTokenResourceUI;

    /// <summary>
    /// Missing player data counts as locked.
    /// </summary>
    public bool IsLocked => !(StateManager.PlayerData?.AscensionTreeUnlocked ?? false);
    public bool IsViewportDragging => isViewportDragging;

    /// <summary>
    /// Prefers the viewport's scale, then the target's x scale, then 1.
    /// </summary>
    public float CurrentZoomScale
    {
        get
        {
            if (snapViewport != null)
                return snapViewport.CurrentScale;

            return target != null ? target.localScale.x : 1f;
        }
    }

    void Awake()
    {
        ResolveReferences();
    }

    public override void Show()
    {
        // Resolved again because Awake does not run while the object is inactive, so Show may come
        // first.
        ResolveReferences();

        base.Show();
        resizeToChildren?.Init(this);
        snapViewport?.Init(this, hasLastViewportState, lastViewportState);
        RefreshFinalizeButton();
        InitAscensionTokenResource();
        // Puts the tree behind its siblings under the same parent.
        transform.SetAsFirstSibling();
    }

    public void SettingsButton()
    {
        if (!Viewers.IsNull(ViewerType.TutorialPopup))
            Viewers.Popups.TutorialPopup().Close();

        Viewers.Popups.SettingsPopup().Show();
    }

    void InitAscensionTokenResource()
    {
        if (resources == null || resourceUIPrefab == null) return;

        var balance = CoinExtension.GetCoinBalance(CoinType.AscensionToken);
        if (balance == null) return;

        // The resource display is created once per popup and reinitialised on later Shows.
        if (ascensionTokenResourceUI == null)
        {
            var resourceUI = Instantiate(resourceUIPrefab, resources);
            ascensionTokenResourceUI = resourceUI.GetComponent<ResourceUI>();
        }

        ascensionTokenResourceUI.Init(balance, true);
    }

    void RefreshFinalizeButton()
    {
        if (finalizeButton != null)
            finalizeButton.SetActive(!IsLocked);

        if (interactableIndicator != null)
            interactableIndicator.SetActive(!IsLocked);
    }

    public void OnFinalizeButtonClicked()
    {
        if (IsLocked) return;
        Viewers.Popups.AscensionFinalizationPopup().Show();
    }

    /// <summary>
    /// Only fills fields left unassigned; target comes from resizeToChildren first, then from the
    /// viewport's content.
    /// </summary>
    void ResolveReferences()
    {
        if (canvasGroup == null)
            canvasGroup = GetComponent<CanvasGroup>();

        if (resizeToChildren == null)
            resizeToChildren = GetComponentInChildren<ResizeToChildren>(true);

        if (snapViewport == null)
            snapViewport = GetComponentInChildren<SnapViewport>(true);

        if (target == null && resizeToChildren != null)
            target = resizeToChildren.GetComponent<RectTransform>();

        if (target == null && snapViewport != null)
            target = snapViewport.content;
    }

    public override void Close()
    {
        // The state is captured before the base fade starts.
        SaveViewportState();
        CloseNodeInfoPopup();
        base.Close();
    }

    void OnDestroy()
    {
        // Also saves here to cover destruction without Close; saving twice just overwrites the
        // same static fields.
        SaveViewportState();
    }

    void SaveViewportState()
    {
        if (snapViewport == null)
            return;

        lastViewportState = snapViewport.CaptureState();
        hasLastViewportState = true;
    }

    public void HandleViewportDragStarted()
    {
        isViewportDragging = true;
        CloseNodeInfoPopup();
    }

    public void HandleViewportDrag()
    {
        CloseNodeInfoPopup();
    }

    public void HandleViewportDragEnded()
    {
        isViewportDragging = false;
        TryShowNodeInfoPopupAtPointer();
    }

    static void CloseNodeInfoPopup()
    {
        if (!Viewers.IsNull(ViewerType.AscensionNodeInfoPopup))
            Viewers.Popups.AscensionNodeInfoPopup().Close();
    }

    void TryShowNodeInfoPopupAtPointer()
    {
        var eventSystem = EventSystem.current;
        if (eventSystem == null)
            return;

        if (pointerEventData == null)
            pointerEventData = new PointerEventData(eventSystem);

        pointerEventData.Reset();
        // The legacy input mouse position is used as the pointer.
        pointerEventData.position = Input.mousePosition;

        PointerRaycastResults.Clear();
        eventSystem.RaycastAll(pointerEventData, PointerRaycastResults);

        for (var i = 0; i < PointerRaycastResults.Count; i++)
        {
            // Only nodes belonging to this popup count, and the loop stops at the first one that
            // actually shows its info popup.
            var node = PointerRaycastResults[i].gameObject.GetComponentInParent<AscensionNodeUI>();
            if (node == null || node.popup != this)
                continue;

            if (node.TryShowNodeInfoPopup())
                break;
        }
    }
}
