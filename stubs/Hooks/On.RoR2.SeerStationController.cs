// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using System;
using UnityEngine;
namespace On.RoR2
{
    public static class SeerStationController
    {
        public delegate void orig_SetRunNextStageToTarget(global::RoR2.SeerStationController self);
        public delegate void hook_SetRunNextStageToTarget(orig_SetRunNextStageToTarget orig, global::RoR2.SeerStationController self);
        public static readonly StandIn.HookList<orig_SetRunNextStageToTarget> SetRunNextStageToTarget_Hooks = new StandIn.HookList<orig_SetRunNextStageToTarget>();
        public static event hook_SetRunNextStageToTarget SetRunNextStageToTarget { add => SetRunNextStageToTarget_Hooks.Add(value); remove => SetRunNextStageToTarget_Hooks.Remove(value); }
    }
}
