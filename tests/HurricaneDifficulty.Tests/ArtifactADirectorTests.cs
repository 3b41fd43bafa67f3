/*
 * Tests the artifacts that change how the game's directors place things. Eminence holds one elite
 * type for a stage, and Apex opens monster cards meant for later stages from the first. Stability
 * turns on every newt altar spot and guarantees one of each device the stage could place, while
 * Erosion turns corruptible items void and keeps void cradles out. Each test builds the objects it
 * needs inside an ArtifactARun and calls the game method the artifact affects, often by reflection
 * on private members. It then turns the artifact off on the same run to check the unmodified
 * outcome. Static game state that a test replaces is put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Items;
using UnityEngine;
using Xunit;

namespace HurricaneDifficulty.Tests;

public class ArtifactADirectorTests
{
    /// <summary>
    /// CombatDirector's private static elite tier table, which the Eminence test swaps so that
    /// waves can only roll the three test elites.
    /// </summary>
    private static readonly FieldInfo EliteTiers = typeof(CombatDirector).GetField("eliteTiers", BindingFlags.Static | BindingFlags.NonPublic);
    /// <summary>
    /// The elite a director chose for its current wave, read after each PrepareNewMonsterWave.
    /// </summary>
    private static readonly FieldInfo ActiveElite = typeof(CombatDirector).GetField("currentActiveEliteDef", BindingFlags.Instance | BindingFlags.NonPublic);

    [Fact]
    public void EminenceGivesEveryWaveOfAStageTheSameEliteType()
    {
        PluginHost.Load();
        EliteDef[] elites = new[] { "Fire", "Ice", "Lightning" }.Select(name =>
        {
            EliteDef elite = ScriptableObject.CreateInstance<EliteDef>();
            elite.name = "ArtifactAElite" + name;
            return elite;
        }).ToArray();
        // The game's tier table is saved so finally can restore it for other tests.
        object tiers = EliteTiers.GetValue(null);
        // Tier 0 offers only null (no elite) and tier 1 offers the three test elites.
        EliteTiers.SetValue(null, new[]
        {
            new CombatDirector.EliteTierDef { eliteTypes = new EliteDef[] { null } },
            new CombatDirector.EliteTierDef { eliteTypes = elites },
        });
        try
        {
            using var run = new ArtifactARun(ArtifactRegistry.Eminence);
            // A stage is begun before any waves are prepared; the later BeginStage starts a second
            // stage for the same director.
            run.BeginStage();
            CombatDirector director = run.Add(new GameObject("ArtifactADirector")).AddComponent<CombatDirector>();
            var card = new DirectorCard { spawnCard = run.Add(ScriptableObject.CreateInstance<CharacterSpawnCard>()) };
            // Twelve waves give the random elite roll many chances to differ, so a single distinct
            // result shows the choice is held.
            EliteDef[] Waves() => Enumerable.Range(0, 12).Select(_ =>
            {
                director.PrepareNewMonsterWave(card);
                return (EliteDef)ActiveElite.GetValue(director);
            }).ToArray();

            EliteDef[] stage = Waves();
            Assert.Single(stage.Distinct());
            // The held elite is one of the test elites, not the null entry of tier 0.
            Assert.Contains(stage[0], elites);
            run.BeginStage();
            // After a new stage the waves again all match one another; the test does not require
            // the elite to differ from the first stage's.
            Assert.Single(Waves().Distinct());

            // A director with its own elite override, and a run without the artifact, roll freely.
            director.ActiveEliteDefOverride = elites[0];
            // This check relies on twelve random rolls over three elites producing at least two
            // different ones.
            Assert.True(Waves().Distinct().Count() > 1);
            director.ActiveEliteDefOverride = null;
            run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Eminence, false);
            Assert.True(Waves().Distinct().Count() > 1);
        }
        finally
        {
            // The tier table is restored before the elites are destroyed, so no later test reads
            // destroyed defs from it.
            EliteTiers.SetValue(null, tiers);
            foreach (EliteDef elite in elites) UnityEngine.Object.Destroy(elite);
        }
    }

    [Fact]
    public void ApexLetsLaterStageMonstersSpawnFromTheFirstStage()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.Apex);
        // Both cards need three stage completions, more than the run has cleared when it starts.
        var monster = new DirectorCard { spawnCard = run.Add(ScriptableObject.CreateInstance<CharacterSpawnCard>()), minimumStageCompletions = 3 };
        var shrine = new DirectorCard { spawnCard = run.Add(ScriptableObject.CreateInstance<InteractableSpawnCard>()), minimumStageCompletions = 3 };
        // Apex opens the monster card without changing its minimumStageCompletions, and leaves the
        // interactable card gated.
        Assert.True(monster.IsAvailable());
        Assert.Equal(3, monster.minimumStageCompletions);
        Assert.False(shrine.IsAvailable());

        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Apex, false);
        Assert.False(monster.IsAvailable());
        // With Apex off, the monster card opens only once three stages are cleared.
        run.Run.stageClearCount = 3;
        Assert.True(monster.IsAvailable());
    }

    [Fact]
    public void StabilityTurnsOnEveryNewtAltarSpot()
    {
        PluginHost.Load();
        using var run = new ArtifactARun(ArtifactRegistry.Stability);
        GameObject altar = run.Add(new GameObject("ArtifactANewtAltar"));
        altar.SetActive(false);
        // The altar prefab is marked as a newt altar by a PortalStatueBehavior of the Shop portal
        // type; the chest prefab has no such component.
        altar.AddComponent<PortalStatueBehavior>().portalType = PortalStatueBehavior.PortalType.Shop;
        GameObject chest = run.Add(new GameObject("ArtifactAChest"));
        chest.SetActive(false);
        GameObject Spot(GameObject prefab)
        {
            GameObject spot = run.Add(new GameObject("ArtifactASpot"));
            InstantiatePrefabBehavior point = spot.AddComponent<InstantiatePrefabBehavior>();
            point.prefab = prefab;
            // parentToTarget places each instantiated prefab under its spot, so Spawns can count
            // children to see which points fired.
            point.parentToTarget = true;
            return spot;
        }

        // The stage turns on one spot of each group, and fires one point of the spawn group.
        bool[] Toggles()
        {
            SceneObjectToggleGroup toggles = run.Add(new GameObject("ArtifactAToggles")).AddComponent<SceneObjectToggleGroup>();
            toggles.toggleGroups = new[]
            {
                new SceneObjectToggleGroup.GameObjectToggleGroup { objects = new[] { Spot(altar), Spot(altar), Spot(altar) }, minEnabled = 1 },
                new SceneObjectToggleGroup.GameObjectToggleGroup { objects = new[] { Spot(chest), Spot(chest) }, minEnabled = 1 },
            };
            // Generate is private, so it is run by reflection.
            ArtifactARun.Call(toggles, "Generate");
            // activations holds one flag per object in group order: three altar spots, then two
            // chest spots.
            return (bool[])typeof(SceneObjectToggleGroup).GetField("activations", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(toggles);
        }
        int[] Spawns()
        {
            GameObject[] spots = { Spot(altar), Spot(altar), Spot(chest) };
            SceneObjectSpawnGroup group = run.Add(new GameObject("ArtifactASpawns")).AddComponent<SceneObjectSpawnGroup>();
            typeof(SceneObjectSpawnGroup).GetField("spawnGroups", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(group, new[]
            {
                new SceneObjectSpawnGroup.SpawnGroup { spawnPoints = spots.Select(s => s.GetComponent<InstantiatePrefabBehavior>()).ToArray(), minSpawnCount = 1 },
            });
            ArtifactARun.Call(group, "DoSpawns");
            // A child count of 1 marks a spot whose point instantiated its prefab.
            return spots.Select(s => s.transform.childCount).ToArray();
        }

        // With Stability, all three altar spots turn on, while the chest group still turns on only
        // its minimum of one.
        Assert.Equal(new[] { true, true, true, true, false }, Toggles());
        // Both altar points fire in a spawn group whose minimum is one, and the chest point does
        // not.
        Assert.Equal(new[] { 1, 1, 0 }, Spawns());
        run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Stability, false);
        // With Stability off, each toggle group and the spawn group turn on only one spot.
        Assert.Equal(new[] { true, false, false, true, false }, Toggles());
        Assert.Equal(new[] { 1, 0, 0 }, Spawns());
    }

    [Fact]
    public void StabilityGuaranteesOneOfEachDeviceTheStageCouldPlace()
    {
        PluginHost.Load();
        // The body carries the instructions the PopulateScene manipulator anchors on: the
        // interactableCredit read, the constant 10 (an sbyte so Body treats it as a number) and
        // the prismaticTrialSpawnChance field load.
        MethodDefinition method = ArtifactARun.Body("PopulateScene", new[] { typeof(SceneDirector) },
            OpCodes.Ldarg_0, OpCodes.Callvirt, typeof(SceneDirector).GetProperty(nameof(SceneDirector.interactableCredit)).GetMethod,
            OpCodes.Ldc_I4_0, OpCodes.Pop, OpCodes.Pop, OpCodes.Ldc_I4_S, (sbyte)10, OpCodes.Pop, OpCodes.Ldnull,
            OpCodes.Ldfld, typeof(InteractableSpawnCard).GetField(nameof(InteractableSpawnCard.prismaticTrialSpawnChance)), OpCodes.Pop, OpCodes.Ret);
        var spawned = new List<string>();
        ArtifactARun run = null;
        // Records each interactable the scene director spawns by card name and gives the instance
        // to the run. run is assigned before any population happens.
        void Spawned(SceneDirector director, GameObject instance, DirectorCard card)
        {
            spawned.Add(card.spawnCard.name);
            run.Add(instance);
        }
        // The static event is unsubscribed in finally, so no handler from this test stays
        // attached.
        SceneDirector.onSpawnInteractableServer += Spawned;
        try
        {
            // The manipulator must emit three delegates into the test body. The test later sets
            // populationPatchReady itself and clears it in finally.
            Assert.Equal(3, ArtifactARun.Patch(typeof(IL.RoR2.SceneDirector), "PopulateScene", "PreserveGuaranteeBudget", method).Length);
            run = new ArtifactARun(ArtifactRegistry.Stability);
            DirectorCard Card(string name, int weight, Type device, int maxSpawns = -1)
            {
                InteractableSpawnCard card = run.Add(ScriptableObject.CreateInstance<InteractableSpawnCard>());
                (card.name, card.prefab, card.directorCreditCost, card.maxSpawnsPerStage) = (name, run.Add(new GameObject(name)), 10, maxSpawns);
                card.prefab.SetActive(false);
                card.prefab.AddComponent(device);
                return new DirectorCard { spawnCard = card, selectionWeight = weight };
            }
            ClassicStageInfo stage = run.Add(new GameObject("ArtifactAStageInfo")).AddComponent<ClassicStageInfo>();
            stage.sceneDirectorInteractibleCredits = 20;
            stage.interactableCategories = run.Add(ScriptableObject.CreateInstance<DirectorCardCategorySelection>());
            // Category weights of 100 to 1 make normal picks choose the chest category almost
            // every time, so a device appears only through Stability's guarantee.
            stage.interactableCategories.categories = new DirectorCardCategorySelection.Category[]
            {
                new() { selectionWeight = 100, cards = new[] { Card("iscChest1", 1, typeof(ChestBehavior)) } },
                new() { selectionWeight = 1, cards = new[] { Card("iscShrineHalcyonite", 1, typeof(HalcyoniteShrineInteractable)),
                    Card("iscDroneScrapper", 1, typeof(DroneScrapperController), maxSpawns: 0), Card("iscShrineCleanse", 0, typeof(ShrineCleanseBehavior)) } },
            };
            List<string> Populate()
            {
                spawned.Clear();
                GameObject directorObject = run.Add(new GameObject("ArtifactASceneDirector"));
                SceneDirector director = directorObject.AddComponent<SceneDirector>();
                // The scene director places its cards through this DirectorCore on the same
                // object.
                director.directorCore = directorObject.AddComponent<DirectorCore>();
                // Start runs the scene population; Call drains any coroutine it returns.
                ArtifactARun.Call(director, "Start");
                // All 20 credits are spent every time, whether on the guarantee plus a chest or on
                // two chests.
                Assert.Equal(0, director.interactableCredit);
                return spawned.ToList();
            }

            // Only the Halcyon Shrine can be guaranteed: the scrapper is capped at none and the
            // pool has no weight; the rest of the credit buys a chest.
            Assert.Equal(new[] { "iscShrineHalcyonite", "iscChest1" }, Populate());
            // Without its patch of the game's placement loop, Stability leaves the stage alone.
            ArtifactARun.SetStatic(typeof(StabilityArtifactModule), "populationPatchReady", false);
            Assert.Equal(new[] { "iscChest1", "iscChest1" }, Populate());
            ArtifactARun.SetStatic(typeof(StabilityArtifactModule), "populationPatchReady", true);
            run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Stability, false);
            Assert.Equal(new[] { "iscChest1", "iscChest1" }, Populate());
        }
        finally
        {
            SceneDirector.onSpawnInteractableServer -= Spawned;
            run?.Dispose();
            ArtifactARun.SetStatic(typeof(StabilityArtifactModule), "populationPatchReady", false);
        }
    }

    [Fact]
    public void ErosionVoidsCorruptibleItemsAndKeepsVoidCradlesAway()
    {
        PluginHost.Load();
        ItemDef syringe = RoR2Content.Items.Syringe;
        ItemDef voidSyringe = ArtifactARun.Item("ArtifactAVoidSyringe", ItemTier.VoidTier1);
        ItemDef boss = ArtifactARun.Item("ArtifactABossItem", ItemTier.Boss);
        ItemDef voidBoss = ArtifactARun.Item("ArtifactAVoidBossItem", ItemTier.VoidBoss);
        // Two corruption pairs: a Tier1 item to a VoidTier1 form, and a Boss item to a VoidBoss
        // form.
        var pairs = new[]
        {
            new ContagiousItemManager.TransformationInfo { originalItem = syringe.itemIndex, transformedItem = voidSyringe.itemIndex },
            new ContagiousItemManager.TransformationInfo { originalItem = boss.itemIndex, transformedItem = voidBoss.itemIndex },
        };
        // The pairs are added to the game's static list and removed again in finally.
        ContagiousItemManager.transformationInfosList.AddRange(pairs);
        try
        {
            using var run = new ArtifactARun(ArtifactRegistry.Erosion);
            run.Run.availableItems.UnionWith(new[] { voidSyringe.itemIndex, voidBoss.itemIndex });
            Inventory inventory = run.Master("ErosionPlayer").inventory;
            inventory.GiveItemPermanent(syringe, 2);
            inventory.GiveItemPermanent(boss, 1);
            // One FixedUpdate tick of the application runs the conversion being checked.
            ArtifactARun.Call(RoR2Application.instance, "FixedUpdate");
            // Both syringes become void syringes, count for count: 2 and 0 become 0 and 2.
            Assert.Equal((0, 2), (inventory.GetItemCountPermanent(syringe.itemIndex), inventory.GetItemCountPermanent(voidSyringe.itemIndex)));
            // The boss item is not converted, even though its void form is available.
            Assert.Equal((1, 0), (inventory.GetItemCountPermanent(boss.itemIndex), inventory.GetItemCountPermanent(voidBoss.itemIndex)));

            InteractableSpawnCard cradle = run.Add(ScriptableObject.CreateInstance<InteractableSpawnCard>());
            // The card carries the name of the game's void cradle card; its prefab is an empty
            // object.
            cradle.name = "iscVoidChestSacrificeOn";
            cradle.prefab = run.Add(new GameObject("VoidChest"));
            var cradleCard = new DirectorCard { spawnCard = cradle };
            DirectorCore core = run.Add(new GameObject("ArtifactADirectorCore")).AddComponent<DirectorCore>();
            // Erosion blocks the cradle in two ways: the card reports itself unavailable, and a
            // direct spawn request through DirectorCore returns null.
            Assert.False(cradleCard.IsAvailable());
            Assert.Null(core.TrySpawnObject(new DirectorSpawnRequest(cradle, new DirectorPlacementRule(), run.Run.stageRng)));

            run.Artifacts.SetArtifactEnabledServer(ArtifactRegistry.Erosion, false);
            // With Erosion off, a syringe given afterwards stays a syringe after the tick.
            inventory.GiveItemPermanent(syringe, 1);
            ArtifactARun.Call(RoR2Application.instance, "FixedUpdate");
            Assert.Equal(1, inventory.GetItemCountPermanent(syringe.itemIndex));
            Assert.True(cradleCard.IsAvailable());
            // run.Add returns the spawned object, so its truth checks the spawn, and the run also
            // destroys it.
            Assert.True(run.Add(core.TrySpawnObject(new DirectorSpawnRequest(cradle, new DirectorPlacementRule(), run.Run.stageRng))));
        }
        finally
        {
            foreach (var pair in pairs) ContagiousItemManager.transformationInfosList.Remove(pair);
        }
    }
}
