// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Items;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class PurchaseInteraction
    {
        public delegate bool orig_CanBeAffordedByInteractor(global::RoR2.PurchaseInteraction self, Interactor activator);
        public delegate bool hook_CanBeAffordedByInteractor(orig_CanBeAffordedByInteractor orig, global::RoR2.PurchaseInteraction self, Interactor activator);
        public static readonly StandIn.HookList<orig_CanBeAffordedByInteractor> CanBeAffordedByInteractor_Hooks = new StandIn.HookList<orig_CanBeAffordedByInteractor>();
        public static event hook_CanBeAffordedByInteractor CanBeAffordedByInteractor { add => CanBeAffordedByInteractor_Hooks.Add(value); remove => CanBeAffordedByInteractor_Hooks.Remove(value); }
        public delegate string orig_GetContextString(global::RoR2.PurchaseInteraction self, Interactor activator);
        public delegate string hook_GetContextString(orig_GetContextString orig, global::RoR2.PurchaseInteraction self, Interactor activator);
        public static readonly StandIn.HookList<orig_GetContextString> GetContextString_Hooks = new StandIn.HookList<orig_GetContextString>();
        public static event hook_GetContextString GetContextString { add => GetContextString_Hooks.Add(value); remove => GetContextString_Hooks.Remove(value); }
        public delegate void orig_UpdateHologramContent(global::RoR2.PurchaseInteraction self, GameObject hologramContentObject, Transform viewer);
        public delegate void hook_UpdateHologramContent(orig_UpdateHologramContent orig, global::RoR2.PurchaseInteraction self, GameObject hologramContentObject, Transform viewer);
        public static readonly StandIn.HookList<orig_UpdateHologramContent> UpdateHologramContent_Hooks = new StandIn.HookList<orig_UpdateHologramContent>();
        public static event hook_UpdateHologramContent UpdateHologramContent { add => UpdateHologramContent_Hooks.Add(value); remove => UpdateHologramContent_Hooks.Remove(value); }
        public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction purchase, Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction purchase, Interactor activator);
        public static readonly StandIn.HookList<orig_OnInteractionBegin> OnInteractionBegin_Hooks = new StandIn.HookList<orig_OnInteractionBegin>();
        public static event hook_OnInteractionBegin OnInteractionBegin { add => OnInteractionBegin_Hooks.Add(value); remove => OnInteractionBegin_Hooks.Remove(value); }
    }
}
