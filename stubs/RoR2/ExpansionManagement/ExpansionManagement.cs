// Stand-in for the game (RoR2.ExpansionManagement), written from this plugin's calls.
using System;
using UnityEngine;

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public string nameToken;
        public string descriptionToken;
        public Sprite iconSprite;
        public Sprite disabledIconSprite;
    }

    public class ExpansionRequirementComponent : MonoBehaviour { }

    // Holds the expansions it is given, in that order.
    public static class ExpansionCatalog
    {
        public static ExpansionDef[] expansionDefs { get; private set; } = Array.Empty<ExpansionDef>();

        public static void SetExpansions(ExpansionDef[] newExpansionDefs) =>
            On.RoR2.ExpansionManagement.ExpansionCatalog.SetExpansions_Hooks.Wrap(defs => { expansionDefs = defs ?? Array.Empty<ExpansionDef>(); })(newExpansionDefs);
    }
}
