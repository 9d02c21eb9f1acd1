using System;
using BepInEx.Configuration;
using UnityEngine;

namespace VikingEyes
{
    // Combat presentation: a wind-up pose, a contact kick and a miss drift share one rotation, so a connecting swing
    // hands over to the kick without a seam; reactions to being hit, staggers and dodge tilt ride their own springs.
    internal sealed class CombatLayer : FeelLayer
    {
        public override string Name => "Combat";
        public override bool Stabilised => false;

        // The layer's own master slider. At zero the hit stop and the parry slow motion are skipped.
        public override float Intensity => CombatConfig.LayerCombat.Value;

        // A committed windup releases itself after a bounded hold.
        private Spring3 windup;
        private Spring1 windupLift;
        private Vector3 windupTarget;
        private float windupLiftTarget;
        private float windupUntil = -1f;
        private Spring3 kick;                    // contact recoil: impulse release, constant damping
        private Spring3 kickPosition;            // the contact's slide, in metres
        private float kickHz = 8f;
        private float kickDamping = 0.55f;
        private bool kickPending;                // the contact kick waits out its hit stop
        private float pendingHz = 8f;
        private float pendingDamping = 0.55f;
        private Vector3 pendingRotation;
        private Vector3 pendingPosition;
        private Spring3 drift;                   // whiff recoil: gated impulse release, constant damping
        private Spring3 reaction;                // being hurt or shoved: body turn, constant damping
        private Spring3 reactionPosition;        //   and it slides the body back off the hit
        private float reactionHz = 6f;
        private float reactionDamping = 0.55f;
        private Spring3 lurch;                   // stagger or guard break
        private Spring3 lurchPosition;
        private Spring3 tilt;                    // dodge lean into the roll
        private Vector3 tiltTarget;
        private float tiltStart = -100f;

        private Quaternion lastLook = Quaternion.identity;
        private float lastYaw;

        public override void OnEvent(FeelEvent feelEvent)
        {
            switch (feelEvent.Type)
            {
                case FeelEventType.AttackWindup: OnWindup(feelEvent); break;
                case FeelEventType.AttackHit: OnHit(feelEvent); break;
                case FeelEventType.AttackMissed: OnMiss(feelEvent); break;
                case FeelEventType.Blocked: OnBlocked(feelEvent); break;
                case FeelEventType.Parried: OnParried(feelEvent); break;
                case FeelEventType.HitTaken: OnHitTaken(feelEvent); break;
                case FeelEventType.Staggered: Lurch(feelEvent.Direction, CombatConfig.StaggerLurch.Value); break;
                case FeelEventType.Dodged: OnDodged(feelEvent); break;
            }
        }

        // The wind-up pose: the weapon's shape, mirrored to the swing's side and scaled by the share. No profile or no
        // share releases the pose.
        private void OnWindup(FeelEvent feelEvent)
        {
            SwingInfo swing = CombatHooks.Swing;
            WeaponProfile profile = swing.Profile;
            float share = feelEvent.Magnitude;
            if (profile == null || share <= 0f)
            {
                ReleaseWindup();
                return;
            }
            Vector3 shape = profile.WindupShape;
            // The pose is mirrored by the swing side in yaw and roll, while pitch keeps its sign;
            // a share of 0.5 halves every axis of the weapon's shape.
            windupTarget = new Vector3(shape.x, shape.y * swing.Side, -shape.z * swing.Side) * share;
            windupLiftTarget = profile.WindupLifts ? share * Mathf.Max(0f, CombatConfig.WindupLift.Value) : 0f;
            // The hold is clamped to 0.2 to 1 second, so a wind-up with no following hit or miss
            // still releases in Tick once this time passes.
            windupUntil = feelEvent.Time + Mathf.Clamp(CombatConfig.WindupMaxSeconds.Value, 0.2f, 1f);
        }

        private void ReleaseWindup()
        {
            windupTarget = Vector3.zero;
            windupLiftTarget = 0f;
            windupUntil = -1f;
        }

