/*
 * Shows the local player's own body in first person while hiding the head pieces that would block
 * the camera. Each frame, BeforeRig puts every guarded bone back to the animator's pose, and
 * AfterRig then binds to the local player, rebuilds skinned copies of the body, chest and leg
 * meshes when equipment changes, and decides whether the head is hidden. The copies use the
 * original bones, except that head bones are swapped for collapsed proxies, so only the copies
 * show a head-less body; the originals, the head pieces and nearby hand items are hidden only
 * between the main camera's preCull and postRender callbacks. AfterRig also shrinks held items,
 * bends the spine and upper body toward the look, drives look sway and the weapon hold, and
 * collapses arm segments that come near the camera. FixedTick separately turns the player's root
 * toward the look yaw while standing still. The hidden lists, proxies and arm segments are built
 * together by Rebuild and are all cleared together by DestroyCopies.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace VikingEyes
{
    // Owns toggling the body. The GameCamera.LateUpdate postfix calls BeforeRig/AfterRig; the camera
    // callbacks hide the original head pieces just around the main camera's render,
    // while head-less skinned copies of the body meshes stay visible.
    internal sealed class BodyPresence
    {
        /// <summary>
        /// Set by the constructor; Dispose clears it only while it still points at this instance,
        /// so disposing an older instance leaves a newer one registered.
        /// </summary>
        public static BodyPresence Instance;
        /// <summary>
        /// "idle" while disabled or without a player, "no humanoid rig" when the bones are
        /// unusable, and a status summary only when DebugOverlay is on; otherwise it keeps whatever
        /// it last held.
        /// </summary>
        public string StatusText = "idle";

        /// <summary>
        /// Added to the camera's last near clip distance to get the radius for left-hand items
        /// while a shield is placed, and capped by the cull radius: a near clip of 0.05 gives 0.08
        /// m.
        /// </summary>
        private const float ShieldNearMargin = 0.03f;

        /// <summary>
        /// The player that the copies, proxies, spine tweaks and hold were built for; a different
        /// local player makes AfterRig call Bind.
        /// </summary>
        private Player boundPlayer;
        private VisEquipment vis;
        private PlayerBones bones;

        // Reused for every copy instead of being allocated per sync.
        private MaterialPropertyBlock block;
        /// <summary>
        /// SyncCopies moves this 0.25 s ahead, so materials and property blocks reach the copies at
        /// most about four times a second.
        /// </summary>
        private float nextSyncTime;
        /// <summary>
        /// True while the copies are shown and OnPreCull hides the originals; it is changed only
        /// through SetHideActive, which also switches the copies.
        /// </summary>
        private bool hideActive;
        /// <summary>
        /// Starts true so the first AfterRig after construction builds the copies; MarkDirty and
        /// Bind set it again.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Keeps HookCamera from subscribing the callbacks twice and UnhookCamera from removing
        /// callbacks that were never added.
        /// </summary>
        private bool cameraHooked;
        /// <summary>
        /// Number of handItems entries that came from the left item instance; because the left hand
        /// is added first, indices below this value are left-hand renderers.
        /// </summary>
        private int leftHandItems;
        /// <summary>
        /// Set once the weapon hold throws, after which the hold is skipped until the next Bind
        /// clears it.
        /// </summary>
        private bool holdBroken;
        /// <summary>
        /// One entry per skinned copy, each paired with the original renderer it mirrors.
        /// </summary>
        private readonly List<BodyCopy> copies = new List<BodyCopy>();
        /// <summary>
        /// Head pieces, renderers under the head bone and the originals of every copy; all of them
        /// are hidden in OnPreCull while hideActive is set.
        /// </summary>
        private readonly List<HiddenRenderer> hidden = new List<HiddenRenderer>();
        /// <summary>
        /// Renderers of the held item instances, left hand first; UpdateNearCulling tests each of
        /// them against the camera every frame.
        /// </summary>
        private readonly List<Renderer> handItems = new List<Renderer>();
        /// <summary>
        /// Shoulder and cape renderers, hidden only when HideCapeFromEyes is on.
        /// </summary>
        private readonly List<HiddenRenderer> capeHidden = new List<HiddenRenderer>();
        /// <summary>
        /// Rebuilt every AfterRig by UpdateNearCulling with the hand items that are currently too
        /// close; the entries themselves come from handEntries.
        /// </summary>
        private readonly List<HiddenRenderer> handHidden = new List<HiddenRenderer>();
        /// <summary>
        /// Maps an original bone to its proxy child, shared by all copies, so each bone gets one
        /// proxy however many meshes are skinned to it.
        /// </summary>
        private readonly Dictionary<Transform, Transform> proxies = new Dictionary<Transform, Transform>();
        private readonly List<Transform> headProxies = new List<Transform>();
        /// <summary>
        /// Built lazily when the first arm proxy is registered, and cleared with the proxies in
        /// DestroyCopies.
        /// </summary>
        private readonly List<ArmSegment> armSegments = new List<ArmSegment>();
        /// <summary>
        /// Scratch lists reused across calls to avoid allocations; each fill is preceded by a
        /// Clear.
        /// </summary>
        private readonly List<Renderer> scratchRenderers = new List<Renderer>();
        private readonly List<Material> scratchMaterials = new List<Material>();

        // Spine bones follow the look pitch and the upper-body twist by a capped angle.
        private readonly BoneTweak[] spineTweaks = { new BoneTweak(), new BoneTweak(), new BoneTweak() };
        /// <summary>
        /// Filled by GetSpineChain during Bind; slots beyond the count it returns are left unused
        /// and their tweaks get a null bone.
        /// </summary>
        private readonly Transform[] spineChain = new Transform[3];

        // Every bone tweak that is put back to the animator's pose at the start of a frame.
        private readonly List<BoneTweak> guardedBones = new List<BoneTweak>();

        // Weapon and shield hold for the arms.
        private readonly WeaponHold hold = new WeaponHold();

        /// <summary>
        /// Spring state for the look sway, one per axis, driven in ApplyBodyTweaks from the look
        /// rates and handed to the weapon hold.
        /// </summary>
        private Spring1 swayYaw;
        private Spring1 swayPitch;
        /// <summary>
        /// Look angles from the previous ApplyBodyTweaks, used to turn the change into degrees per
        /// second.
        /// </summary>
        private float lastLookYaw;
        private float lastLookPitch;
        /// <summary>
        /// Cleared whenever first person drops out, so the first frame back seeds the last angles
        /// and resets the springs instead of producing a rate spike.
        /// </summary>
        private bool lookInitialised;
        /// <summary>
        /// True while FixedTick is turning the root toward the look; it engages past the threshold
        /// and lets go at a small residual.
        /// </summary>
        private bool legsTurning;

        /// <summary>
        /// First scale seen for each held item instance; scaling always starts from this value, so
        /// repeated frames do not compound the shrink.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> heldOriginalScale =
            new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Scratch list for destroyed keys, since the dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Transform> heldStale = new List<Transform>();
        /// <summary>
        /// Keeps one HiddenRenderer per hand renderer, so its Applied flag and saved modes survive
        /// although handHidden is refilled every frame.
        /// </summary>
        private readonly Dictionary<Renderer, HiddenRenderer> handEntries =
            new Dictionary<Renderer, HiddenRenderer>();

        /// <summary>
        /// Scale given to collapsed proxies, which shrinks the vertices skinned to them toward the
        /// bone's position.
        /// </summary>
        private static readonly Vector3 Collapsed = new Vector3(0.0001f, 0.0001f, 0.0001f);

        /// <summary>
        /// Field accessors are resolved once; each helper returns null and logs when a field is
        /// missing, so every use checks for null and that feature simply drops out.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetRef = VisRef<GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HairRef = VisRef<GameObject>("m_hairItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> BeardRef = VisRef<GameObject>("m_beardItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestRef = VisRef<List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ShoulderRef = VisRef<List<GameObject>>("m_shoulderItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegRef = VisRef<List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftItemRef = VisRef<GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemRef = VisRef<GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef = CharRef<Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHandRef = HumanoidRef<ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightHandRef = HumanoidRef<ItemDrop.ItemData>("m_rightItem");
        /// <summary>
        /// Fraction of the spine pitch and twist given to each of the three spine bones; they sum
        /// to 1, so 20° of pitch becomes 6°, 7° and 7°.
        /// </summary>
        private static readonly float[] SpineShares = { 0.30f, 0.35f, 0.35f };

        /// <summary>
        /// Registers the spine tweaks and the hold's tweaks as guarded, so a single RestoreBones
        /// call resets every bone this class writes.
        /// </summary>
        public BodyPresence()
        {
            Instance = this;
            this.guardedBones.AddRange(this.spineTweaks);
            this.hold.AddTweaks(this.guardedBones);
        }

        // --- lifecycle ----------------------------------------------------

        public void Dispose()
        {
            // Unhooking comes first so no camera callback runs while the rest is torn down; bones
            // are reset before Unbind restores animator culling, held item scale and the copies.
            this.UnhookCamera();
            this.RestoreBones();
            this.Unbind();
            SelfEffects.Uninstall();
            EyeMarkers.Destroy();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Only the bound player's VisEquipment marks the body dirty; equipment changes on other
        /// characters are ignored.
        /// </summary>
        public void MarkDirty(VisEquipment source)
        {
            if (this.vis != null && source == this.vis)
            {
                this.dirty = true;
            }
        }

        // Start the frame on the animator's own pose.
        public void BeforeRig()
        {
            // Without this reset the spine and hold rotations written last frame would be added
            // again on top of themselves each frame.
            this.RestoreBones();
        }

        /// <summary>
        /// Runs once per frame after the camera rig, binding, rebuilding and syncing as needed
        /// before it decides on hiding, applies the body tweaks and updates near culling in that
        /// order.
        /// </summary>
        public void AfterRig(CameraRig rig)
        {
            Player player = Player.m_localPlayer;
            // The off path undoes every visible change but keeps the binding, unless the player is
            // gone, so turning the feature back on does not rebuild everything.
            if (rig == null || player == null || !VeConfig.Enabled.Value)
            {
                this.SetHideActive(false);
                this.KeepAnimating(false);
                this.RestoreHeldItems();
                if (player == null)
                {
                    this.Unbind();
                }
                this.StatusText = "idle";
                SelfEffects.Tick(null, null);
                EyeMarkers.Update(null);
                return;
            }

            // A new local player replaces the whole binding through Bind, which also marks the
            // body dirty.
            if (player != this.boundPlayer)
            {
                this.Bind(player, rig);
            }

            if (this.bones == null || !this.bones.Valid)
            {
                this.StatusText = "no humanoid rig";
                return;
            }

            // FirstPersonWeight is the blend into first person; the calibration view keeps the
            // animator running but passes weight 0 to ScaleHeldItems, so held items are shown at
            // their original size.
            float weight = rig.FirstPersonWeight;
            this.KeepAnimating(weight > 0f || rig.CalibrationViewActive);
            this.ScaleHeldItems(player, rig.CalibrationViewActive ? 0f : weight);

            // Either an explicit dirty flag or a copy whose original changed causes a full rebuild
            // of copies, hidden lists and proxies.
            if (this.dirty || this.NeedsRebuild())
            {
                this.Rebuild();
            }

            if (Time.time >= this.nextSyncTime)
            {
                this.SyncCopies();
            }

            // Hide the head only when the camera sits close to it.
            Vector3 headPivot = this.bones.Head.position + Vector3.up * 0.08f;
            // The pivot sits 0.08 m above the head bone, and distances are compared squared: a
            // camera 0.3 m away gives 0.09, under 0.1444, so the head counts as reached.
            bool atHead = weight > 0f
                && (rig.CameraWorldPosition - headPivot).sqrMagnitude < 0.38f * 0.38f;
            // The calibration view shows the whole body, so nothing is hidden then.
            bool next = VeConfig.HideHeadFromEyes.Value && atHead && !rig.CalibrationViewActive;
            // Called after any rebuild, so copies created this frame are enabled at once when
            // hiding is on.
            this.SetHideActive(next);

            // Body tweaks go after the hide decision, which measured the head at the animator's
            // pose; UpdateNearCulling then uses the same hide decision for the arms and hand
            // items.
            this.ApplyBodyTweaks(rig, player, weight);
            this.UpdateNearCulling(rig, player, next);
            SelfEffects.Tick(rig, player);
            EyeMarkers.Update(rig);

            // The status string is only built with the overlay on, avoiding the string work every
            // frame otherwise.
            if (VeConfig.DebugOverlay.Value)
            {
                this.StatusText = (this.hideActive ? "headless" : "full") +
                                  ", copies " + this.copies.Count + ", hidden " + this.hidden.Count +
                                  ", hand items " + this.handItems.Count +
                                  (this.legsTurning ? ", legs turning" : "") +
                                  (this.holdBroken ? ", hold off (error)" :
                                   this.hold.Active ? ", hold " + this.hold.RightKind + "/" + this.hold.LeftKind :
                                   "") +
                                  (this.hold.ShieldPlaced
                                      ? ", shield -" + this.hold.ShieldDrop.ToString("0.00") + " m" +
                                        (this.hold.ShieldArmShort ? " (arm short)" : "")
                                      : "") +
                                  (Compat.IsClimbing(player) ? ", climbing" : "") +
                                  (rig.BodyTiltDegrees > 0.5f ? ", body tilt " + rig.BodyTiltDegrees.ToString("0") + " deg" : "");
            }
        }

        // --- binding and rebuild ------------------------------------------

        private void Bind(Player player, CameraRig rig)
        {
            // Unbind first releases the previous player's copies, hidden renderers, animator
            // culling and held item scales.
            this.Unbind();
            this.boundPlayer = player;
            this.vis = player.GetComponent<VisEquipment>();
            // Reuses the rig's bones when they belong to this player, and otherwise searches the
            // player for them.
            this.bones = rig.Bones != null && rig.Bones.Player == player
                ? rig.Bones
                : PlayerBones.Find(player);
            // Each spine tweak gets the matching chain bone or null; ApplyBodyTweaks skips tweaks
            // with a null bone, so a shorter chain just bends fewer bones.
            int spines = this.bones != null ? this.bones.GetSpineChain(this.spineChain) : 0;
            for (int i = 0; i < this.spineTweaks.Length; i++)
            {
                this.spineTweaks[i].Reset(i < spines ? this.spineChain[i] : null);
            }
            this.hold.Bind(this.bones);
            this.holdBroken = false;
            this.lookInitialised = false;
            this.legsTurning = false;
            this.dirty = true;
            // Camera callbacks are hooked here and stay hooked through Unbind; with empty lists
            // they do nothing.
            this.HookCamera();
        }

        // While first person needs the body, the animator always animates, so the
        // bones update even when it would be culled; the previous mode is put back.
        private Animator forcedAnimator;
        /// <summary>
        /// The culling mode the animator had when it was first forced, put back by
        /// RestoreAnimating.
        /// </summary>
        private AnimatorCullingMode savedCulling;

        /// <summary>
        /// When the animator changes, the previous one gets its own saved mode back before the new
        /// one is saved and forced.
        /// </summary>
        private void KeepAnimating(bool on)
        {
            Animator animator = this.bones != null ? this.bones.Animator : null;
            if (on && animator != null)
            {
                if (this.forcedAnimator != animator)
                {
                    this.RestoreAnimating();
                    this.forcedAnimator = animator;
                    this.savedCulling = animator.cullingMode;
                }
                // Writes only when the mode differs, so the property is not set every frame.
                if (animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                {
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
            }
            else
            {
                this.RestoreAnimating();
            }
        }

        // Held items shrink toward the configured scale (torches have their own) as
        // first person blends in; the original scale is remembered per instance.
        private void ScaleHeldItems(Player player, float weight)
        {
            // The item data decides whether the torch scale applies, while the instance from
            // VisEquipment is what actually gets scaled.
            ItemDrop.ItemData rightItem = RightHandRef != null ? RightHandRef(player) : null;
            ItemDrop.ItemData leftItem = LeftHandRef != null ? LeftHandRef(player) : null;
            this.ApplyHeldScale(RightItemRef != null && this.vis != null ? RightItemRef(this.vis) : null,
                rightItem, weight);
            this.ApplyHeldScale(LeftItemRef != null && this.vis != null ? LeftItemRef(this.vis) : null,
                leftItem, weight);

            // Drop entries for instances that have been destroyed.
            this.heldStale.Clear();
            // Destroyed instances compare equal to null under Unity's equality, which is how their
            // leftover keys are found.
            foreach (KeyValuePair<Transform, Vector3> entry in this.heldOriginalScale)
            {
                if (entry.Key == null)
                {
                    this.heldStale.Add(entry.Key);
                }
            }
            for (int i = 0; i < this.heldStale.Count; i++)
            {
                this.heldOriginalScale.Remove(this.heldStale[i]);
            }
        }

        /// <summary>
        /// Scales from the remembered original: with scale 1, HeldItemScale 0.6 and weight 0.5 the
        /// factor is Lerp(1, 0.6, 0.5) = 0.8; both configured scales are clamped to 0.2..1.
        /// </summary>
        private void ApplyHeldScale(GameObject instance, ItemDrop.ItemData item, float weight)
        {
            if (instance == null)
            {
                return;
            }
            Transform transform = instance.transform;
            Vector3 original;
            if (!this.heldOriginalScale.TryGetValue(transform, out original))
            {
                original = transform.localScale;
                this.heldOriginalScale[transform] = original;
            }
            bool isTorch = item != null && item.m_shared != null
                           && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
            float target = isTorch
                ? Mathf.Clamp(VeConfig.TorchScale.Value, 0.2f, 1f)
                : Mathf.Clamp(VeConfig.HeldItemScale.Value, 0.2f, 1f);
            // With the feature off the factor is 1, which puts the original scale back.
            float factor = VeConfig.Enabled.Value ? Mathf.Lerp(1f, target, Mathf.Clamp01(weight)) : 1f;
            Vector3 next = original * factor;
            // The small tolerance skips writing a scale that is already in place.
            if ((transform.localScale - next).sqrMagnitude > 1e-10f)
            {
                transform.localScale = next;
            }
        }

        /// <summary>
        /// Clearing the map means the next ApplyHeldScale takes the current, restored scale as the
        /// original again.
        /// </summary>
        private void RestoreHeldItems()
        {
            foreach (KeyValuePair<Transform, Vector3> entry in this.heldOriginalScale)
            {
                if (entry.Key != null)
                {
                    entry.Key.localScale = entry.Value;
                }
            }
            this.heldOriginalScale.Clear();
        }

        /// <summary>
        /// Clearing the field also lets the next KeepAnimating save a fresh mode.
        /// </summary>
        private void RestoreAnimating()
        {
            if (this.forcedAnimator != null)
            {
                this.forcedAnimator.cullingMode = this.savedCulling;
            }
            this.forcedAnimator = null;
        }

        /// <summary>
        /// Resets the animator, held items, copy visibility and all copies, then forgets the
        /// player, so AfterRig rebinds on the next frame with a player.
        /// </summary>
        private void Unbind()
        {
            this.RestoreAnimating();
            this.RestoreHeldItems();
            this.SetHideActive(false);
            this.DestroyCopies();
            this.boundPlayer = null;
            this.vis = null;
            this.bones = null;
        }

        // Equipment changes recreate the instances; holding stale instances would
        // render the old set over the new one.
        private bool NeedsRebuild()
        {
            // A copy is stale when its original or the copy itself was destroyed, or when the
            // original now uses a different mesh than the one recorded at build time.
            for (int i = 0; i < this.copies.Count; i++)
            {
                BodyCopy entry = this.copies[i];
                if (entry.Original == null || entry.Copy == null || entry.Original.sharedMesh != entry.Mesh)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// dirty is cleared before building, so a build that throws is not retried every frame but
        /// only on the next MarkDirty or NeedsRebuild.
        /// </summary>
        private void Rebuild()
        {
            this.dirty = false;
            bool wasActive = this.hideActive;
            // Copies are switched off and destroyed first; the earlier hide state is applied again
            // at the end so the new copies show straight away.
            this.SetHideActive(false);
            this.DestroyCopies();
            // Without equipment or a valid rig nothing is built, and hiding stays off.
            if (this.vis == null || this.bones == null || !this.bones.Valid)
            {
                return;
            }

            try
            {
                // Full renderer list of each head piece, not just the top level.
                this.AddHidden(HairRef != null ? HairRef(this.vis) : null);
                this.AddHidden(BeardRef != null ? BeardRef(this.vis) : null);
                this.AddHidden(HelmetRef != null ? HelmetRef(this.vis) : null);

                // Everything else rendered under the head bone is hidden too,
                // except particles.
                this.scratchRenderers.Clear();
                // Picks up everything parented under the head bone, including inactive objects;
                // duplicates of the hair, beard and helmet renderers are skipped by
                // AddHiddenRenderer.
                this.bones.Head.GetComponentsInChildren(true, this.scratchRenderers);
                for (int i = 0; i < this.scratchRenderers.Count; i++)
                {
                    Renderer renderer = this.scratchRenderers[i];
                    if (renderer is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    this.AddHiddenRenderer(renderer);
                }

                // The bare body model gets a copy like the armour pieces, so the skin shows
                // head-less too.
                if (this.vis.m_bodyModel != null)
                {
                    this.AddCopy(this.vis.m_bodyModel);
                }
                this.AddCopies(ChestRef != null ? ChestRef(this.vis) : null);
                this.AddCopies(LegRef != null ? LegRef(this.vis) : null);

                // Capes and shoulder pieces get no copies; they are hidden on their
                // own list when HideCapeFromEyes is on.
                this.capeHidden.Clear();
                // Shoulder renderers go only to capeHidden, so they are never copied and are
                // hidden only while the cape option is on.
                List<GameObject> shoulders = ShoulderRef != null ? ShoulderRef(this.vis) : null;
                if (shoulders != null)
                {
                    for (int i = 0; i < shoulders.Count; i++)
                    {
                        GameObject instance = shoulders[i];
                        if (instance == null)
                        {
                            continue;
                        }
                        this.scratchRenderers.Clear();
                        instance.GetComponentsInChildren(true, this.scratchRenderers);
                        for (int j = 0; j < this.scratchRenderers.Count; j++)
                        {
                            Renderer renderer = this.scratchRenderers[j];
                            if (renderer == null || renderer is ParticleSystemRenderer)
                            {
                                continue;
                            }
                            this.capeHidden.Add(new HiddenRenderer { Renderer = renderer });
                        }
                    }
                }

                // Hand items are tracked separately, left hand first, and hidden
                // when they come near the camera - see UpdateNearCulling.
                this.handItems.Clear();
                // The left hand goes first so its renderer count marks where the right hand
                // starts.
                this.AddHandItems(LeftItemRef != null ? LeftItemRef(this.vis) : null);
                this.leftHandItems = this.handItems.Count;
                this.AddHandItems(RightItemRef != null ? RightItemRef(this.vis) : null);

                Plugin.Verbose("Body rebuilt: " + this.copies.Count + " copies, " + this.hidden.Count +
                               " hidden renderers, " + this.handItems.Count + " hand items.");
            }
            catch (Exception error)
            {
                // On failure the copies and hidden lists are dropped, so nothing is hidden and the
                // normal full body stays in view.
                Plugin.LogOnce("body-rebuild", "Headless body could not be built (" + error.Message + "); the full body stays visible.");
                this.DestroyCopies();
            }

            // Re-enables the copies if hiding was on before the rebuild.
            if (wasActive)
            {
                this.SetHideActive(true);
            }
        }

        // Hidden renderers keep animating so the copies can read their bones.
        private void AddHidden(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }
            this.scratchRenderers.Clear();
            instance.GetComponentsInChildren(true, this.scratchRenderers);
            for (int i = 0; i < this.scratchRenderers.Count; i++)
            {
                this.AddHiddenRenderer(this.scratchRenderers[i]);
            }
        }

        /// <summary>
        /// Skips renderers that are already listed and the copies themselves, so no renderer gets
        /// two entries with separate saved state.
        /// </summary>
        private void AddHiddenRenderer(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }
            for (int i = 0; i < this.hidden.Count; i++)
            {
                if (this.hidden[i].Renderer == renderer)
                {
                    return;
                }
            }
            for (int i = 0; i < this.copies.Count; i++)
            {
                if (this.copies[i].Copy == renderer)
                {
                    return;
                }
            }
            this.hidden.Add(new HiddenRenderer { Renderer = renderer });
        }

        /// <summary>
        /// Only skinned renderers get copies; other renderers under these instances are neither
        /// copied nor hidden.
        /// </summary>
        private void AddCopies(List<GameObject> instances)
        {
            if (instances == null)
            {
                return;
            }
            for (int i = 0; i < instances.Count; i++)
            {
                GameObject instance = instances[i];
                if (instance == null)
                {
                    continue;
                }
                this.scratchRenderers.Clear();
                instance.GetComponentsInChildren(true, this.scratchRenderers);
                for (int j = 0; j < this.scratchRenderers.Count; j++)
                {
                    if (this.scratchRenderers[j] is SkinnedMeshRenderer skinned)
                    {
                        this.AddCopy(skinned);
                    }
                }
            }
        }

        // Builds a skinned renderer over the original's mesh and materials, driven
        // by the same bones, except that head bones are swapped for collapsed
        // proxies (a head-less body with no mesh edit) and arm bones for proxies
        // that can be collapsed near the camera.
        private void AddCopy(SkinnedMeshRenderer original)
        {
            // A renderer without a mesh or without bones cannot be skinned, so it gets no copy and
            // stays unhidden.
            if (original == null || original.sharedMesh == null)
            {
                return;
            }
            // Never copy a copy.
            if (original.name.StartsWith("VikingEyes_", StringComparison.Ordinal))
            {
                return;
            }
            Transform[] sourceBones = original.bones;
            if (sourceBones == null || sourceBones.Length == 0)
            {
                return;
            }
            // The bones go into a new array, leaving the original renderer's own bone list
            // untouched.
            Transform[] bones = new Transform[sourceBones.Length];
            bool usesHead = false;
            for (int i = 0; i < sourceBones.Length; i++)
            {
                Transform bone = sourceBones[i];
                bones[i] = bone;
                if (bone == null)
                {
                    continue;
                }
                // Head is checked first, so a bone under the head never becomes an arm proxy.
                if (this.IsHeadBone(bone))
                {
                    bones[i] = this.GetProxy(bone, true);
                    usesHead = true;
                }
                else if (this.IsArmBone(bone))
                {
                    bones[i] = this.GetProxy(bone, false);
                }
            }

            // The host is parented at identity under the original and shares its layer, so it sits
            // where the original does and is treated the same by camera culling masks.
            GameObject host = new GameObject("VikingEyes_" + original.name);
            host.layer = original.gameObject.layer;
            host.transform.SetParent(original.transform, false);
            SkinnedMeshRenderer copy = host.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh = original.sharedMesh;
            copy.rootBone = original.rootBone;
            copy.bones = bones;
            copy.localBounds = original.localBounds;
            // Lets the copy keep skinning even when Unity would otherwise treat it as off screen.
            copy.updateWhenOffscreen = true;
            copy.quality = original.quality;
            // The copy casts no shadow because the hidden original keeps casting one through
            // ShadowsOnly, which avoids a double shadow.
            copy.shadowCastingMode = ShadowCastingMode.Off;
            copy.receiveShadows = original.receiveShadows;
            copy.lightProbeUsage = original.lightProbeUsage;
            copy.reflectionProbeUsage = original.reflectionProbeUsage;
            copy.probeAnchor = original.probeAnchor;
            copy.skinnedMotionVectors = original.skinnedMotionVectors;
            copy.motionVectorGenerationMode = original.motionVectorGenerationMode;
            // Starts disabled; SetHideActive and UpdateNearCulling enable it only while hiding is
            // on and ShowBody is set.
            copy.enabled = false;

            BodyCopy entry = new BodyCopy { Original = original, Copy = copy, Mesh = original.sharedMesh };
            // Synced once here so the copy has its materials before it can first render.
            this.SyncCopy(entry);
            this.copies.Add(entry);
            // The original is hidden whenever its copy is shown, so only one of the two reaches
            // the main camera.
            this.hidden.Add(new HiddenRenderer { Renderer = original });
            if (!usesHead)
            {
                Plugin.Verbose("Copy of " + original.name + " has no head bones (armour piece).");
            }
        }

        /// <summary>
        /// Particles are left out, so effects on held items such as flames are never hidden.
        /// </summary>
        private void AddHandItems(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }
            this.scratchRenderers.Clear();
            instance.GetComponentsInChildren(true, this.scratchRenderers);
            for (int i = 0; i < this.scratchRenderers.Count; i++)
            {
                Renderer renderer = this.scratchRenderers[i];
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                this.handItems.Add(renderer);
            }
        }

        private void SyncCopies()
        {
            // Copies are also synced one at a time in AddCopy, so this timer only covers later
            // material changes.
            this.nextSyncTime = Time.time + 0.25f;
            for (int i = 0; i < this.copies.Count; i++)
            {
                this.SyncCopy(this.copies[i]);
            }
        }

        /// <summary>
        /// The cached count starts at 0 and the first material at null, so the first sync copies
        /// the materials whenever the original has any.
        /// </summary>
        private void SyncCopy(BodyCopy entry)
        {
            if (entry.Original == null || entry.Copy == null)
            {
                return;
            }
            // Shared materials are copied only when their count or the first one
            // changes; the property block is copied on every sync.
            this.scratchMaterials.Clear();
            entry.Original.GetSharedMaterials(this.scratchMaterials);
            Material firstMaterial = this.scratchMaterials.Count > 0 ? this.scratchMaterials[0] : null;
            if (this.scratchMaterials.Count != entry.MaterialCount || firstMaterial != entry.FirstMaterial)
            {
                entry.Copy.sharedMaterials = this.scratchMaterials.ToArray();
                entry.MaterialCount = this.scratchMaterials.Count;
                entry.FirstMaterial = firstMaterial;
            }

            if (this.block == null)
            {
                this.block = new MaterialPropertyBlock();
            }
            // The shared block is overwritten by each original in turn and then written to its
            // copy, so no state carries over between entries.
            entry.Original.GetPropertyBlock(this.block);
            entry.Copy.SetPropertyBlock(this.block);
        }

        // --- bone proxies -------------------------------------------------

        private bool IsHeadBone(Transform bone)
        {
            // Unity's IsChildOf is also true for the bone itself; the explicit equality check
            // makes that plain.
            return this.bones.Head != null && (bone == this.bones.Head || bone.IsChildOf(this.bones.Head));
        }

        /// <summary>
        /// The shoulder is the root of each arm when the rig has one and the upper arm otherwise;
        /// every bone under either root counts as an arm bone.
        /// </summary>
        private bool IsArmBone(Transform bone)
        {
            Transform leftArm = this.bones.LeftShoulder != null
                ? this.bones.LeftShoulder
                : this.bones.LeftUpperArm;
            Transform rightArm = this.bones.RightShoulder != null
                ? this.bones.RightShoulder
                : this.bones.RightUpperArm;
            return (leftArm != null && bone.IsChildOf(leftArm)) ||
                   (rightArm != null && bone.IsChildOf(rightArm));
        }

        // Proxies ride the original bone at local identity, so they follow its
        // motion; scaling a proxy collapses the geometry skinned to it.
        private Transform GetProxy(Transform bone, bool head)
        {
            // Proxies are cached per bone, and a cached proxy that was destroyed is replaced by a
            // new one.
            Transform proxy;
            if (this.proxies.TryGetValue(bone, out proxy) && proxy != null)
            {
                return proxy;
            }
            proxy = new GameObject("VikingEyes_proxy").transform;
            proxy.gameObject.layer = bone.gameObject.layer;
            // With worldPositionStays false and identity local values the proxy matches the bone's
            // pose exactly until its scale is changed.
            proxy.SetParent(bone, false);
            proxy.localPosition = Vector3.zero;
            proxy.localRotation = Quaternion.identity;
            // Head proxies stay collapsed; arm proxies are collapsed per segment
            // near the camera (see UpdateNearCulling).
            proxy.localScale = head ? Collapsed : Vector3.one;
            // The first call for a bone fixes whether its proxy is a head or an arm proxy.
            this.proxies[bone] = proxy;
            if (head)
            {
                this.headProxies.Add(proxy);
            }
            else
            {
                this.RegisterArmProxy(bone, proxy);
            }
            return proxy;
        }

        /// <summary>
        /// A proxy joins every segment whose start is its bone or an ancestor of it, so a hand
        /// bone's proxy also collapses with the shoulder, upper arm and forearm segments.
        /// </summary>
        private void RegisterArmProxy(Transform bone, Transform proxy)
        {
            if (this.armSegments.Count == 0)
            {
                this.BuildArmSegments();
            }
            for (int i = 0; i < this.armSegments.Count; i++)
            {
                ArmSegment segment = this.armSegments[i];
                if (segment.Start != null && (bone == segment.Start || bone.IsChildOf(segment.Start)))
                {
                    segment.Proxies.Add(proxy);
                }
            }
        }

        /// <summary>
        /// Segments run from each arm joint to the next; the hand segments have no end bone and
        /// reach 0.12 m past the hand, and the shoulder segments exist only when the rig has
        /// shoulder bones.
        /// </summary>
        private void BuildArmSegments()
        {
            if (this.bones.LeftShoulder != null)
            {
                this.AddSegment(this.bones.LeftShoulder, this.bones.LeftUpperArm, 0f);
            }
            if (this.bones.RightShoulder != null)
            {
                this.AddSegment(this.bones.RightShoulder, this.bones.RightUpperArm, 0f);
            }
            this.AddSegment(this.bones.LeftUpperArm, this.bones.LeftLowerArm, 0f);
            this.AddSegment(this.bones.LeftLowerArm, this.bones.LeftHand, 0f);
            this.AddSegment(this.bones.LeftHand, null, 0.12f);
            this.AddSegment(this.bones.RightUpperArm, this.bones.RightLowerArm, 0f);
            this.AddSegment(this.bones.RightLowerArm, this.bones.RightHand, 0f);
            this.AddSegment(this.bones.RightHand, null, 0.12f);
        }

        /// <summary>
        /// A missing start bone simply leaves that segment out.
        /// </summary>
        private void AddSegment(Transform start, Transform end, float extend)
        {
            if (start == null)
            {
                return;
            }
            this.armSegments.Add(new ArmSegment { Start = start, End = end, Extend = extend });
        }

        /// <summary>
        /// Hosts are detached before Destroy because destruction waits until the end of the frame;
        /// without that, a rebuild in the same frame could still find and list them.
        /// </summary>
        private void DestroyCopies()
        {
            for (int i = 0; i < this.copies.Count; i++)
            {
                if (this.copies[i].Copy != null)
                {
                    GameObject host = this.copies[i].Copy.gameObject;
                    host.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(host);
                }
            }
            this.copies.Clear();
            this.hidden.Clear();
            this.handItems.Clear();
            this.leftHandItems = 0;
            this.handHidden.Clear();
            this.handEntries.Clear();
            this.capeHidden.Clear();
            // Proxies are children of the original bones, so they must be destroyed here
            // explicitly.
            foreach (KeyValuePair<Transform, Transform> entry in this.proxies)
            {
                if (entry.Value != null)
                {
                    UnityEngine.Object.Destroy(entry.Value.gameObject);
                }
            }
            this.proxies.Clear();
            this.headProxies.Clear();
            this.armSegments.Clear();
        }

        /// <summary>
        /// Copies show only with ShowBody on; hiding can still be active with ShowBody off, and
        /// then the originals disappear from the main camera without a copy in their place.
        /// </summary>
        private void SetHideActive(bool active)
        {
            if (active == this.hideActive)
            {
                return;
            }
            this.hideActive = active;
            for (int i = 0; i < this.copies.Count; i++)
            {
                if (this.copies[i].Copy != null)
                {
                    this.copies[i].Copy.enabled = active && VeConfig.ShowBody.Value;
                }
            }
        }

        private void HookCamera()
        {
            if (this.cameraHooked)
            {
                return;
            }
            // The callbacks are static Camera events that fire for every camera, so the handlers
            // filter for the main camera themselves.
            Camera.onPreCull += this.OnPreCull;
            Camera.onPostRender += this.OnPostRender;
            this.cameraHooked = true;
        }

        private void UnhookCamera()
        {
            if (!this.cameraHooked)
            {
                return;
            }
            Camera.onPreCull -= this.OnPreCull;
            Camera.onPostRender -= this.OnPostRender;
            this.cameraHooked = false;
        }

        /// <summary>
        /// The game camera is matched by its GameObject, so any Camera component on that object
        /// counts.
        /// </summary>
        private static bool IsMainGameplayCamera(Camera camera)
        {
            GameCamera gameCamera = GameCamera.instance;
            return gameCamera != null && camera != null && camera.gameObject == gameCamera.gameObject;
        }

        // Hide only across the main camera's preCull->postRender window, so other
        // cameras still see the full body; pieces that cast shadows keep casting them.
        private void OnPreCull(Camera camera)
        {
            if (!this.hideActive || !IsMainGameplayCamera(camera))
            {
                return;
            }
            // The PerfProbe calls time the hide pass and have no effect on which renderers are
            // hidden.
            long t0 = PerfProbe.Begin();
            for (int i = 0; i < this.hidden.Count; i++)
            {
                Hide(this.hidden[i]);
            }
            for (int i = 0; i < this.handHidden.Count; i++)
            {
                Hide(this.handHidden[i]);
            }
            if (VeConfig.HideCapeFromEyes.Value)
            {
                for (int i = 0; i < this.capeHidden.Count; i++)
                {
                    Hide(this.capeHidden[i]);
                }
            }
            PerfProbe.End(PerfProbe.Section.PreCull, t0);
        }

        /// <summary>
        /// Restores everything regardless of hideActive, so renderers hidden before hiding was
        /// switched off still come back; entries that were not applied are skipped.
        /// </summary>
        private void OnPostRender(Camera camera)
        {
            if (!IsMainGameplayCamera(camera))
            {
                return;
            }
            long t0 = PerfProbe.Begin();
            for (int i = 0; i < this.hidden.Count; i++)
            {
                Restore(this.hidden[i]);
            }
            for (int i = 0; i < this.handHidden.Count; i++)
            {
                Restore(this.handHidden[i]);
            }
            for (int i = 0; i < this.capeHidden.Count; i++)
            {
                Restore(this.capeHidden[i]);
            }
            PerfProbe.End(PerfProbe.Section.PostRender, t0);
        }

        /// <summary>
        /// Renderers that cast no shadow are forced off, while shadow casters switch to ShadowsOnly
        /// so the player's shadow remains; the Applied guard keeps a second call from saving the
        /// already hidden state.
        /// </summary>
        private static void Hide(HiddenRenderer entry)
        {
            Renderer renderer = entry.Renderer;
            if (renderer == null || entry.Applied)
            {
                return;
            }
            entry.Saved = renderer.shadowCastingMode;
            entry.SavedForceOff = renderer.forceRenderingOff;
            if (entry.Saved == ShadowCastingMode.Off)
            {
                renderer.forceRenderingOff = true;
            }
            else
            {
                renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
            entry.Applied = true;
        }

        /// <summary>
        /// Applied is cleared even when the renderer has been destroyed, so the entry can be used
        /// again.
        /// </summary>
        private static void Restore(HiddenRenderer entry)
        {
            Renderer renderer = entry.Renderer;
            if (!entry.Applied)
            {
                return;
            }
            entry.Applied = false;
            if (renderer == null)
            {
                return;
            }
            renderer.shadowCastingMode = entry.Saved;
            renderer.forceRenderingOff = entry.SavedForceOff;
        }

        // --- geometry-based fades ----------------------------------------

        // Collapses the arm segments that pass within the near cull radius of the
        // camera (all of them while dodging), keeps the copies' visibility in step,
        // and hides held items that reach into the same radius. Left-hand items use
        // a tighter radius from the near clip while a shield is placed.
        private void UpdateNearCulling(CameraRig rig, Player player, bool active)
        {
            // The radius is clamped to 0.05..0.5 m; the camera position is the point every
            // distance is measured from.
            float cullRadius = Mathf.Clamp(VeConfig.NearCullRadius.Value, 0.05f, 0.5f);
            Vector3 point = rig.CameraWorldPosition;
            bool dodge = player.InDodge();
            bool transition = false;
            for (int i = 0; i < this.armSegments.Count; i++)
            {
                ArmSegment segment = this.armSegments[i];
                bool collapse = false;
                if (active && segment.Start != null)
                {
                    if (dodge)
                    {
                        collapse = true;
                    }
                    else
                    {
                        Vector3 start = segment.Start.position;
                        Vector3 end = segment.End != null ? segment.End.position :
                            start + (start - ParentPosition(segment.Start)).normalized * segment.Extend;
                        // The segment collapses when the camera is within the radius of the line
                        // from joint to joint, or of the extended stretch past the hand.
                        collapse = DistanceToSegment(point, start, end) < cullRadius;
                    }
                }
                // Proxy scales are rewritten only when some segment changes state.
                if (collapse != segment.Collapsed)
                {
                    segment.Collapsed = collapse;
                    transition = true;
                }
            }

            if (transition)
            {
                // Segments overlap (a hand proxy is also under the forearm), so all
                // are opened first and the collapsed ones closed after.
                for (int i = 0; i < this.armSegments.Count; i++)
                {
                    List<Transform> segmentProxies = this.armSegments[i].Proxies;
                    for (int j = 0; j < segmentProxies.Count; j++)
                    {
                        if (segmentProxies[j] != null)
                        {
                            segmentProxies[j].localScale = Vector3.one;
                        }
                    }
                }
                for (int i = 0; i < this.armSegments.Count; i++)
                {
                    if (!this.armSegments[i].Collapsed)
                    {
                        continue;
                    }
                    List<Transform> segmentProxies = this.armSegments[i].Proxies;
                    for (int j = 0; j < segmentProxies.Count; j++)
                    {
                        if (segmentProxies[j] != null)
                        {
                            segmentProxies[j].localScale = Collapsed;
                        }
                    }
                }
            }

            // Visibility of the copies is reapplied every frame, so a ShowBody change takes effect
            // without waiting for a hide toggle.
            bool showBody = VeConfig.ShowBody.Value;
            for (int i = 0; i < this.copies.Count; i++)
            {
                SkinnedMeshRenderer copy = this.copies[i].Copy;
                if (copy == null)
                {
                    continue;
                }
                bool enabled = active && showBody;
                if (copy.enabled != enabled)
                {
                    copy.enabled = enabled;
                }
                // During a dodge the copies stay enabled but are kept from rendering.
                bool forceOff = active && dodge;
                if (copy.forceRenderingOff != forceOff)
                {
                    copy.forceRenderingOff = forceOff;
                }
            }

            // Entries applied last frame were restored in OnPostRender, so the list can be rebuilt
            // from scratch.
            this.handHidden.Clear();
            if (!active)
            {
                return;
            }
            float handRadiusSqr = cullRadius * cullRadius;
            // With a cull radius of 0.2 and a near clip of 0.05, left-hand items behind a placed
            // shield use 0.08 m while right-hand items still use 0.2 m.
            float shieldRadius = Mathf.Min(cullRadius, rig.LastNearClip + ShieldNearMargin);
            float shieldRadiusSqr = shieldRadius * shieldRadius;
            bool shieldPlaced = this.hold.ShieldPlaced;
            for (int i = 0; i < this.handItems.Count; i++)
            {
                Renderer renderer = this.handItems[i];
                if (renderer == null)
                {
                    continue;
                }
                // Index order tells the hands apart, as laid out in Rebuild.
                float radiusSqr = shieldPlaced && i < this.leftHandItems ? shieldRadiusSqr : handRadiusSqr;
                if (dodge || ClosestPointDistanceSqr(renderer, point) < radiusSqr)
                {
                    this.handHidden.Add(this.GetHandEntry(renderer));
                }
            }
        }

        /// <summary>
        /// Entries are created on first use and kept until DestroyCopies clears the map.
        /// </summary>
        private HiddenRenderer GetHandEntry(Renderer renderer)
        {
            HiddenRenderer entry;
            if (!this.handEntries.TryGetValue(renderer, out entry))
            {
                entry = new HiddenRenderer { Renderer = renderer };
                this.handEntries[renderer] = entry;
            }
            return entry;
        }

        // Distance to the renderer's local bounds box, measured in its own space.
        private static float ClosestPointDistanceSqr(Renderer renderer, Vector3 point)
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Bounds bounds;
            if (filter != null && filter.sharedMesh != null)
            {
                bounds = filter.sharedMesh.bounds;
            }
            else if (renderer is SkinnedMeshRenderer skinned)
            {
                bounds = skinned.localBounds;
            }
            else
            {
                return renderer.bounds.SqrDistance(point);
            }
            Transform transform = renderer.transform;
            Vector3 local = transform.InverseTransformPoint(point);
            Vector3 closest = bounds.ClosestPoint(local);
            return (transform.TransformPoint(closest) - point).sqrMagnitude;
        }

        /// <summary>
        /// A bone without a parent uses a point 0.1 m below itself, so the hand extension points
        /// upward.
        /// </summary>
        private static Vector3 ParentPosition(Transform bone)
        {
            if (bone.parent == null)
            {
                return bone.position - Vector3.up * 0.1f;
            }
            return bone.parent.position;
        }

        /// <summary>
        /// Projects the point onto the segment with t clamped to 0..1: from (0,0,0) to (0,0,1), the
        /// point (0.1,0,0.5) gives t 0.5 and a distance of 0.1; a segment shorter than 0.0001 m is
        /// treated as a point.
        /// </summary>
        private static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            float lengthSqr = segment.sqrMagnitude;
            if (lengthSqr < 1e-08f)
            {
                return Vector3.Distance(point, start);
            }
            float t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSqr);
            return Vector3.Distance(point, start + segment * t);
        }

        // --- first-person alignment ---------------------------------------

        // Spine pitch and upper-body twist toward the look, the eye offset that
        // results, the look sway springs and the weapon hold.
        private void ApplyBodyTweaks(CameraRig rig, Player player, float weight)
        {
            if (weight <= 0.001f || rig.CalibrationViewActive)
            {
                this.lookInitialised = false;
                this.hold.Weight = 0f;
                return;
            }
            Vector3 look = (player.m_eye != null ? player.m_eye.rotation : player.transform.rotation) * Vector3.forward;
            // Pitch is positive when looking down: looking 30° down gives look.y = -0.5 and a
            // pitch of 30.
            float pitch = -Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg;
            float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            // The pitch axis is the horizontal right vector of the look yaw, so pitch bends the
            // spine forward along the look.
            Vector3 pitchAxis = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            // follow is zero while seated, attached, in bed, swimming, dodging, dead or climbing,
            // which zeroes both spine pitch and twist.
            float follow = player.IsAttached() || player.InBed() || player.IsSitting() || player.IsSwimming() ||
                           player.InDodge() || player.IsDead() || Compat.IsClimbing(player)
                ? 0f
                : weight;
            float upClamp = Mathf.Clamp(VeConfig.SpinePitchClamp.Value, 0f, 60f);
            float downClamp = Mathf.Clamp(VeConfig.SpinePitchDownClamp.Value, 0f, 60f);
            // Up pitch is negative and limited by upClamp, down pitch by downClamp: pitch 40 with
            // follow 0.5 gives 20, a down clamp of 15 cuts it to 15, then weight scales it.
            float spinePitch = Mathf.Clamp(pitch * Mathf.Clamp(VeConfig.SpinePitchFollow.Value, 0f, 1f), -upClamp, downClamp) * follow;
            // Measured before any write, so eyeOffset is how far the spine tweaks moved the head,
            // which the rig applies to the camera.
            Vector3 headBefore = this.bones.Head.position;
            float twist = 0f;
            if (VeConfig.BodyYawSplit.Value)
            {
                float rootYaw = player.transform.eulerAngles.y;
                float limit = Mathf.Clamp(VeConfig.UpperBodyTwistLimit.Value, 0f, 80f);
                // DeltaAngle wraps the difference: a root at 350° and a look at 20° gives a 30°
                // twist before the limit.
                twist = Mathf.Clamp(Mathf.DeltaAngle(rootYaw, yaw), -limit, limit) * follow;
            }
            for (int i = 0; i < this.spineTweaks.Length; i++)
            {
                BoneTweak tweak = this.spineTweaks[i];
                if (tweak.Bone == null)
                {
                    continue;
                }
                float share = SpineShares[i];
                // Each bone gets its share of pitch about the look's right axis combined with its
                // share of twist about world up.
                Quaternion delta = Quaternion.AngleAxis(spinePitch * share, pitchAxis) *
                                   Quaternion.AngleAxis(twist * share, Vector3.up);
                Write(tweak, delta);
            }
            Vector3 eyeOffset = this.bones.Head.position - headBefore;
            rig.ApplyEyeOffset(eyeOffset);

            if (!this.lookInitialised)
            {
                this.lastLookYaw = yaw;
                this.lastLookPitch = pitch;
                this.swayYaw.Reset(0f);
                this.swayPitch.Reset(0f);
                this.lookInitialised = true;
            }
            // Rates are in degrees per second; yaw is wrapped through DeltaAngle, while pitch
            // stays within ±90 and needs no wrap.
            float yawRate = dt > 0.0001f ? Mathf.DeltaAngle(this.lastLookYaw, yaw) / dt : 0f;
            float pitchRate = dt > 0.0001f ? (pitch - this.lastLookPitch) / dt : 0f;
            this.lastLookYaw = yaw;
            this.lastLookPitch = pitch;
            float sway = Mathf.Clamp(VeConfig.LookSway.Value, 0f, 3f) * Mathf.Max(0f, VeConfig.MasterIntensity.Value);
            // Sway opposes the turn: a yaw rate of 200°/s gives -2.4, clamped to ±4, then scaled
            // by LookSway and MasterIntensity.
            this.swayYaw.Step(Mathf.Clamp(-yawRate * 0.012f, -4f, 4f) * sway, 6f, 0.6f, dt);
            this.swayPitch.Step(Mathf.Clamp(-pitchRate * 0.01f, -3f, 3f) * sway, 6f, 0.6f, dt);

            // The hold reads both the item data and the visible instances, and a single exception
            // turns it off until the next Bind.
            if (!this.holdBroken)
            {
                try
                {
                    ItemDrop.ItemData rightItem = RightHandRef != null ? RightHandRef(player) : null;
                    ItemDrop.ItemData leftItem = LeftHandRef != null ? LeftHandRef(player) : null;
                    GameObject rightInstance = RightItemRef != null && this.vis != null ? RightItemRef(this.vis) : null;
                    GameObject leftInstance = LeftItemRef != null && this.vis != null ? LeftItemRef(this.vis) : null;
                    this.hold.Apply(rig, player, rightItem, leftItem, rightInstance, leftInstance, eyeOffset, weight,
                        yaw, pitch, this.swayYaw.Value, this.swayPitch.Value, dt);
                }
                catch (Exception error)
                {
                    this.holdBroken = true;
                    Plugin.LogOnce("weapon-hold", "Weapon hold threw (" + error.GetType().Name + ": " + error.Message +
                                                  "); the arms stay with the animation.\n" + error.StackTrace);
                }
            }
        }

        /// <summary>
        /// Applies a world-space rotation to the tweak's bone; RestoreBones puts it back at the
        /// start of the next frame.
        /// </summary>
        private static void Write(BoneTweak tweak, Quaternion worldDelta)
        {
            tweak.Rotate(worldDelta);
        }

        /// <summary>
        /// Undoes every spine and hold rotation, leaving the animator's pose for the new frame.
        /// </summary>
        private void RestoreBones()
        {
            for (int i = 0; i < this.guardedBones.Count; i++)
            {
                this.guardedBones[i].Restore();
            }
        }

        // Legs-lag: standing still in first person, the upper body turns with the
        // look and the feet catch up once the twist passes a threshold. Off while
        // moving, attacking, blocking, drawing a bow and in the uncontrolled states.
        public void FixedTick()
        {
            Player player = Player.m_localPlayer;
            CameraRig rig = CameraRig.Instance;
            if (player == null || player != this.boundPlayer || rig == null ||
                !VeConfig.Enabled.Value || !VeConfig.BodyYawSplit.Value ||
                rig.FirstPersonWeight < 0.5f || MoveDirRef == null)
            {
                this.legsTurning = false;
                return;
            }
            Vector3 move = MoveDirRef(player);
            // Moving, attacking, blocking or drawing a bow count as routine, where the body is
            // already turned another way, so the legs-lag stops.
            bool routine = move.sqrMagnitude > 0.0001f || player.InAttack() ||
                player.IsBlocking() || player.IsDrawingBow();
            bool uncontrolled = player.IsAttached() || player.IsSitting() || player.InBed() ||
                player.IsSwimming() || player.InDodge() || player.IsDead() ||
                player.InEmote() || player.IsStaggering() || player.IsTeleporting() ||
                player.InPlaceMode() || !player.IsOnGround() || !player.CanMove() ||
                InventoryGui.IsVisible() ||
                Compat.IsClimbing(player); // ladders etc.: feet stay planted
            if (routine || uncontrolled)
            {
                this.legsTurning = false;
                return;
            }
            float rootYaw = player.transform.eulerAngles.y;
            // gap is the signed angle from the root's facing to the look yaw.
            float gap = Mathf.DeltaAngle(rootYaw, player.GetLookYaw().eulerAngles.y);
            float threshold = Mathf.Clamp(VeConfig.LegsTurnThreshold.Value, 0f, 90f);
            // Hysteresis: turning starts only past the threshold and then continues until the
            // residual is small, not merely back under the threshold.
            if (!this.legsTurning && Mathf.Abs(gap) > threshold)
            {
                this.legsTurning = true;
            }
            if (!this.legsTurning)
            {
                return;
            }
            // Frame-rate independent smoothing with a hard minimum rate, so the
            // feet are clearly turning while they turn rather than twitching.
            float dt = Time.fixedDeltaTime;
            // With 4 Hz and a 0.02 s step, alpha = 1 - exp(-0.503) ≈ 0.395, so a 30° gap turns
            // about 11.8° this step.
            float alpha = 1f - Mathf.Exp(-Mathf.PI * 2f *
                Mathf.Clamp(VeConfig.LegsFollowHz.Value, 0.5f, 12f) * dt);
            float turn = gap * alpha;
            float minTurn = 90f * dt; // 90 deg/s floor while engaged
            if (Mathf.Abs(turn) < minTurn)
            {
                // The 90°/s floor is 1.8° per 0.02 s step, but it never turns past the remaining
                // gap.
                turn = Mathf.Sign(gap) * Mathf.Min(minTurn, Mathf.Abs(gap));
            }
            // The root is rebuilt from yaw alone, which also zeroes any pitch or roll on it.
            player.transform.rotation = Quaternion.Euler(0f, rootYaw + turn, 0f);
            // Disengage at a small residual.
            if (Mathf.Abs(gap - turn) < (threshold < 1f ? 0.5f : 2f))
            {
                this.legsTurning = false;
            }
        }

        // Body facing onto the camera view while moving in first person.
        public static bool ShouldFaceView(Player player)
        {
            if (!VeConfig.Enabled.Value || !VeConfig.FaceViewWhileMoving.Value)
            {
                return false;
            }
            if (player != Player.m_localPlayer)
            {
                return false;
            }
            CameraRig rig = CameraRig.Instance;
            if (rig == null || rig.FirstPersonWeight < 0.5f || MoveDirRef == null)
            {
                return false;
            }
            // A squared length under 0.01 means a move input under 0.1 counts as standing still.
            if (MoveDirRef(player).sqrMagnitude < 0.01f)
            {
                return false;
            }
            return !player.IsCrouching() && !player.IsSwimming() && !player.IsAttached() &&
                   !player.IsRiding() && !player.InDodge() && !player.IsEncumbered() &&
                   !Compat.IsClimbing(player); // strafe-facing would rotate off the ladder rungs
        }

        // True while first person or the calibration view needs the local player's
        // body kept visible.
        public static bool KeepVisible(Character character)
        {
            if (!VeConfig.Enabled.Value)
            {
                return false;
            }
            CameraRig rig = CameraRig.Instance;
            return rig != null && character != null && character == Player.m_localPlayer &&
                   (rig.FirstPersonWeight > 0f || rig.CalibrationViewActive);
        }

        /// <summary>
        /// The three accessor helpers catch a missing field, log it once under its own key and
        /// return null.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, T> VisRef<T>(string field)
        {
            try
            {
                return AccessTools.FieldRefAccess<VisEquipment, T>(field);
            }
            catch (Exception error)
            {
                Plugin.LogOnce("vis-" + field, "VisEquipment." + field + " not found (" + error.Message + "); that part of the body feature is off.");
                return null;
            }
        }

        private static AccessTools.FieldRef<Humanoid, T> HumanoidRef<T>(string field)
        {
            try
            {
                return AccessTools.FieldRefAccess<Humanoid, T>(field);
            }
            catch (Exception error)
            {
                Plugin.LogOnce("hum-" + field, "Humanoid." + field + " not found (" + error.Message + "); held-item sizing and the weapon hold for that hand are off.");
                return null;
            }
        }

        private static AccessTools.FieldRef<Character, T> CharRef<T>(string field)
        {
            try
            {
                return AccessTools.FieldRefAccess<Character, T>(field);
            }
            catch (Exception error)
            {
                Plugin.LogOnce("char-" + field, "Character." + field + " not found (" + error.Message + "); body yaw split is off.");
                return null;
            }
        }

        /// <summary>
        /// Saved and SavedForceOff are valid only while Applied is set, between Hide and the
        /// matching Restore.
        /// </summary>
        private sealed class HiddenRenderer
        {
            public Renderer Renderer;
            public ShadowCastingMode Saved;
            public bool SavedForceOff;
            public bool Applied;
        }

        /// <summary>
        /// Mesh is the original's mesh at build time for NeedsRebuild; MaterialCount and
        /// FirstMaterial cache what SyncCopy last copied.
        /// </summary>
        private sealed class BodyCopy
        {
            public SkinnedMeshRenderer Original;
            public SkinnedMeshRenderer Copy;
            public Mesh Mesh;
            public int MaterialCount;
            public Material FirstMaterial;
        }

        /// <summary>
        /// A stretch of one arm and all the proxies that collapse together when the camera comes
        /// near it.
        /// </summary>
        private sealed class ArmSegment
        {
            // End is null at the hand; the segment then reaches Extend past the
            // hand, away from its parent bone.
            public Transform Start;
            public Transform End;
            public float Extend;

            /// <summary>
            /// Last state written to the proxies, compared each frame to spot transitions.
            /// </summary>
            public bool Collapsed;
            public readonly List<Transform> Proxies = new List<Transform>();
        }
    }
}
