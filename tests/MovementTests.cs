// J7-J12: footsteps, jump and landing, stairs, swimming, lean, impulse, trauma and shake.
using System;
using System.Linq;
using UnityEngine;
using VikingEyes;
using Xunit;

public class MovementTests : GameTest
{
    /// <summary>
    /// Dip runs the setup commands, lets the gait run for 60 frames and plants the left foot. It
    /// takes the largest downward Footsteps offset over 40 frames, then waits 60 more frames so the
    /// next call starts level. Setup states persist between calls, which is why later calls switch
    /// the previous state off.
    /// </summary>
    private static float Dip(string gait, params string[] before)
    {
        Run(before);
        Run("gait " + gait, "frames 60");
        Run("step left");
        float dip = Peak("Footsteps", 40, l => -l.Position.y);
        Run("frames 60");
        return dip;
    }

    [Fact]
    public void FootstepsDipByGaitAndLoad()
    {
        var events = Events("gait walk", "frames 30", "step left");
        // A left step raises FootPlanted with magnitude -1, and its detail names the gait and the
        // surface.
        Assert.Equal((FeelEventType.FootPlanted, -1f, "walk grass"), (events[0].Type, events[0].Magnitude, events[0].Detail));
        Run("frames 3");
        // Three frames after a left plant, the layer has shifted to negative x and rolled to
        // positive z.
        Assert.True(Layer("Footsteps").Position.x < 0f && Layer("Footsteps").Rotation.z > 0f);
        Run("frames 60");

        float walk = Dip("walk");
        Assert.InRange(walk, 0.010f, 0.014f);
        // Sprint uses forward input with the run gait. Sneak stops the movement input, and the
        // dips must rise in the order sneak, walk, jog, sprint.
        float jog = Dip("jog"), sprint = Dip("run", "move 0 1"), sneak = Dip("sneak", "move 0 0");
        Assert.True(sneak < walk && walk < jog && jog < sprint);
        // Each load must deepen the walk dip by at least its own factor: encumbered 1.4, exhausted
        // 1.1 and chest armour 1.3.
        Assert.True(Dip("walk", "state encumbered on") > walk * 1.4f);
        Assert.True(Dip("walk", "state encumbered off", "state exhausted on") > walk * 1.1f);
        Assert.True(Dip("walk", "state exhausted off", "equip chest") > walk * 1.3f);

        // A left step only two frames after a right one raises no second event.
        Assert.Single(Events("frames 30", "step right", "frames 2", "step left"));
        // Steps named by a bone that is neither foot alternate their sign, starting at -1.
        var unnamed = Events("frames 30", "step Hips", "frames 30", "step Hips");
        Assert.Equal(new[] { -1f, 1f }, unnamed.Select(e => e.Magnitude));

        // While swimming, a step gives no roll and lifts the layer instead of dipping it.
        Run("state swimming on", "water 1.5", "frames 60", "step left", "frames 5");
        Assert.Equal(0f, Layer("Footsteps").Rotation.z, 4);
        Assert.True(Layer("Footsteps").Position.y > 0f);
    }

    [Fact]
    public void JumpsAndLandingsByFallHeight()
    {
        var jump = Events("jump", "frames 120");
        Assert.Contains(jump, e => e.Type == FeelEventType.Jumped && e.Detail == "jump");

        // The fall heights pick the landing class. A 0.2 drop lands silently, 1.5 is soft, 3 is
        // hard with trauma, and 5 is fall damage with an impulse. While attached, a landing is
        // never reported.
        Assert.DoesNotContain(Events("fall 0.2", "frames 60"), e => e.Type == FeelEventType.Landed);
        var soft = Events("fall 1.5", "frames 60").Single(e => e.Type == FeelEventType.Landed);
        Assert.Equal("soft", soft.Detail);
        var hard = Events("fall 3", "frames 60");
        Assert.Contains(hard, e => e.Type == FeelEventType.Landed && e.Detail == "hard");
        Assert.Contains(hard, e => e.Type == FeelEventType.Trauma && e.Detail == "hard landing");
        var damage = Events("fall 5", "frames 90");
        Assert.Contains(damage, e => e.Type == FeelEventType.Landed && e.Detail == "fall damage");
        Assert.Contains(damage, e => e.Type == FeelEventType.Impulse && e.Detail == "fall damage");
        Assert.DoesNotContain(Events("state attached on", "fall 2", "frames 60"), e => e.Type == FeelEventType.Landed);
    }

