/*
 * Checks the teleporter artifacts. At teleporter Start on the server, Blue Moon requests a shop
 * portal and Mountainous adds two shrine bonus stacks; Warp fully charges a charging teleporter
 * once its own boss group falls; Behemoth adds a one-wave director for an extra boss that shares
 * the teleporter's combat squad and goes away with it. The Teleporter helper puts boss group,
 * holdout zone and boss director on one object with one shared squad, which the Warp and Behemoth
 * checks rely on. Further tests check the four Behemoth boss clones and that nothing happens with
 * the artifacts off or the module off.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ArtifactBTeleporterTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so PluginHost.Load runs before every test.
    /// </summary>
    public ArtifactBTeleporterTests() => PluginHost.Load();

    // A teleporter whose boss group, holdout zone and boss director share one combat squad.
    private static TeleporterInteraction Teleporter(ArtifactBRun run)
    {
        // All components sit on one GameObject made by the run, and the boss group and boss
        // director share one squad, so a boss added through the director also counts for the boss
        // group.
        GameObject teleporterObject = run.Make("Teleporter");
        var teleporter = teleporterObject.AddComponent<TeleporterInteraction>();
        var squad = teleporterObject.AddComponent<CombatSquad>();
        teleporter.bossGroup = teleporterObject.AddComponent<BossGroup>();
        teleporter.bossGroup.combatSquad = squad;
        teleporter.holdoutZoneController = teleporterObject.AddComponent<HoldoutZoneController>();
        teleporter.bossDirector = teleporterObject.AddComponent<CombatDirector>();
        teleporter.bossDirector.combatSquad = squad;
        return teleporter;
    }

    [Fact]
    public void BlueMoonAndMountainousGiveTheTeleporterABlueOrbAndTwoMountainStacks()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.BlueMoon, ArtifactRegistry.Mountainous);
        TeleporterInteraction teleporter = Teleporter(run);
        ArtifactBRun.Send(teleporter, "Start");
        Assert.True(teleporter.shouldAttemptToSpawnShopPortal);
        Assert.Equal(2, teleporter.shrineBonusStacks);
    }

    [Fact]
    public void MountainousNeedsTheBossGroupAndBothActOnlyOnTheServer()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.BlueMoon, ArtifactRegistry.Mountainous);
        TeleporterInteraction lone = Teleporter(run);
        // Without a boss group Mountainous adds no stacks, while Blue Moon still requests the
        // portal.
        lone.bossGroup = null;
        ArtifactBRun.Send(lone, "Start");
        Assert.True(lone.shouldAttemptToSpawnShopPortal);
        Assert.Equal(0, lone.shrineBonusStacks);

        // With the server inactive, neither artifact changes a teleporter, even one that has a
        // boss group.
        NetworkServer.active = false;
        TeleporterInteraction client = Teleporter(run);
        ArtifactBRun.Send(client, "Start");
        Assert.False(client.shouldAttemptToSpawnShopPortal);
        Assert.Equal(0, client.shrineBonusStacks);
    }

    [Fact]
    public void WarpFullyChargesTheChargingTeleporterWhenItsBossesFall()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Warp);
        TeleporterInteraction teleporter = Teleporter(run);
        // Beginning the interaction starts charging; a defeat before this point leaves charge at
        // 0, as the next test checks.
        teleporter.OnInteractionBegin(null);
        teleporter.bossGroup.OnDefeatedServer();
        Assert.True(teleporter.holdoutZoneController.isCharged);
    }

    [Fact]
    public void WarpIgnoresOtherBossGroupsAndAnIdleTeleporter()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Warp);
        TeleporterInteraction teleporter = Teleporter(run);
        teleporter.bossGroup.OnDefeatedServer();
        Assert.Equal(0f, teleporter.holdoutZoneController.charge);

        teleporter.OnInteractionBegin(null);
        // A boss group on another object is defeated while the teleporter's own group stays
        // untouched, so no charge is added.
        run.Make("OtherBosses").AddComponent<BossGroup>().OnDefeatedServer();
        Assert.Equal(0f, teleporter.holdoutZoneController.charge);
    }

    [Fact]
    public void BehemothAddsADirectorForOneExtraBossToTheTeleporterSquad()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Behemoth);
        // With coefficient 4, 600 × sqrt(4) = 1200 beats the card's 600, and one shrine stack
        // doubles that to 2400.
        run.Run.compensatedDifficultyCoefficient = 4f;
        TeleporterInteraction teleporter = Teleporter(run);
        teleporter.shrineBonusStacks = 1;

        // The extra director exists only once the interaction begins.
        teleporter.OnInteractionBegin(null);

        Assert.NotNull(teleporter.GetComponent<BehemothTeleporterSelection>());
        // GetComponentsInChildren also includes the teleporter's own object; Single needs exactly
        // one director besides bossDirector.
        CombatDirector extra = teleporter.GetComponentsInChildren<CombatDirector>().Single(d => d != teleporter.bossDirector);
        Assert.Same(teleporter.bossDirector.combatSquad, extra.combatSquad);
        Assert.True(extra.enabled && extra.HasOverrideBoss() && extra.shouldSpawnOneWave);
        // max(card cost 600, 600 x sqrt(4)) x (1 + one shrine stack)
        Assert.Equal(2400f, extra.monsterCredit);
    }

    [Fact]
    public void BehemothDropsItsExtraDirectorOnceTheSquadIsDefeated()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Behemoth);
        TeleporterInteraction teleporter = Teleporter(run);
        teleporter.OnInteractionBegin(null);
        CombatDirector extra = teleporter.GetComponentsInChildren<CombatDirector>().Single(d => d != teleporter.bossDirector);

        CharacterMaster boss = run.Master(TeamIndex.Monster, false);
        // Adding and then removing the only member empties the shared squad, which counts as its
        // defeat.
        teleporter.bossDirector.combatSquad.AddMember(boss);
        teleporter.bossDirector.combatSquad.RemoveMember(boss);

        // Unity's bool check reports the destroyed director as false, while monsterCredit is still
        // read from the managed object and must be zero.
        Assert.False(extra);
        Assert.Equal(0f, extra.monsterCredit);
    }

    [Fact]
    public void BehemothBossesAreIsolatedClonesRegisteredAsContent()
    {
        // Four clones, each registered in the master and body catalogs under a ResonatorsBehemoth
        // name, costing 600, with death rewards and no corpse.
        Assert.Equal(4, BehemothBossContent.Cards.Count);
        foreach (DirectorCard card in BehemothBossContent.Cards)
        {
            GameObject master = card.spawnCard.prefab;
            GameObject body = master.GetComponent<CharacterMaster>().bodyPrefab;
            Assert.StartsWith("ResonatorsBehemoth", master.name);
            Assert.Same(master, MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex(master.name)));
            Assert.Same(body, BodyCatalog.FindBodyPrefab(body.name));
            Assert.Equal(600, card.cost);
            Assert.NotNull(body.GetComponent<DeathRewards>());
            Assert.True(body.GetComponent<ModelLocator>().noCorpse);
        }
        // Card 0 is the Mithrix clone: its CastUlt driver is off while the base game's cscBrother
        // prefab keeps it on, so cloning left the original prefab unchanged.
        GameObject mithrix = BehemothBossContent.Cards[0].spawnCard.prefab;
        Assert.False(mithrix.GetComponents<AISkillDriver>().Single(d => d.customName == "CastUlt").enabled);
        GameObject nativeMithrix = Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/Base/Brother/cscBrother.asset").WaitForCompletion().prefab;
        Assert.True(nativeMithrix.GetComponents<AISkillDriver>().Single(d => d.customName == "CastUlt").enabled);
        // Card 1's utility skill drivers are all off, and its body dies through BehemothWingDeath,
        // which must be registered in EntityStateCatalog (index not -1).
        GameObject wing = BehemothBossContent.Cards[1].spawnCard.prefab;
        Assert.All(wing.GetComponents<AISkillDriver>().Where(d => d.skillSlot == SkillSlot.Utility), d => Assert.False(d.enabled));
        Assert.Equal(typeof(BehemothWingDeath),
            wing.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState.stateType);
        Assert.NotEqual(-1, (int)EntityStateCatalog.GetStateIndex(typeof(BehemothWingDeath)));
    }

    [Fact]
    public void TeleporterArtifactsDoNothingWhenOffOrWithTheArtifactsModuleOff()
    {
        // false means no artifacts on; true means all four on with the artifacts module off.
        foreach (bool enabledButModuleOff in new[] { false, true })
        {
            using var run = enabledButModuleOff
                ? new ArtifactBRun(ArtifactRegistry.BlueMoon, ArtifactRegistry.Mountainous, ArtifactRegistry.Warp, ArtifactRegistry.Behemoth)
                : new ArtifactBRun();
            using var module = enabledButModuleOff ? ArtifactBRun.ArtifactsModuleOff() : null;
            TeleporterInteraction teleporter = Teleporter(run);
            ArtifactBRun.Send(teleporter, "Start");
            // The same Start, interaction and defeat steps as the tests above, so each artifact
            // has its chance to act before the asserts.
            teleporter.OnInteractionBegin(null);
            teleporter.bossGroup.OnDefeatedServer();

            Assert.False(teleporter.shouldAttemptToSpawnShopPortal);
            Assert.Equal(0, teleporter.shrineBonusStacks);
            Assert.False(teleporter.holdoutZoneController.isCharged);
            Assert.Null(teleporter.GetComponent<BehemothTeleporterSelection>());
        }
    }
}
