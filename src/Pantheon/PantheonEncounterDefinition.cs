/*
 * Describes one pantheon fight: its scene, boss spawn card, monster level, loadout budget,
 * gilding, elite equipment source and escort groups. The With* methods change this same instance
 * and return it so calls can be chained after construction. Any array or pantheon holding the
 * instance therefore sees every change. PantheonLoadoutOption pairs a definition index and kind
 * with its loadout category. PantheonEscortDefinition holds one escort group's spawn card, counts
 * and flags.
 */
using System;
using RoR2;
using UnityEngine;

namespace HurricaneDifficulty.Pantheon
{
    internal readonly struct PantheonLoadoutOption
    {
        internal PantheonLoadoutOption(PantheonLoadoutCategory category, int definitionIndex,
            PantheonLoadoutDefinitionKind kind)
        {
            Category = category;
            DefinitionIndex = definitionIndex;
            Kind = kind;
        }

        internal PantheonLoadoutCategory Category { get; }
        internal int DefinitionIndex { get; }
        internal PantheonLoadoutDefinitionKind Kind { get; }
        internal bool IsEquipment => Kind == PantheonLoadoutDefinitionKind.Equipment;
        internal bool IsDrone => Kind == PantheonLoadoutDefinitionKind.Drone;
    }

    internal sealed class PantheonEncounterDefinition
    {
        internal PantheonEncounterDefinition(SceneDef scene, CharacterSpawnCard boss, int monsterLevel,
            int loadoutBudget, bool gildedBoss, Func<EquipmentDef> eliteEquipmentProvider,
            int eliteAdditionalBossCopies, params PantheonEscortDefinition[] escorts)
        {
            Scene = scene;
            Boss = boss;
            MonsterLevel = monsterLevel;
            LoadoutBudget = loadoutBudget;
            GildedBoss = gildedBoss;
            EliteEquipmentProvider = eliteEquipmentProvider;
            EliteAdditionalBossCopies = eliteAdditionalBossCopies;
            Escorts = escorts;
        }
        internal SceneDef Scene { get; }
        internal CharacterSpawnCard Boss { get; }
        internal int MonsterLevel { get; }
        internal int LoadoutBudget { get; }
        internal bool GildedBoss { get; }
        /// <summary>
        /// Stored as a delegate and only invoked by ResolveEliteEquipment, so the equipment is
        /// looked up each time it is asked for. A null provider yields null.
        /// </summary>
        Func<EquipmentDef> EliteEquipmentProvider { get; }
        internal int EliteAdditionalBossCopies { get; }
        internal PantheonEscortDefinition[] Escorts { get; }
        internal int ExtraRedItemShares { get; private set; }
        internal bool UsesOriginalMeridianEvent { get; private set; }
        internal bool UsesOriginalVoidRaidEvent { get; private set; }
        internal VoidRaidRoute FixedVoidRaidRoute { get; private set; }
        internal bool UsesForegoneConclusion { get; private set; }
        internal bool UsesOriginalGoldshoresEvent { get; private set; }
        internal bool UsesOriginalSolusWingEvent { get; private set; }
        internal bool UsesOriginalSolusHeartEvent { get; private set; }
        internal bool UsesOriginalBrotherEvent { get; private set; }
        internal bool UsesKingUnbounded { get; private set; }
        internal bool UsesNewSon { get; private set; }
        internal bool UsesAbsoluteSuperEgo { get; private set; }
        internal PantheonEncounterDefinition WithNewSon()
        {
            UsesNewSon = true;
            return this;
        }
        internal PantheonEncounterDefinition WithAbsoluteSuperEgo()
        {
            UsesAbsoluteSuperEgo = true;
            return this;
        }
        internal bool EliteAffixBossOnly { get; private set; }
        /// <summary>
        /// Escorts never spawn closer than 34. With the default boss distance of 6 this gives 34,
        /// and after WithDistantBossSpawn(50) it gives 50.
        /// </summary>
        internal float EscortSpawnDistance => Mathf.Max(34f, BossSpawnDistance);
        /// <summary>
        /// By default the boss spawns near the teleporter at distance 6. Only WithDistantBossSpawn
        /// changes either value.
        /// </summary>
        internal bool BossSpawnsNearTeleporter { get; private set; } = true;
        internal float BossSpawnDistance { get; private set; } = 6f;
        string BossDisplayToken { get; set; }
        string BossSubtitleToken { get; set; }

        internal EquipmentDef ResolveEliteEquipment()
        {
            return EliteEquipmentProvider?.Invoke();
        }

        internal PantheonEncounterDefinition WithExtraRedItemShares(int count)
        {
            // Negative counts are clamped to zero.
            ExtraRedItemShares = Mathf.Max(0, count);
            return this;
        }

        internal PantheonEncounterDefinition WithOriginalMeridianEvent()
        {
            UsesOriginalMeridianEvent = true;
            return this;
        }

        /// <summary>
        /// fixedRoute may be null, and it replaces any route set earlier.
        /// </summary>
        internal PantheonEncounterDefinition WithOriginalVoidRaidEvent(VoidRaidRoute fixedRoute = null)
        {
            UsesOriginalVoidRaidEvent = true;
            FixedVoidRaidRoute = fixedRoute;
            return this;
        }

