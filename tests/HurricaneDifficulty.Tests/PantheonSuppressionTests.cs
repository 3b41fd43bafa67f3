using HurricaneDifficulty.Pantheon;
using RoR2;
using UnityEngine;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class PantheonSuppressionTests
{
    [Fact]
    public void VitalityAndRecoverySuppressionsCutThePlayersHealthHealingAndBarrier()
    {
        using var host = new PantheonHost();
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Attunement,
            SoulSuppression.Vitality | SoulSuppression.Recovery, true, 0);
        host.StartRun(PantheonModule.TrialArchivePrefabName);
        host.Player.SpawnBody(Vector3.zero, Quaternion.identity);
        CharacterBody player = PantheonHost.StartBody(host.Player, 100f);
        Assert.Equal(60f, player.maxHealth, 3);

        player.healthComponent.health = 30f;
        Assert.Equal(7f, player.healthComponent.Heal(20f, default), 3);
        Assert.Equal(37f, player.healthComponent.health, 3);
        player.healthComponent.AddBarrier(20f);
        Assert.Equal(7f, player.healthComponent.barrier, 3);

        CharacterBody monster = PantheonHost.Monster("RoR2/Base/Beetle/BeetleMaster.prefab");
        monster.healthComponent.health = 30f;
        Assert.Equal(20f, monster.healthComponent.Heal(20f, default), 3);
    }

    [Fact]
    public void ArmamentSuppressionShrinksTheRestBudgetAndLocksTheLunarCategory()
    {
        using var host = new PantheonHost();
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Attunement, SoulSuppression.Armament, true, 0);
        host.StartRun(PantheonModule.TrialArchivePrefabName);
        host.EnterStage(PantheonModule.GetPantheon(PantheonChallenge.Gold).Encounters[0].Scene);
        Assert.Equal(12, PantheonLoadoutManager.ClientBudget);
        Assert.Equal(SoulSuppression.Armament, PantheonLoadoutManager.ClientSuppressions);
        Assert.False(PantheonLoadoutManager.IsCategoryAllowed(PantheonLoadoutCategory.Lunar, PantheonLoadoutManager.ClientSuppressions));
        Assert.True(PantheonLoadoutManager.IsCategoryAllowed(PantheonLoadoutCategory.Lunar, SoulSuppression.All & ~SoulSuppression.Armament));
        Assert.False(PantheonLoadoutManager.IsCategoryAllowed(PantheonLoadoutCategory.VoidRed, SoulSuppression.None));
        Assert.Equal(0, PantheonSuppressionRules.GetEffectiveLoadoutBudget(1, SoulSuppression.Armament));
        Assert.Equal(10, PantheonSuppressionRules.GetEffectiveLoadoutBudget(10, SoulSuppression.All & ~SoulSuppression.Armament));
    }
}
