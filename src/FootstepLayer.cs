using System;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    // Weight transfer on every planted foot: dip, a sideways sway alternating per step, a small roll.
    // Which foot comes down is read off the foot transform's name; direction comes from that side.
    internal sealed class FootstepLayer : FeelLayer
    {
        /// <summary>
        /// The name is shown on the debug overlay.
        /// </summary>
        public override string Name { get { return "Footsteps"; } }
        /// <summary>
        /// This layer reports itself as stabilised; LeanLayer and SwimLayer report false.
        /// </summary>
        public override bool Stabilised { get { return true; } }
        public override float Intensity { get { return VeConfig.LayerFootsteps.Value; } }

        /// <summary>
        /// The swim stroke uses a fixed spring of its own, separate from the configurable step
        /// springs.
        /// </summary>
        private const float StrokeHz = 2.5f;
        private const float StrokeDamping = 0.6f;

        // Each component is its own spring. The frequencies sit at the step rate, so a
        // fresh kick after every plant drives it back into ringing; together they are the
        // rise-hold-recover curve on each axis, with the shapes independent of one another.
        private Spring1 dip, sway, roll, stroke;
        private float frequencyScale = 1f;

        /// <summary>
        /// Only FootPlanted events act here. The kick reads MovementHooks.LastStep, which the hook
        /// fills in just before raising the event.
        /// </summary>
        public override void OnEvent(FeelEvent feelEvent)
        {
            if (feelEvent.Type != FeelEventType.FootPlanted) return;

            StepInfo step = MovementHooks.LastStep;
            // A swim stroke only bobs the stroke spring. It skips the player lookup and all of the
            // load and gait scaling below.
            if (step.Motion == FootStep.MotionType.Swimstroke)
            {
                // Negative config values are treated as zero so a stroke can never push the view
                // downward.
                stroke.Kick(Mathf.Max(0f, VeConfig.SwimStrokeBob.Value)
                    * ImpulseLayer.PeakToVelocity(StrokeHz, StrokeDamping));
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null) return;

            float stepDip;
            // Climb, Landing and any other gait fall through to the jog depth.
            switch (step.Motion)
            {
                case FootStep.MotionType.Sprint: stepDip = VeConfig.StepDipSprint.Value; break;
                case FootStep.MotionType.Sneak: stepDip = VeConfig.StepDipSneak.Value; break;
                case FootStep.MotionType.Walk: stepDip = VeConfig.StepDipWalk.Value; break;
                default: stepDip = VeConfig.StepDipJog.Value; break;
            }

            // Armour weight deepens the dip; encumbrance and low stamina add to it below.
            float loadWeight = 1f + Mathf.Max(0f, VeConfig.ArmourStepWeight.Value)
                * Mathf.Max(0f, -player.GetEquipmentMovementModifier());
            float sideScale = 1f;
            // Sneaking slows the cadence so the steps read as deliberate.
            float slowdown = 1f;
            // Sneak also scales the sideways sway and roll, not only the cadence.
            if (step.Motion == FootStep.MotionType.Sneak)
            {
                sideScale = Mathf.Max(0f, VeConfig.SneakSideScale.Value);
                slowdown = VeConfig.SneakStepSlowdown.Value;
            }
            // Encumbrance adds weight and slows the cadence; fatigue adds weight.
            if (player.IsEncumbered())
            {
                // Max(1) keeps encumbrance from ever lightening a step.
                loadWeight *= Mathf.Max(1f, VeConfig.EncumberedStepScale.Value);
                slowdown *= VeConfig.EncumberedStepSlowdown.Value;
            }
            float maxStamina = player.GetMaxStamina();
            float lowStamina = VeConfig.LowStaminaThreshold.Value;
            // A zero max stamina or a near-zero threshold skips the fatigue term, which avoids
            // dividing by zero.
            if (maxStamina > 0f && lowStamina > 0.001f)
            {
                float fraction = player.GetStamina() / maxStamina;
                // Extra weight grows linearly as stamina falls below the threshold. For example,
                // with a threshold of 0.3 and stamina at 0.15, the weight is halfway between 1 and
                // LowStaminaStepScale.
                if (fraction < lowStamina)
                    loadWeight *= Mathf.Lerp(1f, Mathf.Max(1f, VeConfig.LowStaminaStepScale.Value),
                        (lowStamina - fraction) / lowStamina);
            }

            // Clamped to 0.3..1 so the slowdown factors can only lower the frequency, never raise
            // it. frequencyScale persists, so Tick keeps stepping the dip at the rate set by the
            // last footstep.
            frequencyScale = Mathf.Clamp(slowdown, 0.3f, 1f);
            float frequency = DipFrequency();
            float damping = Damping();
            // The kick is converted using the same frequency and damping that Tick steps the dip
            // spring with. Both must stay in agreement.
            dip.Kick(-Mathf.Max(0f, stepDip) * loadWeight * ImpulseLayer.PeakToVelocity(frequency, damping));

            // Sway is a half-cycle: it lands and recovers while the foot is still down, so it
            // completes over the support phase at half the dip's frequency.
            float swayFrequency = frequency * 0.5f;
            float side = step.Side;
            // Sway grows with the square root of the load, so a load weight of 4 gives twice the
            // sway, not four times.
            sway.Kick(side * Mathf.Max(0f, VeConfig.StepSideShift.Value) * sideScale
                * Mathf.Sqrt(loadWeight) * ImpulseLayer.PeakToVelocity(swayFrequency, damping));
            // Roll has the opposite sign to side and is not scaled by load.
            roll.Kick(-side * Mathf.Max(0f, VeConfig.StepRoll.Value) * sideScale
                * ImpulseLayer.PeakToVelocity(swayFrequency, damping));
        }

        private float DipFrequency()
        {
            return Mathf.Max(1f, VeConfig.StepBobHz.Value * frequencyScale);
        }

        private static float Damping()
        {
            return Mathf.Clamp(VeConfig.StepBobDamping.Value, 0.2f, 1f);
        }

        public override void Tick(RigFrame frame)
        {
            float frequency = DipFrequency();
            float damping = Damping();
            dip.Step(0f, frequency, damping, frame.Dt);
            // One coefficient set is computed for both half-frequency springs so sway and roll
            // share the same timing.
            SpringCoefficients halfCycle = SpringCoefficients.Compute(frequency * 0.5f, damping, frame.Dt);
            sway.Step(0f, halfCycle);
            roll.Step(0f, halfCycle);
            stroke.Step(0f, StrokeHz, StrokeDamping, frame.Dt);
            // Sway and dip are turned from yaw space into world space; the swim stroke adds onto
            // the vertical dip.
            Position = frame.FromYawSpace(new Vector3(sway.Value, dip.Value + stroke.Value, 0f));
            Rotation = new Vector3(0f, 0f, roll.Value);
        }

        public override void ResetState()
        {
            base.ResetState();
            // Each spring is reset to rest. frequencyScale is kept until the next footstep.
            dip.Reset(0f); sway.Reset(0f); roll.Reset(0f); stroke.Reset(0f);
        }
    }
}
