// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using MonoMod.Cil;
using R2API;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class SolusVendorShrineController
    {
        public delegate void orig_StartInteractionServer(global::RoR2.SolusVendorShrineController self, Interactor interactor);
        public delegate void hook_StartInteractionServer(orig_StartInteractionServer orig, global::RoR2.SolusVendorShrineController self, Interactor interactor);
        public static readonly StandIn.HookList<orig_StartInteractionServer> StartInteractionServer_Hooks = new StandIn.HookList<orig_StartInteractionServer>();
        public static event hook_StartInteractionServer StartInteractionServer { add => StartInteractionServer_Hooks.Add(value); remove => StartInteractionServer_Hooks.Remove(value); }
        public delegate bool orig_HasKeyItem(global::RoR2.SolusVendorShrineController self);
        public delegate bool hook_HasKeyItem(orig_HasKeyItem orig, global::RoR2.SolusVendorShrineController self);
        public static readonly StandIn.HookList<orig_HasKeyItem> HasKeyItem_Hooks = new StandIn.HookList<orig_HasKeyItem>();
        public static event hook_HasKeyItem HasKeyItem { add => HasKeyItem_Hooks.Add(value); remove => HasKeyItem_Hooks.Remove(value); }
        public delegate void orig_HandleGivenItem(global::RoR2.SolusVendorShrineController self, int pickup);
        public delegate void hook_HandleGivenItem(orig_HandleGivenItem orig, global::RoR2.SolusVendorShrineController self, int pickup);
        public static readonly StandIn.HookList<orig_HandleGivenItem> HandleGivenItem_Hooks = new StandIn.HookList<orig_HandleGivenItem>();
        public static event hook_HandleGivenItem HandleGivenItem { add => HandleGivenItem_Hooks.Add(value); remove => HandleGivenItem_Hooks.Remove(value); }
    }
}
