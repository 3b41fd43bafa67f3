// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using EntityStates;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace On.RoR2
{
    public static class BossGroup
    {
        public delegate void orig_DropRewards(global::RoR2.BossGroup boss);
        public delegate void hook_DropRewards(orig_DropRewards orig, global::RoR2.BossGroup boss);
        public static readonly StandIn.HookList<orig_DropRewards> DropRewards_Hooks = new StandIn.HookList<orig_DropRewards>();
        public static event hook_DropRewards DropRewards { add => DropRewards_Hooks.Add(value); remove => DropRewards_Hooks.Remove(value); }
    }
}
