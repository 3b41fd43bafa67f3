/*
 * Tests capture the plugin's diagnostic log lines by redirecting Console.Out around an action,
 * then check the text of the network, settings and run-report lines. They set
 * NetworkServer.active, Time.time, Application.dataPath and NetworkServer.connections to fixed
 * values and restore each one in a finally block. NetworkSendFailureCounters is tested on its own,
 * fed raw error strings.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class HostDiagnosticsTests
{
    /// <summary>What the plugin's logger printed while the action ran.</summary>
    private static string[] Logged(Action action)
    {
        var console = System.Console.Out;
        var captured = new StringWriter();
        // The capture holds only what is written to Console.Out while the action runs.
        System.Console.SetOut(captured);
        // The original writer is put back in finally, so an action that throws leaves later output
        // uncaptured.
        try { action(); }
        finally { System.Console.SetOut(console); }
        // Splits on the platform newline; when the output ends with a newline, the last entry is
        // empty.
        return captured.ToString().Split(Environment.NewLine);
    }

    [Fact]
    public void PeerDisconnectIsLoggedWithItsConnectionAndTheSendErrorsSinceTheLastSnapshot()
    {
        PluginHost.Load();
        bool serverWasActive = NetworkServer.active;
        float time = Time.time;
        // The last message arrives at 5 s, and Time.time is set to 20 below, so the snapshot
        // should report idleSeconds=15.0.
        var peer = new NetworkConnection { connectionId = 7, lastMessageTime = 5f };
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>();
        try
        {
            NetworkServer.active = true;
            // Adding the peer to the server's connections makes the snapshot line with connId=7
            // come from it.
            NetworkServer.connections.Add(peer);
            Time.time = 20f;
            string[] log = Logged(() =>
            {
                // Two disconnects with two send errors between them: each disconnect logs a
                // send-failure line, and the second one shows the errors logged since the first.
                manager.OnServerDisconnect(peer);
                Debug.LogError("Send Error: NoResources channel:2 bytesToSend:1200");
                Debug.LogError("Send Error: WrongConnection channel:300 bytesToSend:8");
                manager.OnServerDisconnect(peer);
            });
            // Each disconnect writes one warning line carrying the event name, the connection type
            // and connId=7.
            Assert.Equal(2, log.Count(line => line.StartsWith("[Warning") && line.Contains("] [NET-DIAG] event=")
                && line.Contains(" server-peer-disconnected role=event type=NetworkConnection") && line.Contains(" connId=7 ")));
            string[] failures = log.Where(line => line.Contains("sendFailuresScope=plugin-session")).ToArray();
            Assert.Equal(2, failures.Length);
            Assert.Contains(" sendFailures=", failures[1]);
            // (+2) counts the two errors logged between the first failure line and the second.
            Assert.Contains("(+2) ", failures[1]);
            // Nothing has come from the peer for 15 s: its snapshot line is a warning.
            Assert.Contains(log, line => line.StartsWith("[Warning") && line.Contains("role=server[") && line.Contains(" connId=7 ")
                && line.Contains(" idleSeconds=15.0 "));
        }
        finally
        {
            NetworkServer.connections.Remove(peer);
            NetworkServer.active = serverWasActive;
            Time.time = time;
            Object.Destroy(manager.gameObject);
        }
    }

    [Fact]
    public void SendErrorsAreCountedByKindAndChannel()
    {
        var counters = new NetworkSendFailureCounters();
        counters.Observe("Send Error: NoResources channel:3 bytesToSend:10");
        // Counted under channel 3 like the line above, even though it has no bytesToSend part.
        counters.Observe("Send Error: NoResources channel:3");
        counters.Observe("Send Error: WrongConnection channel:256");
        // Timeout has no counter of its own and adds only to the total; channel -1, like 256 and
        // the missing channel on the next line, goes to unknownChannel (3 in all).
        counters.Observe("Send Error: Timeout channel:-1 x");
        // NoResourcesX does not count as noResources, so that counter stays at 2.
        counters.Observe("Send Error: NoResourcesX");
        counters.Observe("send error: NoResources channel:1");
        counters.Observe(null);
        Assert.Equal("sendFailuresScope=plugin-session sendFailures=5(+5) noResources=2 wrongConnection=1 " +
            "sendFailureChannels=3:2 unknownChannel=3", counters.Describe());
        // Describe resets the delta, so a second call with no new errors shows +0.
        Assert.Contains("sendFailures=5(+0)", counters.Describe());
    }

    [Fact]
    public void ConfigSaveLogsTheHashOfTheSavedFileOrThatItIsMissing()
    {
        PluginHost.Load();
        string dataPath = Application.dataPath;
        // A GUID in the name keeps the folder apart from other runs; it is deleted recursively in
        // finally.
        string folder = Path.Combine(Path.GetTempPath(), "hurricane-settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "Config"));
        string file = Path.Combine(folder, "Config", "config.cfg");
        File.WriteAllText(file, "volume_master 50\n");
        try
        {
            // Pointing dataPath at the temp folder makes the save work on Config/config.cfg there.
            Application.dataPath = folder;
            var console = Object.FindObjectOfType<RoR2.Console>();
            string[] saved = Logged(console.SaveArchiveConVars);
            // The hash is taken from the file as it is after the save, so it must match what the
            // save logged.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file)));
            Assert.Contains(saved, line => line.EndsWith("] [SETTINGS-DIAG] native save started"));
            Assert.Contains(saved, line => line.Contains("] [SETTINGS-DIAG] native save returned; localConfigHash=" + hash + ", localProfile="));
            // With the file gone, the logged hash reads missing.
            File.Delete(file);
            Assert.Contains(Logged(console.SaveArchiveConVars), line => line.Contains("native save returned; localConfigHash=missing, "));
        }
        finally
        {
            Application.dataPath = dataPath;
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void RunReportLogsItsItemsAndHowManyDifferFromTheEffectiveInventory()
    {
        using var host = new DuelHost();
        CharacterMaster master = host.Guest.master;
        ItemDef kept = ItemCatalog.GetItemDef((ItemIndex)0), borrowed = ItemCatalog.GetItemDef((ItemIndex)1);
        master.inventory.GiveItemPermanent(kept.itemIndex, 2);
        // The temporary item sits in the effective inventory but not among the permanent items,
        // which gives inventoryMismatch=1, while items lists only kept=2.
        master.inventory.GiveItemTemp(borrowed.itemIndex, 1f);
        RunReport.PlayerInfo info = null;
        string[] generated = Logged(() => info = RunReport.PlayerInfo.Generate(master.playerCharacterMasterController, RoR2Content.GameEndings.StandardLoss));
        Assert.Contains(generated, line => line.EndsWith($"] [REPORT-DIAG] generated master={master.netId}, inventoryMismatch=1, items=[{kept.name}=2]"));

        var panel = new GameObject("GameEndReportPanel").AddComponent<GameEndReportPanelController>();
        string[] displayed = Logged(() =>
        {
            panel.SetPlayerInfo(info, 1);
            // A null player info logs nothing, so Assert.Single finds exactly one REPORT-DIAG
            // line, the one for index 1.
            panel.SetPlayerInfo(null, 2);
        });
        // Split on the first "] " removes the log prefix before the line is compared.
        Assert.Equal($"[REPORT-DIAG] displayed playerIndex=1, items=[{kept.name}=2]", Assert.Single(displayed, line => line.Contains("[REPORT-DIAG]")).Split("] ", 2)[1]);
    }
}
