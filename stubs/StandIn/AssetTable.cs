// Stand-in for the game's asset bundles (Addressables and LegacyResourcesAPI), written from this plugin's calls.
using System;
using System.Collections.Generic;
using RoR2.Projectile;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    // Hands back one live asset per address: built on first load, then the same object again.
    // Each rule maps an address pattern (matched on the file name without extension; '*' is a
    // wildcard) and the asked type to a small builder (stubs/StandIn/Assets*.cs). The first rule
    // that fits builds the asset; an address no rule names gets a blank asset of the asked type.
    public static partial class AssetTable
    {
        private static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        private sealed class Rule
        {
            public string Pattern;
            public Type Asked;
            public Func<string, Object> Build;
        }

        private static Rule R<T>(string pattern, Func<string, Object> build) where T : Object =>
            new Rule { Pattern = pattern, Asked = typeof(T), Build = build };

        // The table: address pattern and asked type -> builder. More specific patterns come first.
        private static readonly Rule[] Rules =
        {
            R<GameObject>("SpiritPunchProjectile", Projectile("SpiritPunchGhost", typeof(ProjectileSimple), typeof(ProjectileImpactExplosion))),
            R<GameObject>("FMJRamping", Projectile(null, typeof(ProjectileOverlapAttack))),
            R<GameObject>("BrotherUltLineProjectile*", Projectile(null, typeof(ProjectileOverlapAttack))),
            R<GameObject>("CommandoGrenadeProjectile", Projectile(null, typeof(ProjectileSimple), typeof(ProjectileImpactExplosion))),
            R<GameObject>("LunarShardProjectile", Projectile(null, typeof(ProjectileSimple), typeof(ProjectileImpactExplosion))),
            R<GameObject>("*Ghost", Ghost),
            R<GameObject>("*Effect", Effect),
            R<GameObject>("IceRingExplosion", Effect),
            R<GameObject>("LunarRain", Body),
            R<GameObject>("PortalShop", Networked(typeof(RoR2.SceneExitController), typeof(RoR2.GenericInteraction))),
            R<GameObject>("LunarTeleporter Variant", Located("ShopPortalIndicator/SmallOrb")),
            R<GameObject>("SojournVehicle", SojournVehicle),
            R<GameObject>("WarbannerWard", Networked(typeof(RoR2.BuffWard))),
            R<GameObject>("VoidSurvivorBeam*", Effect),
            R<GameObject>("*Display", Display),
            R<GameObject>("DisplayBoneCrown", PickupModel),
            R<GameObject>("Pickup*", PickupModel),
            R<GameObject>("mdl*", PickupModel),
            R<GameObject>("LunarWispCore", PickupModel),
            R<GameObject>("SettingsEntryButton, Carousel", Carousel),
            R<GameObject>("SettingsSubPanel", Panel),
            R<GameObject>("DrifterCrosshair", Crosshair),
            R<GameObject>("Junk UI", JunkUI),
            R<GameObject>("DroneTechTrackingIndicator", Kit()),
            R<GameObject>("PlayerPositionIndicator", Kit(typeof(RoR2.PositionIndicator), typeof(RoR2.UI.Nameplate))),
            R<GameObject>("ChestScanner", Networked(typeof(RoR2.DestroyOnTimer), typeof(RoR2.ChestRevealer))),
            R<GameObject>("CommandCube", CommandCube),
            R<GameObject>("ClassicRun", Networked(typeof(RoR2.Run), typeof(RoR2.RunArtifactManager), typeof(RoR2.DirectorCore))),
            R<GameObject>("InfiniteTowerRun", InfiniteTowerRun),
            R<RoR2.InteractableSpawnCard>("isc*", InteractableCard),
            R<GameObject>("*Master*", Master),
            R<GameObject>("*Body", Body),
            R<RoR2.CharacterSpawnCard>("csc*", CharacterCard),
            R<RoR2.SkinDef>("skin*", n => Shared(n, Skin)),
            R<RuntimeAnimatorController>("anim*", n => Shared(n, AnimatorController)),
            R<RoR2.EntityStateConfiguration>("EntityStates.*", StateConfiguration),
            R<RoR2.ItemDef>("*", Item),
            R<RoR2.SceneDef>("*", Scene),
        };

        // Sub-assets shared between addresses (a master's body, a body's default skin) by name and type.
        private static readonly Dictionary<(string, Type), Object> shared = new Dictionary<(string, Type), Object>();

        internal static T Shared<T>(string name, Func<string, T> build) where T : Object
        {
            if (shared.TryGetValue((name, typeof(T)), out Object o) && o) return (T)o;
            T built = build(name);
            shared[(name, typeof(T))] = built;
            return built;
        }

        public static object Load(string key, Type type)
        {
            if (string.IsNullOrEmpty(key) || type == null) return null;
            lock (loaded)
            {
                if (loaded.TryGetValue((key, type), out Object existing) && existing) return existing;
                Object asset = Create(key, type);
                if (asset) loaded[(key, type)] = asset;
                return asset;
            }
        }

        private static Object Create(string key, Type type)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(key);
            foreach (Rule rule in Rules)
                if (rule.Asked.IsAssignableFrom(type) && Matches(rule.Pattern, name))
                {
                    Object asset = rule.Build(name);
                    if (type.IsInstanceOfType(asset)) return asset;
                    if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
                }
            return Blank(name, type);
        }

        // Whether the game has an asset at this address: a rule of the table names it (the
        // catch-all rules and the blank fallback do not count). For Addressables.LoadResourceLocationsAsync.
        public static bool Locates(string key, Type type)
        {
            if (string.IsNullOrEmpty(key)) return false;
            string name = System.IO.Path.GetFileNameWithoutExtension(key);
            foreach (Rule rule in Rules)
                if (rule.Pattern != "*" && (type == null || rule.Asked.IsAssignableFrom(type) || type.IsAssignableFrom(rule.Asked)) && Matches(rule.Pattern, name))
                    return true;
            return false;
        }

        private static bool Matches(string pattern, string name)
        {
            if (pattern == "*") return true;
            string[] parts = pattern.Split('*');
            if (parts.Length == 1) return name == pattern;
            if (!name.StartsWith(parts[0], StringComparison.Ordinal)) return false;
            int at = parts[0].Length;
            for (int i = 1; i < parts.Length - 1; i++)
            {
                int found = name.IndexOf(parts[i], at, StringComparison.Ordinal);
                if (found < 0) return false;
                at = found + parts[i].Length;
            }
            string last = parts[parts.Length - 1];
            return name.Length - at >= last.Length && name.EndsWith(last, StringComparison.Ordinal);
        }

        // A new object of the asked type; for a GameObject or component an inactive prefab.
        private static Object Blank(string name, Type type)
        {
            if (type == typeof(GameObject) || type == typeof(Object)) return Prefab(name);
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return Named(ScriptableObject.CreateInstance(type), name);
            if (typeof(Component).IsAssignableFrom(type)) return Prefab(name).AddComponent(type);
            if (type == typeof(Material)) return Material(name);
            if (type == typeof(Texture2D) || type == typeof(Texture)) return Texture(name);
            if (type == typeof(UnityEngine.Sprite)) return Sprite(name);
            if (type == typeof(UnityEngine.Mesh)) return Mesh(name);
            return typeof(Object).IsAssignableFrom(type) ? Named((Object)Activator.CreateInstance(type, true), name) : null;
        }
    }
}
