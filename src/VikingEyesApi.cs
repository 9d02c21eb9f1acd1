/*
 * Routes camera feel requests to FeelBus and keeps the steady state that other camera code reads
 * back. Impulse, trauma, blink and named events are checked for NaN, clamped where a range
 * applies, and raised at once. Stress, FOV offsets and effects are stored as one value per source
 * name, while third-person requests are stored as a set of reasons; internal readers combine these
 * by sum, maximum or first entry. BoneTweak saves a bone's local rotation before its first write
 * in a frame and puts it back later, but only if nothing has changed the bone since.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingEyes
{
    public static class VikingEyesApi
    {
        public const int ApiVersion = 1;

        /// <summary>
        /// First person counts as active only when a rig exists and its weight exceeds 0.001, so a
        /// tiny leftover weight reads as inactive.
        /// </summary>
        public static bool IsFirstPersonActive => CameraRig.Instance != null && CameraRig.Instance.FirstPersonWeight > 0.001f;
        public static float FirstPersonWeight => CameraRig.Instance == null ? 0f : CameraRig.Instance.FirstPersonWeight;

        /// <summary>Shake the camera with a directed impulse in world space.</summary>
        public static void AddImpulse(Vector3 direction, float strength)
        {
            AddImpulse(direction, strength, "api");
        }

        public static void AddImpulse(Vector3 direction, float strength, string source)
        {
            // Bad input is dropped silently. Strength is then clamped to 0..20, so -3 raises 0 and
            // 50 raises 20.
            if (!FeelMath.IsFinite(direction) || float.IsNaN(strength))
            {
                return;
            }

            FeelBus.Raise(FeelEventType.Impulse, Mathf.Clamp(strength, 0f, 20f), direction, source);
        }

        /// <summary>Add trauma, clamped to 0..1 per event.</summary>
        public static void AddTrauma(float amount)
        {
            AddTrauma(amount, "api");
        }

        public static void AddTrauma(float amount, string source)
        {
            // Only NaN is rejected. Clamp01 turns positive infinity into 1 and negative infinity
            // into 0.
            if (float.IsNaN(amount))
            {
                return;
            }

            FeelBus.Raise(FeelEventType.Trauma, Mathf.Clamp01(amount), Vector3.zero, source);
        }

        public static void Blink()
        {
            FeelBus.Raise(FeelEventType.Blink, 1f, Vector3.zero, "api");
        }

        /// <summary>Your source's current stress (0..1).</summary>
        public static void SetStress(string source, float amount)
        {
            // A later call from the same source replaces its earlier value, and a value of 0
            // removes the source.
            SetValue(StressSources, source, Mathf.Clamp01(amount));
        }

        public static void SetFovOffset(string source, float degrees)
        {
            // Each source is clamped to ±30, but TotalFovOffset sums the sources unclamped, so two
            // sources at 30 give 60.
            SetValue(FovOffsets, source, Mathf.Clamp(degrees, -30f, 30f));
        }

        /// <summary>Named steady effect, clamped to 0..10.</summary>
        public static void SetEffect(string name, float amount)
        {
            SetValue(Effects, name, Mathf.Clamp(amount, 0f, 10f));
        }

        public static float GetEffect(string name)
        {
            float value;
            // A null name or an unset effect reads as 0, matching SetValue's removal of zeroed
            // entries.
            return name != null && Effects.TryGetValue(name, out value) ? value : 0f;
        }

        /// <summary>Request the 3rd person lens from any source; the request stays active until released.</summary>
        public static void RequestThirdPerson(string reason)
        {
            if (!string.IsNullOrEmpty(reason))
            {
                // Repeats of the same reason collapse into one entry, so a single release clears
                // them. Each distinct reason must be released separately.
                ThirdPersonRequests.Add(reason);
            }
        }

        public static void ReleaseThirdPerson(string reason)
        {
            if (!string.IsNullOrEmpty(reason))
            {
                ThirdPersonRequests.Remove(reason);
            }
        }

        public static void RaiseEvent(string name, float magnitude)
        {
            // Unlike impulse and trauma, the magnitude here is passed on without a NaN check or a
            // clamp.
            FeelBus.Raise(FeelEventType.External, magnitude, Vector3.zero, name);
        }

        internal static bool HasThirdPersonRequest(out string firstReason)
        {
            // Returns whichever reason the HashSet enumerates first. That order is not defined, so
            // any active reason may be reported.
            foreach (string reason in ThirdPersonRequests)
            {
                firstReason = reason;
                return true;
            }

            firstReason = null;
            return false;
        }

        internal static float TotalFovOffset()
        {
            var total = 0f;
            foreach (var entry in FovOffsets)
            {
                total += entry.Value;
            }

            return total;
        }

        internal static float MaxStress()
        {
            // An empty map gives 0. SetStress clamps every entry to 0..1, so the result stays in
            // that range.
            var worst = 0f;
            foreach (var entry in StressSources)
            {
                if (entry.Value > worst)
                {
                    worst = entry.Value;
                }
            }

            return worst;
        }

        internal static int FovOffsetCount => FovOffsets.Count;

        private static void SetValue(Dictionary<string, float> map, string key, float value)
        {
            if (string.IsNullOrEmpty(key) || float.IsNaN(value))
            {
                return;
            }

            // Values this close to zero delete the key instead of storing it, so FovOffsetCount
            // counts only sources that still contribute.
            if (Mathf.Abs(value) < 0.00001f)
            {
                map.Remove(key);
                return;
            }

            map[key] = value;
        }

        /// <summary>
        /// These maps are keyed by the caller's source name, and an entry stays until that source
        /// sets it back to zero.
        /// </summary>
        private static readonly Dictionary<string, float> FovOffsets = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> StressSources = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> Effects = new Dictionary<string, float>();
        private static readonly HashSet<string> ThirdPersonRequests = new HashSet<string>();
    }

    internal sealed class BoneTweak
    {
        public Transform Bone;
        /// <summary>
        /// Starts at -1 so that no real frame count matches before the first write.
        /// </summary>
        private int writtenFrame = -1;
        private Quaternion lastPre;
        private Quaternion lastWritten;
        private bool written;

        /// <summary>
        /// Clearing written stops the new bone from inheriting the previous bone's saved pose.
        /// </summary>
        public void Reset(Transform bone)
        {
            Bone = bone;
            written = false;
        }

        // Rotates the current pose by a world-space delta instead of replacing it.
        public void Rotate(Quaternion worldDelta)
        {
            SetRotation(worldDelta * Bone.rotation);
        }

        public void SetRotation(Quaternion world)
        {
            int frame = Time.frameCount;
            // Only the first write in a frame saves the original pose. Later writes in the same
            // frame, such as a Rotate after a SetRotation, keep it, so one Restore undoes them
            // all.
            if (!written || writtenFrame != frame)
            {
                lastPre = Bone.localRotation;
                writtenFrame = frame;
            }

            Bone.rotation = world;
            // The local value is stored because Restore compares against localRotation.
            lastWritten = Bone.localRotation;
            written = true;
        }

        // Puts back the local rotation from before the first write of the frame,
        // but only if the bone still holds exactly what was last written.
        public void Restore()
        {
            if (!written || Bone == null)
            {
                written = false;
                return;
            }

            written = false;
            var now = Bone.localRotation;
            // This is an exact comparison: if anything rewrote the bone after the last write, the
            // bone is left alone.
            if (now.x == lastWritten.x &&
                now.y == lastWritten.y &&
                now.z == lastWritten.z &&
                now.w == lastWritten.w)
            {
                Bone.localRotation = lastPre;
            }
        }
    }

}
