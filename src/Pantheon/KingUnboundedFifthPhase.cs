/*
 * Turns the Brother boss fight into a longer fight while a King Unbounded encounter is active. The
 * SetState hook sends Phase4's BossDeath into KingUnboundedFifthPhase, which runs the native
 * Phase1 encounter again. On the boss body, that hook swaps leap, slam and ult states for
 * void-crab vacuum and multi-beam states, and the OnEnter hooks point their animations and muzzle
 * at the ult rig. KingUnboundedFinalPhase builds a cloned Brother body that enters
 * SpellChannelEnterState on spawn, puts it in place of the hurt Brother spawn, blocks the escape
 * sequence and keeps stolen items until the body dies. Install must run before the fight starts
 * and Uninstall removes the hooks; Audit methods and KingUnboundedHealthDiagnostics only write
 * checks and snapshots to the log.
 */
using System;
using System.Linq;
using System.Reflection;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.Missions.BrotherEncounter;
using HurricaneDifficulty.Routes;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon;

/// <summary>
/// Encounter phase that runs after Phase4 when a King Unbounded encounter is active, using the
/// Phase1 child objects and ending in BossDeath unless SetState reroutes it.
/// </summary>
internal sealed class KingUnboundedFifthPhase : BrotherEncounterPhaseBaseState
{
    /// <summary>
    /// Reflected private counter on BossGroup; OnEnter sets it to zero so the boss bar restarts for
    /// this phase instead of carrying over earlier phases.
    /// </summary>
    private static readonly FieldInfo BossMemoryCount = typeof(BossGroup).GetField("bossMemoryCount", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// The Phase1 forced camera found on entry, kept so OnExit can put back its earlier active
    /// flag.
    /// </summary>
    private Transform openingCamera;
    private bool openingCameraWasActive;

    public override string phaseControllerChildString => "Phase1";
    public override EntityState nextState => new BossDeath();

    /// <summary>
    /// Registers the state so the catalog can create it, then adds the hooks; Uninstall removes the
    /// same four hooks and the attack-speed part, but the state stays registered.
    /// </summary>
    internal static void Install()
    {
        ContentAddition.AddEntityState<KingUnboundedFifthPhase>(out _);
        KingUnboundedVoidAttackSpeed.Install();
        On.RoR2.EntityStateMachine.SetState += SetState;
        On.EntityStates.VoidRaidCrab.BaseVacuumAttackState.OnEnter += EnterVacuum;
        On.EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState.OnEnter += EnterBeam;
        On.EntityStates.VoidRaidCrab.Weapon.BaseFireMultiBeam.OnEnter += FireBeam;
    }

    internal static void Uninstall()
    {
        KingUnboundedVoidAttackSpeed.Uninstall();
        On.RoR2.EntityStateMachine.SetState -= SetState;
        On.EntityStates.VoidRaidCrab.BaseVacuumAttackState.OnEnter -= EnterVacuum;
        On.EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState.OnEnter -= EnterBeam;
        On.EntityStates.VoidRaidCrab.Weapon.BaseFireMultiBeam.OnEnter -= FireBeam;
    }

    /// <summary>
    /// True only while the shared phase counter reads 5 and the body belongs to the Unbounded boss;
    /// every hook below checks this first, so other fights and other phases behave as usual.
    /// </summary>
    internal static bool IsFifthPhase(CharacterBody body) =>
        PhaseCounter.instance && PhaseCounter.instance.phase == 5 && KingUnboundedModule.IsUnboundedBoss(body);

    public override void OnEnter()
    {
        // Sets the delay before combat starts, before base.OnEnter runs.
        durationBeforeEnablingCombatEncounter = 2f;
        var locator = outer.GetComponent<ChildLocator>();
        Transform phaseRoot = locator ? locator.FindChild("Phase1") : null;
        // The lookup returns null at any missing step, so a changed hierarchy only logs a warning
        // and the phase still runs.
        openingCamera = phaseRoot ? phaseRoot.Find("PhaseObjects/Forced Camera") : null;
        if (openingCamera)
        {
            openingCameraWasActive = openingCamera.gameObject.activeSelf;
            // The camera is turned off before base.OnEnter runs, so enabling the Phase1 objects
            // does not also start the forced camera.
            openingCamera.gameObject.SetActive(false);
            PantheonModule.Log.LogInfo("King Unbounded P5: suppressed Phase1 Forced Camera before enabling PhaseObjects.");
        }
        else
            PantheonModule.Log.LogWarning("King Unbounded P5: Phase1 Forced Camera not found.");

        base.OnEnter();
        // This only works after base.OnEnter, because phaseBossGroup is read from the phase
        // objects that call sets up.
        BossMemoryCount.SetValue(phaseBossGroup, 0);
        phaseBossGroup.ResetBossBar();
        PantheonModule.Log.LogInfo("King Unbounded P5 entered: native phase-one encounter, void attacks.");
    }

    public override void OnExit()
    {
        base.OnExit();
        // Restores the flag recorded on entry, so the Phase1 objects look as they did before if
        // they are used again.
        if (openingCamera)
            openingCamera.gameObject.SetActive(openingCameraWasActive);
    }

    public override void PreEncounterBegin()
    {
        base.PreEncounterBegin();
        // Only the server prepares and spawns the encounter; clients keep just the base behaviour.
        if (!NetworkServer.active) return;
        PantheonRunController.Instance?.PrepareOriginalBrotherEncounter(phaseScriptedCombatEncounter);
        // Asks for the largest possible count so that every entry in the encounter's spawn list is
        // spawned at once.
        phaseScriptedCombatEncounter.ForceSpawn(int.MaxValue);
    }

    private static void SetState(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine machine,
        EntityState state)
    {
        // The first branch leads from Phase4 into the fifth phase; the second ends the fifth phase
        // with the route victory state on the moon. Both swaps happen before orig, so orig enters
        // the replacement state.
        if (state is BossDeath && machine.state is Phase4 && KingUnboundedModule.IsEncounterActive)
            state = new KingUnboundedFifthPhase();
        else if (state is BossDeath && machine.state is KingUnboundedFifthPhase &&
            KingUnboundedRouteModule.IsMoonEncounter)
            state = new KingUnboundedRouteVictory();

        // On the encounter controller's machine this lookup finds no matching body, so the
        // remapping below only happens on the boss body's own machines.
        if (IsFifthPhase(machine.GetComponent<CharacterBody>()))
        {
            if (state is SkySpawnState || state is ThroneSpawnState)
            {
                // Uses the machine's main state instead of the spawn animation, which makes the
                // fifth phase start in combat straight away.
                state = EntityStateCatalog.InstantiateState(ref machine.mainStateType);
                PantheonModule.Log.LogInfo("King Unbounded P5: skipped spawn animation; entering main combat state.");
            }
            else if (state is UltEnterState) state = new EntityStates.VoidRaidCrab.VacuumEnter();
            else if (state is WeaponSlam) state = new EntityStates.VoidRaidCrab.Weapon.ChargeMultiBeam();
            else if (state is EntityStates.VoidRaidCrab.VacuumExit) state = new UltExitState();
            else if (state is SkyLeapDeathState) state = new TrueDeathState();
            // These fields are changed after the swap above, so a WeaponSlam turned into
            // ChargeMultiBeam also gets the ult animations before orig enters it; its muzzle is
            // the shared static one that WithBeamMuzzle swaps while the beam state enters.
            if (state is EntityStates.VoidRaidCrab.Weapon.ChargeMultiBeam beam)
            {
                // These names point the beam windup at the Body layer's UltEnter clip, played at
                // the ult playback-rate parameter.
                beam.animationLayerName = "Body";
                beam.animationStateName = "UltEnter";
                beam.animationPlaybackRateParam = "Ult.playbackRate";
            }
            if (state is EntityStates.VoidRaidCrab.Weapon.BaseFireMultiBeam fire)
            {
                fire.animationLayerName = "Body";
                fire.animationStateName = "UltChannel";
                fire.animationPlaybackRateParam = "Ult.playbackRate";
            }
            if (state is EntityStates.VoidRaidCrab.Weapon.FireMultiBeamFinale finale)
            {
                // With no next skill set, the finale does not go on to another skill.
                finale.nextSkillDef = null;
            }
        }

        orig(machine, state);
    }

    /// <summary>
    /// Reflected non-public vacuumOrigin property; EnterVacuum writes it after the native OnEnter.
    /// </summary>
    private static readonly PropertyInfo VacuumOrigin =
        typeof(EntityStates.VoidRaidCrab.BaseVacuumAttackState)
            .GetProperty("vacuumOrigin", BindingFlags.Instance | BindingFlags.NonPublic);

    private static void EnterVacuum(
        On.EntityStates.VoidRaidCrab.BaseVacuumAttackState.orig_OnEnter orig,
        EntityStates.VoidRaidCrab.BaseVacuumAttackState self)
    {
        CharacterBody body = self.outer.GetComponent<CharacterBody>();
        bool isFifth = IsFifthPhase(body);
        if (isFifth)
        {
            // Set before the original OnEnter plays its animation.
            self.animLayerName = "Body";
            // VacuumEnter plays UltEnter and every other vacuum state plays UltChannel, so a
            // VacuumAttack that follows VacuumEnter keeps the channel loop.
            self.animStateName = self is EntityStates.VoidRaidCrab.VacuumEnter
                ? "UltEnter" : "UltChannel";
            self.animPlaybackRateParamName = "Ult.playbackRate";
        }
        orig(self);
        // Done after orig because the native OnEnter sets vacuumOrigin itself, and writing it
        // earlier would be overwritten.
        if (isFifth)
        {
            var locator = body.modelLocator.modelTransform.GetComponent<ChildLocator>();
            // Falls back to the core transform when MuzzleUlt is missing.
            VacuumOrigin.SetValue(self, locator.FindChild("MuzzleUlt") ?? body.coreTransform);
        }
    }

    private static void EnterBeam(On.EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState.orig_OnEnter orig,
        EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState self)
    {
        // EnterBeam and FireBeam both go through WithBeamMuzzle, so windup and firing use the same
        // muzzle.
        WithBeamMuzzle(self, () => orig(self));
    }

    private static void FireBeam(On.EntityStates.VoidRaidCrab.Weapon.BaseFireMultiBeam.orig_OnEnter orig,
        EntityStates.VoidRaidCrab.Weapon.BaseFireMultiBeam self)
    {
        WithBeamMuzzle(self, () => orig(self));
    }

    /// <summary>
    /// Runs enter with the shared static muzzle name set to MuzzleUlt only for a fifth-phase body,
    /// and restores the old name in finally even if enter throws. Other beam users, such as the
    /// real void crab, then keep their own muzzle afterwards.
    /// </summary>
    private static void WithBeamMuzzle(EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState state, Action enter)
    {
        if (!IsFifthPhase(state.outer.GetComponent<CharacterBody>()))
        {
            enter();
            return;
        }
        string oldMuzzle = EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState.muzzleName;
        try
        {
            EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState.muzzleName = "MuzzleUlt";
            enter();
        }
        finally
        {
            EntityStates.VoidRaidCrab.Weapon.BaseMultiBeamState.muzzleName = oldMuzzle;
        }
    }

    /// <summary>
    /// Logs the native members used by the phase-five attacks.
    /// </summary>
    internal static void Audit()
    {
        // New instances are made only to read the default values of their fields for the log.
        var small = new EntityStates.VoidRaidCrab.Weapon.FireMultiBeamSmall();
        var finale = new EntityStates.VoidRaidCrab.Weapon.FireMultiBeamFinale();
        var vacuum = new EntityStates.VoidRaidCrab.VacuumAttack();

        GameObject body = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("BrotherBody"));
        bool hasMuzzle = (bool)body.GetComponent<ModelLocator>()
            .modelTransform.GetComponent<ChildLocator>().FindChild("MuzzleUlt");

        var stateMachine = EntityStateMachine.FindByCustomName(body, "Body");
        // Skipping the spawn animation needs the Body machine to start in one of the two spawn
        // states and needs the main state type to be in the state catalog.
        bool spawnSkipReady = (stateMachine.initialStateType.stateType == typeof(SkySpawnState) || stateMachine.initialStateType.stateType == typeof(ThroneSpawnState)) &&
            EntityStateCatalog.GetStateIndex(stateMachine.mainStateType.stateType) >= 0;

        // Reports null members as false instead of throwing, so a renamed private member shows up
        // in the log.
        bool vacuumOriginSettable = VacuumOrigin?.GetSetMethod(true) != null;
        bool bossMemoryReset = BossMemoryCount != null;
        PantheonModule.Log.LogInfo(
            $"King Unbounded P5 audit: muzzle={hasMuzzle}, vacuumOriginSetter={vacuumOriginSettable}, bossMemoryReset={bossMemoryReset}, " +
            $"spawnSkipReady={spawnSkipReady}, " +
            $"aoeShots={small.numFireBeforeFinale}, blastRadius={small.blastRadius}, " +
            $"blastDamageCoefficient={small.blastDamageCoefficient}, " +
            $"finaleProjectile={finale.projectilePrefab != null}, " +
            $"vacuumDuration={vacuum.baseDuration}, killVfx={EntityStates.VoidRaidCrab.VacuumAttack.killSphereVfxPrefab != null}.");
    }
}

