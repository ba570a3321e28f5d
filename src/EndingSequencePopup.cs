/*
 * Runs the ending screen's exits. Showing the popup brings it to the front with input enabled, and
 * shows the ascension button only when ascension is currently allowed. The keep-playing path marks
 * the finale done, then starts a coroutine that fades a shared full-screen black overlay in. While
 * the screen is black it restores the global volume, recentres the camera, hides this popup,
 * deactivates the ending controller, raises the state change and opens the target popup. It then
 * fades the overlay out and closes. transitionRoutine stops a second curtain from starting, and
 * the ascension path refuses to run while one is active.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Utils.Ascension;

public sealed class EndingSequencePopup : Popup
{
    /// <summary>
    /// Curtain timings in seconds: 0.8 to black, 0.15 held, 0.9 back, about 1.85 s in total, with
    /// the state change and popup swap happening once the first 0.8 s are over.
    /// </summary>
    private const float FadeToBlackDuration = 0.8f;
    private const float HoldBlackDuration = 0.15f;
    private const float FadeFromBlackDuration = 0.9f;

    /// <summary>
    /// Static, so the overlay GameObject is built once and reused by every instance; if Unity
    /// destroys it, the null check in GetBlackOverlay builds a new one.
    /// </summary>
    private static CanvasGroup blackOverlay;

    /// <summary>
    /// Non-null while a curtain coroutine runs; both exits of BlackCurtainTransitionRoutine set it
    /// back to null.
    /// </summary>
    private Coroutine transitionRoutine;

    [SerializeField] private GameObject ascensionButton;

    public override void Show()
    {
        if (ascensionButton != null)
            ascensionButton.SetActive(AscensionExtension.CanAscend());

        // Moving to the end of the sibling list makes the popup render above other UI under the
        // same parent.
        transform.SetAsLastSibling();

        if (canvasGroup != null)
        {
            // Turns input back on, since HidePopupBehindCurtain switches raycasts and interaction
            // off during a curtain.
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        base.Show();
    }

    public void KeepPlayingButton()
    {
        // The finale is recorded before the curtain call, so it is marked even when that call is
        // ignored because a curtain is already running.
        EndingProgression.MarkFinaleCompleted();
        PlayBlackCurtainTransition(GameState.Upgrade, OpenUpgradePopup);
    }

    public void OnSteamButton()
    {
        Application.OpenURL("https://steamcommunity.com/app/4134650");
    }

    public void AscensionButton()
    {
        // Rejects clicks during a curtain and re-checks eligibility, because the button's
        // visibility was only decided when Show ran.
        if (transitionRoutine != null || !AscensionExtension.CanAscend())
            return;

        EndingProgression.MarkFinaleCompleted();
        OpenAscensionRequest();
    }

    private static void OpenAscensionRequest()
    {
        if (AscensionExtension.CanAscend())
            Viewers.Popups.AscensionConfirmPopup().Show();
    }

    private void PlayBlackCurtainTransition(GameState targetState, System.Action openTargetPopup)
    {
        if (transitionRoutine != null)
            return;

        transitionRoutine = StartCoroutine(BlackCurtainTransitionRoutine(targetState, openTargetPopup));
    }

    private IEnumerator BlackCurtainTransitionRoutine(GameState targetState, System.Action openTargetPopup)
    {
        // With no canvas to host the overlay, the animation is skipped. The target popup opens,
        // this popup closes and the guard clears in the same frame, without the volume, camera or
        // controller cleanup.
        var overlay = GetBlackOverlay();
        if (overlay == null)
        {
            openTargetPopup?.Invoke();
            Close();
            transitionRoutine = null;
            yield break;
        }

        // The active overlay sits last on the canvas and blocks raycasts, so clicks cannot reach
        // the UI underneath during the fades.
        PrepareOverlay(overlay);

        yield return FadeOverlay(overlay, 1f, FadeToBlackDuration);

        // These steps run only after the fade to black completes, so the volume reset, camera jump
        // and controller shutdown are hidden from view.
        EndingSequenceController.RestoreDefaultGlobalVolume();
        SetCameraPositionToOrigin();
        HidePopupBehindCurtain();
        DeactivateEndingSequenceController();

        // Listeners of the state change run before the target popup is opened.
        GameEvents.GameStateChanged?.Invoke(targetState);

        // For Menu and Upgrade the background is set to black with a duration of 0, so it changes
        // instantly behind the curtain.
        if (targetState == GameState.Menu || targetState == GameState.Upgrade)
            GameEvents.VisualEvents.SetBackgroundColor?.Invoke(Color.black, 0f);

        openTargetPopup?.Invoke();
        // Raised to the top again so the popup opened just above stays covered until the fade-out.
        overlay.transform.SetAsLastSibling();

        yield return new WaitForSeconds(HoldBlackDuration);

        yield return FadeOverlay(overlay, 0f, FadeFromBlackDuration);

        // The overlay is deactivated only after it reaches alpha 0, and this popup, already
        // invisible, closes without animation.
        DisableOverlay(overlay);
        transitionRoutine = null;
        CloseImmediately();
    }

    private static void OpenUpgradePopup()
    {
        Viewers.Popups.UpgradePopup().Show();
    }

    private static void OpenMenuPopup()
    {
        Viewers.Popups.MenuPopup().Show(true);
    }

    public static void CleanupEndingForAscension()
    {
        var endingController = FindObjectOfType<EndingSequenceController>();
        if (endingController == null)
            return;

        endingController.Stop();
        endingController.gameObject.SetActive(false);
        EndingSequenceController.RestoreDefaultGlobalVolume();
        SetCameraPositionToOrigin();
        GameEvents.VisualEvents.SetBackgroundColor?.Invoke(Color.black, 0f);
    }

    private static void DeactivateEndingSequenceController()
    {
        var endingController = FindObjectOfType<EndingSequenceController>(true);
        if (endingController == null)
            return;

        endingController.Stop();
        endingController.gameObject.SetActive(false);
    }

    private static void SetCameraPositionToOrigin()
    {
        // Prefers the camera controller's camera and falls back to Camera.main. Only x and y are
        // zeroed, so depth is kept: for example (12, -4, -10) becomes (0, 0, -10).
        var cam = StateManager.cameraController != null ? StateManager.cameraController.cam : Camera.main;
        if (cam == null)
            return;

        var camTransform = cam.transform;
        camTransform.position = new Vector3(0f, 0f, camTransform.position.z);
    }

    private static CanvasGroup GetBlackOverlay()
    {
        if (blackOverlay != null)
            return blackOverlay;

        var mainCanvas = GetMainCanvas();
        if (mainCanvas == null)
            return null;

        // The overlay is created on the main canvas's layer with a RectTransform, a CanvasGroup
        // and an Image, and it starts inactive at alpha 0.
        var overlayObject = new GameObject("Ending Popup Black Overlay", typeof(RectTransform), typeof(CanvasGroup), typeof(Image))
        {
            layer = mainCanvas.gameObject.layer
        };

        overlayObject.transform.SetParent(mainCanvas.transform, false);
        overlayObject.transform.SetAsLastSibling();

        var rect = overlayObject.GetComponent<RectTransform>();
        // Anchors from 0 to 1 with zero offsets stretch the overlay over the whole canvas.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var image = overlayObject.GetComponent<Image>();
        image.color = Color.black;
        // A raycast-target image lets the group's blocksRaycasts setting actually stop clicks.
        image.raycastTarget = true;

        blackOverlay = overlayObject.GetComponent<CanvasGroup>();
        blackOverlay.alpha = 0f;
        blackOverlay.blocksRaycasts = false;
        blackOverlay.interactable = false;
        overlayObject.SetActive(false);

        return blackOverlay;
    }

    private static Canvas GetMainCanvas()
    {
        // Uses the Canvas on StateManager.Canvas when there is one, otherwise any Canvas found in
        // the scene.
        if (StateManager.Canvas != null && StateManager.Canvas.TryGetComponent(out Canvas canvas))
            return canvas;

        return FindObjectOfType<Canvas>();
    }

    private static void PrepareOverlay(CanvasGroup overlay)
    {
        overlay.gameObject.SetActive(true);
        overlay.transform.SetAsLastSibling();
        overlay.blocksRaycasts = true;
        overlay.interactable = true;
    }

    private static void DisableOverlay(CanvasGroup overlay)
    {
        overlay.blocksRaycasts = false;
        overlay.interactable = false;
        overlay.gameObject.SetActive(false);
    }

    private static IEnumerator FadeOverlay(CanvasGroup overlay, float targetAlpha, float duration)
    {
        // Kills any running tween on the overlay so two fades never compete over alpha.
        overlay.DOKill();

        // A zero or negative duration sets alpha directly and finishes in the same frame.
        if (duration <= 0f)
        {
            overlay.alpha = targetAlpha;
            yield break;
        }

        var tween = overlay.DOFade(targetAlpha, duration)
            .SetEase(Ease.InOutSine);

        yield return tween.WaitForCompletion();
    }

    private void HidePopupBehindCurtain()
    {
        if (canvasGroup == null)
            return;

        // Any fade still running on the popup's group is stopped first, so it cannot raise alpha
        // again after it is set to 0 here.
        canvasGroup.DOKill();
        canvasGroup.alpha = 0f;
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;
    }
}
