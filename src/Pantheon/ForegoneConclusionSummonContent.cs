/*
 * Gives a character one same-team summon per phase once its health falls below half.
 * RegisterContent must run first: it creates the hidden marker buff and fills the three-slot card
 * table, and it throws on any failure. On the server, ForegoneConclusionSummonController checks
 * its owner every physics step and on every hit the owner takes, feeds health into a
 * ForegoneConclusionSummonState, and retries TrySummon once a second while a summon is pending. A
 * spawned summon gets void elite equipment and is handed the marker buff through
 * ForegoneConclusionCapturedMonster, and ApplyStats cuts health on bodies carrying that buff.
 * While the summon lives, the owner holds ForegoneConclusionImmunity.MarkerBuff, and ending the
 * phase kills the summon.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;
using RoR2;

namespace HurricaneDifficulty.Pantheon
{
    internal static class ForegoneConclusionSummonContent
    {
        internal static void RegisterContent()
        {
            // Hidden, non-stacking tag that ApplyStats looks for; one copy is enough to mark a
            // body.
            markerBuff = ScriptableObject.CreateInstance<BuffDef>();
            markerBuff.name = "ResonatorsForegoneConclusionPhaseSummon";
            markerBuff.isHidden = true;
            markerBuff.canStack = false;

            if (!ContentAddition.AddBuffDef(markerBuff))
            {
                throw new System.InvalidOperationException(
                    "R2API rejected the Foregone Conclusion summon buff.");
            }

            // Slot phase-1 holds the card for that phase, so phases 1 to 3 fill indexes 0 to 2;
            // WaitForCompletion blocks until each asset has loaded.
            for (int phase = 1; phase <= Cards.Length; phase++)
            {
                Cards[phase - 1] = Addressables.LoadAssetAsync<CharacterSpawnCard>(
                    ForegoneConclusionSummonRules.SpawnCardAddress(phase)).WaitForCompletion();

                if (!Cards[phase - 1])
                {
                    throw new System.InvalidOperationException(
                        $"Foregone Conclusion P{phase} summon card not found.");
                }
            }
        }

        /// <summary>
        /// Returns null for any phase outside 1..3, such as 0 or 4; TrySummon treats null as
        /// nothing to spawn.
        /// </summary>
        internal static CharacterSpawnCard GetCard(int phase)
        {
            return phase < 1 || phase > Cards.Length ? null : Cards[phase - 1];
        }

        internal static void PrepareSummon(CharacterMaster master)
        {
            master.inventory.SetEquipmentIndex(DLC1Content.Equipment.EliteVoidEquipment.equipmentIndex, false);

            ForegoneConclusionCapturedMonster captured =
                master.GetComponent<ForegoneConclusionCapturedMonster>();
            if (!captured) captured = master.gameObject.AddComponent<ForegoneConclusionCapturedMonster>();
            captured.SetAdditionalMarker(markerBuff);

            // RecalculateStats first refreshes fullHealth and fullShield for the new equipment,
            // and health and shield are then set to those values so the summon starts full.
            CharacterBody body = master.GetBody();
            if (body)
            {
                body.RecalculateStats();
                if (body.healthComponent)
                {
                    body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
                    body.healthComponent.Networkshield = body.healthComponent.fullShield;
                }
            }
        }

        /// <summary>
        /// Stat hook: for a marked body, both base and per-level max health are cut by
        /// BaseHealthAdjustment, and unmarked bodies are left untouched.
        /// </summary>
        internal static void ApplyStats(
            CharacterBody body,
            R2API.RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body.HasBuff(markerBuff)) return;
            args.baseHealthAdd +=
                ForegoneConclusionSummonRules.BaseHealthAdjustment(body.baseMaxHealth);
            args.levelHealthAdd +=
                ForegoneConclusionSummonRules.BaseHealthAdjustment(body.levelMaxHealth);
        }

        static readonly CharacterSpawnCard[] Cards = new CharacterSpawnCard[3];
        static BuffDef markerBuff;
    }

    internal sealed class ForegoneConclusionSummonController : MonoBehaviour
    {
        readonly ForegoneConclusionSummonState state = new ForegoneConclusionSummonState();
        CharacterBody owner;
        CharacterMaster ownerMaster;
        CharacterMaster summon;
        int phase;
        float nextAttemptTime;
        bool spawnFailureLogged;
        /// <summary>
        /// Set only while this controller has added the immunity buff, so RemoveImmunity takes away
        /// only what this controller added.
        /// </summary>
        bool ownsImmunity;

        void Awake()
        {
            owner = GetComponent<CharacterBody>();
            ownerMaster = owner.master;
            phase = ForegoneConclusionRules.GetPhase(owner.name);
            // Owner death ends the phase through EndPhase; OnDestroy removes both of these
            // subscriptions.
            if (ownerMaster) ownerMaster.onBodyDeath.AddListener(EndPhase);
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
        }

        void OnDamageDealt(DamageReport report)
        {
            // Checking on each hit lets the half-health crossing register without waiting for the
            // next FixedUpdate.
            if (report.victimBody == owner) ObserveOwner();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            ObserveOwner();
        }

        /// <summary>
        /// A dead owner ends the phase before anything else; the summon's life is checked while
        /// protected, and only then is health observed and a throttled attempt made.
        /// </summary>
        void ObserveOwner()
        {
            if (!NetworkServer.active || state.IsEnded) return;
            HealthComponent health = owner ? owner.healthComponent : null;
            if (!health || !health.alive)
            {
                EndPhase();
                return;
            }

            // Covers a summon that is gone or dead before its onBodyDeath listener has dropped the
            // immunity.
            if (state.IsProtected)
            {
                CharacterBody summonBody = summon ? summon.GetBody() : null;
                if (!summonBody || !summonBody.healthComponent || !summonBody.healthComponent.alive)
                {
                    OnSummonDeath();
                }
            }

            state.ObserveHealth(health.alive, health.combinedHealthFraction);
            // At most one attempt per second: an attempt at fixed time 20.0 blocks the next until
            // 21.0, and the first pending step tries at once because nextAttemptTime starts at 0.
            if (!state.IsPending || Time.fixedTime < nextAttemptTime) return;
            nextAttemptTime = Time.fixedTime + 1f;
            TrySummon();
        }

        void TrySummon()
        {
            CharacterSpawnCard card = ForegoneConclusionSummonContent.GetCard(phase);
            if (!card || !Run.instance || !owner.teamComponent) return;

            // Direct placement puts the summon SpawnHeight units straight above the owner's core,
            // with the swarms artifact ignored.
            Vector3 position = owner.corePosition + Vector3.up * ForegoneConclusionSummonRules.SpawnHeight;
            DirectorPlacementRule placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Direct,
                position = position,
                IgnoreSwarmsArtifact = true
            };
            DirectorSpawnRequest request = new DirectorSpawnRequest(card, placement, Run.instance.spawnRng)
            {
                summonerBodyObject = owner.gameObject,
                teamIndexOverride = owner.teamComponent.teamIndex,
                ignoreTeamMemberLimit = true,
                onSpawnedServer = OnSummonSpawned
            };
            ForegoneConclusionBlackHoleControl.CancelBeforeSummon(owner);
            card.DoSpawn(position, owner.gameObject.transform.rotation, request);
            // If HasSummoned is still false once DoSpawn returns, the attempt counts as failed;
            // only the first failure is logged.
            if (!state.IsEnded && !state.HasSummoned && !spawnFailureLogged)
            {
                spawnFailureLogged = true;
                PantheonModule.Log.LogWarning(
                    $"Foregone Conclusion P{phase}: summon failed; retrying while phase is alive.");
            }
        }

        void OnSummonSpawned(SpawnCard.SpawnResult result)
        {
            if (!result.success || !result.spawnedInstance) return;
            summon = result.spawnedInstance.GetComponent<CharacterMaster>();
            if (!summon) return;
            // The phase may have ended between the request and the spawn, so a late summon is
            // killed at once.
            if (state.IsEnded)
            {
                KillSummon();
                return;
            }

            CharacterMaster spawnedMaster = summon;
            state.MarkSummoned();
            spawnedMaster.onBodyDeath.AddListener(OnSummonDeath);
            ForegoneConclusionSummonContent.PrepareSummon(spawnedMaster);
            CharacterBody body = spawnedMaster ? spawnedMaster.GetBody() : null;
            // Immunity goes on only while the state is protected and the prepared summon is alive;
            // otherwise the summon counts as defeated right away.
            if (state.IsProtected && body && body.healthComponent && body.healthComponent.alive)
            {
                owner.AddBuff(ForegoneConclusionImmunity.MarkerBuff);
                ownsImmunity = true;
            }
            else OnSummonDeath();
            if (spawnedMaster)
            {
                PantheonModule.Log.LogInfo(
                    $"Foregone Conclusion P{phase}: summoned {spawnedMaster.name} above Voidling.");
            }
        }

        /// <summary>
        /// Repeat calls do nothing further: the state stays ended, RemoveImmunity checks
        /// ownsImmunity, and KillSummon clears summon first.
        /// </summary>
        void EndPhase()
        {
            state.EndPhase();
            RemoveImmunity();
            KillSummon();
        }

        /// <summary>
        /// Defeat lasts for the rest of the phase: IsProtected stays false and the owner loses the
        /// immunity this controller added.
        /// </summary>
        void OnSummonDeath()
        {
            state.MarkSummonDefeated();
            RemoveImmunity();
        }

        void RemoveImmunity()
        {
            if (!ownsImmunity) return;
            ownsImmunity = false;
            if (owner && owner.HasBuff(ForegoneConclusionImmunity.MarkerBuff))
            {
                owner.RemoveBuff(ForegoneConclusionImmunity.MarkerBuff);
            }
        }

        /// <summary>
        /// summon is cleared and the death listener removed before the kill, so killing it does not
        /// call OnSummonDeath.
        /// </summary>
        void KillSummon()
        {
            if (!NetworkServer.active || !summon) return;
            CharacterMaster master = summon;
            summon = null;
            master.onBodyDeath.RemoveListener(OnSummonDeath);
            CharacterBody body = master.GetBody();
            if (body && body.healthComponent) body.healthComponent.godMode = false;
            master.TrueKill(null, null, DamageType.BypassArmor);
            // If no body remains after the kill, the master object itself is destroyed across the
            // network.
            if (!master.GetBody()) NetworkServer.Destroy(master.gameObject);
        }

        void OnDisable()
        {
            EndPhase();
        }

        /// <summary>
        /// Unsubscribes from the global damage event and from owner death, then runs a final
        /// EndPhase.
        /// </summary>
        void OnDestroy()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            if (ownerMaster) ownerMaster.onBodyDeath.RemoveListener(EndPhase);
            EndPhase();
        }
    }
}
