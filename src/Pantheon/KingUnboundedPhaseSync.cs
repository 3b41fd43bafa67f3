/*
 * Keeps the phase counter in step with the Brother encounter state being entered while the King
 * Unbounded fight is selected, then refreshes boss stats so phase-dependent bonuses follow the new
 * phase.
 */
using EntityStates.Missions.BrotherEncounter;
using HurricaneDifficulty.Routes;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon;

internal static class KingUnboundedPhaseSync
{
    internal static void Install()
    {
        On.EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState.OnEnter += Enter;
    }

    internal static void Uninstall()
    {
        On.EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState.OnEnter -= Enter;
    }

    private static void Enter(On.EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState.orig_OnEnter orig,
        BrotherEncounterPhaseBaseState self)
    {
        var king = KingUnboundedRouteModule.IsSelectedMoon
            || PantheonRunController.Instance && PantheonRunController.Instance.IsKingUnboundedEncounter;
        // Maps the entering state to its phase number; 0 marks any other state, which is left
        // alone.
        var expectedPhase = self is Phase1 ? 1
            : self is Phase2 ? 2
            : self is Phase3 ? 3
            : self is Phase4 ? 4
            : self is KingUnboundedFifthPhase ? 5
            : 0;
        if (king && expectedPhase > 0 && PhaseCounter.instance)
        {
            var before = PhaseCounter.instance.phase;
            if (before != expectedPhase - 1)
            {
                PantheonModule.Log.LogWarning(
                    $"[KING-PHASE] corrected entry: server={NetworkServer.active}, counter={before}, entering={expectedPhase}.");
            }
            // The counter is set one below the entering phase before the original entry runs.
            // Example: entering Phase3 with the counter at 1 logs a warning and sets it to 2.
            PhaseCounter.instance.phase = expectedPhase - 1;
        }
        orig(self);
        if (!king || expectedPhase == 0)
        {
            return;
        }
        foreach (var body in CharacterBody.readOnlyInstancesList)
        {
            if (KingUnboundedModule.IsUnboundedBoss(body))
            {
                // Dirty stats make the next recalculation rerun ApplyStats with the new phase,
                // adding or dropping bonuses.
                body.MarkAllStatsDirty();
            }
        }
    }
}
