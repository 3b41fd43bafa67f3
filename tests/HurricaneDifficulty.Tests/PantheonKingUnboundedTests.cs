/*
 * Checks King Unbounded's Mithrix. A Rain Attunement Trial Archive launch at index 32 with the
 * flag set must count as a King Unbounded encounter. Mithrix spawned there gets the King Unbounded
 * subtitle and a phase-three component, and its stats follow PhaseCounter.phase. Phase 3 hastens
 * and hardens it, phase 2 restores the base values, and phase 5 keeps only a halved primary
 * cooldown.
 */
using HurricaneDifficulty.Pantheon;
using RoR2;
using UnityEngine;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class PantheonKingUnboundedTests
{
    [Fact]
    public void KingUnboundedHastensMithrixInItsBonusPhasesAndHardensItInPhaseThree()
    {
        using var host = new PantheonHost();
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Rain, PantheonGameVariant.Attunement, SoulSuppression.None, true, 32);
        Assert.True(host.StartRun(PantheonModule.TrialArchivePrefabName).IsKingUnboundedEncounter);
        var counter = new GameObject("PhaseCounter").AddComponent<PhaseCounter>();
        // The phase is set before Mithrix spawns, so its first stat calculation already sees phase
        // three.
        counter.phase = 3;
        CharacterBody mithrix = PantheonHost.Monster("RoR2/Base/Brother/BrotherMaster.prefab");
        Assert.Equal(KingUnboundedModule.SubtitleToken, mithrix.subtitleNameToken);
        Assert.True(mithrix.GetComponent<KingUnboundedThirdPhase>());
        Assert.Equal(3f, mithrix.attackSpeed, 3);
        Assert.Equal(16f, mithrix.moveSpeed, 3);
        Assert.Equal(0.25f, mithrix.skillLocator.primary.cooldownScale, 3);
        Assert.Equal(0.5f, mithrix.skillLocator.utility.cooldownScale, 3);
        // In phase three Mithrix takes 0.67 of incoming damage.
        Assert.Equal(0.67f, KingUnboundedModule.IncomingDamageMultiplier(mithrix), 3);

        counter.phase = 2;
        // Attack speed changes only when stats are recalculated, so each phase change is followed
        // by RecalculateStats.
        mithrix.RecalculateStats();
        Assert.Equal(1f, mithrix.attackSpeed, 3);
        // Outside phase three the damage multiplier is exactly 1, so the hardening is limited to
        // that phase.
        Assert.Equal(1f, KingUnboundedModule.IncomingDamageMultiplier(mithrix));
        counter.phase = 5;
        mithrix.RecalculateStats();
        // Phase 5 gives a primary cooldown scale of 0.5, compared with 0.25 in phase three.
        Assert.Equal(0.5f, mithrix.skillLocator.primary.cooldownScale, 3);
    }
}
