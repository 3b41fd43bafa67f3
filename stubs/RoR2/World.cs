// Stand-in for the game (directors, spawn cards, interactables and scene controllers A..L), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    // ---- Directors ----
    public class CombatDirector : MonoBehaviour
    {
        public class EliteTierDef
        {
            public float costMultiplier = 1f;
            public EliteDef[] eliteTypes = Array.Empty<EliteDef>();
            public Func<SpawnCard.EliteRules, bool> isAvailable = rules => true;
            public bool canSelectWithoutAvailableEliteDef;

            public bool CanSelect(SpawnCard.EliteRules rules) =>
                On.RoR2.CombatDirector.EliteTierDef.CanSelect_Hooks.Wrap((self, r) => self.isAvailable == null || self.isAvailable(r))(this, rules);

            public EliteDef GetRandomAvailableEliteDef(Xoroshiro128Plus rng) =>
                On.RoR2.CombatDirector.EliteTierDef.GetRandomAvailableEliteDef_Hooks.Wrap((self, random) =>
                {
                    EliteDef[] available = self.eliteTypes.Where(e => e && e.IsAvailable()).ToArray();
                    return available.Length == 0 ? null : random != null ? random.NextElementUniform(available) : available[0];
                })(this, rng);
        }

        [Serializable]
        public class OnSpawnedServer : UnityEvent<GameObject> { }

        private static EliteTierDef[] eliteTiers = Array.Empty<EliteTierDef>();
        private static readonly List<CombatDirector> instancesList = new List<CombatDirector>();
        public static readonly ReadOnlyCollection<CombatDirector> readOnlyInstancesList = instancesList.AsReadOnly();

        /// <summary>
        /// Always false in this stub, unlike the game, where it reports whether the artifact that
        /// makes every monster elite is enabled for the run.
        /// </summary>
        public static bool IsEliteOnlyArtifactActive() => false;

        public string customName;
        public float monsterCredit;
        public float expRewardCoefficient = 0.2f;
        public float goldRewardCoefficient = 1f;
        public float eliteBias = 1f;
        public float creditMultiplier = 1f;
        public float minSpawnRange;
        public float maxSpawnDistance = float.PositiveInfinity;
        public float spawnDistanceMultiplier = 1f;
        public float minRerollSpawnInterval;
        public float maxRerollSpawnInterval;
        public RangeFloat[] moneyWaveIntervals = Array.Empty<RangeFloat>();
        public int maximumNumberOfSpawnsPerWaveOverride = -1;
        public bool shouldSpawnOneWave;
        public bool targetPlayers = true;
        public bool skipSpawnIfTooCheap = true;
        public bool resetMonsterCardIfFailed = true;
        public bool increaseSpawnDistanceOnFailure;
        public bool ignoreTeamSizeLimit;
        public GameObject spawnEffectPrefab;
        public GameObject currentSpawnTarget;
        public CombatSquad combatSquad;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public OnSpawnedServer onSpawnedServer = new OnSpawnedServer();
        public EliteDef ActiveEliteDefOverride { get; set; }
        public bool hasStartedWave { get; private set; }

        private DirectorCard currentMonsterCard;
        private DirectorCard overrideBossCard;
        private bool nextSpawnAsBoss;

        public void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        public void OnDisable() => instancesList.Remove(this);

        public void PrepareNewMonsterWave(DirectorCard monsterCard) =>
            On.RoR2.CombatDirector.PrepareNewMonsterWave_Hooks.Wrap((self, card) =>
            {
                self.currentMonsterCard = card;
                self.ResetEliteType();
                self.hasStartedWave = true;
            })(this, monsterCard);

        private EliteTierDef currentActiveEliteTier;
        private EliteDef currentActiveEliteDef;
        private readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(0);

        // Plain: the last tier that may be selected for the card's elite rules, and an elite from it.
        public void ResetEliteType() => On.RoR2.CombatDirector.ResetEliteType_Hooks.Wrap(self =>
        {
            SpawnCard.EliteRules rules = self.currentMonsterCard?.GetSpawnCard() is SpawnCard card ? card.eliteRules : SpawnCard.EliteRules.Default;
            self.currentActiveEliteTier = eliteTiers.LastOrDefault(tier => tier != null && tier.CanSelect(rules));
            self.currentActiveEliteDef = self.currentActiveEliteTier?.GetRandomAvailableEliteDef(self.rng);
        })(this);

        public void OverrideNextBossCard(DirectorCard card, bool isBoss = true)
        {
            overrideBossCard = card;
            nextSpawnAsBoss = isBoss;
        }

        public bool HasOverrideBoss() => overrideBossCard != null;
        public void SetNextSpawnAsBoss() => nextSpawnAsBoss = true;

        /// <summary>
        /// Always returns false and spawns nothing in this stub. The game's director tries to spawn
        /// its current card near the target and reports whether it succeeded.
        /// </summary>
        public bool AttemptSpawnOnTarget(Transform spawnTarget, DirectorPlacementRule.PlacementMode placementMode = DirectorPlacementRule.PlacementMode.Direct) => false;
    }

    public class CombatSquad : NetworkBehaviour
    {
        private readonly List<CharacterMaster> membersList = new List<CharacterMaster>();
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => membersList.AsReadOnly();
        public int memberCount => membersList.Count;
        public bool defeatedServer { get; private set; }
        public bool grantBonusHealthInMultiplayer = true;

        public event Action<CharacterMaster> onMemberAddedServer;
        public event Action<CharacterMaster> onMemberDiscovered;
        public event Action<CharacterMaster> onMemberLost;
        public event Action onDefeatedServer;

        public void AddMember(CharacterMaster memberMaster)
        {
            if (!memberMaster || membersList.Contains(memberMaster)) return;
            membersList.Add(memberMaster);
            onMemberDiscovered?.Invoke(memberMaster);
            onMemberAddedServer?.Invoke(memberMaster);
        }

        public void RemoveMember(CharacterMaster memberMaster)
        {
            if (!membersList.Remove(memberMaster)) return;
            onMemberLost?.Invoke(memberMaster);
            if (membersList.Count == 0 && !defeatedServer)
            {
                defeatedServer = true;
                onDefeatedServer?.Invoke();
            }
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight = 1;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public bool preventOverhead;
        public int minimumStageCompletions;
        public UnlockableDef requiredUnlockableDef;
        public UnlockableDef forbiddenUnlockableDef;

        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;
        public SpawnCard GetSpawnCard() => spawnCard;

        public bool IsAvailable() => On.RoR2.DirectorCard.IsAvailable_Hooks.Wrap(self =>
            self.spawnCard && (!Run.instance || Run.instance.stageClearCount >= self.minimumStageCompletions))(this);
    }

    public class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard }

        public static DirectorCore instance { get; set; }

        private NodeGraph.NodeIndex[] occupiedNodes = Array.Empty<NodeGraph.NodeIndex>();
        private readonly List<GameObject> spawnedObjects = new List<GameObject>();

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }

        private bool CheckPositionFree(NodeGraph nodeGraph, NodeGraph.NodeIndex nodeIndex, SpawnCard spawnCard) =>
            Array.IndexOf(occupiedNodes, nodeIndex) < 0;

        public void AddOccupiedNode(NodeGraph nodeGraph, NodeGraph.NodeIndex nodeIndex)
        {
            Array.Resize(ref occupiedNodes, occupiedNodes.Length + 1);
            occupiedNodes[occupiedNodes.Length - 1] = nodeIndex;
        }

        // Plain: spawns the card at the rule's position (no node graph).
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest) =>
            On.RoR2.DirectorCore.TrySpawnObject_Hooks.Wrap((self, request) =>
            {
                if (request?.spawnCard == null) return null;
                DirectorPlacementRule rule = request.placementRule ?? new DirectorPlacementRule();
                // The placement mode, distances and overhead flag are ignored here, and occupied
                // nodes are never checked. The game places objects by mode through the node graph
                // and can return null when no free spot is found.
                Vector3 position = rule.spawnOnTarget ? rule.spawnOnTarget.position : rule.position;
                GameObject spawned = request.spawnCard.DoSpawn(position, Quaternion.identity, request);
                if (spawned) self.spawnedObjects.Add(spawned);
                return spawned;
            })(this, directorSpawnRequest);
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, ApproximateSimple = 2, Random = 4 }

        public Transform spawnOnTarget;
        public Vector3 position;
        public float minDistance;
        public float maxDistance;
        public bool preventOverhead;
        public PlacementMode placementMode = PlacementMode.Direct;
        public bool IgnoreSwarmsArtifact;
        public Vector3 targetPosition => spawnOnTarget ? spawnOnTarget.position : position;
    }

    public class DirectorSpawnRequest
    {
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }

        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool forbiddenFlags;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;
    }

    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites;
        public bool forbiddenAsBoss;
        public object loadout;
        public EquipmentDef[] equipmentToGrant = Array.Empty<EquipmentDef>();
        public ItemCountPair[] itemsToGrant = Array.Empty<ItemCountPair>();
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;

        // The card's prefab is a master: it is summoned with its body, on the request's team.
        protected override SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = prefab, position = position, rotation = rotation,
                summonerBodyObject = spawnRequest?.summonerBodyObject, teamIndexOverride = spawnRequest?.teamIndexOverride,
                ignoreTeamMemberLimit = spawnRequest != null && spawnRequest.ignoreTeamMemberLimit,
                inventoryToCopy = inventoryToCopy, inventoryItemCopyFilter = inventoryItemCopyFilter,
            }.Perform();
            return new SpawnResult { spawnedInstance = master ? master.gameObject : null, spawnRequest = spawnRequest, position = position, rotation = rotation, success = master };
        }
    }

    [Serializable]
    public struct ItemCountPair
    {
        public ItemDef itemDef;
        public int count;
    }

    public class InteractableSpawnCard : SpawnCard
    {
        public bool orientToFloor = true;
        public bool slightlyRandomizeOrientation = true;
        public bool skipSpawnWhenSacrificeArtifactEnabledInteractable;
        public float prismaticTrialSpawnChance = 1f;
    }

    public class CampDirector : MonoBehaviour
    {
        public float baseMonsterCredit;
        public float baseInteractableCredit;
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        [Serializable]
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = Array.Empty<Category>();

        // Each available card gets its category's weight, shared out by the cards' own weights.
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            WeightedSelection<DirectorCard> selection = new WeightedSelection<DirectorCard>();
            foreach (Category category in categories)
            {
                float total = category.cards?.Sum(card => card.selectionWeight) ?? 0;
                if (total <= 0f) continue;
                foreach (DirectorCard card in category.cards)
                    if (card.IsAvailable()) selection.AddChoice(card, category.selectionWeight * card.selectionWeight / total);
            }
            return selection;
        }
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; set; }
        public DirectorCardCategorySelection interactableCategories;
        public int sceneDirectorInteractibleCredits = 200;
        public int sceneDirectorMonsterCredits = 20;

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }
    }

    public class BossGroup : NetworkBehaviour
    {
        private static readonly List<BossGroup> instancesList = new List<BossGroup>();
        public static event Action<BossGroup> onBossGroupStartServer;
        public static event Action<BossGroup> onBossGroupDefeatedServer;

        public float bossDropChance = 0.15f;
        public bool forceTier3Reward;
        public PickupDropTable dropTable;
        public bool scaleRewardsByPlayerCount = true;
        public Transform dropPosition;
        public CombatSquad combatSquad;
        private int bossMemoryCount;
        public float totalObservedHealth { get; private set; }
        public float totalMaxObservedMaxHealth { get; private set; }

        public void ResetBossBar()
        {
            totalObservedHealth = 0f;
            totalMaxObservedMaxHealth = 0f;
        }
        private List<UniquePickup> bossDrops = new List<UniquePickup>();
        private List<PickupDropTable> bossDropTables = new List<PickupDropTable>();

        public void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        public void OnDisable() => instancesList.Remove(this);

        public static BossGroup FindBossGroup(CharacterBody body)
        {
            if (!body || !body.master) return null;
            foreach (BossGroup group in instancesList)
                if (group && group.combatSquad && group.combatSquad.readOnlyMembersList.Contains(body.master)) return group;
            return null;
        }

        /// <summary>
        /// An empty body in this stub, so a defeated group drops nothing. The game drops items from
        /// its drop tables at the drop position.
        /// </summary>
        public void DropRewards() => On.RoR2.BossGroup.DropRewards_Hooks.Wrap(boss => { })(this);

        public void OnDefeatedServer()
        {
            DropRewards();
            onBossGroupDefeatedServer?.Invoke(this);
        }
    }

    public class FogBuffController : MonoBehaviour
    {
        public TeamMask teamMask;
        public BuffDef buffDef;
        public float radius = float.PositiveInfinity;

        // Every living body of each team, the fog's teams first.
        public IEnumerable<CharacterBody> GetAffectedBodies()
        {
            for (int team = 0; team < 6; team++)
            {
                if (!teamMask.HasTeam((TeamIndex)team)) continue;
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
                    if (body && body.teamComponent && (int)body.teamComponent.teamIndex == team) yield return body;
            }
            for (int team = 0; team < 6; team++)
            {
                if (teamMask.HasTeam((TeamIndex)team)) continue;
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
                    if (body && body.teamComponent && (int)body.teamComponent.teamIndex == team) yield return body;
            }
        }
    }

    public class FogDamageController : NetworkBehaviour
    {
        public bool invertTeamFilter;
        public float tickPeriodSeconds = 0.2f;
        public float healthFractionPerSecond = 0.05f;
        public float healthFractionRampCoefficientPerSecond;
        public BuffDef dangerBuffDef;
        public float dangerBuffDuration;
    }

    // ---- Interaction ----
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
        bool ShouldProximityHighlight();
    }

    public class Interactor : NetworkBehaviour
    {
        public float maxInteractionDistance = 1f;
        public bool isRemoteOp { get; set; }

        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            foreach (MonoBehaviour behaviour in interactableObject.GetComponents<MonoBehaviour>())
                if (behaviour is IInteractable interactable && interactable.GetInteractability(this) == Interactability.Available)
                {
                    interactable.OnInteractionBegin(this);
                    GlobalEventManager.NotifyInteraction(this, interactable, interactableObject);
                    return;
                }
        }
    }

    public class InteractionDriver : MonoBehaviour
    {
        public bool highlightInteractor;
        public Interactor interactor => GetComponent<Interactor>();
        public GameObject currentInteractable { get; set; }
    }

    public class GenericInteraction : NetworkBehaviour, IInteractable
    {
        [Serializable]
        public class InteractorUnityEvent : UnityEvent<Interactor> { }

        public Interactability interactability = Interactability.Available;
        public bool shouldIgnoreSpherecastForInteractibility;
        public string contextToken;
        public InteractorUnityEvent onActivation = new InteractorUnityEvent();
        public bool shouldShowOnScanner = true;
        public bool shouldProximityHighlight = true;

        public string GetContextString(Interactor activator) => Language.GetString(contextToken);
        public Interactability GetInteractability(Interactor activator) => interactability;
        public void OnInteractionBegin(Interactor activator) => onActivation.Invoke(activator);
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => shouldIgnoreSpherecastForInteractibility;
        public bool ShouldShowOnScanner() => shouldShowOnScanner;
        public bool ShouldProximityHighlight() => shouldProximityHighlight;
    }

    public class GenericPickupController : NetworkBehaviour, IInteractable
    {
        [Flags]
        public enum PickupArtifactFlag { COMMAND = 1, DELUSION = 2, NO_PICKER = 4 }

        public struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public UniquePickup pickup;
            public GameObject prefabOverride;
            public PickupPickerController.Option[] pickerOptions;
            public ChestBehavior chest;
            public PickupArtifactFlag artifactFlag;
            public bool duplicated;
            public bool recycled;
            public PickupIndex pickupIndex => pickup.pickupIndex;
        }

        public UniquePickup pickup;
        public bool recycled;
        public bool Duplicated;
        public PickupArtifactFlag artifactFlag;
        public ChestBehavior chestGeneratedFrom;

        public static GenericPickupController CreatePickup(in CreatePickupInfo createPickupInfo)
        {
            GameObject pickupObject = createPickupInfo.prefabOverride
                ? UnityEngine.Object.Instantiate(createPickupInfo.prefabOverride, createPickupInfo.position, createPickupInfo.rotation)
                : new GameObject("GenericPickup");
            pickupObject.transform.position = createPickupInfo.position;
            GenericPickupController controller = pickupObject.GetComponent<GenericPickupController>() ?? pickupObject.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            controller.recycled = createPickupInfo.recycled;
            controller.Duplicated = createPickupInfo.duplicated;
            controller.artifactFlag = createPickupInfo.artifactFlag;
            controller.chestGeneratedFrom = createPickupInfo.chest;
            return controller;
        }

        public static bool BodyHasPickupPermission(CharacterBody body, UniquePickup pickupState) =>
            On.RoR2.GenericPickupController.BodyHasPickupPermission_Hooks.Wrap((b, p) => b && b.inventory)(body, pickupState);

        /// <summary>
        /// Does nothing in this stub. The game sends the pickup notification to clients.
        /// </summary>
        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickupState) { }

        // Plain: the body's inventory receives the item or equipment.
        public void AttemptGrant(CharacterBody body) => On.RoR2.GenericPickupController.AttemptGrant_Hooks.Wrap((self, b) =>
        {
            if (!b || !b.inventory || !BodyHasPickupPermission(b, self.pickup)) return;
            PickupDef def = PickupCatalog.GetPickupDef(self.pickup.pickupIndex);
            if (def == null) return;
            if (def.itemIndex != ItemIndex.None) b.inventory.GiveItemPermanent(def.itemIndex, 1);
            else if (def.equipmentIndex != EquipmentIndex.None) b.inventory.SetEquipmentIndex(def.equipmentIndex);
            else return;
            if (b.master) SendPickupMessage(b.master, self.pickup);
            Destroy(self.gameObject);
        })(this, body);

        public string GetContextString(Interactor activator) => null;
        public Interactability GetInteractability(Interactor activator) => Interactability.Available;
        public void OnInteractionBegin(Interactor activator) { if (activator) AttemptGrant(activator.GetComponent<CharacterBody>()); }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => true;
    }

    public class BarrelInteraction : NetworkBehaviour, IInteractable
    {
        public int goldReward;
        public uint expReward;
        public string displayNameToken = "BARREL1_NAME";
        public string contextToken;
        public bool opened { get; private set; }

        public string GetContextString(Interactor activator) => Language.GetString(contextToken);
        public Interactability GetInteractability(Interactor activator) => opened ? Interactability.Disabled : Interactability.Available;

        public void OnInteractionBegin(Interactor activator) => On.RoR2.BarrelInteraction.OnInteractionBegin_Hooks.Wrap((self, who) =>
        {
            if (self.opened) return;
            self.opened = true;
            CharacterBody body = who ? who.GetComponent<CharacterBody>() : null;
            if (body && body.master) body.master.GiveMoney((uint)Math.Max(0, self.goldReward));
        })(this, activator);

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => !opened;
        public bool ShouldProximityHighlight() => true;
    }

    public class ChestBehavior : NetworkBehaviour
    {
        public PickupDropTable dropTable;
        public Transform dropTransform;
        public float dropUpVelocityStrength = 20f;
        public float dropForwardVelocityStrength = 2f;
        public int minDropCount = 1;
        public int maxDropCount = 1;
        public bool isChestOpened { get; private set; }
        public UniquePickup currentPickup { get; set; }

        public void Open() => isChestOpened = true;
    }

    public class ChestRevealer : NetworkBehaviour
    {
        public float radius = 10f;
        public float pulseTravelSpeed = 10f;
        public float revealDuration = 10f;
        public float pulseInterval = 1f;

        /// <summary>
        /// Reveals nothing in this stub. The game's pulse reveals interactables within the radius
        /// for the reveal duration.
        /// </summary>
        public void Pulse() => On.RoR2.ChestRevealer.Pulse_Hooks.Wrap(self => { })(this);
    }

    public class BazaarController : MonoBehaviour
    {
        public static BazaarController instance { get; private set; }
        public GameObject shopkeeper;
        public Transform seerStations;

        public void Awake() => instance = this;

        public void Start() => On.RoR2.BazaarController.Start_Hooks.Wrap(self => { })(this);
    }

    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { custom = 3 }

        public Renderer targetRenderer;
        public float strength = 1f;
        public HighlightColor highlightColor;
        public Color CustomColor = Color.white;
        public bool isOn;

        public Color GetColor() => highlightColor == HighlightColor.custom ? CustomColor : Color.white;
    }

    public class Indicator
    {
        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
            this.owner = owner;
            this.visualizerPrefab = visualizerPrefab;
        }

        public GameObject owner { get; }
        public GameObject visualizerPrefab { get; set; }
        public Transform targetTransform { get; set; }
        public GameObject visualizerInstance { get; private set; }
        public Transform visualizerTransform => visualizerInstance ? visualizerInstance.transform : null;
        public bool hasVisualizer => visualizerInstance;
        private bool _active;

        // Shows a copy of the visualizer while active.
        public bool active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                if (value && !visualizerInstance && visualizerPrefab)
                {
                    visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab);
                    visualizerInstance.SetActive(true);
                }
                else if (!value && visualizerInstance)
                {
                    UnityEngine.Object.Destroy(visualizerInstance);
                    visualizerInstance = null;
                }
            }
        }

        public void SetVisualizerPrefab(GameObject newVisualizerPrefab)
        {
            visualizerPrefab = newVisualizerPrefab;
            if (!visualizerInstance) return;
            UnityEngine.Object.Destroy(visualizerInstance);
            visualizerInstance = null;
            if (_active && newVisualizerPrefab)
            {
                visualizerInstance = UnityEngine.Object.Instantiate(newVisualizerPrefab);
                visualizerInstance.SetActive(true);
            }
        }
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public class DestroyOnParticleEnd : MonoBehaviour
    {
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        public bool resetAgeOnDisable;
        public float age { get; set; }
    }

    public class InstantiatePrefabBehavior : MonoBehaviour
    {
        public GameObject prefab;
        public Transform targetTransform;
        public bool copyTargetRotation;
        public bool parentToTarget;
        public bool instantiateOnStart = true;
        public bool networkedPrefab;
        public int interactableCredit;

        public void InstantiatePrefab() => On.RoR2.InstantiatePrefabBehavior.InstantiatePrefab_Hooks.Wrap(self =>
        {
            if (!self.prefab) return;
            Transform target = self.targetTransform ? self.targetTransform : self.transform;
            GameObject instance = UnityEngine.Object.Instantiate(self.prefab, target.position, self.copyTargetRotation ? target.rotation : Quaternion.identity);
            if (self.parentToTarget) instance.transform.SetParent(target, true);
            instance.SetActive(true);
        })(this);
    }

    public class BuffWard : NetworkBehaviour
    {
        public enum BuffWardShape { Sphere }

        public BuffWardShape shape;
        public float radius;
        public BuffDef buffDef;
        public float buffDuration;
        public bool expires;
        public float expireDuration;
        public bool animateRadius;
        public AnimationCurve radiusCoefficientCurve;
        public Transform rangeIndicator;
    }

    public class HuntressTracker : MonoBehaviour
    {
        public float maxTrackingDistance = 20f;
        public float maxTrackingAngle = 20f;
        public float trackerUpdateFrequency = 10f;
        public GameObject trackingPrefab;
        public HurtBox trackingTarget { get; set; }
        public HurtBox GetTrackingTarget() => trackingTarget;
    }

    public class DroneTechIndicatorController : MonoBehaviour
    {
        // Which reticle shows: "neutral", "heal" or "attack".
        public string shownReticle { get; private set; } = "neutral";

        public void ShowNeutralReticle(bool instant) => shownReticle = "neutral";
        public void ShowHealReticle(bool instant) => shownReticle = "heal";
        public void ShowAttackReticle(bool instant) => shownReticle = "attack";
    }

    public class DroneCombinerController : NetworkBehaviour
    {
    }

    public class DroneScrapperController : NetworkBehaviour
    {
    }

    public class DroneWeaponsBoostBehavior : CharacterBody.ItemBehavior
    {
        public void Start() { }
        public void OnDisable() { }
    }

    public class FireAuraController : NetworkBehaviour
    {
        public GameObject owner;
        /// <summary>
        /// Empty in this stub, so the aura does nothing each physics step, unlike the game's
        /// controller.
        /// </summary>
        public void FixedUpdate() { }
    }

    public class FireballVehicle : MonoBehaviour
    {
        public float duration = 1f;
        public float blastDamageCoefficient;
        public void FixedUpdate() { }
        public void DetonateServer() { }
    }

    public class GhostGunController : MonoBehaviour
    {
        public GameObject owner;
        public void FixedUpdate() { }
    }

    public class IcicleAuraController : NetworkBehaviour
    {
        public CharacterBody cachedOwnerInfo;
        public void FixedUpdate() { }
    }

    public class DrifterBagController : NetworkBehaviour
    {
        public GameObject passengerObject { get; private set; }

        public void AssignPassenger(GameObject passenger) =>
            On.RoR2.DrifterBagController.AssignPassenger_Hooks.Wrap((self, p) => self.passengerObject = p)(this, passenger);
    }

    // ---- Pickup drop tables ----
    public class BasicPickupDropTable : PickupDropTable
    {
        public float tier1Weight = 0.8f;
        public float tier2Weight = 0.2f;
        public float tier3Weight = 0.01f;
        public float bossWeight;
        public float lunarEquipmentWeight;
        public float lunarItemWeight;
        public float lunarCombinedWeight;
        public float equipmentWeight;
        public float voidTier1Weight;
        public float voidTier2Weight;
        public float voidTier3Weight;
        public float voidBossWeight;
        public ItemTag[] requiredItemTags = Array.Empty<ItemTag>();
        public ItemTag[] bannedItemTags = Array.Empty<ItemTag>();
        private WeightedSelection<UniquePickup> selector = new WeightedSelection<UniquePickup>();

        public override int GetPickupCount() => selector.Count;

        // Refills the selector: the catalogued items of each tier and the droppable equipment, each
        // group sharing its tier's weight, plus the run's lunar drop lists.
        public void RegenerateDropTable(Run run)
        {
            selector = new WeightedSelection<UniquePickup>();
            if (!run) return;
            AddTier(ItemTier.Tier1, tier1Weight);
            AddTier(ItemTier.Tier2, tier2Weight);
            AddTier(ItemTier.Tier3, tier3Weight);
            AddTier(ItemTier.Boss, bossWeight);
            AddTier(ItemTier.VoidTier1, voidTier1Weight);
            AddTier(ItemTier.VoidTier2, voidTier2Weight);
            AddTier(ItemTier.VoidTier3, voidTier3Weight);
            AddTier(ItemTier.VoidBoss, voidBossWeight);
            Add(EquipmentCatalog.equipmentDefs.Where(e => e && e.canDrop && !e.isLunar && !e.isBoss)
                .Select(e => PickupCatalog.FindPickupIndex(e.equipmentIndex)).ToList(), equipmentWeight);
            Add(run.availableLunarItemDropList, lunarItemWeight + lunarCombinedWeight);
            Add(run.availableLunarEquipmentDropList, lunarEquipmentWeight + lunarCombinedWeight);
        }

        private void AddTier(ItemTier tier, float weight) =>
            Add(ItemCatalog.allItemDefs.Where(d => d && d.tier == tier && !d.hidden && Passes(d))
                .Select(d => PickupCatalog.FindPickupIndex(d.itemIndex)).ToList(), weight);

        private bool Passes(ItemDef def) =>
            requiredItemTags.All(def.ContainsTag) && !bannedItemTags.Any(def.ContainsTag);

        private void Add(List<PickupIndex> pickups, float weight)
        {
            if (pickups == null) return;
            pickups = pickups.Where(p => p != PickupIndex.none).ToList();
            if (weight <= 0f || pickups.Count == 0) return;
            foreach (PickupIndex pickup in pickups) selector.AddChoice(new UniquePickup(pickup), weight / pickups.Count);
        }

        protected override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng) =>
            selector.Count == 0 ? default : selector.Evaluate(rng.nextNormalizedFloat);
    }

    public class ExplicitPickupDropTable : PickupDropTable
    {
        [Serializable]
        public struct StringEntry
        {
            public string pickupName;
            public float pickupWeight;
        }

        [Serializable]
        public struct PickupDefEntry
        {
            public UnityEngine.Object pickupDef;
            public float pickupWeight;
        }

        public StringEntry[] entries = Array.Empty<StringEntry>();
        public PickupDefEntry[] pickupEntries = Array.Empty<PickupDefEntry>();

        public override int GetPickupCount() => entries.Length + pickupEntries.Length;

        protected override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng)
        {
            WeightedSelection<UniquePickup> selection = new WeightedSelection<UniquePickup>();
            foreach (StringEntry entry in entries)
            {
                PickupIndex index = PickupCatalog.FindPickupIndex(entry.pickupName);
                if (index != PickupIndex.none && entry.pickupWeight > 0f) selection.AddChoice(new UniquePickup(index), entry.pickupWeight);
            }
            foreach (PickupDefEntry entry in pickupEntries)
            {
                PickupIndex index = entry.pickupDef switch
                {
                    ItemDef item => PickupCatalog.FindPickupIndex(item.itemIndex),
                    EquipmentDef equipment => PickupCatalog.FindPickupIndex(equipment.equipmentIndex),
                    _ => PickupIndex.none
                };
                if (index != PickupIndex.none && entry.pickupWeight > 0f) selection.AddChoice(new UniquePickup(index), entry.pickupWeight);
            }
            return selection.Count == 0 ? default : selection.Evaluate(rng.nextNormalizedFloat);
        }
    }

    // ---- Missions and scene controllers ----
    public class HoldoutZoneController : NetworkBehaviour
    {
        public float baseRadius = 60f;
        public float baseChargeDuration = 90f;
        public float charge { get; set; }
        public bool isCharged => charge >= 1f;

        public void FullyChargeHoldoutZone() => charge = 1f;
    }


    public class ArenaMissionController : NetworkBehaviour
    {
        public static ArenaMissionController instance { get; private set; }
        public int totalRoundsMax = 9;
        public int clearedRounds { get; set; }
        public GameObject[] nullWards = Array.Empty<GameObject>();

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }

        public void EndRound() => On.RoR2.ArenaMissionController.EndRound_Hooks.Wrap(self => self.clearedRounds++)(this);
    }

    public class GoldshoresMissionController : NetworkBehaviour
    {
        public static GoldshoresMissionController instance { get; private set; }
        public Transform arenaCenter;
        public Vector3 playerTPLoc1;
        public Vector3 playerTPLoc2;
        public Vector3 playerTPLoc3;
        public Vector3 playerTPLoc4;
        public readonly List<GameObject> beaconInstanceList = new List<GameObject>();
        public int beaconsActive { get; set; }
        public int beaconsRequiredToSpawnBoss = 4;
        public EntityStateMachine entityStateMachine;

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }
    }

    public class EscapeSequenceController : NetworkBehaviour
    {
        public float countdownDuration = 60f;
        public bool isInMainSequence { get; private set; }

        public void BeginEscapeSequence() =>
            On.RoR2.EscapeSequenceController.BeginEscapeSequence_Hooks.Wrap(self => self.isInMainSequence = true)(this);
    }

    public class ExperienceManager : MonoBehaviour
    {
        public static ExperienceManager instance { get; private set; }

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }

        public void AwardExperience(Vector3 origin, CharacterBody body, ulong amount) =>
            On.RoR2.ExperienceManager.AwardExperience_Hooks.Wrap((self, o, b, a) =>
            {
                // The orb's experience is a pending award for the body's whole team.
                if (b && b.teamComponent) self.AddPendingAward(Time.fixedTime, b.teamComponent.teamIndex, a);
            })(this, origin, body, amount);

        /// <summary>
        /// The experience is given to the team at once in this stub, and the award time is ignored.
        /// The game queues the award and pays it out once that time is reached.
        /// </summary>
        public void AddPendingAward(float awardTime, TeamIndex recipient, ulong awardAmount) =>
            On.RoR2.ExperienceManager.AddPendingAward_Hooks.Wrap((self, t, team, a) => TeamManager.instance?.GiveTeamExperience(team, a))(this, awardTime, recipient, awardAmount);
    }

    public class ConvertPlayerMoneyToExperience : MonoBehaviour
    {
        /// <summary>
        /// Converts nothing in this stub. In the game, this component turns the players' money into
        /// experience over time.
        /// </summary>
        public void FixedUpdate() => On.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate_Hooks.Wrap(self => { })(this);
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
        public uint expReward;
        public PickupDropTable bossDropTable;

        public void OnKilledServer(DamageReport damageReport) => On.RoR2.DeathRewards.OnKilledServer_Hooks.Wrap((self, report) =>
        {
            // The kill's gold is shared by the killer's team.
            if (report != null && TeamManager.instance) TeamManager.instance.GiveTeamMoney(report.attackerTeamIndex, self.goldReward);
        })(this, damageReport);
    }

    public static class GoldTitanManager
    {
        public static event Action onGoldTitanSpawned;

        /// <summary>
        /// Always false in this stub, so no titans ever channel. The game starts the channel when
        /// it can and reports whether it did.
        /// </summary>
        public static bool TryStartChannelingTitansServer(object channeler, Vector3 approximatePosition, Vector3? lookAtPosition = null, Action channelEndCallback = null) => false;
        // Plain: the team whose members hold the most items, and that count.
        public static void CalcTitanPowerAndBestTeam(out int totalItemCount, out TeamIndex teamIndex)
        {
            On.RoR2.GoldTitanManager.orig_CalcTitanPowerAndBestTeam body = (out int count, out TeamIndex team) =>
            {
                count = 0;
                team = TeamIndex.None;
                Dictionary<TeamIndex, int> totals = new Dictionary<TeamIndex, int>();
                foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                {
                    if (!master || !master.inventory) continue;
                    int items = master.inventory.itemAcquisitionOrder.Sum(i => master.inventory.GetItemCountEffective(i));
                    totals.TryGetValue(master.teamIndex, out int sum);
                    totals[master.teamIndex] = sum + items;
                }
                foreach (KeyValuePair<TeamIndex, int> pair in totals)
                    if (pair.Value > count) { count = pair.Value; team = pair.Key; }
            };
            On.RoR2.GoldTitanManager.CalcTitanPowerAndBestTeam_Hooks.Wrap(body)(out totalItemCount, out teamIndex);
        }
    }

    public class GameEndingController : MonoBehaviour
    {
        public GameEndingDef gameEndingDef;
    }

    public class HealingPulse
    {
        public Vector3 origin;
        public float radius;
        public float healAmount;
        public float healFractionValue;
        public float overShield;
        public float finalRadius;
        public float duration;
        public TeamIndex teamIndex;

        public void HealAll()
        {
            foreach (HealthComponent health in HealthComponent.readOnlyInstancesList.ToArray())
            {
                if (!health || !health.body || !health.body.teamComponent || health.body.teamComponent.teamIndex != teamIndex) continue;
                if (Vector3.Distance(origin, health.body.corePosition) > finalRadius) continue;
                health.Heal(healAmount + healFractionValue * health.fullHealth, default, true);
            }
        }
    }

    public class EscapeSequenceExtractionZone : MonoBehaviour
    {
        public TeamIndex teamIndex;
        public float radius = 10f;
    }

    public class AffixBeadAttachment : NetworkBehaviour
    {
        public TeamIndex teamIndex;
        public GameObject projectilePrefab;
        public void FireProjectile() { }
    }

    public class BarrageOnBossBehaviour : CharacterBody.ItemBehavior
    {
        public void OnEnable() { }
    }

    public class HalcyoniteShrineInteractable : NetworkBehaviour
    {
        public int maxTargets;
        public float goldDrainValue;
    }

    public class GameOverController : NetworkBehaviour
    {
        public static GameOverController instance { get; private set; }
        public bool shouldDisplayGameEndReportPanels { get; set; } = true;
        public RunReport runReport { get; set; }

        public void OnEnable() => instance = this;
        public void OnDisable() { if (instance == this) instance = null; }
    }

    public class EclipseRun : Run
    {
        public const int minEclipseLevel = 1;
        public const int maxEclipseLevel = 8;

        public static DifficultyIndex GetEclipseDifficultyIndex(int eclipseLevel) =>
            DifficultyIndex.Eclipse1 + (Math.Max(minEclipseLevel, Math.Min(maxEclipseLevel, eclipseLevel)) - 1);

        public static int GetEclipseLevelFromRuleBook(RuleBook ruleBook)
        {
            DifficultyIndex difficulty = ruleBook != null ? ruleBook.FindDifficulty() : DifficultyIndex.Invalid;
            return difficulty >= DifficultyIndex.Eclipse1 && difficulty <= DifficultyIndex.Eclipse8 ? difficulty - DifficultyIndex.Eclipse1 + 1 : 0;
        }

        public static int GetLocalUserSurvivorCompletedEclipseLevel(LocalUser localUser, SurvivorDef survivorDef) => CompletedLevel(localUser?.userProfile, survivorDef);
        public static int GetNetworkUserSurvivorCompletedEclipseLevel(NetworkUser networkUser, SurvivorDef survivorDef) => CompletedLevel(networkUser ? networkUser.userProfile : null, survivorDef);

        private static int CompletedLevel(UserProfile profile, SurvivorDef survivorDef) =>
            profile != null && survivorDef && profile.completedEclipseLevels.TryGetValue(survivorDef, out int level) ? level : 0;

        public override void OverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed) =>
            On.RoR2.EclipseRun.OverrideRuleChoices_Hooks.Wrap((self, include, exclude, seed) => self.BaseOverrideRuleChoices(include, exclude, seed))(this, mustInclude, mustExclude, runSeed);

        private void BaseOverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed) =>
            base.OverrideRuleChoices(mustInclude, mustExclude, runSeed);
    }

    public class InfiniteTowerRun : Run
    {
        [SerializeField] private InteractableSpawnCard initialSafeWardCard;
        [SerializeField] private float spawnMaxRadius = 30f;
        public int waveIndex { get; set; }
    }
}
