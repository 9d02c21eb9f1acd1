using BepInEx.Configuration;
using UnityEngine;

namespace VikingEyes
{
    // The per-weapon combat tuning: a wind-up pose against the weapon's
    // shape, a contact kick in the swing's own plane, and a throw release.
    internal enum KickStyle
    {
        /// <summary>
        /// Swing and Thrust are the melee styles that Melee accepts.
        /// </summary>
        Swing,
        // The kick runs along the weapon's line (a spear thrust).
        Thrust,
        // A ranged weapon: its release reads as recoil.
        Ranged,
        // The weapon has no combat feel of its own.
        None
    }

    internal enum WeaponClass
    {
        Light,
        Medium,
        Heavy
    }

    // A projectile's release reaction reads as camera recoil ("recoil") or a body pull back from the throw's direction ("pull").
    internal enum ReleaseStyle
    {
        Recoil,
        Pull
    }

    internal sealed class WeaponProfile
    {
        public readonly string Name;
        public readonly WeaponClass Class;
        public readonly KickStyle Style;
        public readonly ConfigEntry<float> Kick;        // non-null only where the tuning has a kick degrees setting
        public readonly ConfigEntry<float> Windup;      // null for weapons with no wind-up pose
        /// <summary>
        /// Axis order is pitch, yaw, roll; OnWindup flips the yaw and roll by the swing side and
        /// also negates roll.
        /// </summary>
        public readonly Vector3 WindupShape;            // look space at full share, mirrored per swing side. Zero for none.
        public readonly bool WindupLifts;               // the weapon's share also raises the hand (metres)
        public readonly bool GroundShake;               // the weapon carries a ground shake
        public readonly bool HoldViewInSpins;           // a spin's view frame holds through the chain instead of shaking with it

        /// <summary>
        /// Only ranged profiles and the spear set these, through the second constructor or an
        /// object initializer; melee profiles leave them null.
        /// </summary>
        public ConfigEntry<float> Release;              // non-null only where the projectile's release has a degrees setting
        public ReleaseStyle ReleaseStyle;               // the emit hook's kind and detail, set where the setting is set
        public string ReleaseDetail;

        public WeaponProfile(string name, WeaponClass weaponClass, KickStyle style, ConfigEntry<float> kick,
            ConfigEntry<float> windup, Vector3 windupShape, bool windupLifts, bool groundShake, bool holdViewInSpins)
        {
            Name = name;
            Class = weaponClass;
            Style = style;
            Kick = kick;
            Windup = windup;
            WindupShape = windupShape;
            WindupLifts = windupLifts;
            GroundShake = groundShake;
            HoldViewInSpins = holdViewInSpins;
        }

        /// <summary>
        /// Ranged profiles have no kick, wind-up or shape, so ContactKick and WindupDegrees return
        /// zero for them.
        /// </summary>
        public WeaponProfile(string name, ConfigEntry<float> release, ReleaseStyle releaseStyle, string releaseDetail)
        {
            Name = name;
            Class = WeaponClass.Medium;
            Style = KickStyle.Ranged;
            Release = release;
            ReleaseStyle = releaseStyle;
            ReleaseDetail = releaseDetail;
        }

        public bool Melee => Style == KickStyle.Swing || Style == KickStyle.Thrust;

        // The contact kick: the weapon's degrees scaled by its class setting against that setting's default.
        public float ContactKick()
        {
            if (Kick == null) return 0f;
            ConfigEntry<float> entry = ClassEntry(Class);
            // With a class default of 2 and a current value of 3, a weapon kick of 4 becomes 6
            // degrees. A default at or near zero leaves the weapon kick unscaled.
            float preset = (float)entry.DefaultValue;
            float ratio = preset > 0.0001f ? Mathf.Max(0f, entry.Value) / preset : 1f;
            return Mathf.Max(0f, Kick.Value) * ratio;
        }

        // The full-share wind-up degrees.
        public float WindupDegrees()
        {
            return Windup == null ? 0f : Mathf.Max(0f, Windup.Value);
        }

        public float HitstopScale()
        {
            switch (Class)
            {
                case WeaponClass.Light: return Mathf.Max(0f, CombatConfig.HitstopLightScale.Value);
                case WeaponClass.Heavy: return Mathf.Max(0f, CombatConfig.HitstopHeavyScale.Value);
                // Medium weapons always freeze for the plain hit stop length.
                default: return 1f;
            }
        }

        private static ConfigEntry<float> ClassEntry(WeaponClass weaponClass)
        {
            switch (weaponClass)
            {
                case WeaponClass.Light: return CombatConfig.MeleeKickLight;
                case WeaponClass.Heavy: return CombatConfig.MeleeKickHeavy;
                default: return CombatConfig.MeleeKickMedium;
            }
        }
    }

    internal static class WeaponProfiles
    {
        public static WeaponProfile Knife, Sword, Greatsword, Axe, Battleaxe, Club, Sledge, Atgeir, Spear, Fists, Pickaxe, Other;
        public static WeaponProfile Crossbow, Staff, Bow, None;

