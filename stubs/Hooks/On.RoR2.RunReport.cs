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
    public static class RunReport
    {
        public static class PlayerInfo
        {
            public delegate global::RoR2.RunReport.PlayerInfo orig_Generate(global::RoR2.PlayerCharacterMasterController player, GameEndingDef ending);
            public delegate global::RoR2.RunReport.PlayerInfo hook_Generate(orig_Generate orig, global::RoR2.PlayerCharacterMasterController player, GameEndingDef ending);
            public static readonly StandIn.HookList<orig_Generate> Generate_Hooks = new StandIn.HookList<orig_Generate>();
            public static event hook_Generate Generate { add => Generate_Hooks.Add(value); remove => Generate_Hooks.Remove(value); }
        }
    }
}
