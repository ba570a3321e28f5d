/*
 * Draws a fill image on a screen-space overlay canvas that tracks the hover object and shows the
 * cooldown of the ability selected in one slot. LateUpdate places it over the target's screen
 * position and sizes it to the target sprite's projected width. Ability and session events refresh
 * the selected ability and start a coroutine that polls the manager's cooldown progress each frame
 * until it reaches 0.999. It then fills the image, plays a sound and runs a short scale pulse.
 * Initialization runs on enable and again on each of the next three frames, and again after a
 * session starts or restarts, so references and managers that appear late are picked up.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utils.PlayerAbilities;

public class HoverCooldownView : MonoBehaviour
{
    private const int DeferredInitializationFrames = 3;
    /// <summary>
    /// Shared by all views through SetAllVisible. Views join on enable and leave on disable.
    /// </summary>
    private static readonly List<HoverCooldownView> ActiveViews = new();

    [SerializeField] private Image cooldownImage;
    [SerializeField] private PlayerAbilitySlotType slotType;
    [SerializeField] private Vector2 screenOffset;
    /// <summary>
    /// Defaults give a 12% enlargement that grows and shrinks over 0.08 s each, 0.16 s in total.
    /// </summary>
    [SerializeField] private float readyPulseScale = 1.12f;
    [SerializeField] private float readyPulseDuration = 0.08f;
    [SerializeField] private SFX readyPulseSFX;

    private Canvas canvas;
    private CanvasGroup canvasGroup;
    private RectTransform cooldownRect;
    private Transform followTarget;
    private SpriteRenderer followRenderer;
    private PlayerAbilityManager abilityManager;
    private PlayerAbilityType displayedAbility;
    private Vector3 baseScale;
    private bool isVisible = true;
    private Coroutine initializationRoutine;
    private Coroutine cooldownRoutine;
    private Coroutine readyPulseRoutine;

    private void Awake()
    {
        ResolveReferences();
        ConfigureOverlayCanvas();
    }

    /// <summary>
    /// Follows the HoverAttacker's transform, or else the parent. The fill image is set not to
    /// catch UI raycasts, so it never counts as UI under the pointer.
    /// </summary>
    private void ResolveReferences()
    {
        HoverAttacker attacker = GetComponentInParent<HoverAttacker>();
        followTarget = attacker != null ? attacker.transform : transform.parent;
        followRenderer = followTarget != null ? followTarget.GetComponent<SpriteRenderer>() : null;

        if (cooldownImage == null)
        {
            cooldownImage = GetComponentInChildren<Image>(true);
        }

        if (cooldownImage != null)
        {
            cooldownRect = cooldownImage.rectTransform;
            baseScale = cooldownRect.localScale;
            cooldownImage.raycastTarget = false;
        }

        canvas = cooldownImage != null ? cooldownImage.GetComponentInParent<Canvas>() : GetComponentInParent<Canvas>();
        // A CanvasGroup is added only when the image is on this same object; it is then used to
        // fade by alpha.
        if (cooldownImage != null && cooldownImage.gameObject == gameObject)
        {
            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
        }
    }

    /// <summary>
    /// Runs after Update, so the overlay follows the hover object's position for this frame. The
    /// view destroys itself once the followed object is gone.
    /// </summary>
    private void LateUpdate()
    {
        if (followTarget == null)
        {
            Destroy(gameObject);
            return;
        }

        if (!isVisible)
        {
            return;
        }

        UpdateOverlayTransform();
    }

    private void OnEnable()
    {
        if (!ActiveViews.Contains(this))
        {
            ActiveViews.Add(this);
        }

        GameEvents.PlayerAbilityEvents.AbilitySlotSelected += OnAbilitySlotSelected;
        GameEvents.PlayerAbilityEvents.AbilityUnlocked += OnAbilityUnlocked;
        GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked += OnSecondarySlotUnlocked;
        GameEvents.PlayerAbilityEvents.AbilitySlotUsed += OnAbilitySlotUsed;
        GameEvents.GameplayEvents.SessionStarted += OnSessionStarted;
        GameEvents.GameplayEvents.SessionRestart += OnSessionRestart;

        // Initializes right away, then repeats for the next few frames in case the manager or the
        // selection becomes available later.
        Initialize(StateManager.playerAbilityManager);
        RestartDeferredInitialization();
    }

    private void OnDisable()
    {
        ActiveViews.Remove(this);
        GameEvents.PlayerAbilityEvents.AbilitySlotSelected -= OnAbilitySlotSelected;
        GameEvents.PlayerAbilityEvents.AbilityUnlocked -= OnAbilityUnlocked;
        GameEvents.PlayerAbilityEvents.SecondarySlotUnlocked -= OnSecondarySlotUnlocked;
        GameEvents.PlayerAbilityEvents.AbilitySlotUsed -= OnAbilitySlotUsed;
        GameEvents.GameplayEvents.SessionStarted -= OnSessionStarted;
        GameEvents.GameplayEvents.SessionRestart -= OnSessionRestart;
        StopInitializationRoutine();
        StopCooldownRoutine();
    }

    /// <summary>
    /// Iterates backwards so destroyed views, which compare equal to null, can be removed during
    /// the loop.
    /// </summary>
    public static void SetAllVisible(bool value)
    {
        for (int i = ActiveViews.Count - 1; i >= 0; i--)
        {
            HoverCooldownView view = ActiveViews[i];
            if (view == null)
            {
                ActiveViews.RemoveAt(i);
                continue;
            }

            view.SetVisible(value);
        }
    }

    /// <summary>
    /// Falls back to the manager registered in StateManager when the given one is null. The pulse
    /// is stopped before refreshing, so the image starts from its base scale.
    /// </summary>
    public void Initialize(PlayerAbilityManager manager)
    {
        ResolveReferences();
        abilityManager = manager != null ? manager : StateManager.playerAbilityManager;
        RefreshDisplayedAbility();
        ConfigureOverlayCanvas();
        StopReadyPulse();
        RefreshView();
        StartCooldownRoutineIfNeeded();
    }

    /// <summary>
    /// Calling with the current value true still repositions and refreshes the view. Hiding sets
    /// alpha to 0, disables the image and stops both coroutines.
    /// </summary>
    public void SetVisible(bool value)
    {
        if (isVisible == value)
        {
            if (value)
            {
                UpdateOverlayTransform();
                RefreshView();
                StartCooldownRoutineIfNeeded();
            }
            return;
        }

        isVisible = value;

        if (canvasGroup != null)
        {
            canvasGroup.alpha = value ? 1f : 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        if (!value)
        {
            if (cooldownImage != null)
            {
                cooldownImage.enabled = false;
            }

            StopCooldownRoutine();
            StopReadyPulse();
            return;
        }

        if (value)
        {
            UpdateOverlayTransform();
            RefreshView();
            StartCooldownRoutineIfNeeded();
        }
    }

    private void OnAbilitySlotSelected(PlayerAbilitySlotType slotType, PlayerAbilityType type)
    {
        if (slotType != this.slotType)
        {
            return;
        }

        // The routine is restarted, so a newly selected ability's cooldown is drawn from its
        // current progress.
        displayedAbility = type;
        StopCooldownRoutine();
        StopReadyPulse();
        RefreshView();
        StartCooldownRoutineIfNeeded();
    }

    /// <summary>
    /// Any unlock refreshes the view, whichever slot this view shows.
    /// </summary>
    private void OnAbilityUnlocked(PlayerAbilityType type)
    {
        RefreshDisplayedAbility();
        RefreshView();
        StartCooldownRoutineIfNeeded();
    }

    private void OnSecondarySlotUnlocked()
    {
        if (slotType != PlayerAbilitySlotType.Secondary)
        {
            return;
        }

        RefreshDisplayedAbility();
        RefreshView();
        StartCooldownRoutineIfNeeded();
    }

    private void OnAbilitySlotUsed(PlayerAbilitySlotType slotType, PlayerAbilityType type)
    {
        if (slotType != this.slotType)
        {
            return;
        }

        // The selection is re-read before comparing, since the event may arrive before
        // displayedAbility has caught up. Uses of other abilities are ignored.
        if (type != displayedAbility)
        {
            RefreshDisplayedAbility();
        }

        if (type != displayedAbility)
        {
            return;
        }

        // The routine restarts, so a fresh cooldown animates from the start and no pulse from an
        // earlier run is left in place.
        StopCooldownRoutine();
        StopReadyPulse();
        StartCooldownRoutineIfNeeded();
    }

    private void OnSessionStarted()
    {
        RestartDeferredInitialization();
    }

    private void OnSessionRestart()
    {
        RestartDeferredInitialization();
    }

    private void RefreshView()
    {
        if (cooldownImage == null)
        {
            return;
        }

        RefreshDisplayedAbility();

        // An empty slot, a locked secondary slot or a non-selectable ability shows a full, hidden
        // image.
        bool shouldShowCooldown = ShouldShowCooldown() && displayedAbility.IsSelectable();
        cooldownImage.enabled = isVisible && shouldShowCooldown;

        if (!shouldShowCooldown)
        {
            cooldownImage.fillAmount = 1f;
            return;
        }

        cooldownImage.fillAmount = GetCooldownProgress();
    }

    /// <summary>
    /// Forces a screen-space overlay with sorting order 1000, so the image draws above overlay
    /// canvases with a lower order. Centered anchors and pivot make the rect's position a plain
    /// pixel point.
    /// </summary>
    private void ConfigureOverlayCanvas()
    {
        if (canvas == null)
        {
            return;
        }

        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.worldCamera = null;
        canvas.pixelPerfect = false;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 1000;

        if (cooldownRect != null)
        {
            cooldownRect.anchorMin = new Vector2(0.5f, 0.5f);
            cooldownRect.anchorMax = new Vector2(0.5f, 0.5f);
            cooldownRect.pivot = new Vector2(0.5f, 0.5f);
        }

        UpdateOverlayTransform();
    }

    private void UpdateOverlayTransform()
    {
        if (cooldownRect == null || followTarget == null)
        {
            return;
        }

        Camera gameplayCamera = StateManager.cameraController != null
            ? StateManager.cameraController.cam
            : Camera.main;
        if (gameplayCamera == null)
        {
            return;
        }

        // The offset is added in screen pixels after projecting, so it stays constant whatever the
        // camera zoom.
        Vector3 screenPosition = gameplayCamera.WorldToScreenPoint(followTarget.position);
        cooldownRect.position = (Vector2)screenPosition + screenOffset;

        float screenDiameter = ResolveScreenDiameter(gameplayCamera);
        cooldownRect.sizeDelta = Vector2.one * screenDiameter;
    }

    /// <summary>
    /// Projects both horizontal ends of the sprite's larger half-extent. Example: extents (0.5,
    /// 0.75) give radius 0.75, so a width of 1.5 world units; at 100 pixels per unit that is 150
    /// pixels. Without a renderer the width is 64, and it is never below 1.
    /// </summary>
    private float ResolveScreenDiameter(Camera gameplayCamera)
    {
        if (followRenderer == null)
        {
            return 64f;
        }

        Bounds bounds = followRenderer.bounds;
        Vector3 center = bounds.center;
        float radius = Mathf.Max(bounds.extents.x, bounds.extents.y);
        Vector3 left = gameplayCamera.WorldToScreenPoint(center - (Vector3.right * radius));
        Vector3 right = gameplayCamera.WorldToScreenPoint(center + (Vector3.right * radius));
        return Mathf.Max(1f, Mathf.Abs(right.x - left.x));
    }

    /// <summary>
    /// No routine starts while one is running, while the object is inactive (StartCoroutine would
    /// fail), when nothing should be shown, or when the ability is already ready. So no pulse plays
    /// for an ability that was ready all along.
    /// </summary>
    private void StartCooldownRoutineIfNeeded()
    {
        if (cooldownRoutine != null)
        {
            return;
        }

        if (!CanStartRoutine())
        {
            return;
        }

        if (!CanShowCooldown())
        {
            return;
        }

        if (GetCooldownProgress() >= 0.999f)
        {
            return;
        }

        cooldownRoutine = StartCoroutine(CooldownRoutine());
    }

    private IEnumerator CooldownRoutine()
    {
        if (cooldownImage == null)
        {
            yield break;
        }

        // If CanShowCooldown turns false mid-cooldown, the loop exits without a pulse and the fill
        // keeps its last value.
        cooldownImage.enabled = isVisible && CanShowCooldown();

        while (CanShowCooldown())
        {
            float progress = GetCooldownProgress();
            cooldownImage.fillAmount = progress;

            // The 0.999 threshold treats progress that is nearly complete as ready, since exactly
            // 1 might never be reported.
            if (progress >= 0.999f)
            {
                cooldownImage.fillAmount = 1f;
                PlayReadyPulse();
                break;
            }

            yield return null;
        }

        // Cleared at the end so StartCooldownRoutineIfNeeded can start the next cooldown.
        cooldownRoutine = null;
    }

    private bool CanShowCooldown()
    {
        return cooldownImage != null &&
            TryResolveAbilityManager() &&
            ShouldShowCooldown() &&
            displayedAbility.IsSelectable();
    }

    private bool ShouldShowCooldown()
    {
        return displayedAbility != PlayerAbilityType.None &&
            (slotType != PlayerAbilitySlotType.Secondary || PlayerAbilityExtension.HasSecondarySlot());
    }

    /// <summary>
    /// A missing manager reports 1, which is treated as ready with nothing to animate.
    /// </summary>
    private float GetCooldownProgress()
    {
        if (!TryResolveAbilityManager())
        {
            return 1f;
        }

        return abilityManager.GetCooldownProgress(displayedAbility);
    }

    private void RefreshDisplayedAbility()
    {
        displayedAbility = PlayerAbilityExtension.GetSelectedAbility(slotType);
    }

    private bool TryResolveAbilityManager()
    {
        if (abilityManager != null)
        {
            return true;
        }

        abilityManager = StateManager.playerAbilityManager;
        return abilityManager != null;
    }

    private void StopCooldownRoutine()
    {
        if (cooldownRoutine == null)
        {
            return;
        }

        StopCoroutine(cooldownRoutine);
        cooldownRoutine = null;
    }

    private void RestartDeferredInitialization()
    {
        if (!CanStartRoutine())
        {
            return;
        }

        StopInitializationRoutine();
        initializationRoutine = StartCoroutine(DeferredInitializationRoutine());
    }

    private IEnumerator DeferredInitializationRoutine()
    {
        for (int i = 0; i < DeferredInitializationFrames; i++)
        {
            yield return null;
            Initialize(StateManager.playerAbilityManager);
        }

        initializationRoutine = null;
    }

    private void StopInitializationRoutine()
    {
        if (initializationRoutine == null)
        {
            return;
        }

        StopCoroutine(initializationRoutine);
        initializationRoutine = null;
    }

    /// <summary>
    /// Nothing happens without a rect or while inactive. The sound plays first, then StopReadyPulse
    /// resets the scale, so overlapping pulses restart from the base scale.
    /// </summary>
    private void PlayReadyPulse()
    {
        if (cooldownRect == null || !CanStartRoutine())
        {
            return;
        }

        AudioManager.Play(readyPulseSFX.clip, AudioType.Gameplay, readyPulseSFX.volume, false, RandomPitch.Medium, readyPulseSFX.priority, false);

        StopReadyPulse();
        readyPulseRoutine = StartCoroutine(ReadyPulseRoutine());
    }

    private bool CanStartRoutine()
    {
        return isActiveAndEnabled && gameObject.activeInHierarchy;
    }

    private void StopReadyPulse()
    {
        if (readyPulseRoutine != null)
        {
            StopCoroutine(readyPulseRoutine);
            readyPulseRoutine = null;
        }

        if (cooldownRect != null)
        {
            cooldownRect.localScale = baseScale;
        }
    }

    private IEnumerator ReadyPulseRoutine()
    {
        Vector3 targetScale = baseScale * readyPulseScale;

        yield return ScaleOverTime(baseScale, targetScale, readyPulseDuration);
        yield return ScaleOverTime(targetScale, baseScale, readyPulseDuration);

        readyPulseRoutine = null;
    }

    /// <summary>
    /// A non-positive duration snaps straight to the end scale. Clamping t keeps the unclamped lerp
    /// in range, and the final assignment corrects any small shortfall on the last frame.
    /// </summary>
    private IEnumerator ScaleOverTime(Vector3 from, Vector3 to, float duration)
    {
        if (duration <= 0f)
        {
            cooldownRect.localScale = to;
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            cooldownRect.localScale = Vector3.LerpUnclamped(from, to, t);
            yield return null;
        }

        cooldownRect.localScale = to;
    }
}
