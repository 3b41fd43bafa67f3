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
namespace On.RoR2
{
    public static class MeridianEventTriggerInteraction
    {
        public delegate void orig_HandleFSBFPhase2State(global::RoR2.MeridianEventTriggerInteraction self);
        public delegate void hook_HandleFSBFPhase2State(orig_HandleFSBFPhase2State orig, global::RoR2.MeridianEventTriggerInteraction self);
        public static readonly StandIn.HookList<orig_HandleFSBFPhase2State> HandleFSBFPhase2State_Hooks = new StandIn.HookList<orig_HandleFSBFPhase2State>();
        public static event hook_HandleFSBFPhase2State HandleFSBFPhase2State { add => HandleFSBFPhase2State_Hooks.Add(value); remove => HandleFSBFPhase2State_Hooks.Remove(value); }
    }
}
