/*
 * Shows floating damage numbers within a per-frame start budget and a cap on active texts, and
 * animates them itself each frame. Play takes a DamageText from a local reuse list, or else from
 * PoolManager, places it at the hit point, and records an animation that rises toward a peak, then
 * shrinks and fades in its second half. Finished texts are hidden and put back on the reuse list.
 * Positions can be remapped from the gameplay camera to a separate camera that renders the text's
 * layer. Any game state other than Play clears both lists.
 */
using System.Collections.Generic;
using static GameEvents;
using UnityEngine;

public class DamageTextManager : MonoBehaviour
{
    public static DamageTextManager Instance;

    [SerializeField]
    private Camera damageTextCamera;

    /// <summary>
    /// Total number of active texts; the last criticalReserveCount slots are kept for critical
    /// hits.
    /// </summary>
    [SerializeField]
    private int maxActiveDamageTexts = 120;

    [SerializeField]
    private int criticalReserveCount = 20;

    /// <summary>
    /// New texts allowed per frame; critical hits may start criticalExtraStartedPerFrame more.
    /// </summary>
    [SerializeField]
    private int maxStartedPerFrame = 14;

    [SerializeField]
    private int criticalExtraStartedPerFrame = 6;

    private readonly List<DamageTextAnimation> activeAnimations = new List<DamageTextAnimation>(128);
    private readonly List<DamageText> reusableDamageTexts = new List<DamageText>(128);
    /// <summary>
    /// Frame that startedThisFrame belongs to; RefreshFrameBudget resets the count when
    /// Time.frameCount changes.
    /// </summary>
    private int startedFrame = -1;
    private int startedThisFrame;

    private void Awake()
    {
        Instance = this;

        if (activeAnimations.Capacity < maxActiveDamageTexts)
            activeAnimations.Capacity = maxActiveDamageTexts;
    }

    private void Start()
    {
        GameEvents.GameStateChanged += OnGameStateChanged;
    }

    private void OnDestroy()
    {
        GameEvents.GameStateChanged -= OnGameStateChanged;
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;

        for (int i = activeAnimations.Count - 1; i >= 0; i--)
        {
            DamageTextAnimation animation = activeAnimations[i];
            // A text that was hidden or destroyed elsewhere is dropped without being recycled.
            if (animation.DamageText == null || animation.Transform == null || !animation.DamageText.gameObject.activeSelf)
            {
                RemoveAnimationAt(i, false);
                continue;
            }

            animation.Elapsed += deltaTime;
            float progress = Mathf.Clamp01(animation.Elapsed / animation.Duration);
            animation.Transform.position = GetDamageTextPosition(Vector3.Lerp(animation.StartPosition, animation.TargetPosition, progress));

            if (progress > 0.5f)
            {
                // Scale runs from (progress − 0.4) / 0.75, so it starts 0.13 of the way to
                // TargetScale at the halfway point and ends 0.8 of the way; a 0.75 target ends
                // near 0.8.
                animation.Transform.localScale = Vector3.Lerp(Vector3.one, animation.TargetScale, (progress - 0.4f) / 0.75f);
                // Alpha falls from 1 at the halfway point to 0 at the end.
                animation.DamageText.SetAlpha(Mathf.Lerp(1f, 0f, (progress - 0.5f) / 0.5f));
            }

            if (progress >= 1f)
                RemoveAnimationAt(i, true);
            else
                activeAnimations[i] = animation;
        }
    }

    public void Play(Vector3 worldPos, float damage, bool isCritical = false)
    {
        if (!CanShowDamageText(isCritical))
            return;

        DamageText damageText = GetReusableDamageText();
        if (damageText == null)
            return;

        // Counted only once a text has actually been obtained.
        startedThisFrame++;

        damageText.Init(damage, isCritical);

        float duration = isCritical
            ? 1.25f
            : 1.0f;
        // Sideways jitter of up to 0.15 units on either side of the hit point.
        Vector3 targetPosition = worldPos + (Vector3.right * Random.Range(-0.15f, 0.15f));
        float height = isCritical ? 1.5f : 1.75f;
        float deltaZ = isCritical ? -2.0f : -2.0f;
        // The peak sits 0.25 units below the full height at most, and 2 units nearer along z.
        Vector3 peakPosition = targetPosition + new Vector3(0.0f, Random.Range(height - 0.25f, height), deltaZ);
        Transform damageTextTransform = damageText.transform;
        // Makes sure the remap camera can render this text's layer before the first position is
        // set.
        CacheDamageTextCamera(damageText.gameObject.layer);
        damageTextTransform.position = GetDamageTextPosition(targetPosition);
        damageTextTransform.localScale = Vector3.one;

        if (!damageText.gameObject.activeSelf)
            damageText.gameObject.SetActive(true);

        activeAnimations.Add(new DamageTextAnimation
        {
            DamageText = damageText,
            Transform = damageTextTransform,
            StartPosition = targetPosition,
            TargetPosition = peakPosition,
            TargetScale = isCritical ? Vector3.one * 0.9f : Vector3.one * 0.75f,
            Elapsed = 0f,
            Duration = duration
        });
    }

    public void OnGameStateChanged(GameState state)
    {
        if (state != GameState.Play)
        {
            ClearActiveDamageTexts();
        }
    }

    /// <summary>
    /// Ends a running animation early and recycles its text; a text that is not animating is
    /// recycled directly.
    /// </summary>
    public void Deactivate(DamageText damageText)
    {
        if (damageText == null)
            return;

        for (int i = activeAnimations.Count - 1; i >= 0; i--)
        {
            if (activeAnimations[i].DamageText == damageText)
            {
                RemoveAnimationAt(i, true);
                return;
            }
        }

        RecycleDamageText(damageText);
    }

