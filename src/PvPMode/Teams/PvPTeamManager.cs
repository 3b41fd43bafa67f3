/*
 * Tracks, on the server, which PvP team each network user belongs to for the current run and
 * pushes that team onto their master and body. Install subscribes to four game events. Run start
 * assigns every participating user, sorted by id string. Player linking and body start assign
 * anyone still missing, and body start also reapplies the team to each new player body. Assignment
 * prefers a valid lobby pick, then in free-for-all the first unused team, otherwise round-robin
 * over the configured team count. Team ids are positions in PvPTeamRegistry, so teams must be
 * registered before any assignment happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PvPMode.Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PvPMode.Teams
{
    internal static class PvPTeamManager
    {
        /// <summary>
        /// Zero-based PvP team id per user for the current run; SetTeam and AssignUser write it,
        /// and it is cleared at every run start and destroy.
        /// </summary>
        private static readonly Dictionary<NetworkUser, int> Assignments = new Dictionary<NetworkUser, int>();
        /// <summary>
        /// Teams users picked before the run; run start does not clear these, so lobby picks
        /// survive into the run and are cleared only on run destroy or Uninstall.
        /// </summary>
        private static readonly Dictionary<NetworkUser, int> LobbySelections = new Dictionary<NetworkUser, int>();
        /// <summary>
        /// Makes Install and Uninstall idempotent, so handlers are added at most once and removed
        /// only if added.
        /// </summary>
        private static bool installed;

        internal static void Install()
        {
            if (installed)
                return;

            installed = true;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            PlayerCharacterMasterController.onLinkedToNetworkUserServerGlobal += OnPlayerLinked;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        internal static void Uninstall()
        {
            if (!installed)
                return;

            installed = false;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            PlayerCharacterMasterController.onLinkedToNetworkUserServerGlobal -= OnPlayerLinked;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            Assignments.Clear();
            LobbySelections.Clear();
        }

        private static void OnRunStart(Run _)
        {
            // Cleared before the mode check so a previous run's assignments never carry over, even
            // when PvP is off or this is a client.
            Assignments.Clear();
            if (!Plugin.IsPvPModeActive || !NetworkServer.active)
                return;

            // Sorting by the id's ordinal string makes round-robin repeatable; with two teams the
            // first and third users in that order get team 0.
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList.Where(user => user && user.isParticipating).OrderBy(user => user.id.ToString(), StringComparer.Ordinal))
                AssignUser(user);
        }

        private static void OnRunDestroy(Run _)
        {
            Assignments.Clear();
            LobbySelections.Clear();
        }

        private static void OnPlayerLinked(PlayerCharacterMasterController controller)
        {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !controller || !controller.networkUser)
                return;

            AssignUser(controller.networkUser);
        }

        private static void OnBodyStart(CharacterBody body)
        {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !body || !body.master)
                return;

            PlayerCharacterMasterController playerController = body.master.playerCharacterMasterController;
            if (!playerController || !playerController.networkUser)
                return;

            // Covers users whose body starts before they were assigned by run start or linking.
            if (!Assignments.TryGetValue(playerController.networkUser, out int teamId))
                teamId = AssignUser(playerController.networkUser);

            // Applied on every body start so a respawned body gets its owner's PvP team again.
            ApplyTeam(body.master, teamId);
        }

        private static int AssignUser(NetworkUser user)
        {
            // An existing assignment always wins, so repeated link and body events never reshuffle
            // a user.
            if (Assignments.TryGetValue(user, out int existingTeam))
                return existingTeam;

            int teamId;
            // A lobby pick counts only if it is a registered team; a pick of 5 with 4 teams falls
            // through to automatic assignment.
            if (LobbySelections.TryGetValue(user, out int selectedTeam) && selectedTeam >= 0 && selectedTeam < PvPTeamRegistry.Count)
                teamId = selectedTeam;
            else if (PvPConfig.IsFfa)
                teamId = GetNextFfaTeam();
            else
            {
                // With TeamCount 3, the fourth user sees Assignments.Count 3 and gets 3 % 3 = 0.
                int activeTeams = Math.Clamp(PvPConfig.TeamCount.Value, 2, PvPTeamRegistry.Count);
                teamId = Assignments.Count % activeTeams;
            }

            Assignments[user] = teamId;
            if (user.master)
                ApplyTeam(user.master, teamId);

            Plugin.Log.LogInfo($"Assigned {user.userName} to PvP team {teamId + 1} ({PvPTeamRegistry.GetTeamIndex(teamId)}).");
            return teamId;
        }

        private static int GetNextFfaTeam()
        {
            // The lowest team nobody holds or has picked, which spreads FFA players and keeps
            // picked teams free for their choosers.
            for (int teamId = 0; teamId < PvPTeamRegistry.Count; teamId++)
            {
                if (!Assignments.ContainsValue(teamId) && !LobbySelections.ContainsValue(teamId))
                    return teamId;
            }

            // If every team is taken, falls back to round-robin; 5 users already assigned across 4
            // teams gives 5 % 4 = 1.
            return Assignments.Count % PvPTeamRegistry.Count;
        }

        internal static void ApplyTeam(CharacterMaster master, int teamId)
        {
            TeamIndex teamIndex = PvPTeamRegistry.GetTeamIndex(teamId);
            master.teamIndex = teamIndex;

            CharacterBody body = master.GetBody();
            // The reference check is followed by Unity's bool check, which is false for destroyed
            // objects.
            if ((object)body != null && body && body.teamComponent)
                body.teamComponent.teamIndex = teamIndex;
        }

        internal static bool TryGetTeamId(NetworkUser user, out int teamId)
        {
            return Assignments.TryGetValue(user, out teamId);
        }

        internal static bool TryGetTeamId(CharacterMaster master, out int teamId)
        {
            teamId = -1;
            if (!master)
                return false;

            CharacterMaster owner = PvPRelationService.ResolveRootOwner(master);
            // Reads the team from the master ResolveRootOwner returns; false when there is no
            // owner or its TeamIndex is not a registered PvP team.
            return (object)owner != null && owner && PvPTeamRegistry.TryGetPvPTeamId(owner.teamIndex, out teamId);
        }

        internal static IReadOnlyDictionary<NetworkUser, int> GetAssignments()
        {
            // Returns the live dictionary, so callers see later changes.
            return Assignments;
        }

        internal static IReadOnlyDictionary<NetworkUser, int> GetLobbySelections()
        {
            return LobbySelections;
        }

        internal static bool TryGetLobbySelection(NetworkUser user, out int teamId)
        {
            return LobbySelections.TryGetValue(user, out teamId);
        }

        internal static bool SetLobbySelection(NetworkUser user, int requestedTeamId)
        {
            if (!NetworkServer.active || !user)
                return false;

            // Any negative id clears the pick and returns the user to automatic assignment.
            if (requestedTeamId < 0)
            {
                LobbySelections.Remove(user);
                Plugin.Log.LogInfo($"{user.userName} will use automatic PvP team assignment.");
                return true;
            }

            // Out-of-range picks are rejected rather than wrapped as SetTeam does.
            if (requestedTeamId >= PvPTeamRegistry.Count)
                return false;

            LobbySelections[user] = requestedTeamId;
            Plugin.Log.LogInfo($"{user.userName} selected PvP team {requestedTeamId + 1} in the lobby.");
            return true;
        }

        internal static bool SetTeam(NetworkUser user, int requestedTeamId)
        {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !user)
                return false;

            int teamCount = PvPTeamRegistry.Count;
            // The double modulo wraps any int, including negatives; with 4 teams, -1 becomes 3 and
            // 5 becomes 1.
            int teamId = ((requestedTeamId % teamCount) + teamCount) % teamCount;

            // Overrides any prior assignment regardless of lobby pick or configured TeamCount.
            Assignments[user] = teamId;
            if (user.master)
                ApplyTeam(user.master, teamId);

            return true;
        }
    }
}
