/*
 * Keeps minions on their owner's PvP team on the server. Install and Uninstall share one flag, so
 * the two global handlers are subscribed at most once and removed only if added. Both the
 * owner-change event and body start lead into ApplyOwnerTeam. It copies the root owner's team onto
 * the minion's master and, when a body exists, onto that body too.
 */
using PvPMode.Teams;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PvPMode.Minions
{
    internal static class PvPMinionTeamController
    {
        private static bool installed;

        internal static void Install()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            MinionOwnership.onMinionOwnerChangedGlobal += OnMinionOwnerChanged;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            MinionOwnership.onMinionOwnerChangedGlobal -= OnMinionOwnerChanged;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
        }

        private static void OnMinionOwnerChanged(MinionOwnership ownership)
        {
            // Acts only on the server while PvP mode is active. The Unity truthiness check rejects
            // a destroyed ownership component as well as null.
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !ownership)
            {
                return;
            }

            ApplyOwnerTeam(ownership.GetComponent<CharacterMaster>());
        }

        private static void OnBodyStart(CharacterBody body)
        {
            // Body start also applies the team, so a minion whose body spawns after its ownership
            // was set still gets its owner's team.
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !body || !body.master)
            {
                return;
            }

            ApplyOwnerTeam(body.master);
        }

        private static void ApplyOwnerTeam(CharacterMaster minionMaster)
        {
            if (!minionMaster || !minionMaster.minionOwnership || !minionMaster.minionOwnership.ownerMaster)
            {
                return;
            }

            // The owner is tested both as a plain reference and with Unity truthiness, so a null
            // or a destroyed owner is rejected. An owner on a team that is not a PvP team leaves
            // the minion as it was.
            var pvpOwner = PvPRelationService.ResolveRootOwner(minionMaster);
            if (pvpOwner == null || !pvpOwner || !PvPTeamRegistry.IsPvPTeam(pvpOwner.teamIndex))
            {
                return;
            }

            // The body's TeamComponent keeps its own team index, so it is set alongside the
            // master's whenever a body is present.
            minionMaster.teamIndex = pvpOwner.teamIndex;
            var body = minionMaster.GetBody();
            if (body && body.teamComponent)
            {
                body.teamComponent.teamIndex = pvpOwner.teamIndex;
            }

            if (Config.PvPConfig.VerboseMinions.Value)
            {
                Plugin.Log.LogInfo("Minion " + minionMaster.name + " inherited PvP team " + pvpOwner.teamIndex + " from " + pvpOwner.name + ".");
            }
        }
    }
}
