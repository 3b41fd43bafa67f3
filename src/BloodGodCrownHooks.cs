/*
 * Keeps a body that holds the Blood Sacrifice buff alive. The alive getter reports such a body as
 * alive, and every health write in TakeDamageProcess first gives BloodGodCrownState a chance to
 * activate. Projected negative regeneration is masked so it cannot kill. Suicide is swallowed
 * while protected, and Die tells the state to forget the body. Install and Uninstall must be
 * called as a pair; all hooks are created together and removed together.
 */
using System;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal static class BloodGodCrownHooks
    {
        private static Hook aliveHook;
        /// <summary>
        /// This counts the health writes patched in TakeDamageProcess, for Audit.
        /// </summary>
        internal static int HealthWrites;
        internal static void Install()
        {
            aliveHook = new Hook(typeof(HealthComponent).GetProperty(nameof(HealthComponent.alive)).GetMethod, (Func<Func<HealthComponent, bool>, HealthComponent, bool>)Alive);
            IL.RoR2.HealthComponent.TakeDamageProcess += Damage;
            IL.RoR2.HealthComponent.ServerFixedUpdate += NegativeRegen;
            On.RoR2.HealthComponent.Suicide += Suicide;
            On.RoR2.HealthComponent.Die += Die;
        }
        /// <summary>
        /// A protected body counts as alive even when the game's own check says otherwise.
        /// </summary>
        private static bool Alive(Func<HealthComponent, bool> orig, HealthComponent self) => orig(self) || BloodGodCrownModule.IsProtected(self);
        private static void Damage(ILContext il)
        {
            var cursor = new ILCursor(il);
            HealthWrites = 0;
            // The new health value is already on the stack before each setter call. The instance
            // and DamageInfo are pushed after it, and the delegate returns the value unchanged.
            while (cursor.TryGotoNext(MoveType.Before, i => i.MatchCallOrCallvirt<HealthComponent>("set_Networkhealth")))
            {
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.Emit(OpCodes.Ldarg_1);
                cursor.EmitDelegate<Func<float, HealthComponent, DamageInfo, float>>(BeforeHealthWrite);
                // This steps past the setter so the search continues after the call just patched.
                cursor.Index++;
                HealthWrites++;
            }
            // Fewer than two patched writes means the damage and execute paths were not both
            // found, so this throws.
            if (HealthWrites < 2) throw new InvalidOperationException("Blood God Crown: missing damage/execute health assignments.");
        }
        private static float BeforeHealthWrite(float value, HealthComponent health, DamageInfo info)
        {
            if (!NetworkServer.active || !health.body || !health.body.inventory || info.rejected) return value;
            var state = BloodGodCrownModule.State(health.body.inventory);
            if (state == null) return value;
            // Activation sees the value about to be written. A hit that would drop health below
            // the threshold can therefore start the sacrifice before the write lands.
            state.TryActivate(health, value);
            // Only health-lowering hits on a protected body overwrite the recorded attacker,
            // inflictor and damage type.
            if (value < health.health && BloodGodCrownModule.IsProtected(health))
            {
                state.LastAttacker = info.attacker;
                state.LastInflictor = info.inflictor;
                state.LastDamageType = info.damageType;
            }
            return value;
        }
        private static void NegativeRegen(ILContext il)
        {
            var cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After, i => i.MatchLdfld<HealthComponent>("health"), i => i.MatchLdloc(out var index), i => i.OpCode == OpCodes.Add)) throw new InvalidOperationException("Blood God Crown: missing negative regeneration health check.");
            // The instruction after the addition must load 0, confirming the projected value is
            // then compared with zero.
            if (!cursor.Next.MatchLdcR4(0f)) throw new InvalidOperationException("Blood God Crown: unexpected negative regeneration comparison.");
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Func<float, HealthComponent, float>>((projected, health) =>
            {
                if (health.body && health.body.inventory) BloodGodCrownModule.State(health.body.inventory)?.TryActivate(health, projected);
                // While protected, the projected health is replaced by 1, so the zero comparison
                // never sees death. For example, health 3 with -5 regen projects -2, but the check
                // receives 1.
                return BloodGodCrownModule.IsProtected(health) ? 1f : projected;
            });
        }
        private static void Suicide(On.RoR2.HealthComponent.orig_Suicide orig, HealthComponent self, GameObject killerOverride, GameObject inflictorOverride, DamageTypeCombo damageType)
        {
            // God-mode bodies, clients and bodies without an inventory fall straight through to
            // the original Suicide.
            if (NetworkServer.active && self.body && self.body.inventory && !self.godMode)
            {
                var state = BloodGodCrownModule.State(self.body.inventory);
                // A state that is already ending lets the suicide proceed.
                if (state != null && !state.Ending)
                {
                    var activated = state.TryActivate(self, 0f);
                    if (BloodGodCrownModule.IsProtected(self))
                    {
                        state.LastAttacker = killerOverride;
                        state.LastInflictor = inflictorOverride;
                        state.LastDamageType = damageType;
                        // Health is zeroed only when this call started the sacrifice; the original
                        // Suicide is skipped while the body stays protected.
                        if (activated) self.Networkhealth = 0f;
                        return;
                    }
                }
            }
            orig(self, killerOverride, inflictorOverride, damageType);
        }
        private static void Die(On.RoR2.HealthComponent.orig_Die orig, HealthComponent self, bool noCorpse)
        {
            // The state forgets the body before the original Die runs.
            if (NetworkServer.active && self.body && self.body.inventory) BloodGodCrownModule.State(self.body.inventory)?.ForgetBody(self);
            orig(self, noCorpse);
        }
        internal static void Uninstall()
        {
            IL.RoR2.HealthComponent.TakeDamageProcess -= Damage;
            IL.RoR2.HealthComponent.ServerFixedUpdate -= NegativeRegen;
            On.RoR2.HealthComponent.Suicide -= Suicide;
            On.RoR2.HealthComponent.Die -= Die;
            aliveHook?.Dispose();
            aliveHook = null;
        }
    }
}
