/*
 * Holds the pure math behind the item: how often health is evened out for a stack count, and how a
 * group's pooled health is split so every member ends at the same health fraction of their
 * maximum.
 */
using System;
using System.Collections.Generic;

namespace HurricaneDifficulty
{
    internal static class SongOfTheStarsRules
    {
        /// <summary>
        /// Each extra stack cuts the interval by 10%. One stack gives 15s, and three stacks give 15
        /// × 0.81 = 12.15s. A count of zero or less gives infinity, so evening out never happens.
        /// </summary>
        internal static double Interval(int count) => count <= 0 ? double.PositiveInfinity : 15.0 * Math.Pow(0.9, count - 1);

        // The largest current maximum health carries any floating point remainder after redistribution.
        internal static bool Redistribute(IReadOnlyList<float> health, IReadOnlyList<float> maximum, List<float> result)
        {
            result.Clear();
            // The result list is always cleared first, so a false return leaves it empty. Fewer
            // than two members, or lists of different lengths, are rejected.
            if (health.Count < 2 || health.Count != maximum.Count) return false;
            double totalHealth = 0.0, totalMaximum = 0.0;
            int anchor = 0;
            for (int i = 0; i < health.Count; i++)
            {
                if (float.IsNaN(health[i]) || float.IsInfinity(health[i]) || float.IsNaN(maximum[i]) || float.IsInfinity(maximum[i]) || maximum[i] <= 0f) return false;
                totalHealth += health[i]; totalMaximum += maximum[i];
                // The strict comparison keeps the earliest index when several members share the
                // largest maximum.
                if (maximum[i] > maximum[anchor]) anchor = i;
            }
            // This rejects a group with no health at all, and a group whose pooled health exceeds
            // its pooled maximum.
            if (totalHealth <= 0.0 || totalHealth > totalMaximum) return false;
            double fraction = totalHealth / totalMaximum; double sum = 0.0;
            for (int i = 0; i < health.Count; i++)
            {
                // For example, health 50/100 and 150/200 pool to 200/300, so the fraction is 2/3
                // and the members get 66.67 and 133.33.
                float value = (float)(maximum[i] * fraction);
                if (value <= 0f) { result.Clear(); return false; }
                result.Add(value); sum += value;
            }
            result[anchor] = (float)(result[anchor] + totalHealth - sum);
            return true;
        }
    }
}
