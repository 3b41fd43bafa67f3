// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Object = UnityEngine.Object;
using RoR2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
namespace On.RoR2
{
    public static class BlastAttack
    {
        public delegate global::RoR2.BlastAttack.Result orig_Fire(global::RoR2.BlastAttack self);
        public delegate global::RoR2.BlastAttack.Result hook_Fire(orig_Fire orig, global::RoR2.BlastAttack self);
        public static readonly StandIn.HookList<orig_Fire> Fire_Hooks = new StandIn.HookList<orig_Fire>();
        public static event hook_Fire Fire { add => Fire_Hooks.Add(value); remove => Fire_Hooks.Remove(value); }
        public delegate global::RoR2.BlastAttack.Result orig_FireNoDamage(global::RoR2.BlastAttack self);
        public delegate global::RoR2.BlastAttack.Result hook_FireNoDamage(orig_FireNoDamage orig, global::RoR2.BlastAttack self);
        public static readonly StandIn.HookList<orig_FireNoDamage> FireNoDamage_Hooks = new StandIn.HookList<orig_FireNoDamage>();
        public static event hook_FireNoDamage FireNoDamage { add => FireNoDamage_Hooks.Add(value); remove => FireNoDamage_Hooks.Remove(value); }
    }
}
