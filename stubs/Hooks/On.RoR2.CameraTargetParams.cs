// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
namespace On.RoR2
{
    public static class CameraTargetParams
    {
        public delegate void orig_CalcParams(global::RoR2.CameraTargetParams self, out CharacterCameraParamsData dest);
        public delegate void hook_CalcParams(orig_CalcParams orig, global::RoR2.CameraTargetParams self, out CharacterCameraParamsData dest);
        public static readonly StandIn.HookList<orig_CalcParams> CalcParams_Hooks = new StandIn.HookList<orig_CalcParams>();
        public static event hook_CalcParams CalcParams { add => CalcParams_Hooks.Add(value); remove => CalcParams_Hooks.Remove(value); }
    }
}
