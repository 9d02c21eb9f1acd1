/*
 * Enums and plain value records that the other files share: camera view contexts, feel event
 * kinds, presets, hit materials and postures, plus one record per footstep and one per attack
 * swing. None of these types has behaviour of its own; other code fills them in and reads them.
 */
using UnityEngine;

namespace VikingEyes
{
    /// <summary>The view context the camera is in.</summary>
    internal enum ViewContext
    {
        None,
        Exploring,
        Building,
        Helm,
        Emote,
        Seated,
        Bed,
        Dead,
        Cutscene,
        Requested,
        Climbing
    }

    /// <summary>Kinds of feel event.</summary>
    public enum FeelEventType
    {
        FootPlanted, Jumped, Landed, AttackWindup, AttackHit, AttackMissed, Blocked, Parried,
        HitTaken, Staggered, Dodged, StatusChanged, Breath, ViewChanged, Impulse, Trauma, Blink, External
    }

    /// <summary>Named sets of feel settings.</summary>
    public enum FeelPreset
    {
        Custom, Comfort, Natural, Cinematic, Trailer
    }

    /// <summary>What a hit struck.</summary>
    internal enum HitMaterial
    {
        Earth, Wood, Stone, Ore, Metal, Flesh
    }

    /// <summary>Body postures.</summary>
    internal enum Posture
    {
        Standing, Crouching, Swimming, Attached, Bed, Dodging, Climbing
    }

    /// <summary>One footstep.</summary>
    internal struct StepInfo
    {
        public FootStep.MotionType Motion;
        public FootStep.GroundMaterial Material;
        /// <summary>
        /// A negative value prints as a left foot ('L') in the debug readout; zero or positive
        /// prints as right ('R').
        /// </summary>
        public float Side;
        /// <summary>
        /// Compared against Time.time in the debug readout to show how many seconds ago the step
        /// was.
        /// </summary>
        public float Time;
    }

    /// <summary>One attack swing.</summary>
    internal struct SwingInfo
    {
        public WeaponProfile Profile;
        public Attack.AttackType AttackType;
        public int ChainLevel;
        public bool Secondary;
        public bool Spin;
        public float Side;
        public HitMaterial Material;
        public float Time;
    }
}
