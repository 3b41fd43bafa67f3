// Stand-in for the game's RoR2 assembly (scenes, stages, directors, spawns), written from this plugin's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SceneIndex
    {
        Invalid = -1
    }

    public enum SceneType
    {
        Invalid = -1,
        Stage
    }

    public class SceneDef : ScriptableObject
    {
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string baseSceneNameOverride;
        public string nameToken = "";
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
        public bool isFinalStage;
        public bool preventStageAdvanceCounter;
        public bool suppressPlayerEntry;
        public ExpansionDef requiredExpansion;
        public SceneCollection destinationsGroup;
        public string cachedName => name;
        public string baseSceneName => string.IsNullOrEmpty(baseSceneNameOverride) ? name : baseSceneNameOverride;
    }

    // Holds the scenes that are added to it and finds them by index and name.
    public static class SceneCatalog
    {
        private static readonly List<SceneDef> indexToSceneDef = new List<SceneDef>();
        private static readonly Dictionary<string, SceneDef> nameToSceneDef = new Dictionary<string, SceneDef>(StringComparer.OrdinalIgnoreCase);

        public static SceneDef mostRecentSceneDef { get; set; }

        public static IEnumerable<SceneDef> allStageSceneDefs
        {
            get
            {
                foreach (SceneDef def in indexToSceneDef)
                    if (def && def.sceneType == SceneType.Stage) yield return def;
            }
        }

        public static void AddSceneDef(SceneDef sceneDef)
        {
            if (!sceneDef || indexToSceneDef.Contains(sceneDef)) return;
            sceneDef.sceneDefIndex = (SceneIndex)indexToSceneDef.Count;
            indexToSceneDef.Add(sceneDef);
            if (sceneDef.cachedName != null) nameToSceneDef[sceneDef.cachedName] = sceneDef;
            if (sceneDef.baseSceneName != null && !nameToSceneDef.ContainsKey(sceneDef.baseSceneName)) nameToSceneDef[sceneDef.baseSceneName] = sceneDef;
        }

        public static SceneDef GetSceneDef(SceneIndex sceneIndex) =>
            (int)sceneIndex >= 0 && (int)sceneIndex < indexToSceneDef.Count ? indexToSceneDef[(int)sceneIndex] : null;

        public static SceneDef GetSceneDefFromSceneName(string sceneName) =>
            sceneName != null && nameToSceneDef.TryGetValue(sceneName, out SceneDef def) ? def : null;

        public static SceneDef GetSceneDefForCurrentScene() =>
            GetSceneDefFromSceneName(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    public class SceneCollection : ScriptableObject
    {
        [Serializable]
        public struct SceneEntry
        {
            public SceneDef sceneDef;
            public SceneDef fallbackSceneDef;
            public float weightMinusOne;

            public float weight
            {
                get => weightMinusOne + 1f;
                set => weightMinusOne = value - 1f;
            }

            public SceneDef GetSceneDef() => sceneDef ? sceneDef : fallbackSceneDef;
        }

        [SerializeField]
        private SceneEntry[] _sceneEntries = Array.Empty<SceneEntry>();
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; set; }

        public NodeGraph groundNodes;
        public NodeGraph airNodes;
        public NodeGraph railNodes;
        public MeshRenderer approximateMapBoundMesh;

        public SceneDef sceneDef { get; set; }

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType nodeGraphType)
        {
            switch (nodeGraphType)
            {
                case MapNodeGroup.GraphType.Ground: return groundNodes;
                case MapNodeGroup.GraphType.Air: return airNodes;
                case MapNodeGroup.GraphType.Rail: return railNodes;
                default: return null;
            }
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        public delegate void GenerateSpawnPointsDelegate(SceneDirector sceneDirector, ref Action generationMethod);

        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public static event GenerateSpawnPointsDelegate onPreGeneratePlayerSpawnPointsServer;
        public static event Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;

        public DirectorCore directorCore;
        public GameObject teleporterInstance;

        private int monsterCredit;
        private Xoroshiro128Plus rng = new Xoroshiro128Plus(0);

        public int interactableCredit { get; private set; }

        private void Start() =>
            global::On.RoR2.SceneDirector.Start_Hooks.Wrap(self =>
            {
                self.rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
                if (ClassicStageInfo.instance) self.interactableCredit = ClassicStageInfo.instance.sceneDirectorInteractibleCredits;
                if (NetworkServer.active) self.PopulateScene();
            })(this);

        private void PopulateScene() =>
            global::On.RoR2.SceneDirector.PopulateScene_Hooks.Wrap(self =>
            {
                onPrePopulateSceneServer?.Invoke(self);
                self.PlaceTeleporterAndPlayerSpawnPoints();
                self.PlaceInteractables();
                onPostPopulateSceneServer?.Invoke(self);
            })(this);

        // Plain: cards drawn from the stage's deck are placed, each paid from the credit, until the
        // credit runs out or a draw or placement fails.
        private void PlaceInteractables()
        {
            WeightedSelection<DirectorCard> deck = GenerateInteractableCardSelection();
            while (interactableCredit > 0)
            {
                DirectorCard card = SelectCard(deck, interactableCredit);
                if (card == null || !directorCore) break;
                GameObject spawned = directorCore.TrySpawnObject(new DirectorSpawnRequest(card.GetSpawnCard(),
                    new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, rng));
                if (!spawned) break;
                interactableCredit -= card.cost;
                onSpawnInteractableServer?.Invoke(this, spawned, card);
            }
        }

        // Subscribers may replace the generation method before it runs.
        private void PlaceTeleporterAndPlayerSpawnPoints()
        {
            // Unlike the game, this stub places no teleporter before the spawn points. Only the
            // spawn point generator runs here, after subscribers have had the chance to swap it,
            // followed by the notice to Run.
            Action generation = DefaultPlayerSpawnPointGenerator;
            onPreGeneratePlayerSpawnPointsServer?.Invoke(this, ref generation);
            generation?.Invoke();
            if (Run.instance) Run.instance.OnPlayerSpawnPointsPlaced(this);
        }

        /// <summary>
        /// This method is empty in this stub, so no spawn points appear unless a subscriber
        /// replaces the generation method. The game's default instead adds player spawn points on
        /// the stage's ground nodes.
        /// </summary>
        private void DefaultPlayerSpawnPointGenerator() { }

        private WeightedSelection<DirectorCard> GenerateInteractableCardSelection() =>
            global::On.RoR2.SceneDirector.GenerateInteractableCardSelection_Hooks.Wrap(self =>
                ClassicStageInfo.instance && ClassicStageInfo.instance.interactableCategories
                    ? ClassicStageInfo.instance.interactableCategories.GenerateDirectorCardWeightedSelection()
                    : new WeightedSelection<DirectorCard>())(this);

        private DirectorCard SelectCard(WeightedSelection<DirectorCard> deck, int maxCost) =>
            global::On.RoR2.SceneDirector.SelectCard_Hooks.Wrap((self, d, cost) =>
            {
                // Only cards the credit can pay for are drawn.
                WeightedSelection<DirectorCard> affordable = new WeightedSelection<DirectorCard>();
                for (int i = 0; d != null && i < d.Count; i++)
                    if (d.GetChoice(i).value.cost <= cost) affordable.AddChoice(d.GetChoice(i));
                return affordable.Count == 0 ? null : affordable.Evaluate(self.rng.nextNormalizedFloat);
            })(this, deck, maxCost);
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public bool sendOverNetwork;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public NodeFlags requiredFlags;
        public NodeFlags forbiddenFlags;
        public int directorCreditCost;
        public bool occupyPosition;
        public EliteRules eliteRules;
        public bool skipSpawnWhenSacrificeArtifactEnabled;
        public bool skipSpawnWhenDevotionArtifactEnabled;
        public int maxSpawnsPerStage = -1;

        public enum EliteRules
        {
            Default
        }

        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public Vector3 position;
            public Quaternion rotation;
            public bool success;
        }

        // Spawns the prefab and tells the request's onSpawnedServer at once.
        public GameObject DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            SpawnResult result = Spawn(position, rotation, spawnRequest);
            spawnRequest?.onSpawnedServer?.Invoke(result);
            return result.spawnedInstance;
        }

        protected virtual SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            GameObject instance = prefab ? UnityEngine.Object.Instantiate(prefab, position, rotation) : null;
            if (instance) instance.SetActive(true);
            return new SpawnResult { spawnedInstance = instance, spawnRequest = spawnRequest, position = position, rotation = rotation, success = instance };
        }
    }

    public class SpawnPoint : MonoBehaviour
    {
        private static readonly List<SpawnPoint> instancesList = new List<SpawnPoint>();
        public static readonly ReadOnlyCollection<SpawnPoint> readOnlyInstancesList = new ReadOnlyCollection<SpawnPoint>(instancesList);

        public bool consumed;

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);

        public static SpawnPoint AddSpawnPoint(Vector3 position, Quaternion rotation)
        {
            GameObject spawnPointObject = new GameObject("SpawnPoint");
            spawnPointObject.transform.position = position;
            spawnPointObject.transform.rotation = rotation;
            SpawnPoint spawnPoint = spawnPointObject.AddComponent<SpawnPoint>();
            if (!instancesList.Contains(spawnPoint)) instancesList.Add(spawnPoint);
            return spawnPoint;
        }

        public static SpawnPoint AddSpawnPoint(NodeGraph nodeGraph, NodeGraph.NodeIndex nodeIndex, Xoroshiro128Plus rng)
        {
            Vector3 position = Vector3.zero;
            if (nodeGraph) nodeGraph.GetNodePosition(nodeIndex, out position);
            return AddSpawnPoint(position, Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f));
        }
    }

    public class PlayerSpawnInhibitor : MonoBehaviour
    {
        private static readonly List<PlayerSpawnInhibitor> instancesList = new List<PlayerSpawnInhibitor>();
        public static readonly ReadOnlyCollection<PlayerSpawnInhibitor> readOnlyInstancesList = new ReadOnlyCollection<PlayerSpawnInhibitor>(instancesList);

        public float radius = 10f;

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() => instancesList.Remove(this);

        public bool IsInhibiting(NodeGraph nodeGraph, NodeGraph.NodeIndex nodeIndex) =>
            nodeGraph && nodeGraph.GetNodePosition(nodeIndex, out Vector3 position) && (position - transform.position).sqrMagnitude < radius * radius;
    }

    public class SpawnPointLimiter : MonoBehaviour
    {
        public static SpawnPointLimiter Instance { get; set; }

        private void OnEnable() { Instance = this; }
        private void OnDisable() { if (Instance == this) Instance = null; }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; set; }

        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onStageStartGlobal;

        public SceneDef sceneDef;
        public bool usePod;
        public Run.FixedTimeStamp entryTime;

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }

        private IEnumerator Start() =>
            global::On.RoR2.Stage.Start_Hooks.Wrap(self => self.StartRoutine())(this);

        private IEnumerator StartRoutine()
        {
            if (!sceneDef) sceneDef = SceneCatalog.GetSceneDefForCurrentScene();
            entryTime = Run.FixedTimeStamp.now;
            onStageStartGlobal?.Invoke(this);
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
            yield break;
        }

        public Transform GetPlayerSpawnTransform() =>
            global::On.RoR2.Stage.GetPlayerSpawnTransform_Hooks.Wrap(self =>
            {
                foreach (SpawnPoint spawnPoint in SpawnPoint.readOnlyInstancesList)
                    if (spawnPoint && !spawnPoint.consumed) { spawnPoint.consumed = true; return spawnPoint.transform; }
                return null;
            })(this);

        public void RespawnCharacter(CharacterMaster characterMaster) =>
            global::On.RoR2.Stage.RespawnCharacter_Hooks.Wrap((self, master) =>
            {
                if (!master) return;
                Transform spawn = self.GetPlayerSpawnTransform();
                master.Respawn(spawn ? spawn.position : Vector3.zero, spawn ? spawn.rotation : Quaternion.identity);
            })(this, characterMaster);
    }

    public class SceneExitController : MonoBehaviour
    {
        public static bool isRunning { get; set; }

        public static event Action<SceneExitController> onFinishExit;

        public bool useRunNextStageScene;
        public SceneDef destinationScene;
        public bool isAlternatePath;

    }

    public class SceneObjectSpawnGroup : MonoBehaviour
    {
        [Serializable]
        public struct SpawnGroup
        {
            public InstantiatePrefabBehavior[] spawnPoints;
            public int minSpawnCount;
            public int maxSpawnCount;
        }

        [SerializeField]
        private SpawnGroup[] spawnGroups = Array.Empty<SpawnGroup>();

        // Plain: each group fires its first minSpawnCount spawn points.
        private void DoSpawns() =>
            global::On.RoR2.SceneObjectSpawnGroup.DoSpawns_Hooks.Wrap(self =>
            {
                // Unlike the game, which draws a random count between minSpawnCount and
                // maxSpawnCount and picks random spawn points, this stub ignores maxSpawnCount and
                // makes no random draw.
                foreach (SpawnGroup group in self.spawnGroups)
                    for (int i = 0; group.spawnPoints != null && i < Math.Min(group.minSpawnCount, group.spawnPoints.Length); i++)
                        if (group.spawnPoints[i]) group.spawnPoints[i].InstantiatePrefab();
            })(this);
    }

    public class SceneObjectToggleGroup : NetworkBehaviour
    {
        [Serializable]
        public struct GameObjectToggleGroup
        {
            public GameObject[] objects;
            public int minEnabled;
            public int maxEnabled;
        }

        public GameObjectToggleGroup[] toggleGroups = Array.Empty<GameObjectToggleGroup>();

        private GameObject[] allToggleableObjects = Array.Empty<GameObject>();
        private bool[] activations = Array.Empty<bool>();

        private void Generate() =>
            global::On.RoR2.SceneObjectToggleGroup.Generate_Hooks.Wrap(self =>
            {
                List<GameObject> all = new List<GameObject>();
                foreach (GameObjectToggleGroup group in self.toggleGroups)
                    if (group.objects != null) all.AddRange(group.objects);
                self.allToggleableObjects = all.ToArray();
                self.activations = new bool[all.Count];
                // Plain: each group turns on its first minEnabled objects.
                int start = 0;
                // This stub ignores maxEnabled and makes no random pick, unlike the game. The
                // activations are only stored here and are never applied to the objects
                // themselves.
                foreach (GameObjectToggleGroup group in self.toggleGroups)
                {
                    int count = group.objects?.Length ?? 0;
                    for (int i = 0; i < Math.Min(group.minEnabled, count); i++) self.activations[start + i] = true;
                    start += count;
                }
            })(this);
    }

    public class TeleporterInteraction : NetworkBehaviour
    {
        public static TeleporterInteraction instance { get; set; }

        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public enum ActivationState
        {
            Idle,
            Charging,
            Charged,
            Finished
        }

        public ActivationState activationState;
        public bool shouldAttemptToSpawnShopPortal;
        public bool shouldAttemptToSpawnGoldshoresPortal;
        public bool shouldAttemptToSpawnMSPortal;
        public bool shouldAttemptToSpawnHiddenRealmsPortal;
        public int shrineBonusStacks;
        public int hexBonusStacks;
        private bool _locked;
        private bool discovered;
        public HoldoutZoneController holdoutZoneController;
        public BossGroup bossGroup;
        public CombatDirector bossDirector;
        public CombatDirector bonusDirector;

        public bool isCharging => activationState == ActivationState.Charging;
        public bool isCharged => activationState >= ActivationState.Charged;
        public bool isInFinalSequence => activationState == ActivationState.Finished;

        public bool Network_locked { get => _locked; set => _locked = value; }

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }

        /// <summary>
        /// Start does nothing in this stub, unlike the game's Start, which sets up the teleporter.
        /// </summary>
        private void Start() =>
            global::On.RoR2.TeleporterInteraction.Start_Hooks.Wrap(self => { })(this);

        public void OnInteractionBegin(Interactor activator) =>
            global::On.RoR2.TeleporterInteraction.OnInteractionBegin_Hooks.Wrap((self, a) =>
            {
                if (self.activationState != ActivationState.Idle || self._locked) return;
                self.activationState = ActivationState.Charging;
                onTeleporterBeginChargingGlobal?.Invoke(self);
            })(this, activator);

        public bool TrySetTeleporterIndicatorDiscovered(bool newDiscoveredState) =>
            global::On.RoR2.TeleporterInteraction.TrySetTeleporterIndicatorDiscovered_Hooks.Wrap((self, state) =>
            {
                if (self.discovered == state) return false;
                self.discovered = state;
                return true;
            })(this, newDiscoveredState);

        public void AddShrineStack() => shrineBonusStacks++;
    }

    public class ScriptedCombatEncounter : NetworkBehaviour
    {
        [Serializable]
        public struct SpawnInfo
        {
            public SpawnCard spawnCard;
            public Transform explicitSpawnPosition;
        }

        public TeamIndex teamIndex = TeamIndex.Monster;
        public SpawnInfo[] spawns = Array.Empty<SpawnInfo>();
        public CombatSquad combatSquad;

        public bool hasSpawnedServer { get; private set; }

        public void ForceSpawn(int count) => BeginEncounter();

        private void Awake() => combatSquad = GetComponent<CombatSquad>();

        /// <summary>
        /// This stub only sets hasSpawnedServer. The game's BeginEncounter also spawns each entry
        /// of spawns into combatSquad.
        /// </summary>
        public void BeginEncounter() =>
            global::On.RoR2.ScriptedCombatEncounter.BeginEncounter_Hooks.Wrap(self =>
            {
                if (self.hasSpawnedServer) return;
                self.hasSpawnedServer = true;
            })(this);
    }

    public enum MeridianEventState
    {
        BossFight = 1,
        SecondPhase = 2,
        ThirdPhase = 3,
        Phase3 = 3,
        FinalPhaseCompleted = 4,
        Complete = 4
    }

    public class MeridianEventTriggerInteraction : NetworkBehaviour
    {
        public static MeridianEventTriggerInteraction instance { get; set; }

        public MeridianEventState meridianEventState;
        public bool isTriggered;
        public Transform arenaCenter;
        public GameObject phase2CombatDirector;
        public GameObject playerTPLoc1;
        public GameObject playerTPLoc2;
        public GameObject playerTPLoc3;
        public GameObject playerTPLoc4;

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }

        private void HandleInitializeMeridianEvent()
        {
            isTriggered = true;
            meridianEventState = MeridianEventState.BossFight;
        }

        public void HandleFSBFPhase2State() =>
            global::On.RoR2.MeridianEventTriggerInteraction.HandleFSBFPhase2State_Hooks.Wrap(self =>
            {
                self.meridianEventState = MeridianEventState.SecondPhase;
            })(this);
    }

    public class VoidRaidGauntletController : NetworkBehaviour
    {
        public static VoidRaidGauntletController instance { get; set; }

        [Serializable]
        public class GauntletInfo
        {
            public Transform startPoint;
            public MapZone exitZone;
            public string gateName;
        }

        [Serializable]
        public class DonutInfo
        {
            public GameObject root;
            public Transform returnPoint;
            public float returnRadius;
            public Transform crabPosition;
            public CombatDirector combatDirector;
        }

        [SerializeField]
        private DonutInfo[] followingDonuts = Array.Empty<DonutInfo>();
        [SerializeField]
        private GauntletInfo[] gauntlets = Array.Empty<GauntletInfo>();
        [SerializeField]
        private ScriptedCombatEncounter[] phaseEncounters = Array.Empty<ScriptedCombatEncounter>();
        private int gauntletIndex;

        public InteractableSpawnCard outroPortalSpawnCard;

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }

        private void Start() =>
            global::On.RoR2.VoidRaidGauntletController.Start_Hooks.Wrap(self => { })(this);

        /// <summary>
        /// This method is empty in this stub, so no portal is spawned. The game places one from
        /// outroPortalSpawnCard.
        /// </summary>
        public void SpawnOutroPortal() =>
            global::On.RoR2.VoidRaidGauntletController.SpawnOutroPortal_Hooks.Wrap(self => { })(this);

        public void TryShuffleData(ulong seed) =>
            global::On.RoR2.VoidRaidGauntletController.TryShuffleData_Hooks.Wrap((self, s) =>
            {
                Xoroshiro128Plus rng = new Xoroshiro128Plus(s);
                rng.Shuffle(self.gauntlets);
            })(this, seed);
    }

    public class MapZone : MonoBehaviour
    {
        public Transform explicitDestination;
        public float destinationIdealRadius;
    }

    public class SphereZone : NetworkBehaviour
    {
        public float radius;

        public float Networkradius { get => radius; set => radius = value; }
    }

    public class SolusWebMissionController : NetworkBehaviour
    {
        public CombatSquad combatSquad;

        public bool MissionComplete { get; set; }
    }

    public class SolutionalHauntReferences : MonoBehaviour
    {
        public EntityStateMachine phaseStateMachine;
        public CombatSquad bossCombatSquad;

        public bool WasBossSpawned() => bossCombatSquad && bossCombatSquad.memberCount > 0;
    }

    public static class TeleportHelper
    {
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (gameObject) gameObject.transform.position = newPosition;
        }

        /// <summary>
        /// This stub only moves the transform and ignores forceOutOfVehicle. The game also moves
        /// the body's motor or rigidbody and can pull the body out of a vehicle.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle = false)
        {
            if (body) body.transform.position = targetFootPosition;
        }

        /// <summary>
        /// This stub always gives back the position it was given. The game searches nearby ground
        /// nodes for a spot that fits the character and can give null when it finds none.
        /// </summary>
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng) =>
            characterFootPosition;
    }

    public static class Trajectory
    {
        public static Vector3 CalculateInitialVelocityFromTime(Vector3 origin, Vector3 target, float timeToTarget, float gravity, float maxSpeed)
        {
            if (timeToTarget <= 0f) return Vector3.zero;
            Vector3 delta = target - origin;
            Vector3 velocity = delta / timeToTarget;
            velocity.y += 0.5f * gravity * timeToTarget;
            if (velocity.magnitude > maxSpeed) velocity = velocity.normalized * maxSpeed;
            return velocity;
        }
    }
}
