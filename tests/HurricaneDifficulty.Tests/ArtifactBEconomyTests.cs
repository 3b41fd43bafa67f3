/*
 * Checks that the Bounty, Desolation and Flaw artifacts change money purchases, the Halcyon
 * shrine's gold drain and pickups for players, and that they do nothing when the artifact or the
 * artifacts module is off. Each test builds an ArtifactBRun, adds bodies and calls game methods
 * such as OnInteractionBegin and AttemptGrant directly. Two helpers emit a tiny method body
 * through PluginHost.Patch so the plugin's IL hook in EconomyPickupArtifactHooks rewrites it, then
 * call the result as a delegate. Tests using those helpers hold ArtifactBRun.Keep on the hook's
 * named success flag for the test's span.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class ArtifactBEconomyTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the plugin is loaded before every test.
    /// </summary>
    public ArtifactBEconomyTests() => PluginHost.Load();

    /// <summary>
    /// Builds a money chest and hands back a purchase counter that rises by one on each onPurchase
    /// call.
    /// </summary>
    private static PurchaseInteraction Chest(ArtifactBRun run, int cost, out int[] bought)
    {
        var chest = run.Make("Chest").AddComponent<PurchaseInteraction>();
        chest.costType = CostTypeIndex.Money;
        chest.cost = cost;
        // A one-element array carries the count, because the listener lambda cannot capture the
        // out parameter itself.
        int[] count = { 0 };
        chest.onPurchase.AddListener(_ => count[0]++);
        bought = count;
        return chest;
    }

    // Offers the body a pickup and says whether it was granted (the pickup is gone then).
    private static bool Grants(CharacterBody body, PickupIndex pickup)
    {
        GenericPickupController controller = GenericPickupController.CreatePickup(
            new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(pickup) });
        controller.AttemptGrant(body);
        // A granted pickup destroys its controller, and Unity's overloaded bool turns a destroyed
        // object false, so a false controller means the grant took place.
        bool granted = !controller;
        // A refused pickup is removed so it does not linger in the scene.
        if (controller) Object.Destroy(controller.gameObject);
        return granted;
    }

    // The purchase's Free Unlock read, patched: the activator's count of a buff (any buff stands for
    // the game's Free Unlock buff here).
    private static Func<PurchaseInteraction, CharacterBody, BuffDef, int> PatchedFreeUnlockRead() =>
        (Func<PurchaseInteraction, CharacterBody, BuffDef, int>)PluginHost.Patch(typeof(IL.RoR2.PurchaseInteraction), "OnInteractionBegin",
            typeof(EconomyPickupArtifactHooks), typeof(int), new[] { typeof(PurchaseInteraction), typeof(CharacterBody), typeof(BuffDef) }, (il, module) =>
            {
                // The emitted body is just activator.GetBuffCount(buff); the hook rewrites this
                // read so that under Bounty a money purchase sees 0.
                il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2);
                il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(CharacterBody).GetMethod(nameof(CharacterBody.GetBuffCount), new[] { typeof(BuffDef) })));
                il.Emit(OpCodes.Ret);
            }).CreateDelegate(typeof(Func<PurchaseInteraction, CharacterBody, BuffDef, int>));

    // The Halcyon shrine's drain of one wallet, patched: it takes the drain, or all the wallet holds
    // when that is less, and hands back what it took.
    private static Func<CharacterMaster, uint, uint> PatchedDrainGold() =>
        (Func<CharacterMaster, uint, uint>)PluginHost.Patch(typeof(IL.RoR2.GoldSiphonNearbyBodyController), "DrainGold",
            typeof(EconomyPickupArtifactHooks), typeof(uint), new[] { typeof(CharacterMaster), typeof(uint) }, (il, module) =>
            {
                // The emitted body computes min(money, drain) into local 0, subtracts it from
                // money and returns it; the hook rewrites this drain.
                MethodReference money = module.ImportReference(typeof(CharacterMaster).GetProperty(nameof(CharacterMaster.money)).GetMethod);
                // Local 0 holds the amount taken, since both branches join at the store before the
                // subtraction.
                il.Body.Variables.Add(new VariableDefinition(module.TypeSystem.UInt32));
                Instruction drain = il.Create(OpCodes.Ldarg_1), take = il.Create(OpCodes.Stloc_0);
                // Unsigned compare: when money >= drain it jumps to push the drain, otherwise it
                // pushes money. With money 10 and drain 25 it takes 10, leaving 0.
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, money); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Bge_Un, drain);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, money); il.Emit(OpCodes.Br, take);
                il.Append(drain); il.Append(take);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, money); il.Emit(OpCodes.Ldloc_0); il.Emit(OpCodes.Sub);
                il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(CharacterMaster).GetProperty(nameof(CharacterMaster.money)).SetMethod));
                il.Emit(OpCodes.Ldloc_0); il.Emit(OpCodes.Ret);
            }).CreateDelegate(typeof(Func<CharacterMaster, uint, uint>));

    /// <summary>
    /// An ordinary item pickup.
    /// </summary>
    private static PickupIndex Syringe => PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex);
    /// <summary>
    /// An equipment pickup.
    /// </summary>
    private static PickupIndex Missile => PickupCatalog.FindPickupIndex(RoR2Content.Equipment.CommandMissile.equipmentIndex);

    [Fact]
    public void BountyLetsAPlayerBuyAMoneyPurchaseWithoutPaying()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Bounty);
        CharacterBody player = run.Player();
        player.master.money = 10;
        PurchaseInteraction chest = Chest(run, 25, out int[] bought);
        Interactor interactor = player.GetComponent<Interactor>();

        // Available even though 10 is below the cost of 25, because Bounty ignores a player's
        // wallet.
        Assert.Equal(Interactability.Available, chest.GetInteractability(interactor));
        chest.OnInteractionBegin(interactor);

        Assert.Equal(1, bought[0]);
        // The purchase went through, yet neither the wallet nor the chest's price changed.
        Assert.Equal(10u, player.master.money);
        Assert.Equal(25, chest.cost);

        // The purchase's Free Unlock check reads none for a money purchase, so the buff is not spent.
        using var patch = ArtifactBRun.Keep(typeof(EconomyPickupArtifactHooks), "freeUnlockPatchSucceeded");
        var freeUnlocks = PatchedFreeUnlockRead();
        // Any buff serves, since the delegate takes the buff as an argument.
        BuffDef freeUnlock = RoR2Content.Buffs.Cloak;
        player.AddBuff(freeUnlock);
        // Bounty on and a money cost: the read reports 0, so the buff is kept.
        Assert.Equal(0, freeUnlocks(chest, player, freeUnlock));
        chest.costType = CostTypeIndex.None;
        // A purchase without a money cost still reads the real count of 1.
        Assert.Equal(1, freeUnlocks(chest, player, freeUnlock));
        chest.costType = CostTypeIndex.Money;
        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Bounty, false);
        // With Bounty off the money purchase reads 1 again.
        Assert.Equal(1, freeUnlocks(chest, player, freeUnlock));
    }

    [Fact]
    public void BountyLetsTheHalcyonShrineSiphonGoldWithoutTakingAny()
    {
        using var patch = ArtifactBRun.Keep(typeof(EconomyPickupArtifactHooks), "goldSiphonPatchSucceeded");
        var drainGold = PatchedDrainGold();
        using var run = new ArtifactBRun(ArtifactRegistry.Bounty);
        CharacterMaster player = run.Player().master;
        player.money = 10;

        // Bounty on: the drain reports 25 taken even though the wallet holds only 10, and the
        // wallet keeps its 10.
        Assert.Equal(25u, drainGold(player, 25));
        Assert.Equal(10u, player.money);

        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Bounty, false);
        // Bounty off: min(10, 25) = 10 is taken, emptying the wallet.
        Assert.Equal(10u, drainGold(player, 25));
        Assert.Equal(0u, player.money);
    }

    [Fact]
    public void BountyStillChargesPayersThatAreNotPlayers()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Bounty);
        // A player-team master that is not the run's player, so Bounty still charges it.
        CharacterMaster drone = run.Master(TeamIndex.Player, false);
        Interactor interactor = run.Body(TeamIndex.Player, drone).GetComponent<Interactor>();
        PurchaseInteraction chest = Chest(run, 25, out int[] bought);

        drone.money = 10;
        // 10 is below the cost of 25, so the chest is not affordable.
        Assert.False(chest.CanBeAffordedByInteractor(interactor));
        drone.money = 30;
        chest.OnInteractionBegin(interactor);
        Assert.Equal(1, bought[0]);
        // 30 − 25 = 5 left after the normal charge.
        Assert.Equal(5u, drone.money);
    }

    [Fact]
    public void DesolationKeepsOrdinaryItemsFromPlayersButNotExemptItemsOrEquipment()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Desolation);
        CharacterBody player = run.Player();

        // Desolation refuses an ordinary item to a player, and the inventory stays empty.
        Assert.False(Grants(player, Syringe));
        Assert.Equal(0, player.inventory.GetItemCountPermanent(RoR2Content.Items.Syringe));
        // An item that cannot be removed is exempt.
        Assert.True(Grants(player, PickupCatalog.FindPickupIndex(ConcordSeedModule.ItemDef.itemIndex)));
        // Equipment is not held back by Desolation.
        Assert.True(Grants(player, Missile));
        // Monsters are not players.
        CharacterBody monster = run.Body(TeamIndex.Monster, run.Master(TeamIndex.Monster, false));
        // Desolation holds back items only from players.
        Assert.True(Grants(monster, Syringe));
    }

    [Fact]
    public void FlawKeepsEquipmentFromPlayers()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Flaw);
        CharacterBody player = run.Player();

        // Flaw refuses equipment already at the permission check, so the grant fails and the
        // equipment slot stays empty.
        Assert.False(GenericPickupController.BodyHasPickupPermission(player, new UniquePickup(Missile)));
        Assert.False(Grants(player, Missile));
        Assert.Equal(EquipmentIndex.None, player.inventory.GetEquipmentIndex());
        // Items still reach the player under Flaw.
        Assert.True(Grants(player, Syringe));
    }

    [Fact]
    public void BountyDesolationAndFlawDoNothingWhenOffOrWithTheArtifactsModuleOff()
    {
        // Pass false runs with no artifacts; pass true enables all three but switches the
        // artifacts module off. Both passes must behave like the unmodded game.
        foreach (bool enabledButModuleOff in new[] { false, true })
        {
            using var run = enabledButModuleOff
                ? new ArtifactBRun(ArtifactRegistry.Bounty, ArtifactRegistry.Desolation, ArtifactRegistry.Flaw)
                : new ArtifactBRun();
            // A null resource in a using declaration is allowed, and no Dispose runs for it.
            using var module = enabledButModuleOff ? ArtifactBRun.ArtifactsModuleOff() : null;
            CharacterBody player = run.Player();
            player.master.money = 30;
            PurchaseInteraction chest = Chest(run, 25, out int[] bought);

            chest.OnInteractionBegin(player.GetComponent<Interactor>());
            Assert.Equal(1, bought[0]);
            // Charged normally: 30 − 25 = 5.
            Assert.Equal(5u, player.master.money);
            // With 5 against a cost of 25 the chest is unaffordable, so Bounty's free purchase is
            // not in effect.
            Assert.False(chest.CanBeAffordedByInteractor(player.GetComponent<Interactor>()));
            Assert.True(Grants(player, Syringe));
            Assert.True(Grants(player, Missile));
        }
    }
}
