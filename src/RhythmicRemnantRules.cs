/*
 * Caps single-hit damage at a share of full health that starts at half and shrinks by 10% with
 * each extra stack.
 */
using System;

namespace HurricaneDifficulty;

static class RhythmicRemnantRules
{
    /// <summary>
    /// 1 stack gives 0.5, 2 give 0.45 and 3 give 0.405; with 1000 health and 2 stacks, a 700 hit is
    /// capped at 450.
    /// </summary>
    internal static double Fraction(int count) => count <= 0 ? 1.0 : 0.5 * Math.Pow(0.9, count - 1);
    internal static float Cap(float damage, float fullHealth, int count)
    {
        if (count <= 0 || damage <= 0f || float.IsNaN(damage)
            || fullHealth <= 0f || float.IsNaN(fullHealth) || float.IsInfinity(fullHealth)) return damage;
        return (float)Math.Min(damage, fullHealth * Fraction(count));
    }
}
