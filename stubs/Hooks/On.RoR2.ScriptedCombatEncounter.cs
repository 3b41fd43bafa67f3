// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates.Missions.BrotherEncounter;
using EntityStates.SolusHeart.Giant;
using R2API;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class ScriptedCombatEncounter
    {
        public delegate void orig_BeginEncounter(global::RoR2.ScriptedCombatEncounter self);
        public delegate void hook_BeginEncounter(orig_BeginEncounter orig, global::RoR2.ScriptedCombatEncounter self);
        public static readonly StandIn.HookList<orig_BeginEncounter> BeginEncounter_Hooks = new StandIn.HookList<orig_BeginEncounter>();
        public static event hook_BeginEncounter BeginEncounter { add => BeginEncounter_Hooks.Add(value); remove => BeginEncounter_Hooks.Remove(value); }
    }
}
