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
    public static class SceneObjectSpawnGroup
    {
        public delegate void orig_DoSpawns(global::RoR2.SceneObjectSpawnGroup self);
        public delegate void hook_DoSpawns(orig_DoSpawns orig, global::RoR2.SceneObjectSpawnGroup self);
        public static readonly StandIn.HookList<orig_DoSpawns> DoSpawns_Hooks = new StandIn.HookList<orig_DoSpawns>();
        public static event hook_DoSpawns DoSpawns { add => DoSpawns_Hooks.Add(value); remove => DoSpawns_Hooks.Remove(value); }
    }
}
