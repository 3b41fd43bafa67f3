// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using MonoMod.Cil;
using R2API;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
namespace On.EntityStates.SolusHeart.Death.SolusHeartFinaleSequence
{
    public static class OfferingAccepted
    {
        public delegate void orig_FixedUpdateServer(global::EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted self);
        public delegate void hook_FixedUpdateServer(orig_FixedUpdateServer orig, global::EntityStates.SolusHeart.Death.SolusHeartFinaleSequence.OfferingAccepted self);
        public static readonly StandIn.HookList<orig_FixedUpdateServer> FixedUpdateServer_Hooks = new StandIn.HookList<orig_FixedUpdateServer>();
        public static event hook_FixedUpdateServer FixedUpdateServer { add => FixedUpdateServer_Hooks.Add(value); remove => FixedUpdateServer_Hooks.Remove(value); }
    }
}
