/*
 * In first-person view, suppresses the local player's own floating damage numbers and hides
 * renderers attached to the player that come close to the camera. Install adds a Harmony prefix to
 * DamageText.AddInworldText and subscribes once to the camera pre-cull and post-render events.
 * Tick records the camera position, sets whether hiding is on, and rescans the player's child
 * renderers every half second or when the player changes. OnPreCull switches on forceRenderingOff
 * for nearby renderers before the main camera draws, saving each one's previous value, and
 * OnPostRender puts those values back.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    internal static class SelfEffects
    {
        /// <summary>
        /// Renderers from the last scan; each entry keeps the flag value it had before hiding so
        /// RestoreAll can put it back.
        /// </summary>
        private static readonly List<Entry> Candidates = new List<Entry>();
        /// <summary>
        /// Reused buffer so a rescan does not allocate a new list for every child.
        /// </summary>
        private static readonly List<Renderer> Scratch = new List<Renderer>();

        private static Player scannedPlayer;
        private static float nextScan;
        /// <summary>
        /// Keeps a repeated Install from subscribing the camera handlers twice.
        /// </summary>
        private static bool hooked;

        private static Vector3 eye;
        /// <summary>
        /// Set only by Tick when hiding applies; OnPreCull does nothing while it is false.
        /// </summary>
        private static bool active;

        private sealed class Entry
        {
            public Renderer Renderer;
            public bool SavedForceOff;
            /// <summary>
            /// True from hiding until restore, so a second pre-cull cannot overwrite SavedForceOff
            /// with the hidden state.
            /// </summary>
            public bool Applied;
        }

        public static void Install(Harmony harmony)
        {
            VePatches.TryPatch(harmony, "own-damage-numbers",
                AccessTools.Method(typeof(DamageText), "AddInworldText"),
                new HarmonyMethod(typeof(SelfEffects), nameof(AddInworldTextPrefix)));

            if (!hooked)
            {
                Camera.onPreCull += OnPreCull;
                Camera.onPostRender += OnPostRender;
                hooked = true;
            }
        }

        /// <summary>
        /// Returning false skips the original method, so the text never appears; when the feature
        /// is off or the view is below half first-person, it returns true.
        /// </summary>
        private static bool AddInworldTextPrefix(DamageText.TextType type, Vector3 pos, bool mySelf)
        {
            if (!VeConfig.Enabled.Value || !VeConfig.HideOwnDamageNumbers.Value)
            {
                return true;
            }

            CameraRig rig = CameraRig.Instance;
            if (rig == null || rig.FirstPersonWeight < 0.5f)
            {
                return true;
            }

            // The player's own texts are dropped, except Bonus.
            if (mySelf && type != DamageText.TextType.Bonus)
            {
                return false;
            }

            if (type == DamageText.TextType.Blocked || type == DamageText.TextType.TooHard)
            {
                Player lp = Player.m_localPlayer;
                if (lp != null)
                {
                    // For example, a Blocked text 1.8 m above the player's feet is 0.5 m from this
                    // head point, inside 1.2 m, so it is suppressed.
                    Vector3 head = lp.transform.position + Vector3.up * 1.3f;
                    if ((pos - head).sqrMagnitude < 1.2f * 1.2f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static void Tick(CameraRig rig, Player player)
        {
            // Cleared first so that any early return leaves hiding off for this frame.
            active = false;
            if (player == null || rig == null || !VeConfig.Enabled.Value || !VeConfig.HideOwnEffectsNearEyes.Value)
            {
                return;
            }

            if (rig.FirstPersonWeight < 0.5f || rig.CalibrationViewActive)
            {
                return;
            }

            eye = rig.CameraWorldPosition;
            active = true;

            if (player != scannedPlayer || Time.time >= nextScan)
            {
                Rescan(player);
            }
        }

        private static void Rescan(Player player)
        {
            // Restores before clearing, since dropped entries could no longer be restored and
            // would stay invisible.
            RestoreAll();
            scannedPlayer = player;
            nextScan = Time.time + 0.5f;
            Candidates.Clear();

            Transform root = player.transform;
            GameObject visual = player.GetVisual();
            Transform visualT = visual != null ? visual.transform : null;

            // Only direct children are searched, skipping the visual model and eye subtrees;
            // inactive renderers are left out.
            for (int c = 0; c < root.childCount; c++)
            {
                Transform child = root.GetChild(c);
                if (child == visualT || child == player.m_eye)
                {
                    continue;
                }

                Scratch.Clear();
                child.GetComponentsInChildren(false, Scratch);
                for (int i = 0; i < Scratch.Count; i++)
                {
                    Renderer r = Scratch[i];
                    if (r == null)
                    {
                        continue;
                    }

                    Candidates.Add(new Entry { Renderer = r });
                }
            }
        }

        private static bool IsMainCamera(Camera camera)
        {
            GameCamera gc = GameCamera.instance;
            return gc != null && camera != null && camera.gameObject == gc.gameObject;
        }

        private static void OnPreCull(Camera camera)
        {
            if (!active || !IsMainCamera(camera))
            {
                return;
            }

            // A configured 5 clamps to 3, giving 9, so a renderer whose bounds lie 2.5 m away
            // (6.25) is hidden.
            float radius = Mathf.Clamp(VeConfig.OwnEffectHideRadius.Value, 0.1f, 3f);
            float sqr = radius * radius;

            for (int i = 0; i < Candidates.Count; i++)
            {
                Entry e = Candidates[i];
                Renderer r = e.Renderer;
                if (r == null || e.Applied)
                {
                    continue;
                }

                // SqrDistance is zero when the eye lies inside the bounds.
                if (r.bounds.SqrDistance(eye) > sqr)
                {
                    continue;
                }

                e.SavedForceOff = r.forceRenderingOff;
                r.forceRenderingOff = true;
                e.Applied = true;
            }
        }

        private static void OnPostRender(Camera camera)
        {
            if (!IsMainCamera(camera))
            {
                return;
            }

            // Restoring after the main camera renders means other cameras draw the renderers
            // normally.
            RestoreAll();
        }

        private static void RestoreAll()
        {
            for (int i = 0; i < Candidates.Count; i++)
            {
                Entry e = Candidates[i];
                if (!e.Applied)
                {
                    continue;
                }

                e.Applied = false;
                if (e.Renderer != null)
                {
                    e.Renderer.forceRenderingOff = e.SavedForceOff;
                }
            }
        }

        public static void Uninstall()
        {
            // Restores before clearing and unhooking, so no renderer is left hidden.
            RestoreAll();
            Candidates.Clear();

            if (hooked)
            {
                Camera.onPreCull -= OnPreCull;
                Camera.onPostRender -= OnPostRender;
                hooked = false;
            }
        }
    }
}
