// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using System;
using UnityEngine;
using UnityEngine.Events;
namespace On.RoR2.UI
{
    public static class PickupPickerPanel
    {
        public delegate void orig_SetPickupOptions(global::RoR2.UI.PickupPickerPanel self, global::RoR2.PickupPickerController.Option[] options);
        public delegate void hook_SetPickupOptions(orig_SetPickupOptions orig, global::RoR2.UI.PickupPickerPanel self, global::RoR2.PickupPickerController.Option[] options);
        public static readonly StandIn.HookList<orig_SetPickupOptions> SetPickupOptions_Hooks = new StandIn.HookList<orig_SetPickupOptions>();
        public static event hook_SetPickupOptions SetPickupOptions { add => SetPickupOptions_Hooks.Add(value); remove => SetPickupOptions_Hooks.Remove(value); }
    }
}
