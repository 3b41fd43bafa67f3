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
namespace On.RoR2
{
    public static class SojournVehicle
    {
        public delegate void orig_OnFixedUpdateForTenthSecond(global::RoR2.SojournVehicle self);
        public delegate void hook_OnFixedUpdateForTenthSecond(orig_OnFixedUpdateForTenthSecond orig, global::RoR2.SojournVehicle self);
        public static readonly StandIn.HookList<orig_OnFixedUpdateForTenthSecond> OnFixedUpdateForTenthSecond_Hooks = new StandIn.HookList<orig_OnFixedUpdateForTenthSecond>();
        public static event hook_OnFixedUpdateForTenthSecond OnFixedUpdateForTenthSecond { add => OnFixedUpdateForTenthSecond_Hooks.Add(value); remove => OnFixedUpdateForTenthSecond_Hooks.Remove(value); }
        public delegate void orig_EndSojournVehicle(global::RoR2.SojournVehicle self);
        public delegate void hook_EndSojournVehicle(orig_EndSojournVehicle orig, global::RoR2.SojournVehicle self);
        public static readonly StandIn.HookList<orig_EndSojournVehicle> EndSojournVehicle_Hooks = new StandIn.HookList<orig_EndSojournVehicle>();
        public static event hook_EndSojournVehicle EndSojournVehicle { add => EndSojournVehicle_Hooks.Add(value); remove => EndSojournVehicle_Hooks.Remove(value); }
    }
}
