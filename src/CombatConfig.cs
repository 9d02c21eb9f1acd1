/*
 * Sets up the combat section of the mod's settings. Each tuning value is a public static
 * ConfigEntry that Bind fills in: hitstop length, kick angles per weapon class and per weapon,
 * spring frequency and damping per struck surface, block, parry, hit and stagger jolts, dodge tilt
 * and aiming from the eyes. Every float goes through the helper F, which adds the shared section
 * name and an inclusive min/max range before calling VeConfig.BindEntry. The two booleans call
 * BindEntry directly with no range. The fields stay null until Bind has run, and Bind calls
 * WeaponProfiles.Build only as its last step, once every entry is assigned.
 */
using BepInEx.Configuration;

namespace VikingEyes
{
    /// <summary>
    /// Holds no instance state. Its only state is the static entry fields, which Bind assigns.
    /// </summary>
    internal static class CombatConfig
    {
        /// <summary>
        /// Every entry in this class is bound under this one section string. BepInEx identifies a
        /// setting by its section and key together, so changing this text makes every combat entry
        /// bind as new, with its default, instead of reading values users already saved.
        /// </summary>
        private const string Section = "8 - Combat";

        /// <summary>
        /// Float entries are assigned in Bind through F, so each one's default and allowed range
        /// live there and not here. Reading any of these before Bind runs finds null.
        /// </summary>
        public static ConfigEntry<float> LayerCombat;
        public static ConfigEntry<float> HitstopMs;
        public static ConfigEntry<float> HitstopLightScale;
        public static ConfigEntry<float> HitstopHeavyScale;
        public static ConfigEntry<float> SwingWindow;
        public static ConfigEntry<float> MeleeKickLight;
        public static ConfigEntry<float> MeleeKickMedium;
        public static ConfigEntry<float> MeleeKickHeavy;
        /// <summary>
        /// These per-weapon kicks share the 0–5 range of the three class strengths above. In Bind
        /// their defaults run from 0.8 for the knife up to 3.5 for the sledge.
        /// </summary>
        public static ConfigEntry<float> KickKnife;
        public static ConfigEntry<float> KickSword;
        public static ConfigEntry<float> KickGreatsword;
        public static ConfigEntry<float> KickAxe;
        public static ConfigEntry<float> KickBattleaxe;
        public static ConfigEntry<float> KickClub;
        public static ConfigEntry<float> KickSledge;
        public static ConfigEntry<float> KickAtgeir;
        public static ConfigEntry<float> KickSpear;
        public static ConfigEntry<float> SpearPush;
        public static ConfigEntry<float> KickFists;
        public static ConfigEntry<float> KickPickaxe;
        public static ConfigEntry<float> KickOther;
        public static ConfigEntry<float> SledgeGroundShake;
        /// <summary>
        /// One of only two boolean entries. Bind gives it no range.
        /// </summary>
        public static ConfigEntry<bool> MirrorSwingKick;
        public static ConfigEntry<float> CrossbowRecoil;
        public static ConfigEntry<float> StaffRecoil;
        public static ConfigEntry<float> BowReleaseKick;
        public static ConfigEntry<float> SpearThrowPull;
        /// <summary>
        /// Wind-up spring settings come first, then one lean angle per weapon. The angles' upper
        /// bounds in Bind vary from 4 to 6 depending on the weapon.
        /// </summary>
        public static ConfigEntry<float> WindupHz;
        public static ConfigEntry<float> WindupDamping;
        public static ConfigEntry<float> WindupMaxSeconds;
        public static ConfigEntry<float> WindupSword;
        public static ConfigEntry<float> WindupGreatsword;
        public static ConfigEntry<float> WindupAxe;
        public static ConfigEntry<float> WindupBattleaxe;
        public static ConfigEntry<float> WindupClub;
        public static ConfigEntry<float> WindupSledge;
        public static ConfigEntry<float> WindupAtgeir;
        public static ConfigEntry<float> WindupPickaxe;
        public static ConfigEntry<float> WindupLift;
        /// <summary>
        /// Frequency and damping pairs per struck surface. In Bind every surface frequency shares a
        /// 4–12 range. MetalDamping alone may go down to 0.3, and EarthDamping alone up to 1.
        /// </summary>
        public static ConfigEntry<float> FleshHz;
        public static ConfigEntry<float> FleshDamping;
        public static ConfigEntry<float> FleshPosition;
        public static ConfigEntry<float> WoodHz;
        public static ConfigEntry<float> WoodDamping;
        public static ConfigEntry<float> StoneHz;
        public static ConfigEntry<float> StoneDamping;
        public static ConfigEntry<float> StoneTrauma;
        public static ConfigEntry<float> OreRecoil;
        public static ConfigEntry<float> MetalHz;
        public static ConfigEntry<float> MetalDamping;
        public static ConfigEntry<float> MetalRecoil;
        public static ConfigEntry<float> EarthKickScale;
        public static ConfigEntry<float> EarthHz;
        public static ConfigEntry<float> EarthDamping;
        public static ConfigEntry<float> MissDriftScale;
        public static ConfigEntry<float> MissHz;
        public static ConfigEntry<float> MissDamping;
        public static ConfigEntry<float> ReactionHz;
        public static ConfigEntry<float> ReactionDamping;
        public static ConfigEntry<float> ReactionPositionPerDegree;
        /// <summary>
        /// The minimum and maximum block pushes are separate entries with their own ranges, 0–2 and
        /// 0–8.
        /// </summary>
        public static ConfigEntry<float> BlockPushPerShare;
        public static ConfigEntry<float> BlockPushMin;
        public static ConfigEntry<float> BlockPushMax;
        public static ConfigEntry<float> GuardBreakLurch;
        public static ConfigEntry<float> GuardBreakTrauma;
        public static ConfigEntry<float> ParrySlowSeconds;
        public static ConfigEntry<float> ParrySlowFactor;
        public static ConfigEntry<float> ParryFovPulse;
        public static ConfigEntry<float> FovPulseHz;
        public static ConfigEntry<float> ParryKick;
        public static ConfigEntry<float> ParryKickHz;
        /// <summary>
        /// The hit-taken jolt settings form a group of three: the two end points plus the health
        /// share at which the maximum applies.
        /// </summary>
        public static ConfigEntry<float> HitTakenMin;
        public static ConfigEntry<float> HitTakenMax;
        public static ConfigEntry<float> HitTakenFullShare;
        public static ConfigEntry<float> HeavyHitShare;
        public static ConfigEntry<float> HeavyHitTrauma;
        public static ConfigEntry<float> StaggerLurch;
        public static ConfigEntry<float> StaggerHz;
        public static ConfigEntry<float> StaggerDamping;
        public static ConfigEntry<float> StaggerMergeSeconds;
        public static ConfigEntry<float> DodgeTilt;
        public static ConfigEntry<float> DodgePitchShare;
        public static ConfigEntry<float> DodgeTiltHold;
        public static ConfigEntry<float> DodgeTiltHz;
        public static ConfigEntry<float> DodgeTiltDamping;
        /// <summary>
        /// The second boolean entry. Like MirrorSwingKick, it is bound without a range.
        /// </summary>
        public static ConfigEntry<bool> BowAimFromEyes;
        public static ConfigEntry<float> AimMaxDistance;

