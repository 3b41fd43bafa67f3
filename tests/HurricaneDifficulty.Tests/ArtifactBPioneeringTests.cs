/*
 * Checks the Pioneering artifact: an item offered at the rebirth shrine on Prime Meridian, once
 * the regular New Son encounter is cleared, is saved in the offering player's profile and given
 * back when a later run with Pioneering starts. Helpers build local or remote players, stage the
 * shrine scene, run the patched shrine steps and count Syringes after the run's Start. Remote
 * players send their offering to the server by message, and the server sends a new offering back
 * to its owner's client, which saves it. Further tests cover the unlock path, the achievement and
 * the cases in which nothing is given.
 */
using System;
using HurricaneDifficulty.Pantheon;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ArtifactBPioneeringTests
{
    /// <summary>
    /// Message ids of the offering sync message (sent to the server) and the save message (received
    /// by a client handler); the tests register, send and remove handlers under these same ids.
    /// </summary>
    private const short SyncMessage = 19741, SaveMessage = 19742;

    /// <summary>
    /// xUnit builds a new instance for each test, so PluginHost.Load runs before every test's runs
    /// are built.
    /// </summary>
    public ArtifactBPioneeringTests() => PluginHost.Load();

    private static ItemDef Syringe => RoR2Content.Items.Syringe;

    // A player's network user: this machine's when it has a profile, else a remote one on the connection.
    private static NetworkUser Player(ArtifactBRun run, uint netId, string profile, NetworkConnection connection = null)
    {
        NetworkUser user = run.Master(TeamIndex.Player, true).playerCharacterMasterController.networkUser;
        var identity = user.gameObject.AddComponent<NetworkIdentity>();
        // The offering messages and the save message name the user by this id, so each test picks
        // its own.
        identity.netId = new NetworkInstanceId(netId);
        // A null connection leaves the user with no client connection; the remote-player tests
        // pass toClient so the server can reach and check that client.
        identity.connectionToClient = connection;
        // A non-null profile name makes the user local, with a UserProfile of that file name;
        // PioneeringArtifactModule.Load reads the stored offering from this user's localUser.
        if (profile != null) user.localUser = new LocalUser { userProfile = new UserProfile { fileName = profile } };
        return user;
    }

    // A profile whose stored offering is a Syringe, offered at the host's shrine in an earlier run.
    private static string ProfileThatOfferedASyringe()
    {
        // A fresh Guid in "N" form (32 hex digits, no hyphens) gives each call its own profile, so
        // an offering saved in one test never shows up in another.
        string profile = "artifacts2-" + Guid.NewGuid().ToString("N");
        // The earlier run is disposed when this method returns, so only the profile carries the
        // Syringe into the run the caller builds.
        using var earlier = new ArtifactBRun();
        using (AtPioneeringShrine(earlier)) Offer(Player(earlier, 1, profile), Syringe.itemIndex);
        return profile;
    }

    // The run's stage becomes the Pioneering shrine's: Prime Meridian with the expansion on, where
    // the regular New Son route has just been cleared. The scope puts the scene back.
    private static IDisposable AtPioneeringShrine(ArtifactBRun run)
    {
        SceneDef previous = SceneCatalog.mostRecentSceneDef;
        // The previous scene def and active scene are captured before anything changes, so the
        // scope can put both back.
        Scene previousActive = SceneManager.GetActiveScene();
        var meridian = ScriptableObject.CreateInstance<SceneDef>();
        meridian.name = "meridian";
        SceneCatalog.mostRecentSceneDef = meridian;
        SceneManager.SetActiveScene(SceneManager.CreateScene("meridian"));
        // Adding the expansion is not undone by the scope; only the scene def and active scene are
        // restored.
        run.Run.expansionsEnabled.Add(ConcordSeedModule.ExpansionDef);
        GameObject meridianEvent = run.Make("MeridianEvent");
        meridianEvent.AddComponent<MeridianEventTriggerInteraction>();
        meridianEvent.AddComponent<RegularNewSonEncounterController>();
        // The cleared state's OnEnter is called directly, without a state machine, and only after
        // both event components exist.
        new EntityStates.MeridianEvent.MeridianEventCleared().OnEnter();
        // Disposing restores the previous scene def and active scene and destroys the SceneDef
        // created above.
        return new ArtifactBRun.Scope(() =>
        {
            SceneCatalog.mostRecentSceneDef = previous;
            SceneManager.SetActiveScene(previousActive);
            UnityEngine.Object.Destroy(meridian);
        });
    }

    // The rebirth shrine's item storage (StoreRebirthItemChoice), patched, storing the user's choice.
    private static void Offer(NetworkUser user, ItemIndex item) =>
        PluginHost.Patch(typeof(IL.RoR2.ShrineRebirthController), "StoreRebirthItemChoice", typeof(PioneeringShrineHooks),
            typeof(void), new[] { typeof(NetworkUser), typeof(ItemIndex) }, (il, module) =>
            {
                // The body loads the user (argument 0) and the item (argument 1) and calls
                // CallCmdStoreRebirthItems on the user, the call PioneeringShrineHooks works on;
                // the method Patch returns is invoked at once with those two arguments.
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(NetworkUser).GetMethod(nameof(NetworkUser.CallCmdStoreRebirthItems))));
                il.Emit(OpCodes.Ret);
            }).Invoke(null, new object[] { user, item });

    // The rebirth shrine's unlock grant (StoreRebirthItem), patched, granting the shrine's unlock.
    private static void GrantShrineUnlock(Run run, UnlockableDef unlock) =>
        PluginHost.Patch(typeof(IL.RoR2.ShrineRebirthController), "StoreRebirthItem", typeof(PioneeringShrineHooks),
            typeof(void), new[] { typeof(Run), typeof(UnlockableDef) }, (il, module) =>
            {
                // Same pattern with the run and the unlock as arguments: the body calls
                // GrantUnlockToAllParticipatingPlayers on the run, and the shrine test checks
                // which unlock actually gets granted.
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(Run).GetMethod(nameof(Run.GrantUnlockToAllParticipatingPlayers))));
                il.Emit(OpCodes.Ret);
            }).Invoke(null, new object[] { run, unlock });

    // Starts the run (with the expansion on) and counts the player's Syringes.
    private static int SyringesAtRunStart(ArtifactBRun run, NetworkUser user, bool expansion = true)
    {
        // Passing expansion false leaves the expansion off, the case in which Pioneering must give
        // nothing.
        if (expansion) run.Run.expansionsEnabled.Add(ConcordSeedModule.ExpansionDef);
        // The count is taken only after the run's Start message; with one stored Syringe the
        // result is 1.
        ArtifactBRun.Send(run.Run, "Start");
        return user.master.inventory.GetItemCountPermanent(Syringe);
    }

    // The offering messages on the wire: the user's id and the pickup's catalog name.
    private sealed class Offering : MessageBase
    {
        internal NetworkInstanceId User;
        internal string Pickup;

        /// <summary>
        /// Serialize and Deserialize must keep the same order, network id then string; the pickup
        /// goes out as a catalog name such as "ItemIndex.Syringe".
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(User);
            writer.Write(Pickup);
        }

        public override void Deserialize(NetworkReader reader)
        {
            User = reader.ReadNetworkId();
            Pickup = reader.ReadString();
        }
    }

    [Fact]
    public void PioneeringStartsTheRunWithTheOfferingStoredInThePlayersProfile()
    {
        string profile = ProfileThatOfferedASyringe();
        using var run = new ArtifactBRun(ArtifactRegistry.Pioneering);
        NetworkUser user = Player(run, 2, profile);
        // The user's Start message goes before the run's Start inside SyringesAtRunStart; the
        // other run-start tests keep this order.
        ArtifactBRun.Send(user, "Start");
        Assert.Equal(1, SyringesAtRunStart(run, user));
    }

    [Fact]
    public void PioneeringTakesARemotePlayersOfferingOnlyOnceAndFromItsOwnConnection()
    {
        // toClient is the remote player's connection; it joins NetworkServer's static connection
        // list and is removed in finally.
        var toClient = new NetworkConnection { connectionId = SyncMessage };
        NetworkServer.connections.Add(toClient);
        using var run = new ArtifactBRun(ArtifactRegistry.Pioneering);
        var network = run.Make("Network").AddComponent<NetworkManagerSystem>();
        try
        {
            // The server is started before any offering is sent and stopped in finally.
            network.OnStartServer();
            NetworkUser user = Player(run, 3, null, toClient);
            // Three offerings for the same user: a Crowbar from the unrelated connection id 5, a
            // Syringe from fromClient, which shares only its connection id with toClient, and a
            // second Crowbar from fromClient; only the Syringe may count, since the first comes
            // from the wrong connection and the third repeats an offering.
            var fromClient = new NetworkConnection { connectionId = SyncMessage };
            new NetworkConnection { connectionId = 5 }.Send(SyncMessage, new Offering { User = user.netId, Pickup = "ItemIndex.Crowbar" });
            fromClient.Send(SyncMessage, new Offering { User = user.netId, Pickup = "ItemIndex.Syringe" });
            fromClient.Send(SyncMessage, new Offering { User = user.netId, Pickup = "ItemIndex.Crowbar" });

            // Both counts are read after the run's Start, so a Crowbar taken from either rejected
            // message would show up here.
            Assert.Equal(1, SyringesAtRunStart(run, user));
            Assert.Equal(0, user.master.inventory.GetItemCountPermanent(RoR2Content.Items.Crowbar));
        }
        finally
        {
            // Stopping the server and removing toClient undo the static network state this test
            // added.
            network.OnStopServer();
            NetworkServer.connections.Remove(toClient);
        }
    }

    [Fact]
    public void PioneeringSendsANewOfferingToItsOwnersClientWhichSavesIt()
    {
        // toClient is the owner's connection on the host, and later it replays the captured
        // message to the client side.
        var toClient = new NetworkConnection { connectionId = SaveMessage };
        NetworkServer.connections.Add(toClient);
        NetworkManagerSystem network = null;
        try
        {
            Offering sent = null;
            // The host run has no artifact enabled, yet the save message is expected when the
            // offering is made, not at run start.
            using (var host = new ArtifactBRun())
            {
                // A new client's handler captures the save message; the handler lives in the
                // static NetworkClient.handlers, so finally removes it.
                new NetworkClient().RegisterHandler(SaveMessage, message => sent = message.ReadMessage<Offering>());
                // A remote player (no profile) with netId 4, so the save message must name user 4.
                using (AtPioneeringShrine(host)) Offer(Player(host, 4, null, toClient), Syringe.itemIndex);
            }
            Assert.Equal(new NetworkInstanceId(4), sent.User);

            using var client = new ArtifactBRun();
            // With the server inactive, the same process now acts as the client that receives the
            // save message.
            NetworkServer.active = false;
            network = client.Make("Network").AddComponent<NetworkManagerSystem>();
            network.OnStartClient(new NetworkClient());
            // The local user gets netId 4, the id the captured message names, and a fresh profile,
            // so no earlier offering can match.
            NetworkUser user = Player(client, 4, "artifacts2-" + Guid.NewGuid().ToString("N"));
            // Replaying the captured message makes the client save the pickup name into that
            // user's profile.
            toClient.Send(SaveMessage, sent);
            Assert.Equal("ItemIndex.Syringe", PioneeringArtifactModule.Load(user.localUser));

            // A name this client's catalog does not know is not saved.
            toClient.Send(SaveMessage, new Offering { User = sent.User, Pickup = "ItemIndex.Unknown" });
            Assert.Equal("ItemIndex.Syringe", PioneeringArtifactModule.Load(user.localUser));
        }
        finally
        {
            // network is still null if the try failed before it was created; Unity's bool check
            // then skips OnStopClient.
            if (network) network.OnStopClient();
            NetworkClient.handlers.Remove(SaveMessage);
            NetworkServer.connections.Remove(toClient);
        }
    }

    [Fact]
    public void TheRebirthShrineAtPrimeMeridianAfterTheNewSonGrantsPioneeringAndTakesTheOffering()
    {
        // A rebirth unlock created for this test under the name "Artifacts.Rebirth" and destroyed
        // in finally.
        var rebirth = ScriptableObject.CreateInstance<UnlockableDef>();
        rebirth.cachedName = "Artifacts.Rebirth";
        try
        {
            using var run = new ArtifactBRun();
            NetworkUser user = Player(run, 6, "artifacts2-" + Guid.NewGuid().ToString("N"));
            using (AtPioneeringShrine(run))
            {
                // Inside the shrine scope the offering is stored in the profile, and granting the
                // rebirth unlock unlocks Pioneering instead, leaving rebirth locked, as the
                // asserts below check.
                Offer(user, Syringe.itemIndex);
                GrantShrineUnlock(run.Run, rebirth);
            }
            Assert.Equal("ItemIndex.Syringe", PioneeringArtifactModule.Load(user.localUser));
            Assert.True(run.Run.IsUnlockableUnlocked(ArtifactRegistry.Pioneering.unlockableDef));
            Assert.False(run.Run.IsUnlockableUnlocked(rebirth));

            // Away from it the shrine keeps its own unlock and storage.
            Offer(user, RoR2Content.Items.Crowbar.itemIndex);
            GrantShrineUnlock(run.Run, rebirth);
            // The profile still holds the Syringe from the shrine, so the Crowbar offering did not
            // reach it.
            Assert.Equal("ItemIndex.Syringe", PioneeringArtifactModule.Load(user.localUser));
            Assert.True(run.Run.IsUnlockableUnlocked(rebirth));
        }
        finally
        {
            UnityEngine.Object.Destroy(rebirth);
        }
    }

    [Fact]
    public void PioneeringIsUnlockedThroughItsOwnAchievement()
    {
        // The achievement is looked up by its identifier; it must reward Pioneering's unlockable,
        // use its own class, point back at the artifact and show the artifact's selected small
        // icon.
        AchievementDef achievement = AchievementManager.GetAchievementDef(PioneeringArtifactAchievement.Identifier);
        UnlockableDef unlock = ArtifactRegistry.Pioneering.unlockableDef;
        Assert.Equal(unlock.cachedName, achievement.unlockableRewardIdentifier);
        Assert.Equal(typeof(PioneeringArtifactAchievement), achievement.type);
        Assert.Same(ArtifactRegistry.Pioneering, new PioneeringArtifactAchievement().artifactDef);
        Assert.Same(ArtifactRegistry.Pioneering.smallIconSelectedSprite, achievement.GetAchievedIcon());
        Assert.Equal("Artifact of Pioneering", Language.GetString(achievement.nameToken));
    }

    [Fact]
    public void PioneeringGivesNothingWhenOffWithTheModuleOffOrWithoutTheExpansion()
    {
        // One profile with a stored Syringe serves all three cases, and none of them may hand the
        // Syringe out.
        string profile = ProfileThatOfferedASyringe();
        // Case 0: Pioneering off; case 1: Pioneering on with the artifacts module off; case 2:
        // Pioneering on without the expansion.
        foreach (int @case in new[] { 0, 1, 2 })
        {
            // Both usings are scoped to the loop body, so each case's run and module switch are
            // disposed before the next case starts; a null module is simply not disposed.
            using var run = @case == 0 ? new ArtifactBRun() : new ArtifactBRun(ArtifactRegistry.Pioneering);
            using var module = @case == 1 ? ArtifactBRun.ArtifactsModuleOff() : null;
            NetworkUser user = Player(run, 5, profile);
            ArtifactBRun.Send(user, "Start");
            Assert.Equal(0, SyringesAtRunStart(run, user, expansion: @case != 2));
        }
    }
}
