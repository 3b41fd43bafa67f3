/*
 * Checks the regular-run New Son route at Prime Meridian and New Son's Pantheon third phase.
 * MeridianRoute captures the scene state, starts a regular run in a new "meridian" scene with the
 * Concord Seed held, and puts the Meridian event in its boss fight; Dispose restores the scene
 * state. The tests cover several behaviours: an Aurelionite summoned in phase 3 turns lunar; a
 * Mithrix ghost with a sky leap joins phase two; finale drops double; New Son's speech follows
 * timing rules; the achievement grants depend on whether the ghost appeared; and Rain's third
 * phase casts Threefold. Several tests change global Time values and restore them in finally.
 */
using System;
using System.Linq;
using System.Reflection;
using EntityStates.BrotherMonster;
using HurricaneDifficulty.Pantheon;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Achievements;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace HurricaneDifficulty.Tests;

public class PantheonNewSonTests
{
    /// <summary>
    /// A regular run with the plugin's expansion at Prime Meridian, the player holding the
    /// fused Concord Seed, and the Meridian event in its boss fight.
    /// </summary>
    private sealed class MeridianRoute : IDisposable
    {
        /// <summary>
        /// These initialisers run before the constructor body changes the recent scene and the
        /// active scene, so Dispose can put the originals back.
        /// </summary>
        private readonly SceneDef previousScene = SceneCatalog.mostRecentSceneDef;
        private readonly Scene previousActiveScene = SceneManager.GetActiveScene();
        internal readonly PantheonHost Host = new();
        internal readonly MeridianEventTriggerInteraction Event;
        internal readonly CombatDirector PhaseTwoDirector;

        internal MeridianRoute()
        {
            // The "meridian" scene is made active before the run starts, so the run and everything
            // spawned after it belong to that scene.
            SceneManager.SetActiveScene(SceneManager.CreateScene("meridian"));
            Host.StartRegularRun();
            SceneCatalog.mostRecentSceneDef = PantheonHost.Load<SceneDef>("RoR2/DLC2/meridian/meridian.asset");
            // Holding the fused Concord Seed is what turns this regular run into the New Son
            // route.
            Host.Player.inventory.GiveItemPermanent(ConcordSeedModule.ItemDef, 1);
            Event = new GameObject("MeridianEvent").AddComponent<MeridianEventTriggerInteraction>();
            Event.arenaCenter = new GameObject("ArenaCenter").transform;
            Event.phase2CombatDirector = new GameObject("PhaseTwoDirectors");
            PhaseTwoDirector = Event.phase2CombatDirector.AddComponent<CombatDirector>();
            // The phase-two director starts disabled, so the test can see the event enable it.
            PhaseTwoDirector.enabled = false;
            Event.meridianEventState = MeridianEventState.BossFight;
        }

        public void Dispose()
        {
            Host.Dispose();
            SceneCatalog.mostRecentSceneDef = previousScene;
            SceneManager.SetActiveScene(previousActiveScene);
        }
    }

    [Fact]
    public void NewSonPhaseThreeTurnsTheSummonedAurelioniteLunar()
    {
        using var route = new MeridianRoute();
        CharacterBody early = PantheonHost.Monster("RoR2/Base/Titan/TitanGoldMaster.prefab");
        // While the event is still in BossFight, a summoned Aurelionite stays ordinary.
        Assert.False(LunarAurelioniteModule.IsLunarAurelionite(early));

        // Only a titan spawned after the move to Phase3 becomes lunar; the earlier titan is not
        // re-checked.
        route.Event.meridianEventState = MeridianEventState.Phase3;
        CharacterBody titan = PantheonHost.Monster("RoR2/Base/Titan/TitanGoldMaster.prefab");
        Assert.True(LunarAurelioniteModule.IsLunarAurelionite(titan));
        Assert.Equal(LunarAurelioniteModule.NameToken, titan.baseNameToken);
        Assert.Equal(RoR2Content.Equipment.AffixLunar.equipmentIndex, titan.inventory.currentEquipmentIndex);
    }

