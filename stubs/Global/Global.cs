// Stand-in for the game's global-namespace types and the Wwise sound engine, written from this plugin's calls.
using UnityEngine;

public class DroneTechSurvivorUIController : MonoBehaviour
{
    public void UpdateTarget() { }
}

public class JunkPickup : MonoBehaviour
{
    public void OnTriggerStay(Collider other) { }
}

public class BobObject : MonoBehaviour
{
}

// No audio: a sound parameter set on a playing sound is accepted and dropped.
public static class AkSoundEngine
{
    public static int SetRTPCValueByPlayingID(string name, float value, uint playingId) => 0;
}
