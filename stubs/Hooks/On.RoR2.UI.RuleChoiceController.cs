// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using R2API;
using RoR2;
using RoR2.UI;
using System.Runtime.CompilerServices;
using UE = UnityEngine;
namespace On.RoR2.UI
{
    public static class RuleChoiceController
    {
        public delegate void orig_UpdateChoiceDisplay(global::RoR2.UI.RuleChoiceController self, RuleChoiceDef choice);
        public delegate void hook_UpdateChoiceDisplay(orig_UpdateChoiceDisplay orig, global::RoR2.UI.RuleChoiceController self, RuleChoiceDef choice);
        public static readonly StandIn.HookList<orig_UpdateChoiceDisplay> UpdateChoiceDisplay_Hooks = new StandIn.HookList<orig_UpdateChoiceDisplay>();
        public static event hook_UpdateChoiceDisplay UpdateChoiceDisplay { add => UpdateChoiceDisplay_Hooks.Add(value); remove => UpdateChoiceDisplay_Hooks.Remove(value); }
    }
}
