// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using System;
using UnityEngine.Networking;
using static RoR2.Inventory;
using static RoR2.RoR2Content;
namespace On.RoR2
{
    public static class Inventory
    {
        public delegate bool orig_TryTransformRandomItem(global::RoR2.Inventory self, TryTransformRandomItemArgs args, out TryTransformRandomItemsResult result);
        public delegate bool hook_TryTransformRandomItem(orig_TryTransformRandomItem orig, global::RoR2.Inventory self, TryTransformRandomItemArgs args, out TryTransformRandomItemsResult result);
        public static readonly StandIn.HookList<orig_TryTransformRandomItem> TryTransformRandomItem_Hooks = new StandIn.HookList<orig_TryTransformRandomItem>();
        public static event hook_TryTransformRandomItem TryTransformRandomItem { add => TryTransformRandomItem_Hooks.Add(value); remove => TryTransformRandomItem_Hooks.Remove(value); }
        public static class ItemTransformation
        {
            public delegate bool orig_TryTransform(ref global::RoR2.Inventory.ItemTransformation self, global::RoR2.Inventory inventory, out global::RoR2.Inventory.ItemTransformation.TryTransformResult result);
            public delegate bool hook_TryTransform(orig_TryTransform orig, ref global::RoR2.Inventory.ItemTransformation self, global::RoR2.Inventory inventory, out global::RoR2.Inventory.ItemTransformation.TryTransformResult result);
            public static readonly StandIn.HookList<orig_TryTransform> TryTransform_Hooks = new StandIn.HookList<orig_TryTransform>();
            public static event hook_TryTransform TryTransform { add => TryTransform_Hooks.Add(value); remove => TryTransform_Hooks.Remove(value); }
        }
    }
}
