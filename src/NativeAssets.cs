/*
 * Resolves game assets that a definition may hold directly or only as an Addressables reference. A
 * direct object is returned as is. Otherwise the reference is loaded synchronously and cached per
 * asset type and runtime key. A separate helper reads or replaces a projectile controller's ghost
 * prefab the same way, but without caching.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HurricaneDifficulty {
    internal static class NativeAssets {
        /// <summary>
        /// Returns null when there is no live direct asset and the reference is missing or invalid.
        /// A cached entry is reused only while it is still alive by Unity's check; a destroyed one
        /// is loaded again and overwritten. WaitForCompletion blocks until the load finishes.
        /// </summary>
        internal static T Load<T>(T direct, AssetReferenceT<T> reference) where T : UnityEngine.Object {
            if (direct) {
                return direct;
            }
            if (reference == null || !reference.RuntimeKeyIsValid()) {
                return null;
            }

            var key = reference.RuntimeKey;
            T cached;
            if (Cache<T>.Assets.TryGetValue(key, out cached) && cached) {
                return cached;
            }

            cached = Addressables.LoadAssetAsync<T>(reference).WaitForCompletion();
            Cache<T>.Assets[key] = cached;
            return cached;
        }

        /// <summary>
        /// Unlike the Icon overloads, this extension does not check item for null before reading
        /// its fields.
        /// </summary>
        internal static GameObject Model(this ItemDef item) {
            return Load(item.pickupModelPrefab, item.pickupModelReference);
        }

        internal static Sprite Icon(ItemDef item) {
            return item ? Load(item.pickupIconSprite, item.pickupIconSpriteReference) : null;
        }

        internal static Sprite Icon(EquipmentDef item) {
            return item ? Load(item.pickupIconSprite, item.pickupIconSpriteReference) : null;
        }

        internal static Sprite Icon(DroneDef drone) {
            return drone ? Load(drone.iconSprite, drone.iconSpriteReference) : null;
        }

        /// <summary>
        /// A nested generic static class gives each asset type its own dictionary keyed by runtime
        /// key.
        /// </summary>
        private static class Cache<T> where T : UnityEngine.Object {
            internal static readonly Dictionary<object, T> Assets = new Dictionary<object, T>();
        }
    }

    internal static class NativeProjectileGhost {
        /// <summary>
        /// Returns the direct prefab if set, otherwise loads the address without caching, and
        /// throws if neither exists.
        /// </summary>
        internal static GameObject Load(ProjectileController controller) {
            if (controller.ghostPrefab) {
                return controller.ghostPrefab;
            }
            var reference = controller.ghostPrefabAddress;
            if (reference != null && reference.RuntimeKeyIsValid()) {
                return Addressables.LoadAssetAsync<GameObject>(reference).WaitForCompletion();
            }
            throw new InvalidOperationException("No projectile ghost asset on " + controller.name + ".");
        }

        /// <summary>
        /// The address is cleared so the controller holds only the assigned prefab.
        /// </summary>
        internal static void Set(ProjectileController controller, GameObject ghost) {
            controller.ghostPrefabAddress = null;
            controller.ghostPrefab = ghost;
        }
    }
}
