// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Logging;
using EntityStates.PrimeMeridian;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unit = UnityEngine.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace On.EntityStates.PrimeMeridian
{
    public static class LunarGazeLaserCharge
    {
        public delegate void orig_OnEnter(global::EntityStates.PrimeMeridian.LunarGazeLaserCharge self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.PrimeMeridian.LunarGazeLaserCharge self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