        private void OnHit(FeelEvent feelEvent)
        {
            // Contact ends the wind-up pose at once, so the pose spring relaxes while the kick
            // takes over the shared rotation.
            ReleaseWindup();
            SwingInfo swing = CombatHooks.Swing;
            // A swing without a profile still kicks, using the generic weapon tuning.
            WeaponProfile profile = swing.Profile ?? WeaponProfiles.Other;

            // The contact kick scales with the event's share.
            float share = Mathf.Max(0f, feelEvent.Magnitude);
            // A zero or negative share produces no kick and no hit stop.
            if (share <= 0f)
            {
                return;
            }
            Vector3 impulse = KickDirection(swing, profile) * share;

            // Contact, per surface: each has its own spring; ore and metal push the view back, flesh lets the blade travel.
            float hz, damping;
            Vector3 positionImpulse = Vector3.zero;
            switch (swing.Material)
            {
                case HitMaterial.Flesh:
                    hz = CombatConfig.FleshHz.Value;
                    damping = CombatConfig.FleshDamping.Value;
                    // The blade carries on along its path.
                    positionImpulse = BladeTravel(swing, profile) * (share * Mathf.Max(0f, CombatConfig.FleshPosition.Value));
                    break;
                case HitMaterial.Wood:
                    hz = CombatConfig.WoodHz.Value;
                    damping = CombatConfig.WoodDamping.Value;
                    break;
                case HitMaterial.Stone:
                    hz = CombatConfig.StoneHz.Value;
                    damping = CombatConfig.StoneDamping.Value;
                    break;
                case HitMaterial.Ore:
                    hz = CombatConfig.StoneHz.Value;
                    damping = CombatConfig.StoneDamping.Value;
                    // Ore and metal push straight back by a fixed amount that does not scale with
                    // the share.
                    positionImpulse = Vector3.back * Mathf.Max(0f, CombatConfig.OreRecoil.Value);
                    break;
                case HitMaterial.Metal:
                    hz = CombatConfig.MetalHz.Value;
                    damping = CombatConfig.MetalDamping.Value;
                    positionImpulse = Vector3.back * Mathf.Max(0f, CombatConfig.MetalRecoil.Value);
                    break;
                default:
                    hz = CombatConfig.EarthHz.Value;
                    damping = CombatConfig.EarthDamping.Value;
                    break;
            }
            if (profile.Style == KickStyle.Thrust)
            {
                // A thrust pushes the view forward along its line.
                positionImpulse += Vector3.forward * Mathf.Max(0f, CombatConfig.SpearPush.Value);
            }

            // While a kick is pending, the stronger impulse keeps or takes the spring settings.
            if (!kickPending || impulse.sqrMagnitude >= pendingRotation.sqrMagnitude)
            {
                pendingHz = Mathf.Clamp(hz, 2f, 16f);
                pendingDamping = Mathf.Clamp(damping, 0.2f, 1f);
            }
            // Hits landing inside one hit stop add up, within a cap.
            pendingRotation = kickPending ? Vector3.ClampMagnitude(pendingRotation + impulse, 25f) : impulse;
            pendingPosition = kickPending ? Vector3.ClampMagnitude(pendingPosition + positionImpulse, 0.15f) : positionImpulse;

            kickPending = true;

            // Hit stop: a short freeze scaled by the weapon class; the spring kick above waits for it to end. Skipped when
            // the layer is off.
            float hitstop = Mathf.Max(0f, CombatConfig.HitstopMs.Value) * 0.001f * profile.HitstopScale();
            CameraRig rig = CameraRig.Instance;
            // With no rig, the kick is still pending and fires on the next Tick, because a missing
            // rig counts as no active hit stop.
            if (rig != null && hitstop > 0f && Intensity > 0.001f) rig.Hitstop(hitstop);
        }

        private void OnMiss(FeelEvent feelEvent)
        {
            ReleaseWindup();
            float share = feelEvent.Magnitude;
            if (share <= 0f)
            {
                return;
            }
            SwingInfo swing = CombatHooks.Swing;
            WeaponProfile profile = swing.Profile ?? WeaponProfiles.Other;
            // The share is a peak angle, converted into a starting velocity for the drift spring
            // so that the spring's peak lands near that angle.
            drift.Kick(KickDirection(swing, profile) * (share * ImpulseLayer.PeakToVelocity(MissHz(), MissDamping())));
        }

        // Which way the view kicks on contact: a thrust or a non-horizontal swing pitches, a spin pitches lightly, and a
        // horizontal swing kicks toward its side with some roll.
        private static Vector3 KickDirection(SwingInfo swing, WeaponProfile profile)
        {
            if (profile.Style == KickStyle.Thrust) return new Vector3(1f, 0f, 0f);
            if (swing.Spin) return new Vector3(0.4f, 0f, 0f);
            if (swing.AttackType != Attack.AttackType.Horizontal) return new Vector3(1f, 0f, 0f);
            float side = swing.Side;
            // For side = 1 the vector (0.25, 1, -0.35) has a length of about 1.09, so yaw is about
            // 0.92 and roll about -0.32.
            return new Vector3(0.25f, side, -0.35f * side).normalized;
        }

