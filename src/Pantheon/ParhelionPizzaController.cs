/*
 * A server-only component on the False Son boss. During a new-Son encounter, while the body is the
 * first-phase boss, it watches the "Body" state machine. When a Fissure Slam has run about its
 * full expected length and the machine has returned to its main state, it queues one
 * ParhelionPizzaState. On entering the slam it computes the expected duration and then accumulates
 * fixed time each tick; on the first tick after leaving, it decides whether to chain. Each step is
 * logged.
 */
using EntityStates;
using EntityStates.FalseSonBoss;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon {
    internal sealed class ParhelionPizzaController : MonoBehaviour {
        private CharacterBody body;
        private EntityStateMachine bodyStateMachine;
        private bool initializationLogged, trackingFissure;
        private float trackedFissureAge, trackedFissureDuration;
        private void Awake() {
            body = GetComponent<CharacterBody>();
            bodyStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }
        private void FixedUpdate() {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            if (!PantheonModule.IsNewSonEncounterActive() || !PantheonModule.IsFalseSonBossFirstPhaseBody(body)) return;
            // Looks up the state machine again on later ticks in case it was not present during
            // Awake.
            if (!bodyStateMachine) bodyStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!initializationLogged) {
                initializationLogged = true;
                PantheonModule.Log.LogInfo("[Parhelion test] Pizza controller active on " + body.name + "; state machine: " +
                    (bodyStateMachine ? bodyStateMachine.customName : "missing") + ".");
            }
            TrackFissureAndTryChainPizza();
        }
        private void TrackFissureAndTryChainPizza() {
            if (!bodyStateMachine) return;
            if (bodyStateMachine.state is FissureSlam fissureSlam) {
                if (!trackingFissure) {
                    trackingFissure = true;
                    trackedFissureAge = 0f;
                    // Expected duration is baseDuration divided by attack speed, with attack speed
                    // floored at 0.01 and the result at 0.05 s. Example: a baseDuration of 2 at
                    // attack speed 1.25 gives 1.6 s.
                    trackedFissureDuration = Mathf.Max(0.05f, fissureSlam.baseDuration / Mathf.Max(0.01f, body.attackSpeed));
                    PantheonModule.Log.LogInfo("[Parhelion test] Observed phase-one Fissure Slam; " +
                        string.Format("expected duration {0:F2}s.", trackedFissureDuration));
                }
                // The entry tick counts too, since age is reset and then increased within the same
                // tick.
                trackedFissureAge += Time.fixedDeltaTime;
                return;
            }
            if (!trackingFissure) return;
            // Tracking is cleared before deciding, so each slam is judged exactly once.
            trackingFissure = false;
            // Allows 0.1 s of slack. With 1.6 s expected, leaving at 1.52 s still chains because
            // 1.62 ≥ 1.6, while leaving at 1.45 s does not. The chain is also skipped when the
            // machine is no longer in its main state.
            if (trackedFissureAge + 0.1f < trackedFissureDuration || !IsMainState(bodyStateMachine)) {
                PantheonModule.Log.LogInfo(string.Format("[Parhelion test] Fissure Slam left after {0:F2}s ", trackedFissureAge) +
                    "into " + (bodyStateMachine.state?.GetType().Name ?? "no state") + "; pizza not chained.");
                return;
            }
            PantheonModule.Log.LogInfo("[Parhelion test] Phase-one Fissure Slam completed after " +
                string.Format("{0:F2}s; chaining one pizza wave.", trackedFissureAge));
            bodyStateMachine.SetNextState(new ParhelionPizzaState());
        }
        /// <summary>
        /// Requires the exact main state type; a subclass of it does not count.
        /// </summary>
        private static bool IsMainState(EntityStateMachine stateMachine) {
            return stateMachine.state != null && stateMachine.mainStateType.stateType != null &&
                   stateMachine.state.GetType() == stateMachine.mainStateType.stateType;
        }
    }
}
