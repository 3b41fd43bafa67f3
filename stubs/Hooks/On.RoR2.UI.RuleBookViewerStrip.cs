// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.ConVar;
using RoR2.UI;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
namespace On.RoR2.UI
{
    public static class RuleBookViewerStrip
    {
        public delegate void orig_SetData(global::RoR2.UI.RuleBookViewerStrip self, List<RuleChoiceDef> choices, int selected);
        public delegate void hook_SetData(orig_SetData orig, global::RoR2.UI.RuleBookViewerStrip self, List<RuleChoiceDef> choices, int selected);
        public static readonly StandIn.HookList<orig_SetData> SetData_Hooks = new StandIn.HookList<orig_SetData>();
        public static event hook_SetData SetData { add => SetData_Hooks.Add(value); remove => SetData_Hooks.Remove(value); }
    }
}
