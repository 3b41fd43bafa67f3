/*
 * Swaps every renderer under this object to the game's ghost materials, retrying in LateUpdate
 * until those materials exist. Particle, trail and line renderers get the particle replacement,
 * and others get the ghost material, in every material slot. A particle system's trail material is
 * replaced as well. Re-enabling resets the flag and applies the swap again.
 */
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty
{
    internal sealed class EchoRoundGhostVisual : MonoBehaviour
    {
        private bool applied;

        private void OnEnable()
        {
            applied = false;
            Apply();
        }

        private void LateUpdate()
        {
            if (!applied) Apply();
        }

        private void Apply()
        {
            // Until both ghost materials are loaded, nothing changes and applied stays false, so
            // LateUpdate tries again.
            if (!CharacterModel.ghostMaterial || !CharacterModel.ghostParticleReplacementMaterial) return;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                Material replacement = renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer
                    ? CharacterModel.ghostParticleReplacementMaterial
                    : CharacterModel.ghostMaterial;
                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++) materials[index] = replacement;
                renderer.sharedMaterials = materials;
                if (renderer is ParticleSystemRenderer particle && particle.trailMaterial) particle.trailMaterial = replacement;
            }
            applied = true;
        }
    }
}
