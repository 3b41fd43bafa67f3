// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.Missions.BrotherEncounter;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class ReturnStolenItemsOnGettingHit
    {
        public delegate void orig_OnTakeDamageServer(global::RoR2.ReturnStolenItemsOnGettingHit self, DamageReport report);
        public delegate void hook_OnTakeDamageServer(orig_OnTakeDamageServer orig, global::RoR2.ReturnStolenItemsOnGettingHit self, DamageReport report);
        public static readonly StandIn.HookList<orig_OnTakeDamageServer> OnTakeDamageServer_Hooks = new StandIn.HookList<orig_OnTakeDamageServer>();
        public static event hook_OnTakeDamageServer OnTakeDamageServer { add => OnTakeDamageServer_Hooks.Add(value); remove => OnTakeDamageServer_Hooks.Remove(value); }
        public delegate void orig_Update(global::RoR2.ReturnStolenItemsOnGettingHit self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.ReturnStolenItemsOnGettingHit self);
        public static readonly StandIn.HookList<orig_Update> Update_Hooks = new StandIn.HookList<orig_Update>();
        public static event hook_Update Update { add => Update_Hooks.Add(value); remove => Update_Hooks.Remove(value); }
        public delegate void orig_OnKilledServer(global::RoR2.ReturnStolenItemsOnGettingHit self, DamageReport report);
        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.ReturnStolenItemsOnGettingHit self, DamageReport report);
        public static readonly StandIn.HookList<orig_OnKilledServer> OnKilledServer_Hooks = new StandIn.HookList<orig_OnKilledServer>();
        public static event hook_OnKilledServer OnKilledServer { add => OnKilledServer_Hooks.Add(value); remove => OnKilledServer_Hooks.Remove(value); }
    }
}
