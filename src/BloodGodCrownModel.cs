/*
 * Builds the crown pickup model from primitive shapes at runtime, in a normal form and a grey
 * spent form. A material copied from an existing item's model supplies the shader. A temporary
 * root gathers the parts, is turned into a prefab, and is then destroyed.
 */
using HG;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty
{
    internal static class BloodGodCrownModel
    {
        internal static GameObject Create(bool spent)
        {
            var template = NativeAssets.Model(Addressables.LoadAssetAsync<ItemDef>("RoR2/Base/SlowOnHit/SlowOnHit.asset").WaitForCompletion()).GetComponentInChildren<Renderer>().sharedMaterial;
            var root = new GameObject("BloodGodCrownModelSource");
            Material Mat(Color color)
            {
                // The spent version keeps each color's brightness at 65% and drops its hue.
                if (spent) color = new Color(color.grayscale * 0.65f, color.grayscale * 0.65f, color.grayscale * 0.65f);
                // Each part gets its own material copied from the template, with a plain white
                // texture so the color alone decides the look.
                var mat = new Material(template) { name = "BloodGodCrownMaterial" };
                mat.SetTexture("_MainTex", Texture2D.whiteTexture);
                mat.SetColor("_Color", color);
                return mat;
            }
            var gold = Mat(new Color(.9f, .61f, .12f));
            var red = Mat(new Color(.65f, .025f, .07f));
            var blue = Mat(new Color(.05f, .22f, .8f));
            var green = Mat(new Color(.035f, .6f, .28f));
            var white = Mat(new Color(.85f, .81f, .72f));
            void Part(PrimitiveType shape, string name, Vector3 position, Vector3 scale, Quaternion rotation, Material material)
            {
                var part = GameObject.CreatePrimitive(shape);
                part.name = name;
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = position;
                part.transform.localScale = scale;
                part.transform.localRotation = rotation;
                // DestroyImmediate removes the collider before the root is turned into a prefab; a
                // deferred Destroy would not have run yet.
                UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
                part.GetComponent<Renderer>().sharedMaterial = material;
            }
            Part(PrimitiveType.Sphere, "Cap", new Vector3(0f, .06f, 0f), new Vector3(.75f, .43f, .75f), Quaternion.identity, red);
            // Eight segments sit at 45° steps around a radius of .37. Gems sit slightly further
            // out at .42 and cycle colors: i 0, 3 and 6 are red; 1, 4 and 7 are blue; 2 and 5 are
            // green.
            for (var i = 0; i < 8; i++)
            {
                var angle = i * 45f;
                var rotation = Quaternion.Euler(0f, angle, 0f);
                var radial = rotation * Vector3.forward;
                Part(PrimitiveType.Cube, "Circlet", radial * .37f, new Vector3(.32f, .16f, .07f), rotation, gold);
                Part(PrimitiveType.Cube, "Ermine", radial * .37f + Vector3.down * .11f, new Vector3(.34f, .10f, .10f), rotation, white);
                Part(PrimitiveType.Cube, "Point", radial * .37f + Vector3.up * .17f, new Vector3(.14f, .32f, .08f), rotation * Quaternion.Euler(0f, 0f, 12f), gold);
                Part(PrimitiveType.Cube, "Gem", radial * .42f + Vector3.up * .02f, new Vector3(.095f, .095f, .04f), rotation * Quaternion.Euler(0f, 0f, 45f), i % 3 == 0 ? red : i % 3 == 1 ? blue : green);
            }
            var model = ItemPickupModelSizing.CreatePrefab(root, spent ? "PickupBloodGodCrownConsumed" : "PickupBloodGodCrown");
            UnityEngine.Object.Destroy(root);
            return model;
        }
    }
}
