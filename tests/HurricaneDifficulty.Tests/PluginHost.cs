using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using MonoMod.Cil;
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

    /// <summary>A run made from the game's ClassicRun prefab, with the prefab's artifact manager.</summary>
    internal static GameObject ClassicRun() => UnityEngine.Object.Instantiate(
        UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ClassicRun/ClassicRun.prefab").WaitForCompletion());

    /// <summary>
    /// The manipulator that the plugin's Awake added to a game method's IL hook event, run on a
    /// static body shaped like the game's method; the patched body is loaded and handed back.
    /// </summary>
    internal static MethodInfo Patch(Type hooks, string hookedMethod, Type owner, Type returns, Type[] parameters,
        Action<Mono.Cecil.Cil.ILProcessor, ModuleDefinition> emit)
    {
        Load();
        var manipulator = ((Delegate)hooks.GetField(hookedMethod, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
            .GetInvocationList().Single(d => d.Method.DeclaringType == owner);
        var module = ModuleDefinition.CreateModule("GameIL" + Guid.NewGuid().ToString("N"), ModuleKind.Dll);
        var type = new TypeDefinition("Game", "Body", Mono.Cecil.TypeAttributes.Public | Mono.Cecil.TypeAttributes.Abstract | Mono.Cecil.TypeAttributes.Sealed, module.TypeSystem.Object);
        module.Types.Add(type);
        var method = new MethodDefinition("Call", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, module.ImportReference(returns));
        foreach (Type parameter in parameters) method.Parameters.Add(new ParameterDefinition(module.ImportReference(parameter)));
        type.Methods.Add(method);
        emit(method.Body.GetILProcessor(), module);
        new ILContext(method).Invoke((ILContext.Manipulator)manipulator);
        using var stream = new MemoryStream();
        module.Write(stream);
        return Assembly.Load(stream.ToArray()).GetType("Game.Body").GetMethod("Call");
    }
}
