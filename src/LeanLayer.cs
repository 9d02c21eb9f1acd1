/*
 * Turns the player's motion into view pitch and roll, leaving position at zero. Each Tick rotates
 * world velocity into look-yaw space and filters forward speed through a spring whose velocity
 * stands in for acceleration. Pitch is driven toward a lean from that acceleration plus the slope,
 * and roll toward strafe speed and turn rate. Both targets drop to zero in the air, while swimming
 * or while attached.
 */
using UnityEngine;

namespace VikingEyes
{
    // Ground-plane acceleration and a little sideways inertia. The start lean follows
    // filtered forward acceleration, not instantaneous speed. Pitch and roll are separate
    // springs.
    internal sealed class LeanLayer : FeelLayer
    {
        public override string Name { get { return "Lean"; } }
        public override bool Stabilised { get { return false; } }
        public override float Intensity { get { return VeConfig.LayerLean.Value; } }

        private Spring1 forwardSpeed;
        private Spring1 pitch;
        private Spring1 roll;
        private float lastYaw;
        private bool initialised;

        public override void Tick(RigFrame frame)
        {
            // A floor on dt keeps the yaw-rate division finite on a zero-length frame.
            float dt = Mathf.Max(0.0001f, frame.Dt);
            // Rotating by minus the look yaw puts z along the look direction and x to the side.
            Vector3 local = Quaternion.Euler(0f, -frame.LookYaw, 0f) * frame.Velocity;
            float groundSpeed = new Vector2(local.x, local.z).magnitude;
            if (!initialised)
            {
                // The first tick seeds the filter at the current forward speed, so starting
                // already in motion does not read as a burst of acceleration.
                forwardSpeed.Reset(local.z);
                lastYaw = frame.LookYaw;
                initialised = true;
            }

            forwardSpeed.Step(local.z, 4f, 1f, dt);
            // The filter is a spring at 4 Hz with damping 1, and its velocity serves as smoothed
            // forward acceleration.
            float acceleration = forwardSpeed.Velocity;
            Player player = frame.Player;
            bool ground = frame.Grounded && !player.IsSwimming() && !player.IsAttached();
            float leanMax = Mathf.Max(0f, VeConfig.StartLeanMax.Value);
            float targetPitch = 0f;
            if (ground)
            {
                // Backing up faster than 0.3 m/s flips the sign, so the lean follows the direction
                // of travel.
                float travelSign = forwardSpeed.Value >= -0.3f ? 1f : -1f;
                float signedAcceleration = acceleration * travelSign;
                // Speeding up uses the lean factor and slowing down uses the nod factor. Both give
                // a non-negative amount, clamped to leanMax before the sign is applied.
                float start = signedAcceleration > 0f
                    ? signedAcceleration * VeConfig.LeanPerAcceleration.Value
                    : -signedAcceleration * VeConfig.StopNodPerDeceleration.Value;
                targetPitch = travelSign * Mathf.Clamp(start, 0f, leanMax);
                if (groundSpeed > 0.5f)
                {
                    // A climb of 45 degrees gives the full slope lean; for example, vy = 1 at a
                    // ground speed of 1 yields 1 × SlopeLean. The sign flips when moving backward.
                    float climb = Mathf.Atan2(frame.Velocity.y, groundSpeed) * Mathf.Rad2Deg;
                    targetPitch += Mathf.Clamp(climb / 45f, -1f, 1f) * VeConfig.SlopeLean.Value
                        * (local.z >= 0f ? 1f : -1f);
                }
                targetPitch = Mathf.Clamp(targetPitch, -leanMax, leanMax);
            }
            pitch.Step(targetPitch, Mathf.Max(0.5f, VeConfig.LeanHz.Value),
                Mathf.Clamp(VeConfig.LeanDamping.Value, 0.2f, 1f), dt);

            // Yaw rate only rolls while moving, and fades to nothing by standing speed.
            float yawRate = Mathf.Clamp(FeelMath.WrapAngle(frame.LookYaw - lastYaw) / dt, -720f, 720f);
            // lastYaw updates every tick, grounded or not, so each rate covers exactly one frame.
            lastYaw = frame.LookYaw;
            // Ramps from 0 at 1 m/s to 1 at 3 m/s; 2 m/s gives 0.5. Strafe roll below is not faded
            // by this.
            float moving = Mathf.Clamp01((groundSpeed - 1f) / 2f);
            float targetRoll = 0f;
            if (ground)
            {
                targetRoll = -local.x * VeConfig.StrafeRollPerSpeed.Value
                    - yawRate * VeConfig.TurnRollPerDegree.Value * moving;
                float limit = Mathf.Max(0f, VeConfig.StrafeTurnRollMax.Value);
                targetRoll = Mathf.Clamp(targetRoll, -limit, limit);
            }
            // Roll uses a fixed damping of 0.85, while pitch takes its damping from config.
            roll.Step(targetRoll, Mathf.Max(0.5f, VeConfig.LeanHz.Value), 0.85f, dt);

            Position = Vector3.zero;
            Rotation = new Vector3(pitch.Value, 0f, roll.Value);
        }

        public override void ResetState()
        {
            base.ResetState();
            // Clearing the flag makes the next tick reseed the filter and lastYaw, so a stale yaw
            // cannot produce a false turn rate.
            initialised = false;
            forwardSpeed.Reset(0f);
            pitch.Reset(0f);
            roll.Reset(0f);
        }
    }
}
