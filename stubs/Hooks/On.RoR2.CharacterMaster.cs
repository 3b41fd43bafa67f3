// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using HG;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Artifacts;
using RoR2.Items;
using RoR2.Navigation;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;
namespace On.RoR2
{
    public static class CharacterMaster
    {
        public delegate void orig_SpawnRemoteOperationDrone(global::RoR2.CharacterMaster self, string droneBodyToSpawn, uint moneyToUse);
        public delegate void hook_SpawnRemoteOperationDrone(orig_SpawnRemoteOperationDrone orig, global::RoR2.CharacterMaster self, string droneBodyToSpawn, uint moneyToUse);
        public static readonly StandIn.HookList<orig_SpawnRemoteOperationDrone> SpawnRemoteOperationDrone_Hooks = new StandIn.HookList<orig_SpawnRemoteOperationDrone>();
        public static event hook_SpawnRemoteOperationDrone SpawnRemoteOperationDrone { add => SpawnRemoteOperationDrone_Hooks.Add(value); remove => SpawnRemoteOperationDrone_Hooks.Remove(value); }
        public delegate void orig_GiveMoney_uint_bool(global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);
        public delegate void hook_GiveMoney_uint_bool(orig_GiveMoney_uint_bool orig, global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);
        public static readonly StandIn.HookList<orig_GiveMoney_uint_bool> GiveMoney_uint_bool_Hooks = new StandIn.HookList<orig_GiveMoney_uint_bool>();
        public static event hook_GiveMoney_uint_bool GiveMoney_uint_bool { add => GiveMoney_uint_bool_Hooks.Add(value); remove => GiveMoney_uint_bool_Hooks.Remove(value); }
        public delegate void orig_GiveExperience(global::RoR2.CharacterMaster self, ulong amount);
        public delegate void hook_GiveExperience(orig_GiveExperience orig, global::RoR2.CharacterMaster self, ulong amount);
        public static readonly StandIn.HookList<orig_GiveExperience> GiveExperience_Hooks = new StandIn.HookList<orig_GiveExperience>();
        public static event hook_GiveExperience GiveExperience { add => GiveExperience_Hooks.Add(value); remove => GiveExperience_Hooks.Remove(value); }
        public delegate global::RoR2.CharacterBody orig_SpawnBody_SpawnBodyArgs(global::RoR2.CharacterMaster self, global::RoR2.CharacterMaster.SpawnBodyArgs args);
        public delegate global::RoR2.CharacterBody hook_SpawnBody_SpawnBodyArgs(orig_SpawnBody_SpawnBodyArgs orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterMaster.SpawnBodyArgs args);
        public static readonly StandIn.HookList<orig_SpawnBody_SpawnBodyArgs> SpawnBody_SpawnBodyArgs_Hooks = new StandIn.HookList<orig_SpawnBody_SpawnBodyArgs>();
        public static event hook_SpawnBody_SpawnBodyArgs SpawnBody_SpawnBodyArgs { add => SpawnBody_SpawnBodyArgs_Hooks.Add(value); remove => SpawnBody_SpawnBodyArgs_Hooks.Remove(value); }
        public delegate void orig_OnDestroy(global::RoR2.CharacterMaster self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, global::RoR2.CharacterMaster self);
        public static readonly StandIn.HookList<orig_OnDestroy> OnDestroy_Hooks = new StandIn.HookList<orig_OnDestroy>();
        public static event hook_OnDestroy OnDestroy { add => OnDestroy_Hooks.Add(value); remove => OnDestroy_Hooks.Remove(value); }
        public delegate void orig_OnBodyDeath(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyDeath(orig_OnBodyDeath orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public static readonly StandIn.HookList<orig_OnBodyDeath> OnBodyDeath_Hooks = new StandIn.HookList<orig_OnBodyDeath>();
        public static event hook_OnBodyDeath OnBodyDeath { add => OnBodyDeath_Hooks.Add(value); remove => OnBodyDeath_Hooks.Remove(value); }
        public delegate void orig_OnBodyStart(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate void hook_OnBodyStart(orig_OnBodyStart orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public static readonly StandIn.HookList<orig_OnBodyStart> OnBodyStart_Hooks = new StandIn.HookList<orig_OnBodyStart>();
        public static event hook_OnBodyStart OnBodyStart { add => OnBodyStart_Hooks.Add(value); remove => OnBodyStart_Hooks.Remove(value); }
        public delegate bool orig_GetInRemoteOp(global::RoR2.CharacterMaster master);
        public delegate bool hook_GetInRemoteOp(orig_GetInRemoteOp orig, global::RoR2.CharacterMaster master);
        public static readonly StandIn.HookList<orig_GetInRemoteOp> GetInRemoteOp_Hooks = new StandIn.HookList<orig_GetInRemoteOp>();
        public static event hook_GetInRemoteOp GetInRemoteOp { add => GetInRemoteOp_Hooks.Add(value); remove => GetInRemoteOp_Hooks.Remove(value); }
    }
}
