// Stand-in for UnityEngine's coroutines and yield instructions, resumed by the engine loop's phases.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
        public virtual bool KeepWaiting => false;
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal const int Frame = 0, Seconds = 1, EndOfFrame = 2, Fixed = 3, Custom = 4, Instruction = 5, Routine = 6;
        static readonly List<Coroutine> all = new List<Coroutine>();

        readonly MonoBehaviour owner;
        readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        List<Coroutine> waiters;
        bool done;
        int kind, stepFrame;
        double until;
        object waitOn;

        Coroutine(MonoBehaviour owner, IEnumerator root) { this.owner = owner; this.root = root; stack.Push(root); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || owner.go is null || !owner.go.activeH)
            {
                Debug.LogWarning($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            all.Add(c);
            owner.routines++;
            c.Advance();
            return c;
        }

        internal static void Stop(Coroutine c) { if (c != null && !c.done) c.End(); }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (owner.routines == 0) return;
            foreach (var c in all.ToArray()) if (!c.done && ReferenceEquals(c.owner, owner)) c.End();
        }

        internal static void Clear() { foreach (var c in all) c.done = true; all.Clear(); }

        void End() { done = true; owner.routines--; }

        void Finish()
        {
            if (done) return;
            End();
            if (waiters == null) return;
            foreach (var w in waiters.ToArray()) if (!w.done && ReferenceEquals(w.waitOn, this)) w.Advance();
        }

        void Advance()
        {
            stepFrame = Time.frameCount;
            waitOn = null;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { EngineLoop.LogException(e); Finish(); return; }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Finish(); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case null: kind = Frame; return;
                    case WaitForSeconds w: kind = Seconds; until = Time.t + w.seconds; return;
                    case WaitForEndOfFrame: kind = EndOfFrame; return;
                    case WaitForFixedUpdate: kind = Fixed; return;
                    case Coroutine r:
                        if (r.done) continue;
                        kind = Routine; waitOn = r; (r.waiters ??= new List<Coroutine>()).Add(this);
                        return;
                    case CustomYieldInstruction cy:
                        if (!Waiting(cy)) { if (done) return; continue; }
                        kind = Custom; waitOn = cy;
                        return;
                    case YieldInstruction yi:
                        if (!Waiting(yi)) { if (done) return; continue; }
                        kind = Instruction; waitOn = yi;
                        return;
                    case IEnumerator e: stack.Push(e); continue;
                    default: kind = Frame; return;
                }
            }
        }

        bool Waiting(object w)
        {
            try { return w is CustomYieldInstruction cy ? cy.keepWaiting : ((YieldInstruction)w).KeepWaiting; }
            catch (Exception e) { EngineLoop.LogException(e); Finish(); return false; }
        }

        bool Ready(int phase)
        {
            if (phase == EndOfFrame || phase == Fixed) return kind == phase;
            if (stepFrame == Time.frameCount) return false;
            switch (kind)
            {
                case Frame: return true;
                case Seconds: return Time.t + 1e-6 >= until;
                case Custom: case Instruction: return !Waiting(waitOn);
                case Routine: return ((Coroutine)waitOn).done;
                default: return false;
            }
        }

        internal static void Resume(int phase)
        {
            if (all.Count == 0) return;
            foreach (var c in all.ToArray())
            {
                if (c.done) continue;
                // Only destruction ends a running coroutine here. Unity also stops a behaviour's
                // coroutines when its game object is deactivated.
                if (c.owner.destroyed) { c.End(); continue; }
                if (c.Ready(phase) && !c.done) c.Advance();
            }
            all.RemoveAll(c => c.done);
        }
    }
}
