/*
 * Builds the potato pickup model from Unity primitives. The materials are tinted copies of the
 * material on the SlowOnHit item model. Each primitive is parented under a temporary root with
 * local position, scale and rotation. The root is then passed to ItemPickupModelSizing, which
 * merges it into one prefab, and destroyed afterwards.
 */
using System;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty {
    internal static class MillionthPotatoModel {
        internal static GameObject Create() {
            Material template = NativeAssets.Model(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion()).GetComponentInChildren<Renderer>().sharedMaterial;
            var root = new GameObject("MillionthPotatoModelSource");
            Material skin = Material("Skin", new Color(0.62f, 0.39f, 0.16f));
            Material crown = Material("Crown", new Color(0.88f, 0.64f, 0.2f));
            Material eyes = Material("Eyes", new Color(0.22f, 0.13f, 0.07f));
            Material lunar = Material("Lunar", new Color(0.25f, 0.65f, 0.95f));
            Material ruby = Material("Ruby", new Color(0.65f, 0.025f, 0.08f));
            // Skin, crown, eyes, lunar and ruby are five separate material instances, so the
            // merged mesh ends up with five submeshes.
            Primitive(PrimitiveType.Sphere, "Potato", new Vector3(0f, -0.04f, 0f), new Vector3(0.68f, 0.48f, 0.48f), skin, new Vector3(0f, 0f, -18f));
            Primitive(PrimitiveType.Sphere, "Lobe", new Vector3(0.18f, 0.06f, 0.035f), new Vector3(0.34f, 0.35f, 0.39f), skin);
            Primitive(PrimitiveType.Sphere, "Eye1", new Vector3(-0.17f, 0.035f, -0.219f), new Vector3(0.055f, 0.035f, 0.018f), eyes);
            Primitive(PrimitiveType.Sphere, "Eye2", new Vector3(0.05f, -0.15f, -0.214f), new Vector3(0.045f, 0.025f, 0.018f), eyes);
            Primitive(PrimitiveType.Cylinder, "LunarSeam", new Vector3(0.08f, 0.025f, -0.235f), new Vector3(0.016f, 0.13f, 0.014f), lunar, new Vector3(0f, 0f, -32f));
            // Six bands at 60-degree steps around a ring of radius 0.13 centred above the body
            // form the crown. Each band has a point raised 0.065 above it.
            for (int index = 0; index < 6; index++) {
                float angle = index * 60f;
                Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward, center = new Vector3(-0.11f, 0.23f, 0f) + direction * 0.13f;
                Primitive(PrimitiveType.Cylinder, "Band" + index, center, new Vector3(0.16f, 0.055f, 0.04f), crown, new Vector3(0f, angle, 0f));
                Primitive(PrimitiveType.Cylinder, "Point" + index, center + Vector3.up * 0.065f, new Vector3(0.055f, 0.1f, 0.035f), crown, new Vector3(0f, angle, 0f));
            }
            Primitive(PrimitiveType.Cylinder, "CrownRuby", new Vector3(-0.11f, 0.245f, -0.156f), new Vector3(0.045f, 0.045f, 0.025f), ruby, new Vector3(0f, 0f, 45f));
            // The root and its children exist only as input to the merge.
            GameObject model = ItemPickupModelSizing.CreatePrefab(root, "PickupMillionthPotato");
            UnityEngine.Object.Destroy(root);
            return model;

            // Local functions capture template and root from the enclosing method.
            Material Material(string name, Color color) {
                // Each copy keeps the template's shader but swaps the main texture to plain white,
                // so only the colour tints it.
                Material material = new Material(template) { name = "Potato" + name };
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
                material.SetColor("_Color", color);
                return material;
            }
            void Primitive(PrimitiveType shape, string name, Vector3 position, Vector3 scale, Material material, Vector3 rotation = default) {
                GameObject item = GameObject.CreatePrimitive(shape);
                item.name = name;
                // worldPositionStays false makes the values set below local to the root.
                item.transform.SetParent(root.transform, false);
                item.transform.localPosition = position;
                item.transform.localScale = scale;
                item.transform.localRotation = Quaternion.Euler(rotation);
                // Removes the collider at once instead of at the end of the frame.
                UnityEngine.Object.DestroyImmediate(item.GetComponent<Collider>());
                item.GetComponent<Renderer>().sharedMaterial = material;
            }
        }
    }
}