        /// <summary>
        /// Binds every combat entry in the order written and then builds the weapon profiles. Each
        /// line overwrites its field with the entry BindEntry returns. The key strings are what
        /// users see and edit, so renaming a key orphans the saved value under the old name.
        /// </summary>
        public static void Bind()
        {
            // LayerCombat allows 0–2, with a default of 1, so the combat layer can be set to
            // double or switched off entirely.
            LayerCombat = F("LayerCombat", 1f, 0f, 2f,
                "Intensity of combat feel: wind-ups, hit kicks, miss drift, blocks, parries, hits taken, staggers and the dodge tilt (0 also turns off the combat hitstop, slow-down, FOV pulse and shake).");

            // The range starts at 0, so a hitstop of nothing is a valid setting. The default is 45
            // out of a possible 80.
            HitstopMs = F("HitstopMs", 45f, 0f, 80f,
                "On contact the camera's motion holds this long (milliseconds), then releases into the kick; camera only, the game never pauses and look input still applies.");
            // The light multiplier allows 0.3–1.5 and the heavy one allows 1–2. Heavy therefore
            // can never go below the neutral 1, while light can go either side of it.
            HitstopLightScale = F("HitstopLightScale", 0.67f, 0.3f, 1.5f,
                "Hitstop multiplier for light weapons (knife, fists).");
            HitstopHeavyScale = F("HitstopHeavyScale", 1.33f, 1f, 2f,
                "Hitstop multiplier for heavy weapons (battleaxe, sledge, greatsword).");
            SwingWindow = F("SwingWindow", 0.15f, 0.05f, 0.4f,
                "How long after a swing's hit check starts (seconds) a contact still counts as that swing's hit.");

            // Three class strengths, with defaults 1, 2 and 3.5, all capped at 5. The per-weapon
            // entries below are bound right after them under the same 0–5 bounds.
            MeleeKickLight = F("MeleeKickLight", 1f, 0f, 5f,
                "Light weapons' kick on contact (degrees); knife and fists scale with it.");
            MeleeKickMedium = F("MeleeKickMedium", 2f, 0f, 5f,
                "Medium weapons' kick on contact (degrees); sword, axe, club, atgeir, spear and pickaxe scale with it.");
            MeleeKickHeavy = F("MeleeKickHeavy", 3.5f, 0f, 5f,
                "Heavy weapons' kick on contact (degrees); battleaxe, sledge and greatsword scale with it.");
            // Each per-weapon kick is a single-line F call whose default stays inside the shared
            // 0–5 range, for example KickKnife at 0.8.
            KickKnife = F("KickKnife", 0.8f, 0f, 5f, "Knife kick on contact (degrees at the default class strength): quick and light.");
            KickSword = F("KickSword", 1.5f, 0f, 5f, "Sword kick on contact (degrees at the default class strength): clean and responsive.");
            KickGreatsword = F("KickGreatsword", 2.5f, 0f, 5f, "Greatsword kick on contact (degrees at the default class strength): a heavy sword.");
            KickAxe = F("KickAxe", 2f, 0f, 5f, "Axe kick on contact (degrees at the default class strength): bites into wood.");
            KickBattleaxe = F("KickBattleaxe", 3f, 0f, 5f, "Battleaxe kick on contact (degrees at the default class strength): wide, with a heavy follow-through.");
            KickClub = F("KickClub", 2.5f, 0f, 5f, "Club and mace kick on contact (degrees at the default class strength): blunt and deep.");
            KickSledge = F("KickSledge", 3.5f, 0f, 5f, "Sledge kick on contact (degrees at the default class strength): a slam you feel in your knees.");
            KickAtgeir = F("KickAtgeir", 2f, 0f, 5f, "Atgeir kick on contact (degrees at the default class strength); spin attacks keep the view fixed.");
            KickSpear = F("KickSpear", 1f, 0f, 5f, "Spear stab: the small nod that goes with the forward push (degrees at the default class strength).");
            // SpearPush is the only entry in this run with a range far below the others (0–0.1),
            // because it is a distance and not an angle.
            SpearPush = F("SpearPush", 0.04f, 0f, 0.1f, "Spear stab on contact: the eyes are pushed forward with the thrust (metres).");
            KickFists = F("KickFists", 1f, 0f, 5f, "Fists kick on contact (degrees at the default class strength): punchy.");
            KickPickaxe = F("KickPickaxe", 2.5f, 0f, 5f, "Pickaxe kick on contact (degrees at the default class strength): ore bites.");
            KickOther = F("KickOther", 2f, 0f, 5f, "Kick on contact for melee weapons with no profile of their own (degrees at the default class strength).");
            SledgeGroundShake = F("SledgeGroundShake", 0.35f, 0f, 1f,
                "Trauma added when a sledge connects: the ground shake of the slam.");
            // This is bound straight through VeConfig.BindEntry, not F. It passes null where F
            // passes a range, and false where F passes true.
            MirrorSwingKick = VeConfig.BindEntry(Section, "MirrorSwingKick", false,
                "Flips which side horizontal swing kicks start on, if the first swing of a combo kicks against its blade.", null, false);

            // Ranged-release recoils. Only the crossbow's range reaches 5; the staff, bow and
            // spear-throw entries stop at 3.
            CrossbowRecoil = F("CrossbowRecoil", 2.5f, 0f, 5f,
                "Crossbow recoil at release (degrees): a heavy release.");
            StaffRecoil = F("StaffRecoil", 0.8f, 0f, 3f,
                "Staff cast recoil at release (degrees): a small cast pulse.");
            BowReleaseKick = F("BowReleaseKick", 0.6f, 0f, 3f,
                "Bow release kick (degrees): the string snaps.");
            SpearThrowPull = F("SpearThrowPull", 1.2f, 0f, 3f,
                "Spear throw: the view is pulled forward with the throw (degrees).");

            // The wind-up frequency allows 1.5–8, a lower floor than the 4 used by the surface
            // springs. Its damping allows 0.4–1.
            WindupHz = F("WindupHz", 3.5f, 1.5f, 8f,
                "Spring frequency of the wind-up lean (Hz).");
            WindupDamping = F("WindupDamping", 0.7f, 0.4f, 1f,
                "Damping of the wind-up lean; below 1 it settles past the release a touch, which reads as weight.");
            WindupMaxSeconds = F("WindupMaxSeconds", 0.6f, 0.2f, 1f,
                "A wind-up lean lets go after this long (seconds) even if the swing never reaches its hit check.");
            // Per-weapon wind-up leans. The sword is capped at 4, most at 5, and battleaxe, sledge
            // and atgeir at 6.
            WindupSword = F("WindupSword", 1f, 0f, 4f, "Sword wind-up: a slight lean into the swing (degrees).");
            WindupGreatsword = F("WindupGreatsword", 1.8f, 0f, 5f, "Greatsword wind-up: a lean into the swing (degrees).");
            WindupAxe = F("WindupAxe", 2f, 0f, 5f, "Axe wind-up: a lean back (degrees).");
            WindupBattleaxe = F("WindupBattleaxe", 3.5f, 0f, 6f, "Battleaxe wind-up: a big lean back and away from the swing (degrees).");
            WindupClub = F("WindupClub", 2f, 0f, 5f, "Club and mace wind-up: a lean back (degrees).");
            WindupSledge = F("WindupSledge", 3f, 0f, 6f, "Sledge wind-up: a lift, then the drop at the release (degrees).");
            WindupAtgeir = F("WindupAtgeir", 3f, 0f, 6f, "Atgeir wind-up: a twist away from the swing (degrees).");
            WindupPickaxe = F("WindupPickaxe", 2.5f, 0f, 5f, "Pickaxe wind-up: a lift (degrees).");
            // A small per-degree distance. With the defaults, a sledge's 3 times 0.006 gives
            // 0.018, and a pickaxe's 2.5 times 0.006 gives 0.015.
            WindupLift = F("WindupLift", 0.006f, 0f, 0.015f,
                "Lift wind-ups (sledge, pickaxe) also raise the eyes this far per degree (metres).");

            // Surface settings: flesh, wood, stone, metal and earth each get a frequency and a
            // damping. Some add a position, trauma or recoil entry.
            FleshHz = F("FleshHz", 6f, 4f, 12f, "Flesh: kick spring frequency (Hz); lower = softer and deeper.");
            FleshDamping = F("FleshDamping", 0.6f, 0.4f, 0.9f, "Flesh: kick spring damping.");
            FleshPosition = F("FleshPosition", 0.003f, 0f, 0.008f,
                "Flesh: the eyes follow the blade in a little, per degree of kick (metres).");
            WoodHz = F("WoodHz", 8f, 4f, 12f, "Wood: kick spring frequency (Hz), a medium thock.");
            WoodDamping = F("WoodDamping", 0.55f, 0.4f, 0.9f, "Wood: kick spring damping.");
            StoneHz = F("StoneHz", 11f, 4f, 12f, "Stone and ore: kick spring frequency (Hz); higher = sharper and shorter.");
            StoneDamping = F("StoneDamping", 0.65f, 0.4f, 0.9f, "Stone and ore: kick spring damping.");
            StoneTrauma = F("StoneTrauma", 0.2f, 0f, 0.6f,
                "Stone and ore: short trauma added on contact (more shake).");
            OreRecoil = F("OreRecoil", 0.006f, 0f, 0.02f,
                "Ore: the eyes recoil toward you a little, as if from the debris (metres).");
            MetalHz = F("MetalHz", 9f, 4f, 12f, "Metal: kick spring frequency (Hz).");
            MetalDamping = F("MetalDamping", 0.4f, 0.3f, 0.9f, "Metal: kick spring damping; low, so it rings.");
            MetalRecoil = F("MetalRecoil", 0.012f, 0f, 0.03f,
                "Metal: a slight recoil of the eyes toward you (metres).");
            EarthKickScale = F("EarthKickScale", 0.7f, 0f, 1f,
                "Earth and terrain (and anything unknown): kick multiplier, dull.");
            EarthHz = F("EarthHz", 6f, 4f, 12f, "Earth: kick spring frequency (Hz).");
            EarthDamping = F("EarthDamping", 0.75f, 0.4f, 1f, "Earth: kick spring damping; high, so it dies flat.");

            // Miss drift uses its own softer spring. MissHz shares the 1.5–8 range of WindupHz,
            // and MissDamping starts at 0.5.
            MissDriftScale = F("MissDriftScale", 0.3f, 0f, 0.6f,
                "A swing that hits nothing drifts on past the hit point by this share of the weapon's kick.");
            MissHz = F("MissHz", 3.5f, 1.5f, 8f, "Spring frequency of the miss drift (Hz); softer than any hit.");
            MissDamping = F("MissDamping", 0.75f, 0.5f, 1f, "Damping of the miss drift.");

            // The reaction spring is shared by blocks and hits taken. Its damping range tops out
            // at 0.8, lower than most damping entries.
            ReactionHz = F("ReactionHz", 6f, 4f, 12f, "Spring frequency of blocks and hits taken (Hz).");
            ReactionDamping = F("ReactionDamping", 0.55f, 0.4f, 0.8f,
                "Damping of blocks and hits taken; below 1 overshoots a touch, which reads as weight.");
            ReactionPositionPerDegree = F("ReactionPositionPerDegree", 0.003f, 0f, 0.008f,
                "Blocks, hits taken and staggers also push the eyes this far per degree of jolt (metres).");
            // Block push has a per-share rate plus clamp bounds. For example, at the default 10
            // per share, a blocked hit worth 0.1 of max health gives 1 degree, which sits between
            // the 0.4 minimum and the 4 maximum.
            BlockPushPerShare = F("BlockPushPerShare", 10f, 0f, 30f,
                "A blocked hit pushes the view back this many degrees per share of your max health it would have taken.");
            BlockPushMin = F("BlockPushMin", 0.4f, 0f, 2f, "Smallest push from a blocked hit (degrees), so every block reads.");
            BlockPushMax = F("BlockPushMax", 4f, 0f, 8f, "Largest push from a blocked hit (degrees).");
            GuardBreakLurch = F("GuardBreakLurch", 5f, 0f, 10f,
                "A hit that breaks your guard staggers the view hard (degrees).");
            GuardBreakTrauma = F("GuardBreakTrauma", 0.45f, 0f, 1f, "Trauma added when your guard breaks.");

            // The parry settings. The slow factor's range is 0.05–1, so 1 is reachable and means
            // no slow-down, while 0 is excluded.
            ParrySlowSeconds = F("ParrySlowSeconds", 0.12f, 0f, 0.3f,
                "A parry slows camera motion (never game time) for this long (seconds).");
            ParrySlowFactor = F("ParrySlowFactor", 0.25f, 0.05f, 1f,
                "Camera motion speed during the parry slow-down (1 = no slow-down).");
            ParryFovPulse = F("ParryFovPulse", 1.5f, 0f, 4f,
                "A parry swells the FOV by this much and lets it settle (degrees; bounded by FovPulseLimit).");
            FovPulseHz = F("FovPulseHz", 2.5f, 1f, 6f,
                "How fast Viking Eyes' own FOV pulses swell and settle (critically damped spring, Hz).");
            ParryKick = F("ParryKick", 1.2f, 0f, 4f, "A parry's short, sharp kick (degrees).");
            ParryKickHz = F("ParryKickHz", 12f, 6f, 16f, "Spring frequency of the parry kick (Hz); high = sharp.");

            // With the defaults, losing 0.4 of max health in one hit reaches the 6 degree maximum,
            // while the smallest jolt is 1. The heavy-hit threshold of 0.2 is a separate entry.
            HitTakenMin = F("HitTakenMin", 1f, 0f, 10f, "Smallest jolt away from a hit you take (degrees).");
            HitTakenMax = F("HitTakenMax", 6f, 0f, 10f,
                "Largest jolt away from a hit you take (degrees), reached at HitTakenFullShare.");
            HitTakenFullShare = F("HitTakenFullShare", 0.4f, 0.1f, 1f,
                "Share of your max health lost in one hit that gives the largest jolt.");
            HeavyHitShare = F("HeavyHitShare", 0.2f, 0.05f, 0.6f,
                "A hit that takes more than this share of your max health is heavy: it adds trauma and a blink.");
            HeavyHitTrauma = F("HeavyHitTrauma", 0.4f, 0f, 1f, "Trauma added by a heavy hit, growing with its size.");
            StaggerLurch = F("StaggerLurch", 4.5f, 0f, 10f, "Being staggered lurches the view this far (degrees), bigger than a hit.");
            StaggerHz = F("StaggerHz", 4f, 2f, 8f, "Spring frequency of stagger and guard-break lurches (Hz).");
            StaggerDamping = F("StaggerDamping", 0.5f, 0.3f, 0.8f, "Damping of stagger and guard-break lurches.");
            // The merge window allows 0.05–0.6 seconds, with a default of 0.25. Stagger starts
            // inside that window are treated as one stagger.
            StaggerMergeSeconds = F("StaggerMergeSeconds", 0.25f, 0.05f, 0.6f,
                "Stagger starts closer together than this (seconds) are one stagger, so a guard break or a crushing hit, which start it twice in one blow, lurch the view once.");

            // Dodge tilt settings. The hold allows 0.1–0.8 seconds, and the pitch share allows 0–1
            // of the tilt.
            DodgeTilt = F("DodgeTilt", 12f, 0f, 20f,
                "A dodge roll tilts the view toward the dodge by this much, then springs back (degrees).");
            DodgePitchShare = F("DodgePitchShare", 0.5f, 0f, 1f,
                "Share of the dodge tilt used as pitch for forward and backward rolls (sideways rolls roll the view).");
            DodgeTiltHold = F("DodgeTiltHold", 0.35f, 0.1f, 0.8f,
                "The dodge tilt is held at least this long (seconds), and while the roll lasts.");
            DodgeTiltHz = F("DodgeTiltHz", 3f, 1.5f, 6f, "Spring frequency of the dodge tilt (Hz).");
            DodgeTiltDamping = F("DodgeTiltDamping", 0.65f, 0.4f, 1f,
                "Damping of the dodge tilt; below 1 it swings back past level a touch.");

            // Bound directly like MirrorSwingKick: no range, and false as the last argument. Its
            // default is true, unlike MirrorSwingKick's false.
            BowAimFromEyes = VeConfig.BindEntry(Section, "BowAimFromEyes", true,
                "In first person, arrows, bolts, spells and thrown spears fly from the hand to the crosshair point seen from your eyes, instead of parallel to the view.", null, false);
            // The 20–300 range keeps the fallback aim distance away from zero. The default is 100.
            AimMaxDistance = F("AimMaxDistance", 100f, 20f, 300f,
                "With BowAimFromEyes: the crosshair point is the first thing along the view, or this far (metres) if nothing is.");

            // This runs only after every entry above has been assigned, so nothing it does can
            // find one of these fields still null.
            WeaponProfiles.Build();
        }

        /// <summary>
        /// Every float entry is bound here with the shared Section, an AcceptableValueRange built
        /// from min and max, and true as the last argument. For example, F("StoneHz", 11f, 4f, 12f,
        /// …) binds StoneHz with default 11, limited to 4–12.
        /// </summary>
        private static ConfigEntry<float> F(string key, float value, float min, float max, string description)
        {
            return VeConfig.BindEntry(Section, key, value, description,
                new AcceptableValueRange<float>(min, max), true);
        }
    }
}
