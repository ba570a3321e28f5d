/*
 * Shows a session's running total for one coin type. CollectCoin events add to value at once, but
 * the visible feedback (sound, counting animation, scale pulse) is batched to at most one flush
 * per collectionBatchWindow, and Update flushes whatever arrived in between. The displayed number
 * and the pulse are driven by hand in Update on unscaled time, so they keep running at a time
 * scale of zero, while the open and Best animations use DOTween. SetValue jumps straight to a
 * number; SetAnimateValue counts up from zero over one second.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
using Utils.Extensions;
using DG.Tweening;
using static GameEvents.GameplayEvents;

public class SessionResourceUI : MonoBehaviour
{
    public CoinType type;
    public Image coinImage;
    public RectTransform target;
    public long value;
    public TextMeshProUGUI text;
    public GameObject Best;
    public SFX collectCoinSFX;
    public SFX sessionEndSFX;

    [Header("Collection Feedback")]
    [SerializeField] [Min(0.05f)] private float collectionBatchWindow = 0.12f;
    [SerializeField] [Min(0.05f)] private float collectionValueTweenDuration = 0.2f;
    /// <summary>
    /// Text updates per second during a count; values under 15 are raised to 15 where used.
    /// </summary>
    [SerializeField] [Min(15f)] private float collectionTextRefreshRate = 30f;
    [SerializeField] private bool listenToCollectionEvents = true;

    private Sequence openSequence;
    private Vector3 initialScale = Vector3.one;
    private Vector3 textInitialScale = Vector3.one;
    private Vector3 coinInitialScale = Vector3.one;
    /// <summary>
    /// The number the label currently shows; it differs from value while a count animates or
    /// feedback is pending.
    /// </summary>
    private long displayedValue;
    private long animationStartValue;
    private long animationTargetValue;
    private float valueAnimationElapsed;
    private float valueAnimationDuration;
    private float nextTextRefreshTime;
    private float nextCollectionFeedbackTime;
    private bool isValueAnimating;
    private bool hasPendingCollectionFeedback;
    private string lastTextValue;
    private float counterBumpElapsed;
    private float counterBumpDuration;
    private bool isCounterBumping;
    private bool isSubscribedToCollectionEvents;

    private void Awake()
    {
        initialScale = transform.localScale;

        if (text != null)
        {
            textInitialScale = text.transform.localScale;
        }

        if (coinImage != null)
        {
            coinInitialScale = coinImage.transform.localScale;
        }

        // Starts the shown number at the serialized value so that a first animation counts from
        // there.
        displayedValue = value;
        SetBest(false);
    }

    private void Update()
    {
        var unscaledTime = Time.unscaledTime;

        // Flushes feedback for coins that arrived inside the batch window once the window has
        // passed.
        if (hasPendingCollectionFeedback && unscaledTime >= nextCollectionFeedbackTime)
        {
            FlushCollectionFeedback();
        }

        if (isValueAnimating)
        {
            UpdateDisplayedValueAnimation(Time.unscaledDeltaTime, unscaledTime);
        }

        if (isCounterBumping)
        {
            UpdateCounterBump(Time.unscaledDeltaTime);
        }
    }

    public void Start()
    {
        SetCollectionEventsEnabled(listenToCollectionEvents);
    }

    private void OnDestroy()
    {
        SetCollectionEventsEnabled(false);
        openSequence?.Kill(false);
        transform.DOKill(false);
        text?.transform.DOKill(false);
        coinImage?.transform.DOKill(false);
        if (Best != null) Best.transform.DOKill(false);
    }

    public void Init(CoinType type)
    {
        this.type = type;
        coinImage.sprite = FindCoinSprite(type);
        SetBest(false);
        PlayOpenAnimation();
    }

    public void SetCollectionEventsEnabled(bool enabled)
    {
        listenToCollectionEvents = enabled;

        if (enabled)
        {
            // The subscription flag keeps repeated calls from adding the handler twice or removing
            // one that was never added.
            if (isSubscribedToCollectionEvents) return;

            CollectCoin += UpdateValue;
            isSubscribedToCollectionEvents = true;
            return;
        }

        if (!isSubscribedToCollectionEvents) return;

        CollectCoin -= UpdateValue;
        isSubscribedToCollectionEvents = false;
    }

    public void SetValue(long value)
    {
        // Drops pending batched feedback and any running count so that a later Update cannot
        // overwrite this value.
        CancelPendingCollectionFeedback();
        isValueAnimating = false;
        this.value = value;
        displayedValue = value;
        SetText(value.FormatBigNumber(2));
    }

    public void SetAnimateValue(long value)
    {
        CancelPendingCollectionFeedback();
        isValueAnimating = false;
        this.value = value;
        // Resets the shown number to zero so the count runs from zero up to the full total over
        // one second.
        displayedValue = 0;
        SetText(displayedValue.FormatBigNumber(2));
        AnimateDisplayedValue(this.value, 1f);
        PlayCounterBump();
        AudioManager.Play(sessionEndSFX.clip, AudioType.Gameplay, sessionEndSFX.volume, false, RandomPitch.Low, sessionEndSFX.priority, false);
    }

    public void SetBest(bool isBest)
    {
        if (Best == null) return;

        Best.SetActive(isBest);
        if (!isBest) return;

        Best.transform.DOKill(false);
        // Best pops in from zero after a 0.2 s delay, with a slight overshoot.
        Best.transform.localScale = Vector3.zero;
        Best.transform.DOScale(Vector3.one, 0.25f).SetEase(Ease.OutBack).SetDelay(0.2f);
    }

    public void UpdateValue(CoinType coin, int value)
    {
        if (type != coin) return;

        // The total changes at once; only its display waits. With a 0.12 s window and coins at 0,
        // 0.05 and 0.1 s, the first flushes immediately and the other two are shown together by
        // Update at 0.12 s.
        this.value += value;
        hasPendingCollectionFeedback = true;

        if (Time.unscaledTime >= nextCollectionFeedbackTime)
        {
            FlushCollectionFeedback();
        }
    }

    private void FlushCollectionFeedback()
    {
        if (!hasPendingCollectionFeedback) return;

        hasPendingCollectionFeedback = false;
        nextCollectionFeedbackTime = Time.unscaledTime + collectionBatchWindow;

        // The sound is suppressed while reward coin gain is muted, but the count and pulse still
        // play.
        if (!ExpeditionRuntimeManager.IsRewardCoinGainMuted)
        {
            AudioManager.Play(collectCoinSFX.clip, AudioType.Gameplay, collectCoinSFX.volume, false, RandomPitch.High, collectCoinSFX.priority, true);
        }

        // The count retargets from whatever number is currently shown, so a flush in the middle of
        // a count carries on from the partial number.
        AnimateDisplayedValue(value, collectionValueTweenDuration);
        PlayCounterBump();
    }

    private void AnimateDisplayedValue(long targetValue, float duration)
    {
        if (displayedValue == targetValue)
        {
            isValueAnimating = false;
            SetText(targetValue.FormatBigNumber(2));
            return;
        }

        animationStartValue = displayedValue;
        animationTargetValue = targetValue;
        valueAnimationElapsed = 0f;
        // Flooring the duration at 0.01 s keeps the division in the update finite.
        valueAnimationDuration = Mathf.Max(0.01f, duration);
        // Zero forces a text refresh on the first animated frame.
        nextTextRefreshTime = 0f;
        isValueAnimating = true;
    }

    private void UpdateDisplayedValueAnimation(float deltaTime, float unscaledTime)
    {
        valueAnimationElapsed += deltaTime;
        var normalizedTime = Mathf.Clamp01(valueAnimationElapsed / valueAnimationDuration);
        // Quadratic ease-out: at half time the value has covered 75% of the distance, so a count
        // from 0 to 1000 at t = 0.5 shows 750.
        var easedTime = 1f - (1f - normalizedTime) * (1f - normalizedTime);
        // The final frame uses the exact target, avoiding rounding drift from the double
        // arithmetic.
        var nextValue = normalizedTime >= 1f
            ? animationTargetValue
            : (long)Math.Round(animationStartValue + (animationTargetValue - (double)animationStartValue) * easedTime);

        // Text is rewritten at most collectionTextRefreshRate times per second, plus once at the
        // end; at 30 that is about every 33 ms.
        if (normalizedTime >= 1f || unscaledTime >= nextTextRefreshTime)
        {
            if (nextValue != displayedValue || normalizedTime >= 1f)
            {
                displayedValue = nextValue;
                SetText(nextValue.FormatBigNumber(2));
            }

            nextTextRefreshTime = unscaledTime + (1f / Mathf.Max(15f, collectionTextRefreshRate));
        }

        if (normalizedTime >= 1f)
        {
            displayedValue = animationTargetValue;
            isValueAnimating = false;
        }
    }

    private void PlayCounterBump()
    {
        counterBumpElapsed = 0f;
        counterBumpDuration = 0.2f;
        isCounterBumping = true;
        // Scales go back to base so that a retrigger in the middle of a pulse restarts from rest.
        if (text != null) text.transform.localScale = textInitialScale;
        if (coinImage != null) coinImage.transform.localScale = coinInitialScale;
    }

    private void UpdateCounterBump(float deltaTime)
    {
        counterBumpElapsed += deltaTime;
        var duration = Mathf.Max(0.01f, counterBumpDuration);
        var normalizedTime = Mathf.Clamp01(counterBumpElapsed / duration);
        // The pulse rises over the first 40% of the duration and falls over the remaining 60%;
        // with 0.2 s it peaks at 0.08 s.
        var pulse = normalizedTime < 0.4f
            ? Mathf.SmoothStep(0f, 1f, normalizedTime / 0.4f)
            : Mathf.SmoothStep(1f, 0f, (normalizedTime - 0.4f) / 0.6f);

        if (text != null)
        {
            // The text grows up to 10% and the coin icon up to 15%, each relative to the scale
            // captured in Awake.
            text.transform.localScale = Vector3.LerpUnclamped(textInitialScale, textInitialScale * 1.1f, pulse);
        }

        if (coinImage != null)
        {
            coinImage.transform.localScale = Vector3.LerpUnclamped(coinInitialScale, coinInitialScale * 1.15f, pulse);
        }

        if (normalizedTime < 1f) return;

        isCounterBumping = false;
        if (text != null) text.transform.localScale = textInitialScale;
        if (coinImage != null) coinImage.transform.localScale = coinInitialScale;
    }

    private void CancelPendingCollectionFeedback()
    {
        hasPendingCollectionFeedback = false;
        nextCollectionFeedbackTime = 0f;
    }

    private void PlayOpenAnimation()
    {
        openSequence?.Kill(false);
        transform.DOKill(false);
        // The panel starts at 85% size, overshoots to 108% in 0.12 s, then settles to its original
        // scale over 0.18 s.
        transform.localScale = initialScale * 0.85f;
        openSequence = DOTween.Sequence()
            .Append(transform.DOScale(initialScale * 1.08f, 0.12f).SetEase(Ease.OutQuad))
            .Append(transform.DOScale(initialScale, 0.18f).SetEase(Ease.OutBack));
    }

    private void SetText(string value)
    {
        // Identical strings are skipped so that repeated refreshes with the same formatted number
        // leave the text component alone.
        if (lastTextValue == value) return;

        lastTextValue = value;
        text.SetTextIfChanged(value);
    }

    private static Sprite FindCoinSprite(CoinType coinType)
    {
        // Returns the idle sprite of the first matching entry, or null when the sprite data, its
        // coin list or a match is missing.
        if (StateManager.SpriteData?.coinSpriteAnimationData == null) return null;

        for (int i = 0; i < StateManager.SpriteData.coinSpriteAnimationData.Count; i++)
        {
            var spriteData = StateManager.SpriteData.coinSpriteAnimationData[i];
            if (spriteData != null && spriteData.coinType == coinType)
                return spriteData.idle;
        }

        return null;
    }
}
