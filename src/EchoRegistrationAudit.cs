/*
 * Checks, once the game has finished loading, that the Echo survivor's bodies, skills, states,
 * projectile, visuals and icons are registered and set up as expected, then writes one summary log
 * line. Install hooks the load event, Schedule starts a coroutine on the application object, and
 * that coroutine waits for the ghost material before it calls Inspect. Inspect works out sixteen
 * boolean checks, each a short-circuiting chain of conditions. It logs the same detail text as
 * info when all of them pass, or as an error when any fails. The handle in pendingAudit is the
 * only shared state, and it lets Uninstall cancel an audit that has not run yet.
 */
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace HurricaneDifficulty;

// Verifies the registered lifecycle outputs only; it never fires or repairs one.
internal static class EchoRegistrationAudit
{
    /// <summary>
    /// Handle of the waiting audit coroutine. It is non-null only from Schedule until the wait
    /// ends, so Uninstall does not try to stop a coroutine that has already moved on.
    /// </summary>
    private static Coroutine pendingAudit;

    internal static void Install()
    {
        // Hooked to the load event so that the catalog lookups in Inspect run after the game's
        // load has finished.
        RoR2Application.onLoad += Schedule;
    }

    internal static void Uninstall()
    {
        // Unsubscribing first means no new audit can be scheduled while the pending one is being
        // stopped.
        RoR2Application.onLoad -= Schedule;
        // The application object may already be gone at shutdown, so the coroutine is stopped only
        // when both the object and the handle exist.
        if (pendingAudit != null && RoR2Application.instance)
            RoR2Application.instance.StopCoroutine(pendingAudit);
        pendingAudit = null;
    }

    private static void Schedule()
    {
        // A coroutine needs a MonoBehaviour host, so the application instance runs it. The handle
        // is kept for Uninstall.
        pendingAudit = RoR2Application.instance.StartCoroutine(InspectAfterMaterialsLoad());
    }

    private static IEnumerator InspectAfterMaterialsLoad()
    {
        // Real time rather than game time, so the 30-second limit still runs out while the game is
        // paused or time-scaled; for example, a wait starting at 12.0 s of real time gives up at
        // 42.0 s.
        float deadline = Time.realtimeSinceStartup + 30f;
        // Yields one frame at a time until the ghost material exists or the deadline passes. After
        // a timeout Inspect still runs, and the ghostVisual check reports false.
        while (!CharacterModel.ghostMaterial && Time.realtimeSinceStartup < deadline)
            yield return null;

        // Cleared before Inspect so that a later Uninstall does not try to stop this finished
        // coroutine.
        pendingAudit = null;
        // An exception from a missing component or catalog entry lands here and is logged in place
        // of the summary line, so a failed audit gives no partial result.
        try { Inspect(); }
        catch (Exception error) { EchoSurvivorModule.Log.LogError($"Echo registration audit failed: {error}"); }
    }

