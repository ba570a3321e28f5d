/*
 * Spawns drifting background objects from two pools at fixed intervals, sending each from just
 * above the camera view to just below it, and tints the faded backdrop, those objects and a bottom
 * particle system according to a theme. Themes come from BackgroundThemeData: each popup with a
 * configured theme is pushed onto a stack, and closing one reapplies the newest remaining theme or
 * the default. Game state hides the effect and stops spawning during Play and EndingFinale, while
 * an expedition popup freezes live objects and stops spawning until it closes. Every frame the
 * backdrop is refitted and the particle system repositioned if the screen size or the camera's
 * orthographic size changed.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class Background : MonoBehaviour
{
    /// <summary>
    /// Shader property ID for "_Color", written through property blocks so the tint reaches the
    /// material rather than SpriteRenderer.color.
    /// </summary>
    private static readonly int MainColorId = Shader.PropertyToID("_Color");

    [SerializeField] PoolObject pool;
    [SerializeField] PoolObject secondaryPool;
    [SerializeField] BackgroundThemeData themeData;
    [SerializeField] SpriteRenderer fadedBackgroundRenderer;
    [SerializeField] ParticleSystem bottomParticleSystem;
    [SerializeField] Camera targetCamera;
    [SerializeField] bool autoFitFadedBackground = true;
    /// <summary>
    /// Multiplier applied after the minimum cover scale, so 1.2 makes the backdrop 20% larger than
    /// needed to fill the view.
    /// </summary>
    [SerializeField, Min(1f)] float fadedBackgroundFitPadding = 1.2f;
    [SerializeField] bool autoPositionBottomParticleSystem = true;
    /// <summary>
    /// Viewport coordinates: (0.5, 0.05) is horizontally centred and 5% up from the bottom edge.
    /// </summary>
    [SerializeField] Vector2 bottomParticleViewportPosition = new Vector2(0.5f, 0.05f);
    /// <summary>
    /// Scales only the RGB of the theme color for particles, so values above 1 brighten them and
    /// alpha is left unchanged.
    /// </summary>
    [SerializeField, Min(1f)] float particleColorBrightness = 1.35f;
    [SerializeField, Min(0.05f)] float spawnInterval = 0.5f;
    [SerializeField, Min(0.05f)] float secondarySpawnInterval = 0.5f;
    /// <summary>
    /// Spawn x is drawn from [padding, 1 - padding]; the 0.45 cap keeps that range from becoming
    /// empty or inverted.
    /// </summary>
    [SerializeField, Range(0f, 0.45f)] float horizontalViewportPadding = 0.05f;
    /// <summary>
    /// Viewport Y above 1 spawns objects just above the top edge, and the despawn Y below 0 lets
    /// them leave past the bottom edge before they vanish.
    /// </summary>
    [SerializeField] float spawnViewportY = 1.05f;
    [SerializeField] float despawnViewportY = -0.1f;
    /// <summary>
    /// Every spawn and despawn position is placed on this z plane.
    /// </summary>
    [SerializeField] float worldZ = 0f;

    /// <summary>
    /// Created on first use in ApplyFadedBackgroundMainColor and reused afterwards.
    /// </summary>
    private MaterialPropertyBlock fadedBackgroundPropertyBlock;
    /// <summary>
    /// Held so a new color change can kill an in-progress tween before starting its own; each tween
    /// clears its field when it completes.
    /// </summary>
    private Tween fadedBackgroundTween;
    private Tween particleColorTween;
    /// <summary>
    /// Starting far in the past lets the first Update pass the interval check at once.
    /// </summary>
    private float lastSpawnTime = -99f;
    private float lastSecondarySpawnTime = -99f;
    /// <summary>
    /// Zero until the first Update, which therefore always triggers a refit.
    /// </summary>
    private int lastScreenWidth;
    private int lastScreenHeight;
    private float lastCameraOrthographicSize;
    /// <summary>
    /// Used as a stack: the last entry is the most recently opened popup that has a theme.
    /// </summary>
    private readonly List<ViewerType> activeThemedPopups = new List<ViewerType>();
    /// <summary>
    /// Passed to newly spawned objects so they match the current theme.
    /// </summary>
    private Color currentBackgroundObjectColor = Color.white;
    private Color currentFadedBackgroundColor = Color.white;
    private Color currentParticleColor = Color.white;
    private GameState currentGameState = GameState.Menu;
    private bool shouldSpawn = true;
    private bool isPausedForExpeditionPopup;

    /// <summary>
    /// Falls back to Camera.main when no camera is assigned.
    /// </summary>
    private Camera CachedCamera => targetCamera != null ? targetCamera : Camera.main;

    void Awake()
    {
        // Detaching with worldPositionStays false and resetting the scale keeps the viewport-based
        // positions free of any former parent's transform.
        transform.SetParent(null, false);
        transform.localScale = Vector3.one;

        if (pool != null)
        {
            pool.CreatePool(pool.transform);
        }

        if (secondaryPool != null)
        {
            secondaryPool.CreatePool(secondaryPool.transform);
        }

        // Applies visibility for the starting Menu state before the first Update can spawn
        // anything.
        UpdateVisibility(IsVisibleForState(currentGameState));
        FitFadedBackgroundToCamera();
        PositionBottomParticleSystem();
        // The first theme is applied with zero duration, so it appears without a transition.
        ApplyInitialTheme();
    }

    void Start()
    {
        // Subscriptions made here are all removed in OnDestroy.
        GameEvents.GameStateChanged += OnGameStateChanged;
        GameEvents.VisualEvents.SetFadedBackgroundColor += SetRoomPreviewBackgroundColor;
        GameEvents.VisualEvents.PopupOpened += OnPopupOpened;
        GameEvents.VisualEvents.PopupClosed += OnPopupClosed;
        GameEvents.ExpeditionEvents.PopupOpened += OnExpeditionPopupOpened;
        GameEvents.ExpeditionEvents.PopupClosed += OnExpeditionPopupClosed;
    }

    void OnDestroy()
    {
        // Killing the tweens stops their update callbacks from writing to the renderer or particle
        // system after this object is gone.
        if (fadedBackgroundTween != null)
        {
            fadedBackgroundTween.Kill();
            fadedBackgroundTween = null;
        }

        if (particleColorTween != null)
        {
            particleColorTween.Kill();
            particleColorTween = null;
        }

        GameEvents.GameStateChanged -= OnGameStateChanged;
        GameEvents.VisualEvents.SetFadedBackgroundColor -= SetRoomPreviewBackgroundColor;
        GameEvents.VisualEvents.PopupOpened -= OnPopupOpened;
        GameEvents.VisualEvents.PopupClosed -= OnPopupClosed;
        GameEvents.ExpeditionEvents.PopupOpened -= OnExpeditionPopupOpened;
        GameEvents.ExpeditionEvents.PopupClosed -= OnExpeditionPopupClosed;
    }

    public void OnGameStateChanged(GameState state)
    {
        currentGameState = state;
        UpdateVisibility(IsVisibleForState(state));
    }

    private void OnExpeditionPopupOpened(ExpeditionRuntimeSnapshot _)
    {
        // Existing objects freeze in place and hide, and no new ones spawn while the flag holds.
        isPausedForExpeditionPopup = true;
        shouldSpawn = false;
        SetPoolsPaused(true);
    }

    private void OnExpeditionPopupClosed()
    {
        isPausedForExpeditionPopup = false;
        SetPoolsPaused(false);
        // Spawning is recomputed from the current state rather than simply re-enabled, so closing
        // the popup during Play does not restart it.
        UpdateVisibility(IsVisibleForState(currentGameState));
    }

    private void OnPopupOpened(ViewerType viewerType)
    {
        // Popups without a theme are never tracked, so closing them later changes nothing.
        if (themeData == null || !themeData.TryGetTheme(viewerType, out BackgroundThemeSettings settings))
        {
            return;
        }

        // Remove followed by Add moves an already-open viewer type to the top instead of storing
        // it twice.
        activeThemedPopups.Remove(viewerType);
        activeThemedPopups.Add(viewerType);
        ApplyTheme(settings, settings.TransitionDuration);
    }

    private void OnPopupClosed(ViewerType viewerType)
    {
        // Only a tracked popup triggers a reapply; after removal the newest remaining theme wins.
        if (themeData == null || !activeThemedPopups.Remove(viewerType))
        {
            return;
        }

        ApplyTopTheme();
    }

    void Update()
    {
        // The refit check runs even when spawning is off, so the backdrop stays fitted while
        // hidden.
        RefitFadedBackgroundIfNeeded();

        if (!shouldSpawn)
        {
            return;
        }

        TrySpawnFromPool(pool, spawnInterval, ref lastSpawnTime);
        TrySpawnFromPool(secondaryPool, secondarySpawnInterval, ref lastSecondarySpawnTime);
    }

    public void UpdateVisibility(bool isVisible)
    {
        // An expedition pause overrides visibility; spawning requires both conditions.
        shouldSpawn = isVisible && !isPausedForExpeditionPopup;

        // Hiding deactivates both pools, while showing again only re-enables spawning.
        if (!isVisible)
        {
            if (pool != null)
            {
                pool.DeactivatePool();
            }

            if (secondaryPool != null)
            {
                secondaryPool.DeactivatePool();
            }
        }
    }

    private void SetPoolsPaused(bool paused)
    {
        SetPoolPaused(pool, paused);
        SetPoolPaused(secondaryPool, paused);
    }

    private static void SetPoolPaused(PoolObject targetPool, bool paused)
    {
        targetPool?.ForEachPooledObject<BackgroundObject>(backgroundObject => backgroundObject.SetPaused(paused));
    }

    private static bool IsVisibleForState(GameState state)
    {
        // Hidden during Play and EndingFinale and visible in every other state.
        return state != GameState.Play && state != GameState.EndingFinale;
    }

    private void ApplyInitialTheme()
    {
        if (themeData == null)
        {
            ApplyTheme(BackgroundThemeSettings.Default, 0f);
            return;
        }

        // The MenuPopup theme is preferred at startup, and the data's default theme is used when
        // it has none.
        BackgroundThemeSettings settings = themeData.TryGetTheme(ViewerType.MenuPopup, out BackgroundThemeSettings menuSettings)
            ? menuSettings
            : themeData.DefaultTheme;

        ApplyTheme(settings, 0f);
    }

    /// <summary>
    /// Scans from newest to oldest: with [A, B] open and B closed, A's theme applies; with nothing
    /// left, the default theme applies using its own transition duration.
    /// </summary>
    private void ApplyTopTheme()
    {
        for (int i = activeThemedPopups.Count - 1; i >= 0; i--)
        {
            if (themeData.TryGetTheme(activeThemedPopups[i], out BackgroundThemeSettings settings))
            {
                ApplyTheme(settings, settings.TransitionDuration);
                return;
            }
        }

        ApplyTheme(themeData.DefaultTheme, themeData.DefaultTheme.TransitionDuration);
    }

    private void ApplyTheme(BackgroundThemeSettings settings, float duration)
    {
        // Particle activity is always set, while the two color targets change only when the
        // theme's flags allow them. The object color also drives the particle color.
        SetBottomParticleActive(settings.BottomParticleActive);

        if (settings.AdjustBackgroundImage)
        {
            SetBackgroundImageColor(settings.Color, duration);
        }

        if (settings.AdjustBackgroundObjects)
        {
            SetBackgroundObjectColor(settings.Color, duration);
        }
    }

    /// <summary>
    /// Kills any running backdrop tween, then sets the color instantly for a duration of zero or
    /// less; otherwise DOTween moves currentFadedBackgroundColor toward the target and pushes each
    /// step through ApplyFadedBackgroundMainColor.
    /// </summary>
    private void SetBackgroundImageColor(Color color, float duration)
    {
        if (fadedBackgroundRenderer == null)
        {
            return;
        }

        if (fadedBackgroundTween != null)
        {
            fadedBackgroundTween.Kill();
            fadedBackgroundTween = null;
        }

        if (duration <= 0f)
        {
            currentFadedBackgroundColor = color;
            ApplyFadedBackgroundMainColor();
            return;
        }

        fadedBackgroundTween = DOTween
            .To(() => currentFadedBackgroundColor, value => currentFadedBackgroundColor = value, color, duration)
            .OnUpdate(ApplyFadedBackgroundMainColor)
            .SetTarget(fadedBackgroundRenderer)
            .OnComplete(() => fadedBackgroundTween = null);
    }

    /// <summary>
    /// Room preview colors bypass the theme flags and always tint both the backdrop and the
    /// objects.
    /// </summary>
    private void SetRoomPreviewBackgroundColor(Color color, float duration)
    {
        SetBackgroundImageColor(color, duration);
        SetBackgroundObjectColor(color, duration);
    }

    /// <summary>
    /// Stores the color for future spawns, retints the pooled objects in both pools and tints the
    /// particles.
    /// </summary>
    private void SetBackgroundObjectColor(Color color, float duration)
    {
        currentBackgroundObjectColor = color;
        ApplyBackgroundObjectColor(pool, color, duration);
        ApplyBackgroundObjectColor(secondaryPool, color, duration);
        SetParticleSystemColor(color, duration);
    }

    private static void ApplyBackgroundObjectColor(PoolObject targetPool, Color color, float duration)
    {
        targetPool?.ForEachPooledObject<BackgroundObject>(backgroundObject => backgroundObject.SetThemeColor(color, duration));
    }

    /// <summary>
    /// Uses the distance from the camera to the worldZ plane as the viewport depth, then forces z
    /// to worldZ; with no camera it returns the origin on that plane.
    /// </summary>
    private Vector3 GetViewportWorldPosition(float viewportX, float viewportY)
    {
        Camera cam = CachedCamera;
        if (cam == null)
        {
            return new Vector3(0f, 0f, worldZ);
        }

        float distanceFromCamera = Mathf.Abs(worldZ - cam.transform.position.z);
        Vector3 worldPosition = cam.ViewportToWorldPoint(new Vector3(viewportX, viewportY, distanceFromCamera));
        worldPosition.z = worldZ;
        return worldPosition;
    }

    /// <summary>
    /// Spawns only when strictly more than interval seconds have passed: with interval 0.5 and the
    /// last spawn at 10.0, nothing happens at 10.5 but a spawn happens at 10.51.
    /// </summary>
    private void TrySpawnFromPool(PoolObject targetPool, float interval, ref float lastSpawn)
    {
        if (targetPool == null || Time.time - lastSpawn <= interval)
        {
            return;
        }

        // The timestamp updates even if the pool has no free object, so the next attempt waits a
        // full interval.
        lastSpawn = Time.time;
        SpawnObject(targetPool);
    }

    void SpawnObject(PoolObject targetPool)
    {
        var backgroundObject = targetPool.GetObjFromPoolOnlyAvalilable<BackgroundObject>();
        if (backgroundObject == null)
        {
            return;
        }

        // Start and end share one x, so each object travels straight down; padding 0.05 gives x in
        // [0.05, 0.95].
        float viewportX = Random.Range(horizontalViewportPadding, 1f - horizontalViewportPadding);
        Vector3 spawnPosition = GetViewportWorldPosition(viewportX, spawnViewportY);
        Vector3 despawnPosition = GetViewportWorldPosition(viewportX, despawnViewportY);

        // The object is activated before Init, and Init deactivates it again if it has no sprites.
        backgroundObject.gameObject.SetActive(true);
        backgroundObject.Init(spawnPosition, despawnPosition, currentBackgroundObjectColor);
    }

    private void ApplyFadedBackgroundMainColor()
    {
        if (fadedBackgroundRenderer == null)
        {
            return;
        }

        if (fadedBackgroundPropertyBlock == null)
        {
            fadedBackgroundPropertyBlock = new MaterialPropertyBlock();
        }

        // The renderer color stays white so the tint comes only from _Color in the property block.
        // Reading the existing block first keeps its other properties.
        fadedBackgroundRenderer.color = Color.white;
        fadedBackgroundRenderer.GetPropertyBlock(fadedBackgroundPropertyBlock);
        fadedBackgroundPropertyBlock.SetColor(MainColorId, currentFadedBackgroundColor);
        fadedBackgroundRenderer.SetPropertyBlock(fadedBackgroundPropertyBlock);
    }

    private void RefitFadedBackgroundIfNeeded()
    {
        Camera cam = CachedCamera;
        if (cam == null)
        {
            return;
        }

        // Refits only when the screen width, screen height or orthographic size changed since the
        // last check.
        if (lastScreenWidth == Screen.width &&
            lastScreenHeight == Screen.height &&
            Mathf.Approximately(lastCameraOrthographicSize, cam.orthographicSize))
        {
            return;
        }

        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;
        lastCameraOrthographicSize = cam.orthographicSize;
        FitFadedBackgroundToCamera();
        PositionBottomParticleSystem();
    }

    private void FitFadedBackgroundToCamera()
    {
        Camera cam = CachedCamera;
        if (!autoFitFadedBackground || fadedBackgroundRenderer == null || fadedBackgroundRenderer.sprite == null || cam == null)
        {
            return;
        }

        Transform fadedBackgroundTransform = fadedBackgroundRenderer.transform;
        float backgroundZ = fadedBackgroundTransform.position.z;
        float distanceFromCamera = Mathf.Abs(backgroundZ - cam.transform.position.z);
        // Centers the backdrop on the camera at its own depth and keeps its original z.
        Vector3 centerWorldPosition = cam.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, distanceFromCamera));
        fadedBackgroundTransform.position = new Vector3(centerWorldPosition.x, centerWorldPosition.y, backgroundZ);

        Vector2 spriteSize = fadedBackgroundRenderer.sprite.bounds.size;
        // A zero-sized sprite would divide by zero, so the scale is left as it is.
        if (spriteSize.x <= 0f || spriteSize.y <= 0f)
        {
            return;
        }

        // Scales to cover both view dimensions: ortho size 5 gives height 10 and, at 16:9, width
        // 17.78; a 10x10 sprite gets max(1.778, 1.0) × 1.2 ≈ 2.13.
        float worldHeight = cam.orthographicSize * 2f;
        float requiredScale = Mathf.Max(
            (worldHeight * cam.aspect) / spriteSize.x,
            worldHeight / spriteSize.y) * fadedBackgroundFitPadding;

        fadedBackgroundTransform.localScale = Vector3.one * requiredScale;
    }

    private void PositionBottomParticleSystem()
    {
        Camera cam = CachedCamera;
        if (!autoPositionBottomParticleSystem || bottomParticleSystem == null || cam == null)
        {
            return;
        }

        Transform particleTransform = bottomParticleSystem.transform;
        float particleZ = particleTransform.position.z;
        // Viewport depth is taken from the particle system's own z, which is kept when the
        // position is written.
        float distanceFromCamera = Mathf.Abs(particleZ - cam.transform.position.z);
        Vector3 worldPosition = cam.ViewportToWorldPoint(new Vector3(
            bottomParticleViewportPosition.x,
            bottomParticleViewportPosition.y,
            distanceFromCamera));

        particleTransform.position = new Vector3(worldPosition.x, worldPosition.y, particleZ);
    }

    private void SetParticleSystemColor(Color color, float duration)
    {
        if (bottomParticleSystem == null)
        {
            return;
        }

        // Brightens the color before tweening, then follows the same kill, instant or tween steps
        // as the backdrop color.
        Color targetColor = GetBrightenedParticleColor(color);
        if (particleColorTween != null)
        {
            particleColorTween.Kill();
            particleColorTween = null;
        }

        if (duration <= 0f)
        {
            currentParticleColor = targetColor;
            ApplyParticleSystemColor();
            return;
        }

        particleColorTween = DOTween
            .To(() => currentParticleColor, value => currentParticleColor = value, targetColor, duration)
            .OnUpdate(ApplyParticleSystemColor)
            .SetTarget(bottomParticleSystem)
            .OnComplete(() => particleColorTween = null);
    }

    private void ApplyParticleSystemColor()
    {
        if (bottomParticleSystem == null)
        {
            return;
        }

        var main = bottomParticleSystem.main;
        // Writes startColor, so only newly emitted particles take the color.
        main.startColor = currentParticleColor;
    }

    private void SetBottomParticleActive(bool isActive)
    {
        if (bottomParticleSystem == null)
        {
            return;
        }

        GameObject particleObject = bottomParticleSystem.gameObject;
        // Returns early if the object is already in the requested state, so repeated theme
        // applications do not restart playback.
        if (particleObject.activeSelf == isActive)
        {
            return;
        }

        if (!isActive)
        {
            // Disabling stops emission and clears live particles before deactivating.
            bottomParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particleObject.SetActive(false);
            return;
        }

        particleObject.SetActive(true);
        // Reapplies the current color before Play so emission starts in the theme color.
        ApplyParticleSystemColor();
        bottomParticleSystem.Play(true);
    }

    /// <summary>
    /// Example: (0.6, 0.5, 0.4, 1) × 1.35 gives (0.81, 0.675, 0.54, 1); components can exceed 1.
    /// </summary>
    private Color GetBrightenedParticleColor(Color color)
    {
        return new Color(
            color.r * particleColorBrightness,
            color.g * particleColorBrightness,
            color.b * particleColorBrightness,
            color.a);
    }
}
