// Stand-in for the game's RoR2 assembly (content packs, survivors, unlockables, skins, models), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    // Creates each of the game's static content defs once, named after its field and registered in its catalog.
    internal static class StandInContent
    {
        // The game's own content is in its catalogs once the game has loaded.
        public static void LoadAll()
        {
            foreach (Type holder in new[] { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(CU8Content) })
                foreach (Type content in holder.GetNestedTypes())
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(content.TypeHandle);
        }

        public static ItemDef Item(string name) { ItemDef d = Named<ItemDef>(name); ItemCatalog.Register(d); return d; }
        public static BuffDef Buff(string name) { BuffDef d = Named<BuffDef>(name); BuffCatalog.Register(d); return d; }
        public static EquipmentDef Equipment(string name) { EquipmentDef d = Named<EquipmentDef>(name); EquipmentCatalog.Register(d); return d; }
        public static EliteDef Elite(string name, EquipmentDef equipment = null)
        {
            EliteDef d = Named<EliteDef>(name);
            d.eliteEquipmentDef = equipment;
            d.modifierToken = "ELITE_MODIFIER_" + name.ToUpperInvariant();
            EliteCatalog.Register(d);
            return d;
        }
        public static GameEndingDef Ending(string name) { GameEndingDef d = Named<GameEndingDef>(name); GameEndingCatalog.Register(d); return d; }
        public static SurvivorDef Survivor(string name) { SurvivorDef d = Named<SurvivorDef>(name); SurvivorCatalog.Register(d); return d; }

        public static ArtifactDef Artifact(string name)
        {
            ArtifactDef d = Named<ArtifactDef>(name);
            d.cachedName = name;
            ArtifactCatalog.Register(d);
            return d;
        }

        private static T Named<T>(string name) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            StandIn.AssetTable.Native(def);
            return def;
        }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef BeetleGland = StandInContent.Item("BeetleGland");
            public static readonly ItemDef BoostDamage = StandInContent.Item("BoostDamage");
            public static readonly ItemDef BoostHp = StandInContent.Item("BoostHp");
            public static readonly ItemDef BossDamageBonus = StandInContent.Item("BossDamageBonus");
            public static readonly ItemDef Crowbar = StandInContent.Item("Crowbar");
            public static readonly ItemDef EquipmentMagazine = StandInContent.Item("EquipmentMagazine");
            public static readonly ItemDef ExecuteLowHealthElite = StandInContent.Item("ExecuteLowHealthElite");
            public static readonly ItemDef Feather = StandInContent.Item("Feather");
            public static readonly ItemDef Firework = StandInContent.Item("Firework");
            public static readonly ItemDef Ghost = StandInContent.Item("Ghost");
            public static readonly ItemDef GhostOnKill = StandInContent.Item("GhostOnKill");
            public static readonly ItemDef GoldOnHit = StandInContent.Item("GoldOnHit");
            public static readonly ItemDef HealthDecay = StandInContent.Item("HealthDecay");
            public static readonly ItemDef Infusion = StandInContent.Item("Infusion");
            public static readonly ItemDef Knurl = StandInContent.Item("Knurl");
            public static readonly ItemDef LunarDagger = StandInContent.Item("LunarDagger");
            public static readonly ItemDef LunarTrinket = StandInContent.Item("LunarTrinket");
            public static readonly ItemDef ShinyPearl = StandInContent.Item("ShinyPearl");
            public static readonly ItemDef Squid = StandInContent.Item("Squid");
            public static readonly ItemDef Syringe = StandInContent.Item("Syringe");
            public static readonly ItemDef TitanGoldDuringTP = StandInContent.Item("TitanGoldDuringTP");
            public static readonly ItemDef TreasureCache = StandInContent.Item("TreasureCache");
            public static readonly ItemDef UseAmbientLevel = StandInContent.Item("UseAmbientLevel");
        }

        public static class Buffs
        {
            public static readonly BuffDef AffixLunar = StandInContent.Buff("AffixLunar");
            public static readonly BuffDef Bleeding = StandInContent.Buff("Bleeding");
            public static readonly BuffDef Blight = StandInContent.Buff("Blight");
            public static readonly BuffDef ClayGoo = StandInContent.Buff("ClayGoo");
            public static readonly BuffDef Cloak = StandInContent.Buff("Cloak");
            public static readonly BuffDef Cripple = StandInContent.Buff("Cripple");
            public static readonly BuffDef DeathMark = StandInContent.Buff("DeathMark");
            public static readonly BuffDef HiddenInvincibility = StandInContent.Buff("HiddenInvincibility");
            public static readonly BuffDef Immune = StandInContent.Buff("Immune");
            public static readonly BuffDef KarmaSpireDisabled = StandInContent.Buff("KarmaSpireDisabled");
            public static readonly BuffDef OnFire = StandInContent.Buff("OnFire");
            public static readonly BuffDef PermanentCurse = StandInContent.Buff("PermanentCurse");
            public static readonly BuffDef Poisoned = StandInContent.Buff("Poisoned");
            public static readonly BuffDef PulverizeBuildup = StandInContent.Buff("PulverizeBuildup");
            public static readonly BuffDef Pulverized = StandInContent.Buff("Pulverized");
            public static readonly BuffDef Slow50 = StandInContent.Buff("Slow50");
            public static readonly BuffDef Slow60 = StandInContent.Buff("Slow60");
            public static readonly BuffDef Slow80 = StandInContent.Buff("Slow80");
            public static readonly BuffDef SuperBleed = StandInContent.Buff("SuperBleed");
            public static readonly BuffDef VoidFogMild = StandInContent.Buff("VoidFogMild");
            public static readonly BuffDef VoidFogStrong = StandInContent.Buff("VoidFogStrong");
            public static readonly BuffDef Weak = StandInContent.Buff("Weak");
        }

        public static class Equipment
        {
            public static readonly EquipmentDef AffixBlue = StandInContent.Equipment("AffixBlue");
            public static readonly EquipmentDef AffixLunar = StandInContent.Equipment("AffixLunar");
            public static readonly EquipmentDef AffixPoison = StandInContent.Equipment("AffixPoison");
            public static readonly EquipmentDef AffixRed = StandInContent.Equipment("AffixRed");
            public static readonly EquipmentDef AffixWhite = StandInContent.Equipment("AffixWhite");
            public static readonly EquipmentDef BFG = StandInContent.Equipment("BFG");
            public static readonly EquipmentDef CommandMissile = StandInContent.Equipment("CommandMissile");
            public static readonly EquipmentDef DeathProjectile = StandInContent.Equipment("DeathProjectile");
            public static readonly EquipmentDef Lightning = StandInContent.Equipment("Lightning");
            public static readonly EquipmentDef Saw = StandInContent.Equipment("Saw");
            public static readonly EquipmentDef Tonic = StandInContent.Equipment("Tonic");
        }

        public static class Artifacts
        {
            public static readonly ArtifactDef Command = StandInContent.Artifact("Command");
            public static readonly ArtifactDef Sacrifice = StandInContent.Artifact("Sacrifice");
            public static ArtifactDef commandArtifactDef => Command;
        }

        public static class GameEndings
        {
            public static readonly GameEndingDef PrismaticTrialEnding = StandInContent.Ending("PrismaticTrialEnding");
            public static readonly GameEndingDef StandardLoss = StandInContent.Ending("StandardLoss");
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static readonly ItemDef LunarSun = StandInContent.Item("LunarSun");
            public static readonly ItemDef RandomlyLunar = StandInContent.Item("RandomlyLunar");
            public static readonly ItemDef RegeneratingScrap = StandInContent.Item("RegeneratingScrap");
            public static readonly ItemDef TreasureCacheVoid = StandInContent.Item("TreasureCacheVoid");
        }

        public static class Buffs
        {
            public static readonly BuffDef Fracture = StandInContent.Buff("Fracture");
            public static readonly BuffDef StrongerBurn = StandInContent.Buff("StrongerBurn");
            public static readonly BuffDef VoidRaidCrabWardWipeFog = StandInContent.Buff("VoidRaidCrabWardWipeFog");
        }

        public static class Equipment
        {
            public static readonly EquipmentDef BossHunter = StandInContent.Equipment("BossHunter");
            public static readonly EquipmentDef BossHunterConsumed = StandInContent.Equipment("BossHunterConsumed");
            public static readonly EquipmentDef EliteVoidEquipment = StandInContent.Equipment("EliteVoidEquipment");
        }

        public static class Elites
        {
            public static readonly EliteDef Earth = StandInContent.Elite("Earth");
            public static readonly EliteDef Void = StandInContent.Elite("Void", Equipment.EliteVoidEquipment);
        }

        public static class GameEndings
        {
            public static readonly GameEndingDef VoidEnding = StandInContent.Ending("VoidEnding");
        }
    }

    public static class DLC2Content
    {
        public static class Items
        {
            public static readonly ItemDef ExtraShrineItem = StandInContent.Item("ExtraShrineItem");
        }

        public static class Buffs
        {
            public static readonly BuffDef FreezeImmune = StandInContent.Buff("FreezeImmune");
            public static readonly BuffDef Frost = StandInContent.Buff("Frost");
            public static readonly BuffDef Oiled = StandInContent.Buff("Oiled");
        }

        public static class Equipment
        {
            public static readonly EquipmentDef EliteAurelioniteEquipment = StandInContent.Equipment("EliteAurelioniteEquipment");
            public static readonly EquipmentDef EliteBeadEquipment = StandInContent.Equipment("EliteBeadEquipment");
        }

        public static class Elites
        {
            public static readonly EliteDef Aurelionite = StandInContent.Elite("Aurelionite");
        }

        public static class Artifacts
        {
            public static readonly ArtifactDef Rebirth = StandInContent.Artifact("Rebirth");
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static readonly ItemDef MasterBattery = StandInContent.Item("MasterBattery");
        }

        public static class Buffs
        {
            public static readonly BuffDef SureProc = StandInContent.Buff("SureProc");
        }

        public static class Equipment
        {
            public static readonly EquipmentDef EliteCollectiveEquipment = StandInContent.Equipment("EliteCollectiveEquipment");
        }

        public static class Artifacts
        {
            public static readonly ArtifactDef Prestige = StandInContent.Artifact("Prestige");
        }

        public static class Survivors
        {
            public static readonly SurvivorDef Drifter = StandInContent.Survivor("Drifter");
        }
    }

    public static class CU8Content
    {
        public static class Artifacts
        {
            public static readonly ArtifactDef Devotion = StandInContent.Artifact("Devotion");
        }
    }

    public enum SurvivorIndex
    {
        None = -1
    }

    public class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
        public string cachedName { get => name; set => name = value; }
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
    }

    // Holds the game's survivors and those that R2API's ContentAddition adds.
    public static class SurvivorCatalog
    {
        private static readonly StandInCatalog<SurvivorDef> catalog =
            new StandInCatalog<SurvivorDef>(() => StandIn.AssetTable.NativeSurvivors.Concat(R2API.ContentAddition.SurvivorDefs), (d, i) => d.survivorIndex = (SurvivorIndex)i);

        public static SurvivorIndex Register(SurvivorDef survivorDef) => (SurvivorIndex)catalog.Register(survivorDef);

        public static IEnumerable<SurvivorDef> allSurvivorDefs => catalog.All.ToArray();

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body)
        {
            if (!body) return null;
            foreach (SurvivorDef def in catalog.All)
                if (def.bodyPrefab == body || (def.bodyPrefab && def.bodyPrefab.name == body.name.Replace("(Clone)", ""))) return def;
            return null;
        }
    }

    public enum UnlockableIndex
    {
        None = -1
    }

    public class UnlockableDef : ScriptableObject
    {
        public UnlockableIndex index { get; set; } = UnlockableIndex.None;
        public string cachedName;
        public string nameToken;
        public bool hidden;
        public Sprite achievementIcon;
        public ExpansionDef requiredExpansion;
    }

    // Holds the game's unlockables and those that R2API's ContentAddition adds.
    public static class UnlockableCatalog
    {
        private static readonly StandInCatalog<UnlockableDef> catalog =
            new StandInCatalog<UnlockableDef>(() => R2API.ContentAddition.UnlockableDefs, (d, i) => d.index = (UnlockableIndex)i);

        public static UnlockableIndex Register(UnlockableDef unlockableDef) => (UnlockableIndex)catalog.Register(unlockableDef);

        public static UnlockableDef GetUnlockableDef(UnlockableIndex index) => catalog.Get((int)index);
    }

    // Holds the game's master prefabs and those that R2API's ContentAddition adds.
    public static class MasterCatalog
    {
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            public static readonly MasterIndex none = new MasterIndex(-1);

            public readonly int i;

            public MasterIndex(int i) { this.i = i; }

            public bool Equals(MasterIndex other) => i == other.i;
            public override bool Equals(object obj) => obj is MasterIndex other && Equals(other);
            public override int GetHashCode() => i;
            public static bool operator ==(MasterIndex a, MasterIndex b) => a.i == b.i;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a.i != b.i;
        }

        private static readonly StandInCatalog<GameObject> catalog = new StandInCatalog<GameObject>(() => R2API.ContentAddition.MasterPrefabs, null);

        public static MasterIndex Register(GameObject masterPrefab) => new MasterIndex(catalog.Register(masterPrefab));

        public static GameObject GetMasterPrefab(MasterIndex masterIndex) => catalog.Get(masterIndex.i);

        public static MasterIndex FindMasterIndex(string masterName) => new MasterIndex(catalog.Find(p => p && p.name == masterName));

        public static MasterIndex FindMasterIndex(GameObject masterObject) =>
            masterObject ? FindMasterIndex(masterObject.name.Replace("(Clone)", "")) : MasterIndex.none;
    }

    // Holds the game's projectile prefabs and those that R2API's ContentAddition adds.
    public static class ProjectileCatalog
    {
        private static readonly StandInCatalog<GameObject> catalog = new StandInCatalog<GameObject>(() => R2API.ContentAddition.ProjectilePrefabs, null);

        public static int Register(GameObject projectilePrefab) => catalog.Register(projectilePrefab);

        public static int GetProjectileIndex(GameObject projectileObject) => projectileObject ? catalog.Find(p => p == projectileObject) : -1;
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;
        public Action<CharacterMaster> preSpawnSetupCallback;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public bool enablePrintController;

        /// <summary>
        /// Everything is spawned locally here, and ignoreTeamMemberLimit, useAmbientLevel and
        /// enablePrintController are never read. The game refuses a summon once the team is at its
        /// character limit unless ignoreTeamMemberLimit is set, and it gives the UseAmbientLevel
        /// item when useAmbientLevel is set.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            masterObject.SetActive(true);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (!master) return null;
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            else if (summonerBodyObject && summonerBodyObject.GetComponent<TeamComponent>() is TeamComponent team && team) master.teamIndex = team.teamIndex;
            if (summonerBodyObject)
            {
                CharacterBody summoner = summonerBodyObject.GetComponent<CharacterBody>();
                MinionOwnership ownership = masterObject.GetComponent<MinionOwnership>();
                if (summoner && summoner.master && ownership) ownership.SetOwner(summoner.master);
            }
            if (inventoryToCopy && master.inventory) master.inventory.CopyItemsFrom(inventoryToCopy, inventoryItemCopyFilter ?? (_ => true));
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            switch (skillSlot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

        public GenericSkill FindSkill(string skillName)
        {
            foreach (GenericSkill skill in allSkills)
                if (skill && skill.skillName == skillName) return skill;
            return null;
        }
    }

    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public class ModelLocator : MonoBehaviour
    {
        [SerializeField]
        private Transform _modelTransform;
        private Vector3 initialScale = Vector3.one;

        public bool noCorpse;
        public bool dontReleaseModelOnDeath;

        public Transform modelTransform
        {
            get => _modelTransform;
            set
            {
                if (_modelTransform == value) return;
                _modelTransform = value;
                if (value) initialScale = value.localScale;
            }
        }

        private void Awake()
        {
            if (_modelTransform) initialScale = _modelTransform.localScale;
        }
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;

        // Applies the base skins first, then this skin's renderer infos, to the model object.
        public void Apply(GameObject modelObject)
        {
            if (!modelObject) return;
            foreach (SkinDef baseSkin in baseSkins ?? Array.Empty<SkinDef>())
                if (baseSkin && baseSkin != this) baseSkin.Apply(modelObject);
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            CharacterModel.RendererInfo[] infos = skinDefParams ? skinDefParams.rendererInfos : null;
            // Only renderer infos are copied, and only when there is at least one. The game's
            // skins also replace meshes and switch model game objects on or off.
            if (model && infos != null && infos.Length > 0) model.baseRendererInfos = (CharacterModel.RendererInfo[])infos.Clone();
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;
        public CharacterModel characterModel;

        public event Action<int> onSkinApplied;

        private void Awake() { if (!characterModel) characterModel = GetComponent<CharacterModel>(); }

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
            onSkinApplied?.Invoke(skinIndex);
        }
    }

    // The logbook's tree of viewable entries, addressed by '/'-separated names.
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            private readonly List<Node> _children = new List<Node>();
            public readonly IReadOnlyList<Node> children;
            public Func<UserProfile, bool> shouldShowUnviewed;

            public Node parent { get; private set; }

            public string fullName => (parent == null ? "" : parent.fullName) + name + (isFolder && name.Length > 0 ? "/" : "");

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                children = _children.AsReadOnly();
                parent?.AddChild(this);
            }

            internal void AddChild(Node child)
            {
                child.parent = this;
                _children.Add(child);
            }

            public IEnumerable<Node> Descendants()
            {
                foreach (Node child in _children)
                {
                    yield return child;
                    foreach (Node d in child.Descendants()) yield return d;
                }
            }
        }

        private static readonly Node rootNode = new Node("", true);

        public static void AddNodeToRoot(Node node)
        {
            if (node == null || node.parent != null) return;
            rootNode.AddChild(node);
        }

        public static Node FindNode(string fullName)
        {
            if (fullName == null) return null;
            if (fullName.Length == 0) return rootNode;
            foreach (Node node in rootNode.Descendants())
                if (node.fullName == fullName) return node;
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => (T)StandIn.AssetTable.Load(path, typeof(T));
    }
}
