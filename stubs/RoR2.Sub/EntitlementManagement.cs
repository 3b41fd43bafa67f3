// Stand-in for Risk of Rain 2 (RoR2.EntitlementManagement), written from this plugin's calls.
using UnityEngine;

namespace RoR2.EntitlementManagement
{
    public class EntitlementDef : ScriptableObject { }
}
