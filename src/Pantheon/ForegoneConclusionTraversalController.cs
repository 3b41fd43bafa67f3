/*
 * Throws sweeping damage walls at players crossing the opened void gauntlets of the encounter on
 * this object. On the server, FixedUpdate rescans the opened gauntlets every 0.25 seconds and
 * creates one Traversal, keyed by gauntlet, for each new one that has both a start point and an
 * exit zone. Every step it then rebuilds each traversal's list of living players inside its
 * bounds. The traversal's cadence decides when a wave fires, and each wave launches one wall at
 * the next player in turn, angled across that player's path to the exit. Walls are destroyed
 * whenever their traversal empties or the component is disabled.
 */
using System.Collections.Generic;
using EntityStates.BrotherHaunt;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    internal sealed class ForegoneConclusionTraversalController : MonoBehaviour
    {
        readonly Dictionary<VoidRaidGauntletController.GauntletInfo, Traversal> traversals =
            new Dictionary<VoidRaidGauntletController.GauntletInfo, Traversal>();
        VoidRaidGauntletController encounter;
        float scanTimer;

        void Awake()
        {
            encounter = GetComponent<VoidRaidGauntletController>();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !Run.instance) return;
            scanTimer -= Time.fixedDeltaTime;
            if (scanTimer <= 0f)
            {
                // The rescan is throttled to every 0.25 seconds, while players and walls are
                // updated on every step.
                scanTimer = 0.25f;
                VoidRaidGauntletController.GauntletInfo[] gauntlets =
                    PantheonRunAccess.GetOpenedVoidRaidGauntlets(encounter);
                for (int i = 0; i < gauntlets.Length; i++)
                {
                    VoidRaidGauntletController.GauntletInfo gauntlet = gauntlets[i];
                    if (!traversals.ContainsKey(gauntlet) && gauntlet.startPoint && gauntlet.exitZone)
                        traversals.Add(gauntlet, CreateTraversal(gauntlet, i));
                }
            }

            foreach (Traversal traversal in traversals.Values) UpdateTraversal(traversal);
        }

        static Traversal CreateTraversal(
            VoidRaidGauntletController.GauntletInfo gauntlet, int index)
        {
            // The box starts as the span from start point to exit zone, then takes in every mesh
            // or skinned mesh under the start point's parent that has real size and whose centre
            // lies within 600 units of that parent.
            Transform projectionRoot = gauntlet.startPoint.parent;
            Bounds bounds = new Bounds(gauntlet.startPoint.position, Vector3.zero);
            bounds.Encapsulate(gauntlet.exitZone.transform.position);
            foreach (Renderer renderer in projectionRoot.GetComponentsInChildren<Renderer>(true))
            {
                if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    && renderer.bounds.size.sqrMagnitude > 0.001f
                    && (renderer.bounds.center - projectionRoot.position).sqrMagnitude < 600f * 600f)
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            // Expand grows the total size, so each face moves out by half: 16 units horizontally
            // and 50 vertically.
            bounds.Expand(new Vector3(32f, 100f, 32f));

            return new Traversal(index)
            {
                Gauntlet = gauntlet,
                Bounds = bounds
            };
        }

        void UpdateTraversal(Traversal traversal)
        {
            // Rebuilt every step: a player counts only when alive, in this scene, on the Player
            // team and with its core inside the bounds.
            traversal.Players.Clear();
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = player.master ? player.master.GetBody() : null;
                if (body && body.gameObject.scene == gameObject.scene &&
                    body.healthComponent && body.healthComponent.alive &&
                    body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player &&
                    traversal.Bounds.Contains(body.corePosition))
                {
                    traversal.Players.Add(body);
                }
            }

            // Walls that were destroyed on their own are dropped, so the list holds only live
            // projectiles.
            traversal.Walls.RemoveAll(wall => !wall);
            bool occupied = traversal.Players.Count > 0;
            if (traversal.Cadence.Tick(Time.fixedTime, occupied))
            {
                // Round robin over the current players: with 3 players and NextPlayer at 4, index
                // 1 is targeted and NextPlayer becomes 5. Tick returns true only when occupied, so
                // Count is at least 1 here.
                CharacterBody target = traversal.Players[traversal.NextPlayer++ % traversal.Players.Count];
                // Each wave picks either wall pattern with equal odds.
                int wallIndex = Run.instance.spawnRng.nextNormalizedFloat < 0.5f ? 0 : 1;
                FireWall(traversal, target, wallIndex);
            }
            // Once no one is inside, all walls are cleared; Tick has already reset the cadence, so
            // re-entry gets the grace period again.
            if (!occupied) ClearWalls(traversal);
        }

        void FireWall(Traversal traversal, CharacterBody target, int wallIndex)
        {
            if (!ProjectileManager.instance) return;
            // Forward is the level direction from the target's feet to the exit; standing almost
            // over the exit falls back to world forward.
            Vector3 toExit = Vector3.ProjectOnPlane(
                traversal.Gauntlet.exitZone.transform.position - target.footPosition, Vector3.up);
            Vector3 forward = toExit.normalized;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            Vector3 right = Quaternion.AngleAxis(90f, Vector3.up) * forward;
            (float Roll, float ForwardOffset, float SidewaysOffset) placement =
                ForegoneConclusionWallPattern.GetPlacement(
                    wallIndex,
                    Run.instance.spawnRng.nextNormalizedFloat,
                    Run.instance.spawnRng.nextNormalizedFloat,
                    Run.instance.spawnRng.nextNormalizedFloat);
            // The wall travels at 90 degrees plus the rolled angle from forward, roughly across
            // the path. It starts 150 units back along that line, so it sweeps in over the offset
            // point near the player.
            Vector3 sweepDirection =
                Quaternion.AngleAxis(90f + placement.Roll, Vector3.up) * forward;
            Vector3 position = target.footPosition
                + forward * placement.ForwardOffset
                + right * placement.SidewaysOffset
                + Vector3.up * FireRandomProjectiles.projectileVerticalOffset
                - sweepDirection * 150f;
            CharacterBody template = ForegoneConclusionTraversalContent.DamageTemplate;
            // Damage follows the template body's level scaling at the run's ambient level floor,
            // with a minimum level of 1. Level 1 gives baseDamage × damageCoefficient, and level 5
            // adds 4 × levelDamage before the coefficient.
            float level = Mathf.Max(1f, Run.instance.ambientLevelFloor);
            float damage = (template.baseDamage + template.levelDamage * (level - 1f))
                * FireRandomProjectiles.damageCoefficient;
            GameObject wall = ProjectileManager.instance.FireProjectileImmediateServer(
                new FireProjectileInfo
                {
                    projectilePrefab = ForegoneConclusionTraversalContent.ProjectilePrefab,
                    position = position,
                    rotation = Util.QuaternionSafeLookRotation(sweepDirection),
                    owner = gameObject,
                    damage = damage,
                    crit = false
                });
            if (wall)
            {
                // The wall's TeamFilter is forced to Void after it is fired.
                wall.GetComponent<TeamFilter>().teamIndex = TeamIndex.Void;
                traversal.Walls.Add(wall);
            }
        }

        static void ClearWalls(Traversal traversal)
        {
            foreach (GameObject wall in traversal.Walls)
            {
                if (wall) NetworkServer.Destroy(wall);
            }
            traversal.Walls.Clear();
        }

        /// <summary>
        /// Walls are destroyed only on the server; traversals and their cadences stay in the
        /// dictionary.
        /// </summary>
        void OnDisable()
        {
            if (!NetworkServer.active) return;
            foreach (Traversal traversal in traversals.Values) ClearWalls(traversal);
        }

        /// <summary>
        /// Per-gauntlet runtime data. The index is the gauntlet's position in the opened list when
        /// it was first seen, and it picks the cadence interval.
        /// </summary>
        sealed class Traversal
        {
            internal readonly ForegoneConclusionTraversalCadence Cadence;
            internal Bounds Bounds;
            internal VoidRaidGauntletController.GauntletInfo Gauntlet;
            internal int NextPlayer;
            internal readonly List<GameObject> Walls = new List<GameObject>();
            internal readonly List<CharacterBody> Players = new List<CharacterBody>();
            internal Traversal(int index)
            {
                Cadence = new ForegoneConclusionTraversalCadence(index);
            }
        }
    }
}
