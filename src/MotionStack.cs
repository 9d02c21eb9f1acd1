/*
 * PerfProbe times named sections with Stopwatch between Begin and End, and Frame logs averages and
 * peaks every five seconds. MotionStack owns a list of FeelLayers and subscribes to FeelBus when
 * it is built. It forwards each event to every layer in list order, and Dispose must be called to
 * unsubscribe. On each Tick it steps every layer with the shared RigFrame and sums each layer's
 * weighted pose into a stabilised or a free total. It then caps both totals.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace VikingEyes
{
    /// <summary>Runtime budget per section, logged every five seconds when PerformanceLogging is
    /// on: average time per frame, peak per frame, and calls per frame.</summary>
    internal static class PerfProbe
    {
        /// <summary>
        /// Count is only a size for the arrays below and must stay last.
        /// </summary>
        public enum Section
        {
            Rig,
            BodyBefore,
            BodyAfter,
            PreCull,
            PostRender,
            Fixed,
            SetVisible,
            FaceView,
            Hooks,
            Update,
            Count,
        }

        /// <summary>
        /// Ticks and Calls add up over the whole window, while FrameTicks adds up within one frame
        /// so that its per-frame peak can go into MaxTicks.
        /// </summary>
        private static readonly long[] Ticks = new long[(int)Section.Count];
        private static readonly long[] MaxTicks = new long[(int)Section.Count];
        private static readonly int[] Calls = new int[(int)Section.Count];
        private static readonly long[] FrameTicks = new long[(int)Section.Count];
        private static float windowStart = -1f;
        private static int lastFrame = -1;
        private static int frames;
        private static float worstFrame;
        private static readonly StringBuilder Text = new StringBuilder(512);
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Read on every call, so timing starts and stops as soon as the setting changes.
        /// </summary>
        public static bool On => VeConfig.PerformanceLogging != null && VeConfig.PerformanceLogging.Value;

        public static long Begin()
        {
            // Returns 0 when logging is off; End treats 0 as "not timed" and records nothing.
            return On ? Stopwatch.GetTimestamp() : 0L;
        }

        public static void End(Section section, long start)
        {
            if (start == 0L)
            {
                return;
            }
            long elapsed = Stopwatch.GetTimestamp() - start;
            int step = (int)section;
            Ticks[step] += elapsed;
            FrameTicks[step] += elapsed;
            Calls[step]++;
        }

        public static void Frame()
        {
            if (!On)
            {
                // Clearing the window start means turning logging back on begins a fresh window
                // rather than reporting a stale one.
                windowStart = -1f;
                return;
            }
            // Extra calls in the same frame are ignored, so several hooks can each call Frame
            // safely.
            if (Time.frameCount == lastFrame)
            {
                return;
            }
            lastFrame = Time.frameCount;
            for (int i = 0; i < (int)Section.Count; i++)
            {
                if (FrameTicks[i] > MaxTicks[i])
                {
                    MaxTicks[i] = FrameTicks[i];
                }
                FrameTicks[i] = 0L;
            }
            float now = Time.realtimeSinceStartup;
            // The first frame after enabling only opens the window.
            if (windowStart < 0f)
            {
                Reset(now);
                return;
            }
            frames++;
            worstFrame = Mathf.Max(worstFrame, Time.unscaledDeltaTime);
            // Returns until at least five seconds of real time have passed.
            if (now - windowStart < 5f)
            {
                return;
            }
            float span = now - windowStart;
            double total = 0;
            for (int i = 0; i < (int)Section.Count; i++)
            {
                // Example: 300 frames in 5 s gives fps 60, and a 30 ms total gives 0.100 ms/frame.
                total += Ticks[i] * MsPerTick;
            }
            Text.Length = 0;
            Text.Append("[perf] fps ").Append((frames / span).ToString("0"))
                .Append(" (worst ").Append((worstFrame * 1000f).ToString("0")).Append(" ms)")
                .Append(" | Viking Eyes ").Append((total / Mathf.Max(1, frames)).ToString("0.000")).Append(" ms/frame")
                .Append(VeConfig.Enabled.Value ? "" : " [Enabled=false]");
            for (int i = 0; i < (int)Section.Count; i++)
            {
                // Sections that were never timed in this window are left out of the line.
                if (Calls[i] == 0)
                {
                    continue;
                }
                Text.Append(" | ").Append((Section)i)
                    .Append(' ').Append((Ticks[i] * MsPerTick / Mathf.Max(1, frames)).ToString("0.000"))
                    .Append(" max ").Append((MaxTicks[i] * MsPerTick).ToString("0.00"))
                    .Append(" x").Append(((float)Calls[i] / Mathf.Max(1, frames)).ToString("0.##"));
            }
            Plugin.Log.LogInfo(Text.ToString());
            Reset(now);
        }

        private static void Reset(float now)
        {
            windowStart = now;
            frames = 0;
            worstFrame = 0f;
            for (int i = 0; i < (int)Section.Count; i++)
            {
                Ticks[i] = 0L;
                MaxTicks[i] = 0L;
                Calls[i] = 0;
                FrameTicks[i] = 0L;
            }
        }
    }

    /// <summary>
    /// A mutable per-frame snapshot that MotionStack.Tick passes unchanged to every layer.
    /// </summary>
    internal sealed class RigFrame
    {
        public Player Player;
        public float Dt;
        public float Time;
        public Quaternion LookRotation;
        public float LookPitch;
        public float LookYaw;
        public Vector3 Velocity;
        public bool Grounded;
        /// <summary>0..1.</summary>
        public float FirstPersonWeight;
        /// <summary>Feet anchor, world space.</summary>
        public Vector3 Feet;
        public Vector3 EyeBase;
        /// <summary>Yaw-aligned (gameplay) space to camera space.</summary>
        public Quaternion YawToCamera;

        public Vector3 FromYawSpace(Vector3 yawSpace)
        {
            return YawToCamera * yawSpace;
        }
    }

    /// <summary>
    /// One additive motion component. Layers see the same frame, return small pose deltas, and
    /// never talk to each other, so any of them can be muted without the rest noticing.
    /// </summary>
    internal abstract class FeelLayer
    {
        /// <summary>Eye-space, metres.</summary>
        public Vector3 Position;
        /// <summary>Eye-axis angles applied pitch(x), yaw(y), roll(z).</summary>
        public Vector3 Rotation;

        public abstract string Name { get; }
        /// <summary>Stabilised layers are summed apart from the free ones.</summary>
        public abstract bool Stabilised { get; }
        public abstract float Intensity { get; }

        /// <summary>
        /// Each layer writes its Position and Rotation here. MotionStack reads them right after
        /// this call, before moving on to the next layer.
        /// </summary>
        public abstract void Tick(RigFrame frame);

        public virtual void OnEvent(FeelEvent feelEvent)
        {
        }

        /// <summary>
        /// Overrides call this base method so that their outputs return to zero along with their
        /// inner state.
        /// </summary>
        public virtual void ResetState()
        {
            Position = Vector3.zero;
            Rotation = Vector3.zero;
        }
    }

    /// <summary>
    /// Composes the layers into a stabilised and a free pose, weighted by each layer's intensity
    /// and the master intensity, and caps both totals so no mix can swing the view too far.
    /// </summary>
    internal sealed class MotionStack
    {
        /// <summary>
        /// List order is both tick order and the index into the peak arrays.
        /// </summary>
        public readonly List<FeelLayer> Layers = new List<FeelLayer>();
        public Vector3 StabilisedPosition;
        public Vector3 StabilisedRotation;
        public Vector3 FreePosition;
        public Vector3 FreeRotation;

        public MotionStack()
        {
            // The static event holds a reference to this stack, so the stack keeps receiving
            // events until Dispose runs.
            FeelBus.Raised += Dispatch;
        }

        public void Dispose()
        {
            FeelBus.Raised -= Dispatch;
        }

        public void Add(FeelLayer layer)
        {
            Layers.Add(layer);
        }

        private void Dispatch(FeelEvent feelEvent)
        {
            // Runs synchronously inside FeelBus.Raise. A layer that throws stops delivery of that
            // event to the layers after it.
            for (int i = 0; i < Layers.Count; i++)
            {
                Layers[i].OnEvent(feelEvent);
            }
        }

        /// <summary>
        /// The largest gaze correction since the last peaks line; it is reset when that line is
        /// logged.
        /// </summary>
        private float peakGaze;

        public void NoteGazeCorrection(float degrees)
        {
            if (degrees > peakGaze)
            {
                peakGaze = degrees;
            }
        }

        /// <summary>
        /// Empty until first use and resized to the layer count in LogPeaks.
        /// </summary>
        private float[] peakPosition = new float[0];
        private float[] peakRotation = new float[0];
        private float peakWindowStart = -1f;
        private readonly StringBuilder peakText = new StringBuilder(256);

        /// <summary>
        /// Per-layer peak magnitudes over five seconds, only when LogFeelEvents is on: one number
        /// per layer, before the combined caps, plus the largest gaze correction.
        /// </summary>
        private void LogPeaks(float now)
        {
            // A change in layer count reallocates both arrays, which discards the peaks collected
            // so far.
            if (peakPosition.Length != Layers.Count)
            {
                peakPosition = new float[Layers.Count];
                peakRotation = new float[Layers.Count];
            }
            if (peakWindowStart < 0f)
            {
                peakWindowStart = now;
            }
            if (now - peakWindowStart < 5f)
            {
                return;
            }
            peakText.Length = 0;
            peakText.Append("[layers] 5 s peaks:");
            for (int i = 0; i < Layers.Count; i++)
            {
                peakText.Append(' ').Append(Layers[i].Name).Append(' ')
                    .Append((peakPosition[i] * 100f).ToString("0.00", CultureInfo.InvariantCulture)).Append(" cm ")
                    .Append(peakRotation[i].ToString("0.00", CultureInfo.InvariantCulture)).Append(" deg |");
                // Peaks restart at zero for the next five-second window.
                peakPosition[i] = peakRotation[i] = 0f;
            }
            peakText.Append(" gaze correction ").Append(peakGaze.ToString("0.00", CultureInfo.InvariantCulture)).Append(" deg");
            peakGaze = 0f;
            peakWindowStart = now;
            Plugin.Log.LogInfo(peakText.ToString());
        }

        public void Tick(RigFrame frame)
        {
            // A negative master is treated as 0, which mutes every layer.
            float master = Mathf.Max(0f, VeConfig.MasterIntensity.Value);
            StabilisedPosition = StabilisedRotation = FreePosition = FreeRotation = Vector3.zero;
            bool diagnostics = VeConfig.LogFeelEvents.Value;
            if (diagnostics)
            {
                LogPeaks(UnityEngine.Time.realtimeSinceStartup);
            }
            else
            {
                // Turning diagnostics back on starts a new five-second window.
                peakWindowStart = -1f;
            }
            for (int i = 0; i < Layers.Count; i++)
            {
                FeelLayer layer = Layers[i];
                // Layers are ticked even at zero weight, so their springs and decay keep running
                // and nothing jumps when the weight rises again.
                layer.Tick(frame);
                if (diagnostics)
                {
                    // Peaks record each layer's raw output, before weighting or capping.
                    if (layer.Position.magnitude > peakPosition[i]) { peakPosition[i] = layer.Position.magnitude; }
                    if (layer.Rotation.magnitude > peakRotation[i]) { peakRotation[i] = layer.Rotation.magnitude; }
                }
                // Example: a master of 1.5 and a layer intensity of 0.5 give a weight of 0.75.
                float weight = master * Mathf.Max(0f, layer.Intensity);
                if (layer.Stabilised)
                {
                    StabilisedPosition += layer.Position * weight;
                    StabilisedRotation += layer.Rotation * weight;
                }
                else
                {
                    FreePosition += layer.Position * weight;
                    FreeRotation += layer.Rotation * weight;
                }
            }
            float cap = VeConfig.ComfortRotationCap.Value;
            if (cap > 0f)
            {
                // The whole pitch/yaw/roll vector is clamped by its length, so its direction is
                // kept: (30, 40, 0) with a cap of 10 becomes (6, 8, 0). A cap of zero or less
                // turns the rotation cap off.
                StabilisedRotation = Vector3.ClampMagnitude(StabilisedRotation, cap);
                FreeRotation = Vector3.ClampMagnitude(FreeRotation, cap);
            }
            // Position amplitude is far less disorienting than a spinning view, so the ceilings differ.
            StabilisedPosition = Vector3.ClampMagnitude(StabilisedPosition, 0.5f);
            // A fixed 0.5 m limit, independent of the rotation setting.
            FreePosition = Vector3.ClampMagnitude(FreePosition, 0.5f);
        }

        public void ResetAll()
        {
            for (int i = 0; i < Layers.Count; i++)
            {
                Layers[i].ResetState();
            }
            // The totals are zeroed too, so nothing from the last Tick lingers until the next one.
            StabilisedPosition = StabilisedRotation = FreePosition = FreeRotation = Vector3.zero;
        }
    }
}
