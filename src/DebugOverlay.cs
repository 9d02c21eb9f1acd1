/*
 * Builds a multi-line rich-text status readout on each Draw call and paints it as a GUI label over
 * a translucent dark box. It reads the camera rig's view, FOV, pitch, calibration, focus and
 * per-layer motion values, step and landing counters from MovementHooks, the body status, events
 * copied from FeelBus, and compat warnings. The StringBuilder, the event buffer and the style are
 * created once and reused on every call. Draw makes GUI calls, so it has to run inside a GUI pass.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace VikingEyes
{
    /// <summary>The debug readout, built in one reused StringBuilder and drawn with one GUIStyle.</summary>
    internal sealed class DebugOverlay
    {
        /// <summary>
        /// Reset by setting Length to zero on each call, so the 2048-character buffer is reused and
        /// not reallocated every frame.
        /// </summary>
        private readonly StringBuilder text = new StringBuilder(2048);
        /// <summary>
        /// Sized to FeelBus.HistorySize so CopyHistory can fill it. The count that CopyHistory
        /// returns says how many leading entries are valid.
        /// </summary>
        private readonly FeelEvent[] events = new FeelEvent[FeelBus.HistorySize];
        /// <summary>
        /// Built lazily on the first Draw, because it copies GUI.skin's label style and that is
        /// read inside the GUI pass.
        /// </summary>
        private GUIStyle style;
        /// <summary>
        /// The label box starts at x 12, y 120 and is 520 wide. The 900 height only bounds the
        /// label; the backdrop height comes from the measured text.
        /// </summary>
        private Rect area = new Rect(12f, 120f, 520f, 900f);

        public void Draw(CameraRig rig, BodyPresence body)
        {
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, wordWrap = false };
                style.normal.textColor = new Color(0.92f, 0.95f, 0.88f, 1f);
            }

            text.Length = 0;
            // Invariant culture keeps '.' as the decimal mark whatever the system locale is.
            CultureInfo ci = CultureInfo.InvariantCulture;

            text.Append("<b>Viking Eyes ").Append(Plugin.Version).Append("</b>  preset ")
                .Append(VeConfig.Preset.Value).Append("  master ")
                .Append(VeConfig.MasterIntensity.Value.ToString("0.00", ci)).Append('\n');

            if (rig == null)
            {
                text.Append("rig not created\n");
            }
            else
            {
                text.Append("view: ").Append(rig.FirstPersonWanted ? "first" : "third")
                    .Append("  weight ").Append(rig.FirstPersonWeight.ToString("0.00", ci))
                    .Append("  context ").Append(rig.ContextName);
                if (!string.IsNullOrEmpty(rig.ForcedReason))
                {
                    text.Append(" (third: ").Append(rig.ForcedReason).Append(')');
                }
                text.Append('\n');

                // A near-zero aspect falls back to 16:9, so the horizontal FOV is never computed
                // from a zero aspect.
                float aspectNow = rig.LastAspect > 0.01f ? rig.LastAspect : 16f / 9f;
                text.Append("FOV ").Append(rig.LastFov.ToString("0.0", ci)).Append(" v / ")
                    .Append(FeelMath.HorizontalFov(rig.LastFov, aspectNow).ToString("0.0", ci)).Append(" h")
                    .Append("  upstream ").Append(rig.UpstreamFov.ToString("0.0", ci))
                    .Append("  near ").Append(rig.LastNearClip.ToString("0.000", ci)).Append('\n');
                text.Append("pitch ").Append(rig.LastPitch.ToString("0.0", ci))
                    .Append("  eye above feet ").Append(rig.EyeHeightAboveFeet.ToString("0.000", ci)).Append(" m")
                    .Append("  lift ").Append(rig.LiftApplied.ToString("0.000", ci))
                        .Append("  posture ").Append(rig.PostureHeight.ToString("0.000", ci)).Append('\n');
                text.Append("head influence ").Append(Fmt(rig.HeadInfluenceOffset, ci))
                    .Append("  collision pull ").Append(rig.CollisionPull.ToString("0.000", ci)).Append(" m\n");
                text.Append("calibration: ").Append(rig.CalibrationText).Append('\n');
                text.Append("focus ").Append(rig.FocusDistance.ToString("0.0", ci))
                    .Append(" m  gaze weight ").Append(rig.GazeWeight.ToString("0.00", ci))
                    .Append("  correction ").Append(rig.GazeCorrectionDegrees.ToString("0.00", ci))
                    .Append(" deg\n");

                // Per-layer contribution.
                text.Append("<b>layers</b>\n");
                MotionStack stack = rig.Stack;
                for (int i = 0; i < stack.Layers.Count; i++)
                {
                    FeelLayer layer = stack.Layers[i];
                    // Position is multiplied by 100 so it reads in centimetres. Rotation is
                    // printed as stored and labelled in degrees.
                    text.Append("  ").Append(layer.Name)
                        .Append(layer.Stabilised ? " (stabilised)" : "")
                        .Append(" x").Append(layer.Intensity.ToString("0.00", ci))
                        .Append("  pos ").Append(Fmt(layer.Position * 100f, ci)).Append(" cm")
                        .Append("  rot ").Append(Fmt(layer.Rotation, ci)).Append(" deg\n");
                }
                text.Append("  shake trauma ").Append(rig.Trauma.ToString("0.00", ci)).Append('\n');

                StepInfo step = MovementHooks.LastStep;
                text.Append("steps ").Append(MovementHooks.StepCount);
                // The last-step detail is printed only once at least one step has been counted.
                if (MovementHooks.StepCount > 0)
                {
                    // The step's age is the current Time.time minus the time stored with the step.
                    text.Append(" (last ").Append(MovementHooks.GaitName(step.Motion)).Append(' ')
                        .Append(step.Side < 0f ? 'L' : 'R').Append(' ')
                        .Append(step.Material).Append(", ")
                        .Append((Time.time - step.Time).ToString("0.0", ci)).Append("s ago)");
                }
                text.Append("  landings ").Append(MovementHooks.LandingCount);
                if (MovementHooks.LandingCount > 0)
                {
                    text.Append(" (last ").Append(MovementHooks.LastFallHeight.ToString("0.0", ci))
                        .Append(" m at ").Append(MovementHooks.LastImpactSpeed.ToString("0.0", ci)).Append(" m/s)");
                }
                text.Append('\n');
            }

            if (body != null)
            {
                text.Append("<b>body</b> ").Append(body.StatusText).Append('\n');
            }

            text.Append("<b>events</b>\n");
            // CopyHistory fills the reused array, and only the count it returns is read, so stale
            // slots past it are ignored.
            int count = FeelBus.CopyHistory(events);
            float now = Time.time;
            for (int i = 0; i < count; i++)
            {
                FeelEvent evt = events[i];
                // Each event line shows its age in seconds before now, its type, its magnitude
                // with two decimals and an optional detail.
                text.Append("  -").Append((now - evt.Time).ToString("0.0", ci)).Append("s ")
                    .Append(evt.Type).Append(' ').Append(evt.Magnitude.ToString("0.00", ci));
                if (!string.IsNullOrEmpty(evt.Detail))
                {
                    text.Append(' ').Append(evt.Detail);
                }
                text.Append('\n');
            }

            for (int i = 0; i < Compat.Warnings.Count; i++)
            {
                // Compat warnings are tinted orange through rich text.
                text.Append("<color=#ffb070>").Append(Compat.Warnings[i]).Append("</color>\n");
            }

            string content = text.ToString();
            // The backdrop is the measured text height plus 12 pixels, offset 6 pixels on each
            // side, so it grows and shrinks with the content.
            float height = style.CalcHeight(new GUIContent(content), area.width) + 12f;
            Rect back = new Rect(area.x - 6f, area.y - 6f, area.width + 12f, height);
            // GUI.color tints the white texture to 62% black. The old colour is restored
            // afterwards so that later GUI drawing is not darkened.
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.62f);
            GUI.DrawTexture(back, Texture2D.whiteTexture);
            GUI.color = old;
            GUI.Label(area, content, style);
        }

        /// <summary>
        /// Formats a vector as (x, y, z) with two decimals in the given culture. Used for the head
        /// influence and for the layer values.
        /// </summary>
        private static string Fmt(Vector3 v, CultureInfo ci)
        {
            return "(" + v.x.ToString("0.00", ci) + ", " + v.y.ToString("0.00", ci) + ", "
                + v.z.ToString("0.00", ci) + ")";
        }
    }
}
