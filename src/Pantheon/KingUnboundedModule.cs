/*
 * Turns the Brother fight into the King Unbounded encounter while that encounter is active. It
 * patches the boss's slam and sky-leap attacks so phases 1 and 5 use the phase-three variants, and
 * adds cooldown, attack-speed and move-speed bonuses on phases 1, 3 and 5. It also spawns a ghost
 * after phase two begins and clears it before phase three, and gives lunar golems, wisps and
 * exploders the Perfected affix. Every per-boss effect is gated by IsUnboundedBoss, which needs an
 * active encounter, one of three boss bodies and a non-player monster. At load, Audit logs whether
 * the Rain gauntlet's encounter order and isolation rules hold.
 */
using MonoMod.Cil;
using Mono.Cecil.Cil;
using EntityStates;
using EntityStates.Missions.BrotherEncounter;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Orbs;
using RoR2.Projectile;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon;

internal static class KingUnboundedModule
{
    internal const string SubtitleToken = "RESONATORS_PANTHEON_KING_UNBOUNDED_SUBTITLE";
    internal const string DisplayNameToken = "RESONATORS_PANTHEON_KING_UNBOUNDED_DISPLAY_NAME";

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when the pantheon controller exists and
    /// flags the King encounter, or when the moon route reports its encounter, whether or not a
    /// controller exists.
    /// </summary>
    internal static bool IsEncounterActive => PantheonRunController.Instance
        && PantheonRunController.Instance.IsKingUnboundedEncounter
        || HurricaneDifficulty.Routes.KingUnboundedRouteModule.IsMoonEncounter;

    internal static void Install()
    {
        // Both IL patches share UsePhaseThreeAttacks, which throws if a method lacks the phase
        // comparison, so a change to these game methods surfaces here at install.
        IL.EntityStates.BrotherMonster.WeaponSlam.FixedUpdate += UsePhaseThreeAttacks;
        IL.EntityStates.BrotherMonster.ExitSkyLeap.OnEnter += UsePhaseThreeAttacks;
        KingUnboundedPizzaState.Install();
        KingUnboundedFinalPhase.Install();
        KingUnboundedThirdPhase.Install();
        KingUnboundedFifthPhase.Install();
        KingUnboundedPhaseSync.Install();
        On.EntityStates.Missions.BrotherEncounter.Phase2.OnEnter += OnPhaseTwoEnter;
        On.EntityStates.Missions.BrotherEncounter.Phase3.OnEnter += OnPhaseThreeEnter;
        RecalculateStatsAPI.GetStatCoefficients += ApplyStats;
        CharacterBody.onBodyStartGlobal += OnBodyStart;
        // Audit waits for load to finish; it reads RoR2Content equipment, pantheon definitions and
        // language strings.
        RoR2Application.onLoad += Audit;
    }

    internal static void Uninstall()
    {
        RoR2Application.onLoad -= Audit;
        KingUnboundedPizzaState.Uninstall();
        KingUnboundedFinalPhase.Uninstall();
        KingUnboundedThirdPhase.Uninstall();
        KingUnboundedFifthPhase.Uninstall();
        KingUnboundedPhaseSync.Uninstall();
        CharacterBody.onBodyStartGlobal -= OnBodyStart;
        RecalculateStatsAPI.GetStatCoefficients -= ApplyStats;
        On.EntityStates.Missions.BrotherEncounter.Phase3.OnEnter -= OnPhaseThreeEnter;
        On.EntityStates.Missions.BrotherEncounter.Phase2.OnEnter -= OnPhaseTwoEnter;
        IL.EntityStates.BrotherMonster.ExitSkyLeap.OnEnter -= UsePhaseThreeAttacks;
        IL.EntityStates.BrotherMonster.WeaponSlam.FixedUpdate -= UsePhaseThreeAttacks;
    }

    /// <summary>
    /// Matches by catalog lookup of three body names; a body whose index is None never matches.
    /// </summary>
    internal static bool IsBossBody(CharacterBody body) => body
        && body.bodyIndex != BodyIndex.None
        && (body.bodyIndex == BodyCatalog.FindBodyIndex("BrotherBody")
            || body.bodyIndex == BodyCatalog.FindBodyIndex("BrotherHurtBody")
            || body.bodyIndex == BodyCatalog.FindBodyIndex("KingUnboundedFinalBody"));

    internal static bool IsUnboundedBoss(CharacterBody body) => IsEncounterActive && IsBossBody(body)
        && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Monster && !body.isPlayerControlled;

