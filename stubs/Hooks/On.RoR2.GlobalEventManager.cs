// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(global::RoR2.GlobalEventManager self, DamageInfo info, GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, DamageInfo info, GameObject victim);
        public static readonly StandIn.HookList<orig_OnHitEnemy> OnHitEnemy_Hooks = new StandIn.HookList<orig_OnHitEnemy>();
        public static event hook_OnHitEnemy OnHitEnemy { add => OnHitEnemy_Hooks.Add(value); remove => OnHitEnemy_Hooks.Remove(value); }
    }
}
