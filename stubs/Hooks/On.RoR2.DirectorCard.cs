// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.Artifacts;
using RoR2.ContentManagement;
using RoR2.Items;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class DirectorCard
    {
        public delegate bool orig_IsAvailable(global::RoR2.DirectorCard self);
        public delegate bool hook_IsAvailable(orig_IsAvailable orig, global::RoR2.DirectorCard self);
        public static readonly StandIn.HookList<orig_IsAvailable> IsAvailable_Hooks = new StandIn.HookList<orig_IsAvailable>();
        public static event hook_IsAvailable IsAvailable { add => IsAvailable_Hooks.Add(value); remove => IsAvailable_Hooks.Remove(value); }
    }
}
