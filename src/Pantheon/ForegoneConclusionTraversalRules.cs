/*
 * Timing and placement math for traversal walls, fed random rolls in 0..1 by the controller.
 */
namespace HurricaneDifficulty.Pantheon
{
    internal static class ForegoneConclusionWallPattern
    {
        internal static (float Roll, float ForwardOffset, float SidewaysOffset) GetPlacement(
            int wallIndex, float angleRoll, float forwardRoll, float sidewaysRoll)
        {
            // Pattern 0 is angled −45 to −10 degrees and starts 8 to 12 units ahead; pattern 1 is
            // angled 10 to 45 degrees and starts 14 to 18 ahead. Both shift −5 to 5 units
            // sideways, so rolls of 0.5 give (−27.5, 10, 0) for pattern 0.
            if (wallIndex == 0)
            {
                return (-45f + 35f * angleRoll, 8f + 4f * forwardRoll, -5f + 10f * sidewaysRoll);
            }
            return (10f + 35f * angleRoll, 14f + 4f * forwardRoll, -5f + 10f * sidewaysRoll);
        }
    }

    internal sealed class ForegoneConclusionTraversalCadence
    {
        private readonly float waveInterval;
        private bool occupied;
        private float nextWave;

        internal const float EntryGrace = 3f;

        internal ForegoneConclusionTraversalCadence(int traversalIndex)
        {
            // The traversal with index 1 fires every 2.5 seconds and all others every 4.
            waveInterval = traversalIndex == 1 ? 2.5f : 4f;
        }

        /// <summary>
        /// With a 4 second interval, entering at t=10 holds fire until 13, then waves come at 13,
        /// 17 and 21. An empty tick resets the cadence, so the next entry waits EntryGrace again.
        /// </summary>
        internal bool Tick(float now, bool hasPlayers)
        {
            if (!hasPlayers)
            {
                occupied = false;
                return false;
            }
            if (!occupied)
            {
                occupied = true;
                nextWave = now + EntryGrace;
            }
            if (now < nextWave) return false;
            nextWave = now + waveInterval;
            return true;
        }
    }
}