/// <summary>
/// Builds and runs the reworked fourth phase: a cloned Brother body with hurt-Brother health and
/// item returns, kept paused while it steals and then released into combat.
/// </summary>
internal static class KingUnboundedFinalPhase
{
    /// <summary>
    /// Name of both the cloned body prefab and the key used to look it up in the catalog; IsBody
    /// and PauseAI compare body indexes against it.
    /// </summary>
    internal const string BodyName = "KingUnboundedFinalBody";
    private static GameObject finalMaster;
    private static GameObject finalBody;

    internal static void Install()
    {
        CreateContent();
        // Uninstall removes these hooks in reverse order but leaves the cloned prefabs and the
        // registered content in place.
        On.EntityStates.BrotherMonster.SpellChannelExitState.OnExit += FinishStealing;
        On.RoR2.ReturnStolenItemsOnGettingHit.OnTakeDamageServer += TakeDamage;
        On.RoR2.ReturnStolenItemsOnGettingHit.Update += UpdateReturns;
        On.RoR2.ReturnStolenItemsOnGettingHit.OnKilledServer += Killed;
        On.EntityStates.Missions.BrotherEncounter.Phase4.OnEnter += EnterFourthPhase;
        On.RoR2.EscapeSequenceController.BeginEscapeSequence += BeginEscape;
    }

