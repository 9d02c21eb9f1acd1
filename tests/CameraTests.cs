// J2-J6: the first-person camera at the eyes, view switching, contexts, calibration, collision and gaze.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VikingEyes;
using Xunit;

public class CameraTests : GameTest
{
    private static Camera MainCamera => GameCamera.instance.GetComponent<Camera>();
    private static Vector3 CameraPosition => GameCamera.instance.transform.position;

    [Fact]
    public void FirstPersonCameraSitsAtTheEyes()
    {
        // The constructor leaves the rig fully in first person: weight exactly 1, the Exploring
        // context, FOV 72 and a near clip of 0.04.
        Assert.Equal(1f, Rig.FirstPersonWeight);
        Assert.Equal("Exploring", Rig.ContextName);
        Assert.Equal(72f, MainCamera.fieldOfView, 3);
        Assert.Equal(0.04f, MainCamera.nearClipPlane, 4);
        Transform head = Rig.Bones.Head;
        // The eye anchor is the head bone plus 0.105 up and 0.12 forward along world axes, checked
        // to within 2 cm.
        Vector3 anchor = head.position + new Vector3(0f, 0.105f, 0.12f);
        Assert.True(Vector3.Distance(Rig.EyeAnchorWorld, anchor) < 0.02f);
        Assert.Equal(0.08f, Rig.LiftApplied, 3);
        // With a lift of 0.08 the camera sits 0.1 + 0.08 = 0.18 above the neck pivot and 0.08
        // ahead of it.
        Assert.True(Vector3.Distance(CameraPosition, Rig.NeckPivotWorld + new Vector3(0f, 0.1f + 0.08f, 0.08f)) < 0.02f);

        // After 6 frames the crouch has covered 10% to 70% of its full drop, so it eases in and
        // neither snaps nor stalls. The full drop is more than 0.3.
        float standing = CameraPosition.y;
        Run("gait sneak", "frames 6");
        float early = CameraPosition.y;
        Run("frames 60");
        float crouched = CameraPosition.y;
        Assert.InRange((standing - early) / (standing - crouched), 0.1f, 0.7f);
        Assert.True(crouched < standing - 0.3f);

        // Looking 70° down takes the lift away, leaving less than 0.005.
        Run("gait jog", "frames 90", "look 0 70", "frames 60");
        Assert.True(Rig.LiftApplied < 0.005f);
        using (Setting("3 - View|FieldOfView", "65")) { Run("frames 2"); Assert.Equal(65f, MainCamera.fieldOfView, 3); }
    }

    [Fact]
    public void HTogglesWithAGlideAndTheWheelSwitchesViews()
    {
        // Thirty frames after H the weight is partway through the glide. By 70 frames it is 0,
        // with distance 4 and FOV 65. Pressing H again restores weight 1 and distance 1.
        Run("key H", "frames 30");
        Assert.InRange(Rig.FirstPersonWeight, 0.1f, 0.9f);
        Run("frames 40");
        Assert.Equal(0f, Rig.FirstPersonWeight);
        Assert.Equal(4f, GameCamera.instance.Distance, 3);
        Assert.Equal(65f, MainCamera.fieldOfView, 3);
        Run("key H", "frames 70");
        Assert.Equal(1f, Rig.FirstPersonWeight);
        Assert.Equal(1f, GameCamera.instance.Distance, 3);

        // Scrolling out leaves first person at distance 2. The first scroll in does not return to
        // first person; the second one does.
        Run("scroll -1", "frames 70");
        Assert.False(Rig.FirstPersonWanted);
        Assert.Equal(2f, GameCamera.instance.Distance, 3);
        Run("scroll 1", "frames 2");
        Assert.False(Rig.FirstPersonWanted);
        Run("scroll 1", "frames 70");
        Assert.True(Rig.FirstPersonWanted);
        Assert.Equal(1f, Rig.FirstPersonWeight);

        // With ScrollSwitchesView off, scrolling out changes neither the view nor the distance.
        using (Setting("1 - General|ScrollSwitchesView", "false"))
        {
            Run("scroll -1", "frames 5");
            Assert.True(Rig.FirstPersonWanted);
            Assert.Equal(1f, GameCamera.instance.Distance, 3);
        }
        // A fresh folder named by a new Guid keeps FirstPersonOnSpawn=false out of the shared
        // fixture config. The "show" output must report third person with weight 0.00.
        string config = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ve-spawn-" + Guid.NewGuid().ToString("N"), "config");
        Assert.Contains("view third weight 0.00", LoadTests.RunExample(config, "set 1 - General|FirstPersonOnSpawn = false\nframes 30\nshow\n"));
        // H pressed while any of these screens is open must not toggle the view.
        foreach (string screen in new[] { "chat", "console", "textinput", "menu", "map" })
        {
            Run("state " + screen + " on", "key H", "frames 3", "state " + screen + " off");
            Assert.True(Rig.FirstPersonWanted, screen);
        }
    }

