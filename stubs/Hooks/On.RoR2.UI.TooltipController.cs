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
    public static class TooltipController
    {
        public delegate void orig_SetTooltip(MPEventSystem eventSystem, global::RoR2.UI.TooltipProvider provider, Vector2 position, RectTransform target);
        public delegate void hook_SetTooltip(orig_SetTooltip orig, MPEventSystem eventSystem, global::RoR2.UI.TooltipProvider provider, Vector2 position, RectTransform target);
        public static readonly StandIn.HookList<orig_SetTooltip> SetTooltip_Hooks = new StandIn.HookList<orig_SetTooltip>();
        public static event hook_SetTooltip SetTooltip { add => SetTooltip_Hooks.Add(value); remove => SetTooltip_Hooks.Remove(value); }
        public delegate Vector2 orig_GetScreenspaceTooltipPositionFromTransform(global::RoR2.UI.TooltipController self, RectTransform target);
        public delegate Vector2 hook_GetScreenspaceTooltipPositionFromTransform(orig_GetScreenspaceTooltipPositionFromTransform orig, global::RoR2.UI.TooltipController self, RectTransform target);
        public static readonly StandIn.HookList<orig_GetScreenspaceTooltipPositionFromTransform> GetScreenspaceTooltipPositionFromTransform_Hooks = new StandIn.HookList<orig_GetScreenspaceTooltipPositionFromTransform>();
        public static event hook_GetScreenspaceTooltipPositionFromTransform GetScreenspaceTooltipPositionFromTransform { add => GetScreenspaceTooltipPositionFromTransform_Hooks.Add(value); remove => GetScreenspaceTooltipPositionFromTransform_Hooks.Remove(value); }
    }
}
