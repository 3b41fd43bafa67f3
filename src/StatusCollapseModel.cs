/*
 * Builds the item's pickup model in code. The model is a torus band of 18 by 6 vertices plus six
 * coloured cubes spaced evenly around it. Every part uses its own copy of the material taken from
 * the IceRing item's model. The assembled root is passed to ItemPickupModelSizing.CreatePrefab,
 * and the root itself is then destroyed.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty
{
    internal static class StatusCollapseModel
    {
        internal static GameObject Create()
        {
            Material template = NativeAssets.Model(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/ElementalRings/IceRing.asset").WaitForCompletion())
                .GetComponentInChildren<Renderer>().sharedMaterial;
            GameObject root = new GameObject("StatusCollapseModelSource");
            // There are 18 segments around the ring and 6 around the tube, giving 108 vertices.
            // Each vertex starts one quad of two triangles, which needs 6 indices, so 108 × 6 =
            // 648.
            Vector3[] vertices = new Vector3[108];
            int[] triangles = new int[648];
            for (int u = 0; u < 18; u++) for (int v = 0; v < 6; v++)
            {
                float theta = u * Mathf.PI * 2f / 18f, phi = v * Mathf.PI * 2f / 6f;
                // The distance from the centre swings between 0.33 and 0.53, while the height
                // swings by ±0.14, so the tube's cross-section is flattened.
                float radius = 0.43f + 0.1f * Mathf.Cos(phi);
                vertices[u * 6 + v] = new Vector3(radius * Mathf.Cos(theta), 0.14f * Mathf.Sin(phi), radius * Mathf.Sin(theta));
                // The modulo wraps the last segment and the last tube step back to index 0, which
                // closes the surface in both directions.
                int quad = (u * 6 + v) * 6, current = u * 6 + v, nextU = ((u + 1) % 18) * 6 + v, nextV = u * 6 + (v + 1) % 6, next = ((u + 1) % 18) * 6 + (v + 1) % 6;
                triangles[quad] = current; triangles[quad + 1] = nextV; triangles[quad + 2] = nextU;
                triangles[quad + 3] = nextU; triangles[quad + 4] = nextV; triangles[quad + 5] = next;
            }
            Mesh band = new Mesh { name = "StatusCollapseBand", vertices = vertices, triangles = triangles };
            band.RecalculateNormals(); band.RecalculateBounds();
            root.AddComponent<MeshFilter>().sharedMesh = band;
            root.AddComponent<MeshRenderer>().sharedMaterial = Material(new Color(0.22f, 0.2f, 0.27f), template);

            Color[] elements = {
                Color.cyan, new Color(1f, 0.4f, 0.1f), new Color(0.65f, 0.2f, 1f), new Color(0.45f, 1f, 0.1f), Color.yellow, new Color(1f, 0.1f, 0.2f)
            };
            for (int i = 0; i < elements.Length; i++)
            {
                // Six elements give one cube every 60 degrees around the band.
                float angle = i * 360f / elements.Length;
                GameObject spike = GameObject.CreatePrimitive(PrimitiveType.Cube);
                spike.name = "Element" + i;
                spike.transform.SetParent(root.transform, false);
                // The cubes sit at radius 0.5, just outside the band's centre line at 0.43.
                spike.transform.localPosition = new Vector3(0.5f * Mathf.Cos(angle * Mathf.Deg2Rad), 0.015f, 0.5f * Mathf.Sin(angle * Mathf.Deg2Rad));
                spike.transform.localScale = new Vector3(0.1f, 0.17f, 0.18f);
                // Each cube is turned to face along its angle, and its tilt alternates between 18
                // and -13 degrees.
                spike.transform.localRotation = Quaternion.Euler(0f, -angle, i % 2 == 0 ? 18f : -13f);
                // The collider is removed at once because the model is only for display.
                Object.DestroyImmediate(spike.GetComponent<Collider>());
                spike.GetComponent<Renderer>().sharedMaterial = Material(elements[i], template);
            }
            GameObject prefab = ItemPickupModelSizing.CreatePrefab(root, "PickupStatusCollapse");
            // The temporary root served only as the source for CreatePrefab.
            Object.Destroy(root); return prefab;
        }

        private static Material Material(Color color, Material template)
        {
            // The texture is replaced with plain white so the colour alone decides each part's
            // tint.
            Material material = new Material(template) { name = "StatusCollapseMaterial" };
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            material.SetColor("_Color", color);
            return material;
        }
    }
}
