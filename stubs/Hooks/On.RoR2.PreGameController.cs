// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class PreGameController
    {
        public delegate void orig_StartRun(global::RoR2.PreGameController self);
        public delegate void hook_StartRun(orig_StartRun orig, global::RoR2.PreGameController self);
        public static readonly StandIn.HookList<orig_StartRun> StartRun_Hooks = new StandIn.HookList<orig_StartRun>();
        public static event hook_StartRun StartRun { add => StartRun_Hooks.Add(value); remove => StartRun_Hooks.Remove(value); }
        public delegate void orig_StartLaunch(global::RoR2.PreGameController self);
        public delegate void hook_StartLaunch(orig_StartLaunch orig, global::RoR2.PreGameController self);
        public static readonly StandIn.HookList<orig_StartLaunch> StartLaunch_Hooks = new StandIn.HookList<orig_StartLaunch>();
        public static event hook_StartLaunch StartLaunch { add => StartLaunch_Hooks.Add(value); remove => StartLaunch_Hooks.Remove(value); }
    }
}
