// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates.Drifter;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using RoR2;
using UnityEngine;
namespace On.RoR2
{
    public static class RepossessBullseyeSearch
    {
        public delegate bool orig_HurtBoxPassesRequirements(global::RoR2.RepossessBullseyeSearch self, HurtBox hurtBox);
        public delegate bool hook_HurtBoxPassesRequirements(orig_HurtBoxPassesRequirements orig, global::RoR2.RepossessBullseyeSearch self, HurtBox hurtBox);
        public static readonly StandIn.HookList<orig_HurtBoxPassesRequirements> HurtBoxPassesRequirements_Hooks = new StandIn.HookList<orig_HurtBoxPassesRequirements>();
        public static event hook_HurtBoxPassesRequirements HurtBoxPassesRequirements { add => HurtBoxPassesRequirements_Hooks.Add(value); remove => HurtBoxPassesRequirements_Hooks.Remove(value); }
    }
}
