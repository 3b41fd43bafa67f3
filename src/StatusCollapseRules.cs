/*
 * Holds the item's fixed rules: the whitelisted buff fields, the DoT names that may be removed,
 * the heavy-hit test, how to count buff stacks that no DoT accounts for, and the damage formula.
 */
using System;
using System.Collections.Generic;

namespace HurricaneDifficulty
{
    internal static class StatusCollapseRules
    {
        /// <summary>
        /// Each entry has the form "Container.Field", which StatusCollapseDebuffs resolves to the
        /// static field Field on RoR2.Container+Buffs.
        /// </summary>
        internal static readonly string[] BuffFields =
        {
            "RoR2Content.Bleeding", "RoR2Content.SuperBleed", "RoR2Content.OnFire", "RoR2Content.Poisoned", "RoR2Content.Blight",
            "RoR2Content.Slow50", "RoR2Content.Slow60", "RoR2Content.Slow80", "RoR2Content.Cripple", "RoR2Content.Weak",
            "RoR2Content.ClayGoo", "RoR2Content.DeathMark", "RoR2Content.PulverizeBuildup", "RoR2Content.Pulverized",
            "DLC1Content.StrongerBurn", "DLC1Content.Fracture", "DLC2Content.Oiled", "DLC2Content.Frost"
        };
        /// <summary>
        /// The names are compared ordinally against DotController.DotIndex names as produced by
        /// ToString.
        /// </summary>
        private static readonly HashSet<string> DotNames = new HashSet<string>(StringComparer.Ordinal)
        { "Bleed", "SuperBleed", "Burn", "StrongerBurn", "Poison", "Blight", "Fracture", "Frost" };

        internal static bool AllowsDot(string name) => DotNames.Contains(name);

        /// <summary>
        /// With base damage 10, a 40 damage hit triggers and a 39.9 hit does not. A proc
        /// coefficient of 0 or infinite values never trigger.
        /// </summary>
        internal static bool CanTrigger(int count, bool enabled, float damage, float baseDamage, float proc) =>
            enabled && count > 0 && proc > 0f && baseDamage > 0f && damage >= baseDamage * 4f && !float.IsInfinity(damage) && !float.IsInfinity(baseDamage);

        internal static int ExtraBuffStacks(int rawBuffCount, int representedDots, bool canStack)
        {
            // Buff stacks below the DoT count clamp to 0. For example, 1 buff stack with 3 DoTs
            // gives 0, not -2.
            int extra = Math.Max(0, rawBuffCount - representedDots);
            return canStack ? extra : Math.Min(1, extra);
        }

        /// <summary>
        /// One item gives 2.5× base damage per stack and three items give 5.5×. No items or no
        /// stacks give 0.
        /// </summary>
        internal static float Damage(float baseDamage, int items, int stacks) =>
            items <= 0 || stacks <= 0 ? 0f : baseDamage * (2.5f + 1.5f * (items - 1)) * stacks;
    }
}
