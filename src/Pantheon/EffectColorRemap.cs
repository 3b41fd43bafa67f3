/*
 * Recolors effect colors, gradients, particle gradients and ramp textures toward a tint's hue
 * while keeping each source color's brightness and alpha. The single-color Recolor is the core
 * rule. The Gradient and MinMaxGradient overloads apply it key by key. RecolorRamp copies a
 * texture through a temporary render target, recolors every pixel, and caches the result in a
 * static dictionary keyed by texture and tint. IsDistortion is a separate shader-name check.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Pantheon;

internal static class EffectColorRemap
{
    /// <summary>
    /// Entries are only ever added, never removed here. A failed recolor stores the source texture
    /// itself, so that pair is not retried.
    /// </summary>
    private static readonly Dictionary<(Texture Source, Color Tint), Texture> Ramps = new();

    /// <summary>
    /// Case-insensitive substring match on the shader name. A destroyed or null material or shader
    /// yields false through Unity's bool conversion.
    /// </summary>
    internal static bool IsDistortion(Material material)
        => material && material.shader && material.shader.name.IndexOf("Distortion", System.StringComparison.OrdinalIgnoreCase) >= 0;

    // Preserve RoR2's HDR magnitude; do not clamp or normalize the tint color.
    internal static Color Recolor(Color source, Color tint)
    {
        // Material colors still specify their former hue. Keep their RGB
        // magnitude and alpha, but use only the tint color's chromaticity.
        float magnitude = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
        // Example: source (2, 1, 0.5, 0.8) with tint (1, 0, 0.5, 0.5) gives magnitude 2, so the
        // result is (2, 0, 1, 0.4). A tint dimmer than 1 also scales brightness down.
        return new Color(tint.r * magnitude, tint.g * magnitude, tint.b * magnitude, source.a * tint.a);
    }

    internal static Gradient Recolor(Gradient source, Color tint)
    {
        var colors = source.colorKeys;
        var alphas = source.alphaKeys;

        // Key times are kept; only each key's color is replaced.
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i].color = Recolor(colors[i].color, tint);
        }

        for (int i = 0; i < alphas.Length; i++)
        {
            // Alpha keys are scaled by the tint alpha, matching how the single-color overload
            // multiplies alpha.
            alphas[i].alpha *= tint.a;
        }

        // The result is a new Gradient with the source's blend mode and the edited keys.
        var recolored = new Gradient { mode = source.mode };
        recolored.SetKeys(colors, alphas);
        return recolored;
    }

    // Preserve the structure of the caller's selected ParticleSystem mode.
    // Never read or recolor a curve belonging to another mode.
    internal static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient source, Color tint)
        => source.mode switch
        {
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(
                Recolor(source.colorMin, tint), Recolor(source.colorMax, tint)),
            ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(Recolor(source.gradient, tint)),
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(
                Recolor(source.gradientMin, tint), Recolor(source.gradientMax, tint)),
            ParticleSystemGradientMode.RandomColor => new ParticleSystem.MinMaxGradient(Recolor(
                source.gradient, tint))
            {
                mode = ParticleSystemGradientMode.RandomColor
            },
            _ => new ParticleSystem.MinMaxGradient(Recolor(source.color, tint))
        };

    /// <summary>
    /// Returns a recolored copy of the texture, or the source itself when no graphics device exists
    /// or the copy fails.
    /// </summary>
    internal static Texture RecolorRamp(Texture source, Color tint)
    {
        var key = (source, tint);
        if (Ramps.TryGetValue(key, out var cached)) return cached;
        // With no graphics device, the source is returned without caching, so this check runs
        // again on every such call.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return source;

        RenderTexture readback = null;
        RenderTexture previousTarget = RenderTexture.active;
        Texture2D recolored = null;
        try
        {
            // Blitting into a temporary ARGB32 sRGB target gives ReadPixels something to read,
            // whatever the source texture's type or format.
            readback = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, readback);
            // ReadPixels reads from the active render target, so this must precede it. The
            // previous target is restored in finally.
            RenderTexture.active = readback;
            // The copy takes the source's size and sampling settings and has no mipmaps.
            recolored = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = source.name + "_PantheonTint",
                filterMode = source.filterMode,
                wrapModeU = source.wrapModeU,
                wrapModeV = source.wrapModeV,
                anisoLevel = source.anisoLevel
            };
            recolored.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            var pixels = recolored.GetPixels();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Recolor(pixels[i], tint);
            recolored.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture non-readable, releasing its CPU-side
            // pixel copy.
            recolored.Apply(false, true);
            // Add cannot collide because the key was checked at the top.
            Ramps.Add(key, recolored);
            return recolored;
        }
        catch (System.Exception ex)
        {
            if (recolored) Object.Destroy(recolored);
            PantheonModule.Log.LogWarning($"Could not recolor effect ramp {source.name}; preserving original transparency: {ex.Message}");
            // Caching the source here means later calls for this pair return it at once, without a
            // retry or another warning.
            Ramps.Add(key, source);
            return source;
        }
        finally
        {
            // Runs on both the success and failure paths, so the render target and the temporary
            // texture are always restored and released.
            RenderTexture.active = previousTarget;
            if (readback) RenderTexture.ReleaseTemporary(readback);
        }
    }
}
