// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates;
using Object = UnityEngine.Object;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot slot, EquipmentDef definition);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot slot, EquipmentDef definition);
        public static readonly StandIn.HookList<orig_PerformEquipmentAction> PerformEquipmentAction_Hooks = new StandIn.HookList<orig_PerformEquipmentAction>();
        public static event hook_PerformEquipmentAction PerformEquipmentAction { add => PerformEquipmentAction_Hooks.Add(value); remove => PerformEquipmentAction_Hooks.Remove(value); }
        public delegate bool orig_FireScanner(global::RoR2.EquipmentSlot slot);
        public delegate bool hook_FireScanner(orig_FireScanner orig, global::RoR2.EquipmentSlot slot);
        public static readonly StandIn.HookList<orig_FireScanner> FireScanner_Hooks = new StandIn.HookList<orig_FireScanner>();
        public static event hook_FireScanner FireScanner { add => FireScanner_Hooks.Add(value); remove => FireScanner_Hooks.Remove(value); }
        public delegate void orig_Start(global::RoR2.EquipmentSlot slot);
        public delegate void hook_Start(orig_Start orig, global::RoR2.EquipmentSlot slot);
        public static readonly StandIn.HookList<orig_Start> Start_Hooks = new StandIn.HookList<orig_Start>();
        public static event hook_Start Start { add => Start_Hooks.Add(value); remove => Start_Hooks.Remove(value); }
        public delegate void orig_MyFixedUpdate(global::RoR2.EquipmentSlot slot, float deltaTime);
        public delegate void hook_MyFixedUpdate(orig_MyFixedUpdate orig, global::RoR2.EquipmentSlot slot, float deltaTime);
        public static readonly StandIn.HookList<orig_MyFixedUpdate> MyFixedUpdate_Hooks = new StandIn.HookList<orig_MyFixedUpdate>();
        public static event hook_MyFixedUpdate MyFixedUpdate { add => MyFixedUpdate_Hooks.Add(value); remove => MyFixedUpdate_Hooks.Remove(value); }
    }
}
