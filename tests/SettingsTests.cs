// J19-J20: presets, Custom on edit, preset files, migrations, the first-install import; the overlay
// and the perf, feel, layer and verbose logging.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using VikingEyes;
using Xunit;

public class SettingsTests : GameTest
{
    /// <summary>
    /// Captured swaps Console.Out for a StringWriter while the commands run. The finally block
    /// restores the old writer even if Run throws, so later output is not lost.
    /// </summary>
    private static string Captured(params string[] lines)
    {
        TextWriter old = System.Console.Out;
        var writer = new StringWriter();
        System.Console.SetOut(writer);
        try { Run(lines); }
        finally { System.Console.SetOut(old); }
        return writer.ToString();
    }

    private static string Cfg(string config) => File.ReadAllText(Path.Combine(config, Plugin.Guid + ".cfg"));

    [Fact]
    public void PresetsCustomOnEditAndPresetFiles()
    {
        // Each preset sets the values checked here, Comfort to 0.5, 0 and 2.5 and Natural to 1,
        // 0.25 and 0.
        Run("set 1 - General|Preset = Comfort");
        Assert.Equal((0.5f, 0f, 2.5f), (VeConfig.MasterIntensity.Value, VeConfig.HeadBoneInfluence.Value, VeConfig.ComfortRotationCap.Value));
        Run("set 1 - General|Preset = Natural");
        Assert.Equal((1f, 0.25f, 0f), (VeConfig.MasterIntensity.Value, VeConfig.HeadBoneInfluence.Value, VeConfig.ComfortRotationCap.Value));
        // Toggling ShowBody leaves the preset at Natural, while changing TraumaDecay switches it
        // to Custom.
        Run("set 5 - Body|ShowBody = false", "set 5 - Body|ShowBody = true");
        Assert.Equal(FeelPreset.Natural, VeConfig.Preset.Value);
        Run("set 4 - Motion|TraumaDecay = 2");
        Assert.Equal(FeelPreset.Custom, VeConfig.Preset.Value);
        Assert.Equal(2f, VeConfig.TraumaDecay.Value);

        Run("set 1 - General|SavePresetAs = ../!", "frames 2");
        string file = Path.Combine(VeConfig.PresetFolder, "mine.cfg");
        // A preset file stores lines of the form section|key = value. The name stays in
        // SavePresetAs at first and is cleared two frames later.
        Run("set 1 - General|SavePresetAs = mine");
        Assert.Contains("4 - Motion|TraumaDecay = 2", File.ReadAllText(file));
        Assert.Equal("mine", VeConfig.SavePresetAs.Value);
        Run("frames 2");
        Assert.Equal("", VeConfig.SavePresetAs.Value);

        Run("set 1 - General|Preset = Cinematic");
        Assert.Equal(1.25f, VeConfig.MasterIntensity.Value);
        // The appended lines are a comment, a blank key, a line with no separator and an unknown
        // key. The load below still reports exactly the Tunables count and restores
        // MasterIntensity 1 from the file over Cinematic's 1.25.
        File.AppendAllText(file, "# a comment\n= 3\nno key here\n8 - Combat|NoSuchKey = 1=2\n");
        string log = Captured("set 1 - General|LoadPresetFile = mine", "frames 2");
        Assert.Contains("Loaded preset 'mine' (" + VeConfigTunables() + " values).", log);
        Assert.Equal((2f, 1f, FeelPreset.Custom), (VeConfig.TraumaDecay.Value, VeConfig.MasterIntensity.Value, VeConfig.Preset.Value));
        // A missing preset file is logged and leaves the current values alone.
        Assert.Contains("No preset file at ", Captured("set 1 - General|LoadPresetFile = nothing here", "frames 2"));
        Assert.Equal(2f, VeConfig.TraumaDecay.Value);
        // Natural is restored so later tests start from it.
        Run("set 1 - General|Preset = Natural");
    }

