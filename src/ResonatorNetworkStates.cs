/*
 * Rewrites a body prefab's state machines so that any machine starting in the inherited Seeker
 * weapon initializer starts in its Idle main state instead, and later logs whether every machine
 * on that prefab ended up with catalogued initial and main states. Prepare must run first: it
 * stores the prefab and logger that Audit reads, and Audit does nothing until a prefab has been
 * stored.
 */
using System;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using SeekerInitialWeaponState = global::EntityStates.Seeker.SeekerInitialWeaponState;

namespace HurricaneDifficulty
{
    // Resonators are initialized directly in Idle instead of Seeker's weapon initializer.
    internal static class ResonatorNetworkStates
    {
        /// <summary>
        /// Set by Prepare; Audit returns at once while this is unset.
        /// </summary>
        private static GameObject prefab;
        private static ManualLogSource log;

        internal static void Prepare(GameObject bodyPrefab, ManualLogSource logger)
        {
            prefab = bodyPrefab;
            log = logger;
            int replaced = 0;
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
            {
                // Only machines that still start in the Seeker initializer are touched, so running
                // this again on the same prefab replaces nothing.
                if (machine.initialStateType.stateType != typeof(SeekerInitialWeaponState))
                    continue;
                // Falling through to the main state is only accepted when that state is Idle; any
                // other main state aborts the whole preparation.
                if (machine.mainStateType.stateType != typeof(Idle))
                    throw new InvalidOperationException("Unexpected Resonator weapon main state; cannot skip Seeker initialization.");
                machine.initialStateType = machine.mainStateType;
                ++replaced;
            }
            logger.LogInfo("Resonator network initialization: replaced " + replaced + " inherited Seeker weapon initializer(s) with Idle.");
        }

        internal static void Audit()
        {
            if (!prefab)
                return;
            foreach (EntityStateMachine machine in prefab.GetComponents<EntityStateMachine>())
            {
                Type initial = machine.initialStateType.stateType;
                Type main = machine.mainStateType.stateType;
                // A missing type becomes -1, so it fails the non-negative check below, just like a
                // type the catalog does not know.
                int initialIndex = initial == null ? -1 : (int)EntityStateCatalog.GetStateIndex(initial);
                int mainIndex = main == null ? -1 : (int)EntityStateCatalog.GetStateIndex(main);
                // A machine passes only when both states are catalogued and the Seeker initializer
                // is gone from its initial state.
                bool valid = initialIndex >= 0 && mainIndex >= 0 && initial != typeof(SeekerInitialWeaponState);
                string message = "Resonator network state audit: machine=" + machine.customName
                    + ", " + $"initial={initial?.FullName}, initialIndex={initialIndex}, main={main?.FullName}, mainIndex={mainIndex}, valid={valid}.";
                if (valid)
                    log?.LogInfo(message);
                else
                    log?.LogError(message);
            }
        }
    }
}
