// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using EntityStates;
using EntityStates.Seeker;
using R2API;
using RoR2;
using RoR2.HudOverlay;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace On.EntityStates.Seeker
{
    public static class SpiritPunch
    {
        public delegate void orig_OnEnter(global::EntityStates.Seeker.SpiritPunch self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Seeker.SpiritPunch self);
        public static readonly StandIn.HookList<orig_OnEnter> OnEnter_Hooks = new StandIn.HookList<orig_OnEnter>();
        public static event hook_OnEnter OnEnter { add => OnEnter_Hooks.Add(value); remove => OnEnter_Hooks.Remove(value); }
    }
}
