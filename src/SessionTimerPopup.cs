/*
 * Runs the session countdown: a filler bar that shrinks to zero width, a torch flame that scales
 * down over the second half, and a seconds label. A session start resets the visuals, reads the
 * duration and runs the ShrinkX coroutine. The coroutine handle timerCR marks a running session,
 * and extensions and end requests are ignored while it is null. The session ends either when the
 * coroutine runs out or when an end request animates everything to zero, and both paths raise
 * SessionEnded. StopRuntimeAnimations runs before new visuals are applied, so stale tweens and the
 * coroutine cannot overwrite them.
 */
using System.Collections;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core;
using DG.Tweening.Plugins.Options;
using TMPro;
using UnityEngine;
using Utils.Extensions;

public class SessionTimerPopup : Popup
{
    public RectTransform filler;
    public RectTransform torchFire;
    public RectTransform torchSmoke;
    public TextMeshProUGUI timer;

    /// <summary>
    /// Label updates per second while counting, kept at 5 or more both by Min and again inside
    /// ShrinkX.
    /// </summary>
    [Header("Performance")]
    [SerializeField, Min(5f)] private float timerTextRefreshRate = 10f;

    public Coroutine timerCR;

    private float startWidth;
    private float nextTimerTextRefresh;
    /// <summary>
    /// int.MinValue means nothing has been shown yet, which forces the next SetTimerText call to
    /// write the label.
    /// </summary>
    private int lastShownTimerCentiseconds = int.MinValue;
    private Tween timerTextTween;

    private float currentTimer;
    private float currentDuration;

    void Awake()
    {
        // Full bar width, captured once and used by ApplyReadyVisuals to restore the bar between
        // sessions.
        startWidth = filler.sizeDelta.x;
    }

    public void Start()
    {
        GameEvents.GameplayEvents.SessionStarted += OnSessionStarted;
        GameEvents.GameplayEvents.SessionEndRequested += OnEndLootingButton;
        GameEvents.GameplayEvents.SessionDurationExtended += ExtendDuration;
    }

    void OnDestroy()
    {
        StopRuntimeAnimations();
        GameEvents.GameplayEvents.SessionStarted -= OnSessionStarted;
        GameEvents.GameplayEvents.SessionEndRequested -= OnEndLootingButton;
        GameEvents.GameplayEvents.SessionDurationExtended -= ExtendDuration;
    }

    public void OnSessionStarted()
    {
        StopRuntimeAnimations();
        ApplyReadyVisuals();
        // Session data is used when present; when SessionData is null, the shared SessionDuration
        // value is used instead.
        currentDuration = StateManager.SessionData?.Values.Duration ?? Utils.Skills.SkillExtension.GetSharedValue(SharedValueType.SessionDuration).value;
        currentTimer = currentDuration;
        SetTimerText(currentTimer);
        timerCR = StartCoroutine(ShrinkX());
    }

    public IEnumerator ShrinkX()
    {
        float startWidth = filler.sizeDelta.x;
        float elapsed = 0;
        nextTimerTextRefresh = 0f;
        lastShownTimerCentiseconds = int.MinValue;
        // currentDuration is read again on every frame, so an extension changes both the loop end
        // and the fill. For example, with 30 s and 15 s elapsed the bar is at 50%; extending by 30
        // s makes t = 0.25 and the bar jumps back to 75%.
        while (elapsed < currentDuration)
        {
            float t = elapsed / currentDuration;

           
            float newWidth = Mathf.Lerp(startWidth, 0, t);
            Mathf.Lerp(1, 0, t);
            filler.sizeDelta = new Vector2(newWidth, filler.sizeDelta.y);
           

            // The flame starts shrinking only at the halfway point. For example, with 60 s and 45
            // s elapsed, fireT = (45-30)/30 = 0.5, so the flame is at half scale.
            if (elapsed >= currentDuration * 0.5f)
            {
                float fireT = (elapsed - currentDuration * 0.5f) / (currentDuration * 0.5f);
                torchFire.localScale = Vector3.Lerp(Vector3.one, Vector3.zero, fireT);
            }
            
            currentTimer = currentDuration - elapsed;
            // Limits label writes; at the default rate of 10 the text refreshes at most every 0.1
            // s of elapsed time.
            if (elapsed >= nextTimerTextRefresh)
            {
                SetTimerText(currentTimer);
                nextTimerTextRefresh = elapsed + (1f / Mathf.Max(5f, timerTextRefreshRate));
            }
            // elapsed advances only after the frame's work, so the first frame draws the full bar
            // and the full time.
            elapsed += Time.deltaTime;
            yield return null;
        }

        timer.color = GameColors.WarningRed;
        timer.SetTextIfChanged(FormatSeconds("0"));
        torchFire.localScale = Vector3.zero;
        torchSmoke.gameObject.SetActive(true);
        torchSmoke.DOScale(Vector3.one, 2);

        // Cleared before SessionEnded is raised, so later end requests or extensions see no
        // running session.
        timerCR = default;
        GameEvents.GameplayEvents.SessionEnded?.Invoke();
    }

    private void ExtendDuration(float seconds)
    {
        if (timerCR == null || seconds <= 0)
            return;

        currentDuration += seconds;
        lastShownTimerCentiseconds = int.MinValue;
    }

    public void OnEndLootingButton()
    {
        if (timerCR == null)
        {
            return;
        }

        StopRuntimeAnimations();
        // On an end request the bar and flame shrink to zero over 0.5 s. The label counts down
        // from the remaining time to 0 through a tween kept in timerTextTween, so a reset can kill
        // it.
        filler.DOSizeDelta(new Vector2(0, filler.sizeDelta.y), duration: .5f);
        torchFire.DOScale(0, duration: .5f);
        timerTextTween = TextExtension.TextAnimForSeconds(LocalizationManager.GetString(Table.UI,"Cooldown_Seconds"), currentTimer, 0, timer, .5f);
        torchSmoke.gameObject.SetActive(true);
        torchSmoke.DOScale(Vector3.one, 2);

        GameEvents.GameplayEvents.SessionEnded?.Invoke();
    }

    public void Reset()
    {
        StopRuntimeAnimations();
        ApplyReadyVisuals();
    }

    private void ApplyReadyVisuals()
    {
        timer.color = Color.white;
        timer.SetTextIfChanged(null);
        lastShownTimerCentiseconds = int.MinValue;
        filler.sizeDelta = new Vector2(startWidth, filler.sizeDelta.y);
        torchFire.localScale = Vector3.one;

        torchSmoke.localScale = Vector3.zero;
        torchSmoke.gameObject.SetActive(false);
    }

    private void StopRuntimeAnimations()
    {
        if (timerCR != null)
        {
            StopCoroutine(timerCR);
            timerCR = null;
        }

        timerTextTween?.Kill();
        timerTextTween = null;
        filler.DOKill();
        torchFire.DOKill();
        torchSmoke.DOKill();
        timer.transform.DOKill();
    }

    private string FormatSeconds(string value)
    {
        return LocalizationManager.GetString(Table.UI, "Cooldown_Seconds").Format(value);
    }

    private void SetTimerText(float seconds)
    {
        // Rounds up to hundredths and never goes below 0, so 1.234 s shows as 1.24. A value equal
        // to the last one shown skips the update.
        int centiseconds = Mathf.Max(0, Mathf.CeilToInt(seconds * 100f));
        if (centiseconds == lastShownTimerCentiseconds)
            return;

        lastShownTimerCentiseconds = centiseconds;
        timer.SetTextIfChanged(FormatSeconds((centiseconds * .01f).ToString("F2")));
    }
}
