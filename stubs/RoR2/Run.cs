// Stand-in for the game's RoR2 assembly (run, rules, randomness), written from this plugin's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; set; }

        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RuleBook> onRunSetRuleBookGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        private static int ambientLevelCap = 99;

        public string nameToken;
        public bool userPickable = true;
        public SceneCollection startingSceneGroup;
        public PickupDropTable rebirthDropTable;

        public RuleBook ruleBook = new RuleBook();
        public ulong seed;
        /// <summary>
        /// All four generators start from fixed seeds here and never from seed, so every run rolls
        /// the same numbers; the game seeds them from the run's seed when the run starts.
        /// </summary>
        public Xoroshiro128Plus nextStageRng = new Xoroshiro128Plus(1);
        public Xoroshiro128Plus stageRng = new Xoroshiro128Plus(3);
        public Xoroshiro128Plus treasureRng = new Xoroshiro128Plus(5);
        public Xoroshiro128Plus spawnRng = new Xoroshiro128Plus(6);

        public DifficultyIndex selectedDifficulty { get; set; }
        public int stageClearCount;
        public int loopClearCount => stageClearCount / 5;
        public float difficultyCoefficient = 1f;
        public float compensatedDifficultyCoefficient = 1f;
        public float oneOverCoefficient = 1f;
        public float oneOverCompensatedDifficultyCoefficientSquared = 1f;
        public bool isRunWeekly;
        public bool isGameOverServer;
        public SceneDef nextStageScene;
        public GameEndingDef gameOverEnding;
        public int participatingPlayerCount { get; set; } = 1;
        public int livingPlayerCount = 1;
        public float fixedTime;

        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarEquipmentDropList = new List<PickupIndex>();

        public readonly HashSet<ItemIndex> availableItems = new HashSet<ItemIndex>();
        public readonly HashSet<EquipmentIndex> availableEquipment = new HashSet<EquipmentIndex>();
        public readonly HashSet<DroneIndex> availableDrones = new HashSet<DroneIndex>();
        public readonly HashSet<ExpansionDef> expansionsEnabled = new HashSet<ExpansionDef>();

        private readonly HashSet<string> eventFlags = new HashSet<string>();
        private readonly HashSet<string> unlocksGranted = new HashSet<string>();
        private float runStopwatch;
        private bool runStopwatchPaused;
        private bool forcePauseRunStopwatch;

        public float ambientLevel { get; protected set; } = 1f;
        public int ambientLevelFloor { get; protected set; } = 1;

        public int NetworkstageClearCount { get => stageClearCount; set => stageClearCount = value; }

        protected virtual void Awake() { }

        protected virtual void OnEnable() { instance = this; }

        protected virtual void OnDisable() { if (instance == this) instance = null; }

        /// <summary>
        /// Start only raises onRunStartGlobal in this stub; the game's Start also sets up the run's
        /// generators, item availability and first stage.
        /// </summary>
        protected virtual void Start() { onRunStartGlobal?.Invoke(this); }

        protected virtual void OnDestroy() { onRunDestroyGlobal?.Invoke(this); }

        public float GetRunStopwatch() => runStopwatch;

        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * Mathf.Pow(difficultyCoefficient, 1.25f));

        private void SetRunStopwatchPaused(bool isPaused) => runStopwatchPaused = isPaused;

        public void SetForcePauseRunStopwatch(bool isPaused) => forcePauseRunStopwatch = isPaused;

        public bool GetEventFlag(string name) => eventFlags.Contains(name);

        public void SetEventFlag(string name) => eventFlags.Add(name);

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => expansionDef && expansionsEnabled.Contains(expansionDef);

        public bool IsItemAvailable(ItemIndex itemIndex) => availableItems.Contains(itemIndex);

        public bool IsEquipmentAvailable(EquipmentIndex equipmentIndex) => availableEquipment.Contains(equipmentIndex);

        public bool IsDroneAvailable(DroneIndex droneIndex) => availableDrones.Contains(droneIndex);

        public bool IsPickupAvailable(PickupIndex pickupIndex)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null) return false;
            if (def.itemIndex != ItemIndex.None) return IsItemAvailable(def.itemIndex);
            if (def.equipmentIndex != EquipmentIndex.None) return IsEquipmentAvailable(def.equipmentIndex);
            return true;
        }

        public bool CanPickStage(SceneDef sceneDef) => sceneDef && (!sceneDef.requiredExpansion || IsExpansionEnabled(sceneDef.requiredExpansion));

        public void GrantUnlockToAllParticipatingPlayers(UnlockableDef unlockableDef) { if (unlockableDef) unlocksGranted.Add(unlockableDef.cachedName); }

        /// <summary>
        /// An unlockable counts as unlocked here only after GrantUnlockToAllParticipatingPlayers
        /// received it, matched by cachedName; the game checks the unlocks held by the run's users.
        /// </summary>
        public bool IsUnlockableUnlocked(UnlockableDef unlockableDef) => !unlockableDef || unlocksGranted.Contains(unlockableDef.cachedName);

        public virtual void OverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed) =>
            global::On.RoR2.Run.OverrideRuleChoices_Hooks.Wrap((self, include, exclude, s) => { })(this, mustInclude, mustExclude, runSeed);

        public void SetRuleBook(RuleBook newRuleBook)
        {
            ruleBook.Copy(newRuleBook);
            DifficultyIndex difficulty = ruleBook.FindDifficulty();
            if (difficulty != DifficultyIndex.Invalid) selectedDifficulty = difficulty;
            onRunSetRuleBookGlobal?.Invoke(this, ruleBook);
        }

        public void RecalculateDifficultyCoefficent() =>
            global::On.RoR2.Run.RecalculateDifficultyCoefficent_Hooks.Wrap(self => self.RecalculateDifficultyCoefficentInternal())(this);

        protected void RecalculateDifficultyCoefficentInternal()
        {
            // No level-up event is raised here when ambientLevelFloor rises, unlike the game,
            // which announces each new ambient level.
            DifficultyDef difficulty = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
            float scaling = difficulty != null ? difficulty.scalingValue : 1f;
            float minutes = runStopwatch / 60f;
            float playerFactor = 1f + 0.3f * (participatingPlayerCount - 1);
            float timeFactor = 0.0506f * scaling * Mathf.Pow(participatingPlayerCount, 0.2f);
            float stageFactor = Mathf.Pow(1.15f, stageClearCount);
            compensatedDifficultyCoefficient = (playerFactor + timeFactor * minutes) * stageFactor;
            difficultyCoefficient = compensatedDifficultyCoefficient;
            oneOverCoefficient = 1f / difficultyCoefficient;
            oneOverCompensatedDifficultyCoefficientSquared = 1f / (compensatedDifficultyCoefficient * compensatedDifficultyCoefficient);
            float level = 1f + (difficultyCoefficient - playerFactor) / 0.33f;
            ambientLevel = Mathf.Min(level, ambientLevelCap);
            ambientLevelFloor = Mathf.Max(1, Mathf.FloorToInt(ambientLevel));
        }

        public virtual void OnServerSceneChanged(string sceneName) =>
            global::On.RoR2.Run.OnServerSceneChanged_Hooks.Wrap((self, name) => { })(this, sceneName);

        public virtual void OnPlayerSpawnPointsPlaced(SceneDirector sceneDirector) =>
            global::On.RoR2.Run.OnPlayerSpawnPointsPlaced_Hooks.Wrap((self, director) => { })(this, sceneDirector);

        public virtual void BeginGameOver(GameEndingDef gameEndingDef) =>
            global::On.RoR2.Run.BeginGameOver_Hooks.Wrap((self, ending) =>
            {
                // Game over only sets the flag and the ending in this stub; the game also builds
                // the run report and starts the end-of-run sequence.
                if (self.isGameOverServer) return;
                self.isGameOverServer = true;
                self.gameOverEnding = ending;
            })(this, gameEndingDef);

        public virtual void AdvanceStage(SceneDef nextScene) =>
            global::On.RoR2.Run.AdvanceStage_Hooks.Wrap((self, scene) =>
            {
                // No scene is loaded here; the game advances by changing the network scene to the
                // chosen stage.
                self.stageClearCount++;
                self.nextStageScene = scene;
            })(this, nextScene);

        public void PickNextStageScene(WeightedSelection<SceneDef> choices) =>
            global::On.RoR2.Run.PickNextStageScene_Hooks.Wrap((self, c) =>
            {
                // The pick is always weighted by the given choices and ignores the Misc.StageOrder
                // rule; in the game, when that rule is set to Random, the next stage is drawn from
                // all valid stages instead.
                if (c != null && c.Count > 0) self.nextStageScene = c.Evaluate(self.nextStageRng.nextNormalizedFloat);
            })(this, choices);

        public virtual void OnClientGameOver(RunReport runReport) => onClientGameOverGlobal?.Invoke(this, runReport);

        private void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (!runStopwatchPaused && !forcePauseRunStopwatch) runStopwatch += Time.fixedDeltaTime;
        }

        public struct FixedTimeStamp : IEquatable<FixedTimeStamp>, IComparable<FixedTimeStamp>
        {
            public readonly float t;

            public FixedTimeStamp(float t) { this.t = t; }

            private static float tNow => instance ? instance.fixedTime : Time.fixedTime;

            public static FixedTimeStamp now => new FixedTimeStamp(tNow);
            public static readonly FixedTimeStamp positiveInfinity = new FixedTimeStamp(float.PositiveInfinity);
            public static readonly FixedTimeStamp negativeInfinity = new FixedTimeStamp(float.NegativeInfinity);

            public float timeUntil => t - tNow;
            public float timeSince => tNow - t;
            public bool hasPassed => t <= tNow;
            public bool isPositiveInfinity => float.IsPositiveInfinity(t);
            public bool isNegativeInfinity => float.IsNegativeInfinity(t);

            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);
            public static FixedTimeStamp operator -(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t - b);
            public static float operator -(FixedTimeStamp a, FixedTimeStamp b) => a.t - b.t;
            public static bool operator <(FixedTimeStamp a, FixedTimeStamp b) => a.t < b.t;
            public static bool operator >(FixedTimeStamp a, FixedTimeStamp b) => a.t > b.t;
            public static bool operator <=(FixedTimeStamp a, FixedTimeStamp b) => a.t <= b.t;
            public static bool operator >=(FixedTimeStamp a, FixedTimeStamp b) => a.t >= b.t;
            public static bool operator ==(FixedTimeStamp a, FixedTimeStamp b) => a.t == b.t;
            public static bool operator !=(FixedTimeStamp a, FixedTimeStamp b) => a.t != b.t;

            public bool Equals(FixedTimeStamp other) => t.Equals(other.t);
            public override bool Equals(object obj) => obj is FixedTimeStamp other && Equals(other);
            public override int GetHashCode() => t.GetHashCode();
            public int CompareTo(FixedTimeStamp other) => t.CompareTo(other.t);
            public override string ToString() => "FixedTimeStamp{ t=" + t + " }";
        }
    }

    public class RunArtifactManager : NetworkBehaviour
    {
        public static RunArtifactManager instance { get; set; }

        public static event Action<RunArtifactManager, ArtifactDef> onArtifactEnabledGlobal;
        public static event Action<RunArtifactManager, ArtifactDef> onArtifactDisabledGlobal;

        private readonly HashSet<ArtifactIndex> enabled = new HashSet<ArtifactIndex>();

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && IsArtifactEnabled(artifactDef.artifactIndex);

        public bool IsArtifactEnabled(ArtifactIndex artifactIndex) => enabled.Contains(artifactIndex);

        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (!artifactDef) return;
            if (newEnabled)
            {
                if (enabled.Add(artifactDef.artifactIndex)) onArtifactEnabledGlobal?.Invoke(this, artifactDef);
            }
            else if (enabled.Remove(artifactDef.artifactIndex)) onArtifactDisabledGlobal?.Invoke(this, artifactDef);
        }
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public RuleBook ruleBook = new RuleBook();
        public ulong seed;
        public float runStopwatchValue;
        public PlayerInfo[] playerInfos = Array.Empty<PlayerInfo>();

        public PlayerInfo FindPlayerInfo(LocalUser localUser)
        {
            foreach (PlayerInfo info in playerInfos)
                if (info != null && localUser != null && info.localUser == localUser) return info;
            return null;
        }

        public static RunReport Generate(Run run, GameEndingDef gameEnding)
        {
            RunReport report = new RunReport { gameEnding = gameEnding };
            if (run)
            {
                report.ruleBook.Copy(run.ruleBook);
                report.seed = run.seed;
                report.runStopwatchValue = run.GetRunStopwatch();
            }
            List<PlayerInfo> infos = new List<PlayerInfo>();
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                infos.Add(PlayerInfo.Generate(player, gameEnding));
            report.playerInfos = infos.ToArray();
            return report;
        }

        public class PlayerInfo
        {
            public CharacterMaster master;
            public NetworkUser networkUser;
            public LocalUser localUser;
            public string name;
            public BodyIndex bodyIndex = BodyIndex.None;
            public int[] itemStacks = Array.Empty<int>();
            public EquipmentIndex[] equipment = Array.Empty<EquipmentIndex>();
            public string finalMessageToken;

            public bool isLocalPlayer => localUser != null;

            public static PlayerInfo Generate(PlayerCharacterMasterController playerCharacterMasterController, GameEndingDef gameEnding) =>
                global::On.RoR2.RunReport.PlayerInfo.Generate_Hooks.Wrap((player, ending) =>
                {
                    // Only the master, the user, the name, the ending text and the item stacks are
                    // filled in here; bodyIndex stays None and equipment stays empty, while the
                    // game records the player's body and equipment too.
                    PlayerInfo info = new PlayerInfo();
                    if (player)
                    {
                        info.master = player.master;
                        info.networkUser = player.networkUser;
                        info.name = player.networkUser ? player.networkUser.userName : null;
                        info.finalMessageToken = ending ? ending.endingTextToken : null;
                        // The report keeps the master's item stacks as they stand at the end.
                        Inventory inventory = player.master ? player.master.inventory : null;
                        if (inventory)
                        {
                            info.itemStacks = new int[ItemCatalog.itemCount];
                            for (int i = 0; i < info.itemStacks.Length; i++) info.itemStacks[i] = inventory.GetItemCountPermanent((ItemIndex)i);
                        }
                    }
                    return info;
                })(playerCharacterMasterController, gameEnding);
        }
    }

    public class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; set; }

        public class GameModeConVar : RoR2.ConVar.BaseConVar
        {
            public static readonly GameModeConVar instance = new GameModeConVar("gamemode", default, "ClassicRun", "Sets the game mode of the next run.");

            public GameModeConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { }
        }

        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        private readonly RuleBook ruleBookBuffer = new RuleBook();
        public bool launched;

        public RuleBook readOnlyRuleBook => ruleBookBuffer;

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }

        public void SetRuleBook(RuleBook newRuleBook) => ruleBookBuffer.Copy(newRuleBook);

        /// <summary>
        /// Does nothing in this stub; the game works out here which rule choices are available to
        /// pick.
        /// </summary>
        public void RecalculateModifierAvailability() { }

        public void StartLaunch() =>
            global::On.RoR2.PreGameController.StartLaunch_Hooks.Wrap(self => { self.launched = true; })(this);

        public void StartRun() =>
            global::On.RoR2.PreGameController.StartRun_Hooks.Wrap(self => { })(this);
    }

    public class SerializableBitArray
    {
        protected readonly byte[] bytes;
        public readonly int length;

        public SerializableBitArray(int length)
        {
            this.length = length;
            bytes = new byte[(length + 7) >> 3];
        }

        public SerializableBitArray(SerializableBitArray src)
        {
            length = src?.length ?? 0;
            bytes = src != null ? (byte[])src.bytes.Clone() : Array.Empty<byte>();
        }

        public bool this[int index]
        {
            get => index >= 0 && index < length && (bytes[index >> 3] & (1 << (index & 7))) != 0;
            set
            {
                if (index < 0 || index >= length) throw new IndexOutOfRangeException();
                if (value) bytes[index >> 3] |= (byte)(1 << (index & 7));
                else bytes[index >> 3] &= (byte)~(1 << (index & 7));
            }
        }

        public void Copy(SerializableBitArray src)
        {
            if (src == null) return;
            Array.Copy(src.bytes, bytes, Math.Min(bytes.Length, src.bytes.Length));
        }
    }

    public class RuleChoiceMask : SerializableBitArray
    {
        public RuleChoiceMask() : base(RuleCatalog.choiceCount) { }

        public bool this[RuleChoiceDef choiceDef]
        {
            get => choiceDef != null && this[choiceDef.globalIndex];
            set { if (choiceDef != null) this[choiceDef.globalIndex] = value; }
        }
    }

    public class NetworkRuleChoiceMask : NetworkBehaviour
    {
        public RuleChoiceMask ruleChoiceMask = new RuleChoiceMask();

        public void SetRuleChoiceMask(RuleChoiceMask newRuleChoiceMask) => ruleChoiceMask.Copy(newRuleChoiceMask);
    }

    public class RuleBook
    {
        private readonly List<int> ruleValues = new List<int>();

        private void EnsureSize()
        {
            while (ruleValues.Count < RuleCatalog.ruleCount)
                ruleValues.Add(RuleCatalog.GetRuleDef(ruleValues.Count).defaultChoiceIndex);
        }

        public void Copy(RuleBook src)
        {
            if (src == null) return;
            ruleValues.Clear();
            ruleValues.AddRange(src.ruleValues);
        }

        public void ApplyChoice(RuleChoiceDef choiceDef)
        {
            if (choiceDef?.ruleDef == null) return;
            EnsureSize();
            ruleValues[choiceDef.ruleDef.globalIndex] = choiceDef.localIndex;
        }

        public int GetRuleChoiceIndex(int ruleIndex)
        {
            EnsureSize();
            return ruleValues[ruleIndex];
        }

        public int GetRuleChoiceIndex(RuleDef ruleDef) => ruleDef == null ? -1 : GetRuleChoiceIndex(ruleDef.globalIndex);

        public RuleChoiceDef GetRuleChoice(int ruleIndex)
        {
            RuleDef rule = RuleCatalog.GetRuleDef(ruleIndex);
            int choice = GetRuleChoiceIndex(ruleIndex);
            return rule != null && choice >= 0 && choice < rule.choices.Count ? rule.choices[choice] : null;
        }

        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef) => ruleDef == null ? null : GetRuleChoice(ruleDef.globalIndex);

        public bool IsChoiceActive(RuleChoiceDef choiceDef) => choiceDef?.ruleDef != null && GetRuleChoiceIndex(choiceDef.ruleDef) == choiceDef.localIndex;

        public DifficultyIndex FindDifficulty()
        {
            RuleDef rule = RuleCatalog.FindRuleDef("Difficulty");
            RuleChoiceDef choice = rule != null ? GetRuleChoice(rule) : null;
            return choice != null ? choice.difficultyIndex : DifficultyIndex.Invalid;
        }
    }

    public enum StageOrder
    {
        Normal,
        Random
    }

    public class RuleDef
    {
        public string globalName;
        public int globalIndex;
        public string displayToken;
        public RuleCategoryDef category;
        public List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;

        public RuleDef(string globalName, string displayToken)
        {
            this.globalName = globalName;
            this.displayToken = displayToken;
        }

        public RuleChoiceDef AddChoice(string choiceName, object extraData = null)
        {
            RuleChoiceDef choice = new RuleChoiceDef
            {
                ruleDef = this,
                localName = choiceName,
                globalName = globalName + "." + choiceName,
                localIndex = choices.Count,
                extraData = extraData
            };
            choices.Add(choice);
            return choice;
        }

        public RuleChoiceDef FindChoice(string choiceLocalName) => choices.Find(c => c.localName == choiceLocalName);

        public void MakeNewestChoiceDefault() => defaultChoiceIndex = choices.Count - 1;
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string tooltipNameToken;
        public string tooltipBodyToken;
        public string localName;
        public string globalName;
        public int localIndex;
        public int globalIndex;
        public object extraData;
        public Sprite sprite;
        public UnlockableDef requiredUnlockable;
        public ExpansionDef requiredExpansionDef;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public DroneIndex droneIndex = DroneIndex.None;
    }

    public class RuleCategoryDef
    {
        public int position;
        public string displayToken;
        public List<RuleDef> children = new List<RuleDef>();
        public RuleCatalog.RuleCategoryType ruleCategoryType;
    }

    // Holds the rules that are added to it and finds them by index and name.
    public static class RuleCatalog
    {
        private static readonly List<RuleDef> allRuleDefs = new List<RuleDef>();
        private static readonly List<RuleChoiceDef> allChoicesDefs = new List<RuleChoiceDef>();
        private static readonly List<RuleCategoryDef> allCategoryDefs = new List<RuleCategoryDef>();
        private static readonly Dictionary<string, RuleDef> ruleDefsByGlobalName = new Dictionary<string, RuleDef>();
        private static readonly Dictionary<string, RuleChoiceDef> ruleChoiceDefsByGlobalName = new Dictionary<string, RuleChoiceDef>();

        public static RuleCategoryDef artifactRuleCategory { get; set; }

        public static int ruleCount => allRuleDefs.Count;
        public static int choiceCount => allChoicesDefs.Count;

        // Builds the game's rules from the live catalogs, as the game does once its content is loaded:
        // difficulties (the game's and DifficultyAPI's, by scaling value), expansions, artifacts,
        // items, equipment and the stage order.
        public static void Init()
        {
            allRuleDefs.Clear();
            allChoicesDefs.Clear();
            allCategoryDefs.Clear();
            ruleDefsByGlobalName.Clear();
            ruleChoiceDefsByGlobalName.Clear();

            RuleCategoryDef difficultyCategory = AddCategory("RULE_HEADER_DIFFICULTY", RuleCategoryType.StripVote);
            RuleDef difficulty = new RuleDef("Difficulty", "RULE_NAME_DIFFICULTY");
            List<KeyValuePair<DifficultyIndex, DifficultyDef>> difficulties = new List<KeyValuePair<DifficultyIndex, DifficultyDef>>();
            // The game's three, then its Eclipse levels.
            foreach (DifficultyIndex index in new[] { DifficultyIndex.Easy, DifficultyIndex.Normal, DifficultyIndex.Hard }
                .Concat(Enumerable.Range(0, DifficultyIndex.Eclipse8 - DifficultyIndex.Eclipse1 + 1).Select(i => DifficultyIndex.Eclipse1 + i)))
            {
                DifficultyDef def = DifficultyCatalog.GetDifficultyDef(index);
                if (def != null) difficulties.Add(new KeyValuePair<DifficultyIndex, DifficultyDef>(index, def));
            }
            foreach (KeyValuePair<DifficultyIndex, DifficultyDef> added in R2API.DifficultyAPI.difficultyDefinitions)
                if (added.Value != null) difficulties.Add(added);
            foreach (KeyValuePair<DifficultyIndex, DifficultyDef> entry in difficulties.OrderBy(d => d.Value.scalingValue))
            {
                RuleChoiceDef choice = difficulty.AddChoice(entry.Key.ToString(), entry.Value);
                choice.difficultyIndex = entry.Key;
                choice.tooltipNameToken = entry.Value.nameToken;
                choice.tooltipBodyToken = entry.Value.descriptionToken;
                if (entry.Key == DifficultyIndex.Normal) difficulty.MakeNewestChoiceDefault();
            }
            AddRule(difficulty, difficultyCategory);

            RuleCategoryDef expansionCategory = AddCategory("RULE_HEADER_EXPANSIONS", RuleCategoryType.VoteResultGrid);
            foreach (ExpansionDef expansion in ExpansionCatalog.expansionDefs)
            {
                if (!expansion) continue;
                RuleDef rule = new RuleDef("Expansions." + expansion.name, expansion.nameToken);
                rule.AddChoice("On", expansion).requiredExpansionDef = expansion;
                rule.AddChoice("Off", expansion);
                AddRule(rule, expansionCategory);
            }

            artifactRuleCategory = AddCategory("RULE_HEADER_ARTIFACTS", RuleCategoryType.VoteResultGrid);
            for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
            {
                ArtifactDef artifact = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                if (!artifact) continue;
                RuleDef rule = new RuleDef("Artifacts." + artifact.cachedName, artifact.nameToken);
                RuleChoiceDef on = rule.AddChoice("On", artifact);
                on.artifactIndex = artifact.artifactIndex;
                on.requiredExpansionDef = artifact.requiredExpansion;
                on.requiredUnlockable = artifact.unlockableDef;
                rule.AddChoice("Off", artifact);
                rule.MakeNewestChoiceDefault();
                AddRule(rule, artifactRuleCategory);
            }

            RuleCategoryDef itemCategory = AddCategory("RULE_HEADER_ITEMS", RuleCategoryType.VoteResultGrid);
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                if (!item) continue;
                RuleDef rule = new RuleDef("Items." + item.name, item.nameToken);
                RuleChoiceDef on = rule.AddChoice("On", item);
                on.itemIndex = item.itemIndex;
                on.requiredExpansionDef = item.requiredExpansion;
                on.requiredUnlockable = item.unlockableDef;
                rule.AddChoice("Off", item).itemIndex = item.itemIndex;
                AddRule(rule, itemCategory);
            }
            foreach (EquipmentDef equipment in EquipmentCatalog.equipmentDefs)
            {
                if (!equipment) continue;
                RuleDef rule = new RuleDef("Equipment." + equipment.name, equipment.nameToken);
                RuleChoiceDef on = rule.AddChoice("On", equipment);
                on.equipmentIndex = equipment.equipmentIndex;
                on.requiredExpansionDef = equipment.requiredExpansion;
                rule.AddChoice("Off", equipment).equipmentIndex = equipment.equipmentIndex;
                AddRule(rule, itemCategory);
            }

            RuleCategoryDef miscCategory = AddCategory("RULE_HEADER_MISC", RuleCategoryType.VoteResultGrid);
            // Stage order is the only misc rule built here; the game's misc category holds further
            // rules, such as the starting money.
            RuleDef stageOrder = new RuleDef("Misc.StageOrder", "RULE_MISC_STAGE_ORDER");
            stageOrder.AddChoice("Normal", StageOrder.Normal);
            stageOrder.AddChoice("Random", StageOrder.Random);
            AddRule(stageOrder, miscCategory);
        }

        public static RuleCategoryDef AddCategory(string displayToken, RuleCategoryType type)
        {
            RuleCategoryDef category = new RuleCategoryDef { position = allCategoryDefs.Count, displayToken = displayToken, ruleCategoryType = type };
            allCategoryDefs.Add(category);
            return category;
        }

        public static void AddRule(RuleDef ruleDef, RuleCategoryDef category = null)
        {
            if (ruleDef == null) return;
            ruleDef.globalIndex = allRuleDefs.Count;
            ruleDef.category = category;
            category?.children.Add(ruleDef);
            allRuleDefs.Add(ruleDef);
            ruleDefsByGlobalName[ruleDef.globalName] = ruleDef;
            foreach (RuleChoiceDef choice in ruleDef.choices)
            {
                choice.globalIndex = allChoicesDefs.Count;
                allChoicesDefs.Add(choice);
                ruleChoiceDefsByGlobalName[choice.globalName] = choice;
            }
        }

        public static RuleDef GetRuleDef(int ruleDefIndex) => ruleDefIndex >= 0 && ruleDefIndex < allRuleDefs.Count ? allRuleDefs[ruleDefIndex] : null;

        public static RuleDef FindRuleDef(string ruleDefGlobalName) => ruleDefGlobalName != null && ruleDefsByGlobalName.TryGetValue(ruleDefGlobalName, out RuleDef def) ? def : null;

        public static RuleChoiceDef FindChoiceDef(string ruleChoiceDefGlobalName) => ruleChoiceDefGlobalName != null && ruleChoiceDefsByGlobalName.TryGetValue(ruleChoiceDefGlobalName, out RuleChoiceDef def) ? def : null;

        public enum RuleCategoryType
        {
            VoteResultGrid,
            StripVote
        }
    }

    public class WeightedSelection<T>
    {
        public ChoiceInfo[] choices;
        private int _count;

        public WeightedSelection(int capacity = 8)
        {
            choices = new ChoiceInfo[Math.Max(capacity, 1)];
        }

        public int Count => _count;

        public float totalWeight { get; private set; }

        public void AddChoice(T value, float weight) => AddChoice(new ChoiceInfo { value = value, weight = weight });

        public void AddChoice(ChoiceInfo choice)
        {
            if (_count == choices.Length) Array.Resize(ref choices, choices.Length * 2);
            choices[_count++] = choice;
            totalWeight += choice.weight;
        }

        public void RemoveChoice(int choiceIndex)
        {
            if (choiceIndex < 0 || choiceIndex >= _count) throw new ArgumentOutOfRangeException(nameof(choiceIndex));
            for (int i = choiceIndex; i < _count - 1; i++) choices[i] = choices[i + 1];
            choices[--_count] = default;
            RecalculateTotalWeight();
        }

        public void Clear()
        {
            for (int i = 0; i < _count; i++) choices[i] = default;
            _count = 0;
            totalWeight = 0f;
        }

        public ChoiceInfo GetChoice(int i) => choices[i];

        public void RecalculateTotalWeight()
        {
            float total = 0f;
            for (int i = 0; i < _count; i++) total += choices[i].weight;
            totalWeight = total;
        }

        public int EvaluateToChoiceIndex(float normalizedIndex)
        {
            if (_count == 0) throw new InvalidOperationException("Cannot evaluate without available choices.");
            float target = normalizedIndex * totalWeight;
            float sum = 0f;
            for (int i = 0; i < _count; i++)
            {
                sum += choices[i].weight;
                if (target < sum) return i;
            }
            return _count - 1;
        }

        public T Evaluate(float normalizedIndex) => choices[EvaluateToChoiceIndex(normalizedIndex)].value;

        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }
    }

    // xoroshiro128+ seeded through splitmix64.
    public class Xoroshiro128Plus
    {
        private ulong state0;
        private ulong state1;

        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }

        public Xoroshiro128Plus(Xoroshiro128Plus other)
        {
            state0 = other.state0;
            state1 = other.state1;
        }

        public void ResetSeed(ulong seed)
        {
            ulong x = seed;
            state0 = SplitMix(ref x);
            state1 = SplitMix(ref x);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        private static ulong RotateLeft(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong Next()
        {
            ulong s0 = state0, s1 = state1;
            ulong result = s0 + s1;
            s1 ^= s0;
            state0 = RotateLeft(s0, 24) ^ s1 ^ (s1 << 16);
            state1 = RotateLeft(s1, 37);
            return result;
        }

        public ulong nextUlong => Next();
        public uint nextUint => (uint)Next();
        public float nextNormalizedFloat => (float)((Next() >> 40) * (1.0 / (1UL << 24)));

        public float RangeFloat(float minInclusive, float maxExclusive) => minInclusive + (maxExclusive - minInclusive) * nextNormalizedFloat;

        public int RangeInt(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (ulong)(maxExclusive - minInclusive));
        }

        public T NextElementUniform<T>(T[] array) => array[RangeInt(0, array.Length)];

        public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];

        public void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = RangeInt(0, i + 1);
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }
    }

    public class PhaseCounter : MonoBehaviour
    {
        public static PhaseCounter instance { get; set; }

        public int phase { get; set; }

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }
    }

    public struct RangeFloat
    {
        public float min;
        public float max;
    }

    // A resource that becomes available once: callbacks added before then wait for MakeAvailable,
    // later ones run at once.
    public class ResourceAvailability
    {
        private event Action onAvailable;

        public bool available { get; private set; }

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback?.Invoke();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }
}
