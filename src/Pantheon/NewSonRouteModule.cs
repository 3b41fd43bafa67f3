/*
 * Runs a regular-run form of the New Son fight while the Concord Seed has primed it and the
 * pantheon mode is off. NewSonRouteModule installs the reward patch and a global body-start
 * listener once. That listener gives second- and third-phase False Son bodies their own name
 * tokens, and on the server gives first-phase bodies a ParhelionPizzaController. At phase two,
 * BeginPhaseTwo finds or attaches a RegularNewSonEncounterController on the event controller's
 * object. That controller sets the PhaseCounter to 3, spawns a Mithrix ghost and can force it into
 * a sky leap. When the route ends or the event completes, it destroys the ghost and puts the
 * counter back.
 */
using EntityStates;
using EntityStates.BrotherMonster;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    internal static class NewSonRouteModule
    {
        /// <summary>
        /// Guards Install and Uninstall so the hooks are never added twice, which would make
        /// OnBodyStart run twice for each body.
        /// </summary>
        private static bool installed;

        /// <summary>
        /// Both conditions are read on every access, so the route can switch off mid-run; the
        /// encounter controller checks this in every FixedUpdate.
        /// </summary>
        internal static bool IsRegularRouteActive =>
            !PantheonModule.IsActive && ConcordSeedModule.IsNewSonRoutePrimed;

        internal static void Install()
        {
            if (installed) return;
            installed = true;
            NewSonRewards.Install();
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        internal static void Uninstall()
        {
            if (!installed) return;
            installed = false;
            NewSonRewards.Uninstall();
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
        }

        /// <summary>
        /// Returns true whenever the route is active, also on clients, where nothing is attached or
        /// spawned.
        /// </summary>
        internal static bool BeginPhaseTwo(MeridianEventTriggerInteraction eventController)
        {
            if (!IsRegularRouteActive) return false;
            if (NetworkServer.active)
            {
                var controller = eventController.GetComponent<RegularNewSonEncounterController>()
                    ?? eventController.gameObject.AddComponent<RegularNewSonEncounterController>();
                controller.BeginPhaseTwo(eventController);
            }
            return true;
        }

        /// <summary>
        /// Does nothing off the server or when no controller instance exists; the controller makes
        /// its own state checks.
        /// </summary>
        internal static void TriggerMithrixLeap()
        {
            if (NetworkServer.active && IsRegularRouteActive)
                RegularNewSonEncounterController.Instance?.TriggerMithrixLeap();
        }

        private static void OnBodyStart(CharacterBody body)
        {
            if (!body || !IsRegularRouteActive || !PantheonModule.IsFalseSonBossBody(body)) return;
            // Third phase is tested first, so a body gets only one pair of name tokens;
            // first-phase bodies keep their native tokens.
            if (PantheonModule.IsFalseSonBossThirdPhaseBody(body))
            {
                body.baseNameToken = "RESONATORS_PANTHEON_NEW_SON_NAME";
                body.subtitleNameToken = "RESONATORS_PANTHEON_CONCORDANT_HEIR_SUBTITLE";
            }
            else if (PantheonModule.IsFalseSonBossSecondPhaseBody(body))
            {
                body.baseNameToken = "RESONATORS_PANTHEON_CONVERGING_FALSE_SON_NAME";
                body.subtitleNameToken = "RESONATORS_PANTHEON_CONVERGING_HEIR_SUBTITLE";
            }

            // The GetComponent check keeps a body from getting a second pizza controller.
            if (NetworkServer.active && PantheonModule.IsFalseSonBossFirstPhaseBody(body) && !body.GetComponent<ParhelionPizzaController>())
            {
                body.gameObject.AddComponent<ParhelionPizzaController>();
                PantheonModule.Log.LogInfo("Concord Seed activated New Son's regular-run route and phase-one pizza controller.");
            }
        }
    }

    /// <summary>
    /// Per-encounter state for the regular route, kept on the event controller's object. The latest
    /// Awake sets Instance, and OnDestroy clears it only if it still points at this component.
    /// </summary>
    internal sealed class RegularNewSonEncounterController : MonoBehaviour
    {
        internal static RegularNewSonEncounterController Instance { get; private set; }

        private MeridianEventTriggerInteraction eventController;
        private CharacterMaster mithrixGhost;
        /// <summary>
        /// When a PhaseCounter already exists, borrowedPhaseCounter and borrowedPhase hold it and
        /// its original phase so Cleanup can restore it; otherwise temporaryPhaseCounterObject
        /// holds a counter created here, and Cleanup destroys it.
        /// </summary>
        private GameObject temporaryPhaseCounterObject;
        private PhaseCounter borrowedPhaseCounter;
        private int borrowedPhase;
        private bool phaseTwoStarted;
        /// <summary>
        /// Once set, FixedUpdate and Cleanup do nothing more.
        /// </summary>
        private bool cleanedUp;

        private void Awake() => Instance = this;

        internal void BeginPhaseTwo(MeridianEventTriggerInteraction controller)
        {
            // eventController is updated on every call, but phase set-up and spawning happen only
            // on the first call.
            eventController = controller;
            if (phaseTwoStarted) return;
            phaseTwoStarted = true;
            // The counter is raised before the spawn, so anything that reads PhaseCounter while
            // the ghost starts up sees phase 3.
            ConfigureMithrixPhase();
            SpawnMithrixGhost();
        }

        internal void TriggerMithrixLeap()
        {
            if (!NetworkServer.active || !eventController || eventController.meridianEventState != MeridianEventState.SecondPhase || !mithrixGhost) return;
            var body = mithrixGhost.GetBody();
            var machine = body ? EntityStateMachine.FindByCustomName(body.gameObject, "Body") : null;
            // Skips a dead ghost, a body with no "Body" state machine, or one already in any of
            // the three leap states, so repeated calls do not restart a leap in progress.
            if (!body || !body.healthComponent || !body.healthComponent.alive || !machine || machine.state is ParhelionMithrixEnterSkyLeap || machine.state is ParhelionMithrixHoldSkyLeap || machine.state is ExitSkyLeap) return;
            machine.SetNextState(new ParhelionMithrixEnterSkyLeap());
            PantheonModule.Log.LogInfo("Regular New Son route forced its Mithrix ghost into the eleven-second sky leap.");
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || cleanedUp) return;
            // Losing the route or the event controller ends the encounter at once; otherwise it
            // ends when the event state reaches Complete or any later value.
            if (!NewSonRouteModule.IsRegularRouteActive || !eventController)
            {
                Cleanup();
                return;
            }
            if (eventController.meridianEventState >= MeridianEventState.Complete) Cleanup();
        }

        private void SpawnMithrixGhost()
        {
            var spawnCard = PantheonModule.ParhelionMithrixSpawnCard;
            var center = eventController ? eventController.arenaCenter : null;
            var run = Run.instance;
            if (!spawnCard || !center || !run || !DirectorCore.instance)
            {
                PantheonModule.Log.LogError("Regular New Son route could not spawn its Mithrix ghost because required content was missing.");
                return;
            }

            // The target point is 18 units from the arena centre along world -Z, and
            // ApproximateSimple placement uses it as the spawn target.
            var position = center.position + Vector3.back * 18f;
            var placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.ApproximateSimple,
                position = position,
                preventOverhead = false
            };
            // The ghost is forced onto the Monster team and allowed past the team member limit, so
            // a full team does not block the spawn.
            var request = new DirectorSpawnRequest(spawnCard, placement, run.spawnRng)
            {
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            };
            var spawned = DirectorCore.instance.TrySpawnObject(request);
            mithrixGhost = spawned ? spawned.GetComponent<CharacterMaster>() : null;
            var inventory = mithrixGhost ? mithrixGhost.inventory : null;
            // After a failed spawn, or a master with no inventory, mithrixGhost stays null, so
            // TriggerMithrixLeap and Cleanup skip it.
            if (!mithrixGhost || !inventory)
            {
                mithrixGhost = null;
                PantheonModule.Log.LogError("Regular New Son route failed to spawn its Mithrix ghost in the arena.");
                return;
            }

            MithrixGhostSkills.RemovePizzaHealthGate(mithrixGhost);
            mithrixGhost.isBoss = false;
            NewSonSpeechModule.GhostSpawned(eventController, mithrixGhost);
            inventory.ResetItemPermanent(RoR2Content.Items.HealthDecay.itemIndex);
            inventory.GiveItemPermanent(RoR2Content.Items.Ghost, 1);
            // Stats are recalculated last so the body reflects both inventory changes, if a body
            // exists yet.
            mithrixGhost.GetBody()?.RecalculateStats();
            PantheonModule.Log.LogInfo("Regular New Son route added its phase-two Mithrix ghost alongside the native Stone Golem director.");
        }

        private void ConfigureMithrixPhase()
        {
            // Example: an existing counter at phase 1 is set to 3 here, and Cleanup sets it back
            // to 1.
            if (PhaseCounter.instance)
            {
                borrowedPhaseCounter = PhaseCounter.instance;
                borrowedPhase = borrowedPhaseCounter.phase;
                borrowedPhaseCounter.phase = 3;
            }
            else
            {
                temporaryPhaseCounterObject = new GameObject("RegularNewSonMithrixPhaseCounter");
                temporaryPhaseCounterObject.AddComponent<PhaseCounter>().phase = 3;
            }
        }

        /// <summary>
        /// Runs at most once, from FixedUpdate or OnDestroy. The ghost is destroyed only on the
        /// server, but the counter is restored and the temporary object removed in every case.
        /// Disabling the component stops its later FixedUpdate calls.
        /// </summary>
        private void Cleanup()
        {
            if (cleanedUp) return;
            cleanedUp = true;
            if (mithrixGhost && NetworkServer.active) MithrixGhostSkills.DestroyWithBody(mithrixGhost);
            mithrixGhost = null;
            if (borrowedPhaseCounter) borrowedPhaseCounter.phase = borrowedPhase;
            borrowedPhaseCounter = null;
            if (temporaryPhaseCounterObject) Destroy(temporaryPhaseCounterObject);
            temporaryPhaseCounterObject = null;
            enabled = false;
            PantheonModule.Log.LogInfo("Regular New Son route entered phase three and removed its Mithrix ghost.");
        }

        private void OnDestroy()
        {
            Cleanup();
            // The check keeps a newer controller's Instance from being cleared by an older one
            // being destroyed.
            if (Instance == this) Instance = null;
        }
    }
}
