// Stand-in for DOTween's settings, control and shortcut extension methods (DOScale, DOFade, DOKill...).
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loopType = loopType; return t.SetLoops(loops); }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        /// <summary>
        /// Only the bool overload; DOTween's SetUpdate also takes an UpdateType such as Late, Fixed
        /// or Manual.
        /// </summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.isIndependentUpdate = isIndependentUpdate; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour = LinkBehaviour.KillOnDestroy) where T : Tween
        {
            t.link = gameObject;
            t.linkBehaviour = behaviour;
            return t;
        }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }

        /// <summary>
        /// Sequences can only be built with Append, Join, AppendInterval and AppendCallback here;
        /// DOTween also has Insert, Prepend and their variants.
        /// </summary>
        public static Sequence Append(this Sequence s, Tween t) => s.Add(t, false);
        public static Sequence Join(this Sequence s, Tween t) => s.Add(t, true);
        public static Sequence AppendInterval(this Sequence s, float interval) => s.AddInterval(interval);
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) => s.AddCallback(callback);

        // Starts the tween from fromValue (applied at once when setImmediately) instead of the target's value.
        public static TweenerCore<T1, T2, TPlugOptions> From<T1, T2, TPlugOptions>(this TweenerCore<T1, T2, TPlugOptions> t, T2 fromValue, bool setImmediately = true)
            where TPlugOptions : struct, IPlugOptions
        {
            // DOTween's From also takes an isRelative flag, which this stub lacks.
            t.SetFrom(fromValue, setImmediately);
            return t;
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> From(this TweenerCore<Vector3, Vector3, VectorOptions> t, float fromValue, bool setImmediately = true)
            => t.From(new Vector3(fromValue, fromValue, fromValue), setImmediately);
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) => t.KillRoot(complete);
        public static void Rewind(this Tween t, bool includeDelay = true)
        {
            if (!t.active || t.parent != null) return;
            t.Rewind(true);
            if (includeDelay) t.delayElapsed = 0f;
            t.isPlaying = false;
        }
        public static bool IsActive(this Tween t) => t.active;
        public static bool IsPlaying(this Tween t) => t.active && t.isPlaying;
        public static bool IsComplete(this Tween t) => t.isComplete;
        public static int CompletedLoops(this Tween t) => t.completedLoops;
        /// <summary>
        /// Returns a CustomYieldInstruction instead of DOTween's YieldInstruction; like DOTween's,
        /// it stops waiting once the tween is killed or complete.
        /// </summary>
        public static CustomYieldInstruction WaitForCompletion(this Tween t) => new TweenCompletionWait(t);

        sealed class TweenCompletionWait : CustomYieldInstruction
        {
            readonly Tween t;
            public TweenCompletionWait(Tween t) { this.t = t; }
            public override bool keepWaiting => t.active && !t.isComplete;
        }
    }

    public static class ShortcutExtensions
    {
        static TweenerCore<Vector3, Vector3, VectorOptions> V3(object target, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float d, AxisConstraint axis = AxisConstraint.None, bool snapping = false)
        {
            var t = DOTween.To(get, set, end, d).SetTarget(target);
            t.plugOptions = new VectorOptions { axisConstraint = axis, snapping = snapping };
            return t;
        }

        static TweenerCore<Vector2, Vector2, VectorOptions> V2(object target, DOGetter<Vector2> get, DOSetter<Vector2> set, Vector2 end, float d, AxisConstraint axis = AxisConstraint.None, bool snapping = false)
        {
            var t = DOTween.To(get, set, end, d).SetTarget(target);
            t.plugOptions = new VectorOptions { axisConstraint = axis, snapping = snapping };
            return t;
        }

        static TweenerCore<Color, Color, ColorOptions> Col(object target, DOGetter<Color> get, DOSetter<Color> set, Color end, float d, bool alphaOnly)
        {
            var t = DOTween.To(get, set, end, d).SetTarget(target);
            t.plugOptions = new ColorOptions { alphaOnly = alphaOnly };
            return t;
        }

        // Transform
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
            => V3(target, () => target.localScale, v => target.localScale = v, endValue, duration);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration)
            => target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => V3(target, () => target.position, v => target.position = v, endValue, duration, AxisConstraint.None, snapping);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => V3(target, () => target.position, v => target.position = v, new Vector3(0f, endValue, 0f), duration, AxisConstraint.Y, snapping);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => V3(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, AxisConstraint.None, snapping);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => V3(target, () => target.localPosition, v => target.localPosition = v, new Vector3(0f, endValue, 0f), duration, AxisConstraint.Y, snapping);

        /// <summary>
        /// DOTween returns TweenerCore&lt;Quaternion, Vector3, QuaternionOptions&gt; and drives the
        /// local rotation; this stub reads and writes localEulerAngles as a plain Vector3.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            var t = new TweenerCore<Vector3, Vector3, QuaternionOptions>(EulerPlugin.Instance, () => target.localEulerAngles, v => target.localEulerAngles = v, endValue, duration);
            t.plugOptions = new QuaternionOptions { rotateMode = mode };
            return t.SetTarget(target);
        }

        public static Tweener DOShakeScale(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
            => new ShakeTweener(() => target.localScale, v => target.localScale = v, duration, strength, vibrato, randomness, fadeOut, false).SetTarget(target);

        // RectTransform
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => V2(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration, AxisConstraint.None, snapping);
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
            => V2(target, () => target.anchoredPosition, v => target.anchoredPosition = v, new Vector2(0f, endValue), duration, AxisConstraint.Y, snapping);
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => V2(target, () => target.sizeDelta, v => target.sizeDelta = v, endValue, duration, AxisConstraint.None, snapping);

        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
            => new ShakeTweener(() => { var p = target.anchoredPosition; return new Vector3(p.x, p.y, 0f); },
                                v => target.anchoredPosition = new Vector2(v.x, v.y),
                                duration, new Vector3(strength, strength, 0f), vibrato, randomness, fadeOut, snapping).SetTarget(target);

        // UI and rendering values
        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration)
            => DOTween.To(() => target.alpha, v => target.alpha = v, endValue, duration).SetTarget(target);
        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
            => Col(target, () => target.color, v => target.color = v, new Color(0f, 0f, 0f, endValue), duration, true);
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
            => Col(target, () => target.color, v => target.color = v, endValue, duration, false);
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Camera target, Color endValue, float duration)
            => Col(target, () => target.backgroundColor, v => target.backgroundColor = v, endValue, duration, false);
        public static TweenerCore<float, float, FloatOptions> DOValue(this Slider target, float endValue, float duration, bool snapping = false)
        {
            var t = DOTween.To(() => target.value, v => target.value = v, endValue, duration).SetTarget(target);
            t.plugOptions = new FloatOptions { snapping = snapping };
            return t;
        }

        // Control by target
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
        public static int DOComplete(this Component target, bool withCallbacks = false) => DOTween.Complete(target, withCallbacks);
    }

    // Shakes a Vector3 value around the value it had at startup and ends back on it.
    internal sealed class ShakeTweener : Tweener
    {
        /// <summary>
        /// Seeded once and shared by every shake, so each run repeats the same sequence of shake
        /// offsets; DOTween draws its shake angles from UnityEngine.Random.
        /// </summary>
        static readonly System.Random random = new System.Random(1234);
        readonly DOGetter<Vector3> getter;
        readonly DOSetter<Vector3> setter;
        readonly Vector3 strength;
        readonly int vibrato;
        readonly float randomness;
        readonly bool fadeOut, snapping;
        Vector3 origin;
        Vector3[] points;

        internal ShakeTweener(DOGetter<Vector3> getter, DOSetter<Vector3> setter, float duration, Vector3 strength, int vibrato, float randomness, bool fadeOut, bool snapping)
        {
            this.getter = getter;
            this.setter = setter;
            this.duration = duration;
            this.strength = strength;
            this.vibrato = vibrato;
            this.randomness = randomness;
            this.fadeOut = fadeOut;
            this.snapping = snapping;
        }

        internal override void Startup()
        {
            origin = getter();
            int n = Math.Max(2, (int)(vibrato * duration));
            points = new Vector3[n + 1];
            float angle = (float)(random.NextDouble() * 360.0);
            for (int i = 1; i < n; i++)
            {
                float amp = fadeOut ? 1f - (float)i / n : 1f;
                angle += 180f + (float)(random.NextDouble() * 2.0 - 1.0) * randomness;
                float rad = angle * MathF.PI / 180f;
                float zSign = (i & 1) == 0 ? 1f : -1f;
                points[i] = new Vector3(MathF.Cos(rad) * strength.x * amp, MathF.Sin(rad) * strength.y * amp, zSign * strength.z * amp);
            }
        }

        internal override void ApplyEased(float eased, int increments)
        {
            int n = points.Length - 1;
            float f = Math.Clamp(eased, 0f, 1f) * n;
            int i = Math.Min((int)f, n - 1);
            float k = f - i;
            Vector3 a = points[i], b = points[i + 1];
            var v = new Vector3(origin.x + a.x + (b.x - a.x) * k, origin.y + a.y + (b.y - a.y) * k, origin.z + a.z + (b.z - a.z) * k);
            if (snapping) v = new Vector3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z));
            setter(v);
        }
    }
}