    [Fact]
    public void ContextsForceThirdPersonWithTheirReason()
    {
        // Each tuple holds the state command, the expected forced reason and the expected context
        // name. Turning the state off must clear the reason and return to weight 1 at distance 1.
        var cases = new[] { ("dead", "dead", "Dead"), ("cutscene", "cutscene", "Cutscene"), ("helm", "at the helm", "Helm"), ("emote", "emote", "Emote") };
        foreach (var (state, reason, context) in cases)
        {
            Run("state " + state + " on", "frames 70");
            Assert.Equal((reason, context, 0f), (Rig.ForcedReason, Rig.ContextName, Rig.FirstPersonWeight));
            Run("state " + state + " off", "frames 70");
            Assert.Equal((null, 1f, 1f), (Rig.ForcedReason, Rig.FirstPersonWeight, GameCamera.instance.Distance));
        }
        // Reasons from the API are reported with a "requested: " prefix. The request is released
        // straight away so later cases are not forced.
        VikingEyesApi.RequestThirdPerson("photo");
        Run("frames 5");
        Assert.Equal("requested: photo", Rig.ForcedReason);
        VikingEyesApi.ReleaseThirdPerson("photo");

        // Building forces third person only while a building tool is held. Switching to a hoe in
        // the same state clears the reason.
        Run("equip hammer", "state build on", "frames 5");
        Assert.Equal("building", Rig.ForcedReason);
        Run("equip hoe", "frames 5");
        Assert.Null(Rig.ForcedReason);
        Run("state build off");

        // Sitting stays in first person with the Seated context and eyes less than 1.4 above the
        // feet. With FirstPersonWhenSeated off, sitting and lying in bed force third person with
        // their own reasons.
        Run("state sitting on", "frames 90");
        Assert.Equal(("Seated", 1f), (Rig.ContextName, Rig.FirstPersonWeight));
        Assert.True(Rig.EyeHeightAboveFeet < 1.4f, Rig.EyeHeightAboveFeet.ToString());
        using (Setting("6 - Context|FirstPersonWhenSeated", "false"))
        {
            Run("frames 5");
            Assert.Equal("seated", Rig.ForcedReason);
            Run("state sitting off", "state bed on", "frames 5");
            Assert.Equal("in bed", Rig.ForcedReason);
            Run("state bed off");
        }
    }