    internal static void Uninstall()
    {
        On.EntityStates.Missions.BrotherEncounter.Phase4.OnEnter -= EnterFourthPhase;
        On.RoR2.EscapeSequenceController.BeginEscapeSequence -= BeginEscape;
        On.RoR2.ReturnStolenItemsOnGettingHit.OnKilledServer -= Killed;
        On.RoR2.ReturnStolenItemsOnGettingHit.Update -= UpdateReturns;
        On.RoR2.ReturnStolenItemsOnGettingHit.OnTakeDamageServer -= TakeDamage;
        On.EntityStates.BrotherMonster.SpellChannelExitState.OnExit -= FinishStealing;
    }

    private static void EnterFourthPhase(On.EntityStates.Missions.BrotherEncounter.Phase4.orig_OnEnter orig,
        Phase4 self)
    {
        if (KingUnboundedModule.IsEncounterActive)
        {
            var locator = self.outer.GetComponent<ChildLocator>();
            Transform phaseRoot = locator ? locator.FindChild("Phase4") : null;
            Transform controls = phaseRoot ? phaseRoot.Find("PhaseObjects/CompletionEvents") : null;
            OnDisableEvent disableControls = controls ? controls.GetComponent<OnDisableEvent>() : null;
            if (disableControls)
            {
                // An empty action list stops both the delayed escape and the exit route.
                disableControls.action = new UnityEvent();
                PantheonModule.Log.LogInfo("King Unbounded P4: disabled CompletionEvents (delayed escape and exit route).");
            }
            else PantheonModule.Log.LogWarning("King Unbounded P4: CompletionEvents not found; native escape entry remains guarded.");
        }
        orig(self);
    }

