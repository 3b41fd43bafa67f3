// Stand-in for the game (RoR2.CharacterSpeech), written from this plugin's calls.
using UnityEngine;

namespace RoR2.CharacterSpeech
{
    // Nothing is spoken: SpeakNow only runs its hooks.
    public class CharacterSpeechController : MonoBehaviour
    {
        public CharacterMaster characterMaster { get; set; }

        public struct SpeechInfo
        {
            public string token;
        }

        public void SpeakNow(ref SpeechInfo speechInfo)
        {
            On.RoR2.CharacterSpeech.CharacterSpeechController.orig_SpeakNow body = (CharacterSpeechController self, ref SpeechInfo info) => { };
            On.RoR2.CharacterSpeech.CharacterSpeechController.SpeakNow_Hooks.Wrap(body)(this, ref speechInfo);
        }
    }
}
