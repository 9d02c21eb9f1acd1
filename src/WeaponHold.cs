using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingEyes
{
    // Lets the controllable arms of the first person body hold the actual items while the camera is in the head:
    // each hand is planted inside the standing camera's view, the blade or tool runs along that view, and the free
    // hand brings the shield across or rests next to it.
    internal sealed class WeaponHold
    {
        // What each hand is holding, for the debug overlay, and how strongly the overall part is applied.
        public string RightKind = KindOff;
        public string LeftKind = KindOff;
        public float Weight;

        // What one hand is presently made to do.
        private enum Mode
        {
            Off,
            Aimed,
            PositionOnly,
            Follow
        }

        // Where an aimed hand's item points.
        private enum Aim
        {
            None,
            Weapon,
            TwoHand,
            Tool,
            Torch
        }

        // One arm plus its carried state: the mode and item it is heading for, the item that is leaving while the
        // mode you see is still in effect, and where the item attaches so it can be raised along that view.
        private sealed class Arm
        {
            public float Side;
            public Mode WantMode = Mode.Off;
            public Aim WantAim = Aim.None;
            public string WantKind = KindOff;
            public Mode Mode = Mode.Off;
            public Aim Aim = Aim.None;
            public string Kind = KindOff;
            public GameObject Instance;
            public bool ItemInLeft;
            public bool Leaving;
            public Spring1 Blend;
            public float SinceAdopt = 10f;
            public float Weight;
            public readonly ItemAxis Axis = new ItemAxis();
            // The mesh a shield is rested against, and where the animation says this hand is right now.
            public readonly ShieldShape Shield = new ShieldShape();
            public Vector3 ShieldShift;
            public bool HingeKnown;
            public Vector3 HingeInUpper;
            public Vector3 AnimHand;
            public Quaternion AnimHandRotation;
            public float AnimReach;
            // Where the animation left each bone of this arm, so one frame's elbow turn is undone before the next.
            public readonly BoneTweak Upper = new BoneTweak();
            public readonly BoneTweak Lower = new BoneTweak();
            public readonly BoneTweak Hand = new BoneTweak();

            public bool Valid => Upper.Bone != null && Lower.Bone != null && Hand.Bone != null;

            public void Clear()
            {
                WantMode = Mode = Mode.Off;
                WantAim = Aim = Aim.None;
                WantKind = Kind = KindOff;
                Instance = null;
                ItemInLeft = false;
                Leaving = false;
                Blend.Reset(0f);
                SinceAdopt = 10f;
                Weight = 0f;
                Axis.Reset();
                Shield.Reset();
                ShieldShift = Vector3.zero;
                HingeKnown = false;
            }
        }

        // The handle-to-tip direction of the item in a hand, as the item itself paints it.
        private sealed class ItemAxis
        {
            public GameObject Instance;
            public Transform Root;
            public bool Valid;
            public Vector3 InHand;             // handle to tip, in hand space
            public float Elongation;           // longest over middle side
            public Vector3 ReachLocal;         // the handle-to-tip span, in the item's own scale
            public float Length;               // that span's length with the item's scale applied

            public void Reset()
            {
                Instance = null;
                Root = null;
                Valid = false;
                Elongation = 0f;
                Length = 0f;
            }
        }

        private readonly Arm right = new Arm { Side = 1f };
        private readonly Arm left = new Arm { Side = -1f };
        private float sinceBusy = 10f;
        private Spring1 blend;
        private Spring1 guard;

        private static readonly List<Renderer> ScratchRenderers = new List<Renderer>();

        // The item a shield is being rested against, as its mesh measures in the item's own scale.
        private sealed class ShieldShape
        {
            public GameObject Instance;
            public Transform Root;
            public bool Valid;
            public Vector3 Min;
            public Vector3 Max;   // where its back is and where its edges are, in item space

            public void Reset()
            {
                Instance = null;
                Root = null;
                Valid = false;
            }
        }

        // A shield counts as placed once its arm's weight reaches this; ShieldPlaced reports whether that held
        // this frame.
        private const float ShieldPlacedWeight = 0.25f;
        private int shieldFrame = -1;
        public bool ShieldPlaced => shieldFrame == Time.frameCount;

        public bool Active => Weight > 0.001f;

        // How far the shield hand's target was moved to keep the rim out of view, and whether the arm ran out of
        // length before it could: what the debug overlay reports.
        public float ShieldDrop;
        public bool ShieldArmShort;

        private const string KindOff = "off", KindRanged = "ranged", KindWeapon = "weapon", KindTwoHanded = "two-handed", KindTool = "tool";
        private const string KindTorch = "torch", KindFist = "fist", KindShield = "shield", KindGrip = "grip", KindGuard = "guard";

        private const float HingeMinSine = 0.02f;
        private const float CameraHandoverStart = 0.99f;
        private const float GripReleaseMargin = 0.1f;

        public void AddTweaks(List<BoneTweak> into)
        {
            into.Add(right.Upper); into.Add(right.Lower); into.Add(right.Hand);
            into.Add(left.Upper);  into.Add(left.Lower);  into.Add(left.Hand);
        }

        public void Bind(PlayerBones bones)
        {
            right.Upper.Reset(bones != null ? bones.RightUpperArm : null);
            right.Lower.Reset(bones != null ? bones.RightLowerArm : null);
            right.Hand.Reset(bones != null ? bones.RightHand : null);
            left.Upper.Reset(bones != null ? bones.LeftUpperArm : null);
            left.Lower.Reset(bones != null ? bones.LeftLowerArm : null);
            left.Hand.Reset(bones != null ? bones.LeftHand : null);

            right.Clear(); left.Clear();
            planItemInLeft = false;
            handsTogether = false;
            blend.Reset(0f);
            guard.Reset(0f);
            sinceBusy = 10f;
            shieldFrame = -1;
            ShieldDrop = 0f;
            ShieldArmShort = false;
            Weight = 0f;
            RightKind = LeftKind = KindOff;
        }

        // `eyeCarry` is what the standing pose already moved the eyes by this frame, so planting a hand relative
        // to the eyes plants it where the first person camera will be.
        public void Apply(CameraRig rig, Player player, ItemDrop.ItemData rightItem, ItemDrop.ItemData leftItem,
            GameObject rightInstance, GameObject leftInstance, Vector3 eyeCarry, float firstPersonWeight,
            float yaw, float pitch, float swayYaw, float swayPitch, float dt)
        {
            Capture(right);
            Capture(left);
            UpdateHandsTogether();
            Plan(rightItem, leftItem);

            // While busy the hold fades out at the out rate. Once the player stops, it comes back
            // only after the return delay, and then at the in rate.
            bool busy = IsBusy(player);
            sinceBusy = busy ? 0f : Mathf.Min(sinceBusy + dt, 10f);
            float delay = Mathf.Max(0f, WeaponHoldConfig.HoldReturnDelay.Value);
            float rate = Mathf.Clamp(WeaponHoldConfig.HoldOutHz.Value, 1f, 60f);
            float recover = Mathf.Clamp(WeaponHoldConfig.HoldInHz.Value, 0.5f, 30f);
            // A want of 0 during the delay makes the blend spring head out. Running caps the hold
            // at the running share instead of dropping it completely.
            float want = sinceBusy < delay ? 0f : (player.IsRunning() ? Mathf.Clamp01(WeaponHoldConfig.HoldWhileRunning.Value) : 1f);
            blend.Step(want, busy ? rate : recover, 1f, dt);

            // Scaled by the ready pose setting and by how far the camera is in first person.
            float shared = Mathf.Clamp01(blend.Value) * Mathf.Clamp01(VeConfig.ReadyPose.Value) * Mathf.Clamp01(firstPersonWeight);

            // When the plan put the gripped item in the left hand, the right arm leads that item,
            // so it takes the left instance rather than its own.
            Transition(right, planItemInLeft ? leftInstance : rightInstance, planItemInLeft, shared, delay, rate, recover, dt);
            Transition(left, leftInstance, false, shared, delay, rate, recover, dt);
            // The guard stance applies only to a shield that is settled in the left hand.
            bool shieldHere = left.Mode == Mode.PositionOnly && left.Kind == KindShield && left.Valid && !left.Leaving;
            bool guarding = shieldHere && WeaponHoldConfig.BlockGuard.Value && player.IsBlocking() && !IsBusyBesidesBlocking(player);
            guard.Step(guarding ? 1f : 0f, Mathf.Clamp(guarding ? WeaponHoldConfig.GuardInHz.Value
                : WeaponHoldConfig.GuardOutHz.Value, 1f, 60f), 1f, dt);
            float guardMix = shieldHere ? Mathf.Clamp01(guard.Value) : 0f;
            // The guard layer can only add weight to the left arm. Taking the max means leaving
            // the guard never pulls the shield hand below its ordinary hold.
            float leftShared = guardMix * Mathf.Clamp01(left.Blend.Value) * Mathf.Clamp01(VeConfig.ReadyPose.Value) * Mathf.Clamp01(firstPersonWeight);
            left.Weight = Mathf.Max(left.Weight, leftShared);

            RightKind = right.Kind;
            LeftKind = guardMix > 0.5f ? KindGuard : left.Kind;
            Weight = Mathf.Max(right.Weight, left.Weight);
            // Below this weight nothing is moved, so the animation pose stays exactly as it
            // played.
            if (Weight <= 0.001f) return;

            Vector3 eye = EyePosition(rig, player, eyeCarry);
            // Turns with the view's yaw, part of its pitch, and the weapon sway.
            Quaternion frame = Quaternion.Euler(pitch * Mathf.Clamp01(WeaponHoldConfig.HoldPitchFollow.Value), yaw, 0f)
                * Quaternion.Euler(swayPitch, swayYaw, 0f);

            // The animation's left hand as seen from its right hand, so a supporting hand can follow the leading one.
            bool bothArms = right.Valid && left.Valid;
            Vector3 gripOffset = Vector3.zero;
            Quaternion gripRotation = Quaternion.identity;
            // The offset and rotation are expressed in the right hand's own frame. FollowGrip
            // re-applies them to the right hand after it has moved, which keeps the pair's
            // animated spacing.
            if (bothArms)
            {
                Quaternion untilt = Quaternion.Inverse(right.AnimHandRotation);
                gripOffset = untilt * (left.AnimHand - right.AnimHand);
                gripRotation = untilt * left.AnimHandRotation;
            }

            // Only items long enough for their axis to be trusted are turned along the aim.
            float minElongation = Mathf.Max(1.0f, WeaponHoldConfig.AimMinElongation.Value);
            if (right.Weight > 0.001f)
            {
                ItemAxis axis = right.Axis;
                // A leaving arm keeps the axis it measured for the outgoing item, so the item
                // fades out along its old aim instead of the new one's.
                if (!right.Leaving) RefreshAxis(axis, right.ItemInLeft ? left.Hand.Bone : right.Hand.Bone, right.Instance);
                // An item carried in the left hand is aimed only when both arms are bound, through the animation's
                // hand to hand rotation.
                bool gripLongwise = axis.Valid && axis.Elongation >= minElongation && (!right.ItemInLeft || bothArms);
                // The axis was measured against the left hand bone. Turning it by the hand-to-hand
                // rotation gives it in right-hand terms, which is the hand being rotated here.
                Vector3 axisVector = right.ItemInLeft ? gripRotation * axis.InHand : axis.InHand;
                Vector3 local = right.Aim == Aim.Torch ? TorchTarget(+1f) : RightTarget();
                SolveHand(right, eye, local, frame, axisVector, gripLongwise);
            }

            if (left.Weight > 0.001f)
            {
                if (left.Mode == Mode.Follow)
                {
                    // Without both arms bound there is no grip offset, so the supporting hand is
                    // left as the animation put it.
                    if (bothArms) FollowGrip(left, right, gripOffset, gripRotation, frame);
                }
                else
                {
                    ItemAxis axis = left.Axis;
                    if (left.Mode == Mode.Aimed && !left.Leaving) RefreshAxis(axis, left.Hand.Bone, left.Instance);
                    bool gripLongwise = axis.Valid && axis.Elongation >= minElongation;
                    Vector3 local = left.Aim == Aim.Torch ? TorchTarget(-1f) : LeftTarget();
                    if (guardMix > 0f)
                    {
                        // In the guard stance the hand moves toward the guard target.
                        local = Vector3.Lerp(local, GuardTarget(), guardMix);
                    }
                    // The shield shift is applied after the guard lerp, so the rim clearance is
                    // measured against the final guard-blended target.
                    if (left.Mode == Mode.PositionOnly && left.Kind == KindShield)
                        local = ShieldTarget(left, eye, frame, local, pitch, yaw, guardMix);
                    SolveHand(left, eye, local, frame, axis.InHand, gripLongwise);
                }
            }
        }

        // ---- deciding what each hand should do -------------------------------------------------------------

        // Whether the animation has both hands close enough together to hold one item between them.
        private bool handsTogether;

        // Whether the item the right arm leads is the one in the left hand, decided in Plan.
        private bool planItemInLeft;

        // Hysteresis on the grip itself: joining the hands lets go only at a wider gap than grabbing them did, so
        // reach noise against one threshold cannot turn a two hander stance on and off.
        private void UpdateHandsTogether()
        {
            if (!right.Valid || !left.Valid) { handsTogether = false; return; }
            float grip = Mathf.Max(0.05f, WeaponHoldConfig.TwoHandGripSpread.Value)
                + (handsTogether ? GripReleaseMargin : 0f);
            handsTogether = (left.AnimHand - right.AnimHand).sqrMagnitude < grip * grip;
        }

        private void Plan(ItemDrop.ItemData rightItem, ItemDrop.ItemData leftItem)
        {
            // Every frame starts from all-off, so any branch that sets nothing leaves that hand
            // off.
            right.WantMode = left.WantMode = Mode.Off;
            right.WantAim = left.WantAim = Aim.None;
            right.WantKind = left.WantKind = KindOff;
            planItemInLeft = false;

            ItemDrop.ItemData.SharedData rShared = rightItem?.m_shared;
            ItemDrop.ItemData.SharedData lShared = leftItem?.m_shared;

            // Checked before everything else, so a bow in either hand overrides a shield or torch
            // in the other.
            if (IsRanged(rShared) || IsRanged(lShared))
            {
                // Ranged stances keep the animation's own pose in both hands.
                right.WantKind = left.WantKind = KindRanged;
                return;
            }

            if (lShared != null && lShared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                bool tool = IsTool(lShared);
                // A staff is always held one-handed, even when the animation brings the hands
                // together.
                if (IsStaff(lShared) || !handsTogether)
                {
                    // Held by the left hand alone, aimed along the view.
                    SetLeft(Mode.Aimed, tool ? Aim.Tool : Aim.Weapon, tool ? KindTool : KindWeapon);
                }
                else
                {
                    // Gripped: the right arm leads the item's aim and the left hand follows it.
                    SetRight(Mode.Aimed, tool ? Aim.Tool : Aim.TwoHand, KindTwoHanded);
                    SetLeft(Mode.Follow, Aim.None, KindGrip);
                    planItemInLeft = true;
                }
                return;
            }

            bool unarmed = false;
            // A null right item counts as unarmed. The unarmed branch alone may later give the
            // left hand a fist, and only when that hand is empty.
            if (rShared == null || rShared.m_skillType == Skills.SkillType.Unarmed)
            {
                unarmed = WeaponHoldConfig.HoldUnarmed.Value;
                if (unarmed) SetRight(Mode.PositionOnly, Aim.None, KindFist);
            }
            else if (rShared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            {
                SetRight(Mode.Aimed, Aim.Torch, KindTorch);
            }
            else if (IsStaff(rShared))
            {
                SetRight(Mode.Aimed, Aim.Weapon, KindWeapon);
            }
            else if (IsTwoHanded(rShared))
            {
                // When the animation brings the hands together the left hand follows the grip.
                SetRight(Mode.Aimed, IsTool(rShared) ? Aim.Tool : Aim.TwoHand, KindTwoHanded);
                if (handsTogether) SetLeft(Mode.Follow, Aim.None, KindGrip);
                return;                                  // the grip takes the left hand; no shield posture now
            }
            else if (IsTool(rShared))
            {
                SetRight(Mode.Aimed, Aim.Tool, KindTool);
            }
            else
            {
                SetRight(Mode.Aimed, Aim.Weapon, KindWeapon);
            }

            if (lShared != null && lShared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                SetLeft(Mode.PositionOnly, Aim.None, KindShield);
            }
            else if (lShared != null && lShared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            {
                SetLeft(Mode.Aimed, Aim.Torch, KindTorch);
            }
            else if (lShared == null && unarmed)
            {
                SetLeft(Mode.PositionOnly, Aim.None, KindFist);
            }
        }

        // ---- the pose of one arm ----------------------------------------------------------------------------

        private void SetRight(Mode mode, Aim aim, string kind) { right.WantMode = mode; right.WantAim = aim; right.WantKind = kind; }
        private void SetLeft(Mode mode, Aim aim, string kind) { left.WantMode = mode; left.WantAim = aim; left.WantKind = kind; }

        // Moves one arm toward its wanted mode: an arm still holding something lets it go first and adopts the new
        // mode only once its weight has faded out, then fades back in after the return delay.
        private static void Transition(Arm arm, GameObject instance, bool itemInLeft,
            float shared, float delay, float outHz, float inHz, float dt)
        {
            bool leaving = arm.WantMode != arm.Mode || arm.WantAim != arm.Aim || itemInLeft != arm.ItemInLeft
                || (arm.WantMode != Mode.Off && !ReferenceEquals(instance, arm.Instance));
            bool holding = arm.Mode != Mode.Off && arm.Valid
                && Mathf.Clamp01(arm.Blend.Value) * shared > 0.001f;

            if (leaving && !holding)
            {
                arm.Mode = arm.WantMode;
                arm.Aim = arm.WantAim;
                arm.Instance = instance;
                arm.ItemInLeft = itemInLeft;
                // With the whole part faded out (shared near 0), the new mode is adopted at full
                // blend with the delay already spent, so it shows at once when the part fades back
                // in.
                if (shared > 0.001f)
                {
                    arm.Blend.Reset(0f);
                    arm.SinceAdopt = 0f;
                }
                else
                {
                    arm.Blend.Reset(1f);
                    arm.SinceAdopt = 10f;
                }
                leaving = false;
            }

            arm.Leaving = leaving;

            if (leaving)
            {
                // While leaving, the fade-out uses the out rate even though the arm is not busy.
                arm.Blend.Step(0f, outHz, 1f, dt);
            }
            else
            {
                arm.Kind = arm.WantKind;
                arm.SinceAdopt = Mathf.Min(arm.SinceAdopt + dt, 10f);
                float want = arm.SinceAdopt >= delay ? 1f : 0f;
                // Falling toward 0 uses the out rate and rising uses the in rate, so the rate
                // follows the direction of travel.
                arm.Blend.Step(want, want < arm.Blend.Value ? outHz : inHz, 1f, dt);
            }

            arm.Weight = arm.Mode != Mode.Off && arm.Valid ? Mathf.Clamp01(arm.Blend.Value) * shared : 0f;
        }

        // Bows, crossbows and anything using their stances.
        private static bool IsRanged(ItemDrop.ItemData.SharedData shared)
        {
            // A null item is not ranged. The other predicates below do no null check, so callers
            // must pass a non-null item.
            if (shared == null) return false;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.Bow
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.Crossbow
                || shared.m_skillType == Skills.SkillType.Bows
                || shared.m_skillType == Skills.SkillType.Crossbows;
        }

        // Staffs and wands: the staff stance or either magic skill.
        private static bool IsStaff(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_animationState == ItemDrop.ItemData.AnimationState.Staves
                || shared.m_skillType == Skills.SkillType.ElementalMagic
                || shared.m_skillType == Skills.SkillType.BloodMagic;
        }

        // Two handed weapons and the stances that hold an item in both hands.
        private static bool IsTwoHanded(ItemDrop.ItemData.SharedData shared)
        {
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) return true;
            ItemDrop.ItemData.AnimationState state = shared.m_animationState;
            return state == ItemDrop.ItemData.AnimationState.TwoHandedClub
                || state == ItemDrop.ItemData.AnimationState.Atgeir
                || state == ItemDrop.ItemData.AnimationState.TwoHandedAxe
                || state == ItemDrop.ItemData.AnimationState.Greatsword
                || state == ItemDrop.ItemData.AnimationState.DualAxes
                || state == ItemDrop.ItemData.AnimationState.Scythe;
        }

        // Tools, pickaxes and the fishing rod.
        private static bool IsTool(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                || shared.m_skillType == Skills.SkillType.Pickaxes
                || shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod;
        }

        // Whether the player is doing anything the body animation has to own.
        private static bool IsBusy(Player player) => player.IsBlocking() || IsBusyBesidesBlocking(player);

        private static bool IsBusyBesidesBlocking(Player player)
        {
            return player.InAttack() || player.IsDrawingBow() || player.InPlaceMode()
                || player.IsStaggering() || player.InMinorAction() || player.IsAttached() || player.IsSitting()
                || player.IsSwimming() || player.InDodge() || player.IsDead() || player.InBed() || player.InEmote()
                || Compat.IsClimbing(player);
        }

        // ---- where the arms are planted ----------------------------------------------------------------------

        // The standing eye the hand targets are laid out around: the same anchor the head layer uses, carried along
        // by what the animation and the body movement already did to the eyes this frame.
        private static Vector3 EyePosition(CameraRig rig, Player player, Vector3 eyeCarry)
        {
            Quaternion look = player.m_eye != null ? player.m_eye.rotation : player.transform.rotation;
            Vector3 offset = new Vector3(0f, Mathf.Clamp(VeConfig.NeckPivotBelow.Value, 0f, 0.3f),
                Mathf.Clamp(VeConfig.NeckPivotBehind.Value, 0f, 0.3f));
            Vector3 eye = rig.NeckPivotWorld + look * offset + Vector3.up * rig.LiftApplied;
            // A carry that is not finite is ignored, and a finite one is capped at 0.4 m so one
            // bad frame cannot throw the hands far off.
            if (FeelMath.IsFinite(eyeCarry)) eye += Vector3.ClampMagnitude(eyeCarry, 0.4f);

            // Close to full first person the eye hands over to the camera's own position.
            float blend = FeelMath.SmoothStep01(CameraHandoverStart, 1f, rig.FirstPersonWeight);
            return blend > 0f ? Vector3.Lerp(eye, rig.CameraWorldPosition, blend) : eye;
        }

        private static Vector3 RightTarget() => new Vector3(WeaponHoldConfig.RightHandX.Value, WeaponHoldConfig.RightHandY.Value, WeaponHoldConfig.RightHandZ.Value);
        private static Vector3 LeftTarget() => new Vector3(WeaponHoldConfig.LeftHandX.Value, WeaponHoldConfig.LeftHandY.Value, WeaponHoldConfig.LeftHandZ.Value);
        private static Vector3 GuardTarget() => new Vector3(WeaponHoldConfig.GuardX.Value, WeaponHoldConfig.GuardY.Value, WeaponHoldConfig.GuardZ.Value);
        private static Vector3 TorchTarget(float side) => new Vector3(side * WeaponHoldConfig.TorchX.Value, WeaponHoldConfig.TorchY.Value, WeaponHoldConfig.TorchZ.Value);

        // The direction an aimed item points in the view frame: raised by the aim's up angle, capped for all but
        // the torch so the tip stays below the eyes, and turned inward by the aim's inward angle.
        private static Vector3 AimDirection(Aim aim, float side, Vector3 hand, float length)
        {
            float up; float inward;
            switch (aim)
            {
                case Aim.TwoHand: up = WeaponHoldConfig.TwoHandAimUp.Value; inward = WeaponHoldConfig.TwoHandAimInward.Value; break;
                case Aim.Tool: up = WeaponHoldConfig.ToolAimUp.Value; inward = WeaponHoldConfig.ToolAimInward.Value; break;
                case Aim.Torch: up = WeaponHoldConfig.TorchAimUp.Value; inward = WeaponHoldConfig.TorchAimInward.Value; break;
                default: up = WeaponHoldConfig.WeaponAimUp.Value; inward = WeaponHoldConfig.WeaponAimInward.Value; break;
            }
            up = Mathf.Clamp(up, 0f, 90f);
            // Items of 0.05 m or less, and torches, skip the tip cap and take the configured raise
            // as it is.
            if (aim != Aim.Torch && length > 0.05f) up = Mathf.Min(up, HighestRaise(hand, length, inward));
            Vector3 direction = Quaternion.AngleAxis(-up, Vector3.right) * Vector3.forward;
            // The inward turn is about the forward axis and is mirrored by side, so +inward tips
            // both hands toward the middle.
            return Quaternion.AngleAxis(inward * side, Vector3.forward) * direction;
        }

        // The highest raise, in degrees above level, that keeps the tip of an item of this length, held at this
        // hand point, at or below the configured angle under the eyes.
        private static float HighestRaise(Vector3 hand, float length, float inward)
        {
            // Example: with a limit angle of 0, a hand 0.3 below the eyes and a 0.6 m item with no
            // inward turn, sweep is 0 and phase is 0.5, so the highest raise is 30°: the tip rises
            // exactly 0.3.
            float limit = Mathf.Tan(Mathf.Clamp(WeaponHoldConfig.AimTipBelowEyes.Value, -60f, 60f) * Mathf.Deg2Rad);
            float along = length * Mathf.Cos(Mathf.Clamp(inward, -89f, 89f) * Mathf.Deg2Rad);
            float sweep = limit * length;
            float hang = -hand.y - limit * hand.z;
            float amplitude = Mathf.Sqrt(along * along + sweep * sweep);
            // A zero-length item cannot reach the eyes, so it may take any raise.
            if (amplitude < 1e-5f) return 90f;
            float phase = hang / amplitude;
            // A phase of 1 or more means even a vertical item stays under the limit. A phase of −1
            // or less means even level is too high, so the item stays level.
            if (phase >= 1f) return 90f;
            if (phase <= -1f) return 0f;
            return Mathf.Clamp((Mathf.Asin(phase) - Mathf.Atan2(sweep, along)) * Mathf.Rad2Deg, 0f, 90f);
        }

        // Moves the shield hand's target so the shield's upper rim stays below the line of sight, by the rest
        // depth or, in the guard stance, the guard depth, and in the guard stance keeps the hand ahead of the body.
        private Vector3 ShieldTarget(Arm arm, Vector3 eye, Quaternion frame, Vector3 local,
            float pitch, float yaw, float guardMix)
        {
            if (!WeaponHoldConfig.ShieldClearance.Value)
            {
                arm.ShieldShift = Vector3.zero;
                return local;
            }
            // A leaving shield keeps the last shift it had, so it fades out from where it was and
            // is not measured against the incoming item.
            if (!arm.Leaving)
            {
                arm.ShieldShift = Vector3.zero;
                RefreshShield(arm.Shield, arm.Hand.Bone, arm.Instance);
                if (arm.Shield.Valid && arm.Shield.Root != null)
                {
                    float below = Mathf.Lerp(WeaponHoldConfig.ShieldRestRimBelowEyes.Value,
                        WeaponHoldConfig.ShieldRimBelowEyes.Value, guardMix);
                    float down = Mathf.Clamp(WeaponHoldConfig.ShieldClearLookDown.Value, 0f, 89f);
                    // The sight pitch is capped at the look-down angle, so looking far down does
                    // not push the shield up through the view.
                    Quaternion sight = Quaternion.Euler(Mathf.Min(pitch, down), yaw, 0f);
                    float forward = Mathf.Clamp(WeaponHoldConfig.ShieldGuardMinForward.Value, 0f, 0.6f) * guardMix;
                    Vector3 shifted = ClearRim(arm, eye, frame, sight, local,
                        Mathf.Clamp(below, -30f, 60f), forward, out bool armShort);
                    // A shift that is not finite is dropped for the frame, leaving the shift at
                    // zero.
                    if (FeelMath.IsFinite(shifted)) arm.ShieldShift = shifted - local;
                    ShieldDrop = arm.ShieldShift.magnitude;
                    ShieldArmShort = armShort;
                    // The shield counts as placed once its hand has come in.
                    if (arm.Weight >= ShieldPlacedWeight) shieldFrame = Time.frameCount;
                }
            }
            return local + arm.ShieldShift;
        }

        // The hand target that keeps the shield's rim under the tilted sight line within the arm's reach, then
        // kept at least the given distance in front.
        private static Vector3 ClearRim(Arm arm, Vector3 eye, Quaternion frame, Quaternion sight, Vector3 local,
            float below, float minForward, out bool armShort)
        {
            Vector3 normal; float offset; Vector3 shoulder; float reach;
            return KeepInFront(ClearRimUnbounded(arm, eye, frame, sight, local, below,
                out armShort, out normal, out offset, out shoulder, out reach), local, shoulder, reach, normal, offset, minForward, ref armShort);
        }

        // Pushes a target that sits closer than `minForward` onto that depth, staying inside the reach sphere around
        // the shoulder and on the clear side of the rim plane, as near the wanted point as those allow.
        private static Vector3 KeepInFront(Vector3 target, Vector3 local, Vector3 shoulder, float reach,
            Vector3 normal, float offset, float minForward, ref bool armShort)
        {
            if (minForward <= 0f || target.z >= minForward) return target;
            // Example: with a reach of 0.6 and a depth of 0.36 in front of the shoulder, the
            // circle radius is 0.48. At a depth of 0.6 or more there is no slice, and the target
            // is kept unchanged.
            float depth = minForward - shoulder.z;
            if (depth * depth >= reach * reach) return target;

            float radius = Mathf.Sqrt(reach * reach - depth * depth);
            Vector2 center = new Vector2(shoulder.x, shoulder.y);
            Vector2 lineNormal = new Vector2(normal.x, normal.y);
            float lineOffset = offset - minForward * normal.z;
            Vector2 wanted = new Vector2(local.x, local.y);
            float normalSq = lineNormal.sqrMagnitude;

            // A rim normal with no sideways or vertical part makes the plane parallel to the
            // slice. Only the reach circle then binds.
            if (normalSq < 1e-8f)
            {
                Vector2 clamped = Vector2.ClampMagnitude(wanted - center, radius);
                return new Vector3(center.x + clamped.x, center.y + clamped.y, minForward);
            }

            Vector2 point = wanted;
            float excess = Vector2.Dot(point, lineNormal) - lineOffset;
            // The wanted point is first projected onto the clear side of the line and kept if it
            // also lies inside the circle.
            if (excess > 0f) point -= lineNormal * (excess / normalSq);
            if ((point - center).sqrMagnitude <= radius * radius)
                return new Vector3(point.x, point.y, minForward);

            // Failing that, the nearest point on the circle is used, if it is on the clear side.
            if ((wanted - center).sqrMagnitude > radius * radius)
            {
                Vector2 edge = center + (wanted - center).normalized * radius;
                if (Vector2.Dot(edge, lineNormal) <= lineOffset)
                    return new Vector3(edge.x, edge.y, minForward);
            }

            float normalLength = Mathf.Sqrt(normalSq);
            Vector2 unit = lineNormal / normalLength;
            float distance = (Vector2.Dot(center, lineNormal) - lineOffset) / normalLength;
            // The whole circle lies on the wrong side of the line, so the arm is too short. The
            // circle point nearest the line is the best it can do.
            if (distance >= radius)
            {
                armShort = true;
                Vector2 nearest = center - unit * radius;
                return new Vector3(nearest.x, nearest.y, minForward);
            }

            Vector2 foot = center - unit * distance;
            Vector2 along = new Vector2(-unit.y, unit.x);
            float half = Mathf.Sqrt(Mathf.Max(0f, radius * radius - distance * distance));
            Vector2 first = foot + along * half;
            Vector2 second = foot - along * half;
            // Otherwise, of the two points where the line crosses the circle, the one nearer the
            // wanted point is picked.
            Vector2 chosen = (first - wanted).sqrMagnitude <= (second - wanted).sqrMagnitude ? first : second;
            return new Vector3(chosen.x, chosen.y, minForward);
        }

        // Measures the shield's highest corner along the tilted sight's up direction and moves the target onto
        // the plane that keeps it there, inside the arm's reach. Hands back the plane and the reach sphere, all in
        // the hold frame.
        private static Vector3 ClearRimUnbounded(Arm arm, Vector3 eye, Quaternion frame, Quaternion sight, Vector3 local,
            float below, out bool armShort, out Vector3 normal, out float offset, out Vector3 shoulder, out float reach)
        {
            armShort = false;
            float angle = below * Mathf.Deg2Rad;
            // The lift is the sight's up direction tilted toward forward by the below angle. A rim
            // at zero height along it lies on a line that far under the eye line.
            Vector3 lift = sight * new Vector3(0f, Mathf.Cos(angle), Mathf.Sin(angle));

            ShieldShape shape = arm.Shield;
            Matrix4x4 toWorld = shape.Root.localToWorldMatrix;
            Vector3 min = shape.Min;
            Vector3 max = shape.Max;
            float rim = float.NegativeInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y,
                    (corner & 4) == 0 ? min.z : max.z);
                // The corner heights are taken from the animation's hand. They stay valid after
                // the hand moves as long as the hand's turn relative to the shield barely changes,
                // since the shield rides on the hand.
                float height = Vector3.Dot(toWorld.MultiplyPoint3x4(point) - arm.AnimHand, lift);
                if (height > rim) rim = height;
            }

            Quaternion toFrame = Quaternion.Inverse(frame);
            normal = toFrame * lift;
            // With the target in eye-relative frame space, dot(target, normal) ≤ −rim puts the
            // highest corner at or below the tilted line.
            offset = -rim;
            Vector3 upperPosition = arm.Upper.Bone.position;
            Vector3 lowerPosition = arm.Lower.Bone.position;
            // The reach comes from the animated bone spans, scaled by the same max reach factor
            // that Solve uses, so a target kept inside it is one Solve can reach.
            reach = Mathf.Clamp(WeaponHoldConfig.MaxReach.Value, 0.5f, 0.999f)
                * (Vector3.Distance(upperPosition, lowerPosition) + Vector3.Distance(lowerPosition, arm.AnimHand));
            shoulder = toFrame * (upperPosition - eye);

            float excess = Vector3.Dot(local, normal) - offset;
            Vector3 onPlane = excess > 0f ? local - normal * excess : local;
            // The cheapest fix is tried first: lowering the target straight along the normal, if
            // that stays within reach.
            if ((onPlane - shoulder).sqrMagnitude <= reach * reach) return onPlane;

            Vector3 toLocal = local - shoulder;
            float distance = toLocal.magnitude;
            // Next, pulling the target back to the sphere along the shoulder line, if that already
            // clears the rim.
            if (distance > reach)
            {
                Vector3 edge = shoulder + toLocal * (reach / distance);
                if (Vector3.Dot(edge, normal) <= offset) return edge;
            }

            float shoulderHeight = Vector3.Dot(shoulder, normal) - offset;
            // If even the sphere's lowest point along the normal cannot clear the rim, the target
            // goes as low as the arm reaches and the arm is flagged short.
            if (shoulderHeight >= reach)
            {
                armShort = true;
                return shoulder - normal * reach;
            }

            Vector3 foot = shoulder - normal * shoulderHeight;
            Vector3 spread = Vector3.ProjectOnPlane(local - foot, normal);
            float radius = Mathf.Sqrt(reach * reach - shoulderHeight * shoulderHeight);
            // Otherwise the target lands on the circle where the plane cuts the sphere, on the
            // wanted point's side. A wanted point straight over the foot uses the foot itself.
            return spread.sqrMagnitude > 1e-10f ? foot + spread.normalized * radius : foot;
        }

        // Measures a shield once per item, in the item's own space.
        private static void RefreshShield(ShieldShape shape, Transform hand, GameObject instance)
        {
            // The measurement is cached by instance reference, so a new item is measured once and
            // a null item is not measured again.
            if (ReferenceEquals(shape.Instance, instance)) return;
            shape.Reset();
            shape.Instance = instance;
            if (instance == null || hand == null) return;
            Transform root = instance.transform;
            // Only an item parented under this hand is measured. Anything else leaves the shape
            // invalid, and no clearance is applied.
            if (!root.IsChildOf(hand)) return;
            if (!MeasureBounds(root, out Bounds bounds)) return;

            shape.Root = root;
            shape.Min = bounds.min;
            shape.Max = bounds.max;
            shape.Valid = true;
            Plugin.Verbose("Weapon hold: shield " + instance.name + " bounds " + bounds.size.x.ToString("0.00")
                + " x " + bounds.size.y.ToString("0.00") + " x " + bounds.size.z.ToString("0.00")
                + ", top " + bounds.max.z.ToString("0.00") + " over the grip (item space).");
        }

        // Where the animation put this arm's hand before anything here moved it.
        private static void Capture(Arm arm)
        {
            if (!arm.Valid) return;
            arm.AnimHand = arm.Hand.Bone.position;
            arm.AnimHandRotation = arm.Hand.Bone.rotation;
            // The animated shoulder-to-hand distance lets Solve avoid pulling in an arm the
            // animation already stretched past the reach cap.
            arm.AnimReach = Vector3.Distance(arm.Upper.Bone.position, arm.AnimHand);
        }

        // Plants the hand at the target around the eyes and, for an aimed item, turns it so the item runs along
        // the aim direction.
        private static void SolveHand(Arm arm, Vector3 eye, Vector3 local, Quaternion frame, Vector3 axisInHand, bool aimable)
        {
            float weight = arm.Weight;
            // At weight 0 the target is the animation's own hand, so the pose solves back to the
            // animation.
            Vector3 target = Vector3.Lerp(arm.AnimHand, eye + frame * local, weight);
            Solve(arm, target, frame * Pole(arm.Side), weight);

            Quaternion rotation = arm.AnimHandRotation;
            if (arm.Mode == Mode.Aimed && aimable)
            {
                Quaternion current = arm.Hand.Bone.rotation;
                Vector3 aim = frame * AimDirection(arm.Aim, arm.Side, local, ItemLength(arm.Axis));
                // The turn is the shortest one that carries the item's current axis onto the aim.
                // Roll about the axis is left as the hand has it.
                Quaternion aimed = Quaternion.FromToRotation(current * axisInHand, aim) * current;
                rotation = Quaternion.Slerp(arm.AnimHandRotation, aimed, weight);
            }
            arm.Hand.SetRotation(rotation);
        }

        // Keeps the supporting hand where the animation had it relative to the leading hand.
        private static void FollowGrip(Arm support, Arm lead, Vector3 gripOffset, Quaternion gripRotation, Quaternion frame)
        {
            float weight = support.Weight;
            // Example: with the support at 0.3 and the lead at 0.6, follow is 0.5, so the
            // supporting hand keeps pace with the leading hand's fade instead of arriving early.
            float follow = lead.Weight > 0.001f ? Mathf.Clamp01(weight / lead.Weight) : 1f;
            Quaternion leadRotation = lead.Hand.Bone.rotation;
            Vector3 target = Vector3.Lerp(support.AnimHand, lead.Hand.Bone.position + leadRotation * gripOffset, follow);
            Solve(support, target, frame * Pole(support.Side), weight);
            support.Hand.SetRotation(Quaternion.Slerp(support.AnimHandRotation, leadRotation * gripRotation, follow));
        }

        // The way the elbow points: down and out to the arm's side.
        private static Vector3 Pole(float side)
        {
            return new Vector3(side * Mathf.Max(0f, WeaponHoldConfig.ElbowOutward.Value), -1f, 0f);
        }

        // Two bone reach toward the target: bends the elbow about its own hinge to the needed distance, swings the
        // upper arm onto the target and turns the elbow toward the pole.
        private static void Solve(Arm arm, Vector3 target, Vector3 pole, float w)
        {
            Transform upper = arm.Upper.Bone;
            Transform lower = arm.Lower.Bone;
            Transform hand = arm.Hand.Bone;
            Vector3 shoulder = upper.position;
            Vector3 elbow = lower.position;
            Vector3 wrist = hand.position;
            Vector3 upperSpan = elbow - shoulder;
            Vector3 lowerSpan = wrist - elbow;
            float upperLength = upperSpan.magnitude;
            float lowerLength = lowerSpan.magnitude;
            if (upperLength < 0.0001f || lowerLength < 0.0001f) return;

            Vector3 toTarget = target - shoulder;
            float distance = toTarget.magnitude;
            if (distance < 0.0001f) return;
            Vector3 direction = toTarget / distance;

            float full = upperLength + lowerLength;
            float maxReach = Mathf.Clamp(WeaponHoldConfig.MaxReach.Value, 0.5f, 0.999f) * full;
            // Stretching past the cap is allowed when the animation already did so, and only as
            // far as the weight lets it go: at w = 0 the animated reach stands. It stays just
            // under full length so the acos below stays defined.
            if (arm.AnimReach > maxReach)
                maxReach = Mathf.Lerp(Mathf.Min(arm.AnimReach, full * 0.9999f), maxReach, w);
            // Distances shorter than the difference of the bones' lengths cannot be reached, so
            // the target is clamped to the band the two bones span.
            float minReach = Mathf.Abs(upperLength - lowerLength) + 0.001f;
            distance = Mathf.Clamp(distance, minReach, Mathf.Max(minReach, maxReach));

            Vector3 bend = Vector3.ProjectOnPlane(pole, direction);
            // When the pole lies along the reach direction it gives no plane, so down is tried
            // instead. If both fail, the arm is left as animated.
            if (bend.sqrMagnitude < 1e-10f) bend = Vector3.ProjectOnPlane(Vector3.down, direction);
            if (bend.sqrMagnitude < 1e-10f) return;
            bend.Normalize();

            Vector3 current = Vector3.ProjectOnPlane(upperSpan, direction);
            current = current.sqrMagnitude > 1e-10f ? current.normalized : bend;
            Vector3 elbowWay = Vector3.Slerp(current, bend, w);
            if (!FeelMath.IsFinite(elbowWay) || elbowWay.sqrMagnitude < 1e-8f) elbowWay = bend;
            elbowWay.Normalize();

            Vector3 hinge = Vector3.Cross(upperSpan, lowerSpan);
            // The hinge is trusted only when the elbow bends enough. The threshold is the squared
            // cross-product length at a bend sine of HingeMinSine.
            if (hinge.sqrMagnitude > HingeMinSine * HingeMinSine * upperLength * upperLength * lowerLength * lowerLength)
            {
                hinge.Normalize();
                // The hinge is stored in upper-arm space, so a nearly straight arm in a later
                // frame reuses the last real bend axis instead of a guessed one.
                arm.HingeInUpper = Quaternion.Inverse(upper.rotation) * hinge;
                arm.HingeKnown = true;
            }
            else if (arm.HingeKnown)
            {
                hinge = upper.rotation * arm.HingeInUpper;
            }
            else
            {
                hinge = Vector3.Cross(elbowWay, upperSpan);
                if (hinge.sqrMagnitude < 1e-10f) return;
                hinge.Normalize();
            }

            // Example: with both bones 0.3 long, the joint angle is 60° at a distance of 0.3 and
            // 180° at 0.6. The lower bone turns by the difference between the current and the
            // wanted angle.
            float bendAngle = InteriorAngle(upperLength, lowerLength, (wrist - shoulder).magnitude)
                - InteriorAngle(upperLength, lowerLength, distance);
            if (Mathf.Abs(bendAngle) > 0.0001f) arm.Lower.Rotate(Quaternion.AngleAxis(bendAngle, hinge));

            // The wrist is re-read after the elbow turn, because the swing must carry the new
            // wrist onto the target direction.
            wrist = hand.position;
            arm.Upper.Rotate(Quaternion.FromToRotation(wrist - shoulder, direction));

            elbow = lower.position;
            Vector3 elbowNow = Vector3.ProjectOnPlane(elbow - shoulder, direction);
            if (elbowNow.sqrMagnitude > 1e-10f)
            {
                // This is the signed angle from the elbow's current direction to the wanted one,
                // about the reach line. The hand stays on that line while the elbow swings.
                float twist = Mathf.Atan2(Vector3.Dot(direction, Vector3.Cross(elbowNow, elbowWay)),
                    Vector3.Dot(elbowNow, elbowWay)) * Mathf.Rad2Deg;
                if (Mathf.Abs(twist) > 0.0001f) arm.Upper.Rotate(Quaternion.AngleAxis(twist, direction));
            }
        }

        // The angle at the joint between two bones whose far ends are `distance` apart, in degrees.
        private static float InteriorAngle(float l1, float l2, float distance)
        {
            return Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - distance * distance) / (2f * l1 * l2), -1f, 1f)) * Mathf.Rad2Deg;
        }

        // The bounds of every visible mesh under the root, in the root's own space.
        private static bool MeasureBounds(Transform root, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            ScratchRenderers.Clear();
            // Only active renderers are gathered. The shared list is cleared before and after, so
            // it holds no renderer between calls.
            root.GetComponentsInChildren(false, ScratchRenderers);
            for (int i = 0; i < ScratchRenderers.Count; i++)
            {
                Renderer renderer = ScratchRenderers[i];
                Mesh mesh = null;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    mesh = skinned.sharedMesh;
                }
                else if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                if (mesh == null) continue;

                Matrix4x4 toLocal = toRoot * renderer.transform.localToWorldMatrix;
                Vector3 min = mesh.bounds.min;
                Vector3 max = mesh.bounds.max;
                // All eight corners of each mesh's own box are carried into root space, which
                // keeps the result correct for rotated child meshes.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y,
                        (corner & 4) == 0 ? min.z : max.z);
                    Vector3 inRoot = toLocal.MultiplyPoint3x4(point);
                    if (!found)
                    {
                        bounds = new Bounds(inRoot, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(inRoot);
                    }
                }
            }
            ScratchRenderers.Clear();
            return found;
        }

        // Measures an item's long axis once per item: the longest side of its bounds, pointing away from the hand.
        private static void RefreshAxis(ItemAxis axis, Transform hand, GameObject instance)
        {
            if (ReferenceEquals(axis.Instance, instance)) return;
            axis.Reset();
            axis.Instance = instance;
            if (instance == null || hand == null) return;
            Transform root = instance.transform;
            if (!root.IsChildOf(hand)) return;
            if (!MeasureBounds(root, out Bounds bounds)) return;

            Vector3 size = bounds.size;
            // On a tie, x is preferred over y and z, and y over z.
            int longest = size.x >= size.y ? (size.x >= size.z ? 0 : 2) : (size.y >= size.z ? 1 : 2);
            float length = size[longest];
            float side = Mathf.Max(size[(longest + 1) % 3], size[(longest + 2) % 3]);
            if (length < 1e-5f) return;
            // Example: a 0.9 long item with a widest side of 0.1 has an elongation of 9. A
            // zero-width item counts as 100.
            axis.Elongation = side > 1e-6f ? length / side : 100f;

            // The grip is the hand bone's position in item space, and the tip is taken as the end
            // of the longest side lying beyond the box center, away from the grip.
            Vector3 grip = root.parent != null ? root.InverseTransformPoint(root.parent.position) : Vector3.zero;
            float sign = bounds.center[longest] - grip[longest] < 0f ? -1f : 1f;
            Vector3 local = Vector3.zero;
            local[longest] = sign;
            Vector3 inHand = Quaternion.Inverse(hand.rotation) * root.TransformDirection(local);
            // A scaled item may give an unnormalised direction. Only a degenerate one is rejected,
            // and the rest are normalised.
            if (!FeelMath.IsFinite(inHand) || inHand.sqrMagnitude < 0.5f) return;

            axis.InHand = inHand.normalized;
            float reach = sign > 0f ? bounds.max[longest] - grip[longest] : grip[longest] - bounds.min[longest];
            // The reach is kept in item space, so ItemLength can re-apply the item's current scale
            // each frame.
            axis.ReachLocal = local * Mathf.Max(0f, reach);
            axis.Root = root;
            axis.Length = root.TransformVector(axis.ReachLocal).magnitude;
            axis.Valid = true;
            Plugin.Verbose("Weapon hold: " + instance.name + " long axis " + "xyz"[longest] + ", elongation "
                + axis.Elongation.ToString("0.00") + ", reach " + axis.Length.ToString("0.00") + " m.");
        }

        // The item's handle-to-tip length with its current scale.
        private static float ItemLength(ItemAxis axis)
        {
            if (axis.Valid && axis.Root != null)
                axis.Length = axis.Root.TransformVector(axis.ReachLocal).magnitude;
            return axis.Length;
        }
    }
}
