using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HurricaneDifficulty.Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Tests;

// A stand-in run on the server with some of the add-on's artifacts on, for the ArtifactB tests.
// Dispose turns them off, destroys what was made and puts the server flag back.
internal sealed class ArtifactBRun : IDisposable
{
    private readonly bool wasServer = NetworkServer.active;
    private readonly List<UnityEngine.Object> made = new();
    internal readonly Run Run;
    internal readonly RunArtifactManager Artifacts;

    internal ArtifactBRun(params ArtifactDef[] enabled)
    {
        PluginHost.Load();
        NetworkServer.active = true;
        GameObject runObject = PluginHost.ClassicRun();
        made.Add(runObject);
        Run = runObject.GetComponent<Run>();
        Artifacts = runObject.GetComponent<RunArtifactManager>();
        foreach (ArtifactDef artifact in enabled) Artifacts.SetArtifactEnabledServer(artifact, true);
    }

    internal GameObject Make(string name)
    {
        var made = new GameObject(name);
        this.made.Add(made);
        return made;
    }

    // A body with health, team and interactor; a player's when it has a master.
    internal CharacterBody Body(TeamIndex team, CharacterMaster master = null, float maxHealth = 100f)
    {
        GameObject bodyObject = Make(team + "Body");
        var body = bodyObject.AddComponent<CharacterBody>();
        bodyObject.AddComponent<HealthComponent>();
        bodyObject.AddComponent<TeamComponent>().teamIndex = team;
        bodyObject.AddComponent<Interactor>();
        body.baseMaxHealth = maxHealth;
        if (master)
        {
            body.master = master;
            body.inventory = master.inventory;
            body.isPlayerControlled = master.playerCharacterMasterController;
            master.OnBodyStart(body);
        }
        body.RecalculateStats();
        body.healthComponent.health = body.maxHealth;
        return body;
    }

    // A master with an inventory; a connected player's (linked to a network user) when player is set.
    internal CharacterMaster Master(TeamIndex team, bool player)
    {
        GameObject masterObject = Make(team + "Master");
        masterObject.AddComponent<NetworkIdentity>();
        masterObject.AddComponent<Inventory>();
        var master = masterObject.AddComponent<CharacterMaster>();
        master.teamIndex = team;
        if (player) masterObject.AddComponent<PlayerCharacterMasterController>().LinkToNetworkUserServer(Make("User").AddComponent<NetworkUser>());
        return master;
    }

    internal CharacterBody Player() => Body(TeamIndex.Player, Master(TeamIndex.Player, true));

    // Runs a message method that the engine calls by name (Start, FixedUpdate ...).
    internal static void Send(object target, string message) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            .Invoke(target, null);

    // Turns the Artifacts module switch off until the returned scope ends.
    internal static IDisposable ArtifactsModuleOff()
    {
        var entry = (ConfigEntry<bool>)ResonatorModules.Entries.First(e => e.Definition.Key == "Artifacts");
        bool was = entry.Value;
        entry.Value = false;
        return new Scope(() => entry.Value = was);
    }

    // Puts the named static fields of a type back to their values when the returned scope ends.
    internal static IDisposable Keep(Type type, params string[] fields)
    {
        FieldInfo[] kept = fields.Select(f => type.GetField(f, BindingFlags.Static | BindingFlags.NonPublic)).ToArray();
        object[] values = kept.Select(f => f.GetValue(null)).ToArray();
        return new Scope(() => { for (int i = 0; i < kept.Length; i++) kept[i].SetValue(null, values[i]); });
    }

    public void Dispose()
    {
        foreach (ArtifactDef artifact in ArtifactRegistry.All) Artifacts.SetArtifactEnabledServer(artifact, false);
        for (int i = made.Count - 1; i >= 0; i--) UnityEngine.Object.Destroy(made[i]);
        NetworkServer.active = wasServer;
    }

    internal sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}
