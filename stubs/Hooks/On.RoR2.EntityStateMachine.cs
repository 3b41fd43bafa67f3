// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using System;
using System.Linq;
using System.Reflection;
namespace On.RoR2
{
    public static class EntityStateMachine
    {
        public delegate void orig_ManagedFixedUpdate(global::RoR2.EntityStateMachine machine, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.EntityStateMachine machine, float deltaTime);
        public static readonly StandIn.HookList<orig_ManagedFixedUpdate> ManagedFixedUpdate_Hooks = new StandIn.HookList<orig_ManagedFixedUpdate>();
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate { add => ManagedFixedUpdate_Hooks.Add(value); remove => ManagedFixedUpdate_Hooks.Remove(value); }
        public delegate void orig_ManagedUpdate(global::RoR2.EntityStateMachine machine);
        public delegate void hook_ManagedUpdate(orig_ManagedUpdate orig, global::RoR2.EntityStateMachine machine);
        public static readonly StandIn.HookList<orig_ManagedUpdate> ManagedUpdate_Hooks = new StandIn.HookList<orig_ManagedUpdate>();
        public static event hook_ManagedUpdate ManagedUpdate { add => ManagedUpdate_Hooks.Add(value); remove => ManagedUpdate_Hooks.Remove(value); }
        public delegate void orig_SetState(global::RoR2.EntityStateMachine machine, global::EntityStates.EntityState state);
        public delegate void hook_SetState(orig_SetState orig, global::RoR2.EntityStateMachine machine, global::EntityStates.EntityState state);
        public static readonly StandIn.HookList<orig_SetState> SetState_Hooks = new StandIn.HookList<orig_SetState>();
        public static event hook_SetState SetState { add => SetState_Hooks.Add(value); remove => SetState_Hooks.Remove(value); }
    }
}
