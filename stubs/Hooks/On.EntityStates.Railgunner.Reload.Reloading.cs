// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates;
using EntityStates.Railgunner.Reload;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.EntityStates.Railgunner.Reload
{
    public static class Reloading
    {
        public delegate void orig_OnEnter(global::EntityStates.Railgunner.Reload.Reloading self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Railgunner.Reload.Reloading self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
