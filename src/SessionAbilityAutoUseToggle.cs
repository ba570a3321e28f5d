/*
 * Binds a Toggle to the ability auto-use setting in both directions and enlarges it while hovered.
 * User clicks write through PlayerAbilityAutoUseSettings.SetEnabled, while AutoUseChanged events
 * set the toggle without notify, so an outside change never echoes back into the setting. The
 * listener and event subscription are added in OnEnable and removed in OnDisable, keeping one of
 * each per enable.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Toggle))]
public class SessionAbilityAutoUseToggle : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private float pointerEnterScale = 1.1f;
    [SerializeField] private float scaleDuration = 0.2f;
    [SerializeField] private Toggle toggle;

    private RectTransform rectTransform;
    private Vector3 defaultScale;
    private Tween scaleTween;

    private void Awake()
    {
        ResolveToggle();
        rectTransform = GetComponent<RectTransform>();
        // Captured once; hover targets and resets are relative to this scale.
        defaultScale = transform.localScale;
    }

    private void OnEnable()
    {
        ResolveToggle();
        if (toggle != null)
        {
            // Syncs to the current setting silently, so enabling never calls SetEnabled.
            toggle.SetIsOnWithoutNotify(PlayerAbilityAutoUseSettings.IsEnabled);
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
        }

        GameEvents.PlayerAbilityEvents.AutoUseChanged += OnAutoUseChanged;
    }

    private void OnDisable()
    {
        KillScaleTween();
        // A tween killed mid-hover would leave the object enlarged, so the scale is restored here.
        transform.localScale = defaultScale;

        if (toggle != null)
        {
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
        }

        GameEvents.PlayerAbilityEvents.AutoUseChanged -= OnAutoUseChanged;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Scale(defaultScale * pointerEnterScale);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Scale(defaultScale);
    }

    private void OnToggleValueChanged(bool isEnabled)
    {
        PlayerAbilityAutoUseSettings.SetEnabled(isEnabled);
    }

    private void OnAutoUseChanged(bool isEnabled)
    {
        if (toggle != null)
        {
            toggle.SetIsOnWithoutNotify(isEnabled);
        }
    }

    private void ResolveToggle()
    {
        if (toggle == null)
        {
            toggle = GetComponent<Toggle>();
        }
    }

    private void Scale(Vector3 targetScale)
    {
        KillScaleTween();

        Transform scaledTransform = rectTransform != null ? rectTransform : transform;
        // SetTarget lets KillScaleTween also stop this tween by its target.
        scaleTween = scaledTransform
            .DOScale(targetScale, Mathf.Max(0f, scaleDuration))
            .SetEase(Ease.OutSine)
            .SetTarget(scaledTransform);
    }

    private void KillScaleTween()
    {
        if (scaleTween != null)
        {
            scaleTween.Kill();
            scaleTween = null;
        }

        // Kills every tween targeting the transform, not only the stored one, so scale tweens
        // never stack.
        if (rectTransform != null)
        {
            DOTween.Kill(rectTransform);
            return;
        }

        DOTween.Kill(transform);
    }
}
