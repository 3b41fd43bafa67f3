/*
 * Recolors effect prefabs purple in place. Tint(GameObject) walks every renderer, particle system,
 * light and projector under the root, including inactive ones. It swaps shared materials for
 * purple copies and recolors gradients, start colors and light colors through EffectColorRemap.
 * Tinted materials are cached by source, so a material shared across prefabs is copied only once,
 * and materials that EffectColorRemap reports as distortion are left as they are.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon
{
    internal static class ForegoneConclusionVisuals
    {
        /// <summary>
        /// Maps each source material to its purple copy; entries are only ever added, so repeated
        /// tinting reuses the same copies.
        /// </summary>
        static readonly Dictionary<Material, Material> Materials =
            new Dictionary<Material, Material>();
        static readonly Color PurpleTint = new Color(0.72f, 0.22f, 1f, 1f);

        static Color Purple(Color source)
        {
            return EffectColorRemap.Recolor(source, PurpleTint);
        }

        static Gradient Purple(Gradient source)
        {
            return EffectColorRemap.Recolor(source, PurpleTint);
        }

        static ParticleSystem.MinMaxGradient Purple(
            ParticleSystem.MinMaxGradient source)
        {
            return EffectColorRemap.Recolor(source, PurpleTint);
        }

        static Material Tint(Material source)
        {
            if (EffectColorRemap.IsDistortion(source)) return source;
            if (Materials.TryGetValue(source, out Material tinted)) return tinted;
            tinted = new Material(source)
            {
                name = source.name + "_ForegoneConclusion"
            };
            // Each listed color property present on the material is recolored, and absent ones are
            // skipped.
            foreach (string property in new[] { "_Color", "_TintColor", "_EmissionColor", "_EmColor" })
            {
                if (tinted.HasProperty(property))
                {
                    tinted.SetColor(property, Purple(tinted.GetColor(property)));
                }
            }
            // A color ramp texture, when set, is replaced by a recolored ramp.
            if (tinted.HasProperty("_RemapTex") && tinted.GetTexture("_RemapTex"))
            {
                tinted.SetTexture(
                    "_RemapTex",
                    EffectColorRemap.RecolorRamp(
                        tinted.GetTexture("_RemapTex"),
                        PurpleTint));
            }
            Materials.Add(source, tinted);
            return tinted;
        }

        internal static void Tint(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // The edited array is assigned back to the renderer, and empty slots stay empty.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i]) materials[i] = Tint(materials[i]);
                }
                renderer.sharedMaterials = materials;

                // Line and trail renderers carry their own color gradients, which are recolored
                // after their materials.
                LineRenderer line = renderer as LineRenderer;
                if (line != null) line.colorGradient = Purple(line.colorGradient);
                TrailRenderer trail = renderer as TrailRenderer;
                if (trail != null) trail.colorGradient = Purple(trail.colorGradient);
            }

            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particles whose renderer uses a distortion material keep their colors.
                ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
                if (renderer &&
                    EffectColorRemap.IsDistortion(renderer.sharedMaterial))
                {
                    continue;
                }
                ParticleSystem.MainModule main = particles.main;
                main.startColor = Purple(main.startColor);
                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
                // Over-lifetime and by-speed colors change only when those modules are enabled.
                if (colorOverLifetime.enabled) colorOverLifetime.color = Purple(colorOverLifetime.color);
                ParticleSystem.ColorBySpeedModule colorBySpeed = particles.colorBySpeed;
                if (colorBySpeed.enabled) colorBySpeed.color = Purple(colorBySpeed.color);
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = Purple(light.color);
            }
            // Projectors get the same cached material copies as renderers.
            foreach (Projector projector in root.GetComponentsInChildren<Projector>(true))
            {
                if (projector.material) projector.material = Tint(projector.material);
            }
        }
    }
}
