/*
 * Two server-side projectile behaviours. ResonanceProjectileAcceleration raises ProjectileSimple's
 * desired forward speed by a fixed rate each physics step. ResonanceProjectileGhostHealing sweeps
 * the segment the projectile moved through since the previous step. For each living body whose
 * master is a resonator ghost of the projectile owner's master and lies within contact range of
 * that segment, it spends resonance from the owner and heals that ghost once per projectile.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class ResonanceProjectileAcceleration : MonoBehaviour
    {
        /// <summary>
        /// Speed gained per second. With a 0.02 s physics step, each step adds 0.56.
        /// </summary>
        internal float acceleration = 28f;
        private ProjectileSimple projectileSimple;

        private void Awake() => projectileSimple = GetComponent<ProjectileSimple>();

        private void FixedUpdate()
        {
            if (projectileSimple)
            {
                projectileSimple.desiredForwardSpeed += acceleration * Time.fixedDeltaTime;
            }
        }
    }

    internal sealed class ResonanceProjectileGhostHealing : MonoBehaviour
    {
        /// <summary>
        /// Fraction of the ghost's maximum health restored, here 10%.
        /// </summary>
        private const float HealFraction = 0.1f;
        /// <summary>
        /// Resonance taken from the owner for each heal.
        /// </summary>
        private const float ResonanceCost = 0.5f;
        /// <summary>
        /// Added to the body radius, so near misses still count as contact.
        /// </summary>
        private const float ContactPadding = 0.75f;

        /// <summary>
        /// Instance IDs of ghost masters already healed, so each ghost is healed at most once by
        /// this projectile.
        /// </summary>
        private readonly HashSet<int> healedGhosts = new();
        private ProjectileController projectileController;
        /// <summary>
        /// Updated on every path, including early returns, so the swept segment always covers
        /// exactly one physics step.
        /// </summary>
        private Vector3 previousPosition;

        private void Awake()
        {
            projectileController = GetComponent<ProjectileController>();
            previousPosition = transform.position;
        }

        private void FixedUpdate()
        {
            var currentPosition = transform.position;
            if (!NetworkServer.active || !projectileController || !projectileController.owner)
            {
                previousPosition = currentPosition;
                return;
            }

            var ownerBody = projectileController.owner.GetComponent<CharacterBody>();
            var ownerMaster = ownerBody ? ownerBody.master : null;
            if (!ownerMaster)
            {
                previousPosition = currentPosition;
                return;
            }

            var candidates = CharacterBody.readOnlyInstancesList;
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var candidateMaster = candidate ? candidate.master : null;
                var candidateHealth = candidate ? candidate.healthComponent : null;
                if (!candidateMaster || !candidateHealth || !candidateHealth.alive ||
                    ResonatorSkillModule.GetResonatorGhostOwner(candidateMaster) != ownerMaster)
                {
                    continue;
                }

                var ghostId = candidateMaster.GetInstanceID();
                if (healedGhosts.Contains(ghostId))
                {
                    continue;
                }

                // The radius floor of 0.5 plus padding gives at least 1.25. A body of radius 2
                // gets 2.75.
                var contactRadius = Mathf.Max(candidate.radius, 0.5f) + ContactPadding;
                // Compares squared distances to avoid a square root.
                if (DistanceToSegmentSquared(candidate.corePosition, previousPosition, currentPosition) >
                    contactRadius * contactRadius)
                {
                    continue;
                }

                // If the owner cannot pay, the ghost is not recorded, so it can still be healed on
                // a later step while in range.
                if (!ResonatorSkillModule.TrySpendResonance(ownerBody, ResonanceCost))
                {
                    continue;
                }

                // The ghost is recorded only after payment succeeds.
                healedGhosts.Add(ghostId);
                candidateHealth.HealFraction(HealFraction, default);
            }

            previousPosition = currentPosition;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps to its ends. For example, point (1,1,0)
        /// with start (0,0,0) and end (2,0,0) gives t = 2/4 = 0.5, closest point (1,0,0), result 1.
        /// </summary>
        internal static float DistanceToSegmentSquared(Vector3 point, Vector3 start, Vector3 end)
        {
            var segment = end - start;
            var segmentLengthSquared = segment.sqrMagnitude;
            // A projectile that did not move yields a zero-length segment; using the start point
            // avoids dividing by zero.
            if (segmentLengthSquared <= Mathf.Epsilon)
            {
                return (point - start).sqrMagnitude;
            }

            var t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / segmentLengthSquared);
            return (point - (start + segment * t)).sqrMagnitude;
        }
    }
}
