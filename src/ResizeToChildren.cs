/*
 * Resizes a RectTransform to the bounding box of its children and re-centres it so the children
 * stay where they were on screen. Skill-tree and ascension-tree events and Init all go through
 * RequestResize. RequestResize merges repeated requests into one coroutine that runs a frame
 * later. ResizeImmediately measures the children in the parent's local space, sets the size, then
 * moves the rect and shifts the children by opposite amounts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ResizeToChildren : MonoBehaviour {
    RectTransform rectTransform;
    /// <summary>
    /// Set while a deferred resize is pending, so several requests in the same frame start only one
    /// coroutine. OnDisable clears it because a disabled component's coroutines stop and would
    /// otherwise never reset it.
    /// </summary>
    bool resizeQueued;
    readonly List<RectTransform> children = new List<RectTransform>();
    readonly Vector3[] corners = new Vector3[4];

    void OnEnable() {
        GameEvents.VisualEvents.UpdateSkillTreeArea += RequestResize;
        GameEvents.VisualEvents.UpdateAscensionTreeArea += RequestResize;
    }

    void OnDisable() {
        GameEvents.VisualEvents.UpdateSkillTreeArea -= RequestResize;
        GameEvents.VisualEvents.UpdateAscensionTreeArea -= RequestResize;
        resizeQueued = false;
    }

    /// <summary>
    /// The popup argument is not used. Init only queues a resize.
    /// </summary>
    public void Init(ITreeViewportPopup treePopup) => RequestResize();

    [ContextMenu("Resize Now")]
    public void Resize() => ResizeImmediately();

    void RequestResize() {
        if (!isActiveAndEnabled || resizeQueued)
            return;

        resizeQueued = true;
        StartCoroutine(ResizeNextFrame());
    }

    /// <summary>
    /// Waits one frame so that children placed or enabled during this frame are included in the
    /// measurement.
    /// </summary>
    IEnumerator ResizeNextFrame() {
        yield return null;
        resizeQueued = false;
        ResizeImmediately();
    }

    void ResizeImmediately() {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();

        if (transform.childCount == 0)
            return;

        // The bounds start at opposite extremes, so the first corner measured sets all four.
        var minX = float.MaxValue;
        var maxX = float.MinValue;
        var minY = float.MaxValue;
        var maxY = float.MinValue;
        var hasActiveChild = false;

        children.Clear();

        // Every child is recorded for the final shift, including those skipped below, so the whole
        // group moves together.
        foreach (RectTransform child in transform) {
            children.Add(child);

            // A child with a disabled Button is left out of the bounds but is still moved with the
            // others.
            var button = child.GetComponent<UnityEngine.UI.Button>();
            if (button != null && !button.enabled)
                continue;

            hasActiveChild = true;
            child.GetWorldCorners(corners);

            for (var i = 0; i < corners.Length; i++) {
                var cornerInParentSpace = rectTransform.InverseTransformPoint(corners[i]);

                minX = Mathf.Min(minX, cornerInParentSpace.x);
                maxX = Mathf.Max(maxX, cornerInParentSpace.x);
                minY = Mathf.Min(minY, cornerInParentSpace.y);
                maxY = Mathf.Max(maxY, cornerInParentSpace.y);
            }
        }

        if (!hasActiveChild)
            return;

        var width = maxX - minX;
        var height = maxY - minY;
        var pivot = rectTransform.pivot;
        // The bounds point that sits where the pivot should be, relative to the current pivot.
        // With pivot (0.5, 0.5) and x bounds from -100 to 300, width is 400 and pivotOffset.x is
        // -100 + 0.5 × 400 = 100.
        var pivotOffset = new Vector3(minX + pivot.x * width, minY + pivot.y * height, 0f);

        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        var parent = rectTransform.parent;
        // The offset goes through world space into the parent's space, so any scale on the rect or
        // its parent is taken into account when moving anchoredPosition.
        var worldOffset = rectTransform.TransformVector(pivotOffset);
        var localOffset = parent.InverseTransformVector(worldOffset);
        rectTransform.anchoredPosition += (Vector2)localOffset;

        // The children move back by the same offset in the rect's own space, which cancels the
        // rect's move and leaves them in place on screen.
        var childOffset = -(Vector2)pivotOffset;
        for (var i = 0; i < children.Count; i++) {
            children[i].anchoredPosition += childOffset;
        }
    }
}
