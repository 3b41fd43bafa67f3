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
    public static class GenericPickupController
    {
        public delegate bool orig_BodyHasPickupPermission(global::RoR2.CharacterBody body, UniquePickup pickupState);
        public delegate bool hook_BodyHasPickupPermission(orig_BodyHasPickupPermission orig, global::RoR2.CharacterBody body, UniquePickup pickupState);
        public static readonly StandIn.HookList<orig_BodyHasPickupPermission> BodyHasPickupPermission_Hooks = new StandIn.HookList<orig_BodyHasPickupPermission>();
        public static event hook_BodyHasPickupPermission BodyHasPickupPermission { add => BodyHasPickupPermission_Hooks.Add(value); remove => BodyHasPickupPermission_Hooks.Remove(value); }
        public delegate void orig_AttemptGrant(global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public static readonly StandIn.HookList<orig_AttemptGrant> AttemptGrant_Hooks = new StandIn.HookList<orig_AttemptGrant>();
        public static event hook_AttemptGrant AttemptGrant { add => AttemptGrant_Hooks.Add(value); remove => AttemptGrant_Hooks.Remove(value); }
    }
}
