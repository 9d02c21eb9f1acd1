using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    internal static class WeaponHoldConfig
    {
        /// <summary>
        /// Each key is stored under this section name, so changing it moves every setting below to
        /// a new section, where each starts again from its default.
        /// </summary>
        private const string Section = "8 - Weapon in view";

        public static ConfigEntry<float> HoldPitchFollow;                   // share of look pitch the hold follows (rest stays out of view)
        public static ConfigEntry<float> RightHandX, RightHandY, RightHandZ; // weapon hand target, metres: right of / below / in front of eyes
        public static ConfigEntry<float> LeftHandX, LeftHandY, LeftHandZ;    // shield (left-hand staff) hand target, eyes frame
        public static ConfigEntry<bool> BlockGuard;                          // raise the shield into view while blocking
        public static ConfigEntry<float> GuardX, GuardY, GuardZ;             // shield hand target while blocking, below the crosshair
        public static ConfigEntry<float> GuardInHz, GuardOutHz;              // raise / lower the shield
        public static ConfigEntry<bool> ShieldClearance;                     // a shield's rim stays below the crosshair in all poses
        public static ConfigEntry<float> ShieldRestRimBelowEyes;             // resting rim clearance, degrees below the eye line
        public static ConfigEntry<float> ShieldRimBelowEyes;                 // raised-in-guard rim clearance, degrees below the eye line
        public static ConfigEntry<float> ShieldClearLookDown;                // clear the rim only while looking down at most this far, degrees
        public static ConfigEntry<float> ShieldGuardMinForward;              // metres in front of the eyes while blocking, at least
        public static ConfigEntry<float> TorchX, TorchY, TorchZ;             // torch hand target, eyes frame (mirrored in x for the off hand)
        public static ConfigEntry<float> WeaponAimUp;                        // one-handed weapons and staffs: degrees raised upright
        public static ConfigEntry<float> WeaponAimInward;                    // ... and leaned across the body
        public static ConfigEntry<float> TwoHandAimUp;                       // two-handed weapons: degrees raised upright
        public static ConfigEntry<float> TwoHandAimInward;                   // ... and leaned across the body (negative: out to the right, off the crosshair)
        public static ConfigEntry<float> TwoHandGripSpread;                  // keep the second-hand grip only while the hands are at most this far apart
        public static ConfigEntry<float> ToolAimUp, ToolAimInward;           // tools (pickaxe, fishing rod): degrees raised upright; lean
        public static ConfigEntry<float> TorchAimUp, TorchAimInward;         // torch flame end: up from forward; lean (negative out to the side)
        public static ConfigEntry<float> AimTipBelowEyes;                    // long items rise no higher than this below eye level
        public static ConfigEntry<float> AimMinElongation;                   // longest-side : next-side ratio below which an item keeps its own orientation
        public static ConfigEntry<float> ElbowOutward;                       // elbow direction for the hold: outward per unit down
        public static ConfigEntry<float> MaxReach;                           // share of the arm's length the hold may reach
        public static ConfigEntry<float> HoldOutHz, HoldInHz;                // attack start / return
        public static ConfigEntry<float> HoldReturnDelay;                    // seconds after an attack's pose before returning
        public static ConfigEntry<float> HoldWhileRunning;                   // hold strength while sprinting
        public static ConfigEntry<bool> HoldUnarmed;                         // also raise bare fists into view
        public static ConfigEntry<bool> ReadyPoseMigrated;                   // one-time ReadyPose default migration for the new hold

        /// <summary>
        /// Bind assigns every public entry, and each one is null until it runs, so it must run
        /// before anything reads these fields. Keys and the section name are the stored config
        /// keys: renaming one makes a new entry at its default and leaves the old value behind.
        /// </summary>
        public static void Bind()
        {
            // 0 keeps the hold fixed regardless of pitch and 1 follows the look fully. The default
            // 0.6 follows 60% of the pitch, so a 30° downward look lowers the hold by only 18° and
            // the weapon rises 12° into view.
            HoldPitchFollow = F("HoldPitchFollow", 0.6f, "Share of your look pitch the hold follows; the rest lets the weapon rise into view as you look down and sink as you look up.", 0f, 1f);
            RightHandX = F("RightHandX", 0.2f, "Weapon hand target, metres to the right of the eyes.", 0f, 0.45f);
            RightHandY = F("RightHandY", -0.27f, "Weapon hand target, metres below the eyes (negative). Short blades (knives) need it this high to show above the bottom of the view.", -0.6f, -0.05f);
            RightHandZ = F("RightHandZ", 0.45f, "Weapon hand target, metres in front of the eyes.", 0.15f, 0.7f);
            // LeftHandX runs from -0.45 to 0, so the shield hand can never cross to the right of
            // the eyes. GuardX reaches 0.1, so only the guard pose may cross slightly past the
            // middle.
            LeftHandX = F("LeftHandX", -0.36f, "Shield (and left-hand staff) hand target, metres to the right of the eyes (negative = left).", -0.45f, 0f);
            LeftHandY = F("LeftHandY", -0.48f, "Shield (and left-hand staff) hand target, metres below the eyes (negative).", -0.6f, -0.05f);
            LeftHandZ = F("LeftHandZ", 0.34f, "Shield (and left-hand staff) hand target, metres in front of the eyes. A shield is held by its middle, so it sits low and wide: only its rim shows at the lower left.", 0.15f, 0.7f);
            BlockGuard = VeConfig.BindEntry(Section, "BlockGuard", true, "Blocking with a shield raises it into view, its rim below the crosshair, instead of leaving it at the chest where the block animation holds it (out of view in first person).");
            GuardX = F("GuardX", -0.22f, "Shield hand target while blocking (BlockGuard), metres to the right of the eyes (negative = left).", -0.45f, 0.1f);
            GuardY = F("GuardY", -0.42f, "Shield hand target while blocking, metres below the eyes (negative). The hand holds the shield by its middle, so the rim sits about one shield radius higher: just below the crosshair, so you look over it.", -0.6f, -0.05f);
            GuardZ = F("GuardZ", 0.4f, "Shield hand target while blocking, metres in front of the eyes.", 0.15f, 0.7f);
            GuardInHz = F("GuardInHz", 14f, "How fast the shield comes up into the guard when you block (critically damped spring frequency).", 2f, 30f);
            GuardOutHz = F("GuardOutHz", 6f, "How fast the shield lowers out of the guard when you stop blocking.", 1f, 30f);
            ShieldClearance = VeConfig.BindEntry(Section, "ShieldClearance", true, "Hold every shield low enough that you look over it: its top rim stays under your line of sight (ShieldRestRimBelowEyes, ShieldRimBelowEyes), measured from the shield's own size, so a tower shield sits lower and closer instead of covering the view. As far as the arm reaches; past that the rim stops as low as it can.");
            // These two clearances differ in range, -10..30 at rest and -10..20 in guard. A
            // negative value puts the rim above the line of sight, which turns the clearance into
            // an allowed overlap.
            ShieldRestRimBelowEyes = F("ShieldRestRimBelowEyes", 10f, "Shield at rest: its top rim stays at least this many degrees below your line of sight (ShieldClearance). Round shields already sit about this low; taller ones are held lower.", -10f, 30f);
            ShieldRimBelowEyes = F("ShieldRimBelowEyes", 3f, "Shield raised in the guard (BlockGuard): its top rim stays at least this many degrees below your line of sight, so you look over it; tower shields are held lower than round ones. Negative lets the rim rise above.", -10f, 20f);
            // The range ends at 89 rather than 90, so the value always stays short of looking
            // straight down.
            ShieldClearLookDown = F("ShieldClearLookDown", 35f, "The shield rim is kept under your line of sight up to this downward look (degrees); looking further down, at your feet, the shield may rise into view as the hold follows.", 0f, 89f);
            ShieldGuardMinForward = F("ShieldGuardMinForward", 0.25f, "While blocking, a shield stays at least this many metres in front of the eyes, so one too tall to see over (the Flametal tower shield, the Nord greatshield) shows in front of you, its top as low as the arm allows, instead of sinking beside your hip out of view. At rest such a shield is carried at your side.", 0f, 0.6f);
            TorchX = F("TorchX", 0.34f, "Torch hand target, metres to the side of the eyes (mirrored for a torch in the left hand); further out than the weapon so the flame sits at the edge of view.", 0f, 0.5f);
            TorchY = F("TorchY", -0.46f, "Torch hand target, metres below the eyes (negative); lower than the weapon so the flame stays out of the middle of the view.", -0.65f, -0.05f);
            TorchZ = F("TorchZ", 0.42f, "Torch hand target, metres in front of the eyes.", 0.15f, 0.7f);
            WeaponAimUp = F("WeaponAimUp", 40f, "One-handed weapons (and staffs): degrees the blade or head is raised from pointing straight ahead toward straight up, at most (long ones stay lower, see AimTipBelowEyes).", 0f, 90f);
            WeaponAimInward = F("WeaponAimInward", 5f, "One-handed weapons: degrees the raised weapon leans in toward the middle of the view.", -30f, 60f);
            TwoHandAimUp = F("TwoHandAimUp", 45f, "Two-handed weapons: degrees the weapon is raised from straight ahead toward straight up, at most (long ones stay lower, see AimTipBelowEyes).", 0f, 90f);
            TwoHandAimInward = F("TwoHandAimInward", -25f, "Two-handed weapons: degrees the weapon leans across the body toward the middle of the view; negative leans it out to the right so a big head (sledges, battleaxes) stays off the crosshair.", -30f, 80f);
            TwoHandGripSpread = F("TwoHandGripSpread", 0.35f, "Two-handed weapons: the second hand keeps its grip on the weapon only while the animation has the hands at most this many metres apart; further apart (an idle that lets it hang free, like the sledges carried one-handed over the shoulder) it stays with the animation.", 0.15f, 0.6f);
            ToolAimUp = F("ToolAimUp", 35f, "Tools (pickaxe, fishing rod...): degrees the head is raised from straight ahead toward straight up, at most (long ones stay lower, see AimTipBelowEyes).", 0f, 90f);
            ToolAimInward = F("ToolAimInward", 0f, "Tools: degrees the raised tool leans in toward the middle of the view.", -30f, 60f);
            TorchAimUp = F("TorchAimUp", 90f, "Torch: degrees the flame end is raised from straight ahead (90 = straight up).", 30f, 90f);
            TorchAimInward = F("TorchAimInward", -10f, "Torch: degrees the torch leans in toward the middle of the view (negative leans the flame outward).", -40f, 30f);
            // Torches are exempt from this cap, so TorchAimUp can reach its full 90° while weapons
            // and tools stay limited by item length.
            AimTipBelowEyes = F("AimTipBelowEyes", 3f, "Weapons and tools rise no higher than keeps their far end (measured per item) this many degrees below eye level in the hold frame, so long blades and shafts stay out of the crosshair; negative lets them rise above, torches are exempt.", -30f, 20f);
            // The minimum of 1 makes every item count as elongated, so all of them are aimed.
            // Raising the ratio above 1.27 would leave the antler sledge unaimed and pointing
            // behind the camera.
            AimMinElongation = F("AimMinElongation", 1.1f, "An item is aimed only if its longest side is at least this many times its next side; rounder items keep their animated orientation. Keep it low: the antler sledge measures only 1.27, and an unaimed two-hander keeps its over-the-shoulder carry, which points it behind the camera.", 1f, 3f);
            ElbowOutward = F("ElbowOutward", 0.6f, "Elbow direction for the hold: how far the elbows point outward for each unit they point down (0 = straight down).", 0f, 2f);
            // The top of the range is 0.995, so the arm never reaches full length. At the default
            // 0.98, an arm 0.6 m long reaches at most 0.588 m and targets beyond that stop short.
            MaxReach = F("MaxReach", 0.98f, "Share of the arm's length the hold may reach; targets further away stop short so the elbow never locks straight.", 0.85f, 0.995f);
            // HoldOutHz runs from 6 to 30 and HoldInHz from 1 to 10, so with the defaults the hold
            // lets go faster than it returns: 18 Hz against 4 Hz.
            HoldOutHz = F("HoldOutHz", 18f, "How fast the hold lets go when an attack, block, bow draw or posed state starts, or an arm's held item changes (critically damped spring frequency).", 6f, 30f);
            HoldInHz = F("HoldInHz", 4f, "How fast the hold comes back afterwards, and eases a newly held item in (critically damped spring frequency).", 1f, 10f);
            HoldReturnDelay = F("HoldReturnDelay", 0.15f, "Seconds after an attack (or block, draw, action) ends, or an arm takes a new item, before the hold returns, so the follow-through plays out.", 0f, 0.6f);
            // At 0 the run animation has full control while sprinting, and at 1 the hold stays as
            // strong as when walking.
            HoldWhileRunning = F("HoldWhileRunning", 0.5f, "Hold strength while sprinting, so the arms swing with the run.", 0f, 1f);
            HoldUnarmed = VeConfig.BindEntry(Section, "HoldUnarmed", false, "Raise bare fists (and fist weapons) into view too. Bows and crossbows are never held.");
            // ReadyPoseMigrated is bound only when Plugin.Instance exists, so with no plugin
            // instance it stays null and any reader must check for null before using it.
            if (Plugin.Instance != null)
            {
                // This entry goes straight through Plugin.Instance.Config rather than
                // VeConfig.BindEntry, so it gets the ConfigurationManagerAttributes with Browsable
                // = false. It is hidden from the settings UI and kept in the same section, and its
                // key must stay unchanged or the flag reads false again.
                ReadyPoseMigrated = Plugin.Instance.Config.Bind(Section, "ReadyPoseMigrated", false,
                    new ConfigDescription("Set once ReadyPose has been moved to the 0.3.0 weapon-hold default.", null,
                        new ConfigurationManagerAttributes { Browsable = false }));
            }
        }

        /// <summary>
        /// Every float setting binds through here with an AcceptableValueRange, so a value outside
        /// [min, max] is held to the range given for its key. Each default passed in must lie
        /// inside its own min and max.
        /// </summary>
        private static ConfigEntry<float> F(string key, float value, string description, float min, float max)
        {
            return VeConfig.BindEntry(Section, key, value, description,
                new AcceptableValueRange<float>(min, max), true);
        }
    }
}