    /// <summary>
    /// The bonus phases are 1, 3 and 5, the same cases as ApplyPhaseStats; in this file the result
    /// feeds only the spawn log.
    /// </summary>
    private static bool HasPhaseBonuses(CharacterBody body)
    {
        if (PhaseCounter.instance && PhaseCounter.instance.phase is 1 or 3 or 5)
        {
            return IsUnboundedBoss(body);
        }

        return false;
    }

    internal static bool IsThirdPhase(CharacterBody body) => PhaseCounter.instance
        && PhaseCounter.instance.phase == 3 && IsUnboundedBoss(body);

    /// <summary>
    /// Phase-three bosses get 0.67 unless they carry the Ghost item; a body without an inventory
    /// counts as having none. The value is only returned and logged here.
    /// </summary>
    internal static float IncomingDamageMultiplier(CharacterBody body) => IsThirdPhase(body)
        && (!body.inventory || body.inventory.GetItemCountEffective(RoR2Content.Items.Ghost) == 0)
        ? 0.67f : 1f;

    /// <summary>
    /// Runs on every stat recalculation; the PhaseCounter check comes first because its phase is
    /// read next.
    /// </summary>
    private static void ApplyStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
    {
        if (!PhaseCounter.instance || !IsUnboundedBoss(body))
        {
            return;
        }
        ApplyBodyStats(body, PhaseCounter.instance.phase, args);
    }

    internal static void ApplyBodyStats(CharacterBody body, int phase, RecalculateStatsAPI.StatHookEventArgs args)
    {
        // The final body keeps a tenth of its computed max health, applied before the phase
        // bonuses.
        if (KingUnboundedFinalPhase.IsBody(body))
        {
            args.healthTotalMult *= 0.10f;
        }
        ApplyPhaseStats(phase, args);
    }

    internal static void ApplyPhaseStats(int phase, RecalculateStatsAPI.StatHookEventArgs args)
    {
        switch (phase)
        {
            case 1:
            case 3:
            case 5:
                // Example on phase 3: every skill gets 0.5, then primary, secondary and special
                // get another 0.5, so they run at 0.25 of normal cooldown (logged as a 0.75
                // reduction) while utility stays at 0.5.
                args.allSkills.cooldownMultiplier *= 0.5f;
                if (phase == 3)
                {
                    args.primarySkill.cooldownMultiplier *= 0.5f;
                    args.secondarySkill.cooldownMultiplier *= 0.5f;
                    args.specialSkill.cooldownMultiplier *= 0.5f;
                }
                // Adds 2 to the additive attack-speed multiplier and 0.6 to the move-speed one;
                // phases 2 and 4 fall through unchanged.
                args.attackSpeedMultAdd += 2f;
                args.moveSpeedMultAdd += 0.6f;
                break;
        }
    }

    /// <summary>
    /// Finds each read of PhaseCounter.phase immediately followed by the constant 3 and routes the
    /// read value through GetCombatPhase, passing the running state along.
    /// </summary>
    private static void UsePhaseThreeAttacks(ILContext il)
    {
        var cursor = new ILCursor(il);
        var replacements = 0;
        while (cursor.TryGotoNext(MoveType.Before,
            instruction => instruction.MatchCallOrCallvirt<PhaseCounter>("get_phase"),
            instruction => instruction.MatchLdcI4(3)))
        {
            // Stepping past the get_phase call puts the new code before the ldc.i4 3: the phase is
            // on the stack, Ldarg_0 pushes this state, and the delegate leaves the replacement int
            // for the comparison.
            cursor.Index++;
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<int, EntityState, int>>(GetCombatPhase);
            replacements++;
        }
        // Zero matches means the expected pattern is gone; throwing makes the hook fail at install
        // instead of leaving the attack silently unchanged.
        if (replacements == 0)
        {
            throw new InvalidOperationException($"King Unbounded could not locate the phase check in {il.Method.FullName}.");
        }
        PantheonModule.Log.LogInfo($"King Unbounded phase-three combat hook installed: {il.Method.FullName}; comparisons={replacements}.");
    }

    /// <summary>
    /// Bodies other than the King boss keep the real phase. Phases 1 and 5, and phase 2 while the
    /// boss holds a Ghost item, report 3 so the patched comparison picks the phase-three attack.
    /// Example: counter 5 returns 3, counter 4 returns 4.
    /// </summary>
    private static int GetCombatPhase(int phase, EntityState state)
    {
        var body = state.outer ? state.outer.GetComponent<CharacterBody>() : null;
        if (!body || !IsUnboundedBoss(body))
        {
            return phase;
        }
        var hasGhost = phase == 2
            && body.inventory && body.inventory.GetItemCountEffective(RoR2Content.Items.Ghost) > 0;
        return phase is 1 or 5 || hasGhost ? 3 : phase;
    }

