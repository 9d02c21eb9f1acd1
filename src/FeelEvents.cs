/*
 * Defines a game-time-stamped event struct and a static bus for it. Each raised event is first
 * written into a 12-slot ring buffer and logged when LogFeelEvents is on; only then are
 * subscribers called. Exceptions from subscribers are caught and logged per event type.
 * CopyHistory reads the ring back newest first.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace VikingEyes
{
    public struct FeelEvent
    {
        public FeelEventType Type;
        public float Time;
        public float Magnitude;
        /// <summary>World direction, if the event has one.</summary>
        public Vector3 Direction;
        public string Detail;

        public FeelEvent(FeelEventType type, float magnitude, Vector3 direction, string detail)
        {
            Type = type;
            // The stamp is taken when the struct is built, not when it is raised.
            Time = UnityEngine.Time.time;
            Magnitude = magnitude;
            Direction = direction;
            Detail = detail;
        }
    }

    /// <summary>
    /// Publishes feel events to every subscriber, keeps the last few for diagnostics, and logs
    /// them when LogFeelEvents is on.
    /// </summary>
    public static class FeelBus
    {
        public static event Action<FeelEvent> Raised;

        public static void Raise(FeelEventType type, float magnitude = 0f, Vector3 direction = default(Vector3), string detail = null)
        {
            Raise(new FeelEvent(type, magnitude, direction, detail));
        }

        public static void Raise(FeelEvent feelEvent)
        {
            // The event is recorded before any handler runs, so it appears in history even when a
            // handler throws.
            History[historyHead] = feelEvent;
            historyHead = (historyHead + 1) % HistorySize;
            if (historyCount < HistorySize)
            {
                historyCount++;
            }
            if (VeConfig.LogFeelEvents != null && VeConfig.LogFeelEvents.Value && Plugin.Log != null)
            {
                Plugin.Log.LogInfo("[feel] " + feelEvent.Type + " " + feelEvent.Magnitude.ToString("0.00", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(feelEvent.Detail) ? "" : " " + feelEvent.Detail));
            }
            // Copying to a local means an unsubscribe between the null check and the call cannot
            // leave a null delegate to invoke.
            Action<FeelEvent> handlers = Raised;
            if (handlers == null)
            {
                return;
            }
            try
            {
                // This is a multicast call: if one handler throws, the handlers after it in the
                // list do not see this event.
                handlers(feelEvent);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("feelbus-" + feelEvent.Type, "A feel layer threw on " + feelEvent.Type + ": " + ex.Message);
            }
        }

        public const int HistorySize = 12;
        private static readonly FeelEvent[] History = new FeelEvent[HistorySize];
        private static int historyCount;
        private static int historyHead;

        /// <summary>The last few events, newest first, for diagnostics.</summary>
        public static int CopyHistory(FeelEvent[] buffer)
        {
            // A buffer shorter than the history gets only the newest events.
            int count = Mathf.Min(historyCount, buffer.Length);
            for (int i = 0; i < count; i++)
            {
                // Walks back from the last written slot. With historyHead 3: i=0 gives slot 2, i=2
                // gives slot 0, and i=3 wraps to slot 11.
                int index = (historyHead - 1 - i + HistorySize) % HistorySize;
                buffer[i] = History[index];
            }
            return count;
        }

        /// <summary>
        /// Only the counters are reset; the old array contents are simply overwritten later.
        /// </summary>
        public static void Clear()
        {
            historyCount = 0;
            historyHead = 0;
        }
    }
}
