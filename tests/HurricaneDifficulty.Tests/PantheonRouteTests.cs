/*
 * Three tests walk the hidden routes of a classic run through the PantheonHost helper. Each test
 * drives the game objects by hand: a Solus vendor shrine takes the Sovereign Cerebellum, boss
 * kills feed the Foregone Conclusion run state, and the Newt sells the Unbounded Covenant before
 * the moon victory. The route effects depend on which scene is active, so tests that switch scenes
 * capture the previous scene first and restore it in a finally block. The host's Dispose destroys
 * whatever root objects the test created.
 */
using System;
using System.Linq;
using HurricaneDifficulty.Pantheon;
using HurricaneDifficulty.Routes;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class PantheonRouteTests
{
    [Fact]
    public void TradingTheSovereignCerebellumOpensTheSolusWebAndMarksAHarderSolusHeartWithDoubledDrops()
    {
        using var host = new PantheonHost();
        // Captured before any scene is created, so the finally block can put back the scene that
        // later tests expect, even if an assertion throws.
        Scene previousScene = SceneManager.GetActiveScene();
        try
        {
            Run run = host.StartRegularRun();
            CharacterBody trader = host.Player.SpawnBody(Vector3.zero, Quaternion.identity);
            // The item is given permanently so that the permanent count can be checked afterwards;
            // the trade must take it down to zero.
            host.Player.inventory.GiveItemPermanent(SovereignCerebellumContent.Item, 1);
            // A bare GameObject has none of the shrine's collaborators, so the picker, speech
            // driver and exchange state machine are attached by hand. The assertions below read
            // the picker's options and the state machine's state.
            var shrine = new GameObject("SolusVendor").AddComponent<SolusVendorShrineController>();
            shrine.pickupPickerController = shrine.gameObject.AddComponent<PickupPickerController>();
            shrine.solusVendorShrineSpeechDriver = shrine.gameObject.AddComponent<SolusVendorShrineSpeechDriver>();
            shrine.computationalExchangeStateMachine = shrine.gameObject.AddComponent<EntityStateMachine>();
            PickupIndex cerebellum = PickupCatalog.FindPickupIndex(SovereignCerebellumContent.Item.itemIndex);

            shrine.StartInteractionServer(trader.GetComponent<Interactor>());
            Assert.Contains(shrine.pickupPickerController.options, option => option.pickup.pickupIndex == cerebellum);
            Assert.True(shrine.HasKeyItem());
            // HandleGivenItem takes the raw integer value of the pickup index, not the PickupIndex
            // struct.
            shrine.HandleGivenItem(cerebellum.value);
            Assert.Equal(0, host.Player.inventory.GetItemCountPermanent(SovereignCerebellumContent.Item));
            // The trade only queues the next state; one ManagedFixedUpdate applies the pending
            // state so that its type can be checked.
            Assert.True(shrine.computationalExchangeStateMachine.HasPendingState());
            shrine.computationalExchangeStateMachine.ManagedFixedUpdate(Time.fixedDeltaTime);
            Assert.IsType<EntityStates.ComputationalExchange.SolusWebPortalSequence>(shrine.computationalExchangeStateMachine.state);

            // The heart must be spawned while the scene named "solusweb" is active, because that
            // is when the route buff and subtitle are expected.
            SceneManager.SetActiveScene(SceneManager.CreateScene("solusweb"));
            CharacterBody heart = PantheonHost.Monster("RoR2/DLC3/SolusHeart/SolusHeartMaster.prefab");
            Assert.True(heart.HasBuff(SovereignCerebellumContent.EncounterBuff));
            Assert.Equal(PantheonModule.AbsoluteSuperEgoSubtitleToken, heart.subtitleNameToken);
            // The marked heart's primary skill must turn a temporary cooldown penalty of 20 into a
            // final recharge interval of 15, checked to three decimals.
            heart.skillLocator.primary.temporaryCooldownPenalty = 20f;
            Assert.Equal(15f, heart.skillLocator.primary.CalculateFinalRechargeInterval(), 3);

            // The finale's death drops one reward per participating player; the route doubles them.
            var drops = PluginHost.Patch(typeof(IL.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.Death), "OnEnter",
                typeof(AbsoluteSuperEgoRoute), typeof(int), Type.EmptyTypes, (il, module) =>
                {
                    // The emitted body just returns Run.instance.participatingPlayerCount; the
                    // route's manipulator rewrites that value, and invoking the loaded method
                    // shows the result.
                    il.Emit(OpCodes.Call, module.ImportReference(typeof(Run).GetProperty(nameof(Run.instance)).GetGetMethod()));
                    il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(Run).GetProperty(nameof(Run.participatingPlayerCount)).GetGetMethod()));
                    il.Emit(OpCodes.Ret);
                });
            // With 2 players the count doubles to 4 while "solusweb" is active, and stays 2 once
            // the previous scene is active again.
            run.participatingPlayerCount = 2;
            Assert.Equal(4, (int)drops.Invoke(null, null));
            // Switching back inside the try shows that the doubling depends on the scene; the
            // finally block sets the same scene again.
            SceneManager.SetActiveScene(previousScene);
            Assert.Equal(2, (int)drops.Invoke(null, null));
        }
        finally
        {
            SceneManager.SetActiveScene(previousScene);
        }
    }

    [Fact]
    public void ThreeDeedsByThePlayerQualifyTheRunForTheForegoneConclusionPortal()
    {
        using var host = new PantheonHost();
        Run run = host.StartRegularRun();
        // The void expansion has to be enabled before Start is sent, because Start is what creates
        // ForegoneConclusionRunState.Instance.
        run.expansionsEnabled.Add(ForegoneConclusionPortalContent.VoidExpansion);
        PantheonHost.Send(run, "Start");
        ForegoneConclusionRunState state = ForegoneConclusionRunState.Instance;
        // Unity's bool conversion on the state is true only if the instance exists and has not
        // been destroyed.
        Assert.True(state);
        host.Player.SpawnBody(Vector3.zero, Quaternion.identity);
        CharacterBody player = PantheonHost.StartBody(host.Player);

        // The teleporter must exist before FixedUpdate runs, since FixedUpdate is expected to add
        // ForegoneConclusionTeleporter to it.
        var teleporter = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        foreach (string boss in new[] { "Vagrant/VagrantMaster", "ElectricWorm/ElectricWormMaster", "Beetle/BeetleMaster", "RoboBallBoss/SuperRoboBallBossMaster" })
        {
            CharacterBody victim = PantheonHost.Monster("RoR2/Base/" + boss + ".prefab");
            // The kill is credited to the player through the attacker field; 1e6 damage is far
            // above the boss body's 1000 base health.
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = 1e6f });
            // Qualified must stay false after the first three kills and become true only after the
            // SuperRoboBallBoss kill, the one whose name starts with "RoboBall".
            Assert.Equal(boss.StartsWith("RoboBall"), state.Qualified);
        }
        PantheonHost.Send(state, "FixedUpdate");
        Assert.True(teleporter.GetComponent<ForegoneConclusionTeleporter>());
        // FixedUpdate must also post the chat line; the assertion reads the newest entry in the
        // log.
        Assert.EndsWith("A violet light coils around the path ahead.</style>", Chat.readOnlyLog[^1]);
    }

    [Fact]
    public void NewtSellsTheUnboundedCovenantAndTheMoonVictoryEndsAtTheBoundaryOfPossibility()
    {
        using var host = new PantheonHost();
        Scene previousScene = SceneManager.GetActiveScene();
        try
        {
            Run run = host.StartRegularRun();
            PantheonHost.Send(run, "Start");
            // The purchase takes 5 coins down to 1, so it costs 4.
            host.User.netLunarCoins = 5;
            host.Player.SpawnBody(Vector3.zero, Quaternion.identity);
            CharacterBody player = PantheonHost.StartBody(host.Player);
            var newt = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/ShopkeeperBody"));
            // The Newt is moved into a new scene named "bazaar", but that scene is not made
            // active.
            SceneManager.MoveGameObjectToScene(newt, SceneManager.CreateScene("bazaar"));
            newt.SetActive(true);
            // The Newt must have health for the interaction to be offered.
            newt.GetComponent<HealthComponent>().health = 100f;
            var interaction = newt.GetComponent<KingUnboundedNewtInteraction>();
            Assert.Equal(Interactability.Available, interaction.GetInteractability(player.GetComponent<Interactor>()));
            interaction.OnInteractionBegin(player.GetComponent<Interactor>());
            Assert.Equal(1u, host.User.lunarCoins);
            Assert.Equal(1, host.Player.inventory.GetItemCountPermanent(UnboundedCovenantModule.Item));
            // After one purchase the interaction is disabled, so the item sells once.
            Assert.Equal(Interactability.Disabled, interaction.GetInteractability(player.GetComponent<Interactor>()));

            SceneManager.SetActiveScene(SceneManager.CreateScene("moon2"));
            // Starting a stage while "moon2" is active must add the noticed marker item and post
            // the chat line checked next.
            PantheonHost.Send(new GameObject("Stage").AddComponent<Stage>(), "Start");
            Assert.Equal(1, host.Player.inventory.GetItemCountPermanent(UnboundedCovenantModule.NoticedItem));
            Assert.Contains("This place was never his boundary.", Chat.readOnlyLog[^1]);
            // A PhaseCounter at phase 1 is what makes IsEncounterActive true.
            new GameObject("PhaseCounter").AddComponent<PhaseCounter>().phase = 1;
            Assert.True(KingUnboundedModule.IsEncounterActive);
            var encounter = new GameObject("BrotherEncounter").AddComponent<EntityStateMachine>();
            // SetNextState only queues the victory state; the ManagedFixedUpdate that follows
            // enters it, and entering it sets the game-over ending with 25 lunar coins.
            encounter.SetNextState(new KingUnboundedRouteVictory());
            encounter.ManagedFixedUpdate(Time.fixedDeltaTime);
            Assert.Equal("ResonatorsPossibilityBoundaryEnding", run.gameOverEnding.cachedName);
            Assert.Equal(25u, run.gameOverEnding.lunarCoinReward);
        }
        finally
        {
            SceneManager.SetActiveScene(previousScene);
        }
    }
}
