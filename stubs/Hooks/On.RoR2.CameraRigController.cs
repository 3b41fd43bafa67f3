// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class CameraRigController
    {
        public delegate void orig_EarlyUpdate(global::RoR2.CameraRigController self);
        public delegate void hook_EarlyUpdate(orig_EarlyUpdate orig, global::RoR2.CameraRigController self);
        public static readonly StandIn.HookList<orig_EarlyUpdate> EarlyUpdate_Hooks = new StandIn.HookList<orig_EarlyUpdate>();
        public static event hook_EarlyUpdate EarlyUpdate { add => EarlyUpdate_Hooks.Add(value); remove => EarlyUpdate_Hooks.Remove(value); }
        public delegate void orig_GenerateCameraModeContext(global::RoR2.CameraRigController self, out CameraModes.CameraModeBase.CameraModeContext result);
        public delegate void hook_GenerateCameraModeContext(orig_GenerateCameraModeContext orig, global::RoR2.CameraRigController self, out CameraModes.CameraModeBase.CameraModeContext result);
        public static readonly StandIn.HookList<orig_GenerateCameraModeContext> GenerateCameraModeContext_Hooks = new StandIn.HookList<orig_GenerateCameraModeContext>();
        public static event hook_GenerateCameraModeContext GenerateCameraModeContext { add => GenerateCameraModeContext_Hooks.Add(value); remove => GenerateCameraModeContext_Hooks.Remove(value); }
    }
}
