// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class Run
    {
        public delegate void orig_RecalculateDifficultyCoefficent(global::RoR2.Run self);
        public delegate void hook_RecalculateDifficultyCoefficent(orig_RecalculateDifficultyCoefficent orig, global::RoR2.Run self);
        public static readonly StandIn.HookList<orig_RecalculateDifficultyCoefficent> RecalculateDifficultyCoefficent_Hooks = new StandIn.HookList<orig_RecalculateDifficultyCoefficent>();
        public static event hook_RecalculateDifficultyCoefficent RecalculateDifficultyCoefficent { add => RecalculateDifficultyCoefficent_Hooks.Add(value); remove => RecalculateDifficultyCoefficent_Hooks.Remove(value); }
        public delegate void orig_OnServerSceneChanged(global::RoR2.Run self, string sceneName);
        public delegate void hook_OnServerSceneChanged(orig_OnServerSceneChanged orig, global::RoR2.Run self, string sceneName);
        public static readonly StandIn.HookList<orig_OnServerSceneChanged> OnServerSceneChanged_Hooks = new StandIn.HookList<orig_OnServerSceneChanged>();
        public static event hook_OnServerSceneChanged OnServerSceneChanged { add => OnServerSceneChanged_Hooks.Add(value); remove => OnServerSceneChanged_Hooks.Remove(value); }
        public delegate void orig_OnPlayerSpawnPointsPlaced(global::RoR2.Run self, global::RoR2.SceneDirector sceneDirector);
        public delegate void hook_OnPlayerSpawnPointsPlaced(orig_OnPlayerSpawnPointsPlaced orig, global::RoR2.Run self, global::RoR2.SceneDirector sceneDirector);
        public static readonly StandIn.HookList<orig_OnPlayerSpawnPointsPlaced> OnPlayerSpawnPointsPlaced_Hooks = new StandIn.HookList<orig_OnPlayerSpawnPointsPlaced>();
        public static event hook_OnPlayerSpawnPointsPlaced OnPlayerSpawnPointsPlaced { add => OnPlayerSpawnPointsPlaced_Hooks.Add(value); remove => OnPlayerSpawnPointsPlaced_Hooks.Remove(value); }
        public delegate void orig_BeginGameOver(global::RoR2.Run self, GameEndingDef gameEndingDef);
        public delegate void hook_BeginGameOver(orig_BeginGameOver orig, global::RoR2.Run self, GameEndingDef gameEndingDef);
        public static readonly StandIn.HookList<orig_BeginGameOver> BeginGameOver_Hooks = new StandIn.HookList<orig_BeginGameOver>();
        public static event hook_BeginGameOver BeginGameOver { add => BeginGameOver_Hooks.Add(value); remove => BeginGameOver_Hooks.Remove(value); }
        public delegate void orig_AdvanceStage(global::RoR2.Run run, global::RoR2.SceneDef nextScene);
        public delegate void hook_AdvanceStage(orig_AdvanceStage orig, global::RoR2.Run run, global::RoR2.SceneDef nextScene);
        public static readonly StandIn.HookList<orig_AdvanceStage> AdvanceStage_Hooks = new StandIn.HookList<orig_AdvanceStage>();
        public static event hook_AdvanceStage AdvanceStage { add => AdvanceStage_Hooks.Add(value); remove => AdvanceStage_Hooks.Remove(value); }
        public delegate void orig_PickNextStageScene(global::RoR2.Run self, WeightedSelection<SceneDef> choices);
        public delegate void hook_PickNextStageScene(orig_PickNextStageScene orig, global::RoR2.Run self, WeightedSelection<SceneDef> choices);
        public static readonly StandIn.HookList<orig_PickNextStageScene> PickNextStageScene_Hooks = new StandIn.HookList<orig_PickNextStageScene>();
        public static event hook_PickNextStageScene PickNextStageScene { add => PickNextStageScene_Hooks.Add(value); remove => PickNextStageScene_Hooks.Remove(value); }
        public delegate void orig_OverrideRuleChoices(global::RoR2.Run self, RuleChoiceMask include, RuleChoiceMask exclude, ulong seed);
        public delegate void hook_OverrideRuleChoices(orig_OverrideRuleChoices orig, global::RoR2.Run self, RuleChoiceMask include, RuleChoiceMask exclude, ulong seed);
        public static readonly StandIn.HookList<orig_OverrideRuleChoices> OverrideRuleChoices_Hooks = new StandIn.HookList<orig_OverrideRuleChoices>();
        public static event hook_OverrideRuleChoices OverrideRuleChoices { add => OverrideRuleChoices_Hooks.Add(value); remove => OverrideRuleChoices_Hooks.Remove(value); }
    }
}
