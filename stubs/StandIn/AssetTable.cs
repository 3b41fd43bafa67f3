// Stand-in for the game's asset bundles (Addressables and LegacyResourcesAPI), written from this plugin's calls.
using System;
using System.Collections.Generic;

namespace StandIn
{
    // Hands back one live asset per address: created on first load, then the same object again.
    public static class AssetTable
    {
        private static readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>();

        public static object Load(string key, Type type)
        {
            if (key == null) return null;
            if (loaded.TryGetValue(key, out UnityEngine.Object existing) && existing && type.IsInstanceOfType(existing)) return existing;
            UnityEngine.Object asset = Create(key, type);
            if (asset) loaded[key] = asset;
            return asset;
        }

        private static UnityEngine.Object Create(string key, Type type)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(key);
            if (type == typeof(UnityEngine.GameObject) || type == typeof(UnityEngine.Object))
            {
                UnityEngine.GameObject prefab = new UnityEngine.GameObject(name);
                prefab.SetActive(false);
                return prefab;
            }
            if (typeof(UnityEngine.ScriptableObject).IsAssignableFrom(type))
            {
                UnityEngine.ScriptableObject so = UnityEngine.ScriptableObject.CreateInstance(type);
                so.name = name;
                return so;
            }
            if (typeof(UnityEngine.Component).IsAssignableFrom(type))
            {
                UnityEngine.GameObject prefab = new UnityEngine.GameObject(name);
                prefab.SetActive(false);
                return prefab.AddComponent(type);
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                UnityEngine.Object o = (UnityEngine.Object)Activator.CreateInstance(type, true);
                o.name = name;
                return o;
            }
            return null;
        }
    }
}
