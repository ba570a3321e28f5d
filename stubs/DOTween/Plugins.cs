// Stand-in for DOTween's value plugins and their options: how each value type is interpolated.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening.Plugins.Options
{
    public interface IPlugOptions { }
    public struct NoOptions : IPlugOptions { }
    public struct FloatOptions : IPlugOptions { public bool snapping; }
    public struct VectorOptions : IPlugOptions { public AxisConstraint axisConstraint; public bool snapping; }
    public struct ColorOptions : IPlugOptions { public bool alphaOnly; }
    /// <summary>
    /// DOTween's QuaternionOptions also carries an axisConstraint and an up vector; this one holds
    /// only rotateMode.
    /// </summary>
    public struct QuaternionOptions : IPlugOptions { public RotateMode rotateMode; }
}

namespace DG.Tweening.Plugins.Core
{
    /// <summary>
    /// Keeps three members; DOTween's plugin base also handles from and relative values and
    /// speed-based durations, and applies each value itself through the setter in EvaluateAndApply,
    /// whereas Evaluate here returns the value for the caller to set.
    /// </summary>
    public abstract class ABSTweenPlugin<T1, T2, TPlugOptions> where TPlugOptions : struct, IPlugOptions
    {
        public abstract T2 ToStartValue(T1 value);
        public abstract T2 GetChange(TPlugOptions options, T2 start, T2 end);
        // eased is the eased progress; increments is how many whole changes Incremental loops have added.
        public abstract T1 Evaluate(TPlugOptions options, DOGetter<T1> getter, T2 start, T2 change, float eased, int increments);
    }

    internal sealed class FloatPlugin : ABSTweenPlugin<float, float, FloatOptions>
    {
        public static readonly FloatPlugin Instance = new FloatPlugin();
        public override float ToStartValue(float value) => value;
        public override float GetChange(FloatOptions o, float start, float end) => end - start;
        public override float Evaluate(FloatOptions o, DOGetter<float> getter, float start, float change, float eased, int increments)
        {
            float v = start + change * (increments + eased);
            return o.snapping ? MathF.Round(v) : v;
        }
    }

    internal sealed class IntPlugin : ABSTweenPlugin<int, int, NoOptions>
    {
        public static readonly IntPlugin Instance = new IntPlugin();
        public override int ToStartValue(int value) => value;
        public override int GetChange(NoOptions o, int start, int end) => end - start;
        public override int Evaluate(NoOptions o, DOGetter<int> getter, int start, int change, float eased, int increments)
            => (int)Math.Round(start + change * (double)(increments + eased));
    }

    internal sealed class LongPlugin : ABSTweenPlugin<long, long, NoOptions>
    {
        public static readonly LongPlugin Instance = new LongPlugin();
        public override long ToStartValue(long value) => value;
        public override long GetChange(NoOptions o, long start, long end) => end - start;
        public override long Evaluate(NoOptions o, DOGetter<long> getter, long start, long change, float eased, int increments)
            => (long)Math.Round(start + change * (double)(increments + eased));
    }

    internal sealed class Vector2Plugin : ABSTweenPlugin<Vector2, Vector2, VectorOptions>
    {
        public static readonly Vector2Plugin Instance = new Vector2Plugin();
        public override Vector2 ToStartValue(Vector2 value) => value;
        public override Vector2 GetChange(VectorOptions o, Vector2 s, Vector2 e) => new Vector2(e.x - s.x, e.y - s.y);
        public override Vector2 Evaluate(VectorOptions o, DOGetter<Vector2> getter, Vector2 s, Vector2 c, float eased, int increments)
        {
            float k = increments + eased;
            Vector2 v = o.axisConstraint == AxisConstraint.None ? default : getter();
            if (o.axisConstraint == AxisConstraint.None || o.axisConstraint == AxisConstraint.X) v.x = Snap(o, s.x + c.x * k);
            if (o.axisConstraint == AxisConstraint.None || o.axisConstraint == AxisConstraint.Y) v.y = Snap(o, s.y + c.y * k);
            return v;
        }
        static float Snap(VectorOptions o, float v) => o.snapping ? MathF.Round(v) : v;
    }

    internal sealed class Vector3Plugin : ABSTweenPlugin<Vector3, Vector3, VectorOptions>
    {
        public static readonly Vector3Plugin Instance = new Vector3Plugin();
        public override Vector3 ToStartValue(Vector3 value) => value;
        public override Vector3 GetChange(VectorOptions o, Vector3 s, Vector3 e) => new Vector3(e.x - s.x, e.y - s.y, e.z - s.z);
        public override Vector3 Evaluate(VectorOptions o, DOGetter<Vector3> getter, Vector3 s, Vector3 c, float eased, int increments)
        {
            float k = increments + eased;
            bool all = o.axisConstraint == AxisConstraint.None;
            Vector3 v = all ? default : getter();
            if (all || o.axisConstraint == AxisConstraint.X) v.x = Snap(o, s.x + c.x * k);
            if (all || o.axisConstraint == AxisConstraint.Y) v.y = Snap(o, s.y + c.y * k);
            if (all || o.axisConstraint == AxisConstraint.Z) v.z = Snap(o, s.z + c.z * k);
            return v;
        }
        static float Snap(VectorOptions o, float v) => o.snapping ? MathF.Round(v) : v;
    }

    // Euler angles: Fast turns each axis the short way round, FastBeyond360 takes the plain difference.
    internal sealed class EulerPlugin : ABSTweenPlugin<Vector3, Vector3, QuaternionOptions>
    {
        public static readonly EulerPlugin Instance = new EulerPlugin();
        public override Vector3 ToStartValue(Vector3 value) => value;
        public override Vector3 GetChange(QuaternionOptions o, Vector3 s, Vector3 e)
            => o.rotateMode == RotateMode.Fast ? new Vector3(Short(e.x - s.x), Short(e.y - s.y), Short(e.z - s.z)) : new Vector3(e.x - s.x, e.y - s.y, e.z - s.z);
        public override Vector3 Evaluate(QuaternionOptions o, DOGetter<Vector3> getter, Vector3 s, Vector3 c, float eased, int increments)
        {
            float k = increments + eased;
            return new Vector3(s.x + c.x * k, s.y + c.y * k, s.z + c.z * k);
        }
        static float Short(float d) { d %= 360f; if (d > 180f) d -= 360f; else if (d < -180f) d += 360f; return d; }
    }

    internal sealed class ColorPlugin : ABSTweenPlugin<Color, Color, ColorOptions>
    {
        public static readonly ColorPlugin Instance = new ColorPlugin();
        public override Color ToStartValue(Color value) => value;
        public override Color GetChange(ColorOptions o, Color s, Color e) => new Color(e.r - s.r, e.g - s.g, e.b - s.b, e.a - s.a);
        public override Color Evaluate(ColorOptions o, DOGetter<Color> getter, Color s, Color c, float eased, int increments)
        {
            float k = increments + eased;
            Color v = o.alphaOnly ? getter() : new Color(s.r + c.r * k, s.g + c.g * k, s.b + c.b * k, 0f);
            v.a = s.a + c.a * k;
            return v;
        }
    }
}
