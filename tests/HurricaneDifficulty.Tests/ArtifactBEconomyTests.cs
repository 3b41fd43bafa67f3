using RoR2;
using UnityEngine;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ArtifactBEconomyTests
{
    public ArtifactBEconomyTests() => PluginHost.Load();

    private static PurchaseInteraction Chest(ArtifactBRun run, int cost, out int[] bought)
    {
        var chest = run.Make("Chest").AddComponent<PurchaseInteraction>();
        chest.costType = CostTypeIndex.Money;
        chest.cost = cost;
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
        bool granted = !controller;
        if (controller) Object.Destroy(controller.gameObject);
        return granted;
    }

    private static PickupIndex Syringe => PickupCatalog.FindPickupIndex(RoR2Content.Items.Syringe.itemIndex);
    private static PickupIndex Missile => PickupCatalog.FindPickupIndex(RoR2Content.Equipment.CommandMissile.equipmentIndex);

    [Fact]
    public void BountyLetsAPlayerBuyAMoneyPurchaseWithoutPaying()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Bounty);
        CharacterBody player = run.Player();
        player.master.money = 10;
        PurchaseInteraction chest = Chest(run, 25, out int[] bought);
        Interactor interactor = player.GetComponent<Interactor>();

        Assert.Equal(Interactability.Available, chest.GetInteractability(interactor));
        chest.OnInteractionBegin(interactor);

        Assert.Equal(1, bought[0]);
        Assert.Equal(10u, player.master.money);
        Assert.Equal(25, chest.cost);
    }

    [Fact]
    public void BountyStillChargesPayersThatAreNotPlayers()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Bounty);
        CharacterMaster drone = run.Master(TeamIndex.Player, false);
        Interactor interactor = run.Body(TeamIndex.Player, drone).GetComponent<Interactor>();
        PurchaseInteraction chest = Chest(run, 25, out int[] bought);

        drone.money = 10;
        Assert.False(chest.CanBeAffordedByInteractor(interactor));
        drone.money = 30;
        chest.OnInteractionBegin(interactor);
        Assert.Equal(1, bought[0]);
        Assert.Equal(5u, drone.money);
    }

    [Fact]
    public void DesolationKeepsOrdinaryItemsFromPlayersButNotExemptItemsOrEquipment()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Desolation);
        CharacterBody player = run.Player();

        Assert.False(Grants(player, Syringe));
        Assert.Equal(0, player.inventory.GetItemCountPermanent(RoR2Content.Items.Syringe));
        // An item that cannot be removed is exempt.
        Assert.True(Grants(player, PickupCatalog.FindPickupIndex(ConcordSeedModule.ItemDef.itemIndex)));
        Assert.True(Grants(player, Missile));
        // Monsters are not players.
        CharacterBody monster = run.Body(TeamIndex.Monster, run.Master(TeamIndex.Monster, false));
        Assert.True(Grants(monster, Syringe));
    }

    [Fact]
    public void FlawKeepsEquipmentFromPlayers()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Flaw);
        CharacterBody player = run.Player();

        Assert.False(GenericPickupController.BodyHasPickupPermission(player, new UniquePickup(Missile)));
        Assert.False(Grants(player, Missile));
        Assert.Equal(EquipmentIndex.None, player.inventory.GetEquipmentIndex());
        Assert.True(Grants(player, Syringe));
    }

    [Fact]
    public void BountyDesolationAndFlawDoNothingWhenOffOrWithTheArtifactsModuleOff()
    {
        foreach (bool enabledButModuleOff in new[] { false, true })
        {
            using var run = enabledButModuleOff
                ? new ArtifactBRun(ArtifactRegistry.Bounty, ArtifactRegistry.Desolation, ArtifactRegistry.Flaw)
                : new ArtifactBRun();
            using var module = enabledButModuleOff ? ArtifactBRun.ArtifactsModuleOff() : null;
            CharacterBody player = run.Player();
            player.master.money = 30;
            PurchaseInteraction chest = Chest(run, 25, out int[] bought);

            chest.OnInteractionBegin(player.GetComponent<Interactor>());
            Assert.Equal(1, bought[0]);
            Assert.Equal(5u, player.master.money);
            Assert.False(chest.CanBeAffordedByInteractor(player.GetComponent<Interactor>()));
            Assert.True(Grants(player, Syringe));
            Assert.True(Grants(player, Missile));
        }
    }
}
