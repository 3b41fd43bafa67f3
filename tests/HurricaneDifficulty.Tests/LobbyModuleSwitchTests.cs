/*
 * Tests the host's lobby module switches through the game's own start and stop events. Reflection
 * raises NetworkManagerSystem's static events but runs only the handlers that ResonatorModules
 * subscribed. The tests check that a host switch reaches the plugin and a connected client, that
 * starting a run freezes the switches until the run ends, and that the options page lists all six
 * entries. NetworkServer.active, the message handler tables and the config entries are static and
 * shared, so each test puts them back in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HurricaneDifficulty.Config;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class LobbyModuleSwitchTests
{
    // The game raises these when the host's server and client start and stop; only the module
    // switches' own subscriptions are run here.
    private static void Raise(string gameEvent, params object[] args)
    {
        var handlers = (Delegate)typeof(NetworkManagerSystem).GetField(gameEvent, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Only delegates whose method is declared on ResonatorModules are invoked, and every other
        // subscriber to the same event is skipped. DynamicInvoke passes args as the event's
        // parameters, so onStartClientGlobal receives the NetworkClient given at the call.
        foreach (var handler in handlers.GetInvocationList().Where(h => h.Method.DeclaringType == typeof(ResonatorModules)))
            handler.DynamicInvoke(args);
    }

    /// <summary>
    /// NetworkServer.active is true only for the one call, so SetHostEnabled acts as the host, and
    /// is false again afterwards.
    /// </summary>
    private static void SetHost(ResonatorModules.ModuleKind module, bool enabled)
    {
        NetworkServer.active = true;
        ResonatorModules.SetHostEnabled(module, enabled);
        NetworkServer.active = false;
    }

    [Fact]
    public void ArtifactsSwitchedOffByTheHostAreOffForThePluginAndOnTheClientThroughTheMessage()
    {
        PluginHost.Load();
        // Copies of the handler tables, taken before the start events register message handlers;
        // finally clears both tables and refills them from these copies.
        var serverHandlers = new Dictionary<short, NetworkMessageDelegate>(NetworkServer.handlers);
        var clientHandlers = new Dictionary<short, NetworkMessageDelegate>(NetworkClient.handlers);
        // Connection 1 is the one client; once it is added to NetworkServer.connections, host
        // broadcasts count in its outMessageCount.
        var toClient = new NetworkConnection { connectionId = 1 };
        RunArtifactManager manager = null;
        ConfigEntryBase[] entries = ResonatorModules.Entries;
        int changes = 0;
        Action counted = () => changes++;
        ResonatorModules.StateChanged += counted;
        try
        {
            NetworkServer.active = true;
            Raise("onStartServerGlobal");
            Raise("onStartClientGlobal", new NetworkClient { connection = toClient });
            NetworkServer.connections.Add(toClient);
            // The stage text is edited in the lobby, before the run exists.
            Assert.True(ResonatorModules.SetHostCommandStages("2-4"));
            manager = PluginHost.ClassicRun().GetComponent<RunArtifactManager>();
            manager.SetArtifactEnabledServer(ArtifactRegistry.Cannot, true);
            Assert.True(ArtifactRegistry.IsEnabled(ArtifactRegistry.Cannot));

            // The manager still has Cannot on, yet IsEnabled reports false. The stage edit and
            // this switch together must send at least two messages and raise StateChanged at least
            // twice.
            ResonatorModules.SetHostEnabled(ResonatorModules.ModuleKind.Artifacts, false);
            Assert.False(ArtifactRegistry.IsEnabled(ArtifactRegistry.Cannot));
            Assert.True(toClient.outMessageCount >= 2);
            Assert.True(changes >= 2);

            // On the client its own config holds other values; it reads what the host sent.
            NetworkServer.active = false;
            // By the key order asserted in the last test, entries[1] is Artifacts and entries[5]
            // is CommandStages; the local values set here differ from what the host sent.
            entries[1].BoxedValue = true;
            entries[5].BoxedValue = "*";
            Assert.False(ResonatorModules.GetLobbyEnabled(ResonatorModules.ModuleKind.Artifacts));
            Assert.True(ResonatorModules.GetLobbyEnabled(ResonatorModules.ModuleKind.Difficulties));
            Assert.Equal("2-4", ResonatorModules.LobbyCommandStages);
            Assert.False(ArtifactRegistry.IsEnabled(ArtifactRegistry.Cannot));
            // A client cannot switch the lobby.
            ResonatorModules.SetHostEnabled(ResonatorModules.ModuleKind.Artifacts, false);
            Assert.Equal(true, entries[1].BoxedValue);

            // Once disconnected it reads its own config again.
            Raise("onStopClientGlobal");
            Assert.True(ArtifactRegistry.IsEnabled(ArtifactRegistry.Cannot));
            Assert.Equal("*", ResonatorModules.LobbyCommandStages);
        }
        finally
        {
            // Stops the client again in case an assert threw before the earlier stop, then resets
            // both entries to true and "*".
            Raise("onStopClientGlobal");
            NetworkServer.connections.Remove(toClient);
            entries[1].BoxedValue = true;
            entries[5].BoxedValue = "*";
            NetworkServer.active = false;
            NetworkServer.handlers.Clear();
            foreach (var pair in serverHandlers) NetworkServer.handlers[pair.Key] = pair.Value;
            NetworkClient.handlers.Clear();
            foreach (var pair in clientHandlers) NetworkClient.handlers[pair.Key] = pair.Value;
            ResonatorModules.StateChanged -= counted;
            // Unity's bool conversion is false for both null and destroyed objects.
            if (manager) Object.Destroy(manager.gameObject);
        }
    }

    [Fact]
    public void ModuleSwitchesAreFrozenWhenTheRunStartsUntilItEnds()
    {
        PluginHost.Load();
        var run = new GameObject("Run").AddComponent<Run>();
        try
        {
            // Invokes Run's private Start, which raises the run-start event that freezes the
            // switches.
            typeof(Run).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(run, null);
            // The lobby value reads off at once, but PvPActive stays true for the frozen run.
            SetHost(ResonatorModules.ModuleKind.PvP, false);
            Assert.False(ResonatorModules.GetLobbyEnabled(ResonatorModules.ModuleKind.PvP));
            Assert.True(ResonatorModules.PvPActive);
            // Host edits of the stage text wait for the lobby.
            NetworkServer.active = true;
            // A stage edit is refused while the run exists, so the stored text stays "*", as the
            // check after finally confirms.
            Assert.False(ResonatorModules.SetHostCommandStages("1"));
            NetworkServer.active = false;
            // Destroying the run ends it, and PvPActive then follows the lobby value, which is
            // off.
            Object.Destroy(run.gameObject);
            Assert.False(ResonatorModules.PvPActive);
        }
        finally
        {
            if (run) Object.Destroy(run.gameObject);
            SetHost(ResonatorModules.ModuleKind.PvP, true);
        }
        Assert.Equal("*", ResonatorModules.LobbyCommandStages);
    }

    [Fact]
    public void OptionsPageHoldsTheModuleSwitches()
    {
        PluginHost.Load();
        // Keeps only the options bound to a module entry; they must appear in the same order as
        // Entries.
        var page = ModSettingsManager.Options.Where(option => ResonatorModules.Entries.Contains(option.ConfigEntry)).ToArray();
        Assert.Equal(ResonatorModules.Entries, page.Select(option => option.ConfigEntry));
        // Five entries are check boxes, and entries[5] is the single text field.
        Assert.Equal(5, page.OfType<CheckBoxOption>().Count());
        Assert.Same(ResonatorModules.Entries[5], Assert.Single(page.OfType<StringInputFieldOption>()).Entry);
        Assert.Equal(new[] { "Difficulties", "Artifacts", "PvP", "ButianVariants", "CommandTooltips", "CommandStages" },
            ResonatorModules.Entries.Select(entry => entry.Definition.Key));
    }
}
