/*
 * Builds the Palladium pickup model at runtime from Unity primitives: a plinth, a guardian body, a
 * helmet with a crest, and a shield with a core. The spent flag selects the depleted variant,
 * which uses a different prefab name and greyed materials. Local functions capture the template
 * material and the temporary root. The root is destroyed once ItemPickupModelSizing.CreatePrefab
 * has returned.
 */
using System;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine.AddressableAssets;
using UnityEngine;
using static HurricaneDifficulty.ItemPickupModelSizing;

namespace HurricaneDifficulty
{
    internal static class PalladiumModel
    {
        internal static GameObject Create(bool spent)
        {
            var template = Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion().Model().GetComponentInChildren<Renderer>().sharedMaterial;
            var root = new GameObject("PalladiumModelSource");

            Material iron = Make(new Color(.6f, .62f, .66f));
            Material gold = Make(new Color(.8f, .63f, .30f));
            Material cyan = Make(Color.cyan);
            Part(PrimitiveType.Cube, "Plinth", new Vector3(0, -.40f, 0), new Vector3(.50f, .13f, .35f), Quaternion.identity, iron);
            Part(PrimitiveType.Capsule, "Guardian", new Vector3(0, -.04f, .03f), new Vector3(.24f, .25f, .20f), Quaternion.identity, iron);
            Part(PrimitiveType.Sphere, "Helmet", new Vector3(0, .30f, .03f), new Vector3(.26f, .29f, .24f), Quaternion.identity, iron);
            Part(PrimitiveType.Cube, "Crest", new Vector3(0, .46f, .03f), new Vector3(.06f, .10f, .30f), Quaternion.Euler(8, 0, 0), gold);
            // A cylinder flattened on Y and turned 90 degrees about X becomes a disc that faces
            // along Z. The core sits in front of it, at Z -0.20 against the shield's -0.15.
            Part(PrimitiveType.Cylinder, "Shield", new Vector3(.12f, .04f, -.15f), new Vector3(.40f, .035f, .50f), Quaternion.Euler(90, 0, 0), gold);
            Part(PrimitiveType.Cube, "Core", new Vector3(.12f, .04f, -.20f), new Vector3(.08f, .11f, .045f), Quaternion.Euler(0, 0, 45), cyan);

            var prefab = ItemPickupModelSizing.CreatePrefab(root, spent ? "PickupPalladiumConsumed" : "PickupPalladium");
            UnityEngine.Object.Destroy(root);
            return prefab;

            Material Make(Color color)
            {
                // Depleted parts use their luminance scaled by 0.65. For example, cyan has a
                // grayscale value of about 0.70 and becomes grey at about 0.46.
                if (spent) color = new Color(color.grayscale * .65f, color.grayscale * .65f, color.grayscale * .65f);
                var material = new Material(template) { name = "PalladiumMaterial" };
                material.SetTexture("_MainTex", Texture2D.whiteTexture);
                material.SetColor("_Color", color);
                return material;
            }

            void Part(PrimitiveType shape, string name, Vector3 position, Vector3 scale, Quaternion rotation, Material material)
            {
                var part = GameObject.CreatePrimitive(shape);
                part.name = name;
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = position;
                part.transform.localScale = scale;
                part.transform.localRotation = rotation;
                // DestroyImmediate removes the collider before the prefab is built, so the model
                // has no collision.
                UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
                part.GetComponent<Renderer>().sharedMaterial = material;
            }
        }
    }
}
