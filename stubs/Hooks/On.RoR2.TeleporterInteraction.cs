// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Logging;
using EntityStates.PrimeMeridian;
using Object = UnityEngine.Object;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unit = UnityEngine.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class TeleporterInteraction
    {
        public delegate void orig_Start(global::RoR2.TeleporterInteraction self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.TeleporterInteraction self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate bool orig_TrySetTeleporterIndicatorDiscovered(global::RoR2.TeleporterInteraction self, bool newDiscoveredState);
        public delegate bool hook_TrySetTeleporterIndicatorDiscovered(orig_TrySetTeleporterIndicatorDiscovered orig, global::RoR2.TeleporterInteraction self, bool newDiscoveredState);
        public static readonly StandIn.HookList<orig_TrySetTeleporterIndicatorDiscovered> TrySetTeleporterIndicatorDiscovered_Hooks = new StandIn.HookList<orig_TrySetTeleporterIndicatorDiscovered>();
        public static event hook_TrySetTeleporterIndicatorDiscovered TrySetTeleporterIndicatorDiscovered { add => TrySetTeleporterIndicatorDiscovered_Hooks.Add(value); remove => TrySetTeleporterIndicatorDiscovered_Hooks.Remove(value); }
        public delegate void orig_OnInteractionBegin(global::RoR2.TeleporterInteraction self, Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.TeleporterInteraction self, Interactor activator);
        public static readonly StandIn.HookList<orig_OnInteractionBegin> OnInteractionBegin_Hooks = new StandIn.HookList<orig_OnInteractionBegin>();
        public static event hook_OnInteractionBegin OnInteractionBegin { add => OnInteractionBegin_Hooks.Add(value); remove => OnInteractionBegin_Hooks.Remove(value); }
    }
}
