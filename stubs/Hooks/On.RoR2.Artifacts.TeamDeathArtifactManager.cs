// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Artifacts;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
namespace On.RoR2.Artifacts
{
    public static class TeamDeathArtifactManager
    {
        public delegate void orig_OnServerCharacterDeathGlobal(DamageReport damageReport);
        public delegate void hook_OnServerCharacterDeathGlobal(orig_OnServerCharacterDeathGlobal orig, DamageReport damageReport);
        public static readonly StandIn.HookList<orig_OnServerCharacterDeathGlobal> OnServerCharacterDeathGlobal_Hooks = new StandIn.HookList<orig_OnServerCharacterDeathGlobal>();
        public static event hook_OnServerCharacterDeathGlobal OnServerCharacterDeathGlobal { add => OnServerCharacterDeathGlobal_Hooks.Add(value); remove => OnServerCharacterDeathGlobal_Hooks.Remove(value); }
    }
}
