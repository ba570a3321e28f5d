/*
 * Builds and drives one shared full-screen black overlay on the main UI canvas, used to fade the
 * ending in and out. GetOrCreate finds or builds it once and caches it in a static field. Prepare
 * shows it on top and lets it swallow input, the Fade coroutine tweens its alpha, and DisableInput
 * hides it again. The overlay starts transparent and inactive, so nothing shows until Prepare and
 * Fade run.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

// Full-screen black overlay used to fade the ending in and out.
public static class EndingBlackCurtain
{
    private const string OverlayName = "Ending Black Overlay";
    /// <summary>
    /// Static cache shared by every caller and filled by GetOrCreate.
    /// </summary>
    private static CanvasGroup overlay;

    public static CanvasGroup GetOrCreate()
    {
        // Unity's overloaded null check also treats a destroyed overlay as null, so an overlay
        // that has been destroyed is rebuilt here.
        if (overlay != null) return overlay;

        Canvas canvas = GetMainCanvas();
        if (canvas == null) return null;

        Transform existing = canvas.transform.Find(OverlayName);
        // Reuses an overlay already under the canvas with this name instead of adding a second
        // one.
        if (existing != null && existing.TryGetComponent(out overlay)) return overlay;

        GameObject go = new GameObject(OverlayName,
            typeof(RectTransform), typeof(CanvasGroup), typeof(Image)){ layer = canvas.gameObject.layer };
        go.transform.SetParent(canvas.transform, false);
        // The last sibling draws above every other child of the canvas.
        go.transform.SetAsLastSibling();

        RectTransform rect = go.GetComponent<RectTransform>();
        // Anchors from 0 to 1 with zero offsets stretch the overlay over the whole canvas.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        Image image = go.GetComponent<Image>();
        image.color = Color.black;
        image.raycastTarget = true;

        overlay = go.GetComponent<CanvasGroup>();
        overlay.alpha = 0f;
        overlay.blocksRaycasts = false;
        overlay.interactable = false;
        go.SetActive(false);
        return overlay;
    }

    public static void Prepare(CanvasGroup curtain)
    {
        if (curtain == null) return;
        curtain.gameObject.SetActive(true);
        curtain.transform.SetAsLastSibling();
        curtain.blocksRaycasts = true;
        curtain.interactable = true;
    }

    public static void DisableInput(CanvasGroup curtain)
    {
        if (curtain == null) return;
        curtain.blocksRaycasts = false;
        curtain.interactable = false;
        curtain.gameObject.SetActive(false);
    }

    public static IEnumerator Fade(CanvasGroup curtain, object tweenTarget, float targetAlpha,
        float duration, Ease ease)
    {
        if (curtain == null) yield break;

        // Kills earlier tweens on the same target without completing them, so a new fade does not
        // fight a running one.
        DOTween.Kill(tweenTarget, false);

        // A zero or negative duration sets the alpha at once and ends the coroutine without
        // waiting a frame.
        if (duration <= 0f)
        {
            curtain.alpha = targetAlpha;
            yield break;
        }

        Tween tween = curtain.DOFade(targetAlpha, duration).SetEase(ease).SetTarget(tweenTarget);
        yield return tween.WaitForCompletion();
    }

    private static Canvas GetMainCanvas()
    {
        if (StateManager.Canvas != null && StateManager.Canvas.TryGetComponent(out Canvas managed))
            return managed;

        // Fall back to any canvas in the scene when StateManager.Canvas is not available.
        return Object.FindObjectOfType<Canvas>();
    }
}
