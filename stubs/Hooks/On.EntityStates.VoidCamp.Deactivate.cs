// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using System;
using UnityEngine;
namespace On.EntityStates.VoidCamp
{
    public static class Deactivate
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidCamp.Deactivate self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidCamp.Deactivate self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
