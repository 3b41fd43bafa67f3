/*
 * Runs on the server each physics step while a passenger rides this seat. It charges resonance for
 * flight, ejects the passenger when resonance runs out, and pauses natural decay on ghosts owned
 * by the passenger's master that the seat sweeps past. previousPosition holds the last step's
 * position, so contact is tested along the segment travelled. Every return path updates it, so a
 * later ride never tests a stale segment.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    internal sealed class ResonatorSoulRoamVehicleController : MonoBehaviour
    {
        private const float GhostDecayPauseDuration = 8f;
        private const float ContactPadding = 1.5f;
        private const float ResonanceCostPerSecond = 2f;

        private VehicleSeat vehicleSeat;
        private Vector3 previousPosition;
        /// <summary>
        /// Flight cost owed, in resonance points, that has not yet reached a whole displayed unit;
        /// it carries across steps.
        /// </summary>
        private float pendingResonanceCost;

        internal bool IsDetonating { get; set; }

        private void Awake()
        {
            vehicleSeat = GetComponent<VehicleSeat>();
            previousPosition = transform.position;
        }

        private void FixedUpdate()
        {
            Vector3 currentPosition = transform.position;
            if (!NetworkServer.active || !vehicleSeat || !vehicleSeat.currentPassengerBody)
            {
                previousPosition = currentPosition;
                return;
            }

            CharacterBody bodyPassenger = vehicleSeat.currentPassengerBody;
            CharacterMaster ownerMaster = bodyPassenger ? bodyPassenger.master : null;
            if (!ownerMaster)
            {
                previousPosition = currentPosition;
                return;
            }

            if (!ConsumeFlightResonance(Time.fixedDeltaTime))
            {
                previousPosition = currentPosition;
                ForceEjectPassenger();
                return;
            }

            IReadOnlyList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody candidate = bodies[i];
                CharacterMaster candidateMaster = candidate ? candidate.master : null;
                if (!candidateMaster || ResonatorSkillModule.GetResonatorGhostOwner(
                    candidateMaster) != ownerMaster)
                    continue;

                // Reach around each ghost: body radius 1 gives 2.5 m from the travelled segment.
                float hitRadius = Mathf.Max(candidate.radius, 0.5f) + ContactPadding;
                if (ResonanceProjectileGhostHealing.DistanceToSegmentSquared(
                    candidate.corePosition, previousPosition, currentPosition)
                    > hitRadius * hitRadius)
                    continue;

                ResonatorEchoGhostController echoController =
                    candidateMaster.GetComponent<ResonatorEchoGhostController>();
                // A ghost without an echo controller gets one initialised for this owner, so the
                // pause can always be applied; each step in contact restarts the 8 s pause.
                if (!echoController)
                {
                    echoController = candidateMaster.gameObject
                        .AddComponent<ResonatorEchoGhostController>();
                    echoController.Initialize(ownerMaster, 1f, 1f, false);
                }
                echoController.PauseNaturalDecay(GhostDecayPauseDuration);
            }

            previousPosition = currentPosition;
        }

        /// <summary>
        /// Returns true when there is nothing to charge. Returns false when resonance is already
        /// empty, when a spend fails, or when a spend leaves zero units, so spending the last unit
        /// also ends the ride.
        /// </summary>
        internal bool ConsumeFlightResonance(float interval)
        {
            if (!NetworkServer.active || !vehicleSeat || !vehicleSeat.currentPassengerBody)
                return true;

            CharacterBody ownerBody = vehicleSeat.currentPassengerBody;
            if (ResonatorSkillModule.GetResonanceUnits(ownerBody) <= 0)
                return false;

            // At a 0.02 s interval this adds 0.04 points. Units are spent only once the total
            // reaches a whole unit, and the tiny epsilon keeps a value like 0.9999999 from losing
            // a unit.
            pendingResonanceCost += ResonanceCostPerSecond
                * Mathf.Max(interval, 0f);
            int displayedUnitsToSpend = Mathf.FloorToInt(
                pendingResonanceCost * ResonatorSkillModule.ResonanceUnitsPerPoint + 0.0001f);
            if (displayedUnitsToSpend <= 0)
                return true;

            float resonanceToSpend = displayedUnitsToSpend / (float)ResonatorSkillModule.ResonanceUnitsPerPoint;
            // Only the whole units spent are removed, so the fraction stays owed for later steps.
            pendingResonanceCost -= resonanceToSpend;

            if (!ResonatorSkillModule.TrySpendResonance(ownerBody, resonanceToSpend))
                return false;
            return ResonatorSkillModule.GetResonanceUnits(ownerBody) > 0;
        }

        internal void ForceEjectPassenger()
        {
            if (!NetworkServer.active || !vehicleSeat || !vehicleSeat.currentPassengerBody)
                return;

            ResonatorPossessionController possession =
                GetComponent<ResonatorPossessionController>();
            // Ending through the possession controller is preferred when one is present; the seat
            // is ejected directly only without it.
            if (possession)
                possession.EndForResonance();
            else
                vehicleSeat.EjectPassenger();
        }
    }
}
