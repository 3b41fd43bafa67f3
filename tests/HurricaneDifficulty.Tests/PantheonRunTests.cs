/*
 * Pantheon runs are driven through a one-player test host and then checked. The host's field
 * initializers record the server state, network manager and handler tables; its constructor then
 * loads the plugin, starts a server and client, and builds a player-team Commando master bound to
 * a NetworkUser. A test starts a mode with StartRun, builds an arena with EnterStage and starts
 * the fight with ReadyAndSpawnTheBoss, in that order. Coroutines are stepped through reflection in
 * Frames rather than by waiting for frames. Dispose undoes all of this so the next test sees the
 * state that existed before.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HurricaneDifficulty.Pantheon;
using RoR2;
using RoR2.Navigation;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Cecil = Mono.Cecil;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

/// <summary>
/// The engine's part for the Pantheon tests: a host with one player, arenas, the messages Unity
/// sends by name and frames that let coroutines run. Disposing destroys what the test made.
/// </summary>
internal sealed class PantheonHost : IDisposable
{
    /// <summary>
    /// These binding flags reach private instance members, which the coroutine list, Coroutine.Step
    /// and hasLaunchSelection all are.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Both members are looked up by name. If one is missing, reflection returns null and Frames
    /// fails with a NullReferenceException.
    /// </summary>
    private static readonly FieldInfo CoroutinesField = typeof(MonoBehaviour).GetField("coroutines", Any);
    private static readonly MethodInfo StepMethod = typeof(Coroutine).GetMethod("Step", Any);
    /// <summary>
    /// Field initializers run before the constructor body, so these capture the server flag,
    /// manager and handler tables before the constructor changes them. The handler tables are
    /// copied, not aliased.
    /// </summary>
    private readonly bool serverWasActive = NetworkServer.active;
    private readonly NetworkManagerSystem previousManager = NetworkManagerSystem.singleton;
    private readonly Dictionary<short, NetworkMessageDelegate> serverHandlers = new(NetworkServer.handlers);
    private readonly Dictionary<short, NetworkMessageDelegate> clientHandlers = new(NetworkClient.handlers);
    /// <summary>
    /// The client connection made in the constructor reuses this id, so server and client refer to
    /// the same connection.
    /// </summary>
    private readonly NetworkConnection connection = new() { connectionId = 4711 };
    private readonly List<LocalUser> localUsers = new();
    private readonly HashSet<GameObject> before;

    internal NetworkUser User { get; }
    internal CharacterMaster Player => User.master;
    internal Run Run { get; private set; }
    internal PantheonRunController Controller { get; private set; }

    internal PantheonHost()
    {
        PluginHost.Load();
        // The snapshot is taken after PluginHost.Load, so the objects that the plugin loads once
        // per test run count as pre-existing and survive Dispose.
        before = new HashSet<GameObject>(Roots());
        NetworkServer.active = true;
        NetworkServer.connections.Add(connection);
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>();
        // The manager is made the singleton before its server and client are started, and Dispose
        // stops this same singleton.
        NetworkManagerSystem.singleton = manager;
        manager.OnStartServer();
        manager.OnStartClient(new NetworkClient { connection = new NetworkConnection { connectionId = connection.connectionId } });
        var masterObject = Object.Instantiate(Load<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab"));
        // The prefab is a monster master, so its team is switched to Player.
        masterObject.GetComponent<CharacterMaster>().teamIndex = TeamIndex.Player;
        var userObject = new GameObject("NetworkUser");
        // The user's identity is bound to the server-side connection that was registered with
        // NetworkServer.
        userObject.AddComponent<NetworkIdentity>().connectionToClient = connection;
        User = userObject.AddComponent<NetworkUser>();
        User.masterObject = masterObject;
        masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = User;
        // Team levels and experience are checked through TeamManager.instance, which this object
        // provides.
        new GameObject("TeamManager").AddComponent<TeamManager>();
    }

    /// <summary>
    /// Loading blocks on WaitForCompletion, so callers get the asset synchronously.
    /// </summary>
    internal static T Load<T>(string address) where T : Object => Addressables.LoadAssetAsync<T>(address).WaitForCompletion();

    /// <summary>The players ready up; the fight starts and its boss spawns and starts.</summary>
    internal CharacterMaster ReadyAndSpawnTheBoss(PantheonEncounterDefinition encounter)
    {
        // Readying must switch the phase to Fighting right away; Settle then lets the controller's
        // coroutines finish spawning.
        PantheonLoadoutManager.RequestReady(true);
        Assert.Equal(PantheonPhase.Fighting, Controller.Phase);
        Settle(Controller);
        // Exactly one master with the boss card's body must exist, otherwise Assert.Single throws.
        CharacterMaster boss = Assert.Single(Spawned(encounter.Boss));
        StartBody(boss);
        return boss;
    }

    internal UserProfile SignIn(SurvivorDef survivor, ulong saveId)
    {
        var profile = new UserProfile { saveID = saveId };
        profile.SetSurvivorPreference(survivor);
        var localUser = new LocalUser { userProfile = profile, currentNetworkUser = User };
        User.localUser = localUser;
        LocalUserManager.AddUser(localUser);
        // Tracked so that Dispose can remove each signed-in user from LocalUserManager.
        localUsers.Add(localUser);
        return profile;
    }

    /// <summary>Starts a run of a registered Pantheon mode, as the lobby does once it is configured.</summary>
    internal PantheonRunController StartRun(string modeName)
    {
        Run = Object.Instantiate(GameModeCatalog.FindGameModePrefabComponent(modeName).gameObject).GetComponent<Run>();
        // Controller is set only here. After StartRegularRun it stays null, so Settle(Controller)
        // gets a null owner, filters it out and returns at once.
        return Controller = Run.GetComponent<PantheonRunController>();
    }

    /// <summary>A classic run with the Resonators expansion on, as the hidden routes need.</summary>
    internal Run StartRegularRun()
    {
        Run = PluginHost.ClassicRun().GetComponent<Run>();
        Run.expansionsEnabled.Add(ConcordSeedModule.ExpansionDef);
        return Run;
    }

    /// <summary>
    /// Loads an arena: a ground graph, the scene director (which populates the scene and places
    /// the player spawns), the stage start, and the time the setup takes.
    /// </summary>
    internal void EnterStage(SceneDef scene)
    {
        var graph = ScriptableObject.CreateInstance<NodeGraph>();
        // Five ground nodes: the origin, three nodes 3 apart on the line z = -12, and one at z =
        // 24.
        graph.nodes = new[] { Vector3.zero, new Vector3(-3f, 0f, -12f), new Vector3(0f, 0f, -12f), new Vector3(3f, 0f, -12f), new Vector3(0f, 0f, 24f) }
            .Select(position => new NodeGraph.Node { position = position }).ToArray();
        new GameObject("SceneInfo").AddComponent<SceneInfo>().groundNodes = graph;
        // The director is started before the Stage, so the scene is populated and the spawns are
        // placed when the stage starts.
        Send(new GameObject("Director").AddComponent<SceneDirector>(), "Start");
        var stage = new GameObject("Stage").AddComponent<Stage>();
        stage.sceneDef = scene;
        Send(stage, "Start");
        Settle(Controller);
    }

    /// <summary>Runs a message that Unity sends by name; a coroutine message starts its coroutine.</summary>
    internal static void Send(MonoBehaviour target, string message)
    {
        // Only a parameterless method with this name is found, private ones included. An unknown
        // message gives null, and Invoke then throws a NullReferenceException.
        object result = target.GetType().GetMethod(message, Any, null, Type.EmptyTypes, null).Invoke(target, null);
        // A coroutine message returns an IEnumerator, which has to be started for Frames to step
        // it; any other return value is dropped.
        if (result is IEnumerator routine) target.StartCoroutine(routine);
    }

    /// <summary>
    /// Steps up to 500 frames and throws if coroutines are still running after that.
    /// </summary>
    internal static void Settle(params MonoBehaviour[] owners) => Frames(500, true, owners);

    /// <summary>Frame after frame, each coroutine of the owners moves on (a routine it yielded first).</summary>
    internal static void Frames(int frames, bool mustFinish, params MonoBehaviour[] owners)
    {
        // For each coroutine, a stack of the enumerators it yielded. While the stack is not empty,
        // the top enumerator is stepped instead of the coroutine, so a yielded routine runs to its
        // end before the outer one resumes.
        var nested = new Dictionary<Coroutine, Stack<IEnumerator>>();
        for (int frame = 0; frame < frames; frame++)
        {
            // Owners that are null or destroyed are skipped. The list is copied with ToArray
            // because stepping can start new coroutines and change the list.
            var live = owners.Where(owner => owner).SelectMany(owner => ((List<Coroutine>)CoroutinesField.GetValue(owner)).ToArray())
                .Where(coroutine => !coroutine.isDone).ToArray();
            // Returning here is the only way out that avoids the throw when mustFinish is set.
            if (live.Length == 0) return;
            foreach (Coroutine coroutine in live)
            {
                if (nested.TryGetValue(coroutine, out var stack) && stack.Count > 0)
                {
                    // The frame in which the top enumerator ends only pops it, and the outer
                    // coroutine resumes on the next frame. For example, if outer yields A: frame 1
                    // steps outer and pushes A, frame 2 runs A to its end and pops it, frame 3
                    // steps outer.
                    if (!stack.Peek().MoveNext()) stack.Pop();
                    else if (stack.Peek().Current is IEnumerator inner) stack.Push(inner);
                }
                else if ((bool)StepMethod.Invoke(coroutine, null) && coroutine.Current is IEnumerator yielded)
                    (nested.TryGetValue(coroutine, out stack) ? stack : nested[coroutine] = new Stack<IEnumerator>()).Push(yielded);
            }
        }
        // Reached only after every frame has passed with live coroutines still present.
        if (mustFinish) throw new InvalidOperationException("The coroutines did not finish.");
    }

    /// <summary>
    /// Masters are matched by the body prefab of the card's master, not by the card itself, so any
    /// master with the same body counts.
    /// </summary>
    internal static CharacterMaster[] Spawned(CharacterSpawnCard card) => CharacterMaster.readOnlyInstancesList
        .Where(master => master && master.bodyPrefab == card.prefab.GetComponent<CharacterMaster>().bodyPrefab).ToArray();

    /// <summary>A monster-team master from its prefab, with its body (renamed when asked) started.</summary>
    internal static CharacterBody Monster(string masterAddress, string bodyName = null)
    {
        var master = Object.Instantiate(Load<GameObject>(masterAddress)).GetComponent<CharacterMaster>();
        master.teamIndex = TeamIndex.Monster;
        CharacterBody body = master.SpawnBody(Vector3.zero, Quaternion.identity);
        if (bodyName != null) body.name = bodyName;
        // Fixed base attack and move speeds make the spawned monster behave the same whatever its
        // prefab sets.
        body.baseAttackSpeed = 1f;
        body.baseMoveSpeed = 10f;
        return StartBody(master);
    }

    /// <summary>A spawned body starts on the next frame; it is given the health its prefab lacks.</summary>
    internal static CharacterBody StartBody(CharacterMaster master, float baseHealth = 1000f)
    {
        CharacterBody body = master.GetBody();
        // Set before Start so the started body's stats come from it. For example, the default 1000
        // with the Elite variant's factor gives the 1500 that the trial test checks.
        body.baseMaxHealth = baseHealth;
        body.Start();
        return body;
    }

    private static IEnumerable<GameObject> Roots() => Object.FindObjectsOfType<GameObject>().Where(go => go.transform.parent == null);

    public void Dispose()
    {
        foreach (var localUser in localUsers) LocalUserManager.RemoveUser(localUser);
        // Roots created during the test are destroyed; roots recorded in the constructor's
        // snapshot are kept.
        foreach (GameObject root in Roots().Where(root => !before.Contains(root)).ToArray()) Object.Destroy(root);
        foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList.ToArray()) if (point) Object.Destroy(point.gameObject);
        NetworkServer.connections.Remove(connection);
        // Both handler tables are cleared and refilled in place, so code holding these
        // dictionaries sees the original entries again.
        Restore(NetworkServer.handlers, serverHandlers);
        Restore(NetworkClient.handlers, clientHandlers);
        // The test manager's client is stopped before the previous singleton goes back.
        NetworkManagerSystem.singleton.OnStopClient();
        NetworkManagerSystem.singleton = previousManager;
        NetworkServer.active = serverWasActive;
        // The two mode templates go back to the selections registration left.
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Attunement, SoulSuppression.None, true, 0);
        // The hasLaunchSelection flag on the registered mode prefab's controller is cleared
        // through reflection, because the tests set it through ConfigureLaunchSelection.
        typeof(PantheonRunController).GetField("hasLaunchSelection", Any).SetValue(
            GameModeCatalog.FindGameModePrefabComponent(PantheonModule.GameModePrefabName).GetComponent<PantheonRunController>(), false);
    }

    private static void Restore(Dictionary<short, NetworkMessageDelegate> handlers, Dictionary<short, NetworkMessageDelegate> saved)
    {
        handlers.Clear();
        foreach (var pair in saved) handlers[pair.Key] = pair.Value;
    }
}

public class PantheonRunTests
{
    [Fact]
    public void TrialArchiveTakesItsEncounterFromRestThroughTheFightToTheTrialEnding()
    {
        using var host = new PantheonHost();
        // The last argument is 1, and the run must pick Encounters[1] of the Gold pantheon.
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Elite, SoulSuppression.None, true, 1);
        PantheonRunController controller = host.StartRun(PantheonModule.TrialArchivePrefabName);
        PantheonEncounterDefinition trial = PantheonModule.GetPantheon(PantheonChallenge.Gold).Encounters[1];
        // Even with an empty selection, the next stage must be the trial's scene.
        host.Run.PickNextStageScene(new WeightedSelection<SceneDef>());
        Assert.Same(trial.Scene, host.Run.nextStageScene);

        host.EnterStage(trial.Scene);
        Assert.Equal(PantheonPhase.Resting, controller.Phase);
        // Resting fixes the player team at level 5 and the monster team at level 9.
        Assert.Equal(5u, TeamManager.instance.GetTeamLevel(TeamIndex.Player));
        Assert.Equal(9u, TeamManager.instance.GetTeamLevel(TeamIndex.Monster));
        CharacterMaster boss = host.ReadyAndSpawnTheBoss(trial);
        CharacterMaster[] beetles = PantheonHost.Spawned(trial.Escorts[0].SpawnCard);
        // The first escort entry must spawn five beetles.
        Assert.Equal(5, beetles.Length);
        // The Elite variant gives the boss (not these escorts) the encounter's affix and 1.5 times its health.
        Assert.Equal(DLC2Content.Equipment.EliteBeadEquipment.equipmentIndex, boss.inventory.currentEquipmentIndex);
        Assert.Equal(EquipmentIndex.None, beetles[0].inventory.currentEquipmentIndex);
        // The boss has the StartBody default of 1000 base health, and the Elite variant's factor
        // of 1.5 gives 1500.
        Assert.Equal(1500f, boss.GetBody().maxHealth, 3);
        // The escorts die first and the phase stays Fighting, so only the boss's death ends the
        // fight.
        foreach (CharacterMaster escort in beetles) PantheonHost.StartBody(escort).healthComponent.Suicide();
        Assert.Equal(PantheonPhase.Fighting, controller.Phase);
        boss.GetBody().healthComponent.Suicide();
        // Settle lets the coroutines that end the fight run, after which the phase is Complete and
        // the trial ending is set.
        PantheonHost.Settle(controller);
        Assert.Equal(PantheonPhase.Complete, controller.Phase);
        Assert.Same(PantheonModule.TrialVictoryEnding, host.Run.gameOverEnding);
    }

    [Fact]
    public void APantheonRunMovesOnToTheNextEncounterArenaWhenItsBossFalls()
    {
        using var host = new PantheonHost();
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Attunement, SoulSuppression.None, false, 3);
        PantheonRunController controller = host.StartRun(PantheonModule.GameModePrefabName);
        PantheonEncounterDefinition[] encounters = controller.Encounters;
        // A fresh run starts at encounter 0 and is not a practice run.
        Assert.Equal((0, false), (controller.CurrentEncounterIndex, controller.IsPractice));
        host.EnterStage(encounters[0].Scene);
        host.ReadyAndSpawnTheBoss(encounters[0]).GetBody().healthComponent.Suicide();
        PantheonHost.Settle(controller);
        Assert.False(host.Run.isGameOverServer);
        // After the boss falls, the run must not be over: the encounter index and the stage clear
        // count both advance to 1, and the next arena becomes the next stage scene.
        Assert.Equal((1, 1), (controller.CurrentEncounterIndex, host.Run.stageClearCount));
        Assert.Same(encounters[1].Scene, host.Run.nextStageScene);
        host.EnterStage(encounters[1].Scene);
        Assert.Equal(PantheonPhase.Resting, controller.Phase);
        // The client-side loadout state must follow the encounter index as well.
        Assert.Equal(1, PantheonLoadoutManager.ClientEncounterIndex);
    }

    [Fact]
    public void ARadiancePantheonRunLeavesOnlyRadianceOnInItsOwnArtifactManager()
    {
        using var host = new PantheonHost();
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Gold, PantheonGameVariant.Radiance, SoulSuppression.None, false, 0);
        PantheonRunController controller = host.StartRun(PantheonModule.GameModePrefabName);
        var artifacts = host.Run.GetComponent<RunArtifactManager>();
        // Command is switched on before Start, so the test shows that Start turns it off and turns
        // Radiance on.
        artifacts.SetArtifactEnabledServer(RoR2Content.Artifacts.commandArtifactDef, true);
        PantheonHost.Send(controller, "Start");
        Assert.True(ArtifactRegistry.IsEnabled(ArtifactRegistry.Radiance));
        Assert.False(artifacts.IsArtifactEnabled(RoR2Content.Artifacts.commandArtifactDef));
    }

    [Fact]
    public void APantheonRunPinsItsDifficultyToThePlayerCountAndDiscardsExperience()
    {
        using var host = new PantheonHost();
        host.StartRun(PantheonModule.TrialArchivePrefabName);
        host.Run.participatingPlayerCount = 4;
        host.Run.RecalculateDifficultyCoefficent();
        // With 4 players the coefficient is pinned at 1.9, checked to four decimals, and the
        // ambient level at 9.
        Assert.Equal(1.9f, host.Run.difficultyCoefficient, 4);
        Assert.Equal(9f, host.Run.ambientLevel);
        TeamManager.instance.GiveTeamExperience(TeamIndex.Player, 1000);
        TeamManager.instance.GiveTeamExperience(TeamIndex.Lunar, 1000);
        // Experience given to the Player team is discarded, while the Lunar team keeps its 1000.
        Assert.Equal(0ul, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
        Assert.Equal(1000ul, TeamManager.instance.GetTeamExperience(TeamIndex.Lunar));
    }
}
