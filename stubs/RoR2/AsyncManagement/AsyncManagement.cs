// Stand-in for the game (RoR2.AsyncManagement), written from this plugin's calls.
using UnityEngine;

namespace RoR2.AsyncManagement
{
    // A game object reference that an entity state's configuration holds.
    public class EntityStateGameObject
    {
        public GameObject gameObject { get; set; }

        public void SetDirectRef(GameObject directRef, bool clearAddress) { gameObject = directRef; }
    }
}
