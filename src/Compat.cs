/*
 * Finds other loaded BepInEx plugins through Chainloader.PluginInfos and sets presence flags. It
 * binds the climbing plugin's static climbing check by reflection and warns about plugins whose
 * GUID or name looks first-person. It also warns about any other Harmony owner patching the listed
 * GameCamera methods. Each warning goes to both the log and the Warnings list. IsClimbing returns
 * false until DetectCameraMods has run DetectClimbingMod. ImportSurvivalViewOnce reads two keys
 * from another plugin's config file and folds them into this plugin's settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    /// <summary>
    /// Detection of, and compatibility with, other mods that also touch the camera or the
    /// player's body: Survival View, Realistic Running, Climbing Mod and other first-person mods.
    /// </summary>
    internal static class Compat
    {
        public const string SurvivalViewGuid = "com.jalneto.survivalview";
        public const string RealisticRunningGuid = "com.jalneto.survivalmovementexertion";
        public const string ClimbingModGuid = "com.examplemodder.valheimclimbingmod";

        /// <summary>
        /// Set by DetectCameraMods; false until it runs.
        /// </summary>
        public static bool RealisticRunningPresent { get; private set; }
        public static bool ClimbingModPresent { get; private set; }

        /// <summary>
        /// Null until DetectClimbingMod binds it, and set back to null after the first exception.
        /// </summary>
        private static Func<Player, bool> climbingCheck;

        /// <summary>True while the player is on a wall with Climbing Mod. If the check ever
        /// throws it is dropped; climbing is then no longer detected.</summary>
        public static bool IsClimbing(Player player)
        {
            // The setting is read on every call, so switching ClimbingModCompat off takes effect
            // on the next frame without rebinding.
            if (climbingCheck == null || ReferenceEquals(player, null) || !VeConfig.ClimbingModCompat.Value)
            {
                return false;
            }
            try
            {
                return climbingCheck(player);
            }
            catch (Exception ex)
            {
                // Dropping the delegate means one failure disables climbing detection for the rest
                // of the session, instead of throwing on every later call.
                climbingCheck = null;
                Plugin.LogOnce("climbing-compat", "Climbing Mod check threw (" + ex.Message + "); Viking Eyes no longer steps aside while climbing.");
                return false;
            }
        }

        /// <summary>Finds Climbing Mod and binds its static ClimbingState.IsClimbing(Player)
        /// check, so Viking Eyes can step aside while you climb.</summary>
        private static void DetectClimbingMod()
        {
            // When the plugin is not loaded, ClimbingModPresent stays false and climbingCheck
            // stays null.
            if (!Chainloader.PluginInfos.TryGetValue(ClimbingModGuid, out PluginInfo info))
            {
                return;
            }
            // Set before binding, so the plugin counts as present even when its check cannot be
            // bound.
            ClimbingModPresent = true;
            try
            {
                // Searches the plugin instance's own assembly first; AccessTools.TypeByName on the
                // next line is the fallback when there is no instance or the type is not there.
                Type state = info.Instance != null
                    ? info.Instance.GetType().Assembly.GetType("Valheim_Climbing_Mod.ClimbingState", false)
                    : null;
                state = state ?? AccessTools.TypeByName("Valheim_Climbing_Mod.ClimbingState");
                MethodInfo method = state != null ? AccessTools.Method(state, "IsClimbing", new[] { typeof(Player) }) : null;
                // The method must be static and return bool, because the delegate is created
                // without a target instance and must match Func<Player, bool>.
                if (method != null && method.IsStatic && method.ReturnType == typeof(bool))
                {
                    // Binding once here means each IsClimbing call is a plain delegate call, with
                    // no reflection per frame.
                    climbingCheck = (Func<Player, bool>)Delegate.CreateDelegate(typeof(Func<Player, bool>), method);
                    Plugin.Log.LogInfo("Climbing Mod found: while you climb, Viking Eyes leaves your body to it.");
                }
                else
                {
                    Warn("Climbing Mod found, but not its ClimbingState.IsClimbing(Player); Viking Eyes cannot tell when you climb, so leg turning may fight it on a wall.");
                }
            }
            catch (Exception ex)
            {
                Warn("Climbing Mod found, but binding its climbing check failed (" + ex.Message + ").");
            }
        }

        /// <summary>Copies the FOV and height adjustment from an existing Survival View install, once.</summary>
        public static void ImportSurvivalViewOnce()
        {
            string path = Path.Combine(Paths.ConfigPath, SurvivalViewGuid + ".cfg");
            try
            {
                if (!File.Exists(path))
                {
                    // With no file there is nothing to import, so the flag is set and nothing else
                    // changes.
                    VeConfig.Quietly(() => VeConfig.SurvivalViewImported.Value = true);
                    return;
                }
                // NaN marks a key that was not found, so a real value of 0 is still imported.
                float fov = float.NaN;
                float height = float.NaN;
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    // Skips blank lines, comment lines and section headers.
                    if (line.Length == 0 || line[0] == '#' || line[0] == '[')
                    {
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose key would be empty.
                    if (eq <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, eq).Trim();
                    // Invariant culture reads "72.5" the same on every locale. Values that fail to
                    // parse are ignored, and a later line with the same key overwrites an earlier
                    // one.
                    if (float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        if (key == "SurvivalFieldOfView") { fov = value; }
                        else if (key == "HeightAdjustmentMeters") { height = value; }
                    }
                }
                VeConfig.Quietly(() =>
                {
                    // The FOV is clamped to 60–80: an imported 90 becomes 80, and 50 becomes 60.
                    if (!float.IsNaN(fov)) { VeConfig.FieldOfView.Value = Mathf.Clamp(fov, 60f, 80f); }
                    if (!float.IsNaN(height) && Math.Abs(height) > 0.001f)
                    {
                        // The height is added to the current lift, not copied. With a lift of
                        // 0.05, +0.2 gives 0.15 and −0.1 gives 0; tweaks under 1 mm are ignored.
                        VeConfig.PresenceLift.Value = Mathf.Clamp(VeConfig.PresenceLift.Value + height, 0f, 0.15f);
                    }
                    // Only reached after the file was read. If reading throws, the catch leaves
                    // SurvivalViewImported as it was.
                    VeConfig.SurvivalViewImported.Value = true;
                });
                Plugin.Log.LogInfo("Imported Survival View settings once (FOV " + (float.IsNaN(fov) ? "-" : fov.ToString("0", CultureInfo.InvariantCulture)) + ", height tweak " + (float.IsNaN(height) ? "-" : height.ToString("0.00", CultureInfo.InvariantCulture)) + " m).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Survival View import skipped: " + ex.Message);
            }
        }

        public static void DetectCameraMods()
        {
            RealisticRunningPresent = Chainloader.PluginInfos.ContainsKey(RealisticRunningGuid);
            DetectClimbingMod();
            foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos)
            {
                // Null keys, values, metadata and names become empty strings, so the matching
                // below never throws.
                string guid = pair.Key ?? "";
                string name = pair.Value != null && pair.Value.Metadata != null ? pair.Value.Metadata.Name ?? "" : "";
                if (guid == Plugin.Guid)
                {
                    continue;
                }
                // Lower-casing makes the match case-insensitive, so a plugin called "FirstPerson
                // Cam" matches "firstperson".
                string haystack = (guid + " " + name).ToLowerInvariant();
                if (haystack.Contains("firstperson") || haystack.Contains("first person") || haystack.Contains("fpv") || haystack.Contains("immersivefirst") || haystack.Contains("first_person"))
                {
                    Warn("Another first-person mod is loaded: " + name + " (" + guid + "). Both moving the camera will fight; disable one.");
                }
            }

            // Anything besides the mods above also patching GameCamera is a real risk: first
            // person writes the camera's final pose, so a later postfix on the same method
            // overrides what the player sees.
            string[] camMethods = { "LateUpdate", "UpdateCamera", "GetCameraPosition", "UpdateFOV", "ApplyCameraTilt", "UpdateNearClipping" };
            // A set, so an owner that patches several of these methods is named only once.
            HashSet<string> others = new HashSet<string>();
            foreach (string method in camMethods)
            {
                // Method names that do not exist on GameCamera come back null and are skipped.
                MethodInfo target = AccessTools.Method(typeof(GameCamera), method);
                if (target == null) { continue; }
                // Harmony returns null for a method that nobody has patched.
                Patches info = Harmony.GetPatchInfo(target);
                if (info == null) { continue; }
                foreach (string owner in info.Owners) { others.Add(owner); }
            }
            // Only this plugin and RealisticRunningGuid are excluded; every other owner, the
            // climbing plugin included, is reported.
            others.Remove(Plugin.Guid);
            others.Remove(RealisticRunningGuid);
            if (others.Count > 0)
            {
                Warn("Other mods also patch GameCamera: " + string.Join(", ", new List<string>(others).ToArray()) + ". In first person Viking Eyes writes the final camera pose last; their camera changes may not show.");
            }

            if (RealisticRunningPresent)
            {
                Plugin.Log.LogInfo("Realistic Running found: its FOV curves apply in first person above the " + VeConfig.FieldOfView.Value.ToString("0", CultureInfo.InvariantCulture) + " degree floor; its footstep sway is replaced by the rig.");
            }
        }

        /// <summary>
        /// Each call to DetectCameraMods appends its warnings here again.
        /// </summary>
        public static readonly List<string> Warnings = new List<string>();

        private static void Warn(string message)
        {
            Warnings.Add(message);
            Plugin.Log.LogWarning(message);
        }
    }
}