    [Fact]
    public void ConcordSeedAtMeridianBringsTheMithrixGhostIntoNewSonsSecondPhaseAndDoublesTheFinaleDrops()
    {
        using var route = new MeridianRoute();
        // Entering False Son's phase two spawns exactly one ghost from the Parhelion Mithrix spawn
        // card.
        route.Event.HandleFSBFPhase2State();
        CharacterMaster ghost = Assert.Single(PantheonHost.Spawned(PantheonModule.ParhelionMithrixSpawnCard));
        Assert.False(ghost.isBoss);
        Assert.Equal(1, ghost.inventory.GetItemCountPermanent(RoR2Content.Items.Ghost));
        // An infinite health ceiling on the ult driver means Mithrix's ult is never held back by
        // the ghost's health.
        Assert.Equal(float.PositiveInfinity, ghost.GetComponents<AISkillDriver>()
            .Single(driver => driver.requiredSkill.activationState.stateType == typeof(UltEnterState)).maxUserHealthFraction);
        // Spawning the ghost also sets PhaseCounter to 3 and enables the phase-two director.
        Assert.Equal(3, PhaseCounter.instance.phase);
        Assert.True(route.PhaseTwoDirector.enabled);
        // The statue charging Lunar Gaze sends the ghost into its sky leap.
        CharacterBody ghostBody = PantheonHost.StartBody(ghost);
        EntityStateMachine ghostMachine = EntityStateMachine.FindByCustomName(ghostBody.gameObject, "Body");
        // The charge state is entered on its own, without a machine; one fixed tick of the ghost's
        // Body machine then moves the ghost into the sky leap.
        new EntityStates.PrimeMeridian.LunarGazeLaserCharge().OnEnter();
        ghostMachine.ManagedFixedUpdate(Time.fixedDeltaTime);
        Assert.IsType<ParhelionMithrixEnterSkyLeap>(ghostMachine.state);

        // The two False Son bodies are told apart by their clone names, and each gets its own name
        // token.
        CharacterBody converging = PantheonHost.Monster("RoR2/DLC2/FalseSonBoss/FalseSonBossMaster.prefab", "FalseSonBossBodyLunarShard(Clone)");
        Assert.Equal("RESONATORS_PANTHEON_CONVERGING_FALSE_SON_NAME", converging.baseNameToken);
        CharacterBody newSon = PantheonHost.Monster("RoR2/DLC2/FalseSonBoss/FalseSonBossMaster.prefab", "FalseSonBossBodyBrokenLunarShard(Clone)");
        Assert.Equal("RESONATORS_PANTHEON_NEW_SON_NAME", newSon.baseNameToken);
        // New Son's death gives one Colossus item per participating player; the route doubles them.
        var drops = PluginHost.Patch(typeof(IL.EntityStates.FalseSonBoss.SkyJumpDeathState), "GiveColossusItem", typeof(NewSonRewards),
            typeof(int), new[] { typeof(EntityStates.FalseSonBoss.SkyJumpDeathState) }, (il, module) =>
            {
                il.Emit(OpCodes.Call, module.ImportReference(typeof(Run).GetProperty(nameof(Run.instance)).GetGetMethod()));
                il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(Run).GetProperty(nameof(Run.participatingPlayerCount)).GetGetMethod()));
                il.Emit(OpCodes.Ret);
            });
        int Drops(CharacterBody body) => (int)drops.Invoke(null, new object[] {
            new EntityStates.FalseSonBoss.SkyJumpDeathState { outer = body.gameObject.AddComponent<EntityStateMachine>() } });
        route.Host.Run.participatingPlayerCount = 3;
        // With 3 players New Son yields 3 × 2 = 6 items, while the converging body keeps 3.
        Assert.Equal(6, Drops(newSon));
        Assert.Equal(3, Drops(converging));

        route.Event.meridianEventState = MeridianEventState.Complete;
        // Once the event is Complete, the encounter controller's FixedUpdate removes the ghost,
        // its body and the PhaseCounter.
        PantheonHost.Send(route.Event.GetComponent<RegularNewSonEncounterController>(), "FixedUpdate");
        Assert.False(ghost);
        Assert.False(ghostBody);
        Assert.False(PhaseCounter.instance);
    }

    [Fact]
    public void NewSonSpeaksItsOpeningAndAfterThePhaseFallsItsTransitionOnceTheGapHasPassed()
    {
        using var route = new MeridianRoute();
        // Time.fixedTime is global, so it is saved here and restored in finally.
        float time = Time.fixedTime;
        try
        {
            CharacterBody falseSon = PantheonHost.Monster("RoR2/DLC2/FalseSonBoss/FalseSonBossMaster.prefab");
            // Registering False Son as a phase member is what lets the speech controller start
            // speaking.
            new EntityStates.MeridianEvent.FSBFPhaseBaseState().OnMemberAddedServer(falseSon.master);
            var speech = route.Event.GetComponent<NewSonSpeechController>();
            int said = Chat.readOnlyLog.Count;
            Time.fixedTime = 100f;
            PantheonHost.Send(speech, "FixedUpdate");
            // At time 100 the first FixedUpdate adds exactly one chat line, the opening.
            Assert.Equal(said + 1, Chat.readOnlyLog.Count);
            Assert.StartsWith("<color=#c6d5ff><size=120%>False Son: ", Chat.readOnlyLog[^1]);

            Time.fixedTime = 101f;
            // False Son dies at 101; at 105, 4 s later, nothing new is said.
            falseSon.healthComponent.Suicide();
            Time.fixedTime = 105f;
            PantheonHost.Send(speech, "FixedUpdate");
            Assert.Equal(said + 1, Chat.readOnlyLog.Count);
            Time.fixedTime = 106f;
            // At 106, 5 s after the death, the transition line is posted.
            PantheonHost.Send(speech, "FixedUpdate");
            Assert.Contains("Good. You deserve a fuller answer.", Chat.readOnlyLog[^1]);
        }
        finally
        {
            Time.fixedTime = time;
        }
    }

    [Fact]
    public void SpeechRulesKeepStoryLinesOnceSpacedAndCombatLinesShortLived()
    {
        var rules = new NewSonSpeechRules();
        // A Hit line offered before any phase has begun is refused.
        Assert.False(rules.Offer(NewSonSpeechCue.Hit, 0f));
        Assert.True(rules.BeginPhase(2, 0f));
        // Once phase 2 has begun, beginning phase 1 is refused, so phases never go backwards.
        Assert.False(rules.BeginPhase(1, 0f));
        rules.GhostSpawned(0f);
        Assert.True(rules.Offer(NewSonSpeechCue.Hit, 0f));
        // At time 0 the Ghost story line is delivered ahead of the Hit accepted in the same
        // instant.
        Assert.Equal((NewSonSpeechCue.Ghost, 2), rules.Tick(0f));
        // By 6 s the pending Hit has lapsed, so Tick returns None: combat lines expire unspoken.
        Assert.Equal((NewSonSpeechCue.None, 2), rules.Tick(6f));
        Assert.False(rules.Offer(NewSonSpeechCue.Hit, 11f));
        Assert.True(rules.Offer(NewSonSpeechCue.Kill, 12f));
        // The Kill offered at 12 has also lapsed by 14.5.
        Assert.Equal((NewSonSpeechCue.None, 2), rules.Tick(14.5f));
        Assert.True(rules.Offer(NewSonSpeechCue.Memory, 20f));
        Assert.Equal(NewSonSpeechCue.Memory, rules.Tick(20f).Cue);
        // A Memory line already spoken is refused later, so each story line is said once.
        Assert.False(rules.Offer(NewSonSpeechCue.Memory, 40f));
        Assert.Equal(3, NewSonSpeechRules.SelectLine(4, 1, 5));
        Assert.Equal(0, NewSonSpeechRules.SelectLine(4, 1, 3));
        // With a pool of one line the selection is 0 in this case.
        Assert.Equal(0, NewSonSpeechRules.SelectLine(1, 0, 7));
    }

    [Fact]
    public void ClearingTheRegularNewSonRouteGrantsTwoWillsOneAndNotTheVoidlingChallenge()
    {
        using var route = new MeridianRoute();
        // The private granted flag is read by reflection to tell whether each achievement fired.
        FieldInfo granted = typeof(BaseServerAchievement).GetField("granted", BindingFlags.Instance | BindingFlags.NonPublic);
        var twoWills = new NewSonAchievement.Server { networkUser = route.Host.User };
        var foregone = new ForegoneConclusionAchievement.Server { networkUser = route.Host.User };
        // Both achievement servers are installed for the route's user and are uninstalled in
        // finally.
        twoWills.OnInstall();
        foregone.OnInstall();
        try
        {
            new EntityStates.MeridianEvent.MeridianEventCleared().OnEnter();
            // Clearing the event without the phase-two ghost does not grant Two Wills.
            Assert.False((bool)granted.GetValue(twoWills));
            route.Event.HandleFSBFPhase2State();
            new EntityStates.MeridianEvent.MeridianEventCleared().OnEnter();
            // After the ghost has joined phase two, clearing grants Two Wills but not Foregone
            // Conclusion.
            Assert.True((bool)granted.GetValue(twoWills));
            Assert.False((bool)granted.GetValue(foregone));
        }
        finally
        {
            twoWills.OnUninstall();
            foregone.OnUninstall();
        }
    }

    [Fact]
    public void TheMithrixGhostsSkyLeapWindsUpThenHoldsItHiddenForElevenSeconds()
    {
        using var host = new PantheonHost();
        CharacterBody mithrix = PantheonHost.Monster("RoR2/Base/Brother/BrotherMaster.prefab");
        EntityStateMachine machine = EntityStateMachine.FindByCustomName(mithrix.gameObject, "Body");
        void Wait(float seconds)
        {
            // Fixed ticks are run until their sum reaches the given seconds, so the waits add up
            // to the state timings.
            for (float time = 0f; time < seconds; time += Time.fixedDeltaTime) machine.ManagedFixedUpdate(Time.fixedDeltaTime);
        }
        machine.SetNextState(new ParhelionMithrixEnterSkyLeap());
        Wait(0.5f);
        // After 0.5 s the wind-up is still running; 0.05 s later the leap is held.
        Assert.IsType<ParhelionMithrixEnterSkyLeap>(machine.state);
        Wait(0.05f);
        Assert.IsType<ParhelionMithrixHoldSkyLeap>(machine.state);
        // While the leap is held, Mithrix is hidden and invincible.
        Assert.True(mithrix.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        Wait(11f);
        // After 11 s of holding, Mithrix drops into ExitSkyLeap and the invincibility buff is
        // removed.
        Assert.IsType<ExitSkyLeap>(machine.state);
        Assert.False(mithrix.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
    }

    [Fact]
    public void InTheRainPantheonNewSonsThirdPhaseCastsThreefoldParhelionAndItsOrbPairAppears()
    {
        using var host = new PantheonHost();
        // TrialArchiveStartIndex is used as the Meridian encounter index when Rain is launched in
        // the Trial Archive.
        int meridian = PantheonModule.GetPantheon(PantheonChallenge.Rain).TrialArchiveStartIndex;
        PantheonModule.ConfigureLaunchSelection(PantheonChallenge.Rain, PantheonGameVariant.Attunement, SoulSuppression.None, true, meridian);
        PantheonRunController controller = host.StartRun(PantheonModule.TrialArchivePrefabName);
        // Prime Meridian's event with its four player teleport locations.
        var meridianEvent = new GameObject("MeridianEvent").AddComponent<MeridianEventTriggerInteraction>();
        (meridianEvent.playerTPLoc1, meridianEvent.playerTPLoc2, meridianEvent.playerTPLoc3, meridianEvent.playerTPLoc4) =
            (new GameObject("TP1"), new GameObject("TP2"), new GameObject("TP3"), new GameObject("TP4"));
        host.EnterStage(controller.Encounters[meridian].Scene);
        // Readying up starts the fight that the third-phase controller needs.
        PantheonLoadoutManager.RequestReady(true);
        Assert.Equal(PantheonPhase.Fighting, controller.Phase);

        CharacterBody newSon = PantheonHost.Monster("RoR2/DLC2/FalseSonBoss/FalseSonBossMaster.prefab", "FalseSonBossBodyBrokenLunarShard(Clone)");
        var phaseThree = newSon.GetComponent<ParhelionPhaseThreeController>();
        EntityStateMachine machine = EntityStateMachine.FindByCustomName(newSon.gameObject, "Body");
        // Time.fixedDeltaTime is global, so it is saved and restored in finally.
        float step = Time.fixedDeltaTime;
        try
        {
            // Threefold comes 25 s into phase three; the pair appears halfway through the cast.
            Time.fixedDeltaTime = 25f;
            PantheonHost.Send(phaseThree, "FixedUpdate");
            // A 0.8 s machine tick moves far enough into the cast for the orb pair to appear.
            Time.fixedDeltaTime = 0.8f;
            machine.ManagedFixedUpdate(Time.fixedDeltaTime);
            Assert.IsType<ParhelionThreefoldState>(machine.state);
        }
        finally { Time.fixedDeltaTime = step; }
        // Exactly two Parhelion orbs are active once the cast has begun.
        Assert.Equal(2, Object.FindObjectsOfType<ParhelionOrbitOrbController>().Count(orb => orb.gameObject.activeInHierarchy));

        // Phase three removes the phase-two Mithrix ghost, body and all.
        meridianEvent.arenaCenter = new GameObject("ArenaCenter").transform;
        meridianEvent.HandleFSBFPhase2State();
        CharacterBody ghost = PantheonHost.StartBody(Assert.Single(PantheonHost.Spawned(PantheonModule.ParhelionMithrixSpawnCard)));
        meridianEvent.meridianEventState = MeridianEventState.ThirdPhase;
        // When the event reports ThirdPhase, the run controller's FixedUpdate destroys the ghost's
        // body.
        PantheonHost.Send(controller, "FixedUpdate");
        Assert.False(ghost);
    }
}
