using System.IO;
using BepInEx;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HurricaneDifficulty.Tests;

/// <summary>
/// Loads the plugin once per test run, as the host example does: the game's application object
/// and console, the Plugin
/// component on a GameObject (its Awake installs every module), then the game's load-complete
/// event.
/// </summary>
internal static class PluginHost
{
    private static Plugin plugin;

    /// <summary>
    /// What the loader's console showed while the plugin loaded, exceptions included.
    /// </summary>
    internal static string Log { get; private set; } = "";

    internal static Plugin Load()
    {
        if (plugin) return plugin;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "hurricane-tests-" + System.Environment.ProcessId, "config");
        var console = System.Console.Out;
        var captured = new StringWriter();
        System.Console.SetOut(captured);
        try
        {
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            new GameObject("Console").AddComponent<RoR2.Console>();
            plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            RoR2Application.FinishLoad();
        }
        finally
        {
            System.Console.SetOut(console);
            Log = captured.ToString();
        }
        return plugin;
    }
}
