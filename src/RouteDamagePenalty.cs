/*
 * Combines damage penalties from several owners into one multiplier, keeping the smallest covenant
 * value and capping at 0.35 if any owner has concord.
 */
using System;
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty;

struct RouteDamagePenalty
{
    float covenant;
    bool concord;
    internal RouteDamagePenalty(float covenant, bool concord) { this.covenant = covenant; this.concord = concord; }
    internal void IncludeOwner(float covenantMultiplier, bool hasConcord)
    {
        covenant = Math.Min(covenant, covenantMultiplier);
        concord |= hasConcord;
    }
    /// <summary>
    /// Example: covenant 0.5 with concord gives 0.35, and 0.2 gives 0.2.
    /// </summary>
    internal float Multiplier => Math.Min(covenant, concord ? 0.35f : 1f);
}
