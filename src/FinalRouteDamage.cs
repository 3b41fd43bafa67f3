/*
 * Changes the damage that HealthComponent.TakeDamageProcess is about to apply, using an IL hook
 * that Install attaches and Uninstall removes, and the Installed flag records which of the two ran
 * last. Patch inserts a call to Apply just before a local-to-local copy of the damage value. Apply
 * first multiplies the damage by the target's incoming multiplier and by a penalty built from the
 * attacker and its chain of minion owners. It then passes the result to RhythmicRemnantModule.Cap.
 */
using System;
using MonoMod.Cil;
using HurricaneDifficulty.Pantheon;
using RoR2;
using R2API;
using UnityEngine;

namespace HurricaneDifficulty {
    internal static class FinalRouteDamage {
        internal static bool Installed { get; private set; }

        internal static void Install() {
            IL.RoR2.HealthComponent.TakeDamageProcess += Patch;
            Installed = true;
        }

        internal static void Uninstall() {
            IL.RoR2.HealthComponent.TakeDamageProcess -= Patch;
            Installed = false;
        }

        private static void Patch(ILContext il) {
            ILCursor f = new ILCursor(il);
            // The first store to isShieldRegenForced is the anchor, and the damage copy is
            // searched for only before it.
            if (!f.TryGotoNext(i => i.MatchStfld<HealthComponent>("isShieldRegenForced")))
                throw new InvalidOperationException("Final route damage: missing final damage commit anchor.");
            int commit = f.Index;
            // Walks backwards at most 24 instructions, so the copy nearest the anchor wins. A
            // matching pair is an ldloc directly followed by an stloc into a different local.
            for (int i = commit - 1; i >= Math.Max(0, commit - 24); i--) {
                var copy = il.Body.Instructions[i];
                if (copy.MatchLdloc(out int source) && copy.Next.MatchStloc(out int target) && source != target) {
                    f.Goto(copy);
                    // Moving after labels makes branches that target the copy run the inserted
                    // code too.
                    f.MoveAfterLabels();
                    // Loads the source local, the DamageInfo argument and the HealthComponent,
                    // calls Apply, and writes the result back into the same source local. The copy
                    // that follows then carries the changed value.
                    f.Emit(Mono.Cecil.Cil.OpCodes.Ldloc, il.Body.Variables[source]);
                    f.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_1);
                    f.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
                    f.EmitDelegate<Func<float, DamageInfo, HealthComponent, float>>(Apply);
                    f.Emit(Mono.Cecil.Cil.OpCodes.Stloc, il.Body.Variables[source]);
                    PantheonModule.Log.LogInfo("Final route damage hook installed after damage modifiers, before barrier/shield/health distribution.");
                    return;
                }
            }
            throw new InvalidOperationException("Final route damage: missing damage-local copy.");
        }

        private static float Apply(float damage, DamageInfo info, HealthComponent target) {
            return RhythmicRemnantModule.Cap(ApplyRouteModifiers(damage, info, target), info, target);
        }

        private static float ApplyRouteModifiers(float damage, DamageInfo info, HealthComponent target) {
            // Zero or negative damage, and the second half of delayed damage, are returned without
            // any multiplier.
            if (damage <= 0f || info.delayedDamageSecondHalf)
                return damage;
            damage *= KingUnboundedModule.IncomingDamageMultiplier(target.body);
            // Without an attacker, only the target-side multiplier applies.
            if (!info.attacker)
                return damage;
            CharacterBody attacker = info.attacker.GetComponent<CharacterBody>();
            if (!attacker || IsExemptBody(attacker))
                return damage;
            var penalty = new RouteDamagePenalty(UnboundedCovenantModule.Multiplier(attacker), HasConcord(attacker.inventory));
            CharacterMaster owner = attacker.master;
            // Climbs minionOwnership from the attacker's master and adds each owner's multiplier
            // and concord state. For a turret owned by a drone owned by a player, depth 0 reaches
            // the drone's master and depth 1 the player. At depth 2 there is no owner, so the loop
            // breaks. The limit of 8 stops a looping chain.
            for (int depth = 0; owner && depth < 8; depth++) {
                owner = owner.minionOwnership ? owner.minionOwnership.ownerMaster : null;
                if (!owner)
                    break;
                penalty.IncludeOwner(UnboundedCovenantModule.Multiplier(attacker, owner.inventory), HasConcord(owner.inventory));
            }
            return damage * penalty.Multiplier;
        }

        internal static bool IsExemptBody(CharacterBody body) {
            // FindBodyIndex gives -1 for an unknown name. The -1 guard keeps a body whose index is
            // also -1 from matching a failed lookup.
            return body && (int)body.bodyIndex != -1 &&
                   (body.bodyIndex == BodyCatalog.FindBodyIndex("BrotherHurtBody") ||
                    body.bodyIndex == BodyCatalog.FindBodyIndex("KingUnboundedFinalBody"));
        }

        private static bool HasConcord(Inventory inventory) {
            return inventory && inventory.GetItemCountEffective(ConcordSeedModule.ItemDef) > 0;
        }
    }
}
