/*
 * Defines the four soul suppressions and applies their effects to players while a
 * PantheonRunController exists. Armament only shrinks a loadout budget through
 * GetEffectiveLoadoutBudget. Vitality scales player max health through RecalculateStatsAPI.
 * Recovery scales player healing and barrier on the server through On hooks. Might is injected as
 * IL into HealthComponent.TakeDamageProcess: it rescales the final-damage local right after the
 * one-shot-protection check when the attacker traces back to a player. A flag guards Install and
 * Uninstall so each hook is added or removed only once per transition.
 */
using HG;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HurricaneDifficulty.Pantheon {
    /// <summary>
    /// Maps each suppression to its Chinese display name, English name and Chinese effect text. Any
    /// value outside the four cases, including combined flags, yields an empty string.
    /// </summary>
    internal static class SoulSuppressionCatalog {
        internal static string GetDisplayName(this SoulSuppression suppression) {
            switch (suppression) {
                case SoulSuppression.Armament: return "武装压制";
                case SoulSuppression.Might: return "威能压制";
                case SoulSuppression.Vitality: return "生机压制";
                case SoulSuppression.Recovery: return "复苏压制";
                default: return string.Empty;
            }
        }
        internal static string GetEnglishName(this SoulSuppression suppression) {
            switch (suppression) {
                case SoulSuppression.Armament: return "Armament Suppression";
                case SoulSuppression.Might: return "Might Suppression";
                case SoulSuppression.Vitality: return "Vitality Suppression";
                case SoulSuppression.Recovery: return "Recovery Suppression";
                default: return string.Empty;
            }
        }
        internal static string GetDescription(this SoulSuppression suppression) {
            switch (suppression) {
                case SoulSuppression.Armament: return "装备分配点数 × 0.67，向下取整；无法选择月球物品与装备";
                case SoulSuppression.Might: return "最终造成伤害 × 0.35";
                case SoulSuppression.Vitality: return "最大生命值 × 0.6";
                case SoulSuppression.Recovery: return "最终治疗效果与屏障获取 × 0.35";
                default: return string.Empty;
            }
        }
        /// <summary>
        /// Lists the four single suppressions in a fixed order. Elsewhere the enum is treated as
        /// bit flags, tested with &amp;.
        /// </summary>
        internal static readonly SoulSuppression[] Values = { SoulSuppression.Armament, SoulSuppression.Might, SoulSuppression.Vitality, SoulSuppression.Recovery };
    }

    internal static class PantheonSuppressionRules {
        internal const float ArmamentMultiplier = 0.67f;
        const float MightMultiplier = 0.35f, VitalityMultiplier = 0.6f, RecoveryMultiplier = 0.35f;
        static bool installed;
        internal static void Install() {
            if (installed) return;
            installed = true;
            IL.RoR2.HealthComponent.TakeDamageProcess += PatchFinalDamage;
            On.RoR2.HealthComponent.Heal += HealthComponentHeal;
            On.RoR2.HealthComponent.AddBarrier += HealthComponentAddBarrier;
            RecalculateStatsAPI.GetStatCoefficients += ApplyVitalitySuppression;
        }
        internal static void Uninstall() {
            if (!installed) return;
            installed = false;
            RecalculateStatsAPI.GetStatCoefficients -= ApplyVitalitySuppression;
            On.RoR2.HealthComponent.AddBarrier -= HealthComponentAddBarrier;
            On.RoR2.HealthComponent.Heal -= HealthComponentHeal;
            IL.RoR2.HealthComponent.TakeDamageProcess -= PatchFinalDamage;
        }
        /// <summary>
        /// Example: a base budget of 10 with Armament set gives FloorToInt(6.7) = 6, and a base of
        /// 1 gives 0. Without the Armament bit the base is returned unchanged.
        /// </summary>
        internal static int GetEffectiveLoadoutBudget(int baseBudget, SoulSuppression suppressions) {
            return (suppressions & SoulSuppression.Armament) == 0
                ? baseBudget
                : Mathf.FloorToInt(baseBudget * ArmamentMultiplier);
        }
        static bool IsEnabled(SoulSuppression suppression) {
            // Returns false when no run controller exists, so every suppression is off outside a
            // Pantheon run.
            var controller = PantheonRunController.Instance; return controller && (controller.Suppressions & suppression) != 0;
        }
        /// <summary>
        /// A body counts as a player only when its master has a PlayerCharacterMasterController.
        /// Minions and allies do not count.
        /// </summary>
        static bool IsPlayerBody(HealthComponent healthComponent) {
            var body = healthComponent ? healthComponent.body : null;
            var master = body ? body.master : null;
            return master && master.playerCharacterMasterController;
        }
        /// <summary>
        /// Multiplies into healthTotalMult, so it combines with other stat hooks. Example: 500 max
        /// health becomes 300.
        /// </summary>
        static void ApplyVitalitySuppression(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) {
            if (body && body.master && body.master.playerCharacterMasterController && IsEnabled(SoulSuppression.Vitality))
                args.healthTotalMult *= VitalityMultiplier;
        }
        static float HealthComponentHeal(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self, float amount, RoR2.ProcChainMask procChainMask, bool nonRegen) {
            // The decision is made before calling orig, and the original heal always runs in full
            // first.
            var reduce = NetworkServer.active && IsEnabled(SoulSuppression.Recovery) && IsPlayerBody(self);
            // Health is sampled before the original heal so that the scale applies to what was
            // actually restored after capping, not to the requested amount.
            var before = self.health; var raw = orig(self, amount, procChainMask, nonRegen);
            if (!reduce) return raw;
            // When health did not rise, for example at full health, the original result passes
            // through untouched.
            var delta = Mathf.Max(0f, self.health - before); if (delta <= 0f) return raw;
            // Example: at 100 health a heal that reaches 150 gives delta 50 and final 17.5, so
            // health is written back as 117.5 and 17.5 is returned. The Networkhealth setter keeps
            // the value synchronized.
            var final = delta * RecoveryMultiplier; self.Networkhealth = before + final; return final;
        }
        static void HealthComponentAddBarrier(On.RoR2.HealthComponent.orig_AddBarrier orig, HealthComponent self, float amount) {
            // The barrier is scaled before the original runs, so 40 barrier becomes 14.
            if (NetworkServer.active && IsEnabled(SoulSuppression.Recovery) && IsPlayerBody(self)) amount *= RecoveryMultiplier;
            orig(self, amount);
        }

        /// <summary>
        /// Finds the first field operand named damageInfo of type DamageInfo and the last call to
        /// get_hasOneShotProtection, since later matches overwrite earlier ones. It then takes the
        /// final-damage local from the first Mathf.Min after that call. If any piece is missing, it
        /// logs an error and leaves the method unpatched.
        /// </summary>
        static void PatchFinalDamage(ILContext il) {
            FieldReference damageInfoField = null; Instruction oneShotProtectionCall = null;
            foreach (var instruction in il.Body.Instructions) {
                if (damageInfoField == null && instruction.Operand is FieldReference field && field.Name == "damageInfo" && field.FieldType.FullName == typeof(DamageInfo).FullName)
                    damageInfoField = field;
                if (Calls(instruction, typeof(CharacterBody), "get_hasOneShotProtection")) oneShotProtectionCall = instruction;
            }
            var finalDamage = oneShotProtectionCall == null ? null : FindFinalDamageLocal(il, oneShotProtectionCall);
            if (damageInfoField == null || oneShotProtectionCall == null || finalDamage == null) {
                PantheonModule.Log.LogError("Soul Suppression could not locate final damage before one-shot protection; Might Suppression was not installed.");
                return;
            }
            // The boolean return value is already on the stack when patching occurs. Store
            // it before adding an instruction sequence that writes to the stack.
            var hasOneShotProtection = new VariableDefinition(il.Method.Module.ImportReference(typeof(bool)));
            // InitLocals makes the new local start at its default value.
            il.Body.Variables.Add(hasOneShotProtection); il.Body.InitLocals = true;

            var cursor = new ILCursor(il);
            // The cursor lands just after the property call, where its bool result is on top of
            // the stack.
            if (!cursor.TryGotoNext(MoveType.After, instruction => instruction == oneShotProtectionCall)) return;

            cursor.Emit(OpCodes.Stloc, hasOneShotProtection);
            // The emitted sequence reads damageInfoField from local 0 and passes the
            // HealthComponent instance (argument 0) as the victim.
            cursor.Emit(OpCodes.Ldloc_0);
            cursor.Emit(OpCodes.Ldfld, damageInfoField);
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Emit(OpCodes.Ldloc, finalDamage);
            // The delegate receives damageInfo, the victim and the current final damage. Its
            // result is stored back into the same local.
            cursor.EmitDelegate<System.Func<DamageInfo, HealthComponent, float, float>>(ApplyMightSuppression);
            cursor.Emit(OpCodes.Stloc, finalDamage);
            // Reloading the saved bool restores the stack to what the following original
            // instructions expect.
            cursor.Emit(OpCodes.Ldloc, hasOneShotProtection);
            PantheonModule.Log.LogDebug("Soul Suppression installed the final damage multiplier.");
        }
        static float ApplyMightSuppression(DamageInfo damageInfo, HealthComponent victim, float finalDamage) {
            // Example: 100 final damage from a player-owned source becomes 35. It is applied on
            // the server only.
            return NetworkServer.active && IsEnabled(SoulSuppression.Might) && IsPlayerOwnedDamageSource(damageInfo.attacker)
                ? finalDamage * MightMultiplier
                : finalDamage;
        }
        /// <summary>
        /// An attacker counts as player-owned if it is on the Player team, or if walking owner
        /// links reaches a master with a PlayerCharacterMasterController.
        /// </summary>
        static bool IsPlayerOwnedDamageSource(GameObject attacker) {
            if (!attacker) return false;
            if (TeamComponent.GetObjectTeam(attacker) == TeamIndex.Player) return true;
            // Falls back to a parent CharacterBody, and then to a CharacterMaster on the attacker
            // itself when no body is found.
            var body = attacker.GetComponent<CharacterBody>() ?? attacker.GetComponentInParent<CharacterBody>();
            var master = body ? body.master : attacker.GetComponent<CharacterMaster>();
            // The walk is capped at 8 hops. It stops at a master with no owner or one that owns
            // itself, so ownership cycles cannot loop forever.
            for (int iterations = 0; iterations < 8 && master; iterations++) {
                if (master.playerCharacterMasterController) return true;
                // A resonator echo ghost's OwnerMaster takes precedence over ordinary minion
                // ownership.
                var owner = master.GetComponent<ResonatorEchoGhostController>()?.OwnerMaster;
                if (!owner) owner = master.minionOwnership?.ownerMaster;
                if (!owner || owner == master) break;
                master = owner;
            }
            return false;
        }

        /// <summary>
        /// Scans at most 48 instructions after the call. It returns null when no Mathf.Min appears
        /// or when the first Min is not followed directly by a store to a local.
        /// </summary>
        static VariableDefinition FindFinalDamageLocal(ILContext il, Instruction oneShotProtectionCall) {
            var instruction = oneShotProtectionCall.Next;
            for (int i = 0; instruction != null && i < 48; i++, instruction = instruction.Next) {
                if (!Calls(instruction, typeof(Mathf), "Min")) continue;
                return GetStoredLocal(instruction.Next, il.Body);
            }
            return null;
        }
        /// <summary>
        /// Resolves both the short and long stloc forms to their VariableDefinition. Any other
        /// opcode yields null.
        /// </summary>
        static VariableDefinition GetStoredLocal(Instruction instruction, MethodBody body) {
            if (instruction == null) return null;
            switch (instruction.OpCode.Code) {
                case Code.Stloc_0: return body.Variables[0];
                case Code.Stloc_1: return body.Variables[1];
                case Code.Stloc_2: return body.Variables[2];
                case Code.Stloc_3: return body.Variables[3];
                case Code.Stloc: case Code.Stloc_S: return instruction.Operand as VariableDefinition;
                default: return null;
            }
        }
        static bool Calls(Instruction instruction, System.Type declaringType, string methodName) {
            // Matches by declaring type full name and method name only, so every overload matches.
            return instruction?.Operand is MethodReference method && method.DeclaringType.FullName == declaringType.FullName && method.Name == methodName;
        }
    }
}
