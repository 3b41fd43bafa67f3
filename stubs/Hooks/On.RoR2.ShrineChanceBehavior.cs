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
    public static class ShrineChanceBehavior
    {
        public delegate void orig_AddShrineStack(global::RoR2.ShrineChanceBehavior shrine, Interactor buyer);
        public delegate void hook_AddShrineStack(orig_AddShrineStack orig, global::RoR2.ShrineChanceBehavior shrine, Interactor buyer);
        public static readonly StandIn.HookList<orig_AddShrineStack> AddShrineStack_Hooks = new StandIn.HookList<orig_AddShrineStack>();
        public static event hook_AddShrineStack AddShrineStack { add => AddShrineStack_Hooks.Add(value); remove => AddShrineStack_Hooks.Remove(value); }
    }
}
