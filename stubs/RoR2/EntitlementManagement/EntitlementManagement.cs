// Stand-in for the game (RoR2.EntitlementManagement), written from this plugin's calls.
using UnityEngine;

namespace RoR2.EntitlementManagement
{
    public class EntitlementDef : ScriptableObject { }
}
