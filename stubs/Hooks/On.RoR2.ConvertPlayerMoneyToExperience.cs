// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using UnityEngine;
namespace On.RoR2
{
    public static class ConvertPlayerMoneyToExperience
    {
        public delegate void orig_FixedUpdate(global::RoR2.ConvertPlayerMoneyToExperience self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.ConvertPlayerMoneyToExperience self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
    }
}
