/*
 * Turns jump and landing events into one vertical dip spring that offsets the view in yaw space.
 * OnEvent picks a depth and kicks the spring downward, and Tick steps it back toward zero each
 * frame and clamps what it outputs.
 */
using UnityEngine;

namespace VikingEyes
{
    // One dip for every arrival on ground: at jump take-off (beside the legs' crouch), and at touchdown scaled by how fast the
    // body actually arrived, however far it fell. Nothing else changes.
    internal sealed class LandingLayer : FeelLayer
    {
        public override string Name { get { return "Landing"; } }
        public override bool Stabilised { get { return true; } }
        public override float Intensity { get { return VeConfig.LayerLanding.Value; } }

        public override void OnEvent(FeelEvent feelEvent)
        {
            float depth;
            if (feelEvent.Type == FeelEventType.Jumped)
            {
                depth = Mathf.Max(0f, VeConfig.JumpCrouch.Value);
            }
            else if (feelEvent.Type == FeelEventType.Landed)
            {
                float floor = Mathf.Max(0f, VeConfig.LandingDipMin.Value);
                // The landing depth is the event magnitude times the per-speed factor; for
                // example, 6 × 0.02 gives 0.12, which is then held between the floor and the
                // maximum. The maximum is lifted to the floor so the clamp's range can never
                // invert.
                depth = Mathf.Clamp(feelEvent.Magnitude * Mathf.Max(0f, VeConfig.LandingDipPerSpeed.Value),
                    floor, Mathf.Max(floor, VeConfig.LandingDipMax.Value));
            }
            else
            {
                return;
            }
            // The depth is never negative, so the kick always pushes down.
            dip.Kick(-depth * ImpulseLayer.PeakToVelocity(Frequency(), Damping()));
        }

        /// <summary>
        /// Frequency and damping are read from config on every call, so OnEvent and Tick always
        /// agree.
        /// </summary>
        private static float Frequency() { return Mathf.Max(1f, VeConfig.LandingHz.Value); }
        private static float Damping() { return Mathf.Clamp(VeConfig.LandingDamping.Value, 0.2f, 1f); }

        private Spring1 dip;

        public override void Tick(RigFrame frame)
        {
            dip.Step(0f, Frequency(), Damping(), frame.Dt);
            // The offset is limited to 0.30 below and 0.10 above rest.
            Position = frame.FromYawSpace(new Vector3(0f, Mathf.Clamp(dip.Value, -0.30f, 0.10f), 0f));
        }

        public override void ResetState()
        {
            base.ResetState();
            dip.Reset(0f);
        }
    }
}
