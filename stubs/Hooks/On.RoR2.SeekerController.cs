// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using EntityStates;
using EntityStates.Seeker;
using R2API;
using RoR2;
using RoR2.HudOverlay;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class SeekerController
    {
        public delegate void orig_OnEnable(global::RoR2.SeekerController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.SeekerController self);
        public static readonly StandIn.HookList<orig_OnEnable> OnEnable_Hooks = new StandIn.HookList<orig_OnEnable>();
        public static event hook_OnEnable OnEnable { add => OnEnable_Hooks.Add(value); remove => OnEnable_Hooks.Remove(value); }
        public delegate void orig_Start(global::RoR2.SeekerController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.SeekerController self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate void orig_FixedUpdate(global::RoR2.SeekerController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.SeekerController self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
    }
}
