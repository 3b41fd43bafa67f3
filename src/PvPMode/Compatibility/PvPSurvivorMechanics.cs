/*
 * Stops Drifter's Repossess from picking up a player on a rival PvP team, leaving every other
 * target alone. Install subscribes to run start and run destroy, and those events attach or detach
 * three On hooks, so the hooks are live only during runs where Plugin.IsPvPModeActive was true at
 * start. Each hook asks IsEnemyPlayer, which compares PvPTeamManager team ids of two
 * player-controlled bodies. A rival player is filtered out of the targeting search, dropped when
 * RepossessExit bags its chosen target, and refused if it reaches
 * DrifterBagController.AssignPassenger by another path.
 */
using EntityStates.Drifter;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using PvPMode.Teams;
using RoR2;
using UnityEngine;

namespace PvPMode.Compatibility
{
    internal static class PvPSurvivorMechanics
    {
        /// <summary>
        /// Guards the run event subscriptions, so a second Install does not add the handlers twice
        /// and an Uninstall without an Install does nothing.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Tracked apart from installed because the hooks come and go with each run while the event
        /// subscriptions stay.
        /// </summary>
        private static bool hooksInstalled;

        internal static void Install()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            Run.onRunStartGlobal += RunOnRunStartGlobal;
            Run.onRunDestroyGlobal += RunOnRunDestroyGlobal;
            // Applies the current mode at once, so an Install made during a run gets its hooks
            // without waiting for the next run start.
            SetHooks(Plugin.IsPvPModeActive);
        }

        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            Run.onRunStartGlobal -= RunOnRunStartGlobal;
            Run.onRunDestroyGlobal -= RunOnRunDestroyGlobal;
            SetHooks(false);
        }

        private static void RunOnRunStartGlobal(Run run)
        {
            // Checked again at every run start, since PvP mode can differ from one run to the
            // next.
            SetHooks(Plugin.IsPvPModeActive);
        }

        private static void RunOnRunDestroyGlobal(Run run)
        {
            SetHooks(false);
        }

        private static void SetHooks(bool shouldInstall)
        {
            // Without this check a repeated call would add each hook delegate a second time, and
            // every Repossess check would then run the handler twice.
            if (hooksInstalled == shouldInstall)
            {
                return;
            }

            if (shouldInstall)
            {
                On.RoR2.RepossessBullseyeSearch.HurtBoxPassesRequirements += RepossessHurtBoxPassesRequirements;
                On.EntityStates.Drifter.RepossessExit.BagObject += RepossessExitBagObject;
                On.RoR2.DrifterBagController.AssignPassenger += DrifterBagAssignPassenger;
            }
            else
            {
                On.RoR2.RepossessBullseyeSearch.HurtBoxPassesRequirements -= RepossessHurtBoxPassesRequirements;
                On.EntityStates.Drifter.RepossessExit.BagObject -= RepossessExitBagObject;
                On.RoR2.DrifterBagController.AssignPassenger -= DrifterBagAssignPassenger;
            }

            hooksInstalled = shouldInstall;
        }

        private static bool RepossessHurtBoxPassesRequirements(
            On.RoR2.RepossessBullseyeSearch.orig_HurtBoxPassesRequirements orig,
            RepossessBullseyeSearch self,
            HurtBox hurtBox)
        {
            // A hurt box the original search rejects stays rejected; this hook can only remove
            // candidates, never add them.
            if (!orig(self, hurtBox))
            {
                return false;
            }

            if (!Plugin.IsPvPModeActive || !self.viewer)
            {
                return true;
            }

            // A missing hurt box or health component gives a null body, which IsEnemyPlayer treats
            // as not an enemy, so the box still passes.
            CharacterBody targetBody = hurtBox &&
                hurtBox.healthComponent
                ? hurtBox.healthComponent.body
                : null;
            return !IsEnemyPlayer(self.viewer, targetBody);
        }

        private static void RepossessExitBagObject(
            On.EntityStates.Drifter.RepossessExit.orig_BagObject orig,
            RepossessExit self)
        {
            // The owner is the CharacterBody on the state machine's own object; if there is none,
            // IsEnemyPlayer returns false and bagging goes ahead.
            CharacterBody ownerBody = self.outer
                ? self.outer.GetComponent<CharacterBody>()
                : null;
            CharacterBody targetBody = ResolveTargetBody(self.chosenTarget);
            if (Plugin.IsPvPModeActive && IsEnemyPlayer(ownerBody, targetBody))
            {
                // Clearing chosenTarget and skipping orig means nothing is bagged for this exit.
                self.chosenTarget = null;
                return;
            }

            orig(self);
        }

        private static void DrifterBagAssignPassenger(
            On.RoR2.DrifterBagController.orig_AssignPassenger orig,
            DrifterBagController self,
            GameObject passenger)
        {
            // A destroyed controller or a null passenger resolves to a null body, which lets the
            // original assignment run unchanged.
            CharacterBody ownerBody = self
                ? self.GetComponent<CharacterBody>()
                : null;
            CharacterBody targetBody = ResolveTargetBody(passenger);
            if (Plugin.IsPvPModeActive && IsEnemyPlayer(ownerBody, targetBody))
            {
                Plugin.Log.LogDebug(
                    "Rejected Drifter Repossess from " +
                    ownerBody.name +
                    " against enemy player " +
                    targetBody.name +
                    ".");
                return;
            }

            orig(self, passenger);
        }

        /// <summary>
        /// Tries the object's own CharacterBody, then a HurtBox's health component body, then the
        /// nearest CharacterBody up the parent chain; returns null for a null or destroyed target
        /// or when none of these turns up.
        /// </summary>
        private static CharacterBody ResolveTargetBody(GameObject target)
        {
            if (!target)
            {
                return null;
            }
            CharacterBody body = target.GetComponent<CharacterBody>();
            if (body)
            {
                return body;
            }
            HurtBox hurtBox = target.GetComponent<HurtBox>();
            if (hurtBox && hurtBox.healthComponent)
            {
                return hurtBox.healthComponent.body;
            }
            return target.GetComponentInParent<CharacterBody>();
        }

        private static bool IsEnemyPlayer(
            CharacterBody ownerBody,
            CharacterBody targetBody)
        {
            // Any missing body, non-player body, missing master or unknown team id answers false,
            // so monsters, AI allies and players without a team are never blocked. With owner team
            // 1 and target team 2 the result is true; with both on team 1 it is false.
            if (!ownerBody ||
                !targetBody ||
                !ownerBody.isPlayerControlled ||
                !targetBody.isPlayerControlled ||
                !ownerBody.master ||
                !targetBody.master ||
                !PvPTeamManager.TryGetTeamId(ownerBody.master, out int ownerTeam) ||
                !PvPTeamManager.TryGetTeamId(targetBody.master, out int targetTeam))
            {
                return false;
            }
            return ownerTeam != targetTeam;
        }
    }
}