    [Fact]
    public void LaunchWithoutAJumpIsLaunched()
    {
        // The handler is subscribed only around ForceJump and removed before any frames run. That
        // limits the list to events raised by that one call, and it must hold exactly one, tagged
        // launched.
        var events = new System.Collections.Generic.List<FeelEvent>();
        Action<FeelEvent> add = events.Add;
        FeelBus.Raised += add;
        Player.ForceJump(Vector3.up * 3f, true);
        FeelBus.Raised -= add;
        Run("frames 60");
        Assert.Equal("launched", events.Single().Detail);
    }

    [Fact]
    public void SmallStepsUpEaseAndLargeOnesSnap()
    {
        // Stepping up 0.3 while walking forward leaves the Stairs offset below -0.1 after one
        // frame, and it eases back to zero within 30 frames. A 1.3 rise and the drop back to
        // ground 0 both leave no offset.
        Run("gait walk", "move 0 1", "frames 10", "ground 0.3", "frames 1");
        Assert.True(((StairLayer)Layer("Stairs")).Offset < -0.1f);
        Run("frames 30");
        Assert.Equal(0f, ((StairLayer)Layer("Stairs")).Offset, 3);
        Run("ground 1.3", "frames 1");
        Assert.Equal(0f, ((StairLayer)Layer("Stairs")).Offset);
        Run("ground 0", "frames 60");
        Assert.Equal(0f, ((StairLayer)Layer("Stairs")).Offset);
    }

    [Fact]
    public void SwimmingRidesAboveTheWaterAndFadesWhenDiving()
    {
        // Floating in water at 1.5 puts the camera at 1.62, and the Swim layer bobs below -0.03.
        // Diving fades that bob to zero over 240 frames.
        Run("water 1.5", "state swimming on", "frames 180");
        Assert.True(Layer("Swim").Position.y < -0.03f);
        Assert.Equal(1.5f + 0.12f, GameCamera.instance.transform.position.y, 2);
        Run("state diving on", "frames 240");
        Assert.Equal(0f, Layer("Swim").Position.y, 3);
    }

    [Fact]
    public void LeanIntoStartsStopsAndStrafes()
    {
        // Starting and stopping both pitch the Lean layer past 0.3 in the same direction, and it
        // settles within 120 frames. Strafing right rolls it to negative z, and a 3 m fall brings
        // the roll back under 0.3.
        Run("move 0 1");
        Assert.True(Peak("Lean", 20, l => l.Rotation.x) > 0.3f);
        Run("frames 60", "move 0 0");
        Assert.True(Peak("Lean", 20, l => l.Rotation.x) > 0.3f);
        Run("frames 120");
        Assert.Equal(0f, Layer("Lean").Rotation.x, 2);
        Run("move 1 0");
        Assert.True(Peak("Lean", 40, l => -l.Rotation.z) > 0.3f);
        Run("fall 3", "frames 20");
        Assert.True(Math.Abs(Layer("Lean").Rotation.z) < 0.3f);
    }

