// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
namespace On.RoR2.ExpansionManagement
{
    public static class ExpansionCatalog
    {
        public delegate void orig_SetExpansions(ExpansionDef[] expansionDefs);
        public delegate void hook_SetExpansions(orig_SetExpansions orig, ExpansionDef[] expansionDefs);
        public static readonly StandIn.HookList<orig_SetExpansions> SetExpansions_Hooks = new StandIn.HookList<orig_SetExpansions>();
        public static event hook_SetExpansions SetExpansions { add => SetExpansions_Hooks.Add(value); remove => SetExpansions_Hooks.Remove(value); }
    }
}
