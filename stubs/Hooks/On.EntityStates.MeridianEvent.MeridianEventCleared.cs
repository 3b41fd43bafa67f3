// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using EntityStates.MeridianEvent;
using R2API;
using RoR2;
using RoR2.Achievements;
using RoR2.ExpansionManagement;
using RoR2.UI.LogBook;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace On.EntityStates.MeridianEvent
{
    public static class MeridianEventCleared
    {
        public delegate void orig_OnEnter(global::EntityStates.MeridianEvent.MeridianEventCleared self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.MeridianEvent.MeridianEventCleared self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
