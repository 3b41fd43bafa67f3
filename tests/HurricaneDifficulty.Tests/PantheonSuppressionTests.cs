/*
 * Soul Suppression options are checked against the player's stats and the rest loadout. One test
 * combines Vitality, Recovery and Might and checks max health, healing, barrier and damage; damage
 * is measured by running the plugin's TakeDamageProcess manipulator on an emitted method. The
 * other test checks how Armament changes the loadout budget and which categories are allowed.
 */
using System;
using HurricaneDifficulty.Pantheon;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class PantheonSuppressionTests
{
    [Fact]
    public void VitalityRecoveryAndMightSuppressionsCutThePlayersHealthHealingBarrierAndDamage()
    {
        using var host = new PantheonHost();
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Attunement,
            SoulSuppression.Vitality | SoulSuppression.Recovery | SoulSuppression.Might, true, 0);
        host.StartRun(PantheonModule.TrialArchivePrefabName);
        host.Player.SpawnBody(Vector3.zero, Quaternion.identity);
        // Started with base health 100, so Vitality has to bring max health down to 60.
        CharacterBody player = PantheonHost.StartBody(host.Player, 100f);
        Assert.Equal(60f, player.maxHealth, 3);

        player.healthComponent.health = 30f;
        // From 30 health, a heal of 20 restores only 7 under Recovery, leaving 37.
        Assert.Equal(7f, player.healthComponent.Heal(20f, default), 3);
        Assert.Equal(37f, player.healthComponent.health, 3);
        player.healthComponent.AddBarrier(20f);
        // A barrier of 20 likewise comes out at 7.
        Assert.Equal(7f, player.healthComponent.barrier, 3);

        CharacterBody monster = PantheonHost.Monster("RoR2/Base/Beetle/BeetleMaster.prefab");
        monster.healthComponent.health = 30f;
        // The monster heals the full 20, so Recovery only affects players.
        Assert.Equal(20f, monster.healthComponent.Heal(20f, default), 3);

        // The game's damage step: the final damage, then one-shot protection caps it at 90.
        var takeDamage = PluginHost.Patch(typeof(IL.RoR2.HealthComponent), "TakeDamageProcess", typeof(PantheonSuppressionRules),
            typeof(float), new[] { typeof(HealthComponent), typeof(DamageInfo) }, (il, module) =>
            {
                // Local 0 is a value-type closure with a damageInfo field and local 1 is the float
                // damage. The body stores argument 1 in the closure, loads its damage into local
                // 1, caps local 1 at 90 when the victim's body has one-shot protection, and
                // returns local 1.
                var closure = new TypeDefinition("Game", "Closure", TypeAttributes.Public | TypeAttributes.Sealed, module.ImportReference(typeof(ValueType)));
                var damageInfo = new FieldDefinition("damageInfo", FieldAttributes.Public, module.ImportReference(typeof(DamageInfo)));
                closure.Fields.Add(damageInfo);
                module.Types.Add(closure);
                il.Body.Variables.Add(new VariableDefinition(closure));
                il.Body.Variables.Add(new VariableDefinition(module.TypeSystem.Single));
                // The return label is created here as the branch target but appended only after
                // the cap, so the branch skips the Min call.
                var end = il.Create(OpCodes.Ldloc_1);
                il.Emit(OpCodes.Ldloca_S, il.Body.Variables[0]); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stfld, damageInfo);
                il.Emit(OpCodes.Ldloc_0); il.Emit(OpCodes.Ldfld, damageInfo);
                il.Emit(OpCodes.Ldfld, module.ImportReference(typeof(DamageInfo).GetField("damage"))); il.Emit(OpCodes.Stloc_1);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Call, module.ImportReference(typeof(HealthComponent).GetProperty("body").GetGetMethod()));
                il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(CharacterBody).GetProperty("hasOneShotProtection").GetGetMethod()));
                il.Emit(OpCodes.Brfalse_S, end);
                il.Emit(OpCodes.Ldloc_1); il.Emit(OpCodes.Ldc_R4, 90f);
                il.Emit(OpCodes.Call, module.ImportReference(typeof(Mathf).GetMethod("Min", new[] { typeof(float), typeof(float) })));
                il.Emit(OpCodes.Stloc_1); il.Append(end); il.Emit(OpCodes.Ret);
            });
        // Each hit deals 200 damage, and the method returns the damage that the patched body ends
        // up with.
        float Damage(CharacterBody attacker, CharacterBody victim) =>
            (float)takeDamage.Invoke(null, new object[] { victim.healthComponent, new DamageInfo { attacker = attacker.gameObject, damage = 200f } });
        player.hasOneShotProtection = true;
        // The player's 200 against the monster comes out at 70 under Might.
        Assert.Equal(70f, Damage(player, monster), 3);
        // The monster's 200 against the player is capped at 90 by one-shot protection.
        Assert.Equal(90f, Damage(monster, player), 3);
    }

    [Fact]
    public void ArmamentSuppressionShrinksTheRestBudgetAndLocksTheLunarCategory()
    {
        using var host = new PantheonHost();
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Attunement, SoulSuppression.Armament, true, 0);
        host.StartRun(PantheonModule.TrialArchivePrefabName);
        host.EnterStage(PantheonModule.GetPantheon(PantheonChallenge.Gold).Encounters[0].Scene);
        // Armament leaves the client a rest budget of 12.
        Assert.Equal(12, PantheonLoadoutManager.ClientBudget);
        Assert.Equal(SoulSuppression.Armament, PantheonLoadoutManager.ClientSuppressions);
        Assert.False(PantheonLoadoutManager.IsCategoryAllowed(PantheonLoadoutCategory.Lunar, PantheonLoadoutManager.ClientSuppressions));
        Assert.True(PantheonLoadoutManager.IsCategoryAllowed(PantheonLoadoutCategory.Lunar, SoulSuppression.All & ~SoulSuppression.Armament));
        // VoidRed is not allowed even with no suppressions.
        Assert.False(PantheonLoadoutManager.IsCategoryAllowed(PantheonLoadoutCategory.VoidRed, SoulSuppression.None));
        // A budget of 1 drops to 0 under Armament, while every other suppression leaves a budget
        // of 10 unchanged.
        Assert.Equal(0, PantheonSuppressionRules.GetEffectiveLoadoutBudget(1, SoulSuppression.Armament));
        Assert.Equal(10, PantheonSuppressionRules.GetEffectiveLoadoutBudget(10, SoulSuppression.All & ~SoulSuppression.Armament));
    }
}
