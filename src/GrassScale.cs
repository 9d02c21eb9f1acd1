using System.Collections.Generic;
using UnityEngine;

namespace VikingEyes
{
    /// <summary>Reversible grass scale. Valheim's clutter scale lives on ClutterSystem.Clutter and
    /// is read when chunks are rebuilt, so the original values are kept and restored on deactivation.
    ///
    /// Read-only against the clutter system except assigning m_scaleMin/m_scaleMax and calling
    /// ClearAll when the scale changes; no asset is loaded, nothing is written to disk.</summary>
    internal static class GrassScale
    {
        private static readonly Dictionary<ClutterSystem.Clutter, Vector2> Original =
            new Dictionary<ClutterSystem.Clutter, Vector2>();
        private static ClutterSystem boundSystem;
        private static float appliedScale = 1f;
        private static float nextCheck;

        /// <summary>Twice a second, not per frame: chunk rebuilds are the expensive part.</summary>
        public static void Tick()
        {
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            // Unscaled time keeps the check running while the game's time scale is zero.
            nextCheck = Time.unscaledTime + 0.5f;

            ClutterSystem system = ClutterSystem.instance;
            if (system == null)
            {
                // With no clutter system the saved originals are dropped, since they belong to a
                // system that is gone.
                boundSystem = null;
                Original.Clear();
                appliedScale = 1f;
                return;
            }

            // A new clutter system means fresh originals; the old saved values would belong to
            // other objects.
            if (!ReferenceEquals(system, boundSystem))
            {
                boundSystem = system;
                Original.Clear();
                appliedScale = 1f;
                for (int i = 0; i < system.m_clutter.Count; i++)
                {
                    ClutterSystem.Clutter clutter = system.m_clutter[i];
                    if (clutter != null)
                    {
                        Original[clutter] = new Vector2(clutter.m_scaleMin, clutter.m_scaleMax);
                    }
                }
            }

            // Example: a setting of 2.0 clamps to 1.2, so original 0.8 to 1.5 becomes 0.96 to 1.8.
            float wanted = VeConfig.Enabled.Value ? Mathf.Clamp(VeConfig.GrassScale.Value, 0.4f, 1.2f) : 1f;
            // Changes below 0.001 are ignored so float noise does not trigger a costly ClearAll.
            if (Mathf.Abs(wanted - appliedScale) < 0.001f)
            {
                return;
            }

            foreach (KeyValuePair<ClutterSystem.Clutter, Vector2> pair in Original)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                // Scales always derive from the saved originals, never from current values, so
                // repeated changes do not compound.
                pair.Key.m_scaleMin = pair.Value.x * wanted;
                pair.Key.m_scaleMax = pair.Value.y * wanted;
            }
            appliedScale = wanted;
            // Chunks bake their grass at build time, so nearby ones must rebuild to show the change.
            system.ClearAll();
            Plugin.Verbose("Grass scale " + wanted.ToString("0.00") + " applied to " + Original.Count + " clutter types.");
        }

        public static void Restore()
        {
            foreach (KeyValuePair<ClutterSystem.Clutter, Vector2> pair in Original)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                pair.Key.m_scaleMin = pair.Value.x;
                pair.Key.m_scaleMax = pair.Value.y;
            }
            // ClearAll is skipped when grass was already at its original scale, avoiding a
            // needless rebuild.
            if (boundSystem != null && Mathf.Abs(appliedScale - 1f) > 0.001f)
            {
                boundSystem.ClearAll();
            }
            Original.Clear();
            boundSystem = null;
            appliedScale = 1f;
        }
    }
}
