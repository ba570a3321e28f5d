/*
 * Pulses the button's scale while codex discoveries are pending. A NewDiscovery event records its
 * tab with CodexNotificationCenter.AddPending and, on an active button, starts a looping tween
 * held in pulseTween. A PendingChanged event with nothing left pending stops the pulse, and so do
 * disabling, hovering and clicking.
 */
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

public class CodexButton : DefaultButton
{
    [Header("Codex Pulse")]
    [SerializeField] private float pulseScale = 1.12f;
    [SerializeField] private float pulseDuration = 0.35f;

    private Tween pulseTween;

    public override void OnEnable()
    {
        base.OnEnable();
        GameEvents.CodexEvents.NewDiscovery += OnCodexUpdateAvailable;
        CodexNotificationCenter.PendingChanged += OnPendingChanged;
    }

    private void OnDisable()
    {
        GameEvents.CodexEvents.NewDiscovery -= OnCodexUpdateAvailable;
        CodexNotificationCenter.PendingChanged -= OnPendingChanged;
        StopPulse(false);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        StopPulse(false);
        base.OnPointerEnter(eventData);
    }

    public override void OnClick()
    {
        StopPulse(false);
        base.OnClick();
    }

    private void OnCodexUpdateAvailable(CodexTab tab)
    {
        // The tab is recorded either way, but only an active, enabled button starts pulsing.
        if (!isActiveAndEnabled)
        {
            CodexNotificationCenter.AddPending(tab);
            return;
        }

        CodexNotificationCenter.AddPending(tab);
        StartPulse();
    }

    private void OnPendingChanged(CodexTab tab)
    {
        if (!CodexNotificationCenter.HasAnyPending)
        {
            StopPulse();
        }
    }

    private void StartPulse()
    {
        StopPulse(false);

        // Scale is clamped to at least 1 and duration to at least 0.01 s, so with the defaults the
        // button yoyos between scale 1 and 1.12 every 0.35 s, forever.
        pulseTween = transform
            .DOScale(Vector3.one * Mathf.Max(1f, pulseScale), Mathf.Max(0.01f, pulseDuration))
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo)
            .SetLink(gameObject);
    }

    private void StopPulse(bool complete = false)
    {
        if (pulseTween != null && pulseTween.IsActive())
        {
            pulseTween.Kill(complete);
            pulseTween = null;
        }

        // Scale returns to 1 even when no tween was running.
        transform.localScale = Vector3.one;
    }
}
