// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates.Drifter;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using RoR2;
using UnityEngine;
namespace On.EntityStates.Drifter
{
    public static class RepossessExit
    {
        public delegate void orig_BagObject(global::EntityStates.Drifter.RepossessExit self);
        public delegate void hook_BagObject(orig_BagObject orig, global::EntityStates.Drifter.RepossessExit self);
        public static readonly StandIn.HookList<orig_BagObject> BagObject_Hooks = new StandIn.HookList<orig_BagObject>();
        public static event hook_BagObject BagObject { add => BagObject_Hooks.Add(value); remove => BagObject_Hooks.Remove(value); }
    }
}
