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
namespace On.RoR2
{
    public static class DelayBlast
    {
        public delegate void orig_Detonate(global::RoR2.DelayBlast self);
        public delegate void hook_Detonate(orig_Detonate orig, global::RoR2.DelayBlast self);
        public static readonly StandIn.HookList<orig_Detonate> Detonate_Hooks = new StandIn.HookList<orig_Detonate>();
        public static event hook_Detonate Detonate { add => Detonate_Hooks.Add(value); remove => Detonate_Hooks.Remove(value); }
    }
}
