/*
 * Builds the Song of the Stars pickup model the same way as the Rhythmic Remnant one. A template
 * material from a base-game item is cloned into five tinted materials, and colliderless cube parts
 * go under a temporary Root that is turned into a prefab and destroyed. The shape is a lower half
 * ring of alternating silver and blue blocks, a bar across the top, three strings with a star on
 * each, and a crystal at the bottom.
 */
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty;

static class SongOfTheStarsModel
{
    internal static GameObject Create()
    {
        var slow = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset")
            .WaitForCompletion();
        Material template = NativeAssets.Model(slow).GetComponentInChildren<Renderer>().sharedMaterial;
        var root = new GameObject("SongOfTheStarsModelSource");
        Root = root;
        var silver = Material("Silver", new Color(0.65f, 0.75f, 0.9f), ref template);
        var blue = Material("Blue", new Color(0.07f, 0.12f, 0.25f), ref template);
        var strings = Material("Strings", new Color(0.8f, 0.65f, 0.32f), ref template);
        var star = Material("Starlight", new Color(0.65f, 0.95f, 1f), ref template);
        var purple = Material("Crystal", new Color(0.5f, 0.25f, 0.85f), ref template);
        // Nine blocks sit at 22.5° steps from 180° to 360° on a 0.4 ring, forming the lower half;
        // i = 4 lands at (0, -0.4), the bottom.
        for (int i = 0; i < 9; i++)
        {
            float angle = (i * 22.5f + 180f) * Mathf.Deg2Rad;
            Part("Crescent" + i, new Vector3(Mathf.Cos(angle) * 0.4f, Mathf.Sin(angle) * 0.4f, 0f),
                new Vector3(0.19f, 0.1f, 0.12f), i % 2 == 0 ? silver : blue, angle * Mathf.Rad2Deg + 90f);
        }
        Part("Bridge", new Vector3(0f, 0.25f, 0f), new Vector3(0.85f, 0.06f, 0.09f), silver);
        for (int i = 0; i < 3; i++)
        {
            float x = (i - 1) * 0.2f;
            Part("String" + i, new Vector3(x, -0.01f, 0f), new Vector3(0.012f, 0.51f, 0.012f), strings);
            // The middle star sits higher than the outer two.
            float y = i == 1 ? 0.06f : -0.06f;
            // A cube turned 45° and a thin upright bar at the same spot together form each star.
            Part("Star" + i, new Vector3(x, y, -0.04f), new Vector3(0.11f, 0.11f, 0.075f), star, 45f);
            Part("StarRay" + i, new Vector3(x, y, -0.04f), new Vector3(0.028f, 0.20f, 0.035f), star);
        }
        // The crystal overlaps the bottom block of the ring, slightly in front of it.
        Part("Nebula", new Vector3(0f, -0.39f, -0.04f), new Vector3(0.17f, 0.17f, 0.11f), purple, 45f);
        GameObject prefab = ItemPickupModelSizing.CreatePrefab(root, "PickupSongOfTheStars");
        UnityEngine.Object.Destroy(root);
        return prefab;
    }

    static Material Material(string name, Color color, ref Material template)
    {
        var material = new Material(template) { name = "SongOfTheStars" + name };
        material.SetTexture("_MainTex", Texture2D.whiteTexture);
        material.SetColor("_Color", color);
        return material;
    }

    /// <summary>
    /// Part only makes cubes, and Root must be set first, since each part is parented to it.
    /// </summary>
    static void Part(string name, Vector3 position, Vector3 scale, Material material, float angle = 0f)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(Root.transform, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
        part.GetComponent<Renderer>().sharedMaterial = material;
    }

    static GameObject Root;
}
