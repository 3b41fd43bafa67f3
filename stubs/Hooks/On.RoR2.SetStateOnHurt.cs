// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Networking;
using System;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class SetStateOnHurt
    {
        public delegate void orig_SetImmobilize(global::RoR2.SetStateOnHurt self, GameObject attacker, GameObject inflictor);
        public delegate void hook_SetImmobilize(orig_SetImmobilize orig, global::RoR2.SetStateOnHurt self, GameObject attacker, GameObject inflictor);
        public static readonly StandIn.HookList<orig_SetImmobilize> SetImmobilize_Hooks = new StandIn.HookList<orig_SetImmobilize>();
        public static event hook_SetImmobilize SetImmobilize { add => SetImmobilize_Hooks.Add(value); remove => SetImmobilize_Hooks.Remove(value); }
        public delegate void orig_SetStun(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetStun(orig_SetStun orig, global::RoR2.SetStateOnHurt self, float duration);
        public static readonly StandIn.HookList<orig_SetStun> SetStun_Hooks = new StandIn.HookList<orig_SetStun>();
        public static event hook_SetStun SetStun { add => SetStun_Hooks.Add(value); remove => SetStun_Hooks.Remove(value); }
        public delegate void orig_OverrideStun(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_OverrideStun(orig_OverrideStun orig, global::RoR2.SetStateOnHurt self, float duration);
        public static readonly StandIn.HookList<orig_OverrideStun> OverrideStun_Hooks = new StandIn.HookList<orig_OverrideStun>();
        public static event hook_OverrideStun OverrideStun { add => OverrideStun_Hooks.Add(value); remove => OverrideStun_Hooks.Remove(value); }
        public delegate void orig_SetFrozen(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetFrozen(orig_SetFrozen orig, global::RoR2.SetStateOnHurt self, float duration);
        public static readonly StandIn.HookList<orig_SetFrozen> SetFrozen_Hooks = new StandIn.HookList<orig_SetFrozen>();
        public static event hook_SetFrozen SetFrozen { add => SetFrozen_Hooks.Add(value); remove => SetFrozen_Hooks.Remove(value); }
        public delegate void orig_SetShock(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetShock(orig_SetShock orig, global::RoR2.SetStateOnHurt self, float duration);
        public static readonly StandIn.HookList<orig_SetShock> SetShock_Hooks = new StandIn.HookList<orig_SetShock>();
        public static event hook_SetShock SetShock { add => SetShock_Hooks.Add(value); remove => SetShock_Hooks.Remove(value); }
        public delegate void orig_SetCustomState(global::RoR2.SetStateOnHurt self, EntityStateIndex stateIndex, InterruptPriority interruptPriority, global::RoR2.SetStateOnHurt.CustomStateInfo info);
        public delegate void hook_SetCustomState(orig_SetCustomState orig, global::RoR2.SetStateOnHurt self, EntityStateIndex stateIndex, InterruptPriority interruptPriority, global::RoR2.SetStateOnHurt.CustomStateInfo info);
        public static readonly StandIn.HookList<orig_SetCustomState> SetCustomState_Hooks = new StandIn.HookList<orig_SetCustomState>();
        public static event hook_SetCustomState SetCustomState { add => SetCustomState_Hooks.Add(value); remove => SetCustomState_Hooks.Remove(value); }
    }
}
