/*
 * Radius test on squared distance, to avoid a square root, and a multiplier of 1 + 0.2 per stack.
 */
namespace HurricaneDifficulty
{
    internal static class OrphanObliteratorRules
    {
        internal const float Radius = 15;
        internal static bool InRange(float distanceSquared) => distanceSquared <= Radius * Radius;
        internal static float Multiplier(int count) => count <= 0 ? 1 : 1 + .2f * count;
    }
}
