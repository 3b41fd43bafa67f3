// Stand-in for R2API (language, difficulties, teams, content, prefabs, stat hooks), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        // Tokens added without a language go to "generic", which every language falls back on.
        public const string GenericLanguage = "generic";

        private static readonly Dictionary<string, Dictionary<string, string>> tokens =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static void Add(string key, string value) => Add(key, value, GenericLanguage);

        public static void Add(string key, string value, string language)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (string.IsNullOrEmpty(language)) language = GenericLanguage;
            if (!tokens.TryGetValue(language, out Dictionary<string, string> table))
                tokens[language] = table = new Dictionary<string, string>();
            table[key] = value;
        }

        // Read by RoR2.Language: the text for the token in that language, else the generic one.
        public static bool TryGetString(string language, string token, out string value)
        {
            value = null;
            if (token == null) return false;
            if (!string.IsNullOrEmpty(language) && tokens.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(token, out value))
                return true;
            return tokens.TryGetValue(GenericLanguage, out table) && table.TryGetValue(token, out value);
        }
    }

    public static class DifficultyAPI
    {
        // Added difficulties get -2, -3, ... (Invalid is -1), so they never collide with or rank among the game's.
        public static readonly Dictionary<DifficultyIndex, DifficultyDef> difficultyDefinitions = new Dictionary<DifficultyIndex, DifficultyDef>();

        public static DifficultyIndex AddDifficulty(DifficultyDef difficultyDef) => AddDifficulty(difficultyDef, null);

        public static DifficultyIndex AddDifficulty(DifficultyDef difficultyDef, Sprite iconSprite)
        {
            if (difficultyDef == null) return DifficultyIndex.Invalid;
            var index = (DifficultyIndex)(-2 - difficultyDefinitions.Count);
            if (iconSprite) difficultyDef.iconSprite = iconSprite;
            difficultyDefinitions[index] = difficultyDef;
            return index;
        }

        public static bool TryGetDifficultyDef(DifficultyIndex index, out DifficultyDef difficultyDef) =>
            difficultyDefinitions.TryGetValue(index, out difficultyDef);
    }

    public static class TeamsAPI
    {
        public enum TeamClassification
        {
        }

        public class TeamBehavior
        {
            public TeamBehavior(string name, TeamClassification classification)
            {
                Name = name;
                Classification = classification;
            }

            public string Name { get; }
            public TeamClassification Classification { get; }
        }

        public static readonly Dictionary<TeamIndex, TeamBehavior> TeamBehaviors = new Dictionary<TeamIndex, TeamBehavior>();

        // The game's teams plus the added ones.
        public static int TeamCount => (int)TeamIndex.Void + 1 + TeamBehaviors.Count;

        // Hands out the next index after the game's teams and registers the def in RoR2.TeamCatalog.
        public static TeamIndex RegisterTeam(TeamDef teamDef, TeamBehavior behavior)
        {
            if (teamDef == null || behavior == null || TeamCount > sbyte.MaxValue) return TeamIndex.None;
            var index = (TeamIndex)TeamCount;
            TeamBehaviors[index] = behavior;
            TeamCatalog.Register(index, teamDef);
            return index;
        }
    }

    public static class ContentAddition
    {
        // What the plugin added, per kind; the game's catalogs read these lists.
        public static readonly List<ArtifactDef> ArtifactDefs = new List<ArtifactDef>();
        public static readonly List<GameObject> BodyPrefabs = new List<GameObject>();
        public static readonly List<BuffDef> BuffDefs = new List<BuffDef>();
        public static readonly List<GameObject> EffectPrefabs = new List<GameObject>();
        public static readonly List<Type> EntityStateTypes = new List<Type>();
        public static readonly List<EquipmentDef> EquipmentDefs = new List<EquipmentDef>();
        public static readonly List<GameEndingDef> GameEndingDefs = new List<GameEndingDef>();
        public static readonly List<ExpansionDef> ExpansionDefs = new List<ExpansionDef>();
        public static readonly List<GameObject> GameModePrefabs = new List<GameObject>();
        public static readonly Dictionary<GameObject, string> GameModeDescriptionTokens = new Dictionary<GameObject, string>();
        public static readonly List<ItemDef> ItemDefs = new List<ItemDef>();
        public static readonly List<GameObject> MasterPrefabs = new List<GameObject>();
        public static readonly List<GameObject> ProjectilePrefabs = new List<GameObject>();
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<SurvivorDef> SurvivorDefs = new List<SurvivorDef>();
        public static readonly List<UnlockableDef> UnlockableDefs = new List<UnlockableDef>();

        private static bool Add<T>(List<T> list, T value) where T : class
        {
            // Content is accepted at any time here. R2API's ContentAddition instead logs an error
            // and returns false once the game's catalog of that kind has been initialized.
            if (value == null || (value is UnityEngine.Object o && !o)) return false;
            if (!list.Contains(value)) list.Add(value);
            return true;
        }

        public static bool AddArtifactDef(ArtifactDef artifactDef) => Add(ArtifactDefs, artifactDef);
        public static bool AddBody(GameObject bodyPrefab) => Add(BodyPrefabs, bodyPrefab);
        public static bool AddBuffDef(BuffDef buffDef) => Add(BuffDefs, buffDef);
        public static bool AddEffect(GameObject effect) => Add(EffectPrefabs, effect);
        public static bool AddEquipmentDef(EquipmentDef equipmentDef) => Add(EquipmentDefs, equipmentDef);
        public static bool AddExpansionDef(ExpansionDef expansionDef) => Add(ExpansionDefs, expansionDef);
        public static bool AddGameEndingDef(GameEndingDef gameEndingDef) => Add(GameEndingDefs, gameEndingDef);
        public static bool AddItemDef(ItemDef itemDef) => Add(ItemDefs, itemDef);
        public static bool AddMaster(GameObject masterPrefab) => Add(MasterPrefabs, masterPrefab);
        public static bool AddProjectile(GameObject projectilePrefab) => Add(ProjectilePrefabs, projectilePrefab);
        public static bool AddSkillDef(SkillDef skillDef) => Add(SkillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(SkillFamilies, skillFamily);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(SurvivorDefs, survivorDef);
        public static bool AddUnlockableDef(UnlockableDef unlockableDef) => Add(UnlockableDefs, unlockableDef);

        public static bool AddGameMode(GameObject gameModePrefab, string gameModeDescToken)
        {
            if (!Add(GameModePrefabs, gameModePrefab)) return false;
            GameModeDescriptionTokens[gameModePrefab] = gameModeDescToken;
            return true;
        }

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = true;
            if (!EntityStateTypes.Contains(typeof(T))) EntityStateTypes.Add(typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }
    }

    public static class PrefabAPI
    {
        // Clones registered for the network (registerNetwork true).
        public static readonly List<GameObject> NetworkedPrefabs = new List<GameObject>();

        // A deep copy named newName, inactive like a prefab.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            var clone = (GameObject)UnityEngine.Cloner.Clone(g, null, false, null, null, asPrefab: true);
            clone.name = nameToSet;
            if (registerNetwork && !NetworkedPrefabs.Contains(clone)) NetworkedPrefabs.Add(clone);
            return clone;
        }

        // An empty inactive prefab; a networked one carries a NetworkIdentity.
        public static GameObject CreateEmptyPrefab(string name, bool registerNetwork = true)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.prefab = true;
            if (registerNetwork)
            {
                if (!prefab.GetComponent<NetworkIdentity>()) prefab.AddComponent<NetworkIdentity>();
                NetworkedPrefabs.Add(prefab);
            }
            return prefab;
        }
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        // Called by CharacterBody.RecalculateStats: runs every handler on fresh arguments, which the body then applies.
        public static StatHookEventArgs Raise(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            // An exception from one handler stops the remaining handlers here and reaches
            // RecalculateStats. R2API calls each handler in its own try/catch and logs the
            // failure, so the other handlers still run.
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }

        public class StatHookEventArgs : EventArgs
        {
            public float baseHealthAdd;
            public float healthMultAdd;
            public float healthTotalMult = 1f;
            public float levelHealthAdd;
            public float baseShieldAdd;
            public float shieldMultAdd;
            public float baseRegenAdd;
            public float regenMultAdd;
            public float regenTotalMult = 1f;
            public float levelFlatAdd;
            public float baseMoveSpeedAdd;
            public float moveSpeedMultAdd;
            public float moveSpeedReductionMultAdd;
            public float baseDamageAdd;
            public float damageMultAdd;
            public float damageTotalMult = 1f;
            public float baseAttackSpeedAdd;
            public float attackSpeedMultAdd;
            public float attackSpeedReductionMultAdd;
            public float critAdd;
            public float critDamageMultAdd;
            public float armorAdd;
            public float armorTotalMult = 1f;
            public float cooldownMultAdd;
            public float cooldownReductionAdd;

            public readonly SkillCooldownModifier allSkills = new SkillCooldownModifier();
            public readonly SkillCooldownModifier primarySkill = new SkillCooldownModifier();
            public readonly SkillCooldownModifier secondarySkill = new SkillCooldownModifier();
            public readonly SkillCooldownModifier utilitySkill = new SkillCooldownModifier();
            public readonly SkillCooldownModifier specialSkill = new SkillCooldownModifier();

            // The cooldown scale of one slot: the all-skills multiplier times the slot's own.
            private float CalculateFinalSkillCooldownScale(SkillSlot slot)
            {
                SkillCooldownModifier own = slot switch
                {
                    SkillSlot.Primary => primarySkill,
                    SkillSlot.Secondary => secondarySkill,
                    SkillSlot.Utility => utilitySkill,
                    SkillSlot.Special => specialSkill,
                    _ => null
                };
                return allSkills.cooldownMultiplier * (own?.cooldownMultiplier ?? 1f);
            }

            // Public reach of the same computation for the game's RecalculateStats.
            public float GetSkillCooldownScale(SkillSlot slot) => CalculateFinalSkillCooldownScale(slot);
        }

        public class SkillCooldownModifier
        {
            public float cooldownMultiplier = 1f;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}

namespace R2API.ContentManagement
{
    // The plugin only imports this namespace.
    public static class R2APIContentManager
    {
    }
}
