// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using RoR2;
using System;
using System.Linq;
using UnityEngine.Networking;
namespace On.RoR2
{
    public static class Chat
    {
        public delegate void orig_CCSay(ConCommandArgs args);
        public delegate void hook_CCSay(orig_CCSay orig, ConCommandArgs args);
        public static readonly StandIn.HookList<orig_CCSay> CCSay_Hooks = new StandIn.HookList<orig_CCSay>();
        public static event hook_CCSay CCSay { add => CCSay_Hooks.Add(value); remove => CCSay_Hooks.Remove(value); }
    }
}
