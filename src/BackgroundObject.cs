/*
 * Moves one pooled sprite from a start point to an end point over a random travel time, fading it
 * in at the start and out at the end, then deactivates it. Background calls Init on spawn,
 * SetThemeColor on theme changes and SetPaused during expedition popups. The drawn color is the
 * theme's RGB with alpha equal to the fade alpha times the theme alpha, written through a
 * MaterialPropertyBlock.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class BackgroundObject : MonoBehaviour
{
    private static readonly int MainColorId = Shader.PropertyToID("_Color");
    private static readonly Color OpaqueWhite = Color.white;

    [SerializeField] SpriteRenderer spriteRenderer;
    [SerializeField] List<Sprite> sprites;

    [SerializeField, Min(0.01f)] float fadeInDuration = 5.0f;
    /// <summary>
    /// Seconds, with x as the minimum and y as the maximum of the random travel time.
    /// </summary>
    [SerializeField] Vector2 travelDurationRange = new Vector2(28f, 30f);
    [SerializeField, Min(0.01f)] float fadeOutDuration = 1.0f;
    [SerializeField] Vector2 scaleRange = new Vector2(0.5f, 1.0f);
    [SerializeField] bool adjustColorWithBackgroundTheme = true;

    private Vector3 startPosition;
    private Vector3 endPosition;
    private MaterialPropertyBlock materialPropertyBlock;
    private float travelDuration;
    private float elapsedTime;
    private float fadeOutStartTime;
    /// <summary>
    /// False between ReturnToPool and the next Init, which stops Update from moving the object.
    /// </summary>
    private bool isAnimating;
    private bool isPaused;
    private Color currentThemeColor = Color.white;

    private void Awake()
    {
        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        materialPropertyBlock = new MaterialPropertyBlock();
    }

    private void Update()
    {
        if (!isAnimating || isPaused)
        {
            return;
        }

        // Time advances only while the object is unpaused, so a pause freezes both position and
        // fade.
        elapsedTime += Time.deltaTime;
        float ratio = Mathf.Clamp01(elapsedTime / travelDuration);

        transform.position = Vector3.LerpUnclamped(startPosition, endPosition, ratio);

        float currentAlpha = ResolveAlpha(elapsedTime);
        ApplyMainColor(currentAlpha);

        // Reaching the end returns the object to the pool at once.
        if (elapsedTime >= travelDuration)
        {
            ReturnToPool();
        }
    }

    public void Init(Vector3 spawnPosition, Vector3 targetPosition, Color themeColor)
    {
        // Without a renderer or sprites the object is deactivated immediately.
        if (spriteRenderer == null || sprites == null || sprites.Count == 0)
        {
            gameObject.SetActive(false);
            return;
        }

        startPosition = spawnPosition;
        endPosition = targetPosition;
        travelDuration = Random.Range(travelDurationRange.x, travelDurationRange.y);
        elapsedTime = 0f;
        // Travel 29 with fade-out 1 starts fading at 28; the result is clamped to 0 if the
        // fade-out is longer than the travel.
        fadeOutStartTime = Mathf.Max(0f, travelDuration - fadeOutDuration);
        isAnimating = true;
        isPaused = false;

        transform.position = spawnPosition;
        transform.localScale = Vector3.one * Random.Range(scaleRange.x, scaleRange.y);
        spriteRenderer.sprite = sprites[Random.Range(0, sprites.Count)];
        spriteRenderer.color = Color.white;
        // The theme color is applied instantly, and alpha 0 makes the object start invisible.
        SetThemeColor(themeColor, 0f);
        ApplyMainColor(0f);
    }

    public void SetThemeColor(Color color, float duration)
    {
        // Objects that opt out stay white whatever theme is passed.
        if (!adjustColorWithBackgroundTheme)
        {
            currentThemeColor = Color.white;
            ApplyMainColor(ResolveAlpha(elapsedTime));
            return;
        }

        // Kills any earlier color tween targeted at this object before applying the new color.
        DOTween.Kill(this);

        if (duration <= 0f)
        {
            currentThemeColor = color;
            ApplyMainColor(ResolveAlpha(elapsedTime));
            return;
        }

        DOTween
            .To(() => currentThemeColor, value => currentThemeColor = value, color, duration)
            .OnUpdate(() => ApplyMainColor(ResolveAlpha(elapsedTime)))
            .SetTarget(this);
    }

    public void ReturnToPool()
    {
        isAnimating = false;
        isPaused = false;
        // Clears pending color tweens, the sprite and the alpha so a reused object starts from a
        // blank state.
        DOTween.Kill(this);

        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = null;
            spriteRenderer.color = Color.white;
            ApplyMainColor(0f);
        }

        transform.localScale = Vector3.one;
        gameObject.SetActive(false);
    }

    public void SetPaused(bool paused)
    {
        isPaused = paused;

        if (spriteRenderer != null)
        {
            // The renderer is hidden while paused.
            spriteRenderer.enabled = !paused;
        }
    }

    /// <summary>
    /// With fade-in 5, t=2 gives 0.4; from 5 up to fadeOutStartTime it stays at 1; at 28.5 with
    /// fade-out starting at 28 and lasting 1, it gives 0.5. Fade-in takes precedence if the two
    /// fades overlap.
    /// </summary>
    private float ResolveAlpha(float currentTime)
    {
        if (currentTime < fadeInDuration)
        {
            return Mathf.Clamp01(currentTime / fadeInDuration);
        }

        if (currentTime < fadeOutStartTime)
        {
            return OpaqueWhite.a;
        }

        float fadeOutRatio = Mathf.Clamp01((currentTime - fadeOutStartTime) / fadeOutDuration);
        return 1f - fadeOutRatio;
    }

    private void ApplyMainColor(float alpha)
    {
        if (spriteRenderer == null)
        {
            return;
        }

        if (materialPropertyBlock == null)
        {
            materialPropertyBlock = new MaterialPropertyBlock();
        }

        Color color = new Color(
            currentThemeColor.r,
            currentThemeColor.g,
            currentThemeColor.b,
            alpha * currentThemeColor.a);
        spriteRenderer.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetColor(MainColorId, color);
        spriteRenderer.SetPropertyBlock(materialPropertyBlock);
    }
}
