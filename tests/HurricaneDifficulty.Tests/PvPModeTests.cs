/*
 * Defines PvPWorld, the fixture that every PvP test uses, and tests the mode's core. That core
 * covers its game-mode prefab and endings, the module switch, the team registry and lobby team
 * choice, dealing players to teams, scoring and ending in each match mode, and the console
 * commands. PvPWorld records each change it makes as an undo step: objects through Keep, and
 * config values, local users, connections and network handlers through their own helpers. Dispose
 * first stops the coroutines started during the test, then replays the undo steps newest first.
 * With no engine loop, Message, Routines, Finish and Printed reach Unity messages, coroutine steps
 * and console output through reflection and redirection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using PvPMode.Config;
using PvPMode.Match;
using PvPMode.Teams;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

/// <summary>
/// A host lobby or run for one PvP test; Dispose destroys what it made and puts back the config
/// values, handlers and server flag it changed.
/// </summary>
internal sealed class PvPWorld : IDisposable
{
    /// <summary>
    /// Matches every member, whether static or instance, public or not, for the reflection helpers.
    /// </summary>
    internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly List<Object> made = new();
    private readonly List<Action> undo = new();
    /// <summary>
    /// Captured at construction, so Dispose can restore the server flag the constructor turns on.
    /// </summary>
    private readonly bool serverWas = NetworkServer.active;
    /// <summary>
    /// Holds the plugin's coroutines that were already running when the world was made; Dispose
    /// stops only the ones not in this set.
    /// </summary>
    private readonly HashSet<Coroutine> routinesBefore;
    /// <summary>
    /// Static and increased for every user and connection, so ids stay distinct across all worlds
    /// in a test process. Connections take the same counter cast to int.
    /// </summary>
    private static ulong nextId = 100;
    /// <summary>
    /// Set by StartRun; Dispose destroys its game object.
    /// </summary>
    internal Run Run;

    internal PvPWorld()
    {
        // Loads the plugin before the snapshot, so Routines has an instance to read.
        PluginHost.Load();
        // An empty name matches every routine, because Contains("") is always true.
        routinesBefore = new HashSet<Coroutine>(Routines(""));
        NetworkServer.active = true;
        Chat.Clear();
    }

    internal static ConfigFile Config => PluginHost.Load().Config;
    internal static string ChatText => string.Join("\n", Chat.readOnlyLog);

    /// <summary>
    /// Returns its argument so that making and registering an object fit in one expression.
    /// </summary>
    internal T Keep<T>(T thing) where T : Object { made.Add(thing); return thing; }

    internal void OnUndo(Action action) => undo.Add(action);

    /// <summary>
    /// Captures the old value before writing. Undo steps run newest first, so setting one entry
    /// twice still ends on the value it had before the first Set.
    /// </summary>
    internal void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    /// <summary>
    /// Bind returns the existing entry when one is already bound; the default true matters only on
    /// the first bind.
    /// </summary>
    internal void SetModule(bool pvp) => Set(Config.Bind("Modules", "PvP", true), pvp);

    /// <summary>The engine's call of a Unity message (Start, Update...).</summary>
    internal static object Message(object target, string name) =>
        target.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == 0).Invoke(target, null);

    /// <summary>
    /// Makes a networked user with a fresh id. Only a local user also gets a LocalUser, which is
    /// added to LocalUserManager and removed on undo.
    /// </summary>
    internal NetworkUser User(string name, bool local = false)
    {
        var userObject = Keep(new GameObject(name));
        userObject.AddComponent<NetworkIdentity>();
        var user = userObject.AddComponent<NetworkUser>();
        user.userName = name;
        user.id = new NetworkUserId(nextId++, 0);
        if (!local) return user;
        user.localUser = new LocalUser { currentNetworkUser = user };
        LocalUserManager.AddUser(user.localUser);
        undo.Add(() => LocalUserManager.RemoveUser(user.localUser));
        return user;
    }

    /// <summary>The server's connection to the client the user plays on.</summary>
    internal NetworkConnection Remote(NetworkUser user)
    {
        // The connection joins the server's list and becomes the user's connectionToClient, so
        // sends aimed at this user land on it; undo removes it again.
        var connection = new NetworkConnection { connectionId = (int)nextId++ };
        NetworkServer.connections.Add(connection);
        undo.Add(() => NetworkServer.connections.Remove(connection));
        user.GetComponent<NetworkIdentity>().connectionToClient = connection;
        return connection;
    }

    /// <summary>The game starts its server and a client: the modules register their handlers.</summary>
    internal void StartClient()
    {
        // Copies both handler tables before the start events add to them; undo replaces each
        // table's contents with its copy.
        var client = new Dictionary<short, NetworkMessageDelegate>(NetworkClient.handlers);
        var server = new Dictionary<short, NetworkMessageDelegate>(NetworkServer.handlers);
        undo.Add(() =>
        {
            NetworkClient.handlers.Clear();
            foreach (var pair in client) NetworkClient.handlers[pair.Key] = pair.Value;
            NetworkServer.handlers.Clear();
            foreach (var pair in server) NetworkServer.handlers[pair.Key] = pair.Value;
        });
        Raise("onStartServerGlobal");
        Raise("onStartClientGlobal", new NetworkClient());
    }

    /// <summary>
    /// Reads a static delegate field off NetworkManagerSystem and invokes it with the arguments.
    /// When nothing subscribes, the field is null and nothing happens.
    /// </summary>
    private static void Raise(string name, params object[] args) =>
        ((Delegate)typeof(RoR2.Networking.NetworkManagerSystem).GetField(name, Any).GetValue(null))?.DynamicInvoke(args);

    /// <summary>A player's master linked to its user, with a body prefab to spawn.</summary>
    internal CharacterMaster Player(NetworkUser user)
    {
        // Makes a master linked to its user through PlayerCharacterMasterController and spawns it
        // on the server, so it gets a network identity before a body is asked for.
        var gameObject = Keep(new GameObject(user.userName + "Master"));
        gameObject.AddComponent<NetworkIdentity>();
        var master = gameObject.AddComponent<CharacterMaster>();
        gameObject.AddComponent<Inventory>();
        gameObject.AddComponent<PlayerCharacterMasterController>().LinkToNetworkUserServer(user);
        NetworkServer.Spawn(gameObject);
        master.bodyPrefab = BodyPrefab(true);
        return master;
    }

    internal GameObject BodyPrefab(bool player)
    {
        // Makes a minimal body prefab with 100 base health plus health, team, stun-on-hurt and
        // camera parts. It is kept inactive, so its components do not start while it is a
        // template.
        var prefab = Keep(new GameObject("TestBody"));
        prefab.SetActive(false);
        var body = prefab.AddComponent<CharacterBody>();
        body.baseMaxHealth = 100f;
        body.isPlayerControlled = player;
        prefab.AddComponent<HealthComponent>();
        prefab.AddComponent<TeamComponent>();
        prefab.AddComponent<SetStateOnHurt>();
        prefab.AddComponent<CameraTargetParams>().cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
        return prefab;
    }

    /// <summary>Spawns the master's body and runs its first frame.</summary>
    internal CharacterBody Spawn(CharacterMaster master)
    {
        var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
        Keep(body.gameObject);
        // Start is called by hand because no frame loop runs.
        body.Start();
        return body;
    }

    internal static GameObject PvPPrefab => GameModeCatalog.FindGameModePrefabComponent(PvPMode.Plugin.GameModePrefabName).gameObject;

    internal Run StartRun(bool pvp = true)
    {
        // A PvP run is a copy of the registered PvP game-mode prefab; otherwise a bare object
        // receives a plain Run component.
        var runObject = pvp ? Object.Instantiate(PvPPrefab) : new GameObject("ClassicRun");
        runObject.SetActive(false);
        // The Run is looked up or added while the object is inactive, and Start is then called
        // directly.
        Run = runObject.GetComponent<Run>() ?? runObject.AddComponent<Run>();
        runObject.SetActive(true);
        Message(Run, "Start");
        return Run;
    }

    internal PreGameController Lobby()
    {
        // Leaves the lobby set to the PvP game mode, which the module-off test relies on.
        var lobby = Keep(new GameObject("PreGame")).AddComponent<PreGameController>();
        lobby.gameModeIndex = GameModeCatalog.FindGameModeIndex(PvPMode.Plugin.GameModePrefabName);
        return lobby;
    }

    /// <summary>
    /// 10000 damage is enough to kill a 100-health test body. A null attacker gives damage from no
    /// one.
    /// </summary>
    internal static void Kill(CharacterBody victim, CharacterBody attacker) =>
        victim.healthComponent.TakeDamage(new DamageInfo { damage = 10000f, attacker = attacker ? attacker.gameObject : null });

    /// <summary>The plugin's running coroutines of that name.</summary>
    internal static Coroutine[] Routines(string name) =>
        ((IList)typeof(MonoBehaviour).GetField("coroutines", Any).GetValue(PluginHost.Load())).Cast<Coroutine>()
            .Where(c => typeof(Coroutine).GetField("routine", Any).GetValue(c).GetType().Name.Contains(name)).ToArray();

    /// <summary>Lets the plugin's coroutines of that name run on past their waits, as frames would.</summary>
    internal static void Finish(string name)
    {
        // Each pass steps every matching coroutine once, until none of that name remain or 1000
        // passes have run. This moves the routines past their waits and nested yields without real
        // time passing.
        for (int i = 0; i < 1000 && Routines(name).Length > 0; i++)
            foreach (var coroutine in Routines(name)) typeof(Coroutine).GetMethod("Step", Any).Invoke(coroutine, null);
    }

    /// <summary>What the plugin printed while the action ran.</summary>
    internal static string Printed(Action action)
    {
        // Swaps Console.Out for a writer and restores it in finally, even if the action throws.
        var console = System.Console.Out;
        var captured = new StringWriter();
        System.Console.SetOut(captured);
        try { action(); }
        finally { System.Console.SetOut(console); }
        return captured.ToString();
    }

    public void Dispose()
    {
        // Stops new coroutines first, so none run while the world is being torn down.
        foreach (var routine in Routines("").Except(routinesBefore)) PluginHost.Load().StopCoroutine(routine);
        if (Run) Object.Destroy(Run.gameObject);
        // Undo steps run newest first, so later changes come off before the ones they were built
        // on.
        for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        Raise("onStopClientGlobal");
        // Destroys kept objects in reverse order and skips any already destroyed.
        for (int i = made.Count - 1; i >= 0; i--) if (made[i]) Object.Destroy(made[i]);
        NetworkServer.active = serverWas;
        Chat.Clear();
    }
}

public class PvPModeTests
{
    [Fact]
    public void PvPModeIsAMarkedClassicRunCloneWithItsOwnEndingAndNeedsTheModuleOn()
    {
        // The prefab carries the mode marker, a DirectorCore and a Run whose name resolves to "PvP
        // Mode", and starting it makes the mode active.
        using (var world = new PvPWorld())
        {
            var prefab = PvPWorld.PvPPrefab;
            Assert.NotNull(prefab.GetComponent<PvPMode.PvPModeRunMarker>());
            Assert.NotNull(prefab.GetComponent<DirectorCore>());
            Assert.Equal("PvP Mode", Language.GetString(prefab.GetComponent<Run>().nameToken));
            world.StartRun();
            Assert.True(PvPMode.Plugin.IsPvPModeActive);
            // The ending borrows the vanilla template's game-over state each time it is asked for.
            var template = RoR2Content.GameEndings.PrismaticTrialEnding;
            var state = template.gameOverControllerState;
            world.OnUndo(() => template.gameOverControllerState = state);
            // Swaps the template's game-over state for Idle; OnUndo puts the original back when
            // the world is disposed.
            template.gameOverControllerState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
            var ending = PvPMode.Plugin.GetMatchEnding();
            // The match ending is found in GameEndingCatalog under its own name and counts as a
            // win, while the loss ending is the game's StandardLoss.
            Assert.Same(ending, GameEndingCatalog.GetGameEndingDef(GameEndingCatalog.FindGameEndingIndex("PritaNorPvPMatchEnding")));
            Assert.True(ending.isWin);
            Assert.Equal(typeof(EntityStates.Idle), ending.gameOverControllerState.stateType);
            Assert.Same(RoR2Content.GameEndings.StandardLoss, PvPMode.Plugin.GetLossEnding());
        }
        using (var world = new PvPWorld())
        {
            // A plain run leaves the mode inactive.
            world.StartRun(pvp: false);
            Assert.False(PvPMode.Plugin.IsPvPModeActive);
        }
        using (var world = new PvPWorld())
        {
            // With the module off, starting a lobby set to PvP rewrites both the lobby's mode
            // index and the gamemode console value to ClassicRun.
            world.SetModule(false);
            // A lobby left on the PvP mode starts the game's ClassicRun instead.
            RoR2.Console.instance.SubmitCmd(null, "gamemode " + PvPMode.Plugin.GameModePrefabName);
            PreGameController lobby = world.Lobby();
            lobby.StartRun();
            Assert.Equal(GameModeCatalog.FindGameModeIndex("ClassicRun"), lobby.gameModeIndex);
            Assert.Equal("ClassicRun", PreGameController.GameModeConVar.instance.GetString());
            world.StartRun();
            // The switch is frozen at the run's start.
            world.SetModule(true);
            // The run started while the module was off, so turning the module on afterwards does
            // not activate the mode.
            Assert.False(PvPMode.Plugin.IsPvPModeActive);
        }
    }

    [Fact]
    public void PlayersGetFreeTeamsAndALobbyTeamChoiceSentAsChatIsHonoured()
    {
        using var world = new PvPWorld();
        // The registry holds MaxPvPTeams teams, each mapped to its own TeamIndex above Void. Team
        // names count from 1, so index 2 is "PvP Team 3".
        Assert.Equal(PvPConfig.MaxPvPTeams.Value, PvPTeamRegistry.Count);
        var indices = Enumerable.Range(0, PvPTeamRegistry.Count).Select(PvPTeamRegistry.GetTeamIndex).ToArray();
        Assert.Equal(indices.Length, indices.Distinct().Count(index => index > TeamIndex.Void));
        Assert.Equal("PvP Team 3", Language.GetString(TeamCatalog.GetTeamDef(indices[2]).nameToken));

        world.Lobby();
        var users = new[] { world.User("A"), world.User("B"), world.User("C") };
        // B's team choice goes in through a chat message that is consumed, so nothing reaches the
        // chat log.
        RoR2.Console.instance.SubmitCmd(users[1], "say \"PRITANOR_PVP_TEAM:0\"");
        Assert.Empty(Chat.readOnlyLog);
        var masters = users.Select(world.Player).ToArray();
        world.StartRun();
        // A and C take the free teams in id order, passing over the team B chose.
        Assert.Equal(new[] { indices[1], indices[0], indices[2] }, masters.Select(m => m.teamIndex));
        // A spawned body takes its master's team.
        Assert.Equal(indices[1], world.Spawn(masters[0]).teamComponent.teamIndex);
    }

    [Fact]
    public void TeamModeDealsPlayersRoundTheConfiguredTeamsAndBadLobbyChoicesAreRefused()
    {
        using var world = new PvPWorld();
        // The assignment value "team" is accepted in lower case.
        world.Set(PvPConfig.AssignmentMode, "team");
        world.Set(PvPConfig.TeamCount, 2);
        world.Lobby();
        var users = new[] { world.User("A"), world.User("B"), world.User("C") };
        string printed = PvPWorld.Printed(() =>
        {
            // Both an out-of-range team and a non-number are refused with a printed notice, and no
            // selection is stored for A.
            RoR2.Console.instance.SubmitCmd(users[0], "say \"PRITANOR_PVP_TEAM:99\"");
            RoR2.Console.instance.SubmitCmd(users[0], "say \"PRITANOR_PVP_TEAM:x\"");
        });
        Assert.Contains("Rejected an invalid PvP lobby team selection message.", printed);
        Assert.False(PvPTeamManager.TryGetLobbySelection(users[0], out _));
        // Ordinary chat still passes through unchanged.
        RoR2.Console.instance.SubmitCmd(users[0], "say hello");
        Assert.Equal(new[] { "hello" }, Chat.readOnlyLog);

        var masters = users.Select(world.Player).ToArray();
        world.StartRun();
        // Players are dealt team ids 0, 1, 0 in turn; a master outside every PvP team would read
        // -1 here.
        Assert.Equal(new[] { 0, 1, 0 }, masters.Select(m => PvPTeamRegistry.TryGetPvPTeamId(m.teamIndex, out int id) ? id : -1));
        var minion = world.Keep(new GameObject("Minion")).AddComponent<CharacterMaster>();
        // A minion's team follows its owner's, so C's minion is on team 0.
        minion.gameObject.AddComponent<MinionOwnership>().SetOwner(masters[2]);
        Assert.True(PvPTeamManager.TryGetTeamId(minion, out int minionTeam) && minionTeam == 0);
    }

    [Fact]
    public void LimitedLivesEndsWithTheLastTeamStandingAfterTheReviveWindow()
    {
        using var world = new PvPWorld();
        world.Set(PvPConfig.MatchMode, "LimitedLives");
        world.Set(PvPConfig.LivesPerPlayer, 2);
        var a = world.Player(world.User("A"));
        var b = world.Player(world.User("B"));
        world.StartRun();
        // The start announcement names the configured lives per player.
        Assert.Contains("Limited-lives match started: 2 lives per player.", PvPWorld.ChatText);

        // A kills B, so B loses one of its two lives and A's team, PvP Team 1, scores.
        PvPWorld.Kill(world.Spawn(b), world.Spawn(a));
        Assert.Contains("B has 1 lives remaining.", PvPWorld.ChatText);
        Assert.Contains("PvP Team 1 now has 1 kills.", PvPWorld.ChatText);
        // B's second death leaves no lives. The match does not end at once but waits for the
        // revive-window routine.
        PvPWorld.Kill(world.Spawn(b), a.GetBody());
        Assert.False(PvPMatchManager.IsEndingTriggered);
        // When the revive window ends, the last team standing is announced, and the next routine
        // sets the run's game-over ending.
        PvPWorld.Finish("EvaluateLimitedLivesAfterReviveWindow");
        Assert.Contains("PvP Team 1 wins the PvP match!", PvPWorld.ChatText);
        PvPWorld.Finish("FinishMatchAfterAnnouncement");
        Assert.Same(PvPMode.Plugin.GetMatchEnding(), world.Run.gameOverEnding);
    }

    [Fact]
    public void KillsScoreOnlyAgainstAnotherTeamAndAnUnlimitedMatchNeverEnds()
    {
        using var world = new PvPWorld();
        // The match mode "unlimited" is accepted in lower case.
        world.Set(PvPConfig.MatchMode, "unlimited");
        world.Set(PvPConfig.AssignmentMode, "Team");
        world.Set(PvPConfig.TeamCount, 2);
        var masters = new[] { "A", "B", "C" }.Select(name => world.Player(world.User(name))).ToArray();
        world.StartRun();
        Assert.Contains("Unlimited PvP match started.", PvPWorld.ChatText);
        var bodies = masters.Select(world.Spawn).ToArray();
        // A and C share team 0 and friendly fire is off.
        PvPWorld.Kill(bodies[2], bodies[0]);
        Assert.True(bodies[2].healthComponent.alive);
        // A death with no attacker scores for no team.
        PvPWorld.Kill(bodies[1], null);
        PvPWorld.Kill(bodies[0], bodies[1]);
        // Team 0 has no kills, because the friendly kill was blocked and the other death had no
        // attacker; team 1 scored when B killed A.
        Assert.Equal((0, 1), (PvPMatchManager.GetTeamKills(0), PvPMatchManager.GetTeamKills(1)));
        Assert.DoesNotContain("lives remaining", PvPWorld.ChatText);
        // In an unlimited match a player can always respawn.
        Assert.True(PvPMatchManager.CanRespawn(masters[0]));
        // Other endings are held back while the match runs.
        world.Run.BeginGameOver(RoR2Content.GameEndings.StandardLoss);
        // The held-back ending leaves the run not over on the server.
        Assert.False(world.Run.isGameOverServer);
    }

    [Fact]
    public void TimedKillsGoesToOvertimeOnATieAndEndsOnTheNextKill()
    {
        using var world = new PvPWorld();
        world.Set(PvPConfig.MatchMode, "TimedKills");
        world.Set(PvPConfig.TimeLimitMinutes, 1);
        var a = world.Player(world.User("A"));
        var b = world.Player(world.User("B"));
        world.StartRun();
        Assert.Contains("Timed team-kill match started: 1 minutes.", PvPWorld.ChatText);
        float step = Time.fixedDeltaTime;
        // One FixedUpdate at 61 seconds carries the run clock past the one-minute limit; the step
        // length is restored in finally.
        Time.fixedDeltaTime = 61f;
        try { PvPWorld.Message(world.Run, "FixedUpdate"); }
        finally { Time.fixedDeltaTime = step; }
        // At 0 to 0 the timed routine announces a tie and goes to overtime instead of ending.
        PvPWorld.Finish("TimedMatchRoutine");
        Assert.Contains("The score is tied.", PvPWorld.ChatText);
        Assert.False(PvPMatchManager.IsEndingTriggered);

        // In overtime, B's kill ends the match at once, so team 2 wins.
        PvPWorld.Kill(world.Spawn(a), world.Spawn(b));
        Assert.Contains("PvP Team 2 wins the PvP match!", PvPWorld.ChatText);
        PvPWorld.Finish("FinishMatchAfterAnnouncement");
        Assert.True(world.Run.isGameOverServer);
    }

    [Fact]
    public void ConsoleCommandsPrintTheStateAndMovePlayersBetweenTeams()
    {
        using var world = new PvPWorld();
        var a = world.Player(world.User("A"));
        world.Player(world.User("B"));
        world.StartRun();
        var console = RoR2.Console.instance;
        string status = PvPWorld.Printed(() => console.SubmitCmd(null, "pvp_status"));
        Assert.Contains($"PvP active=True, assignment={PvPConfig.AssignmentMode.Value}, registeredTeams={PvPTeamRegistry.Count}", status);
        Assert.Contains("Damage P>P=0.35, M>P=0.35, P>M=0.5, M>M=0.5", status);
        Assert.Contains($"A: PvP team 1, TeamIndex={PvPTeamRegistry.GetTeamIndex(0)}", status);
        Assert.Contains($"7: {PvPTeamRegistry.GetTeamIndex(7)}", PvPWorld.Printed(() => console.SubmitCmd(null, "pvp_list_teams")));

        // pvp_set_team takes an index into the participating users, so the test finds A's position
        // in that list the same way.
        int player = NetworkUser.readOnlyInstancesList.Where(u => u && u.isParticipating).ToList().IndexOf(a.playerCharacterMasterController.networkUser);
        // The team argument is mapped onto the registry: 10 lands on index 2, and -1 lands on the
        // last team.
        Assert.Contains("Moved A to PvP team 3.", PvPWorld.Printed(() => console.SubmitCmd(null, $"pvp_set_team {player} 10")));
        Assert.Equal(PvPTeamRegistry.GetTeamIndex(2), a.teamIndex);
        Assert.Contains($"Moved A to PvP team {PvPTeamRegistry.Count}.", PvPWorld.Printed(() => console.SubmitCmd(null, $"pvp_set_team {player} -1")));
        Assert.Equal(PvPTeamRegistry.GetTeamIndex(PvPTeamRegistry.Count - 1), a.teamIndex);
        Assert.Contains("Player index is out of range.", PvPWorld.Printed(() => console.SubmitCmd(null, "pvp_set_team 99 1")));
        // With no run left, a team change fails.
        Object.Destroy(world.Run.gameObject);
        Assert.Contains("Team change failed.", PvPWorld.Printed(() => console.SubmitCmd(null, $"pvp_set_team {player} 1")));
        // With the server flag off, the command refuses to run; Dispose restores the flag.
        NetworkServer.active = false;
        Assert.Contains("Server only.", PvPWorld.Printed(() => console.SubmitCmd(null, "pvp_set_team 0 1")));
    }
}
