// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class MoneyPickup
    {
        public delegate void orig_OnTriggerStay(global::RoR2.MoneyPickup self, Collider other);
        public delegate void hook_OnTriggerStay(orig_OnTriggerStay orig, global::RoR2.MoneyPickup self, Collider other);
        public static readonly StandIn.HookList<orig_OnTriggerStay> OnTriggerStay_Hooks = new StandIn.HookList<orig_OnTriggerStay>();
        public static event hook_OnTriggerStay OnTriggerStay { add => OnTriggerStay_Hooks.Add(value); remove => OnTriggerStay_Hooks.Remove(value); }
    }
}
