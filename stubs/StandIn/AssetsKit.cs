// Stand-in for the game's asset bundles: the small pieces the asset table builds from, written from this plugin's calls.
using System;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class AssetTable
    {
        // An inactive GameObject, as the game's prefabs are to the plugin (no Awake on AddComponent).
        internal static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.prefab = true;
            return go;
        }

        internal static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        internal static T Named<T>(T asset, string name) where T : Object
        {
            asset.name = name;
            return asset;
        }

        internal static T Asset<T>(string name) where T : ScriptableObject => Named(ScriptableObject.CreateInstance<T>(), name);

        // No art: a blank material, a small tetrahedron, a 4x4 blank texture.
        internal static Material Material(string name) => new Material(Shader.Find("Standard")) { name = name };

        internal static Mesh Mesh(string name) => new Mesh
        {
            name = name,
            vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0f, 0f), new Vector3(0f, 0.1f, 0f), new Vector3(0f, 0f, 0.1f) },
            triangles = new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 },
        };

        internal static Texture2D Texture(string name) => new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };

        internal static Sprite Sprite(string name) => Named(UnityEngine.Sprite.Create(Texture(name), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)), name);

        // A child carrying a MeshFilter with a small mesh and a MeshRenderer with one material.
        internal static MeshRenderer MeshPart(GameObject parent, string name)
        {
            GameObject part = Child(parent, name);
            part.AddComponent<MeshFilter>().sharedMesh = Mesh(name + "Mesh");
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material("mat" + name);
            return renderer;
        }

        // ---- builders ----

        // An inactive prefab with the given components and one mesh child (its look).
        internal static GameObject Kit(string name, params Type[] components)
        {
            GameObject prefab = Prefab(name);
            foreach (Type type in components) prefab.AddComponent(type);
            MeshPart(prefab, name + "Mesh");
            return prefab;
        }

        internal static Func<string, GameObject> Kit(params Type[] components) => name => Shared(name, n => Kit(n, components));

        // A networked prefab: NetworkIdentity first, then the given components.
        internal static Func<string, GameObject> Networked(params Type[] components)
        {
            var all = new Type[components.Length + 1];
            all[0] = typeof(NetworkIdentity);
            components.CopyTo(all, 1);
            return Kit(all);
        }


        // An item or equipment pickup model: a root with one mesh child. The root is active-self, as
        // a game prefab asset is: the plugin finds its renderer with GetComponentInChildren<Renderer>().
        internal static GameObject PickupModel(string name) => Shared(name, n =>
        {
            var root = new GameObject(n);
            MeshPart(root, n + "Mesh");
            return root;
        });

        // A stage of the game: a SceneDef named after its scene, in the SceneCatalog.
        internal static RoR2.SceneDef Scene(string name) => Shared(name, n =>
        {
            var scene = Asset<RoR2.SceneDef>(n);
            RoR2.SceneCatalog.AddSceneDef(scene);
            return scene;
        });

        // A game item: the content class's own definition when it has one, else a new one in the
        // ItemCatalog, with a pickup model and an icon.
        internal static RoR2.ItemDef Item(string name) => Shared(name, n =>
        {
            RoR2.ItemDef native = NativeContent<RoR2.ItemDef>(n);
            if (native) return native;
            var item = Asset<RoR2.ItemDef>(n);
            item.nameToken = "ITEM_" + n.ToUpperInvariant() + "_NAME";
            item.pickupToken = "ITEM_" + n.ToUpperInvariant() + "_PICKUP";
            item.descriptionToken = "ITEM_" + n.ToUpperInvariant() + "_DESC";
            item.loreToken = "ITEM_" + n.ToUpperInvariant() + "_LORE";
            Native(item);
            RoR2.ItemCatalog.Register(item);
            return item;
        });
    }
}