    [Fact]
    public void CalibrationViewLooksBackAtTheFaceWithMarkers()
    {
        // Only active objects count, so a deactivated marker counts as absent.
        static bool Marker(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.name == name && t.gameObject.activeSelf);
        // The old overlay value is kept to prove the calibration shortcut does not flip
        // DebugOverlay.
        bool overlay = VeConfig.DebugOverlay.Value;
        Run("key F10 LeftShift", "frames 2");
        Assert.True(Rig.CalibrationViewActive);
        Assert.Equal(overlay, VeConfig.DebugOverlay.Value);
        Vector3 toFace = Rig.EyeAnchorWorld - CameraPosition;
        // The calibration camera faces against the player's forward (dot below -0.9) and sits 0.5
        // to 0.6 from the eye anchor.
        Assert.True(Vector3.Dot(GameCamera.instance.transform.forward, Player.transform.forward) < -0.9f);
        Assert.InRange(toFace.magnitude, 0.5f, 0.6f);
        Assert.True(Marker("VikingEyes_EyeAnchor") && Marker("VikingEyes_NeckPivot") && Marker("VikingEyes_AnimatedEye"));
        Transform anchor = UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.name == "VikingEyes_EyeAnchor");
        Assert.Equal(Rig.EyeAnchorWorld, anchor.position);
        Assert.Null(anchor.GetComponent<Collider>());
        Run("key F10 LeftShift", "frames 2");
        Assert.False(Rig.CalibrationViewActive);
        Assert.False(Marker("VikingEyes_EyeAnchor"));
        // The EyeMarker debug setting shows the anchor marker without the calibration view.
        using (Setting("9 - Debug|EyeMarker", "true")) { Run("frames 2"); Assert.True(Marker("VikingEyes_EyeAnchor")); }
    }

    [Fact]
    public void WallsStopTheCameraAndGazeFollowsTheFocus()
    {
        // A wall 0.1 away pulls the camera in, but never back behind the neck pivot along the view
        // direction.
        Run("wall 0.1", "frames 5");
        Assert.True(Rig.CollisionPull > 0f);
        Vector3 forward = GameCamera.instance.transform.forward;
        Assert.True(Vector3.Dot(CameraPosition - Rig.NeckPivotWorld, forward) >= -0.001f);
        // A wall 3 away gives a focus distance of 2.7 to 3.2. After the target is cleared, the
        // focus settles at 60.
        Run("target clear", "wall 3", "frames 120");
        Assert.InRange(Rig.FocusDistance, 2.7f, 3.2f);
        // A side step while walking makes a gaze correction. With GazeStabilisation at 0 the
        // correction stays at 0.
        Run("gait walk", "step left", "frames 3");
        Assert.True(Rig.GazeCorrectionDegrees > 0f);
        using (Setting("4 - Motion|GazeStabilisation", "0")) { Run("frames 8", "step right", "frames 3"); Assert.Equal(0f, Rig.GazeCorrectionDegrees); }
        Run("target clear", "frames 120");
        Assert.Equal(60f, Rig.FocusDistance, 0);
    }

    /// <summary>
    /// Invokes a non-public method by name through reflection. An exception thrown inside that
    /// method arrives wrapped in TargetInvocationException.
    /// </summary>
    private static T Call<T>(object target, string name, params object[] args) =>
        (T)target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(target, args);

    [Fact]
    public void TimeEffectsPostureTargetsAndBuildTools()
    {
        // The finally block puts the loaded rig back as CameraRig.Instance, so later tests keep
        // using it after this extra rig is built.
        CameraRig loaded = Rig;
        var rig = new CameraRig();
        try
        {
            // Worked case: the 0.005 hitstop takes 0.005 of the 0.02 step, and the remaining 0.015
            // runs at half speed, giving 0.0075.
            rig.Hitstop(0.005f);
            rig.SlowMotion(1f, 0.5f);
            Assert.Equal(0.0075f, Call<float>(rig, "ConsumeTimeEffects", 0.02f), 5);
            // After these two calls the 0.25 step yields 0 and leaves no hitstop active, so the 1
            // s request does not outlast it. The earlier slow motion is still running.
            rig.Hitstop(1f);
            rig.Hitstop(0.1f);
            Assert.Equal(0f, Call<float>(rig, "ConsumeTimeEffects", 0.25f), 5);
            Assert.False(rig.HitstopActive);
            Assert.True(rig.SlowMotionActive);

            // Crouching from a 1.6 standing eye gives 1.152 (1.6 × 0.72) and 0.1 forward. Dodging
            // from 0.7 gives 0.5. Unity's Vector3 == compares approximately.
            var standing = new Vector3(0f, 1.6f, 0f);
            Vector3 crouch = Call<Vector3>(rig, "PostureTarget", Posture.Crouching, standing);
            Assert.True(crouch == new Vector3(0f, 1.152f, 0.1f));
            Assert.Equal(0.5f, Call<Vector3>(rig, "PostureTarget", Posture.Dodging, new Vector3(0f, 0.7f, 0f)).y);
        }
        finally
        {
            rig.Dispose();
            CameraRig.Instance = loaded;
        }
        // A hammer counts as a building tool; a cultivator does not.
        Run("equip hammer");
        Assert.True(Call<bool>(Rig, "IsBuildingTool", Player));
        Run("equip cultivator");
        Assert.False(Call<bool>(Rig, "IsBuildingTool", Player));
    }
}
