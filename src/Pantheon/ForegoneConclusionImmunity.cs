/*
 * Registers a hidden immunity buff and hooks damage processing so that, on the server, hits on a
 * body with that buff are flagged rejected before the original handler runs. It also lazily
 * builds, and caches once, a purple copy of the game's immune overlay material with a generated
 * color ramp. Uninstall removes the hook and destroys the generated assets.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon;

/// <summary>Makes marked bodies immune to damage and supplies their overlay material.</summary>
internal static class ForegoneConclusionImmunity
{
    /// <summary>
    /// Shared by all overlays and created on the first GetOverlayMaterial call.
    /// </summary>
    private static Material purpleMaterial;
    private static Texture2D purpleRamp;
    internal static BuffDef MarkerBuff { get; private set; }

    internal static void Install()
    {
        MarkerBuff = ScriptableObject.CreateInstance<BuffDef>();
        MarkerBuff.name = "ResonatorsForegoneConclusionSummonImmunity";
        MarkerBuff.isHidden = true;
        MarkerBuff.canStack = false;
        if (!R2API.ContentAddition.AddBuffDef(MarkerBuff))
            throw new System.InvalidOperationException("R2API rejected Foregone Conclusion immunity.");
        // The hook is added only after the buff is registered, so HasBuff always has a valid buff
        // to test.
        On.RoR2.HealthComponent.TakeDamageProcess += RejectProtectedDamage;
    }

    internal static void Uninstall()
    {
        On.RoR2.HealthComponent.TakeDamageProcess -= RejectProtectedDamage;
        if (purpleMaterial) Object.Destroy(purpleMaterial);
        if (purpleRamp) Object.Destroy(purpleRamp);
        // Cleared so a later call rebuilds the material instead of returning a destroyed one.
        purpleMaterial = null;
        purpleRamp = null;
    }

    private static void RejectProtectedDamage(On.RoR2.HealthComponent.orig_TakeDamageProcess orig,
        HealthComponent self, DamageInfo damageInfo)
    {
        // The original handler still runs, receiving the rejected flag.
        if (NetworkServer.active && self.body && self.body.HasBuff(MarkerBuff))
            damageInfo.rejected = true;
        orig(self, damageInfo);
    }

    internal static Material GetOverlayMaterial()
    {
        if (purpleMaterial) return purpleMaterial;
        var baseMaterial = RoR2.LegacyResourcesAPI.Load<Material>("Materials/matImmune");
        // Nothing is cached on a failed load, so the next call tries again.
        if (!baseMaterial) return null;
        purpleMaterial = new Material(baseMaterial) { name = "matForegoneConclusionImmunity" };

        purpleRamp = new Texture2D(128, 1, TextureFormat.RGBA32, false)
        {
            name = "texForegoneConclusionImmunityRamp",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        for (int i = 0; i < purpleRamp.width; i++)
        {
            // Example: pixel 64 has position about 0.504, which is 0.84 of the way from black to
            // purple, giving roughly (0.50, 0.07, 0.84). Pixel 127 reaches the pale end color.
            float position = i / (purpleRamp.width - 1f);
            var color = position < 0.6f
                ? Color.Lerp(Color.black, new Color(0.6f, 0.08f, 1f), position / 0.6f)
                : Color.Lerp(new Color(0.6f, 0.08f, 1f), new Color(0.95f, 0.7f, 1f), (position - 0.6f) / 0.4f);
            purpleRamp.SetPixel(i, 0, color);
        }
        // Uploads the ramp without mipmaps and makes it non-readable.
        purpleRamp.Apply(false, true);
        purpleMaterial.SetTexture("_RemapTex", purpleRamp);
        // Components above 1 act as HDR values that brighten the overlay.
        purpleMaterial.SetColor("_TintColor", new Color(1.35f, 0.5f, 2f, 1f));
        purpleMaterial.SetColor("_RimColor", new Color(0.7f, 0.2f, 1f, 0f));
        return purpleMaterial;
    }
}
