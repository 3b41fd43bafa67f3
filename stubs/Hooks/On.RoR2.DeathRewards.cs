// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class DeathRewards
    {
        public delegate void orig_OnKilledServer(global::RoR2.DeathRewards self, DamageReport report);
        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.DeathRewards self, DamageReport report);
        public static readonly StandIn.HookList<orig_OnKilledServer> OnKilledServer_Hooks = new StandIn.HookList<orig_OnKilledServer>();
        public static event hook_OnKilledServer OnKilledServer { add => OnKilledServer_Hooks.Add(value); remove => OnKilledServer_Hooks.Remove(value); }
    }
}