    /// <summary>
    /// The ghost is spawned after the original entry runs, through both the pantheon controller and
    /// the moon route; the controller call is skipped when no controller exists.
    /// </summary>
    private static void OnPhaseTwoEnter(On.EntityStates.Missions.BrotherEncounter.Phase2.orig_OnEnter orig, Phase2 self)
    {
        orig(self);
        PantheonRunController.Instance?.SpawnKingUnboundedGhost();
        HurricaneDifficulty.Routes.KingUnboundedRouteModule.SpawnGhost(self.outer);
    }

    private static void OnPhaseThreeEnter(On.EntityStates.Missions.BrotherEncounter.Phase3.orig_OnEnter orig, Phase3 self)
    {
        // Ghosts are cleared before phase three's own entry runs.
        PantheonRunController.Instance?.ClearKingUnboundedGhost();
        HurricaneDifficulty.Routes.KingUnboundedRunState.Instance?.ClearGhost();
        orig(self);
    }

    private static void OnBodyStart(CharacterBody body)
    {
        // Runs for every body before the boss filter, so lunar enemies are handled though they are
        // not bosses.
        ApplyPerfectedToLunarEnemy(body);
        if (!IsUnboundedBoss(body))
        {
            return;
        }
        PantheonRunController.Instance?.ApplyKingUnboundedBodyElite(body);
        KingUnboundedFinalPhase.PauseAI(body);
        body.subtitleNameToken = SubtitleToken;
        // The GetComponent check keeps a body from getting a second third-phase component.
        if (IsThirdPhase(body) && !body.GetComponent<KingUnboundedThirdPhase>())
        {
            body.gameObject.AddComponent<KingUnboundedThirdPhase>();
        }
        // Recalculating now means the attack and move speed logged below already include
        // ApplyStats' phase bonuses.
        body.RecalculateStats();
        var phase = PhaseCounter.instance ? PhaseCounter.instance.phase : 0;
        PantheonModule.Log.LogInfo(
            $"King Unbounded P{phase} spawned: phaseBonuses={HasPhaseBonuses(body)}, " +
            $"cooldownReduction={(phase == 3 ? 0.75f : HasPhaseBonuses(body) ? 0.5f : 0f)}, " +
            $"teleportCooldownReduction={(HasPhaseBonuses(body) ? 0.5f : 0f)}, " +
            $"incomingDamageMultiplier={IncomingDamageMultiplier(body)}, " +
            $"healthMultiplier={(KingUnboundedFinalPhase.IsBody(body) ? 0.1f : 1f)}, " +
            $"attackSpeed={body.attackSpeed}, moveSpeed={body.moveSpeed}, " +
            $"subtitle={body.subtitleNameToken}.");
        KingUnboundedHealthDiagnostics.Track(body);
    }

    private static void ApplyPerfectedToLunarEnemy(CharacterBody body)
    {
        // Runs only on the server, only during the encounter, and only for non-player monsters
        // with an inventory and a catalogued body.
        if (!NetworkServer.active || !IsEncounterActive || !body || body.isPlayerControlled
            || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Monster
            || !body.inventory || body.bodyIndex == BodyIndex.None)
        {
            return;
        }

        var lunarBody = body.bodyIndex == BodyCatalog.FindBodyIndex("LunarGolemBody")
            || body.bodyIndex == BodyCatalog.FindBodyIndex("LunarWispBody")
            || body.bodyIndex == BodyCatalog.FindBodyIndex("LunarExploderBody");
        if (!lunarBody)
        {
            return;
        }

        var equipment = EquipmentCatalog.GetEquipmentDef(body.inventory.currentEquipmentState.equipmentIndex);
        // In phase 3 a lunar enemy that already carries an elite equipment keeps it instead of
        // being switched to Perfected.
        if (PhaseCounter.instance && PhaseCounter.instance.phase == 3 && equipment
            && equipment.passiveBuffDef && equipment.passiveBuffDef.eliteDef)
        {
            PantheonModule.Log.LogInfo($"King Unbounded P3 preserved native elite on {body.name}: {equipment.name}.");
            return;
        }

        // The BoostHp count is sampled before the equipment swap so the log can report whether the
        // swap changed it.
        var healthItems = body.inventory.GetItemCountEffective(RoR2Content.Items.BoostHp);
        body.inventory.SetEquipmentIndex(RoR2Content.Equipment.AffixLunar.equipmentIndex, false);
        body.RecalculateStats();
        if (body.healthComponent)
        {
            // After RecalculateStats updates the caps, health and shield are set to the new full
            // values so the enemy starts full.
            body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
            body.healthComponent.Networkshield = body.healthComponent.fullShield;
        }
        PantheonModule.Log.LogInfo($"King Unbounded applied innate Perfected to {body.name}: " +
            $"noEliteHealthBoost={healthItems == body.inventory.GetItemCountEffective(RoR2Content.Items.BoostHp)}.");
    }