        public static void Build()
        {
            // The chop shapes are pure pitch, so side mirroring leaves them unchanged.
            Vector3 none = Vector3.zero;
            Vector3 chopLeft = new Vector3(1f, 0f, 0f);
            Vector3 chopRight = new Vector3(-1f, 0f, 0f);

            Knife = new WeaponProfile("knife", WeaponClass.Light, KickStyle.Swing, CombatConfig.KickKnife, null, none, false, false, false);
            Sword = new WeaponProfile("sword", WeaponClass.Medium, KickStyle.Swing, CombatConfig.KickSword, CombatConfig.WindupSword, chopLeft, false, false, false);
            Greatsword = new WeaponProfile("greatsword", WeaponClass.Heavy, KickStyle.Swing, CombatConfig.KickGreatsword, CombatConfig.WindupGreatsword,
                new Vector3(0.85f, 0f, 0.5f), false, false, false);
            Axe = new WeaponProfile("axe", WeaponClass.Medium, KickStyle.Swing, CombatConfig.KickAxe, CombatConfig.WindupAxe, chopRight, false, false, false);
            Battleaxe = new WeaponProfile("battleaxe", WeaponClass.Heavy, KickStyle.Swing, CombatConfig.KickBattleaxe, CombatConfig.WindupBattleaxe,
                new Vector3(-0.6f, -0.5f, -0.6f), false, false, false);
            Club = new WeaponProfile("club", WeaponClass.Medium, KickStyle.Swing, CombatConfig.KickClub, CombatConfig.WindupClub, chopRight, false, false, false);
            // The sledge lifts the hand with its wind-up and carries a ground shake.
            Sledge = new WeaponProfile("sledge", WeaponClass.Heavy, KickStyle.Swing, CombatConfig.KickSledge, CombatConfig.WindupSledge, chopRight, true, true, false);
            Atgeir = new WeaponProfile("atgeir", WeaponClass.Medium, KickStyle.Swing, CombatConfig.KickAtgeir, CombatConfig.WindupAtgeir,
                new Vector3(0f, -1f, 0f), false, false, true);
            // Spears have no wind-up pose; their throw release reads as a pull back.
            Spear = new WeaponProfile("spear", WeaponClass.Medium, KickStyle.Thrust, CombatConfig.KickSpear, null, none, false, false, false)
            {
                Release = CombatConfig.SpearThrowPull,
                ReleaseStyle = ReleaseStyle.Pull,
                ReleaseDetail = "spear throw"
            };
            Fists = new WeaponProfile("fists", WeaponClass.Light, KickStyle.Swing, CombatConfig.KickFists, null, none, false, false, false);
            Pickaxe = new WeaponProfile("pickaxe", WeaponClass.Medium, KickStyle.Swing, CombatConfig.KickPickaxe, CombatConfig.WindupPickaxe, chopRight, true, false, false);
            Other = new WeaponProfile("weapon", WeaponClass.Medium, KickStyle.Swing, CombatConfig.KickOther, null, none, false, false, false);
            Crossbow = new WeaponProfile("crossbow", CombatConfig.CrossbowRecoil, ReleaseStyle.Recoil, "crossbow recoil");
            Staff = new WeaponProfile("staff", CombatConfig.StaffRecoil, ReleaseStyle.Recoil, "staff recoil");
            Bow = new WeaponProfile("bow", CombatConfig.BowReleaseKick, ReleaseStyle.Recoil, "bow release");
            None = new WeaponProfile("none", WeaponClass.Medium, KickStyle.None, null, null, none, false, false, false);
        }

        public static WeaponProfile For(ItemDrop.ItemData weapon)
        {
            // Missing item data maps to the inert profile, whose Style is None.
            if (weapon == null || weapon.m_shared == null) return None;
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            ItemDrop.ItemData.AnimationState state = weapon.m_shared.m_animationState;
            switch (skill)
            {
                case Skills.SkillType.Swords: return state == ItemDrop.ItemData.AnimationState.Greatsword ? Greatsword : Sword;
                case Skills.SkillType.Axes:
                // Wood-cutting tools share the axe mapping.
                case Skills.SkillType.WoodCutting: return state == ItemDrop.ItemData.AnimationState.TwoHandedAxe ? Battleaxe : Axe;
                case Skills.SkillType.Clubs: return state == ItemDrop.ItemData.AnimationState.TwoHandedClub ? Sledge : Club;
                case Skills.SkillType.Knives: return Knife;
                case Skills.SkillType.Polearms: return Atgeir;
                case Skills.SkillType.Spears: return Spear;
                case Skills.SkillType.Pickaxes: return Pickaxe;
                case Skills.SkillType.Unarmed: return Fists;
                case Skills.SkillType.Bows: return Bow;
                case Skills.SkillType.Crossbows: return Crossbow;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return Staff;
                default:
                    // Any other skill reads by animation state.
                    switch (state)
                    {
                        case ItemDrop.ItemData.AnimationState.TwoHandedAxe: return Battleaxe;
                        case ItemDrop.ItemData.AnimationState.Greatsword: return Greatsword;
                        case ItemDrop.ItemData.AnimationState.DualAxes: return Axe;
                        case ItemDrop.ItemData.AnimationState.Knives: return Knife;
                        case ItemDrop.ItemData.AnimationState.Atgeir: return Atgeir;
                        case ItemDrop.ItemData.AnimationState.Crossbow: return Crossbow;
                        case ItemDrop.ItemData.AnimationState.Bow: return Bow;
                        case ItemDrop.ItemData.AnimationState.Staves: return Staff;
                        case ItemDrop.ItemData.AnimationState.FishingRod: return None;
                        default: return Other;
                    }
            }
        }
    }
}
