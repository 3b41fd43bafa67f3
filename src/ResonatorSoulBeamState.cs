/*
 * Fires one hitscan beam partway through a short skill state and passes what it strikes to
 * ResonatorSkillModule's ghost handling. Sound and muzzle flash play on every instance running the
 * state, but the BulletAttack is built only on the server. FindNearestOwnedGhost first shortens
 * the beam to the nearest ghost owned by this body on the aim ray. FilterBeamHit and HandleBeamHit
 * then choose which hits count and set beamWasBlocked, which FireBeam reads after firing to handle
 * a ghost the bullet did not report.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    public sealed class ResonatorSoulBeamState : BaseSkillState
    {
        private const float BaseDuration = 0.8f;
        /// <summary>
        /// Share of the duration at which the beam fires; at attack speed 2 the state lasts 0.4 s
        /// and fires at 0.08 s.
        /// </summary>
        private const float FireFraction = 0.2f;
        private const float DamageCoefficient = 20f;
        private const float MaxDistance = 1000f;
        private const float BulletRadius = 0.35f;
        private const string MuzzleName = "MuzzleEnergyBomb";

        private float duration;
        private bool hasFired;
        private bool beamWasBlocked;
        /// <summary>
        /// Nearest owned ghost on the aim ray as found by FindNearestOwnedGhost, or null; it also
        /// fixes the beam's length.
        /// </summary>
        private CharacterBody blockingGhost;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = BaseDuration / attackSpeedStat;
            StartAimMode(GetAimRay(), 2f, false);
            PlayCrossfade("Gesture, Override", "SpiritPunchFinisher",
                "FireGauntlet.playbackRate", duration, 0.05f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // hasFired limits the state to one shot, since the threshold stays passed on every
            // later step.
            if (!hasFired && fixedAge >= duration * FireFraction)
            {
                FireBeam();
                hasFired = true;
            }

            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        private void FireBeam()
        {
            Util.PlaySound("Play_voidman_m1_shoot", gameObject);

            if (ResonatorSkillModule.SoulBeamMuzzleflashPrefab)
                EffectManager.SimpleMuzzleFlash(
                    ResonatorSkillModule.SoulBeamMuzzleflashPrefab, gameObject,
                    MuzzleName, false);

            // The sound and flash above play everywhere; damage, ghost lookups and the crit roll
            // need the server and a master.
            if (!NetworkServer.active || !characterBody || !characterBody.master)
                return;

            Ray aimRay = GetAimRay();
            float nearestGhostDistance = FindNearestOwnedGhost(aimRay, out blockingGhost);
            // Without a ghost the beam runs the full 1000 m; with one it stops at the ghost's
            // entry point, so nothing behind it is hit.
            float beamDistance = blockingGhost ? nearestGhostDistance : MaxDistance;
            beamWasBlocked = false;

            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                muzzleName = MuzzleName,
                maxDistance = beamDistance,
                minSpread = 0f,
                maxSpread = 0f,
                radius = BulletRadius,
                falloffModel = BulletAttack.FalloffModel.None,
                smartCollision = true,
                damage = DamageCoefficient * damageStat,
                procCoefficient = 1f,
                force = 0f,
                isCrit = Util.CheckRoll(critStat, characterBody.master),
                damageType = DamageSource.Special,
                tracerEffectPrefab = ResonatorSkillModule.SoulBeamTracerPrefab,
                hitEffectPrefab = ResonatorSkillModule.SoulBeamImpactPrefab,
                filterCallback = FilterBeamHit,
                hitCallback = HandleBeamHit,
            }.Fire();

            // The bullet reported no accepted hit before reaching the ghost, so the geometrically
            // found ghost is handled here instead, with the impact drawn at the beam's clipped
            // end.
            if (!beamWasBlocked && blockingGhost)
            {
                ResonatorSkillModule.StopGhostNaturalDecay(characterBody, blockingGhost);
                if (ResonatorSkillModule.SoulBeamImpactPrefab)
                    EffectManager.SimpleImpactEffect(
                        ResonatorSkillModule.SoulBeamImpactPrefab,
                        aimRay.GetPoint(beamDistance), -aimRay.direction, true);
            }
        }

        /// <summary>
        /// Hits without a character body, such as world geometry, are kept so they stop the beam;
        /// owned ghosts and enemy monsters are kept; every other body is rejected, so the beam
        /// passes through it.
        /// </summary>
        private bool FilterBeamHit(BulletAttack bulletAttack, ref BulletAttack.BulletHit hitInfo)
        {
            CharacterBody hitBody = hitInfo.hitHurtBox?.healthComponent?.body;
            if (!hitBody)
                return true;

            if (ResonatorSkillModule.IsOwnedGhost(characterBody, hitBody))
                return true;
            return ResonatorSkillModule.IsEnemyMonster(characterBody, hitBody);
        }

        private bool HandleBeamHit(BulletAttack bulletAttack, ref BulletAttack.BulletHit hitInfo)
        {
            // Any accepted hit, geometry included, marks the beam blocked so FireBeam skips its
            // fallback ghost handling.
            beamWasBlocked = true;
            CharacterBody hitBody = hitInfo.hitHurtBox?.healthComponent?.body;
            bool hitEnemy = hitBody && ResonatorSkillModule.IsEnemyMonster(characterBody, hitBody);
            bool hitOwnedGhost = hitBody
                && ResonatorSkillModule.IsOwnedGhost(characterBody, hitBody);

            if (hitEnemy)
                ResonatorSkillModule.TryCreateSoulBeamGhost(characterBody, hitBody);
            else if (hitOwnedGhost)
                ResonatorSkillModule.StopGhostNaturalDecay(characterBody, hitBody);

            // The default callback still applies the attack's normal hit handling, and its result
            // is passed back unchanged.
            return BulletAttack.defaultHitCallback(bulletAttack, ref hitInfo);
        }

        /// <summary>
        /// Ray-sphere test against each living owned ghost, treating the aim direction as unit
        /// length. Each sphere's radius is the body radius, at least 0.5, plus the beam radius.
        /// Returns the nearest entry distance, or MaxDistance with a null ghost when none lies on
        /// the ray.
        /// </summary>
        private float FindNearestOwnedGhost(Ray aimRay, out CharacterBody nearestGhost)
        {
            nearestGhost = null;
            float nearestDistance = MaxDistance;
            IReadOnlyList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;

            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody candidate = bodies[i];
                if (!candidate || !candidate.healthComponent || !candidate.healthComponent.alive
                    || !ResonatorSkillModule.IsOwnedGhost(characterBody, candidate))
                    continue;

                float effectiveRadius = Mathf.Max(candidate.radius, 0.5f) + BulletRadius;
                Vector3 toCandidate = candidate.corePosition - aimRay.origin;
                float along = Vector3.Dot(toCandidate, aimRay.direction);
                // Skips ghosts behind the origin and ghosts whose near edge lies beyond the best
                // entry found so far.
                if (along <= 0f || along - effectiveRadius >= nearestDistance)
                    continue;

                // Squared perpendicular distance from the ray, by Pythagoras; beyond the sphere
                // radius the ray misses.
                float distanceSquared = toCandidate.sqrMagnitude - along * along;
                float radiusSquared = effectiveRadius * effectiveRadius;
                if (distanceSquared > radiusSquared)
                    continue;

                // Entry point along the ray, floored at 0.1. Example: body radius 1 gives a sphere
                // of 1.35; a ghost 10 m along and 1 m off the ray enters at 10 − sqrt(1.8225 − 1)
                // ≈ 9.09.
                float entry = Mathf.Max(0.1f,
                    along - Mathf.Sqrt(Mathf.Max(0f, radiusSquared - distanceSquared)));
                if (entry < nearestDistance)
                {
                    nearestDistance = entry;
                    nearestGhost = candidate;
                }
            }

            return nearestDistance;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
