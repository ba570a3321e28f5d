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
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; } }
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, 0.5f) : constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public Color color { get => colorMax; set { colorMin = colorMax = value; } }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startDelay { get => ps.startDelay; set => ps.startDelay = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public ParticleSystemStopAction stopAction { get => ps.stopAction; set => ps.stopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.cullingMode; set => ps.cullingMode = value; }
            public float simulationSpeed { get => ps.simulationSpeed; set => ps.simulationSpeed = value; }
            public bool useUnscaledTime { get => ps.useUnscaledTime; set => ps.useUnscaledTime = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }

        public struct EmitParams
        {
            public Vector3 position;
            public Color32 startColor;
            public float startSize, startLifetime;
        }

        static readonly HashSet<ParticleSystem> running = new HashSet<ParticleSystem>();

        float duration = 5f, simulationSpeed = 1f;
        bool loop = true, playOnAwake = true, useUnscaledTime, emissionEnabled = true;
        MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, startDelay = 0f, rateOverTime = 10f;
        MinMaxGradient startColor = Color.white;
        ParticleSystemStopAction stopAction;
        ParticleSystemCullingMode cullingMode;
        int maxParticles = 1000;

        bool playing, paused, emittingStopped;
        float startTime, stopTime, pauseTime;
        List<float> burstDeaths = new List<float>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        float Now => useUnscaledTime ? Time.unscaledTime : Time.time;
        float Clock => paused ? pauseTime : Now;
        float Lifetime => startLifetime.constantMax;
        float EmitEnd => emittingStopped ? stopTime : loop ? float.PositiveInfinity : startTime + duration;
        float EndTime
        {
            get
            {
                float end = Math.Min(EmitEnd, float.MaxValue) + Lifetime;
                foreach (float d in burstDeaths) end = Math.Max(end, d);
                return end;
            }
        }

        public bool isPlaying => playing && !emittingStopped && Clock < EndTime;
        public bool isEmitting => playing && !paused && Clock < EmitEnd;
        public bool isPaused => paused;
        public bool isStopped => !playing || Clock >= EndTime;
        public float time { get => playing ? Math.Min(Clock - startTime, duration) : 0f; set => startTime = Clock - value; }

        public int particleCount
        {
            get
            {
                if (!playing) return 0;
                float now = Clock, from = Math.Max(startTime, now - Lifetime), to = Math.Min(now, EmitEnd);
                int count = emissionEnabled && to > from ? (int)(rateOverTime.constantMax * (to - from)) : 0;
                foreach (float d in burstDeaths) if (d > now) count++;
                return Math.Min(count, maxParticles);
            }
        }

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

        public void Pause(bool withChildren = true)
        {
            foreach (var ps in Targets(withChildren))
                if (ps.playing && !ps.paused) { ps.paused = true; ps.pauseTime = ps.Now; }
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

        public void Emit(int count)
        {
            float death = Now + Lifetime;
            for (int i = 0; i < count; i++) burstDeaths.Add(death);
            if (!playing) { playing = true; emittingStopped = true; startTime = stopTime = Now - Lifetime; }
            running.Add(this);
        }

        public void Emit(EmitParams emitParams, int count) => Emit(count);

        public void Simulate(float t, bool withChildren = true, bool restart = true)
        {
            foreach (var ps in Targets(withChildren))
            {
                if (restart || !ps.playing) { ps.playing = true; ps.emittingStopped = false; running.Add(ps); ps.startTime = ps.Now - t; }
                else ps.startTime -= t;
                ps.paused = true; ps.pauseTime = ps.Now;
            }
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
