/*
 * Sits on a ghost's CharacterMaster, recording its owner, damage and health multipliers and a
 * soulbind flag, and manages its HealthDecay item on the server. PauseNaturalDecay strips the
 * HealthDecay stacks, remembers their count and starts a timer. FixedUpdate counts that timer down
 * and gives the stored stacks back when it runs out. StopNaturalDecayPermanently strips the item
 * and sets a flag, so later pauses and restores do nothing.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class ResonatorEchoGhostController : MonoBehaviour
    {
        internal CharacterMaster OwnerMaster { get; private set; }
        internal float BaseDamageMultiplier { get; private set; } = 1f;
        internal float BaseHealthMultiplier { get; private set; } = 1f;
        internal bool IsEchoSoulbindGhost { get; private set; }

        private CharacterMaster ghostMaster;
        private float decayPauseTimer;
        private int suspendedHealthDecayStacks;
        private bool naturalDecayDisabled;

        private void Awake() => ghostMaster = GetComponent<CharacterMaster>();

        internal void Initialize(CharacterMaster ownerMaster, float baseDamageMultiplier = 1f,
            float baseHealthMultiplier = 1f, bool isEchoSoulbindGhost = false)
        {
            OwnerMaster = ownerMaster;
            // Negative multipliers are clamped to 0.
            BaseDamageMultiplier = Mathf.Max(0f, baseDamageMultiplier);
            BaseHealthMultiplier = Mathf.Max(0f, baseHealthMultiplier);
            // The OR means a later Initialize with false cannot clear a flag already set.
            IsEchoSoulbindGhost |= isEchoSoulbindGhost;
        }

        internal void PauseNaturalDecay(float duration)
        {
            if (!NetworkServer.active || naturalDecayDisabled || duration <= 0f || !ghostMaster ||
                !ghostMaster.inventory)
            {
                return;
            }

            var inventory = ghostMaster.inventory;
            // Only the first pause of a suspension captures stacks. A second pause would read
            // zero, since the item was already removed, and overwrite the stored count.
            if (suspendedHealthDecayStacks <= 0)
            {
                suspendedHealthDecayStacks = inventory.GetItemCountEffective(RoR2Content.Items.HealthDecay);
                if (suspendedHealthDecayStacks > 0)
                {
                    inventory.ResetItemPermanent(RoR2Content.Items.HealthDecay.itemIndex);
                    // Marks stats dirty so the body recalculates without the decay item.
                    ghostMaster.GetBody()?.MarkAllStatsDirty();
                }
            }

            // Pauses only lengthen the timer. A 2 s pause with 5 s left keeps 5 s.
            decayPauseTimer = Mathf.Max(decayPauseTimer, duration);
        }

        internal void StopNaturalDecayPermanently()
        {
            if (!NetworkServer.active || !ghostMaster || !ghostMaster.inventory)
            {
                return;
            }

            // From here on, PauseNaturalDecay and FixedUpdate return early, so the stacks are
            // never given back.
            naturalDecayDisabled = true;
            decayPauseTimer = 0f;
            suspendedHealthDecayStacks = 0;
            ghostMaster.inventory.ResetItemPermanent(RoR2Content.Items.HealthDecay.itemIndex);
            ghostMaster.GetBody()?.MarkAllStatsDirty();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || naturalDecayDisabled || decayPauseTimer <= 0f)
            {
                return;
            }

            decayPauseTimer -= Time.fixedDeltaTime;
            // Restores only when the timer has crossed zero and stacks were actually removed. A
            // pause on a ghost with no HealthDecay just lets the timer run out.
            if (decayPauseTimer > 0f || suspendedHealthDecayStacks <= 0 || !ghostMaster || !ghostMaster.inventory)
            {
                return;
            }

            ghostMaster.inventory.GiveItemPermanent(RoR2Content.Items.HealthDecay, suspendedHealthDecayStacks);
            suspendedHealthDecayStacks = 0;
            ghostMaster.GetBody()?.MarkAllStatsDirty();
        }
    }
}
