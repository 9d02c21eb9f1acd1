/*
 * Installs Harmony hooks on the game camera, equipment, visibility and camera-facing methods, then
 * hands further hooks to SelfEffects, MovementHooks and CombatHooks. TryPatch records each feature
 * name as installed or failed instead of throwing, so a missing or changed method turns off only
 * that feature, and Summary reports both lists. The camera postfix sets the per-frame order: body
 * BeforeRig, then the rig, then body AfterRig, each timed by PerfProbe and wrapped so that an
 * exception is logged instead of escaping. The face-view postfix and the keep-visible prefix only
 * turn false into true, and only for the local player.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingEyes
{
    /// <summary>Every engine patch, in one place.</summary>
    ///
    /// <remarks>Ordering. The camera rig's LateUpdate postfix runs last, and after the
    /// survival-movement mod's patches.</remarks>
    internal static class VePatches
    {
        /// <summary>
        /// Feature names in install order, read only by Summary.
        /// </summary>
        private static readonly List<string> Installed = new List<string>();
        private static readonly List<string> Failed = new List<string>();

        public static void Install(Harmony harmony)
        {
            var rigPostfix = new HarmonyMethod(typeof(VePatches), nameof(GameCameraLateUpdatePostfix));
            // Priority.Last, together with an explicit after on the running mod's id, orders this
            // postfix behind other LateUpdate postfixes. It therefore works on the camera as those
            // patches leave it.
            rigPostfix.priority = Priority.Last;
            rigPostfix.after = new[] { Compat.RealisticRunningGuid };

            TryPatch(harmony, "camera",
                AccessTools.Method(typeof(GameCamera), "LateUpdate"),
                prefix: null,
                postfix: rigPostfix);

            TryPatch(harmony, "equipment",
                AccessTools.Method(typeof(VisEquipment), "UpdateLodgroup"),
                prefix: null,
                postfix: new HarmonyMethod(typeof(VePatches), nameof(VisEquipmentUpdateLodgroupPostfix)));

            // The bool parameter list is given so that the lookup resolves to SetVisible(bool)
            // specifically.
            TryPatch(harmony, "keep-visible",
                AccessTools.Method(typeof(Character), "SetVisible", new[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(VePatches), nameof(CharacterSetVisiblePrefix)),
                postfix: null);

            TryPatch(harmony, "face-view",
                AccessTools.Method(typeof(Player), "AlwaysRotateCamera"),
                prefix: null,
                postfix: new HarmonyMethod(typeof(VePatches), nameof(PlayerAlwaysRotateCameraPostfix)));

            SelfEffects.Install(harmony);
            MovementHooks.Install(harmony);
            CombatHooks.Install(harmony);
        }

        /// <summary>
        /// A null target means AccessTools did not find the method. The feature is recorded as
        /// failed, a warning is logged, and no patch is attempted.
        /// </summary>
        internal static bool TryPatch(Harmony harmony, string feature, System.Reflection.MethodBase target,
            HarmonyMethod prefix, HarmonyMethod postfix = null, HarmonyMethod finalizer = null, HarmonyMethod transpiler = null)
        {
            if (target == null)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("Viking Eyes: hook for '" + feature + "' not found in this Valheim build; that feature is off.");
                return false;
            }

            try
            {
                // Harmony's Patch takes the transpiler before the finalizer, which is the reverse
                // of TryPatch's own parameter order.
                harmony.Patch(target, prefix, postfix, transpiler, finalizer, null);
                Installed.Add(feature);
                return true;
            }
            catch (Exception e)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("Viking Eyes: could not patch " + target.DeclaringType + "." + target.Name
                    + " for '" + feature + "': " + e.Message);
                return false;
            }
        }

        public static string Summary()
        {
            string text = string.Join(", ", Installed.ToArray());
            // Example: with camera and equipment installed and face-view failed, the result is
            // "camera, equipment (off: face-view)".
            return Failed.Count > 0 ? text + " (off: " + string.Join(", ", Failed.ToArray()) + ")" : text;
        }

        /// <summary>The main rig. Runs after GameCamera's own LateUpdate.</summary>
        private static void GameCameraLateUpdatePostfix(GameCamera __instance)
        {
            BodyPresence body = BodyPresence.Instance;
            CameraRig rig = CameraRig.Instance;

            // BeforeRig and the rig update share one try. If either throws, the rest of that block
            // is skipped, but AfterRig below still runs.
            try
            {
                // The body first, then the rig.
                long t = PerfProbe.Begin();
                if (body != null)
                {
                    body.BeforeRig();
                }
                PerfProbe.End(PerfProbe.Section.BodyBefore, t);

                t = PerfProbe.Begin();
                if (rig != null)
                {
                    rig.OnCameraLateUpdate(__instance);
                }
                PerfProbe.End(PerfProbe.Section.Rig, t);
            }
            catch (Exception e)
            {
                // The exception is swallowed and logged through LogOnce under the "rig-update"
                // key, so the camera's LateUpdate itself is not aborted.
                Plugin.LogOnce("rig-update", "Camera rig threw (" + e.GetType().Name + ": " + e.Message
                    + "); vanilla camera kept for that frame.\n" + e.StackTrace);
            }

            try
            {
                long t = PerfProbe.Begin();
                if (body != null)
                {
                    // AfterRig gets the rig reference read at the top of the method, which can be
                    // null.
                    body.AfterRig(rig);
                }
                PerfProbe.End(PerfProbe.Section.BodyAfter, t);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("body-update", "Body presence threw (" + e.GetType().Name + ": " + e.Message
                    + ").\n" + e.StackTrace);
            }
        }

        /// <summary>Turns the local player's model with the camera when the body presence asks
        /// for it. Never clears a result that is already true.</summary>
        private static void PlayerAlwaysRotateCameraPostfix(Player __instance, ref bool __result)
        {
            // A result that is already true is left alone, and characters other than the local
            // player never consult the body presence.
            if (__result || __instance != Player.m_localPlayer)
            {
                return;
            }
            long t = PerfProbe.Begin();
            try
            {
                if (BodyPresence.ShouldFaceView(__instance))
                {
                    __result = true;
                }
                // PerfProbe.End sits inside the try, so a check that throws records no timing.
                PerfProbe.End(PerfProbe.Section.FaceView, t);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("face-view", "Face-view check threw (" + e.Message + "); vanilla turning kept.");
            }
        }

        /// <summary>Worn parts changed: marks the body's cache stale.</summary>
        private static void VisEquipmentUpdateLodgroupPostfix(VisEquipment __instance)
        {
            BodyPresence body = BodyPresence.Instance;
            if (body != null)
            {
                // The changed VisEquipment is passed on to the body presence. With no body
                // instance, nothing happens.
                body.MarkDirty(__instance);
            }
        }

        /// <summary>Keeps the local player visible when the body presence asks for it.</summary>
        private static void CharacterSetVisiblePrefix(Character __instance, ref bool visible)
        {
            // Only a request to hide the local player is examined. A request to show, or a call on
            // any other character, passes through untouched.
            if (visible || __instance != Player.m_localPlayer)
            {
                return;
            }
            long t = PerfProbe.Begin();
            try
            {
                if (BodyPresence.KeepVisible(__instance))
                {
                    // Rewriting the ref argument in a prefix makes the original SetVisible run
                    // with true instead of false.
                    visible = true;
                }
                PerfProbe.End(PerfProbe.Section.SetVisible, t);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("keep-visible", "Keep-visible check threw (" + e.Message + "); vanilla hiding kept.");
            }
        }
    }
}
