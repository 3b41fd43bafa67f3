// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class SojournVehicleBase
    {
        public delegate void orig_FixedUpdate(global::RoR2.SojournVehicleBase self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.SojournVehicleBase self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
        public delegate void orig_FixedUpdateOverlapAttack(global::RoR2.SojournVehicleBase self);
        public delegate void hook_FixedUpdateOverlapAttack(orig_FixedUpdateOverlapAttack orig, global::RoR2.SojournVehicleBase self);
        public static readonly StandIn.HookList<orig_FixedUpdateOverlapAttack> FixedUpdateOverlapAttack_Hooks = new StandIn.HookList<orig_FixedUpdateOverlapAttack>();
        public static event hook_FixedUpdateOverlapAttack FixedUpdateOverlapAttack { add => FixedUpdateOverlapAttack_Hooks.Add(value); remove => FixedUpdateOverlapAttack_Hooks.Remove(value); }
        public delegate void orig_OnCollisionEnter(global::RoR2.SojournVehicleBase self, Collision collision);
        public delegate void hook_OnCollisionEnter(orig_OnCollisionEnter orig, global::RoR2.SojournVehicleBase self, Collision collision);
        public static readonly StandIn.HookList<orig_OnCollisionEnter> OnCollisionEnter_Hooks = new StandIn.HookList<orig_OnCollisionEnter>();
        public static event hook_OnCollisionEnter OnCollisionEnter { add => OnCollisionEnter_Hooks.Add(value); remove => OnCollisionEnter_Hooks.Remove(value); }
    }
}