    private static void BeginEscape(On.RoR2.EscapeSequenceController.orig_BeginEscapeSequence orig,
        EscapeSequenceController self)
    {
        // While the encounter is active, any escape request is dropped, as a second guard in case
        // CompletionEvents could not be emptied.
        if (KingUnboundedModule.IsEncounterActive)
        {
            PantheonModule.Log.LogInfo("King Unbounded: suppressed native escape-sequence request.");
            return;
        }
        orig(self);
    }

    /// <summary>
    /// Same test as IsFifthPhase but for phase 4; the item-return hooks below depend on it.
    /// </summary>
    private static bool IsFinalPhase(CharacterBody body) =>
        PhaseCounter.instance && PhaseCounter.instance.phase == 4 && KingUnboundedModule.IsUnboundedBoss(body);

    private static void TakeDamage(On.RoR2.ReturnStolenItemsOnGettingHit.orig_OnTakeDamageServer orig,
        ReturnStolenItemsOnGettingHit self, DamageReport report)
    {
        // Skipping orig means hits during phase 4 give no stolen items back; they stay held until
        // the kill.
        if (!IsFinalPhase(self.GetComponent<CharacterBody>())) orig(self, report);
    }

    private static void UpdateReturns(On.RoR2.ReturnStolenItemsOnGettingHit.orig_Update orig,
        ReturnStolenItemsOnGettingHit self)
    {
        if (!IsFinalPhase(self.GetComponent<CharacterBody>())) orig(self);
    }

