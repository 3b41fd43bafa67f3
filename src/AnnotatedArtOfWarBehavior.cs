/*
 * Keeps a per-body charge for Annotated Art of War on the server. FixedUpdate ticks the charge by
 * stack count, damage reports feed it, and TryConsume spends it on a qualifying hit. After each
 * change, SyncBuff mirrors the charge's Ready state onto a ready buff whose count is 0 or 1, so it
 * is visible outside the server. The charge is cleared when the body's health component is missing
 * or dead, when ConcordSeedModule reports it off for the current run, or when the behaviour is
 * disabled.
 */
using System;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.ConVar;
using RoR2.Items;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;
using static MonoMod.Cil.ILPatternMatchingExt;

namespace HurricaneDifficulty
{
    // Server-side charge for Annotated Art of War. Consuming the charge
    // requires either a special proc flag, or the sure-proc buff together
    // with a primary, secondary, utility or special skill hit.
    internal sealed class AnnotatedArtOfWarBehavior : CharacterBody.ItemBehavior
    {
        /// <summary>
        /// Owned by this behaviour alone; all timing and readiness state lives inside it, and the
        /// buff is only derived from it.
        /// </summary>
        private readonly AnnotatedArtOfWarCharge charge = new AnnotatedArtOfWarCharge();

        private void FixedUpdate()
        {
            // Clients never tick or clear the charge; they only see the synced buff.
            if (!NetworkServer.active || !body)
            {
                return;
            }
            if (!body.healthComponent || !body.healthComponent.alive ||
                !ConcordSeedModule.IsEnabledForCurrentRun())
            {
                Clear();
                return;
            }
            // Time and stack count are both passed each physics step, so stack changes take effect
            // on the next tick.
            charge.Tick(Time.fixedDeltaTime, stack);
            SyncBuff();
        }

        internal void DamageDealt(DamageReport report)
        {
            // Only damage this body dealt counts toward the charge, and rejected hits (for
            // example, blocked ones) are ignored.
            if (report.attackerBody == body && !report.damageInfo.rejected)
            {
                charge.DamageDealt(report.damageDealt, report.damageInfo.procCoefficient);
            }
        }

        internal bool TryConsume(DamageInfo info)
        {
            // The item must be present both by this behaviour's stack and by the module's count,
            // and the hit must come from this body and not be rejected.
            if (!body || info.attacker != body.gameObject || stack <= 0 ||
                AnnotatedArtOfWarModule.Count(body) <= 0 || info.rejected)
            {
                return false;
            }
            var flagged = info.procChainMask.HasProc(ProcType.BorboMajorProc) ||
                (body.HasBuff(RoR2.DLC3Content.Buffs.SureProc) &&
                 (info.damageType.damageSource &
                 (DamageSource.Primary | DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0);
            // Consume decides from damage, proc coefficient and the flag; on false nothing
            // changes, so the buff needs no resync.
            if (!charge.Consume(info.damage, info.procCoefficient, flagged))
            {
                return false;
            }
            SyncBuff();
            return true;
        }

        internal void Clear()
        {
            charge.Clear();
            SyncBuff();
        }

        private void OnDisable()
        {
            if (NetworkServer.active)
            {
                Clear();
            }
        }

        private void SyncBuff()
        {
            if (!body || !AnnotatedArtOfWarModule.ReadyBuff)
            {
                return;
            }
            // The buff count is strictly 0 or 1, and it is written only when it differs from the
            // current count.
            var expected = charge.Ready ? 1 : 0;
            if (body.GetBuffCount(AnnotatedArtOfWarModule.ReadyBuff) != expected)
            {
                body.SetBuffCount(AnnotatedArtOfWarModule.ReadyBuff.buffIndex, expected);
            }
        }
    }
}
