/*
 * Adds server console commands to inspect PvP state and move a participating player to a team, and
 * hooks the chat say command so that messages starting with a fixed prefix become lobby team
 * selections instead of chat. Install and Uninstall each change the hook only once, guarded by the
 * installed flag. A prefixed message is consumed whether it is accepted or rejected, and only
 * unprefixed messages reach the original say handler. Team changes go through PvPTeamManager,
 * while team counts and TeamIndex lookups come from PvPTeamRegistry.
 */
using System;
using System.Linq;
using PvPMode.Config;
using PvPMode.Debugging;
using PvPMode.Teams;
using RoR2;
using UnityEngine.Networking;

namespace PvPMode.Debugging
{
    internal static class PvPCommands
    {
        /// <summary>
        /// Marks a say command as a lobby team selection; the text after the prefix must parse as
        /// an integer team id.
        /// </summary>
        internal const string LobbyTeamMessagePrefix = "PRITANOR_PVP_TEAM:";

        /// <summary>
        /// Prevents double subscription: a second Install, or an Uninstall without a prior Install,
        /// does nothing.
        /// </summary>
        private static bool installed;

        internal static void Install()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            On.RoR2.Chat.CCSay += ChatCCSay;
        }

        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            On.RoR2.Chat.CCSay -= ChatCCSay;
        }

        [ConCommand(commandName = "pvp_status", flags = ConVarFlags.ExecuteOnServer, helpText = "Print PvP mode state, assignments, and damage multipliers.")]
        private static void Status(ConCommandArgs args)
        {
            Plugin.Log.LogMessage($"PvP active={Plugin.IsPvPModeActive}, assignment={PvPConfig.AssignmentMode.Value}, registeredTeams={PvPTeamRegistry.Count}");
            Plugin.Log.LogMessage($"Damage P>P={PvPConfig.PlayerToPlayerDamage.Value}, M>P={PvPConfig.MinionToPlayerDamage.Value}, P>M={PvPConfig.PlayerToMinionDamage.Value}, M>M={PvPConfig.MinionToMinionDamage.Value}");
            foreach (var pair in PvPTeamManager.GetAssignments())
            {
                // Assignments hold zero-based team ids, so id 0 prints as PvP team 1.
                Plugin.Log.LogMessage($"{pair.Key.userName}: PvP team {pair.Value + 1}, TeamIndex={PvPTeamRegistry.GetTeamIndex(pair.Value)}");
            }
        }

        [ConCommand(commandName = "pvp_list_teams", flags = ConVarFlags.ExecuteOnServer, helpText = "List registered PvP teams.")]
        private static void ListTeams(ConCommandArgs args)
        {
            // Prints each registry slot by its zero-based id, the same id that pvp_set_team and
            // lobby messages take.
            for (int i = 0; i < PvPTeamRegistry.Count; i++)
            {
                Plugin.Log.LogMessage($"{i}: {PvPTeamRegistry.GetTeamIndex(i)}");
            }
        }

        [ConCommand(commandName = "pvp_set_team", flags = ConVarFlags.ExecuteOnServer | ConVarFlags.SenderMustBeServer, helpText = "pvp_set_team <playerIndex> <teamId>")]
        private static void SetTeam(ConCommandArgs args)
        {
            // Rejects the call when no server is running, reporting the failure as a console
            // command error.
            if (!NetworkServer.active)
            {
                throw new ConCommandException("Server only.");
            }

            int playerIndex = args.GetArgInt(0);
            int teamId = args.GetArgInt(1);
            // Player indices count only live, participating users in readOnlyInstancesList order,
            // so the same index can point at a different player after someone joins or leaves.
            NetworkUser[] users = NetworkUser.readOnlyInstancesList.Where(user => user && user.isParticipating).ToArray();
            if (playerIndex < 0 || playerIndex >= users.Length)
            {
                throw new ConCommandException("Player index is out of range.");
            }

            if (!PvPTeamManager.SetTeam(users[playerIndex], teamId))
            {
                throw new ConCommandException("Team change failed.");
            }

            // Printed team number is the one SetTeam applied after wrapping the id; with 3 teams,
            // id 4 prints as team 2 and id -1 as team 3.
            Plugin.Log.LogMessage($"Moved {users[playerIndex].userName} to PvP team {PvPTeamManager.GetAssignments()[users[playerIndex]] + 1}.");
        }

        private static void ChatCCSay(On.RoR2.Chat.orig_CCSay orig, ConCommandArgs args)
        {
            // An empty argument list, or text without the prefix, is passed straight to the
            // original say handler.
            if (args.Count < 1 || !args[0].StartsWith(LobbyTeamMessagePrefix, StringComparison.Ordinal))
            {
                orig(args);
                return;
            }

            string value = args[0].Substring(LobbyTeamMessagePrefix.Length);
            // Accepted ids run from -1 to Count - 1, so with 3 registered teams -1, 0, 1 and 2
            // pass and 3 fails; selections are also refused off the server, without a sender, or
            // when the PvP mode is not the one chosen in the pregame lobby.
            if (!NetworkServer.active
                || !args.sender
                || !IsPvPLobbySelected()
                || !int.TryParse(value, out int teamId)
                || teamId < -1
                || teamId >= PvPTeamRegistry.Count)
            {
                Plugin.Log.LogWarning($"Rejected an invalid PvP lobby team selection message.");
                // Returning without calling orig keeps the prefixed text out of chat.
                return;
            }

            if (!PvPTeamManager.SetLobbySelection(args.sender, teamId))
            {
                Plugin.Log.LogWarning($"Could not apply the lobby team selection sent by {args.sender.userName}.");
            }
        }

        private static bool IsPvPLobbySelected()
        {
            PreGameController controller = PreGameController.instance;
            if (!controller)
            {
                return false;
            }

            // Identifies the selected game mode by its run prefab's object name, so renaming that
            // prefab would cause every lobby selection to be rejected.
            Run run = GameModeCatalog.GetGameModePrefabComponent(controller.gameModeIndex);
            return run && run.gameObject.name == "PritaNorPvPModeRun";
        }
    }
}
