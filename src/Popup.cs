/*
 * Base popup that shows and closes with a fade or a scale tween, destroying the object when a
 * close finishes. Open and close are reported through GameEvents only once a viewer type is set,
 * and isOpen lets each open raise one opened event and one matching closed event. Every show or
 * close kills the tweens already running first.
 */
using DG.Tweening;
using UnityEngine;

public class Popup : MonoBehaviour
{
    public CanvasGroup canvasGroup;
    
    Tween scaleTween;
    Tween fadeTween;
    ViewerType viewerType;
    bool hasViewerType;
    bool isOpen;

    public virtual void Show() => Show(0.25f);
    public virtual void Close() => Close(0.25f);
    
    public virtual void ShowImmediately() => Show(0f);
    public virtual void CloseImmediately() => Close(0f);
    
    public virtual void ShowScale() => ShowScale(0.25f);
    public virtual void CloseScale() => CloseScale(0.35f);
    
    void Show(float duration, System.Action a = null)
    {
        NotifyOpened();

        KillScaleTween();
        KillFadeTween();
        
        // Alpha is reset before activation so the fade starts from invisible, even when re-shown
        // partway through a close.
        canvasGroup.alpha = 0f;
        gameObject.SetActive(true);

        fadeTween = canvasGroup
            .DOFade(1f, duration)
            .SetDelay(0f)
            .SetTarget(this)
            .OnComplete(() => { fadeTween = null; a?.Invoke(); });
    }
    
    void Close(float duration)
    {
        KillScaleTween();
        KillFadeTween();
        
        fadeTween = canvasGroup
            .DOFade(0f, duration)
            .SetTarget(this)
            .OnComplete(() =>
            {
                // The callback can run after destruction; Unity's overloaded equality treats
                // destroyed objects as null.
                if (this == null || gameObject == null || canvasGroup == null) return;
                fadeTween = null;
                // The fade close reports through the overridable OnClosed, while the scale close
                // calls NotifyClosed directly.
                OnClosed();
                Destroy(gameObject);
            });
    }

    void ShowScale(float duration)
    {
        NotifyOpened();

        KillScaleTween();
        KillFadeTween();
        
        gameObject.SetActive(true);
        transform.localScale = Vector3.zero;
        
        // Overshoots to 1.1 over the given duration, then settles to 1 in 0.1 seconds.
        scaleTween = DOTween.Sequence()
            .Append(transform.DOScale(Vector3.one * 1.1f, duration))
            .Append(transform.DOScale(Vector3.one, 0.1f))
            .SetTarget(transform)
            .OnComplete(() => { scaleTween = null; });
    }
    
    void CloseScale(float duration)
    {
        KillScaleTween();
        KillFadeTween();
        
        scaleTween = transform
            .DOScale(Vector3.zero, duration)
            .OnComplete(() =>
            {
                if (this == null || gameObject == null || canvasGroup == null) return;
                NotifyClosed();
                scaleTween = null;
                Destroy(gameObject);
            });
    }

    /// <summary>
    /// Also kills tweens on the transform and canvas group that are not held in the fields.
    /// </summary>
    void OnDisable()
    {
        KillFadeTween();
        KillScaleTween();
        transform.DOKill();
        if (canvasGroup != null) canvasGroup.DOKill();
    }
    
    void OnDestroy()
    {
        KillFadeTween();
        KillScaleTween();
        // Destroyed popups still report closed; isOpen stops a second event after OnClosed already
        // fired.
        NotifyClosed();
    }

    void KillFadeTween()
    {
        if (fadeTween != null) { fadeTween.Kill(); fadeTween = null; }
        if (canvasGroup != null) canvasGroup.DOKill();
    }
    void KillScaleTween() { scaleTween?.Kill(); scaleTween = null; }

    protected virtual void OnClosed()
    {
        NotifyClosed();
    }

    void NotifyOpened()
    {
        if (!hasViewerType || isOpen) return;

        isOpen = true;
        GameEvents.VisualEvents.PopupOpened?.Invoke(viewerType);
    }

    void NotifyClosed()
    {
        if (!hasViewerType || !isOpen) return;

        isOpen = false;
        GameEvents.VisualEvents.PopupClosed?.Invoke(viewerType);
    }

    /// <summary>
    /// Until this is called, no opened or closed events are raised.
    /// </summary>
    public void SetViewerType(ViewerType type)
    {
        viewerType = type;
        hasViewerType = true;
    }
}
