// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates;
using EntityStates.SolusHeart;
using Hauler = EntityStates.IronHauler.Weapon.ShootProjectile;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.EntityStates.SolusHeart
{
    public static class SolusHeartBossBaseState
    {
        public delegate void orig_OnEnter(global::EntityStates.SolusHeart.SolusHeartBossBaseState state);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.SolusHeart.SolusHeartBossBaseState state);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
