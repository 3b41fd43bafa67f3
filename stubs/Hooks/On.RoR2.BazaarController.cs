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
    public static class BazaarController
    {
        public delegate void orig_Start(global::RoR2.BazaarController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.BazaarController self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
    }
}
