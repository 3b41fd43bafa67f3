// Stand-in for the game (RoR2.Scripts.GameBehaviors), written from this plugin's calls.
using UnityEngine;

namespace RoR2.Scripts.GameBehaviors
{
    public class IronHaulerController : MonoBehaviour
    {
        private void FixedUpdate() { }
    }
}
