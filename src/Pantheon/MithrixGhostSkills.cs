/*
 * Adjusts the server-side Mithrix ghost that the regular New Son encounter controller spawns, and
 * later removes it. RemovePizzaHealthGate runs right after the spawn and lifts the health ceiling
 * on each AI skill driver whose required skill starts in UltEnterState. DestroyWithBody runs
 * during the controller's cleanup.
 */
using EntityStates;
using EntityStates.BrotherMonster;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    internal static class MithrixGhostSkills
    {
        internal static void RemovePizzaHealthGate(CharacterMaster master)
        {
            if (!NetworkServer.active || !master) return;

            int replaced = 0;
            foreach (var driver in master.GetComponents<AISkillDriver>())
            {
                // Drivers with no required skill, or whose skill starts in any other state, are
                // left as they are.
                if (!driver.requiredSkill || driver.requiredSkill.activationState.stateType != typeof(UltEnterState))
                    continue;

                // With an infinite ceiling the driver's health-fraction test passes at any health,
                // so the skill can be picked even from full health.
                driver.maxUserHealthFraction = float.PositiveInfinity;
                replaced++;
            }

            // No matching driver means the ghost's AI was not changed, so this is logged as an
            // error.
            if (replaced == 0)
            {
                PantheonModule.Log.LogError("Mithrix ghost: could not find the native pizza AI driver.");
                return;
            }
            PantheonModule.Log.LogInfo($"Mithrix ghost: removed pizza health gate on {replaced} driver(s); leap and cooldown unchanged.");
        }

        /// <summary>
        /// Server only. The body is destroyed before its master, so neither outlives the other.
        /// </summary>
        internal static void DestroyWithBody(CharacterMaster master)
        {
            CharacterBody body = master.GetBody();
            if (body) NetworkServer.Destroy(body.gameObject);
            NetworkServer.Destroy(master.gameObject);
        }
    }
}
