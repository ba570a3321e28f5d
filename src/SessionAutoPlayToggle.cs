/*
 * Binds a Toggle to the auto-play flag in the player's settings data and enlarges it while
 * hovered. A user click raises IsAutoPlayChanged and then stores the value; that event, including
 * the one raised here, sets the toggle without notify, so no change loops back into the click
 * handler. The listener and event subscription are added in OnEnable and removed in OnDisable.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Toggle))]
public class SessionAutoPlayToggle : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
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
        defaultScale = transform.localScale;
    }

    private void OnEnable()
    {
        ResolveToggle();
        if (toggle != null)
        {
            // Syncs to the stored flag silently, so enabling raises no event.
            toggle.SetIsOnWithoutNotify(StateManager.PlayerData.settingsData.IsAutoPlay);
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
        }

        GameEvents.GameplayEvents.IsAutoPlayChanged += OnAutoUseChanged;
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

        GameEvents.GameplayEvents.IsAutoPlayChanged -= OnAutoUseChanged;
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
        // The event is raised before the value is stored, so a handler reading
        // settingsData.IsAutoPlay during it still sees the previous value.
        GameEvents.GameplayEvents.IsAutoPlayChanged?.Invoke(isEnabled);
        StateManager.PlayerData.settingsData.IsAutoPlay = isEnabled;
    }

    /// <summary>
    /// Also receives this component's own event; the toggle already shows that value, so the silent
    /// set changes nothing.
    /// </summary>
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

        // Killing by target also stops any other tween on this transform, so hover tweens never
        // stack.
        if (rectTransform != null)
        {
            DOTween.Kill(rectTransform);
            return;
        }

        DOTween.Kill(transform);
    }
}