    private static void Inspect()
    {
        // Echo's body and skill locator are the subject of most checks. Commando's body, found by
        // its catalog name, is the reference whose skill families Echo's must differ from.
        CharacterBody echo = EchoSurvivorModule.BodyPrefab.GetComponent<CharacterBody>();
        SkillLocator echoSkills = echo.GetComponent<SkillLocator>();
        CharacterBody commandoBody = BodyCatalog.GetBodyPrefabBodyComponent(BodyCatalog.FindBodyIndex("CommandoBody"));
        SkillLocator commandoSkills = commandoBody.GetComponent<SkillLocator>();
        // Registration needs both a body index for the body name and the survivor def's presence
        // in the survivor catalog.
        bool catalog = BodyCatalog.FindBodyIndex("ResonatorsEchoBody") != BodyIndex.None
            && SurvivorCatalog.allSurvivorDefs.Contains(EchoSurvivorModule.Survivor);
        // The primary check needs the family default, its activation state type, and that state
        // type's registration in the entity state catalog (an index of zero or above).
        bool primary = echoSkills.primary.skillFamily.defaultSkillDef == EchoSurvivorModule.Primary
            && EchoSurvivorModule.Primary.activationState.stateType == typeof(EchoUncertainTapState)
            && EntityStateCatalog.GetStateIndex(typeof(EchoUncertainTapState)) >= 0;
        // The commando's own primary family must remain separate and keep its pistol state.
        bool primaryFamilyIndependence = echoSkills.primary.skillFamily != commandoSkills.primary.skillFamily
            && commandoSkills.primary.skillFamily.defaultSkillDef != EchoSurvivorModule.Primary
            && commandoSkills.primary.skillFamily.defaultSkillDef.activationState.stateType
                == typeof(EntityStates.Commando.CommandoWeapon.FirePistol2);
        // The special must sit in Echo's own family and have a 12-second recharge whose cooldown
        // does not wait for the skill to end. The body must also carry the recorder component.
        bool resonances = echoSkills.special.skillFamily.defaultSkillDef == EchoResonanceSkill.Special
            && echoSkills.special.skillFamily != commandoSkills.special.skillFamily
            && Mathf.Approximately(EchoResonanceSkill.Special.baseRechargeInterval, 12f)
            && !EchoResonanceSkill.Special.beginSkillCooldownOnSkillEnd
            && EntityStateCatalog.GetStateIndex(typeof(EchoUncertainResonanceState)) >= 0
            && echo.GetComponent<EchoResonanceRecorder>();
        GameObject phantomPrefab = EchoResonanceSkill.PhantomBody;
        SkillFamily.Variant[] specialVariants = echoSkills.special.skillFamily.variants;
        // Exactly two variants in a fixed order: the special first and the conjunction second. The
        // second has no unlockable, a 14-second recharge and a single stock.
        bool conjunction = specialVariants.Length == 2
            && specialVariants[0].skillDef == EchoResonanceSkill.Special
            && specialVariants[1].skillDef == EchoResonanceSkill.Conjunction
            && !specialVariants[1].unlockableDef
            && Mathf.Approximately(EchoResonanceSkill.Conjunction.baseRechargeInterval, 14f)
            && EchoResonanceSkill.Conjunction.baseMaxStock == 1
            && !EchoResonanceSkill.Conjunction.beginSkillCooldownOnSkillEnd
            && EchoResonanceSkill.Conjunction.activationState.stateType == typeof(EchoUncertainConjunctionState)
            && EntityStateCatalog.GetStateIndex(typeof(EchoUncertainConjunctionState)) >= 0;
        // The phantom must be a replay-only body. It carries the playback component but neither
        // the recorder nor an interaction driver, it is in the body catalog under its prefab name,
        // and its master spawns that body with no AI attached.
        bool playback = phantomPrefab
            && phantomPrefab.GetComponent<EchoResonancePlayback>()
            && !phantomPrefab.GetComponent<EchoResonanceRecorder>()
            && !phantomPrefab.GetComponent<RoR2.InteractionDriver>()
            && BodyCatalog.FindBodyIndex(phantomPrefab.name) != BodyIndex.None
            && EntityStateCatalog.GetStateIndex(typeof(EchoReplayMainState)) >= 0
            && EchoResonanceSkill.PhantomMaster.GetComponent<CharacterMaster>().bodyPrefab == phantomPrefab
            && !EchoResonanceSkill.PhantomMaster.GetComponent<RoR2.CharacterAI.BaseAI>();
        // Railgunner's default secondary gives the reference recharge, which Echo's railgun-type
        // secondary must match within float tolerance; it must also restock on reload and have
        // networked state machines. Three railgunner states are built fresh so the named fields on
        // new instances can be checked for non-null values.
        SkillDef railgunnerSecondary = BodyCatalog.GetBodyPrefabBodyComponent(
            BodyCatalog.FindBodyIndex("RailgunnerBody")).GetComponent<SkillLocator>()
            .secondary.skillFamily.defaultSkillDef;
        // Guards the selected secondary's family, networked machines and scope/reload states.
        bool round = echoSkills.secondary.skillFamily.defaultSkillDef == EchoRoundSkill.Secondary
            && EchoRoundSkill.Secondary is RailgunSkillDef rail && rail.restockOnReload
            && Mathf.Approximately(rail.baseRechargeInterval, railgunnerSecondary.baseRechargeInterval)
            && EchoRoundSkill.HasNetworkedMachines(echo.gameObject)
            && new[]{ typeof(EchoScopeWindUp), typeof(EchoScopeActive),
                    typeof(EchoScopeWindDown), typeof(EchoRoundFireState) }
                .All(type => EntityStateCatalog.GetStateIndex(type) >= 0)
            && new EntityStates.Railgunner.Scope.WindUpScopeHeavy().cameraParams
            && new EntityStates.Railgunner.Scope.ActiveScopeHeavy().scopeOverlayPrefab
            && new EntityStates.Railgunner.Reload.Reloading().overlayPrefab;
        ProjectileController roundController
            = EchoRoundSkill.Projectile.GetComponent<ProjectileController>();
        ProjectileOverlapAttack roundOverlap
            = EchoRoundSkill.Projectile.GetComponent<ProjectileOverlapAttack>();
        // Multiplies the controller's and the overlap attack's proc coefficients and needs the
        // product to equal the fire state's constant; for example, 1.0 × 0.5 must match 0.5. The
        // overlap's server-hit event must have no persistent listeners.
        bool roundProjectile = ProjectileCatalog.GetProjectileIndex(EchoRoundSkill.Projectile) >= 0
            && Mathf.Approximately(roundController.procCoefficient
                * roundOverlap.overlapProcCoefficient, EchoRoundFireState.ProcCoefficient)
            && roundOverlap.onServerHit.GetPersistentEventCount() == 0
            && EchoRoundSkill.Projectile.GetComponent<EchoRoundPiercing>()
            && roundController.ghostPrefab.GetComponent<EchoRoundGhostVisual>();
        // The presence outline needs its own material: present, not the ghost material, yet using
        // the same shader as the game's matImmune material.
        Material presenceMaterial = EchoPresenceVisual.GetMaterial();
        bool separateOutline = echo.GetComponent<EchoPresenceVisual>()
            && presenceMaterial && presenceMaterial != CharacterModel.ghostMaterial
            && presenceMaterial.shader == LegacyResourcesAPI.Load<Material>("Materials/matImmune").shader;
        SkillDef presenceDef = echoSkills.utility.skillFamily.defaultSkillDef;
        // Utility: a 7-second recharge, two stocks refilled in full on assign, activation not
        // suppressed, and the presence controller present on the body.
        bool presenceSkill = presenceDef == EchoSurvivorModule.Utility
            && echoSkills.utility.skillFamily != commandoSkills.utility.skillFamily
            && presenceDef.activationState.stateType == typeof(EchoUncertainPresenceState)
            && EntityStateCatalog.GetStateIndex(typeof(EchoUncertainPresenceState)) >= 0
            && Mathf.Approximately(presenceDef.baseRechargeInterval, 7f)
            && presenceDef.baseMaxStock == 2 && presenceDef.fullRestockOnAssign
            && !presenceDef.suppressSkillActivation
            && echo.GetComponent<EchoPresenceController>();
        // Final native CharacterBody values: 90 base health, +27 per level, 11 base
        // plus +2.2 per level damage.
        bool stats = Mathf.Approximately(echo.baseMaxHealth, 90f)
            && Mathf.Approximately(echo.levelMaxHealth, 27f)
            && Mathf.Approximately(echo.baseDamage, 11f)
            && Mathf.Approximately(echo.levelDamage, 2.2f);
        // Inactive children are included, so a model that starts disabled is still found.
        CharacterModel echoModel = echo.GetComponentInChildren<CharacterModel>(true);
        // Echo's ghost visual exists on both the body model and the display prefab;
        // Commando has none.
        bool ghostVisual = echoModel
            && echoModel.GetComponent<EchoGhostVisual>() && CharacterModel.ghostMaterial
            && EchoSurvivorModule.Survivor.displayPrefab.GetComponentInChildren<EchoGhostVisual>(true)
            && !commandoBody.GetComponentInChildren<EchoGhostVisual>(true);
        // Echo's master prefab must spawn exactly this body prefab.
        bool master = EchoSurvivorModule.MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab
            == echo.gameObject;
        bool fists = EchoFistsAudit.Inspect(echo);
        // The six skill icons that must each be a separate custom texture.
        Sprite[] customSkillShapes =
        {
            EchoSurvivorModule.Primary.icon, EchoRoundSkill.Secondary.icon,
            presenceDef.icon, EchoResonanceSkill.Special.icon,
            EchoResonanceSkill.Conjunction.icon, EchoFistsSkill.Secondary.icon
        };
        // Each icon needs a texture whose name begins with the prefix under ordinal comparison.
        // The distinct-texture count runs only after that test passes, so it sees no null icon,
        // and six icons sharing five textures fail. The scoped primary reuses the secondary's icon
        // rather than adding a seventh.
        bool customIcons = customSkillShapes.All(icon => icon && icon.texture
            && icon.texture.name.StartsWith("texEchoUncertain", StringComparison.Ordinal))
            && customSkillShapes.Select(icon => icon.texture).Distinct().Count() == 6
            && EchoRoundSkill.ScopedPrimary.icon == EchoRoundSkill.Secondary.icon;
        // SequenceEqual compares both count and order, so an extra or reordered token fails. The
        // primary and the utility must carry no keywords.
        bool keywords = EchoRoundSkill.Secondary.keywordTokens.SequenceEqual(new[]{ "RESONATORS_ECHO_KEYWORD_ACTIVERELOAD" })
            && EchoRoundSkill.ScopedPrimary.keywordTokens.SequenceEqual(new[]{ "RESONATORS_ECHO_KEYWORD_ACTIVERELOAD" })
            && EchoResonanceSkill.Special.keywordTokens.SequenceEqual(new[]{ "RESONATORS_ECHO_KEYWORD_PHANTOM" })
            && EchoResonanceSkill.Conjunction.keywordTokens.SequenceEqual(new[]{ "RESONATORS_ECHO_KEYWORD_PHANTOM" })
            && EchoSurvivorModule.Primary.keywordTokens.Length == 0
            && presenceDef.keywordTokens.Length == 0;
        // The detail text is built whether or not the checks pass. It pairs each flag with the raw
        // tuning values, so a failing log line shows the numbers involved.
        string detail = $"Echo audit: catalog={catalog}, primary={primary}, isolatedFromCommando={primaryFamilyIndependence}, "
            + $"utility={presenceSkill}, secondary={round}, fists={fists}, special={resonances}, "
            + $"conjunction={conjunction}, phantom={playback}, round={roundProjectile}, "
            + $"separateOutline={separateOutline}, stats={stats}, ghostVisual={ghostVisual}, "
            + $"master={master}, customIcons={customIcons}, keywords={keywords}; "
            + $"health={echo.baseMaxHealth}+{echo.levelMaxHealth}/level, damage={echo.baseDamage}+{echo.levelDamage}/level, "
            + $"basePrimaryRate={EchoUncertainTapState.BaseFireRateRatio}, baseShotInterval={EchoUncertainTapState.BaseShotInterval}, proc={EchoUncertainTapState.ProcCoefficient}; "
            + $"roundBaseSpeed={EchoRoundFireState.BaseSpeedRatio}, roundDamage={EchoRoundFireState.DamageCoefficient}, "
            + $"reloadBonus={EchoRoundFireState.ReloadBonusCoefficient}, pierceBonus={EchoRoundPiercing.PierceBonus}; "
            + $"conjunctionDelay={EchoReplayWindow.Conjunction.Delay}, conjunctionDuration={EchoReplayWindow.Conjunction.Duration}, "
            + $"conjunctionCooldown={EchoResonanceSkill.Conjunction.baseRechargeInterval}.";
        // All sixteen flags must hold for an info entry; a single false flag turns the same text
        // into an error.
        if (catalog && primary && primaryFamilyIndependence && presenceSkill && round
                && fists && resonances && conjunction && playback && roundProjectile && customIcons
                && separateOutline && stats && ghostVisual && master && keywords)
            EchoSurvivorModule.Log.LogInfo(detail);
        else EchoSurvivorModule.Log.LogError(detail);
    }
}
