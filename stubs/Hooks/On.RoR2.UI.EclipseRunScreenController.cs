// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace On.RoR2.UI
{
    public static class EclipseRunScreenController
    {
        public delegate void orig_UpdateDisplayedSurvivor(global::RoR2.UI.EclipseRunScreenController self);
        public delegate void hook_UpdateDisplayedSurvivor(orig_UpdateDisplayedSurvivor orig, global::RoR2.UI.EclipseRunScreenController self);
        public static readonly StandIn.HookList<orig_UpdateDisplayedSurvivor> UpdateDisplayedSurvivor_Hooks = new StandIn.HookList<orig_UpdateDisplayedSurvivor>();
        public static event hook_UpdateDisplayedSurvivor UpdateDisplayedSurvivor { add => UpdateDisplayedSurvivor_Hooks.Add(value); remove => UpdateDisplayedSurvivor_Hooks.Remove(value); }
        public delegate void orig_BeginGamemode(global::RoR2.UI.EclipseRunScreenController self);
        public delegate void hook_BeginGamemode(orig_BeginGamemode orig, global::RoR2.UI.EclipseRunScreenController self);
        public static readonly StandIn.HookList<orig_BeginGamemode> BeginGamemode_Hooks = new StandIn.HookList<orig_BeginGamemode>();
        public static event hook_BeginGamemode BeginGamemode { add => BeginGamemode_Hooks.Add(value); remove => BeginGamemode_Hooks.Remove(value); }
    }
}
