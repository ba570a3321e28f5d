// Stand-in helper for UnityEngine's transform maths (quaternion and vector arithmetic on raw fields).
using System;

namespace UnityEngine
{
    internal static class LoopMath
    {
        public static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        static Quaternion Fix(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;

        public static Quaternion Mul(Quaternion a, Quaternion b) => Fix(a) * Fix(b);

        public static Quaternion Inverse(Quaternion q)
        {
            q = Fix(q);
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            q = Fix(q);
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v); t = new Vector3(2 * t.x, 2 * t.y, 2 * t.z);
            var c = Cross(u, t);
            return new Vector3(v.x + q.w * t.x + c.x, v.y + q.w * t.y + c.y, v.z + q.w * t.z + c.z);
        }

        public static Quaternion FromEuler(Vector3 e) => Quaternion.Euler(e.x, e.y, e.z);

        public static Vector3 ToEuler(Quaternion q)
        {
            q = Fix(q);
            float m00 = 1 - 2 * (q.y * q.y + q.z * q.z), m02 = 2 * (q.x * q.z + q.w * q.y);
            float m10 = 2 * (q.x * q.y + q.w * q.z), m11 = 1 - 2 * (q.x * q.x + q.z * q.z), m12 = 2 * (q.y * q.z - q.w * q.x);
            float m20 = 2 * (q.x * q.z - q.w * q.y), m22 = 1 - 2 * (q.x * q.x + q.y * q.y);
            float sx = Math.Clamp(-m12, -1f, 1f), x = MathF.Asin(sx), y, z;
            if (MathF.Abs(sx) < 0.99999f) { y = MathF.Atan2(m02, m22); z = MathF.Atan2(m10, m11); }
            else { y = MathF.Atan2(-m20, m00); z = 0f; }
            const float d = (float)(180.0 / Math.PI);
            return new Vector3(Wrap(x * d), Wrap(y * d), Wrap(z * d));
        }

        static float Wrap(float a) { a %= 360f; if (a < 0f) a += 360f; return a >= 359.9999f && a < 360.00001f ? 0f : a; }
    }
}
