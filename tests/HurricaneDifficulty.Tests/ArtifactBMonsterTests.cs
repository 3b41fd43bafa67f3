/*
 * Checks the monster-side artifacts: Mirror copies player items onto newly spawned enemy masters,
 * Infinite lifts the ambient level cap, Radiance makes enemy hits fatal to players, and Void turns
 * enemies Voidtouched and seeds stages with a Void Seed. Tests drive game entry points such as
 * SpawnBody, TakeDamage, Start and the difficulty recalculation directly on an ArtifactBRun.
 * PopulateStage fakes a stage scene and runs a scene director to count new seeds. One test builds
 * a tiny IL method with Cecil to check that InfinityLevelIL.Tower locates the cap literal before
 * Mathf.Min.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ArtifactBMonsterTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the plugin is loaded before every test.
    /// </summary>
    public ArtifactBMonsterTests() => PluginHost.Load();

    private static ItemDef Syringe => RoR2Content.Items.Syringe;

    /// <summary>
    /// Sixty stage clears push the level far past the normal cap, which then shows as 99.
    /// ambientLevel is read only after the recalculation has run on the new clear count.
    /// </summary>
    private static float AmbientLevelAfterSixtyStages(Run run)
    {
        run.stageClearCount = 60;
        run.RecalculateDifficultyCoefficent();
        return run.ambientLevel;
    }

    /// <summary>
    /// Only root objects are counted, so each seed is found once and its child objects are not.
    /// </summary>
    private static GameObject[] VoidSeeds() =>
        UnityEngine.Object.FindObjectsOfType<GameObject>().Where(o => o.name.StartsWith("VoidCamp") && !o.transform.parent).ToArray();

    // Populates a stage scene with a scene director (its Start) and gives back the Void Seeds spawned.
    private static GameObject[] PopulateStage(ArtifactBRun run, SceneType sceneType)
    {
        // The most recent scene is swapped for a fake stage of the chosen type, and the finally
        // block restores it even if Start throws.
        SceneDef previous = SceneCatalog.mostRecentSceneDef;
        var scene = ScriptableObject.CreateInstance<SceneDef>();
        scene.name = "golemplains";
        scene.sceneType = sceneType;
        SceneCatalog.mostRecentSceneDef = scene;
        try
        {
            // A DirectorCore is put in the scene before the scene director starts.
            run.Make("DirectorCore").AddComponent<DirectorCore>();
            // Snapshotting before Start and diffing afterwards counts only the seeds this
            // population spawned, not any left from earlier.
            GameObject[] before = VoidSeeds();
            ArtifactBRun.Send(run.Make("SceneDirector").AddComponent<SceneDirector>(), "Start");
            return VoidSeeds().Except(before).ToArray();
        }
        finally
        {
            SceneCatalog.mostRecentSceneDef = previous;
        }
    }

    [Fact]
    public void MirrorGivesANewMonsterThePlayersItems()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Mirror);
        CharacterBody player = run.Player();
        player.inventory.GiveItemPermanent(Syringe, 3);
        CharacterMaster monster = run.Master(TeamIndex.Monster, false);

        // The monster gets the player's 3 Syringes and the player keeps them, so items are copied,
        // not moved.
        monster.SpawnBody(default(CharacterMaster.SpawnBodyArgs));

        Assert.Equal(3, monster.inventory.GetItemCountPermanent(Syringe));
        Assert.Equal(3, player.inventory.GetItemCountPermanent(Syringe));
    }

    [Fact]
    public void MirrorTopsUpOnceAndSkipsUnremovableItemsAndAllies()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Mirror);
        CharacterBody player = run.Player();
        player.inventory.GiveItemPermanent(Syringe, 3);
        player.inventory.GiveItemPermanent(ConcordSeedModule.ItemDef, 1);
        CharacterMaster monster = run.Master(TeamIndex.Monster, false);
        // The monster already holds 1. After the spawn it has 3, so it is topped up to the
        // player's count rather than given 1 + 3 = 4.
        monster.inventory.GiveItemPermanent(Syringe, 1);
        CharacterMaster ally = run.Master(TeamIndex.Player, false);

        monster.SpawnBody(default(CharacterMaster.SpawnBodyArgs));
        ally.SpawnBody(default(CharacterMaster.SpawnBodyArgs));
        Assert.Equal(3, monster.inventory.GetItemCountPermanent(Syringe));
        // The unremovable item is not copied.
        Assert.Equal(0, monster.inventory.GetItemCountPermanent(ConcordSeedModule.ItemDef));
        // A player-team master is not mirrored.
        Assert.Equal(0, ally.inventory.GetItemCountPermanent(Syringe));

        // A respawn of the same master is not mirrored again.
        player.inventory.GiveItemPermanent(Syringe, 2);
        // The player now holds 5, but the monster stays at 3.
        monster.SpawnBody(default(CharacterMaster.SpawnBodyArgs));
        Assert.Equal(3, monster.inventory.GetItemCountPermanent(Syringe));
    }

    [Fact]
    public void InfiniteLiftsTheAmbientLevelCapOnlyWhileOn()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Infinite);
        // While the artifact is on, the level goes past 10,000; once it is off, it is capped at
        // 99.
        Assert.True(AmbientLevelAfterSixtyStages(run.Run) > 10_000f);
        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Infinite, false);
        Assert.Equal(99f, AmbientLevelAfterSixtyStages(run.Run));
    }

    [Fact]
    public void InfinitySimulacrumPatchNeedsTheCapLiteralBeforeMathfMin()
    {
        // Builds InfiniteTowerRun.RecalculateDifficultyCoefficentInternal as push 12, push 9999,
        // then either Mathf.Min or an add, then return.
        static ILContext Body(bool withMin)
        {
            var module = ModuleDefinition.CreateModule("Tower", ModuleKind.Dll);
            var type = new TypeDefinition("RoR2", "InfiniteTowerRun", TypeAttributes.Public, module.TypeSystem.Object);
            module.Types.Add(type);
            var method = new MethodDefinition("RecalculateDifficultyCoefficentInternal", MethodAttributes.Public, module.TypeSystem.Single);
            type.Methods.Add(method);
            ILProcessor il = method.Body.GetILProcessor();
            il.Emit(OpCodes.Ldc_R4, 12f);
            il.Emit(OpCodes.Ldc_R4, 9999f);
            if (withMin) il.Emit(OpCodes.Call, module.ImportReference(typeof(Mathf).GetMethod("Min", new[] { typeof(float), typeof(float) })));
            else il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Ret);
            return new ILContext(method);
        }

        Instruction before = null, after = null;
        // The callback receives a cursor sitting between the 9999 literal and the Min call.
        InfinityLevelIL.Tower(Body(true), cursor => (before, after) = (cursor.Prev, cursor.Next));
        Assert.Equal(9999f, before.Operand);
        Assert.Equal("Min", ((MethodReference)after.Operand).Name);
        // Without Min the pattern is missing, and Tower throws instead of patching silently.
        Assert.Throws<InvalidOperationException>(() => InfinityLevelIL.Tower(Body(false), cursor => { }));
    }

    [Fact]
    public void RadianceMakesAnEnemyHitFatalToAPlayer()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Radiance);
        CharacterBody player = run.Player();
        CharacterBody monster = run.Body(TeamIndex.Monster);

        // One point of damage from an enemy kills the player.
        player.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = monster.gameObject });

        Assert.False(player.healthComponent.alive);
    }

    [Fact]
    public void RadianceSparesSelfHitsVoidFogAlliesAndMonsters()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Radiance);
        CharacterBody player = run.Player();
        CharacterBody monster = run.Body(TeamIndex.Monster);
        CharacterBody ally = run.Body(TeamIndex.Player);
        // The three hits are a self hit, an ally hit, and a void-fog hazard hit with Void colour,
        // an extended damage flag, a Hazard source and an inflictor but no attacker.
        DamageInfo[] spared =
        {
            new DamageInfo { damage = 1f, attacker = player.gameObject },
            new DamageInfo { damage = 1f, attacker = ally.gameObject },
            new DamageInfo
            {
                damage = 1f, inflictor = monster.gameObject, damageColorIndex = DamageColorIndex.Void,
                damageType = new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)(1 << 14), DamageSource.Hazard),
            },
        };
        foreach (DamageInfo hit in spared) player.healthComponent.TakeDamage(hit);
        // Each spared hit deals its normal 1 damage, so health goes 100 → 97.
        Assert.Equal(97f, player.healthComponent.health);

        monster.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = player.gameObject });
        // A player's hit on a monster is not fatal either.
        Assert.Equal(99f, monster.healthComponent.health);
    }

    [Fact]
    public void VoidMakesEnemiesVoidtouchedAndSeedsTheStage()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Void);
        CharacterMaster master = run.Master(TeamIndex.Monster, false);
        CharacterBody body = run.Body(TeamIndex.Monster, master);

        // Sending Start runs the body's startup, where Void converts it.
        ArtifactBRun.Send(body, "Start");
        GameObject[] seeds = PopulateStage(run, SceneType.Stage);

        Assert.Equal(TeamIndex.Void, master.teamIndex);
        Assert.Equal(TeamIndex.Void, body.teamComponent.teamIndex);
        // The body now carries the Void elite equipment.
        Assert.Equal(DLC1Content.Equipment.EliteVoidEquipment.equipmentIndex, body.inventory.GetEquipmentIndex());
        // Exactly one seed is spawned on a normal stage.
        Assert.Single(seeds);
        // The seed is removed so it does not stay in the scene.
        UnityEngine.Object.Destroy(seeds[0]);
    }

    [Fact]
    public void VoidSkipsPlayersMachinesAndNeutralsAndStagesWithASeed()
    {
        using var run = new ArtifactBRun(ArtifactRegistry.Void);
        CharacterBody player = run.Player();
        CharacterBody drone = run.Body(TeamIndex.Monster, run.Master(TeamIndex.Monster, false));
        // The Mechanical flag marks this body as a machine.
        drone.bodyFlags |= CharacterBody.BodyFlags.Mechanical;
        CharacterBody neutral = run.Body(TeamIndex.Neutral, run.Master(TeamIndex.Neutral, false));
        foreach (CharacterBody body in new[] { player, drone, neutral })
        {
            TeamIndex team = body.teamComponent.teamIndex;
            ArtifactBRun.Send(body, "Start");
            // Team unchanged and no elite equipment for each skipped body.
            Assert.Equal(team, body.master.teamIndex);
            Assert.Equal(EquipmentIndex.None, body.inventory.GetEquipmentIndex());
        }

        // A scene that is not a normal stage gets no seed.
        Assert.Empty(PopulateStage(run, SceneType.Invalid));
        // A CampDirector object already named VoidCamp means the stage has a seed, so none is
        // added.
        run.Make("VoidCamp").AddComponent<CampDirector>();
        Assert.Empty(PopulateStage(run, SceneType.Stage));
    }

    [Fact]
    public void MonsterArtifactsDoNothingWhenOffOrWithTheArtifactsModuleOff()
    {
        // Pass false has no artifacts; pass true enables all four but switches the artifacts
        // module off.
        foreach (bool enabledButModuleOff in new[] { false, true })
        {
            using var run = enabledButModuleOff
                ? new ArtifactBRun(ArtifactRegistry.Mirror, ArtifactRegistry.Infinite, ArtifactRegistry.Radiance, ArtifactRegistry.Void)
                : new ArtifactBRun();
            using var module = enabledButModuleOff ? ArtifactBRun.ArtifactsModuleOff() : null;
            CharacterBody player = run.Player();
            player.inventory.GiveItemPermanent(Syringe, 3);
            CharacterMaster master = run.Master(TeamIndex.Monster, false);
            master.SpawnBody(default(CharacterMaster.SpawnBodyArgs));
            CharacterBody monster = run.Body(TeamIndex.Monster, master);
            ArtifactBRun.Send(monster, "Start");
            player.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = monster.gameObject });

            // Every effect is absent: no mirrored items, no team change, plain 1 damage, the level
            // capped at 99 and no seed.
            Assert.Equal(0, master.inventory.GetItemCountPermanent(Syringe));
            Assert.Equal(TeamIndex.Monster, master.teamIndex);
            Assert.Equal(99f, player.healthComponent.health);
            Assert.Equal(99f, AmbientLevelAfterSixtyStages(run.Run));
            Assert.Empty(PopulateStage(run, SceneType.Stage));
        }
    }
}
