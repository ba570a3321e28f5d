/*
 * Handles drag and mouse-wheel zoom for a tree view and snaps the content back whenever its centre
 * leaves the viewport. SnapViewportState is an immutable snapshot, produced by CaptureState and
 * replayed by Init one frame after layout. Zooming tweens the viewport's own scale between
 * minScale and maxScale. After a drag ends, a zoom finishes or a state is restored,
 * IsContentCenterInsideViewport tests the content centre. If the centre is outside,
 * SnapContentToNearestPoint tweens the content back to the nearest edge. Drag events are forwarded
 * to the ITreeViewportPopup given to Init.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// HasScrollRectPosition records whether a ScrollRect existed at capture time, which tells whether
/// NormalizedPosition holds a real value or a zero placeholder.
/// </summary>
public struct SnapViewportState {
    public Vector2 ContentAnchoredPosition { get; }
    public Vector2 NormalizedPosition { get; }
    public float ViewportScale { get; }
    public bool HasScrollRectPosition { get; }

    public SnapViewportState(Vector2 contentAnchoredPosition, Vector2 normalizedPosition, float viewportScale, bool hasScrollRectPosition) {
        ContentAnchoredPosition = contentAnchoredPosition;
        NormalizedPosition = normalizedPosition;
        ViewportScale = viewportScale;
        HasScrollRectPosition = hasScrollRectPosition;
    }
}

public class SnapViewport : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
    public ScrollRect scrollRect; // Kaydırma alanı
    public RectTransform viewport; // Maske alanı
    public RectTransform content; // İçerik alanı (tek)

    [Header("Zoom Settings")]
    [SerializeField] float minScale = 0.75f;
    [SerializeField] float defaultScale = 1.25f;
    [SerializeField] float maxScale = 2f;
    [SerializeField] float zoomSpeed = 0.2f;
    [SerializeField] float zoomTweenDuration = 0.15f;

    [Header("Elastic Move Settings")]
    public float moveDuration;

    /// <summary>
    /// Stays null for a screen-space overlay canvas and is the canvas camera otherwise. Every
    /// screen-point conversion here uses it.
    /// </summary>
    Camera uiCamera;
    Tween snapTween;
    Tween zoomTween;
    ITreeViewportPopup _treePopup;

    /// <summary>
    /// Reads only the x component. This code always scales the viewport uniformly.
    /// </summary>
    public float CurrentScale => viewport != null ? viewport.localScale.x : 1f;

    // ===================================================================
    // Init / State
    // ===================================================================

    public void Init(ITreeViewportPopup treePopup, bool restorePreviousState, SnapViewportState previousState) {
        _treePopup = treePopup;
        // Content scale is reset to 1 and the viewport starts at defaultScale, so zoom always
        // lives on the viewport.
        content.localScale = Vector3.one;
        viewport.localScale = Vector3.one * defaultScale;

        // Overlay canvas için nil — RectTransformUtility bunu destekliyor
        Canvas rootCanvas = StateManager.Canvas.GetComponent<Canvas>();
        uiCamera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : rootCanvas.worldCamera;

        // Restoring waits a frame through the coroutine so that layout has settled before
        // positions are applied.
        if (restorePreviousState)
            StartCoroutine(RestoreStateAfterLayout(previousState));
    }

    /// <summary>
    /// Missing components give zero vectors, and HasScrollRectPosition marks a missing ScrollRect.
    /// </summary>
    public SnapViewportState CaptureState() {
        return new SnapViewportState(
            content != null ? content.anchoredPosition : Vector2.zero,
            scrollRect != null ? scrollRect.normalizedPosition : Vector2.zero,
            CurrentScale,
            scrollRect != null);
    }

    IEnumerator RestoreStateAfterLayout(SnapViewportState state) {
        yield return null;
        ApplyState(state);
    }

    /// <summary>
    /// Running tweens are killed and scroll inertia is stopped first, so neither of them overwrites
    /// the restored values.
    /// </summary>
    void ApplyState(SnapViewportState state) {
        snapTween?.Kill();
        zoomTween?.Kill();

        if (scrollRect != null) {
            scrollRect.StopMovement();
            scrollRect.velocity = Vector2.zero;
        }

        // An out-of-range saved scale is clamped. A saved 3 with maxScale 2 restores as 2.
        float restoredScale = Mathf.Clamp(state.ViewportScale, minScale, maxScale);
        viewport.localScale = Vector3.one * restoredScale;

        if (state.HasScrollRectPosition && scrollRect != null)
            scrollRect.normalizedPosition = state.NormalizedPosition;

        // This assignment comes after normalizedPosition, so the saved anchored position is the
        // one that decides where the content ends up.
        content.anchoredPosition = state.ContentAnchoredPosition;

        if (!IsContentCenterInsideViewport(out Vector2 contentCenterLocal))
            SnapContentToNearestPoint(contentCenterLocal);
    }

    /// <summary>
    /// Kills the tweens so they do not keep animating this object while it is disabled.
    /// </summary>
    void OnDisable() {
        snapTween?.Kill();
        zoomTween?.Kill();
    }

    void Update() {
        // Zooms only when the pointer is over the viewport. One wheel notch with zoomSpeed 0.2
        // adds 0.2 to the scale.
        if (Input.mouseScrollDelta.y != 0 && RectTransformUtility.RectangleContainsScreenPoint(viewport, Input.mousePosition, uiCamera)) {
            ZoomViewport(Input.mouseScrollDelta.y * zoomSpeed);
        }
    }

    // ===================================================================
    // Drag
    // ===================================================================

    public void OnBeginDrag(PointerEventData eventData) => _treePopup?.HandleViewportDragStarted();
    public void OnDrag(PointerEventData eventData) => _treePopup?.HandleViewportDrag();

    /// <summary>
    /// When a snap is needed, the popup learns the drag ended only after the snap tween completes.
    /// Otherwise it is told at once.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData) {
        if (!IsContentCenterInsideViewport(out Vector2 contentCenterLocal)) {
            SnapContentToNearestPoint(contentCenterLocal, () => _treePopup?.HandleViewportDragEnded());
            return;
        }
        _treePopup?.HandleViewportDragEnded();
    }

    // ===================================================================
    // Zoom
    // ===================================================================

    void ZoomViewport(float delta) {
        float currentScale = viewport.localScale.x;
        // For example, 1.9 + 0.2 clamps to 2. If the scale is already 2, the values match and
        // nothing is tweened.
        float targetScale = Mathf.Clamp(currentScale + delta, minScale, maxScale);

        if (Mathf.Approximately(currentScale, targetScale))
            return;

        zoomTween?.Kill();

        // The snap check runs after the scale tween completes, because zooming can push the
        // content centre out of the viewport.
        zoomTween = viewport
            .DOScale(targetScale, zoomTweenDuration)
            .OnComplete(() => {
                if (!IsContentCenterInsideViewport(out Vector2 contentCenterLocal))
                    SnapContentToNearestPoint(contentCenterLocal);
            });
    }

    // ===================================================================
    // Snap — content'in merkezini viewport'un içine çeker
    // ===================================================================

    /// <summary>
    /// Viewport içindeyse true + contentCenterLocal'i döner.
    /// </summary>
    bool IsContentCenterInsideViewport(out Vector2 localPoint) {
        // Content'in world corner'larından merkezi hesapla
        // (pivot değil, rect merkezi için)
        Vector3[] corners = new Vector3[4];
        // The corners are used instead of the pivot so the test measures the rect's true centre
        // wherever its pivot sits.
        content.GetWorldCorners(corners);
        // corners: [bottom-left, top-left, top-right, bottom-right]
        Vector3 centerWorld = (corners[0] + corners[2]) * 0.5f;

        Vector2 centerScreen = RectTransformUtility.WorldToScreenPoint(uiCamera, centerWorld);

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                viewport, centerScreen, uiCamera, out localPoint)) {
            Debug.LogWarning("Nokta viewport düzlemine projekte edilemedi.");
            // A point that cannot be projected counts as inside, so no snap is started.
            return true;
        }

        // localPoint is still filled in when the centre is outside, and the snap code uses it.
        return viewport.rect.Contains(localPoint);
    }

    /// <summary>
    /// Clamps each axis to the viewport rect. With x bounds from -400 to 400, the point (600, 50)
    /// becomes (400, 50).
    /// </summary>
    Vector2 GetClosestPointOnViewport(Vector2 point) {
        Rect r = viewport.rect;
        float x = Mathf.Clamp(point.x, r.xMin, r.xMax);
        float y = Mathf.Clamp(point.y, r.yMin, r.yMax);
        return new Vector2(x, y);
    }

    /// <summary>
    /// contentCenterLocal: content merkezinin viewport yerel koordinatındaki konumu.
    /// Bu fonksiyon bu noktayı viewport'un en yakın sınır noktasına taşıyacak
    /// şekilde content.anchoredPosition'ı hesaplar ve tween ile animate eder.
    /// </summary>
    void SnapContentToNearestPoint(Vector2 contentCenterLocalInViewport, System.Action onComplete = null) {
        // Continuing that example, the correction is (-200, 0). The content's anchoredPosition is
        // shifted by that amount, bringing its centre onto the edge.
        Vector2 closest = GetClosestPointOnViewport(contentCenterLocalInViewport);
        Vector2 correction = closest - contentCenterLocalInViewport;
        Vector2 target = content.anchoredPosition + correction;

        // Only one snap runs at a time. Killing an earlier snap without completing it means that
        // snap's onComplete callback does not fire.
        snapTween?.Kill();
        snapTween = content
            .DOAnchorPos(target, moveDuration)
            .OnComplete(() => onComplete?.Invoke());
    }
}
