/*
 * Tests two artifacts that put a choice in front of the player. Assembly turns a drone terminal
 * purchase into a picker over drones of the same tier. Dominion turns a boss droplet into a picker
 * over labelled positions of the boss reward pool. Each test loads the plugin, opens an
 * ArtifactARun with the artifact on, and registers its drones or items in the static catalogs.
 * New<T> catches the picker an action spawns and gives it to the run for destruction. SubmitChoice
 * then decides the outcome, and each test ends by turning the artifact off on the same run to
 * check the game's plain behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class ArtifactAChoiceTests
{
    // A drone of these tests, with its body and master, added to the catalogs once.
    private static DroneDef Drone(string name, ItemTier tier, float sort)
    {
        // The lookup by name means a drone registered by an earlier test is reused, so each name
        // is registered in the static catalogs at most once per process.
        DroneDef drone = DroneCatalog.allDroneDefs.FirstOrDefault(d => d.name == name);
        if (drone) return drone;
        GameObject body = new GameObject(name + "Body"), master = new GameObject(name + "Master");
        // Components added to an inactive GameObject do not run Awake until it is activated, so
        // these prefabs stay inert while they are set up.
        body.SetActive(false);
        master.SetActive(false);
        body.AddComponent<CharacterBody>();
        BodyCatalog.Register(body);
        master.AddComponent<CharacterMaster>().bodyPrefab = body;
        drone = ScriptableObject.CreateInstance<DroneDef>();
        (drone.name, drone.tier, drone.bodyPrefab, drone.masterPrefab, drone.desiredSortPosition) = (name, tier, body, master, sort);
        DroneCatalog.Register(drone);
        return drone;
    }

    // Two drones of the first tier and one of the second, available in the run.
    private static DroneDef[] Drones(ArtifactARun run)
    {
        // The missile drone is the only Tier2 drone here, so its terminal has no alternative to
        // offer; the second test relies on that.
        DroneDef[] drones = { Drone("ArtifactAGunnerDrone", ItemTier.Tier1, 1f), Drone("ArtifactAHealingDrone", ItemTier.Tier1, 2f), Drone("ArtifactAMissileDrone", ItemTier.Tier2, 0f) };
        // UnionWith lets a run call this more than once without duplicates. The second test
        // removes a drone from this set to make a pending choice of it invalid.
        run.Run.availableDrones.UnionWith(drones.Select(d => d.droneIndex));
        return drones;
    }

    // A drone terminal; each purchase adds the master it summons to the list.
    private static PurchaseInteraction Terminal(ArtifactARun run, DroneDef drone, List<GameObject> summoned)
    {
        // The terminal object goes to the run, so Dispose destroys it.
        PurchaseInteraction terminal = run.Add(new GameObject("ArtifactADroneTerminal")).AddComponent<PurchaseInteraction>();
        SummonMasterBehavior summon = terminal.gameObject.AddComponent<SummonMasterBehavior>();
        summon.masterPrefab = drone.masterPrefab;
        // The listener reads summon.masterPrefab when the purchase fires, so the list records
        // whatever master the terminal pointed at at that moment, not the drone it was built with.
        terminal.onPurchase.AddListener(_ => summoned.Add(summon.masterPrefab));
        return terminal;
    }

    /// <summary>
    /// Pickup indices used to compare against picker options and droplet contents.
    /// </summary>
    private static PickupIndex Pickup(DroneDef drone) => PickupCatalog.FindPickupIndex(drone.droneIndex);

    private static PickupIndex Pickup(ItemDef item) => PickupCatalog.FindPickupIndex(item.itemIndex);

    // The components of type T that the action brought into the scene; the run destroys them.
    private static T[] New<T>(ArtifactARun run, Action action) where T : Component
    {
        // The snapshot includes inactive objects (true), so a component created inactive still
        // counts as new after the action.
        var before = new HashSet<T>(Object.FindObjectsOfType<T>(true));
        action();
        T[] created = Object.FindObjectsOfType<T>(true).Where(c => !before.Contains(c)).ToArray();
        // Each new component's GameObject is tracked, so the run destroys it even if an assertion
        // fails first.
        foreach (T component in created) run.Add(component.gameObject);
        return created;
    }

    [Fact]
    public void AssemblyLetsTheBuyerChooseWhichSameTierDroneTheTerminalRepairs()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.Assembly);
        DroneDef[] drones = Drones(run);
        Interactor buyer = run.Master("AssemblyPlayer").GetBody().GetComponent<Interactor>();
        var summoned = new List<GameObject>();
        PurchaseInteraction terminal = Terminal(run, drones[0], summoned);

        // Single fails the test unless exactly one picker appears when the buyer interacts.
        ChoiceArtifactPicker picker = New<ChoiceArtifactPicker>(run, () => terminal.OnInteractionBegin(buyer)).Single();
        PickupPickerController choice = picker.GetComponent<PickupPickerController>();
        // The options are the two Tier1 drones in sort order; the Tier2 missile drone is not
        // offered.
        Assert.Equal(new[] { Pickup(drones[0]), Pickup(drones[1]) }, choice.options.Select(o => o.pickup.pickupIndex));
        // While the choice is pending nothing is summoned and the terminal is unavailable, so it
        // cannot be bought a second time.
        Assert.Empty(summoned);
        Assert.False(terminal.available);
        // Choosing index 1 summons the healing drone's master. Afterwards the terminal's
        // SummonMasterBehavior points at the gunner again, so the swap lasts only for that
        // purchase.
        choice.SubmitChoice(1);
        Assert.Equal(new[] { drones[1].masterPrefab }, summoned);
        Assert.Same(drones[0].masterPrefab, terminal.GetComponent<SummonMasterBehavior>().masterPrefab);
        // A destroyed Unity object compares false, so this checks that an accepted choice removes
        // the picker.
        Assert.False(picker);

        // With Assembly off, the same terminal summons its own drone directly and no picker
        // appears; summoned then holds both masters in purchase order.
        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Assembly, false);
        Assert.Empty(New<ChoiceArtifactPicker>(run, () => terminal.OnInteractionBegin(buyer)));
        Assert.Equal(new[] { drones[1].masterPrefab, drones[0].masterPrefab }, summoned);
    }

    [Fact]
    public void AssemblyBuysALoneDroneAtOnceAndUnlocksTheTerminalWhenThePickerIsLeft()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.Assembly);
        DroneDef[] drones = Drones(run);
        Interactor buyer = run.Master("AssemblyLeaver").GetBody().GetComponent<Interactor>();
        var summoned = new List<GameObject>();
        // A Tier2 terminal has one candidate, so the purchase summons the missile drone at once
        // with no picker.
        Assert.Empty(New<ChoiceArtifactPicker>(run, () => Terminal(run, drones[2], summoned).OnInteractionBegin(buyer)));
        Assert.Equal(new[] { drones[2].masterPrefab }, summoned);

        // A choice of a drone the run no longer has is refused and the picker stays.
        PurchaseInteraction terminal = Terminal(run, drones[0], summoned);
        ChoiceArtifactPicker picker = New<ChoiceArtifactPicker>(run, () => terminal.OnInteractionBegin(buyer)).Single();
        // Removing the healing drone after the picker opened makes option 1 point at a drone the
        // run no longer offers.
        run.Run.availableDrones.Remove(drones[1].droneIndex);
        picker.GetComponent<PickupPickerController>().SubmitChoice(1);
        // The refused choice leaves the picker in place and summons nothing beyond the earlier
        // missile drone.
        Assert.True(picker);
        Assert.Single(summoned);
        Assert.False(terminal.available);
        // Destroying the picker with no choice made gives the terminal back, so it can be bought
        // again.
        Object.Destroy(picker.gameObject);
        Assert.True(terminal.available);
    }

    [Fact]
    public void DominionTurnsALandingDropIntoAChoiceOfTheSourcesQualities()
    {
        PluginHost.Load();
        // The plugin's stamp, run where the game's droplet method spawns its droplet.
        MethodDefinition method = ArtifactARun.Body(nameof(PickupDropletController.CreatePickupDroplet),
            new[] { typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3) },
            OpCodes.Ldnull, OpCodes.Call, typeof(NetworkServer).GetMethod(nameof(NetworkServer.Spawn)), OpCodes.Ret);
        // Finds the plugin's IL hook on CreatePickupDroplet by method name and by the
        // manipulator's declaring type. It runs that manipulator on the body built above so the
        // call it inserts can be read back as a delegate.
        ILHook.Active.Single(h => h.Method.Name == method.Name && h.Manipulator.Method.DeclaringType == typeof(ChoiceArtifactModule))
            .Manipulator(new MonoMod.Cil.ILContext(method));
        // Exactly one delegate is inserted into that body: the stamp, taking the spawned droplet
        // object and the pickup info.
        var stamp = (Action<GameObject, GenericPickupController.CreatePickupInfo>)ArtifactARun.Emitted(method).Single();
        ItemDef white = RoR2Content.Items.Syringe, green = ArtifactARun.Item("ArtifactAGreenItem", ItemTier.Tier2);
        using var run = new ArtifactARun(ArtifactRegistry.Dominion);
        run.Run.availableItems.UnionWith(new[] { white.itemIndex, green.itemIndex });
        CharacterMaster player = run.Master("DominionPlayer");
        // Entry order matters: option 1 below yields the green item, the second entry.
        var pool = new[] { new ChoicePickupPools.Entry(Pickup(white), 3f), new ChoicePickupPools.Entry(Pickup(green), 1f) };
        // The droplet itself carries the white pickup, which is what lands when Dominion is off.
        var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(Pickup(white)) };
        // A boss drop: its reward pool is pending while the droplet spawns, and the stamp keeps it.
        PickupDropletController Drop() => New<PickupDropletController>(run, () =>
            ChoiceArtifactModule.WithBossRewardPool(pool, "ArtifactABoss", () =>
            {
                PickupDropletController.CreatePickupDroplet(info, Vector3.zero, Vector3.up);
                stamp(Object.FindObjectsOfType<PickupDropletController>().Last().gameObject, info);
            })).Single();

        PickupDropletController droplet = Drop();
        ChoiceArtifactPicker picker = null;
        // With Dominion on, landing the droplet creates a picker and no GenericPickupController,
        // so nothing can be picked up before a choice.
        Assert.Empty(New<GenericPickupController>(run, () => picker = New<ChoiceArtifactPicker>(run, droplet.CreatePickup).Single()));
        PickupPickerController choice = picker.GetComponent<PickupPickerController>();
        // The options are label pickups for pool positions 0 and 1, not the white and green
        // pickups themselves.
        Assert.Equal(new[] { DominionChoiceLabels.Get("Item:0"), DominionChoiceLabels.Get("Item:1") }, choice.options.Select(o => o.pickup.pickupIndex));
        // The player begins interacting with the picker before submitting, as a player would.
        choice.OnInteractionBegin(player.GetBody().GetComponent<Interactor>());
        // Submitting option 1 spawns one new droplet holding the green item.
        Assert.Equal(Pickup(green), New<PickupDropletController>(run, () => choice.SubmitChoice(1)).Single().pickupIndex);
        Assert.False(picker);

        // With Dominion off, a fresh boss drop lands as a plain white pickup and no picker
        // appears.
        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Dominion, false);
        droplet = Drop();
        Assert.Empty(New<ChoiceArtifactPicker>(run, () =>
            Assert.Equal(Pickup(white), New<GenericPickupController>(run, droplet.CreatePickup).Single().pickup.pickupIndex)));
    }
}
