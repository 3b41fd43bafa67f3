// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.TitanMonster;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace On.RoR2
{
    public static class ItemStealController
    {
        public delegate void orig_StartSteal(global::RoR2.ItemStealController self, global::System.Func<global::RoR2.CharacterMaster, bool> filter);
        public delegate void hook_StartSteal(orig_StartSteal orig, global::RoR2.ItemStealController self, global::System.Func<global::RoR2.CharacterMaster, bool> filter);
        public static readonly StandIn.HookList<orig_StartSteal> StartSteal_Hooks = new StandIn.HookList<orig_StartSteal>();
        public static event hook_StartSteal StartSteal { add => StartSteal_Hooks.Add(value); remove => StartSteal_Hooks.Remove(value); }
    }
}
