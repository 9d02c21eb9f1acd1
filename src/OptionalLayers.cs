using UnityEngine;

namespace VikingEyes
{
    /// <summary>
    /// One-shot reactions: each impulse event kicks a damped spring and lets go, so a burst of
    /// combat can never stack into a sustained offset.
    /// </summary>
    internal sealed class ImpulseLayer : FeelLayer
    {
        private Spring3 rotation; // x pitch, y yaw, z roll
        private Spring3 position;
        private Quaternion lastLook = Quaternion.identity;

        public override string Name { get { return "Impact"; } }
        public override bool Stabilised { get { return false; } }
        public override float Intensity { get { return VeConfig.LayerImpact.Value; } }

        public override void OnEvent(FeelEvent feelEvent)
        {
            if (feelEvent.Type == FeelEventType.Impulse)
            {
                Kick(feelEvent.Direction, feelEvent.Magnitude);
            }
        }

        /// <summary>
        /// Turns a world direction, taken into view space, into a spring kick whose peak is
        /// about strengthDegrees.
        /// </summary>
        public void Kick(Vector3 worldDirection, float strengthDegrees)
        {
            if (worldDirection.sqrMagnitude < 1e-6f || strengthDegrees <= 0f)
            {
                return;
            }
            // lastLook is the view from the previous Tick, so a kick raised before the first Tick
            // uses identity.
            Vector3 local = Quaternion.Inverse(lastLook) * worldDirection.normalized; // +z forward
            float frequency = Mathf.Max(0.5f, VeConfig.ImpulseFrequency.Value);
            float damping = Mathf.Clamp(VeConfig.ImpulseDamping.Value, 0.05f, 1.5f);
            // Strength is scaled by the peak-to-velocity factor so the rotational response peaks
            // near strengthDegrees.
            float impulse = strengthDegrees * PeakToVelocity(frequency, damping);

            // Recoil dips and tips; a side hit yaws and rolls.
            Vector3 kick = new Vector3(-local.y + local.z * 0.6f, local.x, -local.x * 0.35f) * impulse;
            rotation.Kick(kick);

            // Position is kicked along the hit direction: 0.004 m per degree times the angular
            // frequency, so 10 degrees at 2 Hz adds about 0.5 m/s.
            position.Kick(local * (strengthDegrees * 0.004f) * (2f * Mathf.PI * frequency));
        }

        public override void Tick(RigFrame frame)
        {
            lastLook = frame.LookRotation;
            float frequency = Mathf.Max(0.5f, VeConfig.ImpulseFrequency.Value);
            float damping = Mathf.Clamp(VeConfig.ImpulseDamping.Value, 0.05f, 1.5f);
            // Coefficients are computed once and shared by both springs, which always rest at
            // zero.
            SpringCoefficients c = SpringCoefficients.Compute(frequency, damping, frame.Dt);
            rotation.Step(Vector3.zero, c);
            position.Step(Vector3.zero, c);
            Rotation = rotation.Value;
            Position = position.Value;
        }

        public override void ResetState()
        {
            base.ResetState();
            rotation.Reset(Vector3.zero);
            position.Reset(Vector3.zero);
        }

        /// <summary>
        /// The starting velocity that makes an underdamped spring peak at one unit, so a
        /// magnitude in degrees can be turned into a kick.
        /// </summary>
        internal static float PeakToVelocity(float frequencyHz, float dampingRatio)
        {
            float w = 2f * Mathf.PI * frequencyHz;
            // Damping is clamped just below 1 because the formula needs an underdamped spring;
            // higher settings are treated as nearly critical.
            float zeta = Mathf.Clamp(dampingRatio, 0f, 0.999f);
            float wd = w * Mathf.Sqrt(1f - zeta * zeta);
            // Time of the first peak of x(t)=e^(-zeta w t) sin(wd t)/wd, where its derivative is
            // zero.
            float tPeak = Mathf.Atan2(Mathf.Sqrt(1f - zeta * zeta), zeta) / (w * Mathf.Sqrt(1f - zeta * zeta));
            // Response per unit of instantaneous velocity, at its peak.
            float peak = Mathf.Exp(-zeta * w * tPeak) * Mathf.Sin(wd * tPeak) / wd;
            // Falls back to w when the peak is too small to invert.
            return peak > 1e-5f ? 1f / peak : w;
        }
    }

    /// <summary>
    /// Trauma that decays linearly over time and shakes the view by its square. Deterministic
    /// layered noise, never Random.
    /// </summary>
    internal sealed class TraumaLayer : FeelLayer
    {
        private float trauma;
        private float noiseTime;
        private float vanillaTrauma;

        public override string Name { get { return "Shake"; } }
        public override bool Stabilised { get { return false; } }
        public override float Intensity { get { return VeConfig.LayerShake.Value; } }
        public float Trauma { get { return Mathf.Max(trauma, vanillaTrauma); } }

        public override void OnEvent(FeelEvent feelEvent)
        {
            if (feelEvent.Type == FeelEventType.Trauma)
            {
                AddTrauma(feelEvent.Magnitude);
            }
        }

        public void AddTrauma(float amount)
        {
            // Trauma stays in 0..1, so repeated hits saturate instead of stacking; negative
            // amounts are ignored.
            trauma = Mathf.Clamp01(trauma + Mathf.Max(0f, amount));
        }

        /// <summary>
        /// The game's own shake intensity, mapped into this layer's trauma scale.
        /// </summary>
        public void SetVanillaShake(float shakeIntensity)
        {
            // The game's shake is held apart and combined by max, so it never adds to or decays
            // the layer's own trauma.
            vanillaTrauma = Mathf.Clamp01(shakeIntensity * Mathf.Max(0f, VeConfig.VanillaShakeToTrauma.Value));
        }

        public override void Tick(RigFrame frame)
        {
            // Decay is at least 0.05 per second, so trauma always runs out. Example: 1.0 at decay
            // 0.5 lasts 2 s.
            trauma = Mathf.Max(0f, trauma - Mathf.Max(0.05f, VeConfig.TraumaDecay.Value) * frame.Dt);
            float t = Trauma;
            // Squaring makes small trauma barely visible: 0.5 gives a quarter of full shake.
            float shake = t * t;
            if (shake <= 1e-5f)
            {
                // Noise time pauses while still, so shake resumes from where it stopped.
                Rotation = Position = Vector3.zero;
                return;
            }
            noiseTime += frame.Dt * Mathf.Max(1f, VeConfig.ShakeFrequency.Value);
            float ang = Mathf.Max(0f, VeConfig.ShakeYawPitchLimit.Value);
            float roll = Mathf.Max(0f, VeConfig.ShakeRollLimit.Value);
            Rotation = new Vector3(
                FeelMath.Noise(11.3f, noiseTime) * ang,
                FeelMath.Noise(47.9f, noiseTime) * ang,
                FeelMath.Noise(83.1f, noiseTime) * roll) * shake;
            Position = new Vector3(
                FeelMath.Noise(5.7f, noiseTime * 0.8f),
                FeelMath.Noise(29.2f, noiseTime * 0.8f),
                0f) * (0.004f * shake);
        }

        public override void ResetState()
        {
            base.ResetState();
            trauma = 0f;
            vanillaTrauma = 0f;
        }
    }
}
