/*
 * Tests the Chimera survivor, whose player spawns as a chosen base body using skills borrowed from
 * other bodies. Edits go through ChimeraNetwork.Edit, which checks them against ChimeraCatalog and
 * writes the "Chimera" config entries; SavedChimeraConfig snapshots those entries and restores
 * them. Once a run has started, edits are ignored. The last test sends the build over message
 * types 19841 and 19842, and Wire captures the bytes sent to a remote client and replays them into
 * the client's handlers.
 */
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class SurvivorChimeraTests
{
    /// <summary>
    /// Incremented before each use in Player, so every Chimera user made in the test process gets
    /// its own id.
    /// </summary>
    private static uint nextUser = 0x5C000;

    [Fact]
    public void ChimeraPlayerSpawnsOnItsBaseWithTheSkillsBorrowedInTheLobby()
    {
        using var config = new SavedChimeraConfig();
        ChimeraCatalog.Skill impact = Borrowed("ResonatorBodyResonantImpact");
        // The lobby page's choices: Commando as the base, Resonant Impact as the primary.
        ChimeraNetwork.Edit("CommandoBody");
        ChimeraNetwork.Edit(null, 0, impact.Key);
        using var scene = new SurvivorScene();
        scene.Run();
        CharacterMaster master = Player(scene, ChimeraModule.Survivor);
        CharacterBody body = SurvivorScene.Start(master.SpawnBody(Vector3.zero, Quaternion.identity));

        // The body comes from the base's prefab, the unset secondary keeps Commando's default, and
        // the portrait is the module's own.
        Assert.Equal("CommandoBody(Clone)", body.name);
        Assert.Same(impact.Def, body.skillLocator.primary.skillDef);
        Assert.Same(Commando(1), body.skillLocator.secondary.skillDef);
        Assert.Same(ChimeraModule.Portrait, body.portraitIcon);
    }

    [Fact]
    public void ChimeraConfigIsCheckedAgainstTheCatalogAndEditsAreDroppedWholeWhenInvalidOrDuringARun()
    {
        using var config = new SavedChimeraConfig();
        ChimeraCatalog.Skill impact = Borrowed("ResonatorBodyResonantImpact"), roam = Borrowed("ResonatorBodySoulRoam");
        // Writes raw values in Keys order: the base body, then skills 0 to 3. In Local, the
        // unknown body falls back to Commando and the unknown skill key is dropped to "", while
        // the valid primary stays.
        config.Set("NoSuchBody", "NoSuch|0|Skill", impact.Key, "", "");
        ChimeraSelection local = ChimeraNetwork.Local;
        Assert.Equal("CommandoBody", local.Body);
        Assert.Equal(new[] { "", impact.Key, "", "" }, local.Skills);

        // An edit carrying an invalid skill key is refused whole, so even its valid body change is
        // not saved.
        ChimeraNetwork.Edit("HuntressBody", 2, "NoSuch|2|Skill");
        Assert.Equal("NoSuchBody", config.Get(0));
        ChimeraNetwork.Edit("HuntressBody", 2, roam.Key);
        // A valid edit saves the body and slot 2 together and keeps the earlier primary.
        Assert.Equal(new[] { "HuntressBody", "", impact.Key, roam.Key, "" }, Enumerable.Range(0, 5).Select(config.Get));

        using var scene = new SurvivorScene();
        scene.Run();
        // During a run, edits leave the saved config unchanged.
        ChimeraNetwork.Edit("CommandoBody");
        Assert.Equal("HuntressBody", config.Get(0));
        // The saved build applies only to a player whose survivor is Chimera.
        CharacterMaster other = Player(scene, SurvivorCatalog.allSurvivorDefs.Single(d => d.cachedName == "Huntress"));
        CharacterBody body = SurvivorScene.Start(other.SpawnBody(Vector3.zero, Quaternion.identity));
        // A player who picked Huntress has no active Chimera build, so its skills stay its own.
        Assert.False(ChimeraNetwork.ForMaster(other).Active);
        Assert.NotSame(impact.Def, body.skillLocator.secondary.skillDef);
    }

    [Fact]
    public void ChimeraSkillThatFailsOnItsBaseFallsBackToTheBaseSkillForTheRestOfTheRun()
    {
        using var config = new SavedChimeraConfig();
        ChimeraCatalog.Skill impact = Borrowed("ResonatorBodyResonantImpact"), fists = Borrowed("ResonatorsEchoUncertainFists");
        ChimeraNetwork.Edit("CommandoBody");
        ChimeraNetwork.Edit(null, 0, impact.Key);
        ChimeraNetwork.Edit(null, 1, fists.Key);
        using var scene = new SurvivorScene();
        scene.Run();
        CharacterMaster master = Player(scene, ChimeraModule.Survivor);
        CharacterBody body = SurvivorScene.Start(master.SpawnBody(Vector3.zero, Quaternion.identity));
        GenericSkill secondary = body.skillLocator.secondary;
        Assert.Same(fists.Def, secondary.skillDef);

        // A base without the motor that the Fists' charge slows cannot run the borrowed skill.
        Object.DestroyImmediate(body.characterMotor);
        // Holding skill2 makes Use fire the secondary.
        body.inputBank.skill2.down = true;
        // Use must report Idle, with the machine back in its main state, meaning the borrowed
        // skill did not run.
        Assert.IsType<EntityStates.Idle>(scene.Use(secondary));
        Assert.True(secondary.stateMachine.IsInMainState());
        // Only the failing slot falls back to Commando's default; the borrowed primary stays, and
        // the master's selection records the failure in DisabledSlots.
        Assert.Same(Commando(1), secondary.skillDef);
        Assert.Same(impact.Def, body.skillLocator.primary.skillDef);
        Assert.Equal(2, ChimeraNetwork.ForMaster(master).DisabledSlots);
        // Configuring the body again keeps the fallback.
        ChimeraModule.Configure(body);
        Assert.Same(Commando(1), secondary.skillDef);
    }

    [Fact]
    public void ChimeraBuildTravelsFromTheLobbyToTheHostAndFromTheHostToClientsThroughItsMessages()
    {
        using var config = new SavedChimeraConfig();
        ChimeraCatalog.Skill beam = Borrowed("ResonatorBodySoulBeam");
        using var scene = new SurvivorScene();
        // The previous singleton is saved so finally can restore it.
        var manager = scene.Add(new GameObject("NetworkManager")).AddComponent<RoR2.Networking.NetworkManagerSystem>();
        RoR2.Networking.NetworkManagerSystem previousManager = RoR2.Networking.NetworkManagerSystem.singleton;
        // Connection 0 belongs to the host's own client and the Wire to a remote one. Both are
        // added to the server's list, so broadcasts reach them.
        var toHostClient = new NetworkConnection { connectionId = 0 };
        var toRemoteClient = new Wire { connectionId = 1 };
        NetworkServer.connections.Add(toHostClient);
        NetworkServer.connections.Add(toRemoteClient);
        GameObject lobby = scene.Add(new GameObject("PreGame"));
        lobby.AddComponent<PreGameController>();
        CharacterMaster master = Player(scene, ChimeraModule.Survivor);
        NetworkUser user = master.playerCharacterMasterController.networkUser;
        user.GetComponent<NetworkIdentity>().connectionToClient = toHostClient;
        LocalUserManager.AddUser(user.localUser);
        try
        {
            RoR2.Networking.NetworkManagerSystem.singleton = manager;
            manager.OnStartServer();
            manager.OnStartClient(new NetworkClient { connection = new NetworkConnection { connectionId = 0 } });

            // The host's choices on the lobby page go to its server (19841), which tells every client (19842).
            ChimeraNetwork.Edit("HuntressBody");
            ChimeraNetwork.Edit(null, 3, beam.Key);
            // Each of the two lobby edits is broadcast to the remote client once.
            Assert.Equal(2, toRemoteClient.Sent.Count(m => m.type == 19842));
            // The run freezes the build and sends it once more.
            Object.DestroyImmediate(lobby);
            SurvivorScene.Send(scene.Run(), "Start");
            Assert.Equal(3, toRemoteClient.Sent.Count(m => m.type == 19842));

            // A remote client holds none of the host's tables; the player's body it has builds
            // the borrowed special when the run's message arrives.
            manager.OnStopServer();
            NetworkServer.active = false;
            master.bodyPrefab = BodyCatalog.FindBodyPrefab("HuntressBody");
            CharacterBody body = SurvivorScene.Start(master.SpawnBody(Vector3.zero, Quaternion.identity));
            Assert.NotSame(beam.Def, body.skillLocator.special.skillDef);
            // Replays the last broadcast into the client handler, which swaps in the borrowed
            // special on the existing body.
            toRemoteClient.Receive(toRemoteClient.Sent.Last(m => m.type == 19842));
            Assert.Same(beam.Def, body.skillLocator.special.skillDef);
        }
        finally
        {
            // Stops the server and client and removes the user and both connections in finally, so
            // a failed assert leaves no global network state behind.
            manager.OnStopServer();
            manager.OnStopClient();
            LocalUserManager.RemoveUser(user.localUser);
            NetworkServer.connections.Remove(toHostClient);
            NetworkServer.connections.Remove(toRemoteClient);
            RoR2.Networking.NetworkManagerSystem.singleton = previousManager;
        }
    }

    // ---- local helpers ----

    // The server's connection to a remote client: what is sent goes onto the wire as bytes, and
    // arrives on that client when it receives them.
    private sealed class Wire : NetworkConnection
    {
        /// <summary>
        /// Records each send as its message type and serialized bytes, in order.
        /// </summary>
        internal readonly System.Collections.Generic.List<(short type, byte[] bytes)> Sent = new();

        /// <summary>
        /// Always returns true, and nothing leaves the process.
        /// </summary>
        public override bool Send(short msgType, MessageBase msg)
        {
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            Sent.Add((msgType, writer.ToArray()));
            return true;
        }

        /// <summary>
        /// Calls the client handler registered for that type with a reader over the bytes; it
        /// throws if no handler is registered.
        /// </summary>
        internal void Receive((short type, byte[] bytes) message) =>
            NetworkClient.handlers[message.type](new NetworkMessage { msgType = message.type, conn = this, reader = new NetworkReader(message.bytes) });
    }

    /// <summary>
    /// Single throws unless exactly one catalog skill has that name.
    /// </summary>
    private static ChimeraCatalog.Skill Borrowed(string skillName) => ChimeraCatalog.Skills.Single(s => s.Def.name == skillName);

    /// <summary>
    /// Returns the default skill of Commando's slot, which is what the tests expect after a
    /// fallback or an unset slot.
    /// </summary>
    private static RoR2.Skills.SkillDef Commando(int slot) =>
        ChimeraCatalog.GetSlot(BodyCatalog.FindBodyPrefab("CommandoBody").GetComponent<SkillLocator>(), slot).skillFamily.defaultSkillDef;

    // The player of this machine, who picked the given survivor, and its master, whose body prefab
    // is that survivor's.
    private static CharacterMaster Player(SurvivorScene scene, SurvivorDef survivor)
    {
        // The user's profile prefers the given survivor, and the master's body prefab is that
        // survivor's.
        GameObject userObject = scene.Add(new GameObject("ChimeraUser"));
        userObject.AddComponent<NetworkIdentity>();
        NetworkServer.Spawn(userObject);
        var user = userObject.AddComponent<NetworkUser>();
        user.id = new NetworkUserId(++nextUser, 0);
        var profile = new UserProfile();
        profile.SetSurvivorPreference(survivor);
        user.localUser = new LocalUser { userProfile = profile, currentNetworkUser = user };
        var masterObject = new GameObject("ChimeraPlayerMaster");
        masterObject.AddComponent<NetworkIdentity>();
        var master = masterObject.AddComponent<CharacterMaster>();
        masterObject.AddComponent<Inventory>();
        master.bodyPrefab = survivor.bodyPrefab;
        masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
        user.masterObject = masterObject;
        return master;
    }

    // The Chimera config entries as they were before the test.
    private sealed class SavedChimeraConfig : System.IDisposable
    {
        /// <summary>
        /// The order here is the index used by Get and Set: 0 is the base body, and 1 to 4 are
        /// skill slots 0 to 3.
        /// </summary>
        private static readonly string[] Keys = { "BaseBody", "Skill0", "Skill1", "Skill2", "Skill3" };
        private readonly ConfigFile file = PluginHost.Load().Config;
        private readonly string[] values;

        /// <summary>
        /// Snapshots all five values at construction; Dispose writes them back.
        /// </summary>
        internal SavedChimeraConfig() => values = Keys.Select(key => Entry(key).Value).ToArray();

        /// <summary>
        /// Bind returns the existing entry once one is bound, so the "" default applies only the
        /// first time.
        /// </summary>
        private ConfigEntry<string> Entry(string key) => file.Bind("Chimera", key, "");

        internal string Get(int i) => Entry(Keys[i]).Value;

        internal void Set(params string[] values)
        {
            // Needs at least five values; fewer throws IndexOutOfRangeException.
            for (int i = 0; i < Keys.Length; i++) Entry(Keys[i]).Value = values[i];
        }

        public void Dispose() => Set(values);
    }
}
