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
namespace On.EntityStates.BrotherMonster
{
    public static class SpellChannelExitState
    {
        public delegate void orig_OnExit(global::EntityStates.BrotherMonster.SpellChannelExitState self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.BrotherMonster.SpellChannelExitState self);
        public static readonly StandIn.HookList<orig_OnExit> OnExit_Hooks = new StandIn.HookList<orig_OnExit>();
        public static event hook_OnExit OnExit { add => OnExit_Hooks.Add(value); remove => OnExit_Hooks.Remove(value); }
    }
}