    [Fact]
    public void ImpulsesTraumaAndShakeBySettings()
    {
        // A backward impulse of 5 must swing the Impact layer past 2 and die out within 120
        // frames.
        VikingEyesApi.AddImpulse(Vector3.back, 5f);
        Assert.True(Peak("Impact", 20, l => l.Rotation.magnitude) > 2f);
        Run("frames 120");
        Assert.Equal(0f, Layer("Impact").Rotation.magnitude, 2);

        VikingEyesApi.AddTrauma(1f);
        Assert.True(Peak("Shake", 10, l => l.Rotation.magnitude) > 0.5f);
        Run("frames 20");
        // Twenty frames after full trauma, the trauma must have decayed into the 0.1 to 0.6 range.
        Assert.InRange(Rig.Trauma, 0.1f, 0.6f);
        Run("frames 60");

        Run("shake 1", "frames 2");
        Assert.InRange(Rig.Trauma, 0.5f, 0.6f);
        // With the noshake state on, the shake command leaves trauma at zero.
        Run("frames 90", "state noshake on", "shake 1", "frames 2");
        Assert.Equal(0f, Rig.Trauma);
        Run("state noshake off", "frames 60");

        // Each override sits in its own using block, so it ends before the next check. Here the
        // cap limits the summed FreeRotation to 1 even though the Impact layer alone exceeds 1.
        using (Setting("4 - Motion|ComfortRotationCap", "1"))
        {
            VikingEyesApi.AddImpulse(Vector3.back, 10f);
            Run("frames 3");
            Assert.True(Rig.Stack.FreeRotation.magnitude <= 1.0001f && Layer("Impact").Rotation.magnitude > 1f);
        }
        using (Setting("1 - General|MasterIntensity", "0"))
        {
            VikingEyesApi.AddImpulse(Vector3.back, 10f);
            Run("frames 3");
            Assert.Equal(Vector3.zero, Rig.Stack.FreeRotation);
        }
        using (Setting("4 - Motion|LayerImpact", "0.5"))
        {
            VikingEyesApi.AddImpulse(Vector3.back, 10f);
            Run("frames 3");
            // Scaling Impact by 0.5 shows FreeRotation is the sum of the Impact, Shake, Lean,
            // Combat and Swim rotations, with only Impact weighted.
            Assert.Equal(Layer("Impact").Rotation * 0.5f + Layer("Shake").Rotation + Layer("Lean").Rotation + Layer("Combat").Rotation
                + Layer("Swim").Rotation, Rig.Stack.FreeRotation);
        }
        // The extra frames let every layer settle before later tests run.
        Run("frames 120");
    }

    [Fact]
    public void PeakToVelocityPeaksAtOneUnit()
    {
        // The damping values include one just under 1. 2000 steps of 0.0005 s give one second, and
        // a kick from PeakToVelocity must reach a peak of 1 for each pair.
        foreach (var (hz, damping) in new[] { (6f, 0.7f), (7f, 0.55f), (2.5f, 0.999f) })
        {
            var spring = new Spring1();
            spring.Kick(ImpulseLayer.PeakToVelocity(hz, damping));
            float peak = 0f;
            for (int i = 0; i < 2000; i++) { spring.Step(0f, hz, damping, 0.0005f); peak = Math.Max(peak, spring.Value); }
            Assert.Equal(1f, peak, 2);
        }
    }

    /// <summary>
    /// FixedLayer holds a set pose and does nothing on Tick, so the stack's weighting can be
    /// checked without any layer motion.
    /// </summary>
    private sealed class FixedLayer : FeelLayer
    {
        private readonly bool stabilised;
        private readonly float intensity;
        public FixedLayer(bool stabilised, float intensity, Vector3 position, Vector3 rotation)
        { this.stabilised = stabilised; this.intensity = intensity; Position = position; Rotation = rotation; }
        public override string Name => "fixed";
        public override bool Stabilised => stabilised;
        public override float Intensity => intensity;
        public override void Tick(RigFrame frame) { }
    }

    [Fact]
    public void StackWeightsLayersAndCapsPosition()
    {
        var stack = new MotionStack();
        try
        {
            stack.Add(new FixedLayer(true, 0.5f, new Vector3(0.2f, 0f, 0f), new Vector3(2f, 0f, 0f)));
            stack.Add(new FixedLayer(true, -1f, new Vector3(5f, 0f, 0f), Vector3.one));
            stack.Add(new FixedLayer(false, 2f, new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 0f)));
            stack.Tick(new RigFrame());
            // The stabilised layer at 0.5 halves to 0.1 and 1. The layer with intensity -1 leaves
            // no trace in the stabilised sums.
            Assert.Equal(new Vector3(0.1f, 0f, 0f), stack.StabilisedPosition);
            Assert.Equal(new Vector3(1f, 0f, 0f), stack.StabilisedRotation);
            // The free layer at 2 doubles its rotation to 2, but its position ends at 0.5 rather
            // than 2.
            Assert.Equal(new Vector3(0f, 0.5f, 0f), stack.FreePosition);
            Assert.Equal(new Vector3(0f, 2f, 0f), stack.FreeRotation);
        }
        finally { stack.Dispose(); }
    }
}
