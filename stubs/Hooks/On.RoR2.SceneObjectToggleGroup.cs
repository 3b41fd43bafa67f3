// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class SceneObjectToggleGroup
    {
        public delegate void orig_Generate(global::RoR2.SceneObjectToggleGroup self);
        public delegate void hook_Generate(orig_Generate orig, global::RoR2.SceneObjectToggleGroup self);
        public static readonly StandIn.HookList<orig_Generate> Generate_Hooks = new StandIn.HookList<orig_Generate>();
        public static event hook_Generate Generate { add => Generate_Hooks.Add(value); remove => Generate_Hooks.Remove(value); }
    }
}
