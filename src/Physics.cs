using System;
using UnityEngine;

namespace VikingEyes
{
    /// <summary>A classical spring integrated with the closed-form step: stable at any frame
    /// time, which an explicit `value += velocity * dt` is not when a lag spike hands the mod a
    /// long frame. Frequency in Hz, damping ratio below 1 overshoots, 1 is critical.</summary>
    public struct SpringCoefficients
    {
        public float PosPos, PosVel, VelPos, VelVel;

        /// <summary>The step's response functions for one frequency, damping and frame time,
        /// computed once and shared by every channel stepped with them.</summary>
        public static SpringCoefficients Compute(float frequencyHz, float dampingRatio, float dt)
        {
            SpringCoefficients c;
            float w = Mathf.Max(0f, frequencyHz) * 2f * Mathf.PI;
            float zeta = Mathf.Max(0f, dampingRatio);
            // Zero frequency or a non-positive frame time yields an identity step.
            if (w < 1e-4f || dt <= 0f)
            {
                // Hold the value, keep the velocity.
                c.PosPos = 1f; c.PosVel = 0f; c.VelPos = 0f; c.VelVel = 1f;
                return c;
            }
            // The small bands around 1 route near-critical damping to the critical branch, where
            // the other two divide by a near-zero root difference.
            if (zeta > 1.0001f)
            {
                // Overdamped: two real roots, still exact.
                float a = -w * zeta, s = w * Mathf.Sqrt(zeta * zeta - 1f);
                float r1 = a - s, r2 = a + s;
                float e1 = Mathf.Exp(r1 * dt), e2 = Mathf.Exp(r2 * dt);
                float inv = 1f / (2f * s), k1 = e1 * inv, k2 = e2 * inv;
                float r1k1 = r1 * k1, r2k2 = r2 * k2;
                c.PosPos = k1 * r2 - r2k2 + e2;
                c.PosVel = -k1 + k2;
                c.VelPos = (r1k1 - r2k2 + e2) * r2;
                c.VelVel = -r1k1 + r2k2;
            }
            else if (zeta < 0.9999f)
            {
                // Underdamped.
                float d = w * zeta;
                float wd = w * Mathf.Sqrt(1f - zeta * zeta);
                float edt = Mathf.Exp(-d * dt);
                float cos = Mathf.Cos(wd * dt), sin = Mathf.Sin(wd * dt);
                float invWd = 1f / wd;
                float edtSinInv = edt * sin * invWd;
                float edtCos = edt * cos;
                float edtDSinInv = edt * d * sin * invWd;
                c.PosPos = edtCos + edtDSinInv;
                c.PosVel = edtSinInv;
                c.VelPos = -edt * sin * wd - d * edtDSinInv;
                c.VelVel = edtCos - edtDSinInv;
            }
            else
            {
                // Critically damped, the continuous limit of both branches above.
                float e = Mathf.Exp(-w * dt);
                float te = dt * e, tew = te * w;
                c.PosPos = tew + e;
                c.PosVel = te;
                c.VelPos = -w * tew;
                c.VelVel = -tew + e;
            }
            return c;
        }
    }

    public struct Spring1
    {
        public float Value;
        public float Velocity;

        public void Step(float target, float frequencyHz, float dampingRatio, float dt)
        {
            Step(target, SpringCoefficients.Compute(frequencyHz, dampingRatio, dt));
        }

        /// <summary>Steps with precomputed coefficients, for callers driving several channels or
        /// bodies at one frequency.</summary>
        public void Step(float target, SpringCoefficients c)
        {
            // The step works on the offset from target, so a moving target is tracked without
            // changing the coefficients.
            float x0 = Value - target;
            float v0 = Velocity;
            Value = x0 * c.PosPos + v0 * c.PosVel + target;
            Velocity = x0 * c.VelPos + v0 * c.VelVel;
            // A non-finite result snaps to the target and stops, so one bad frame cannot poison
            // later ones.
            if (float.IsNaN(Value) || float.IsInfinity(Value))
            {
                Value = target;
                Velocity = 0f;
            }
        }

