// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates.SolusHeart.Giant;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class GenericSkill
    {
        public delegate void orig_OnExecute(global::RoR2.GenericSkill skill);
        public delegate void hook_OnExecute(orig_OnExecute orig, global::RoR2.GenericSkill skill);
        public static readonly StandIn.HookList<orig_OnExecute> OnExecute_Hooks = new StandIn.HookList<orig_OnExecute>();
        public static event hook_OnExecute OnExecute { add => OnExecute_Hooks.Add(value); remove => OnExecute_Hooks.Remove(value); }
        public delegate bool orig_CanExecute(global::RoR2.GenericSkill skill);
        public delegate bool hook_CanExecute(orig_CanExecute orig, global::RoR2.GenericSkill skill);
        public static readonly StandIn.HookList<orig_CanExecute> CanExecute_Hooks = new StandIn.HookList<orig_CanExecute>();
        public static event hook_CanExecute CanExecute { add => CanExecute_Hooks.Add(value); remove => CanExecute_Hooks.Remove(value); }
        public delegate bool orig_IsReady(global::RoR2.GenericSkill skill);
        public delegate bool hook_IsReady(orig_IsReady orig, global::RoR2.GenericSkill skill);
        public static readonly StandIn.HookList<orig_IsReady> IsReady_Hooks = new StandIn.HookList<orig_IsReady>();
        public static event hook_IsReady IsReady { add => IsReady_Hooks.Add(value); remove => IsReady_Hooks.Remove(value); }
        public delegate void orig_ManagedFixedUpdate(global::RoR2.GenericSkill skill, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.GenericSkill skill, float deltaTime);
        public static readonly StandIn.HookList<orig_ManagedFixedUpdate> ManagedFixedUpdate_Hooks = new StandIn.HookList<orig_ManagedFixedUpdate>();
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate { add => ManagedFixedUpdate_Hooks.Add(value); remove => ManagedFixedUpdate_Hooks.Remove(value); }
        public delegate float orig_CalculateFinalRechargeInterval(global::RoR2.GenericSkill self);
        public delegate float hook_CalculateFinalRechargeInterval(orig_CalculateFinalRechargeInterval orig, global::RoR2.GenericSkill self);
        public static readonly StandIn.HookList<orig_CalculateFinalRechargeInterval> CalculateFinalRechargeInterval_Hooks = new StandIn.HookList<orig_CalculateFinalRechargeInterval>();
        public static event hook_CalculateFinalRechargeInterval CalculateFinalRechargeInterval { add => CalculateFinalRechargeInterval_Hooks.Add(value); remove => CalculateFinalRechargeInterval_Hooks.Remove(value); }
    }
}
