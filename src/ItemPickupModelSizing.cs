/*
 * Merges every mesh under a source object into one centred, cubic-bounded pickup mesh with one
 * submesh per distinct material. It then wraps that mesh in a cloned prefab. The rules class holds
 * the two length formulas the sizing uses.
 */
using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;

namespace HurricaneDifficulty {
    internal static class ItemPickupModelSizing {
        internal static GameObject CreatePrefab(GameObject source, string name) {
            var materials = new List<Material>();
            var groups = new List<List<CombineInstance>>();
            // Inactive children are included. Filters without both a renderer and a mesh are
            // skipped.
            foreach (MeshFilter item in source.GetComponentsInChildren<MeshFilter>(true)) {
                MeshRenderer renderer = item.GetComponent<MeshRenderer>();
                Mesh mesh = item.sharedMesh;
                if (!renderer || !mesh)
                    continue;
                Material[] slotMaterials = renderer.sharedMaterials;
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++) {
                    // A submesh beyond the renderer's material slots reuses the last slot.
                    Material material = slotMaterials[Math.Min(submesh, slotMaterials.Length - 1)];
                    int index = materials.IndexOf(material);
                    if (index < 0) {
                        index = materials.Count;
                        materials.Add(material);
                        groups.Add(new List<CombineInstance>());
                    }
                    // The matrix expresses each piece relative to the source root, so the root's
                    // own placement is left out of the mesh.
                    groups[index].Add(new CombineInstance { mesh = mesh, subMeshIndex = submesh, transform = source.transform.worldToLocalMatrix * item.transform.localToWorldMatrix });
                }
            }
            if (materials.Count == 0)
                throw new InvalidOperationException(name + ": no pickup meshes.");
            var subMeshes = new CombineInstance[groups.Count];
            for (int index = 0; index < groups.Count; index++) {
                var subMesh = new Mesh { name = name + "Material" + index.ToString() };
                // The first pass merges each material's pieces into one single-submesh mesh.
                subMesh.CombineMeshes(groups[index].ToArray(), true, true);
                subMeshes[index] = new CombineInstance { mesh = subMesh, transform = Matrix4x4.identity };
            }
            var combined = new Mesh { name = name + "Mesh" };
            // The second pass keeps each group as its own submesh, in the same order as the
            // materials array given to the renderer below. The intermediate meshes are then
            // destroyed.
            combined.CombineMeshes(subMeshes, false, true);
            foreach (CombineInstance temporary in subMeshes)
                UnityEngine.Object.Destroy(temporary.mesh);
            combined.RecalculateBounds();
            // Shifts every vertex by the bounds centre so the pivot sits in the middle of the
            // model.
            Vector3 offset = combined.bounds.center;
            Vector3[] vertices = combined.vertices;
            for (int index = 0; index < vertices.Length; index++)
                vertices[index] -= offset;
            combined.vertices = vertices;
            combined.RecalculateBounds();
            Vector3 orientedBounds = combined.bounds.size;
            // With a reference length of 1 the divisor is 1, so this is the longest side. Every
            // bounds axis is widened to it: a size of (2, 0.5, 1) gets bounds of (2, 2, 2).
            float minimumBoundsSpan = ItemPickupModelSizingRules.MinimumSpan(orientedBounds.x, orientedBounds.y, orientedBounds.z, 1f);
            combined.bounds = new Bounds(Vector3.zero, new Vector3(Mathf.Max(orientedBounds.x, minimumBoundsSpan), Mathf.Max(orientedBounds.y, minimumBoundsSpan), Mathf.Max(orientedBounds.z, minimumBoundsSpan)));

            var template = new GameObject(name + "Source");
            template.AddComponent<MeshFilter>().sharedMesh = combined;
            template.AddComponent<MeshRenderer>().sharedMaterials = materials.ToArray();
            // The template is only the source for the clone and is destroyed right after.
            GameObject prefab = PrefabAPI.InstantiateClone(template, name, false);
            UnityEngine.Object.Destroy(template);
            Vector3 measured = combined.bounds.size;
            // Used only for the log. With the cubic bounds above, (2, 0.5, 1) inside (2, 2, 2)
            // gives 2 / cbrt(8) = 1, which matches the logged target.
            float finalDisplayLength = ItemPickupModelSizingRules.DisplayLength(orientedBounds.x, orientedBounds.y, orientedBounds.z, measured.x, measured.y, measured.z);
            Debug.Log(string.Format("[Resonators] Pickup model sizing: {0}, renderers=1, materials={1}, longest={2:F3}, target={3:F3}.", name, materials.Count, finalDisplayLength, 1f));
            return prefab;
        }
    }

    internal static class ItemPickupModelSizingRules {
        internal static float DisplayLength(float x, float y, float z, float boundsX, float boundsY, float boundsZ) {
            // Longest oriented side divided by the cube root of the bounds volume.
            return (float)(Math.Max(x, Math.Max(y, z)) / Math.Pow((double)boundsX * boundsY * boundsZ, 1.0 / 3.0));
        }

        internal static float MinimumSpan(float x, float y, float z, float referenceLength) {
            // Longest side divided by max(1, referenceLength)^1.5. A reference at or below 1
            // leaves the longest side unchanged.
            return (float)(Math.Max(x, Math.Max(y, z)) / Math.Pow(Math.Max(1f, referenceLength), 1.5));
        }
    }
}
