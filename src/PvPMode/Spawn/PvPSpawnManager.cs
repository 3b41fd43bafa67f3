/*
 * Places players on the server for PvP, spreading teams across the stage instead of one starting
 * cluster. Before player spawn points are generated it snapshots the existing ones; afterwards it
 * diffs the lists to find the vanilla start region, filters the ground node graph, creates one
 * far-apart anchor point per team plus nearby points, and assigns each participating master a
 * point. RespawnCharacter stashes the master being placed so the GetPlayerSpawnTransform hook can
 * return its planned point, and OnBodyStart teleports first bodies that bypassed that hook and
 * grants immunity. All state is static and per stage, wiped by EnsureStageState on a stage change
 * and by Uninstall or run destruction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

using PvPMode.Teams;

namespace PvPMode.Spawn
{
    internal static class PvPSpawnManager
    {
        // -------------------------------------------------------------
        // State
        // -------------------------------------------------------------
        private readonly struct NodeCandidate
        {
            /// <summary>
            /// Pairs a ground node with its world position, read once from the graph when
            /// candidates are built, so distance comparisons and graph-walk lookups need no further
            /// position queries.
            /// </summary>
            internal NodeCandidate(NodeGraph.NodeIndex node,
                                   Vector3 position)
            {
                Node = node;
                Position = position;
            }

            internal NodeGraph.NodeIndex Node { get; }
            internal Vector3 Position { get; }
        }

        /// <summary>
        /// Masters whose first player body this stage has already been handled; OnBodyStart treats
        /// a failed Add as a later body and skips it, so teleport and immunity happen once per
        /// master per stage.
        /// </summary>
        private static readonly HashSet<CharacterMaster> SpawnedThisStage =
            new HashSet<CharacterMaster>();
        /// <summary>
        /// Masters whose spawn transform came through the GetPlayerSpawnTransform hook; OnBodyStart
        /// removes the entry and leaves that body where it was placed instead of teleporting it.
        /// </summary>
        private static readonly HashSet<CharacterMaster> PositionedByVanillaSpawn =
            new HashSet<CharacterMaster>();
        /// <summary>
        /// Team id to anchor position. Filled from planned anchor points and also by
        /// GetSpawnPosition when a team has no plan, so later separation scores and ownership tests
        /// read both kinds.
        /// </summary>
        private static readonly Dictionary<int, Vector3> TeamAnchors =
            new Dictionary<int, Vector3>();
        /// <summary>
        /// Ground node under each team's anchor; TryCreateNearbyTeamSpawnPoint starts its graph
        /// walk from here.
        /// </summary>
        private static readonly Dictionary<int, NodeGraph.NodeIndex> TeamAnchorNodes =
            new Dictionary<int, NodeGraph.NodeIndex>();
        /// <summary>
        /// Spawn point created at each team's anchor; it is the first entry of that team's pool and
        /// is reused when a pool runs short.
        /// </summary>
        private static readonly Dictionary<int, SpawnPoint> TeamAnchorSpawnPoints =
            new Dictionary<int, SpawnPoint>();
        /// <summary>
        /// Per-team list of reserved initial spawn points, anchor first; a player's position among
        /// that team's players indexes into it.
        /// </summary>
        private static readonly Dictionary<int, List<SpawnPoint>> TeamSpawnPointPools =
            new Dictionary<int, List<SpawnPoint>>();
        /// <summary>
        /// Initial point per master, filled by the plan and by late lookups, so repeated transform
        /// requests for the same master return the same point.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, SpawnPoint> InitialPlayerSpawnAssignments =
            new Dictionary<CharacterMaster, SpawnPoint>();
        /// <summary>
        /// Every point placed in any team pool. TryConsumeUnreservedSpawnPoint skips these so
        /// spawns outside the plan cannot take them, and AddPointToTeamPool uses a failed Add to
        /// reject a point already pooled.
        /// </summary>
        private static readonly HashSet<SpawnPoint> ReservedTeamSpawnPoints =
            new HashSet<SpawnPoint>();
        /// <summary>
        /// Pool points already handed to some master; late players skip these when looking for an
        /// unused pool point.
        /// </summary>
        private static readonly HashSet<SpawnPoint> ClaimedInitialSpawnPoints =
            new HashSet<SpawnPoint>();
        /// <summary>
        /// Nodes that already carry a planned point, excluded from anchor selection and from the
        /// nearby search so no two planned points share a node.
        /// </summary>
        private static readonly HashSet<NodeGraph.NodeIndex> UsedSpawnNodes =
            new HashSet<NodeGraph.NodeIndex>();
        /// <summary>
        /// Map-wide eligible nodes from BuildMapWideCandidates; it stays empty when no plan exists
        /// for the stage.
        /// </summary>
        private static readonly List<NodeCandidate> PlannedNodeCandidates =
            new List<NodeCandidate>();
        /// <summary>
        /// Subset of the candidates farthest from the teleporter, the preferred source when
        /// choosing anchors.
        /// </summary>
        private static readonly List<NodeCandidate> PlannedAnchorCandidates =
            new List<NodeCandidate>();
        /// <summary>
        /// Lookup used during graph walks to tell whether a visited node passed the map-wide
        /// filters.
        /// </summary>
        private static readonly Dictionary<NodeGraph.NodeIndex, NodeCandidate> PlannedNodesByIndex =
            new Dictionary<NodeGraph.NodeIndex, NodeCandidate>();
        /// <summary>
        /// Every spawn point object this class created; ClearSpawnPlan destroys them so a dropped
        /// plan leaves no extra points in the scene.
        /// </summary>
        private static readonly List<SpawnPoint> CreatedTeamSpawnPoints =
            new List<SpawnPoint>();
        /// <summary>
        /// Spawn points that existed before vanilla generation ran, diffed against the list
        /// afterwards to find the points generation added.
        /// </summary>
        private static readonly List<SpawnPoint> SpawnPointsBeforeGeneration =
            new List<SpawnPoint>();
        /// <summary>
        /// Master currently inside Stage.RespawnCharacter, or null; read by the spawn transform
        /// hook to know whose point to return.
        /// </summary>
        private static CharacterMaster currentInitialSpawnMaster;
        private static NodeGraph plannedNodeGraph;
        /// <summary>
        /// Seeded from the run seed and stage clear count, so the same run and stage produce the
        /// same spawn point placement.
        /// </summary>
        private static Xoroshiro128Plus plannedSpawnRng;
        /// <summary>
        /// These three identify the stage the cached state belongs to; int.MinValue marks no stage
        /// yet, and Reset restores it so the next EnsureStageState clears everything.
        /// </summary>
        private static int stageStamp = int.MinValue;
        private static int stageInstanceId = int.MinValue;
        private static int sceneInstanceId = int.MinValue;
        /// <summary>
        /// Reference point for fallback positions: the first team's anchor once a plan exists,
        /// otherwise the first player body's feet this stage.
        /// </summary>
        private static Vector3 stageOrigin;
        private static bool hasStageOrigin;
        /// <summary>
        /// True only when the plan produced at least one team pool; it gates planned and unreserved
        /// point lookups.
        /// </summary>
        private static bool teamSpawnPlanPrepared;

        private static bool installed;

        // -------------------------------------------------------------
        // Lifecycle
        // -------------------------------------------------------------
        internal static void Install()
        {
            // The installed flag makes repeated Install calls no-ops, so each handler is
            // subscribed once and Uninstall removes one subscription of each.
            if (installed)
            {
                return;
            }

            installed = true;
            SceneDirector.onPreGeneratePlayerSpawnPointsServer +=
                OnPreGeneratePlayerSpawnPointsServer;
            On.RoR2.Run.OnPlayerSpawnPointsPlaced +=
                RunOnPlayerSpawnPointsPlaced;
            On.RoR2.Stage.RespawnCharacter +=
            StageRespawnCharacter;
            On.RoR2.Stage.GetPlayerSpawnTransform +=
            StageGetPlayerSpawnTransform;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            SceneDirector.onPreGeneratePlayerSpawnPointsServer -=
                OnPreGeneratePlayerSpawnPointsServer;
            On.RoR2.Run.OnPlayerSpawnPointsPlaced -=
                RunOnPlayerSpawnPointsPlaced;
            On.RoR2.Stage.RespawnCharacter -=
                StageRespawnCharacter;
            On.RoR2.Stage.GetPlayerSpawnTransform -=
                StageGetPlayerSpawnTransform;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            // Resetting after unsubscribing destroys created points and drops all per-stage state.
            Reset();
        }

        /// <summary>
        /// Runs before vanilla player spawn point generation; it only records the spawn points
        /// already in the scene and leaves generationMethod untouched.
        /// </summary>
        private static void OnPreGeneratePlayerSpawnPointsServer(
            SceneDirector sceneDirector,
            ref Action generationMethod)
        {
            // Only the server plans spawns, and only while PvP is active on a stage that allows
            // map-wide spawns.
            if (!Plugin.IsPvPModeActive ||
                !NetworkServer.active ||
                !CanUseMapWideTeamSpawns())
            {
                return;
            }

            // EnsureStageState must run before the snapshot: on a stage change it calls
            // ClearSpawnPlan, which empties SpawnPointsBeforeGeneration and would discard a
            // snapshot taken first.
            EnsureStageState();
            SpawnPointsBeforeGeneration.Clear();
            SpawnPointsBeforeGeneration.AddRange(GetValidSpawnPoints());
        }

        private static void RunOnPlayerSpawnPointsPlaced(
            On.RoR2.Run.orig_OnPlayerSpawnPointsPlaced orig,
            Run self,
            SceneDirector sceneDirector)
        {
            // Vanilla placement runs first so its new points exist and can be diffed against the
            // earlier snapshot.
            orig(self, sceneDirector);

            if (!Plugin.IsPvPModeActive ||
                !NetworkServer.active ||
                !CanUseMapWideTeamSpawns())
            {
                return;
            }

            try
            {
                // The snapshot is copied because PrepareDistributedTeamSpawnPlan starts with
                // ClearSpawnPlan, which empties SpawnPointsBeforeGeneration.
                PrepareDistributedTeamSpawnPlan(
                    sceneDirector,
                    new List<SpawnPoint>(SpawnPointsBeforeGeneration));
            }
            catch (Exception exception)
            {
                // A failure part way through may leave created points and half-filled maps;
                // clearing destroys them and sets teamSpawnPlanPrepared false, so the transform
                // hook falls back to vanilla selection.
                ClearSpawnPlan();
                Plugin.Log.LogError(
                    $"Could not prepare map-wide PvP team spawns; vanilla spawns will be used. {exception}");
            }
        }

        /// <summary>
        /// Wraps vanilla respawn so that, while it runs on the server, currentInitialSpawnMaster
        /// names the master being placed.
        /// </summary>
        private static void StageRespawnCharacter(
            On.RoR2.Stage.orig_RespawnCharacter orig,
            Stage self,
            CharacterMaster characterMaster)
        {
            // Outside PvP or on clients, vanilla respawn runs with no master stashed.
            if (!Plugin.IsPvPModeActive ||
                !NetworkServer.active ||
                !characterMaster)
            {
                orig(self, characterMaster);
                return;
            }

            // The previous value is restored in finally, so a nested respawn gives back its
            // caller's master and an exception inside orig cannot leave a stale master behind.
            CharacterMaster previousMaster = currentInitialSpawnMaster;
            currentInitialSpawnMaster = characterMaster;
            try
            {
                orig(self, characterMaster);
            }
            finally
            {
                currentInitialSpawnMaster = previousMaster;
            }
        }

        /// <summary>
        /// Chooses the spawn transform for the master being respawned. Transforms returned for team
        /// masters mark them in PositionedByVanillaSpawn so OnBodyStart does not move them again.
        /// </summary>
        private static Transform StageGetPlayerSpawnTransform(
            On.RoR2.Stage.orig_GetPlayerSpawnTransform orig,
            Stage self)
        {
            // Read before any check so the whole decision uses the master set by
            // StageRespawnCharacter, which is null outside that call.
            CharacterMaster master = currentInitialSpawnMaster;
            if (!Plugin.IsPvPModeActive ||
                !NetworkServer.active)
            {
                return orig(self);
            }

            // Clears stale state if the stage changed before any lookup below uses it.
            EnsureStageState();

            // The double test covers both a C# null and a destroyed Unity object. Without a
            // master, a non-team point is handed out when a plan exists, so these spawns leave
            // team pool points alone.
            if (master == null || !master)
            {
                if (teamSpawnPlanPrepared &&
                    CanUseMapWideTeamSpawns() &&
                    TryConsumeUnreservedSpawnPoint(out Transform unreservedPointTransform))
                {
                    return unreservedPointTransform;
                }

                return orig(self);
            }

            // Masters without a team take the vanilla point unrecorded; OnBodyStart also stops at
            // its own team check for them.
            if (!PvPTeamManager.TryGetTeamId(master, out int teamId))
            {
                return orig(self);
            }

            // On stages unsuitable for map-wide spawns the vanilla point is kept and the master
            // recorded, so OnBodyStart leaves the body there.
            if (!CanUseMapWideTeamSpawns())
            {
                Transform vanillaTransform = orig(self);
                if (vanillaTransform)
                {
                    PositionedByVanillaSpawn.Add(master);
                }

                return vanillaTransform;
            }

            if (TryGetPlannedPlayerSpawnPoint(master, teamId, out SpawnPoint plannedSpawnPoint))
            {
                // The planned point is flagged consumed like any used spawn point, and the master
                // is recorded so its body stays at this point.
                plannedSpawnPoint.consumed = true;
                PositionedByVanillaSpawn.Add(master);
                return plannedSpawnPoint.transform;
            }

            // With no planned point, an unreserved point is preferred over vanilla selection so
            // team points stay free; if the result is null the master stays unrecorded and
            // OnBodyStart moves the body itself.
            Transform transform = teamSpawnPlanPrepared &&
                                  TryConsumeUnreservedSpawnPoint(out Transform unreservedTransform)
                ? unreservedTransform
                : orig(self);
            if (transform)
            {
                PositionedByVanillaSpawn.Add(master);
            }

            return transform;
        }

        /// <summary>
        /// Handles each player-controlled body with a master as it starts on the server, acting
        /// only on the first one per master per stage.
        /// </summary>
        private static void OnBodyStart(CharacterBody body)
        {
            if (!Plugin.IsPvPModeActive ||
                !NetworkServer.active ||
                !body ||
                !body.master ||
                !body.isPlayerControlled)
            {
                return;
            }

            // Also records this body's feet as the stage origin if nothing has set one yet.
            EnsureStageState(body);

            if (!SpawnedThisStage.Add(body.master))
            {
                return;
            }

            if (!PvPTeamManager.TryGetTeamId(body.master, out int teamId))
            {
                return;
            }

            // Remove runs first on every call, consuming the flag set by the transform hook; only
            // bodies never placed by that hook are teleported to a team position, and only on
            // map-wide-capable stages.
            if (!PositionedByVanillaSpawn.Remove(body.master) &&
                CanUseMapWideTeamSpawns())
            {
                Vector3 position = GetSpawnPosition(body,
                                                    teamId,
                                                    false);
                TeleportHelper.TeleportBody(body, position, true);
            }

            // Immunity is granted to every team player's first body this stage, teleported or not.
            AddProtection(body,
                          Config.PvPConfig.SpawnInvulnerabilitySeconds.Value);
        }

        // -------------------------------------------------------------
        // Stage state and positions
        // -------------------------------------------------------------
        private static void EnsureStageState()
        {
            // Identifies the stage by clear count plus the instance ids of Stage and SceneInfo;
            // any difference means a new stage or scene object, so all cached state is cleared
            // before the new identity is stored.
            Stage stage = Stage.instance;
            SceneInfo sceneInfo = SceneInfo.instance;
            int stamp = Run.instance ? Run.instance.stageClearCount : 0;
            int currentStageInstanceId = stage ? stage.GetInstanceID() : 0;
            int currentSceneInstanceId = sceneInfo ? sceneInfo.GetInstanceID() : 0;

            if (stageStamp == stamp &&
                stageInstanceId == currentStageInstanceId &&
                sceneInstanceId == currentSceneInstanceId)
            {
                return;
            }

            ClearStageState();
            stageStamp = stamp;
            stageInstanceId = currentStageInstanceId;
            sceneInstanceId = currentSceneInstanceId;
        }

        /// <summary>
        /// Runs the same check, then takes this body's foot position as the origin only if none is
        /// set; a plan's first-team anchor sets hasStageOrigin and so is not overwritten.
        /// </summary>
        private static void EnsureStageState(CharacterBody body)
        {
            EnsureStageState();
            if (!hasStageOrigin)
            {
                stageOrigin = body.footPosition;
                hasStageOrigin = true;
            }
        }

        /// <summary>
        /// Map-wide team spawns need a live stage and scene with a ground node graph, a
        /// ClassicStageInfo component and a regular stage that is not final, counts toward stage
        /// advance and does not suppress player entry; they are refused while a
        /// MeridianEventTriggerInteraction or SpawnPointLimiter instance exists.
        /// </summary>
        private static bool CanUseMapWideTeamSpawns()
        {
            Stage stage = Stage.instance;
            SceneInfo sceneInfo = SceneInfo.instance;
            if (stage == null ||
                !stage ||
                sceneInfo == null ||
                !sceneInfo ||
                !sceneInfo.groundNodes)
            {
                return false;
            }

            SceneDef sceneDef = sceneInfo.sceneDef;
            return sceneDef &&
                   sceneInfo.GetComponent<ClassicStageInfo>() &&
                   sceneDef.sceneType == SceneType.Stage &&
                   !sceneDef.isFinalStage &&
                   !sceneDef.preventStageAdvanceCounter &&
                   !sceneDef.suppressPlayerEntry &&
                   !MeridianEventTriggerInteraction.instance &&
                   !SpawnPointLimiter.Instance;
        }

        /// <summary>
        /// Builds the whole initial spawn plan for the stage. Any earlier plan is destroyed first;
        /// on each early return the plan is either still empty or cleared, leaving
        /// teamSpawnPlanPrepared false.
        /// </summary>
        private static void PrepareDistributedTeamSpawnPlan(
            SceneDirector sceneDirector,
            List<SpawnPoint> spawnPointsBeforeGeneration)
        {
            EnsureStageState();
            ClearSpawnPlan();

            List<KeyValuePair<NetworkUser, int>> participatingPlayers =
                GetParticipatingPlayers();
            if (participatingPlayers.Count == 0)
            {
                return;
            }

            // SortedDictionary yields team ids ascending, so the lowest id is the first team
            // placed in the vanilla region. Example: players on teams 1, 0, 1 give counts {0:1,
            // 1:2} and teamIds [0, 1].
            SortedDictionary<int, int> requestedPlayersByTeam =
                new SortedDictionary<int, int>();
            for (int index = 0; index < participatingPlayers.Count; index++)
            {
                int teamId = participatingPlayers[index].Value;
                requestedPlayersByTeam.TryGetValue(teamId, out int currentCount);
                requestedPlayersByTeam[teamId] = currentCount + 1;
            }

            List<int> teamIds = new List<int>(requestedPlayersByTeam.Keys);
            // Taken after vanilla placement, so it includes the points generation just added.
            List<SpawnPoint> originalSpawnPoints = GetValidSpawnPoints();
            bool havePreviousVanillaSpawnRegion = TryGetVanillaRegionPosition(
                sceneDirector,
                spawnPointsBeforeGeneration,
                originalSpawnPoints,
                out Vector3 previousVanillaSpawnRegion);

            // When the vanilla region is known, candidates are limited to nodes connected to it so
            // every team starts on the same walkable area of the graph.
            NodeGraph groundNodes = SceneInfo.instance.groundNodes;
            List<NodeCandidate> candidates = BuildMapWideCandidates(
                groundNodes,
                havePreviousVanillaSpawnRegion
                    ? (Vector3?)previousVanillaSpawnRegion
                    : null);
            if (candidates.Count == 0)
            {
                Plugin.Log.LogWarning(
                    "No eligible map-wide nodes were found for PvP spawns; keeping the vanilla spawn cluster.");
                return;
            }

            // Graph and candidates are stored only once known non-empty; TryCreateTeamAnchor and
            // the nearby search refuse to run while plannedNodeGraph is null.
            plannedNodeGraph = groundNodes;
            PlannedNodeCandidates.AddRange(candidates);
            for (int index = 0; index < candidates.Count; index++)
            {
                PlannedNodesByIndex[candidates[index].Node] = candidates[index];
            }

            BuildVanillaStyleAnchorCandidates(sceneDirector);
            // The stage stamp is cast through uint before shifting so it fills only the upper 32
            // bits; stamp 2 contributes 2 << 32, giving each stage of the same run a different but
            // repeatable seed.
            plannedSpawnRng = new Xoroshiro128Plus(
                (Run.instance ? Run.instance.seed : 0UL) ^
                ((ulong)(uint)stageStamp << 32) ^
                5788902689790318414UL);

            // The first team is put back in the vanilla start region when possible, at the
            // candidate closest to it.
            int firstTeamId = teamIds[0];
            // A creation failure at the vanilla region only logs; the ContainsKey check below then
            // tries an anchor far from the teleporter instead.
            if (havePreviousVanillaSpawnRegion &&
                TryFindClosestCandidate(previousVanillaSpawnRegion,
                                        out NodeCandidate previousRegionAnchor) &&
                !TryCreateTeamAnchorAtNode(firstTeamId,
                                           previousRegionAnchor))
            {
                Plugin.Log.LogWarning(
                    "Could not recreate the vanilla starting region for the first PvP team.");
            }

            // Without a first-team anchor there is nothing to separate the other teams from, so
            // the whole plan is dropped and vanilla selection stays in force.
            if (!TeamAnchorSpawnPoints.ContainsKey(firstTeamId) &&
                !TryCreateTeamAnchor(firstTeamId,
                                     sceneDirector,
                                     true))
            {
                Plugin.Log.LogWarning(
                    "Could not create the first PvP team anchor; keeping vanilla spawn selection.");
                ClearSpawnPlan();
                return;
            }

            // Later teams score candidates by horizontal distance to the nearest existing anchor,
            // so each lands as far from earlier teams as the candidates allow; a failure only
            // logs, and that team gets no pool.
            for (int index = 1; index < teamIds.Count; index++)
            {
                if (!TryCreateTeamAnchor(teamIds[index],
                                         sceneDirector,
                                         false))
                {
                    Plugin.Log.LogWarning(
                        $"Could not create a separated spawn anchor for PvP team {teamIds[index] + 1}.");
                }
            }

            for (int index = 0; index < teamIds.Count; index++)
            {
                int teamId = teamIds[index];
                if (!TeamAnchorSpawnPoints.TryGetValue(teamId, out SpawnPoint anchor) ||
                    !anchor)
                {
                    continue;
                }

                // Each pool starts with the anchor and grows by nearby points until it holds one
                // point per player or the search runs out.
                int requestedCount = Math.Max(1, requestedPlayersByTeam[teamId]);
                List<SpawnPoint> pool = new List<SpawnPoint>(requestedCount);
                AddPointToTeamPool(pool, anchor);
                while (pool.Count < requestedCount &&
                       TryCreateNearbyTeamSpawnPoint(teamId,
                                                     out SpawnPoint nearbyPoint))
                {
                    AddPointToTeamPool(pool, nearbyPoint);
                }

                // A short pool is kept; the distribution below clamps the index to the last point,
                // so extra players share it. Example: a pool of 2 for 3 players gives indices 0,
                // 1, 1.
                if (pool.Count < requestedCount)
                {
                    Plugin.Log.LogWarning(
                        $"PvP team {teamId + 1} has {requestedCount} players but only {pool.Count} unique initial spawn points; its anchor may be reused.");
                }

                TeamSpawnPointPools[teamId] = pool;
            }

            Dictionary<int, int> distributionIndexByTeam =
                new Dictionary<int, int>();
            // Players are walked in sorted id order and each team's counter advances per player,
            // so the k-th player of a team gets pool slot k. Players without a master get nothing
            // here and are served later by TryGetPlannedPlayerSpawnPoint.
            for (int index = 0; index < participatingPlayers.Count; index++)
            {
                NetworkUser networkUser = participatingPlayers[index].Key;
                int teamId = participatingPlayers[index].Value;
                CharacterMaster master = networkUser &&
                                         networkUser.master
                    ? networkUser.master
                    : null;
                // Teams whose anchor failed have no pool, so their players stay unassigned here.
                if (master &&
                    TeamSpawnPointPools.TryGetValue(teamId, out List<SpawnPoint> teamPool) &&
                    teamPool.Count > 0)
                {
                    distributionIndexByTeam.TryGetValue(teamId, out int poolIndex);
                    SpawnPoint assignedPoint = teamPool[
                        Math.Min(poolIndex,
                                 teamPool.Count - 1)];
                    distributionIndexByTeam[teamId] = poolIndex + 1;
                    InitialPlayerSpawnAssignments[master] = assignedPoint;
                    ClaimedInitialSpawnPoints.Add(assignedPoint);
                }
            }

            // The first team's anchor becomes the stage origin for fallback placement; TeamAnchors
            // holds it because the method returned earlier when that anchor was missing.
            teamSpawnPlanPrepared = TeamSpawnPointPools.Count > 0;
            if (teamSpawnPlanPrepared)
            {
                stageOrigin = TeamAnchors[firstTeamId];
                hasStageOrigin = true;
                LogTeamAnchorSeparation(teamIds);
            }
        }

        /// <summary>
        /// Sorted by ordinal comparison of the id strings, so assignment order depends only on
        /// player ids, not on the order GetAssignments yields them. Destroyed users and
        /// non-participants are dropped.
        /// </summary>
        private static List<KeyValuePair<NetworkUser, int>> GetParticipatingPlayers()
        {
            List<KeyValuePair<NetworkUser, int>> participatingPlayers =
                new List<KeyValuePair<NetworkUser, int>>();
            foreach (KeyValuePair<NetworkUser, int> pair in
                     PvPTeamManager.GetAssignments())
            {
                if (pair.Key && pair.Key.isParticipating)
                {
                    participatingPlayers.Add(pair);
                }
            }

            participatingPlayers.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.Key.id.ToString(),
                                               right.Key.id.ToString()));
            return participatingPlayers;
        }

        /// <summary>
        /// Copies the live instance list, skipping destroyed points, so spawn points created later
        /// do not change the copy.
        /// </summary>
        private static List<SpawnPoint> GetValidSpawnPoints()
        {
            List<SpawnPoint> points = new List<SpawnPoint>();
            ReadOnlyCollection<SpawnPoint> readOnlyInstances =
                SpawnPoint.readOnlyInstancesList;
            for (int index = 0; index < readOnlyInstances.Count; index++)
            {
                if (readOnlyInstances[index])
                {
                    points.Add(readOnlyInstances[index]);
                }
            }

            return points;
        }

        /// <summary>
        /// Finds a position representing where vanilla would start players. Points added by
        /// generation are tried first; if none were added, the preexisting points are used.
        /// </summary>
        private static bool TryGetVanillaRegionPosition(
            SceneDirector sceneDirector,
            List<SpawnPoint> spawnPointsBeforeGeneration,
            List<SpawnPoint> spawnPointsAfterGeneration,
            out Vector3 position)
        {
            HashSet<SpawnPoint> preexistingPoints =
                new HashSet<SpawnPoint>(spawnPointsBeforeGeneration);
            List<SpawnPoint> newPoints = new List<SpawnPoint>();
            for (int index = 0; index < spawnPointsAfterGeneration.Count; index++)
            {
                SpawnPoint spawnPoint = spawnPointsAfterGeneration[index];
                if (spawnPoint && !preexistingPoints.Contains(spawnPoint))
                {
                    newPoints.Add(spawnPoint);
                }
            }

            if (TrySelectSpawnPointPosition(newPoints, out position))
            {
                return true;
            }

            List<SpawnPoint> originalPoints =
                new List<SpawnPoint>();
            for (int index = 0; index < spawnPointsBeforeGeneration.Count; index++)
            {
                if (spawnPointsBeforeGeneration[index])
                {
                    originalPoints.Add(spawnPointsBeforeGeneration[index]);
                }
            }

            // With a teleporter and more than maxPlayers preexisting points, they are sorted
            // nearest-first and the nearest removed, keeping the maxPlayers farthest. Example: 10
            // points and maxPlayers 4 drop the 6 nearest.
            if (sceneDirector &&
                sceneDirector.teleporterInstance &&
                originalPoints.Count > RoR2Application.maxPlayers)
            {
                Vector3 teleporterPosition =
                    sceneDirector.teleporterInstance.transform.position;
                originalPoints.Sort((left, right) =>
                {
                    Vector3 leftOffset =
                        left.transform.position - teleporterPosition;
                    Vector3 rightOffset =
                        right.transform.position - teleporterPosition;
                    return leftOffset.sqrMagnitude.CompareTo(
                        rightOffset.sqrMagnitude);
                });
                originalPoints.RemoveRange(
                    0,
                    originalPoints.Count - RoR2Application.maxPlayers);
            }

            return TrySelectSpawnPointPosition(originalPoints, out position);
        }

        /// <summary>
        /// Returns the first live unconsumed point's position, else the first live point's
        /// position; false only when no point is live.
        /// </summary>
        private static bool TrySelectSpawnPointPosition(
            List<SpawnPoint> points,
            out Vector3 position)
        {
            for (int index = 0; index < points.Count; index++)
            {
                if (points[index] && !points[index].consumed)
                {
                    position = points[index].transform.position;
                    return true;
                }
            }

            for (int index = 0; index < points.Count; index++)
            {
                if (points[index])
                {
                    position = points[index].transform.position;
                    return true;
                }
            }

            position = default;
            return false;
        }

        /// <summary>
        /// Filters ground nodes down to map-wide spawn candidates. Each filter after the first
        /// replaces the list only when it leaves at least one node, so a stage where every node
        /// fails a filter keeps the previous list instead of ending empty.
        /// </summary>
        private static List<NodeCandidate> BuildMapWideCandidates(
            NodeGraph groundNodes,
            Vector3? vanillaRegionPosition)
        {
            // Starts with active nodes a human hull can use that lack the NoCharacterSpawn flag.
            List<NodeGraph.NodeIndex> nodeIndices =
                groundNodes.GetActiveNodesForHullMaskWithFlagConditions(
                    HullMask.Human,
                    NodeFlags.None,
                    NodeFlags.NoCharacterSpawn);

            // On stages that use a drop pod, nodes flagged TeleporterOK are preferred.
            if (Stage.instance && Stage.instance.usePod)
            {
                List<NodeGraph.NodeIndex> podNodes =
                    new List<NodeGraph.NodeIndex>();
                for (int index = 0; index < nodeIndices.Count; index++)
                {
                    if (groundNodes.GetNodeFlags(nodeIndices[index],
                                                 out NodeFlags flags) &&
                        (flags & NodeFlags.TeleporterOK) != 0)
                    {
                        podNodes.Add(nodeIndices[index]);
                    }
                }

                if (podNodes.Count > 0)
                {
                    nodeIndices = podNodes;
                }
            }

            // A node is dropped when any live inhibitor reports inhibiting it.
            if (PlayerSpawnInhibitor.readOnlyInstancesList.Count > 0)
            {
                List<NodeGraph.NodeIndex> allowedNodes =
                    new List<NodeGraph.NodeIndex>();
                for (int index = 0; index < nodeIndices.Count; index++)
                {
                    bool inhibited = false;
                    foreach (PlayerSpawnInhibitor inhibitor in
                             PlayerSpawnInhibitor.readOnlyInstancesList)
                    {
                        if (inhibitor &&
                            inhibitor.IsInhibiting(groundNodes,
                                                   nodeIndices[index]))
                        {
                            inhibited = true;
                            break;
                        }
                    }

                    if (!inhibited)
                    {
                        allowedNodes.Add(nodeIndices[index]);
                    }
                }

                if (allowedNodes.Count > 0)
                {
                    nodeIndices = allowedNodes;
                }
            }

            if (vanillaRegionPosition.HasValue)
            {
                // FindClosestNode gets an unlimited distance, so any node can be picked; the
                // connected set then limits candidates to the graph region reachable from the
                // vanilla start.
                NodeGraph.NodeIndex regionNode = groundNodes.FindClosestNode(
                    vanillaRegionPosition.Value,
                    HullClassification.Human,
                    float.PositiveInfinity);
                if (regionNode != NodeGraph.NodeIndex.invalid)
                {
                    HashSet<NodeGraph.NodeIndex> connectedNodes =
                        CollectConnectedHumanNodes(groundNodes,
                                                   regionNode);
                    if (connectedNodes.Count > 0)
                    {
                        List<NodeGraph.NodeIndex> connectedCandidates =
                            new List<NodeGraph.NodeIndex>();
                        for (int index = 0; index < nodeIndices.Count; index++)
                        {
                            if (connectedNodes.Contains(nodeIndices[index]))
                            {
                                connectedCandidates.Add(nodeIndices[index]);
                            }
                        }

                        if (connectedCandidates.Count > 0)
                        {
                            nodeIndices = connectedCandidates;
                        }
                    }
                }
            }

            List<NodeCandidate> candidates =
                new List<NodeCandidate>(nodeIndices.Count);
            for (int index = 0; index < nodeIndices.Count; index++)
            {
                // Nodes whose position cannot be read are skipped.
                if (groundNodes.GetNodePosition(
                        nodeIndices[index],
                        out Vector3 position))
                {
                    candidates.Add(new NodeCandidate(
                        nodeIndices[index],
                        position));
                }
            }

            return candidates;
        }

        /// <summary>
        /// Walks the graph outward from startNode with a human-hull spider. collectedSteps grows
        /// with every step, and processedSteps indexes only the entries added since the last step,
        /// so each node is read once.
        /// </summary>
        private static HashSet<NodeGraph.NodeIndex> CollectConnectedHumanNodes(
            NodeGraph groundNodes,
            NodeGraph.NodeIndex startNode)
        {
            HashSet<NodeGraph.NodeIndex> connectedNodes =
                new HashSet<NodeGraph.NodeIndex>();
            NodeGraphSpider spider =
                new NodeGraphSpider(groundNodes, HullMask.Human);
            spider.AddNodeForNextStep(startNode);
            int processedSteps = 0;
            while (spider.PerformStep())
            {
                List<NodeGraphSpider.StepInfo> steps =
                    spider.collectedSteps;
                while (processedSteps < steps.Count)
                {
                    connectedNodes.Add(steps[processedSteps].node);
                    processedSteps++;
                }
            }

            return connectedNodes;
        }

        /// <summary>
        /// Picks an anchor node by score and places the team's anchor there. It fails until a plan
        /// has stored its graph and RNG, so late teams only get anchors on stages with a plan.
        /// </summary>
        private static bool TryCreateTeamAnchor(
            int teamId,
            SceneDirector sceneDirector,
            bool preferTeleporterDistance)
        {
            if (plannedNodeGraph == null ||
                !plannedNodeGraph ||
                plannedSpawnRng == null)
            {
                return false;
            }

            if (!TrySelectFarthestAnchor(sceneDirector,
                                         preferTeleporterDistance,
                                         out NodeCandidate anchor))
            {
                return false;
            }

            return TryCreateTeamAnchorAtNode(teamId, anchor);
        }

        /// <summary>
        /// Creates a spawn point at the given node and records it as the team's anchor. The anchor
        /// position comes from the created point's transform, and the node is marked used so no
        /// other planned point lands there.
        /// </summary>
        private static bool TryCreateTeamAnchorAtNode(
            int teamId,
            NodeCandidate selected)
        {
            if (plannedNodeGraph == null ||
                !plannedNodeGraph ||
                plannedSpawnRng == null ||
                !TryAddSpawnPoint(plannedNodeGraph,
                                  selected.Node,
                                  plannedSpawnRng,
                                  teamId,
                                  out SpawnPoint spawnPoint))
            {
                return false;
            }

            TeamAnchorNodes[teamId] = selected.Node;
            TeamAnchorSpawnPoints[teamId] = spawnPoint;
            TeamAnchors[teamId] = spawnPoint.transform.position;
            UsedSpawnNodes.Add(selected.Node);
            return true;
        }

        /// <summary>
        /// Keeps the quarter of candidates farthest from the teleporter as anchor sources. Example:
        /// 20 candidates sorted nearest-first start at index 15, keeping the 5 farthest; any
        /// non-empty list keeps at least one. Without a teleporter every candidate is allowed.
        /// </summary>
        private static void BuildVanillaStyleAnchorCandidates(
            SceneDirector sceneDirector)
        {
            PlannedAnchorCandidates.Clear();

            GameObject teleporterInstance =
                sceneDirector && sceneDirector.teleporterInstance
                    ? sceneDirector.teleporterInstance
                    : null;
            if (!teleporterInstance)
            {
                PlannedAnchorCandidates.AddRange(
                    PlannedNodeCandidates);
                return;
            }

            Vector3 teleporterPosition =
                teleporterInstance.transform.position;
            List<NodeCandidate> sorted =
                new List<NodeCandidate>(PlannedNodeCandidates);
            sorted.Sort((left, right) =>
            {
                Vector3 leftOffset =
                    left.Position - teleporterPosition;
                Vector3 rightOffset =
                    right.Position - teleporterPosition;
                return leftOffset.sqrMagnitude.CompareTo(
                    rightOffset.sqrMagnitude);
            });

            for (int index = (sorted.Count * 3) / 4;
                 index < sorted.Count;
                 index++)
            {
                PlannedAnchorCandidates.Add(sorted[index]);
            }

            if (PlannedAnchorCandidates.Count == 0)
            {
                PlannedAnchorCandidates.AddRange(
                    PlannedNodeCandidates);
            }
        }

        /// <summary>
        /// Chooses the unused candidate with the highest score. Once any anchor exists the score is
        /// the smallest horizontal squared distance to any anchor, so the pick maximises distance
        /// to the nearest rival; before that it is squared distance to the teleporter when
        /// requested. Ties keep the earliest candidate.
        /// </summary>
        private static bool TrySelectFarthestAnchor(
            SceneDirector sceneDirector,
            bool preferTeleporterDistance,
            out NodeCandidate selected)
        {
            selected = default;
            bool found = false;
            float bestScore = float.NegativeInfinity;
            GameObject teleporterInstance =
                sceneDirector != null && sceneDirector
                    ? sceneDirector.teleporterInstance
                    : null;
            bool hasTeleporter = teleporterInstance;
            Vector3 teleporterPosition = hasTeleporter
                ? teleporterInstance.transform.position
                : default;

            // Falls back to all candidates when the anchor subset is empty.
            List<NodeCandidate> candidateSource =
                PlannedAnchorCandidates.Count > 0
                    ? PlannedAnchorCandidates
                    : PlannedNodeCandidates;

            for (int index = 0;
                 index < candidateSource.Count;
                 index++)
            {
                NodeCandidate candidate = candidateSource[index];
                if (UsedSpawnNodes.Contains(candidate.Node))
                {
                    continue;
                }

                float score;
                if (TeamAnchors.Count > 0)
                {
                    score = float.PositiveInfinity;
                    foreach (Vector3 teamAnchor in
                             TeamAnchors.Values)
                    {
                        score = Mathf.Min(
                            score,
                            RegionDistanceSqr(candidate.Position,
                                              teamAnchor));
                    }
                }
                else if (preferTeleporterDistance && hasTeleporter)
                {
                    score = (candidate.Position - teleporterPosition)
                        .sqrMagnitude;
                }
                else
                {
                    // Without anchors or a teleporter there is no distance to use, so the highest
                    // node index wins, keeping the pick deterministic.
                    score = candidate.Node.nodeIndex * 0.0001f;
                }

                if (!found || score > bestScore)
                {
                    found = true;
                    bestScore = score;
                    selected = candidate;
                }
            }

            return found;
        }

        /// <summary>
        /// Creates the next point for a team near its anchor. The spider visits nodes outward from
        /// the anchor node; a node qualifies if it is an unused candidate whose horizontally
        /// nearest anchor is this team's.
        /// </summary>
        private static bool TryCreateNearbyTeamSpawnPoint(
            int teamId,
            out SpawnPoint spawnPoint)
        {
            spawnPoint = null;
            if (plannedNodeGraph == null ||
                !plannedNodeGraph ||
                plannedSpawnRng == null ||
                !TeamAnchors.TryGetValue(teamId, out Vector3 anchor) ||
                !TeamAnchorNodes.TryGetValue(
                    teamId,
                    out NodeGraph.NodeIndex anchorNode))
            {
                return false;
            }

            // Free-for-all uses radius 0, which never accepts an in-radius node, so the point goes
            // to the first qualifying node the walk reaches.
            float radius = Mathf.Max(
                0f,
                Config.PvPConfig.IsFfa
                    ? 0f
                    : Config.PvPConfig.TeamSpawnRadius.Value);
            float maxDistanceSqr = radius * radius;
            bool found = false;
            NodeCandidate fallback = default;
            NodeGraphSpider spider =
                new NodeGraphSpider(plannedNodeGraph, HullMask.Human);
            spider.AddNodeForNextStep(anchorNode);
            int processedSteps = 0;
            while (spider.PerformStep())
            {
                List<NodeGraphSpider.StepInfo> steps =
                    spider.collectedSteps;
                while (processedSteps < steps.Count)
                {
                    NodeGraph.NodeIndex node =
                        steps[processedSteps].node;
                    processedSteps++;
                    // Nodes that are used, outside the candidate set or nearer a rival anchor are
                    // passed over, but the spider keeps walking beyond them.
                    if (UsedSpawnNodes.Contains(node) ||
                        !PlannedNodesByIndex.TryGetValue(
                             node,
                             out NodeCandidate candidate) ||
                        !IsNodeOwnedByTeam(candidate, teamId))
                    {
                        continue;
                    }

                    // The first qualifying node in walk order is kept as the fallback for when no
                    // node lies within the radius.
                    if (!found)
                    {
                        found = true;
                        fallback = candidate;
                    }

                    // The radius test uses full 3D distance from the anchor, while ownership uses
                    // horizontal distance only.
                    float distanceSqr =
                        (candidate.Position - anchor).sqrMagnitude;
                    if (radius > 0f &&
                        distanceSqr <= maxDistanceSqr)
                    {
                        // A failed creation here returns false at once rather than trying the
                        // fallback node.
                        if (!TryAddSpawnPoint(
                                plannedNodeGraph,
                                candidate.Node,
                                plannedSpawnRng,
                                teamId,
                                out spawnPoint))
                        {
                            return false;
                        }

                        UsedSpawnNodes.Add(candidate.Node);
                        return true;
                    }
                }
            }

            // No in-radius node was found, so the first qualifying node is used however far it
            // lies.
            if (!found ||
                !TryAddSpawnPoint(plannedNodeGraph,
                                  fallback.Node,
                                  plannedSpawnRng,
                                  teamId,
                                  out spawnPoint))
            {
                return false;
            }

            UsedSpawnNodes.Add(fallback.Node);
            return true;
        }

        /// <summary>
        /// A candidate belongs to the team whose anchor is horizontally nearest; near-equal
        /// distances go to the lower team id. Example: a node 10 m from both team 0's and team 2's
        /// anchors belongs to team 0, so this returns false for team 2. Teams with no anchor own
        /// nothing.
        /// </summary>
        private static bool IsNodeOwnedByTeam(NodeCandidate candidate,
                                              int teamId)
        {
            if (!TeamAnchors.TryGetValue(teamId, out Vector3 ownAnchor))
            {
                return false;
            }

            float ownDistanceSqr =
                RegionDistanceSqr(candidate.Position, ownAnchor);
            foreach (KeyValuePair<int, Vector3> entry in TeamAnchors)
            {
                if (entry.Key == teamId)
                {
                    continue;
                }

                float rivalDistanceSqr = RegionDistanceSqr(
                    candidate.Position,
                    entry.Value);
                if (rivalDistanceSqr < ownDistanceSqr ||
                    (Mathf.Approximately(
                         rivalDistanceSqr,
                         ownDistanceSqr) &&
                     entry.Key < teamId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Squared distance in the horizontal plane, ignoring height. Example: (0, 10, 0) and (3,
        /// 0, 4) give 9 + 16 = 25.
        /// </summary>
        private static float RegionDistanceSqr(Vector3 left,
                                               Vector3 right)
        {
            float dx = left.x - right.x;
            float dz = left.z - right.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Adds a spawn point at a node and finds it by scanning, from the end, the instances
        /// beyond the count taken before the call; the first live one is named for the team and
        /// recorded for cleanup. False when no new live point appeared.
        /// </summary>
        private static bool TryAddSpawnPoint(
            NodeGraph nodeGraph,
            NodeGraph.NodeIndex node,
            Xoroshiro128Plus rng,
            int teamId,
            out SpawnPoint spawnPoint)
        {
            spawnPoint = null;
            int beforeCount = SpawnPoint.readOnlyInstancesList.Count;
            SpawnPoint.AddSpawnPoint(nodeGraph, node, rng);
            ReadOnlyCollection<SpawnPoint> spawnPoints =
                SpawnPoint.readOnlyInstancesList;
            for (int index = spawnPoints.Count - 1;
                 index >= beforeCount;
                 index--)
            {
                if (!spawnPoints[index])
                {
                    continue;
                }

                spawnPoint = spawnPoints[index];
                spawnPoint.gameObject.name = $"PvP Team {teamId + 1} Spawn Point";
                CreatedTeamSpawnPoints.Add(spawnPoint);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a point to a pool only if it is live and not already reserved by any pool, then
        /// marks the candidate node nearest the point as used.
        /// </summary>
        private static void AddPointToTeamPool(
            List<SpawnPoint> pool,
            SpawnPoint point)
        {
            if (!point || !ReservedTeamSpawnPoints.Add(point))
            {
                return;
            }

            pool.Add(point);
            if (plannedNodeGraph != null &&
                plannedNodeGraph &&
                TryFindClosestCandidate(point.transform.position,
                                        out NodeCandidate candidate))
            {
                UsedSpawnNodes.Add(candidate.Node);
            }
        }

        /// <summary>
        /// Hands out a spawn point outside every team pool, marking it consumed.
        /// </summary>
        private static bool TryConsumeUnreservedSpawnPoint(
            out Transform transform)
        {
            ReadOnlyCollection<SpawnPoint> spawnPoints =
                SpawnPoint.readOnlyInstancesList;
            // Prefer an untouched point first, then fall back to a consumed
            // one if no untouched candidate is left.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int index = 0;
                     index < spawnPoints.Count;
                     index++)
                {
                    SpawnPoint spawnPoint = spawnPoints[index];
                    // Reserved team points are skipped in both passes, so this method never hands
                    // them to a spawn outside the plan.
                    if (!spawnPoint ||
                        ReservedTeamSpawnPoints.Contains(spawnPoint))
                    {
                        continue;
                    }

                    if (pass == 0 && spawnPoint.consumed)
                    {
                        continue;
                    }

                    spawnPoint.consumed = true;
                    transform = spawnPoint.transform;
                    return true;
                }
            }

            transform = null;
            return false;
        }

        /// <summary>
        /// Linear scan for the candidate with the smallest 3D distance; the strict comparison keeps
        /// the earliest of equal candidates. False only when there are no candidates.
        /// </summary>
        private static bool TryFindClosestCandidate(
            Vector3 position,
            out NodeCandidate closest)
        {
            closest = default;
            bool found = false;
            float closestDistanceSqr = float.PositiveInfinity;
            for (int index = 0;
                 index < PlannedNodeCandidates.Count;
                 index++)
            {
                NodeCandidate candidate =
                    PlannedNodeCandidates[index];
                float distanceSqr =
                    (candidate.Position - position).sqrMagnitude;
                if (distanceSqr >= closestDistanceSqr)
                {
                    continue;
                }

                found = true;
                closestDistanceSqr = distanceSqr;
                closest = candidate;
            }

            return found;
        }

        /// <summary>
        /// Returns the master's initial point. A stored assignment wins, even if that point was
        /// already consumed.
        /// </summary>
        private static bool TryGetPlannedPlayerSpawnPoint(
            CharacterMaster master,
            int teamId,
            out SpawnPoint spawnPoint)
        {
            spawnPoint = null;
            if (!teamSpawnPlanPrepared)
            {
                return false;
            }

            // The live check lets an assignment whose point was destroyed fall through to the late
            // path.
            if (InitialPlayerSpawnAssignments.TryGetValue(
                    master,
                    out SpawnPoint assigned) &&
                assigned)
            {
                spawnPoint = assigned;
                return true;
            }

            // Players without an assignment get an unused team point when
            // available; otherwise a nearby point in the same team region.
            if (!TryEnsureLateTeamPool(teamId, out List<SpawnPoint> teamPool) ||
                teamPool.Count == 0)
            {
                return false;
            }

            // Takes the first live, unclaimed pool point, which covers pool slots left by players
            // who had no master at planning time.
            for (int index = 0; index < teamPool.Count; index++)
            {
                if (teamPool[index] &&
                    !ClaimedInitialSpawnPoints.Contains(teamPool[index]))
                {
                    spawnPoint = teamPool[index];
                    break;
                }
            }

            // When every pool point is claimed, a nearby point is created and reserved in the
            // pool.
            if (!spawnPoint &&
                TryCreateNearbyTeamSpawnPoint(teamId,
                                              out SpawnPoint nearbyPoint))
            {
                AddPointToTeamPool(teamPool, nearbyPoint);
                spawnPoint = nearbyPoint;
            }

            // As a last resort the team anchor is reused, so several players may start on one
            // point.
            if (!spawnPoint &&
                TeamAnchorSpawnPoints.TryGetValue(
                    teamId,
                    out SpawnPoint anchor) &&
                anchor)
            {
                Plugin.Log.LogWarning(
                    $"Reusing PvP team {teamId + 1}'s anchor for a late initial spawn.");
                spawnPoint = anchor;
            }

            if (!spawnPoint)
            {
                return false;
            }

            // Storing the result makes later calls for this master return the same point.
            InitialPlayerSpawnAssignments[master] = spawnPoint;
            ClaimedInitialSpawnPoints.Add(spawnPoint);
            return true;
        }

        /// <summary>
        /// Returns the team's pool, creating an anchor and a one-point pool for a team that had
        /// none at planning time. Anchor selection gets no scene director, so scoring relies on
        /// distance to existing anchors or on node index. On failure the empty list returned is not
        /// stored.
        /// </summary>
        private static bool TryEnsureLateTeamPool(
            int teamId,
            out List<SpawnPoint> pool)
        {
            if (TeamSpawnPointPools.TryGetValue(teamId, out pool))
            {
                return true;
            }

            pool = new List<SpawnPoint>();
            if (!TryCreateTeamAnchor(teamId, null, false) ||
                !TeamAnchorSpawnPoints.TryGetValue(
                    teamId,
                    out SpawnPoint spawnPoint) ||
                !spawnPoint)
            {
                return false;
            }

            AddPointToTeamPool(pool, spawnPoint);
            TeamSpawnPointPools[teamId] = pool;
            Plugin.Log.LogInfo(
                $"Created a map-wide spawn region for late PvP team {teamId + 1}.");
            return true;
        }

        /// <summary>
        /// Only logs: for each team, the horizontal distance to the nearest other team's anchor,
        /// with a warning when it falls below MinimumSpawnDistance. Nothing is moved.
        /// </summary>
        private static void LogTeamAnchorSeparation(List<int> teamIds)
        {
            float desiredAnchorDistance =
                Config.PvPConfig.MinimumSpawnDistance.Value;
            for (int index = 0; index < teamIds.Count; index++)
            {
                int teamId = teamIds[index];
                if (!TeamAnchors.TryGetValue(teamId, out Vector3 anchor))
                {
                    continue;
                }

                float nearestOpponentDistance = float.PositiveInfinity;
                for (int otherIndex = 0;
                     otherIndex < teamIds.Count;
                     otherIndex++)
                {
                    if (index == otherIndex ||
                        !TeamAnchors.TryGetValue(
                            teamIds[otherIndex],
                            out Vector3 otherAnchor))
                    {
                        continue;
                    }

                    nearestOpponentDistance =
                        Mathf.Min(nearestOpponentDistance,
                                  Mathf.Sqrt(
                                      RegionDistanceSqr(anchor,
                                                        otherAnchor)));
                }

                // A single team has no rival, leaving the distance infinite, so only its position
                // is logged.
                if (float.IsPositiveInfinity(nearestOpponentDistance))
                {
                    Plugin.Log.LogInfo(
                        $"Planned PvP team {teamId + 1} initial spawn at {anchor}.");
                }
                else
                {
                    Plugin.Log.LogInfo(
                        $"Planned PvP team {teamId + 1} initial spawn at {anchor}; nearest rival region is {nearestOpponentDistance:0.0} horizontal meters away.");
                }

                if (!float.IsPositiveInfinity(nearestOpponentDistance) &&
                    nearestOpponentDistance < desiredAnchorDistance)
                {
                    Plugin.Log.LogWarning(
                        $"This stage could only separate PvP team {teamId + 1} by {nearestOpponentDistance:0.0} m (desired {desiredAnchorDistance:0.0} m). The farthest valid region was used.");
                }
            }
        }

        /// <summary>
        /// Computes a position for a team body. Respawns get a separated fallback around the stage
        /// origin with a random angle; first spawns reuse the team anchor, creating and caching one
        /// when missing, so later players of that team share it. In team modes the result is
        /// scattered within TeamSpawnRadius.
        /// </summary>
        internal static Vector3 GetSpawnPosition(CharacterBody body,
                                                 int teamId,
                                                 bool isRespawn)
        {
            EnsureStageState(body);

            Vector3 anchor;
            if (isRespawn)
            {
                anchor = FindSeparatedFallback(body, teamId, true);
            }
            else if (!TeamAnchors.TryGetValue(teamId, out anchor))
            {
                if (!TryGetPlannedSpawnAnchor(teamId, out anchor))
                {
                    anchor = FindSeparatedFallback(body, teamId, false);
                }
                // The cached anchor also joins TeamAnchors, so later anchor scoring and node
                // ownership this stage take it into account.
                TeamAnchors[teamId] = anchor;
            }

            float radius = Config.PvPConfig.IsFfa
                ? 0f
                : Config.PvPConfig.TeamSpawnRadius.Value;

            if (radius <= 0f)
            {
                return anchor;
            }

            // Angle and distance are drawn uniformly from the run's spawn RNG. Example: radius 10
            // with draws 0.25 and 0.5 gives angle π/2 and distance 5, an offset of about (0, 0,
            // 5).
            float angle = Run.instance.spawnRng.nextNormalizedFloat *
                          Mathf.PI * 2f;
            float distance = Run.instance.spawnRng.nextNormalizedFloat *
                             radius;
            Vector3 offset = new Vector3(Mathf.Cos(angle),
                                         0f,
                                         Mathf.Sin(angle)) * distance;

            // The scattered point is passed through FindSafePosition before use.
            return FindSafePosition(body, anchor + offset);
        }

        /// <summary>
        /// Looks up the team anchor position, falling back to the anchor spawn point's position
        /// when only that is recorded.
        /// </summary>
        private static bool TryGetPlannedSpawnAnchor(
            int teamId,
            out Vector3 anchor)
        {
            if (TeamAnchors.TryGetValue(teamId, out anchor))
            {
                return true;
            }

            if (TeamAnchorSpawnPoints.TryGetValue(
                    teamId,
                    out SpawnPoint spawnPoint) &&
                spawnPoint)
            {
                anchor = spawnPoint.transform.position;
                return true;
            }

            anchor = default;
            return false;
        }

        /// <summary>
        /// Places a team on a circle around the stage origin. Slots are evenly spaced by team id
        /// with at least 2 slots, and the radius steps through 1, 1.25 and 1.5 times
        /// MinimumSpawnDistance by teamId modulo 3. Example: 4 slots, team 1, distance 100 give
        /// angle π/2 and radius 125, so origin + (0, 0, 125).
        /// </summary>
        private static Vector3 FindSeparatedFallback(CharacterBody body,
                                                     int teamId,
                                                     bool randomizeAngle)
        {
            int teamSlots = Math.Max(
                2,
                Config.PvPConfig.IsFfa
                    ? Teams.PvPTeamRegistry.Count
                    : Config.PvPConfig.TeamCount.Value);
            float angle = 2f * Mathf.PI * teamId / teamSlots;

            if (randomizeAngle)
            {
                // Respawns add up to 0.5 radians, so repeated respawns of a team do not all land
                // on one spot.
                angle += Run.instance.spawnRng.nextNormalizedFloat * .5f;
            }

            float distance = Config.PvPConfig.MinimumSpawnDistance.Value *
                             (1f + (0.25f * (teamId % 3)));
            Vector3 offset = new Vector3(Mathf.Cos(angle),
                                         0f,
                                         Mathf.Sin(angle)) * distance;
            Vector3 position = stageOrigin + offset;

            return FindSafePosition(body, position);
        }

        /// <summary>
        /// Looks for a safe destination near the desired point, then near the stage origin, and
        /// finally returns the origin itself with a warning.
        /// </summary>
        private static Vector3 FindSafePosition(CharacterBody body,
                                                Vector3 desired)
        {
            Vector3? safePosition = TeleportHelper.FindSafeTeleportDestination(
                desired,
                body,
                Run.instance.spawnRng);
            if (safePosition.HasValue)
            {
                return safePosition.Value;
            }

            Vector3? originPosition = TeleportHelper.FindSafeTeleportDestination(
                stageOrigin,
                body,
                Run.instance.spawnRng);
            if (originPosition.HasValue)
            {
                return originPosition.Value;
            }

            Plugin.Log.LogWarning(
                $"No safe PvP spawn destination found near {desired}; using the known stage origin.");
            return stageOrigin;
        }

        /// <summary>
        /// Grants the Immune buff for the given seconds; destroyed or null bodies and non-positive
        /// durations are ignored.
        /// </summary>
        internal static void AddProtection(CharacterBody body,
                                           float seconds)
        {
            if (!body || seconds <= 0f)
            {
                return;
            }

            body.AddTimedBuff(RoR2Content.Buffs.Immune, seconds);
        }

        /// <summary>
        /// Run destruction clears all state so nothing carries into the next run.
        /// </summary>
        private static void OnRunDestroy(Run run)
        {
            Reset();
        }

        /// <summary>
        /// Destroys every spawn point this class created and empties all plan data, including the
        /// pre-generation snapshot and the stage origin flag. SpawnedThisStage and
        /// PositionedByVanillaSpawn are left for ClearStageState.
        /// </summary>
        private static void ClearSpawnPlan()
        {
            for (int index = 0;
                 index < CreatedTeamSpawnPoints.Count;
                 index++)
            {
                SpawnPoint spawnPoint = CreatedTeamSpawnPoints[index];
                if (spawnPoint)
                {
                    // Destroying the game object removes the point from the scene; the list itself
                    // is cleared after the loop.
                    UnityEngine.Object.Destroy(spawnPoint.gameObject);
                }
            }

            CreatedTeamSpawnPoints.Clear();
            TeamAnchors.Clear();
            TeamAnchorNodes.Clear();
            TeamAnchorSpawnPoints.Clear();
            TeamSpawnPointPools.Clear();
            InitialPlayerSpawnAssignments.Clear();
            ReservedTeamSpawnPoints.Clear();
            ClaimedInitialSpawnPoints.Clear();
            UsedSpawnNodes.Clear();
            PlannedNodeCandidates.Clear();
            PlannedAnchorCandidates.Clear();
            PlannedNodesByIndex.Clear();
            SpawnPointsBeforeGeneration.Clear();
            plannedNodeGraph = null;
            plannedSpawnRng = null;
            teamSpawnPlanPrepared = false;
            hasStageOrigin = false;
        }

        /// <summary>
        /// Drops per-stage body tracking along with the plan.
        /// </summary>
        private static void ClearStageState()
        {
            SpawnedThisStage.Clear();
            PositionedByVanillaSpawn.Clear();
            ClearSpawnPlan();
        }

        /// <summary>
        /// Also clears the stashed master and sets the stage identity back to the sentinel, so the
        /// next EnsureStageState treats the stage as new.
        /// </summary>
        private static void Reset()
        {
            ClearStageState();
            currentInitialSpawnMaster = null;
            stageStamp = int.MinValue;
            stageInstanceId = int.MinValue;
            sceneInstanceId = int.MinValue;
        }
    }
}