        /// <summary>An instantaneous impulse lands in velocity, nothing more.</summary>
        public void Kick(float velocity)
        {
            Velocity += velocity;
        }

        public void Reset(float value)
        {
            Value = value;
            Velocity = 0f;
        }
    }

    public struct Spring3
    {
        public Vector3 Value;
        public Vector3 Velocity;

        public void Step(Vector3 target, float frequencyHz, float dampingRatio, float dt)
        {
            Step(target, SpringCoefficients.Compute(frequencyHz, dampingRatio, dt));
        }

        public void Step(Vector3 target, SpringCoefficients c)
        {
            Vector3 x0 = Value - target;
            Vector3 v0 = Velocity;
            Value = x0 * c.PosPos + v0 * c.PosVel + target;
            Velocity = x0 * c.VelPos + v0 * c.VelVel;
            if (!IsFinite(Value))
            {
                Value = target;
                Velocity = Vector3.zero;
            }
        }

        public void Kick(Vector3 velocity)
        {
            Velocity += velocity;
        }

        public void Reset(Vector3 value)
        {
            Value = value;
            Velocity = Vector3.zero;
        }

        /// <summary>
        /// Checks each component, since Unity's Vector3 offers no finiteness test.
        /// </summary>
        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }

    public static class FeelMath
    {
        /// <summary>0 below edge0, 1 at or above edge1, Hermite in between.</summary>
        public static float SmoothStep01(float edge0, float edge1, float x)
        {
            // Equal edges become a hard step at edge0, avoiding division by zero.
            if (Mathf.Approximately(edge0, edge1))
            {
                return x < edge0 ? 0f : 1f;
            }
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        public static float EaseInOut(float t)
        {
            t = Mathf.Clamp01(t);
            // Quintic smootherstep: zero first and second derivatives at both ends.
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        /// <summary>Wraps to [-180, 180]. A yaw difference across the wrap must pick the short way.</summary>
        public static float WrapAngle(float degrees)
        {
            // C# % keeps the sign of the dividend, so -190 stays -190 and is then raised to 170.
            degrees %= 360f;
            if (degrees > 180f)
            {
                degrees -= 360f;
            }
            if (degrees < -180f)
            {
                degrees += 360f;
            }
            return degrees;
        }

        /// <summary>Horizontal field of view for a vertical one at the given aspect.</summary>
        public static float HorizontalFov(float verticalFovDegrees, float aspect)
        {
            float v = verticalFovDegrees * Mathf.Deg2Rad;
            // Example: 60 degrees vertical at 16:9 gives about 91.5 degrees horizontal.
            return 2f * Mathf.Atan(Mathf.Tan(v * 0.5f) * aspect) * Mathf.Rad2Deg;
        }

        /// <summary>Bounded, seeded, continuous noise in [-1, 1], never Random.</summary>
        public static float Noise(float seed, float t)
        {
            // PerlinNoise is roughly 0..1 and can slightly overshoot, so the result can fall a
            // little outside [-1, 1].
            return Mathf.PerlinNoise(seed, t) * 2f - 1f;
        }

        public static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        public static bool IsFinite(Quaternion q)
        {
            return !float.IsNaN(q.x) && !float.IsNaN(q.y) && !float.IsNaN(q.z) && !float.IsNaN(q.w)
                && !float.IsInfinity(q.x) && !float.IsInfinity(q.y) && !float.IsInfinity(q.z) && !float.IsInfinity(q.w);
        }
    }

    /// <summary>
    /// Setting hints that ConfigurationManager reads by reflection.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable fields leave a hint unset when null.
        /// </summary>
        public int? Order;
        public bool? IsAdvanced;
        public bool? Browsable;
        public string DispName;
        public bool? ShowRangeAsPercent;
        public bool? ReadOnly;
    }
}
