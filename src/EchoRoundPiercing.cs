/*
 * Makes a projectile's overlap attack stronger with each server hit. The coefficient resets to 1
 * on enable and rises by 0.2 per hit, so after three hits it is 1.6.
 */
using RoR2.Projectile;
using UnityEngine;

namespace HurricaneDifficulty
{
    internal sealed class EchoRoundPiercing : MonoBehaviour
    {
        internal const float PierceBonus = .2f;
        private ProjectileOverlapAttack overlap;

        private void Awake() { overlap = GetComponent<ProjectileOverlapAttack>(); }
        private void OnEnable()
        {
            overlap.damageCoefficient = 1f;
            overlap.onServerHit.AddListener(IncreaseDamage);
        }

        /// <summary>
        /// Removing the listener on disable keeps a re-enabled projectile from adding it twice.
        /// </summary>
        private void OnDisable() { overlap.onServerHit.RemoveListener(IncreaseDamage); }
        private void IncreaseDamage() { overlap.AddToDamageCoefficient(PierceBonus); }
    }
}
