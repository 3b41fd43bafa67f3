/*
 * Self-checks for the possession setup that log a single summary line and return whether every
 * sub-check passed. CheckPassengerState compares the possession vehicle's seat state with the Soul
 * Roam vehicle's seat and with the skill's state machine layout. CheckInitialNetworkState builds
 * two copies of the vehicle prefab, sends one copy's initial sync into the other, and then feeds
 * hand-built delta packets through ReadSnapshot to confirm that Possessing turns on only for a
 * real id and turns off again when the id is cleared.
 */
using System;
using EntityStates;
using EntityStates.Seeker;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty
{
    // Checks that the possession seat uses a passive passenger state and that
    // possession state synchronizes and clears from a fresh flight controller.
    internal static class ResonatorPossessionAudit
    {
        internal static bool CheckPassengerState(GameObject prefab, SkillDef skill)
        {
            // The passenger state must be the same type as the one the Soul Roam vehicle seats its
            // passenger with.
            Type type = prefab.GetComponent<VehicleSeat>().passengerState.stateType;
            Type flyerType = ResonatorSkillModule.SoulRoamVehiclePrefab.GetComponent<VehicleSeat>().passengerState.stateType;
            bool valid = type != null && type == flyerType;
            // Passive here means the state is a seated-vehicle state that is not a Sojourn state,
            // so the seat itself does not run Sojourn flight logic.
            bool passive = type != null && typeof(GenericCharacterVehicleSeated).IsAssignableFrom(type)
                && !typeof(SojournBase).IsAssignableFrom(type);
            // The skill has to run on a named machine other than "Body", and both that machine and
            // "Body" must exist on the body prefab, so activating the skill does not replace the
            // body's own state.
            bool skillMachine = skill.activationStateMachineName != "Body" && EntityStateMachine.FindByCustomName(ResonatorPrototypeModule.BodyPrefab, skill.activationStateMachineName)
                && EntityStateMachine.FindByCustomName(ResonatorPrototypeModule.BodyPrefab, "Body");
            // A type the state catalog cannot index cannot be synced as a seat state.
            bool catalogued = type != null && EntityStateCatalog.GetStateIndex(type) >= 0;
            bool success = valid && passive && skillMachine && catalogued;
            string message = "Resonator possession seat audit: passenger=" + type?.FullName
                + ", " + $"skillMachine={skill.activationStateMachineName}, inherited={valid}, passiveSeat={passive}, separateMachines={skillMachine}, catalogued={catalogued}, valid={success}.";
            if (success)
                ResonatorPossessionModule.Log.LogInfo(message);
            else
                ResonatorPossessionModule.Log.LogError(message);
            return success;
        }

        internal static bool CheckInitialNetworkState(GameObject prefab)
        {
            // Children instantiated under an inactive parent stay inactive, so their Unity update
            // callbacks never run during the check and only the serialization calls below touch
            // them.
            GameObject harness = new("SoulPossessionInitializationAudit");
            harness.SetActive(false);
            try
            {
                ResonatorPossessionController writer = UnityEngine.Object.Instantiate(prefab, harness.transform)
                    .GetComponent<ResonatorPossessionController>();
                ResonatorPossessionController reader = UnityEngine.Object.Instantiate(prefab, harness.transform)
                    .GetComponent<ResonatorPossessionController>();
                // Both copies must start with no possession, because controlledId defaults to
                // Invalid.
                bool freshFlight = !writer.Possessing && !reader.Possessing;
                NetworkWriter packet = new();
                // With initialState true, OnSerialize always writes, even though no dirty bit has
                // been set.
                bool firstSyncWritten = writer.OnSerialize(packet, true);
                reader.OnDeserialize(new NetworkReader(packet.ToArray()), true);
                bool firstSyncFlight = firstSyncWritten && !reader.Possessing;
                // An id of 0 counts as empty, so it must read as not possessing; Invalid must read
                // the same way.
                bool empty = ReadSnapshot(reader, new NetworkInstanceId(0u), false);
                bool invalid = ReadSnapshot(reader, NetworkInstanceId.Invalid, false);
                // Any nonzero, valid id must switch Possessing on, and the 0 that follows must
                // switch it off again.
                bool occupied = ReadSnapshot(reader, new NetworkInstanceId(76u), true);
                bool cleared = ReadSnapshot(reader, new NetworkInstanceId(0u), false);
                bool success = freshFlight && firstSyncFlight && empty && invalid && occupied && cleared;
                string message = $"Resonator possession initialization audit: freshFlight={freshFlight}, "
                    + $"firstSync={firstSyncFlight}, empty={empty}, invalid={invalid}, occupied={occupied}, "
                    + $"cleared={cleared}, valid={success}.";
                if (success)
                    ResonatorPossessionModule.Log.LogInfo(message);
                else
                    ResonatorPossessionModule.Log.LogError(message);
                return success;
            }
            finally
            {
                // Runs on both success and exceptions, so the scratch copies are always scheduled
                // for destruction.
                UnityEngine.Object.Destroy(harness);
            }
        }

        /// <summary>
        /// Builds a non-initial packet in the layout that OnSerialize writes: the network id, then
        /// the damage and health multipliers. It returns whether the controller's Possessing flag
        /// afterwards matches the expected value.
        /// </summary>
        private static bool ReadSnapshot(ResonatorPossessionController controller,
            NetworkInstanceId id, bool expected)
        {
            NetworkWriter writer = new();
            writer.Write(id);
            writer.Write(2.4f);
            writer.Write(1f);
            controller.OnDeserialize(new NetworkReader(writer.ToArray()), false);
            return controller.Possessing == expected;
        }
    }
}
