/*
 * Runs the match rules on the server during a PvP run. At run start it resets state, records each
 * assigned participating player with the configured lives and their team, announces the mode, and
 * for timed matches starts a coroutine that judges the score when time runs out. Deaths reduce
 * lives and credit kills across teams. In limited-lives mode, a death that leaves zero lives
 * schedules a delayed check for a last viable team, and a disconnect runs that check at once.
 * endingTriggered latches the ending, after which deaths are ignored and the game-over begins two
 * seconds later.
 */
using BepInEx.Configuration;
using PvPMode.Config;
using PvPMode.Teams;
using RoR2;
using RoR2.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace PvPMode.Match {
    /// <summary>
    /// Tracks active-run PvP match rules: life counts, separate team scores,
    /// timed-round state, and final match endings.
    /// </summary>
    internal static class PvPMatchManager {
        /// <summary>
        /// Lives per user in limited-lives mode; a user missing from this map counts as having the
        /// full configured number.
        /// </summary>
        private static readonly Dictionary<NetworkUser, int> RemainingLives = new();
        private static readonly Dictionary<int, int> TeamKills = new();
        /// <summary>
        /// Teams that have taken part in this run; a last-team-standing win needs at least two of
        /// them.
        /// </summary>
        private static readonly HashSet<int> MatchTeams = new();
        /// <summary>
        /// Users who left. They stay in the other maps but no longer make their team viable or
        /// count as participating.
        /// </summary>
        private static readonly HashSet<NetworkUser> DisconnectedUsers = new();

        private static Run activeRun;
        private static bool installed;
        private static bool endingTriggered;
        /// <summary>
        /// Set when a timed match ends in a tie; from then on, every cross-team kill rechecks for a
        /// sole leader.
        /// </summary>
        private static bool overtime;

        internal static bool IsEndingTriggered => endingTriggered;

        internal static void Install() {
            if (installed) return;
            installed = true;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            PlayerCharacterMasterController.onLinkedToNetworkUserServerGlobal += OnPlayerLinked;
            NetworkUser.onNetworkUserLost += OnNetworkUserLost;
        }

        internal static void Uninstall() {
            if (!installed) return;
            installed = false;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            PlayerCharacterMasterController.onLinkedToNetworkUserServerGlobal -= OnPlayerLinked;
            NetworkUser.onNetworkUserLost -= OnNetworkUserLost;
            ResetState();
        }

        /// <summary>
        /// State is reset first even when the new run is not PvP, so nothing carries over from an
        /// earlier run.
        /// </summary>
        private static void OnRunStart(Run run) {
            ResetState();
            if (!Plugin.IsPvPModeActive || !NetworkServer.active) return;

            activeRun = run;
            foreach (var (user, teamId) in PvPTeamManager.GetAssignments()) {
                if (user && user.isParticipating) AddPlayer(user, teamId);
            }
            AnnounceMatchStart();
            if (PvPConfig.CurrentMatchMode == PvPConfig.MatchModeKind.TimedKills) {
                Plugin.Instance.StartCoroutine(TimedMatchRoutine(run));
            }
        }

        private static void OnRunDestroy(Run run) {
            ResetState();
        }

        /// <summary>
        /// Covers players linked to a master after the run started. TryAdd keeps the lives already
        /// recorded for a user seen before.
        /// </summary>
        private static void OnPlayerLinked(PlayerCharacterMasterController controller) {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !controller || !controller.networkUser) return;
            if (PvPTeamManager.TryGetTeamId(controller.networkUser, out int teamId)) {
                AddPlayer(controller.networkUser, teamId);
            }
        }

        private static void AddPlayer(NetworkUser user, int teamId) {
            DisconnectedUsers.Remove(user);
            // The lives setting is floored at 1, so a configured 0 or a negative value gives one
            // life.
            RemainingLives.TryAdd(user, Math.Max(1, PvPConfig.LivesPerPlayer.Value));
            TeamKills.TryAdd(teamId, 0);
            MatchTeams.Add(teamId);
        }

        private static void OnNetworkUserLost(NetworkUser user) {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !user) return;
            DisconnectedUsers.Add(user);

            if (PvPConfig.CurrentMatchMode == PvPConfig.MatchModeKind.LimitedLives) {
                EvaluateLimitedLivesWinner();
            }
        }

        /// <summary>
        /// Handles every death during PvP on the server. Lives drop only for player victims, and
        /// kills score only when they cross teams.
        /// </summary>
        private static void OnCharacterDeath(DamageReport report) {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || endingTriggered) return;

            CharacterMaster victim = report.victimMaster;
            PlayerCharacterMasterController controller = victim ? victim.playerCharacterMasterController : null;
            NetworkUser victimUser = controller ? controller.networkUser : null;
            if (!victimUser) return;

            bool elimination = false;
            if (PvPConfig.CurrentMatchMode == PvPConfig.MatchModeKind.LimitedLives) {
                // Lives are floored at 0, and a further death at 0 still counts as an elimination
                // and schedules another check.
                int newLives = Math.Max(0, GetRemainingLives(victimUser) - 1);
                RemainingLives[victimUser] = newLives;
                Broadcast("PRITANOR_PVP_MATCH_LIVES_MESSAGE", victimUser.userName, newLives.ToString());
                elimination = newLives == 0;
            }

            if (TryGetValidKillerTeam(report, out int killerTeamId, out int victimTeamId)) {
                // A team without a recorded score starts at 1.
                int newKillCount = TeamKills.TryGetValue(killerTeamId, out int existingKills)
                    ? existingKills + 1
                    : 1;
                TeamKills[killerTeamId] = newKillCount;
                MatchTeams.Add(killerTeamId);
                MatchTeams.Add(victimTeamId);
                Broadcast(
                    "PRITANOR_PVP_MATCH_SCORE_MESSAGE",
                    PvPTeamRegistry.GetTeamNameToken(killerTeamId),
                    newKillCount.ToString());

                if (PvPConfig.CurrentMatchMode == PvPConfig.MatchModeKind.TimedKills && overtime) {
                    EvaluateTimedWinner();
                }
            }

            if (elimination) {
                // A Seeker revive can restore an eliminated player shortly after
                // this event. Evaluate once that window has elapsed.
                Plugin.Instance.StartCoroutine(EvaluateLimitedLivesAfterReviveWindow());
            }
        }

        /// <summary>
        /// Skipped if an ending happened or the match mode changed during the wait.
        /// </summary>
        private static IEnumerator EvaluateLimitedLivesAfterReviveWindow() {
            yield return new WaitForSeconds(2.5f);
            if (Plugin.IsPvPModeActive && NetworkServer.active && !endingTriggered &&
                PvPConfig.CurrentMatchMode == PvPConfig.MatchModeKind.LimitedLives) {
                EvaluateLimitedLivesWinner();
            }
        }

        private static bool TryGetValidKillerTeam(DamageReport report, out int killerTeamId, out int victimTeamId) {
            killerTeamId = -1;
            victimTeamId = -1;
            if (!report.victimMaster || !PvPTeamManager.TryGetTeamId(report.victimMaster, out victimTeamId)) {
                return false;
            }

            // Uses the attacker owner's master when the attacker has no master of its own.
            CharacterMaster killer = report.attackerMaster ? report.attackerMaster : report.attackerOwnerMaster;
            if (!killer || !PvPTeamManager.TryGetTeamId(killer, out killerTeamId)) return false;

            // Environmental hazards, disconnect damage, self-damage, and teammate
            // friendly fire must not grant the finishing match point.
            return killerTeamId != victimTeamId;
        }

        /// <summary>
        /// A team is viable while any participating, connected member has lives left or a living
        /// body. One viable team out of two or more registered teams wins, and no viable team ends
        /// the match with the loss ending; otherwise nothing happens. Returns at once when no teams
        /// are registered.
        /// </summary>
        private static void EvaluateLimitedLivesWinner() {
            if (MatchTeams.Count == 0) return;

            HashSet<int> viableTeams = new();
            foreach (var (user, teamId) in PvPTeamManager.GetAssignments()) {
                bool hasLivingBody = user &&
                    user.master &&
                    user.master.hasBody &&
                    user.master.GetBody() &&
                    user.master.GetBody().healthComponent &&
                    user.master.GetBody().healthComponent.alive;
                if (user && user.isParticipating && !DisconnectedUsers.Contains(user) &&
                    (GetRemainingLives(user) > 0 || hasLivingBody)) {
                    viableTeams.Add(teamId);
                }
            }

            if (viableTeams.Count == 1 && MatchTeams.Count >= 2) {
                TriggerWinner(viableTeams.First());
                return;
            }

            if (viableTeams.Count == 0) {
                TriggerNoViableTeams();
            }
        }

        private static IEnumerator TimedMatchRoutine(Run run) {
            // The deadline is measured on the run stopwatch from the moment the routine starts,
            // with a minimum of one minute: a 10-minute limit started at 30 s ends at 630 s. The
            // routine polls once per second and stops early if the run changes or an ending fires.
            float finishTime = run.GetRunStopwatch() + Math.Max(1, PvPConfig.TimeLimitMinutes.Value) * 60f;
            while (activeRun == run && Plugin.IsPvPModeActive && !endingTriggered && run.GetRunStopwatch() < finishTime) {
                yield return new WaitForSeconds(1f);
            }
            if (activeRun != run || !Plugin.IsPvPModeActive || endingTriggered) yield break;
            EvaluateTimedWinner();
        }

        /// <summary>
        /// Compares kills among teams that still have a connected participant, with teams that have
        /// no kills counting as 0. A sole leader wins. A tie such as 3, 3, 1 starts overtime once,
        /// and each later cross-team kill calls this again until one team leads.
        /// </summary>
        private static void EvaluateTimedWinner() {
            int[] participatingTeams = PvPTeamManager.GetAssignments()
                .Where(pair => pair.Key && pair.Key.isParticipating && !DisconnectedUsers.Contains(pair.Key))
                .Select(pair => pair.Value)
                .Distinct()
                .ToArray();
            if (participatingTeams.Length == 0) return;

            int highScore = participatingTeams.Max(teamId => TeamKills.TryGetValue(teamId, out int kills) ? kills : 0);
            int[] leaders = participatingTeams
                .Where(teamId => (TeamKills.TryGetValue(teamId, out int kills) ? kills : 0) == highScore)
                .ToArray();

            if (leaders.Length == 1) {
                TriggerWinner(leaders[0]);
            } else if (!overtime) {
                overtime = true;
                Broadcast("PRITANOR_PVP_MATCH_OVERTIME");
            }
        }

        /// <summary>
        /// Latching endingTriggered means the first caller decides the result and every later
        /// evaluation stops here.
        /// </summary>
        private static void TriggerWinner(int teamId) {
            if (endingTriggered) return;
            endingTriggered = true;
            Broadcast("PRITANOR_PVP_MATCH_WINNER", PvPTeamRegistry.GetTeamNameToken(teamId));
            Plugin.Log.LogInfo($"PvP match won by team {teamId + 1}.");
            Plugin.Instance.StartCoroutine(FinishMatchAfterAnnouncement());
        }

        private static void TriggerNoViableTeams() {
            if (endingTriggered) return;
            endingTriggered = true;
            Broadcast("PRITANOR_PVP_MATCH_NO_VIABLE_TEAMS");
            Plugin.Log.LogInfo("PvP match ended because no team has any lives or living players remaining.");
            Plugin.Instance.StartCoroutine(FinishMatchAfterAnnouncement(true));
        }

        /// <summary>
        /// Waits two seconds after the announcement, then ends the run with either the match ending
        /// or the loss ending. If the server, run or ending is unavailable, it only logs an error.
        /// </summary>
        private static IEnumerator FinishMatchAfterAnnouncement(bool useLossEnding = false) {
            yield return new WaitForSeconds(2f);

            GameEndingDef ending = useLossEnding ? Plugin.GetLossEnding() : Plugin.GetMatchEnding();
            Run run = Run.instance;
            if (NetworkServer.active && run != null && run && ending != null && ending) {
                Plugin.Log.LogInfo($"Beginning PvP game over with ending '{ending.cachedName}' (loss={useLossEnding}).");
                run.BeginGameOver(ending);
            } else {
                Plugin.Log.LogError(
                    $"Could not begin PvP game over: server={NetworkServer.active}, " +
                    $"run={BooleanText(Run.instance)}, ending={BooleanText(ending)}.");
            }
        }

        private static string BooleanText(UnityEngine.Object value) => value ? "available" : "missing";

        private static void AnnounceMatchStart() {
            switch (PvPConfig.CurrentMatchMode) {
                case PvPConfig.MatchModeKind.LimitedLives:
                    Broadcast("PRITANOR_PVP_MATCH_START_LIVES", PvPConfig.LivesPerPlayer.Value.ToString());
                    break;
                case PvPConfig.MatchModeKind.Unlimited:
                    Broadcast("PRITANOR_PVP_MATCH_START_UNLIMITED");
                    break;
                case PvPConfig.MatchModeKind.TimedKills:
                    Broadcast("PRITANOR_PVP_MATCH_START_TIMED", PvPConfig.TimeLimitMinutes.Value.ToString());
                    break;
            }
        }

        /// <summary>
        /// Outside limited-lives mode everyone may respawn while the match runs. In limited lives,
        /// a player master needs lives left, and a master with no player controller gets false.
        /// </summary>
        internal static bool CanRespawn(CharacterMaster master) {
            if (!Plugin.IsPvPModeActive || endingTriggered || !master) return false;
            if (PvPConfig.CurrentMatchMode != PvPConfig.MatchModeKind.LimitedLives) return true;

            PlayerCharacterMasterController controller = master.playerCharacterMasterController;
            return controller && controller.networkUser && GetRemainingLives(controller.networkUser) > 0;
        }

        /// <summary>
        /// Setting lives to 1 makes the player's team count as viable again when the delayed winner
        /// check runs.
        /// </summary>
        internal static void PrepareSeekerRevive(CharacterMaster master) {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || endingTriggered || !master ||
                PvPConfig.CurrentMatchMode != PvPConfig.MatchModeKind.LimitedLives) {
                return;
            }

            PlayerCharacterMasterController controller = master.playerCharacterMasterController;
            NetworkUser user = controller ? controller.networkUser : null;
            if (!user || GetRemainingLives(user) > 0) return;

            // The Seeker should only wake eliminated teammates. It must not
            // change a teammate who still has lives remaining.
            RemainingLives[user] = 1;
            Broadcast("PRITANOR_PVP_MATCH_SEEKER_LIFE", user.userName);
            Plugin.Log.LogInfo($"Seeker restored one limited life to eliminated player {user.userName}.");
        }

        /// <summary>
        /// An unknown user reports the configured lives floored at 1, the same value AddPlayer
        /// would store.
        /// </summary>
        internal static int GetRemainingLives(NetworkUser user) =>
            RemainingLives.TryGetValue(user, out int lives)
                ? lives
                : Math.Max(1, PvPConfig.LivesPerPlayer.Value);

        internal static int GetTeamKills(int teamId) =>
            TeamKills.TryGetValue(teamId, out int kills) ? kills : 0;

        private static void Broadcast(string token, params string[] parameters) {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage {
                baseToken = token,
                paramTokens = parameters
            });
        }

        /// <summary>
        /// Clearing activeRun also makes a running timed coroutine exit on its next poll.
        /// </summary>
        private static void ResetState() {
            activeRun = null;
            endingTriggered = false;
            overtime = false;
            RemainingLives.Clear();
            TeamKills.Clear();
            MatchTeams.Clear();
            DisconnectedUsers.Clear();
        }
    }
}
