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
    public static class CostTypeDef
    {
        public delegate bool orig_IsAffordable(global::RoR2.CostTypeDef self, int cost, Interactor activator);
        public delegate bool hook_IsAffordable(orig_IsAffordable orig, global::RoR2.CostTypeDef self, int cost, Interactor activator);
        public static readonly StandIn.HookList<orig_IsAffordable> IsAffordable_Hooks = new StandIn.HookList<orig_IsAffordable>();
        public static event hook_IsAffordable IsAffordable { add => IsAffordable_Hooks.Add(value); remove => IsAffordable_Hooks.Remove(value); }
        public delegate void orig_PayCost_PayCostContext_PayCostResults(global::RoR2.CostTypeDef self, global::RoR2.CostTypeDef.PayCostContext context, global::RoR2.CostTypeDef.PayCostResults result);
        public delegate void hook_PayCost_PayCostContext_PayCostResults(orig_PayCost_PayCostContext_PayCostResults orig, global::RoR2.CostTypeDef self, global::RoR2.CostTypeDef.PayCostContext context, global::RoR2.CostTypeDef.PayCostResults result);
        public static readonly StandIn.HookList<orig_PayCost_PayCostContext_PayCostResults> PayCost_PayCostContext_PayCostResults_Hooks = new StandIn.HookList<orig_PayCost_PayCostContext_PayCostResults>();
        public static event hook_PayCost_PayCostContext_PayCostResults PayCost_PayCostContext_PayCostResults { add => PayCost_PayCostContext_PayCostResults_Hooks.Add(value); remove => PayCost_PayCostContext_PayCostResults_Hooks.Remove(value); }
    }
}
