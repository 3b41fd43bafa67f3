// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using Mono.Cecil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace On.RoR2.Orbs
{
    public static class OrbManager
    {
        public delegate void orig_AddOrb(global::RoR2.Orbs.OrbManager self, Orb orb);
        public delegate void hook_AddOrb(orig_AddOrb orig, global::RoR2.Orbs.OrbManager self, Orb orb);
        public static readonly StandIn.HookList<orig_AddOrb> AddOrb_Hooks = new StandIn.HookList<orig_AddOrb>();
        public static event hook_AddOrb AddOrb { add => AddOrb_Hooks.Add(value); remove => AddOrb_Hooks.Remove(value); }
    }
}