    private static void Killed(On.RoR2.ReturnStolenItemsOnGettingHit.orig_OnKilledServer orig,
        ReturnStolenItemsOnGettingHit self, DamageReport report)
    {
        orig(self, report);
        // orig runs first so the native kill handling finishes. After that, only the server, and
        // only for a phase-4 boss with a controller still present, destroys the controller's
        // object.
        if (!NetworkServer.active || !IsFinalPhase(self.GetComponent<CharacterBody>()) || !self.itemStealController) return;
        NetworkServer.Destroy(self.itemStealController.gameObject);
        PantheonModule.Log.LogInfo("King Unbounded P4 defeated: returning all stolen items together.");
    }

    private static void FinishStealing(On.EntityStates.BrotherMonster.SpellChannelExitState.orig_OnExit orig,
        SpellChannelExitState self)
    {
        orig(self);
        CharacterBody body = self.outer.GetComponent<CharacterBody>();
        // The body must still be alive, so a boss that dies during the channel exit is not
        // switched back into combat.
        if (!IsFinalPhase(body) || !body.healthComponent || !body.healthComponent.alive) return;
        var locator = body.GetComponent<ModelLocator>();
        var childLocator = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
        Transform hammer = childLocator ? childLocator.FindChild("HammerRenderer") : null;
        // Shows the hammer model again after the steal channel, if the child is found.
        if (hammer) hammer.gameObject.SetActive(true);
        if (NetworkServer.active && body.master)
            foreach (var ai in body.master.GetComponents<BaseAI>()) ai.SetBaseAIEnabled(true);
        PantheonModule.Log.LogInfo("King Unbounded P4: native phase-one body finished stealing; combat enabled.");
    }

    /// <summary>
    /// The None check matters: if BodyName were not registered, FindBodyIndex would return None and
    /// would match any body with no index.
    /// </summary>
    internal static bool IsBody(CharacterBody body) =>
        body && body.bodyIndex != BodyIndex.None && body.bodyIndex == BodyCatalog.FindBodyIndex(BodyName);

    private static void CreateContent()
    {
        GameObject sourceBody = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/BrotherBody");
        GameObject sourceHurt = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/BrotherHurtBody");
        finalBody = PrefabAPI.InstantiateClone(sourceBody, BodyName);
        // The master is cloned from the Parhelion Mithrix spawn card, which provides its AI, and
        // then pointed at the new body.
        finalMaster = PrefabAPI.InstantiateClone(PantheonModule.ParhelionMithrixSpawnCard.prefab, "KingUnboundedFinalMaster");
        finalMaster.GetComponent<CharacterMaster>().bodyPrefab = finalBody;

        var body = finalBody.GetComponent<CharacterBody>();
        var hurt = sourceHurt.GetComponent<CharacterBody>();
        // Only max health and health per level come from the hurt body; everything else stays as
        // in the normal Brother body.
        body.baseMaxHealth = hurt.baseMaxHealth;
        body.levelMaxHealth = hurt.levelMaxHealth;
        var stolen = finalBody.AddComponent<ReturnStolenItemsOnGettingHit>();
        // A JSON round trip copies the hurt body's settings into the new component.
        // healthComponent is set again afterwards so it refers to the clone's own HealthComponent.
        JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(sourceHurt.GetComponent<ReturnStolenItemsOnGettingHit>()), stolen);
        stolen.healthComponent = finalBody.GetComponent<HealthComponent>();

        // The clone starts in the steal channel instead of a spawn animation; FinishStealing turns
        // combat on once that channel ends.
        EntityStateMachine.FindByCustomName(finalBody, "Body").initialStateType =
            new SerializableEntityStateType(typeof(SpellChannelEnterState));
        ContentAddition.AddEntityState<KingUnboundedTransitionDeath>(out _);
        // Dying goes through KingUnboundedTransitionDeath, which is registered just above so the
        // catalog can create it.
        finalBody.GetComponent<CharacterDeathBehavior>().deathState =
            new SerializableEntityStateType(typeof(KingUnboundedTransitionDeath));

