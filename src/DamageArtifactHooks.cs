/*
 * Hooks HealthComponent.TakeDamageProcess twice: an IL patch rewrites the one-shot-protection
 * check and taps every final health and shield assignment, and an On hook wraps each server-side
 * call in a DamageScope pushed onto a per-thread stack. The injected capture delegates write into
 * whichever scope is on top, so nested damage calls are measured separately. After the original
 * returns, the scope decides whether to finish a Radiance kill, reset Atrophy after a revival, or
 * hand the measured health and shield loss to PlayerArtifactHooks. DirectorArtifactHooks
 * separately lets Apex ignore stage-count gating on character spawn cards.
 */
using BepInEx.Logging;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Items;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class DamageArtifactHooks
    {
        private static ManualLogSource log;
        /// <summary>
        /// Atrophy loss is recorded only when this is true, so a partially patched body never feeds
        /// incomplete totals.
        /// </summary>
        private static bool damageCapturePatchSucceeded;
        private static bool atrophyOneShotProtectionPatchSucceeded;

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            // The On hook wraps the IL-edited body, so the injected captures always run while a
            // scope is pushed.
            IL.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess_IL;
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
        }

        internal static void Uninstall()
        {
            IL.RoR2.HealthComponent.TakeDamageProcess -= HealthComponent_TakeDamageProcess_IL;
            On.RoR2.HealthComponent.TakeDamageProcess -= HealthComponent_TakeDamageProcess;
            // Clears only the calling thread's stack, because the field is thread-static.
            damageScopes?.Clear();
        }

        private static void HealthComponent_TakeDamageProcess_IL(ILContext il)
        {
            atrophyOneShotProtectionPatchSucceeded = InjectAtrophyOneShotProtectionGate(il) == 1;
            int health = InjectAssignmentCapture(il, "set_Networkhealth", CaptureHealthAssignment);
            int shield = InjectAssignmentCapture(il, "set_Networkshield", CaptureShieldAssignment);
            // The counts must match exactly, so a body with more or fewer assignments disables
            // loss recording instead of under- or over-counting.
            damageCapturePatchSucceeded = health == 4 && shield == 3;
            if (!atrophyOneShotProtectionPatchSucceeded)
            {
                log.LogError("Atrophy: failed to locate the one-shot-protection gate. Exact lethal damage may still be clamped by vanilla OSP.");
            }
            if (!damageCapturePatchSucceeded)
            {
                log.LogError($"Atrophy: failed to patch final health/shield assignments (health={health}, shield={shield}). Atrophy damage replacement is disabled to avoid incorrect post-mitigation values.");
            }
            else
            {
                log.LogDebug($"Atrophy patched {health} health and {shield} shield assignments.");
            }
        }

        private static int InjectAtrophyOneShotProtectionGate(ILContext il)
        {
            // All calls are collected first so the patch can refuse to act when the getter appears
            // more than once and the site is ambiguous.
            List<Instruction> calls = new List<Instruction>();
            foreach (Instruction calledInstruction in il.Body.Instructions)
            {
                if (calledInstruction.MatchCallOrCallvirt<CharacterBody>("get_hasOneShotProtection"))
                {
                    calls.Add(calledInstruction);
                }
            }

            if (calls.Count != 1)
            {
                return 0;
            }

            VariableDefinition finalDamage = FindFinalDamageLocal(il, calls[0]);
            if (finalDamage == null)
            {
                return 0;
            }

            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction == calls[0]))
            {
                return 0;
            }
            // The getter's bool is already on the stack; pushing this HealthComponent and the
            // damage local matches the delegate's (bool, HealthComponent, float) parameters, and
            // its result replaces the original flag.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Emit(OpCodes.Ldloc, finalDamage);
            cursor.EmitDelegate<Func<bool, HealthComponent, float, bool>>(AllowOneShotProtectionForAtrophy);
            return 1;
        }

        /// <summary>
        /// Removes one-shot protection only when every Atrophy condition holds and damage exceeds
        /// the barrier; otherwise the vanilla flag passes through. With 50 barrier, 40 damage keeps
        /// protection and 60 damage removes it.
        /// </summary>
        private static bool AllowOneShotProtectionForAtrophy(bool hasOneShotProtection, HealthComponent healthComponent, float finalDamage)
        {
            if (!hasOneShotProtection
                || !PlayerArtifactHooks.AtrophyStatsPatchSucceeded
                || !ArtifactRegistry.IsEnabled(ArtifactRegistry.Atrophy)
                || !PlayerArtifactHooks.IsAtrophyEligiblePlayer(healthComponent)
                || finalDamage <= Mathf.Max(0f, healthComponent.barrier))
            {
                return hasOneShotProtection;
            }

            return false;
        }

        /// <summary>
        /// Takes the local that stores the first Mathf.Min result within 48 instructions of the
        /// getter; returns null if none is found or no local store follows it.
        /// </summary>
        private static VariableDefinition FindFinalDamageLocal(ILContext il, Instruction oneShotProtectionCall)
        {
            Instruction cursor = oneShotProtectionCall.Next;
            for (int i = 0; cursor != null && i < 48; i++, cursor = cursor.Next)
            {
                if (!cursor.MatchCall(typeof(Mathf), "Min"))
                {
                    continue;
                }

                return GetStoredLocal(cursor.Next, il.Body);
            }

            return null;
        }

        private static VariableDefinition GetStoredLocal(Instruction instruction, MethodBody body)
        {
            if (instruction == null)
            {
                return null;
            }

            switch (instruction.OpCode.Code)
            {
                case Code.Stloc_0: return body.Variables[0];
                case Code.Stloc_1: return body.Variables[1];
                case Code.Stloc_2: return body.Variables[2];
                case Code.Stloc_3: return body.Variables[3];
                case Code.Stloc_S:
                case Code.Stloc:
                    return instruction.Operand as VariableDefinition;
                default:
                    return null;
            }
        }

        private static int InjectAssignmentCapture(ILContext il, string setterName, Action<float> capture)
        {
            ILCursor cursor = new ILCursor(il);
            int count = 0;
            while (cursor.TryGotoNext(MoveType.Before,
                instruction => instruction.MatchCallOrCallvirt<HealthComponent>(setterName)))
            {
                // The stack holds the target and the new value; Dup copies the value so the
                // delegate consumes the copy and the setter still gets the original.
                cursor.Emit(OpCodes.Dup);
                cursor.EmitDelegate(capture);
                count++;
                // Steps past the matched setter so the next search cannot match it again.
                cursor.Index++;
            }
            return count;
        }

        private static void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            // On clients no scope is pushed, so the injected captures find none and do nothing.
            if (!NetworkServer.active)
            {
                orig(self, damageInfo);
                return;
            }

            DamageScope scope = new DamageScope(self, damageInfo);
            damageScopes ??= new Stack<DamageScope>();
            damageScopes.Push(scope);
            try
            {
                orig(self, damageInfo);
            }
            finally
            {
                // Popping in finally keeps the stack balanced if the original throws; the
                // exception then propagates and nothing below runs.
                damageScopes.Pop();
            }

            // Health hit zero yet the victim is alive, so something restored it within this call.
            // This scope is already popped, so NotifyRevival marks only outer scopes for the same
            // victim.
            if (scope.SawLethalHealthAssignment
                && self.alive
                && !BloodGodCrownModule.IsProtected(self))
            {
                scope.RevivedDuringDamage = true;
                NotifyRevival(self);
            }

            // A Radiance hit kills any survivor and skips all Atrophy handling.
            if (scope.RadianceHit)
            {
                if (self.alive)
                {
                    self.Suicide(damageInfo.attacker, damageInfo.inflictor, DamageType.VoidDeath | DamageType.BypassBlock);
                }
                return;
            }

            if (scope.RevivedDuringDamage && self.alive)
            {
                PlayerArtifactHooks.ResetAtrophyAfterInlineRevival(self);
                return;
            }

            if (damageCapturePatchSucceeded && self.alive)
            {
                PlayerArtifactHooks.RecordAtrophyDamage(self, scope.HealthLoss, scope.ShieldLoss, damageInfo);
            }
        }

        /// <summary>
        /// Marks every scope on this thread whose victim matches, so enclosing damage calls for the
        /// same body also skip Atrophy recording.
        /// </summary>
        internal static void NotifyRevival(HealthComponent healthComponent)
        {
            Stack<DamageScope> stack = damageScopes;
            if (stack == null) return;
            foreach (DamageScope scope in stack)
                if (scope.Victim == healthComponent) scope.RevivedDuringDamage = true;
        }

        private static void CaptureHealthAssignment(float newHealth)
        {
            DamageScope scope = GetCurrentScope();
            if (scope == null || scope.Victim is null)
            {
                return;
            }

            // Victim.health is still the old value because the capture runs before the setter.
            // Loss is clamped to the old health: old 100 with new 30 adds 70, new -20 adds 100,
            // and a heal adds nothing.
            float oldHealth = Mathf.Max(0f, scope.Victim.health);
            float assignedHealth = Mathf.Max(0f, newHealth);
            // A later assignment that lifts zero health back above zero in the same scope counts
            // as a revival.
            if (oldHealth > 0f && assignedHealth <= 0f)
            {
                scope.SawLethalHealthAssignment = true;
            }
            else if (scope.SawLethalHealthAssignment && oldHealth <= 0f && assignedHealth > 0f)
            {
                scope.RevivedDuringDamage = true;
            }
            scope.HealthLoss += Mathf.Clamp(oldHealth - assignedHealth, 0f, oldHealth);
        }

        private static void CaptureShieldAssignment(float newShield)
        {
            DamageScope scope = GetCurrentScope();
            if (scope == null || scope.Victim is null)
            {
                return;
            }

            float oldShield = Mathf.Max(0f, scope.Victim.shield);
            float assignedShield = Mathf.Max(0f, newShield);
            scope.ShieldLoss += Mathf.Clamp(oldShield - assignedShield, 0f, oldShield);
        }

        private static DamageScope GetCurrentScope()
        {
            Stack<DamageScope> stack = damageScopes;
            return stack != null && stack.Count > 0 ? stack.Peek() : null;
        }

        /// <summary>
        /// Evaluated once, when the scope is created before the original runs, so the victim must
        /// be alive at the start of the hit.
        /// </summary>
        private static bool IsRadianceHit(HealthComponent victim, DamageInfo damageInfo)
        {
            if (!ArtifactRegistry.IsEnabled(ArtifactRegistry.Radiance)
                || victim is null
                || !victim.alive
                || victim.body is null
                || !victim.body.isPlayerControlled
                || damageInfo == null)
            {
                return false;
            }

            // The inflictor is used only when there is no attacker, and self-inflicted damage
            // never counts.
            GameObject responsible = damageInfo.attacker ? damageInfo.attacker : damageInfo.inflictor;
            if (!responsible || responsible == victim.gameObject)
            {
                return false;
            }

            if (RadianceDamageRules.IsVoidFog(damageInfo.damageColorIndex == DamageColorIndex.Void,
                    damageInfo.damageType.damageSource == DamageSource.Hazard,
                    (damageInfo.damageType.damageTypeExtended & (DamageTypeExtended)(1 << 14)) != 0))
            {
                return false;
            }

            Pantheon.PantheonRunController controller = Pantheon.PantheonRunController.Instance;
            if (controller && controller.ShouldIgnoreRadianceDuringVoidTraversal(damageInfo))
            {
                return false;
            }

            if (!(victim.body.master is null) && victim.body.master.GetInRemoteOp())
            {
                return false;
            }

            TeamIndex responsibleTeam = TeamComponent.GetObjectTeam(responsible);
            return FriendlyFireManager.ShouldDirectHitProceed(victim, responsibleTeam);
        }

        /// <summary>
        /// The victim and Radiance decision are fixed at construction, while the flags and loss
        /// totals are filled in by the captures and the post-call checks.
        /// </summary>
        private sealed class DamageScope
        {
            internal readonly HealthComponent Victim;
            internal readonly bool RadianceHit;
            internal bool RevivedDuringDamage;
            internal bool SawLethalHealthAssignment;
            internal float HealthLoss;
            internal float ShieldLoss;

            internal DamageScope(HealthComponent victim, DamageInfo damageInfo)
            {
                Victim = victim;
                RadianceHit = IsRadianceHit(victim, damageInfo);
            }
        }

        /// <summary>
        /// Per-thread stack so captures always target the innermost damage call on the current
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static Stack<DamageScope> damageScopes;
    }

    internal static class DirectorArtifactHooks
    {
        internal static void Install(ManualLogSource logger)
        {
            On.RoR2.DirectorCard.IsAvailable += DirectorCard_IsAvailable;
        }

        internal static void Uninstall()
        {
            On.RoR2.DirectorCard.IsAvailable -= DirectorCard_IsAvailable;
        }

        /// <summary>
        /// For Apex, still-locked character cards are evaluated with a minimum of zero, so every
        /// other rule in the original still applies; a card needing 3 clears on a run with 1 is
        /// checked with 0. The finally restores the shared card's value.
        /// </summary>
        private static bool DirectorCard_IsAvailable(On.RoR2.DirectorCard.orig_IsAvailable orig, DirectorCard self)
        {
            Run run = Run.instance;
            if (!(run is null)
                && ArtifactRegistry.IsEnabled(ArtifactRegistry.Apex)
                && self.minimumStageCompletions > run.stageClearCount
                && self.GetSpawnCard() is CharacterSpawnCard)
            {
                int originalMinimum = self.minimumStageCompletions;
                self.minimumStageCompletions = 0;
                try
                {
                    return orig(self);
                }
                finally
                {
                    self.minimumStageCompletions = originalMinimum;
                }
            }

            return orig(self);
        }
    }
}
