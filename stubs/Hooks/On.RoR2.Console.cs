// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInDependency = BepInEx.BepInDependency;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HG;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Path = System.IO.Path;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.ConVar;
using RoR2.Networking;
using RoR2.Stats;
using RoR2.UI;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace On.RoR2
{
    public static class Console
    {
        public delegate void orig_SaveArchiveConVars(global::RoR2.Console self);
        public delegate void hook_SaveArchiveConVars(orig_SaveArchiveConVars orig, global::RoR2.Console self);
        public static readonly StandIn.HookList<orig_SaveArchiveConVars> SaveArchiveConVars_Hooks = new StandIn.HookList<orig_SaveArchiveConVars>();
        public static event hook_SaveArchiveConVars SaveArchiveConVars { add => SaveArchiveConVars_Hooks.Add(value); remove => SaveArchiveConVars_Hooks.Remove(value); }
    }
}
