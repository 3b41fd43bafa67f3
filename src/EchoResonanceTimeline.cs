/*
 * Time-ordered event list for replay. Add accepts times in [0, duration), and Drain applies every
 * event up to the elapsed time, each exactly once.
 */
using System;
using System.Collections.Generic;

namespace HurricaneDifficulty
{
    internal sealed class EchoResonanceTimeline<T>
    {
        internal const float Duration = 6f;
        private readonly List<(float Time, T Value)> events = new List<(float, T)>();
        private readonly float duration;
        private int cursor;

        internal int Count => events.Count;

        internal EchoResonanceTimeline(float duration = Duration)
        {
            this.duration = duration;
        }

        internal bool Add(float time, T value)
        {
            // NaN, negative and out-of-window times are refused, and the false return tells the
            // caller.
            if (float.IsNaN(time) || time < 0f || time >= duration) return false;
            events.Add((time, value));
            return true;
        }

        /// <summary>
        /// The cursor stops at the first event later than elapsed, so events must be added in time
        /// order. With events at 0.5s and 2s, Drain(1) applies the first and a later Drain(3)
        /// applies only the second.
        /// </summary>
        internal void Drain(float elapsed, Action<T> apply)
        {
            while (cursor < events.Count && events[cursor].Time <= elapsed) apply(events[cursor++].Value);
        }
    }
}
