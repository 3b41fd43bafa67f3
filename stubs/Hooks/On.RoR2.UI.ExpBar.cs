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
namespace On.RoR2.UI
{
    public static class ExpBar
    {
        public delegate void orig_Update(global::RoR2.UI.ExpBar self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.ExpBar self);
        public static readonly StandIn.HookList<orig_Update> Update_Hooks = new StandIn.HookList<orig_Update>();
        public static event hook_Update Update { add => Update_Hooks.Add(value); remove => Update_Hooks.Remove(value); }
    }
}
