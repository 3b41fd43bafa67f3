// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Logging;
using EntityStates.MeridianEvent;
using EntityStates.PrimeMeridian;
using R2API;
using RoR2;
using RoR2.Achievements;
using RoR2.ExpansionManagement;
using RoR2.UI.LogBook;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unit = UnityEngine.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class VoidRaidGauntletController
    {
        public delegate void orig_SpawnOutroPortal(global::RoR2.VoidRaidGauntletController self);
        public delegate void hook_SpawnOutroPortal(orig_SpawnOutroPortal orig, global::RoR2.VoidRaidGauntletController self);
        public static readonly StandIn.HookList<orig_SpawnOutroPortal> SpawnOutroPortal_Hooks = new StandIn.HookList<orig_SpawnOutroPortal>();
        public static event hook_SpawnOutroPortal SpawnOutroPortal { add => SpawnOutroPortal_Hooks.Add(value); remove => SpawnOutroPortal_Hooks.Remove(value); }
        public delegate void orig_Start(global::RoR2.VoidRaidGauntletController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.VoidRaidGauntletController self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate void orig_TryShuffleData(global::RoR2.VoidRaidGauntletController self, ulong seed);
        public delegate void hook_TryShuffleData(orig_TryShuffleData orig, global::RoR2.VoidRaidGauntletController self, ulong seed);
        public static readonly StandIn.HookList<orig_TryShuffleData> TryShuffleData_Hooks = new StandIn.HookList<orig_TryShuffleData>();
        public static event hook_TryShuffleData TryShuffleData { add => TryShuffleData_Hooks.Add(value); remove => TryShuffleData_Hooks.Remove(value); }
    }
}
