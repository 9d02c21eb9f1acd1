using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    /// <summary>
    /// The motion system is a shared stabilised head-motion signal with small contextual correctors.
    /// </summary>
    internal sealed class CameraRig
    {
        public static CameraRig Instance;

        public readonly MotionStack Stack = new MotionStack();
        private readonly FootstepLayer footstepLayer = new FootstepLayer();
        private readonly LandingLayer landingLayer = new LandingLayer();
        private readonly StairLayer stairLayer = new StairLayer();
        private readonly SwimLayer swimLayer = new SwimLayer();
        private readonly LeanLayer leanLayer = new LeanLayer();
        private readonly ImpulseLayer impulseLayer = new ImpulseLayer();
        private readonly CombatLayer combatLayer = new CombatLayer();
        private readonly TraumaLayer traumaLayer = new TraumaLayer();
        private readonly RigFrame frame = new RigFrame();

        // ---- state ---------------------------------------------------------
        public bool FirstPersonWanted = true;         // what the player is asking for
        public float FirstPersonWeight;               // 0 = third person, 1 = first person (eased)
        public string ForcedReason;                   // why first person is unavailable, if it is
        public string ContextName = "-";
        public string CalibrationText = "waiting for the player";
        public float LastFov;
        public float UpstreamFov;
        public float LastNearClip;
        public float LastAspect;
        public float LastPitch;
        public float EyeHeightAboveFeet;
        public float LiftApplied;
        public float PostureHeight;
        public float CollisionPull;
        public float GazeWeight;
        public float GazeCorrectionDegrees;
        public Vector3 HeadInfluenceOffset;
        public Vector3 CameraWorldPosition;
        public Vector3 EyeAnchorWorld;
        // Where the neck pivot sits, in world space.
        public Vector3 NeckPivotWorld;
        // Animated world-space eye point off the head bone, used only for diagnostics.
        public Vector3 AnimatedEyeWorld;
        // How far the body is rotated off upright, in degrees.
        public float BodyTiltDegrees;
        public bool CalibrationViewActive;
        public PlayerBones Bones;

        private Player boundPlayer;
        private float glideProgress;
        private ViewContext lastContext = ViewContext.None;
        private bool wroteLastFrame;

        private Posture posture = Posture.Standing;
        private float postureTime;
        // Number of postures; sizes the posture average arrays.
        private const int PostureCount = 7;
        private readonly Vector3[] postureAverage = new Vector3[PostureCount];
        private readonly bool[] postureMeasured = new bool[PostureCount];

        // ---- whole-body roll into the camera -------------------------------
        //
        // A roll or somersault of the body has to be shown, not just played out on the model. This holds
        // a smoothed copy of the body-about-root rotation; the eye is then carried round the body centre
        // by part of it.
        private Quaternion bodyTiltSmoothed = Quaternion.identity;
        private float nextTiltLog;

        private const float TwoPi = 2f * Mathf.PI;

        private Spring3 anchorSpring;
        private Spring3 headSpring;
        private Spring1 headRollSpring;
        private Spring1 liftFadeSpring;
        private Spring1 attackBlend;
        private Spring1 focusSpring;
        private float hitstopLeft;
        private float slowMotionLeft;
        private float slowMotionFactor = 1f;
        private bool stackSkipped;
        private bool anchorInitialised;
        private Vector3 headRestUpLocal;
        private bool headRestCaptured;

        private float lastDistanceEnd = -1f;
        private float rememberedThirdDistance = 4f;
        private float shoulderSide = 1f;
        // Distance from the eye to what the view is looking at, resolved and smoothed each
        // frame.
        public float FocusDistance = 10f;
        private static int focusMask;

        // ---- combat feel ---------------------------------------------------
        //
        // The time effects and the FOV pulse below are this rig's own state.
        private int lastFrameRun = -1;
        public float Trauma { get { return traumaLayer.Trauma; } }
        // Freezes the clock the head detail and the motion stack advance from, for the seconds left.
        // The integrators do not see the hit-stopped interval at all.
        public bool HitstopActive { get { return hitstopLeft > 0f; } }
        // Slow motion does not change the time scale, which would slow the world rather than the camera;
        // the motion stack is given a fraction of the frame's time instead.
        public bool SlowMotionActive { get { return slowMotionLeft > 0f; } }
        // A decaying offset added to the first-person field of view.
        public float FovPulseDegrees { get { return fovPulse.Value; } }
        private Spring1 fovPulse;

        public void Hitstop(float seconds)
        {
            if (float.IsNaN(seconds) || seconds <= 0f) return;
            // Overlapping hit-stops do not add up: the longer one wins, and any single request is
            // capped at 0.25 s.
            hitstopLeft = Mathf.Max(hitstopLeft, Mathf.Min(seconds, 0.25f));
        }

        public void SlowMotion(float seconds, float factor)
        {
            if (float.IsNaN(seconds) || float.IsNaN(factor) || seconds <= 0f) return;
            factor = Mathf.Clamp(factor, 0.05f, 1f);
            // While slow motion is running, overlapping requests keep the strongest slowdown; the
            // duration takes the longer of the two, capped at one second.
            slowMotionFactor = slowMotionLeft > 0f ? Mathf.Min(slowMotionFactor, factor) : factor;
            slowMotionLeft = Mathf.Max(slowMotionLeft, Mathf.Min(seconds, 1f));
        }

        // Kicks the FOV pulse, which a spring then drives back to zero; it is clamped to the
        // configured limit where it is applied. Reset by ResetTimeEffects().
        public void AddFovPulse(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees) || Mathf.Abs(degrees) < 0.0001f) return;
            float w = TwoPi * FovPulseHz();
            // Velocity kick for a critically damped spring, so that its peak is the given degrees.
            fovPulse.Kick(degrees * w * Mathf.Exp(1f));
        }

        private static float FovPulseHz()
        {
            return Mathf.Clamp(CombatConfig.FovPulseHz.Value, 0.5f, 10f);
        }

        // Returns the interval the motion stack may advance this frame and consumes the effect budget.
        // A paused stack skips integration for those frames; a slowed stack receives less time.
        private float ConsumeTimeEffects(float dt)
        {
            // The hit-stop portion of the frame is removed first; slow motion is then charged only
            // against the live remainder. Example: dt 0.02, hitstop 0.005, slow 1 s at 0.5 gives
            // 0.015 live and 0.0075 returned.
            float frozen = Mathf.Min(dt, hitstopLeft);
            hitstopLeft -= frozen;
            float live = dt - frozen;
            float slow = Mathf.Min(live, slowMotionLeft);
            slowMotionLeft -= slow;
            float moving = (live - slow) + slow * slowMotionFactor;
            // The factor goes back to 1 once the slow-motion budget is spent, so a later
            // SlowMotion call starts from its own factor rather than the old minimum.
            if (slowMotionLeft <= 0f) slowMotionFactor = 1f;
            return moving;
        }

        private void ResetTimeEffects()
        {
            hitstopLeft = 0f;
            slowMotionLeft = 0f;
            slowMotionFactor = 1f;
            fovPulse.Reset(0f);
        }

        public CameraRig()
        {
            Instance = this;
            // Registration order is pipeline order: positions sum, rotations multiply.
            Stack.Add(footstepLayer);
            Stack.Add(landingLayer);
            Stack.Add(stairLayer);
            Stack.Add(swimLayer);
            Stack.Add(leanLayer);
            Stack.Add(impulseLayer);
            Stack.Add(combatLayer);
            Stack.Add(traumaLayer);
            focusSpring.Reset(10f);
            liftFadeSpring.Reset(1f);
        }

        // Nudges the written first-person camera; bounded and scaled by the glide weight.
        public void ApplyEyeOffset(Vector3 offset)
        {
            if (CalibrationViewActive || FirstPersonWeight <= 0.0001f || !FeelMath.IsFinite(offset)) return;
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera == null) return;
            offset = Vector3.ClampMagnitude(offset, 0.4f) * FirstPersonWeight;
            if (offset.sqrMagnitude < 1e-8f) return;
            Vector3 position = gameCamera.transform.position + offset;
            gameCamera.transform.position = position;
            CameraWorldPosition = position;
        }

        public void Dispose()
        {
            Stack.Dispose();
            if (Instance == this) Instance = null;
        }

        // ---------------------------------------------------------------------
        // Private GameCamera fields, read and written through field refs; a missing field turns
        // off the feature that uses it.
        // ---------------------------------------------------------------------
        private static readonly AccessTools.FieldRef<GameCamera, float> DistanceRef = SafeRef<float>("m_distance");
        private static readonly AccessTools.FieldRef<GameCamera, Camera> CameraRef = SafeRef<Camera>("m_camera");
        private static readonly AccessTools.FieldRef<GameCamera, float> ShakeRef = SafeRef<float>("m_shakeIntensity");
        private static readonly AccessTools.FieldRef<GameCamera, bool> ShakeEnabledRef = SafeRef<bool>("m_cameraShakeEnabled");

        private static AccessTools.FieldRef<GameCamera, T> SafeRef<T>(string field)
        {
            try { return AccessTools.FieldRefAccess<GameCamera, T>(field); }
            catch (Exception e)
            {
                Plugin.LogOnce("field-" + field, "GameCamera." + field + " not found (" + e.Message + "); the feature using it is off.");
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // Entry points
        // ---------------------------------------------------------------------
        public void OnUpdate()
        {
            if (!VeConfig.Enabled.Value || Plugin.InputBlocked()) return;
            if (Player.m_localPlayer == null) return;

            if (VeConfig.ToggleViewKey.Value.IsDown())
            {
                SetWanted(!FirstPersonWanted, GameCamera.instance);
            }
            if (VeConfig.CalibrationViewKey.Value.IsDown())
            {
                CalibrationViewActive = !CalibrationViewActive;
                Plugin.Log.LogInfo("Calibration view " + (CalibrationViewActive ? "on" : "off") +
                    ". Tune EyeOffsetUp / EyeOffsetForward in Configuration Manager until the green "
                    + "marker sits between the eyes.");
            }
        }

        // Toggling the wish also moves the distance: first person goes to the minimum distance,
        // third person restores the remembered distance if the camera is at the minimum.
        private void SetWanted(bool wanted, GameCamera gameCamera)
        {
            if (wanted == FirstPersonWanted) return;
            FirstPersonWanted = wanted;
            FeelBus.Raise(FeelEventType.ViewChanged, wanted ? 1f : 0f, Vector3.zero,
                wanted ? "first" : "third");
            if (gameCamera == null || DistanceRef == null) return;
            try
            {
                ref float distance = ref DistanceRef(gameCamera);
                if (wanted)
                {
                    if (distance > gameCamera.m_minDistance + 0.3f) rememberedThirdDistance = distance;
                    distance = gameCamera.m_minDistance;
                }
                else if (distance <= gameCamera.m_minDistance + 0.05f)
                {
                    distance = Mathf.Clamp(rememberedThirdDistance, gameCamera.m_minDistance + 1f, gameCamera.m_maxDistance);
                }
            }
            catch (Exception e) { Plugin.LogOnce("distance-write", "Could not change the camera distance (" + e.Message + "); view toggles still work."); }
        }

        // ---------------------------------------------------------------------
        // GameCamera.LateUpdate postfix. The frame-count guard makes the rig run once per frame.
        // ---------------------------------------------------------------------
        public void OnCameraLateUpdate(GameCamera gameCamera)
        {
            if (gameCamera == null) return;
            // Several GameCamera LateUpdate calls in one frame would otherwise step the springs
            // and consume time effects more than once.
            if (lastFrameRun == Time.frameCount) return;
            lastFrameRun = Time.frameCount;
            Camera camera = CameraRef != null ? CameraRef(gameCamera) : null;
            Player player = Player.m_localPlayer;
            if (!VeConfig.Enabled.Value || camera == null || player == null || GameCamera.InFreeFly())
            {
                // Marks the stack as stale so the next running frame resets the layers and the
                // time effects instead of integrating across the gap.
                stackSkipped = true;
                // Only losing the player clears the bound state; a disabled mod, missing camera or
                // free-fly keep the binding and glide progress.
                ReleaseCamera(gameCamera, camera, releaseState: player == null);
                return;
            }
            if (player != boundPlayer) BindPlayer(player);
            if (stackSkipped)
            {
                stackSkipped = false;
                Stack.ResetAll();
                ResetTimeEffects();
            }
            // The clamp at 0.1 s keeps a long hitch from overshooting the springs.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            // The FOV pulse's own spring decays toward zero every frame, kicked by hits.
            fovPulse.Step(0f, FovPulseHz(), 1f, dt);

            ViewContext context = ResolveContext(player, out string auto);
            if (context != lastContext)
            {
                OnContextChanged(lastContext, context, gameCamera);
                lastContext = context;
                ContextName = context.ToString();
            }
            ForcedReason = auto;
            bool allowed = auto == null;

            HandleScrollZoom(gameCamera, player, allowed);

            // ---- glide weight ----
            float target = (FirstPersonWanted && allowed) ? 1f : 0f;
            float glide = Mathf.Max(0.05f, VeConfig.GlideSeconds.Value);
            // Unscaled time keeps the view glide moving at the same speed whatever the game time
            // scale is, including when it is zero.
            glideProgress = Mathf.MoveTowards(glideProgress, target, Time.unscaledDeltaTime / glide);
            FirstPersonWeight = FeelMath.EaseInOut(glideProgress);

            Transform camT = gameCamera.transform;
            Vector3 tpsPosition = camT.position;
            Quaternion tpsRotation = camT.rotation;
            UpstreamFov = camera.fieldOfView;
            float tpsNear = camera.nearClipPlane;
            LastAspect = camera.aspect;

            if (Bones == null || !Bones.Valid)
            {
                Bones = PlayerBones.Find(player);
                if (!Bones.Valid)
                {
                    CalibrationText = "no humanoid head bone found; first person disabled";
                    stackSkipped = true;
                    ReleaseCamera(gameCamera, camera, releaseState: false);
                    return;
                }
            }

            ComputeFirstPersonPose(gameCamera, player, dt, out Vector3 eyeWorld, out Quaternion viewRotation);

            if (CalibrationViewActive)
            {
                WriteCalibrationView(gameCamera, camera);
                return;
            }

            if (FirstPersonWeight <= 0.0001f)
            {
                ReleaseCamera(gameCamera, camera, releaseState: false);
                // Recorded even in third person, so HandleScrollZoom can tell on the next frame
                // whether the distance was at the minimum.
                lastDistanceEnd = DistanceRef != null ? DistanceRef(gameCamera) : -1f;
                return;
            }

            float w = FirstPersonWeight;
            Vector3 finalPosition;
            Quaternion finalRotation;
            if (w >= 0.9999f)
            {
                // At the end of the glide the pose is written exactly.
                finalPosition = eyeWorld;
                finalRotation = viewRotation;
            }
            else
            {
                Vector3 backRight = viewRotation * Vector3.right;
                // The sign of the third-person camera's offset along the view's right axis picks
                // the shoulder the glide arcs over. Below 5 cm the previous side is kept so the
                // arc does not flip.
                float shoulderSigned = Vector3.Dot(tpsPosition - eyeWorld, backRight);
                if (Mathf.Abs(shoulderSigned) > 0.05f) shoulderSide = Mathf.Sign(shoulderSigned);
                // The sine is zero at both ends of the glide and peaks at the midpoint, so the arc
                // never moves the pose at w 0 or w 1.
                float arcHeight = Mathf.Sin(w * Mathf.PI) * Mathf.Max(0f, VeConfig.GlideArcHeight.Value);
                finalPosition = Vector3.Lerp(tpsPosition, eyeWorld, w) + Vector3.up * arcHeight
                                + backRight * (shoulderSide * arcHeight * 0.6f);
                finalRotation = Quaternion.Slerp(tpsRotation, viewRotation, w);
            }
            // A single bad frame would write NaN into the camera transform, so the frame is skipped
            // instead and the vanilla pose stays.
            if (!FeelMath.IsFinite(finalPosition) || !FeelMath.IsFinite(finalRotation))
            {
                Plugin.LogOnce("nan-pose", "The first-person pose went non-finite once; using the vanilla pose for that frame.");
                return;
            }
            camT.SetPositionAndRotation(finalPosition, finalRotation);
            CameraWorldPosition = finalPosition;

            // ---- FOV and near clip ----
            float firstFov = Mathf.Clamp(VeConfig.FieldOfView.Value, 60f, 80f);
            // With a running mod present, the upstream widening above the first-person FOV is carried
            // over, scaled.
            float wantedFov = firstFov;
            if (Compat.RealisticRunningPresent)
            {
                wantedFov = firstFov + Mathf.Max(0f, UpstreamFov - firstFov)
                          * Mathf.Max(0f, VeConfig.FirstPersonFovSwingScale.Value);
            }
            // Shared FOV offsets and the pulse are added, each bounded; the result never drops below
            // the first-person FOV.
            float pulseLimit = Mathf.Max(0f, VeConfig.FovPulseLimit.Value);
            float shared = Mathf.Clamp(VikingEyesApi.TotalFovOffset(), -30f, pulseLimit + 30f);
            float kick = Mathf.Clamp(fovPulse.Value, -pulseLimit, pulseLimit);
            // Example: first FOV 70, shared offset -10 and no pulse gives 60, which is raised back
            // to 70.
            wantedFov = Mathf.Max(firstFov, wantedFov + shared + kick);
            // The FOV is blended from the upstream value by the glide weight, so it only reaches
            // the first-person value once the glide is complete.
            float targetFov = Mathf.Lerp(UpstreamFov, wantedFov, w);
            camera.fieldOfView = targetFov;
            // Keep the sky camera's FOV in step.
            if (gameCamera.m_skyCamera != null) gameCamera.m_skyCamera.fieldOfView = targetFov;
            LastFov = targetFov;
            float veNear = Mathf.Lerp(tpsNear, Mathf.Clamp(VeConfig.NearClip.Value, 0.02f, 0.1f), w);
            camera.nearClipPlane = veNear;
            LastNearClip = veNear;
            wroteLastFrame = true;
            lastDistanceEnd = DistanceRef != null ? DistanceRef(gameCamera) : -1f;
        }

        private void ReleaseCamera(GameCamera gameCamera, Camera camera, bool releaseState)
        {
            FirstPersonWeight = 0f;
            // No FOV restore here; the near clip is restored only if it was written last frame.
            if (wroteLastFrame && camera != null && gameCamera != null)
            {
                // Restored to m_nearClipPlaneMax, not to the near clip read before writing.
                camera.nearClipPlane = gameCamera.m_nearClipPlaneMax;
            }
            wroteLastFrame = false;
            if (releaseState)
            {
                glideProgress = 0f;
                boundPlayer = null;
                Bones = null;
                anchorInitialised = false;
                Stack.ResetAll();
                ResetTimeEffects();
            }
        }

        private void BindPlayer(Player player)
        {
            boundPlayer = player;
            Bones = PlayerBones.Find(player);
            anchorInitialised = false;
            headRestCaptured = false;
            for (int i = 0; i < postureMeasured.Length; i++) postureMeasured[i] = false;
            Stack.ResetAll();
            ResetTimeEffects();
            // Spawn starts in the configured view without a glide; in first person the distance is
            // set to the minimum once here.
            FirstPersonWanted = VeConfig.FirstPersonOnSpawn.Value;
            // Setting progress straight to 0 or 1 means there is no glide from the previous view
            // on spawn.
            glideProgress = FirstPersonWanted ? 1f : 0f;
            lastContext = ViewContext.None;
            ContextName = "None";

            if (FirstPersonWanted && GameCamera.instance != null && DistanceRef != null)
            {
                // Failures are ignored here; the view still works without the distance change.
                try { DistanceRef(GameCamera.instance) = GameCamera.instance.m_minDistance; }
                catch { }
            }
            CalibrationText = Bones.Valid
                ? "head bone '" + Bones.Head.name + "'"
                : "no humanoid head bone";
            Plugin.Verbose("Bound to local player " + player.GetPlayerName() + "; " + CalibrationText);
        }

        // ---------------------------------------------------------------------
        // Context
        // ---------------------------------------------------------------------
        private ViewContext ResolveContext(Player player, out string forcedReason)
        {
            forcedReason = null;
            if (player.IsDead()) { forcedReason = "dead"; return ViewContext.Dead; }
            if (player.InCutscene() || player.InIntro()) { forcedReason = "cutscene"; return ViewContext.Cutscene; }
            string requester;
            // The order of these checks is the priority order. Death and cutscenes win over API
            // requests, and those win over the configurable contexts.
            if (VikingEyesApi.HasThirdPersonRequest(out requester)) { forcedReason = "requested: " + requester; return ViewContext.Requested; }

            if (player.GetControlledShip() != null)
            {
                // GetControlledShip() tells the player at the wheel apart from one who is only aboard.
                if (VeConfig.ThirdPersonAtHelm.Value) forcedReason = "at the helm";
                return ViewContext.Helm;
            }
            if (player.InEmote() && VeConfig.ThirdPersonForEmotes.Value) { forcedReason = "emote"; return ViewContext.Emote; }
            if (player.InPlaceMode() && VeConfig.ThirdPersonWhenBuilding.Value && IsBuildingTool(player))
            {
                forcedReason = "building"; return ViewContext.Building;
            }
            if (player.InBed()) { if (!VeConfig.FirstPersonWhenSeated.Value) forcedReason = "in bed"; return ViewContext.Bed; }
            if (player.IsAttached() || player.IsSitting())
            {
                if (!VeConfig.FirstPersonWhenSeated.Value) forcedReason = "seated";
                return ViewContext.Seated;
            }
            if (VeConfig.ThirdPersonWhileClimbing.Value && Compat.IsClimbing(player))
            {
                forcedReason = "climbing"; return ViewContext.Climbing;
            }
            return ViewContext.Exploring;
        }

        // The hoe and the cultivator are build tools too, but they do not count as building.
        private static bool IsBuildingTool(Player player)
        {
            PieceTable tool = player.GetBuildTool();
            // With no build tool found, the player counts as building.
            if (tool == null) return true;
            string name = tool.name ?? "";
            return name.IndexOf("Hoe", StringComparison.OrdinalIgnoreCase) < 0
                   && name.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private void OnContextChanged(ViewContext from, ViewContext to, GameCamera gameCamera)
        {
            // Right after binding there is no real transition, so the spawn view chosen in
            // BindPlayer is kept.
            if (from == ViewContext.None) return;              // first frame after binding
            bool thirdPerson;
            switch (to)
            {
                case ViewContext.Dead:
                case ViewContext.Cutscene:
                case ViewContext.Requested:
                case ViewContext.Building:
                case ViewContext.Emote:
                    thirdPerson = true;
                    break;
                case ViewContext.Helm:
                    thirdPerson = VeConfig.ThirdPersonAtHelm.Value;
                    break;
                case ViewContext.Climbing:
                    thirdPerson = VeConfig.ThirdPersonWhileClimbing.Value;
                    break;
                case ViewContext.Seated:
                case ViewContext.Bed:
                    thirdPerson = !VeConfig.FirstPersonWhenSeated.Value;
                    break;
                default:
                    thirdPerson = false;
                    break;
            }
            if (thirdPerson)
            {
                // Entering a third-person context restores the remembered distance.
                if (gameCamera != null && DistanceRef != null)
                {
                    ref float distance = ref DistanceRef(gameCamera);
                    // Distance is only restored when the camera sits at the minimum, so a distance
                    // the player has already chosen is kept.
                    if (distance <= gameCamera.m_minDistance + 0.05f)
                    {
                        distance = Mathf.Clamp(rememberedThirdDistance, gameCamera.m_minDistance + 1f, gameCamera.m_maxDistance);
                    }
                }
                return;
            }
            // Any other context returns to first person at the minimum distance.
            if (!FirstPersonWanted)
            {
                FirstPersonWanted = true;
                FeelBus.Raise(FeelEventType.ViewChanged, 1f, Vector3.zero, "context");
            }
            if (gameCamera != null && DistanceRef != null)
            {
                ref float distance = ref DistanceRef(gameCamera);
                // Only a distance clearly past the minimum (more than 0.3) is remembered, so a
                // near-minimum value does not overwrite a real third-person distance.
                if (distance > gameCamera.m_minDistance + 0.3f) rememberedThirdDistance = distance;
                distance = gameCamera.m_minDistance;
            }
        }

        private void HandleScrollZoom(GameCamera gameCamera, Player player, bool allowed)
        {
            // While a context forces third person, the wheel is left to the game and no view
            // switch is taken from it.
            if (DistanceRef == null || !allowed) return;       // forced contexts keep full control
            ref float distance = ref DistanceRef(gameCamera);
            float min = gameCamera.m_minDistance;

            if (FirstPersonWanted)
            {
                if (distance > min + 0.01f)
                {
                    // The distance was at the minimum last frame, so the wheel moved it out:
                    // that is the switch to third person.
                    if (VeConfig.ScrollSwitchesView.Value && lastDistanceEnd >= 0f && lastDistanceEnd <= min + 0.01f)
                    {
                        FirstPersonWanted = false;
                        FeelBus.Raise(FeelEventType.ViewChanged, 0f, Vector3.zero, "scroll");
                    }
                    else if (!VeConfig.ScrollSwitchesView.Value)
                    {
                        // With scroll switching off, first person pins the distance to the minimum
                        // each frame.
                        distance = min;
                    }
                }
                return;
            }

            if (!VeConfig.ScrollSwitchesView.Value || !ScrollInputAllowed(player)) return;
            // Both this frame and last frame have to be at the minimum, so scrolling in to the
            // minimum does not go straight on into first person.
            bool atMinimum = distance <= min + 0.01f && lastDistanceEnd >= 0f && lastDistanceEnd <= min + 0.01f;
            // Mouse wheel in, or the controller zoom-in combination.
            bool inward = ZInput.GetMouseScrollWheel() > 0f
                          || (ZInput.GetButton("JoyAltKeys") && ZInput.GetButton("JoyCamZoomIn"));
            if (atMinimum && inward)
            {
                FirstPersonWanted = true;
                FeelBus.Raise(FeelEventType.ViewChanged, 1f, Vector3.zero, "scroll");
            }
        }

        private static bool ScrollInputAllowed(Player player)
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (global::Console.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible()) return false;
            if (Minimap.IsOpen() || Hud.IsPieceSelectionVisible() || Hud.InRadial()) return false;
            if (player.InPlaceMode()) return false;
            return true;
        }

        // ---------------------------------------------------------------------
        // Pose
        // ---------------------------------------------------------------------
        private void ComputeFirstPersonPose(GameCamera gameCamera, Player player, float dt, out Vector3 eyeWorld, out Quaternion viewRotation)
        {
            Transform root = player.transform;
            Transform head = Bones.Head;
            Quaternion eye = player.m_eye != null ? player.m_eye.rotation : root.rotation;
            // Unity is Y-up left-handed (forward x up = right): yaw 0 = north = +z, 90 = east = +x.
            Vector3 fwd = eye * Vector3.forward;
            float pitch = -Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
            float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            // Posture is tracked relative to the feet, in the frame of the look yaw.
            Quaternion yawOnly = Quaternion.Euler(0f, yaw, 0f);
            Quaternion inverseYaw = Quaternion.Inverse(yawOnly);
            LastPitch = pitch;

            // The clock the head detail and the motion stack run on; see ConsumeTimeEffects.
            float frozenSeconds = ConsumeTimeEffects(dt);

            // ---- body tilt -------------------------------------------------
            Transform visual = Bones.Visual;
            Vector3 bodyCentre = visual != null ? visual.position : root.position;
            Quaternion bodyYaw = Quaternion.Euler(0f, root.eulerAngles.y, 0f);
            // The body's rotation relative to an upright copy of the root yaw; a non-finite result
            // falls back to identity, which means no tilt.
            Quaternion bodyLocal = visual != null ? Quaternion.Inverse(bodyYaw) * visual.rotation : Quaternion.identity;
            if (!FeelMath.IsFinite(bodyLocal)) bodyLocal = Quaternion.identity;
            // Body-about-root, in world axes.
            Quaternion bodyRotation = bodyYaw * bodyLocal * Quaternion.Inverse(bodyYaw);
            float carry = Mathf.Clamp(VeConfig.BodyTiltCarry.Value, 0f, 1f);
            float followHz = Mathf.Clamp(VeConfig.BodyTiltFollowHz.Value, 0f, 30f);
            // Before the anchor is initialised, or with a follow rate of 0, the smoothed tilt
            // snaps to the current value.
            bodyTiltSmoothed = !anchorInitialised || followHz <= 0f
                ? bodyLocal
                : Quaternion.Slerp(bodyTiltSmoothed, bodyLocal, 1f - Mathf.Exp(-TwoPi * followHz * dt));
            Quaternion bodyTilt = Quaternion.Slerp(Quaternion.identity,
                bodyYaw * bodyTiltSmoothed * Quaternion.Inverse(bodyYaw), carry);

            // ---- the eye with the body tilt taken out ----------------------
            Vector3 offset = new Vector3(
                0f, VeConfig.EyeOffsetUp.Value, VeConfig.EyeOffsetForward.Value);
            Vector3 offsetWorld = yawOnly * offset;

            // Un-rotating the head about the body centre gives the eye position as if the body
            // were upright, so posture averaging is not corrupted by rolls.
            Vector3 anatomicalEyeWorld = bodyCentre + Quaternion.Inverse(bodyRotation) * (head.position - bodyCentre) + offsetWorld;

            // Only part of the tilt is carried into the eye offset; 0 leaves the offset upright.
            float share = Mathf.Clamp01(VeConfig.EyeOffsetTiltShare.Value);
            AnimatedEyeWorld = head.position
                + Quaternion.Slerp(Quaternion.identity, bodyRotation, share) * offsetWorld;
            Vector3 feet = root.position;
            Vector3 centredEye = inverseYaw * (anatomicalEyeWorld - feet);

            BodyTiltDegrees = Quaternion.Angle(Quaternion.identity, bodyRotation);

            // ---- posture, separated from motion ----
            UpdatePosture(player, dt);
            int postureSlot = (int)posture;
            float postureSeconds = FollowsHeadClosely(posture) ? 0.2f : 1.2f;
            // Samples are taken only after 0.35 s in a posture and never during an attack, so
            // transitions and swings do not enter the averages.
            bool sampleValid = postureTime > 0.35f && !player.InAttack();
            if (!postureMeasured[postureSlot] && sampleValid) { postureAverage[postureSlot] = centredEye; postureMeasured[postureSlot] = true; }
            else if (postureMeasured[postureSlot] && sampleValid)
            {
                // An exponential average with a time constant of postureSeconds. Close-following
                // postures use 0.2 s and the rest 1.2 s.
                float ka = 1f - Mathf.Exp(-dt / postureSeconds);
                postureAverage[postureSlot] = Vector3.Lerp(postureAverage[postureSlot], centredEye, ka);
            }
            Vector3 anchorTarget = PostureTarget(posture, centredEye);

            if (!anchorInitialised)
            {
                // On the first frame every spring starts at the current pose, so there is no jump
                // in from zero.
                anchorSpring.Reset(centredEye);
                headSpring.Reset(Vector3.zero);
                headRollSpring.Reset(0f);
                anchorInitialised = true;
            }
            float anchorHz = Mathf.Max(0.2f, VeConfig.PostureFollowHz.Value);
            if (FollowsHeadClosely(posture)) anchorHz *= 2.5f;             // attached/bed/dodge/climb track the head
            // Second-order follower; target changes are the only inputs.
            anchorSpring.Step(anchorTarget, anchorHz, 1f, dt);
            Vector3 anchorLocal = anchorSpring.Value;
            PostureHeight = anchorLocal.y;

            // ---- bounded head detail above the stable anchor ----
            // The head bone adds bounded detail on top of the anchor and does not replace it. Running
            // scales it down, since a fast sway reads as nausea rather than presence.
            float influence = Mathf.Clamp(VeConfig.HeadBoneInfluence.Value, 0f, 1f);
            if (player.IsRunning()) influence *= Mathf.Max(0f, VeConfig.HeadInfluenceWhileRunning.Value);
            // While attacking the influence glides toward the configured attack value and the detail
            // spring follows faster.
            attackBlend.Step(player.InAttack() ? 1f : 0f,
                player.InAttack() ? 8f : 2.5f, 1f, dt);
            float attackWeight = Mathf.Clamp01(attackBlend.Value);
            influence = Mathf.Lerp(influence, Mathf.Clamp01(VeConfig.AttackHeadFollow.Value), attackWeight);
            float detailHz = Mathf.Lerp(Mathf.Max(0.5f, VeConfig.HeadBoneSmoothingHz.Value), 10f, attackWeight);
            // The head spring runs on the time-effect clock, so hit-stop freezes the head detail
            // while the anchor keeps following on real time.
            headSpring.Step(centredEye - anchorLocal, detailHz, 1f, frozenSeconds);
            Vector3 headOffset = headSpring.Value * influence;
            HeadInfluenceOffset = headOffset;

            Vector3 uprightEyeWorld = feet + yawOnly * (anchorLocal + headOffset);
            // The upright eye is carried around the body centre by the carried tilt. The eye
            // offset is rotated only by share, matching AnimatedEyeWorld.
            Vector3 stabilisedEyeWorld = bodyCentre + bodyTilt * (uprightEyeWorld - offsetWorld - bodyCentre)
                + Quaternion.Slerp(Quaternion.identity, bodyTilt, share) * offsetWorld;
            EyeAnchorWorld = stabilisedEyeWorld;
            if (BodyTiltDegrees > 3f && VeConfig.VerboseLogging.Value && Time.time >= nextTiltLog)
            {
                nextTiltLog = Time.time + 0.25f;
                Plugin.Verbose("[tilt] body " + BodyTiltDegrees.ToString("0") + " deg, eyes to head "
                    + Vector3.Distance(stabilisedEyeWorld, AnimatedEyeWorld).ToString("0.00")
                    + " m (untilted " + Vector3.Distance(uprightEyeWorld, AnimatedEyeWorld).ToString("0.00") + " m)");
            }

            // ---- neck pivot below and behind the eyes ----
            float pivotDown = Mathf.Clamp(VeConfig.NeckPivotBelow.Value, 0f, 0.3f);
            float pivotBack = Mathf.Clamp(VeConfig.NeckPivotBehind.Value, 0f, 0.3f);
            Vector3 pivotToEye = new Vector3(0f, pivotDown, pivotBack);
            Vector3 pivotOffset = yawOnly * pivotToEye;
            Vector3 pivotWorld = stabilisedEyeWorld - pivotOffset;
            Vector3 pivotUprightWorld = uprightEyeWorld - pivotOffset;
            NeckPivotWorld = pivotWorld;
            // The view eye swings round the pivot with the look rotation.
            Vector3 viewEyeWorld = pivotWorld + eye * pivotToEye;
            float liftFade = 1f - FeelMath.SmoothStep01(VeConfig.LiftFadeStartPitch.Value,
                                                         Mathf.Max(VeConfig.LiftFadeStartPitch.Value + 1f, VeConfig.LiftFadeEndPitch.Value), pitch);
            liftFadeSpring.Step(liftFade, 6f, 1f, dt);
            float presenceLift = Mathf.Clamp(VeConfig.PresenceLift.Value, 0f, 0.3f) * Mathf.Clamp01(liftFadeSpring.Value);
            if (posture == Posture.Bed || posture == Posture.Dodging) presenceLift = 0f;
            viewEyeWorld += Vector3.up * presenceLift;
            LiftApplied = presenceLift;
            // Un-rotating by the body tilt keeps a whole-body roll from being counted as head
            // roll.
            float headRoll = MeasureHeadRoll(Quaternion.Inverse(bodyRotation) * head.rotation, root, eye);
            headRollSpring.Step(headRoll * Mathf.Clamp(VeConfig.HeadRollShare.Value, 0f, 0.5f),
                                Mathf.Max(0.5f, VeConfig.HeadBoneSmoothingHz.Value), 1f, frozenSeconds);

            // ---- motion stack ----
            frame.Player = player;
            frame.Dt = frozenSeconds;
            frame.Time = Time.time;
            frame.LookRotation = eye;
            frame.LookPitch = pitch;
            frame.LookYaw = yaw;
            frame.Grounded = player.IsOnGround() && posture != Posture.Climbing;
            frame.Velocity = player.GetVelocity();
            frame.FirstPersonWeight = FirstPersonWeight;
            frame.Feet = feet;
            frame.EyeBase = viewEyeWorld;
            // Maps from the look frame to the yaw-only frame for layers that work in yaw space.
            frame.YawToCamera = Quaternion.Inverse(eye) * yawOnly;
            FeedVanillaShake(gameCamera);
            Stack.Tick(frame);
            // The stabilised stack output is gaze-corrected below; the free output is added after
            // correction, so it is never counted against the gaze.
            Vector3 stackedWorld = viewEyeWorld + eye * Stack.StabilisedPosition;
            Quaternion stackedRotation = eye * Euler(Stack.StabilisedRotation);
            stackedRotation = StabiliseGaze(player, viewEyeWorld, eye, stackedWorld, stackedRotation, dt);
            Vector3 gazeWorld = stackedWorld + stackedRotation * Stack.FreePosition;
            Quaternion gazeRotation = stackedRotation * Euler(Stack.FreeRotation) * Quaternion.Euler(0f, 0f, headRollSpring.Value);

            // ---- keep the eye above the water surface while swimming, unless diving ----
            float waterLevel = Floating.GetLiquidLevel(gazeWorld, 1f, LiquidType.All);
            // Levels at or below -10000 are treated as no liquid found.
            if (waterLevel > -10000f && gazeWorld.y < waterLevel + 0.06f && player.IsSwimming() && !MovementHooks.IsDiving(player, waterLevel))
            {
                gazeWorld.y = waterLevel + 0.06f;
            }

            // ---- collision: upright pivot to tilted pivot, then pivot to eye ----
            Vector3 pivotResolved = ResolveCollision(gameCamera, pivotUprightWorld, pivotWorld);
            float collisionPull = CollisionPull;
            Vector3 finalWorld = ResolveCollision(gameCamera, pivotResolved, gazeWorld);
            // ResolveCollision sets CollisionPull to zero on each call, so the first cast's pull
            // is saved and added back to get the total.
            CollisionPull += collisionPull;

            EyeHeightAboveFeet = finalWorld.y - feet.y;
            eyeWorld = finalWorld;
            viewRotation = gazeRotation;
        }

        // Find the current posture before applying temporal averaging.
        private void UpdatePosture(Player player, float dt)
        {
            Posture next;
            if (player.InBed()) next = Posture.Bed;
            else if (player.IsAttached() || player.IsSitting()) next = Posture.Attached;
            else if (player.InDodge()) next = Posture.Dodging;
            else if (Compat.IsClimbing(player)) next = Posture.Climbing;
            else if (player.IsSwimming()) next = Posture.Swimming;
            else if (player.IsCrouching()) next = Posture.Crouching;
            else next = Posture.Standing;

            if (next != posture) { posture = next; postureTime = 0f; }
            else postureTime += dt;
        }

        private Vector3 PostureTarget(Posture current, Vector3 sample)
        {
            int slot = (int)current;
            // Close-following postures always fall through, so they follow the live sample or
            // their fast average and never settle on a stale value.
            if (postureMeasured[slot] && !FollowsHeadClosely(current)) return postureAverage[slot];
            Vector3 standing = postureMeasured[(int)Posture.Standing] ? postureAverage[(int)Posture.Standing] : sample;
            switch (current)
            {
                case Posture.Crouching:          // height falls; the eye moves a little forward
                    // Example: a standing eye at 1.6 m gives a crouch target of about 1.15 m, 10
                    // cm further forward.
                    return new Vector3(standing.x, standing.y * 0.72f, standing.z + 0.10f);
                case Posture.Dodging:            // lower, horizontal kept
                    // The dodge eye is kept at least 0.5 m above the feet.
                    return new Vector3(standing.x, Mathf.Max(0.5f, standing.y - 0.4f), standing.z);
                case Posture.Swimming:
                    return postureMeasured[slot] ? postureAverage[slot] : sample;
                case Posture.Attached:
                case Posture.Bed:
                case Posture.Climbing:
                    return postureMeasured[slot] ? postureAverage[slot] : sample;
                default:
                    return standing;
            }
        }

        private static bool FollowsHeadClosely(Posture current)
        {
            return current == Posture.Attached || current == Posture.Bed || current == Posture.Dodging || current == Posture.Climbing;
        }

        // Head roll against the rest pose captured while standing still; zero until captured.
        private float MeasureHeadRoll(Quaternion headRotation, Transform root, Quaternion look)
        {
            if (!headRestCaptured)
            {
                // The rest pose is captured only after 0.5 s of standing at under 0.2 m/s, so the
                // reference is not skewed by motion.
                if (posture == Posture.Standing && postureTime > 0.5f)
                {
                    Player p = Bones.Player;
                    if (p.GetVelocity().sqrMagnitude < 0.04f)
                    {
                        // Stored in head-local space, so roll is measured as the change of that up
                        // vector against the world up seen along the view.
                        headRestUpLocal = Quaternion.Inverse(headRotation) * root.up;
                        headRestCaptured = true;
                    }
                }
                return 0f;
            }
            Vector3 direction = look * Vector3.forward;
            Vector3 up = Vector3.ProjectOnPlane(headRotation * headRestUpLocal, direction);
            Vector3 reference = Vector3.ProjectOnPlane(Vector3.up, direction);
            if (up.sqrMagnitude < 1e-4f || reference.sqrMagnitude < 1e-4f) return 0f;
            return Mathf.Clamp(Vector3.SignedAngle(reference, up, direction), -30f, 30f);
        }

        private void FeedVanillaShake(GameCamera gameCamera)
        {
            if (ShakeRef == null) return;                       // field not found
            // A missing enabled field counts as shake enabled.
            bool enabled = ShakeEnabledRef == null || ShakeEnabledRef(gameCamera);
            traumaLayer.SetVanillaShake(enabled ? ShakeRef(gameCamera) : 0f);
        }

        // ---------------------------------------------------------------------
        // Gaze stabilisation. The motion stack moves the eye; the view is turned back toward a
        // look target found along the unmoved view, so what the player looks at stays put. The
        // weight fades in above the minimum focus distance.
        private Quaternion StabiliseGaze(Player player, Vector3 basePosition, Quaternion baseRotation,
            Vector3 movedPosition, Quaternion movedRotation, float dt)
        {
            float amount = Mathf.Clamp01(VeConfig.GazeStabilisation.Value);
            float minFocus = Mathf.Max(0.2f, VeConfig.GazeMinDistance.Value);
            float maxFocus = Mathf.Max(minFocus + 1f, VeConfig.GazeMaxDistance.Value);
            Vector3 lookDir = baseRotation * Vector3.forward;
            float targetDistance = maxFocus;
            {
                RaycastHit hit;
                int mask = FocusMask();
                if (Physics.Raycast(basePosition + lookDir * 0.1f, lookDir, out hit, maxFocus, mask, QueryTriggerInteraction.Ignore))
                {
                    // The focus point is set 0.1 m past the surface; the ray also starts 0.1 m
                    // forward of the eye.
                    targetDistance = Mathf.Clamp(hit.distance + 0.1f, 0.1f, maxFocus);
                }
            }
            focusSpring.Step(targetDistance, 4f, 1f, dt);
            FocusDistance = Mathf.Max(0.1f, focusSpring.Value);

            // Weight falls smoothly below the minimum rather than snapping off.
            float trust = FeelMath.SmoothStep01(minFocus, minFocus + 1f, FocusDistance);
            GazeWeight = amount * trust;
            // When nothing moved the eye or view, the correction is skipped and the rotation is
            // returned unchanged.
            if (GazeWeight <= 0.001f || ((movedPosition - basePosition).sqrMagnitude < 1e-8f && Quaternion.Angle(baseRotation, movedRotation) < 1e-3f))
            {
                GazeCorrectionDegrees = 0f;
                return movedRotation;
            }

            Vector3 focus = basePosition + lookDir * Mathf.Clamp(FocusDistance, minFocus, maxFocus);
            Vector3 target = focus - movedPosition;
            if (target.sqrMagnitude < 1e-6f) return movedRotation;

            // The rotation that turns the moved view back onto the focus point found along the
            // unmoved view.
            Quaternion full = Quaternion.FromToRotation(movedRotation * Vector3.forward, target.normalized);
            Quaternion weighted = Quaternion.Slerp(Quaternion.identity, full, GazeWeight);
            GazeCorrectionDegrees = Quaternion.Angle(Quaternion.identity, weighted);
            Stack.NoteGazeCorrection(GazeCorrectionDegrees);
            return weighted * movedRotation;
        }

        // ---------------------------------------------------------------------
        // Sphere cast from pivot to eye against the camera-blocking layers; the eye stops just short
        // of the first hit.
        private Vector3 ResolveCollision(GameCamera gameCamera, Vector3 pivot, Vector3 eye)
        {
            Vector3 direction = eye - pivot;
            float distance = direction.magnitude;
            CollisionPull = 0f;
            if (distance < 0.0001f) return eye;
            Vector3 unit = direction / distance;
            float radius = Mathf.Clamp(VeConfig.CollisionRadius.Value, 0.01f, 0.3f);
            RaycastHit hit;
            if (Physics.SphereCast(pivot, radius, unit, out hit, distance, (int)gameCamera.m_blockCameraMask, QueryTriggerInteraction.Ignore))
            {
                // Stops 5 mm short of the hit, never behind the pivot.
                float adjusted = Mathf.Max(0f, hit.distance - 0.005f);
                CollisionPull = distance - adjusted;
                return pivot + unit * adjusted;
            }
            return eye;
        }

        private static int FocusMask()
        {
            // Zero is used as the not-yet-built marker; the mask is built once and shared.
            if (focusMask == 0)
            {
                focusMask = LayerMask.GetMask(new string[]
                {
                    "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle",
                    "character", "character_net", "character_ghost", "Water"
                });
            }
            return focusMask;
        }

        private static Quaternion Euler(Vector3 pitchYawRoll)
        {
            return Quaternion.Euler(pitchYawRoll.x, pitchYawRoll.y, pitchYawRoll.z);
        }

        private void WriteCalibrationView(GameCamera gameCamera, Camera camera)
        {
            Transform root = Bones.Player.transform;
            Vector3 forward = Bones.Player.m_eye != null ? Bones.Player.m_eye.forward : root.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-4f) forward = root.forward;
            forward.Normalize();
            Vector3 position = EyeAnchorWorld + forward * 0.55f + Vector3.up * 0.04f;
            Quaternion rotation = Quaternion.LookRotation(EyeAnchorWorld - position, Vector3.up);
            gameCamera.transform.SetPositionAndRotation(position, rotation);
            camera.nearClipPlane = 0.02f;
            CameraWorldPosition = position;
            // The calibration view reports a weight of 0 but sets wroteLastFrame, so the near clip
            // is still restored on release.
            FirstPersonWeight = 0f;
            wroteLastFrame = true;
        }

    }
}
