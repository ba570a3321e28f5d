// Stand-in for DOTween's tween types (Tween, Tweener, Sequence, TweenerCore): timing, loops, easing, nesting.
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening.Core.Enums;
using DG.Tweening.Plugins.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        public bool active { get; internal set; } = true;
        public bool playedOnce { get; internal set; }
        // Time inside the current loop, without the delay.
        public float position { get; internal set; }

        internal object target;
        internal Sequence parent;
        internal GameObject link;
        internal LinkBehaviour linkBehaviour;
        internal float delay, delayElapsed, duration, elapsed;
        internal int loops = 1, completedLoops;
        internal LoopType loopType;
        internal Ease ease = DOTween.defaultEaseType;
        internal bool isPlaying = true, isComplete, autoKill = DOTween.defaultAutoKill, isIndependentUpdate, startedUp, failed;
        internal TweenCallback onComplete, onKill, onUpdate;

        internal Tween() { DOTween.tweens.Add(this); }

        internal abstract void Startup();
        internal abstract void Apply(int loopIndex, float loopPosition);
        internal virtual void OnLoopRestart() { }

        internal float TotalDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        internal bool LostTarget()
        {
            if (DOTween.IsDestroyed(target)) return true;
            if ((object)link == null) return false;
            return link == null || (linkBehaviour == LinkBehaviour.KillOnDisable && !link.activeInHierarchy);
        }

        internal void Advance(float dt)
        {
            if (delayElapsed < delay)
            {
                delayElapsed += dt;
                if (delayElapsed < delay) return;
                dt = delayElapsed - delay;
                delayElapsed = delay;
            }
            StartupOnce();
            GotoElapsed(elapsed + dt, false);
        }

        void StartupOnce()
        {
            if (startedUp) return;
            startedUp = true;
            playedOnce = true;
            Startup();
        }

        // Moves to `to` seconds after the delay, crossing loop ends; forceFinish jumps to the very end.
        internal void GotoElapsed(float to, bool forceFinish)
        {
            float total = TotalDuration;
            bool finish = forceFinish || duration <= 0f || to >= total;
            if (finish && loops < 0) loops = Math.Max(1, completedLoops + 1);
            if (finish) to = TotalDuration;
            int targetLoops = finish ? loops : (int)(to / duration);
            while (completedLoops < targetLoops && !(finish && completedLoops == targetLoops - 1))
            {
                Apply(completedLoops, duration);
                if (!active) return;
                completedLoops++;
                OnLoopRestart();
                int skip = (targetLoops - completedLoops - 2) & ~1;
                if (skip > 0) completedLoops += skip;
            }
            elapsed = to;
            if (finish)
            {
                completedLoops = loops;
                position = duration;
                Apply(loops - 1, duration);
            }
            else
            {
                position = to - targetLoops * duration;
                Apply(targetLoops, position);
            }
            if (!active) return;
            DOTween.Invoke(onUpdate);
            if (!finish || !active) return;
            isComplete = true;
            isPlaying = false;
            DOTween.Invoke(onComplete);
            if (autoKill && parent == null) DoKill();
        }

        // Driven by a parent sequence: `time` is measured from the child's insertion point, delay included.
        internal void GotoAsChild(float time)
        {
            if (time < delay && !startedUp) return;
            StartupOnce();
            float to = Math.Max(0f, time - delay);
            if (isComplete && to >= TotalDuration) return;
            if (to < elapsed) Rewind(false);
            GotoElapsed(to, false);
        }

        internal void Rewind(bool apply)
        {
            elapsed = 0f;
            position = 0f;
            completedLoops = 0;
            isComplete = false;
            if (apply && startedUp) Apply(0, 0f);
        }

        internal void DoComplete(bool withCallbacks)
        {
            if (!active || isComplete || loops < 0) return;
            delayElapsed = delay;
            StartupOnce();
            var seq = this as Sequence;
            if (seq != null) seq.suppressCallbacks = !withCallbacks;
            GotoElapsed(TotalDuration, true);
            if (seq != null) seq.suppressCallbacks = false;
        }

        internal void DoKill()
        {
            if (!active) return;
            active = false;
            isPlaying = false;
            if (this is Sequence s)
                foreach (var e in s.entries)
                    e.tween?.DoKill();
            DOTween.Invoke(onKill);
        }

        // Public control (nested tweens are controlled by their sequence only).
        internal void KillRoot(bool complete)
        {
            if (!active || parent != null) return;
            if (complete) DoComplete(false);
            DoKill();
        }
    }

    public abstract class Tweener : Tween
    {
        internal abstract void ApplyEased(float eased, int increments);

        internal override void Apply(int loopIndex, float loopPosition)
        {
            float t = duration > 0f ? Math.Clamp(loopPosition / duration, 0f, 1f) : 1f;
            if (loopType == LoopType.Yoyo && (loopIndex & 1) == 1) t = 1f - t;
            ApplyEased(EaseCurves.Evaluate(ease, t), loopType == LoopType.Incremental ? loopIndex : 0);
        }
    }

    public sealed class Sequence : Tween
    {
        internal sealed class Entry { public float start; public Tween tween; public TweenCallback callback; }

        internal readonly List<Entry> entries = new List<Entry>();
        List<Entry> ordered;
        readonly HashSet<Entry> fired = new HashSet<Entry>();
        float lastStart;
        internal bool suppressCallbacks;

        internal Sequence() { ease = Ease.Linear; }

        internal Sequence Add(Tween t, bool join)
        {
            t.parent = this;
            if (t.loops < 0) t.loops = 1;
            float start = join ? lastStart : duration;
            entries.Add(new Entry { start = start, tween = t });
            lastStart = start;
            duration = Math.Max(duration, start + t.delay + t.TotalDuration);
            return this;
        }

        internal Sequence AddInterval(float interval) { duration += interval; return this; }

        internal Sequence AddCallback(TweenCallback cb) { entries.Add(new Entry { start = duration, callback = cb }); return this; }

        internal override void Startup() => ordered = entries.OrderBy(e => e.start).ToList();

        internal override void OnLoopRestart()
        {
            fired.Clear();
            if (loopType == LoopType.Yoyo) return;
            for (int i = ordered.Count - 1; i >= 0; i--) ordered[i].tween?.Rewind(true);
        }

        internal override void Apply(int loopIndex, float loopPosition)
        {
            bool back = loopType == LoopType.Yoyo && (loopIndex & 1) == 1;
            float t = duration > 0f ? Math.Clamp(loopPosition / duration, 0f, 1f) : 1f;
            float e = EaseCurves.Evaluate(ease, back ? 1f - t : t);
            float time = duration * e;
            for (int k = 0; k < ordered.Count; k++)
            {
                var entry = ordered[back ? ordered.Count - 1 - k : k];
                if (entry.callback != null)
                {
                    if (fired.Contains(entry) || (back ? time > entry.start : time < entry.start)) continue;
                    fired.Add(entry);
                    if (!suppressCallbacks) DOTween.Invoke(entry.callback);
                    continue;
                }
                var child = entry.tween;
                if (child.failed || !active) continue;
                if (back ? !child.startedUp : time < entry.start) continue;
                if (child.LostTarget()) { ChildFailed(child); continue; }
                try { child.GotoAsChild(Math.Max(0f, time - entry.start)); }
                catch (Exception ex) { EngineLoop.LogException(ex); ChildFailed(child); }
            }
        }

        void ChildFailed(Tween child)
        {
            child.failed = true;
            if (DOTween.nestedTweenFailureBehaviour == NestedTweenFailureBehaviour.KillWholeSequence) DoKill();
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct, IPlugOptions
    {
        public T2 startValue, endValue, changeValue;
        public TPlugOptions plugOptions;
        public DOGetter<T1> getter;
        public DOSetter<T1> setter;
        internal readonly ABSTweenPlugin<T1, T2, TPlugOptions> plugin;
        internal bool startValueSet;

        internal TweenerCore(ABSTweenPlugin<T1, T2, TPlugOptions> plugin, DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration)
        {
            this.plugin = plugin;
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
        }

        internal override void Startup()
        {
            if (!startValueSet) startValue = plugin.ToStartValue(getter());
            changeValue = plugin.GetChange(plugOptions, startValue, endValue);
        }

        internal void SetFrom(T2 from, bool setImmediately)
        {
            startValue = from;
            startValueSet = true;
            if (!setImmediately) return;
            changeValue = plugin.GetChange(plugOptions, startValue, endValue);
            ApplyEased(0f, 0);
        }

        internal override void ApplyEased(float eased, int increments)
            => setter(plugin.Evaluate(plugOptions, getter, startValue, changeValue, eased, increments));
    }
}
