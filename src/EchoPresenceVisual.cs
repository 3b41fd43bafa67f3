/*
 * Draws a blue outline copy of the body's skinned meshes while the body is alive and cloaked.
 * GetMaterial builds the shared outline material once by cloning the game's matImmune material and
 * adding a generated colour ramp. LateUpdate builds one child SkinnedMeshRenderer per eligible
 * model renderer, then copies the mesh, bones, bounds and blend shapes from its source each frame.
 * Outlines are hidden rather than removed when inactive. They are destroyed when the model
 * changes, on disable and on destroy.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace HurricaneDifficulty
{
    sealed class EchoPresenceVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance. Uninstall destroys it and the ramp.
        /// </summary>
        static Material outlineMaterial;
        static Texture2D ramp;
        readonly List<(SkinnedMeshRenderer source, SkinnedMeshRenderer outline)> renderers =
            new List<(SkinnedMeshRenderer, SkinnedMeshRenderer)>();
        CharacterBody body;
        CharacterModel model;

        internal static Material GetMaterial()
        {
            Material host = LegacyResourcesAPI.Load<Material>("Materials/matImmune");
            if (outlineMaterial)
            {
                // Reapplies the host's current shader to an already-built material if the two have
                // diverged.
                if (host && host.shader && outlineMaterial.shader != host.shader) outlineMaterial.shader = host.shader;
                return outlineMaterial;
            }
            if (!host) return null;
            outlineMaterial = new Material(host) { name = "matEchoPresenceOutline" };
            ramp = new Texture2D(128, 1, TextureFormat.RGBA32, false) { name = "texEchoPresenceOutlineRamp", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color blue = new Color(0.015f, 0.06f, 0.48f);
            for (int i = 0; i < ramp.width; i++)
            {
                // Maps pixels 0–127 onto 0–1. Example: i = 64 gives about 0.504, which lies in the
                // black-to-blue segment at roughly 84%.
                float position = i / (ramp.width - 1f);
                ramp.SetPixel(i, 0, position < 0.6f ? Color.Lerp(Color.black, blue, position / 0.6f)
                    : Color.Lerp(blue, new Color(0.06f, 0.18f, 0.7f), (position - 0.6f) / 0.4f));
            }
            // Uploads the ramp to the GPU and drops the CPU copy, so SetPixel can no longer be
            // used on it afterwards.
            ramp.Apply(false, true);
            outlineMaterial.SetTexture("_RemapTex", ramp);
            outlineMaterial.SetColor("_TintColor", new Color(0.20f, 0.40f, 1.30f, 1f));
            outlineMaterial.SetColor("_RimColor", new Color(0.02f, 0.08f, 0.60f, 0f));
            return outlineMaterial;
        }

        internal static void Uninstall()
        {
            if (outlineMaterial) Destroy(outlineMaterial);
            if (ramp) Destroy(ramp);
            outlineMaterial = null;
            ramp = null;
        }

        void Awake() => body = GetComponent<CharacterBody>();

        void LateUpdate()
        {
            bool active = body && body.healthComponent && body.healthComponent.alive &&
                body.HasBuff(RoR2Content.Buffs.Cloak);
            // Outline building is skipped when no graphics device exists, as on a headless server.
            if (active && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                CharacterModel currentModel = body.modelLocator && body.modelLocator.modelTransform ?
                    body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                // A model swap destroys outlines bound to the old renderers before new ones are
                // built.
                if (currentModel != model) { ClearRenderers(); model = currentModel; }
                if (model && renderers.Count == 0 && GetMaterial())
                {
                    foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
                    {
                        // Only skinned renderers that accept overlays get an outline.
                        if (info.ignoreOverlays || !(info.renderer is SkinnedMeshRenderer source)) continue;
                        GameObject container = new GameObject("EchoPresenceOutline") { layer = source.gameObject.layer };
                        // Parented to the source with local position kept, so the outline follows
                        // the source and is destroyed with it.
                        container.transform.SetParent(source.gameObject.transform, false);
                        SkinnedMeshRenderer outline = container.AddComponent<SkinnedMeshRenderer>();
                        outline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        outline.receiveShadows = false;
                        renderers.Add((source, outline));
                    }
                }
            }
            foreach ((SkinnedMeshRenderer source, SkinnedMeshRenderer outline) in renderers)
            {
                if (!outline) continue;
                // Visibility is checked every frame, so the outline disappears with the model or
                // its source renderer.
                bool show = active && model && model.visibility != VisibilityLevel.Invisible && source && source.enabled;
                outline.enabled = show;
                if (!show) continue;
                // Mesh, bones and materials are reassigned only when the source mesh changes.
                // Every submesh gets the outline material.
                if (outline.sharedMesh != source.sharedMesh)
                {
                    outline.sharedMesh = source.sharedMesh;
                    outline.bones = source.bones;
                    outline.rootBone = source.rootBone;
                    int count = source.sharedMesh ? source.sharedMesh.subMeshCount : 1;
                    Material[] materials = new Material[count];
                    for (int i = 0; i < count; i++) materials[i] = outlineMaterial;
                    outline.sharedMaterials = materials;
                }
                // Bounds and blend shape weights change from frame to frame, so they are copied
                // every time to keep the outline matched to the source.
                outline.localBounds = source.localBounds;
                if (source.sharedMesh)
                    for (int i = 0; i < source.sharedMesh.blendShapeCount; i++)
                        outline.SetBlendShapeWeight(i, source.GetBlendShapeWeight(i));
            }
        }

        void ClearRenderers()
        {
            foreach ((SkinnedMeshRenderer _, SkinnedMeshRenderer outline) in renderers)
                if (outline) Destroy(outline.gameObject);
            renderers.Clear();
        }

        void OnDisable() => ClearRenderers();

        void OnDestroy() => ClearRenderers();
    }
}
