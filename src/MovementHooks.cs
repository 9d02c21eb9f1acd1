using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    // Movement information raised as feel events: footsteps with their gait and ground
    // material, jumps, and landings.
    //
    // FootStep calls OnFoot once per step with its transform; that transform's name says
    // which foot. The gait and material are captured from FindBestStepEffect while the
    // local player's OnFoot runs, and the OnFoot postfix raises the step.
    internal static class MovementHooks
    {
        /// <summary>
        /// This is written before the FootPlanted event is raised. FootstepLayer reads it during
        /// that event.
        /// </summary>
        public static StepInfo LastStep;
        public static int StepCount;
        public static int LandingCount;
        public static float LastFallHeight;
        public static float LastImpactSpeed;

        private static Player cachedPlayer;
        private static FootStep cachedFootStep;
        private static bool inLocalStep;
        private static bool stepCaptured;
        private static FootStep.MotionType capturedMotion;
        private static FootStep.GroundMaterial capturedMaterial;
        private static float lastSide = 1f;

        public static void Install(Harmony harmony)
        {
            // Landings need both the contact flag and the peak-altitude field. A missing field
            // turns off only this patch.
            if (GroundContactRef == null || MaxAirAltitudeRef == null)
            {
                Plugin.Log.LogWarning("Viking Eyes: Character ground-contact fields not found; landings are off.");
            }
            else
            {
                VePatches.TryPatch(harmony, "landing",
                    AccessTools.Method(typeof(Character), "UpdateGroundContact", new[] { typeof(float) }),
                    prefix: new HarmonyMethod(typeof(MovementHooks), nameof(UpdateGroundContactPrefix)),
                    postfix: null, transpiler: null);
            }

            MethodBase onFoot = AccessTools.Method(typeof(FootStep), "OnFoot", new[] { typeof(Transform) });
            MethodBase findEffect = AccessTools.Method(typeof(FootStep), "FindBestStepEffect",
                new[] { typeof(FootStep.GroundMaterial), typeof(FootStep.MotionType) });
            // The material patch is installed only if the OnFoot patch succeeds, because its
            // postfix does nothing without the inLocalStep flag set by OnFootPrefix.
            if (findEffect != null && VePatches.TryPatch(harmony, "footsteps", onFoot,
                prefix: new HarmonyMethod(typeof(MovementHooks), nameof(OnFootPrefix)),
                postfix: new HarmonyMethod(typeof(MovementHooks), nameof(OnFootPostfix)),
                transpiler: null))
            {
                VePatches.TryPatch(harmony, "step-material", findEffect,
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(MovementHooks), nameof(FindBestStepEffectPostfix)),
                    transpiler: null);
            }

            VePatches.TryPatch(harmony, "jump-intent",
                AccessTools.Method(typeof(Character), "Jump", new[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(MovementHooks), nameof(JumpPrefix)),
                postfix: new HarmonyMethod(typeof(MovementHooks), nameof(JumpPostfix)),
                transpiler: null);
            VePatches.TryPatch(harmony, "jump",
                AccessTools.Method(typeof(Character), "ForceJump", new[] { typeof(Vector3), typeof(bool) }),
                prefix: null,
                postfix: new HarmonyMethod(typeof(MovementHooks), nameof(ForceJumpPostfix)),
                transpiler: null);
        }

        // OnFoot runs once per planted foot, for every character. The local player's
        // component is cached so the check is a plain comparison.
        private static bool IsLocalFootStep(FootStep footStep)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            // The FootStep component is looked up again whenever the local player instance
            // changes.
            if (player != cachedPlayer)
            {
                cachedPlayer = player;
                cachedFootStep = player.GetComponent<FootStep>();
            }
            return cachedFootStep != null && footStep == cachedFootStep;
        }

        private static void OnFootPrefix(FootStep __instance)
        {
            // stepCaptured is cleared on each step so a call that never reaches FindBestStepEffect
            // raises nothing.
            inLocalStep = IsLocalFootStep(__instance);
            stepCaptured = false;
        }

        /// <summary>
        /// This only records data while the local player's OnFoot is running, which the inLocalStep
        /// flag marks. Calls for other characters are ignored.
        /// </summary>
        private static void FindBestStepEffectPostfix(FootStep.GroundMaterial material, FootStep.MotionType motion)
        {
            if (!inLocalStep) return;
            capturedMotion = motion;
            capturedMaterial = material;
            stepCaptured = true;
        }

        private static void OnFootPostfix(Transform foot)
        {
            if (!inLocalStep) return;
            // The flag is cleared before any early return so later FindBestStepEffect calls are
            // not captured.
            inLocalStep = false;
            if (!stepCaptured) return;

            long start = PerfProbe.Begin();
            try
            {
                Player player = cachedPlayer;
                float now = Time.time;
                // Steps within 0.12 s of the previous one are dropped. LastStep.Time is only
                // advanced by steps that pass this check.
                if (now - LastStep.Time < 0.12f) return; // debounce duplicate OnFoot calls

                float side = foot != null ? SideFromName(foot.name) : 0f;
                // An unnamed foot, or the same side twice within 1.2 s, is taken as the opposite
                // of the previous step. After a longer gap, a repeated side is kept.
                if (side == 0f || (side == lastSide && now - LastStep.Time < 1.2f))
                {
                    side = -lastSide; // fall back to alternation
                }
                lastSide = side;

                LastStep.Motion = capturedMotion;
                LastStep.Material = capturedMaterial;
                LastStep.Side = side;
                LastStep.Time = now;
                StepCount++;

                // The event magnitude is the side value, ±1, and its direction is the player's
                // right vector times that side.
                FeelBus.Raise(FeelEventType.FootPlanted, side, player.transform.right * side,
                    Detail(capturedMotion, capturedMaterial));
            }
            catch (Exception e)
            {
                // Logged once, so a repeating failure does not flood the log.
                Plugin.LogOnce("footsteps", "Footstep hook threw (" + e.Message + "); footstep bob paused.");
            }
            finally
            {
                PerfProbe.End(PerfProbe.Section.Hooks, start);
            }
        }

        /// <summary>
        /// The check is ordinal and case-sensitive on the prefix. Any other name gives 0.
        /// </summary>
        private static float SideFromName(string name)
        {
            if (name == null) return 0f;
            if (name.StartsWith("Left", StringComparison.Ordinal)) return -1f;
            if (name.StartsWith("Right", StringComparison.Ordinal)) return 1f;
            return 0f;
        }

        // Diving once the head is more than 0.15 m below the liquid level.
        public static bool IsDiving(Character character, float liquidLevel)
        {
            // A level at or below -10000 is the "no liquid" marker and never counts as diving.
            if (liquidLevel <= -10000f || character == null) return false;
            return liquidLevel - character.GetHeadPoint().y > 0.15f;
        }

        // One string per gait/material pair for the whole session.
        private static readonly Dictionary<int, string> DetailCache = new Dictionary<int, string>();

        private static string Detail(FootStep.MotionType motion, FootStep.GroundMaterial material)
        {
            // The gait sits in the high 16 bits and the material in the low 16. The & binds before
            // the |, so only the material is masked.
            int key = ((int)motion << 16) | (int)material & 0xFFFF;
            string text;
            if (!DetailCache.TryGetValue(key, out text))
            {
                text = GaitName(motion) + " " + material.ToString().ToLowerInvariant();
                DetailCache[key] = text;
            }
            return text;
        }

        public static string GaitName(FootStep.MotionType motion)
        {
            switch (motion)
            {
                case FootStep.MotionType.Sprint: return "sprint";
                case FootStep.MotionType.Sneak: return "sneak";
                case FootStep.MotionType.Climb: return "climb";
                case FootStep.MotionType.Swimstroke: return "swim";
                case FootStep.MotionType.Landing: return "land";
                case FootStep.MotionType.Walk: return "walk";
                default: return "jog";
            }
        }

        // --- Jump intent: Character.ForceJump is also reached by other launches, so a
        //     transient flag set while the local player's Jump runs tells a real jump
        //     from being launched. ---

        private static bool inLocalJump;

        private static void JumpPrefix(Character __instance)
        {
            // The flag is set only for the local player, and JumpPostfix clears it.
            inLocalJump = __instance == Player.m_localPlayer;
        }

        private static void JumpPostfix()
        {
            inLocalJump = false;
        }

        private static void ForceJumpPostfix(Character __instance, Vector3 vel)
        {
            if (__instance != Player.m_localPlayer || __instance == null) return;
            // Without a Jump in progress, a ForceJump on the local player is tagged "launched".
            // Both tags raise Jumped with the upward speed, floored at zero.
            FeelBus.Raise(FeelEventType.Jumped, Mathf.Max(0f, vel.y), Vector3.up,
                inLocalJump ? "jump" : "launched");
        }

        // --- Landing: judged on the frame ground contact is reported, from the fall
        //     height and the body's cached velocity. ---

        // Character.UpdateGroundContact: first-contact flag and running peak altitude.
        // Missing field names disable only the feature that uses them.
        private static readonly AccessTools.FieldRef<Character, bool> GroundContactRef =
            SafeRef<bool>("m_groundContact");
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitudeRef =
            SafeRef<float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, Vector3> BodyVelocityRef =
            SafeRef<Vector3>("m_bodyVelocityCached");

        /// <summary>
        /// A missing field returns null instead of throwing from the static initialiser.
        /// </summary>
        private static AccessTools.FieldRef<Character, T> SafeRef<T>(string field)
        {
            try
            {
                return AccessTools.FieldRefAccess<Character, T>(field);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("field-" + field, "Character." + field + " not found (" + e.Message
                    + "); the feature using it is off.");
                return null;
            }
        }

        private static void UpdateGroundContactPrefix(Character __instance)
        {
            if (__instance != Player.m_localPlayer || __instance == null) return;
            long start = PerfProbe.Begin();
            try
            {
                // Nothing happens unless the game reports ground contact on this update.
                if (!GroundContactRef(__instance)) return;

                // Fall height is the peak air altitude above the feet at contact.
                float feetY = __instance.transform.position.y;
                float height = Mathf.Max(0f, MaxAirAltitudeRef(__instance) - feetY);
                // Falls shorter than LandingMinFall are ignored; that threshold has a floor of
                // 0.05 m.
                if (height < Mathf.Max(0.05f, VeConfig.LandingMinFall.Value)) return;

                // Water and attachment are not landings.
                if (__instance.IsSwimming() || __instance.IsAttached()) return;

                float impactSpeed = 0f;
                if (BodyVelocityRef != null)
                {
                    Vector3 velocity = BodyVelocityRef(__instance);
                    // A NaN or infinite velocity leaves the speed at 0, and the clamp below then
                    // raises it to the free-fall value.
                    if (!float.IsNaN(velocity.y) && !float.IsInfinity(velocity.y))
                    {
                        impactSpeed = Mathf.Max(0f, -velocity.y);
                    }
                }
                // The cached velocity can lag the fall, so the speed is kept between the
                // free-fall speed for this height, v = sqrt(2 g h), and twice that.
                float freeFallV = Mathf.Sqrt(2f * 9.81f * height);
                // For example, a 1 m fall gives a free-fall speed of about 4.43 m/s, so the impact
                // speed is held within 4.43 to 8.86 m/s.
                impactSpeed = Mathf.Clamp(impactSpeed, freeFallV, freeFallV * 2f);
                LastFallHeight = height;
                LastImpactSpeed = impactSpeed;
                LandingCount++;
                float speedThreshold = Mathf.Max(1f, VeConfig.HardLandingSpeed.Value);
                bool hard = impactSpeed >= speedThreshold;
                // The 4 m figure is fixed here and is not read from config.
                bool fallDamage = height > 4f;

                // The landing dip runs from this signal; its magnitude is the impact speed.
                FeelBus.Raise(FeelEventType.Landed, impactSpeed, Vector3.down,
                    fallDamage ? "fall damage" : hard ? "hard" : "soft");

                // Hard impacts add a little trauma and falls past the damage height a small
                // downward impulse; the dip alone carries a soft landing.
                if (hard)
                {
                    float trauma = VeConfig.HardLandingTrauma.Value
                        * Mathf.Clamp01(0.4f + (impactSpeed - speedThreshold) / 6f);
                    if (trauma > 0.001f)
                        FeelBus.Raise(FeelEventType.Trauma, trauma, Vector3.zero, "hard landing");
                }
                if (fallDamage)
                {
                    float kick = VeConfig.FallDamageKick.Value
                        * Mathf.Clamp01(0.3f + (height - 4f) / 12f);
                    if (kick > 0.01f)
                        FeelBus.Raise(FeelEventType.Impulse, kick, Vector3.down, "fall damage");
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("landing", "Landing hook threw (" + e.Message + "); landings paused.");
            }
            finally
            {
                PerfProbe.End(PerfProbe.Section.Hooks, start);
            }
        }
    }
}
