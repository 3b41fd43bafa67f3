/*
 * Exercises the add-on items' pure rule functions and a few of their game hooks with boundary
 * values. Each rule test checks a threshold on both sides, a zero or negative input and an input
 * that would overflow or is NaN. The World fixture supplies live bodies where a rule needs
 * inventories or buffs. Splice and Manipulator from ItemEffectTests give each hook's IL change as
 * a callable delegate or manipulator, and the last two tests check that hooks do nothing in runs
 * without the expansion and throw on a method that lacks their anchors.
 */
using System;
using System.Collections.Generic;
using HurricaneDifficulty;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using Xunit;
using static HurricaneDifficulty.Tests.ItemEffectTests;

namespace HurricaneDifficulty.Tests;

public class ItemRulesTests
{
    [Fact]
    public void OrphanObliteratorCountsOnlyEnemiesWithinFifteenMetres()
    {
        // InRange takes a squared distance: 225 is 15², so exactly fifteen metres counts and
        // anything past it does not.
        Assert.True(OrphanObliteratorRules.InRange(225f));
        Assert.False(OrphanObliteratorRules.InRange(225.01f));
        // A count of two gives 1.4, while a negative count gives no bonus (1) instead of a
        // multiplier below one.
        Assert.Equal(1.4f, OrphanObliteratorRules.Multiplier(2), 4);
        Assert.Equal(1f, OrphanObliteratorRules.Multiplier(-1));
    }

    [Fact]
    public void RhythmicRemnantCapsAHitAtItsShareOfFullHealth()
    {
        // With 100 full health and three stacks a 1000 hit is cut to 40.5; a 30 hit already under
        // the cap passes unchanged, and infinite full health leaves the hit as it is.
        Assert.Equal(40.5f, RhythmicRemnantRules.Cap(1000f, 100f, 3), 3);
        Assert.Equal(30f, RhythmicRemnantRules.Cap(30f, 100f, 1));
        Assert.Equal(500f, RhythmicRemnantRules.Cap(500f, float.PositiveInfinity, 2));
    }

    [Fact]
    public void CryogenicCondenserChanceScalesWithProcNotStacksAndBonusGrowsPerStack()
    {
        // At proc 0.5 one stack gives 12.5 percent, and a proc of 8 is clamped to 100; zero stacks
        // or a false condition flag give no chance.
        Assert.Equal(12.5f, CryogenicCondenserRules.Chance(1, 0.5f, true));
        Assert.Equal(100f, CryogenicCondenserRules.Chance(3, 8f, true));
        Assert.Equal(0f, CryogenicCondenserRules.Chance(0, 1f, true));
        Assert.Equal(0f, CryogenicCondenserRules.Chance(1, 1f, false));
        // Three stacks give a 1.6 damage multiplier; a false flag or zero stacks leave damage at
        // 1.
        Assert.Equal(1.6f, CryogenicCondenserRules.Multiplier(3, true, true), 4);
        Assert.Equal(1f, CryogenicCondenserRules.Multiplier(3, false, true));
        Assert.Equal(1f, CryogenicCondenserRules.Multiplier(0, true, true));
    }

    [Fact]
    public void StatusCollapseNeedsFourTimesBaseDamageAndCountsEachDebuffStackOnce()
    {
        // 48 is exactly four times the base damage of 12, so it triggers while 47.9 does not; a
        // zero proc or infinite damage also blocks the trigger.
        Assert.True(StatusCollapseRules.CanTrigger(1, true, 48f, 12f, 1f));
        Assert.False(StatusCollapseRules.CanTrigger(1, true, 47.9f, 12f, 1f));
        Assert.False(StatusCollapseRules.CanTrigger(1, true, 48f, 12f, 0f));
        Assert.False(StatusCollapseRules.CanTrigger(1, true, float.PositiveInfinity, 12f, 1f));
        // Five stacks against three give two extra stacks, but only one when the last flag is
        // false; fewer stacks than three give none.
        Assert.Equal(2, StatusCollapseRules.ExtraBuffStacks(5, 3, true));
        Assert.Equal(1, StatusCollapseRules.ExtraBuffStacks(5, 3, false));
        Assert.Equal(0, StatusCollapseRules.ExtraBuffStacks(2, 3, true));
        // Base 10 with counts 2 and 3 deals 120, and a zero count deals nothing.
        Assert.Equal(120f, StatusCollapseRules.Damage(10f, 2, 3));
        Assert.Equal(0f, StatusCollapseRules.Damage(10f, 0, 3));
    }

