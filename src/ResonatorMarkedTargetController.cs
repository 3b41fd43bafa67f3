/*
 * Sits on the owner's body and holds one marked target for up to 60 s, pointing an indicator
 * reticle at it. On the server it redirects every ghost owned by the owner's master to that target
 * every 0.1 s. The mark clears when it expires, when the target dies, or when the component is
 * disabled. When the marked target dies on the server, the component clears the mark and then
 * calls TryCreateMarkedTargetGhost for the dead body.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class ResonatorMarkedTargetController : MonoBehaviour
    {
        /// <summary>
        /// Length of a mark in seconds, which is 3000 steps at 50 physics steps per second.
        /// </summary>
        internal const float MarkDuration = 60f;
        private const float GhostRetargetInterval = 0.1f;

        /// <summary>
        /// Read only in Awake. Configure must run before Awake, or no Indicator is created.
        /// </summary>
        [SerializeField] private GameObject indicatorPrefab;
        private CharacterBody ownerBody;
        private CharacterBody markedTarget;
        private Indicator indicator;
        private DroneTechIndicatorController indicatorController;
        private float remainingDuration;
        private float retargetStopwatch;

        internal CharacterBody MarkedTarget => markedTarget;

        internal void Configure(GameObject targetIndicatorPrefab) => indicatorPrefab = targetIndicatorPrefab;

        private void Awake()
        {
            ownerBody = GetComponent<CharacterBody>();
            if (indicatorPrefab)
            {
                indicator = new Indicator(gameObject, indicatorPrefab);
            }
        }

        private void OnEnable()
        {
            if (indicator != null)
            {
                indicator.active = true;
            }

            if (NetworkServer.active)
            {
                // Death events are only watched where the server is active. The unconditional
                // removal in OnDisable is harmless when the handler was never added.
                GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            }
        }

        private void OnDisable()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            // Disabling drops the mark, so a re-enabled component starts with no target.
            ClearMarkedTarget();
            if (indicator != null)
            {
                indicator.active = false;
            }
        }

        internal void SetMarkedTarget(CharacterBody targetBody)
        {
            markedTarget = targetBody;
            // Marking null sets the duration to zero, which acts as a clear.
            remainingDuration = targetBody ? MarkDuration : 0f;
            retargetStopwatch = 0f;
            UpdateIndicatorTarget();
        }

        /// <summary>
        /// A target whose remaining time has run out no longer counts, even before FixedUpdate
        /// clears it.
        /// </summary>
        internal bool IsMarkedTarget(CharacterBody targetBody) =>
            targetBody && markedTarget == targetBody && remainingDuration > 0f;

        private void FixedUpdate()
        {
            // With no target, the reticle update still runs so the attack reticle is turned off.
            if (!markedTarget)
            {
                UpdateIndicatorReticle();
                return;
            }

            remainingDuration -= Time.fixedDeltaTime;
            // Clients also count down and clear locally, so their indicator follows the same
            // lifetime.
            if (remainingDuration <= 0f || !markedTarget.healthComponent || !markedTarget.healthComponent.alive)
            {
                ClearMarkedTarget();
                return;
            }

            UpdateIndicatorReticle();
            if (!NetworkServer.active)
            {
                return;
            }

            retargetStopwatch -= Time.fixedDeltaTime;
            if (retargetStopwatch <= 0f)
            {
                // SetMarkedTarget resets the stopwatch to 0, so the first retarget happens on the
                // first server step. Adding the interval, rather than assigning it, keeps a steady
                // 0.1 s cadence.
                retargetStopwatch += GhostRetargetInterval;
                RetargetOwnedGhosts();
            }
        }

        private void OnCharacterDeath(DamageReport damageReport)
        {
            var deadBody = damageReport.victimBody;
            // The check must come before ClearMarkedTarget, because clearing first would make
            // IsMarkedTarget return false.
            if (!NetworkServer.active || !ownerBody || !IsMarkedTarget(deadBody))
            {
                return;
            }

            ClearMarkedTarget();
            ResonatorSkillModule.TryCreateMarkedTargetGhost(ownerBody, deadBody);
        }

        private void RetargetOwnedGhosts()
        {
            if (!ownerBody || !ownerBody.master || !markedTarget || !markedTarget.mainHurtBox)
            {
                return;
            }

            var masters = CharacterMaster.readOnlyInstancesList;
            for (var i = 0; i < masters.Count; i++)
            {
                var candidate = masters[i];
                if (candidate && ResonatorSkillModule.GetResonatorGhostOwner(candidate) == ownerBody.master)
                {
                    // Overwrites the current enemy of every BaseAI on each owned ghost, so a ghost
                    // that picks another target is pulled back within 0.1 s.
                    foreach (var ai in candidate.GetComponents<BaseAI>())
                    {
                        ai.currentEnemy.gameObject = markedTarget.gameObject;
                        ai.currentEnemy.bestHurtBox = markedTarget.mainHurtBox;
                    }
                }
            }
        }

        private void ClearMarkedTarget()
        {
            markedTarget = null;
            remainingDuration = 0f;
            retargetStopwatch = 0f;
            UpdateIndicatorTarget();
        }

        private void UpdateIndicatorTarget()
        {
            if (indicator != null)
            {
                // With no target or hurt box, the indicator loses its target transform.
                indicator.targetTransform = markedTarget && markedTarget.mainHurtBox
                    ? markedTarget.mainHurtBox.transform
                    : null;
            }
        }

        private void UpdateIndicatorReticle()
        {
            if (indicator == null || !indicator.hasVisualizer)
            {
                return;
            }

            // Cached once the visualizer exists; until then the method returns early each step.
            indicatorController ??= indicator.visualizerInstance.GetComponent<DroneTechIndicatorController>();
            if (!indicatorController)
            {
                return;
            }

            indicatorController.ShowNeutralReticle(false);
            indicatorController.ShowHealReticle(false);
            // The mark converts to false when null, so the attack reticle shows only while a
            // target is held.
            indicatorController.ShowAttackReticle(markedTarget);
        }
    }
}
