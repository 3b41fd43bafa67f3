/*
 * Keeps a buff count on the False Son third-phase boss equal to how many of its tracked summons
 * (at most two) are alive, on the server only. Track registers summons, and both the global death
 * hook and a 0.1 s timer call Refresh to recompute the recipient and count. Stacks apply only
 * while phase three is active and this object's trigger is the current instance. Clear, also run
 * on destroy, zeroes the stacks and forgets the summons.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    internal sealed class LunarAurelioniteArmorLink : MonoBehaviour
    {
        private readonly List<CharacterMaster> summons = new List<CharacterMaster>(2);
        private CharacterBody recipient;
        private float refreshTimer;

        private void Awake()
        {
            GlobalEventManager.onCharacterDeathGlobal += Died;
        }

        internal void Track(CharacterMaster master)
        {
            // Repeated or extra masters are ignored but still trigger a refresh.
            if (summons.Count < 2 && !summons.Contains(master))
                summons.Add(master);

            Refresh();
        }

        private void Died(DamageReport report)
        {
            // Reacts to the boss or a tracked summon dying without waiting for the timer.
            if (report.victimBody == recipient || summons.Contains(report.victimMaster))
                Refresh();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;

            refreshTimer -= Time.fixedDeltaTime;
            if (refreshTimer > 0f)
                return;

            // Polling catches changes that no death reports, such as phase three starting.
            refreshTimer = 0.1f;
            Refresh();
        }

        private void Refresh()
        {
            if (!NetworkServer.active)
                return;

            bool armorActive = LunarAurelioniteModule.IsNewSonPhaseThreeActive()
                && MeridianEventTriggerInteraction.instance == GetComponent<MeridianEventTriggerInteraction>();
            CharacterBody nextBody = null;
            int aliveCount = 0;

            // When inactive, nextBody stays null and aliveCount zero, so the old recipient is
            // stripped below.
            if (armorActive)
            {
                foreach (CharacterMaster summon in summons)
                {
                    CharacterBody summonBody = summon ? summon.GetBody() : null;
                    if (IsAliveEnemy(summonBody))
                        aliveCount++;
                }

                // Only the first matching body receives the stacks.
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                {
                    if (!IsAliveEnemy(body) || !PantheonModule.IsFalseSonBossThirdPhaseBody(body))
                        continue;

                    nextBody = body;
                    break;
                }
            }

            // If boss A held 2 stacks and B replaces it, A drops to 0 and B gets the live count.
            if (recipient != nextBody)
                SetGuards(recipient, 0);

            recipient = nextBody;
            SetGuards(recipient, aliveCount);
        }

        private bool IsAliveEnemy(CharacterBody body)
        {
            // The scene check keeps bodies from other loaded scenes from counting.
            return body && !body.isPlayerControlled && body.gameObject.scene == gameObject.scene
                && body.healthComponent && body.healthComponent.alive
                && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Monster;
        }

        private static void SetGuards(CharacterBody body, int count)
        {
            // Skipping an unchanged count avoids a stat recalculation and log line on every poll.
            if (!body || !NetworkServer.active || body.GetBuffCount(LunarAurelioniteArmor.Guard) == count)
                return;

            body.SetBuffCount(LunarAurelioniteArmor.Guard.buffIndex, count);
            body.RecalculateStats();
            PantheonModule.Log.LogInfo($"New Son lunar guard: alive={count}, armorBonus={200 * count}.");
        }

        internal void Clear()
        {
            SetGuards(recipient, 0);
            recipient = null;
            summons.Clear();
        }

        private void OnDestroy()
        {
            // Unsubscribes so the static event stops calling this destroyed component.
            GlobalEventManager.onCharacterDeathGlobal -= Died;
            Clear();
        }
    }
}
