// Stand-in for MonoMod's generated On.* hook events, written from this plugin's calls.
using EntityStates.MeridianEvent;
using RoR2;
using RoR2.CharacterSpeech;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
namespace On.RoR2.CharacterSpeech
{
    public static class CharacterSpeechController
    {
        public delegate void orig_SpeakNow(global::RoR2.CharacterSpeech.CharacterSpeechController self, ref global::RoR2.CharacterSpeech.CharacterSpeechController.SpeechInfo speechInfo);
        public delegate void hook_SpeakNow(orig_SpeakNow orig, global::RoR2.CharacterSpeech.CharacterSpeechController self, ref global::RoR2.CharacterSpeech.CharacterSpeechController.SpeechInfo speechInfo);
        public static readonly StandIn.HookList<orig_SpeakNow> SpeakNow_Hooks = new StandIn.HookList<orig_SpeakNow>();
        public static event hook_SpeakNow SpeakNow { add => SpeakNow_Hooks.Add(value); remove => SpeakNow_Hooks.Remove(value); }
    }
}
