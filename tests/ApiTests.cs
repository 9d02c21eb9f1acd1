// J21-J22: the calls other mods make, and what the plug-in does when other mods are loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using VikingEyes;
using Xunit;

/// <summary>
/// Drives the public API both through console "api" commands and through direct VikingEyesApi
/// calls, then checks the recorded events, the camera's field of view and the rig's first-person
/// weight and forced reason. Out-of-range and NaN inputs are expected to be clamped or dropped. FOV
/// offsets are expected to be keyed, summed values that vanish at zero, and third-person requests a
/// set of reasons. Registering fake plug-ins and Harmony patches shows the warnings and
/// compatibility paths chosen for other camera, running and climbing mods. Each block resets what
/// it changed, so later blocks and tests start from the base state.
/// </summary>
public class ApiTests : GameTest
{
    private static Camera Main => GameCamera.instance.GetComponent<Camera>();

    [Fact]
    public void OtherModsKickShakeRaiseWidenStoreAndRequest()
    {
        // Expected results: the impulse of 50 is recorded as 20, the trauma of 3 as 1, and both
        // NaN inputs leave no event.
        var events = Events("api AddImpulse 0,0,-1 50", "api AddImpulse NaN,0,1 5", "api AddTrauma 3 quake", "api AddTrauma NaN",
            "api Blink", "api RaiseEvent door 2");
        Assert.Equal(new[] { "Impulse 20 api", "Trauma 1 quake", "Blink 1 api", "External 2 door" },
            events.Select(e => e.Type + " " + e.Magnitude + " " + e.Detail));
        Assert.True(Peak("Impact", 10, l => l.Rotation.magnitude) > 5f);

        int thrown = 0;
        // The subscriber throws on each call, yet both traumas must still reach it and the rig
        // must stay fully first person.
        Action<FeelEvent> bad = e => { thrown++; throw new InvalidOperationException("bad subscriber"); };
        FeelBus.Raised += bad;
        try
        {
            VikingEyesApi.AddTrauma(0.1f);
            VikingEyesApi.AddTrauma(0.1f);
            Run("frames 2");
            Assert.Equal(2, thrown);
            Assert.Equal(1f, Rig.FirstPersonWeight);
        }
        finally { FeelBus.Raised -= bad; }

        Run("api SetFovOffset zoom 5", "api SetFovOffset scope 40", "frames 2");
        Assert.Equal(35f, VikingEyesApi.TotalFovOffset());
        // The expected 104 is less than the base 72 plus the 35 total, so the amount applied to
        // the camera is not the raw sum.
        Assert.Equal(72f + 2f + 30f, Main.fieldOfView, 2);
        // With the scope removed, a zoom of -20 is expected to leave the view at the base 72.
        Run("api SetFovOffset scope 0", "api SetFovOffset zoom -20", "frames 2");
        Assert.Equal(72f, Main.fieldOfView, 2);
        Run("api SetFovOffset zoom 0");
        Assert.Equal(0, VikingEyesApi.FovOffsetCount);

        Run("api SetEffect wet 12", "api SetStress fear 3");
        // The effect set to 12 reads back as 10, and the stress of 3 caps at 1.
        Assert.Equal("GetEffect = 10\n", Run("api GetEffect wet"));
        Assert.Equal(1f, VikingEyesApi.MaxStress());
        Run("api SetEffect wet 0", "api SetStress fear 0");

        // An empty reason must not become the forced reason; only "map" shows up after 70 frames
        // of blending.
        VikingEyesApi.RequestThirdPerson("");
        Run("api RequestThirdPerson map", "frames 70");
        Assert.Equal(("requested: map", 0f), (Rig.ForcedReason, Rig.FirstPersonWeight));
        Assert.Equal("IsFirstPersonActive = False\n", Run("api IsFirstPersonActive"));
        Run("api ReleaseThirdPerson map", "frames 70");
        Assert.Equal("FirstPersonWeight = 1\n", Run("api FirstPersonWeight"));
        Run("frames 60");
    }

