// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates.MeridianEvent;
using RoR2;
using RoR2.CharacterSpeech;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
namespace On.EntityStates.MeridianEvent
{
    public static class FSBFPhaseBaseState
    {
        public delegate void orig_OnMemberAddedServer(global::EntityStates.MeridianEvent.FSBFPhaseBaseState self, global::RoR2.CharacterMaster master);
        public delegate void hook_OnMemberAddedServer(orig_OnMemberAddedServer orig, global::EntityStates.MeridianEvent.FSBFPhaseBaseState self, global::RoR2.CharacterMaster master);
        public static readonly StandIn.HookList<orig_OnMemberAddedServer> OnMemberAddedServer_Hooks = new StandIn.HookList<orig_OnMemberAddedServer>();
        public static event hook_OnMemberAddedServer OnMemberAddedServer { add => OnMemberAddedServer_Hooks.Add(value); remove => OnMemberAddedServer_Hooks.Remove(value); }
    }
}