        ContentAddition.AddBody(finalBody);
        ContentAddition.AddMaster(finalMaster);
    }

    // Works on a copy of the spawn array; each replacement card is destroyed with the encounter.
    internal static void PrepareSpawn(ScriptedCombatEncounter encounter, Transform center)
    {
        // Cloning the array means only this encounter's list changes, never the shared asset
        // array.
        var spawns = (ScriptedCombatEncounter.SpawnInfo[])encounter.spawns.Clone();
        for (int i = 0; i < spawns.Length; i++)
        {
            // Only entries whose master spawns BrotherHurtBody are replaced; other cards and
            // entries that fail the checks are left as they are.
            if (spawns[i].spawnCard is not CharacterSpawnCard card || !card.prefab ||
                !card.prefab.GetComponent<CharacterMaster>() ||
                card.prefab.GetComponent<CharacterMaster>().bodyPrefab.name != "BrotherHurtBody") continue;
            // Each matching entry gets its own card copy, owned by a
            // KingUnboundedFinalCardLifetime added to the encounter.
            var replacement = UnityEngine.Object.Instantiate(card);
            replacement.prefab = finalMaster;
            spawns[i].spawnCard = replacement;
            // Every replaced entry spawns at the given center transform.
            spawns[i].explicitSpawnPosition = center;
            encounter.gameObject.AddComponent<KingUnboundedFinalCardLifetime>().card = replacement;
            PantheonModule.Log.LogInfo($"King Unbounded P4 spawn replaced: body={BodyName}, center={center.position}.");
        }
        encounter.spawns = spawns;
    }

    internal static void PauseAI(CharacterBody body)
    {
        // Only the server acts, and only for the cloned final body with a master; FinishStealing
        // turns the AI back on.
        if (!NetworkServer.active || body.bodyIndex != BodyCatalog.FindBodyIndex(BodyName) || !body.master) return;
        foreach (var ai in body.master.GetComponents<BaseAI>()) ai.SetBaseAIEnabled(false);
    }

    internal static void Audit()
    {
        bool healthScalingPreserved = true;

        // Pantheon health scaling applies to the native Brother but not to the final body.
        foreach (string bodyName in new[] { "BrotherBody", BodyName })
            foreach (float players in new[] { 1f, 1.5f, 10f, 15f })
            {
                CharacterBody prototype = BodyCatalog.FindBodyPrefab(bodyName).GetComponent<CharacterBody>();
                // Each case starts from 0.25. The native body should gain players minus one, for
                // example 10 players gives 0.25 + 9 = 9.25, while the final body should stay at
                // 0.25.
                var stats = new RecalculateStatsAPI.StatHookEventArgs { healthMultAdd = .25f };
                PantheonModule.ApplyPantheonHealthMultiplier(prototype, players, stats);
                healthScalingPreserved &= Mathf.Approximately(stats.healthMultAdd,
                    bodyName == BodyName ? .25f : .25f + players - 1f);
            }
        PantheonModule.Log.LogInfo(
            $"King Unbounded P4 Pantheon health audit: passed={healthScalingPreserved}, cases=8, excludesEliteAndEncounterHealth=True.");
        if (!healthScalingPreserved)
            PantheonModule.Log.LogError("King Unbounded P4 received unintended Pantheon health scaling.");

        bool registered = BodyCatalog.FindBodyIndex(BodyName) != BodyIndex.None &&
            MasterCatalog.FindMasterIndex(finalMaster) != MasterCatalog.MasterIndex.none;
        var nativeSkills = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/BrotherBody")
            .GetComponents<GenericSkill>().Select(skill => skill.skillFamily);
        // Compares skill families in component order, so a reordered or missing GenericSkill
        // counts as a mismatch.
        bool sameSkills = finalBody.GetComponents<GenericSkill>().Select(skill => skill.skillFamily).SequenceEqual(nativeSkills);
        bool stealStateSet = EntityStateMachine.FindByCustomName(finalBody, "Body").initialStateType.stateType == typeof(SpellChannelEnterState);
        bool deathStateSet = finalBody.GetComponent<CharacterDeathBehavior>().deathState.stateType == typeof(KingUnboundedTransitionDeath);
        bool transitionDeathRegistered = EntityStateCatalog.GetStateIndex(typeof(KingUnboundedTransitionDeath)) >= 0;
        PantheonModule.Log.LogInfo(
            $"King Unbounded P4 audit: registered={registered}, nativeSkills={sameSkills}, " +
            $"stealState={stealStateSet}, " +
            $"deathState={deathStateSet}, " +
            $"transitionDeathRegistered={transitionDeathRegistered}, " +
            $"drivers={finalMaster.GetComponents<AISkillDriver>().Length}.");
    }
}

