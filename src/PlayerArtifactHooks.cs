/*
 * Implements three player-side artifact rules through game hooks: a frozen level, one extra
 * revival per stage, and a lasting loss of maximum health and shield. The level rule overrides the
 * computed team level and writes one into the body level field after stat recalculation. Revival
 * rides on the vanilla revive result in the death handler and is tracked per master until the next
 * stage. Atrophy keeps cumulative losses per master on the server and mirrors them into two buff
 * counts as float bit patterns. A recalculation hook reads those counts to cut the maxima, and
 * Uninstall reverses Install and clears all shared state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Artifacts;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HurricaneDifficulty
{
    /// <summary>
    /// Stats that remain investment-independent and respect difficulty scalers or trials.
    /// </summary>
    internal static class PlayerArtifactHooks
    {
        /// <summary>
        /// Masters that have spent the artifact revival on the current stage; emptied on each
        /// server stage start and when the run is destroyed.
        /// </summary>
        private static readonly HashSet<CharacterMaster> RevivalUsedThisStage = [];
        /// <summary>
        /// Server-side cumulative Atrophy losses per master. Entries outlive stage changes and are
        /// dropped when a new life begins, when Atrophy is disabled, or when the run ends.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, AtrophyState> AtrophyStates = [];
        /// <summary>
        /// Masters that died while Atrophy was on; the next OnBodyStart for such a master wipes its
        /// losses instead of restoring them.
        /// </summary>
        private static readonly HashSet<CharacterMaster> AwaitingNewLife = [];

        /// <summary>
        /// Compiler-generated auto-property fields, written by reflection so the hooks can
        /// overwrite values the game has just computed. Each is null if the field name is not
        /// found, and every writer checks for null first.
        /// </summary>
        private static readonly FieldInfo LevelField = FindBackingField(nameof(CharacterBody.level));
        private static readonly FieldInfo MaxHealthField = FindBackingField(nameof(CharacterBody.maxHealth));
        private static readonly FieldInfo MaxShieldField = FindBackingField(nameof(CharacterBody.maxShield));

        private static ManualLogSource log;
        private static bool revivalPatchSucceeded;
        private static bool atrophyStatsPatchSucceeded;
        /// <summary>
        /// Exposes whether the Atrophy maxima hook was inserted; RecordAtrophyDamage does nothing
        /// while this is false.
        /// </summary>
        internal static bool AtrophyStatsPatchSucceeded => atrophyStatsPatchSucceeded;

        /// <summary>
        /// Losses are positive amounts taken off the maxima. HealthMaximumExhausted is set by the
        /// recalculation hook when maximum health minus the health loss reaches zero or less.
        /// </summary>
        private sealed class AtrophyState
        {
            internal float HealthLoss;
            internal float ShieldLoss;
            internal bool HealthMaximumExhausted;
        }

        /// <summary>
        /// True only on the server, for a player-controlled body whose master has a connected
        /// player controller and is not in a remote operation.
        /// </summary>
        internal static bool IsAtrophyEligiblePlayer(HealthComponent healthComponent)
        {
            return NetworkServer.active
                && healthComponent != null
                && healthComponent.body != null
                && healthComponent.body.isPlayerControlled
                && IsPlayerMaster(healthComponent.body.master);
        }

        internal static void Install(ManualLogSource logger)
        {
            log = logger;

            IL.RoR2.TeamManager.SetTeamExperience                       += TeamManager_SetTeamExperience_IL;
            IL.RoR2.CharacterBody.RecalculateStats                      += CharacterBody_RecalculateStats_Destiny_IL;
            IL.RoR2.CharacterBody.RecalculateStats                      += CharacterBody_RecalculateStats_Atrophy_IL;
            IL.RoR2.CharacterMaster.OnBodyDeath                         += CharacterMaster_OnBodyDeath_IL;

            On.RoR2.TeamManager.GetTeamLevel                            += TeamManager_GetTeamLevel;
            On.RoR2.HealthComponent.GetHealthBarValues                  += HealthComponent_GetHealthBarValues;
            On.RoR2.CharacterMaster.OnBodyDeath                         += CharacterMaster_OnBodyDeath;
            On.RoR2.CharacterMaster.OnBodyStart                         += CharacterMaster_OnBodyStart;
            On.RoR2.HealthComponent.ReviveCharacterInvisibly            += HealthComponent_ReviveCharacterInvisibly;
            On.RoR2.Artifacts.TeamDeathArtifactManager.OnServerCharacterDeathGlobal     += TeamDeathArtifactManager_OnServerCharacterDeathGlobal;
            Stage.onServerStageBegin                                    += Stage_onServerStageBegin;
            Run.onRunDestroyGlobal                                      += Run_onRunDestroyGlobal;
            RunArtifactManager.onArtifactEnabledGlobal                  += RunArtifactManager_onArtifactStateChanged;
            RunArtifactManager.onArtifactDisabledGlobal                 += RunArtifactManager_onArtifactStateChanged;

            // The hooks stay registered when a field is missing; the Destiny and Atrophy writers
            // each skip their work on a null field.
            if (LevelField == null || MaxHealthField == null || MaxShieldField == null)
            {
                log.LogError("One or more CharacterBody stat backing fields were not found; Destiny or Atrophy cannot be applied safely.");
            }
        }

        /// <summary>
        /// Also clears the per-master collections and the Atrophy patch flag, so a later Install
        /// starts from nothing tracked.
        /// </summary>
        internal static void Uninstall()
        {
            IL.RoR2.TeamManager.SetTeamExperience                       -= TeamManager_SetTeamExperience_IL;
            IL.RoR2.CharacterBody.RecalculateStats                      -= CharacterBody_RecalculateStats_Atrophy_IL;
            IL.RoR2.CharacterBody.RecalculateStats                      -= CharacterBody_RecalculateStats_Destiny_IL;
            IL.RoR2.CharacterMaster.OnBodyDeath                         -= CharacterMaster_OnBodyDeath_IL;

            On.RoR2.TeamManager.GetTeamLevel                            -= TeamManager_GetTeamLevel;
            On.RoR2.HealthComponent.GetHealthBarValues                  -= HealthComponent_GetHealthBarValues;
            On.RoR2.CharacterMaster.OnBodyDeath                         -= CharacterMaster_OnBodyDeath;
            On.RoR2.CharacterMaster.OnBodyStart                         -= CharacterMaster_OnBodyStart;
            On.RoR2.HealthComponent.ReviveCharacterInvisibly            -= HealthComponent_ReviveCharacterInvisibly;
            On.RoR2.Artifacts.TeamDeathArtifactManager.OnServerCharacterDeathGlobal     -= TeamDeathArtifactManager_OnServerCharacterDeathGlobal;
            Stage.onServerStageBegin                                    -= Stage_onServerStageBegin;
            Run.onRunDestroyGlobal                                      -= Run_onRunDestroyGlobal;
            RunArtifactManager.onArtifactEnabledGlobal                  -= RunArtifactManager_onArtifactStateChanged;
            RunArtifactManager.onArtifactDisabledGlobal                 -= RunArtifactManager_onArtifactStateChanged;

            RevivalUsedThisStage.Clear();
            AtrophyStates.Clear();
            AwaitingNewLife.Clear();
            atrophyStatsPatchSucceeded = false;
        }

        /// <summary>
        /// Adds one hit's health and shield loss to the master's running total, stamps the total
        /// onto the body as buff counts, and recalculates at once so the maxima shrink immediately.
        /// If the recalculation finds nothing left of maximum health, the still-living body is
        /// killed with one-shot protection and block bypassed, and the hit's attacker and inflictor
        /// are credited.
        /// </summary>
        internal static void RecordAtrophyDamage(
            HealthComponent healthComponent,
            float healthLoss,
            float shieldLoss,
            DamageInfo damageInfo)
        {
            if (!IsAtrophyEligiblePlayer(healthComponent)
                || !atrophyStatsPatchSucceeded
                || !ArtifactRegistry.IsEnabled(ArtifactRegistry.Atrophy)
                || !healthComponent.alive
                || healthComponent.body == null)
            {
                return;
            }

            // NaN, infinite, zero and negative amounts count as no loss, so a bad damage value
            // cannot corrupt the running total.
            healthLoss = SanitizeLoss(healthLoss);
            shieldLoss = SanitizeLoss(shieldLoss);

            if (healthLoss <= 0f && shieldLoss <= 0f)
            {
                return;
            }

            CharacterBody body = healthComponent.body;
            CharacterMaster master = body.master;

            // A master with no entry yet is seeded from the loss already encoded on its body, so
            // the totals continue from those counts rather than from zero.
            if (!AtrophyStates.TryGetValue(master, out AtrophyState state))
            {
                state = new AtrophyState
                {
                    HealthLoss = DecodeLoss(body.GetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff)),
                    ShieldLoss = DecodeLoss(body.GetBuffCount(ArtifactRegistry.AtrophyShieldLossBuff))
                };

                AtrophyStates.Add(master, state);
            }

            // Each sum of finite positives can overflow to positive infinity; clamping to
            // float.MaxValue keeps the total finite. Example: MaxValue plus MaxValue gives
            // infinity, and the clamp returns MaxValue.
            state.HealthLoss = Mathf.Min(float.MaxValue, state.HealthLoss + healthLoss);
            state.ShieldLoss = Mathf.Min(float.MaxValue, state.ShieldLoss + shieldLoss);

            ApplyAtrophyStateToBody(body, state);
            // This recalculation runs ApplyAtrophyMaximumLossBeforeVanillaReconcile, which sets
            // HealthMaximumExhausted for the check below.
            body.RecalculateStats();

            if (state.HealthMaximumExhausted && healthComponent.alive)
            {
                healthComponent.Suicide(damageInfo?.attacker, damageInfo?.inflictor, DamageType.BypassOneShotProtection | DamageType.BypassBlock);
            }
        }

        /// <summary>
        /// Wipes a revived player's Atrophy losses but keeps the health and shield they currently
        /// have. Clearing the buffs raises the maxima, and the values saved beforehand are written
        /// back, capped by the new full amounts. Example: health 80 under a reduced maximum of 100
        /// becomes a maximum of 300 with health still 80.
        /// </summary>
        internal static void ResetAtrophyAfterInlineRevival(HealthComponent healthComponent)
        {
            if (!IsAtrophyEligiblePlayer(healthComponent)
                || !ArtifactRegistry.IsEnabled(ArtifactRegistry.Atrophy)
                || !healthComponent.alive
                || healthComponent.body == null)
            {
                return;
            }

            CharacterBody body = healthComponent.body;
            float currentHealth = healthComponent.health;
            float currentShield = healthComponent.shield;

            ClearAtrophyState(body.master, body);
            body.RecalculateStats();

            // The capping is needed because the recalculation can also lower the maxima; the saved
            // value must not exceed the new full amount.
            healthComponent.Networkhealth = Mathf.Min(currentHealth, healthComponent.fullHealth);
            healthComponent.Networkshield = Mathf.Min(currentShield, healthComponent.fullShield);
        }

        // ===================== IL PATCHES =====================

        private static void TeamManager_SetTeamExperience_IL(ILContext il)
        {
            // After FindLevelForExperience returns, its level is on the stack; the delegate
            // consumes it with the team index and leaves a replacement. On a failed match nothing
            // is emitted and the vanilla level is used.
            ILCursor c = new(il);

            if (!c.TryGotoNext(
                MoveType.After,
                instruction => instruction.MatchCall(typeof(TeamManager), "FindLevelForExperience")))
            {
                log.LogError("Destiny: failed to patch TeamManager.SetTeamExperience; raw experience remains safe, but internal level-up events may still occur.");
                return;
            }

            // The calculated level remains on the stack; push the team index alongside it.
            c.Emit(OpCodes.Ldarg_1);
            // Stack before: level, teamIndex. After: the level to store.
            c.EmitDelegate<Func<uint, TeamIndex, uint>>(FreezeDestinyTeamLevel);
        }

        /// <summary>
        /// Returns 1 for the player team while Destiny is on; any other team, or Destiny off, keeps
        /// the computed level.
        /// </summary>
        private static uint FreezeDestinyTeamLevel(uint calculatedLevel, TeamIndex teamIndex)
        {
            return ArtifactRegistry.IsEnabled(ArtifactRegistry.Destiny) && teamIndex == TeamIndex.Player
                ? 1u
                : calculatedLevel;
        }

        /// <summary>
        /// Moves past three level-setter calls in RecalculateStats and inserts a call that
        /// overwrites the body's level afterwards. With fewer than three matches, nothing is
        /// emitted.
        /// </summary>
        private static void CharacterBody_RecalculateStats_Destiny_IL(ILContext il)
        {
            ILCursor c = new(il);

            // Locate the third set_level callsite in the method.
            for (int occurrence = 0; occurrence < 3; occurrence++)
            {
                if (!c.TryGotoNext(
                    MoveType.After,
                    instruction => instruction.MatchCallOrCallvirt<CharacterBody>("set_level")))
                {
                    log.LogError("Destiny: failed to locate the final CharacterBody level assignment.");
                    return;
                }
            }

            // Passes the body being recalculated to ForceDestinyBodyLevel.
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<Action<CharacterBody>>(ForceDestinyBodyLevel);
        }

        /// <summary>
        /// Finds the step that sets maxBarrier to maxHealth plus maxShield and inserts the Atrophy
        /// cut just before it. The barrier maximum is then built from the reduced values, as are
        /// the health and shield limits applied later in the method.
        /// </summary>
        private static void CharacterBody_RecalculateStats_Atrophy_IL(ILContext il)
        {
            ILCursor c = new(il);

            if (!c.TryGotoNext(
                MoveType.Before,
                instruction => instruction.MatchLdarg(0),
                instruction => instruction.MatchLdarg(0),
                instruction => instruction.MatchCallOrCallvirt<CharacterBody>("get_maxHealth"),
                instruction => instruction.MatchLdarg(0),
                instruction => instruction.MatchCallOrCallvirt<CharacterBody>("get_maxShield"),
                instruction => instruction.OpCode == OpCodes.Add,
                instruction => instruction.MatchCallOrCallvirt<CharacterBody>("set_maxBarrier")))
            {
                atrophyStatsPatchSucceeded = false;

                log.LogError("Atrophy: failed to patch final CharacterBody maxima before vanilla health/shield reconciliation; Atrophy maximum loss is disabled to avoid unintended healing.");
                return;
            }

            // Runs after vanilla multipliers and direct additions to maxHealth/maxShield, but before
            // the barrier maximum and current-health/current-shield reconciliation later in the method.
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<Action<CharacterBody>>(ApplyAtrophyMaximumLossBeforeVanillaReconcile);

            // Set only here, after the emit; it is what lets RecordAtrophyDamage accumulate
            // losses.
            atrophyStatsPatchSucceeded = true;
        }

        /// <summary>
        /// Reads the losses from the body's buff counts and subtracts them from the final maxima by
        /// writing the backing fields. Health never drops below 1 and shield never below 0. On the
        /// server, a tracked master's exhaustion flag is set from the unclamped result. Example:
        /// maximum health 300 and a loss of 320 give -20, so the field becomes 1 and
        /// HealthMaximumExhausted becomes true.
        /// </summary>
        private static void ApplyAtrophyMaximumLossBeforeVanillaReconcile(CharacterBody body)
        {
            if (!ArtifactRegistry.IsEnabled(ArtifactRegistry.Atrophy)
                || !body.isPlayerControlled
                || MaxHealthField == null
                || MaxShieldField == null)
            {
                return;
            }

            // The buff counts travel with the body, so this path also runs wherever
            // RecalculateStats runs without a server-side state entry.
            float healthLoss = DecodeLoss(body.GetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff));
            float shieldLoss = DecodeLoss(body.GetBuffCount(ArtifactRegistry.AtrophyShieldLossBuff));
            if (healthLoss <= 0f && shieldLoss <= 0f)
            {
                return;
            }

            float effectiveHealth = body.maxHealth - healthLoss;
            MaxHealthField.SetValue(body, Mathf.Max(1f, effectiveHealth));
            MaxShieldField.SetValue(body, Mathf.Max(0f, body.maxShield - shieldLoss));

            if (NetworkServer.active
                && body.master != null
                && AtrophyStates.TryGetValue(body.master, out AtrophyState state))
            {
                state.HealthMaximumExhausted = effectiveHealth <= 0f;
            }
        }

        /// <summary>
        /// Writes 1 into the level backing field of a player-controlled body while Destiny is on,
        /// replacing whatever level the method assigned.
        /// </summary>
        private static void ForceDestinyBodyLevel(CharacterBody body)
        {
            if (LevelField != null
                && body != null
                && body.isPlayerControlled
                && ArtifactRegistry.IsEnabled(ArtifactRegistry.Destiny))
            {
                LevelField.SetValue(body, 1f);
            }
        }

        /// <summary>
        /// Lets the artifact revival stand in for a failed vanilla revival by rewriting the result
        /// of TryReviveOnBodyDeath. Only a successful match sets revivalPatchSucceeded, which
        /// HasArtifactRevivalAvailable requires.
        /// </summary>
        private static void CharacterMaster_OnBodyDeath_IL(ILContext il)
        {
            ILCursor c = new(il);

            if (!c.TryGotoNext(
                MoveType.After,
                instruction => instruction.MatchCallOrCallvirt<CharacterMaster>("TryReviveOnBodyDeath")))
            {
                log.LogError("Revival: failed to locate CharacterMaster.TryReviveOnBodyDeath.");
                return;
            }

            // The vanilla revival result is on the stack; the master and the body are pushed
            // after it, and the delegate's bool result replaces it.
            c.Emit(OpCodes.Ldarg_0);
            // Argument 1 is the dying body; argument 0 is the master.
            c.Emit(OpCodes.Ldarg_1);
            c.EmitDelegate<Func<bool, CharacterMaster, CharacterBody, bool>>(TryUseArtifactRevival);

            revivalPatchSucceeded = true;
        }

        /// <summary>
        /// Returns true whenever the vanilla revival began, without spending the artifact charge.
        /// Otherwise, on the server, a player with the charge unspent this stage consumes it. The
        /// respawn and sound are then scheduled through Unity's name-based Invoke on the master,
        /// and true is returned as if vanilla had revived.
        /// </summary>
        private static bool TryUseArtifactRevival(bool vanillaRevivalStarted, CharacterMaster master, CharacterBody body)
        {
            if (vanillaRevivalStarted)
            {
                return true;
            }

            if (!NetworkServer.active || !HasArtifactRevivalAvailable(master))
            {
                return false;
            }

            // Recording the use before scheduling keeps a second death this stage from revival
            // again.
            RevivalUsedThisStage.Add(master);

            // Vanilla waits two seconds before starting the respawn onboarding path.
            master.Invoke("RespawnExtraLifeShrine", 2f);
            // The sound is scheduled one second before the respawn.
            master.Invoke("PlayExtraLifeSFX", 1f);
            return true;
        }

        // ===================== DETOUR PATCHES =====================

        private static uint TeamManager_GetTeamLevel(On.RoR2.TeamManager.orig_GetTeamLevel orig, TeamManager self, TeamIndex teamIndex)
        {
            // Calls the original first and then replaces the player team's level with 1 while
            // Destiny is on, so other callers see the same frozen level as SetTeamExperience.
            uint level = orig(self, teamIndex);
            return ArtifactRegistry.IsEnabled(ArtifactRegistry.Destiny) && teamIndex == TeamIndex.Player
                ? 1u
                : level;
        }

        /// <summary>
        /// Rescales a player's health-bar segments so the bar keeps its pre-Atrophy length and the
        /// lost top part is drawn as curse. Example: a full pool of 200 with 50 health and 50
        /// shield lost gives an original 300 and a ratio of 2/3. A health fraction of 0.6 becomes
        /// 0.4, and a curse of 0.1 becomes 1 - 0.9 × 2/3 = 0.4.
        /// </summary>
        private static HealthComponent.HealthBarValues HealthComponent_GetHealthBarValues(
            On.RoR2.HealthComponent.orig_GetHealthBarValues orig,
            HealthComponent self)
        {
            HealthComponent.HealthBarValues values = orig(self);

            if (!ArtifactRegistry.IsEnabled(ArtifactRegistry.Atrophy)
                || self.body == null
                || !self.body.isPlayerControlled)
            {
                return values;
            }

            float healthLoss = DecodeLoss(self.body.GetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff));
            float shieldLoss = DecodeLoss(self.body.GetBuffCount(ArtifactRegistry.AtrophyShieldLossBuff));
            float currentPoolMaximum = Mathf.Max(0f, self.fullCombinedHealth);
            float lostTopMaximum = healthLoss + shieldLoss;
            float originalPoolMaximum = currentPoolMaximum + lostTopMaximum;

            // Returning unchanged here also avoids dividing by a zero original pool.
            if (lostTopMaximum <= 0f || originalPoolMaximum <= 0f)
            {
                return values;
            }

            float ratio = currentPoolMaximum / originalPoolMaximum;

            values.healthFraction *= ratio;
            values.shieldFraction *= ratio;
            values.barrierFraction *= ratio;
            values.magneticFraction *= ratio;
            values.echoFraction *= ratio;
            values.cullFraction *= ratio;
            values.ospFraction *= ratio;
            // Curse fills from the right end, so its complement is scaled instead; the lost share
            // then becomes curse.
            values.curseFraction = 1f - ((1f - values.curseFraction) * ratio);

            return values;
        }

        /// <summary>
        /// Prefix on the death handler: a player's death with Atrophy on is recorded before the
        /// original runs, so the next body start treats it as a new life.
        /// </summary>
        private static void CharacterMaster_OnBodyDeath(On.RoR2.CharacterMaster.orig_OnBodyDeath orig, CharacterMaster self, CharacterBody body)
        {
            if (NetworkServer.active
                && ArtifactRegistry.IsEnabled(ArtifactRegistry.Atrophy)
                && IsPlayerMaster(self))
            {
                AwaitingNewLife.Add(self);
            }

            orig(self, body);
        }

        private static void CharacterMaster_OnBodyStart(On.RoR2.CharacterMaster.orig_OnBodyStart orig, CharacterMaster self, CharacterBody body)
        {
            if (NetworkServer.active && IsPlayerMaster(self))
            {
                // Remove both checks the mark and consumes it, so only the first body after the
                // death is treated as a new life.
                if (AwaitingNewLife.Remove(self))
                {
                    // A genuine death and respawn begins a new life. The previous life's
                    // internal cumulative losses must not persist into the replacement body.
                    ClearAtrophyState(self, body);
                }
                else if (ArtifactRegistry.IsEnabled(ArtifactRegistry.Atrophy)
                    && AtrophyStates.TryGetValue(self, out AtrophyState state))
                {
                    // Map transition or equivalent body restoration while still alive.
                    ApplyAtrophyStateToBody(body, state);
                }
            }

            // Prefix, not postfix: Atrophy's maximum-loss hook reads the saved
            // spawn state during the body's initial stat recalculation below.
            orig(self, body);
        }

        /// <summary>
        /// Clears Atrophy for any connected player revived this way, whether or not the artifact is
        /// on, and recalculates before the original revival runs. DamageArtifactHooks is notified
        /// first.
        /// </summary>
        private static void HealthComponent_ReviveCharacterInvisibly(On.RoR2.HealthComponent.orig_ReviveCharacterInvisibly orig, HealthComponent self)
        {
            DamageArtifactHooks.NotifyRevival(self);

            // Inline revivals do not pass through OnBodyDeath, so the Atrophy state
            // is cleared here as well and the revived body starts a new life.
            if (NetworkServer.active
                && self.body != null
                && IsPlayerMaster(self.body.master))
            {
                ClearAtrophyState(self.body.master, self.body);
                self.body.RecalculateStats();
            }

            orig(self);
        }

        /// <summary>
        /// Skips the original team-death handling for a player who still holds an unspent artifact
        /// revival; every other death goes through unchanged.
        /// </summary>
        private static void TeamDeathArtifactManager_OnServerCharacterDeathGlobal(
            On.RoR2.Artifacts.TeamDeathArtifactManager.orig_OnServerCharacterDeathGlobal orig,
            DamageReport damageReport)
        {
            CharacterMaster victimMaster = damageReport.victimMaster;

            if (NetworkServer.active && HasArtifactRevivalAvailable(victimMaster))
            {
                // One player still has Artifact of Revival. Do not let the neighbouring
                // team-death artifact pair it with a second player and send it away.
                return;
            }

            orig(damageReport);
        }

        /// <summary>
        /// Availability needs the death-handler patch in place, the Revival artifact on, a
        /// connected player master, and no use yet on this stage.
        /// </summary>
        private static bool HasArtifactRevivalAvailable(CharacterMaster master)
        {
            return revivalPatchSucceeded
                && ArtifactRegistry.IsEnabled(ArtifactRegistry.Revival)
                && IsPlayerMaster(master)
                && !RevivalUsedThisStage.Contains(master);
        }

        // ===================== STATE LIFETIME =====================

        private static void Stage_onServerStageBegin(Stage stage)
        {
            RevivalUsedThisStage.Clear();
            // Deliberately do not clear Atrophy states. It survives stage changes.
        }

        /// <summary>
        /// Drops all per-master tracking when the run ends so no masters from that run are kept.
        /// </summary>
        private static void Run_onRunDestroyGlobal(Run run)
        {
            RevivalUsedThisStage.Clear();
            AtrophyStates.Clear();
            AwaitingNewLife.Clear();
        }

        /// <summary>
        /// Reacts to either toggle of an artifact. Toggling Destiny re-runs the team level
        /// computation on the server and marks every player-team body's stats dirty so levels
        /// update. Disabling Atrophy on the server strips the loss buffs from each tracked master's
        /// current body and recalculates, then forgets all Atrophy tracking.
        /// </summary>
        private static void RunArtifactManager_onArtifactStateChanged(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (artifactDef == ArtifactRegistry.Destiny)
            {
                if (NetworkServer.active && TeamManager.instance != null)
                {
                    // Re-fire the normal team-experience path. The server hook returns level one.
                    TeamManager.instance.GiveTeamExperience(TeamIndex.Player, 0UL);
                }

                // Allow connected clients to synchronize the changed displayed level.
                foreach (TeamComponent teamComponent in TeamComponent.GetTeamMembers(TeamIndex.Player))
                {
                    // Players whose body is gone are skipped by the null-conditional.
                    teamComponent.body?.MarkAllStatsDirty();
                }
            }

            if (artifactDef == ArtifactRegistry.Atrophy && !ArtifactRegistry.IsEnabled(ArtifactRegistry.Atrophy) && NetworkServer.active)
            {
                foreach ((CharacterMaster master, AtrophyState _) in AtrophyStates)
                {
                    CharacterBody body = master.GetBody();
                    if (body == null)
                    {
                        continue;
                    }

                    // ClearAtrophyBuffs is used instead of ClearAtrophyState because the latter
                    // removes from the dictionary being enumerated, which would throw.
                    ClearAtrophyBuffs(body);
                    // Atrophy is already disabled here, so the recalculation hook exits early and
                    // the full maxima come back.
                    body.RecalculateStats();
                }

                AtrophyStates.Clear();
                AwaitingNewLife.Clear();
            }
        }

        // ===================== HELPERS =====================

        private static void ApplyAtrophyStateToBody(CharacterBody body, AtrophyState state)
        {
            // Each loss is stored as its float bit pattern in the buff count, so the exact value
            // is carried on the body.
            body.SetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff.buffIndex, EncodeLoss(state.HealthLoss));
            body.SetBuffCount(ArtifactRegistry.AtrophyShieldLossBuff.buffIndex, EncodeLoss(state.ShieldLoss));
        }

        /// <summary>
        /// Forgets the master's Atrophy tracking, including a pending new-life mark, and strips its
        /// buffs. Only marks stats dirty; callers needing the new maxima at once call
        /// RecalculateStats themselves.
        /// </summary>
        private static void ClearAtrophyState(CharacterMaster master, CharacterBody body)
        {
            AtrophyStates.Remove(master);
            AwaitingNewLife.Remove(master);

            if (body != null)
            {
                ClearAtrophyBuffs(body);
                body.MarkAllStatsDirty();
            }
        }

        private static void ClearAtrophyBuffs(CharacterBody body)
        {
            body.SetBuffCount(ArtifactRegistry.AtrophyHealthLossBuff.buffIndex, 0);
            body.SetBuffCount(ArtifactRegistry.AtrophyShieldLossBuff.buffIndex, 0);
        }

        /// <summary>
        /// A master counts as a player only with a connected player controller and no remote
        /// operation in progress; null gives false.
        /// </summary>
        private static bool IsPlayerMaster(CharacterMaster master)
        {
            return master != null
                && master.playerCharacterMasterController != null
                && master.playerCharacterMasterController.isConnected
                && !master.GetInRemoteOp();
        }

        /// <summary>
        /// A sanitized positive float has a clear sign bit, so its bit pattern read as an int is
        /// always positive. Example: 1.0f becomes 1065353216. Zero and invalid amounts give a count
        /// of 0, meaning no loss.
        /// </summary>
        private static int EncodeLoss(float value)
        {
            value = SanitizeLoss(value);
            return value <= 0f ? 0 : BitConverter.SingleToInt32Bits(value);
        }

        /// <summary>
        /// Counts of zero or below mean no loss. Patterns that read back as NaN or infinity are
        /// also reduced to zero.
        /// </summary>
        private static float DecodeLoss(int encoded)
        {
            return encoded <= 0 ? 0f : SanitizeLoss(BitConverter.Int32BitsToSingle(encoded));
        }

        /// <summary>
        /// NaN, either infinity, zero and negatives all map to 0, so callers only ever see a finite
        /// positive amount or zero.
        /// </summary>
        private static float SanitizeLoss(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? 0f : value;
        }

        /// <summary>
        /// Builds the C# compiler's auto-property field name, angle-bracketed property name plus
        /// k__BackingField, and returns null when CharacterBody has no such field.
        /// </summary>
        private static FieldInfo FindBackingField(string propertyName)
        {
            return typeof(CharacterBody).GetField(
                $"<{propertyName}>k__BackingField",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }
    }
}
