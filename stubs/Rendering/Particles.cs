// Stand-in for UnityEngine's ParticleSystem: keeps its settings and play state on the loop's clock; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public ParticleSystemStopAction stopAction { get => ps.stopAction; set => ps.stopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.cullingMode; set => ps.cullingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }

        static readonly HashSet<ParticleSystem> running = new HashSet<ParticleSystem>();

        float duration = 5f;
        bool loop = true, useUnscaledTime;
        MinMaxCurve startLifetime = 5f, rateOverTime = 10f;
        MinMaxGradient startColor = Color.white;
        ParticleSystemStopAction stopAction;
        ParticleSystemCullingMode cullingMode;

        bool playing, paused, emittingStopped;
        float startTime, stopTime, pauseTime;
        List<float> burstDeaths = new List<float>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        float Now => useUnscaledTime ? Time.unscaledTime : Time.time;
        float Clock => paused ? pauseTime : Now;
        /// <summary>
        /// Lifetime is always startLifetime.constantMax, whatever the curve mode, unlike Unity,
        /// which picks each particle's lifetime according to the mode (for example, a random value
        /// between two constants).
        /// </summary>
        float Lifetime => startLifetime.constantMax;
        float EmitEnd => emittingStopped ? stopTime : loop ? float.PositiveInfinity : startTime + duration;
        float EndTime
        {
            get
            {
                // No particles are simulated: the system stays alive until emission ends plus the
                // lifetime, even when rateOverTime is zero; in Unity a system ends once its last
                // live particle dies. For example, a non-looping 5 s system with a 5 s lifetime
                // ends 10 s after Play.
                float end = Math.Min(EmitEnd, float.MaxValue) + Lifetime;
                foreach (float d in burstDeaths) end = Math.Max(end, d);
                return end;
            }
        }

        public bool isPlaying => playing && !emittingStopped && Clock < EndTime;

        List<ParticleSystem> Targets(bool withChildren)
        {
            var list = new List<ParticleSystem>();
            if (withChildren) list.AddRange(GetComponentsInChildren<ParticleSystem>(true)); else list.Add(this);
            return list;
        }

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Targets(withChildren))
            {
                if (ps.paused) { ps.startTime += ps.Now - ps.pauseTime; ps.paused = false; continue; }
                if (ps.isPlaying) continue;
                ps.playing = true; ps.emittingStopped = false; ps.startTime = ps.Now;
                running.Add(ps);
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Targets(withChildren))
            {
                if (!ps.playing) continue;
                if (!ps.emittingStopped) { ps.emittingStopped = true; ps.stopTime = Math.Min(ps.Clock, ps.EmitEnd); }
                ps.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.ClearOne();
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Targets(withChildren)) ps.ClearOne();
        }

        void ClearOne()
        {
            burstDeaths.Clear();
            if (!playing) return;
            if (emittingStopped) { stopTime = startTime = Clock - Lifetime; }
            else startTime = Clock;
        }

        internal static void EngineTick()
        {
            if (running.Count == 0) return;
            var done = new List<ParticleSystem>();
            foreach (var ps in running)
                if (ps == null || !ps.paused && ps.Clock >= ps.EndTime) done.Add(ps);
            foreach (var ps in done)
            {
                running.Remove(ps);
                if (ps == null) continue;
                ps.playing = false;
                ps.burstDeaths.Clear();
                if (!ps.gameObject.activeInHierarchy) continue;
                if (ps.stopAction == ParticleSystemStopAction.Disable) ps.gameObject.SetActive(false);
                else if (ps.stopAction == ParticleSystemStopAction.Destroy) Object.Destroy(ps.gameObject);
                else if (ps.stopAction == ParticleSystemStopAction.Callback)
                    foreach (var mb in ps.GetComponents<MonoBehaviour>())
                        mb.GetType().GetMethod("OnParticleSystemStopped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(mb, null);
            }
        }
    }
}
