// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates.Drifter;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using RoR2;
using UnityEngine;
namespace On.RoR2
{
    public static class DrifterBagController
    {
        public delegate void orig_AssignPassenger(global::RoR2.DrifterBagController self, GameObject passenger);
        public delegate void hook_AssignPassenger(orig_AssignPassenger orig, global::RoR2.DrifterBagController self, GameObject passenger);
        public static readonly StandIn.HookList<orig_AssignPassenger> AssignPassenger_Hooks = new StandIn.HookList<orig_AssignPassenger>();
        public static event hook_AssignPassenger AssignPassenger { add => AssignPassenger_Hooks.Add(value); remove => AssignPassenger_Hooks.Remove(value); }
    }
}
