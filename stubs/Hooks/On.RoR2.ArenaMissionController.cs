// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using System;
using UnityEngine;
namespace On.RoR2
{
    public static class ArenaMissionController
    {
        public delegate void orig_EndRound(global::RoR2.ArenaMissionController self);
        public delegate void hook_EndRound(orig_EndRound orig, global::RoR2.ArenaMissionController self);
        public static readonly StandIn.HookList<orig_EndRound> EndRound_Hooks = new StandIn.HookList<orig_EndRound>();
        public static event hook_EndRound EndRound { add => EndRound_Hooks.Add(value); remove => EndRound_Hooks.Remove(value); }
    }
}
