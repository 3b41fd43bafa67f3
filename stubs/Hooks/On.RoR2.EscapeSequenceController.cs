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
namespace On.RoR2
{
    public static class EscapeSequenceController
    {
        public delegate void orig_BeginEscapeSequence(global::RoR2.EscapeSequenceController self);
        public delegate void hook_BeginEscapeSequence(orig_BeginEscapeSequence orig, global::RoR2.EscapeSequenceController self);
        public static readonly StandIn.HookList<orig_BeginEscapeSequence> BeginEscapeSequence_Hooks = new StandIn.HookList<orig_BeginEscapeSequence>();
        public static event hook_BeginEscapeSequence BeginEscapeSequence { add => BeginEscapeSequence_Hooks.Add(value); remove => BeginEscapeSequence_Hooks.Remove(value); }
    }
}
