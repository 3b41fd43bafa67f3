// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate void orig_OnBodyStart(global::RoR2.CharacterAI.BaseAI self, global::RoR2.CharacterBody newBody);
        public delegate void hook_OnBodyStart(orig_OnBodyStart orig, global::RoR2.CharacterAI.BaseAI self, global::RoR2.CharacterBody newBody);
        public static readonly StandIn.HookList<orig_OnBodyStart> OnBodyStart_Hooks = new StandIn.HookList<orig_OnBodyStart>();
        public static event hook_OnBodyStart OnBodyStart { add => OnBodyStart_Hooks.Add(value); remove => OnBodyStart_Hooks.Remove(value); }
    }
}
