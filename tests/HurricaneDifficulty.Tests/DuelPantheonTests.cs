/*
 * Drives the Duel Pantheon game mode end to end with no real network traffic. DuelHost fakes a
 * server with two connected players, each with a spawned master, a network user and a client of
 * its own. It starts the mode's run, loads an arena and steps coroutines by hand through
 * reflection. The tests set the lobby's duel config, prepare the duel, send Ready from each
 * player's client and advance physics steps. They then check teams, levels, stats, the network
 * snapshot, the HUD label, the outcome and its game ending. DuelHost records the global state it
 * changes and puts it back on Dispose, so each test holds it in a using.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HurricaneDifficulty.DuelPantheon;
using HurricaneDifficulty.Pantheon;
using RoR2;
using RoR2.Navigation;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

/// <summary>
/// The engine's and the game's part for a duel: a host with two connected players (each with a
/// master, a body and a client of its own), the lobby's duel settings, the run of the Duel
/// Pantheon mode, an arena stage, and frames that let coroutines run on.
/// </summary>
internal sealed class DuelHost : IDisposable
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Engine internals reached by reflection so Settle can step an owner's coroutines by hand, one
    /// step per round, in place of frames.
    /// </summary>
    private static readonly FieldInfo CoroutinesField = typeof(MonoBehaviour).GetField("coroutines", Any);
    private static readonly MethodInfo StepMethod = typeof(Coroutine).GetMethod("Step", Any);

    private readonly bool serverWasActive = NetworkServer.active;
    private readonly NetworkManagerSystem previousManager = NetworkManagerSystem.singleton;
    private readonly float fixedDeltaTime = Time.fixedDeltaTime;
    /// <summary>
    /// The handler tables are copied, not referenced, so Restore can refill the live dictionaries
    /// from these copies after the test has registered its own handlers.
    /// </summary>
    private readonly Dictionary<short, NetworkMessageDelegate> serverHandlers = new(NetworkServer.handlers);
    private readonly Dictionary<short, NetworkMessageDelegate> clientHandlers = new(NetworkClient.handlers);
    /// <summary>
    /// Each Set call pushes the entry with its old value; Dispose replays the list in reverse, so
    /// an entry set twice ends at its first, pre-test value.
    /// </summary>
    private readonly List<(ConfigEntryBase entry, object value)> config = new();
    /// <summary>
    /// The roots that existed before the host was built; Dispose destroys only roots that are not
    /// in this set.
    /// </summary>
    private readonly HashSet<GameObject> before;
    /// <summary>
    /// The two lists are parallel: a player's server connection and its client share an index, and
    /// AsClient relies on this.
    /// </summary>
    private readonly List<NetworkConnection> connections = new();
    private readonly List<NetworkClient> clients = new();
    private readonly LocalUser localUser;

    internal readonly NetworkManagerSystem Manager;
    internal readonly NetworkUser Host, Guest;
    internal Run Run { get; private set; }
    internal DuelRunController Controller { get; private set; }

    internal DuelHost()
    {
        PluginHost.Load();
        // Taken before anything is created, the NetworkManager object included, so that object
        // counts as new and is destroyed on Dispose.
        before = new HashSet<GameObject>(Roots());
        NetworkServer.active = true;
        Manager = new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>();
        NetworkManagerSystem.singleton = Manager;
        // Host gets connection id 1 and Guest id 2; these ids also become their NetworkUserIds.
        Host = Player(1, "Host");
        Guest = Player(2, "Guest");
        // The single local user is tied to Host, so the host is the player this machine controls.
        localUser = new LocalUser { userProfile = new UserProfile(), currentNetworkUser = Host };
        Host.localUser = localUser;
        LocalUserManager.AddUser(localUser);
        Manager.OnStartServer();
        Manager.OnStartClient(clients[0]);
        new GameObject("TeamManager").AddComponent<TeamManager>();
    }

    private NetworkUser Player(int connectionId, string name)
    {
        // Two separate connection objects with the same id: one goes into the server's connection
        // list, the other belongs to this player's client.
        var connection = new NetworkConnection { connectionId = connectionId };
        NetworkServer.connections.Add(connection);
        connections.Add(connection);
        clients.Add(new NetworkClient { connection = new NetworkConnection { connectionId = connectionId } });
        // A Commando monster master prefab with a PlayerCharacterMasterController added serves as
        // the player's master.
        var masterObject = Object.Instantiate(Load<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab"));
        masterObject.AddComponent<PlayerCharacterMasterController>();
        masterObject.SetActive(true);
        NetworkServer.Spawn(masterObject);
        var userObject = new GameObject(name);
        userObject.AddComponent<NetworkIdentity>().connectionToClient = connection;
        var user = userObject.AddComponent<NetworkUser>();
        NetworkServer.Spawn(userObject);
        // The id is (connection id, 0); a test picks the boss by passing this id's string form as
        // the BossPlayer setting.
        user.id = new NetworkUserId((ulong)connectionId, 0);
        user.userName = name;
        user.masterObject = masterObject;
        // Links the two both ways: the user names its master object, and the master's controller
        // names its user.
        masterObject.GetComponent<PlayerCharacterMasterController>().networkUser = user;
        return user;
    }

    /// <summary>
    /// Blocks until the addressable asset has loaded, so callers get it at once.
    /// </summary>
    internal static T Load<T>(string address) where T : Object => Addressables.LoadAssetAsync<T>(address).WaitForCompletion();

    /// <summary>Sets a config entry as the lobby's Duel page does; the old value comes back at the end.</summary>
    internal void Set<T>(ConfigEntry<T> entry, T value)
    {
        config.Add((entry, entry.Value));
        entry.Value = value;
    }

    /// <summary>A body for the player's master, started as the game starts it on its first frame.</summary>
    internal static CharacterBody Spawn(NetworkUser user)
    {
        CharacterBody body = user.master.SpawnBody(Vector3.zero, Quaternion.identity);
        body.isPlayerControlled = true;
        return Start(body);
    }

    internal static CharacterBody Start(CharacterBody body)
    {
        // Fixed base stats make the multiplier checks exact; the boss body is started here too, so
        // every body in the tests starts from the same base.
        body.baseMaxHealth = 1000f;
        body.baseDamage = 10f;
        body.Start();
        return body;
    }

    /// <summary>The lobby launches the selected Duel Pantheon mode: its run starts and picks the arena.</summary>
    internal DuelRunController StartRun()
    {
        // Instantiates the Duel mode's prefab, found in the game mode catalog by the module's
        // prefab name.
        StartRun(GameModeCatalog.FindGameModePrefabComponent(DuelModule.PrefabName).gameObject);
        Controller = Run.GetComponent<DuelRunController>();
        // The controller's Start may return a coroutine; Send then starts it, and Settle drives it
        // later.
        Send(Controller, "Start");
        // The next stage is picked from an empty selection; the first test expects the result to
        // be the scene named by the Map setting.
        Run.PickNextStageScene(new WeightedSelection<SceneDef>());
        return Controller;
    }

    internal Run StartRun(GameObject mode)
    {
        var runObject = Object.Instantiate(mode);
        runObject.SetActive(true);
        Run = runObject.GetComponent<Run>();
        Send(Run, "Start");
        return Run;
    }

    /// <summary>
    /// The arena loads: a ground graph, the scene director (which populates the scene), then the
    /// stage start, which begins the duel's preparation up to its first frame.
    /// </summary>
    internal void EnterArena()
    {
        var graph = ScriptableObject.CreateInstance<NodeGraph>();
        // Five ground nodes: the origin, two points 4 units away on x and on z, and two far points
        // at 60 and 200 units on z.
        graph.nodes = new[] { Vector3.zero, new Vector3(4f, 0f, 0f), new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, 60f), new Vector3(0f, 0f, 200f) }
            .Select(position => new NodeGraph.Node { position = position }).ToArray();
        new GameObject("SceneInfo").AddComponent<SceneInfo>().groundNodes = graph;
        Send(new GameObject("Director").AddComponent<SceneDirector>(), "Start");
        var stage = new GameObject("Stage").AddComponent<Stage>();
        // The stage uses the scene StartRun picked, so the arena matches the run's next stage.
        stage.sceneDef = Run.nextStageScene;
        Send(stage, "Start");
    }

    /// <summary>A player presses Ready on the loadout panel; the request goes out on that player's own client.</summary>
    internal void Ready(NetworkUser user) => AsClient(user, () => PantheonLoadoutManager.RequestReady(true));

    /// <summary>Runs what the player does on the player's own client.</summary>
    internal void AsClient(NetworkUser user, Action action)
    {
        NetworkClient own = Manager.client;
        // The user's client is found by its server connection's position in connections, using the
        // parallel lists.
        Manager.client = clients[connections.IndexOf(user.connectionToClient)];
        // The finally puts the manager's own client back even if the action throws, so later
        // requests do not go out on the wrong client.
        try { action(); }
        finally { Manager.client = own; }
    }

    /// <summary>One physics step of the run, with the given step length.</summary>
    internal void Step(float seconds)
    {
        // Sets the global step length that the controller's FixedUpdate sees; Dispose restores the
        // original value.
        Time.fixedDeltaTime = seconds;
        Send(Controller, "FixedUpdate");
    }

    internal static void Send(MonoBehaviour target, string message)
    {
        object result = target.GetType().GetMethod(message, Any, null, Type.EmptyTypes, null).Invoke(target, null);
        // A message written as a coroutine returns an IEnumerator, which is started on the target
        // the way the engine would start it.
        if (result is IEnumerator routine) target.StartCoroutine(routine);
    }

    /// <summary>Lets frames pass until the owner's coroutines have run to their end.</summary>
    internal static void Settle(MonoBehaviour owner)
    {
        // At most 200 rounds. Each round steps every coroutine that is not yet done once, like one
        // frame. The loop returns as soon as none are live, and it throws after 200 rounds so a
        // duel that never finishes fails the test instead of hanging.
        for (int frame = 0; frame < 200; frame++)
        {
            // The list is read again each round so that coroutines started during a step are
            // picked up.
            var live = ((List<Coroutine>)CoroutinesField.GetValue(owner)).Where(coroutine => !coroutine.isDone).ToArray();
            if (live.Length == 0) return;
            foreach (Coroutine coroutine in live) StepMethod.Invoke(coroutine, null);
        }
        throw new InvalidOperationException("The coroutines did not finish.");
    }

    private static IEnumerable<GameObject> Roots() =>
        Object.FindObjectsOfType<GameObject>().Where(go => go.transform.parent == null);

    public void Dispose()
    {
        LocalUserManager.RemoveUser(localUser);
        // The list is copied with ToArray before destroying, so destroying does not change the
        // sequence being read.
        foreach (GameObject root in Roots().Where(root => !before.Contains(root)).ToArray()) Object.Destroy(root);
        // Every spawn point still listed is destroyed as well; the check skips ones whose objects
        // are already gone.
        foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList.ToArray()) if (point) Object.Destroy(point.gameObject);
        foreach (NetworkConnection connection in connections) NetworkServer.connections.Remove(connection);
        // BoxedValue lets entries of any type be set back from the stored object.
        foreach (var (entry, value) in Enumerable.Reverse(config)) entry.BoxedValue = value;
        // The handler tables are cleared and refilled rather than replaced, so the engine's own
        // dictionary instances lose any handlers added during the test.
        Restore(NetworkServer.handlers, serverHandlers);
        Restore(NetworkClient.handlers, clientHandlers);
        Manager.OnStopClient();
        NetworkManagerSystem.singleton = previousManager;
        NetworkServer.active = serverWasActive;
        Time.fixedDeltaTime = fixedDeltaTime;
    }

    private static void Restore(Dictionary<short, NetworkMessageDelegate> handlers, Dictionary<short, NetworkMessageDelegate> saved)
    {
        handlers.Clear();
        foreach (var pair in saved) handlers[pair.Key] = pair.Value;
    }
}

public class DuelPantheonTests
{
    /// <summary>
    /// Each setting gets its own value so it can be told apart in the snapshot checks: levels 7 and
    /// 30, points 12 and 3, multipliers 2.5, 1.5, 0.5 and 2, countdown 4, spawn distance 55. The
    /// draw tests pass an empty bossPlayer, and one of them expects the host to become the boss.
    /// </summary>
    private static void LobbySettings(DuelHost host, string bossPlayer, int timeLimitMinutes)
    {
        host.Set(DuelConfig.BossPlayer, bossPlayer); host.Set(DuelConfig.BossBody, "TitanBody"); host.Set(DuelConfig.Map, "itfrozenwall");
        host.Set(DuelConfig.ChallengerLevel, 7); host.Set(DuelConfig.BossLevel, 30);
        host.Set(DuelConfig.ChallengerPoints, 12); host.Set(DuelConfig.BossPoints, 3);
        host.Set(DuelConfig.BossHealth, 2.5f); host.Set(DuelConfig.BossDamage, 1.5f);
        host.Set(DuelConfig.ChallengerHealth, 0.5f); host.Set(DuelConfig.ChallengerDamage, 2f);
        host.Set(DuelConfig.Countdown, 4); host.Set(DuelConfig.TimeLimitMinutes, timeLimitMinutes); host.Set(DuelConfig.SpawnDistance, 55);
    }

    /// <summary>Both players are in the arena; the run prepares the duel up to the loadout rest.</summary>
    private static DuelRunController PrepareDuel(DuelHost host, NetworkUser boss)
    {
        // Both players get ordinary bodies first; after the run replaces the boss player's body,
        // that new body is started with the fixed base stats.
        DuelHost.Spawn(host.Host);
        DuelHost.Spawn(host.Guest);
        DuelRunController duel = host.StartRun();
        host.EnterArena();
        DuelHost.Start(boss.GetCurrentBody());
        // Runs the preparation coroutines to their end; the first test expects the duel to rest
        // for loadouts at that point.
        DuelHost.Settle(duel);
        return duel;
    }

    private static void Fight(DuelHost host, DuelRunController duel)
    {
        // Both players press Ready, each on their own client; Settle then runs what follows until
        // the controller's coroutines end.
        host.Ready(host.Host);
        host.Ready(host.Guest);
        DuelHost.Settle(duel);
    }

    [Fact]
    public void ChosenPlayerBecomesTheBossBodyAndTheChallengersWinWhenItFalls()
    {
        using var host = new DuelHost();
        // The guest's id string makes the guest the boss, with a 9-minute time limit.
        LobbySettings(host, host.Guest.id.ToString(), 9);
        DuelRunController duel = PrepareDuel(host, host.Guest);
        Assert.Same(DuelModule.Scene("itfrozenwall"), host.Run.nextStageScene);

        // The guest drives the Titan on the Monster team; each side has its level, points and multipliers.
        CharacterBody boss = host.Guest.GetCurrentBody(), challenger = host.Host.GetCurrentBody();
        Assert.Equal("TitanBody(Clone)", boss.name);
        Assert.Same(host.Guest.master, duel.BossMaster);
        Assert.Equal((TeamIndex.Monster, TeamIndex.Player), (boss.teamComponent.teamIndex, challenger.teamComponent.teamIndex));
        Assert.Equal((30u, 7u), (TeamManager.instance.GetTeamLevel(TeamIndex.Monster), TeamManager.instance.GetTeamLevel(TeamIndex.Player)));
        Assert.Equal((3, 12), (duel.Budget(host.Guest), duel.Budget(host.Host)));
        // With base health 1000 and base damage 10 from Start, the boss gets 2.5 × 1000 = 2500
        // health and 1.5 × 10 = 15 damage, and the challenger gets 0.5 × 1000 = 500 and 2 × 10 =
        // 20.
        Assert.Equal((2500f, 15f), (boss.maxHealth, boss.damage));
        Assert.Equal((500f, 20f), (challenger.maxHealth, challenger.damage));
        Assert.Equal(PantheonPhase.Resting, duel.Phase);

        // The snapshot message carried every setting and the chosen boss to the clients.
        DuelSettings sent = DuelNetwork.Settings;
        Assert.Equal((host.Guest.id.ToString(), "TitanBody", "itfrozenwall", 7, 30, 12, 3),
            (sent.BossPlayer, sent.BossBody, sent.Map, sent.ChallengerLevel, sent.BossLevel, sent.ChallengerPoints, sent.BossPoints));
        Assert.Equal((2.5f, 1.5f, 0.5f, 2f, 4, 9, 55),
            (sent.BossHealth, sent.BossDamage, sent.ChallengerHealth, sent.ChallengerDamage, sent.Countdown, sent.TimeLimitMinutes, sent.SpawnDistance));
        // The boss is sent as its master's network id, together with the current phase.
        Assert.Equal((host.Guest.master.netId, PantheonPhase.Resting), (DuelNetwork.BossMaster, DuelNetwork.Phase));

        // The HUD label shows the status; it stays hidden while the players rest.
        var hudObject = new GameObject("HUD");
        var container = new GameObject("MainContainer");
        container.transform.SetParent(hudObject.transform, false);
        // Adding HUD is what gives the object a DuelHud, which the next line fetches.
        hudObject.AddComponent<HUD>().mainContainer = container;
        DuelHud hud = hudObject.GetComponent<DuelHud>();
        DuelHost.Send(hud, "Start");
        DuelHost.Send(hud, "Update");
        var label = container.GetComponentInChildren<HGTextMeshProUGUI>();
        Assert.Equal(duel.Status, label.text);
        Assert.StartsWith("Boss：Guest", label.text);
        Assert.False(label.enabled);

        // Before the fight, hits are rejected and button presses do not reach the body.
        challenger.healthComponent.TakeDamage(new DamageInfo { damage = 100f });
        // While the duel rests, a 100-damage hit leaves the challenger at its full 500 health.
        Assert.Equal(500f, challenger.healthComponent.health);
        challenger.inputBank.skill1.PushState(true);
        DuelHost.Send(host.Host.master.playerCharacterMasterController, "Update");
        // The button was pushed down and the controller's Update ran, yet the body's input bank
        // still reads it as up.
        Assert.False(challenger.inputBank.skill1.down);

        host.Ready(host.Host);
        // One Ready is not enough: the phase stays Resting until both players are ready.
        Assert.Equal(PantheonPhase.Resting, duel.Phase);
        host.Ready(host.Guest);
        DuelHost.Settle(duel);
        Assert.Equal(PantheonPhase.Fighting, duel.Phase);
        host.Step(0.5f);
        DuelHost.Send(hud, "Update");
        Assert.True(label.enabled);
        // Half a second into the 9-minute fight the label is visible and shows one living
        // challenger and 540 (9 × 60) seconds left.
        Assert.EndsWith("挑战者存活：1\n剩余 540 秒", label.text);

        boss.healthComponent.Suicide();
        // After the boss dies, a single step ends the duel with the challengers' ending.
        host.Step(0.02f);
        Assert.Equal(PantheonPhase.Complete, duel.Phase);
        Assert.Same(DuelModule.GetEnding(DuelOutcome.Challengers), host.Run.gameOverEnding);
    }

    [Fact]
    public void HostBossFightEndsInADrawAtTheTimeLimit()
    {
        using var host = new DuelHost();
        LobbySettings(host, "", 1);
        DuelRunController duel = PrepareDuel(host, host.Host);
        Assert.Same(host.Host.master, duel.BossMaster);
        Fight(host, duel);

        // With a 1-minute limit, a 59-second step leaves the fight running, and the next 1-second
        // step reaches 60 seconds and ends it in a draw.
        host.Step(59f);
        Assert.Equal(PantheonPhase.Fighting, duel.Phase);
        host.Step(1f);
        Assert.Equal(PantheonPhase.Complete, duel.Phase);
        Assert.Same(DuelModule.GetEnding(DuelOutcome.Draw), host.Run.gameOverEnding);
    }

    [Fact]
    public void DuelIsADrawWhenAPlayerNeverReachesTheArena()
    {
        using var host = new DuelHost();
        LobbySettings(host, "", 9);
        // Only the host gets a body; the guest never spawns into the arena.
        DuelHost.Spawn(host.Host);
        DuelRunController duel = host.StartRun();
        host.EnterArena();
        float unscaled = Time.unscaledTime;
        try
        {
            // Unscaled time is moved 91 seconds ahead so a wait measured in unscaled time runs
            // out; finally restores it so later tests see the real clock.
            Time.unscaledTime = unscaled + 91f;
            DuelHost.Settle(duel);
        }
        finally
        {
            Time.unscaledTime = unscaled;
        }
        // The host still has its Commando body, so no boss body was made before the draw.
        Assert.Equal("CommandoBody(Clone)", host.Host.GetCurrentBody().name);
        Assert.Equal(PantheonPhase.Complete, duel.Phase);
        Assert.Same(DuelModule.GetEnding(DuelOutcome.Draw), host.Run.gameOverEnding);
    }

    [Fact]
    public void LobbyRefusesToLaunchWithoutTwoPlayersAndAControllableBoss()
    {
        using var host = new DuelHost();
        var lobby = new GameObject("PreGameController").AddComponent<PreGameController>();
        lobby.gameModeIndex = GameModeCatalog.FindGameModeIndex(DuelModule.PrefabName);
        host.Set(DuelConfig.BossBody, "NoSuchBody");
        // Three launch attempts: with an unknown boss body, with the guest's network user
        // inactive, and with both valid; only the last one launches.
        lobby.StartLaunch();
        Assert.False(lobby.launched);
        host.Set(DuelConfig.BossBody, "TitanBody");
        host.Guest.gameObject.SetActive(false);
        lobby.StartLaunch();
        Assert.False(lobby.launched);
        host.Guest.gameObject.SetActive(true);
        lobby.StartLaunch();
        Assert.True(lobby.launched);
    }

    [Fact]
    public void PlayersInADuelNeverReviveWhileOtherMastersKeepTheGamesRevive()
    {
        using var host = new DuelHost();
        // Takes the detour installed on TryReviveOnBodyDeath and calls its delegate directly,
        // passing an original that always returns true, so a false result means the hook itself
        // refused.
        var tryRevive = (Func<Func<CharacterMaster, CharacterBody, bool>, CharacterMaster, CharacterBody, bool>)MonoMod.RuntimeDetour.Hook.Active
            .Single(hook => hook.Source.Name == "TryReviveOnBodyDeath").Delegate;
        Func<CharacterMaster, CharacterBody, bool> revives = (master, body) => true;
        var monster = Object.Instantiate(DuelHost.Load<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab")).GetComponent<CharacterMaster>();
        Assert.True(tryRevive(revives, host.Guest.master, null));
        host.StartRun();
        // Once the duel run has started, the guest's master no longer revives, while a Beetle
        // monster master still gets the original's answer.
        Assert.False(tryRevive(revives, host.Guest.master, null));
        Assert.True(tryRevive(revives, monster, null));
    }

    [Fact]
    public void OutcomeDecidesTheEndingAndTimeOnlyEndsALiveFight()
    {
        Assert.Equal(DuelOutcome.None, DuelRules.Evaluate(true, 2, false));
        Assert.Equal(DuelOutcome.Draw, DuelRules.Evaluate(true, 2, true));
        Assert.Equal(DuelOutcome.Challengers, DuelRules.Evaluate(false, 1, true));
        Assert.Equal(DuelOutcome.Boss, DuelRules.Evaluate(true, 0, true));
        Assert.Equal(DuelOutcome.Draw, DuelRules.Evaluate(false, 0, false));

        PluginHost.Load();
        GameEndingDef[] endings = new[] { DuelOutcome.Challengers, DuelOutcome.Boss, DuelOutcome.Draw }.Select(DuelModule.GetEnding).ToArray();
        // The three endings are registered in the game's ending catalog under these names, and
        // None maps to the draw ending.
        Assert.Equal(new[] { "ResonatorsDuelChallengers", "ResonatorsDuelBoss", "ResonatorsDuelDraw" }, endings.Select(ending => ending.cachedName));
        Assert.All(endings, ending => Assert.Same(ending, GameEndingCatalog.GetGameEndingDef(GameEndingCatalog.FindGameEndingIndex(ending.cachedName))));
        Assert.Same(endings[2], DuelModule.GetEnding(DuelOutcome.None));

        // Above the game's level cap the stat hook adds the missing levels.
        Assert.Equal(51f, DuelRules.LevelAdjustment(150, TeamManager.naturalLevelCap));
    }
}
