// Stand-in for the game (RoR2.Audio), written from this plugin's calls.
using UnityEngine;

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1,
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public class LoopSoundDef : ScriptableObject { }

    // No audio: a loop is only a handle that remembers what it was started on.
    public static class LoopSoundManager
    {
        public struct SoundLoopPtr
        {
            internal GameObject gameObject;
            public bool isValid => gameObject != null;
        }

        public static SoundLoopPtr PlaySoundLoopLocal(GameObject gameObject, LoopSoundDef loopSoundDef) => new SoundLoopPtr { gameObject = gameObject };

        public static void StopSoundLoopLocal(SoundLoopPtr ptr) { }
    }
}
