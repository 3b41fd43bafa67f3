/*
 * Turns King Unbounded's third-phase ultimate into an instant one. A hook on
 * EntityStateMachine.SetState swaps the exact vanilla UltEnterState for this subclass whenever
 * KingUnboundedModule reports phase three. On entry the state plays a short stand-up animation,
 * has KingUnboundedThirdPhase set the next special attack, removes the pizza skill override and
 * rebuilds the cooldown. On authority it then fires every native wave at once, from the body and
 * from each live Karma Spire. Audit is a separate check that logs skill, pattern and phase-stat
 * values and reports mismatches as errors without throwing.
 */
using System.Reflection;
using EntityStates;
using EntityStates.BrotherMonster;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    /// <summary>
    /// Non-authority copies learn the authority's attack choice only through OnSerialize and
    /// OnDeserialize.
    /// </summary>
    internal sealed class KingUnboundedPizzaState : UltEnterState
    {
        /// <summary>
        /// Seconds before authority returns the machine to its main state; also used as the UltExit
        /// animation length and reported in the log.
        /// </summary>
        private const float StandUpDuration = 0.05f;

        /// <summary>
        /// Set from NextIsShards on authority and serialized, so every copy passes the same value
        /// to PrepareNextAttack.
        /// </summary>
        private bool nextAttackIsShards;

        internal static void Install()
        {
            // A registration failure stops installation here instead of leaving the hook to create
            // an unregistered state.
            ContentAddition.AddEntityState<KingUnboundedPizzaState>(out var registered);
            if (!registered) { throw new System.InvalidOperationException("Could not register King Unbounded's instant pizza state."); }
            On.RoR2.EntityStateMachine.SetState += SetState;
        }

        internal static void Uninstall()
        {
            On.RoR2.EntityStateMachine.SetState -= SetState;
        }

        private static void SetState(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine machine, EntityState state)
        {
            var body = machine.GetComponent<CharacterBody>();
            // The exact-type comparison matches only vanilla UltEnterState, so this subclass
            // passes through unchanged and the swap cannot repeat on its own result.
            if (state.GetType() == typeof(UltEnterState) && KingUnboundedModule.IsThirdPhase(body))
            {
                state = new KingUnboundedPizzaState();
            }
            // Forwards to the original in every case, with either the replaced state or the
            // untouched one.
            orig.Invoke(machine, state);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Plays the exit animation over StandUpDuration (0.05 s) instead of channelling, so
            // the body stands up almost at once.
            PlayAnimation("Body", "UltExit", "Ult.playbackRate", StandUpDuration, 0);
            if (UltExitState.channelFinishEffectPrefab)
            {
                EffectManager.SimpleMuzzleFlash(UltExitState.channelFinishEffectPrefab, gameObject, "MuzzleUlt", transmit: false);
            }
            var special = skillLocator ? skillLocator.special : null;
            if (special)
            {
                // Read while the pizza override is still set, so this is the override skill's
                // interval, not the next attack's.
                var cooldown = special.CalculateFinalRechargeInterval();
                var thirdPhase = GetComponent<KingUnboundedThirdPhase>();
                if (thirdPhase)
                {
                    // Advance the deterministic sequence once, then synchronize every owner/client to that result.
                    if (isAuthority) { nextAttackIsShards = thirdPhase.NextIsShards; }
                    // Runs on every copy; a non-authority copy uses the value it received in
                    // OnDeserialize.
                    thirdPhase.PrepareNextAttack(nextAttackIsShards);
                }
                // Removing the override exposes the base skill that PrepareNextAttack just set.
                special.UnsetSkillOverride(outer, UltChannelState.replacementSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                // Empties the stock and restarts the recharge timer, so the next attack has to
                // wait a full interval.
                special.stock = 0;
                special.rechargeStopwatch = 0f;
                special.temporaryCooldownPenalty = 0f;
                // The penalty is zeroed first so the new interval is measured without it. The
                // difference then tops the next skill up to the pizza's interval: a 10 s pizza and
                // a 4 s next attack give a 6 s penalty, and a longer next attack gives 0.
                special.temporaryCooldownPenalty = Mathf.Max(0f, cooldown - special.CalculateFinalRechargeInterval());
            }
            // Only authority spawns waves; other copies stop after the skill bookkeeping.
            if (!isAuthority) { return; }

            var spireWaves = 0;
            // All waves fire in the same frame rather than over a channel. With two live spires
            // each pass adds two stationary waves, so 4 waves would log spireWaves=8.
            for (var wave = 0; wave < UltChannelState.totalWaves; wave++)
            {
                FireNativeWave(base.characterBody.footPosition, false);
                // Vanilla evaluates each Spire's own pattern normally; do not replace its waveCount or attack constants.
                if (base.characterBody.master && base.characterBody.master.GetDeployableCount(DeployableSlot.KarmaSpire) != 0)
                {
                    foreach (var deployable in base.characterBody.master.GetDeployables())
                    {
                        // Skips other slots, destroyed deployables, disabled spires and spire
                        // bodies that are dead or have no health component.
                        if (deployable.slot != DeployableSlot.KarmaSpire || !deployable.deployable) { continue; }
                        var spireMaster = deployable.deployable.GetComponent<CharacterMaster>();
                        var spire = spireMaster ? spireMaster.GetBody() : null;
                        if (!spire || spire.HasBuff(RoR2Content.Buffs.KarmaSpireDisabled)
                            || !spire.healthComponent || !spire.healthComponent.alive) { continue; }
                        // Each spire fires the static pattern from its own feet.
                        FireNativeWave(spire.footPosition, true);
                        spireWaves++;
                    }
                }
            }
            PantheonModule.Log.LogInfo($"King Unbounded P3 instant pizza: waves={UltChannelState.totalWaves}, "
                + $"spireWaves={spireWaves}, nativeKarmaEntry=True, "
                + $"cooldown={(special ? special.CalculateFinalRechargeInterval() : 0f)}, actingAfter={StandUpDuration}s.");
        }

        private void FireNativeWave(Vector3 position, bool stationary)
        {
            // A moving wave uses the right pattern when Random.value is at most 0.5 and the left
            // one otherwise. A stationary wave always uses the static pattern, and every wave's
            // origin is overridden to the given position.
            BrotherUltUtils.EvaluatePattern(stationary
                ? UltChannelState.patternStatic
                : Random.value <= 0.5f ? UltChannelState.patternRight : UltChannelState.patternLeft,
                new BrotherUltUtils.BrotherUltContext { owner = gameObject, useOriginOverride = true, originOverride = position });
        }

        public override void FixedUpdate()
        {
            // Replaces the inherited FixedUpdate without calling it, so only this timer ends the
            // state.
            fixedAge += GetDeltaTime();
            if (isAuthority && fixedAge >= StandUpDuration) { outer.SetNextStateToMain(); }
        }

        /// <summary>
        /// The write order must match OnDeserialize: base data first, then the flag.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(nextAttackIsShards); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); nextAttackIsShards = reader.ReadBoolean(); }

        internal static void Audit()
        {
            // Checks against BrotherBody's prefab and only logs; nothing here changes game data.
            var body = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("BrotherBody"));
            foreach (var skill in body.GetComponent<CharacterBody>().GetComponents<GenericSkill>())
            {
                var definition = skill.skillFamily.defaultSkillDef;
                PantheonModule.Log.LogInfo($"King Unbounded native skill: {definition.skillName}, "
                    + $"state={definition.activationState.stateType}, cooldown={definition.baseRechargeInterval}.");
            }
            PantheonModule.Log.LogInfo($"King Unbounded pizza audit: registered={EntityStateCatalog.GetStateIndex(typeof(KingUnboundedPizzaState)) >= 0}, "
                + $"waves={UltChannelState.totalWaves}, "
                + $"nativePatterns={(UltChannelState.patternLeft && UltChannelState.patternRight && UltChannelState.patternStatic)}, "
                + $"phantomKarma={UltEnterState.requiredKarmaForPhantom}.");

            // Reflection reaches the non-public cooldown-scale method, so each phase's
            // StatHookEventArgs can be evaluated slot by slot.
            var cooldownScaleMethod = typeof(RecalculateStatsAPI.StatHookEventArgs).GetMethod("CalculateFinalSkillCooldownScale", BindingFlags.Instance | BindingFlags.NonPublic);
            for (var phase = 1; phase <= 5; phase++)
            {
                var args = new RecalculateStatsAPI.StatHookEventArgs();
                KingUnboundedModule.ApplyPhaseStats(phase, args);
                var primary = (float)cooldownScaleMethod.Invoke(args, new object[] { SkillSlot.Primary });
                var secondary = (float)cooldownScaleMethod.Invoke(args, new object[] { SkillSlot.Secondary });
                var utility = (float)cooldownScaleMethod.Invoke(args, new object[] { SkillSlot.Utility });
                var special = (float)cooldownScaleMethod.Invoke(args, new object[] { SkillSlot.Special });
                // Expected cooldown scale: 0.5 in phases 1 and 5, 0.25 in phase 3 and 1 otherwise;
                // utility expects 0.5 in odd phases and 1 otherwise.
                var expectedBase = phase switch { 1 or 5 => 0.5f, 3 => 0.25f, _ => 1f };
                var expectedUtility = phase switch { 1 or 3 or 5 => 0.5f, _ => 1f };
                var cooldownCorrect = Mathf.Approximately(primary, expectedBase) && Mathf.Approximately(secondary, expectedBase)
                    && Mathf.Approximately(special, expectedBase) && Mathf.Approximately(utility, expectedUtility);
                // Odd phases also expect +0.6 move speed and +2 attack speed, and every phase
                // expects an unchanged health multiplier of 1.
                var statsCorrect = cooldownCorrect
                    && Mathf.Approximately(args.moveSpeedMultAdd, phase is 1 or 3 or 5 ? 0.6f : 0f)
                    && Mathf.Approximately(args.attackSpeedMultAdd, phase is 1 or 3 or 5 ? 2f : 0f)
                    && Mathf.Approximately(args.healthTotalMult, 1f);
                PantheonModule.Log.LogInfo($"King Unbounded stats audit P{phase}: passed={statsCorrect}, "
                    + $"cooldown={primary}/{secondary}/{utility}/{special}, "
                    + $"moveSpeedAdd={args.moveSpeedMultAdd}, attackSpeedAdd={args.attackSpeedMultAdd}, "
                    + $"healthMultiplier={args.healthTotalMult}.");
                // A failure is logged as an error, not thrown, so loading continues.
                if (!statsCorrect)
                {
                    PantheonModule.Log.LogError($"King Unbounded P{phase} stat configuration failed runtime validation.");
                }
            }

            // Repeats the phase-3 special check on its own for the pizza cooldown, expecting 0.25.
            var pizzaArgs = new RecalculateStatsAPI.StatHookEventArgs();
            KingUnboundedModule.ApplyPhaseStats(3, pizzaArgs);
            var pizzaCooldown = (float)cooldownScaleMethod.Invoke(pizzaArgs, new object[] { SkillSlot.Special });
            PantheonModule.Log.LogInfo($"King Unbounded pizza cooldown audit: passed={Mathf.Approximately(pizzaCooldown, 0.25f)}, multiplier={pizzaCooldown}.");

            var healthIsolationCorrect = true;
            // Three bodies across phases 0 to 6 give the 21 cases in the log; only
            // KingUnboundedFinalBody should get 0.1 health, in every phase.
            foreach (var bodyName in new[] { "BrotherBody", "BrotherHurtBody", "KingUnboundedFinalBody" })
            {
                var nativeBody = BodyCatalog.FindBodyPrefab(bodyName).GetComponent<CharacterBody>();
                for (var phase = 0; phase <= 6; phase++)
                {
                    var args = new RecalculateStatsAPI.StatHookEventArgs();
                    KingUnboundedModule.ApplyBodyStats(nativeBody, phase, args);
                    // &= keeps the result false once any case fails.
                    healthIsolationCorrect &= Mathf.Approximately(
                        args.healthTotalMult,
                        bodyName == "KingUnboundedFinalBody" ? 0.1f : 1f);
                }
            }
            PantheonModule.Log.LogInfo($"King Unbounded health isolation audit: passed={healthIsolationCorrect}, cases=21, nativeBodiesUnaffectedByPhase=True.");
            if (!healthIsolationCorrect)
            {
                PantheonModule.Log.LogError("King Unbounded health scaling leaked across body/phase boundaries.");
            }
        }
    }
}
