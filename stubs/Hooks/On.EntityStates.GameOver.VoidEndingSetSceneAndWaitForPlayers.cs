// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using BepInEx.Logging;
using EntityStates.GameOver;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace On.EntityStates.GameOver
{
    public static class VoidEndingSetSceneAndWaitForPlayers
    {
        public delegate void orig_FixedUpdate(global::EntityStates.GameOver.VoidEndingSetSceneAndWaitForPlayers self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::EntityStates.GameOver.VoidEndingSetSceneAndWaitForPlayers self);
        public static readonly StandIn.HookList<orig_FixedUpdate> FixedUpdate_Hooks = new StandIn.HookList<orig_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => FixedUpdate_Hooks.Add(value); remove => FixedUpdate_Hooks.Remove(value); }
    }
}
