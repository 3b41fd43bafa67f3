// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class SceneDirector
    {
        public delegate void orig_PopulateScene(global::RoR2.SceneDirector self);
        public delegate void hook_PopulateScene(orig_PopulateScene orig, global::RoR2.SceneDirector self);
        public static readonly StandIn.HookList<orig_PopulateScene> PopulateScene_Hooks = new StandIn.HookList<orig_PopulateScene>();
        public static event hook_PopulateScene PopulateScene { add => PopulateScene_Hooks.Add(value); remove => PopulateScene_Hooks.Remove(value); }
        public delegate WeightedSelection<global::RoR2.DirectorCard> orig_GenerateInteractableCardSelection(global::RoR2.SceneDirector self);
        public delegate WeightedSelection<global::RoR2.DirectorCard> hook_GenerateInteractableCardSelection(orig_GenerateInteractableCardSelection orig, global::RoR2.SceneDirector self);
        public static readonly StandIn.HookList<orig_GenerateInteractableCardSelection> GenerateInteractableCardSelection_Hooks = new StandIn.HookList<orig_GenerateInteractableCardSelection>();
        public static event hook_GenerateInteractableCardSelection GenerateInteractableCardSelection { add => GenerateInteractableCardSelection_Hooks.Add(value); remove => GenerateInteractableCardSelection_Hooks.Remove(value); }
        public delegate global::RoR2.DirectorCard orig_SelectCard(global::RoR2.SceneDirector self, WeightedSelection<global::RoR2.DirectorCard> deck, int maxCost);
        public delegate global::RoR2.DirectorCard hook_SelectCard(orig_SelectCard orig, global::RoR2.SceneDirector self, WeightedSelection<global::RoR2.DirectorCard> deck, int maxCost);
        public static readonly StandIn.HookList<orig_SelectCard> SelectCard_Hooks = new StandIn.HookList<orig_SelectCard>();
        public static event hook_SelectCard SelectCard { add => SelectCard_Hooks.Add(value); remove => SelectCard_Hooks.Remove(value); }
        public delegate void orig_Start(global::RoR2.SceneDirector self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.SceneDirector self);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
    }
}