    private void ClearActiveDamageTexts()
    {
        // Both lists are emptied without calling HideForReuse; after this, texts come only from
        // PoolManager.
        activeAnimations.Clear();
        reusableDamageTexts.Clear();
        PoolManager.instance?.DamageTxtPool?.DeactivatePool();
    }

    /// <summary>
    /// With the defaults (120 max, 20 reserve, 14 per frame, 6 extra), a normal hit needs fewer
    /// than 100 active texts and fewer than 14 started this frame, while a critical hit needs fewer
    /// than 120 active and fewer than 20 started.
    /// </summary>
    private bool CanShowDamageText(bool isCritical)
    {
        RefreshFrameBudget();

        int maxActive = Mathf.Max(0, maxActiveDamageTexts);
        if (activeAnimations.Count >= maxActive)
            return false;

        int frameLimit = Mathf.Max(1, maxStartedPerFrame);
        if (isCritical)
            return startedThisFrame < frameLimit + Mathf.Max(0, criticalExtraStartedPerFrame);

        if (startedThisFrame >= frameLimit)
            return false;

        int reservedSlots = Mathf.Clamp(criticalReserveCount, 0, maxActive);
        return activeAnimations.Count < maxActive - reservedSlots;
    }

    private void RefreshFrameBudget()
    {
        int currentFrame = Time.frameCount;
        if (startedFrame == currentFrame)
            return;

        startedFrame = currentFrame;
        startedThisFrame = 0;
    }

    /// <summary>
    /// Swap-remove that does not keep order, which is why Update runs backward; the text is
    /// recycled only when deactivateObject is true.
    /// </summary>
    private void RemoveAnimationAt(int index, bool deactivateObject)
    {
        DamageTextAnimation animation = activeAnimations[index];
        int lastIndex = activeAnimations.Count - 1;
        activeAnimations[index] = activeAnimations[lastIndex];
        activeAnimations.RemoveAt(lastIndex);

        if (deactivateObject && animation.DamageText != null)
            RecycleDamageText(animation.DamageText);
    }

    /// <summary>
    /// Takes entries from the end and discards null ones or ones still in use, then falls back to
    /// PoolManager.
    /// </summary>
    private DamageText GetReusableDamageText()
    {
        for (int i = reusableDamageTexts.Count - 1; i >= 0; i--)
        {
            DamageText damageText = reusableDamageTexts[i];
            reusableDamageTexts.RemoveAt(i);

            if (damageText == null)
                continue;
            if (damageText.IsAvailable)
                return damageText;
        }

        return PoolManager.instance != null ? PoolManager.instance.GetDamageText() : null;
    }

    private void RecycleDamageText(DamageText damageText)
    {
        if (damageText == null)
            return;

        damageText.HideForReuse();
        // The Contains check stops one text from sitting in the list twice and being handed out
        // twice.
        if (!reusableDamageTexts.Contains(damageText))
            reusableDamageTexts.Add(damageText);
    }

    /// <summary>
    /// Projects the point to the screen with the gameplay camera, then unprojects it with the
    /// damage-text camera at the point's depth along that camera's forward axis, raised to the near
    /// plane. This keeps the text over the same screen spot, and the position is unchanged when
    /// there is only one camera.
    /// </summary>
    private Vector3 GetDamageTextPosition(Vector3 gameplayWorldPosition)
    {
        Camera gameplayCamera = StateManager.cameraController != null ? StateManager.cameraController.cam : Camera.main;
        if (gameplayCamera == null || damageTextCamera == null || gameplayCamera == damageTextCamera)
            return gameplayWorldPosition;

        Vector3 screenPoint = gameplayCamera.WorldToScreenPoint(gameplayWorldPosition);
        float depth = Vector3.Dot(
            gameplayWorldPosition - damageTextCamera.transform.position,
            damageTextCamera.transform.forward);

        if (depth <= damageTextCamera.nearClipPlane)
            depth = damageTextCamera.nearClipPlane;

        screenPoint.z = depth;
        return damageTextCamera.ScreenToWorldPoint(screenPoint);
    }

    /// <summary>
    /// Keeps the current camera while it still renders the layer. Otherwise it takes the first
    /// camera other than the gameplay one whose culling mask includes the layer, and falls back to
    /// the gameplay camera or Camera.main.
    /// </summary>
    private void CacheDamageTextCamera(int damageTextLayer)
    {
        if (damageTextCamera != null && CameraCanRenderLayer(damageTextCamera, damageTextLayer))
            return;

        Camera gameplayCamera = StateManager.cameraController != null ? StateManager.cameraController.cam : null;
        Camera[] cameras = Camera.allCameras;
        for (int i = 0; i < cameras.Length; i++)
        {
            Camera candidate = cameras[i];
            if (candidate == null || candidate == gameplayCamera || !CameraCanRenderLayer(candidate, damageTextLayer))
                continue;

            damageTextCamera = candidate;
            return;
        }

        damageTextCamera = gameplayCamera != null ? gameplayCamera : Camera.main;
    }

    private static bool CameraCanRenderLayer(Camera camera, int layer)
    {
        // Tests the layer's bit in the culling mask; layer 5 checks the value 32.
        return (camera.cullingMask & (1 << layer)) != 0;
    }

    /// <summary>
    /// TargetPosition is the peak the text rises to, and TargetScale is what the scale moves toward
    /// in the second half.
    /// </summary>
    private struct DamageTextAnimation
    {
        public DamageText DamageText;
        public Transform Transform;
        public Vector3 StartPosition;
        public Vector3 TargetPosition;
        public Vector3 TargetScale;
        public float Elapsed;
        public float Duration;
    }
}