        // Which way the blade carries on through flesh: forward for a thrust, nowhere for a spin, down for a
        // non-horizontal swing, sideways for a horizontal one.
        private static Vector3 BladeTravel(SwingInfo swing, WeaponProfile profile)
        {
            if (profile.Style == KickStyle.Thrust) return Vector3.forward;
            if (swing.Spin) return Vector3.zero;
            if (swing.AttackType != Attack.AttackType.Horizontal) return Vector3.down;
            return new Vector3(swing.Side, 0f, 0f);
        }

        // A blocked hit pushes the view by an amount scaled with the share, within bounds; a guard break staggers instead.
        private void OnBlocked(FeelEvent feelEvent)
        {
            // Any detail other than the hook's guard break is treated as an ordinary block.
            if (feelEvent.Detail == CombatHooks.GuardBreakDetail)
            {
                Lurch(feelEvent.Direction, CombatConfig.GuardBreakLurch.Value);
                return;
            }
            float low = Mathf.Max(0f, CombatConfig.BlockPushMin.Value);
            // The upper bound is raised to the lower bound when misconfigured, so Clamp always
            // gets min <= max.
            float kick = Mathf.Clamp(feelEvent.Magnitude * Mathf.Max(0f, CombatConfig.BlockPushPerShare.Value), low, Mathf.Max(low, CombatConfig.BlockPushMax.Value));
            React(feelEvent.Direction, kick, CombatConfig.ReactionHz.Value, CombatConfig.ReactionDamping.Value);
        }

        private void OnParried(FeelEvent feelEvent)
        {
            CameraRig rig = CameraRig.Instance;
            // The slow motion and the FOV pulse only run when the layer's slider is on, but the
            // parry kick below always runs.
            float strength = Mathf.Clamp01(Intensity);
            if (rig != null && strength > 0.001f)
            {
                rig.SlowMotion(Mathf.Max(0f, CombatConfig.ParrySlowSeconds.Value), CombatConfig.ParrySlowFactor.Value);
                rig.AddFovPulse(Mathf.Max(0f, CombatConfig.ParryFovPulse.Value) * strength);
            }
            React(feelEvent.Direction, Mathf.Max(0f, CombatConfig.ParryKick.Value), CombatConfig.ParryKickHz.Value, CombatConfig.ReactionDamping.Value);
        }

        // Being hurt turns the view off the hit, scaled by the share of the wound. Blocked and guard-broken hits get no
        // flinch here.
        private void OnHitTaken(FeelEvent feelEvent)
        {
            string reason = feelEvent.Detail;
            // These cases are already handled by the Blocked event, so reacting here as well would
            // push the view twice.
            if (reason == CombatHooks.BlockedHitDetail || reason == CombatHooks.GuardBrokenHitDetail)
            {
                return;
            }
            float floor = Mathf.Max(0f, CombatConfig.HitTakenMin.Value);
            float full = Mathf.Max(floor, CombatConfig.HitTakenMax.Value);
            // The floor of 0.01 keeps the division finite; a share at or above the span gives the
            // full amount.
            float span = Mathf.Max(0.01f, CombatConfig.HitTakenFullShare.Value);
            float degrees = Mathf.Lerp(floor, full, Mathf.Clamp01(feelEvent.Magnitude / span));
            React(feelEvent.Direction, degrees, CombatConfig.ReactionHz.Value, CombatConfig.ReactionDamping.Value);
        }

        // A push from a worldspace direction: a turn and a slide on the reaction spring, with its own settings.
        private void React(Vector3 worldDirection, float degrees, float hz, float damping)
        {
            if (degrees <= 0f)
            {
                return;
            }
            Vector3 local = LocalPush(worldDirection);
            // The clamped settings are stored so that Tick steps the reaction spring with the
            // latest push's frequency and damping.
            reactionHz = Mathf.Clamp(hz, 2f, 16f);
            reactionDamping = Mathf.Clamp(damping, 0.2f, 1f);
            float deltaV = ImpulseLayer.PeakToVelocity(reactionHz, reactionDamping);
            reaction.Kick(PushRotation(local) * (degrees * deltaV));
            reactionPosition.Kick(local * (degrees * Mathf.Max(0f, CombatConfig.ReactionPositionPerDegree.Value) * deltaV));
        }

