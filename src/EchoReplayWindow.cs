/*
 * Timing for a recorded echo: the phantom spawns at Delay and replays Duration seconds of
 * recording, so playback ends at Delay + Duration.
 */
using System;

namespace HurricaneDifficulty
{
    internal readonly struct EchoReplayWindow
    {
        /// <summary>
        /// Delay equals Duration (6s), so the phantom appears only after recording has ended and
        /// IsStreaming is false.
        /// </summary>
        internal static readonly EchoReplayWindow Resonance = new EchoReplayWindow(EchoResonanceTimeline<object>.Duration, EchoResonanceTimeline<object>.Duration);
        /// <summary>
        /// The phantom spawns 1s into an 8s recording and keeps receiving events while it plays,
        /// ending at 9s.
        /// </summary>
        internal static readonly EchoReplayWindow Conjunction = new EchoReplayWindow(1f, 8f);
        internal readonly float Delay;
        internal readonly float Duration;

        internal bool IsStreaming => Delay < Duration;
        private EchoReplayWindow(float delay, float duration)
        {
            Delay = delay;
            Duration = duration;
        }

        internal bool CanSpawn(float elapsed) => elapsed >= Delay;
        internal bool RecordingComplete(float elapsed) => elapsed >= Duration;
        internal bool PlaybackComplete(float elapsed) => elapsed >= Delay + Duration;
        /// <summary>
        /// Clamped to [0, Duration]: with Conjunction, elapsed 3 gives 2, elapsed 0.5 gives 0 and
        /// elapsed 12 gives 8.
        /// </summary>
        internal float PlaybackTime(float elapsed) => Math.Min(Duration, Math.Max(0f, elapsed - Delay));
    }
}
