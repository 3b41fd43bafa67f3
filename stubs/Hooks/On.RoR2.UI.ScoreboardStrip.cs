// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
namespace On.RoR2.UI
{
    public static class ScoreboardStrip
    {
        public delegate void orig_SetMaster(global::RoR2.UI.ScoreboardStrip self, global::RoR2.CharacterMaster newMaster);
        public delegate void hook_SetMaster(orig_SetMaster orig, global::RoR2.UI.ScoreboardStrip self, global::RoR2.CharacterMaster newMaster);
        public static readonly StandIn.HookList<orig_SetMaster> SetMaster_Hooks = new StandIn.HookList<orig_SetMaster>();
        public static event hook_SetMaster SetMaster { add => SetMaster_Hooks.Add(value); remove => SetMaster_Hooks.Remove(value); }
        public delegate void orig_Update(global::RoR2.UI.ScoreboardStrip self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.ScoreboardStrip self);
        public static readonly StandIn.HookList<orig_Update> Update_Hooks = new StandIn.HookList<orig_Update>();
        public static event hook_Update Update { add => Update_Hooks.Add(value); remove => Update_Hooks.Remove(value); }
        public delegate void orig_SelectFirstItem(global::RoR2.UI.ScoreboardStrip self);
        public delegate void hook_SelectFirstItem(orig_SelectFirstItem orig, global::RoR2.UI.ScoreboardStrip self);
        public static readonly StandIn.HookList<orig_SelectFirstItem> SelectFirstItem_Hooks = new StandIn.HookList<orig_SelectFirstItem>();
        public static event hook_SelectFirstItem SelectFirstItem { add => SelectFirstItem_Hooks.Add(value); remove => SelectFirstItem_Hooks.Remove(value); }
    }
}
