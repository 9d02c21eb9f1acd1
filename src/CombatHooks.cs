/*
 * Turns the local player's combat moments into feel events on FeelBus by attaching Harmony
 * prefixes, postfixes and finalizers to game methods. Install attaches each hook only where the
 * reflected fields it reads were found. The wind-up and trigger hooks describe each swing into the
 * shared Swing value. While the hit window is open, the damage prefixes record what the swing
 * struck, and the FreezeFrame postfix or the trigger postfix then raises a hit or a miss. Block,
 * stagger and ApplyDamage hooks share state within a frame: a stagger during a block marks a guard
 * break, the block postfix marks the hit it answered, and ApplyDamage reads that mark so the same
 * blow does not shake twice.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    // Combat reactions. Hit kicks read the weapon profile of the held item and
    // are gated to the swing's own damage. Guard break has no typed member and
    // merges with the stagger kick by time.
    internal static class CombatHooks
    {
        /// <summary>
        /// Detail tags sent with feel events. The block postfix uses GuardBreakDetail for its event
        /// and trauma, and stores one of the two hit details so the later HitTaken event for the
        /// same HitData carries it.
        /// </summary>
        public const string GuardBreakDetail = "guard break";
        public const string BlockedHitDetail = "blocked hit";
        public const string GuardBrokenHitDetail = "guard broken hit";

        // ---- shared swing describer (read by the effects layer) ------------
        public static SwingInfo Swing;

        // ---- own-attack outcome: one hit or one miss per swing -------------
        private static Attack swingAttack;
        /// <summary>
        /// swingAttack (above) is the Attack object these outcome flags belong to; the trigger
        /// prefix starts a fresh swing when the triggering Attack is a different object. swingHit
        /// is set by RaiseHit and cleared only by BeginSwing; together with swingMissRaised it
        /// keeps a swing from raising a miss after a hit, or a second miss.
        /// </summary>
        private static bool swingHit;
        private static bool swingMissRaised;

        // ---- trigger window state (melee hit confirmation) -----------------
        private static Attack triggerAttack;
        /// <summary>
        /// True from the trigger prefix until its postfix or finalizer, only for the local player.
        /// The postfix and finalizer act only while it is set and the Attack matches triggerAttack
        /// (declared above).
        /// </summary>
        private static bool inLocalTrigger;
        /// <summary>
        /// Which kind of window the current trigger opened: melee types with a kicking profile, or
        /// area attacks with a melee profile. The postfix treats them differently.
        /// </summary>
        private static bool meleeTrigger;
        private static bool areaTrigger;
        /// <summary>
        /// Set when a projectile trigger has a release impulse. RaiseRelease clears it, and the
        /// trigger postfix and finalizer also clear it, so it cannot reach a later shot.
        /// </summary>
        private static bool releasePending;
        /// <summary>
        /// Whether the bow-aim patch installed; without it the trigger prefix raises the release
        /// itself.
        /// </summary>
        private static bool spawnPointPatched;
        /// <summary>
        /// Whether FreezeFrame hit confirmation installed; without it melee misses are never raised
        /// and recorded damage alone decides a melee hit.
        /// </summary>
        private static bool freezeFramePatched;
        /// <summary>
        /// The window is never closed by a timer; InWindow clears it lazily once SwingWindow
        /// seconds have passed since windowOpenedAt. Damage prefixes record only while it is open.
        /// </summary>
        private static bool windowOpen;
        private static float windowOpenedAt;
        /// <summary>
        /// Set by RaiseHit so FreezeFrame and the slam check raise at most one hit per window.
        /// </summary>
        private static bool windowHit;
        /// <summary>
        /// Best material recorded in the current window; Record keeps the larger enum value.
        /// recordedMaterial is earth when nothing was recorded.
        /// </summary>
        private static bool materialRecorded;
        private static HitMaterial recordedMaterial;

        // ---- hit and miss counters -----------------------------------------
        public static int HitCount;
        /// <summary>
        /// This class only increments these counters: HitCount in RaiseHit, MissCount when a miss
        /// is raised.
        /// </summary>
        public static int MissCount;

        // ---- per-frame contexts set by the block hook ----------------------
        private static bool inLocalBlock;
        private static bool blockPerfect;
        /// <summary>
        /// Set by the stagger postfix while a block is running. A repeat means the stagger fell
        /// inside the merge window of an earlier one.
        /// </summary>
        private static bool guardBroken;
        private static bool guardBreakRepeat;
        /// <summary>
        /// Total damage of the hit before BlockAttack ran. The postfix subtracts what remains on
        /// the same HitData to get what the block absorbed.
        /// </summary>
        private static float blockDamageBefore;

        // ---- answered hits, so ApplyDamage does not react to them again ----
        private static HitData answeredHit;
        /// <summary>
        /// answeredHit (above) is the HitData the block postfix already reacted to. ApplyDamage
        /// compares it by reference, uses answeredDetail as its event detail and skips the
        /// heavy-hit trauma when answeredShook is set. The block prefix and ApplyDamage clear them.
        /// </summary>
        private static string answeredDetail;
        private static bool answeredShook;

        // ---- elemental hits: Player.DamageArmorDurability receives the full hit data
        private static HitData elementalHit;
        /// <summary>
        /// elementalHit (above) and this amount are filled by the durability prefix. ApplyDamage
        /// takes and clears both on every local pass, adding the amount only when the very same
        /// HitData object arrives.
        /// </summary>
        private static float elementalDamage;

        // ---- per-frame contexts set by the stagger and dodge hooks ---------
        private static bool inLocalStagger;
        /// <summary>
        /// Whether the player was not already staggering when the stagger RPC began; only such
        /// starts raise anything.
        /// </summary>
        private static bool staggerStarting;
        /// <summary>
        /// Starts far in the past so the first stagger normally falls outside the merge window.
        /// </summary>
        private static float lastStaggerAt = -100f; // merge window for guard break
        /// <summary>
        /// Set in the dodge prefix when a queued dodge is waiting; the postfix consumes it.
        /// </summary>
        private static bool dodgeQueued;

        /// <summary>
        /// Each feature is patched through VePatches.TryPatch and guarded by the fields it needs,
        /// so a missing method or field turns off only that reaction. The damage prefixes are
        /// attempted only after the trigger patch reports success, because they record into the
        /// window that the trigger opens.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            var self = typeof(CombatHooks);

            // wind-up: every attack start describes the swing
            if (CurrentAttackRef != null)
            {
                // Only patched when m_currentAttack was found, because the postfix reads the
                // attack through CurrentAttackRef without a null check.
                VePatches.TryPatch(harmony, "attack-windup", AccessTools.Method(typeof(Humanoid), "StartAttack",
                        new[] { typeof(Character), typeof(bool) }), null,
                    new HarmonyMethod(self, nameof(StartAttackPostfix)));
            }

            // The trigger, bow aim and damage paths all read Attack.m_character to pick out the
            // local player's attacks, so none of them install without it.
            if (AttackCharacterRef == null)
                Plugin.Log.LogWarning("Viking Eyes: Attack.m_character not found; hit kicks, misses and aim from the eyes are off.");
            else
            {
                // bow aim from the eyes rewrites the projectile's aim direction
                spawnPointPatched = VePatches.TryPatch(harmony, "bow-aim", AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint",
                        new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType() }),
                    null, new HarmonyMethod(self, nameof(GetProjectileSpawnPointPostfix)));

                // Prefix, postfix and finalizer work as a set: the finalizer clears the trigger
                // state when OnAttackTrigger throws and the postfix does not run.
                if (VePatches.TryPatch(harmony, "swing-release", AccessTools.Method(typeof(Attack), "OnAttackTrigger", Type.EmptyTypes),
                    new HarmonyMethod(self, nameof(OnAttackTriggerPrefix)),
                    new HarmonyMethod(self, nameof(OnAttackTriggerPostfix)),
                    new HarmonyMethod(self, nameof(OnAttackTriggerFinalizer))))
                {
                    // hit confirmation: FreezeFrame on the local player confirms a
                    // hit inside the swing window; the damage prefixes record what
                    // the swing hit.
                    freezeFramePatched = VePatches.TryPatch(harmony, "hit-confirm", AccessTools.Method(typeof(Character), "FreezeFrame",
                            new[] { typeof(float) }),
                        null, new HarmonyMethod(self, nameof(FreezeFramePostfix)));
                    if (!freezeFramePatched)
                        Plugin.Log.LogWarning("Viking Eyes: no hit confirm hook; melee hits come from what the swing damaged, so hits on bare ground and miss drift are off.");
                    // All five damage prefixes take the same single HitData parameter list for
                    // Damage.
                    var args = new[] { typeof(HitData) };
                    PatchDamage(harmony, "hit-flesh", typeof(Character), args, nameof(CharacterDamagePrefix));
                    // TreeBase and TreeLog share WoodDamagePrefix. The prefix's instance parameter
                    // is MonoBehaviour, so one method fits several component types.
                    PatchDamage(harmony, "hit-tree", typeof(TreeBase), args, nameof(WoodDamagePrefix));
                    PatchDamage(harmony, "hit-log", typeof(TreeLog), args, nameof(WoodDamagePrefix));
                    // Both rock types go to the name-based material check.
                    PatchDamage(harmony, "hit-rock", typeof(MineRock), args, nameof(RockDamagePrefix));
                    PatchDamage(harmony, "hit-rock5", typeof(MineRock5), args, nameof(RockDamagePrefix));
                    PatchDamage(harmony, "hit-destructible", typeof(Destructible), args, nameof(DestructibleDamagePrefix));
                    PatchDamage(harmony, "hit-building", typeof(WearNTear), args, nameof(WearNTearDamagePrefix));
                }
            }

            // BlockAttackPrefix reads m_blockTimer through BlockTimerRef without a null check, so
            // the block patch is only attempted when the field exists.
            if (BlockTimerRef == null)
            {
                Plugin.Log.LogWarning("Viking Eyes: Humanoid.m_blockTimer not found; block and parry feel is off.");
            }
            else
            {
                VePatches.TryPatch(harmony, "block", AccessTools.Method(typeof(Humanoid), "BlockAttack",
                        new[] { typeof(HitData), typeof(Character) }),
                    new HarmonyMethod(self, nameof(BlockAttackPrefix)),
                    new HarmonyMethod(self, nameof(BlockAttackPostfix)),
                    new HarmonyMethod(self, nameof(BlockAttackFinalizer)));
            }

            // Hits taken; the elemental hook only matters when ApplyDamage is patched.
            if (VePatches.TryPatch(harmony, "hit-taken", AccessTools.Method(typeof(Character), "ApplyDamage",
                    new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) }),
                null, new HarmonyMethod(self, nameof(ApplyDamagePostfix))))
            {
                // DeclaredMethod only finds a DamageArmorDurability declared on Player itself. Its
                // prefix only feeds ApplyDamagePostfix, so it is attempted only when the hit-taken
                // patch succeeded.
                VePatches.TryPatch(harmony, "hit-taken-elemental", AccessTools.DeclaredMethod(typeof(Player), "DamageArmorDurability",
                        new[] { typeof(HitData) }),
                    new HarmonyMethod(self, nameof(DamageArmorDurabilityPrefix)), null);
            }

            // The stagger hooks read no reflected fields, so this patch is attempted
            // unconditionally.
            VePatches.TryPatch(harmony, "stagger", AccessTools.Method(typeof(Character), "RPC_Stagger",
                    new[] { typeof(long), typeof(Vector3) }),
                new HarmonyMethod(self, nameof(RpcStaggerPrefix)),
                new HarmonyMethod(self, nameof(RpcStaggerPostfix)),
                new HarmonyMethod(self, nameof(RpcStaggerFinalizer)));

            // Both queued-dodge fields are read by the dodge hooks without null checks, so both
            // must exist.
            if (QueuedDodgeTimerRef == null || QueuedDodgeDirRef == null)
            {
                Plugin.Log.LogWarning("Viking Eyes: Player dodge-queue fields not found; the dodge tilt is off.");
            }
            else
            {
                // The prefix snapshots the dodge queue before UpdateDodge runs, and the postfix
                // compares it afterwards.
                VePatches.TryPatch(harmony, "dodge", AccessTools.Method(typeof(Player), "UpdateDodge", new[] { typeof(float) }),
                    new HarmonyMethod(self, nameof(UpdateDodgePrefix)), new HarmonyMethod(self, nameof(UpdateDodgePostfix)),
                    null);
            }
        }

        /// <summary>
        /// DeclaredMethod looks only at methods the given type declares itself, not inherited ones;
        /// the prefix is named by string and bound to this class.
        /// </summary>
        private static void PatchDamage(Harmony harmony, string feature, Type type, Type[] args, string prefix)
        {
            MethodBase target = AccessTools.DeclaredMethod(type, "Damage", args);
            VePatches.TryPatch(harmony, feature, target, new HarmonyMethod(typeof(CombatHooks), prefix), null, null);
        }

        // scales every hit and shake response behind the "layer combat" slider
        private static float CombatShare()
        {
            // Clamped to 0..1, so a slider above 1 does not amplify anything and a negative slider
            // turns combat effects off.
            return Mathf.Clamp01(CombatConfig.LayerCombat.Value);
        }

        // share-gated impulse (toggle on, "layer combat" above zero)
        private static void RaiseTrauma(float amount, string detail)
        {
            // Example: amount 0.4 with the slider at 0.5 raises 0.2 trauma. At slider 0 the
            // product is 0, and since 0.001 or less is dropped, nothing is raised; the result is
            // capped at 1.
            amount *= CombatShare();
            if (amount > 0.001f) FeelBus.Raise(FeelEventType.Trauma, Mathf.Clamp01(amount), Vector3.zero, detail);
        }

        // ---- attack wind-up -------------------------------------------------
        // Humanoid.StartAttack returns true when an attack started. Melee swings
        // that are not spins wind up by the profile's degrees; everything else
        // raises a zero wind-up.
        private static void StartAttackPostfix(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // __result false means no attack started, so no swing is described.
            if (!__result || __instance != Player.m_localPlayer || __instance == null || !VeConfig.Enabled.Value)
                return;
            // PerfProbe brackets the body, and the finally ends the measurement even when the body
            // throws or returns early.
            long perfZero = PerfProbe.Begin();
            try
            {
                // BeginSwing tolerates a null attack and describes it as an AttackType.None swing.
                Attack attack = CurrentAttackRef(__instance);
                WeaponProfile profile = WeaponProfiles.For(__instance.GetCurrentWeapon());
                BeginSwing(attack, profile, secondaryAttack);
                // Example: a melee profile on a non-spin swing winds up by WindupDegrees(). A spin
                // or a ranged profile sends 0 and still raises the event.
                float windup = profile.Melee && !Swing.Spin ? profile.WindupDegrees() : 0f;
                FeelBus.Raise(FeelEventType.AttackWindup, windup, Vector3.zero, profile.Name);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("attack-windup", "Attack wind-up hook threw (" + e.Message
                    + "); wind-up leans paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        // A new swing resets its own outcome: one hit or one miss per swing.
        private static void BeginSwing(Attack attack, WeaponProfile profile, bool secondary)
        {
            // Clears the outcome flags so this swing can raise one new hit or miss. Material
            // starts as earth, and Time stamps the wind-up for readers of Swing.
            swingAttack = attack;
            swingHit = false;
            swingMissRaised = false;
            Swing.Secondary = secondary;
            Swing.Material = HitMaterial.Earth;
            Swing.Time = Time.time;
            DescribeSwing(attack, profile);
        }

        // Reads the attack's shape: type, chain level, spin and the side the
        // kick leans to.
        private static void DescribeSwing(Attack attack, WeaponProfile profile)
        {
            // A null attack gives AttackType.None, which counts as neither melee nor area, so the
            // swing gets no spin and side 1.
            Swing.AttackType = attack != null ? attack.m_attackType : Attack.AttackType.None;
            // A ranged profile on a horizontal or vertical attack is replaced by
            // WeaponProfiles.Other before it is stored.
            if (profile.Style == KickStyle.Ranged && IsMelee(Swing.AttackType))
                profile = WeaponProfiles.Other; // a melee light attack of a bow is a punch
            Swing.Profile = profile;
            // Chain level is 0 when the attack is null or the field is missing.
            Swing.ChainLevel = attack != null && ChainLevelRef != null ? ChainLevelRef(attack) : 0;
            // Spin only for profiles that hold the view in spins, and only when the attack is an
            // area attack or sweeps at least 180 degrees.
            Swing.Spin = profile.HoldViewInSpins && attack != null
                && (attack.m_attackType == Attack.AttackType.Area || attack.m_attackAngle >= 180f);
            // The lean alternates with the combo step: chain levels 0, 1, 2 give -1, +1, -1,
            // flipped when MirrorSwingKick is on. Non-horizontal attacks always lean 1, whatever
            // the mirror setting.
            float swingSide = Swing.ChainLevel % 2 == 0 ? -1f : 1f;
            if (CombatConfig.MirrorSwingKick.Value) swingSide = -swingSide;
            Swing.Side = Swing.AttackType == Attack.AttackType.Horizontal ? swingSide : 1f;
        }

        private static bool IsMelee(Attack.AttackType type)
        {
            // Only horizontal and vertical attacks count as melee; area, projectile and none do
            // not.
            return type == Attack.AttackType.Horizontal || type == Attack.AttackType.Vertical;
        }

        // ---- trigger window --------------------------------------------------
        // Attack.OnAttackTrigger is the hit moment. The prefix re-reads the
        // swing and opens the hit window for local melee and area attacks; bow
        // releases wait for the spawn point hook.
        private static void OnAttackTriggerPrefix(Attack __instance)
        {
            // Reads the attacker through the reflected m_character. The local check keeps other
            // characters' attacks out of the shared state.
            Humanoid character = AttackCharacterRef(__instance);
            if (character != Player.m_localPlayer || character == null || !VeConfig.Enabled.Value)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                if (character.IsStaggering())
                    return; // Attack.OnAttackTrigger gates on this itself

                WeaponProfile profile = WeaponProfiles.For(__instance.GetWeapon());
                // When the trigger belongs to an Attack object other than the one the wind-up saw,
                // the outcome is reset as a new swing and the last secondary flag is kept.
                // Otherwise only the shape is re-read, leaving the wind-up's hit and miss flags in
                // place.
                if (!ReferenceEquals(__instance, swingAttack))
                    BeginSwing(__instance, profile, Swing.Secondary);
                else
                    DescribeSwing(__instance, profile);

                Attack.AttackType type = __instance.m_attackType;
                triggerAttack = __instance;
                inLocalTrigger = true;
                // Uses Swing.Profile after DescribeSwing, so a bow's melee attack counts through
                // the Other profile.
                meleeTrigger = IsMelee(type) && Swing.Profile.Style != KickStyle.None;
                // Area slams need a melee profile; an area attack with any other profile opens no
                // window.
                areaTrigger = type == Attack.AttackType.Area && Swing.Profile.Melee;
                releasePending = false;
                // Opening a window resets the per-window hit and material but not swingHit, so a
                // swing that already hit raises no miss.
                if (meleeTrigger || areaTrigger)
                {
                    windowOpen = true;
                    windowOpenedAt = Time.time;
                    windowHit = false;
                    materialRecorded = false;
                    recordedMaterial = HitMaterial.Earth;
                }
                else if (type == Attack.AttackType.Projectile && profile.Release != null)
                {
                    // The spawn point postfix raises the release when it is
                    // patched; without it the release is raised here.
                    releasePending = true;
                    if (!spawnPointPatched) RaiseRelease(character, profile);
                }
            }
            catch (Exception e)
            {
                // Any throw is logged and swallowed, so the attack itself goes ahead.
                Plugin.LogOnce("swing-release", "Swing release hook threw (" + e.Message
                    + "); hit kicks paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        // After the trigger: area slams confirm on recorded damage or terrain;
        // a melee window that closed without a confirmed hit is a miss.
        private static void OnAttackTriggerPostfix(Attack __instance)
        {
            // Runs after every Attack.OnAttackTrigger and ignores triggers the prefix did not
            // claim.
            if (!inLocalTrigger || !ReferenceEquals(__instance, triggerAttack))
                return;
            inLocalTrigger = false;
            releasePending = false;
            // The area flag is copied into ground before it is cleared, so nothing carries into
            // the next trigger.
            bool ground = areaTrigger;
            areaTrigger = false;
            // Projectile and other non-window triggers end here, raising neither a hit nor a miss.
            if (!meleeTrigger && !ground)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                // Falls back to the Other profile when no swing was described.
                WeaponProfile profile = Swing.Profile ?? WeaponProfiles.Other;
                // For a slam with no confirmed hit, recorded damage wins. Otherwise a
                // ground-shaking profile counts as an earth hit when the attack's m_hitTerrain is
                // set and the player stands on the ground.
                if (ground && !windowHit)
                {
                    if (materialRecorded)
                    {
                        RaiseHit(recordedMaterial);
                        return;
                    }
                    Player local = Player.m_localPlayer;
                    if (profile.GroundShake && __instance.m_hitTerrain
                        && local != null && local.IsOnGround())
                    {
                        RaiseHit(HitMaterial.Earth);
                        return;
                    }
                }
                // Without the hit confirm hook, recorded damage alone decides
                // and no miss is raised.
                if (!freezeFramePatched && !ground)
                {
                    // Example: a melee swing that damaged a tree records wood and raises a wood
                    // hit here. An area slam never reaches this branch and goes on to the miss
                    // check.
                    if (!windowHit && materialRecorded) RaiseHit(recordedMaterial);
                    return;
                }
                // A confirmed window, an earlier hit in this swing, or a miss already raised all
                // mean no miss.
                if (windowHit || swingHit || swingMissRaised)
                    return;
                swingMissRaised = true;
                MissCount++;
                // Miss drift is the contact kick times MissDriftScale clamped to 0..1; for
                // example, kick 2 at scale 0.5 drifts by 1.
                float drift = profile.ContactKick() * Mathf.Clamp01(CombatConfig.MissDriftScale.Value);
                FeelBus.Raise(FeelEventType.AttackMissed, drift, Vector3.zero, profile.Name);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("swing-miss", "Swing outcome check threw (" + e.Message
                    + "); slam hits and miss drift paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        // The trigger threw before the postfix ran; drop the window so the miss
        // drift does not fire for it.
        private static void OnAttackTriggerFinalizer(Attack __instance)
        {
            // A Harmony finalizer also runs after a normal postfix, but by then inLocalTrigger is
            // false, so this only acts when the postfix did not clear the state.
            if (!inLocalTrigger || !ReferenceEquals(__instance, triggerAttack))
                return;
            inLocalTrigger = false;
            releasePending = false;
            areaTrigger = false;
        }

        // Bow release impulse along the eye's view: forward for a pull,
        // otherwise back toward the face.
        private static void RaiseRelease(Humanoid character, WeaponProfile profile)
        {
            // Cleared first so the spawn point hook cannot raise a second release for the same
            // trigger, even when the strength turns out too small.
            releasePending = false;
            // Negative release values count as 0. At or below 0.01 after the combat share, nothing
            // is raised.
            float strength = Mathf.Max(0f, profile.Release.Value) * CombatShare();
            if (strength <= 0.01f)
                return;
            // Uses m_eye when present, otherwise the character root; its rotation turns the local
            // direction into world space.
            Transform view = character.m_eye != null ? character.m_eye : character.transform;
            // Pull pushes along the view's forward. Other styles push back toward the face along a
            // vector of about unit length, so the strength is not rescaled.
            Vector3 local = profile.ReleaseStyle == ReleaseStyle.Pull
                ? Vector3.forward
                : new Vector3(0f, 0.447f, -0.894f); // toward face, slightly up
            FeelBus.Raise(FeelEventType.Impulse, strength, view.rotation * local, profile.ReleaseDetail);
        }

        // ---- confirmation ---------------------------------------------------
        // Character.FreezeFrame on the local player inside the swing window
        // confirms the hit with the recorded material, earth if none.
        private static void FreezeFramePostfix(Character __instance)
        {
            // Reacts only to the local player's freeze, and only while a window is open that has
            // not yet hit.
            if (__instance != Player.m_localPlayer || __instance == null) return;
            if (!windowOpen || windowHit) return;
            long perfZero = PerfProbe.Begin();
            try
            {
                // InWindow closes an expired window, so a late freeze neither confirms a hit nor
                // keeps the window alive.
                if (!InWindow()) return;
                RaiseHit(materialRecorded ? recordedMaterial : HitMaterial.Earth);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("hit-confirm", "Hit confirm hook threw (" + e.Message
                    + "); hit kicks paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        /// <summary>
        /// Marks both the window and the swing as hit before raising anything, so the trigger
        /// postfix sees the hit and raises no miss.
        /// </summary>
        private static void RaiseHit(HitMaterial material)
        {
            windowHit = true;
            swingHit = true;
            HitCount++;
            // Exposes the struck material to readers of Swing.
            Swing.Material = material;
            WeaponProfile profile = Swing.Profile ?? WeaponProfiles.Other;
            float kick = profile.ContactKick();
            // Earth hits, meaning bare ground or an unknown target, scale the kick by
            // EarthKickScale clamped to 0..1.
            if (material == HitMaterial.Earth) kick *= Mathf.Clamp01(CombatConfig.EarthKickScale.Value);
            // The detail string is MaterialNames at the material's numeric value.
            FeelBus.Raise(FeelEventType.AttackHit, kick, Vector3.zero, MaterialNames[(int)material]);
            // Stone and ore add StoneTrauma, and a ground-shaking profile adds SledgeGroundShake
            // on every hit; both pass through the combat share.
            if (material == HitMaterial.Stone || material == HitMaterial.Ore)
                RaiseTrauma(CombatConfig.StoneTrauma.Value, "stone hit");
            if (profile.GroundShake)
                RaiseTrauma(CombatConfig.SledgeGroundShake.Value, "ground shake");
        }

        private static bool InWindow()
        {
            // The window length has a floor of 0.05 s. Example: window 0.3 opened at 10.0 is still
            // in at 10.25 and closed at 10.31.
            if (Time.time - windowOpenedAt <= Mathf.Max(0.05f, CombatConfig.SwingWindow.Value))
                return true;
            windowOpen = false; // expired; close the window
            return false;
        }

        // ---- target classification from the swing's own damage -------------
        private static bool IsOwnSwingDamage(HitData hit)
        {
            // Counts damage only while the window is live and only when the attacker ZDOID is the
            // local player's; the InWindow call may close the window as a side effect.
            Player local = Player.m_localPlayer;
            if (local == null || hit == null || !InWindow())
                return false;
            return hit.m_attacker == local.GetZDOID();
        }

        private static void Record(HitMaterial material)
        {
            // The first record always sets the material, replacing the initial earth. Later
            // records keep whichever of the stored and new materials has the larger enum value, so
            // several targets struck in one swing report one material.
            if (!materialRecorded || material > recordedMaterial)
                recordedMaterial = material;
            materialRecorded = true;
        }

        // Damage prefixes record what the local swing hit; the local player's
        // own body is skipped.
        private static void CharacterDamagePrefix(Character __instance, HitData hit)
        {
            // The windowOpen check comes first, so outside a window these prefixes cost one field
            // read before the original Damage runs.
            if (!windowOpen || __instance == Player.m_localPlayer) return;
            RecordDamage(DamageTarget.Creature, __instance, hit);
        }

        /// <summary>
        /// The instance parameter is typed MonoBehaviour so both TreeBase and TreeLog bind to this
        /// prefix.
        /// </summary>
        private static void WoodDamagePrefix(MonoBehaviour __instance, HitData hit)
        {
            if (windowOpen) RecordDamage(DamageTarget.Wood, __instance, hit);
        }

        private static void RockDamagePrefix(MonoBehaviour __instance, HitData hit)
        {
            if (windowOpen) RecordDamage(DamageTarget.Rock, __instance, hit);
        }

        private static void DestructibleDamagePrefix(MonoBehaviour __instance, HitData hit)
        {
            if (windowOpen) RecordDamage(DamageTarget.Destructible, __instance, hit);
        }

        private static void WearNTearDamagePrefix(MonoBehaviour __instance, HitData hit)
        {
            if (windowOpen) RecordDamage(DamageTarget.Building, __instance, hit);
        }

        /// <summary>
        /// Each prefix passes its target kind, and the material is recorded only for the local
        /// swing's own damage. A throw is logged, and what was recorded before it stays.
        /// </summary>
        private static void RecordDamage(DamageTarget target, MonoBehaviour instance, HitData hit)
        {
            long perfZero = PerfProbe.Begin();
            try
            {
                if (instance == null || !IsOwnSwingDamage(hit)) return;
                Record(MaterialOf(target, instance));
            }
            catch (Exception e)
            {
                Plugin.LogOnce("hit-material", "Hit material hook threw (" + e.Message
                    + "); unknown hits count as earth.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        // Material by component type, with a name fallback for rocks and
        // destructibles. Unknown hits count as earth.

        private enum DamageTarget { Creature, Wood, Rock, Destructible, Building }

        /// <summary>
        /// RaiseHit indexes this array by (int)HitMaterial, so its order has to follow the enum.
        /// </summary>
        private static readonly string[] MaterialNames =
        {
            "earth", "wood", "stone", "ore", "metal", "flesh"
        };

        /// <summary>
        /// Creatures are flesh and trees and logs are wood; rocks and destructibles go by name, and
        /// buildings go by their material type.
        /// </summary>
        private static HitMaterial MaterialOf(DamageTarget target, MonoBehaviour instance)
        {
            switch (target)
            {
                case DamageTarget.Creature:
                    return HitMaterial.Flesh;
                case DamageTarget.Wood:
                    return HitMaterial.Wood;
                case DamageTarget.Rock:
                    return NamedMaterial(instance, false);
                case DamageTarget.Destructible:
                    Destructible d = instance as Destructible;
                    // A destructible whose type bits include Tree counts as wood before its name
                    // is checked.
                    if (d != null && (d.GetDestructibleType() & DestructibleType.Tree) != 0)
                        return HitMaterial.Wood;
                    // Only destructibles may match wood names; rocks are ore or stone.
                    return NamedMaterial(instance, true);
                case DamageTarget.Building:
                    WearNTear wear = instance as WearNTear;
                    // A building prefix bound to something other than WearNTear counts as earth.
                    if (wear == null) return HitMaterial.Earth;
                    return BuildingMaterial(wear.m_materialType);
            }
            return HitMaterial.Earth;
        }

        // building material types past Marble, by their number
        private const WearNTear.MaterialType StoneMaterial5 = (WearNTear.MaterialType)5;
        private const WearNTear.MaterialType StoneMaterial6 = (WearNTear.MaterialType)6;
        private const WearNTear.MaterialType StoneMaterial7 = (WearNTear.MaterialType)7;
        private const WearNTear.MaterialType WoodMaterial8 = (WearNTear.MaterialType)8;

        /// <summary>
        /// Wood, HardWood and value 8 map to wood; Stone, Marble and values 5 to 7 map to stone;
        /// Iron maps to metal. Any other value is earth.
        /// </summary>
        private static HitMaterial BuildingMaterial(WearNTear.MaterialType type)
        {
            switch (type)
            {
                case WearNTear.MaterialType.Wood:
                case WearNTear.MaterialType.HardWood:
                case WoodMaterial8:
                    return HitMaterial.Wood;
                case WearNTear.MaterialType.Stone:
                case WearNTear.MaterialType.Marble:
                case StoneMaterial5:
                case StoneMaterial6:
                case StoneMaterial7:
                    return HitMaterial.Stone;
                case WearNTear.MaterialType.Iron:
                    return HitMaterial.Metal;
            }
            return HitMaterial.Earth;
        }

        // The name scan is cached per instance id.
        private static HitMaterial NamedMaterial(UnityEngine.Object target, bool woodByName)
        {
            // Keyed by GetInstanceID, so each object's name is scanned once while it stays cached.
            int key = target.GetInstanceID();
            if (NamedMaterials.TryGetValue(key, out HitMaterial cached))
                return cached;
            string name = target.name;
            HitMaterial material;
            // Ore words are checked first, so a name with both an ore word and a wood word is ore.
            // A name with neither is stone; for example, a name containing "copper" is ore, and
            // one containing "stump" is wood when woodByName is set.
            if (ContainsAny(name, OreWords))
                material = HitMaterial.Ore;
            else if (woodByName && ContainsAny(name, WoodWords))
                material = HitMaterial.Wood;
            else
                material = HitMaterial.Stone;
            // Instance ids stay allocated while the object lives, so a by-id
            // cache grows with every object ever hit; treat overflow as a
            // cold cache and re-derive.
            if (NamedMaterials.Count > AimHitsMax)
                NamedMaterials.Clear();
            // Clearing once the count passes AimHitsMax (512) bounds the cache; entries are
            // re-derived on the next hit.
            NamedMaterials[key] = material;
            return material;
        }

        private static readonly Dictionary<int, HitMaterial> NamedMaterials =
            new Dictionary<int, HitMaterial>();

        /// <summary>
        /// Matched as case-insensitive substrings, so each word also matches inside longer names.
        /// </summary>
        private static readonly string[] OreWords =
        {
            "copper", "tin", "silver", "iron", "obsidian", "flametal", "meteor", "mudpile"
        };

        private static readonly string[] WoodWords =
        {
            "stub", "stump", "log", "wood", "tree", "branch", "barrel", "crate", "beehive", "bush", "root", "chest"
        };

        /// <summary>
        /// Null or empty names match nothing. Otherwise it returns at the first word found anywhere
        /// in the text, ignoring case.
        /// </summary>
        private static bool ContainsAny(string text, string[] words)
        {
            if (string.IsNullOrEmpty(text)) return false;
            for (int i = 0; i < words.Length; i++)
                if (text.IndexOf(words[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        // ---- block / parry / guard break ------------------------------------
        // The prefix notes whether the block was timed and the damage before
        // it; the postfix reads what the block absorbed.

        private static void BlockAttackPrefix(Humanoid __instance, HitData hit)
        {
            // Only the local player's blocks are tracked, and nothing is set while the mod is
            // disabled.
            if (__instance != Player.m_localPlayer || __instance == null || !VeConfig.Enabled.Value)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                // The left-hand item is checked first, falling back to the current weapon when
                // nothing is held there or the field is missing.
                ItemDrop.ItemData shield = LeftItemRef != null ? LeftItemRef(__instance) : null;
                if (shield == null) shield = __instance.GetCurrentWeapon();
                float timer = BlockTimerRef(__instance);
                // A timed block: the item has a timed block bonus and the block
                // timer is within a quarter second.
                blockPerfect = shield != null && shield.m_shared.m_timedBlockBonus > 1f
                               && timer != -1f && timer < 0.25f;
                // Damage before the block is measured on the same HitData the postfix reads
                // afterwards, and a null hit counts as 0.
                blockDamageBefore = hit != null ? hit.GetTotalDamage() : 0f;
                // Resets the guard break and the answered hit for this block, so state from an
                // earlier block cannot apply to this one.
                guardBroken = false;
                guardBreakRepeat = false;
                answeredHit = null;
                answeredShook = false;
                // Set last, so if anything above throws, the catch leaves it false and the postfix
                // does nothing.
                inLocalBlock = true;
            }
            catch (Exception e)
            {
                inLocalBlock = false;
                Plugin.LogOnce("block", "Block hook threw (" + e.Message + "); block and parry feel paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        private static void BlockAttackPostfix(Humanoid __instance, bool __result, HitData hit)
        {
            // Acts only after a prefix that succeeded for the local player. The flag is cleared at
            // once so a throw below cannot leave it set for the stagger hook.
            if (!inLocalBlock || __instance != Player.m_localPlayer)
                return;
            inLocalBlock = false;
            // __result false means the hit was not blocked; nothing is answered, so ApplyDamage
            // reacts to it normally.
            if (!__result || hit == null)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                // A floor of 1 keeps the division below from dividing by zero.
                float maxHp = Mathf.Max(1f, __instance.GetMaxHealth());
                if (guardBroken)
                {
                    // A stagger during the block broke the guard; a repeat inside
                    // the merge window shakes no more.
                    answeredHit = hit;
                    answeredDetail = GuardBrokenHitDetail;
                    // The hit is marked answered even for a repeat, so its HitTaken event still
                    // reads as a guard broken hit.
                    if (guardBreakRepeat)
                        return;
                    answeredShook = true;
                    // Guard break strength is the full pre-block damage over max health; for
                    // example, 30 damage at 150 max health gives 0.2.
                    FeelBus.Raise(FeelEventType.Blocked, blockDamageBefore / maxHp, hit.m_dir, GuardBreakDetail);
                    RaiseTrauma(CombatConfig.GuardBreakTrauma.Value, GuardBreakDetail);
                    return;
                }
                // Nothing absorbed: no block feel.
                float absorbed = Mathf.Max(0f, blockDamageBefore - hit.GetTotalDamage());
                // Example: 40 damage before and 10 after gives 30 absorbed, and at 200 max health
                // the event strength is 0.15.
                if (absorbed <= 0.01f)
                    return;
                // Only a block that absorbed something marks the hit answered, which relabels the
                // later HitTaken event. answeredShook stays false, so a heavy blocked hit can
                // still shake.
                answeredHit = hit;
                answeredDetail = BlockedHitDetail;
                FeelBus.Raise(blockPerfect ? FeelEventType.Parried : FeelEventType.Blocked,
                    absorbed / maxHp, hit.m_dir, blockPerfect ? "parry" : "blocked");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("block-result", "Block result hook threw (" + e.Message
                    + "); block and parry feel paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        private static void BlockAttackFinalizer(Humanoid __instance)
        {
            // Clears the block flag when BlockAttack throws before the postfix could.
            if (inLocalBlock && __instance == Player.m_localPlayer)
                inLocalBlock = false;
        }

        // ---- incoming hit taken ---------------------------------------------
        // Scaled by the share of max health; hits answered by a guard break
        // skip the shake.

        // the hit type numbered after AshlandsOcean
        private const HitData.HitType HitTypeAfterAshlandsOcean = (HitData.HitType)22;

        // Environment damage (falls, drowning, burning, frost, poison, water,
        // smoke, the world's edge, self damage and similar hazards) is not a
        // blow; undefined hits count only with an attacker.
        private static bool IsBlow(HitData hit)
        {
            // Any hit type not listed counts as a blow.
            switch (hit.m_hitType)
            {
                case HitData.HitType.Fall:
                case HitData.HitType.Drowning:
                case HitData.HitType.Burning:
                case HitData.HitType.Freezing:
                case HitData.HitType.Poisoned:
                case HitData.HitType.Water:
                case HitData.HitType.Smoke:
                case HitData.HitType.EdgeOfWorld:
                case HitData.HitType.Self:
                case HitData.HitType.CinderFire:
                case HitData.HitType.AshlandsOcean:
                case HitTypeAfterAshlandsOcean:
                    return false;
                case HitData.HitType.Undefined:
                    return hit.HaveAttacker();
                default:
                    return true;
            }
        }

        // Player.DamageArmorDurability sees the hit with its fire, poison and
        // spirit damage; the ApplyDamage postfix adds them to the jolt.
        private static void DamageArmorDurabilityPrefix(Player __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer || __instance == null || !VeConfig.Enabled.Value)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                // Keeps the HitData reference so ApplyDamage can tell whether the amount belongs
                // to the hit it is handling. Negative sums count as 0.
                elementalHit = hit;
                elementalDamage = hit != null
                    ? Mathf.Max(0f, hit.m_damage.m_fire + hit.m_damage.m_poison + hit.m_damage.m_spirit)
                    : 0f;
            }
            catch (Exception e)
            {
                // With the reference cleared, ApplyDamage adds no elemental damage for this hit.
                elementalHit = null;
                Plugin.LogOnce("hit-taken-elemental", "Elemental hit hook threw (" + e.Message
                    + "); hit jolts count physical damage only.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        // Runs once per local damage pass; only blows that land raise a jolt.
        private static void ApplyDamagePostfix(Character __instance, HitData hit, bool triggerEffects)
        {
            // Damage passes on other characters leave the elemental snapshot untouched.
            if (__instance != Player.m_localPlayer || __instance == null)
                return;
            // The snapshot is taken and cleared before any early return, so it never carries over
            // to a later pass, whether or not this one raises anything.
            HitData withDurability = elementalHit;
            float elementalAmount = elementalDamage;
            elementalHit = null;
            elementalDamage = 0f;
            // When effects are off, the hit is null, the mod is disabled or the hit is not a blow,
            // the pass ends here after the snapshot is cleared.
            if (!triggerEffects || hit == null || !VeConfig.Enabled.Value || !IsBlow(hit))
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                float landed = hit.GetTotalDamage();
                // elemental damage read at the durability hook, scaled by the
                // local damage taken rate
                if (ReferenceEquals(hit, withDurability))
                    landed += elementalAmount * Game.m_localDamgeTakenRate;
                // Example: 20 physical damage plus 10 fire read at the durability hook, with a
                // taken rate of 1, gives 30. At 0.1 or less, or on a dead player, nothing is
                // raised.
                if (landed <= 0.1f || __instance.IsDead())
                    return;
                // Share is the landed damage over max health with a floor of 1; for example, 30 of
                // 120 is 0.25.
                float share = landed / Mathf.Max(1f, __instance.GetMaxHealth());
                // The answered mark is consumed here whether or not it matches, so it applies to
                // at most one ApplyDamage pass.
                bool answered = ReferenceEquals(hit, answeredHit);
                bool shakeAnswered = answered && answeredShook;
                answeredHit = null;
                answeredShook = false;
                // The detail names the answer when the block postfix answered this hit; otherwise
                // it is a ranged or plain hit.
                FeelBus.Raise(FeelEventType.HitTaken, share, hit.m_dir,
                    answered ? answeredDetail : hit.m_ranged ? "ranged hit" : "hit");
                // The heavy threshold is clamped to 0.01..0.99, so the division below never
                // divides by zero.
                float heavyFrom = Mathf.Clamp(CombatConfig.HeavyHitShare.Value, 0.01f, 0.99f);
                if (share > heavyFrom)
                {
                    // Heaviness ramps from 0.6 at the threshold to 1 at a full-health hit.
                    // Example: threshold 0.3 and share 0.65 give (0.65-0.3)/0.7 = 0.5, which lerps
                    // to 0.8.
                    float heaviness = Mathf.Lerp(0.6f, 1f,
                        Mathf.Clamp01((share - heavyFrom) / (1f - heavyFrom)));
                    // A guard break that already shook skips the heavy-hit trauma, but the blink
                    // below still fires.
                    if (!shakeAnswered)
                        RaiseTrauma(CombatConfig.HeavyHitTrauma.Value * heaviness, "heavy hit");
                    // heavy hits also blink while the combat layer is on
                    if (CombatShare() > 0.001f)
                        FeelBus.Raise(FeelEventType.Blink, share, hit.m_dir, "heavy hit");
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("hit-taken", "Hit taken hook threw (" + e.Message + "); hit jolts paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        // ---- knockdown stagger ------------------------------------------------
        // Only a stagger that starts counts; staggers close together merge.

        private static void RpcStaggerPrefix(Character __instance)
        {
            if (__instance != Player.m_localPlayer || __instance == null || !VeConfig.Enabled.Value)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                // Read before the RPC runs, so it tells whether this call starts a stagger rather
                // than extending one.
                staggerStarting = !__instance.IsStaggering();
                inLocalStagger = true;
            }
            catch (Exception e)
            {
                inLocalStagger = false;
                Plugin.LogOnce("stagger", "Stagger hook threw (" + e.Message + "); stagger lurch paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        // A stagger during a local block is the guard break; the block postfix
        // answers it.
        private static void RpcStaggerPostfix(Character __instance, Vector3 forceDirection)
        {
            // Only follows a prefix that succeeded for the local player, and the flag is cleared
            // at once.
            if (!inLocalStagger || __instance != Player.m_localPlayer)
                return;
            inLocalStagger = false;
            if (!staggerStarting)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                float now = Time.time;
                // Example: with a merge window of 0.5 s, staggers at 3.0 and 3.3 merge and
                // lastStaggerAt stays 3.0, so a third at 3.6 starts anew. The floor of 0.05 s
                // keeps the window from reaching zero.
                bool merged = now - lastStaggerAt < Mathf.Max(0.05f, CombatConfig.StaggerMergeSeconds.Value);
                if (!merged)
                    lastStaggerAt = now;
                // During a block this raises nothing itself; it only marks the guard break, and
                // whether it repeated within the merge window, for the block postfix.
                if (inLocalBlock)
                {
                    guardBroken = true;
                    guardBreakRepeat = merged;
                    return;
                }
                // A merged stagger outside a block raises no second lurch.
                if (merged)
                    return;
                FeelBus.Raise(FeelEventType.Staggered, 1f, forceDirection, "stagger");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("stagger-start", "Stagger start hook threw (" + e.Message
                    + "); stagger lurch paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        private static void RpcStaggerFinalizer(Character __instance)
        {
            // Clears the stagger flag when RPC_Stagger throws before the postfix could.
            if (inLocalStagger && __instance == Player.m_localPlayer)
                inLocalStagger = false;
        }

        // ---- dodge ---------------------------------------------------------------
        // A queued dodge that the update consumed and turned the player into is
        // a dodge start.

        private static void UpdateDodgePrefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || __instance == null || !VeConfig.Enabled.Value)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                // A dodge is pending when the queue timer is positive and the player is not yet
                // dodging.
                dodgeQueued = QueuedDodgeTimerRef(__instance) > 0f
                              && !__instance.InDodge();
            }
            catch (Exception e)
            {
                dodgeQueued = false;
                Plugin.LogOnce("dodge", "Dodge hook threw (" + e.Message + "); dodge tilt paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        private static void UpdateDodgePostfix(Player __instance)
        {
            if (!dodgeQueued || __instance != Player.m_localPlayer)
                return;
            dodgeQueued = false;
            long perfZero = PerfProbe.Begin();
            try
            {
                // A timer not back at 0 means the queued dodge was not consumed during this
                // update.
                if (QueuedDodgeTimerRef(__instance) != 0f)
                    return;
                Vector3 dir = QueuedDodgeDirRef(__instance);
                // The queued direction must be nonzero, and the player must now face it with a dot
                // product of at least 0.99, which is within about 8 degrees.
                if (dir.sqrMagnitude < 0.0001f
                    || Vector3.Dot(__instance.transform.forward, dir.normalized) < 0.99f)
                    return;
                FeelBus.Raise(FeelEventType.Dodged, 1f, dir, "dodge");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("dodge-start", "Dodge start hook threw (" + e.Message + "); dodge tilt paused.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        // ---- bow aim from the eyes ----------------------------------------
        // In first person the projectile is re-aimed from its spawn point at
        // what the camera looks at.

        private static int aimMask;
        /// <summary>
        /// The last projectile prefab whose hit flags were read; ShotPassThrough re-reads the flags
        /// only when the prefab object changes.
        /// </summary>
        private static GameObject aimPrefab;
        private static bool aimPrefabHitOwner;
        private static bool aimPrefabHitFriendly;
        /// <summary>
        /// Starts at 64 entries and doubles in CastAim up to AimHitsMax; the same buffer is reused
        /// across shots.
        /// </summary>
        private static RaycastHit[] aimHits = new RaycastHit[64];
        private const int AimHitsMax = 512;

        // The camera ray skips the owner's own hierarchy and characters the
        // projectile would fly through; the nearest remaining hit within the
        // aim distance is the target.
        private static void GetProjectileSpawnPointPostfix(Attack __instance,
            ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            // Aim is only corrected for the local player's own attacks.
            Humanoid owner = AttackCharacterRef(__instance);
            if (owner != Player.m_localPlayer || owner == null)
                return;
            long perfZero = PerfProbe.Begin();
            try
            {
                // A pending bow release from this trigger is raised at the spawn.
                if (releasePending && inLocalTrigger && ReferenceEquals(__instance, triggerAttack))
                {
                    // The profile is read again from the weapon. The release fires at most once
                    // per trigger because RaiseRelease clears releasePending.
                    WeaponProfile profile = WeaponProfiles.For(__instance.GetWeapon());
                    if (profile.Release != null) RaiseRelease(owner, profile);
                }
                // The release above runs even when aim from the eyes is off; attacks that use
                // character facing keep the game's aim.
                if (!VeConfig.Enabled.Value || !CombatConfig.BowAimFromEyes.Value
                    || __instance.m_useCharacterFacing)
                    return;
                CameraRig rig = CameraRig.Instance;
                GameCamera gameCamera = GameCamera.instance;
                // Only applies in mostly first person, with a weight of at least 0.5, and not
                // while the calibration view is shown.
                if (rig == null || gameCamera == null || rig.CalibrationViewActive || rig.FirstPersonWeight < 0.5f)
                    return;
                Transform eye = gameCamera.transform;
                Vector3 origin = eye.position;
                Vector3 forward = eye.forward;
                // Ray length is clamped to 20..300; with no accepted hit, the aim point is that
                // far along the view.
                float maxDistance = Mathf.Clamp(CombatConfig.AimMaxDistance.Value, 20f, 300f);
                float aimDistance = maxDistance;
                Transform owned = owner.transform;
                int hitCount = CastAim(origin, forward, maxDistance);
                ShotPassThrough(__instance, out bool hitOwner, out bool hitFriendly, out bool dodgeable);
                for (int i = 0; i < hitCount; i++)
                {
                    Collider hitCollider = aimHits[i].collider;
                    // Skips hits no closer than the current best, colliders in the shooter's own
                    // hierarchy, and characters the projectile would pass. Raycast results come
                    // unordered, so the loop keeps the nearest accepted distance.
                    if (hitCollider == null || aimHits[i].distance >= aimDistance
                        || hitCollider.transform.IsChildOf(owned)
                        || FliesThrough(owner, hitCollider, hitOwner, hitFriendly, dodgeable))
                    {
                        continue;
                    }
                    aimDistance = aimHits[i].distance;
                }
                // Vector from the spawn point to the aim point on the camera ray.
                Vector3 corrected = origin + forward * aimDistance - spawnPoint;
                // Example: an aim point under 1 unit from the spawn, or more than 60 degrees off
                // the view (a dot product below 0.5), falls back to the plain view direction.
                if (corrected.sqrMagnitude < 1f || Vector3.Dot(corrected.normalized, forward) < 0.5f)
                {
                    // Target too close or too far off the view: aim along the view.
                    aimDir = forward;
                    return;
                }
                aimDir = corrected.normalized;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("bow-aim", "Aim-from-eyes hook threw (" + e.Message + "); vanilla aim kept.");
            }
            finally { PerfProbe.End(PerfProbe.Section.Hooks, perfZero); }
        }

        /// <summary>
        /// A full buffer may mean results were cut off, so the buffer doubles through 128, 256 and
        /// 512 and the cast repeats. At 512 it keeps whatever was returned.
        /// </summary>
        private static int CastAim(Vector3 origin, Vector3 forward, float range)
        {
            int count;
            while ((count = Physics.RaycastNonAlloc(origin, forward, aimHits, range,
                    AimMask(), QueryTriggerInteraction.Ignore)) >= aimHits.Length
                && aimHits.Length < AimHitsMax)
            {
                aimHits = new RaycastHit[aimHits.Length * 2];
            }
            if (count >= aimHits.Length)
            {
                Plugin.LogOnce("bow-aim-hits", "The aim-from-eyes ray crossed more colliders than its largest buffer"
                    + " holds; such a shot aims at the nearest one returned.");
            }
            return count;
        }

        // Hit settings of the projectile this shot spawns (the ammo's projectile
        // first, the attack's otherwise), cached per prefab; dodgeable needs
        // both the weapon and the ammo to be dodgeable.
        private static void ShotPassThrough(Attack attack,
            out bool hitOwner, out bool hitFriendly, out bool dodgeable)
        {
            // Starts with the attack's projectile and switches to the ammo's projectile when the
            // ammo item defines one.
            GameObject prefab = attack.m_attackProjectile;
            ItemDrop.ItemData ammoItem = AmmoItemRef != null ? AmmoItemRef(attack) : null;
            if (ammoItem != null && ammoItem.m_shared.m_attack.m_attackProjectile != null)
                prefab = ammoItem.m_shared.m_attack.m_attackProjectile;
            // A reference check against the cached prefab; while both are null, the flags keep
            // their default of false.
            if (!ReferenceEquals(prefab, aimPrefab))
            {
                Projectile projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
                aimPrefab = prefab;
                aimPrefabHitOwner = projectile != null && projectile.m_hitOwner;
                aimPrefabHitFriendly = projectile != null && projectile.m_hitFriendly;
            }
            hitOwner = aimPrefabHitOwner;
            hitFriendly = aimPrefabHitFriendly;
            ItemDrop.ItemData weapon = attack.GetWeapon();
            // Example: a dodgeable bow with non-dodgeable ammo gives false, while a shot with no
            // ammo uses the weapon's flag alone.
            dodgeable = weapon != null && weapon.m_shared.m_dodgeable
                && (ammoItem == null || ammoItem.m_shared.m_dodgeable);
        }

        // The character checks the projectile also makes, against the collider's
        // hit object. Anything that is not a character is solid.
        private static bool FliesThrough(Humanoid owner, Collider collider,
            bool hitOwner, bool hitFriendly, bool dodgeable)
        {
            // A collider whose hit object has no Character behind its IDestructible blocks the
            // ray.
            GameObject hitObject = Projectile.FindHitObject(collider);
            Character target = hitObject != null ? hitObject.GetComponent<IDestructible>() as Character : null;
            if (target == null) return false;
            // The shooter's own character is passed through unless the projectile can hit its
            // owner.
            if (target == owner && !hitOwner)
                return true;
            // With friendly hits off, PvP off and a target that is not an enemy, the shot passes
            // through unless the target has an AI that can be aggravated.
            if (!hitFriendly && !owner.IsPVPEnabled() && !BaseAI.IsEnemy(owner, target))
            {
                BaseAI baseAI = target.GetBaseAI();
                if (baseAI == null || !baseAI.IsAggravatable())
                    return true;
            }
            // Otherwise the shot passes only a target that is dodge-invincible right now, and only
            // when the shot is dodgeable.
            return dodgeable && target.IsDodgeInvincible();
        }

        private static int AimMask()
        {
            // The mask is built on first use and cached; a zero result is simply rebuilt on the
            // next call.
            if (aimMask == 0)
            {
                aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "piece_nonsolid", "terrain", "character", "character_net", "character_ghost",
                    "hitbox", "character_noenv", "vehicle");
            }
            return aimMask;
        }
        // ---- reflection setup -------------------------------------------------
        // Field accessors, cached once; a missing field logs once and turns its
        // feature off.
        private static AccessTools.FieldRef<TOwner, T> SafeRef<TOwner, T>(string field) where TOwner : class
        {
            // On failure this logs once under a per-field key and returns null. The null refs are
            // checked either in Install or where they are read.
            try { return AccessTools.FieldRefAccess<TOwner, T>(field); }
            catch (Exception e)
            {
                Plugin.LogOnce("field-" + typeof(TOwner).Name + "." + field,
                    typeof(TOwner).Name + "." + field + " not found (" + e.Message + "); the feature using it is off.");
                return null;
            }
        }

        /// <summary>
        /// As static readonly fields they are built during type initialization, before Install or
        /// any hook reads them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttackRef = SafeRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItemRef = SafeRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimerRef = SafeRef<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacterRef = SafeRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevelRef = SafeRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AmmoItemRef = SafeRef<Attack, ItemDrop.ItemData>("m_ammoItem");
        private static readonly AccessTools.FieldRef<Player, float> QueuedDodgeTimerRef = SafeRef<Player, float>("m_queuedDodgeTimer");
        private static readonly AccessTools.FieldRef<Player, Vector3> QueuedDodgeDirRef = SafeRef<Player, Vector3>("m_queuedDodgeDir");
    }
}
