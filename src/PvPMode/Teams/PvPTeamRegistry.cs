/*
 * Registers custom teams through R2API's TeamsAPI and keeps a two-way mapping between zero-based
 * PvP team ids and the game's TeamIndex values. RegisterTeams fills both collections, which Count
 * and all lookups read, so it must run before teams are assigned.
 */
using System;
using System.Collections.Generic;
using RoR2;

namespace PvPMode.Teams
{
    internal static class PvPTeamRegistry
    {
        /// <summary>
        /// List position equals PvP team id; TeamIds is the reverse map.
        /// </summary>
        private static readonly List<TeamIndex> TeamIndices = new List<TeamIndex>();
        private static readonly Dictionary<TeamIndex, int> TeamIds = new Dictionary<TeamIndex, int>();

        internal static int Count => TeamIndices.Count;

        internal static void RegisterTeams(int requestedCount)
        {
            // Requests are clamped to 2..16; 1 registers 2 teams and 40 registers 16.
            int registrationCount = Math.Clamp(requestedCount, 2, 16);
            for (int teamId = 0; teamId < registrationCount; teamId++)
            {
                // No soft member limit and full friendly-fire scaling for every team.
                TeamDef teamDef = new TeamDef
                {
                    nameToken = GetTeamNameToken(teamId),
                    softCharacterLimit = int.MaxValue,
                    friendlyFireScaling = 1f,
                    levelUpEffect = null,
                    levelUpSound = string.Empty
                };

                TeamIndex teamIndex = R2API.TeamsAPI.RegisterTeam(
                    teamDef,
                    new R2API.TeamsAPI.TeamBehavior($"PritaNorPvPTeam{teamId}", (R2API.TeamsAPI.TeamClassification)4));

                // Throwing on None keeps only valid indices stored, so list positions stay equal
                // to team ids.
                if (teamIndex == TeamIndex.None)
                    throw new InvalidOperationException($"Could not register PvP team {teamId}.");

                TeamIndices.Add(teamIndex);
                TeamIds.Add(teamIndex, teamId);
            }
        }

        internal static string GetTeamNameToken(int teamId)
        {
            return $"PRITANOR_PVP_TEAM_{teamId}_NAME";
        }

        internal static TeamIndex GetTeamIndex(int teamId)
        {
            if (TeamIndices.Count == 0)
                return TeamIndex.None;

            // Wraps like SetTeam: -1 with 3 teams maps to 2; with none registered, None is
            // returned instead.
            int safeIndex = ((teamId % TeamIndices.Count) + TeamIndices.Count) % TeamIndices.Count;
            return TeamIndices[safeIndex];
        }

        internal static bool IsPvPTeam(TeamIndex teamIndex)
        {
            return TeamIds.ContainsKey(teamIndex);
        }

        internal static bool TryGetPvPTeamId(TeamIndex teamIndex, out int teamId)
        {
            // False for any TeamIndex not registered here, such as the game's own teams.
            return TeamIds.TryGetValue(teamIndex, out teamId);
        }
    }
}