    [Fact]
    public void PalladiumGuardsGrowPerStackAndSpendTemporaryStacksFirst()
    {
        // One stack guards 5 hits and four stacks guard 14; int.MaxValue stays at int.MaxValue
        // rather than overflowing.
        Assert.Equal(5, PalladiumRules.Capacity(1));
        Assert.Equal(14, PalladiumRules.Capacity(4));
        Assert.Equal(int.MaxValue, PalladiumRules.Capacity(int.MaxValue));
        // Using more guards than the capacity leaves 0 remaining, never a negative count.
        Assert.Equal(0, PalladiumRules.Remaining(1, 9));
        Assert.False(PalladiumRules.EligibleTier(true, false));
        Assert.False(PalladiumRules.EligibleTier(false, true));
        var portion = new PalladiumRules.Portion(3, 1.5f);
        // Protect changes the portion it is called on and returns what it took: all 1.5 temporary
        // stacks go first, then two permanent ones, leaving one permanent stack.
        PalladiumRules.Portion kept = portion.Protect(4);
        Assert.Equal((2, 1.5f), (kept.Permanent, kept.Temporary));
        Assert.Equal((1, 0f), (portion.Permanent, portion.Temporary));
        // A fractional temporary share is counted as a whole stack, so 0.2 counts as 1.
        Assert.Equal(1, new PalladiumRules.Portion(0, 0.2f).Count);
    }

    [Fact]
    public void BloodGodCrownTriggersOnlyWhenAHitLeavesLessThanTenPercent()
    {
        using var world = new World();
        CharacterBody holder = world.Body(TeamIndex.Player, 100f, Far);
        holder.inventory.GiveItemPermanent(BloodGodCrownModule.Item, 2);
        // The hook's spliced code receives the health a hit would leave, the health component and
        // the hit, and returns the health to write.
        var beforeWrite = (Func<float, HealthComponent, DamageInfo, float>)Splice(typeof(BloodGodCrownHooks), out _);
        var hit = new DamageInfo { damage = 85f };
        // An 85 hit leaving 15 of 100 health is 15 percent, so nothing happens; leaving 5 is below
        // ten percent and grants the Sacrifice buff.
        Assert.Equal(15f, beforeWrite(15f, holder.healthComponent, hit));
        Assert.False(holder.HasBuff(BloodGodCrownModule.Sacrifice));
        Assert.Equal(5f, beforeWrite(5f, holder.healthComponent, hit));
        Assert.True(holder.HasBuff(BloodGodCrownModule.Sacrifice));
        // Every stack is spent at once.
        Assert.Equal(2, holder.inventory.GetItemCountPermanent(BloodGodCrownModule.Consumed));
    }

    [Fact]
    public void SongOfTheStarsIntervalShrinksAndEvenOutKeepsTheTotalHealth()
    {
        // One stack waits 15 seconds and three wait 12.15, which is 15 × 0.9²; zero stacks give an
        // infinite interval, so the effect never fires.
        Assert.Equal(15.0, SongOfTheStarsRules.Interval(1));
        Assert.Equal(12.15, SongOfTheStarsRules.Interval(3), 6);
        Assert.Equal(double.PositiveInfinity, SongOfTheStarsRules.Interval(0));
        var result = new List<float>();
        // 30 + 70 is 100 of 400 total maximum, which is 25 percent each, so the bodies get 25 and
        // 75 and the total health is unchanged.
        Assert.True(SongOfTheStarsRules.Redistribute(new[] { 30f, 70f }, new[] { 100f, 300f }, result));
        Assert.Equal(new[] { 25f, 75f }, result);
        // One body, health above its maximum or a NaN health all return false; the last assertion
        // shows a rejected call leaves the result list empty.
        Assert.False(SongOfTheStarsRules.Redistribute(new[] { 30f }, new[] { 100f }, result));
        Assert.False(SongOfTheStarsRules.Redistribute(new[] { 150f, 100f }, new[] { 100f, 100f }, result));
        Assert.False(SongOfTheStarsRules.Redistribute(new[] { float.NaN, 10f }, new[] { 100f, 100f }, result));
        Assert.Empty(result);
    }

    [Fact]
    public void MillionthPotatoCountsOnlyMinutesHeldAndScalesWithStacks()
    {
        // The clock adds time only between two observations that both have the item held and in
        // which time moves forward.
        var clock = new MillionthPotatoClock();
        clock.Observe(0, true);
        clock.Observe(90, false);
        clock.Observe(200, true);
        clock.Observe(double.NaN, false);
        clock.Observe(150, true);
        clock.Observe(180, true);
        // Held 0-90 and 150-180; the dropped interval and the step back add nothing.
        Assert.Equal(120, clock.HeldSeconds);
        Assert.Equal(2, clock.Minutes);
        // Eight counts at two per pearl give four; two with the flag set give three layers; curse
        // stacks multiply, saturate at int.MaxValue and are zero for a zero factor.
        Assert.Equal(4f, MillionthPotatoRules.PearlEquivalent(8, 2));
        Assert.Equal(3, MillionthPotatoRules.EclipseLayers(2, true));
        Assert.Equal(15, MillionthPotatoRules.CurseStacks(5, 3));
        Assert.Equal(int.MaxValue, MillionthPotatoRules.CurseStacks(int.MaxValue, 2));
        Assert.Equal(0, MillionthPotatoRules.CurseStacks(5, 0));
    }

