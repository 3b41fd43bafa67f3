/*
 * Adds an extra unusual boss to teleporter events on the server while Behemoth is enabled.
 * BehemothBossContent.Register must run first to build isolated clones of four boss prefabs as
 * director cards. When a teleporter starts charging, one available card is chosen with the stage
 * RNG, and a BehemothTeleporterSelection is attached. That component builds a one-wave
 * CombatDirector which shares the native boss's combat squad and spawns beside the teleporter. It
 * tears the director down once the boss spawns, when the squad is defeated, after 10 seconds, or
 * when the component is destroyed.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace HurricaneDifficulty;

internal static class BehemothArtifactModule
{
    /// <summary>
    /// Makes Install and Uninstall idempotent, so the charging handler is never subscribed twice.
    /// </summary>
    private static bool installed;
    private static ManualLogSource log;

    internal static void Install(ManualLogSource logger)
    {
        if (installed) return;
        installed = true;
        log = logger;
        TeleporterInteraction.onTeleporterBeginChargingGlobal += BeginCharging;
    }

    internal static void Uninstall()
    {
        if (!installed) return;
        installed = false;
        TeleporterInteraction.onTeleporterBeginChargingGlobal -= BeginCharging;
        log = null;
    }

    /// <summary>
    /// An existing selection component ends the handler, so a teleporter gets at most one extra
    /// boss even if charging begins again.
    /// </summary>
    private static void BeginCharging(TeleporterInteraction teleporter)
    {
        if (!NetworkServer.active || !Run.instance || !teleporter.bossDirector ||
            !teleporter.bossDirector.combatSquad ||
            !ArtifactRegistry.IsEnabled(ArtifactRegistry.Behemoth) ||
            teleporter.GetComponent<BehemothTeleporterSelection>()) return;
        var available = new System.Collections.Generic.List<DirectorCard>(BehemothBossContent.Cards.Count);
        foreach (DirectorCard card in BehemothBossContent.Cards)
            if (card.IsAvailable()) available.Add(card);
        if (available.Count == 0)
        {
            log?.LogError("Behemoth: no available boss cards; keeping the native teleporter selection.");
            return;
        }

        // RangeInt excludes its upper bound. With three available cards, the index is 0, 1 or 2.
        // Using the stage RNG ties the pick to the run's seeded randomness.
        DirectorCard selected = available[Run.instance.stageRng.RangeInt(0, available.Count)];
        var selection = teleporter.gameObject.AddComponent<BehemothTeleporterSelection>();
        selection.Initialize(teleporter, selected, log);
        log?.LogInfo($"Behemoth additional teleporter boss selected: {selected.spawnCard.prefab.name}.");
    }
}

internal sealed class BehemothTeleporterSelection : MonoBehaviour
{
    private CombatDirector director;
    private CombatSquad squad;
    private ManualLogSource log;
    private bool spawned;
    private float age;

    /// <summary>
    /// Copies the reward, elite and spawn-distance settings from the native boss director. Sharing
    /// the native squad puts the extra boss into the same member count and defeat event, and Stop
    /// is subscribed to that defeat.
    /// </summary>
    internal void Initialize(TeleporterInteraction teleporter, DirectorCard card, ManualLogSource logger)
    {
        log = logger;
        CombatDirector source = teleporter.bossDirector;
        squad = source.combatSquad;
        squad.onDefeatedServer += Stop;

        var directorOwner = new GameObject("BehemothAdditionalBossDirector");
        // The owner object is kept inactive while the director is configured. Unity defers the new
        // component's Awake until activation, so it starts with these settings instead of its
        // defaults.
        directorOwner.SetActive(false);
        directorOwner.transform.SetParent(teleporter.gameObject.transform, false);
        director = directorOwner.AddComponent<CombatDirector>();
        director.enabled = false;
        director.moneyWaveIntervals = [];
        director.customName = "Behemoth additional boss";
        director.combatSquad = squad;
        director.teamIndex = source.teamIndex;
        director.expRewardCoefficient = source.expRewardCoefficient;
        director.goldRewardCoefficient = source.goldRewardCoefficient;
        director.eliteBias = source.eliteBias;
        director.spawnEffectPrefab = source.spawnEffectPrefab;
        director.spawnDistanceMultiplier = source.spawnDistanceMultiplier;
        director.maxSpawnDistance = source.maxSpawnDistance;
        director.minSpawnRange = source.minSpawnRange;
        director.ignoreTeamSizeLimit = source.ignoreTeamSizeLimit;
        // Spawn adjacent to the portal, not at a randomly selected player.
        director.targetPlayers = false;
        director.currentSpawnTarget = teleporter.gameObject;
        director.shouldSpawnOneWave = true;
        director.maximumNumberOfSpawnsPerWaveOverride = 1;
        director.minRerollSpawnInterval = .5f;
        director.maxRerollSpawnInterval = .5f;
        director.onSpawnedServer = new CombatDirector.OnSpawnedServer();
        director.onSpawnedServer.AddListener(OnSpawned);
        // The credit is the larger of the card cost and 600 times the square root of the
        // compensated difficulty, multiplied by one plus the shrine and hex bonus stacks. A
        // 600-cost card at coefficient 4 gives max(600, 1200) = 1200. One shrine stack doubles
        // that to 2400.
        director.monsterCredit = Mathf.Max(card.cost,
            (int)(600f * Mathf.Sqrt(Run.instance.compensatedDifficultyCoefficient))) *
            (1 + teleporter.shrineBonusStacks + teleporter.hexBonusStacks);
        director.OverrideNextBossCard(card, isBoss: true);
        // The spawn is attempted however cheap the card is, the card is kept after a failed
        // placement, and each failure widens the spawn distance. Placement therefore retries the
        // same boss until FixedUpdate's timeout.
        director.skipSpawnIfTooCheap = false;
        director.resetMonsterCardIfFailed = false;
        director.increaseSpawnDistanceOnFailure = true;
        directorOwner.SetActive(true);
        director.SetNextSpawnAsBoss();
        director.enabled = true;
    }

    private void OnSpawned(GameObject master)
    {
        spawned = true;
        log?.LogInfo(
            $"Behemoth additional boss spawned: {master.name}; sharedSquad={squad?.memberCount}.");
    }

    /// <summary>
    /// Ends the attempt once the server is gone, the director is missing, or the boss has spawned.
    /// Otherwise it gives up after 10 seconds of accumulated fixed time.
    /// </summary>
    private void FixedUpdate()
    {
        if (!NetworkServer.active || !director || spawned) { Stop(); return; }
        age += Time.fixedDeltaTime;
        if (age >= 10f)
        {
            log?.LogWarning("Behemoth: additional boss placement timed out; retaining the original encounter.");
            Stop();
        }
    }

    /// <summary>
    /// Can be called repeatedly. The null-and-truthiness checks cover both unassigned references
    /// and destroyed Unity objects. The director's object is a child of the teleporter and is
    /// destroyed outright. Zeroing the credit and disabling the director first stops any spawn in
    /// the same frame.
    /// </summary>
    private void Stop()
    {
        if (squad != null && squad) squad.onDefeatedServer -= Stop;
        if (director != null && director)
        {
            director.monsterCredit = 0f;
            director.enabled = false;
            Destroy(director.gameObject);
            director = null;
        }
        enabled = false;
    }

    private void OnDestroy() => Stop();
}

internal static class BehemothBossContent
{
    /// <summary>
    /// Filled once by Register. If every boss fails to prepare, it stays empty, and a later
    /// Register call tries again.
    /// </summary>
    internal static readonly System.Collections.Generic.List<DirectorCard> Cards = new(4);

    internal static void Register(ManualLogSource log)
    {
        if (Cards.Count > 0) return;
        // The wing's death state must be registered as an entity state before the wing clone can
        // use it.
        ContentAddition.AddEntityState<BehemothWingDeath>(out _);
        Add("Mithrix", "RoR2/Base/Brother/cscBrother.asset",
            null, typeof(EntityStates.GenericCharacterDeath), log);
        Add("SolusWing", "RoR2/DLC3/SolusWing/cscSolusWing.asset",
            null, typeof(BehemothWingDeath), log);
        Add("VoidlingPhase2", "RoR2/DLC1/VoidRaidCrab/cscMiniVoidRaidCrabBase.asset",
            "RoR2/DLC1/VoidRaidCrab/MiniVoidRaidCrabMasterPhase2.prefab",
            typeof(EntityStates.VoidRaidCrab.DeathState), log);
        Add("FalseSonPhase1", "RoR2/DLC2/FalseSonBoss/cscFalseSonBoss.asset",
            null, typeof(EntityStates.GenericCharacterDeath), log);
        log.LogInfo($"Behemoth: registered {Cards.Count}/4 isolated teleporter bosses.");
    }

    /// <summary>
    /// Loads the spawn card and, optionally, a separate master prefab. It clones the master and its
    /// body under unique names and points the cloned master at the cloned body, so the original
    /// prefabs are left unchanged. A failure at any step is logged and only that boss is skipped.
    /// </summary>
    private static void Add(string id, string cardAddress, string masterAddress,
                            System.Type deathState, ManualLogSource log)
    {
        try
        {
            var source = Load<CharacterSpawnCard>(cardAddress);
            GameObject master = masterAddress == null
                ? source.prefab
                : Load<GameObject>(masterAddress);
            GameObject body = PrefabAPI.InstantiateClone(
                master.GetComponent<CharacterMaster>().bodyPrefab,
                "ResonatorsBehemoth" + id + "Body");
            GameObject networkedMaster = PrefabAPI.InstantiateClone(master,
                "ResonatorsBehemoth" + id + "Master");
            networkedMaster.GetComponent<CharacterMaster>().bodyPrefab = body;

            // The original visual/final bodies are deliberately not reused:
            // their dying states contain important native director cleanup.
            body.GetComponent<CharacterDeathBehavior>().deathState =
                new EntityStates.SerializableEntityStateType(deathState);
            // DeathRewards is added only if the cloned body lacks it. Kills of these bosses then
            // go through the body's death-reward component.
            if (!body.GetComponent<DeathRewards>()) body.AddComponent<DeathRewards>();
            var modelLocator = body.GetComponent<ModelLocator>();
            modelLocator.dontReleaseModelOnDeath = true;
            modelLocator.noCorpse = true;
            // Mithrix loses its skill driver named "CastUlt", and the wing loses every driver on
            // its utility slot. Only these cloned masters are changed.
            if (id == "Mithrix")
            {
                foreach (RoR2.CharacterAI.AISkillDriver driver in
                    networkedMaster.GetComponents<RoR2.CharacterAI.AISkillDriver>())
                    if (driver.customName == "CastUlt") driver.enabled = false;
            }
            if (id == "SolusWing")
            {
                foreach (RoR2.CharacterAI.AISkillDriver driver in
                    networkedMaster.GetComponents<RoR2.CharacterAI.AISkillDriver>())
                    if (driver.skillSlot == RoR2.SkillSlot.Utility) driver.enabled = false;
            }
            if (!ContentAddition.AddBody(body) || !ContentAddition.AddMaster(networkedMaster))
                throw new System.InvalidOperationException("Could not register isolated boss prefabs.");

            // The spawn card is copied, so the native card still spawns the original boss. The 600
            // credit cost matches the floor of the credit formula in Initialize.
            var card = Object.Instantiate(source);
            card.name = "cscResonatorsBehemoth" + id;
            card.prefab = networkedMaster;
            card.directorCreditCost = 600;
            card.forbiddenAsBoss = false;
            Cards.Add(new DirectorCard
            {
                spawnCard = card,
                selectionWeight = 1,
                minimumStageCompletions = 0,
                spawnDistance = DirectorCore.MonsterSpawnDistance.Standard
            });
        }
        catch (System.Exception exception)
        {
            log.LogError($"Behemoth: failed to prepare {id}: {exception}");
        }
    }

    /// <summary>
    /// Blocks until the addressable asset loads, and throws for a missing asset so that Add skips
    /// that boss.
    /// </summary>
    private static T Load<T>(string address) where T : UnityEngine.Object
    {
        var value = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(address)
                                       .WaitForCompletion();
        if (!value) throw new System.InvalidOperationException("Missing Behemoth asset: " + address);
        return value;
    }
}

/// <summary>
/// The wing clone's death state, registered in Register. It clears shouldCreatePostfight only after
/// the base state's OnEnter has run.
/// </summary>
public sealed class BehemothWingDeath : EntityStates.SolusWing.DeathState
{
    public override void OnEnter()
    {
        base.OnEnter();
        // The supplement wing is intentionally independent of every native
        // boss director; arena reclamation must not wait for it.
        shouldCreatePostfight = false;
    }
}
