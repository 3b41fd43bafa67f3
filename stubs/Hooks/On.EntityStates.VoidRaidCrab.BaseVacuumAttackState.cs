// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.Missions.BrotherEncounter;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
namespace On.EntityStates.VoidRaidCrab
{
    public static class BaseVacuumAttackState
    {
        public delegate void orig_OnEnter(global::EntityStates.VoidRaidCrab.BaseVacuumAttackState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.VoidRaidCrab.BaseVacuumAttackState self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
