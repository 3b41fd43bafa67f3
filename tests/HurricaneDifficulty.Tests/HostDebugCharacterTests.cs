/*
 * Tests drive the debug-character feature through a DuelHost with a guest and a host user. A lobby
 * request picks a body and a size, StartRun fixes that choice for the run, and spawning shows the
 * result. The client side is tested by writing a state message by hand and calling the registered
 * handler directly with server mode off. One test takes the active detour on
 * NetworkIdentity.AssignClientAuthority and calls it with a lambda as the method it forwards to.
 * The last test compares the command cube's interaction range for a tall chosen body with a
 * survivor's.
 */
using System;
using System.Linq;
using HurricaneDifficulty.Debugging;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class HostDebugCharacterTests
{
    /// <summary>
    /// Message type under which ReceiveState looks up the client handler in NetworkClient.handlers
    /// and calls it directly.
    /// </summary>
    private const short StateMessage = 19832;

    private static GameObject ClassicRun => DuelHost.Load<GameObject>("RoR2/Base/ClassicRun/ClassicRun.prefab");

    /// <summary>
    /// A PreGameController in the scene puts the test in the lobby, where Request changes the
    /// choice; the second test shows that requests made after StartRun change nothing.
    /// </summary>
    private static void Lobby() => new GameObject("PreGameController").AddComponent<PreGameController>();

    /// <summary>The bytes of the host's debug-character state: one body choice and one size for a user.</summary>
    private static void ReceiveState(NetworkUser user, string body, float size)
    {
        var writer = new NetworkWriter();
        // Two lists, each led by its count of 1: first a (netId, body name) pair, then a (netId,
        // size) pair; the handler reads them in this order.
        writer.Write(1);
        writer.Write(user.netId);
        writer.Write(body);
        writer.Write(1);
        writer.Write(user.netId);
        writer.Write(size);
        // The handler is called directly on a message wrapped around the written bytes, with no
        // connection involved, so an exception it throws reaches the caller, as the third test
        // expects.
        NetworkClient.handlers[StateMessage](new NetworkMessage { msgType = StateMessage, reader = new NetworkReader(writer.ToArray()) });
    }

    [Fact]
    public void LobbyChoiceOfAMonsterBodyAndSizeBecomesThePlayersBodyInTheRun()
    {
        using var host = new DuelHost();
        Lobby();
        // The request runs as the guest's client and must come before StartRun, because the run
        // keeps the lobby's choice from then on.
        host.AsClient(host.Guest, () => DebugCharacterModule.Request("ClayBossBody", 2f));
        host.StartRun(ClassicRun);

        CharacterBody body = DuelHost.Spawn(host.Guest);
        Assert.Equal("ClayBossBody(Clone)", body.name);
        // A monster body taken by a player must still act as one: equipment, interaction, a local
        // (not remote) interactor and camera params are all checked.
        Assert.True(body.GetComponent<EquipmentSlot>().enabled);
        Assert.True(body.GetComponent<InteractionDriver>().enabled);
        Assert.False(body.GetComponent<Interactor>().isRemoteOp);
        Assert.NotNull(body.GetComponent<CameraTargetParams>().cameraParams);
        // The radius is read before the scale controller starts, so the check below shows that
        // Start plus settling scaled it: with size 2, a radius r becomes 2r.
        float radius = body.radius;
        var scale = body.GetComponent<DebugBodyScaleController>();
        DuelHost.Send(scale, "Start");
        DuelHost.Settle(scale);
        Assert.Equal(2f, scale.Scale);
        Assert.Equal(radius * 2f, body.radius);

        // The host chose nothing and keeps the survivor body at its own size.
        CharacterBody survivor = DuelHost.Spawn(host.Host);
        Assert.Equal("CommandoBody(Clone)", survivor.name);
        Assert.Null(survivor.GetComponent<DebugBodyScaleController>());
    }

    [Fact]
    public void LobbyKeepsOnlyControllableBodiesAndValidSizesAndTheRunKeepsItsOwnCopy()
    {
        using var host = new DuelHost();
        Lobby();
        void Request(string name, float size) => host.AsClient(host.Guest, () => DebugCharacterModule.Request(name, size));

        // An unknown body name leaves the choice empty and the size at 1, the values that mean no
        // choice; the 50 in this request is not kept either.
        Request("NoSuchBody", 50f);
        Assert.Equal(("", 1f), (DebugCharacterModule.Choice(host.Guest), DebugCharacterModule.Size(host.Guest)));
        // A known body with size 0.5 is kept as given, so sizes below 1 are accepted.
        Request("ClayBossBody", 0.5f);
        Assert.Equal(("ClayBossBody", 0.5f), (DebugCharacterModule.Choice(host.Guest), DebugCharacterModule.Size(host.Guest)));
        // An empty name clears the choice, and the size goes back to 1.
        Request("", 1f);
        Assert.Equal(("", 1f), (DebugCharacterModule.Choice(host.Guest), DebugCharacterModule.Size(host.Guest)));
        // Last lobby request, so this is the choice the run takes.
        Request("VagrantBody", 3f);

        host.StartRun(ClassicRun);
        // After StartRun the request has no effect: choice and size still read VagrantBody and 3,
        // and the spawn uses them.
        Request("TitanBody", 4f);
        Assert.Equal(("VagrantBody", 3f), (DebugCharacterModule.Choice(host.Guest), DebugCharacterModule.Size(host.Guest)));
        CharacterBody body = DuelHost.Spawn(host.Guest);
        Assert.Equal("VagrantBody(Clone)", body.name);
        Assert.Equal(3f, DebugCharacterModule.RunSize(body));
    }

    [Fact]
    public void ClientTakesTheHostsStateMidRunAndRefusesAnInvalidSize()
    {
        using var host = new DuelHost();
        // No Lobby call here, so the run starts with nothing chosen for the guest.
        host.StartRun(ClassicRun);
        CharacterBody body = DuelHost.Spawn(host.Guest);
        try
        {
            // With the server flag off the module acts as a client and takes the host's state; the
            // finally block sets the flag back for the other tests.
            NetworkServer.active = false;
            // Mid-run, the received state sets the choice and also the run size of the already
            // spawned body, adding a scale controller to it.
            ReceiveState(host.Guest, "ClayBossBody", 3f);
            Assert.Equal("ClayBossBody", DebugCharacterModule.Choice(host.Guest));
            Assert.Equal(3f, DebugCharacterModule.RunSize(body));
            Assert.NotNull(body.GetComponent<DebugBodyScaleController>());

            // A size of 50 makes the handler throw, and nothing in that message is applied: the
            // body name stays ClayBossBody and the size stays 3, even though VagrantBody is a
            // valid body.
            Assert.Throws<InvalidOperationException>(() => ReceiveState(host.Guest, "VagrantBody", 50f));
            Assert.Equal(("ClayBossBody", 3f), (DebugCharacterModule.Choice(host.Guest), DebugCharacterModule.RunSize(body)));
        }
        finally
        {
            NetworkServer.active = true;
        }
    }

    [Fact]
    public void PlayerBodiesAcceptClientAuthorityTheirPrefabDidNotRequest()
    {
        using var host = new DuelHost();
        // The hook's delegate takes the method it forwards to as its first argument; the test
        // passes a lambda that calls AssignClientAuthority.
        var assign = (Func<Func<NetworkIdentity, NetworkConnection, bool>, NetworkIdentity, NetworkConnection, bool>)Hook.Active
            .Single(hook => hook.Source == typeof(NetworkIdentity).GetMethod("AssignClientAuthority")).Delegate;
        // Spawns a ClayBossBody whose localPlayerAuthority is cleared, so its prefab did not ask
        // for client authority; the two bodies differ only in isPlayerControlled.
        NetworkIdentity Body(bool player)
        {
            var body = Object.Instantiate(BodyCatalog.FindBodyPrefab("ClayBossBody"));
            body.SetActive(true);
            NetworkServer.Spawn(body);
            body.GetComponent<CharacterBody>().isPlayerControlled = player;
            var identity = body.GetComponent<NetworkIdentity>();
            identity.localPlayerAuthority = false;
            return identity;
        }
        NetworkIdentity player = Body(true), monster = Body(false);
        // For a player-controlled body the hook lets the assignment through, and the guest's
        // connection becomes the owner.
        Assert.True(assign((identity, connection) => identity.AssignClientAuthority(connection), player, host.Guest.connectionToClient));
        Assert.Same(host.Guest.connectionToClient, player.clientAuthorityOwner);
        // For a monster body the hook returns false and leaves localPlayerAuthority false.
        Assert.False(assign((identity, connection) => identity.AssignClientAuthority(connection), monster, host.Guest.connectionToClient));
        Assert.False(monster.localPlayerAuthority);
    }

    [Fact]
    public void ChosenTallBodyKeepsTheCommandMenuWithinItsReachWhileASurvivorLosesIt()
    {
        using var host = new DuelHost();
        Lobby();
        // Request is given no size here, so the size it uses is the one it falls back to.
        host.AsClient(host.Guest, () => DebugCharacterModule.Request("ClayBossBody"));
        host.StartRun(ClassicRun);
        CharacterBody clay = DuelHost.Spawn(host.Guest), commando = DuelHost.Spawn(host.Host);
        var cube = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/CommandCube"));
        cube.SetActive(true);
        var picker = cube.GetComponent<PickupPickerController>();
        var prompt = cube.GetComponent<NetworkUIPromptController>();

        // The Clay Dunestrider's eyes are 12 m above the cube in front of it; its reach is 15 m.
        clay.aimOriginTransform.localPosition = new Vector3(0f, 12f, 0f);
        clay.GetComponent<Interactor>().maxInteractionDistance = 15f;
        cube.transform.position = clay.transform.position + Vector3.forward;
        picker.OnInteractionBegin(clay.GetComponent<Interactor>());
        DuelHost.Send(picker, "FixedUpdate");
        // After one FixedUpdate the clay body's master still holds the prompt, although its eyes
        // are 12 m above the cube.
        Assert.Same(clay.master, prompt.currentParticipantMaster);
        // The picker's cutoff for this interactor comes out as 10.
        Assert.Equal(10f, picker.cutoffDistance);

        commando.GetComponent<Interactor>().maxInteractionDistance = 15f;
        // Commando stands 12 m behind the cube with the same 15 m reach, and it loses the prompt
        // on the next FixedUpdate.
        commando.transform.position = cube.transform.position + Vector3.back * 12f;
        picker.OnInteractionBegin(commando.GetComponent<Interactor>());
        DuelHost.Send(picker, "FixedUpdate");
        Assert.Null(prompt.currentParticipantMaster);
    }
}
