/*
 * Entry point for the BepInEx plugin. Awake binds the configuration, may import settings once,
 * builds the camera rig, body presence and debug overlay, and then installs the Harmony patches.
 * Update runs actions queued through RunNextFrame, handles the overlay key, drives the rig and
 * then grass scaling. FixedUpdate steps the body, and OnGUI draws the overlay. Static helpers
 * provide once-per-key warnings, verbose logging and a check for whether chat, console, text
 * input, menu or map text entry holds focus. OnDestroy restores grass scaling, disposes the body
 * and rig, and removes the patches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    [BepInDependency(Compat.RealisticRunningGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility(Compat.SurvivalViewGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bradatro.valheim.vikingeyes";
        public const string Name = "Viking Eyes";
        public const string Version = "0.3.1";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony harmony;
        private CameraRig rig;
        private BodyPresence body;
        private DebugOverlay overlay;

        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();
        private static readonly List<Action> NextFrame = new List<Action>();
        private static readonly List<Action> RunningNow = new List<Action>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Recorded before Bind so it reflects whether the file existed at launch.
            bool createdFile = !System.IO.File.Exists(Config.ConfigFilePath);
            VeConfig.Bind(Config);
            // The import runs on a fresh config, or whenever the imported flag is still false.
            if (createdFile || !VeConfig.SurvivalViewImported.Value) Compat.ImportSurvivalViewOnce();

            rig = new CameraRig();
            body = new BodyPresence();
            overlay = new DebugOverlay();

            // Using the plugin Guid as the Harmony id lets UnpatchSelf remove only these patches.
            harmony = new Harmony(Guid);
            VePatches.Install(harmony);

            Logger.LogInfo(Name + " " + Version + " loaded. " + VeConfig.ToggleViewKey.Value
                + " toggles view; " + VeConfig.DebugOverlayKey.Value + " shows the feel overlay. Patches: "
                + VePatches.Summary());
        }

        private void Start()
        {
            Compat.DetectCameraMods();
        }

        private void OnDestroy()
        {
            // Exceptions during teardown are logged as warnings, not propagated.
            try
            {
                GrassScale.Restore();
                if (body != null) body.Dispose();
                if (rig != null) rig.Dispose();
                if (harmony != null) harmony.UnpatchSelf();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Shutdown: " + e.Message);
            }
            // Cleared only if the static still refers to this instance.
            if (Instance == this) Instance = null;
        }

        // Per-frame presentation pass: raw input toggles, deferred work, then the rig.
        // Exactly one boom update per rendered frame.
        private void Update()
        {
            PerfProbe.Frame();
            long start = PerfProbe.Begin();
            // Deferred work runs first, before input handling and the rig.
            RunDeferred();

            // The toggle is ignored while typing or while a menu is open.
            if (VeConfig.DebugOverlayKey.Value.IsDown() && !InputBlocked())
                VeConfig.DebugOverlay.Value = !VeConfig.DebugOverlay.Value;

            if (rig != null) rig.OnUpdate();
            // Runs after rig.OnUpdate() so it sees the frame's boom, and does not depend on
            // there being a rig at all.
            GrassScale.Tick();
            PerfProbe.End(PerfProbe.Section.Update, start);
        }

        // Body simulation at the fixed-step rate, guarded so nothing it does can break the
        // game's fixed update.
        private void FixedUpdate()
        {
            if (body == null) return;
            long start = PerfProbe.Begin();
            try
            {
                body.FixedTick();
                // The timing ends inside the try, so a tick that throws is not recorded.
                PerfProbe.End(PerfProbe.Section.Fixed, start);
            }
            catch (Exception e)
            {
                LogOnce("body-fixed", "Leg turning threw (" + e.Message + "); legs follow vanilla.");
            }
        }

        // The debug overlay is drawn with IMGUI.
        private void OnGUI()
        {
            if (overlay != null && VeConfig.DebugOverlay.Value) overlay.Draw(rig, body);
        }

        /// <summary>
        /// Any exception during detection counts as not blocked.
        /// </summary>
        internal static bool InputBlocked()
        {
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (Console.IsVisible()) return true;
                if (TextInput.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (Minimap.InTextInput()) return true;
            }
            catch
            {
                // Detection must never throw into input handling.
            }
            return false;
        }

        internal static void RunNextFrame(Action action)
        {
            // Null actions are dropped.
            if (action != null) NextFrame.Add(action);
        }

        private static void RunDeferred()
        {
            if (NextFrame.Count == 0) return;
            // The queue is snapshotted first, so actions queued during this run wait for the next
            // frame. Each action has its own try, so one failure does not stop the rest.
            RunningNow.Clear();
            RunningNow.AddRange(NextFrame);
            NextFrame.Clear();
            for (int i = 0; i < RunningNow.Count; i++)
            {
                try
                {
                    RunningNow[i]();
                }
                catch (Exception e)
                {
                    LogOnce("deferred", "Deferred action failed: " + e.Message);
                }
            }
        }

        internal static void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a known key, so only the first message per key is
            // logged, even if later text differs.
            if (!LoggedOnce.Add(key)) return;
            if (Log != null) Log.LogWarning(message);
        }

        internal static void Verbose(string message)
        {
            // The null checks allow calls before Awake or configuration binding.
            if (Log != null && VeConfig.VerboseLogging != null && VeConfig.VerboseLogging.Value)
                Log.LogInfo(message);
        }
    }
}
