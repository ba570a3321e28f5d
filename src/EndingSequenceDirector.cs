/*
 * Runs a one-shot ending transition. A black overlay fades in; while the screen is covered, the
 * game state is switched, popups and the scene background are hidden, the ending content and
 * post-processing are switched on, and the camera is placed. The EndingSequenceController is then
 * started, the overlay fades out, and the routine waits for the controller to finish. PlayEnding
 * starts a single coroutine tracked by endingRoutine. StopEnding cancels it along with every tween
 * targeted at this component or at the ending volume. Volume and game state are captured before
 * the fade so they can optionally be restored afterwards, and the overlay and ending volume are
 * found or created on demand and cached in their fields.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public sealed class EndingSequenceDirector : MonoBehaviour
{
    [Header("Sequence")]
    [SerializeField] private GameObject endingRoot;
    [SerializeField] private EndingSequenceController endingSequenceController;
    /// <summary>
    /// When true, GameStateChanged is raised with GameState.None once the screen is fully black.
    /// </summary>
    [SerializeField] private bool lockGameState = true;
    /// <summary>
    /// When true, the game state read at the start of the routine is raised again after the
    /// sequence finishes.
    /// </summary>
    [SerializeField] private bool restorePreviousGameState;
    [SerializeField] private bool closeActivePopups = true;
    [SerializeField] private bool hideSceneBackground = true;

    [Header("Fade")]
    [SerializeField] private Canvas canvasOverride;
    [SerializeField] private CanvasGroup blackOverlay;
    [SerializeField, Min(0f)] private float fadeToBlackDuration = 1.1f;
    [SerializeField, Min(0f)] private float holdBlackDuration = 0.15f;
    /// <summary>
    /// Seconds between sequenceController.Play() and the start of the reveal fade; zero skips the
    /// wait.
    /// </summary>
    [SerializeField, Min(0f)] private float revealDelayAfterSequenceStart = 0.1f;
    [SerializeField, Min(0f)] private float revealDuration = 1.75f;
    [SerializeField] private Ease fadeEase = Ease.InOutSine;

    [Header("Volume")]
    [SerializeField] private Volume endingVolume;
    [SerializeField] private VolumeProfile endingVolumeProfile;
    [SerializeField, Min(0f)] private float endingVolumeFadeDuration = 1f;
    /// <summary>
    /// Only when true does RestoreVolumeStateIfNeeded put back the profile and ending-volume values
    /// captured at the start.
    /// </summary>
    [SerializeField] private bool restorePreviousVolumeOnComplete;

    private Coroutine endingRoutine;
    /// <summary>
    /// These values are written by CapturePreviousVolumeState before the fade. ApplyEndingVolume
    /// reads them to decide whether the weight restarts at zero, and RestoreVolumeStateIfNeeded
    /// reads them to undo the changes.
    /// </summary>
    private VolumeProfile previousGlobalVolumeProfile;
    private float previousEndingVolumeWeight;
    private bool previousEndingVolumeActiveSelf;
    private bool previousEndingVolumeEnabled;

    /// <summary>
    /// True from PlayEnding until the routine ends, exits early, or StopEnding runs.
    /// </summary>
    public bool IsPlaying => endingRoutine != null;

    private void Awake()
    {
        // Early lookup on the same GameObject; GetSequenceController repeats this and also
        // searches endingRoot's children.
        if (endingSequenceController == null)
        {
            endingSequenceController = GetComponent<EndingSequenceController>();
        }
    }

    public void PlayEnding()
    {
        // Calls made while an ending is already running are ignored, so two routines never
        // overlap.
        if (endingRoutine != null)
        {
            return;
        }

        endingRoutine = StartCoroutine(PlayEndingRoutine());
    }

    public void StopEnding()
    {
        if (endingRoutine != null)
        {
            StopCoroutine(endingRoutine);
            endingRoutine = null;
        }

        // FadeOverlay tags its tweens with this component and ApplyEndingVolume tags the weight
        // tween with endingVolume, so these two kills stop every fade started here. The volume's
        // current weight, profile and active state are left as they are.
        DOTween.Kill(this);
        DOTween.Kill(endingVolume);

        // The overlay is reset to transparent, non-blocking and inactive so the UI under it takes
        // input again.
        if (blackOverlay != null)
        {
            blackOverlay.alpha = 0f;
            blackOverlay.blocksRaycasts = false;
            blackOverlay.interactable = false;
            blackOverlay.gameObject.SetActive(false);
        }

        if (endingSequenceController != null)
        {
            endingSequenceController.Stop();
        }
    }

    private IEnumerator PlayEndingRoutine()
    {
        EndingSequenceController sequenceController = GetSequenceController();

        // Each early exit clears endingRoutine itself, so IsPlaying reports false and PlayEnding
        // can be called again.
        if (sequenceController == null)
        {
            Debug.LogWarning("EndingSequenceDirector needs an EndingSequenceController.", this);
            endingRoutine = null;
            yield break;
        }

        // Game state and volume settings are read before anything changes, so the restore steps at
        // the end see the values from before the ending.
        GameState previousGameState = GetCurrentGameState();
        CapturePreviousVolumeState();
        CanvasGroup overlay = GetBlackOverlay();

        if (overlay == null)
        {
            Debug.LogWarning("EndingSequenceDirector could not create a black overlay because no Canvas exists.", this);
            endingRoutine = null;
            yield break;
        }

        PrepareOverlayForFade(overlay);
        // Waits for the fade to opaque; every step up to the reveal runs behind a fully black
        // screen.
        yield return FadeOverlay(overlay, 1f, fadeToBlackDuration);

        if (lockGameState)
        {
            // With no subscribers the null-conditional invoke does nothing.
            GameEvents.GameStateChanged?.Invoke(GameState.None);
        }

        PrepareExistingScreen();
        ActivateEndingRoot();
        // The camera is placed at the sequence start while still hidden, before the reveal shows
        // it.
        sequenceController.SnapCameraToSequenceStart();
        ApplyEndingVolume();

        if (holdBlackDuration > 0f)
        {
            yield return new WaitForSeconds(holdBlackDuration);
        }

        sequenceController.Play();

        if (revealDelayAfterSequenceStart > 0f)
        {
            yield return new WaitForSeconds(revealDelayAfterSequenceStart);
        }

        // Fades back to transparent, then deactivates the overlay so it stops blocking clicks
        // while the sequence keeps running.
        yield return FadeOverlay(overlay, 0f, revealDuration);
        DisableOverlayInput(overlay);
        // Polls IsPlaying every frame; the routine, and IsPlaying here, stay active until the
        // controller reports false or StopEnding stops the coroutine.
        yield return new WaitUntil(() => !sequenceController.IsPlaying);

        RestoreVolumeStateIfNeeded();

        if (restorePreviousGameState)
        {
            GameEvents.GameStateChanged?.Invoke(previousGameState);
        }

        endingRoutine = null;
    }

    /// <summary>
    /// The lookup order is the serialized reference, then a component on this GameObject, then any
    /// child of endingRoot including inactive ones. The result is cached in the field.
    /// </summary>
    private EndingSequenceController GetSequenceController()
    {
        if (endingSequenceController == null)
        {
            endingSequenceController = GetComponent<EndingSequenceController>();
        }

        if (endingSequenceController == null && endingRoot != null)
        {
            endingSequenceController = endingRoot.GetComponentInChildren<EndingSequenceController>(true);
        }

        return endingSequenceController;
    }

    private void ActivateEndingRoot()
    {
        // SetActive is only called when the root itself is off; a root that is active but sits
        // under an inactive parent is left unchanged.
        if (endingRoot != null && !endingRoot.activeSelf)
        {
            endingRoot.SetActive(true);
        }
    }

    private void PrepareExistingScreen()
    {
        if (closeActivePopups)
        {
            Viewers.CloseAllActivePopupsImmediately();
        }

        if (!hideSceneBackground)
        {
            return;
        }

        // Passing true includes inactive objects; only the first Background returned is hidden.
        Background background = FindObjectOfType<Background>(true);
        if (background != null)
        {
            background.UpdateVisibility(false);
        }
    }

    /// <summary>
    /// An assigned overlay is reused. Otherwise a full-screen black Image with a CanvasGroup is
    /// built under the chosen canvas and cached in blackOverlay, so it is created at most once.
    /// Returns null only when no canvas can be found.
    /// </summary>
    private CanvasGroup GetBlackOverlay()
    {
        if (blackOverlay != null)
        {
            return blackOverlay;
        }

        Canvas canvas = canvasOverride != null ? canvasOverride : GetMainCanvas();
        if (canvas == null)
        {
            return null;
        }

        GameObject overlayObject = new GameObject(
            "Ending Black Overlay",
            typeof(RectTransform),
            typeof(CanvasGroup),
            typeof(Image)
        );

        // Uses the canvas's layer so the overlay is drawn together with the rest of that canvas.
        overlayObject.layer = canvas.gameObject.layer;
        overlayObject.transform.SetParent(canvas.transform, false);
        // As the last sibling it is drawn above every other child of the canvas.
        overlayObject.transform.SetAsLastSibling();

        RectTransform rect = overlayObject.GetComponent<RectTransform>();
        // Anchors stretched from 0 to 1 with zero offsets make the rect exactly fill its parent.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        Image image = overlayObject.GetComponent<Image>();
        image.color = Color.black;
        // The image must be a raycast target for blocksRaycasts to stop clicks while the overlay
        // is showing.
        image.raycastTarget = true;

        blackOverlay = overlayObject.GetComponent<CanvasGroup>();
        blackOverlay.alpha = 0f;
        blackOverlay.blocksRaycasts = false;
        blackOverlay.interactable = false;

        // Starts inactive and transparent; PrepareOverlayForFade activates it when a fade begins.
        overlayObject.SetActive(false);
        return blackOverlay;
    }

    private Canvas GetMainCanvas()
    {
        // Prefers a Canvas component on StateManager.Canvas and falls back to the first Canvas the
        // scene search returns.
        if (StateManager.Canvas != null && StateManager.Canvas.TryGetComponent(out Canvas stateCanvas))
        {
            return stateCanvas;
        }

        return FindObjectOfType<Canvas>();
    }

    private void PrepareOverlayForFade(CanvasGroup overlay)
    {
        overlay.gameObject.SetActive(true);
        // Moved to the top again because UI added after the overlay was created would otherwise
        // draw over it.
        overlay.transform.SetAsLastSibling();
        overlay.blocksRaycasts = true;
        overlay.interactable = true;
    }

    private void DisableOverlayInput(CanvasGroup overlay)
    {
        overlay.blocksRaycasts = false;
        overlay.interactable = false;
        overlay.gameObject.SetActive(false);
    }

    private IEnumerator FadeOverlay(CanvasGroup overlay, float targetAlpha, float duration)
    {
        // Kills any earlier overlay fade so two tweens never drive the alpha at the same time.
        DOTween.Kill(this);

        // A zero duration sets the alpha instantly instead of creating a tween.
        if (duration <= 0f)
        {
            overlay.alpha = targetAlpha;
            yield break;
        }

        Tween tween = overlay
            .DOFade(targetAlpha, duration)
            .SetEase(fadeEase)
            .SetTarget(this);

        // DOTween's WaitForCompletion resumes when the tween completes or is killed, so StopEnding
        // never leaves this yield hanging.
        yield return tween.WaitForCompletion();
    }

    private void ApplyEndingVolume()
    {
        ResolveEndingVolume();

        // When an ending profile is found, it replaces the camera's global volume profile and the
        // global volume is enabled.
        CameraController cameraController = StateManager.cameraController;
        VolumeProfile profile = GetEndingVolumeProfile();

        if (profile != null && cameraController != null && cameraController.GlobalVolume != null)
        {
            cameraController.GlobalVolume.enabled = true;
            cameraController.GlobalVolume.profile = profile;
        }

        if (endingVolume == null)
        {
            return;
        }

        // A volume that was both active and enabled before the ending tweens on from its current
        // weight. Otherwise the weight restarts at 0, for example a previously inactive volume at
        // weight 1 drops to 0 and rises back to 1 over endingVolumeFadeDuration, which defaults to
        // 1 second.
        bool wasActive = previousEndingVolumeActiveSelf && previousEndingVolumeEnabled;

        endingVolume.gameObject.SetActive(true);
        endingVolume.enabled = true;
        if (!wasActive)
        {
            endingVolume.weight = 0f;
        }

        DOTween.Kill(endingVolume);
        // The weight tween is not awaited; it runs alongside the hold and the start of the
        // sequence.
        DOTween.To(() => endingVolume.weight, value => endingVolume.weight = value, 1f, endingVolumeFadeDuration)
            .SetEase(Ease.InOutSine)
            .SetTarget(endingVolume);
    }

    /// <summary>
    /// The explicit profile field wins; otherwise the ending volume's shared profile is used, then
    /// its profile property.
    /// </summary>
    private VolumeProfile GetEndingVolumeProfile()
    {
        if (endingVolumeProfile != null)
        {
            return endingVolumeProfile;
        }

        if (endingVolume == null)
        {
            return null;
        }

        return endingVolume.sharedProfile != null ? endingVolume.sharedProfile : endingVolume.profile;
    }

    private void CapturePreviousVolumeState()
    {
        ResolveEndingVolume();

        CameraController cameraController = StateManager.cameraController;
        // Only the global volume's profile is captured, not its enabled flag.
        previousGlobalVolumeProfile = cameraController != null && cameraController.GlobalVolume != null
            ? cameraController.GlobalVolume.profile
            : null;

        if (endingVolume != null)
        {
            previousEndingVolumeWeight = endingVolume.weight;
            previousEndingVolumeActiveSelf = endingVolume.gameObject.activeSelf;
            previousEndingVolumeEnabled = endingVolume.enabled;
        }
    }

    private void ResolveEndingVolume()
    {
        if (endingVolume != null)
        {
            return;
        }

        // Includes inactive volumes. The first one whose name contains "Ending", ignoring case, is
        // taken and cached. When none match, endingVolume stays null and the search runs again on
        // the next call.
        Volume[] volumes = FindObjectsOfType<Volume>(true);
        for (int i = 0; i < volumes.Length; i++)
        {
            if (volumes[i] != null && volumes[i].name.IndexOf("Ending", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                endingVolume = volumes[i];
                return;
            }
        }
    }

    private void RestoreVolumeStateIfNeeded()
    {
        if (!restorePreviousVolumeOnComplete)
        {
            return;
        }

        CameraController cameraController = StateManager.cameraController;
        // A null captured profile leaves the global volume on the ending profile.
        if (cameraController != null && cameraController.GlobalVolume != null && previousGlobalVolumeProfile != null)
        {
            cameraController.GlobalVolume.profile = previousGlobalVolumeProfile;
        }

        if (endingVolume != null)
        {
            // The weight tween is killed first so it cannot overwrite the restored weight on its
            // next update.
            DOTween.Kill(endingVolume);
            endingVolume.weight = previousEndingVolumeWeight;
            endingVolume.enabled = previousEndingVolumeEnabled;
            endingVolume.gameObject.SetActive(previousEndingVolumeActiveSelf);
        }
    }

    private static GameState GetCurrentGameState()
    {
        // Falls back to GameState.None when no GameManager is found.
        GameManager gameManager = FindObjectOfType<GameManager>();
        return gameManager != null ? gameManager.GameState : GameState.None;
    }
}
