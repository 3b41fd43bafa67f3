/*
 * Pure helper rules for the encounter: mapping a body name to a phase, deciding which phases
 * change the black hole attack, working out a level adjustment and computing the fog safe radius.
 */
using System;

namespace HurricaneDifficulty.Pantheon;

internal static class ForegoneConclusionRules
{
    /// <summary>
    /// A value just below 0.7, used as a health-fraction threshold.
    /// </summary>
    internal const float BlackHoleMaxHealthFraction = 0.6999999f;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a captured-monster mark alone is enough.
    /// </summary>
    internal static bool IsPantheonVoidEnemy(bool markedCapturedMonster, bool originalVoidRaidEncounter, string bodyName)
        => markedCapturedMonster
        || originalVoidRaidEncounter && GetPhase(bodyName) != 0;

    /// <summary>
    /// Accepts the exact phase body name or the same name with a "(Clone)" suffix, for phases 1
    /// through 3. Any other name returns 0.
    /// </summary>
    internal static int GetPhase(string bodyName)
    {
        for (int phase = 1; phase <= 3; phase++)
        {
            string phaseBodyName = $"MiniVoidRaidCrabBodyPhase{phase}";
            if (string.Equals(bodyName, phaseBodyName, StringComparison.Ordinal)
                || string.Equals(bodyName, phaseBodyName + "(Clone)", StringComparison.Ordinal)) return phase;
        }
        return 0;
    }

    internal static bool ChangesBlackHole(int phase) => phase is 2 or 3;
    /// <summary>
    /// Example: target 30, team 20, ambient 25. With the ambient level in use this gives 30 − 25 =
    /// 5; without it, 10.
    /// </summary>
    internal static float MonsterLevelAdjustment(float targetLevel, float teamLevel,
        float ambientLevel, bool usesAmbientLevel)
        => targetLevel - (usesAmbientLevel ? Math.Max(teamLevel, ambientLevel) : teamLevel);

    /// <summary>
    /// The health fraction is clamped to 0–1, so the radius always stays between 75 and 150.
    /// </summary>
    internal static float SafeRadius(float healthFraction)
        => 75f + 75f * Math.Max(0f, Math.Min(1f, healthFraction));
}
