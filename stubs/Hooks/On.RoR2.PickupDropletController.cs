// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class PickupDropletController
    {
        public delegate void orig_CreatePickup(global::RoR2.PickupDropletController droplet);
        public delegate void hook_CreatePickup(orig_CreatePickup orig, global::RoR2.PickupDropletController droplet);
        public static readonly StandIn.HookList<orig_CreatePickup> CreatePickup_Hooks = new StandIn.HookList<orig_CreatePickup>();
        public static event hook_CreatePickup CreatePickup { add => CreatePickup_Hooks.Add(value); remove => CreatePickup_Hooks.Remove(value); }
    }
}
