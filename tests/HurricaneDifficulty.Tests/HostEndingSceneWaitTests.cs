using System.Reflection;
using EntityStates;
using EntityStates.GameOver;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

/// <summary>
/// The server's game-over object in an ending scene, a participant whose client never becomes
/// ready, and a real-time clock the test sets (given back to the running clock at the end).
/// </summary>
internal sealed class EndingScene : System.IDisposable
{
    private static readonly FieldInfo RealtimeOverride = typeof(Time).GetField("realtimeOverride", BindingFlags.Static | BindingFlags.NonPublic);
    private readonly bool serverWasActive = NetworkServer.active;
    private readonly SceneDef previousScene = SceneCatalog.mostRecentSceneDef;
    private readonly GameObject userObject;

    internal readonly EntityStateMachine Machine;
    internal readonly NetworkConnection Client = new NetworkConnection { connectionId = 5, isReady = false };

    internal EndingScene(SceneDef scene)
    {
        PluginHost.Load();
        NetworkServer.active = true;
        SceneCatalog.mostRecentSceneDef = scene;
        var gameOver = new GameObject("GameOverController");
        gameOver.AddComponent<GameOverController>();
        Machine = gameOver.AddComponent<EntityStateMachine>();
        userObject = new GameObject("NetworkUser");
        userObject.AddComponent<NetworkIdentity>().connectionToClient = Client;
        userObject.AddComponent<NetworkUser>();
    }

    internal static SceneDef Outro => Addressables.LoadAssetAsync<SceneDef>("RoR2/Base/outro/outro.asset").WaitForCompletion();

    /// <summary>One physics step of the game-over machine at the given real time.</summary>
    internal EntityState StepAt(float realtime)
    {
        Time.realtimeSinceStartup = realtime;
        Machine.ManagedFixedUpdate(0.02f);
        return Machine.state;
    }

    public void Dispose()
    {
        RealtimeOverride.SetValue(null, null);
        Object.Destroy(Machine.gameObject);
        Object.Destroy(userObject);
        SceneCatalog.mostRecentSceneDef = previousScene;
        NetworkServer.active = serverWasActive;
    }
}

public class HostEndingSceneWaitTests
{
    [Fact]
    public void MainEndingPlaysItsCutsceneAMinuteAfterThePlayersNeverGotReady()
    {
        using var scene = new EndingScene(EndingScene.Outro);
        var waiting = new RoR2MainEndingSetSceneAndWaitForPlayers();
        scene.Machine.SetState(waiting);
        Assert.Same(waiting, scene.StepAt(1000f));
        Assert.Same(waiting, scene.StepAt(1059.9f));
        scene.StepAt(1060f);
        Assert.IsType<RoR2MainEndingPlayCutscene>(scene.StepAt(1060.02f));
    }

    [Fact]
    public void WaitGuardActsOnlyForTheServerInTheEndingSceneWhileSomeoneIsNotReady()
    {
        SceneDef voidOutro = Addressables.LoadAssetAsync<SceneDef>("RoR2/DLC1/voidoutro/voidoutro.asset").WaitForCompletion();
        using var scene = new EndingScene(EndingScene.Outro);
        var waiting = new VoidEndingSetSceneAndWaitForPlayers { desiredSceneDef = voidOutro };
        scene.Machine.SetState(waiting);

        // Still in the outro scene: the void ending waits for its own scene.
        scene.StepAt(1000f);
        Assert.Same(waiting, scene.StepAt(1100f));

        // In its scene the minute starts; a client, or a lobby where everyone is ready, never moves on.
        SceneCatalog.mostRecentSceneDef = voidOutro;
        scene.StepAt(2000f);
        NetworkServer.active = false;
        Assert.Same(waiting, scene.StepAt(2060f));
        NetworkServer.active = true;
        scene.Client.isReady = true;
        Assert.Same(waiting, scene.StepAt(2061f));
        scene.Client.isReady = false;
        scene.StepAt(2062f);
        Assert.IsType<VoidEndingPlayCutscene>(scene.StepAt(2062.02f));
    }
}
