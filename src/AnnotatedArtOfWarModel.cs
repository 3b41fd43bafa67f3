/*
 * Builds the item's pickup model at runtime out of primitive cubes. The shared material of the
 * SlowOnHit item's model serves as a template, cloned into five tinted, untextured materials. Each
 * cube is parented under a temporary root in root-local space. The root is then handed to
 * ItemPickupModelSizing.CreatePrefab and discarded, and the prefab is returned. The asset load
 * blocks until it finishes, so calling this stalls the caller for that time.
 */
using RoR2;
using UnityEngine;
using AddressableAssets = UnityEngine.AddressableAssets.Addressables;

namespace HurricaneDifficulty
{
    // War-codex pickup model: covers, pages and spine with four red
    // annotation tabs, margin marks and static emblem geometry.
    internal static class AnnotatedArtOfWarModel
    {
        internal static GameObject Create()
        {
            // WaitForCompletion loads synchronously; the first Renderer found in the model's
            // children supplies the shader and settings that every part reuses.
            var template = NativeAssets.Model(
                AddressableAssets.LoadAssetAsync<ItemDef>(
                    "RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion())
                .GetComponentInChildren<Renderer>().sharedMaterial;
            var root = new GameObject("AnnotatedArtOfWarModelSource");
            // Each call makes a fresh copy of the template. A white main texture means _Color
            // alone sets the visible colour.
            Material Material(string source, Color color)
            {
                var material = new Material(template) { name = "ArtOfWar" + source };
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
                material.SetColor("_Color", color);
                return material;
            }
            // Parts are unit cubes, so scale is the final size in root units. Rotation is only
            // about Z, in degrees, and the collider is removed so the model has no physics shape.
            void Cube(string name, Vector3 position, Vector3 scale, Material material, float angle = 0f)
            {
                var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                part.name = name;
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = position;
                part.transform.localScale = scale;
                part.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                Object.DestroyImmediate(part.GetComponent<Collider>());
                part.GetComponent<Renderer>().sharedMaterial = material;
            }
            var cloth = Material("Cloth", new Color(0.30f, 0.040f, 0.065f));
            var pages = Material("Pages", new Color(0.82f, 0.75f, 0.58f));
            var ink = Material("Ink", new Color(0.09f, 0.075f, 0.07f));
            var gild = Material("Emblem", new Color(0.85f, 0.61f, 0.21f));
            var crimsonInk = Material("Tabs", new Color(0.70f, 0.080f, 0.10f));
            // Z is depth, with negative Z as the front. The pages are 0.12 deep (half-depth 0.06),
            // and the covers sit at ±0.085 with half-thickness 0.0175, just outside the pages.
            Cube("Pages", Vector3.zero, new Vector3(0.49f, 0.66f, 0.12f), pages);
            Cube("FrontCover", new Vector3(0f, 0f, -0.085f), new Vector3(0.55f, 0.72f, 0.035f), cloth);
            Cube("BackCover", new Vector3(0f, 0f, 0.085f), new Vector3(0.55f, 0.72f, 0.035f), cloth);
            Cube("Spine", new Vector3(-0.26f, 0f, 0f), new Vector3(0.055f, 0.72f, 0.20f), ink);
            // Worked values: bindings fall at y = -0.24, -0.08, 0.08, 0.24. Tabs fall at y =
            // -0.23, -0.08, 0.07, 0.22 and at x 0.275, the cover's right edge, so half of each tab
            // sticks out. Tab depth steps -0.018, -0.006, 0.006, 0.018 to stagger them.
            for (var i = 0; i < 4; i++)
            {
                Cube("Binding" + i, new Vector3(-0.21f, -0.24f + i * 0.16f, -0.11f), new Vector3(0.11f, 0.018f, 0.012f), gild);
                Cube(
                    "Annotation" + i,
                    new Vector3(0.275f, -0.23f + i * 0.15f, -0.018f + i * 0.012f),
                    new Vector3(0.07f, 0.07f, 0.017f),
                    crimsonInk);
            }
            // The slip sits just in front of the front cover, whose outer face is at about
            // -0.1025.
            Cube("MarginSlip", new Vector3(0.155f, -0.02f, -0.112f), new Vector3(0.08f, 0.49f, 0.014f), pages);
            // The marks run from y -0.19 to 0.135 in 0.065 steps and lie in front of the slip (z
            // -0.123 vs -0.112). Even marks are 0.045 wide and odd ones 0.03, for a ragged margin.
            for (var i = 0; i < 6; i++)
            {
                Cube(
                    "MarginMark" + i,
                    new Vector3(0.155f, -0.19f + i * 0.065f, -0.123f),
                    new Vector3(i % 2 == 0 ? 0.045f : 0.03f, 0.011f, 0.008f),
                    ink);
            }
            // Blade and guard share the -18 degree tilt, so they read as one crossed shape.
            Cube("BladeEmblem", new Vector3(-0.03f, 0.015f, -0.112f), new Vector3(0.025f, 0.24f, 0.012f), gild, -18f);
            Cube("GuardEmblem", new Vector3(-0.065f, -0.09f, -0.112f), new Vector3(0.115f, 0.02f, 0.012f), gild, -18f);
            Cube("CrownBand", new Vector3(-0.01f, 0.18f, -0.112f), new Vector3(0.135f, 0.025f, 0.012f), gild);
            // Points land at x -0.06, -0.01, 0.04, centred on the band's x of -0.01.
            for (var i = 0; i < 3; i++)
            {
                Cube("CrownPoint" + i, new Vector3(-0.06f + i * 0.05f, 0.215f, -0.112f), new Vector3(0.023f, 0.065f, 0.012f), gild);
            }
            var prefab = ItemPickupModelSizing.CreatePrefab(root, "PickupAnnotatedArtOfWar");
            // The root is only the source for CreatePrefab. Object.Destroy removes it at the end
            // of the frame, and callers keep only the returned prefab.
            Object.Destroy(root);
            return prefab;
        }
    }
}
