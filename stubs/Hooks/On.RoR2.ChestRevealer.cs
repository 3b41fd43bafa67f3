// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using Object = UnityEngine.Object;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class ChestRevealer
    {
        public delegate void orig_Pulse(global::RoR2.ChestRevealer self);
        public delegate void hook_Pulse(orig_Pulse orig, global::RoR2.ChestRevealer self);
        public static readonly StandIn.HookList<orig_Pulse> Pulse_Hooks = new StandIn.HookList<orig_Pulse>();
        public static event hook_Pulse Pulse { add => Pulse_Hooks.Add(value); remove => Pulse_Hooks.Remove(value); }
    }
}