    /// <summary>
    /// Results are only logged; a failed check writes an error and changes no encounter data.
    /// </summary>
    private static void Audit()
    {
        var definition = PantheonModule.GetPantheon(PantheonChallenge.Rain);
        var encounters = definition.Encounters;
        // Rain is expected to be every earlier pantheon's encounters in order, the prelude,
        // followed by four special encounters. Example: three earlier pantheons of five encounters
        // each give prelude 15, total 19, King Unbounded at index 18.
        var preludeCount = definition.TrialArchiveStartIndex;
        var regularEncounters = PantheonModule.Pantheons.TakeWhile(p => p.Challenge != PantheonChallenge.Rain)
            .SelectMany(p => p.Encounters).ToArray();
        // Short-circuiting means the indexed checks run only after the length check has passed.
        var passed = preludeCount == regularEncounters.Length && encounters.Length == preludeCount + 4
            && encounters.Take(preludeCount).SequenceEqual(regularEncounters)
            && encounters.Take(preludeCount).All(e => !e.UsesNewSon && !e.UsesForegoneConclusion
                && !e.UsesAbsoluteSuperEgo && !e.UsesKingUnbounded)
            && encounters[preludeCount].UsesNewSon && encounters[preludeCount + 1].UsesForegoneConclusion
            && encounters[preludeCount + 2].UsesAbsoluteSuperEgo
            && encounters[preludeCount + 3].UsesKingUnbounded;
        PantheonModule.Log.LogInfo(
            $"Rain gauntlet audit: passed={passed}, prelude={preludeCount}, total={encounters.Length}, " +
            $"archive={definition.TrialArchiveEncounterCount}.");
        if (!passed)
        {
            PantheonModule.Log.LogError("Rain gauntlet order or special encounter isolation failed validation.");
        }

        // Each prelude encounter must resolve its rules to the pantheon it came from, and the four
        // special encounters to Rain's own definition.
        var sourceRulesPassed =
            PantheonModule.Pantheons.TakeWhile(p => p.Challenge != PantheonChallenge.Rain).All(p =>
                p.Encounters.All(e => definition.GetEncounterRules(e) == p))
            && encounters.Skip(preludeCount).All(e => definition.GetEncounterRules(e) == definition);
        PantheonModule.Log.LogInfo(
            $"Rain source rules audit: passed={sourceRulesPassed}, includesLevelsGiftsAndStats=True.");
        if (!sourceRulesPassed)
        {
            PantheonModule.Log.LogError("Rain encounter source rules failed validation.");
        }

        // King must be the fourth archive encounter and also use the original Brother event.
        var kingIsFourth = definition.TrialArchiveEncounterCount == 4
            && encounters[preludeCount + 3].UsesKingUnbounded
            && encounters[preludeCount + 3].UsesOriginalBrotherEvent;
        // Scans every pantheon, Rain included, and clears the flag if any King Unbounded encounter
        // is not the very object in Rain's fourth special slot; an equal copy still fails.
        var otherPantheonsIsolated = true;
        foreach (var pantheon in PantheonModule.Pantheons)
        {
            foreach (var encounter in pantheon.Encounters)
            {
                if (encounter.UsesKingUnbounded)
                {
                    if (encounters.Length <= preludeCount + 3
                        || !ReferenceEquals(encounter, encounters[preludeCount + 3]))
                    {
                        otherPantheonsIsolated = false;
                    }
                }
            }
        }
        PantheonModule.Log.LogInfo(
            $"King Unbounded audit: fourthEncounter={kingIsFourth}, isolated={otherPantheonsIsolated}, " +
            $"previousHeart={encounters.Length > preludeCount + 2 && encounters[preludeCount + 2].UsesAbsoluteSuperEgo}, " +
            $"perfected={RoR2Content.Equipment.AffixLunar != null}, " +
            $"name={Language.GetString(DisplayNameToken)}.");
        // Each sibling module then runs its own audit.
        KingUnboundedPizzaState.Audit();
        KingUnboundedFinalPhase.Audit();
        KingUnboundedThirdPhase.Audit();
        KingUnboundedFifthPhase.Audit();
    }
}
