// Stand-in for the game (RoR2.WwiseUtils), written from this plugin's calls.
namespace RoR2.WwiseUtils
{
    // src only imports this namespace (PvPMode/UI/PvPLobbySettingsPanel.cs); a namespace needs a type to exist.
    // No audio: a Wwise real-time parameter setter that holds its value.
    public class RtpcSetter
    {
        public float value;
    }
}