        internal PantheonEncounterDefinition WithForegoneConclusion()
        {
            UsesForegoneConclusion = true;
            return this;
        }

        internal PantheonEncounterDefinition WithOriginalGoldshoresEvent()
        {
            UsesOriginalGoldshoresEvent = true;
            return this;
        }

        internal PantheonEncounterDefinition WithOriginalSolusWingEvent()
        {
            UsesOriginalSolusWingEvent = true;
            return this;
        }

        internal PantheonEncounterDefinition WithOriginalSolusHeartEvent()
        {
            UsesOriginalSolusHeartEvent = true;
            return this;
        }

        internal PantheonEncounterDefinition WithOriginalBrotherEvent()
        {
            UsesOriginalBrotherEvent = true;
            return this;
        }

        /// <summary>
        /// King Unbounded also switches on the original brother event, so that flag need not be set
        /// separately.
        /// </summary>
        internal PantheonEncounterDefinition WithKingUnbounded()
        {
            UsesKingUnbounded = true;
            UsesOriginalBrotherEvent = true;
            return this;
        }

        internal PantheonEncounterDefinition WithEliteAffixBossOnly()
        {
            EliteAffixBossOnly = true;
            return this;
        }

        internal PantheonEncounterDefinition WithBossDisplayToken(string token)
        {
            BossDisplayToken = token;
            return this;
        }

        internal PantheonEncounterDefinition WithBossSubtitleToken(string token)
        {
            BossSubtitleToken = token;
            return this;
        }

        /// <summary>
        /// Finds the boss body index through the spawn card's master prefab and its body prefab. A
        /// body gets the subtitle if it matches that index, or if this is a King Unbounded
        /// encounter and the body is that boss. The &amp;&amp; binds tighter than ||, so the King
        /// Unbounded test stands on its own. Nothing happens without a subtitle token, body or boss
        /// prefab.
        /// </summary>
        internal void ApplyBossSubtitle(CharacterBody body)
        {
            if (string.IsNullOrEmpty(BossSubtitleToken) || !body || !Boss || !Boss.prefab) return;
            CharacterMaster master = Boss.prefab.GetComponent<CharacterMaster>();
            if (!master || !master.bodyPrefab) return;
            BodyIndex bossBodyIndex = BodyCatalog.FindBodyIndex(master.bodyPrefab);
            if (bossBodyIndex != BodyIndex.None && body.bodyIndex == bossBodyIndex
                || UsesKingUnbounded && KingUnboundedModule.IsBossBody(body))
                body.subtitleNameToken = BossSubtitleToken;
        }

        internal PantheonEncounterDefinition WithDistantBossSpawn(float distance)
        {
            BossSpawnsNearTeleporter = false;
            // Distances below 20 are raised to 20. For example, passing 10 gives a boss distance
            // of 20, and escorts still spawn at 34.
            BossSpawnDistance = Mathf.Max(20f, distance);
            return this;
        }

        /// <summary>
        /// An override token that is not blank wins. Otherwise the boss body's base name token is
        /// used, and the spawn card's name when no body is found. A gilded boss has that name
        /// wrapped in the Aurelionite elite's modifier format when that elite exists.
        /// </summary>
        internal string GetBossDisplayName()
        {
            if (!string.IsNullOrWhiteSpace(BossDisplayToken)) return Language.GetString(BossDisplayToken);
            CharacterMaster master = Boss && Boss.prefab
                ? Boss.prefab.GetComponent<CharacterMaster>() : null;
            CharacterBody body = master && master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            string name = body ? Language.GetString(body.baseNameToken) : Boss.name;
            if (GildedBoss && DLC2Content.Elites.Aurelionite)
                name = Language.GetStringFormatted(DLC2Content.Elites.Aurelionite.modifierToken, name);
            return name;
        }
    }

    internal readonly struct PantheonEscortDefinition
    {
        /// <summary>
        /// By default an escort group is not a boss, is not gilded, receives the elite affix and
        /// has no equipment provider of its own.
        /// </summary>
        internal PantheonEscortDefinition(CharacterSpawnCard spawnCard, int baseCount, int perExtraPlayer,
            bool countsAsBoss = false, bool gilded = false, bool receivesEliteAffix = true,
            Func<EquipmentDef> eliteEquipmentProvider = null)
        {
            SpawnCard = spawnCard;
            BaseCount = baseCount;
            PerExtraPlayer = perExtraPlayer;
            CountsAsBoss = countsAsBoss;
            Gilded = gilded;
            ReceivesEliteAffix = receivesEliteAffix;
            EliteEquipmentProvider = eliteEquipmentProvider;
        }
        internal CharacterSpawnCard SpawnCard { get; }
        internal int BaseCount { get; }
        internal int PerExtraPlayer { get; }
        internal bool CountsAsBoss { get; }
        internal bool Gilded { get; }
        internal bool ReceivesEliteAffix { get; }
        internal Func<EquipmentDef> EliteEquipmentProvider { get; }
    }
}
