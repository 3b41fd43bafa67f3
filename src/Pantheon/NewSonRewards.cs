/*
 * Doubles the item drop count of the False Son boss's sky-jump death, but only on the regular New
 * Son route. Install patches the IL of GiveColossusItem: right after the call that reads the run's
 * participating player count, it loads the state instance and passes both to GetDropCount.
 * Whatever that returns replaces the original count. Uninstall removes the patch.
 */
using EntityStates;
using EntityStates.FalseSonBoss;
using MonoMod.Cil;
using RoR2;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Pantheon
{
    internal static class NewSonRewards
    {
        internal static void Install() => IL.EntityStates.FalseSonBoss.SkyJumpDeathState.GiveColossusItem += AdjustDropCount;
        internal static void Uninstall() => IL.EntityStates.FalseSonBoss.SkyJumpDeathState.GiveColossusItem -= AdjustDropCount;

        private static void AdjustDropCount(ILContext il)
        {
            var c = new ILCursor(il);
            if (!c.TryGotoNext(MoveType.After, instruction => instruction.MatchCallOrCallvirt<Run>("get_participatingPlayerCount")))
                throw new System.InvalidOperationException("New Son: missing native finale reward count.");
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            c.EmitDelegate<System.Func<int, SkyJumpDeathState, int>>(GetDropCount);
            PantheonModule.Log.LogInfo("New Son: native finale reward count hook installed.");
        }

        private static int GetDropCount(int count, SkyJumpDeathState state)
        {
            // The count passes through unchanged off the server, while the pantheon mode is
            // active, when the Concord Seed is off for this run, or when the state has no outer
            // machine.
            if (!NetworkServer.active || PantheonModule.IsActive || !ConcordSeedModule.IsEnabledForCurrentRun() || state.outer == null)
                return count;
            var eventController = MeridianEventTriggerInteraction.instance;
            var body = state.outer.GetComponent<CharacterBody>();
            // The Meridian event controller must be in the scene named meridian and carry a
            // RegularNewSonEncounterController. The dying body must be a non-player, Monster-team,
            // third-phase False Son in that same scene.
            if (!eventController || eventController.gameObject.scene.name != "meridian" || !eventController.GetComponent<RegularNewSonEncounterController>() || !body || body.isPlayerControlled || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Monster || body.gameObject.scene != eventController.gameObject.scene || !PantheonModule.IsFalseSonBossThirdPhaseBody(body))
                return count;

            PantheonModule.Log.LogInfo($"New Son kill reward: native drops {count} -> {count * 2}.");
            // Example: a count of 4 becomes 8.
            return count * 2;
        }
    }
}
