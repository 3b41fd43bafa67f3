// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace On.EntityStates.Missions.BrotherEncounter
{
    public static class BrotherEncounterPhaseBaseState
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