        private void Lurch(Vector3 worldDirection, float degrees)
        {
            if (degrees <= 0f)
            {
                return;
            }
            // A stagger cancels any wind-up pose.
            ReleaseWindup();
            Vector3 local = LocalPush(worldDirection);
            float deltaV = ImpulseLayer.PeakToVelocity(StaggerHz(), StaggerDamping());
            lurch.Kick(PushRotation(local) * (degrees * deltaV));
            lurchPosition.Kick(local * (degrees * Mathf.Max(0f, CombatConfig.ReactionPositionPerDegree.Value) * deltaV));
        }

        // Dodge tilt: a roll and some pitch toward the dodge, relative to the current yaw, held as a spring target while
        // the dodge lasts.
        private void OnDodged(FeelEvent feelEvent)
        {
            Vector3 dir = feelEvent.Direction;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f)
            {
                return;
            }
            // Only the yaw is undone, so the lean does not depend on where the view is pitched.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, lastYaw, 0f)) * dir.normalized;
            float max = Mathf.Max(0f, CombatConfig.DodgeTilt.Value);
            float pitchShare = Mathf.Clamp01(CombatConfig.DodgePitchShare.Value);
            // A sideways dodge rolls against its direction; a forward dodge pitches by the pitch
            // share of the maximum.
            tiltTarget = new Vector3(local.z * max * pitchShare, 0f, -local.x * max);
            tiltStart = feelEvent.Time;
        }

        // Direction pushed by an event: use the worldspace direction the hook
        // recorded, and fall back to straight back along the aim when it is
        // missing or degenerate (an impact from no particular side).
        private Vector3 LocalPush(Vector3 worldDirection)
        {
            if (!FeelMath.IsFinite(worldDirection) || worldDirection.sqrMagnitude < 1e-6f) return new Vector3(0f, 0f, -1f);
            // lastLook is taken from the previous Tick, so events between frames use the previous
            // frame's look.
            return Quaternion.Inverse(lastLook) * worldDirection.normalized;
        }

        // The turn a push makes, in look space, normalised.
        private static Vector3 PushRotation(Vector3 local)
        {
            // A push from behind (z = -1) gives pitch -1; the roll follows the sideways part at
            // 0.4 times its size.
            Vector3 rot = new Vector3(local.z - local.y, local.x, -local.x * 0.4f);
            float magnitude = rot.magnitude;
            // A push with no usable component falls back to a fixed pitch turn.
            return magnitude > 0.001f ? rot / magnitude : Vector3.left;
        }

        private static float MissHz() { return Mathf.Clamp(CombatConfig.MissHz.Value, 1f, 12f); }
        private static float MissDamping() { return Mathf.Clamp(CombatConfig.MissDamping.Value, 0.2f, 1f); }
        private static float StaggerHz() { return Mathf.Clamp(CombatConfig.StaggerHz.Value, 1f, 12f); }
        private static float StaggerDamping() { return Mathf.Clamp(CombatConfig.StaggerDamping.Value, 0.2f, 1f); }

