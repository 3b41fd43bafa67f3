// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class Stage
    {
        public delegate void orig_RespawnCharacter(global::RoR2.Stage self, global::RoR2.CharacterMaster characterMaster);
        public delegate void hook_RespawnCharacter(orig_RespawnCharacter orig, global::RoR2.Stage self, global::RoR2.CharacterMaster characterMaster);
        public static readonly StandIn.HookList<orig_RespawnCharacter> RespawnCharacter_Hooks = new StandIn.HookList<orig_RespawnCharacter>();
        public static event hook_RespawnCharacter RespawnCharacter { add => RespawnCharacter_Hooks.Add(value); remove => RespawnCharacter_Hooks.Remove(value); }
        public delegate Transform orig_GetPlayerSpawnTransform(global::RoR2.Stage self);
        public delegate Transform hook_GetPlayerSpawnTransform(orig_GetPlayerSpawnTransform orig, global::RoR2.Stage self);
        public static readonly StandIn.HookList<orig_GetPlayerSpawnTransform> GetPlayerSpawnTransform_Hooks = new StandIn.HookList<orig_GetPlayerSpawnTransform>();
        public static event hook_GetPlayerSpawnTransform GetPlayerSpawnTransform { add => GetPlayerSpawnTransform_Hooks.Add(value); remove => GetPlayerSpawnTransform_Hooks.Remove(value); }
        public delegate global::System.Collections.IEnumerator orig_Start(global::RoR2.Stage self);
        public delegate global::System.Collections.IEnumerator hook_Start(orig_Start orig, global::RoR2.Stage self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
    }
}
