/*
 * Loads the six Echo skill sprites from embedded PNG resources named after each slot, sets
 * bilinear filtering on each texture and keeps them in static properties. Load must run before any
 * skill def reads these properties, and a missing resource throws and stops loading.
 */
using System;
using UnityEngine;

namespace HurricaneDifficulty
{
    internal static class EchoSkillIcons
    {
        internal static Sprite Primary { get; private set; } = null!;
        internal static Sprite Secondary { get; private set; } = null!;
        internal static Sprite Utility { get; private set; } = null!;
        internal static Sprite Special { get; private set; } = null!;
        internal static Sprite Conjunction { get; private set; } = null!;

        internal static Sprite Fists { get; private set; } = null!;

        internal static void Load()
        {
            Primary = LoadIcon("primary", "texEchoUncertainTap");
            Secondary = LoadIcon("secondary", "texEchoUncertainRound");
            Utility = LoadIcon("utility", "texEchoUncertainPresence");
            Special = LoadIcon("special", "texEchoUncertainResonance");
            Conjunction = LoadIcon("conjunction", "texEchoUncertainConjunction");
            Fists = LoadIcon("fists", "texEchoUncertainFists");
        }

        private static Sprite LoadIcon(string slot, string textureName)
        {
            var sprite = Plugin.LoadEmbeddedSprite(
                "HurricaneDifficulty.Assets.Survivors.echo_skill_" + slot + ".png",
                textureName);
            // A null result stops loading with an exception that names the slot.
            if (sprite == null)
            {
                throw new InvalidOperationException("Missing Echo " + slot + " icon.");
            }
            sprite.texture.filterMode = FilterMode.Bilinear;
            return sprite;
        }
    }
}
