/*
 * Runs a sequence of scripted boss encounters inside a Run on the server, moving each stage
 * through Loading, Resting, Fighting, Transitioning and finally Complete. When a server stage
 * begins, OnServerStageBegin clears the per-stage caches and starts SetupStage. SetupStage
 * suppresses vanilla directors, pauses any original scene event, revives players and places a
 * locked teleporter before opening the loadout rest. Readiness changes start BeginEncounter, which
 * either resumes the paused original event or spawns a boss and escorts around arenaCenter. The
 * encounter ends either when the last tracked objective boss dies or when FixedUpdate sees an
 * original controller report completion. CompleteEncounter then advances to the next encounter's
 * scene or ends the run, while the encounterMembers and objectiveBosses sets carry the roster
 * between these steps.
 */
using System.Linq;
using EntityStates.SolusWing2;
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    /// <summary>
    /// Component that is expected on the same GameObject as the Run (Awake takes the Run with
    /// GetComponent). Most of its work runs only while NetworkServer.active. Clients receive their
    /// selection through ApplyNetworkConfiguration and apply only the name and subtitle changes in
    /// OnBodyStart.
    /// </summary>
    internal sealed class PantheonRunController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDisable clears it only if it still points at this component, so a newer
        /// controller that has already replaced it keeps its reference.
        /// </summary>
        internal static PantheonRunController Instance { get; private set; }
        /// <summary>
        /// Index into Encounters for the progression run. CompleteEncounter advances it by one. On
        /// every stage begin, practice runs reset it to PracticeEncounterIndex and normal runs
        /// clamp it into range.
        /// </summary>
        internal int CurrentEncounterIndex { get; private set; }
        internal PantheonChallenge Challenge { get; private set; }
        internal PantheonGameVariant GameVariant { get; private set; }
        internal SoulSuppression Suppressions { get; private set; }
        internal PantheonDefinition Definition { get; private set; }
        /// <summary>
        /// Reads through Definition, so this throws if Definition was never set. The guarded
        /// properties below check Definition for null before using it.
        /// </summary>
        internal PantheonEncounterDefinition[] Encounters => Definition.Encounters;
        internal PantheonEncounterDefinition EffectiveEncounter => GetEffectiveEncounter();
        internal bool IsPractice { get; private set; }
        internal int PracticeEncounterIndex { get; private set; }
        /// <summary>
        /// The encounter the run starts on. For example, practice with PracticeEncounterIndex 7 and
        /// five encounters clamps to index 4, and a non-practice run uses index 0.
        /// </summary>
        internal PantheonEncounterDefinition OpeningEncounter =>
            Encounters[Mathf.Clamp(IsPractice ? PracticeEncounterIndex : 0, 0, Encounters.Length - 1)];
        /// <summary>
        /// Rules come from the effective encounter, so in practice they follow the practiced
        /// encounter rather than CurrentEncounterIndex. PlayerLevel, item shares and budgets all
        /// read from this.
        /// </summary>
        internal PantheonDefinition EncounterRules => Definition.GetEncounterRules(EffectiveEncounter);
        internal uint PlayerLevel => EncounterRules.PlayerLevel;
        /// <summary>
        /// Monster level for the team and ambient level. It is read from CurrentEncounterIndex,
        /// clamped into range, and falls back to 9 when the definition has no encounters.
        /// </summary>
        internal int CurrentMonsterLevel
        {
            get
            {
                if (Encounters.Length == 0)
                {
                    return 9;
                }
                return Encounters[Mathf.Clamp(CurrentEncounterIndex, 0, Encounters.Length - 1)].MonsterLevel;
            }
        }
        /// <summary>
        /// Lifecycle state. OnServerStageBegin sets Loading, SetupStage sets Resting,
        /// BeginEncounter sets Fighting, and CompleteEncounter sets Transitioning then Complete.
        /// ReturnToRestAfterOriginalEventFailure moves Fighting back to Resting. Most event
        /// handlers below do nothing outside Fighting.
        /// </summary>
        internal PantheonPhase Phase { get; private set; }
        /// <summary>
        /// Accumulates fixed-step time only while Phase is Fighting, summed across every encounter
        /// of the run.
        /// </summary>
        internal float CombatStopwatch { get; private set; }

        /// <summary>
        /// Every enemy master spawned or adopted for the current encounter. ClearEncounterMembers
        /// kills the ones still alive when the encounter ends, and HashSet semantics make repeated
        /// registration from squad replays harmless.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<CharacterMaster> encounterMembers =
            new System.Collections.Generic.HashSet<CharacterMaster>();
        /// <summary>
        /// Masters whose deaths decide completion. OnCharacterDeathGlobal removes each dead one and
        /// finishes the encounter once none of the rest is alive.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<CharacterMaster> objectiveBosses =
            new System.Collections.Generic.HashSet<CharacterMaster>();
        /// <summary>
        /// Players whose skill and equipment cooldowns have already been reset once. It is cleared
        /// only in OnDisable, so the reset happens once per master per controller lifetime rather
        /// than once per stage.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<CharacterMaster> cooldownInitializedPlayers =
            new System.Collections.Generic.HashSet<CharacterMaster>();
        /// <summary>
        /// Squads this controller subscribed to. They are kept so OnDisable and
        /// StopTrackingOriginalBrotherSquads can remove the onMemberAddedServer handlers.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<CombatSquad> originalVoidRaidSquads =
            new System.Collections.Generic.HashSet<CombatSquad>();
        /// <summary>
        /// Masters that arrived through an original void raid phase squad. OnBodyStart consults
        /// this for boss-only elite rules, and ShouldIgnoreRadianceDuringVoidTraversal uses it to
        /// tell whether a phase boss is still alive.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<CharacterMaster> originalVoidRaidBosses =
            new System.Collections.Generic.HashSet<CharacterMaster>();
        private readonly System.Collections.Generic.HashSet<CombatSquad> originalBrotherSquads =
            new System.Collections.Generic.HashSet<CombatSquad>();
        /// <summary>
        /// Positions already taken by fixed-position spawns in this stage. TryResolveFixedSpawnNode
        /// keeps new fixed spawns apart from them, and the list is cleared on stage begin.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> fixedEncounterSpawnPositions =
            new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Largest allowed height difference between a requested fixed spawn position and a
        /// candidate node.
        /// </summary>
        private const float FixedSpawnMaxVerticalOffset = 10f;
        /// <summary>
        /// Instance ID of the SceneDirector whose scene was last prepared, so
        /// PrepareInfiniteTowerSpawnPoints prepares each scene director once.
        /// </summary>
        private int preparedSceneId = int.MinValue;
        /// <summary>
        /// When true, Awake takes challenge, variant, suppressions and practice settings from the
        /// launch fields below instead of from the PantheonLobbyUI statics.
        /// ConfigureLaunchSelection sets all of them.
        /// </summary>
        [SerializeField]
        private bool hasLaunchSelection;
        [SerializeField]
        private PantheonChallenge launchChallenge;
        [SerializeField]
        private PantheonGameVariant launchGameVariant;
        [SerializeField]
        private SoulSuppression launchSuppressions;
        [SerializeField]
        private bool launchPractice;
        [SerializeField]
        private int launchPracticeEncounterIndex;
        private Run run;
        /// <summary>
        /// The loadout teleporter this controller placed. Its lock mirrors player readiness during
        /// rest, and it is destroyed when an original scene event takes over the fight.
        /// </summary>
        private TeleporterInteraction teleporter;
        private MeridianEventTriggerInteraction meridianEventController;
        private VoidRaidGauntletController voidRaidController;
        private GoldshoresMissionController goldshoresMissionController;
        private CombatSquad originalGoldshoresBossSquad;
        /// <summary>
        /// True only between StartOriginalGoldshoresEncounter and the end of that encounter. It
        /// gates beacon availability and whether Goldshores boss squad members are registered.
        /// </summary>
        private bool originalGoldshoresEventArmed;
        private SolutionalHauntReferences solutionalHauntReferences;
        private SolusWebMissionController solusWebMissionController;
        private EntityStateMachine originalAlloyPhaseStateMachine;
        private CombatSquad originalAlloyBossSquad;
        /// <summary>
        /// Set once the Solus Wing references report that the boss has spawned, so a Mission5Death
        /// state seen before that point is not treated as completion.
        /// </summary>
        private bool originalSolusWingBossObserved;
        private EntityStateMachine originalBrotherStateMachine;
        /// <summary>
        /// Ghost spawned for the second phase of the Rain Meridian encounter. It is destroyed by
        /// UpdateParhelionPhaseTwo once the event reaches its third phase.
        /// </summary>
        private CharacterMaster parhelionMithrixGhost;
        private bool parhelionPhaseTwoStarted;
        /// <summary>
        /// Either a PhaseCounter object created here or a borrowed scene PhaseCounter with its
        /// saved phase. RestoreParhelionMithrixPhase undoes whichever of the two was used.
        /// </summary>
        private GameObject parhelionPhaseCounterObject;
        private PhaseCounter borrowedParhelionPhaseCounter;
        private int borrowedParhelionPhase;
        /// <summary>
        /// Each coroutine handle is non-null while that routine runs. The handles are checked to
        /// keep a second setup, encounter start or completion from starting while one is in flight.
        /// </summary>
        private Coroutine setupRoutine;
        private Coroutine completionRoutine;
        private Coroutine encounterRoutine;
        /// <summary>
        /// Meaningful only when hasArenaCenter is true. SpawnCharacter refuses to spawn anything
        /// without it, and the spawn preparation methods below set both together.
        /// </summary>
        private Vector3 arenaCenter;
        private bool hasArenaCenter;
        /// <summary>
        /// Fixed-time deadlines used to throttle level enforcement to every 0.5 s and the brother
        /// encounter search to once per second.
        /// </summary>
        private float nextLevelEnforcement;
        private float nextOriginalBrotherLookup;
        /// <summary>
        /// Ghost spawned in phase two of the King Unbounded fight. The flag stays set after one
        /// spawn attempt so the attempt is not repeated within that fight.
        /// </summary>
        private CharacterMaster kingUnboundedGhost;
        private bool kingUnboundedGhostSpawned;

        /// <summary>
        /// Guards null Definition and an empty encounter list before reading the effective
        /// encounter, which would otherwise throw.
        /// </summary>
        internal bool IsAbsoluteSuperEgoEncounter => Definition != null &&
                                                     Encounters.Length > 0 &&
                                                     GetEffectiveEncounter().UsesAbsoluteSuperEgo;

        /// <summary>
        /// True when the effective encounter hands the fight to either the Solus Wing or the Solus
        /// Heart scene controller.
        /// </summary>
        internal bool UsesOriginalAlloyEvent()
        {
            PantheonEncounterDefinition encounter = GetEffectiveEncounter();
            return encounter.UsesOriginalSolusWingEvent || encounter.UsesOriginalSolusHeartEvent;
        }

        /// <summary>
        /// Called during stage setup. It finds the scene's original controller for the effective
        /// encounter, caches it, and disables its EntityStateMachine so the event cannot progress
        /// during loadout selection. The matching Start method re-enables it. Encounters without
        /// either event return before the log.
        /// </summary>
        private void PrepareOriginalAlloyEventForRest()
        {
            PantheonEncounterDefinition encounter = GetEffectiveEncounter();
            if (encounter.UsesOriginalSolusWingEvent)
            {
                solutionalHauntReferences = FindObjectOfType<SolutionalHauntReferences>();
                originalAlloyPhaseStateMachine = solutionalHauntReferences
                    ? solutionalHauntReferences.phaseStateMachine : null;
            }
            else if (encounter.UsesOriginalSolusHeartEvent)
            {
                solusWebMissionController = FindObjectOfType<SolusWebMissionController>();
                originalAlloyPhaseStateMachine = solusWebMissionController
                    ? solusWebMissionController.GetComponent<EntityStateMachine>() : null;
            }
            else
            {
                return;
            }

            if (originalAlloyPhaseStateMachine)
            {
                originalAlloyPhaseStateMachine.enabled = false;
                PantheonModule.Log.LogInfo(
                    "Pantheon paused the original Alloy finale controller during loadout selection.");
            }
            else
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not find the original Alloy finale phase state machine.");
            }
        }

        /// <summary>
        /// Reuses the cached references and falls back to a scene search. It returns false without
        /// changing state when the references, phase machine or boss squad is missing, and
        /// BeginEncounter turns that into a return to rest. The squad is tracked before the state
        /// machine is re-enabled, so bosses the event spawns afterwards are caught by the
        /// subscription.
        /// </summary>
        private bool StartOriginalSolusWingEncounter()
        {
            SolutionalHauntReferences references = solutionalHauntReferences
                ? solutionalHauntReferences
                : FindObjectOfType<SolutionalHauntReferences>();
            EntityStateMachine controller = references ? references.phaseStateMachine : null;
            CombatSquad bossSquad = references ? references.bossCombatSquad : null;
            if (!references || !controller || !bossSquad)
            {
                return false;
            }

            solutionalHauntReferences = references;
            originalAlloyPhaseStateMachine = controller;
            TrackOriginalAlloyBossSquad(bossSquad);
            controller.enabled = true;
            DestroyLoadoutTeleporter();
            PantheonModule.Log.LogInfo(
                "Pantheon resumed Solus Wing's original arena, tunnel, and boss event.");
            return true;
        }

        /// <summary>
        /// Same pattern as the Solus Wing start, except the state machine lives on the
        /// SolusWebMissionController's own GameObject and the squad is its combatSquad.
        /// </summary>
        private bool StartOriginalSolusHeartEncounter()
        {
            SolusWebMissionController controller = solusWebMissionController
                ? solusWebMissionController : FindObjectOfType<SolusWebMissionController>();
            EntityStateMachine stateMachine = controller
                ? controller.GetComponent<EntityStateMachine>() : null;
            CombatSquad bossSquad = controller ? controller.combatSquad : null;
            if (!controller || !stateMachine || !bossSquad)
            {
                return false;
            }

            solusWebMissionController = controller;
            originalAlloyPhaseStateMachine = stateMachine;
            TrackOriginalAlloyBossSquad(bossSquad);
            stateMachine.enabled = true;
            DestroyLoadoutTeleporter();
            PantheonModule.Log.LogInfo(
                "Pantheon resumed Solus Heart's original arena and multi-phase event.");
            return true;
        }

        /// <summary>
        /// Subscribes once per squad, unhooking a previously tracked squad first, then replays
        /// current members through the handler. That replay picks up bosses the squad already held
        /// before the subscription. Calling it again for the same squad only replays, and
        /// ApplyEncounterEliteAffix then runs again for those members.
        /// </summary>
        private void TrackOriginalAlloyBossSquad(CombatSquad bossSquad)
        {
            if (originalAlloyBossSquad != bossSquad)
            {
                StopTrackingOriginalAlloyBossSquad();
                originalAlloyBossSquad = bossSquad;
                originalAlloyBossSquad.onMemberAddedServer += OnOriginalAlloyBossAdded;
            }

            foreach (CharacterMaster master in originalAlloyBossSquad.readOnlyMembersList.ToArray())
            {
                OnOriginalAlloyBossAdded(master);
            }
        }

        private void StopTrackingOriginalAlloyBossSquad()
        {
            if (originalAlloyBossSquad)
            {
                originalAlloyBossSquad.onMemberAddedServer -= OnOriginalAlloyBossAdded;
            }
            originalAlloyBossSquad = null;
        }

        /// <summary>
        /// Squad callback that registers a boss as an encounter member and applies the encounter
        /// elite affix. Calls outside Fighting, on clients or with a null master are ignored.
        /// </summary>
        private void OnOriginalAlloyBossAdded(CharacterMaster master)
        {
            if (!NetworkServer.active || !master || Phase != PantheonPhase.Fighting)
            {
                return;
            }
            encounterMembers.Add(master);
            ApplyEncounterEliteAffix(master, true);
        }

        /// <summary>
        /// Polled each fixed step during Fighting, and it stops polling once a completion routine
        /// exists so CompleteEncounter starts at most once. Solus Wing completes when the boss has
        /// been observed and the phase machine is in Mission5Death. Solus Heart completes when its
        /// controller reports MissionComplete.
        /// </summary>
        private void UpdateOriginalAlloyEncounter()
        {
            if (completionRoutine != null)
            {
                return;
            }

            PantheonEncounterDefinition encounter = GetEffectiveEncounter();
            if (encounter.UsesOriginalSolusWingEvent)
            {
                if (!solutionalHauntReferences)
                {
                    solutionalHauntReferences = FindObjectOfType<SolutionalHauntReferences>();
                }
                if (solutionalHauntReferences && solutionalHauntReferences.WasBossSpawned())
                {
                    originalSolusWingBossObserved = true;
                }
                if (originalSolusWingBossObserved &&
                    originalAlloyPhaseStateMachine &&
                    originalAlloyPhaseStateMachine.state is Mission5Death)
                {
                    completionRoutine = StartCoroutine(CompleteEncounter());
                }
            }
            else if (encounter.UsesOriginalSolusHeartEvent)
            {
                if (!solusWebMissionController)
                {
                    solusWebMissionController = FindObjectOfType<SolusWebMissionController>();
                }
                if (solusWebMissionController && solusWebMissionController.MissionComplete)
                {
                    completionRoutine = StartCoroutine(CompleteEncounter());
                }
            }
        }

        /// <summary>
        /// Server-only arena preparation. It uses unconsumed SpawnPoints and generates ground-graph
        /// fallback points if none remain. When no center was chosen earlier, the first available
        /// point becomes arenaCenter, for example when PrepareInfiniteTowerSpawnPoints skipped its
        /// fixed layout. It then tries to place the loadout teleporter there.
        /// </summary>
        internal void PrepareStageArena(SceneDirector sceneDirector)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (!SceneInfo.instance)
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not prepare player spawns because SceneInfo is unavailable.");
                return;
            }

            var availableSpawnPoints = SpawnPoint.readOnlyInstancesList
                .Where(point => point && !point.consumed)
                .ToList();
            if (availableSpawnPoints.Count == 0)
            {
                CreateFallbackSpawnPoints();
                availableSpawnPoints = SpawnPoint.readOnlyInstancesList
                    .Where(point => point && !point.consumed)
                    .ToList();
            }

            if (availableSpawnPoints.Count == 0)
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not create a grounded player spawn point.");
                return;
            }

            if (!hasArenaCenter)
            {
                arenaCenter = availableSpawnPoints[0].transform.position;
                hasArenaCenter = true;
            }
            PantheonModule.Log.LogInfo(
                $"Pantheon prepared {availableSpawnPoints.Count} grounded player spawns around {arenaCenter}.");

            TrySpawnPantheonTeleporter(arenaCenter, sceneDirector);
        }

        /// <summary>
        /// Runs once per SceneDirector instance and resets the arena center and teleporter
        /// reference for the new scene. The layout is chosen in priority order: the original
        /// brother arena edge, then Meridian's authored spots, then leaving original spawn
        /// generation untouched, and finally a fixed layout around a safe-ward node near the map
        /// middle.
        /// </summary>
        internal void PrepareInfiniteTowerSpawnPoints(SceneDirector sceneDirector)
        {
            if (!NetworkServer.active || !sceneDirector || !SceneInfo.instance)
            {
                return;
            }

            int sceneId = sceneDirector.GetInstanceID();
            if (preparedSceneId == sceneId)
            {
                return;
            }
            preparedSceneId = sceneId;
            hasArenaCenter = false;
            teleporter = null;

            // Checked before the DirectorCore step because it needs only the ground node graph.
            if (TryPrepareOriginalBrotherSpawnPoints())
            {
                return;
            }

            if (!DirectorCore.instance)
            {
                // Creates a DirectorCore inside the scene director's scene, so it belongs to and
                // unloads with that scene. The occupancy checks below need DirectorCore.instance.
                GameObject directorCoreObject = new GameObject("PantheonSceneDirectorCore");
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                    directorCoreObject, sceneDirector.gameObject.scene);
                DirectorCore sceneDirectorCore = directorCoreObject.AddComponent<DirectorCore>();
                PantheonRunAccess.InitializeDirectorCore(sceneDirectorCore);
                // Both the new component and the static instance are checked after initialization,
                // because the occupancy checks read the static.
                if (!sceneDirectorCore || !DirectorCore.instance)
                {
                    PantheonModule.Log.LogError(
                        "Pantheon could not initialize the Infinite Tower DirectorCore.");
                    return;
                }
            }

            if (TryPrepareOriginalMeridianSpawnPoints())
            {
                return;
            }

            if (UsesOriginalStageSpawnGeneration())
            {
                PantheonModule.Log.LogInfo(
                    "Pantheon is preserving the original event's player spawn generation.");
                return;
            }

            InteractableSpawnCard safeWardCard = PantheonModule.InitialSafeWardSpawnCard;
            if (!safeWardCard)
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not load the Infinite Tower initial safe ward.");
                return;
            }

            NodeGraph graph = SceneInfo.instance.GetNodeGraph(safeWardCard.nodeGraphType);
            if (!graph)
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not find the Infinite Tower safe-ward node graph.");
                return;
            }
            // Converts the card's hull size into its single-bit mask, for example hull size 1
            // gives mask 2.
            HullMask hullMask = (HullMask)(1 << (int)safeWardCard.hullSize);
            var candidates = graph.GetActiveNodesForHullMaskWithFlagConditions(
                hullMask, safeWardCard.requiredFlags, safeWardCard.forbiddenFlags);
            // On failure the out parameter writes Vector3.zero into arenaCenter, but
            // hasArenaCenter stays false from the reset above, so that value is not used for
            // spawning.
            if (!TrySelectFixedArenaCenter(graph, candidates, safeWardCard, out arenaCenter))
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not select an Infinite Tower safe-ward node.");
                return;
            }
            hasArenaCenter = true;
            // Removes every existing spawn point, iterating over a copy of the list, so players
            // appear only at the fixed points created next.
            foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList.ToArray())
            {
                if (point)
                {
                    Destroy(point.gameObject);
                }
            }
            int playerSpawnCount = CreateFixedPlayerSpawnPoints(graph);
            PantheonModule.Log.LogInfo(
                $"Pantheon selected fixed arena center {arenaCenter} and created " +
                $"{playerSpawnCount} fixed player spawn points.");
            // If no node lay within the safe-ward radius, it falls back to a ground-graph layout.
            if (playerSpawnCount == 0)
            {
                CreateFallbackSpawnPoints();
            }
        }

        /// <summary>
        /// Fallback layout on the ground graph using Golem-hull nodes not flagged NoCharacterSpawn.
        /// It passes no occupancy card, so the center is the node nearest the map middle even if
        /// occupied. It overwrites arenaCenter whether or not one was already set, and does nothing
        /// when the graph or candidates are missing.
        /// </summary>
        private void CreateFallbackSpawnPoints()
        {
            NodeGraph graph = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
            if (!graph)
            {
                PantheonModule.Log.LogError(
                    "Pantheon arena has no ground node graph for player spawning.");
                return;
            }

            var candidates = graph.GetActiveNodesForHullMaskWithFlagConditions(
                HullMask.Golem, 0, NodeFlags.NoCharacterSpawn);
            if (candidates.Count == 0)
            {
                return;
            }
            if (!TrySelectFixedArenaCenter(graph, candidates, null, out arenaCenter))
            {
                return;
            }
            hasArenaCenter = true;
            int playerSpawnCount = CreateFixedPlayerSpawnPoints(graph);
            PantheonModule.Log.LogWarning(
                $"Pantheon generated {playerSpawnCount} fallback player spawn points.");
        }

        /// <summary>
        /// Projects a target point as the mean of the candidate positions, replaced by the
        /// approximate map bounds center when the scene has one. It then picks the candidate
        /// nearest that point, skipping occupied nodes when an occupancy card is given. Example:
        /// nodes (0,0,0), (10,0,0) and (0,0,10) average to (3.33,0,3.33), with squared distances
        /// 22.2, 55.6 and 55.6, so the origin wins.
        /// </summary>
        private bool TrySelectFixedArenaCenter(
            NodeGraph graph,
            System.Collections.Generic.List<NodeGraph.NodeIndex> candidates,
            SpawnCard occupancyCard,
            out Vector3 selectedPosition)
        {
            selectedPosition = Vector3.zero;
            if (candidates.Count == 0)
            {
                return false;
            }

            Vector3 projectedCenter = Vector3.zero;
            int candidateCount = 0;
            foreach (NodeGraph.NodeIndex candidate in candidates)
            {
                if (graph.GetNodePosition(candidate, out Vector3 position))
                {
                    projectedCenter += position;
                    candidateCount++;
                }
            }
            if (candidateCount == 0)
            {
                return false;
            }
            projectedCenter /= candidateCount;
            if (SceneInfo.instance && SceneInfo.instance.approximateMapBoundMesh)
            {
                projectedCenter = SceneInfo.instance.approximateMapBoundMesh.bounds.center;
            }

            bool foundCenter = false;
            float bestDistanceSqr = float.PositiveInfinity;
            foreach (NodeGraph.NodeIndex candidate in candidates)
            {
                if (!graph.GetNodePosition(candidate, out Vector3 candidatePosition))
                {
                    continue;
                }
                if (occupancyCard &&
                    !PantheonRunAccess.IsDirectorPositionFree(
                        DirectorCore.instance,
                        graph,
                        candidate,
                        occupancyCard))
                {
                    continue;
                }

                float distanceSqr = (candidatePosition - projectedCenter).sqrMagnitude;
                // Distances within 0.001 squared units count as ties and are settled by
                // IsPositionBefore, so the result does not depend on the order of the candidate
                // list.
                if (!foundCenter ||
                    distanceSqr < bestDistanceSqr - 0.001f ||
                    (Mathf.Abs(distanceSqr - bestDistanceSqr) <= 0.001f &&
                     IsPositionBefore(candidatePosition, selectedPosition)))
                {
                    foundCenter = true;
                    bestDistanceSqr = distanceSqr;
                    selectedPosition = candidatePosition;
                }
            }
            return foundCenter;
        }

        /// <summary>
        /// Gathers human-hull spawnable nodes within the safe-ward radius of arenaCenter and lays
        /// out max(4, maxPlayers) requested spots in a row 12 units toward -z, 3 units apart. Each
        /// spot takes the nearest unused node, and the method stops early when nodes run out.
        /// Example: four spots get lateral offsets -4.5, -1.5, 1.5 and 4.5.
        /// </summary>
        private int CreateFixedPlayerSpawnPoints(NodeGraph graph)
        {
            var candidates = graph.FindNodesInRangeWithFlagConditions(
                arenaCenter,
                0f,
                PantheonModule.InitialSafeWardSpawnRadius,
                HullMask.Human,
                0,
                NodeFlags.NoCharacterSpawn,
                false);
            var selectedNodes = new System.Collections.Generic.HashSet<NodeGraph.NodeIndex>();
            int requestedSpawnCount = Mathf.Max(4, RoR2Application.maxPlayers);
            int createdSpawnCount = 0;
            for (int playerIndex = 0; playerIndex < requestedSpawnCount; playerIndex++)
            {
                float lateralOffset = (playerIndex - (requestedSpawnCount - 1) * 0.5f) * 3f;
                Vector3 requestedSpawn = arenaCenter + Vector3.back * 12f +
                                         Vector3.right * lateralOffset;
                NodeGraph.NodeIndex selectedNode = NodeGraph.NodeIndex.invalid;
                Vector3 selectedPosition = Vector3.zero;
                float bestDistanceSqr = float.PositiveInfinity;
                foreach (NodeGraph.NodeIndex candidate in candidates)
                {
                    if (selectedNodes.Contains(candidate) ||
                        !graph.GetNodePosition(candidate, out Vector3 position))
                    {
                        continue;
                    }
                    float distanceSqr = (position - requestedSpawn).sqrMagnitude;
                    if (selectedNode == NodeGraph.NodeIndex.invalid ||
                        distanceSqr < bestDistanceSqr - 0.001f ||
                        (Mathf.Abs(distanceSqr - bestDistanceSqr) <= 0.001f &&
                         IsPositionBefore(position, selectedPosition)))
                    {
                        selectedNode = candidate;
                        selectedPosition = position;
                        bestDistanceSqr = distanceSqr;
                    }
                }
                if (selectedNode == NodeGraph.NodeIndex.invalid)
                {
                    break;
                }
                selectedNodes.Add(selectedNode);
                Vector3 facing = arenaCenter - selectedPosition;
                // Falls back to identity when the node sits on the center, because LookRotation
                // needs a non-zero direction.
                Quaternion rotation = facing.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(facing, Vector3.up)
                    : Quaternion.identity;
                SpawnPoint.AddSpawnPoint(selectedPosition, rotation);
                createdSpawnCount++;
            }
            return createdSpawnCount;
        }

        /// <summary>
        /// Deterministic tie-break ordering by x, then z, then y, with approximate equality on x
        /// and z. Example: (1,5,2) comes before (1,0,3) because x matches and 2 &lt; 3.
        /// </summary>
        private static bool IsPositionBefore(Vector3 candidate, Vector3 current)
        {
            if (!Mathf.Approximately(candidate.x, current.x))
            {
                return candidate.x < current.x;
            }
            if (!Mathf.Approximately(candidate.z, current.z))
            {
                return candidate.z < current.z;
            }
            return candidate.y < current.y;
        }

        /// <summary>
        /// Returns false, letting later preparation run, when the encounter does not use the
        /// Meridian event or the controller cannot be found. Otherwise it disables the controller's
        /// BoxCollider, replaces all spawn points with the four authored player teleport locations,
        /// and takes the controller's arenaCenter, or the first location, as the center.
        /// </summary>
        private bool TryPrepareOriginalMeridianSpawnPoints()
        {
            if (!UsesOriginalMeridianEvent())
            {
                return false;
            }

            MeridianEventTriggerInteraction controller = FindObjectOfType<MeridianEventTriggerInteraction>();
            if (!controller)
            {
                PantheonModule.Log.LogWarning(
                    "Pantheon could not find Prime Meridian's event controller while preparing spawns.");
                return false;
            }
            meridianEventController = controller;

            var blocker = controller.GetComponent<BoxCollider>();
            if (blocker)
            {
                blocker.enabled = false;
            }

            foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList.ToArray())
            {
                if (point)
                {
                    Destroy(point.gameObject);
                }
            }

            Transform[] locations = new[]
            {
                controller.playerTPLoc1.transform,
                controller.playerTPLoc2.transform,
                controller.playerTPLoc3.transform,
                controller.playerTPLoc4.transform,
            };
            foreach (Transform location in locations)
            {
                SpawnPoint.AddSpawnPoint(location.position, location.rotation);
            }

            arenaCenter = controller.arenaCenter
                ? controller.arenaCenter.position
                : locations[0].position;
            hasArenaCenter = true;
            PantheonModule.Log.LogInfo(
                "Pantheon is using Prime Meridian's original arena spawn locations.");
            return true;
        }

        /// <summary>
        /// Locates the brother phase controller, turns on its ArenaNodes child, and uses the first
        /// explicit phase-one spawn position as the ring center. It disables the phase machine so
        /// the fight waits for BeginEncounter. Players then spawn clustered at an edge node found
        /// 45–75 units from the center, widening to 25–90 units when the narrow band is empty.
        /// </summary>
        private bool TryPrepareOriginalBrotherSpawnPoints()
        {
            if (!UsesOriginalBrotherEvent() ||
                !TryFindOriginalBrotherEncounter(out EntityStateMachine phaseOne,
                                                 out ScriptedCombatEncounter phaseOneEncounter))
            {
                return false;
            }

            ChildLocator locator = phaseOne.GetComponent<ChildLocator>();
            Transform arenaNodes = locator ? locator.FindChild("ArenaNodes") : null;
            if (arenaNodes)
            {
                arenaNodes.gameObject.SetActive(true);
            }

            // The Unity bool conversion in the predicate selects the first spawn entry with a
            // non-null transform.
            Transform referencePosition = phaseOneEncounter.spawns
                .Select(spawn => spawn.explicitSpawnPosition)
                .FirstOrDefault(transform => transform);
            NodeGraph graph = SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground);
            if (!referencePosition || !graph)
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not find Mithrix's arena center or ground node graph.");
                return false;
            }

            originalBrotherStateMachine = phaseOne;
            originalBrotherStateMachine.enabled = false;
            Vector3 ringCenter = referencePosition.position;
            var edgeCandidates = graph.FindNodesInRangeWithFlagConditions(
                ringCenter, 45f, 75f, HullMask.Human, 0, NodeFlags.NoCharacterSpawn, false);
            if (edgeCandidates.Count == 0)
            {
                edgeCandidates = graph.FindNodesInRangeWithFlagConditions(
                    ringCenter, 25f, 90f, HullMask.Human, 0, NodeFlags.NoCharacterSpawn, false);
            }

            // Prefers the edge node nearest a point 60 units toward -z, which lies inside the
            // 45–75 unit band searched first. The comparison is strict, so the first equally near
            // node in list order wins.
            Vector3 entrancePoint = ringCenter + Vector3.back * 60f;
            bool foundEdge = false;
            Vector3 edgeCenter = Vector3.zero;
            float bestEntranceDistanceSqr = float.PositiveInfinity;
            foreach (NodeGraph.NodeIndex candidate in edgeCandidates)
            {
                if (!graph.GetNodePosition(candidate, out Vector3 position))
                {
                    continue;
                }
                float distanceSqr = (position - entrancePoint).sqrMagnitude;
                if (!foundEdge || distanceSqr < bestEntranceDistanceSqr)
                {
                    foundEdge = true;
                    bestEntranceDistanceSqr = distanceSqr;
                    edgeCenter = position;
                }
            }
            if (!foundEdge)
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not select a grounded spawn at Mithrix's arena edge.");
                return false;
            }

            foreach (SpawnPoint point in SpawnPoint.readOnlyInstancesList.ToArray())
            {
                if (point)
                {
                    Destroy(point.gameObject);
                }
            }

            // Spawn the whole team close together at Mithrix's arena edge.
            arenaCenter = edgeCenter;
            hasArenaCenter = true;
            int spawnCount = CreateBrotherArenaEdgeSpawnPoints(graph, edgeCenter, ringCenter);
            if (spawnCount == 0)
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not create player spawns at Mithrix's arena edge.");
                return false;
            }
            PantheonModule.Log.LogInfo(
                $"Pantheon created {spawnCount} player spawns at Mithrix's arena edge {edgeCenter}.");
            return true;
        }

        // Creates a tight cluster of spawns at the given edge node, all facing the arena center.
        private static int CreateBrotherArenaEdgeSpawnPoints(
            NodeGraph graph, Vector3 edgeCenter, Vector3 facingTarget)
        {
            // Searches only 12 units around the edge node. Ties go to the earliest node in the
            // list, because there is no IsPositionBefore step here.
            var nearby = graph.FindNodesInRangeWithFlagConditions(
                edgeCenter, 0f, 12f, HullMask.Human, 0, NodeFlags.NoCharacterSpawn, false);
            var usedNodes = new System.Collections.Generic.HashSet<NodeGraph.NodeIndex>();
            Vector3 towardCenter = facingTarget - edgeCenter;
            towardCenter.y = 0f;
            // Direction is flattened to the horizontal plane, falling back to +z when the center
            // is straight above or below the edge. The tangent is then up × toward, for example
            // toward (0,0,1) gives tangent (1,0,0).
            towardCenter = towardCenter.sqrMagnitude > 0.01f ? towardCenter.normalized : Vector3.forward;
            // Spread along the tangent (perpendicular to the edge-to-center direction).
            Vector3 tangent = Vector3.Cross(Vector3.up, towardCenter);

            int requested = Mathf.Max(4, RoR2Application.maxPlayers);
            int created = 0;
            for (int i = 0; i < requested; i++)
            {
                // Same spacing as the fixed layout: four requested spots sit at -4.5, -1.5, 1.5
                // and 4.5 along the tangent.
                float lateralOffset = (i - (requested - 1) * 0.5f) * 3f;
                Vector3 desired = edgeCenter + tangent * lateralOffset;
                NodeGraph.NodeIndex pick = NodeGraph.NodeIndex.invalid;
                Vector3 pickPosition = Vector3.zero;
                float best = float.PositiveInfinity;
                foreach (NodeGraph.NodeIndex candidate in nearby)
                {
                    if (usedNodes.Contains(candidate) ||
                        !graph.GetNodePosition(candidate, out Vector3 position))
                    {
                        continue;
                    }
                    float distance = (position - desired).sqrMagnitude;
                    if (pick == NodeGraph.NodeIndex.invalid || distance < best)
                    {
                        pick = candidate;
                        pickPosition = position;
                        best = distance;
                    }
                }
                if (pick == NodeGraph.NodeIndex.invalid)
                {
                    break;
                }
                usedNodes.Add(pick);
                Vector3 facing = facingTarget - pickPosition;
                facing.y = 0f;
                Quaternion rotation = facing.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(facing, Vector3.up) : Quaternion.identity;
                SpawnPoint.AddSpawnPoint(pickPosition, rotation);
                created++;
            }
            return created;
        }

        /// <summary>
        /// Guards null Definition and an empty encounter list before reading the effective
        /// encounter.
        /// </summary>
        internal bool IsKingUnboundedEncounter => Definition != null &&
            Encounters.Length > 0 && GetEffectiveEncounter().UsesKingUnbounded;

        private bool UsesOriginalBrotherEvent()
        {
            return GetEffectiveEncounter().UsesOriginalBrotherEvent;
        }

        /// <summary>
        /// True for a phase encounter under the original brother controller while the run is not
        /// yet Fighting, so the encounter can be held back during loading and rest.
        /// </summary>
        internal bool ShouldDeferOriginalBrotherEncounter(ScriptedCombatEncounter encounter)
        {
            return UsesOriginalBrotherEvent() && IsOriginalBrotherPhaseEncounter(encounter) &&
                   Phase != PantheonPhase.Fighting;
        }

        /// <summary>
        /// Server-only and Fighting-only registration of a brother phase squad. In the King
        /// Unbounded encounter, when PhaseCounter reads 4, the phase-one spawn transform is first
        /// handed to KingUnboundedFinalPhase.PrepareSpawn, and a missing transform throws. The
        /// squad is subscribed once, since HashSet.Add returns true only the first time, and its
        /// current members are replayed.
        /// </summary>
        internal void PrepareOriginalBrotherEncounter(ScriptedCombatEncounter encounter)
        {
            if (!NetworkServer.active || Phase != PantheonPhase.Fighting ||
                !UsesOriginalBrotherEvent() || !IsOriginalBrotherPhaseEncounter(encounter))
            {
                return;
            }
            if (IsKingUnboundedEncounter && PhaseCounter.instance && PhaseCounter.instance.phase == 4 &&
                TryFindOriginalBrotherEncounter(out EntityStateMachine _, out ScriptedCombatEncounter phaseOne))
            {
                Transform center = phaseOne.spawns.FirstOrDefault(spawn =>
                    spawn.explicitSpawnPosition).explicitSpawnPosition;
                if (!center)
                {
                    throw new System.InvalidOperationException("King Unbounded arena center is missing.");
                }
                KingUnboundedFinalPhase.PrepareSpawn(encounter, center);
            }
            CombatSquad squad = encounter ? encounter.combatSquad : null;
            if (!squad)
            {
                return;
            }
            if (originalBrotherSquads.Add(squad))
            {
                squad.onMemberAddedServer += OnOriginalBrotherMemberAdded;
            }
            foreach (CharacterMaster master in squad.readOnlyMembersList.ToArray())
            {
                OnOriginalBrotherMemberAdded(master);
            }
        }

        /// <summary>
        /// Registers brother phase members and applies the encounter elite affix, but only while
        /// Fighting on the server in a brother encounter.
        /// </summary>
        private void OnOriginalBrotherMemberAdded(CharacterMaster master)
        {
            if (!NetworkServer.active || !master || Phase != PantheonPhase.Fighting ||
                !UsesOriginalBrotherEvent())
            {
                return;
            }
            encounterMembers.Add(master);
            ApplyEncounterEliteAffix(master, true);
        }

        /// <summary>
        /// Also removes the King Unbounded ghost, because this runs whenever the brother fight's
        /// tracking is torn down.
        /// </summary>
        private void StopTrackingOriginalBrotherSquads()
        {
            ClearKingUnboundedGhost();
            foreach (CombatSquad squad in originalBrotherSquads)
            {
                if (squad)
                {
                    squad.onMemberAddedServer -= OnOriginalBrotherMemberAdded;
                }
            }
            originalBrotherSquads.Clear();
        }

        /// <summary>
        /// Accepts an encounter anywhere under the brother controller's transform.
        /// Transform.IsChildOf also returns true for the transform itself.
        /// </summary>
        private bool IsOriginalBrotherPhaseEncounter(ScriptedCombatEncounter encounter)
        {
            return encounter && TryFindOriginalBrotherEncounter(
                       out EntityStateMachine phaseOne,
                       out ScriptedCombatEncounter _) &&
                   encounter.transform.IsChildOf(phaseOne.transform);
        }

        /// <summary>
        /// Scans every ChildLocator, including inactive objects and assets, since
        /// Resources.FindObjectsOfTypeAll returns both. The controller is recognized by having
        /// Phase1–Phase4 and ArenaNodes children. On success it also caches
        /// originalBrotherStateMachine as a side effect. The scan is broad, which is why
        /// UpdateOriginalBrotherEncounter throttles it.
        /// </summary>
        private bool TryFindOriginalBrotherEncounter(
            out EntityStateMachine phaseStateMachine,
            out ScriptedCombatEncounter phaseOneEncounter)
        {
            phaseStateMachine = null;
            phaseOneEncounter = null;

            UnityEngine.SceneManagement.Scene activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            foreach (ChildLocator locator in Resources.FindObjectsOfTypeAll<ChildLocator>())
            {
                // Keeps only objects in the active scene, which filters out prefab assets and
                // objects in other loaded scenes.
                if (!locator || locator.gameObject.scene != activeScene)
                {
                    continue;
                }

                if (locator.TryFindChild("Phase1", out Transform phaseOne) &&
                    locator.TryFindChild("Phase2", out Transform _) &&
                    locator.TryFindChild("Phase3", out Transform _) &&
                    locator.TryFindChild("Phase4", out Transform _) &&
                    locator.TryFindChild("ArenaNodes", out Transform _))
                {
                    EntityStateMachine controller = locator.GetComponent<EntityStateMachine>();
                    ScriptedCombatEncounter encounter = phaseOne
                        ? phaseOne.GetComponent<ScriptedCombatEncounter>() : null;
                    if (controller && encounter)
                    {
                        phaseStateMachine = controller;
                        phaseOneEncounter = encounter;
                        originalBrotherStateMachine = controller;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Pauses the brother phase machine during loadout selection, and logs an error when the
        /// controller cannot be found.
        /// </summary>
        private void PrepareOriginalBrotherEventForRest()
        {
            if (!UsesOriginalBrotherEvent())
            {
                return;
            }

            if (!TryFindOriginalBrotherEncounter(
                    out EntityStateMachine controller,
                    out ScriptedCombatEncounter _))
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not find Mithrix's original encounter state machine.");
                return;
            }

            originalBrotherStateMachine = controller;
            originalBrotherStateMachine.enabled = false;
            PantheonModule.Log.LogInfo(
                "Pantheon paused Mithrix's original encounter during loadout selection.");
        }

        /// <summary>
        /// Re-enables the cached controller, or one found by a new search, and removes the loadout
        /// teleporter. Returning false sends BeginEncounter back to rest.
        /// </summary>
        private bool StartOriginalBrotherEncounter()
        {
            EntityStateMachine controller = originalBrotherStateMachine;
            if (!controller)
            {
                if (!TryFindOriginalBrotherEncounter(
                        out EntityStateMachine discovered,
                        out ScriptedCombatEncounter _))
                {
                    return false;
                }
                controller = discovered;
            }

            originalBrotherStateMachine = controller;
            originalBrotherStateMachine.enabled = true;
            DestroyLoadoutTeleporter();
            PantheonModule.Log.LogInfo(
                "Pantheon restored Mithrix's original arena trigger and four-phase encounter.");
            return true;
        }

        /// <summary>
        /// Fighting-time poll. While the controller reference is missing it searches at most once
        /// per second of fixed time. It completes the encounter when the phase machine enters
        /// EncounterFinished.
        /// </summary>
        private void UpdateOriginalBrotherEncounter()
        {
            if (!UsesOriginalBrotherEvent() || completionRoutine != null)
            {
                return;
            }

            if (!originalBrotherStateMachine &&
                Time.fixedTime >= nextOriginalBrotherLookup)
            {
                nextOriginalBrotherLookup = Time.fixedTime + 1f;
                if (TryFindOriginalBrotherEncounter(
                        out EntityStateMachine controller,
                        out ScriptedCombatEncounter _))
                {
                    originalBrotherStateMachine = controller;
                }
            }

            if (originalBrotherStateMachine &&
                originalBrotherStateMachine.state is EncounterFinished)
            {
                PantheonModule.Log.LogInfo(
                    "Pantheon received Mithrix's original encounter completion.");
                completionRoutine = StartCoroutine(CompleteEncounter());
            }
        }

        /// <summary>
        /// Sets the Aurelionite elite equipment whatever the game variant. Callers run it before
        /// ApplyEncounterEliteAffix, which replaces the equipment when the variant uses elites and
        /// an elite equipment resolves.
        /// </summary>
        private static void ApplyHalcyoniteGildedAffix(CharacterMaster halcyonite)
        {
            EquipmentDef gildedEquipment = DLC2Content.Equipment.EliteAurelioniteEquipment;
            Inventory inventory = halcyonite ? halcyonite.inventory : null;
            if (!gildedEquipment || !inventory)
            {
                PantheonModule.Log.LogWarning("Pantheon could not apply the Gilded affix to Halcyonite.");
                return;
            }
            inventory.SetEquipmentIndex(gildedEquipment.equipmentIndex);
            halcyonite.GetBody()?.RecalculateStats();
        }

        /// <summary>
        /// Gives an enemy the encounter's elite equipment, unless the variant has no elites or the
        /// caller passes receivesEliteAffix false. The equipment comes from the provider if given,
        /// otherwise from the encounter at CurrentEncounterIndex. A marker component is added,
        /// stats are recalculated, and health and shield are refilled so the raised maximums start
        /// full.
        /// </summary>
        private void ApplyEncounterEliteAffix(
            CharacterMaster master,
            bool receivesEliteAffix,
            System.Func<EquipmentDef> eliteEquipmentProvider = null)
        {
            PantheonEncounterDefinition encounter = Encounters[CurrentEncounterIndex];
            if (!PantheonGameVariantRules.UsesElites(GameVariant) || !receivesEliteAffix)
            {
                return;
            }

            EquipmentDef eliteEquipment =
                eliteEquipmentProvider != null ? eliteEquipmentProvider() :
                encounter.ResolveEliteEquipment();
            if (!eliteEquipment)
            {
                PantheonModule.Log.LogWarning(
                    $"Pantheon encounter {CurrentEncounterIndex + 1} has no available elite equipment.");
                return;
            }

            Inventory inventory = master ? master.inventory : null;
            CharacterBody body = master ? master.GetBody() : null;
            if (!inventory || !body)
            {
                PantheonModule.Log.LogWarning(
                    $"Pantheon could not apply the encounter {CurrentEncounterIndex + 1} elite affix.");
                return;
            }
            if (!body.GetComponent<PantheonEliteStatMarker>())
            {
                body.gameObject.AddComponent<PantheonEliteStatMarker>();
            }
            inventory.SetEquipmentIndex(eliteEquipment.equipmentIndex);
            PantheonModule.Log.LogDebug(
                $"Pantheon applied {eliteEquipment.name} to {body.name} in encounter " +
                $"{CurrentEncounterIndex + 1}.");
            body.RecalculateStats();
            var health = body.healthComponent;
            if (health)
            {
                health.Networkhealth = health.fullHealth;
                health.Networkshield = health.fullShield;
            }
        }

        /// <summary>
        /// Applies only when the effective encounter is the fourth entry of the Void pantheon and
        /// the master is that encounter's boss or one of its minions. In elite variants the boss
        /// gets only the passive buff, which leaves its equipment slot to the encounter elite.
        /// Every other case, including minions, gets the Voidtouched equipment itself. Health and
        /// shield are refilled afterwards.
        /// </summary>
        private void ApplyInnateXiConstructVoidAffix(CharacterMaster master)
        {
            if (GetEffectiveEncounter() !=
                    PantheonModule.GetPantheon(PantheonChallenge.Void).Encounters[3] ||
                !IsXiConstructOrOwnedMinorConstruct(master))
            {
                return;
            }

            EquipmentDef voidEquipment = DLC1Content.Equipment.EliteVoidEquipment;
            Inventory inventory = master ? master.inventory : null;
            CharacterBody body = master ? master.GetBody() : null;
            if (!voidEquipment || !inventory || !body)
            {
                PantheonModule.Log.LogWarning(
                    "Pantheon could not apply Xi Construct's innate Voidtouched affix.");
                return;
            }
            bool isXiConstruct = IsMasterFromSpawnCard(
                master, GetEffectiveEncounter().Boss);
            if (PantheonGameVariantRules.UsesElites(GameVariant) && isXiConstruct)
            {
                BuffDef passiveBuff = voidEquipment.passiveBuffDef;
                if (passiveBuff && !body.HasBuff(passiveBuff))
                {
                    body.AddBuff(passiveBuff);
                }
            }
            else
            {
                inventory.SetEquipmentIndex(voidEquipment.equipmentIndex);
            }
            if (PantheonGameVariantRules.UsesElites(GameVariant) &&
                !body.GetComponent<PantheonEliteStatMarker>())
            {
                body.gameObject.AddComponent<PantheonEliteStatMarker>();
            }
            body.RecalculateStats();
            var health = body.healthComponent;
            if (health)
            {
                health.Networkhealth = health.fullHealth;
                health.Networkshield = health.fullShield;
            }
        }

        /// <summary>
        /// Matches the master itself, or its minion owner, against the encounter boss card by body
        /// prefab.
        /// </summary>
        private bool IsXiConstructOrOwnedMinorConstruct(CharacterMaster master)
        {
            CharacterSpawnCard xiConstruct = GetEffectiveEncounter().Boss;
            if (IsMasterFromSpawnCard(master, xiConstruct))
            {
                return true;
            }

            CharacterMaster owner = master.minionOwnership
                ? master.minionOwnership.ownerMaster
                : null;
            return owner && IsMasterFromSpawnCard(owner, xiConstruct);
        }

        /// <summary>
        /// Compares body prefabs rather than master instances, so any master using the card's body
        /// counts. A null card or a prefab without a CharacterMaster gives false.
        /// </summary>
        private static bool IsMasterFromSpawnCard(
            CharacterMaster master,
            CharacterSpawnCard spawnCard)
        {
            CharacterMaster expected = spawnCard && spawnCard.prefab
                ? spawnCard.prefab.GetComponent<CharacterMaster>()
                : null;
            return master && expected && master.bodyPrefab == expected.bodyPrefab;
        }

        /// <summary>
        /// Skipped for events that keep their own spawn generation. Otherwise it turns off
        /// inherited hazards, disables every CombatDirector, clears SceneDirector credits and
        /// destroys masters whose living body is on the Monster team.
        /// </summary>
        private void SuppressVanillaStageSystems()
        {
            if (UsesOriginalStageSpawnGeneration())
            {
                return;
            }

            SuppressVanillaPantheonHazards();
            foreach (CombatDirector director in FindObjectsOfType<CombatDirector>())
            {
                director.enabled = false;
            }
            foreach (SceneDirector sceneDirector in FindObjectsOfType<SceneDirector>())
            {
                PantheonRunAccess.ClearSceneCredits(sceneDirector);
            }
            foreach (var master in CharacterMaster.readOnlyInstancesList.ToArray())
            {
                var body = master ? master.GetBody() : null;
                if (body && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Monster)
                {
                    NetworkServer.Destroy(master.gameObject);
                }
            }
        }

        /// <summary>
        /// Also called every 0.5 s from FixedUpdate, so fog controllers enabled later get turned
        /// off too. It logs only when one is actually switched off.
        /// </summary>
        private void SuppressVanillaPantheonHazards()
        {
            if (UsesOriginalStageSpawnGeneration())
            {
                return;
            }

            foreach (FogDamageController fogDamage in FindObjectsOfType<FogDamageController>())
            {
                if (fogDamage.enabled)
                {
                    fogDamage.enabled = false;
                    PantheonModule.Log.LogInfo(
                        $"Pantheon disabled inherited fog damage in {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}.");
                }
            }
        }

        /// <summary>
        /// Takes the selection from the launch fields or the lobby UI and resolves the definition.
        /// The practice index is clamped between TrialArchiveStartIndex in practice (0 otherwise)
        /// and the last encounter. Example: start index 2 with six encounters turns a selection of
        /// 0 into 2 and a selection of 9 into 5.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            run = GetComponent<Run>();
            Challenge = hasLaunchSelection ? launchChallenge : PantheonLobbyUI.SelectedPantheon;
            GameVariant = hasLaunchSelection ? launchGameVariant : PantheonLobbyUI.SelectedGameVariant;
            Suppressions = hasLaunchSelection ? launchSuppressions : PantheonLobbyUI.SelectedSuppressions;
            IsPractice = hasLaunchSelection
                ? launchPractice
                : PantheonLobbyUI.Context == PantheonLobbyContext.TrialArchive;
            PracticeEncounterIndex = hasLaunchSelection
                ? launchPracticeEncounterIndex
                : PantheonLobbyUI.SelectedEncounterIndex;
            Definition = PantheonModule.GetPantheon(Challenge);
            PracticeEncounterIndex = Mathf.Clamp(
                PracticeEncounterIndex,
                IsPractice ? Definition.TrialArchiveStartIndex : 0,
                Mathf.Max(0, Encounters.Length - 1));
            CurrentEncounterIndex = IsPractice ? PracticeEncounterIndex : 0;
            PantheonModule.Log.LogInfo(
                $"Pantheon run initialized as {Challenge} with {GameVariant} rules " +
                $"and {Suppressions} suppressions " +
                $"(practice: {IsPractice}, encounter: {PracticeEncounterIndex + 1}, " +
                $"embedded launch selection: {hasLaunchSelection}).");
        }

        /// <summary>
        /// Must run before Awake to take effect, since Awake reads these fields once. Suppression
        /// bits outside SoulSuppression.All are dropped.
        /// </summary>
        internal void ConfigureLaunchSelection(
            PantheonChallenge challenge,
            PantheonGameVariant gameVariant,
            SoulSuppression suppressions,
            bool isPractice = false,
            int encounterIndex = 0)
        {
            hasLaunchSelection = true;
            launchChallenge = challenge;
            launchGameVariant = gameVariant;
            launchSuppressions = suppressions & SoulSuppression.All;
            launchPractice = isPractice;
            launchPracticeEncounterIndex = encounterIndex;
        }

        /// <summary>
        /// Subscribes to static global events. OnDisable removes exactly these handlers, and
        /// several handlers also check that Run.instance is this controller's run.
        /// </summary>
        private void OnEnable()
        {
            Stage.onServerStageBegin += OnServerStageBegin;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            MinionOwnership.onMinionOwnerChangedGlobal += OnMinionOwnerChanged;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathGlobal;
            PantheonLoadoutManager.ServerReadinessChanged += OnReadinessChanged;
        }

        /// <summary>
        /// Server-only run setup. It forces Normal difficulty, disables every artifact and then
        /// re-enables Radiance when the variant calls for it. It pauses the run stopwatch both
        /// through the Run API and through PantheonRunAccess.
        /// </summary>
        private void Start()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            run.selectedDifficulty = DifficultyIndex.Normal;
            if (RunArtifactManager.instance)
            {
                for (int artifactIndex = 0; artifactIndex < ArtifactCatalog.artifactCount; artifactIndex++)
                {
                    ArtifactDef artifact = ArtifactCatalog.GetArtifactDef((ArtifactIndex)artifactIndex);
                    if (artifact)
                    {
                        RunArtifactManager.instance.SetArtifactEnabledServer(artifact, false);
                    }
                }
                if (PantheonGameVariantRules.UsesRadiance(GameVariant) && ArtifactRegistry.Radiance)
                {
                    RunArtifactManager.instance.SetArtifactEnabledServer(ArtifactRegistry.Radiance, true);
                }
            }
            run.SetForcePauseRunStopwatch(true);
            PantheonRunAccess.SetRunStopwatchPaused(run, true);
        }

        /// <summary>
        /// Per-step server work in a fixed order: keep cooldowns frozen while resting, keep
        /// Goldshores beacons free, poll the original event controllers and the stopwatch while
        /// fighting. Levels and hazard suppression are reapplied every 0.5 s.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (Phase == PantheonPhase.Resting)
            {
                PantheonLoadoutManager.MaintainFrozenCooldowns();
            }
            if (UsesOriginalGoldshoresEvent())
            {
                MaintainFreeGoldshoresBeacons();
            }
            if (Phase == PantheonPhase.Fighting)
            {
                CombatStopwatch += Time.fixedDeltaTime;
                UpdateOriginalMeridianEncounter();
                UpdateOriginalAlloyEncounter();
                UpdateOriginalBrotherEncounter();
            }
            if (Time.fixedTime >= nextLevelEnforcement)
            {
                nextLevelEnforcement = Time.fixedTime + 0.5f;
                EnforceLevels();
                SuppressVanillaPantheonHazards();
            }
        }

        /// <summary>
        /// Restores any borrowed PhaseCounter value, unhooks every squad and static event handler,
        /// and clears the per-run cooldown record.
        /// </summary>
        private void OnDisable()
        {
            RestoreParhelionMithrixPhase();
            StopTrackingOriginalGoldshoresBossSquad();
            StopTrackingOriginalAlloyBossSquad();
            foreach (CombatSquad squad in originalVoidRaidSquads)
            {
                if (squad)
                {
                    squad.onMemberAddedServer -= OnOriginalVoidRaidMemberAdded;
                }
            }
            originalVoidRaidSquads.Clear();
            originalVoidRaidBosses.Clear();
            StopTrackingOriginalBrotherSquads();
            PantheonLoadoutManager.ServerReadinessChanged -= OnReadinessChanged;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeathGlobal;
            MinionOwnership.onMinionOwnerChangedGlobal -= OnMinionOwnerChanged;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            Stage.onServerStageBegin -= OnServerStageBegin;
            if (Instance == this)
            {
                Instance = null;
            }
            cooldownInitializedPlayers.Clear();
        }

        internal bool IsPantheonTeleporter(TeleporterInteraction candidate)
        {
            return teleporter && candidate == teleporter;
        }

        /// <summary>
        /// Client-side mirror of the server's selection; it returns immediately on the server.
        /// CurrentEncounterIndex is set to the same clamped index as PracticeEncounterIndex, so on
        /// clients both carry the encounter the server sent.
        /// </summary>
        internal void ApplyNetworkConfiguration(
            PantheonChallenge challenge,
            PantheonGameVariant gameVariant,
            SoulSuppression suppressions,
            bool isPractice,
            int encounterIndex)
        {
            if (NetworkServer.active)
            {
                return;
            }

            Challenge = challenge;
            GameVariant = gameVariant;
            Suppressions = suppressions & SoulSuppression.All;
            Definition = PantheonModule.GetPantheon(challenge);
            IsPractice = isPractice;
            PracticeEncounterIndex = Mathf.Clamp(
                encounterIndex,
                IsPractice ? Definition.TrialArchiveStartIndex : 0,
                Mathf.Max(0, Encounters.Length - 1));
            CurrentEncounterIndex = PracticeEncounterIndex;
        }

        /// <summary>
        /// The activator is not used; any interaction only re-runs the readiness check.
        /// </summary>
        internal void TryBeginEncounter(Interactor activator)
        {
            StartEncounterIfReady();
        }

        /// <summary>
        /// Starts BeginEncounter only on the server, while Resting, with no encounter start in
        /// flight and with every participating player ready. A completion routine still running at
        /// that point is stopped first.
        /// </summary>
        private void StartEncounterIfReady()
        {
            if (!NetworkServer.active || Phase != PantheonPhase.Resting || encounterRoutine != null ||
                !PantheonLoadoutManager.AreAllParticipatingPlayersReady())
            {
                return;
            }

            if (completionRoutine != null)
            {
                StopCoroutine(completionRoutine);
                completionRoutine = null;
            }
            encounterRoutine = StartCoroutine(BeginEncounter());
        }

        /// <summary>
        /// Ignores stages from another run. Otherwise it re-derives the encounter index, marks the
        /// stage Loading, drops every cached scene controller and squad subscription from the
        /// previous scene, and restarts SetupStage.
        /// </summary>
        private void OnServerStageBegin(Stage stage)
        {
            if (!NetworkServer.active || !stage || Run.instance != run)
            {
                return;
            }

            // Practice runs return to the practiced encounter on every stage, while normal runs
            // keep the index CompleteEncounter advanced, clamped into range.
            CurrentEncounterIndex = IsPractice
                ? PracticeEncounterIndex
                : Mathf.Clamp(CurrentEncounterIndex, 0, Encounters.Length - 1);
            SceneDef sceneDef = SceneCatalog.mostRecentSceneDef;
            PantheonModule.Log.LogInfo(
                $"Pantheon encounter {CurrentEncounterIndex + 1} entered scene " +
                (sceneDef ? sceneDef.baseSceneName : "<unknown>") + ".");
            Phase = PantheonPhase.Loading;
            encounterMembers.Clear();
            objectiveBosses.Clear();
            fixedEncounterSpawnPositions.Clear();
            meridianEventController = null;
            voidRaidController = null;
            goldshoresMissionController = null;
            originalGoldshoresEventArmed = false;
            StopTrackingOriginalGoldshoresBossSquad();
            solutionalHauntReferences = null;
            solusWebMissionController = null;
            originalAlloyPhaseStateMachine = null;
            originalSolusWingBossObserved = false;
            StopTrackingOriginalAlloyBossSquad();
            originalBrotherStateMachine = null;
            nextOriginalBrotherLookup = 0f;
            StopTrackingOriginalBrotherSquads();
            if (setupRoutine != null)
            {
                StopCoroutine(setupRoutine);
            }
            setupRoutine = StartCoroutine(SetupStage(stage));
        }

        /// <summary>
        /// Waits 0.75 s, then aborts if the stage or run has changed in the meantime. Vanilla
        /// systems are suppressed and original events paused before players are revived. Phase
        /// becomes Resting before BeginRest and UpdateTeleporterLock, because the lock is derived
        /// from that phase.
        /// </summary>
        private System.Collections.IEnumerator SetupStage(Stage expectedStage)
        {
            yield return new WaitForSeconds(0.75f);
            if (!expectedStage || Stage.instance != expectedStage || Run.instance != run)
            {
                yield break;
            }

            SuppressVanillaStageSystems();
            PrepareOriginalGoldshoresEventForRest();
            PrepareOriginalMeridianEventForRest();
            PrepareOriginalAlloyEventForRest();
            PrepareOriginalBrotherEventForRest();
            EnforceLevels();
            yield return ReviveAndRestorePlayers(expectedStage);
            SpawnPantheonTeleporter(expectedStage);
            Phase = PantheonPhase.Resting;
            PantheonEncounterDefinition encounter = Encounters[CurrentEncounterIndex];
            PantheonLoadoutManager.BeginRest(
                CurrentEncounterIndex,
                GetEffectiveLoadoutBudget(encounter),
                EncounterRules.GreenItemShares,
                EncounterRules.BossItemShares,
                GetRedItemShares(encounter),
                EncounterRules.WhiteItemShares);
            UpdateTeleporterLock();
            setupRoutine = null;
        }

        /// <summary>
        /// Phase is set to Fighting first so the squad and body handlers start accepting members.
        /// The lock update then keeps the teleporter locked. Loadouts are applied, levels enforced
        /// and players refilled, then a 5 s delay follows except for Meridian. Each original-event
        /// encounter hands off to its Start method and returns to rest if that method fails.
        /// </summary>
        private System.Collections.IEnumerator BeginEncounter()
        {
            Phase = PantheonPhase.Fighting;
            UpdateTeleporterLock();
            PantheonLoadoutManager.ApplySelectionsAndCloseRest();
            EnforceLevels();
            RestorePlayers();
            if (!teleporter && Stage.instance)
            {
                SpawnPantheonTeleporter(Stage.instance);
            }

            PantheonEncounterDefinition encounter = Encounters[CurrentEncounterIndex];
            if (!encounter.UsesOriginalMeridianEvent)
            {
                yield return new WaitForSeconds(5f);
            }

            if (encounter.UsesOriginalMeridianEvent)
            {
                if (!StartOriginalMeridianEncounter())
                {
                    ReturnToRestAfterOriginalEventFailure(
                        encounter, "Pantheon could not start the original Prime Meridian boss event.");
                }
                encounterRoutine = null;
                yield break;
            }
            if (encounter.UsesOriginalGoldshoresEvent)
            {
                if (!StartOriginalGoldshoresEncounter())
                {
                    ReturnToRestAfterOriginalEventFailure(
                        encounter, "Pantheon could not start the original Goldshores event.");
                }
                encounterRoutine = null;
                yield break;
            }
            if (encounter.UsesOriginalVoidRaidEvent)
            {
                if (!StartOriginalVoidRaidEncounter())
                {
                    ReturnToRestAfterOriginalEventFailure(
                        encounter, "Pantheon could not start the original three-phase Voidling event.");
                }
                encounterRoutine = null;
                yield break;
            }
            if (encounter.UsesOriginalSolusWingEvent)
            {
                if (!StartOriginalSolusWingEncounter())
                {
                    ReturnToRestAfterOriginalEventFailure(
                        encounter, "Pantheon could not start the original Solus Wing event.");
                }
                encounterRoutine = null;
                yield break;
            }
            if (encounter.UsesOriginalSolusHeartEvent)
            {
                if (!StartOriginalSolusHeartEncounter())
                {
                    ReturnToRestAfterOriginalEventFailure(
                        encounter, "Pantheon could not start the original Solus Heart event.");
                }
                encounterRoutine = null;
                yield break;
            }
            if (encounter.UsesOriginalBrotherEvent)
            {
                if (!StartOriginalBrotherEncounter())
                {
                    ReturnToRestAfterOriginalEventFailure(
                        encounter, "Pantheon could not arm the original Mithrix encounter.");
                }
                encounterRoutine = null;
                yield break;
            }

            // The boss spawns relative to the teleporter only when the encounter asks for it and a
            // teleporter exists; otherwise relative to arenaCenter.
            Vector3 bossSpawnCenter = encounter.BossSpawnsNearTeleporter && teleporter
                ? teleporter.transform.position
                : arenaCenter;
            CharacterMaster primaryBoss = null;
            int spawnAttempts = 0;
            // Retries the same fixed position every 0.5 s while still Fighting and a stage exists.
            // Warnings are logged on attempt 1 and every tenth attempt, for example 1, 10 and 20.
            while (!primaryBoss && Phase == PantheonPhase.Fighting && Stage.instance)
            {
                primaryBoss = SpawnCharacter(
                    encounter.Boss,
                    true,
                    0f,
                    encounter.BossSpawnDistance,
                    bossSpawnCenter,
                    true);
                if (primaryBoss)
                {
                    break;
                }
                spawnAttempts++;
                if (spawnAttempts == 1 || spawnAttempts % 10 == 0)
                {
                    PantheonModule.Log.LogWarning(
                        $"Pantheon encounter {CurrentEncounterIndex + 1} could not spawn its boss " +
                        $"at the fixed position on attempt {spawnAttempts}; retrying the same position.");
                }
                yield return new WaitForSeconds(0.5f);
            }
            if (!primaryBoss)
            {
                encounterRoutine = null;
                yield break;
            }

            // Order matters: the gilded equipment goes on before the encounter elite, which may
            // replace it, and the Xi Construct check runs last. The boss is then made an
            // objective, added to the teleporter boss group, and the escorts follow.
            if (encounter.GildedBoss)
            {
                ApplyHalcyoniteGildedAffix(primaryBoss);
            }
            ApplyEncounterEliteAffix(primaryBoss, true);
            ApplyInnateXiConstructVoidAffix(primaryBoss);
            objectiveBosses.Add(primaryBoss);
            AttachBossToTeleporter(primaryBoss);
            SpawnEscorts(encounter);
            encounterRoutine = null;
        }

        /// <summary>
        /// Name and subtitle changes run on every peer. Everything after the NetworkServer.active
        /// check is server-only: it attaches the Rain Meridian controllers, sets team levels for
        /// players and enemies, and during original-event fights registers enemies as encounter
        /// members with the elite affix.
        /// </summary>
        private void OnBodyStart(CharacterBody body)
        {
            if (!body || Run.instance != run)
            {
                return;
            }

            if (Definition != null && Encounters.Length > 0)
            {
                GetEffectiveEncounter().ApplyBossSubtitle(body);
            }
            if (IsRainMeridianEncounter && PantheonModule.IsFalseSonBossThirdPhaseBody(body))
            {
                body.baseNameToken = "RESONATORS_PANTHEON_NEW_SON_NAME";
                body.subtitleNameToken = "RESONATORS_PANTHEON_CONCORDANT_HEIR_SUBTITLE";
            }
            else if (IsRainMeridianEncounter && PantheonModule.IsFalseSonBossSecondPhaseBody(body))
            {
                body.baseNameToken = "RESONATORS_PANTHEON_CONVERGING_FALSE_SON_NAME";
                body.subtitleNameToken = "RESONATORS_PANTHEON_CONVERGING_HEIR_SUBTITLE";
            }

            if (!NetworkServer.active)
            {
                return;
            }

            if (IsRainMeridianEncounter && PantheonModule.IsFalseSonBossFirstPhaseBody(body) &&
                !body.GetComponent<ParhelionPizzaController>())
            {
                body.gameObject.AddComponent<ParhelionPizzaController>();
                PantheonModule.Log.LogInfo("[Parhelion test] Attached the phase-one pizza controller.");
            }
            if (IsRainMeridianEncounter && PantheonModule.IsFalseSonBossThirdPhaseBody(body) &&
                !body.GetComponent<ParhelionPhaseThreeController>())
            {
                body.gameObject.AddComponent<ParhelionPhaseThreeController>();
            }

            if (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player)
            {
                TeamManager.instance?.SetTeamLevel(TeamIndex.Player, PlayerLevel);
                body.RecalculateStats();
                return;
            }

            if (!body.teamComponent)
            {
                return;
            }

            // Void-team bodies count as enemies only when ForegoneConclusionRules accepts them,
            // based on the captured-monster marker buff, whether the void raid event is in use,
            // and the body name.
            bool isPantheonEnemy = body.teamComponent.teamIndex == TeamIndex.Monster ||
                                   (body.teamComponent.teamIndex == TeamIndex.Void &&
                                    ForegoneConclusionRules.IsPantheonVoidEnemy(
                                        body.HasBuff(ForegoneConclusionCapturedMonster.MarkerBuff),
                                        UsesOriginalVoidRaidEvent(),
                                        body.name));
            if (!isPantheonEnemy)
            {
                return;
            }

            TeamManager.instance?.SetTeamLevel(TeamIndex.Monster, (uint)CurrentMonsterLevel);
            body.RecalculateStats();
            if (Phase == PantheonPhase.Fighting &&
                (UsesOriginalMeridianEvent() || UsesOriginalVoidRaidEvent() || UsesOriginalBrotherEvent()))
            {
                CharacterMaster master = body.master;
                if (master)
                {
                    encounterMembers.Add(master);
                    PantheonEncounterDefinition encounter = Encounters[CurrentEncounterIndex];
                    // In Rain Meridian, only False Son boss bodies get the affix. Otherwise all
                    // members get it unless EliteAffixBossOnly is set, in which case only the
                    // encounter boss card or recorded void raid bosses qualify.
                    bool receivesEliteAffix = IsRainMeridianEncounter
                        ? PantheonModule.IsFalseSonBossBody(body)
                        : !encounter.EliteAffixBossOnly ||
                          IsMasterFromSpawnCard(master, encounter.Boss) ||
                          originalVoidRaidBosses.Contains(master);
                    ApplyEncounterEliteAffix(master, receivesEliteAffix);
                }
            }
            if (Phase == PantheonPhase.Fighting && body.master)
            {
                ApplyInnateXiConstructVoidAffix(body.master);
            }
        }

        /// <summary>
        /// The victim is removed first so it is not counted among the survivors. Example: with
        /// objective bosses A and B, A's death returns while B lives, and B's death starts
        /// completion. For Goldshores the event is disarmed and its state machine stopped before
        /// completing.
        /// </summary>
        private void OnCharacterDeathGlobal(DamageReport damageReport)
        {
            if (!NetworkServer.active || Phase != PantheonPhase.Fighting || completionRoutine != null)
            {
                return;
            }

            CharacterMaster victim = damageReport.victimMaster;
            if (!victim || !objectiveBosses.Remove(victim))
            {
                return;
            }
            if (objectiveBosses.Any(boss =>
                    boss && boss.GetBody() && boss.GetBody().healthComponent.alive))
            {
                return;
            }

            if (UsesOriginalGoldshoresEvent())
            {
                originalGoldshoresEventArmed = false;
                if (goldshoresMissionController && goldshoresMissionController.entityStateMachine)
                {
                    goldshoresMissionController.entityStateMachine.enabled = false;
                }
            }
            completionRoutine = StartCoroutine(CompleteEncounter());
        }

        /// <summary>
        /// Re-runs the Xi Construct check when ownership changes, so a minion that gains its owner
        /// after its body started still gets the Voidtouched affix.
        /// </summary>
        private void OnMinionOwnerChanged(MinionOwnership ownership)
        {
            if (!NetworkServer.active || Phase != PantheonPhase.Fighting || !ownership ||
                Run.instance != run)
            {
                return;
            }

            CharacterMaster master = ownership.GetComponent<CharacterMaster>();
            if (master && master.GetBody())
            {
                ApplyInnateXiConstructVoidAffix(master);
            }
        }

        /// <summary>
        /// Marks Transitioning, waits 1.5 s, then kills the remaining encounter members. A practice
        /// run or the last encounter ends the run with the trial or full victory ending, and only
        /// non-practice wins are recorded. Otherwise it advances: finishing index 2 loads
        /// Encounters[3].Scene and syncs stageClearCount to 3.
        /// </summary>
        private System.Collections.IEnumerator CompleteEncounter()
        {
            Phase = PantheonPhase.Transitioning;
            PantheonLoadoutManager.BroadcastPhase();
            yield return new WaitForSeconds(1.5f);
            ClearEncounterMembers();

            if (IsPractice || CurrentEncounterIndex >= Encounters.Length - 1)
            {
                Phase = PantheonPhase.Complete;
                PantheonLoadoutManager.BroadcastPhase();
                if (!IsPractice)
                {
                    PantheonCompletionRecords.MarkCurrentSurvivorCompleted(Challenge, GameVariant, Suppressions);
                }
                run.BeginGameOver(IsPractice
                    ? PantheonModule.GetTrialVictoryEnding()
                    : PantheonModule.GetVictoryEnding());
                completionRoutine = null;
                yield break;
            }

            int nextEncounterIndex = CurrentEncounterIndex + 1;
            SceneDef nextScene = Encounters[nextEncounterIndex].Scene;
            CurrentEncounterIndex = nextEncounterIndex;
            run.AdvanceStage(nextScene);
            if (run.stageClearCount != nextEncounterIndex)
            {
                run.NetworkstageClearCount = nextEncounterIndex;
            }
            completionRoutine = null;
        }

        /// <summary>
        /// Events that keep the scene's own spawning and enemies. Meridian and the brother event
        /// are absent because they lay out their own player spawns above.
        /// </summary>
        internal bool UsesOriginalStageSpawnGeneration()
        {
            PantheonEncounterDefinition encounter = GetEffectiveEncounter();
            return encounter.UsesOriginalGoldshoresEvent ||
                   encounter.UsesOriginalVoidRaidEvent ||
                   encounter.UsesOriginalSolusWingEvent ||
                   encounter.UsesOriginalSolusHeartEvent;
        }

        /// <summary>
        /// Practice uses the practiced encounter, otherwise the current one, clamped into range.
        /// </summary>
        private PantheonEncounterDefinition GetEffectiveEncounter()
        {
            int encounterIndex = Mathf.Clamp(
                IsPractice ? PracticeEncounterIndex : CurrentEncounterIndex,
                0,
                Encounters.Length - 1);
            return Encounters[encounterIndex];
        }

        /// <summary>
        /// Re-opens the rest with the same budget and item shares SetupStage uses, so players can
        /// ready up and try the encounter again. The caller clears encounterRoutine afterwards.
        /// </summary>
        private void ReturnToRestAfterOriginalEventFailure(
            PantheonEncounterDefinition encounter,
            string message)
        {
            PantheonModule.Log.LogError(message);
            Phase = PantheonPhase.Resting;
            PantheonLoadoutManager.BeginRest(
                CurrentEncounterIndex,
                GetEffectiveLoadoutBudget(encounter),
                EncounterRules.GreenItemShares,
                EncounterRules.BossItemShares,
                GetRedItemShares(encounter),
                EncounterRules.WhiteItemShares);
            UpdateTeleporterLock();
        }

        /// <summary>
        /// Budget after the selected suppressions are applied by PantheonSuppressionRules.
        /// </summary>
        private int GetEffectiveLoadoutBudget(PantheonEncounterDefinition encounter)
        {
            return PantheonSuppressionRules.GetEffectiveLoadoutBudget(
                encounter.LoadoutBudget, Suppressions);
        }

        /// <summary>
        /// Red shares are the rule base plus the encounter's extra shares.
        /// </summary>
        private int GetRedItemShares(PantheonEncounterDefinition encounter)
        {
            return EncounterRules.RedItemShares + encounter.ExtraRedItemShares;
        }

        private void DestroyLoadoutTeleporter()
        {
            if (!teleporter)
            {
                return;
            }
            NetworkServer.Destroy(teleporter.gameObject);
            teleporter = null;
        }

        /// <summary>
        /// Kills living members with an armor-bypassing suicide, then drops every tracked member,
        /// boss, squad subscription and controller reference. It finally restores any PhaseCounter
        /// changed for Rain Meridian.
        /// </summary>
        private void ClearEncounterMembers()
        {
            foreach (var master in encounterMembers.ToArray())
            {
                if (!master)
                {
                    continue;
                }
                var body = master.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    body.healthComponent.Suicide(null, null, DamageType.BypassArmor);
                }
            }
            encounterMembers.Clear();
            objectiveBosses.Clear();
            StopTrackingOriginalGoldshoresBossSquad();
            meridianEventController = null;
            voidRaidController = null;
            goldshoresMissionController = null;
            originalGoldshoresEventArmed = false;
            StopTrackingOriginalBrotherSquads();
            originalBrotherStateMachine = null;
            parhelionMithrixGhost = null;
            parhelionPhaseTwoStarted = false;
            RestoreParhelionMithrixPhase();
        }

        /// <summary>
        /// Only meaningful during rest: it refreshes the lock and starts the fight once everyone is
        /// ready.
        /// </summary>
        private void OnReadinessChanged()
        {
            if (NetworkServer.active && Phase == PantheonPhase.Resting)
            {
                UpdateTeleporterLock();
                StartEncounterIfReady();
            }
        }

        /// <summary>
        /// Unlocked only while Resting with all participating players ready. The phase is broadcast
        /// even when there is no teleporter.
        /// </summary>
        private void UpdateTeleporterLock()
        {
            if (teleporter)
            {
                bool allReady = Phase == PantheonPhase.Resting &&
                                PantheonLoadoutManager.AreAllParticipatingPlayersReady();
                teleporter.Network_locked = !allReady;
            }
            PantheonLoadoutManager.BroadcastPhase();
        }

        private bool UsesOriginalGoldshoresEvent()
        {
            return GetEffectiveEncounter().UsesOriginalGoldshoresEvent;
        }

        /// <summary>
        /// Registers Aurelionite's squad only while the Goldshores event is armed during Fighting.
        /// </summary>
        internal void PrepareOriginalGoldshoresEncounter(ScriptedCombatEncounter encounter)
        {
            if (!NetworkServer.active || Phase != PantheonPhase.Fighting ||
                !originalGoldshoresEventArmed || !UsesOriginalGoldshoresEvent() || !encounter)
            {
                return;
            }

            CombatSquad squad = encounter.combatSquad;
            if (!squad)
            {
                return;
            }

            TrackOriginalGoldshoresBossSquad(squad);
        }

        /// <summary>
        /// Subscribes once per squad, unhooking any previous one first, and replays members already
        /// present.
        /// </summary>
        private void TrackOriginalGoldshoresBossSquad(CombatSquad bossSquad)
        {
            if (originalGoldshoresBossSquad != bossSquad)
            {
                StopTrackingOriginalGoldshoresBossSquad();
                originalGoldshoresBossSquad = bossSquad;
                originalGoldshoresBossSquad.onMemberAddedServer += OnOriginalGoldshoresBossAdded;
            }

            foreach (CharacterMaster master in originalGoldshoresBossSquad.readOnlyMembersList.ToArray())
            {
                OnOriginalGoldshoresBossAdded(master);
            }
        }

        private void StopTrackingOriginalGoldshoresBossSquad()
        {
            if (originalGoldshoresBossSquad)
            {
                originalGoldshoresBossSquad.onMemberAddedServer -= OnOriginalGoldshoresBossAdded;
            }
            originalGoldshoresBossSquad = null;
        }

        /// <summary>
        /// Aurelionite becomes an objective boss, so its death completes the encounter through
        /// OnCharacterDeathGlobal. The monster level is set before stats are recalculated so the
        /// boss uses the encounter level.
        /// </summary>
        private void OnOriginalGoldshoresBossAdded(CharacterMaster master)
        {
            if (!NetworkServer.active || !master || Phase != PantheonPhase.Fighting ||
                !originalGoldshoresEventArmed)
            {
                return;
            }

            encounterMembers.Add(master);
            objectiveBosses.Add(master);
            TeamManager.instance?.SetTeamLevel(TeamIndex.Monster, (uint)CurrentMonsterLevel);
            master.GetBody()?.RecalculateStats();
            ApplyEncounterEliteAffix(master, true);
            PantheonModule.Log.LogInfo(
                "Pantheon registered Aurelionite from Goldshores' original boss encounter.");
        }

        /// <summary>
        /// Removes every chest, finds the mission controller, disables its state machine and
        /// disarms the event. The beacon pass then keeps the beacons unavailable during rest.
        /// </summary>
        private void PrepareOriginalGoldshoresEventForRest()
        {
            if (!UsesOriginalGoldshoresEvent())
            {
                return;
            }

            RemoveGoldshoresChests();
            goldshoresMissionController = GoldshoresMissionController.instance
                ? GoldshoresMissionController.instance
                : FindObjectOfType<GoldshoresMissionController>();
            EntityStateMachine controller = goldshoresMissionController
                ? goldshoresMissionController.entityStateMachine : null;
            if (!goldshoresMissionController || !controller)
            {
                PantheonModule.Log.LogError(
                    "Pantheon could not find the original Goldshores mission controller.");
                return;
            }
            controller.enabled = false;
            originalGoldshoresEventArmed = false;
            MaintainFreeGoldshoresBeacons();
            PantheonModule.Log.LogInfo(
                "Pantheon paused Goldshores' original beacon mission during loadout selection.");
        }

        /// <summary>
        /// Destroys every ChestBehavior in the scene, whatever its type, and logs the count.
        /// </summary>
        private static void RemoveGoldshoresChests()
        {
            int removedCount = 0;
            foreach (ChestBehavior chest in FindObjectsOfType<ChestBehavior>())
            {
                if (chest)
                {
                    NetworkServer.Destroy(chest.gameObject);
                    removedCount++;
                }
            }

            if (removedCount > 0)
            {
                PantheonModule.Log.LogInfo(
                    $"Pantheon removed {removedCount} inherited Goldshores chest(s).");
            }
        }

        /// <summary>
        /// Arms the event before the beacon pass so beacons can become usable, then re-enables the
        /// mission state machine and removes the loadout teleporter.
        /// </summary>
        private bool StartOriginalGoldshoresEncounter()
        {
            GoldshoresMissionController controller = goldshoresMissionController
                ? goldshoresMissionController
                : GoldshoresMissionController.instance;
            EntityStateMachine stateMachine = controller
                ? controller.entityStateMachine
                : null;
            if (!controller || !stateMachine)
            {
                return false;
            }

            goldshoresMissionController = controller;
            originalGoldshoresEventArmed = true;
            MaintainFreeGoldshoresBeacons();
            stateMachine.enabled = true;
            DestroyLoadoutTeleporter();
            PantheonModule.Log.LogInfo(
                "Pantheon resumed Goldshores' original free-beacon Aurelionite event.");
            return true;
        }

        /// <summary>
        /// Every beacon purchase is forced to zero cost with no difficulty scaling. A purchase is
        /// available only while the event is armed and that beacon's state machine is in
        /// GoldBeacon.NotReady, and SetAvailable is called only when the value actually changes.
        /// </summary>
        private void MaintainFreeGoldshoresBeacons()
        {
            if (!NetworkServer.active || !goldshoresMissionController)
            {
                return;
            }

            foreach (var spawnedObject in goldshoresMissionController.beaconInstanceList)
            {
                if (!spawnedObject)
                {
                    continue;
                }
                EntityStateMachine beaconMachine = spawnedObject.GetComponent<EntityStateMachine>();
                bool beaconReadyForUse = beaconMachine &&
                    beaconMachine.state is EntityStates.Interactables.GoldBeacon.NotReady;
                PurchaseInteraction[] interactions = spawnedObject
                    .GetComponentsInChildren<PurchaseInteraction>(true);
                foreach (PurchaseInteraction interaction in interactions)
                {
                    interaction.automaticallyScaleCostWithDifficulty = false;
                    interaction.solitudeCost = 0;
                    if (interaction.Networkcost != 0)
                    {
                        interaction.Networkcost = 0;
                    }
                    bool shouldBeAvailable = originalGoldshoresEventArmed &&
                        beaconReadyForUse;
                    if (interaction.available != shouldBeAvailable)
                    {
                        interaction.SetAvailable(shouldBeAvailable);
                    }
                }
            }
        }

        /// <summary>
        /// Forces the Lunar elite equipment on King Unbounded boss bodies in elite variants. Phase
        /// 2 and bodies carrying the Ghost item are excluded.
        /// </summary>
        internal void ApplyKingUnboundedBodyElite(CharacterBody body)
        {
            if (!NetworkServer.active || !IsKingUnboundedEncounter || Phase != PantheonPhase.Fighting ||
                !PantheonGameVariantRules.UsesElites(GameVariant) || !PhaseCounter.instance ||
                PhaseCounter.instance.phase == 2 || !KingUnboundedModule.IsUnboundedBoss(body) || !body.master ||
                body.inventory && body.inventory.GetItemCountEffective(RoR2Content.Items.Ghost) > 0)
            {
                return;
            }
            ApplyEncounterEliteAffix(body.master, true, () => RoR2Content.Equipment.AffixLunar);
        }

        /// <summary>
        /// Spawns at most once per fight, since the flag is set before any failure, and only when
        /// PhaseCounter reads 2. The ghost uses the encounter boss card, placed 12 units toward -z
        /// of Mithrix's spawn (180° maps forward to -z). Health decay is removed and the Ghost item
        /// given.
        /// </summary>
        internal void SpawnKingUnboundedGhost()
        {
            if (!NetworkServer.active || !IsKingUnboundedEncounter || Phase != PantheonPhase.Fighting ||
                kingUnboundedGhostSpawned || !PhaseCounter.instance || PhaseCounter.instance.phase != 2)
            {
                return;
            }
            kingUnboundedGhostSpawned = true;
            if (!TryFindOriginalBrotherEncounter(out EntityStateMachine _, out ScriptedCombatEncounter phaseOne))
            {
                PantheonModule.Log.LogError("King Unbounded P2 could not locate the arena for its ghost.");
                return;
            }
            Transform spawnPosition = phaseOne.spawns
                .Select(entry => entry.explicitSpawnPosition)
                .FirstOrDefault(position => position);
            if (!spawnPosition)
            {
                PantheonModule.Log.LogError("King Unbounded P2 could not find Mithrix's spawn position.");
                return;
            }
            kingUnboundedGhost = SpawnCharacter(
                GetEffectiveEncounter().Boss, false, 180f, 12f, spawnPosition.position);
            if (!kingUnboundedGhost || !kingUnboundedGhost.inventory)
            {
                PantheonModule.Log.LogError("King Unbounded P2 failed to spawn its Mithrix ghost.");
                return;
            }
            MithrixGhostSkills.RemovePizzaHealthGate(kingUnboundedGhost);
            Inventory inventory = kingUnboundedGhost.inventory;
            inventory.ResetItemPermanent(RoR2Content.Items.HealthDecay.itemIndex);
            inventory.GiveItemPermanent(RoR2Content.Items.Ghost);
            kingUnboundedGhost.GetBody()?.RecalculateStats();
            PantheonModule.Log.LogInfo(
                "King Unbounded P2 ghost spawned: native phase-three attacks, no innate attack-speed/cooldown bonus, excluded from the lunar enemy squad.");
        }

        /// <summary>
        /// Resetting the flag lets a later phase 2 in the same run spawn a new ghost.
        /// </summary>
        internal void ClearKingUnboundedGhost()
        {
            if (NetworkServer.active && kingUnboundedGhost)
            {
                encounterMembers.Remove(kingUnboundedGhost);
                MithrixGhostSkills.DestroyWithBody(kingUnboundedGhost);
                PantheonModule.Log.LogInfo("King Unbounded removed its phase-two Mithrix ghost.");
            }
            kingUnboundedGhost = null;
            kingUnboundedGhostSpawned = false;
        }

        /// <summary>
        /// True only when the effective encounter uses the New Son and also the original Meridian
        /// event.
        /// </summary>
        internal bool IsRainMeridianEncounter
        {
            get
            {
                return Definition != null && Encounters.Length > 0 &&
                       GetEffectiveEncounter().UsesNewSon && UsesOriginalMeridianEvent();
            }
        }

        /// <summary>
        /// Short-circuits on an empty list before indexing, so it returns false instead of
        /// throwing.
        /// </summary>
        private bool UsesOriginalMeridianEvent()
        {
            int encounterIndex = Mathf.Clamp(
                IsPractice ? PracticeEncounterIndex : CurrentEncounterIndex,
                0,
                Encounters.Length - 1);
            return Encounters.Length > 0 &&
                   Encounters[encounterIndex].UsesOriginalMeridianEvent;
        }

        /// <summary>
        /// Only the BoxCollider is disabled here. The Meridian controller itself is not paused and
        /// is started explicitly later.
        /// </summary>
        private void PrepareOriginalMeridianEventForRest()
        {
            if (!UsesOriginalMeridianEvent())
            {
                return;
            }

            meridianEventController = FindObjectOfType<MeridianEventTriggerInteraction>();
            var blocker = meridianEventController
                ? meridianEventController.GetComponent<BoxCollider>()
                : null;
            if (blocker)
            {
                blocker.enabled = false;
            }
        }

        /// <summary>
        /// Starting is delegated to PantheonRunAccess. Its failure, or a missing controller,
        /// returns false so BeginEncounter goes back to rest.
        /// </summary>
        private bool StartOriginalMeridianEncounter()
        {
            MeridianEventTriggerInteraction controller = meridianEventController
                ? meridianEventController
                : FindObjectOfType<MeridianEventTriggerInteraction>();
            if (!controller || !PantheonRunAccess.StartMeridianEvent(controller))
            {
                return false;
            }
            meridianEventController = controller;
            if (teleporter)
            {
                NetworkServer.Destroy(teleporter.gameObject);
                teleporter = null;
            }
            PantheonModule.Log.LogInfo(
                "Pantheon handed the final Storm encounter to Prime Meridian's original controller.");
            return true;
        }

        /// <summary>
        /// Re-finds the controller if it was lost and handles phase-two ghost cleanup before
        /// testing for completion. Any event state ordered at or after FinalPhaseCompleted finishes
        /// the encounter.
        /// </summary>
        private void UpdateOriginalMeridianEncounter()
        {
            if (!UsesOriginalMeridianEvent() || completionRoutine != null)
            {
                return;
            }

            if (!meridianEventController)
            {
                meridianEventController = FindObjectOfType<MeridianEventTriggerInteraction>();
            }
            UpdateParhelionPhaseTwo();
            if (meridianEventController &&
                meridianEventController.meridianEventState >=
                    MeridianEventState.FinalPhaseCompleted)
            {
                completionRoutine = StartCoroutine(CompleteEncounter());
            }
        }

        /// <summary>
        /// False means this encounter does not apply. True means the call was handled, including
        /// client calls, repeated calls and asset or spawn failures. The first server call sets the
        /// phase counter to 3, then spawns the ghost card 18 units toward -z of the arena center.
        /// </summary>
        internal bool BeginParhelionPhaseTwo(MeridianEventTriggerInteraction eventController)
        {
            if (!IsRainMeridianEncounter || Phase != PantheonPhase.Fighting ||
                !UsesOriginalMeridianEvent())
            {
                return false;
            }

            meridianEventController = eventController;
            if (!NetworkServer.active || parhelionPhaseTwoStarted)
            {
                return true;
            }

            parhelionPhaseTwoStarted = true;
            ConfigureParhelionMithrixPhase();
            CharacterSpawnCard mithrixGhostCard = PantheonModule.ParhelionMithrixSpawnCard;
            Transform arenaCenter = eventController.arenaCenter;
            if (!mithrixGhostCard || !arenaCenter)
            {
                PantheonModule.Log.LogError(
                    "Parhelion phase two could not spawn its Mithrix ghost because required assets were missing.");
                return true;
            }
            parhelionMithrixGhost = SpawnCharacter(
                mithrixGhostCard,
                false,
                180f,
                18f,
                arenaCenter.position);
            if (!parhelionMithrixGhost || !parhelionMithrixGhost.inventory)
            {
                PantheonModule.Log.LogError(
                    "Parhelion phase two failed to spawn its Mithrix ghost at the configured arena position.");
                parhelionMithrixGhost = null;
                return true;
            }
            MithrixGhostSkills.RemovePizzaHealthGate(parhelionMithrixGhost);
            Inventory inventory = parhelionMithrixGhost.inventory;
            // The speech module is told about the ghost before its items are changed.
            NewSonSpeechModule.GhostSpawned(eventController, parhelionMithrixGhost);
            inventory.ResetItemPermanent(RoR2Content.Items.HealthDecay.itemIndex);
            inventory.GiveItemPermanent(RoR2Content.Items.Ghost);
            parhelionMithrixGhost.GetBody()?.RecalculateStats();
            PantheonModule.Log.LogInfo(
                "Parhelion phase two added its Mithrix ghost alongside the native Stone Golem director.");
            return true;
        }

        /// <summary>
        /// Borrows an existing PhaseCounter, saving its phase before setting it to 3, or creates a
        /// new counter object when none exists.
        /// </summary>
        private void ConfigureParhelionMithrixPhase()
        {
            if (PhaseCounter.instance)
            {
                borrowedParhelionPhaseCounter = PhaseCounter.instance;
                borrowedParhelionPhase = borrowedParhelionPhaseCounter.phase;
                borrowedParhelionPhaseCounter.phase = 3;
                return;
            }

            parhelionPhaseCounterObject = new GameObject("ParhelionMithrixPhaseCounter");
            PhaseCounter counter = parhelionPhaseCounterObject.AddComponent<PhaseCounter>();
            counter.phase = 3;
        }

        /// <summary>
        /// Safe to call repeatedly: it restores a borrowed value, destroys a created counter, and
        /// clears both references.
        /// </summary>
        private void RestoreParhelionMithrixPhase()
        {
            if (borrowedParhelionPhaseCounter)
            {
                borrowedParhelionPhaseCounter.phase = borrowedParhelionPhase;
            }
            borrowedParhelionPhaseCounter = null;
            if (parhelionPhaseCounterObject)
            {
                Destroy(parhelionPhaseCounterObject);
            }
            parhelionPhaseCounterObject = null;
        }

        /// <summary>
        /// Only during Meridian's SecondPhase with a living ghost. It does nothing when the ghost's
        /// Body state machine is already in the entering, holding or exiting sky leap states, so
        /// the leap is not restarted.
        /// </summary>
        internal void TriggerParhelionMithrixLeap()
        {
            if (!NetworkServer.active || !IsRainMeridianEncounter ||
                Phase != PantheonPhase.Fighting || !meridianEventController ||
                meridianEventController.meridianEventState != MeridianEventState.SecondPhase ||
                !parhelionMithrixGhost)
            {
                return;
            }

            CharacterBody body = parhelionMithrixGhost.GetBody();
            EntityStateMachine bodyStateMachine = body
                ? EntityStateMachine.FindByCustomName(body.gameObject, "Body")
                : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive ||
                !bodyStateMachine ||
                bodyStateMachine.state is ParhelionMithrixEnterSkyLeap ||
                bodyStateMachine.state is ParhelionMithrixHoldSkyLeap ||
                bodyStateMachine.state is EntityStates.BrotherMonster.ExitSkyLeap)
            {
                return;
            }

            bodyStateMachine.SetNextState(new ParhelionMithrixEnterSkyLeap());
            PantheonModule.Log.LogInfo(
                "Parhelion's statue began charging Lunar Gaze; forcing the Mithrix ghost into its eleven-second sky leap.");
        }

        /// <summary>
        /// Once the event reaches ThirdPhase or later, it destroys the ghost, drops it from
        /// encounterMembers and restores the PhaseCounter.
        /// </summary>
        private void UpdateParhelionPhaseTwo()
        {
            if (!IsRainMeridianEncounter || !meridianEventController)
            {
                return;
            }

            if (meridianEventController.meridianEventState < MeridianEventState.ThirdPhase ||
                !parhelionMithrixGhost)
            {
                return;
            }

            encounterMembers.Remove(parhelionMithrixGhost);
            MithrixGhostSkills.DestroyWithBody(parhelionMithrixGhost);
            parhelionMithrixGhost = null;
            RestoreParhelionMithrixPhase();
            PantheonModule.Log.LogInfo(
                "Parhelion entered phase three; removed its phase-two Mithrix ghost.");
        }

        /// <summary>
        /// Respawns masters without a body, waits 0.25 s for the bodies to exist, then refills
        /// every player.
        /// </summary>
        private System.Collections.IEnumerator ReviveAndRestorePlayers(Stage stage)
        {
            foreach (NetworkUser networkUser in NetworkUser.readOnlyInstancesList)
            {
                CharacterMaster master = networkUser ? networkUser.master : null;
                if (master && !master.hasBody)
                {
                    stage.RespawnCharacter(master);
                }
            }

            yield return new WaitForSeconds(0.25f);
            RestorePlayers();
        }

        /// <summary>
        /// Refills health and shield each time it is called. The cooldown reset runs only the first
        /// time a master is seen.
        /// </summary>
        private void RestorePlayers()
        {
            foreach (NetworkUser networkUser in NetworkUser.readOnlyInstancesList)
            {
                CharacterMaster master = networkUser ? networkUser.master : null;
                CharacterBody body = networkUser ? networkUser.GetCurrentBody() : null;
                if (!master || !body)
                {
                    continue;
                }

                HealthComponent health = body.healthComponent;
                if (health)
                {
                    health.Networkhealth = health.fullHealth;
                    health.Networkshield = health.fullShield;
                }
                if (cooldownInitializedPlayers.Add(master))
                {
                    InitializePlayerCooldowns(body);
                }
            }
        }

        /// <summary>
        /// Each skill gets full stock (at least 1, or 1 without a skillDef), a zero recharge timer
        /// and any manual block cleared. Each equipped set gets one charge with a timestamp of
        /// negative infinity, so it is usable immediately. Example: a skill with max stock 2 starts
        /// at 2.
        /// </summary>
        private static void InitializePlayerCooldowns(CharacterBody body)
        {
            foreach (GenericSkill skill in body.GetComponents<GenericSkill>())
            {
                var definition = skill.skillDef;
                int fullStock = definition ? Mathf.Max(1, definition.GetMaxStock(skill)) : 1;
                skill.rechargeStopwatch = 0f;
                skill.stock = fullStock;
                if (skill.isCooldownBlockedUntilManuallyReset)
                {
                    skill.SetBlockedCooldownSkillState(false);
                }
            }

            var inventory = body.inventory;
            if (!inventory)
            {
                return;
            }
            int slotCount = inventory.GetEquipmentSlotCount();
            for (int slot = 0; slot < slotCount; slot++)
            {
                int setCount = inventory.GetEquipmentSetCount((uint)slot);
                for (int set = 0; set < setCount; set++)
                {
                    EquipmentState state = inventory.GetEquipment((uint)slot, (uint)set);
                    if (state.equipmentIndex == EquipmentIndex.None)
                    {
                        continue;
                    }
                    inventory.SetEquipment(
                        new EquipmentState(
                            state.equipmentIndex,
                            Run.FixedTimeStamp.negativeInfinity,
                            1,
                            state.isDisabled),
                        (uint)slot,
                        (uint)set);
                }
            }
        }

        /// <summary>
        /// Server-only. Applies the player level from the rules, the monster level from the current
        /// encounter, and the matching ambient level.
        /// </summary>
        private void EnforceLevels()
        {
            TeamManager teamManager = TeamManager.instance;
            if (!NetworkServer.active || !teamManager)
            {
                return;
            }
            teamManager.SetTeamLevel(TeamIndex.Player, PlayerLevel);
            teamManager.SetTeamLevel(TeamIndex.Monster, (uint)CurrentMonsterLevel);
            PantheonRunAccess.SetAmbientLevels(run, CurrentMonsterLevel);
        }

        /// <summary>
        /// Escort count is base plus per-extra-player times the players beyond the first. Example:
        /// base 2, per-extra 1 and three players gives 4. In elite variants, a boss-type escort
        /// using the boss card gets the encounter's extra boss copies. Boss escorts are placed and
        /// tracked separately from regular ones.
        /// </summary>
        private void SpawnEscorts(PantheonEncounterDefinition encounter)
        {
            int participatingPlayers = Mathf.Max(1, PantheonLoadoutManager.ParticipatingPlayerCount);
            int additionalPlayers = participatingPlayers - 1;
            var escortCounts = new System.Collections.Generic.List<(PantheonEscortDefinition Escort, int Count)>();
            int nonBossCount = 0;
            foreach (PantheonEscortDefinition escort in encounter.Escorts)
            {
                int count = escort.BaseCount + escort.PerExtraPlayer * additionalPlayers;
                if (PantheonGameVariantRules.UsesElites(GameVariant) &&
                    encounter.EliteAdditionalBossCopies > 0 &&
                    escort.CountsAsBoss &&
                    escort.SpawnCard == encounter.Boss)
                {
                    count += encounter.EliteAdditionalBossCopies;
                }

                escortCounts.Add((escort, count));
                if (!escort.CountsAsBoss)
                {
                    nonBossCount += count;
                }
            }

            // Bosses flank the center in pairs. Regular escorts span the arena.
            int bossIndex = 0;
            int nonBossIndex = 0;
            foreach ((PantheonEscortDefinition escort, int count) in escortCounts)
            {
                PantheonModule.Log.LogInfo(
                    $"Pantheon encounter {CurrentEncounterIndex + 1} spawning {count} " +
                    $"{escort.SpawnCard.name} escorts for {participatingPlayers} player(s).");
                for (int i = 0; i < count; i++)
                {
                    float offset;
                    float distance;
                    if (escort.CountsAsBoss)
                    {
                        // Bosses alternate sides at growing angles: indices 0, 1, 2 and 3 get
                        // -30°, +30°, -60° and +60°, at the boss distance and fixed positions.
                        int pairDepth = bossIndex / 2 + 1;
                        offset = ((bossIndex % 2 == 0) ? -1 : 1) * 30f * pairDepth;
                        distance = encounter.BossSpawnDistance;
                        bossIndex++;
                    }
                    else
                    {
                        // Regular escorts spread evenly across -75° to 75°. Example: three escorts
                        // get -37.5°, 0° and 37.5°. They sit 8 units inside the escort distance on
                        // even indices and 12 on odd, never closer than 20.
                        float normalizedIndex = (nonBossIndex + 1f) / (nonBossCount + 1f);
                        offset = Mathf.Lerp(-75f, 75f, normalizedIndex);
                        distance = Mathf.Max(20f, encounter.EscortSpawnDistance - 8f -
                                                  4f * (nonBossIndex % 2));
                        nonBossIndex++;
                    }

                    // No center is passed, so escorts always use arenaCenter even when the boss
                    // spawned at the teleporter. Only boss escorts use fixed node placement.
                    var master = SpawnCharacter(
                        escort.SpawnCard,
                        escort.CountsAsBoss,
                        offset,
                        distance,
                        fixedPosition: escort.CountsAsBoss);
                    if (!master)
                    {
                        continue;
                    }
                    if (escort.Gilded)
                    {
                        ApplyHalcyoniteGildedAffix(master);
                    }
                    ApplyEncounterEliteAffix(
                        master,
                        escort.ReceivesEliteAffix,
                        escort.EliteEquipmentProvider);
                    ApplyInnateXiConstructVoidAffix(master);
                    if (escort.CountsAsBoss)
                    {
                        objectiveBosses.Add(master);
                        AttachBossToTeleporter(master);
                    }
                }
            }
        }

        /// <summary>
        /// Requires DirectorCore and an arena center. The angle turns +z about the vertical axis,
        /// for example 90° points along +x. Fixed spawns at 20 units or more snap to a validated
        /// node. Closer fixed spawns use Direct placement at the raw point, and non-fixed ones try
        /// lateral offsets along the tangent.
        /// </summary>
        private CharacterMaster SpawnCharacter(
            CharacterSpawnCard spawnCard,
            bool isBoss,
            float directionDegrees,
            float distance,
            Vector3? spawnCenter = null,
            bool fixedPosition = false)
        {
            if (!DirectorCore.instance || !hasArenaCenter)
            {
                return null;
            }
            Vector3 center = spawnCenter ?? arenaCenter;
            Vector3 direction = Quaternion.Euler(0f, directionDegrees, 0f) * Vector3.forward;
            // Horizontal perpendicular to the spawn direction, for example direction (0,0,1) gives
            // tangent (1,0,0).
            Vector3 tangent = new Vector3(direction.z, 0f, -direction.x);
            Vector3 targetPosition = center + direction * distance;
            Vector3 actualPosition = targetPosition;
            if (fixedPosition && distance >= 20f &&
                !TryResolveFixedSpawnNode(spawnCard, targetPosition, out actualPosition))
            {
                PantheonModule.Log.LogError(
                    $"Pantheon could not find a valid fixed node for {spawnCard.name} near {targetPosition}.");
                return null;
            }
            var placement = new DirectorPlacementRule
            {
                placementMode = fixedPosition
                    ? DirectorPlacementRule.PlacementMode.Direct
                    : DirectorPlacementRule.PlacementMode.ApproximateSimple,
                position = actualPosition,
                preventOverhead = false
            };
            // Spawns on the Monster team from the run's spawn RNG and ignores the team member
            // limit.
            var request = new DirectorSpawnRequest(spawnCard, placement, run.spawnRng)
            {
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
            };
            var spawnedObject = fixedPosition
                ? DirectorCore.instance.TrySpawnObject(request)
                : TrySpawnAtLateralOffsets(request, placement, targetPosition, tangent);
            var master = spawnedObject
                ? spawnedObject.GetComponent<CharacterMaster>()
                : null;
            if (!master)
            {
                return null;
            }
            // Only node-validated spawns are recorded, so later fixed spawns keep their distance
            // from them.
            if (fixedPosition && distance >= 20f)
            {
                fixedEncounterSpawnPositions.Add(actualPosition);
                PantheonModule.Log.LogInfo(
                    $"Pantheon placed {spawnCard.name} at validated node {actualPosition}.");
            }
            // The boss flag is set after spawning, and every spawned master is added to
            // encounterMembers so ClearEncounterMembers removes it. The body is turned
            // horizontally to face the center.
            master.isBoss = isBoss;
            encounterMembers.Add(master);
            var body = master.GetBody();
            if (body)
            {
                var bodyTransform = body.gameObject.transform;
                Vector3 facing = center - bodyTransform.position;
                facing.y = 0f;
                if (facing.sqrMagnitude > 0.01f)
                {
                    bodyTransform.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
                }
                body.RecalculateStats();
            }
            return master;
        }

        /// <summary>
        /// Considers only nodes that suit the card's graph, hull and flags, sit within 10 units of
        /// the requested height and are free for the director. Passes require 12, then 6, then 2
        /// units of spacing from earlier fixed spawns. Example: a node 8 units from a placed boss
        /// fails the first pass but passes the second. The nearest survivor wins, with ties settled
        /// by IsPositionBefore.
        /// </summary>
        private bool TryResolveFixedSpawnNode(
            CharacterSpawnCard spawnCard,
            Vector3 requestedPosition,
            out Vector3 resolvedPosition)
        {
            resolvedPosition = Vector3.zero;
            if (!SceneInfo.instance || !DirectorCore.instance)
            {
                return false;
            }

            NodeGraph graph = SceneInfo.instance.GetNodeGraph(spawnCard.nodeGraphType);
            if (!graph)
            {
                return false;
            }

            HullMask hullMask = (HullMask)(1 << (int)spawnCard.hullSize);
            var compatibleNodes = graph.GetActiveNodesForHullMaskWithFlagConditions(
                hullMask,
                spawnCard.requiredFlags,
                spawnCard.forbiddenFlags);

            // Prefer a well-separated node, but never sacrifice an authored boss/escort
            // placement entirely.
            foreach (float minimumSeparation in FixedSpawnSeparationPasses)
            {
                bool found = false;
                float bestDistanceSqr = float.PositiveInfinity;
                Vector3 bestPosition = Vector3.zero;
                float minimumSeparationSqr = minimumSeparation * minimumSeparation;
                foreach (NodeGraph.NodeIndex nodeIndex in compatibleNodes)
                {
                    if (!graph.GetNodePosition(nodeIndex, out Vector3 candidatePosition))
                    {
                        continue;
                    }
                    if (Mathf.Abs(candidatePosition.y - requestedPosition.y) >
                        FixedSpawnMaxVerticalOffset)
                    {
                        continue;
                    }
                    if (!PantheonRunAccess.IsDirectorPositionFree(
                            DirectorCore.instance, graph, nodeIndex, spawnCard))
                    {
                        continue;
                    }
                    if (fixedEncounterSpawnPositions.Any(position =>
                            (position - candidatePosition).sqrMagnitude <
                            minimumSeparationSqr))
                    {
                        continue;
                    }

                    float distanceSqr =
                        (candidatePosition - requestedPosition).sqrMagnitude;
                    if (!found ||
                        distanceSqr < bestDistanceSqr - 0.001f ||
                        (Mathf.Abs(distanceSqr - bestDistanceSqr) <= 0.001f &&
                         IsPositionBefore(candidatePosition, bestPosition)))
                    {
                        found = true;
                        bestDistanceSqr = distanceSqr;
                        bestPosition = candidatePosition;
                    }
                }
                if (found)
                {
                    resolvedPosition = bestPosition;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tried in order: the requested spot, then alternating 4 and 8 units to either side.
        /// </summary>
        private static readonly float[] LateralSpawnOffsets =
        {
            0f, 4f, -4f, 8f, -8f
        };

        private static readonly float[] FixedSpawnSeparationPasses =
        {
            12f, 6f, 2f
        };

        /// <summary>
        /// Each attempt moves the shared placement rule the request was built with, returning the
        /// first successful spawn. Example: tangent (1,0,0) tries x offsets 0, +4, -4, +8 and -8.
        /// It returns null when every offset fails.
        /// </summary>
        private static GameObject TrySpawnAtLateralOffsets(DirectorSpawnRequest request,
                                                           DirectorPlacementRule placement,
                                                           Vector3 requestedPosition,
                                                           Vector3 tangent,
                                                           float[] lateralOffsets = null)
        {
            if (lateralOffsets == null)
            {
                lateralOffsets = LateralSpawnOffsets;
            }
            for (int i = 0; i < lateralOffsets.Length; i++)
            {
                placement.position = requestedPosition + tangent * lateralOffsets[i];
                GameObject spawned = DirectorCore.instance.TrySpawnObject(request);
                if (spawned)
                {
                    return spawned;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the boss to the teleporter boss group's squad with multiplayer bonus health. It
        /// does nothing without a teleporter or squad.
        /// </summary>
        private void AttachBossToTeleporter(CharacterMaster boss)
        {
            var bossGroup = teleporter ? teleporter.bossGroup : null;
            var combatSquad = bossGroup ? bossGroup.combatSquad : null;
            if (combatSquad)
            {
                combatSquad.grantBonusHealthInMultiplayer = true;
                combatSquad.AddMember(boss);
            }
        }

        /// <summary>
        /// Skipped for Meridian or when a teleporter already exists. The center falls back from
        /// arenaCenter to the first spawn point, then to the stage's own position.
        /// </summary>
        private void SpawnPantheonTeleporter(Stage stage)
        {
            if (UsesOriginalMeridianEvent() || teleporter)
            {
                return;
            }

            Vector3 center = hasArenaCenter
                ? arenaCenter
                : (SpawnPoint.readOnlyInstancesList.FirstOrDefault(point => point)
                       ?.transform.position ?? stage.transform.position);
            TrySpawnPantheonTeleporter(center, FindObjectOfType<SceneDirector>());
        }

        /// <summary>
        /// Tries spots 7 units toward -z of the center with the lateral offsets along x, using the
        /// stage RNG and avoiding overhead placement. It records the result as the scene director's
        /// teleporter and configures it locked.
        /// </summary>
        private bool TrySpawnPantheonTeleporter(Vector3 center, SceneDirector sceneDirector)
        {
            if (UsesOriginalMeridianEvent())
            {
                return false;
            }

            if (teleporter)
            {
                return true;
            }
            var teleporterSpawnCard = PantheonModule.GetTeleporterSpawnCard();
            if (!teleporterSpawnCard)
            {
                PantheonModule.Log.LogError("Pantheon teleporter spawn card is unavailable.");
                return false;
            }
            if (!DirectorCore.instance)
            {
                PantheonModule.Log.LogError("Pantheon cannot place its teleporter because DirectorCore is unavailable.");
                return false;
            }

            var placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.ApproximateSimple,
                position = center + Vector3.back * 7f,
                preventOverhead = true
            };
            var request = new DirectorSpawnRequest(teleporterSpawnCard, placement, run.stageRng)
            {
                ignoreTeamMemberLimit = true
            };
            GameObject spawnedTeleporter = null;
            for (int i = 0; i < LateralSpawnOffsets.Length && !spawnedTeleporter; i++)
            {
                placement.position = center + Vector3.back * 7f +
                                     Vector3.right * LateralSpawnOffsets[i];
                spawnedTeleporter = DirectorCore.instance.TrySpawnObject(request);
            }
            teleporter = spawnedTeleporter
                ? spawnedTeleporter.GetComponentInChildren<TeleporterInteraction>()
                : null;
            if (!teleporter)
            {
                PantheonModule.Log.LogError("Pantheon could not place its teleporter.");
                return false;
            }

            if (sceneDirector)
            {
                sceneDirector.teleporterInstance = spawnedTeleporter;
            }

            ConfigureTeleporter(teleporter);
            PantheonModule.Log.LogInfo($"Pantheon placed its encounter teleporter near {center}.");
            return true;
        }

        /// <summary>
        /// Disables every portal the teleporter could spawn and both of its directors so it spawns
        /// no enemies of its own, then starts it locked.
        /// </summary>
        private static void ConfigureTeleporter(TeleporterInteraction configuredTeleporter)
        {
            configuredTeleporter.shouldAttemptToSpawnShopPortal = false;
            configuredTeleporter.shouldAttemptToSpawnGoldshoresPortal = false;
            configuredTeleporter.shouldAttemptToSpawnMSPortal = false;
            configuredTeleporter.shouldAttemptToSpawnHiddenRealmsPortal = false;
            configuredTeleporter.Network_locked = true;
            if (configuredTeleporter.bossDirector)
            {
                configuredTeleporter.bossDirector.enabled = false;
            }
            if (configuredTeleporter.bonusDirector)
            {
                configuredTeleporter.bonusDirector.enabled = false;
            }
        }

        /// <summary>
        /// Enables the Foregone Conclusion controller when the encounter uses it, then returns
        /// whether PantheonRunAccess could set the encounter's fixed route.
        /// </summary>
        internal bool ConfigureVoidRaidEncounter(VoidRaidGauntletController controller)
        {
            PantheonEncounterDefinition encounter = GetEffectiveEncounter();
            if (encounter.UsesForegoneConclusion)
            {
                ForegoneConclusionEncounterController.EnableForEncounter(controller);
            }
            return PantheonRunAccess.ConfigureVoidRaidRoute(
                controller,
                encounter.FixedVoidRaidRoute);
        }

        /// <summary>
        /// Short-circuits on an empty list before indexing, like the Meridian check.
        /// </summary>
        internal bool UsesOriginalVoidRaidEvent()
        {
            int encounterIndex = Mathf.Clamp(
                IsPractice ? PracticeEncounterIndex : CurrentEncounterIndex,
                0,
                Encounters.Length - 1);
            return Encounters.Length > 0 &&
                   Encounters[encounterIndex].UsesOriginalVoidRaidEvent;
        }

        /// <summary>
        /// True while the void raid encounter is not yet fighting, so its phase encounters can be
        /// held back.
        /// </summary>
        internal bool ShouldDeferOriginalVoidRaidEncounter()
        {
            return UsesOriginalVoidRaidEvent() &&
                   Phase != PantheonPhase.Fighting;
        }

        /// <summary>
        /// Server-only and Fighting-only. Accepts a squad only when PantheonRunAccess confirms the
        /// encounter is a phase of the cached or found controller, then subscribes to it once and
        /// replays its members.
        /// </summary>
        internal void PrepareOriginalVoidRaidEncounter(ScriptedCombatEncounter encounter)
        {
            if (!NetworkServer.active || Phase != PantheonPhase.Fighting ||
                !UsesOriginalVoidRaidEvent())
            {
                return;
            }
            VoidRaidGauntletController controller = voidRaidController
                ? voidRaidController
                : FindObjectOfType<VoidRaidGauntletController>();
            CombatSquad squad = encounter ? encounter.combatSquad : null;
            if (!controller || !squad || !PantheonRunAccess.IsVoidRaidPhaseEncounter(
                    controller, encounter))
            {
                return;
            }
            if (originalVoidRaidSquads.Add(squad))
            {
                squad.onMemberAddedServer += OnOriginalVoidRaidMemberAdded;
            }
            foreach (CharacterMaster master in squad.readOnlyMembersList.ToArray())
            {
                OnOriginalVoidRaidMemberAdded(master);
            }
        }

        /// <summary>
        /// Records the phase boss, makes it an encounter member and applies the elite affix in
        /// elite variants.
        /// </summary>
        private void OnOriginalVoidRaidMemberAdded(CharacterMaster master)
        {
            if (!NetworkServer.active || !master || Phase != PantheonPhase.Fighting ||
                !UsesOriginalVoidRaidEvent())
            {
                return;
            }
            originalVoidRaidBosses.Add(master);
            encounterMembers.Add(master);
            if (PantheonGameVariantRules.UsesElites(GameVariant))
            {
                ApplyEncounterEliteAffix(master, true);
            }
        }

        /// <summary>
        /// True only during a void raid fight after at least one phase boss has been recorded and
        /// none is alive, which is the gap between phases. Within that gap it covers damage with no
        /// source, from a fog controller, or from a Neutral or teamless source.
        /// </summary>
        internal bool ShouldIgnoreRadianceDuringVoidTraversal(DamageInfo damageInfo)
        {
            if (!UsesOriginalVoidRaidEvent() || Phase != PantheonPhase.Fighting ||
                originalVoidRaidBosses.Count == 0 ||
                originalVoidRaidBosses.Any(master =>
                {
                    CharacterBody body = master ? master.GetBody() : null;
                    return body && body.healthComponent && body.healthComponent.alive;
                }))
            {
                return false;
            }

            GameObject source = damageInfo.attacker ? damageInfo.attacker : damageInfo.inflictor;
            if (!source)
            {
                return true;
            }

            return source.GetComponentInParent<FogDamageController>() ||
                   TeamComponent.GetObjectTeam(source) == TeamIndex.Neutral ||
                   TeamComponent.GetObjectTeam(source) == TeamIndex.None;
        }

        /// <summary>
        /// A controller other than the cached one is rejected. Completion starts once, while
        /// Fighting. The return reports whether the run is past rest (Fighting, Transitioning or
        /// Complete), so it is false during Loading and Resting.
        /// </summary>
        internal bool HandleOriginalVoidRaidCompletion(VoidRaidGauntletController source)
        {
            if (!NetworkServer.active || !UsesOriginalVoidRaidEvent() ||
                (voidRaidController && source != voidRaidController))
            {
                return false;
            }

            if (Phase == PantheonPhase.Fighting && completionRoutine == null)
            {
                PantheonModule.Log.LogInfo(
                    "Pantheon received the original Voidling event completion.");
                completionRoutine = StartCoroutine(CompleteEncounter());
            }
            return Phase == PantheonPhase.Fighting ||
                   Phase == PantheonPhase.Transitioning ||
                   Phase == PantheonPhase.Complete;
        }

        /// <summary>
        /// Configures the route before caching the controller and destroys the loadout teleporter.
        /// The fight itself begins when the event's arena entrance is triggered.
        /// </summary>
        private bool StartOriginalVoidRaidEncounter()
        {
            VoidRaidGauntletController controller = voidRaidController
                ? voidRaidController
                : FindObjectOfType<VoidRaidGauntletController>();
            if (!controller || !ConfigureVoidRaidEncounter(controller))
            {
                return false;
            }
            voidRaidController = controller;
            if (teleporter)
            {
                NetworkServer.Destroy(teleporter.gameObject);
                teleporter = null;
            }
            PantheonModule.Log.LogInfo(
                "Pantheon armed the original three-phase Voidling controller and is waiting for the arena entrance trigger.");
            return true;
        }
    }
}