    /// <summary>
    /// Tunables is private, so its count is read by reflection for the expected log text.
    /// </summary>
    private static int VeConfigTunables() =>
        ((System.Collections.IList)typeof(VeConfig).GetField("Tunables", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;

    [Fact]
    public void MigrationsAndTheFirstInstallImport()
    {
        string config = Path.Combine(Path.GetTempPath(), "ve-import-" + Guid.NewGuid().ToString("N"), "config");
        Directory.CreateDirectory(config);
        // The import file holds FieldOfView 90 and both height keys. The test expects FieldOfView
        // 80 and PresenceLift 0.13, with the import marked done.
        File.WriteAllText(Path.Combine(config, Compat.SurvivalViewGuid + ".cfg"), "[View]\nSurvivalFieldOfView = 90\nHeightAdjumentMeters = 1\nHeightAdjustmentMeters = 0.05\n");
        LoadTests.RunExample(config, "frames 2\n");
        string text = Cfg(config);
        Assert.Contains("FieldOfView = 80", text);
        Assert.Contains("PresenceLift = 0.13", text);
        Assert.Contains("SurvivalViewImported = true", text);

        // An older file is migrated on load. SpinePitchFollow 0.7 becomes 0.5, FieldOfView 60
        // becomes 72 and ReadyPose 0.5 becomes 1, while LegsTurnThreshold 30 and the preset are
        // kept.
        File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), "[5 - Body]\nSpinePitchFollow = 0.7\nLegsTurnThreshold = 30\nReadyPose = 0.5\n[3 - View]\nFieldOfView = 60\n[1 - General]\nPreset = Natural\nSurvivalViewImported = true\n");
        LoadTests.RunExample(config, "frames 2\n");
        text = Cfg(config);
        Assert.Contains("SpinePitchFollow = 0.5", text);
        Assert.Contains("LegsTurnThreshold = 30", text);
        Assert.Contains("FieldOfView = 72", text);
        Assert.Contains("ReadyPose = 1", text);
        Assert.Contains("Preset = Natural", text);
        // A ReadyPose of 0 set afterwards must survive the next load.
        File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), text.Replace("ReadyPose = 1", "ReadyPose = 0"));
        LoadTests.RunExample(config, "frames 2\n");
        Assert.Contains("ReadyPose = 0\n", Cfg(config));

        // With no file to import, a fresh install still marks the import done and uses FieldOfView
        // 72.
        string fresh = Path.Combine(Path.GetTempPath(), "ve-fresh-" + Guid.NewGuid().ToString("N"), "config");
        LoadTests.RunExample(fresh, "frames 2\n");
        Assert.Contains("SurvivalViewImported = true", Cfg(fresh));
        Assert.Contains("FieldOfView = 72", Cfg(fresh));
    }

    [Fact]
    public void NamesMigrationToleranceAndTheQuietGuard()
    {
        MethodInfo sanitise = typeof(VeConfig).GetMethod("SanitiseName", BindingFlags.NonPublic | BindingFlags.Static);
        // Separators, dots and punctuation are dropped, and outer spaces and a trailing dot are
        // trimmed, while accents and inner spaces stay. The result is null when nothing is left.
        Assert.Equal("mypreset", sanitise.Invoke(null, new object[] { "my/../preset!" }));
        Assert.Equal("Été 2", sanitise.Invoke(null, new object[] { "  Été 2. " }));
        Assert.Null(sanitise.Invoke(null, new object[] { "../!" }));

        MethodInfo migrate = typeof(VeConfig).GetMethod("MigrateDefault", BindingFlags.NonPublic | BindingFlags.Static);
        // 1.00005 is close enough to count as the old default 1, so it moves to 1.5. A second call
        // fails the match and leaves 1.5 in place.
        using (Setting("5 - Body|LookSway", "1.00005"))
        {
            VeConfig.Quietly(() => migrate.Invoke(null, new object[] { VeConfig.LookSway, 1f, 1.5f }));
            Assert.Equal(1.5f, VeConfig.LookSway.Value);
            VeConfig.Quietly(() => migrate.Invoke(null, new object[] { VeConfig.LookSway, 1f, 0.5f }));
            Assert.Equal(1.5f, VeConfig.LookSway.Value);
        }
        Run("set 1 - General|Preset = Natural");
        // A change made inside Quietly keeps the preset at Natural, while the same kind of change
        // made directly switches it to Custom.
        VeConfig.Quietly(() => VeConfig.LookSway.Value = 0.7f);
        Assert.Equal(FeelPreset.Natural, VeConfig.Preset.Value);
        VeConfig.LookSway.Value = 1f;
        Assert.Equal(FeelPreset.Custom, VeConfig.Preset.Value);
        Run("set 1 - General|Preset = Comfort");
        Assert.Equal(FeelPreset.Comfort, VeConfig.Preset.Value);
        Run("set 1 - General|Preset = Natural");
    }

    [Fact]
    public void OverlayAndLogging()
    {
        Run("key F10", "frames 1");
        Assert.True(VeConfig.DebugOverlay.Value);
        string overlay = string.Join("\n", GUI.Labels);
        foreach (string part in new[] { "Viking Eyes 0.3.1", "preset", "view: first", "weight 1.00", "context Exploring", "FOV 72.0", "pitch",
            "eye above feet", "head influence", "calibration: head bone 'Head'", "focus", "Footsteps (stabilised)", "Shake", "<b>body</b> headless, copies", "<b>events</b>" })
            Assert.Contains(part, overlay);
        // F10 is ignored while chat is open, so the overlay stays on until the next F10, which
        // turns it off and clears the labels.
        Run("state chat on", "key F10", "frames 1", "state chat off");
        Assert.True(VeConfig.DebugOverlay.Value);
        Run("key F10", "frames 1");
        Assert.False(VeConfig.DebugOverlay.Value);
        Assert.Empty(GUI.Labels);

        using (Setting("9 - Debug|PerformanceLogging", "true"))
        using (Setting("9 - Debug|LogFeelEvents", "true"))
        {
            // 330 frames at the 60 fps logged is 5.5 s, past the 5 s the layer peaks line names.
            string log = Captured("frames 2", "gait walk", "step left", "frames 330");
            Assert.Contains("[perf] fps 60", log);
            Assert.Contains(" | Rig ", log);
            Assert.Matches(@"\| Fixed \S+ max \S+ x0\.8", log);
            Assert.Contains("[feel] FootPlanted -1.00 walk grass", log);
            Assert.Contains("[layers] 5 s peaks: Footsteps ", log);
            Assert.Contains("gaze correction", log);
        }
        using (Setting("9 - Debug|VerboseLogging", "true"))
            Assert.Contains("Body rebuilt: ", Captured("equip sword", "frames 2"));
        Assert.DoesNotContain("Body rebuilt", Captured("equip axe", "frames 2"));
    }
}
