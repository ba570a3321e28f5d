/*
 * Pulses the object's scale up to targetScale and back endlessly while enabled; disabling kills
 * the tween and resets the scale to exactly one.
 */
using DG.Tweening;
using UnityEngine;

public class ScalePulse : MonoBehaviour
{
    [SerializeField] float targetScale = 1.1f;
    [SerializeField] float duration = 0.6f;
    [SerializeField] Ease ease = Ease.InOutSine;

    Tween _tween;

    void OnEnable()
    {
        _tween = transform
            .DOScale(targetScale, duration)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(ease);
    }

    void OnDisable()
    {
        _tween?.Kill();
        transform.localScale = Vector3.one;
    }
}
