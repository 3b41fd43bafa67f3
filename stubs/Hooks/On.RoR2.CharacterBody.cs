// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_Start(global::RoR2.CharacterBody body);
        public delegate void hook_Start(orig_Start orig, global::RoR2.CharacterBody body);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static readonly StandIn.HookList<orig_RecalculateStats> RecalculateStats_Hooks = new StandIn.HookList<orig_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => RecalculateStats_Hooks.Add(value); remove => RecalculateStats_Hooks.Remove(value); }
    }
}
