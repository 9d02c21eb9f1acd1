// J1: the plug-in loads through the loader, binds its settings, installs every hook, and on quit leaves
// none and puts back the held items, its own objects and the grass.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingEyes;
using Xunit;

public class LoadTests : GameTest
{
    /// <summary>
    /// RunExample writes the script as script.txt in the parent folder of config and runs the Host
    /// assembly through dotnet in a separate process, passing the script path and --config. It
    /// returns everything the process printed, so each call starts with a fresh load that reads its
    /// settings from that folder.
    /// </summary>
    internal static string RunExample(string config, string script)
    {
        string scriptPath = Path.Combine(Path.GetDirectoryName(config), "script.txt");
        // The per-test temp folder does not exist yet, so it is created before the script is
        // written into it.
        Directory.CreateDirectory(Path.GetDirectoryName(scriptPath));
        File.WriteAllText(scriptPath, script);
        var start = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\" \"" + scriptPath + "\" --config \"" + config + "\"")
        { RedirectStandardOutput = true, UseShellExecute = false };
        using Process process = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so a child that fills the
        // redirected pipe cannot block while this process waits for it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void LoadsWithEveryHookReadsSavedValuesAndUnpatchesOnQuit()
    {
        // A GUID folder gives each run its own config, so a .cfg saved by another run cannot leak
        // into this one.
        string config = Path.Combine(Path.GetTempPath(), "ve-load-" + Guid.NewGuid().ToString("N"), "config");
        // The script shows the state once after equipping and 60 frames, then quits and shows
        // again after two more frames. That second show is what the teardown checks below read.
        string first = RunExample(config, "set 9 - Debug|EyeMarker = true\nequip sword\nequip shield\nframes 60\nshow\nquit\nframes 2\nshow\n");
        string[] features = { "camera", "equipment", "keep-visible", "face-view", "own-damage-numbers", "landing", "footsteps",
            "step-material", "jump-intent", "jump", "attack-windup", "bow-aim", "swing-release", "hit-confirm", "block",
            "hit-taken", "hit-taken-elemental", "stagger", "dodge", "hit-flesh", "hit-building" };
        // The load line lists the patched features, and every one must be present with no "(off:"
        // group, so no hook failed to install.
        string loaded = first.Split('\n').First(l => l.Contains("loaded. H toggles view; F10 shows the feel overlay. Patches: "));
        Assert.All(features, f => Assert.Contains(f, loaded));
        Assert.DoesNotContain("(off:", loaded);
        Assert.Contains("fov 72.0", first);
        Assert.Contains("VikingEyes_EyeAnchor", first);
        Assert.Contains("quit: patches left 0", first);
        // Only the output after the quit line is searched here. Held items must be back at unit
        // scale, the grass ranges must be printed as asserted, and no object named with the
        // VikingEyes_ prefix may remain.
        string after = first.Substring(first.IndexOf("quit: patches left 0\n", StringComparison.Ordinal));
        Assert.Contains("held right (1.00, 1.00, 1.00) left (1.00, 1.00, 1.00)", after);
        Assert.Contains("grass grass 0.80..1.40, heath grass 1.00..1.50", after);
        Assert.DoesNotContain("VikingEyes_", after);

        string file = Path.Combine(config, Plugin.Guid + ".cfg");
        string text = File.ReadAllText(file);
        foreach (string section in new[] { "[1 - General]", "[5 - Body]", "[8 - Combat]", "[8 - Weapon in view]", "[9 - Debug]" })
            Assert.Contains(section, text);
        // The first run printed fov 72.0, so editing the saved file to 66 and running again in the
        // same folder proves that the value is read back from disk.
        File.WriteAllText(file, text.Replace("FieldOfView = 72", "FieldOfView = 66"));
        Assert.Contains("fov 66.0", RunExample(config, "frames 60\nshow\n"));
    }

    [Fact]
    public void MissingHookTurnsOffOnlyItsFeature()
    {
        // TryPatch with null targets returns false. The summary then ends with that one name in
        // the off group while still starting with the normal features.
        Assert.False(VePatches.TryPatch(new Harmony("test.missing"), "missing-hook", null, null, null));
        string summary = VePatches.Summary();
        Assert.EndsWith("(off: missing-hook)", summary);
        Assert.StartsWith("camera, equipment", summary);
    }

    [Fact]
    public void FeelBusHistoryIsNewestFirstAndWraps()
    {
        // FeelBus is static, so it is cleared first to keep events from other tests out of the
        // history.
        FeelBus.Clear();
        // Magnitudes run 0 to HistorySize+2, and only the last HistorySize survive. The newest is
        // HistorySize+2 at index 0, and the oldest kept is 3 at the end.
        for (int i = 0; i < FeelBus.HistorySize + 3; i++) FeelBus.Raise(FeelEventType.External, i);
        var buffer = new FeelEvent[20];
        Assert.Equal(FeelBus.HistorySize, FeelBus.CopyHistory(buffer));
        Assert.Equal(FeelBus.HistorySize + 2, buffer[0].Magnitude);
        Assert.Equal(3, buffer[FeelBus.HistorySize - 1].Magnitude);
        // The copied count is limited by the buffer length, so a two-slot buffer gets 2.
        Assert.Equal(2, FeelBus.CopyHistory(new FeelEvent[2]));
    }

    [Fact]
    public void SpringsSettleHoldAtZeroFrequencyAndSnapNonFinite()
    {
        var spring = new Spring1();
        // 200 steps of 0.02 s is 4 s at 4 Hz and damping 0.6, which is enough to settle on the
        // target 2 to three decimals.
        for (int i = 0; i < 200; i++) spring.Step(2f, 4f, 0.6f, 0.02f);
        Assert.Equal(2f, spring.Value, 3);

        // At zero frequency the coefficients are the identity, so a step keeps position and
        // velocity unchanged.
        SpringCoefficients hold = SpringCoefficients.Compute(0f, 1f, 0.02f);
        Assert.Equal((1f, 0f, 0f, 1f), (hold.PosPos, hold.PosVel, hold.VelPos, hold.VelVel));

        // After an infinite kick, the next step snaps to the target 5 with zero velocity instead
        // of carrying a non-finite value.
        spring.Kick(float.PositiveInfinity);
        spring.Step(5f, 4f, 0.6f, 0.02f);
        Assert.Equal((5f, 0f), (spring.Value, spring.Velocity));
    }

    [Fact]
    public void WrapAngleAndSmoothStep()
    {
        // These cases check wrapping from both sides and past a full turn: -190 gives 170, 190
        // gives -170 and 370 gives 10.
        Assert.Equal(170f, FeelMath.WrapAngle(-190f));
        Assert.Equal(-170f, FeelMath.WrapAngle(190f));
        Assert.Equal(10f, FeelMath.WrapAngle(370f));
        Assert.Equal(0f, FeelMath.SmoothStep01(1f, 2f, 0.5f));
        Assert.Equal(0.5f, FeelMath.SmoothStep01(1f, 2f, 1.5f));
        // With both edges equal to x, the result is 1.
        Assert.Equal(1f, FeelMath.SmoothStep01(3f, 3f, 3f));
    }
}
