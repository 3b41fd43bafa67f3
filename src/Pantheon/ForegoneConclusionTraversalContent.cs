/*
 * Builds the purple traversal wall projectile at load from a BrotherHaunt wall projectile prefab,
 * and keeps BrotherHauntBody's CharacterBody as the template for the wall's damage. The projectile
 * clone gets a tinted copy of its ghost with prediction turned off. Each overlap attack's impact
 * effect is replaced by a tinted, registered copy. Any failed registration throws and stops
 * loading.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;
using RoR2;
using RoR2.Projectile;

namespace HurricaneDifficulty.Pantheon
{
    internal static class ForegoneConclusionTraversalContent
    {
        internal static GameObject ProjectilePrefab { get; private set; }
        internal static CharacterBody DamageTemplate { get; private set; }

        internal static void RegisterContent()
        {
            GameObject source = Addressables.LoadAssetAsync<GameObject>(
                @"RoR2/Base/BrotherHaunt/BrotherUltLineProjectileStatic.prefab").WaitForCompletion();
            DamageTemplate = Addressables.LoadAssetAsync<GameObject>(
                @"RoR2/Base/BrotherHaunt/BrotherHauntBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();

            // Passing true registers the clone as a network prefab; the ghost and impact clones
            // below are visual only and pass false.
            ProjectilePrefab = source.InstantiateClone("ForegoneConclusionTraversalWall", true);
            ProjectileController controller = ProjectilePrefab.GetComponent<ProjectileController>();
            GameObject ghost = NativeProjectileGhost.Load(controller).InstantiateClone(
                "ForegoneConclusionTraversalWallGhost", false);
            ForegoneConclusionVisuals.Tint(ghost);
            NativeProjectileGhost.Set(controller, ghost);
            controller.allowPrediction = false;

            // A wall can carry several overlap attacks, and each one that has an impact effect
            // gets its own clone.
            foreach (ProjectileOverlapAttack overlap in ProjectilePrefab.GetComponents<ProjectileOverlapAttack>())
            {
                if (overlap.impactEffect)
                {
                    GameObject impact = overlap.impactEffect.InstantiateClone(
                        "ForegoneConclusionTraversalWallImpact", false);
                    ForegoneConclusionVisuals.Tint(impact);
                    if (!ContentAddition.AddEffect(impact))
                    {
                        throw new System.InvalidOperationException(
                            "Traversal wall impact registration failed.");
                    }
                    overlap.impactEffect = impact;
                }
            }

            // The projectile is registered last, after its impact effects have been swapped in.
            if (!ContentAddition.AddProjectile(ProjectilePrefab))
            {
                throw new System.InvalidOperationException(
                    "Traversal wall projectile registration failed.");
            }
        }
    }
}
