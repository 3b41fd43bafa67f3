/*
 * Tests the add-on's difficulties, their lobby handling and their run-time rules. Plain rules are
 * called directly. For hooks on game methods, PluginHost.Patch emits a minimal IL body holding
 * only the instructions the hook looks for, applies the plugin's IL hook to it and returns a
 * method that the test invokes. Runs, bodies, directors and UI strips are built as bare
 * GameObjects and destroyed in finally blocks. Module switches and NetworkServer.active are
 * restored there as well, since they are global and later tests depend on them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HurricaneDifficulty.Config;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using Object = UnityEngine.Object;
using TypeAttributes = Mono.Cecil.TypeAttributes;

namespace HurricaneDifficulty.Tests;

public class LobbyDifficultyTests
{
    /// <summary>
    /// Looks up the lobby's difficulty rule by name each time it is used.
    /// </summary>
    private static RuleDef DifficultyRule => RuleCatalog.FindRuleDef("Difficulty");

    /// <summary>
    /// A bare Run with only the chosen difficulty set, for code that reads the current run's
    /// difficulty.
    /// </summary>
    private static Run MakeRun(DifficultyIndex difficulty)
    {
        var run = new GameObject("Run").AddComponent<Run>();
        run.selectedDifficulty = difficulty;
        return run;
    }

    /// <summary>
    /// Base regen is set to 6 so each difficulty's regen factor can be checked as a multiple of 6;
    /// the skill is registered as the primary so its cooldown scale can be read after stat
    /// recalculation.
    /// </summary>
    private static CharacterBody MakeBody(bool player, out GenericSkill skill)
    {
        var body = new GameObject("Body").AddComponent<CharacterBody>();
        body.baseRegen = 6f;
        body.isPlayerControlled = player;
        body.gameObject.AddComponent<TeamComponent>().teamIndex = player ? TeamIndex.Player : TeamIndex.Monster;
        skill = body.gameObject.AddComponent<GenericSkill>();
        body.gameObject.AddComponent<SkillLocator>().primary = skill;
        return body;
    }

    /// <summary>
    /// Sets the host switch with NetworkServer.active forced on and then restores the previous
    /// value of that flag.
    /// </summary>
    private static void SetDifficultiesModule(bool enabled)
    {
        bool server = NetworkServer.active;
        NetworkServer.active = true;
        ResonatorModules.SetHostEnabled(ResonatorModules.ModuleKind.Difficulties, enabled);
        NetworkServer.active = server;
    }

    [Fact]
    public void SevenDifficultiesAreCataloguedAndCutPlayerRegenerationAndMonsterCooldowns()
    {
        PluginHost.Load();
        // Each row holds a difficulty, its scaling value, icon texture name, player regen factor
        // and monster cooldown scale.
        var table = new (DifficultyIndex Index, float Scaling, string Texture, float Regen, float Cooldown)[]
        {
            (Plugin.CycloneDifficultyIndex, 3.7f, "texCycloneDifficulty", 0.75f, 1f),
            (Plugin.HurricaneDifficultyIndex, 4.4f, "texHurricaneDifficulty", 0.5f, 1f),
            (Plugin.TempestDifficultyIndex, 5.6f, "texTempestDifficulty", 0.5f, 0.9f),
            (Plugin.CataclysmDifficultyIndex, 7f, "texCataclysmDifficulty", 0.5f, 0.8f),
            (Plugin.SolarStormDifficultyIndex, 8.4f, "texSolarStormDifficulty", 0.25f, 0.7f),
            (Plugin.RuinDustwindDifficultyIndex, 10f, "texRuinDustwindDifficulty", 1f / 6f, 0.6f),
            (Plugin.ButianDifficultyIndex, 15.32f, "texButianDifficulty", 1f / 6f, 0.5f),
        };
        var player = MakeBody(true, out _);
        var monster = MakeBody(false, out var monsterSkill);
        try
        {
            foreach (var row in table)
            {
                DifficultyDef def = DifficultyCatalog.GetDifficultyDef(row.Index);
                Assert.Equal(row.Scaling, def.scalingValue);
                Assert.Equal(row.Texture, def.GetIconSprite().texture.name);
                // Each difficulty must also appear as a choice of the lobby's difficulty rule.
                Assert.Contains(DifficultyRule.choices, choice => choice.difficultyIndex == row.Index);
                var run = MakeRun(row.Index);
                try
                {
                    player.RecalculateStats();
                    monster.RecalculateStats();
                    // Only players lose regeneration: the monster keeps 6 on every row, and only
                    // its cooldown scale changes.
                    Assert.Equal(6f * row.Regen, player.regen, 4);
                    Assert.Equal(6f, monster.regen, 4);
                    Assert.Equal(row.Cooldown, monsterSkill.cooldownScale, 4);
                }
                finally
                {
                    // The run is destroyed before the next row, so each row's stats come from its
                    // own difficulty alone.
                    Object.Destroy(run.gameObject);
                }
            }
            // Outside a run nothing changes.
            player.RecalculateStats();
            Assert.Equal(6f, player.regen, 4);
        }
        finally
        {
            Object.Destroy(player.gameObject);
            Object.Destroy(monster.gameObject);
        }
    }

    [Fact]
    public void MonsterThresholdAndCooldownRulesFollowTheDifficultyLadder()
    {
        PluginHost.Load();
        // Hurricane's threshold is 0.7 and the five harder difficulties use 0.5.
        Assert.Equal(0.7f, Plugin.GetMonsterThreshold(Plugin.HurricaneDifficultyIndex));
        foreach (var index in new[] { Plugin.TempestDifficultyIndex, Plugin.CataclysmDifficultyIndex, Plugin.SolarStormDifficultyIndex, Plugin.RuinDustwindDifficultyIndex, Plugin.ButianDifficultyIndex })
            Assert.Equal(0.5f, Plugin.GetMonsterThreshold(index));
        // Every Butian variant inherits Butian's threshold and cooldowns; vanilla and Invalid keep 1.
        foreach (var variant in DifficultyRule.choices.Where(c => ButianVariants.Contains(c.difficultyIndex)))
        {
            Assert.Equal(0.5f, Plugin.GetMonsterThreshold(variant.difficultyIndex));
            Assert.Equal(0.5f, Plugin.GetMonsterCooldownMultiplier(variant.difficultyIndex));
        }
        // Invalid, vanilla Monsoon and Sunny all get 1 for both values, which leaves vanilla
        // behaviour unchanged.
        foreach (var index in new[] { DifficultyIndex.Invalid, DifficultyIndex.Hard, SunnyDifficulty.Index })
        {
            Assert.Equal(1f, Plugin.GetMonsterThreshold(index));
            Assert.Equal(1f, Plugin.GetMonsterCooldownMultiplier(index));
        }

        // The director's base-card check: can its credit pay the card's cost?
        var affordable = PluginHost.Patch(typeof(IL.RoR2.CombatDirector), "AttemptSpawnOnTarget", typeof(Plugin),
            typeof(bool), new[] { typeof(CombatDirector), typeof(int) }, (il, module) =>
            {
                // The emitted body returns whether monsterCredit >= (float)cost, with the cost
                // routed through local 0 and converted with conv.r4 before the compare.
                var pays = il.Create(OpCodes.Ldc_I4_1);
                il.Body.Variables.Add(new VariableDefinition(module.TypeSystem.Int32));
                il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stloc_0);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, module.ImportReference(typeof(CombatDirector).GetField("monsterCredit")));
                // Bge_Un_S also branches when either side is NaN, so an unordered compare counts
                // as affordable.
                il.Emit(OpCodes.Ldloc_0); il.Emit(OpCodes.Conv_R4); il.Emit(OpCodes.Bge_Un_S, pays);
                il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ret); il.Append(pays); il.Emit(OpCodes.Ret);
            });
        var director = new GameObject("Director").AddComponent<CombatDirector>();
        director.monsterCredit = 60f;
        var run = MakeRun(Plugin.TempestDifficultyIndex);
        // Invokes the patched method with the director's 60 credits against the given cost.
        bool Pays(int cost) => (bool)affordable.Invoke(null, new object[] { director, cost });
        try
        {
            // At a 50% threshold 60 credits pay a 120 card; Cyclone's 85% reaches 70.
            Assert.True(Pays(120));
            Assert.False(Pays(121));
            run.selectedDifficulty = Plugin.CycloneDifficultyIndex;
            // Cyclone's threshold is 0.85: 70 × 0.85 = 59.5 fits in 60, and 71 × 0.85 = 60.35 does
            // not.
            Assert.True(Pays(70));
            Assert.False(Pays(71));
            // While the director is set to spawn one wave, or on vanilla Monsoon, the threshold is
            // not applied and 61 credits are needed for a 61 card.
            director.shouldSpawnOneWave = true;
            Assert.False(Pays(61));
            director.shouldSpawnOneWave = false;
            run.selectedDifficulty = DifficultyIndex.Hard;
            Assert.False(Pays(61));
        }
        finally
        {
            Object.Destroy(run.gameObject);
            Object.Destroy(director.gameObject);
        }
    }

    [Fact]
    public void WithTheDifficultiesModuleOffALobbyChoiceOfThemFallsBackToVanilla()
    {
        PluginHost.Load();
        var pre = new GameObject("PreGame").AddComponent<PreGameController>();
        NetworkServer.active = true;
        // Applies the lobby choice, starts the run and reads back the difficulty the rule book
        // ends up holding.
        DifficultyIndex Start(DifficultyIndex chosen)
        {
            pre.readOnlyRuleBook.ApplyChoice(DifficultyRule.choices.Find(c => c.difficultyIndex == chosen));
            pre.StartRun();
            return pre.readOnlyRuleBook.FindDifficulty();
        }
        try
        {
            // With the module on, the add-on's choice survives the start unchanged.
            Assert.Equal(Plugin.TempestDifficultyIndex, Start(Plugin.TempestDifficultyIndex));
            SetDifficultiesModule(false);
            // With the module off, the add-on's difficulties and the Butian variants fall back to
            // Monsoon and Sunny falls back to Drizzle; vanilla choices are left alone.
            Assert.Equal(DifficultyIndex.Hard, Start(Plugin.TempestDifficultyIndex));
            Assert.Equal(DifficultyIndex.Hard, Start(DifficultyRule.choices.Last(c => ButianVariants.Contains(c.difficultyIndex)).difficultyIndex));
            Assert.Equal(DifficultyIndex.Easy, Start(SunnyDifficulty.Index));
            Assert.Equal(DifficultyIndex.Normal, Start(DifficultyIndex.Normal));
            // Only the host corrects the rule book.
            NetworkServer.active = false;
            Assert.Equal(Plugin.CycloneDifficultyIndex, Start(Plugin.CycloneDifficultyIndex));
        }
        finally
        {
            SetDifficultiesModule(true);
            NetworkServer.active = false;
            Object.Destroy(pre.gameObject);
        }
    }

    [Fact]
    public void ButianVariantsAreRegisteredAndTheirMinutesFollowTheAcceleratingGrowth()
    {
        PluginHost.Load();
        var variants = DifficultyRule.choices.Select(c => c.difficultyIndex).Where(ButianVariants.Contains).ToArray();
        // The ten variants are each built from the scaling value of one source difficulty, from
        // Drizzle's 1 up to Butian's 15.32.
        Assert.Equal(new[] { 1f, 2f, 3f, 3.7f, 4.4f, 5.6f, 7f, 8.4f, 10f, 15.32f }, variants.Select(ButianVariants.SourceScaling).OrderBy(s => s));
        foreach (var variant in variants)
        {
            DifficultyDef def = DifficultyCatalog.GetDifficultyDef(variant);
            // A variant's rate is 15.32 × (1 + s / 2), so the Monsoon-based variant (s = 2) runs
            // at 30.64.
            Assert.Equal(15.32f * (1f + ButianVariants.SourceScaling(variant) / 2f), def.scalingValue, 3);
            Assert.True(def.GetIconSprite());
            Assert.True(Plugin.IsButianDifficulty(variant));
        }

        // The game's minute calculation: one plain and one floored conversion of the run time.
        var minutes = PluginHost.Patch(typeof(IL.RoR2.Run), "RecalculateDifficultyCoefficentInternal", typeof(ButianAcceleration),
            typeof(float), new[] { typeof(Run), typeof(float) }, (il, module) =>
            {
                // Emits the game's pattern: run time × 1/60 plus Mathf.Floor of run time × 1/60,
                // so 630 seconds gives 10.5 + 10 = 20.5 minutes when nothing is changed.
                il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldc_R4, 1f / 60); il.Emit(OpCodes.Mul);
                il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldc_R4, 1f / 60); il.Emit(OpCodes.Mul);
                il.Emit(OpCodes.Call, module.ImportReference(typeof(Mathf).GetMethod("Floor")));
                il.Emit(OpCodes.Add); il.Emit(OpCodes.Ret);
            });
        // The variant built from Monsoon's scaling of 2.
        var rainstorm = variants.Single(v => ButianVariants.SourceScaling(v) == 2f);
        var run = MakeRun(rainstorm);
        try
        {
            // At 10.5 minutes the progress is 15.32 t + 2 t²/2; the catalog rate covers it in fewer minutes.
            float t = 10.5f;
            // t = 10.5 gives (160.86 + 110.25) / 30.64 ≈ 8.85 minutes at the variant's own rate;
            // the assertion expects both conversions, the floored one included, to return this
            // same value.
            float expected = (15.32f * t + t * t) / (15.32f * 2f);
            Assert.Equal(2f * expected, (float)minutes.Invoke(null, new object[] { run, 630f }), 3);
            run.selectedDifficulty = Plugin.ButianDifficultyIndex;
            // Butian itself and a variant with the module switched off keep the unchanged 20.5.
            Assert.Equal(20.5f, (float)minutes.Invoke(null, new object[] { run, 630f }), 4);
            run.selectedDifficulty = rainstorm;
            SetDifficultiesModule(false);
            Assert.Equal(20.5f, (float)minutes.Invoke(null, new object[] { run, 630f }), 4);
        }
        finally
        {
            SetDifficultiesModule(true);
            Object.Destroy(run.gameObject);
        }
    }

    [Fact]
    public void EquivalentMinutesPassThroughWhatCannotBeMapped()
    {
        // Arguments are minutes, base rate, growth and target rate; 22.98 is 15.32 × 1.5, the rate
        // of the variant built from s = 1.
        Assert.Equal(-3f, DifficultyScalingRules.EquivalentMinutes(-3f, 15.32f, 1f, 22.98f));
        Assert.True(float.IsNaN(DifficultyScalingRules.EquivalentMinutes(float.NaN, 15.32f, 1f, 22.98f)));
        // Negative or NaN minutes, zero growth and a zero target rate are all returned unchanged.
        Assert.Equal(7f, DifficultyScalingRules.EquivalentMinutes(7f, 15.32f, 0f, 22.98f));
        Assert.Equal(7f, DifficultyScalingRules.EquivalentMinutes(7f, 15.32f, 1f, 0f));
        // Growth that would pass float range is capped rather than becoming infinity.
        Assert.Equal(float.MaxValue, DifficultyScalingRules.EquivalentMinutes(1e30f, 15.32f, 15.32f, 1f));
    }

    [Fact]
    public void HostSwitchingButianVariantsOffHidesThemFromTheLobbyChoiceMask()
    {
        PluginHost.Load();
        // The game's choice-mask resolution ends by publishing the mask.
        var publish = PluginHost.Patch(typeof(IL.RoR2.PreGameController), "ResolveChoiceMask", typeof(ButianVariantAvailability),
            typeof(void), new[] { typeof(NetworkRuleChoiceMask), typeof(RuleChoiceMask) }, (il, module) =>
            {
                // Emits the game's last step: the network mask component is given the resolved
                // mask.
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(NetworkRuleChoiceMask).GetMethod("SetRuleChoiceMask")));
                il.Emit(OpCodes.Ret);
            });
        var network = new GameObject("Mask").AddComponent<NetworkRuleChoiceMask>();
        // Starts from a mask that allows every choice, so any false entry in the result was set by
        // the hook.
        RuleChoiceMask Published()
        {
            var mask = new RuleChoiceMask();
            for (int i = 0; i < mask.length; i++) mask[i] = true;
            publish.Invoke(null, new object[] { network, mask });
            return network.ruleChoiceMask;
        }
        try
        {
            // With variants on, every difficulty choice stays available.
            Assert.All(DifficultyRule.choices, choice => Assert.True(Published()[choice.globalIndex]));
            ResonatorModules.ButianVariantsEnabled.Value = false;
            var hidden = Published();
            foreach (var choice in DifficultyRule.choices)
                Assert.Equal(!ButianVariants.Contains(choice.difficultyIndex), hidden[choice.globalIndex]);
            Assert.True(hidden[DifficultyRule.choices.Find(c => c.difficultyIndex == Plugin.ButianDifficultyIndex).globalIndex]);
        }
        finally
        {
            // The config value is global, so it is set back before other tests run.
            ResonatorModules.ButianVariantsEnabled.Value = true;
            Object.Destroy(network.gameObject);
        }
    }

    [Fact]
    public void SunnyHasNoScalingAndSetsPlayersUpAsOnEasy()
    {
        PluginHost.Load();
        DifficultyDef def = DifficultyCatalog.GetDifficultyDef(SunnyDifficulty.Index);
        // Sunny does not scale and does not count as hard mode, and the assertion below it expects
        // Sunny ahead of Drizzle in the lobby order.
        Assert.Equal(0f, def.scalingValue);
        Assert.False(def.countsAsHardMode);
        Assert.Equal("texSunnyDifficulty", def.GetIconSprite().texture.name);
        Assert.True(DifficultyRule.choices.FindIndex(c => c.difficultyIndex == SunnyDifficulty.Index)
            < DifficultyRule.choices.FindIndex(c => c.difficultyIndex == DifficultyIndex.Easy));

        // The game's player setup reads the run's difficulty twice.
        var getter = typeof(Run).GetProperty(nameof(Run.selectedDifficulty)).GetGetMethod();
        var setup = PluginHost.Patch(typeof(IL.RoR2.Run), "SetupUserCharacterMaster", typeof(SunnyDifficulty),
            typeof(DifficultyIndex), new[] { typeof(Run) }, (il, module) =>
            {
                // The first read is popped and the second is returned, so the hook is expected to
                // change only the read whose value survives.
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, module.ImportReference(getter)); il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, module.ImportReference(getter)); il.Emit(OpCodes.Ret);
            });
        var run = MakeRun(SunnyDifficulty.Index);
        try
        {
            // Sunny reports Drizzle to player setup, Cyclone passes through, and with the module
            // off Sunny is reported as itself.
            Assert.Equal(DifficultyIndex.Easy, (DifficultyIndex)setup.Invoke(null, new object[] { run }));
            run.selectedDifficulty = Plugin.CycloneDifficultyIndex;
            Assert.Equal(Plugin.CycloneDifficultyIndex, (DifficultyIndex)setup.Invoke(null, new object[] { run }));
            run.selectedDifficulty = SunnyDifficulty.Index;
            SetDifficultiesModule(false);
            Assert.Equal(SunnyDifficulty.Index, (DifficultyIndex)setup.Invoke(null, new object[] { run }));
        }
        finally
        {
            SetDifficultiesModule(true);
            Object.Destroy(run.gameObject);
        }
    }

    private static RuleBookViewerStrip MakeStrip()
    {
        // A strip with a horizontal layout and a choices container as its direct child, matching
        // the layout the viewport hook rearranges.
        var strip = new GameObject("Strip", typeof(RectTransform)).AddComponent<RuleBookViewerStrip>();
        strip.gameObject.AddComponent<HorizontalLayoutGroup>();
        strip.choiceContainer = (RectTransform)new GameObject("Choices", typeof(RectTransform)).transform;
        strip.choiceContainer.SetParent(strip.transform, false);
        return strip;
    }

    [Fact]
    public void TheLobbyDifficultyRowGetsAClippedScrollingViewport()
    {
        PluginHost.Load();
        var strip = MakeStrip();
        var artifactStrip = MakeStrip();
        try
        {
            var choices = DifficultyRule.choices;
            int normal = choices.Find(c => c.difficultyIndex == DifficultyIndex.Normal).localIndex;
            // SetData is called twice to show the viewport is not added again on a second call.
            strip.SetData(choices, normal);
            strip.SetData(choices, normal);
            // The viewport is inserted between the strip and its container, with a RectMask2D to
            // clip the row and a scroll component, and the strip gets a marker.
            Transform viewport = strip.choiceContainer.parent;
            Assert.NotNull(viewport.GetComponent<DifficultyScrollViewport>());
            Assert.NotNull(viewport.GetComponent<RectMask2D>());
            Assert.Same(strip.transform, viewport.parent);
            Assert.Single(strip.GetComponentsInChildren<DifficultyScrollViewport>(true));
            Assert.NotNull(strip.GetComponent<DifficultyStripMarker>());
            // The displayed choice index is the list position of Normal, not its local index.
            Assert.Equal(choices.FindIndex(c => c.localIndex == normal), strip.currentDisplayChoiceIndex);

            // Other rule rows keep their layout.
            artifactStrip.SetData(RuleCatalog.FindRuleDef("Artifacts." + ArtifactRegistry.All[0].cachedName).choices, 0);
            Assert.Same(artifactStrip.transform, artifactStrip.choiceContainer.parent);
            Assert.Null(artifactStrip.GetComponent<DifficultyStripMarker>());
        }
        finally
        {
            Object.Destroy(strip.gameObject);
            Object.Destroy(artifactStrip.gameObject);
        }
    }
}
