// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
namespace On.RoR2.UI
{
    public static class EquipmentIcon
    {
        public delegate bool orig_TrySelect(global::RoR2.UI.EquipmentIcon self);
        public delegate bool hook_TrySelect(orig_TrySelect orig, global::RoR2.UI.EquipmentIcon self);
        public static readonly StandIn.HookList<orig_TrySelect> TrySelect_Hooks = new StandIn.HookList<orig_TrySelect>();
        public static event hook_TrySelect TrySelect { add => TrySelect_Hooks.Add(value); remove => TrySelect_Hooks.Remove(value); }
        public delegate void orig_ItemClicked(global::RoR2.UI.EquipmentIcon self);
        public delegate void hook_ItemClicked(orig_ItemClicked orig, global::RoR2.UI.EquipmentIcon self);
        public static readonly StandIn.HookList<orig_ItemClicked> ItemClicked_Hooks = new StandIn.HookList<orig_ItemClicked>();
        public static event hook_ItemClicked ItemClicked { add => ItemClicked_Hooks.Add(value); remove => ItemClicked_Hooks.Remove(value); }
    }
}
