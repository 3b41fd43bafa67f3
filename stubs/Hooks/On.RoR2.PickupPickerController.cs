// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.UI;
using System.Linq;
using System.Runtime.CompilerServices;
using UE = UnityEngine;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class PickupPickerController
    {
        public delegate string orig_GetContextString(global::RoR2.PickupPickerController self, Interactor activator);
        public delegate string hook_GetContextString(orig_GetContextString orig, global::RoR2.PickupPickerController self, Interactor activator);
        public static readonly StandIn.HookList<orig_GetContextString> GetContextString_Hooks = new StandIn.HookList<orig_GetContextString>();
        public static event hook_GetContextString GetContextString { add => GetContextString_Hooks.Add(value); remove => GetContextString_Hooks.Remove(value); }
        public delegate global::RoR2.PickupPickerController.Option[] orig_GetOptionsFromPickupState(UniquePickup pickup);
        public delegate global::RoR2.PickupPickerController.Option[] hook_GetOptionsFromPickupState(orig_GetOptionsFromPickupState orig, UniquePickup pickup);
        public static readonly StandIn.HookList<orig_GetOptionsFromPickupState> GetOptionsFromPickupState_Hooks = new StandIn.HookList<orig_GetOptionsFromPickupState>();
        public static event hook_GetOptionsFromPickupState GetOptionsFromPickupState { add => GetOptionsFromPickupState_Hooks.Add(value); remove => GetOptionsFromPickupState_Hooks.Remove(value); }
        public delegate void orig_FixedUpdateServer(global::RoR2.PickupPickerController picker);
        public delegate void hook_FixedUpdateServer(orig_FixedUpdateServer orig, global::RoR2.PickupPickerController picker);
        public static readonly StandIn.HookList<orig_FixedUpdateServer> FixedUpdateServer_Hooks = new StandIn.HookList<orig_FixedUpdateServer>();
        public static event hook_FixedUpdateServer FixedUpdateServer { add => FixedUpdateServer_Hooks.Add(value); remove => FixedUpdateServer_Hooks.Remove(value); }
    }
}
