/*
 * Declares every setting of the mod, binds each into one shared BepInEx config file, and marks a
 * subset as tunable so presets can rewrite them. Bind must run before anything reads a setting. It
 * binds the entries in menu order, wires the preset, save and load handlers, binds two further
 * setting groups, upgrades untouched old defaults, and only then starts watching the file for
 * edits. A single applyingPreset flag tells code-driven writes (preset application, migration,
 * loading a preset file) apart from the player's own edits, and only a player's edit to a tunable
 * switches Preset to Custom. Saved preset files hold one "section|key = value" line per tunable,
 * and loading matches lines back to entries by that same pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace VikingEyes
{
    // All settings. Tunable entries change the active preset to Custom when edited in place; applying
    // a preset rewrites them. Section prefixes keep the order: General, Eyes (where the camera goes),
    // View (what the lens gives), Motion (gaze and feel), Body (what you see of yourself), Context,
    // Movement, Debug.
    internal static class VeConfig
    {
        /// <summary>
        /// Each section name is written into the config file and also into every saved preset line
        /// as "section|key". Renaming a section means preset files saved earlier no longer match
        /// those entries when OnLoadPreset builds its lookup.
        /// </summary>
        private const string General = "1 - General";
        private const string Eyes = "2 - Eyes and height";
        private const string View = "3 - View";
        private const string Motion = "4 - Motion";
        private const string Body = "5 - Body";
        private const string Context = "6 - Context";
        private const string Movement = "7 - Movement";
        /// <summary>
        /// The Debug section uses the 9 prefix, so it stays last whatever sections take the numbers
        /// in between.
        /// </summary>
        private const string Debug = "9 - Debug";

        /// <summary>
        /// Assigned at the top of Bind. B, ApplyPreset and OnLoadPreset all go through it, so no
        /// entry can be bound or saved before Bind has run.
        /// </summary>
        private static ConfigFile file;
        /// <summary>
        /// Running count of entries bound through B. Each bind reads it and then increments it,
        /// giving Order values 1000, 999, 998 and so on in binding order.
        /// </summary>
        private static int order;
        /// <summary>
        /// Raised while code itself writes settings. OnSettingChanged and ApplyPreset both return
        /// early while it is set, so preset and file writes never switch Preset to Custom and
        /// ApplyPreset never re-enters itself.
        /// </summary>
        private static bool applyingPreset;

        // ----- General -----

        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Bound through the B overload that takes no range, which defaults to non-tunable.
        /// Changing it therefore runs ApplyPreset through its own handler, and it never switches
        /// itself to Custom.
        /// </summary>
        public static ConfigEntry<FeelPreset> Preset;
        /// <summary>
        /// This entry has a range, so it is tunable. Presets reset and override it, and a hand edit
        /// switches Preset to Custom.
        /// </summary>
        public static ConfigEntry<float> MasterIntensity;
        /// <summary>
        /// Keys, switches and text boxes bind without a range, so they are non-tunable. Presets
        /// leave them alone and they are never written into preset files.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleViewKey;
        public static ConfigEntry<bool> FirstPersonOnSpawn;
        public static ConfigEntry<bool> ScrollSwitchesView;
        /// <summary>
        /// SavePresetAs and LoadPresetFile work as command boxes: each change runs a handler, and
        /// the box is then cleared a frame later.
        /// </summary>
        public static ConfigEntry<string> SavePresetAs;
        public static ConfigEntry<string> LoadPresetFile;
        /// <summary>
        /// A hidden flag bound straight through the file, so it has no menu Order and is never
        /// tunable.
        /// </summary>
        public static ConfigEntry<bool> SurvivalViewImported;

        // ----- Eyes and height -----

        public static ConfigEntry<float> EyeOffsetUp;
        /// <summary>
        /// This entry and EyeOffsetUp are bound with tunable: false, so calibration survives every
        /// preset change and never goes into saved preset files.
        /// </summary>
        public static ConfigEntry<float> EyeOffsetForward;
        /// <summary>
        /// Tunable, so presets reset it to 0.08 even though it is tuned against the calibrated eye
        /// point.
        /// </summary>
        public static ConfigEntry<float> PresenceLift;
        public static ConfigEntry<float> LiftFadeStartPitch;
        public static ConfigEntry<float> LiftFadeEndPitch;
        public static ConfigEntry<float> NeckPivotBelow;
        public static ConfigEntry<float> NeckPivotBehind;
        public static ConfigEntry<float> HeadBoneInfluence;
        public static ConfigEntry<float> HeadBoneSmoothingHz;
        public static ConfigEntry<float> HeadRollShare;
        public static ConfigEntry<float> HeadInfluenceWhileRunning;
        public static ConfigEntry<float> AttackHeadFollow;
        public static ConfigEntry<float> PostureFollowHz;
        public static ConfigEntry<float> BodyTiltCarry;
        public static ConfigEntry<float> BodyTiltFollowHz;
        public static ConfigEntry<float> EyeOffsetTiltShare;
        public static ConfigEntry<float> CollisionRadius;
        public static ConfigEntry<float> NearClip;

        // ----- View -----

        public static ConfigEntry<float> FieldOfView;
        public static ConfigEntry<float> FirstPersonFovSwingScale;
        public static ConfigEntry<float> FovPulseLimit;
        public static ConfigEntry<float> GlideSeconds;
        public static ConfigEntry<float> GlideArcHeight;

        // ----- Motion: gaze, the feel layer, shake, comfort -----

        public static ConfigEntry<float> GazeStabilisation;
        public static ConfigEntry<float> GazeMinDistance;
        public static ConfigEntry<float> GazeMaxDistance;
        public static ConfigEntry<float> LayerImpact;
        public static ConfigEntry<float> LayerShake;
        public static ConfigEntry<float> ImpulseFrequency;
        public static ConfigEntry<float> ImpulseDamping;
        public static ConfigEntry<float> TraumaDecay;
        public static ConfigEntry<float> ShakeYawPitchLimit;
        public static ConfigEntry<float> ShakeRollLimit;
        public static ConfigEntry<float> ShakeFrequency;
        public static ConfigEntry<float> VanillaShakeToTrauma;
        /// <summary>
        /// The default of 0 turns the cap off. Only the Comfort preset raises it, and every other
        /// preset resets it to 0 through the defaults.
        /// </summary>
        public static ConfigEntry<float> ComfortRotationCap;

        // ----- Body -----

        public static ConfigEntry<bool> ShowBody;
        public static ConfigEntry<bool> HideHeadFromEyes;
        /// <summary>
        /// Its old default of 0.7 is upgraded to 0.5 in Bind, but only if the stored value was
        /// never moved.
        /// </summary>
        public static ConfigEntry<float> SpinePitchFollow;
        public static ConfigEntry<float> SpinePitchClamp;
        public static ConfigEntry<float> SpinePitchDownClamp;
        public static ConfigEntry<bool> HideCapeFromEyes;
        public static ConfigEntry<float> HeldItemScale;
        public static ConfigEntry<float> TorchScale;
        public static ConfigEntry<float> GrassScale;
        public static ConfigEntry<bool> BodyYawSplit;
        public static ConfigEntry<bool> FaceViewWhileMoving;
        public static ConfigEntry<float> UpperBodyTwistLimit;
        public static ConfigEntry<float> LegsTurnThreshold;
        public static ConfigEntry<float> LegsFollowHz;
        /// <summary>
        /// Older configs stored 0.5 or 0 here. Bind upgrades either value to 1 once, guarded by a
        /// flag kept in WeaponHoldConfig.
        /// </summary>
        public static ConfigEntry<float> ReadyPose;
        public static ConfigEntry<float> LookSway;
        public static ConfigEntry<float> NearCullRadius;
        public static ConfigEntry<bool> HideOwnEffectsNearEyes;
        public static ConfigEntry<float> OwnEffectHideRadius;
        public static ConfigEntry<bool> HideOwnDamageNumbers;

        // ----- Context -----

        public static ConfigEntry<bool> ThirdPersonWhenBuilding;
        /// <summary>
        /// Every Context switch is a bool bound without a range, so presets never touch them.
        /// </summary>
        public static ConfigEntry<bool> ThirdPersonAtHelm;
        public static ConfigEntry<bool> ThirdPersonForEmotes;
        public static ConfigEntry<bool> FirstPersonWhenSeated;
        public static ConfigEntry<bool> ClimbingModCompat;
        public static ConfigEntry<bool> ThirdPersonWhileClimbing;

        // ----- Movement: the physics of presence -----

        public static ConfigEntry<float> LayerFootsteps;
        public static ConfigEntry<float> LayerLanding;
        public static ConfigEntry<float> LayerStairs;
        public static ConfigEntry<float> LayerLean;
        public static ConfigEntry<float> LayerSwim;
        public static ConfigEntry<float> StepDipWalk;
        public static ConfigEntry<float> StepDipJog;
        public static ConfigEntry<float> StepDipSprint;
        public static ConfigEntry<float> StepDipSneak;
        public static ConfigEntry<float> StepSideShift;
        public static ConfigEntry<float> StepRoll;
        public static ConfigEntry<float> StepBobHz;
        public static ConfigEntry<float> StepBobDamping;
        public static ConfigEntry<float> SneakStepSlowdown;
        public static ConfigEntry<float> SneakSideScale;
        public static ConfigEntry<float> ArmourStepWeight;
        public static ConfigEntry<float> EncumberedStepScale;
        public static ConfigEntry<float> EncumberedStepSlowdown;
        public static ConfigEntry<float> LowStaminaStepScale;
        public static ConfigEntry<float> LowStaminaThreshold;
        public static ConfigEntry<float> StartLeanMax;
        public static ConfigEntry<float> LeanPerAcceleration;
        public static ConfigEntry<float> StopNodPerDeceleration;
        public static ConfigEntry<float> LeanHz;
        public static ConfigEntry<float> LeanDamping;
        public static ConfigEntry<float> SlopeLean;
        public static ConfigEntry<float> StrafeTurnRollMax;
        public static ConfigEntry<float> StrafeRollPerSpeed;
        public static ConfigEntry<float> TurnRollPerDegree;
        public static ConfigEntry<float> JumpCrouch;
        public static ConfigEntry<float> LandingDipPerSpeed;
        /// <summary>
        /// LandingDipMin and LandingDipMax bound the landing dip. Both are tunable and are reset by
        /// every preset.
        /// </summary>
        public static ConfigEntry<float> LandingDipMin;
        public static ConfigEntry<float> LandingDipMax;
        public static ConfigEntry<float> LandingHz;
        public static ConfigEntry<float> LandingDamping;
        public static ConfigEntry<float> LandingMinFall;
        public static ConfigEntry<float> HardLandingSpeed;
        public static ConfigEntry<float> HardLandingTrauma;
        public static ConfigEntry<float> FallDamageKick;
        public static ConfigEntry<float> StairSmoothingHz;
        public static ConfigEntry<float> StairMaxStep;
        public static ConfigEntry<float> SwimEyeAboveWater;
        public static ConfigEntry<float> SwimWaveFollowHz;
        public static ConfigEntry<float> SwimStrokeBob;

        // ----- Debug -----

        public static ConfigEntry<bool> DebugOverlay;
        /// <summary>
        /// This key shares F10 with CalibrationViewKey, and the two are told apart only by the
        /// LeftShift modifier on the calibration shortcut.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> DebugOverlayKey;
        public static ConfigEntry<bool> EyeMarker;
        public static ConfigEntry<KeyboardShortcut> CalibrationViewKey;
        public static ConfigEntry<bool> VerboseLogging;
        public static ConfigEntry<bool> PerformanceLogging;
        public static ConfigEntry<bool> LogFeelEvents;

        // Every value a preset changes. Tunable entries also set Preset to Custom when edited, so the
        // preset dropdown stays honest about what is actually in effect.
        private static readonly List<ConfigEntryBase> Tunables = new List<ConfigEntryBase>();
        /// <summary>
        /// Built from Tunables once binding finishes. The list keeps binding order for saving and
        /// resetting, and the set gives OnSettingChanged a fast membership test on every change.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> TunableSet = new HashSet<ConfigEntryBase>();

        /// <summary>
        /// Resolves under BepInEx's config folder to VikingEyes/Presets. It is recomputed on each
        /// access, and OnSavePreset creates the folder when it is missing.
        /// </summary>
        public static string PresetFolder =>
            Path.Combine(Paths.ConfigPath, "VikingEyes" + Path.DirectorySeparatorChar + "Presets");

        public static void Bind(ConfigFile config)
        {
            // Must come first, because every B call below binds through this file.
            file = config;

            // ----- General -----

            Enabled = B(General, "Enabled", true, "Master switch. Off = vanilla camera, nothing patched does anything.");
            // Defaults to Natural. Natural has no override case in ApplyPreset, so it means plain
            // defaults.
            Preset = B(General, "Preset", FeelPreset.Natural,
                "Comfort: no head-bone influence, half motion, minimal roll and shake. Natural: the default. Cinematic: fuller motion, " +
                "stronger hits. Trailer: stabilised and smooth for capture. Choosing one rewrites the tunable values below; Custom leaves them alone.");
            // With a 0 to 2 range, 1 leaves every layer unchanged and 2 doubles them all.
            MasterIntensity = B(General, "MasterIntensity", 1f, "Scales every motion layer at once.", new AcceptableValueRange<float>(0f, 2f));
            ToggleViewKey = B(General, "ToggleViewKey", new KeyboardShortcut(KeyCode.H), "Switches between first and third person. Your choice holds until the context changes.");
            FirstPersonOnSpawn = B(General, "FirstPersonOnSpawn", true, "Start in first person when you spawn.");
            ScrollSwitchesView = B(General, "ScrollSwitchesView", true,
                "Scrolling out of first person glides to third person; at the closest third-person zoom, scrolling in once more enters first person.");
            // The empty default makes OnSavePreset's name check return at once, so nothing is
            // saved at startup or when the box is cleared.
            SavePresetAs = B(General, "SavePresetAs", "", "Type a name and press Enter to save the current tunables to BepInEx/config/VikingEyes/Presets/<name>.cfg (shareable).");
            LoadPresetFile = B(General, "LoadPresetFile", "", "Type a saved preset name and press Enter to load it.");
            // Bypasses B: no Order is set, the order counter is not advanced, and the entry is not
            // tunable. Browsable = false keeps it out of the settings menu.
            SurvivalViewImported = file.Bind(General, "SurvivalViewImported", false,
                new ConfigDescription("Set once Survival View settings have been imported.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));

            // ----- Eyes and height -----

            EyeOffsetUp = B(Eyes, "EyeOffsetUp", 0.105f,
                "Eye point above the head bone, in metres (character space). Calibrate with the eye marker.", new AcceptableValueRange<float>(-0.05f, 0.2f), tunable: false);
            // tunable: false has to be passed here because the B overload with a range defaults to
            // tunable.
            EyeOffsetForward = B(Eyes, "EyeOffsetForward", 0.12f,
                "Eye point in front of the head bone, in metres (character space). The head bone pivots at the top of the neck, behind the eyes.", new AcceptableValueRange<float>(-0.05f, 0.25f), tunable: false);
            PresenceLift = B(Eyes, "PresenceLift", 0.08f,
                "Height boost above the real eyes, in metres. Re-tune after calibrating the eye point; expect to need less than Survival View's height.", new AcceptableValueRange<float>(0f, 0.15f));
            // The fade runs from LiftFadeStartPitch to LiftFadeEndPitch. With the defaults of 30
            // and 60, the lift is full at 30 degrees down and gone at 60.
            LiftFadeStartPitch = B(Eyes, "LiftFadeStartPitch", 30f, "Looking down past this angle (degrees) starts fading the lift out, so your body sits under you.", new AcceptableValueRange<float>(20f, 75f));
            LiftFadeEndPitch = B(Eyes, "LiftFadeEndPitch", 60f, "By this downward angle the lift is gone.", new AcceptableValueRange<float>(20f, 89f));
            NeckPivotBelow = B(Eyes, "NeckPivotBelow", 0.1f, "Look pitch and yaw rotate the eyes around a neck point this far below them (metres).", new AcceptableValueRange<float>(0.06f, 0.14f));
            NeckPivotBehind = B(Eyes, "NeckPivotBehind", 0.08f, "...and this far behind them (metres). Looking down moves the eyes forward and down like a real head.", new AcceptableValueRange<float>(0.05f, 0.12f));
            HeadBoneInfluence = B(Eyes, "HeadBoneInfluence", 0.25f, "Share of the animated head's movement added back around the eye anchor.", new AcceptableValueRange<float>(0f, 0.5f));
            HeadBoneSmoothingHz = B(Eyes, "HeadBoneSmoothingHz", 5f, "Smoothing of that head movement (critically damped spring frequency).", new AcceptableValueRange<float>(1f, 12f));
            HeadRollShare = B(Eyes, "HeadRollShare", 0.1f, "Share of the head bone's roll passed to the view. Almost none of its rotation is used.", new AcceptableValueRange<float>(0f, 0.25f));
            AttackHeadFollow = B(Eyes, "AttackHeadFollow", 0.85f, "During attacks the eyes follow this share of the animated head, so a swing that leans the body forward carries the view with it instead of leaving the shoulders filling the screen.", new AcceptableValueRange<float>(0f, 1f));
            HeadInfluenceWhileRunning = B(Eyes, "HeadInfluenceWhileRunning", 0.6f, "Multiplier on head-bone influence while running (less head wobble at speed).", new AcceptableValueRange<float>(0f, 1.5f));
            PostureFollowHz = B(Eyes, "PostureFollowHz", 1.3f, "How fast the eye height follows crouching, sitting and other posture changes (critically damped).", new AcceptableValueRange<float>(0.4f, 4f));
            BodyTiltCarry = B(Eyes, "BodyTiltCarry", 1f, "Share of the whole body's tilt the eyes follow. Sprinting over ground steeper than 38 degrees the game tips the whole body forward (up to about 40 degrees, its wall run); at 1 the eyes stay on the head whatever the body does, lower softens the lurch but lets the eyes leave the head.", new AcceptableValueRange<float>(0f, 1f));
            BodyTiltFollowHz = B(Eyes, "BodyTiltFollowHz", 12f, "Smoothing of that tilt (the game tilts the body in 50 Hz physics steps). 0 locks to the body exactly, which can show small steps at high frame rates.", new AcceptableValueRange<float>(0f, 30f));
            EyeOffsetTiltShare = B(Eyes, "EyeOffsetTiltShare", 0.5f, "How much the eye point in front of the head bone turns with the body tilt. The game's look-at turns the head about half-way back toward your view.", new AcceptableValueRange<float>(0f, 1f));
            CollisionRadius = B(Eyes, "CollisionRadius", 0.08f, "Sphere-cast radius from the neck to the eyes. Pressed against a wall you see the wall, not through it.", new AcceptableValueRange<float>(0.02f, 0.2f));
            NearClip = B(Eyes, "NearClip", 0.04f, "Near clip plane in first person (metres). As small as stays stable; check distant terrain for flicker.", new AcceptableValueRange<float>(0.02f, 0.1f));

            // ----- View -----

            FieldOfView = B(View, "FieldOfView", 72f,
                "Unity vertical degrees (72 is about 104 across at 16:9; human-feeling first person sits around 70-75). Also the floor: nothing ever narrows the view below this. 60 is about 91 horizontal at 16:9.", new AcceptableValueRange<float>(60f, 80f));
            FirstPersonFovSwingScale = B(View, "FirstPersonFovSwingScale", 1f, "Scales Realistic Running's FOV swings above the floor while in first person (they feel stronger from the eyes).", new AcceptableValueRange<float>(0f, 1.5f));
            FovPulseLimit = B(View, "FovPulseLimit", 2f, "Largest FOV pulse Viking Eyes itself adds (degrees).", new AcceptableValueRange<float>(0f, 4f));
            GlideSeconds = B(View, "GlideSeconds", 1f, "Time for the camera to glide out of the head to third person and back (eased softly at both ends).", new AcceptableValueRange<float>(0.25f, 2f));
            GlideArcHeight = B(View, "GlideArcHeight", 0.12f, "How far the glide path lifts over the shoulder at its midpoint (metres).", new AcceptableValueRange<float>(0f, 0.4f));

            // ----- Motion: gaze, the feel layer, shake, comfort -----

            GazeStabilisation = B(Motion, "GazeStabilisation", 0.8f, "Keeps what you look at still while footsteps, breath and landings move the head. Hits and your own look input pass through.", new AcceptableValueRange<float>(0f, 1f));
            GazeMinDistance = B(Motion, "GazeMinDistance", 1.5f, "Closer focus than this fades stabilisation out (avoids a swimming feel at walls and workbenches).", new AcceptableValueRange<float>(0.5f, 5f));
            GazeMaxDistance = B(Motion, "GazeMaxDistance", 60f, "Sky, or nothing within range, counts as this far.", new AcceptableValueRange<float>(10f, 200f));
            LayerImpact = B(Motion, "LayerImpact", 1f, "Intensity of physical jolts (impulses from hits and partner mods).", new AcceptableValueRange<float>(0f, 2f));
            LayerShake = B(Motion, "LayerShake", 1f, "Intensity of trauma shake (including the game's own camera shake).", new AcceptableValueRange<float>(0f, 2f));
            ImpulseFrequency = B(Motion, "ImpulseFrequency", 7f, "Spring frequency of jolts (Hz).", new AcceptableValueRange<float>(4f, 12f));
            ImpulseDamping = B(Motion, "ImpulseDamping", 0.55f, "Damping ratio of jolts. Below 1 overshoots a touch, which reads as weight.", new AcceptableValueRange<float>(0.4f, 1f));
            TraumaDecay = B(Motion, "TraumaDecay", 1.5f, "Trauma lost per second.", new AcceptableValueRange<float>(0.8f, 3f));
            ShakeYawPitchLimit = B(Motion, "ShakeYawPitchLimit", 2f, "Largest yaw/pitch shake at full trauma (degrees).", new AcceptableValueRange<float>(0f, 4f));
            ShakeRollLimit = B(Motion, "ShakeRollLimit", 3f, "Largest roll shake at full trauma (degrees).", new AcceptableValueRange<float>(0f, 5f));
            ShakeFrequency = B(Motion, "ShakeFrequency", 14f, "Speed of the smooth shake noise.", new AcceptableValueRange<float>(4f, 30f));
            VanillaShakeToTrauma = B(Motion, "VanillaShakeToTrauma", 0.6f, "How much of the game's own camera shake becomes trauma in first person. Respects the game's camera-shake setting.", new AcceptableValueRange<float>(0f, 2f));
            // 0 is inside the range and means no cap at all, not a zero-degree cap.
            ComfortRotationCap = B(Motion, "ComfortRotationCap", 0f, "If above 0, caps total procedural rotation to this many degrees (the Comfort preset sets it).", new AcceptableValueRange<float>(0f, 10f));

            // ----- Body -----

            ShowBody = B(Body, "ShowBody", true, "Show your body in first person (everything but the head).");
            // Bools bound without a range, like this one, stay outside Tunables.
            HideHeadFromEyes = B(Body, "HideHeadFromEyes", true, "Hide head, hair, beard and helmet from your own eyes. They still cast shadows, so your shadow keeps its head and helmet.");
            SpinePitchFollow = B(Body, "SpinePitchFollow", 0.5f, "Share of look pitch spread across the spine, so arms and weapon rise and fall with your view.", new AcceptableValueRange<float>(0f, 0.9f));
            SpinePitchClamp = B(Body, "SpinePitchClamp", 35f, "Largest spine bend from pitch follow (degrees).", new AcceptableValueRange<float>(0f, 50f));
            BodyYawSplit = B(Body, "BodyYawSplit", true, "Upper body follows your view by twisting the spine; legs follow on a spring and only turn standing still once the twist is large.");
            FaceViewWhileMoving = B(Body, "FaceViewWhileMoving", true, "While moving in first person the body faces where you look and the game's own strafe and backpedal animations play, instead of the body turning to run toward the movement direction. Crouching and swimming keep vanilla turning (they have no sideways clips).");
            UpperBodyTwistLimit = B(Body, "UpperBodyTwistLimit", 40f, "Largest spine twist toward the view (degrees).", new AcceptableValueRange<float>(0f, 60f));
            // The default of 0 replaced an old 45 (see the migration below), so by default the
            // whole body turns with the view.
            LegsTurnThreshold = B(Body, "LegsTurnThreshold", 0f, "Standing still, the legs turn once the view is this far from them (degrees). 0 = the whole body follows the view continuously.", new AcceptableValueRange<float>(0f, 60f));
            LegsFollowHz = B(Body, "LegsFollowHz", 6f, "How fast the legs catch up with the view once they turn (critically damped).", new AcceptableValueRange<float>(1f, 8f));
            ReadyPose = B(Body, "ReadyPose", 1f, "Strength of the first-person weapon hold that rests your weapon in the lower right of view and a shield in the lower left, handing back to the animation for attacks, blocks and bow draws (0 = off; placement is under 8 - Weapon in view).", new AcceptableValueRange<float>(0f, 1f));
            LookSway = B(Body, "LookSway", 1f, "Arms lag fast mouse movement a few degrees on a spring, then catch up.", new AcceptableValueRange<float>(0f, 2f));
            NearCullRadius = B(Body, "NearCullRadius", 0.18f, "Body or armour parts this close to the eyes become shadows-only for those frames (metres).", new AcceptableValueRange<float>(0.1f, 0.3f));
            HideOwnEffectsNearEyes = B(Body, "HideOwnEffectsNearEyes", true, "Hide your own status particles (wet, burning, poison, frost, auras) near your eyes. Other players still see them.");
            OwnEffectHideRadius = B(Body, "OwnEffectHideRadius", 1f, "Radius around the eyes for hiding your own effect particles (metres).", new AcceptableValueRange<float>(0.3f, 2f));
            // Bound after OwnEffectHideRadius, so it gets a lower Order and lists after it, even
            // though the field is declared next to SpinePitchClamp. Menu order follows these
            // calls, not the field declarations.
            SpinePitchDownClamp = B(Body, "SpinePitchDownClamp", 15f, "Largest forward spine bend when looking down (degrees). Kept small so the chest never folds up into the eyes; the eyes ride with whatever bend there is.", new AcceptableValueRange<float>(0f, 50f));
            // Tunable with a 0.5 to 1 range, so presets reset it to 0.85.
            HeldItemScale = B(Body, "HeldItemScale", 0.85f, "Size of held weapons, tools and shields in first person only (Valheim builds them oversized for the camera behind you). Back to full size in third person; other players always see normal sizes.", new AcceptableValueRange<float>(0.5f, 1f));
            TorchScale = B(Body, "TorchScale", 0.65f, "Size of a held torch in first person only. Valheim's torch is about a metre long and fills the screen from the eyes.", new AcceptableValueRange<float>(0.4f, 1f));
            GrassScale = B(Body, "GrassScale", 0.8f, "Size of the game's grass for you only (it is local decoration; other players grow their own). Valheim's grass is sized for a camera behind you and reads waist-high from the eyes. 1 = vanilla.", new AcceptableValueRange<float>(0.4f, 1.2f));
            HideCapeFromEyes = B(Body, "HideCapeFromEyes", true, "Capes and their collars are shadows-only from your own eyes (their collar sits right under the camera). Other players and your shadow still show them.");
            HideOwnDamageNumbers = B(Body, "HideOwnDamageNumbers", true, "Hide damage numbers spawned on your own character while in first person.");

            // ----- Context -----

            ThirdPersonWhenBuilding = B(Context, "ThirdPersonWhenBuilding", true, "Hammer out: step out to third person with a glide. Hoe and cultivator stay in first person.");
            ThirdPersonAtHelm = B(Context, "ThirdPersonAtHelm", true, "At a ship's helm: third person, so the sail does not fill the view.");
            ThirdPersonForEmotes = B(Context, "ThirdPersonForEmotes", true, "Emotes exist to be seen: third person while one plays.");
            FirstPersonWhenSeated = B(Context, "FirstPersonWhenSeated", true, "Chairs, benches, beds and saddles keep first person with lower eyes. Off = third person while attached.");
            ClimbingModCompat = B(Context, "ClimbingModCompat", true, "With Halden's Climbing Mod: while you are on a wall, Viking Eyes leaves your body to it (no leg turning, spine bend or weapon hold) and the eyes ride the climbing head.");
            ThirdPersonWhileClimbing = B(Context, "ThirdPersonWhileClimbing", false, "Glide out to third person while the Climbing Mod has you on a wall, to watch the climb.");

            // ----- Movement: the physics of presence -----

            LayerFootsteps = B(Movement, "LayerFootsteps", 1f, "Intensity of the footstep bob (dip and weight shift on each foot plant, from the game's own footstep events).", new AcceptableValueRange<float>(0f, 2f));
            LayerLanding = B(Movement, "LayerLanding", 1f, "Intensity of jump push-off and landing dips.", new AcceptableValueRange<float>(0f, 2f));
            LayerStairs = B(Movement, "LayerStairs", 1f, "Intensity of stair and rock step smoothing (1 = full smoothing, 0 = raw step pops).", new AcceptableValueRange<float>(0f, 1f));
            LayerLean = B(Movement, "LayerLean", 1f, "Intensity of start/stop lean, slope lean and roll into strafes and fast turns.", new AcceptableValueRange<float>(0f, 2f));
            LayerSwim = B(Movement, "LayerSwim", 1f, "Intensity of swimming: eyes held above the waterline riding the waves, bob on each stroke.", new AcceptableValueRange<float>(0f, 1f));
            // The four step dips are per-gait metres, all capped at 0.06 and all reset by every
            // preset.
            StepDipWalk = B(Movement, "StepDipWalk", 0.012f, "Footstep dip while walking (metres).", new AcceptableValueRange<float>(0f, 0.06f));
            StepDipJog = B(Movement, "StepDipJog", 0.025f, "Footstep dip at a jog, Valheim's normal run (metres).", new AcceptableValueRange<float>(0f, 0.06f));
            StepDipSprint = B(Movement, "StepDipSprint", 0.038f, "Footstep dip while sprinting (metres).", new AcceptableValueRange<float>(0f, 0.06f));
            StepDipSneak = B(Movement, "StepDipSneak", 0.006f, "Footstep dip while sneaking (metres). Small and slow.", new AcceptableValueRange<float>(0f, 0.06f));
            StepSideShift = B(Movement, "StepSideShift", 0.01f, "Sideways weight shift toward the planted foot (metres).", new AcceptableValueRange<float>(0f, 0.02f));
            StepRoll = B(Movement, "StepRoll", 0.5f, "Head roll toward the planted foot (degrees).", new AcceptableValueRange<float>(0f, 1.5f));
            StepBobHz = B(Movement, "StepBobHz", 6f, "Spring frequency of the footstep dip (Hz). Higher = quicker, tighter steps.", new AcceptableValueRange<float>(3f, 12f));
            StepBobDamping = B(Movement, "StepBobDamping", 0.7f, "Damping ratio of the footstep dip. Below 1 rebounds a touch, which reads as weight.", new AcceptableValueRange<float>(0.4f, 1f));
            SneakStepSlowdown = B(Movement, "SneakStepSlowdown", 0.7f, "Sneaking: footstep spring frequency multiplier (slower, softer steps).", new AcceptableValueRange<float>(0.4f, 1f));
            SneakSideScale = B(Movement, "SneakSideScale", 1.5f, "Sneaking: multiplier on the sideways weight shift (gentle side-to-side).", new AcceptableValueRange<float>(0.5f, 3f));
            ArmourStepWeight = B(Movement, "ArmourStepWeight", 2f, "Heavier armour, heavier steps: dip multiplier per unit of the armour's movement penalty (e.g. a -20% set at 2 gives x1.4).", new AcceptableValueRange<float>(0f, 4f));
            EncumberedStepScale = B(Movement, "EncumberedStepScale", 1.6f, "Encumbered: deep, heavy steps (dip multiplier).", new AcceptableValueRange<float>(1f, 2.5f));
            EncumberedStepSlowdown = B(Movement, "EncumberedStepSlowdown", 0.7f, "Encumbered: footstep spring frequency multiplier (slow steps).", new AcceptableValueRange<float>(0.4f, 1f));
            LowStaminaStepScale = B(Movement, "LowStaminaStepScale", 1.25f, "Dip multiplier at empty stamina, eased in below LowStaminaThreshold.", new AcceptableValueRange<float>(1f, 2f));
            LowStaminaThreshold = B(Movement, "LowStaminaThreshold", 0.3f, "Stamina share below which steps get heavier.", new AcceptableValueRange<float>(0f, 0.6f));
            StartLeanMax = B(Movement, "StartLeanMax", 1.5f, "Largest forward lean when you accelerate or pull up (degrees).", new AcceptableValueRange<float>(0f, 3f));
            LeanPerAcceleration = B(Movement, "LeanPerAcceleration", 0.3f, "Forward lean per m/s^2 of acceleration (degrees).", new AcceptableValueRange<float>(0f, 1f));
            StopNodPerDeceleration = B(Movement, "StopNodPerDeceleration", 0.25f, "Forward nod per m/s^2 of braking (degrees): stopping dead carries the head forward, then it settles with one small overshoot.", new AcceptableValueRange<float>(0f, 1f));
            LeanHz = B(Movement, "LeanHz", 3.5f, "Spring frequency of start/stop lean and roll (Hz).", new AcceptableValueRange<float>(1.5f, 8f));
            LeanDamping = B(Movement, "LeanDamping", 0.6f, "Damping of start/stop lean. Below 1 = the one small overshoot when you stop.", new AcceptableValueRange<float>(0.4f, 1f));
            SlopeLean = B(Movement, "SlopeLean", 0.6f, "Lean into climbs, brace slightly going downhill (degrees at a 45 degree slope).", new AcceptableValueRange<float>(0f, 2f));
            StrafeTurnRollMax = B(Movement, "StrafeTurnRollMax", 1f, "Largest roll into strafes and fast turns while moving (degrees).", new AcceptableValueRange<float>(0f, 2f));
            StrafeRollPerSpeed = B(Movement, "StrafeRollPerSpeed", 0.25f, "Roll per m/s of sideways speed (degrees).", new AcceptableValueRange<float>(0f, 1f));
            TurnRollPerDegree = B(Movement, "TurnRollPerDegree", 0.006f, "Roll per degree/second of turning while moving (degrees).", new AcceptableValueRange<float>(0f, 0.02f));
            JumpCrouch = B(Movement, "JumpCrouch", 0.015f, "Push-off dip at take-off (metres).", new AcceptableValueRange<float>(0f, 0.04f));
            LandingDipPerSpeed = B(Movement, "LandingDipPerSpeed", 0.012f, "Landing dip per m/s of fall speed (metres).", new AcceptableValueRange<float>(0.005f, 0.025f));
            LandingDipMin = B(Movement, "LandingDipMin", 0.02f, "Smallest landing dip (metres).", new AcceptableValueRange<float>(0f, 0.05f));
            LandingDipMax = B(Movement, "LandingDipMax", 0.15f, "Largest landing dip (metres).", new AcceptableValueRange<float>(0.05f, 0.15f));
            LandingHz = B(Movement, "LandingHz", 7f, "Landing spring frequency (Hz).", new AcceptableValueRange<float>(5f, 10f));
            LandingDamping = B(Movement, "LandingDamping", 0.55f, "Landing spring damping. Springy recovery below 1.", new AcceptableValueRange<float>(0.4f, 0.8f));
            LandingMinFall = B(Movement, "LandingMinFall", 0.4f, "Drops shorter than this (metres) are steps, not landings. Going downstairs stays smooth.", new AcceptableValueRange<float>(0.1f, 1.5f));
            HardLandingSpeed = B(Movement, "HardLandingSpeed", 7f, "Fall speed (m/s) where a landing turns hard and adds short trauma (7 m/s is about a 2.5 m drop).", new AcceptableValueRange<float>(4f, 12f));
            HardLandingTrauma = B(Movement, "HardLandingTrauma", 0.35f, "Trauma added by a hard landing, growing with speed above HardLandingSpeed.", new AcceptableValueRange<float>(0f, 1f));
            FallDamageKick = B(Movement, "FallDamageKick", 3f, "Fall damage (drops over 4 m): a downward view kick, in degrees, scaled by the damage.", new AcceptableValueRange<float>(0f, 6f));
            StairSmoothingHz = B(Movement, "StairSmoothingHz", 14f, "Upward step pops on stairs, foundations and rocks are smoothed by a critically damped spring at this frequency (Hz). Vertical only, never downward.", new AcceptableValueRange<float>(8f, 20f));
            StairMaxStep = B(Movement, "StairMaxStep", 0.6f, "Upward jumps in foot height bigger than this (metres) are teleports or lifts and snap.", new AcceptableValueRange<float>(0.2f, 1.2f));
            SwimEyeAboveWater = B(Movement, "SwimEyeAboveWater", 0.12f, "Swimming: eyes held this far above the waterline (metres).", new AcceptableValueRange<float>(0.04f, 0.3f));
            SwimWaveFollowHz = B(Movement, "SwimWaveFollowHz", 2.5f, "Swimming: how closely the eyes ride the waves (spring Hz).", new AcceptableValueRange<float>(0.5f, 6f));
            SwimStrokeBob = B(Movement, "SwimStrokeBob", 0.015f, "Swimming: lift on each stroke (metres).", new AcceptableValueRange<float>(0f, 0.05f));

            // ----- Debug -----

            DebugOverlay = B(Debug, "DebugOverlay", false, "Shows each layer's live output, the last feel events and the focus distance.");
            // KeyboardShortcut with one key and no modifiers. CalibrationViewKey below adds
            // LeftShift to the same key.
            DebugOverlayKey = B(Debug, "DebugOverlayKey", new KeyboardShortcut(KeyCode.F10), "Toggles the debug overlay.");
            EyeMarker = B(Debug, "EyeMarker", false, "Draws small markers at the calibrated eye point (green) and neck pivot (orange) on your character.");
            CalibrationViewKey = B(Debug, "CalibrationViewKey", new KeyboardShortcut(KeyCode.F10, KeyCode.LeftShift), "Toggles a calibration view: the camera looks back at your face with the eye markers on, so you can tune EyeOffsetUp/Forward.");
            // Bound before VerboseLogging, so it lists above it in the menu even though the field
            // is declared after it.
            PerformanceLogging = B(Debug, "PerformanceLogging", false, "Every 5 s, log what Viking Eyes costs per hook (ms per frame) next to the game's FPS: [perf] lines in LogOutput.log.");
            VerboseLogging = B(Debug, "VerboseLogging", false, "Extra log lines (calibration, renderer rebuilds).");
            LogFeelEvents = B(Debug, "LogFeelEvents", false, "Write every feel event (FootPlanted, Jumped, Landed...) to LogOutput.log as [feel] lines. Several per second while moving; for testing.");

            // Choosing a preset calls ApplyPreset with the new value. Picking Custom reaches it as
            // well but returns at once.
            Preset.SettingChanged += (sender, args) => ApplyPreset(Preset.Value);
            // These handlers fire on every change, including the clearing write from ClearLater,
            // so both handlers must tolerate an empty value.
            SavePresetAs.SettingChanged += (sender, args) => OnSavePreset();
            LoadPresetFile.SettingChanged += (sender, args) => OnLoadPreset();

            // Runs after file is set and with the order counter still live, so any entry these
            // groups bind through BindEntry shares this file and continues the same menu ordering.
            WeaponHoldConfig.Bind();
            CombatConfig.Bind();

            // Settings the player moved are left alone; only untouched old defaults are upgraded.
            Quietly(() =>
            {
                // Each call upgrades only a value still equal to the old default. For example, a
                // stored FieldOfView of 60 becomes 72, while 61 is kept as a deliberate choice.
                MigrateDefault(SpinePitchFollow, 0.7f, 0.5f);
                MigrateDefault(LegsTurnThreshold, 45f, 0f);
                MigrateDefault(LegsFollowHz, 3.5f, 6f);
                MigrateDefault(FieldOfView, 60f, 72f);

                // Reads ReadyPoseMigrated, which WeaponHoldConfig.Bind has just bound, so this
                // block must stay after that call. A null flag is treated as not yet migrated.
                if (WeaponHoldConfig.ReadyPoseMigrated == null || !WeaponHoldConfig.ReadyPoseMigrated.Value)
                {
                    // The two calls cover the two earlier defaults. A stored 0.5 becomes 1, and
                    // the second check then no longer matches. A stored 0 fails the first check
                    // and is caught by the second.
                    MigrateDefault(ReadyPose, 0.5f, 1f);
                    MigrateDefault(ReadyPose, 0f, 1f);
                    if (WeaponHoldConfig.ReadyPoseMigrated != null)
                    {
                        // Setting the flag stops a later deliberate ReadyPose of 0 from being
                        // upgraded again on the next launch.
                        WeaponHoldConfig.ReadyPoseMigrated.Value = true;
                    }
                }
            });

            // Filled only after every bind, including any tunables added by the two group binds
            // above, so the membership test covers them all.
            foreach (ConfigEntryBase entry in Tunables)
            {
                TunableSet.Add(entry);
            }

            // Subscribed last, so the migration writes above never reach OnSettingChanged.
            file.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Watches every setting in the file and switches Preset to Custom when the player edits a
        /// tunable by hand, so the dropdown stops naming a preset that no longer matches the
        /// values.
        /// </summary>
        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Non-tunable changes, Preset itself among them, stop here.
            if (args == null || !TunableSet.Contains(args.ChangedSetting))
            {
                return;
            }

            // Writes made by code are ignored, and so is a preset that is already Custom, which
            // keeps a run of edits from rewriting Preset on every keystroke.
            if (applyingPreset || Preset == null || Preset.Value == FeelPreset.Custom)
            {
                return;
            }

            // Writing Preset raises its own handler, which calls ApplyPreset(Custom). That call
            // returns at once, and the flag also keeps this handler from acting on the nested
            // change.
            applyingPreset = true;
            try
            {
                Preset.Value = FeelPreset.Custom;
            }
            finally
            {
                applyingPreset = false;
            }
        }

        /// <summary>
        /// Compares with a tolerance of 0.0001, not exact equality, so a float read back from text
        /// as 0.69999 still counts as the old 0.7. A null entry is skipped.
        /// </summary>
        private static void MigrateDefault(ConfigEntry<float> entry, float oldDefault, float newDefault)
        {
            if (entry != null && Mathf.Abs(entry.Value - oldDefault) < 0.0001f)
            {
                entry.Value = newDefault;
            }
        }

        /// Apply in-process settings changes (preset copy, migration) without the preset watcher
        /// saying they are hand-made.
        public static void Quietly(System.Action change)
        {
            // The previous flag value is restored rather than cleared, so Quietly can run inside
            // ApplyPreset or another Quietly without lowering the guard early.
            bool saved = applyingPreset;
            applyingPreset = true;
            try
            {
                change();
            }
            finally
            {
                applyingPreset = saved;
            }
        }

        /// <summary>
        /// Rewrites every tunable for a named preset and then saves the file. Custom is the one
        /// value that leaves the current settings in place.
        /// </summary>
        public static void ApplyPreset(FeelPreset preset)
        {
            // A call made while another write is in progress, such as the nested call from
            // OnSettingChanged or OnLoadPreset setting Custom, does nothing.
            if (applyingPreset || preset == FeelPreset.Custom)
            {
                return;
            }

            applyingPreset = true;
            try
            {
                // Resetting first makes each preset exact. Going from Cinematic to Comfort,
                // LayerImpact drops from 1.4 back to its default of 1, and MasterIntensity goes
                // from 1.25 to 1 and then to 0.5.
                ResetTunablesToDefaults();

                // Natural and any unlisted value fall through with the defaults alone.
                switch (preset)
                {
                    // Comfort removes head-bone movement and roll, halves overall intensity, makes
                    // gaze stabilisation full, and is the only preset that turns on the rotation
                    // cap (2.5 degrees).
                    case FeelPreset.Comfort:
                        HeadBoneInfluence.Value = 0f;
                        MasterIntensity.Value = 0.5f;
                        HeadRollShare.Value = 0f;
                        ShakeRollLimit.Value = 0.6f;
                        ShakeYawPitchLimit.Value = 0.8f;
                        ComfortRotationCap.Value = 2.5f;
                        GazeStabilisation.Value = 1f;
                        LookSway.Value = 0.4f;
                        StepRoll.Value = 0.2f;
                        StrafeTurnRollMax.Value = 0.4f;
                        HardLandingTrauma.Value = 0.15f;
                        break;

                    // Cinematic raises overall intensity and impacts, and lowers impulse damping
                    // from 0.55 to 0.5 for a slightly springier overshoot.
                    case FeelPreset.Cinematic:
                        MasterIntensity.Value = 1.25f;
                        LayerImpact.Value = 1.4f;
                        LayerShake.Value = 1.2f;
                        HeadBoneInfluence.Value = 0.32f;
                        LookSway.Value = 1.3f;
                        ImpulseDamping.Value = 0.5f;
                        break;

                    // Trailer keeps gaze fully stabilised and head roll off for steady capture,
                    // and still raises look sway above the default.
                    case FeelPreset.Trailer:
                        MasterIntensity.Value = 0.8f;
                        GazeStabilisation.Value = 1f;
                        HeadBoneInfluence.Value = 0.15f;
                        HeadRollShare.Value = 0f;
                        ShakeRollLimit.Value = 1.5f;
                        LookSway.Value = 1.2f;
                        break;
                }

                // Saved inside the guarded block, so any change events raised while saving are
                // still treated as code-made.
                file.Save();
            }
            finally
            {
                applyingPreset = false;
            }
        }

        /// Every preset starts from the defaults, so none inherits values from an earlier one.
        private static void ResetTunablesToDefaults()
        {
            // Walks the tunables in binding order and writes each one's default through the
            // untyped value, so entries of any type reset the same way. Non-tunables such as
            // calibration and key bindings are left as they are.
            foreach (ConfigEntryBase entry in Tunables)
            {
                entry.BoxedValue = entry.DefaultValue;
            }
        }

        /// <summary>
        /// Writes the current value of every tunable to a named file in PresetFolder, then clears
        /// the text box.
        /// </summary>
        private static void OnSavePreset()
        {
            string name = SanitiseName(SavePresetAs.Value);
            // An empty or all-punctuation name stops here. This also covers the clearing write
            // from ClearLater, which re-runs this handler with an empty value and would otherwise
            // loop.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            try
            {
                // Does nothing if the folder already exists. Any failure here or while writing is
                // caught below and logged.
                Directory.CreateDirectory(PresetFolder);
                var sb = new StringBuilder();
                // The header starts with '#', which OnLoadPreset skips as a comment.
                sb.AppendLine("# Viking Eyes preset '" + name + "'. Share it, drop it in BepInEx/config/VikingEyes/Presets, load it by name.");
                foreach (ConfigEntryBase entry in Tunables)
                {
                    // One line per tunable, such as "3 - View|FieldOfView = 72", using the entry's
                    // own serialised form so OnLoadPreset can parse it back with
                    // SetSerializedValue.
                    sb.Append(entry.Definition.Section).Append('|').Append(entry.Definition.Key)
                        .Append(" = ").AppendLine(entry.GetSerializedValue());
                }

                // An existing file of the same name is overwritten.
                string path = Path.Combine(PresetFolder, name + ".cfg");
                File.WriteAllText(path, sb.ToString());
                Plugin.Log.LogInfo("Saved preset to " + path);
            }
            catch (Exception e)
            {
                // A failed save is logged, not thrown, so the settings handler never propagates an
                // IO error.
                Plugin.Log.LogWarning("Could not save preset '" + name + "': " + e.Message);
            }

            // Runs whether the save succeeded or not, so the box is emptied either way.
            ClearLater(SavePresetAs);
        }

        /// <summary>
        /// Reads "section|key = value" lines from a named preset file into the matching tunables,
        /// then marks the preset as Custom and saves.
        /// </summary>
        private static void OnLoadPreset()
        {
            string name = SanitiseName(LoadPresetFile.Value);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            string path = Path.Combine(PresetFolder, name + ".cfg");
            // A missing file is logged and the box is cleared, and the current values stay as they
            // are.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("No preset file at " + path);
                ClearLater(LoadPresetFile);
                return;
            }

            // Raised before any value is written, so neither OnSettingChanged nor ApplyPreset
            // reacts to the loaded values one by one.
            applyingPreset = true;
            int loaded = 0;

            try
            {
                // The keys are built exactly as OnSavePreset writes them, "section|key", so
                // renaming a section or key breaks matching for older files.
                var lookup = new Dictionary<string, ConfigEntryBase>();
                foreach (ConfigEntryBase entry in Tunables)
                {
                    lookup[entry.Definition.Section + "|" + entry.Definition.Key] = entry;
                }

                // Tunables the file does not mention keep their current values. Unlike
                // ApplyPreset, loading does not reset anything to defaults first.
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Blank lines and '#' comment lines, including the header written on save, are
                    // skipped.
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }

                    // Only the first '=' splits the line, so a value may itself contain '='. A
                    // line with no '=' (-1) or starting with '=' (0) has no key and is skipped.
                    int eq = line.IndexOf('=');
                    if (eq <= 0)
                    {
                        continue;
                    }

                    // Both halves are trimmed, so the spaces around " = " written on save do not
                    // reach the lookup or the parser.
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();

                    // Unknown keys, such as non-tunable entries or sections renamed since the file
                    // was saved, are ignored. Loaded counts only matched lines.
                    if (lookup.TryGetValue(key, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                        loaded++;
                    }
                }

                // Set explicitly, since loaded values match none of the built-in presets. The
                // guard makes the resulting ApplyPreset(Custom) call return at once.
                Preset.Value = FeelPreset.Custom;
                file.Save();
                Plugin.Log.LogInfo("Loaded preset '" + name + "' (" + loaded + " values).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not load preset '" + name + "': " + e.Message);
            }
            finally
            {
                // The flag is cleared even when reading or parsing throws, so later hand edits are
                // tracked again.
                applyingPreset = false;
            }

            // Reached after a success or a caught failure. An empty name returns earlier without
            // clearing.
            ClearLater(LoadPresetFile);
        }

        /// Clear the text box a frame later, outside the SettingChanged handler.
        private static void ClearLater(ConfigEntry<string> entry)
        {
            // Deferred to the next frame, so the clearing write happens after the current change
            // handler has finished.
            Plugin.RunNextFrame(() =>
            {
                // Skips the write when the box is already empty, for example if the player cleared
                // it within the same frame.
                if (entry.Value.Length > 0)
                {
                    entry.Value = "";
                }
            });
        }

        /// <summary>
        /// Keeps only letters, digits, '-', '_' and spaces, so no path separator or dot can reach
        /// the file name. "  Tight Run! v2 " becomes "Tight Run v2", and "!!!" becomes null.
        /// </summary>
        private static string SanitiseName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            var sb = new StringBuilder();
            foreach (char c in value.Trim())
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not just ASCII.
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ')
                {
                    sb.Append(c);
                }
            }

            // Trimmed a second time because removing characters can leave spaces at the ends: "Run
            // !" becomes "Run " and then "Run".
            string clean = sb.ToString().Trim();

            // Returns null, not an empty string, for an empty result, and both callers test it
            // with string.IsNullOrEmpty.
            return clean.Length > 0 ? clean : null;
        }

        /// <summary>Bind an entry in the shared file, with the same ordering and preset tracking.</summary>
        internal static ConfigEntry<T> BindEntry<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null, bool tunable = false) => B(section, key, value, description, range, tunable);

        /// <summary>
        /// Gives other setting groups the same guarded default upgrade used in Bind, run through
        /// Quietly so the write is not taken as a hand edit.
        /// </summary>
        internal static void MigrateEntry(ConfigEntry<float> entry, float oldDefault, float newDefault)
            => Quietly(() => MigrateDefault(entry, oldDefault, newDefault));

        /// <summary>
        /// Without a range this overload defaults to non-tunable, which is why bools, strings and
        /// keys stay out of presets unless a call passes tunable: true.
        /// </summary>
        private static ConfigEntry<T> B<T>(string section, string key, T value, string description,
            bool tunable = false)
            => B(section, key, value, description, null, tunable);

        /// <summary>
        /// With a range this overload defaults to tunable, the opposite of the overload above. A
        /// ranged entry therefore joins Tunables unless the call passes tunable: false.
        /// </summary>
        private static ConfigEntry<T> B<T>(string section, string key, T value, string description,
            AcceptableValueBase range, bool tunable = true)
        {
            // The Order value is computed before the counter advances: the first bind gets 1000,
            // the next 999. A null range binds with no range limit.
            var entry = file.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { Order = 1000 - order++ }));

            // Tunables are only ever appended here, so Tunables keeps binding order for saving and
            // resetting.
            if (tunable)
            {
                Tunables.Add(entry);
            }

            return entry;
        }
    }
}
