// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace On.RoR2
{
    public static class EclipseRun
    {
        public delegate void orig_OverrideRuleChoices(global::RoR2.EclipseRun self, RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed);
        public delegate void hook_OverrideRuleChoices(orig_OverrideRuleChoices orig, global::RoR2.EclipseRun self, RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed);
        public static readonly StandIn.HookList<orig_OverrideRuleChoices> OverrideRuleChoices_Hooks = new StandIn.HookList<orig_OverrideRuleChoices>();
        public static event hook_OverrideRuleChoices OverrideRuleChoices { add => OverrideRuleChoices_Hooks.Add(value); remove => OverrideRuleChoices_Hooks.Remove(value); }
    }
}