        public override void Tick(RigFrame frame)
        {
            // The look is cached before anything else so that events arriving before the next Tick
            // convert directions against it.
            lastLook = frame.LookRotation;
            lastYaw = frame.LookYaw;
            float now = frame.Time;

            // The contact kick starts once the hit stop has ended.
            if (kickPending)
            {
                CameraRig rig = CameraRig.Instance;
                if (rig == null || !rig.HitstopActive)
                {
                    kickPending = false;
                    // The pending settings are copied over only now, so a kick that is already
                    // ringing keeps its own spring until the new one fires.
                    kickHz = pendingHz;
                    kickDamping = pendingDamping;
                    float deltaV = ImpulseLayer.PeakToVelocity(kickHz, kickDamping);
                    kick.Kick(pendingRotation * deltaV);
                    kickPosition.Kick(pendingPosition * deltaV);
                }
            }
            if (windupUntil >= 0f && now > windupUntil) ReleaseWindup();
            if (tiltTarget != Vector3.zero)
            {
                float dodgeAge = now - tiltStart;
                bool stillRolling = frame.Player != null && frame.Player.InDodge();
                // The tilt holds for DodgeTiltHold (at least 0.1 s) and longer while the roll
                // lasts, but never beyond 1.2 s. A negative age means the clock was reset, and it
                // also clears the tilt.
                if (dodgeAge < 0f || dodgeAge > Mathf.Max(0.1f, CombatConfig.DodgeTiltHold.Value) && !(stillRolling && dodgeAge < 1.2f))
                    tiltTarget = Vector3.zero;
            }
            float dt = frame.Dt;
            // Timers above still run while dt is zero, so a paused frame can release the wind-up
            // and the tilt.
            if (dt <= 0f) return;

            // Nothing pending and every spring at rest: the layer writes zero and skips the step.
            if (Resting()) return;

            SpringCoefficients windupCo = SpringCoefficients.Compute(
                Mathf.Clamp(CombatConfig.WindupHz.Value, 1f, 12f),
                Mathf.Clamp(CombatConfig.WindupDamping.Value, 0.2f, 1f), dt);
            windup.Step(windupTarget, windupCo);
            windupLift.Step(windupLiftTarget, windupCo);

            SpringCoefficients kickCo = SpringCoefficients.Compute(kickHz, kickDamping, dt);
            kick.Step(Vector3.zero, kickCo);
            kickPosition.Step(Vector3.zero, kickCo);
            drift.Step(Vector3.zero, MissHz(), MissDamping(), dt);
            SpringCoefficients reactionCo = SpringCoefficients.Compute(reactionHz, reactionDamping, dt);
            reaction.Step(Vector3.zero, reactionCo);
            reactionPosition.Step(Vector3.zero, reactionCo);

            // The lurch rides its own spring with the stagger settings.
            SpringCoefficients lurchCo = SpringCoefficients.Compute(StaggerHz(), StaggerDamping(), dt);
            lurch.Step(Vector3.zero, lurchCo);
            lurchPosition.Step(Vector3.zero, lurchCo);

            tilt.Step(tiltTarget,
                Mathf.Clamp(CombatConfig.DodgeTiltHz.Value, 1f, 12f),
                Mathf.Clamp(CombatConfig.DodgeTiltDamping.Value, 0.2f, 1f), dt);

            // Rotation in look space: windup plus kick plus miss drift plus reaction plus lurch plus the dodge tilt, clamped.
            Rotation = Vector3.ClampMagnitude(
                windup.Value + kick.Value + drift.Value + reaction.Value + lurch.Value + tilt.Value, 25f);
            // Position: the kick, reaction and lurch slides, capped, plus the windup lift turned out of yaw space.
            Position = Vector3.ClampMagnitude(kickPosition.Value + reactionPosition.Value + lurchPosition.Value, 0.15f)
                     + frame.FromYawSpace(new Vector3(0f, Mathf.Clamp(windupLift.Value, -0.05f, 0.05f), 0f));
        }

        private bool Resting()
        {
            // Any live target keeps the layer stepping, even when every spring is at rest.
            if (kickPending || windupTarget != Vector3.zero || windupLiftTarget != 0f || tiltTarget != Vector3.zero) return false;
            if (!Still(windup) || !Still(kick) || !Still(kickPosition) || !Still(drift) || !Still(reaction)
                || !Still(reactionPosition) || !Still(lurch) || !Still(lurchPosition) || !Still(tilt)) return false;
            if (Mathf.Abs(windupLift.Value) > 1e-05f || Mathf.Abs(windupLift.Velocity) > 0.0001f) return false;
            Rotation = Vector3.zero;
            Position = Vector3.zero;
            return true;
        }

        private static bool Still(Spring3 spring)
        {
            return spring.Value.sqrMagnitude < 1e-08f && spring.Velocity.sqrMagnitude < 1e-06f;
        }

        public override void ResetState()
        {
            base.ResetState();
            windup.Reset(Vector3.zero);
            windupLift.Reset(0f);
            kick.Reset(Vector3.zero);
            kickPosition.Reset(Vector3.zero);
            drift.Reset(Vector3.zero);
            reaction.Reset(Vector3.zero);
            reactionPosition.Reset(Vector3.zero);
            lurch.Reset(Vector3.zero);
            lurchPosition.Reset(Vector3.zero);
            tilt.Reset(Vector3.zero);
            // Clearing the targets as well as the springs stops a held pose or tilt from driving
            // them again on the next Tick.
            ReleaseWindup();
            tiltTarget = Vector3.zero;
            // Clearing this drops any kick that is waiting out a hit stop.
            kickPending = false;
        }
    }

}