    [Fact]
    public void ValuesSumsAndRequestSets()
    {
        VikingEyesApi.SetFovOffset("a", 30f);
        VikingEyesApi.SetFovOffset("b", 30f);
        VikingEyesApi.SetFovOffset(null, 5f);
        VikingEyesApi.SetFovOffset("", 5f);
        // Null and empty keys and a NaN value are ignored, so the total stays at 30 plus 30.
        VikingEyesApi.SetFovOffset("a", float.NaN);
        Assert.Equal(60f, VikingEyesApi.TotalFovOffset());
        // A value this small drops key "a", which leaves only b's 30.
        VikingEyesApi.SetFovOffset("a", 0.000001f);
        Assert.Equal(30f, VikingEyesApi.TotalFovOffset());
        VikingEyesApi.SetFovOffset("b", 0f);
        Assert.Equal(0, VikingEyesApi.FovOffsetCount);

        VikingEyesApi.RequestThirdPerson("x");
        // Requesting the same reason twice still needs only one release, so requests behave as a
        // set, not a counter.
        VikingEyesApi.RequestThirdPerson("x");
        Assert.True(VikingEyesApi.HasThirdPersonRequest(out string reason));
        Assert.Equal("x", reason);
        VikingEyesApi.ReleaseThirdPerson("x");
        Assert.False(VikingEyesApi.HasThirdPersonRequest(out reason));
        Assert.Null(reason);
    }

    [Fact]
    public void OtherModsAreWarnedAboutAndCompatedWith()
    {
        // A fresh config folder for each run keeps stale settings out of the log checks.
        string config = Path.Combine(Path.GetTempPath(), "ve-compat-" + Guid.NewGuid().ToString("N"), "config");
        string log = LoadTests.RunExample(config, "plugin someone.firstpersoncam Camera\nplugin other.mod Map Pins\nframes 2\n");
        Assert.Contains("Another first-person mod is loaded: Camera (someone.firstpersoncam)", log);
        Assert.DoesNotContain("other.mod", log);
        Assert.DoesNotContain(Plugin.Guid + ")", log);

        var other = new Harmony("someone.camera");
        var running = new Harmony(Compat.RealisticRunningGuid);
        MethodInfo lateUpdate = AccessTools.Method(typeof(GameCamera), "LateUpdate");
        MethodInfo noop = AccessTools.Method(typeof(ApiTests), nameof(Noop));
        try
        {
            other.Patch(lateUpdate, postfix: new HarmonyMethod(noop));
            running.Patch(lateUpdate, postfix: new HarmonyMethod(noop));
            Chainloader.Register(Compat.RealisticRunningGuid, "Running");
            Compat.DetectCameraMods();
            // The warning names someone.camera but not the Realistic Running patch, which is
            // handled as a known mod.
            Assert.Equal("Other mods also patch GameCamera: someone.camera.", Compat.Warnings.Last().Split(" In first person")[0]);
            GameCamera.instance.m_fov = 80f;
            Run("frames 2");
            // While the running mod is registered, the game's 80 passes through unchanged, and a
            // swing scale of 0.5 is expected to give 76.
            Assert.Equal(80f, Main.fieldOfView, 2);
            using (Setting("3 - View|FirstPersonFovSwingScale", "0.5")) { Run("frames 2"); Assert.Equal(76f, Main.fieldOfView, 2); }
            Chainloader.PluginInfos.Remove(Compat.RealisticRunningGuid);
            Compat.DetectCameraMods();
            Run("frames 2");
            // Once the running mod is unregistered, the view goes back to the plug-in's own 72.
            Assert.Equal(72f, Main.fieldOfView, 2);
        }
        finally
        {
            // Restoring the FOV and removing the patches keeps later tests free of this setup.
            GameCamera.instance.m_fov = 65f;
            other.UnpatchSelf();
            running.UnpatchSelf();
            Chainloader.PluginInfos.Remove(Compat.RealisticRunningGuid);
        }

        Chainloader.Register(Compat.ClimbingModGuid, "Climbing");
        Compat.DetectCameraMods();
        Run("state climbing on", "frames 5");
        Assert.True(Compat.IsClimbing(Player));
        // A climbing player is expected not to turn the body toward the view.
        Assert.False(BodyPresence.ShouldFaceView(Player));
        using (Setting("6 - Context|ThirdPersonWhileClimbing", "true"))
        {
            Run("frames 70");
            Assert.Equal(("climbing", 0f), (Rig.ForcedReason, Rig.FirstPersonWeight));
        }
        using (Setting("6 - Context|ClimbingModCompat", "false")) Assert.False(Compat.IsClimbing(Player));
        Run("state climbthrows on");
        // The climbthrows state must not count as climbing.
        Assert.False(Compat.IsClimbing(Player));
        Run("state climbthrows off");
        Assert.False(Compat.IsClimbing(Player));
        Chainloader.PluginInfos.Remove(Compat.ClimbingModGuid);
        // Letting 70 frames pass gives the rig time to blend back to first person before the test
        // ends.
        Run("frames 70");
    }

    private static void Noop() { }
}
