// Stand-in for the game (RoR2 catalogs and definitions A..L), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    // One catalog's entries: the game's own (Register) followed by what R2API's ContentAddition added;
    // an entry's index is its position.
    internal sealed class StandInCatalog<T> where T : class
    {
        private readonly List<T> entries = new List<T>();
        private readonly Func<IEnumerable<T>> added;
        private readonly Action<T, int> assignIndex;

        public StandInCatalog(Func<IEnumerable<T>> added, Action<T, int> assignIndex)
        {
            this.added = added;
            this.assignIndex = assignIndex;
        }

        public int Register(T entry)
        {
            if (entry == null || (entry is UnityEngine.Object o && !o)) return -1;
            int i = entries.IndexOf(entry);
            if (i >= 0) return i;
            entries.Add(entry);
            assignIndex?.Invoke(entry, entries.Count - 1);
            return entries.Count - 1;
        }

        public List<T> All
        {
            get
            {
                if (added != null)
                    foreach (T entry in added().ToArray()) Register(entry);
                return entries;
            }
        }

        public T Get(int index)
        {
            List<T> all = All;
            return index >= 0 && index < all.Count ? all[index] : null;
        }

        public int Find(Func<T, bool> match)
        {
            List<T> all = All;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && match(all[i])) return i;
            return -1;
        }
    }

    // ---- Items ----
    public enum ItemIndex { None = -1 }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }

    public enum ItemTag { Damage, Healing, Utility, OnKillEffect, Scrap, PriorityScrap, OnStageBeginEffect, CanBeTemporary }

    public class ItemDef : ScriptableObject
    {
        [SerializeField] private ItemTier deprecatedTier;

        // Unassigned until the catalog holds the def; reading it brings the catalog up to date, as
        // the game's catalogs are initialized by the time their indices are read.
        private ItemIndex _itemIndex = ItemIndex.None;
        public ItemIndex itemIndex { get { if (_itemIndex == ItemIndex.None) ItemCatalog.Sync(); return _itemIndex; } set => _itemIndex = value; }
        /// <summary>
        /// Only the serialized tier is read and written here, and _itemTierDef is ignored. In the
        /// game, a def whose _itemTierDef is set takes its tier from that tier def.
        /// </summary>
        public ItemTier tier { get => deprecatedTier; set => deprecatedTier = value; }
        public ItemTierDef _itemTierDef;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public UnlockableDef unlockableDef;
        public GameObject pickupModelPrefab;
        public AssetReferenceT<GameObject> pickupModelReference;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public bool hidden;
        public bool canRemove = true;
        public bool isConsumed;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public ExpansionDef requiredExpansion;

        public bool ContainsTag(ItemTag tag) => tags != null && Array.IndexOf(tags, tag) >= 0;
        public bool DoesNotContainTag(ItemTag tag) => !ContainsTag(tag);
    }

    public static class ItemCatalog
    {
        private static readonly StandInCatalog<ItemDef> catalog =
            new StandInCatalog<ItemDef>(() => R2API.ContentAddition.ItemDefs, (d, i) => d.itemIndex = (ItemIndex)i);

        public static ItemIndex Register(ItemDef itemDef) => (ItemIndex)catalog.Register(itemDef);
        internal static void Sync() => _ = catalog.All;
        public static ItemDef[] allItemDefs => catalog.All.ToArray();
        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, itemCount).Select(i => (ItemIndex)i);
        public static int itemCount => catalog.All.Count;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => catalog.Get((int)itemIndex);
        public static ItemIndex FindItemIndex(string itemName) => (ItemIndex)catalog.Find(d => d.name == itemName);
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
        public ColorCatalog.ColorIndex colorIndex;
        public ColorCatalog.ColorIndex darkColorIndex;
        public bool isDroppable = true;
        public bool canScrap = true;
        public bool canRestack = true;
    }

    public static class ItemTierCatalog
    {
        private static readonly Dictionary<ItemTier, ItemTierDef> defs = new Dictionary<ItemTier, ItemTierDef>();

        public static void Register(ItemTierDef def) { if (def) defs[def.tier] = def; }

        public static ItemTierDef GetItemTierDef(ItemTier itemTier)
        {
            if (defs.TryGetValue(itemTier, out ItemTierDef def) && def) return def;
            if (itemTier < ItemTier.Tier1 || itemTier > ItemTier.VoidBoss || itemTier == ItemTier.NoTier) return null;
            def = ScriptableObject.CreateInstance<ItemTierDef>();
            def.name = itemTier + "Def";
            def.tier = itemTier;
            def.colorIndex = itemTier switch
            {
                ItemTier.Tier1 => ColorCatalog.Tier1Item,
                ItemTier.Tier2 => ColorCatalog.Tier2Item,
                ItemTier.Tier3 => ColorCatalog.Tier3Item,
                ItemTier.Lunar => ColorCatalog.LunarItem,
                ItemTier.Boss => ColorCatalog.BossItem,
                _ => ColorCatalog.VoidItem
            };
            // The dark colour is the same as the main colour here. The game's tier defs name a
            // separate darker colour index for each tier.
            def.darkColorIndex = def.colorIndex;
            defs[itemTier] = def;
            return def;
        }
    }

    public enum ItemTransformationTypeIndex { None = -1, Default, Normal, WithPrevious }

    // ---- Item displays ----
    public enum ItemDisplayRuleType { ParentedPrefab }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public AssetReferenceT<GameObject> followerPrefabAddress;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
        public LimbFlags limbMask;
    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
        public static readonly DisplayRuleGroup empty = new DisplayRuleGroup { rules = Array.Empty<ItemDisplayRule>() };
        public bool isEmpty => rules == null || rules.Length == 0;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public AssetReferenceT<UnityEngine.Object> keyAssetAddress;
            public DisplayRuleGroup displayRuleGroup;
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();

        public DisplayRuleGroup FindDisplayRuleGroup(UnityEngine.Object keyAsset)
        {
            foreach (KeyAssetRuleGroup group in keyAssetRuleGroups)
                if (group.keyAsset == keyAsset) return group.displayRuleGroup;
            return default;
        }
    }

    [Flags]
    public enum LimbFlags { Head = 1 }

    // ---- Equipment ----
    public enum EquipmentIndex { None = -1 }

    public class EquipmentDef : ScriptableObject
    {
        private EquipmentIndex _equipmentIndex = EquipmentIndex.None;
        public EquipmentIndex equipmentIndex { get { if (_equipmentIndex == EquipmentIndex.None) EquipmentCatalog.Sync(); return _equipmentIndex; } set => _equipmentIndex = value; }
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public GameObject pickupModelPrefab;
        public AssetReferenceT<GameObject> pickupModelReference;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public float cooldown;
        public bool canDrop = true;
        public bool appearsInSinglePlayer = true;
        public bool appearsInMultiPlayer = true;
        public bool isBoss;
        public bool isLunar;
        public bool isConsumed;
        public bool enigmaCompatible;
        public bool canBeRandomlyTriggered = true;
        public ColorCatalog.ColorIndex colorIndex = ColorCatalog.EquipmentColor;
        public BuffDef passiveBuffDef;
        public UnlockableDef unlockableDef;
        public ExpansionDef requiredExpansion;
    }

    public static class EquipmentCatalog
    {
        private static readonly StandInCatalog<EquipmentDef> catalog =
            new StandInCatalog<EquipmentDef>(() => R2API.ContentAddition.EquipmentDefs, (d, i) => d.equipmentIndex = (EquipmentIndex)i);

        public static EquipmentIndex Register(EquipmentDef equipmentDef) => (EquipmentIndex)catalog.Register(equipmentDef);
        internal static void Sync() => _ = catalog.All;
        public static EquipmentDef[] equipmentDefs => catalog.All.ToArray();
        public static IEnumerable<EquipmentIndex> allEquipment => Enumerable.Range(0, equipmentCount).Select(i => (EquipmentIndex)i);
        public static int equipmentCount => catalog.All.Count;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => catalog.Get((int)equipmentIndex);
        public static EquipmentIndex FindEquipmentIndex(string equipmentName) => (EquipmentIndex)catalog.Find(d => d.name == equipmentName);
    }

    // ---- Buffs ----
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        private BuffIndex _buffIndex = BuffIndex.None;
        public BuffIndex buffIndex { get { if (_buffIndex == BuffIndex.None) BuffCatalog.Sync(); return _buffIndex; } set => _buffIndex = value; }
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public bool ignoreGrowthNectar;
        public bool isDOT;
        public EliteDef eliteDef;
    }

    public static class BuffCatalog
    {
        private static readonly StandInCatalog<BuffDef> catalog =
            new StandInCatalog<BuffDef>(() => R2API.ContentAddition.BuffDefs, (d, i) => d.buffIndex = (BuffIndex)i);

        public static BuffIndex Register(BuffDef buffDef) => (BuffIndex)catalog.Register(buffDef);
        internal static void Sync() => _ = catalog.All;
        public static BuffDef[] buffDefs => catalog.All.ToArray();
        public static int buffCount => catalog.All.Count;
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => catalog.Get((int)buffIndex);
        public static BuffIndex FindBuffIndex(string buffName) => (BuffIndex)catalog.Find(d => d.name == buffName);
    }

    // ---- Bodies ----
    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        private static readonly StandInCatalog<GameObject> catalog = new StandInCatalog<GameObject>(
            () => StandIn.AssetTable.NativeBodies.Concat(R2API.ContentAddition.BodyPrefabs),
            (prefab, i) => { CharacterBody body = prefab.GetComponent<CharacterBody>(); if (body) body.bodyIndex = (BodyIndex)i; });

        public static ResourceAvailability availability = new ResourceAvailability();

        public static BodyIndex Register(GameObject bodyPrefab) => (BodyIndex)catalog.Register(bodyPrefab);
        internal static void Sync() => _ = catalog.All;
        public static IEnumerable<GameObject> allBodyPrefabs => catalog.All.ToArray();
        public static IEnumerable<CharacterBody> allBodyPrefabBodyBodyComponents => catalog.All.Select(p => p.GetComponent<CharacterBody>()).ToArray();
        public static int bodyCount => catalog.All.Count;
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => catalog.Get((int)bodyIndex);
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.GetComponent<CharacterBody>() : null;
        }
        public static string GetBodyName(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab ? prefab.name : null;
        }
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)catalog.Find(p => p && p.name == bodyName);
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (body && body.bodyIndex != BodyIndex.None) return body.bodyIndex;
            return FindBodyIndex(bodyObject.name);
        }
        public static BodyIndex FindBodyIndex(CharacterBody characterBody) => characterBody ? FindBodyIndex(characterBody.gameObject) : BodyIndex.None;
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static GameObject FindBodyPrefab(CharacterBody characterBody) => GetBodyPrefab(FindBodyIndex(characterBody));
    }

    // ---- Artifacts ----
    public enum ArtifactIndex { None = -1 }

    public class ArtifactDef : ScriptableObject
    {
        private ArtifactIndex _artifactIndex = ArtifactIndex.None;
        public ArtifactIndex artifactIndex { get { if (_artifactIndex == ArtifactIndex.None) ArtifactCatalog.Sync(); return _artifactIndex; } set => _artifactIndex = value; }
        public string cachedName { get => name; set => name = value; }
        public string nameToken;
        public string descriptionToken;
        public Sprite smallIconSelectedSprite;
        public Sprite smallIconDeselectedSprite;
        public UnlockableDef unlockableDef;
        public GameObject pickupModelPrefab;
        public ExpansionDef requiredExpansion;
        public GameObject extraUIDisplayPrefab;
    }

    public static class ArtifactCatalog
    {
        private static readonly StandInCatalog<ArtifactDef> catalog =
            new StandInCatalog<ArtifactDef>(() => R2API.ContentAddition.ArtifactDefs, (d, i) => d.artifactIndex = (ArtifactIndex)i);

        public static ArtifactIndex Register(ArtifactDef artifactDef) => (ArtifactIndex)catalog.Register(artifactDef);
        internal static void Sync() => _ = catalog.All;
        public static int artifactCount => catalog.All.Count;
        public static ArtifactDef GetArtifactDef(ArtifactIndex artifactIndex) => catalog.Get((int)artifactIndex);
        public static ArtifactDef FindArtifactDef(string artifactName) => catalog.Get(catalog.Find(d => d.cachedName == artifactName));
        public static ArtifactIndex FindArtifactIndex(string artifactName) => (ArtifactIndex)catalog.Find(d => d.cachedName == artifactName);
    }

    // ---- Elites ----
    public enum EliteIndex { }

    public class EliteDef : ScriptableObject
    {
        public EliteIndex eliteIndex { get; set; } = (EliteIndex)(-1);
        public string modifierToken;
        public EquipmentDef eliteEquipmentDef;
        public Color32 color;
        public int shaderEliteRampIndex = -1;
        public float healthBoostCoefficient = 1f;
        public float damageBoostCoefficient = 1f;
        public ExpansionDef requiredExpansion;

        public bool IsAvailable() => true;
    }

    public static class EliteCatalog
    {
        private static readonly StandInCatalog<EliteDef> catalog = new StandInCatalog<EliteDef>(null, (d, i) => d.eliteIndex = (EliteIndex)i);

        public static EliteIndex Register(EliteDef eliteDef) => (EliteIndex)catalog.Register(eliteDef);
        public static List<EliteIndex> eliteList => Enumerable.Range(0, catalog.All.Count).Select(i => (EliteIndex)i).ToList();
        public static EliteDef[] eliteDefs => catalog.All.ToArray();
        public static EliteDef GetEliteDef(EliteIndex eliteIndex) => catalog.Get((int)eliteIndex);
    }

    // ---- Drones ----
    public enum DroneIndex { None = -1 }

    public class DroneDef : ScriptableObject
    {
        public DroneIndex droneIndex { get; set; } = DroneIndex.None;
        public string nameToken;
        public string descriptionToken;
        public Sprite iconSprite;
        public AssetReferenceT<Sprite> iconSpriteReference;
        public GameObject masterPrefab;
        public GameObject bodyPrefab;
        public GameObject remoteOpBody;
        public ItemTier tier;
        public ColorCatalog.ColorIndex color;
        public bool canDrop = true;
        public float desiredSortPosition;
    }

    public static class DroneCatalog
    {
        private static readonly StandInCatalog<DroneDef> catalog = new StandInCatalog<DroneDef>(null, (d, i) => d.droneIndex = (DroneIndex)i);

        public static DroneIndex Register(DroneDef droneDef) => (DroneIndex)catalog.Register(droneDef);
        public static DroneDef[] allDroneDefs => catalog.All.ToArray();
        public static DroneDef[] orderedDroneDefs => catalog.All.ToArray();
        public static int droneCount => catalog.All.Count;
        public static DroneDef GetDroneDef(DroneIndex droneIndex) => catalog.Get((int)droneIndex);

        public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex bodyIndex)
        {
            if (bodyIndex == BodyIndex.None) return DroneIndex.None;
            return (DroneIndex)catalog.Find(d => BodyOf(d.bodyPrefab) == bodyIndex || BodyOf(d.remoteOpBody) == bodyIndex ||
                (d.masterPrefab && d.masterPrefab.GetComponent<CharacterMaster>() && BodyOf(d.masterPrefab.GetComponent<CharacterMaster>().bodyPrefab) == bodyIndex));
        }

        public static BodyIndex GetRemoteOpBodyIndexFromDroneIndex(DroneIndex droneIndex)
        {
            DroneDef def = GetDroneDef(droneIndex);
            return def ? BodyOf(def.remoteOpBody) : BodyIndex.None;
        }

        private static BodyIndex BodyOf(GameObject prefab) => prefab ? BodyCatalog.FindBodyIndex(prefab) : BodyIndex.None;
    }

    // ---- Game endings and modes ----
    public enum GameEndingIndex { }

    public class GameEndingDef : ScriptableObject
    {
        private GameEndingIndex _gameEndingIndex = (GameEndingIndex)(-1);
        public GameEndingIndex gameEndingIndex { get { if ((int)_gameEndingIndex < 0) GameEndingCatalog.Sync(); return _gameEndingIndex; } set => _gameEndingIndex = value; }
        public string cachedName { get => name; set => name = value; }
        public string endingTextToken;
        public Color backgroundColor;
        public Color foregroundColor;
        public Sprite icon;
        public Material material;
        public bool isWin;
        public bool showCredits;
        public uint lunarCoinReward;
        public GameObject defaultKillerOverride;
        public SerializableEntityStateType gameOverControllerState;
    }

    public static class GameEndingCatalog
    {
        private static readonly StandInCatalog<GameEndingDef> catalog =
            new StandInCatalog<GameEndingDef>(() => R2API.ContentAddition.GameEndingDefs, (d, i) => d.gameEndingIndex = (GameEndingIndex)i);

        public static GameEndingIndex Register(GameEndingDef def) => (GameEndingIndex)catalog.Register(def);
        internal static void Sync() => _ = catalog.All;
        public static GameEndingDef GetGameEndingDef(GameEndingIndex index) => catalog.Get((int)index);
        public static GameEndingIndex FindGameEndingIndex(string name) => (GameEndingIndex)catalog.Find(d => d.cachedName == name);
    }

    public static class GameModeCatalog
    {
        // The game's own ClassicRun comes first, then the modes added through R2API.
        private static readonly StandInCatalog<GameObject> catalog = new StandInCatalog<GameObject>(() =>
            R2API.ContentAddition.GameModePrefabs.Prepend((GameObject)StandIn.AssetTable.Load("RoR2/Base/ClassicRun/ClassicRun.prefab", typeof(GameObject))), null);

        public static GameModeIndex Register(GameObject gameModePrefab) => (GameModeIndex)catalog.Register(gameModePrefab);
        public static int gameModeCount => catalog.All.Count;
        public static GameModeIndex FindGameModeIndex(string name) => (GameModeIndex)catalog.Find(p => p && p.name == name);
        public static Run FindGameModePrefabComponent(string name) => GetGameModePrefabComponent(FindGameModeIndex(name));
        public static Run GetGameModePrefabComponent(GameModeIndex gameModeIndex)
        {
            GameObject prefab = catalog.Get((int)gameModeIndex);
            return prefab ? prefab.GetComponent<Run>() : null;
        }
    }

    public enum GameModeIndex { Invalid = -1 }

    // ---- Difficulties ----
    public enum DifficultyIndex
    {
        Invalid = -1, Easy = 0, Normal = 1, Hard = 2, Eclipse1 = 3, Eclipse8 = 10
    }

    public class DifficultyDef
    {
        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color,
            string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue;
            this.nameToken = nameToken;
            this.iconPath = iconPath;
            this.descriptionToken = descriptionToken;
            this.color = color;
            this.serverTag = serverTag;
            this.countsAsHardMode = countsAsHardMode;
        }

        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color,
            string serverTag, bool countsAsHardMode, bool excludeFromGameModes)
            : this(scalingValue, nameToken, iconPath, descriptionToken, color, serverTag, countsAsHardMode)
        {
            this.excludeFromGameModes = excludeFromGameModes;
        }

        public readonly float scalingValue;
        public readonly string descriptionToken;
        public readonly string nameToken;
        public readonly string serverTag;
        public readonly bool countsAsHardMode;
        public readonly bool excludeFromGameModes;
        public readonly string iconPath;
        public Color color;
        public Sprite iconSprite;
        public Sprite foundIconSprite;

        public Sprite GetIconSprite() => iconSprite;
    }

    public static class DifficultyCatalog
    {
        private static readonly Dictionary<DifficultyIndex, DifficultyDef> defs = new Dictionary<DifficultyIndex, DifficultyDef>
        {
            [DifficultyIndex.Easy] = new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", null, "DIFFICULTY_EASY_DESCRIPTION", new Color(0.6f, 0.8f, 0.9f), "dz", false),
            [DifficultyIndex.Normal] = new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", null, "DIFFICULTY_NORMAL_DESCRIPTION", new Color(0.9f, 0.8f, 0.5f), "rs", false),
            [DifficultyIndex.Hard] = new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", null, "DIFFICULTY_HARD_DESCRIPTION", new Color(0.9f, 0.4f, 0.4f), "mn", true),
        };

        static DifficultyCatalog()
        {
            for (int level = 1; level <= 8; level++)
                defs[DifficultyIndex.Eclipse1 + level - 1] = new DifficultyDef(3f, "ECLIPSE_" + level + "_NAME", null,
                    "ECLIPSE_" + level + "_DESCRIPTION", new Color(0.5f, 0.5f, 0.9f), "e" + level, true);
        }

        public static void Register(DifficultyIndex index, DifficultyDef def) { if (def != null) defs[index] = def; }

        // The game's own difficulties, then those R2API's DifficultyAPI added.
        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex)
        {
            if (defs.TryGetValue(difficultyIndex, out DifficultyDef def)) return def;
            return R2API.DifficultyAPI.difficultyDefinitions.TryGetValue(difficultyIndex, out def) ? def : null;
        }
    }

    // ---- Colors ----
    public static class ColorCatalog
    {
        // Only NormalDifficulty is named by the plugin; the stand-in's tier colours use unnamed indices.
        public enum ColorIndex { NormalDifficulty = 16 }

        internal const ColorIndex Tier1Item = (ColorIndex)1, Tier2Item = (ColorIndex)2, Tier3Item = (ColorIndex)3,
            LunarItem = (ColorIndex)4, EquipmentColor = (ColorIndex)5, BossItem = (ColorIndex)13, VoidItem = (ColorIndex)25;

        private static readonly Dictionary<ColorIndex, Color32> colors = new Dictionary<ColorIndex, Color32>
        {
            [Tier1Item] = new Color32(255, 255, 255, 255),
            [Tier2Item] = new Color32(119, 255, 23, 255),
            [Tier3Item] = new Color32(231, 84, 58, 255),
            [LunarItem] = new Color32(48, 127, 255, 255),
            [EquipmentColor] = new Color32(255, 128, 0, 255),
            [BossItem] = new Color32(255, 238, 0, 255),
            [ColorIndex.NormalDifficulty] = new Color32(223, 198, 120, 255),
            [VoidItem] = new Color32(237, 127, 205, 255),
        };

        public static Color32 GetColor(ColorIndex colorIndex) => colors.TryGetValue(colorIndex, out Color32 c) ? c : new Color32(255, 255, 255, 255);
        public static string GetColorHexString(ColorIndex colorIndex)
        {
            Color32 c = GetColor(colorIndex);
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }

    // ---- Costs ----
    public enum CostTypeIndex { None, Money }

    public class CostTypeDef
    {
        public class PayCostContext
        {
            public Interactor activator;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public int cost;
            public GameObject purchasedObject;
        }

        public class PayCostResults
        {
            public List<ItemIndex> itemsTaken = new List<ItemIndex>();
            public List<EquipmentIndex> equipmentTaken = new List<EquipmentIndex>();
        }

        public ColorCatalog.ColorIndex colorIndex;
        public string costStringFormatToken;
        // What the cost type asks of the payer: nothing, unless the catalog gives it rules (Money: the wallet).
        public Func<int, Interactor, bool> isAffordable = (cost, activator) => true;
        public Action<PayCostContext, PayCostResults> payCost = (context, result) => { };

        public bool IsAffordable(int cost, Interactor activator) =>
            On.RoR2.CostTypeDef.IsAffordable_Hooks.Wrap((self, c, a) => self.isAffordable(c, a))(this, cost, activator);

        public void PayCost(PayCostContext context, PayCostResults result) =>
            On.RoR2.CostTypeDef.PayCost_PayCostContext_PayCostResults_Hooks.Wrap((self, ctx, res) => self.payCost(ctx, res))(this, context, result);
    }

    public static class CostTypeCatalog
    {
        private static readonly Dictionary<CostTypeIndex, CostTypeDef> defs = new Dictionary<CostTypeIndex, CostTypeDef>();

        public static CostTypeDef GetCostTypeDef(CostTypeIndex costTypeIndex)
        {
            if (costTypeIndex == CostTypeIndex.None) return null;
            if (!defs.TryGetValue(costTypeIndex, out CostTypeDef def)) defs[costTypeIndex] = def = Create(costTypeIndex);
            return def;
        }

        // Money is paid from the payer's master's wallet.
        private static CostTypeDef Create(CostTypeIndex costTypeIndex)
        {
            var def = new CostTypeDef();
            // Every cost type other than Money is always affordable here and takes nothing when
            // paid. In the game, each cost type checks and takes its own resource.
            if (costTypeIndex != CostTypeIndex.Money) return def;
            def.isAffordable = (cost, activator) => MasterOf(activator) is CharacterMaster master && master.money >= cost;
            def.payCost = (context, result) =>
            {
                CharacterMaster master = context.activatorMaster;
                if (master) master.money -= Math.Min(master.money, (uint)Math.Max(0, context.cost));
            };
            return def;
        }

        private static CharacterMaster MasterOf(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            return body && body.master ? body.master : null;
        }
    }

    // ---- Crafting ----
    public enum IngredientTypeIndex { AssetReference, Itemtier }

    public class CraftableDef : ScriptableObject
    {
        public UnityEngine.Object pickup;
        public Recipe[] recipes = Array.Empty<Recipe>();
    }

    [Serializable]
    public class Recipe
    {
        public RecipeIngredient[] ingredients = Array.Empty<RecipeIngredient>();
        public int amountToDrop = 1;
    }

    [Serializable]
    public class RecipeIngredient
    {
        public IngredientTypeIndex type;
        public UnityEngine.Object pickup;
        public ItemTier itemTier;
        public ItemTag[] requiredTags = Array.Empty<ItemTag>();
        public ItemTag[] forbiddenTags = Array.Empty<ItemTag>();
    }

    public static class CraftableCatalog
    {
        public class RecipeEntry
        {
            public PickupIndex result;
            public RecipeIngredient[] ingredients = Array.Empty<RecipeIngredient>();
            public int amountToDrop = 1;
        }

        public static readonly List<RecipeEntry> recipes = new List<RecipeEntry>();

        public static RecipeEntry[] GetAllRecipes() => recipes.ToArray();

        // Built at the end of the load from the craftable definitions of the content packs.
        internal static void Init(IEnumerable<RoR2.ContentManagement.ContentPack> packs)
        {
            recipes.Clear();
            foreach (RoR2.ContentManagement.ContentPack pack in packs)
                foreach (CraftableDef craftable in pack.craftableDefs)
                    foreach (Recipe recipe in craftable.recipes)
                        recipes.Add(new RecipeEntry { result = PickupOf(craftable.pickup), ingredients = recipe.ingredients, amountToDrop = recipe.amountToDrop });
        }

        private static PickupIndex PickupOf(UnityEngine.Object def) =>
            def is ItemDef item ? PickupCatalog.FindPickupIndex(item.itemIndex)
            : def is EquipmentDef equipment ? PickupCatalog.FindPickupIndex(equipment.equipmentIndex) : PickupIndex.none;

        // A recipe accepts the ingredients when each fills its own slot: an asset slot takes that
        // item or equipment, a tier slot an item of that tier with the required tags and none of
        // the forbidden ones.
        public static bool ValidateRecipe(RecipeEntry recipe, PickupIndex[] ingredients) =>
            recipe != null && ingredients != null && recipe.ingredients.Length == ingredients.Length
            && Fill(recipe.ingredients, ingredients, 0, new bool[ingredients.Length]);

        private static bool Fill(RecipeIngredient[] slots, PickupIndex[] given, int slot, bool[] used)
        {
            if (slot == slots.Length) return true;
            for (int i = 0; i < given.Length; i++)
            {
                if (used[i] || !Fits(slots[slot], given[i])) continue;
                used[i] = true;
                if (Fill(slots, given, slot + 1, used)) return true;
                used[i] = false;
            }
            return false;
        }

        private static bool Fits(RecipeIngredient slot, PickupIndex pickup)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup);
            if (def == null) return false;
            ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
            if (slot.type == IngredientTypeIndex.Itemtier)
                return item && item.tier == slot.itemTier && slot.requiredTags.All(item.ContainsTag) && !slot.forbiddenTags.Any(item.ContainsTag);
            return slot.pickup && (slot.pickup == item || slot.pickup == EquipmentCatalog.GetEquipmentDef(def.equipmentIndex));
        }
    }

    // ---- Entity states ----
    public enum EntityStateIndex { }

    public static class EntityStateCatalog
    {
        private static readonly List<Type> stateTypes = new List<Type>();

        public static void Register(Type stateType)
        {
            if (stateType != null && typeof(EntityState).IsAssignableFrom(stateType) && !stateTypes.Contains(stateType)) stateTypes.Add(stateType);
        }

        private static bool gameStatesRegistered;

        // The game's own states (every concrete EntityState of this assembly), then those R2API added.
        private static List<Type> All
        {
            get
            {
                if (!gameStatesRegistered)
                {
                    gameStatesRegistered = true;
                    foreach (Type type in typeof(EntityState).Assembly.GetTypes().OrderBy(t => t.FullName, StringComparer.Ordinal))
                        if (!type.IsAbstract && !type.ContainsGenericParameters) Register(type);
                }
                foreach (Type type in R2API.ContentAddition.EntityStateTypes.ToArray()) Register(type);
                return stateTypes;
            }
        }

        public static EntityStateIndex GetStateIndex(Type entityStateType) => (EntityStateIndex)All.IndexOf(entityStateType);
        public static Type GetStateType(EntityStateIndex entityStateIndex)
        {
            int i = (int)entityStateIndex;
            return i >= 0 && i < All.Count ? All[i] : null;
        }

        /// <summary>
        /// Only the constructor runs here. The game's catalog also applies the state's configured
        /// field values from its EntityStateConfiguration to each new instance.
        /// </summary>
        public static EntityState InstantiateState(Type stateType) =>
            stateType != null && typeof(EntityState).IsAssignableFrom(stateType) ? (EntityState)Activator.CreateInstance(stateType) : null;
        public static EntityState InstantiateState(EntityStateIndex entityStateIndex) => InstantiateState(GetStateType(entityStateIndex));
        public static EntityState InstantiateState(ref SerializableEntityStateType serializableStateType) => InstantiateState(serializableStateType.stateType);
    }

    // ---- Achievements ----
    public class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public string nameToken;
        public string descriptionToken;
        public string achievedIconPath;
        public string unachievedIconPath;
        public Type type;
        public Type serverTrackerType;
        public AchievementIndex index;
        public ServerAchievementIndex serverIndex = new ServerAchievementIndex { intValue = -1 };
        public bool silent;
        private Sprite achievedIcon;

        public void SetAchievedIcon(Sprite icon) => achievedIcon = icon;
        public Sprite GetAchievedIcon() => achievedIcon;
        public Sprite GetUnachievedIcon() => null;
    }

    public struct AchievementIndex
    {
        public int intValue;
    }

    public struct ServerAchievementIndex
    {
        public int intValue;
    }

    public static class AchievementManager
    {
        private static readonly Dictionary<string, AchievementDef> defs = new Dictionary<string, AchievementDef>();

        public static ResourceAvailability availability = new ResourceAvailability();
        public static event Action onAchievementsRegistered;

        public static void Register(AchievementDef def)
        {
            if (def?.identifier == null) return;
            def.index = new AchievementIndex { intValue = defs.Count };
            defs[def.identifier] = def;
        }

        // The game's load: every [RegisterAchievement] class of the loaded assemblies becomes an
        // achievement (tokens ACHIEVEMENT_<ID>_NAME/_DESCRIPTION), then the achievements are available.
        public static void CollectAchievementDefs()
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (!(Attribute.GetCustomAttribute(type, typeof(RegisterAchievementAttribute), false) is RegisterAchievementAttribute a)
                        || GetAchievementDef(a.identifier) != null) continue;
                    string token = "ACHIEVEMENT_" + a.identifier.ToUpperInvariant();
                    // Every def keeps serverIndex -1 here, including one with a serverTrackerType.
                    // The game gives each such def its own server achievement index.
                    Register(new AchievementDef
                    {
                        identifier = a.identifier, unlockableRewardIdentifier = a.unlockableRewardIdentifier,
                        prerequisiteAchievementIdentifier = a.prerequisiteAchievementIdentifier, type = type,
                        serverTrackerType = a.serverTrackerType, nameToken = token + "_NAME", descriptionToken = token + "_DESCRIPTION",
                    });
                }
            }
            onAchievementsRegistered?.Invoke();
            availability.MakeAvailable();
        }

        public static AchievementDef GetAchievementDef(string achievementIdentifier) =>
            achievementIdentifier != null && defs.TryGetValue(achievementIdentifier, out AchievementDef def) ? def : null;
        public static AchievementDef GetAchievementDef(AchievementIndex index) => defs.Values.FirstOrDefault(d => d.index.intValue == index.intValue);
        public static AchievementDef GetAchievementDef(ServerAchievementIndex index) => defs.Values.FirstOrDefault(d => d.serverIndex.intValue == index.intValue);
        public static int achievementCount => defs.Count;
    }
}
