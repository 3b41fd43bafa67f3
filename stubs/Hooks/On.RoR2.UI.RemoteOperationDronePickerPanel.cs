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
namespace On.RoR2.UI
{
    public static class RemoteOperationDronePickerPanel
    {
        public delegate int orig_GetDroneCost(global::RoR2.UI.RemoteOperationDronePickerPanel self, DroneDef drone);
        public delegate int hook_GetDroneCost(orig_GetDroneCost orig, global::RoR2.UI.RemoteOperationDronePickerPanel self, DroneDef drone);
        public static readonly StandIn.HookList<orig_GetDroneCost> GetDroneCost_Hooks = new StandIn.HookList<orig_GetDroneCost>();
        public static event hook_GetDroneCost GetDroneCost { add => GetDroneCost_Hooks.Add(value); remove => GetDroneCost_Hooks.Remove(value); }
    }
}