/// <summary>
/// Destroys the spawn-card copy made by PrepareSpawn when its encounter object is destroyed, so the
/// copies do not pile up.
/// </summary>
internal sealed class KingUnboundedFinalCardLifetime : MonoBehaviour
{
    internal CharacterSpawnCard card;

    private void OnDestroy()
    {
        if (card) Destroy(card);
    }
}

/// <summary>
/// Logs health and scaling data for a boss body when it spawns, one second later and five seconds
/// later.
/// </summary>
internal static class KingUnboundedHealthDiagnostics
{
    internal static void Track(CharacterBody body)
    {
        // The phase is read once at spawn and passed on, so later snapshots carry the spawn phase
        // even after the counter moves; with no counter it is 0.
        int phase = PhaseCounter.instance ? PhaseCounter.instance.phase : 0;
        Snapshot(body, phase, "spawn");
        // The coroutine runs on the body, so it stops if the body is destroyed.
        body.StartCoroutine(AfterSpawn(body, phase));
    }

    private static System.Collections.IEnumerator AfterSpawn(CharacterBody body, int phase)
    {
        yield return new WaitForSeconds(1f);
        if (!body || !body.healthComponent || !body.healthComponent.alive) yield break;
        Snapshot(body, phase, "1s");
        // Waits four more seconds, so this snapshot comes five seconds after spawn; each snapshot
        // needs the body to be present and alive.
        yield return new WaitForSeconds(4f);
        if (body && body.healthComponent && body.healthComponent.alive) Snapshot(body, phase, "5s");
    }

    private static void Snapshot(CharacterBody body, int phase, string point)
    {
        var inventory = body.inventory;
        // Counts are 0 when the body has no inventory yet, so early snapshots do not throw.
        int Count(ItemDef item) => inventory ? inventory.GetItemCountEffective(item) : 0;
        var health = body.healthComponent;
        var group = BossGroup.FindBossGroup(body);
        var run = Run.instance;
        // unmodifiedLevelHp is base plus per-level growth times (level minus 1); for example base
        // 1000, per level 300 and level 3 give 1600, which can be compared with maxHp to see added
        // scaling.
        PantheonModule.Log.LogInfo(
            $"[KING-HEALTH] phase={phase} point={point} server={NetworkServer.active} netId={body.netId} " +
            $"body={body.name} team={(body.teamComponent ? body.teamComponent.teamIndex.ToString() : "none")} " +
            $"level={body.level} ambient={(run ? run.ambientLevelFloor : 0)} " +
            $"baseHp={body.baseMaxHealth} hpPerLevel={body.levelMaxHealth} " +
            $"unmodifiedLevelHp={body.baseMaxHealth + body.levelMaxHealth * (body.level - 1f)} " +
            $"maxHp={body.maxHealth} maxShield={body.maxShield} currentHp={(health ? health.health : 0f)} " +
            $"fullCombined={(health ? health.fullCombinedHealth : 0f)} " +
            $"hudHp={(group ? group.totalObservedHealth : 0f)} hudMax={(group ? group.totalMaxObservedMaxHealth : 0f)} " +
            $"inventoryReady={inventory != null} masterReady={body.master != null} " +
            $"boostHp={Count(RoR2Content.Items.BoostHp)} ambientItem={Count(RoR2Content.Items.UseAmbientLevel)} " +
            $"ambientFlag={body.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreAmbientLevel)} " +
            $"curse={body.cursePenalty} perfected={body.HasBuff(RoR2Content.Buffs.AffixLunar)} " +
            $"difficulty={(run ? run.difficultyCoefficient : 0f)} livingPlayers={(run ? run.livingPlayerCount : 0)} " +
            $"participants={(run ? run.participatingPlayerCount : 0)} route={KingUnboundedRouteModule.IsMoonEncounter}.");
    }
}
