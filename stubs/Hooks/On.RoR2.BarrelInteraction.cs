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
    public static class BarrelInteraction
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.BarrelInteraction self, Interactor who);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.BarrelInteraction self, Interactor who);
        public static readonly StandIn.HookList<orig_OnInteractionBegin> OnInteractionBegin_Hooks = new StandIn.HookList<orig_OnInteractionBegin>();
        public static event hook_OnInteractionBegin OnInteractionBegin { add => OnInteractionBegin_Hooks.Add(value); remove => OnInteractionBegin_Hooks.Remove(value); }
    }
}
