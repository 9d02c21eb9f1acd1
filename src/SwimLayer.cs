using UnityEngine;

namespace VikingEyes
{
    // While swimming at the surface, the eye follows the liquid level plus a small height
    // above it through one damped spring, so the view rides the waves. Once the head is
    // under, the layer fades out.
    internal sealed class SwimLayer : FeelLayer
    {
        public override string Name { get { return "Swim"; } }
        public override bool Stabilised { get { return false; } }
        public override float Intensity { get { return Mathf.Clamp01(VeConfig.LayerSwim.Value); } }

        private Spring1 weight;
        private Spring1 level;
        private bool levelInitialised;

        public override void Tick(RigFrame frame)
        {
            bool swimming = frame.Player.IsSwimming();
            // The liquid level is only queried while swimming or while the fade weight is above
            // zero. Otherwise -10001 marks "no level", which sits below the -10000 checks.
            float waterLevel = swimming || weight.Value > 0.001f
                ? Floating.GetLiquidLevel(frame.EyeBase, 1f, LiquidType.All)
                : -10001f;
            // True when swimming with the head at or above the diving depth.
            bool atSurface = swimming && !MovementHooks.IsDiving(frame.Player, waterLevel);
            // The weight eases the layer in and out instead of switching it abruptly.
            weight.Step(atSurface ? 1f : 0f, 2f, 1f, frame.Dt);

            float proceduralWaveY = 0f;
            if (atSurface || weight.Value > 0.001f)
            {
                float eyeY = waterLevel > -10000f
                    ? waterLevel + VeConfig.SwimEyeAboveWater.Value
                    : frame.EyeBase.y;
                // The first frame snaps the level to the target so the wave spring does not start
                // from a stale height.
                if (!levelInitialised)
                {
                    level.Reset(eyeY);
                    levelInitialised = true;
                }
                level.Step(eyeY, Mathf.Max(0.2f, VeConfig.SwimWaveFollowHz.Value), 0.8f, frame.Dt);
                // The wave offset is limited to ±0.6 m and scaled by the fade weight.
                proceduralWaveY = Mathf.Clamp(level.Value - frame.EyeBase.y, -0.6f, 0.6f)
                    * Mathf.Clamp01(weight.Value);
            }
            else
            {
                // Leaving water clears the flag so the next entry snaps again.
                levelInitialised = false;
            }
            Position = frame.FromYawSpace(new Vector3(0f, proceduralWaveY, 0f));
        }

        public override void ResetState()
        {
            base.ResetState();
            weight.Reset(0f);
            levelInitialised = false;
        }
    }
}
