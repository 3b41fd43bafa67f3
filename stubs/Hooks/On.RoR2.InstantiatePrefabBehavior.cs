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
    public static class InstantiatePrefabBehavior
    {
        public delegate void orig_InstantiatePrefab(global::RoR2.InstantiatePrefabBehavior self);
        public delegate void hook_InstantiatePrefab(orig_InstantiatePrefab orig, global::RoR2.InstantiatePrefabBehavior self);
        public static readonly StandIn.HookList<orig_InstantiatePrefab> InstantiatePrefab_Hooks = new StandIn.HookList<orig_InstantiatePrefab>();
        public static event hook_InstantiatePrefab InstantiatePrefab { add => InstantiatePrefab_Hooks.Add(value); remove => InstantiatePrefab_Hooks.Remove(value); }
    }
}
