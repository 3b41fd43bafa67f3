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
    public static class DirectorCore
    {
        public delegate GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, DirectorSpawnRequest request);
        public delegate GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, DirectorSpawnRequest request);
        public static readonly StandIn.HookList<orig_TrySpawnObject> TrySpawnObject_Hooks = new StandIn.HookList<orig_TrySpawnObject>();
        public static event hook_TrySpawnObject TrySpawnObject { add => TrySpawnObject_Hooks.Add(value); remove => TrySpawnObject_Hooks.Remove(value); }
    }
}