    [Fact]
    public void ArtOfWarChargeWaitsForAProcHitAndSkipsHitsAlreadyGuaranteed()
    {
        // Three stacks need 12.15 seconds, the same 15 × 0.9² curve as Song of the Stars.
        Assert.Equal(12.15, AnnotatedArtOfWarCharge.RequiredSeconds(3), 6);
        var charge = new AnnotatedArtOfWarCharge();
        // The NaN tick is ignored, so the charge only becomes ready from the 15-second tick.
        charge.Tick(double.NaN, 1);
        charge.Tick(15, 1);
        Assert.True(charge.Ready);
        // A ready charge is kept when the hit is already guaranteed or has no proc; only a proc
        // hit that is not guaranteed spends it.
        Assert.False(charge.Consume(10f, 1f, alreadyGuaranteed: true));
        Assert.False(charge.Consume(10f, 0f, alreadyGuaranteed: false));
        Assert.True(charge.Consume(10f, 1f, alreadyGuaranteed: false));
        Assert.False(charge.Ready);
        // Spending the charge also resets the idle time to zero.
        Assert.Equal(0, charge.IdleSeconds);
        // With zero stacks no amount of waiting recharges it.
        charge.Tick(20, 0);
        Assert.False(charge.Ready);
    }

    [Fact]
    public void RoutePenaltyTakesTheStrongestCutAndConcordCapsAtThirtyFivePercent()
    {
        // The Concord flag lowers a 0.6 multiplier to 0.35 but never raises a stronger cut such as
        // 0.25.
        Assert.Equal(0.6f, new RouteDamagePenalty(0.6f, false).Multiplier);
        Assert.Equal(0.35f, new RouteDamagePenalty(0.6f, true).Multiplier);
        Assert.Equal(0.25f, new RouteDamagePenalty(0.25f, true).Multiplier);
        var penalty = new RouteDamagePenalty(0.6f, false);
        // IncludeOwner keeps the smallest multiplier seen, so each owner can only strengthen the
        // cut.
        penalty.IncludeOwner(1f, true);
        Assert.Equal(0.35f, penalty.Multiplier);
        penalty.IncludeOwner(0.25f, false);
        Assert.Equal(0.25f, penalty.Multiplier);
    }

    [Fact]
    public void AddOnItemsStayInertInRunsWithoutTheExpansion()
    {
        using var world = new World();
        // Clearing the enabled expansions makes this a run without the add-on, in which every hook
        // checked below must leave the hit unchanged.
        world.Run.expansionsEnabled.Clear();
        CharacterBody attacker = world.Body(TeamIndex.Player, 1000f, Far);
        CharacterBody victim = world.Body(TeamIndex.Monster, 1000f, Far + Vector3.right * 3f);
        attacker.inventory.GiveItemPermanent(CryogenicCondenserModule.Item);
        attacker.inventory.GiveItemPermanent(PalladiumModule.Item);
        attacker.inventory.GiveItemPermanent(RhythmicRemnantModule.Item);
        // A proc coefficient of 4 would guarantee any proc-based effect, so no Frost or guard buff
        // shows the items are inactive rather than unlucky.
        world.OnHitEnemy(new DamageInfo { attacker = attacker.gameObject, damage = 10f, procCoefficient = 4f }, victim);
        Assert.Equal(0, victim.GetBuffCount(DLC2Content.Buffs.Frost));
        Assert.Equal(0, attacker.GetBuffCount(PalladiumModule.GuardBuff));
        var finalDamage = (Func<float, DamageInfo, HealthComponent, float>)Splice(typeof(FinalRouteDamage), out _);
        Assert.Equal(800f, finalDamage(800f, new DamageInfo { damage = 800f }, attacker.healthComponent));
    }

    [Fact]
    public void DamagePatchesRefuseABodyWithoutTheirAnchors()
    {
        PluginHost.Load();
        foreach (Type owner in new[] { typeof(CryogenicCondenserModule), typeof(OrphanObliteratorModule), typeof(AnnotatedArtOfWarModule), typeof(FinalRouteDamage), typeof(BloodGodCrownHooks) })
        {
            // Each manipulator gets a fresh module holding a TakeDamageProcess method whose body
            // is only a return, so none of the instructions it looks for are present.
            var module = ModuleDefinition.CreateModule("Game", ModuleKind.Dll);
            var type = new TypeDefinition("Game", "Damage", Mono.Cecil.TypeAttributes.Public, module.TypeSystem.Object);
            module.Types.Add(type);
            var method = new MethodDefinition("TakeDamageProcess", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, module.TypeSystem.Void);
            type.Methods.Add(method);
            method.Body.GetILProcessor().Emit(OpCodes.Ret);
            // Each manipulator must throw InvalidOperationException for such a body instead of
            // quietly leaving it unpatched.
            Assert.Throws<InvalidOperationException>(() => new ILContext(method).Invoke(Manipulator(owner)));
        }
    }
}
