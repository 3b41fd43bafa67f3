/*
 * Builds the Rhythmic Remnant pickup model from Unity primitives at load time. Create borrows a
 * material from a base-game item model as a template and clones it into four tinted materials. It
 * then adds colliderless parts under a temporary root held in Root. The root is handed to
 * ItemPickupModelSizing.CreatePrefab and destroyed, so Root must be set before any Part call and
 * only the returned prefab is kept.
 */
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty;

static class RhythmicRemnantModel
{
    internal static GameObject Create()
    {
        // WaitForCompletion blocks until the asset is loaded, so the template is ready on the next
        // line.
        var slow = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset")
            .WaitForCompletion();
        Material template = NativeAssets.Model(slow).GetComponentInChildren<Renderer>().sharedMaterial;
        var root = new GameObject("RhythmicRemnantModelSource");
        Root = root;
        var casing = Material("Casing", new Color(0.16f, 0.19f, 0.23f), ref template);
        var brass = Material("Brass", new Color(0.62f, 0.43f, 0.18f), ref template);
        var pendulum = Material("Pendulum", new Color(0.86f, 0.82f, 0.66f), ref template);
        var pulse = Material("Pulse", new Color(1f, 0.53f, 0.08f), ref template);
        Part("Base", PrimitiveType.Cube, new Vector3(0f, -0.30f, 0f), new Vector3(0.54f, 0.10f, 0.34f), casing);
        Part("Back", PrimitiveType.Cube, new Vector3(0f, 0f, 0.08f), new Vector3(0.27f, 0.53f, 0.09f), casing);
        // Thin lateral faces make the body read as a tapered device from the side.
        Part("Left", PrimitiveType.Cube, new Vector3(-0.18f, -0.005f, 0f), new Vector3(0.10f, 0.57f, 0.24f), casing, -13f);
        Part("Right", PrimitiveType.Cube, new Vector3(0.18f, -0.005f, 0f), new Vector3(0.10f, 0.57f, 0.24f), casing, 13f);
        Part("Top", PrimitiveType.Cube, new Vector3(0f, 0.27f, 0f), new Vector3(0.22f, 0.065f, 0.24f), brass);
        Part("Pulse", PrimitiveType.Sphere, new Vector3(0f, -0.12f, -0.06f), new Vector3(0.16f, 0.16f, 0.08f), pulse);
        // Seven blocks sit on a 0.125 ring around the Pulse sphere's centre, from 45° in 40° steps
        // to 285°, leaving a 120° gap. Each is turned 90° past its angle so it lies along the
        // ring. Example: i = 0 sits at about (0.088, -0.032), turned 135°.
        for (int i = 0; i < 7; i++)
        {
            float a = (i * 40f + 45f) * Mathf.Deg2Rad;
            Part("Guard" + i, PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * 0.125f, -0.12f + Mathf.Sin(a) * 0.125f,
                -0.08f), new Vector3(0.075f, 0.046f, 0.055f), brass, a * Mathf.Rad2Deg + 90f);
        }
        Part("Pendulum", PrimitiveType.Cube, new Vector3(-0.045f, 0.09f, -0.145f), new Vector3(0.025f, 0.40f, 0.025f), pendulum, -18f);
        Part("Weight", PrimitiveType.Cube, new Vector3(-0.02f, 0.16f, -0.15f), new Vector3(0.085f, 0.07f, 0.055f), brass, -18f);
        GameObject prefab = ItemPickupModelSizing.CreatePrefab(root, "PickupRhythmicRemnant");
        UnityEngine.Object.Destroy(root);
        return prefab;
    }

    static Material Material(string name, Color color, ref Material template)
    {
        // Each material copies the template's shader and settings with a plain white texture, so
        // _Color alone sets the tint.
        var material = new Material(template) { name = "RhythmicRemnant" + name };
        material.SetTexture("_MainTex", Texture2D.whiteTexture);
        material.SetColor("_Color", color);
        return material;
    }

    static void Part(string name, PrimitiveType primitive, Vector3 position, Vector3 scale, Material material, float angle = 0f)
    {
        var part = GameObject.CreatePrimitive(primitive);
        part.name = name;
        part.transform.SetParent(Root.transform, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        // Parts only tilt around Z, in the model's flat plane.
        part.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        // The collider is removed at once, so the finished model has none.
        UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
        part.GetComponent<Renderer>().sharedMaterial = material;
    }

    static GameObject Root;
}
