// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using EntityStates;
using EntityStates.Seeker;
using HG;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Artifacts;
using RoR2.HudOverlay;
using RoR2.Navigation;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;
namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, DamageInfo damageInfo);
        public static readonly StandIn.HookList<orig_TakeDamageProcess> TakeDamageProcess_Hooks = new StandIn.HookList<orig_TakeDamageProcess>();
        public static event hook_TakeDamageProcess TakeDamageProcess { add => TakeDamageProcess_Hooks.Add(value); remove => TakeDamageProcess_Hooks.Remove(value); }
        public delegate void orig_Suicide(global::RoR2.HealthComponent self, GameObject killerOverride, GameObject inflictorOverride, DamageTypeCombo damageType);
        public delegate void hook_Suicide(orig_Suicide orig, global::RoR2.HealthComponent self, GameObject killerOverride, GameObject inflictorOverride, DamageTypeCombo damageType);
        public static readonly StandIn.HookList<orig_Suicide> Suicide_Hooks = new StandIn.HookList<orig_Suicide>();
        public static event hook_Suicide Suicide { add => Suicide_Hooks.Add(value); remove => Suicide_Hooks.Remove(value); }
        public delegate void orig_Die(global::RoR2.HealthComponent self, bool noCorpse);
        public delegate void hook_Die(orig_Die orig, global::RoR2.HealthComponent self, bool noCorpse);
        public static readonly StandIn.HookList<orig_Die> Die_Hooks = new StandIn.HookList<orig_Die>();
        public static event hook_Die Die { add => Die_Hooks.Add(value); remove => Die_Hooks.Remove(value); }
        public delegate global::RoR2.HealthComponent.HealthBarValues orig_GetHealthBarValues(global::RoR2.HealthComponent self);
        public delegate global::RoR2.HealthComponent.HealthBarValues hook_GetHealthBarValues(orig_GetHealthBarValues orig, global::RoR2.HealthComponent self);
        public static readonly StandIn.HookList<orig_GetHealthBarValues> GetHealthBarValues_Hooks = new StandIn.HookList<orig_GetHealthBarValues>();
        public static event hook_GetHealthBarValues GetHealthBarValues { add => GetHealthBarValues_Hooks.Add(value); remove => GetHealthBarValues_Hooks.Remove(value); }
        public delegate void orig_ReviveCharacterInvisibly(global::RoR2.HealthComponent self);
        public delegate void hook_ReviveCharacterInvisibly(orig_ReviveCharacterInvisibly orig, global::RoR2.HealthComponent self);
        public static readonly StandIn.HookList<orig_ReviveCharacterInvisibly> ReviveCharacterInvisibly_Hooks = new StandIn.HookList<orig_ReviveCharacterInvisibly>();
        public static event hook_ReviveCharacterInvisibly ReviveCharacterInvisibly { add => ReviveCharacterInvisibly_Hooks.Add(value); remove => ReviveCharacterInvisibly_Hooks.Remove(value); }
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, DamageInfo damageInfo);
        public static readonly StandIn.HookList<orig_TakeDamage> TakeDamage_Hooks = new StandIn.HookList<orig_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => TakeDamage_Hooks.Add(value); remove => TakeDamage_Hooks.Remove(value); }
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public static readonly StandIn.HookList<orig_Heal> Heal_Hooks = new StandIn.HookList<orig_Heal>();
        public static event hook_Heal Heal { add => Heal_Hooks.Add(value); remove => Heal_Hooks.Remove(value); }
        public delegate void orig_AddBarrier(global::RoR2.HealthComponent self, float amount);
        public delegate void hook_AddBarrier(orig_AddBarrier orig, global::RoR2.HealthComponent self, float amount);
        public static readonly StandIn.HookList<orig_AddBarrier> AddBarrier_Hooks = new StandIn.HookList<orig_AddBarrier>();
        public static event hook_AddBarrier AddBarrier { add => AddBarrier_Hooks.Add(value); remove => AddBarrier_Hooks.Remove(value); }
    }
}
