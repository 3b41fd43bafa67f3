// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class CombatDirector
    {
        public delegate void orig_PrepareNewMonsterWave(global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard);
        public delegate void hook_PrepareNewMonsterWave(orig_PrepareNewMonsterWave orig, global::RoR2.CombatDirector self, global::RoR2.DirectorCard monsterCard);
        public static readonly StandIn.HookList<orig_PrepareNewMonsterWave> PrepareNewMonsterWave_Hooks = new StandIn.HookList<orig_PrepareNewMonsterWave>();
        public static event hook_PrepareNewMonsterWave PrepareNewMonsterWave { add => PrepareNewMonsterWave_Hooks.Add(value); remove => PrepareNewMonsterWave_Hooks.Remove(value); }
        public delegate void orig_ResetEliteType(global::RoR2.CombatDirector self);
        public delegate void hook_ResetEliteType(orig_ResetEliteType orig, global::RoR2.CombatDirector self);
        public static readonly StandIn.HookList<orig_ResetEliteType> ResetEliteType_Hooks = new StandIn.HookList<orig_ResetEliteType>();
        public static event hook_ResetEliteType ResetEliteType { add => ResetEliteType_Hooks.Add(value); remove => ResetEliteType_Hooks.Remove(value); }
        public static class EliteTierDef
        {
            public delegate bool orig_CanSelect(global::RoR2.CombatDirector.EliteTierDef self, SpawnCard.EliteRules rules);
            public delegate bool hook_CanSelect(orig_CanSelect orig, global::RoR2.CombatDirector.EliteTierDef self, SpawnCard.EliteRules rules);
            public static readonly StandIn.HookList<orig_CanSelect> CanSelect_Hooks = new StandIn.HookList<orig_CanSelect>();
            public static event hook_CanSelect CanSelect { add => CanSelect_Hooks.Add(value); remove => CanSelect_Hooks.Remove(value); }
            public delegate EliteDef orig_GetRandomAvailableEliteDef(global::RoR2.CombatDirector.EliteTierDef self, Xoroshiro128Plus rng);
            public delegate EliteDef hook_GetRandomAvailableEliteDef(orig_GetRandomAvailableEliteDef orig, global::RoR2.CombatDirector.EliteTierDef self, Xoroshiro128Plus rng);
            public static readonly StandIn.HookList<orig_GetRandomAvailableEliteDef> GetRandomAvailableEliteDef_Hooks = new StandIn.HookList<orig_GetRandomAvailableEliteDef>();
            public static event hook_GetRandomAvailableEliteDef GetRandomAvailableEliteDef { add => GetRandomAvailableEliteDef_Hooks.Add(value); remove => GetRandomAvailableEliteDef_Hooks.Remove(value); }
        }
    }
}
