/*
 * Pure formulas for the potato. Each stack gives 0.25 pearls per minute, so 4 minutes with 2
 * stacks is 2.0. The layer and curse results are clamped to int.MaxValue.
 */
using System;

namespace HurricaneDifficulty {
    internal static class MillionthPotatoRules {
        internal static float PearlEquivalent(int minutes, int count) {
            return minutes <= 0 || count <= 0 ? 0f : (float)((double)minutes * count * 0.25);
        }

        internal static int EclipseLayers(int count, bool nativeEclipse) {
            // Negative counts are treated as zero, and native Eclipse adds one layer.
            return (int)Math.Min(int.MaxValue, Math.Max(0, count) + (nativeEclipse ? 1L : 0L));
        }

        internal static int CurseStacks(int nativeStacks, int layers) {
            return nativeStacks <= 0 || layers <= 0 ? 0 : (int)Math.Min(int.MaxValue, (long)nativeStacks * layers);
        }
    }
}
