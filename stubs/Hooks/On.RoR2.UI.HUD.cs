// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using RoR2.UI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        public static readonly StandIn.HookList<orig_Awake> Awake_Hooks = new StandIn.HookList<orig_Awake>();
        public static event hook_Awake Awake { add => Awake_Hooks.Add(value); remove => Awake_Hooks.Remove(value); }
    }
}
