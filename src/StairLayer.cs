using UnityEngine;

namespace VikingEyes
{
    // Smooths the body's visual height over small upward ground steps, so stair climbs
    // ease instead of snapping. Downward changes, larger steps, water, attachment and air
    // bypass this layer.
    internal sealed class StairLayer : FeelLayer
    {
        /// <summary>
        /// This is the smoothed height minus the feet height, so it is zero or negative while
        /// easing up a step.
        /// </summary>
        public float Offset { get; private set; }

        public override string Name { get { return "Stairs"; } }
        public override bool Stabilised { get { return true; } }
        public override float Intensity { get { return Mathf.Clamp01(VeConfig.LayerStairs.Value); } }

        private Spring1 height;
        private bool initialised;

        /// <summary>
        /// The first tick after a reset snaps to the feet, because initialised is false.
        /// </summary>
        public override void Tick(RigFrame frame)
        {
            float feetY = frame.Feet.y;
            Player player = frame.Player;
            // Only a small step up on dry ground is smoothed; anything else snaps the
            // smoothed height to the feet.
            if (initialised
                && frame.Grounded
                && !player.IsSwimming()
                && !player.IsAttached()
                && feetY > height.Value
                && feetY - height.Value < Mathf.Max(0.05f, VeConfig.StairMaxStep.Value))
            {
                // Damping of 1 gives a critically damped approach, but a numerical overshoot can
                // still occur.
                height.Step(feetY, Mathf.Max(1f, VeConfig.StairSmoothingHz.Value), 1f, frame.Dt);
                // This keeps the smoothed height from ever rising above the feet, so Offset never
                // goes positive.
                if (height.Value > feetY) height.Reset(feetY);
            }
            else
            {
                height.Reset(feetY);
                initialised = true;
            }
            Offset = height.Value - feetY;
            Position = frame.FromYawSpace(new Vector3(0f, Offset, 0f));
        }

        public override void ResetState()
        {
            base.ResetState();
            initialised = false;
            Offset = 0f;
        }
    }
}
