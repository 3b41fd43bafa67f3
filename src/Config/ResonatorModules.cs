/*
 * Keeps the add-on's module switches as one lobby state that the host sets and the room shares,
 * and decides which copy of that state the game uses. On the host or offline the state is read
 * from the bound config entries. A connected client uses the last State message the host sent, and
 * uses its own config until one arrives. A config change broadcasts a fresh State and raises
 * StateChanged, and RequestSync lets a client ask the host for it. At run start the lobby state is
 * copied and drives every …Active value until the run is destroyed.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.Networking;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Config
{
    /// <summary>
    /// Module switches, host-controlled and synced to the room. The host's config is the lobby
    /// state; a client keeps the last state the host sent. What runs (the …Active values) is the
    /// lobby state, frozen at run start for the length of the run.
    /// </summary>
    internal static class ResonatorModules
    {
        internal enum ModuleKind { Difficulties, Artifacts, PvP }

        /// <summary>
        /// Message type ids for the request and the state broadcast; the host and the clients
        /// register their handlers under these same values.
        /// </summary>
        private const short RequestType = 19850, StateType = 19851;
        private static ConfigEntry<bool> difficulties, artifacts, pvp;
        private static ConfigEntry<string> commandStages;
        private static ManualLogSource log;
        /// <summary>
        /// Last state from the host; it is cleared when the client stops or on Uninstall, after
        /// which Lobby reads the local config again.
        /// </summary>
        private static State received;
        /// <summary>
        /// Copy of the lobby state taken at run start; while it is set, every …Active value reads
        /// it instead of the live lobby state.
        /// </summary>
        private static State frozen;

        internal static ConfigEntry<bool> CommandTooltipsEnabled { get; private set; }
        internal static ConfigEntry<bool> ButianVariantsEnabled { get; private set; }
        /// <summary>
        /// Raised after a config change, a received state or a client stop, but not by Freeze or
        /// Thaw.
        /// </summary>
        internal static event Action StateChanged;

        internal static bool DifficultiesActive => Active.Difficulties;
        internal static bool ArtifactsActive => Active.Artifacts;
        internal static bool PvPActive => Active.PvP;
        internal static string LobbyCommandStages => Lobby.CommandStages;

        /// <summary>
        /// Every switch, in the order the options page shows them.
        /// </summary>
        internal static ConfigEntryBase[] Entries => new ConfigEntryBase[]
        {
            difficulties, artifacts, pvp, ButianVariantsEnabled, CommandTooltipsEnabled, commandStages
        };

        /// <summary>
        /// Because the frozen copy wins during a run, a host switch changed mid-run alters Lobby
        /// but not what runs.
        /// </summary>
        private static State Active => frozen ?? Lobby;

        /// <summary>
        /// A connected client reads the host's state; the host and an offline game read the config.
        /// </summary>
        private static State Lobby => !NetworkServer.active && received != null ? received : FromConfig();

        /// <summary>
        /// Builds a new State on each call, so no caller shares an instance with another.
        /// </summary>
        private static State FromConfig() => new State
        {
            Difficulties = difficulties.Value, Artifacts = artifacts.Value, PvP = pvp.Value, CommandStages = commandStages.Value
        };

        /// <summary>
        /// Must run before Install, because Install, Entries and FromConfig use these entries and
        /// would throw on null fields otherwise.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            difficulties = config.Bind("Modules", "Difficulties", true, "The add-on's difficulties, Butian variants and difficulty rules.");
            artifacts = config.Bind("Modules", "Artifacts", true, "The add-on's artifacts and the Command stage rule.");
            pvp = config.Bind("Modules", "PvP", true, "The PvP game mode.");
            ButianVariantsEnabled = config.Bind("Modules", "ButianVariants", true, "Offer the accelerating Butian variants in the lobby.");
            CommandTooltipsEnabled = config.Bind("Modules", "CommandTooltips", true, "Show item tooltips on the Command choice buttons.");
            commandStages = config.Bind("Modules", "CommandStages", "*", "Stages with Command on, for example 1-3,16+; * is every stage.");
        }

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            // Only the three module switches and the stage expression trigger a sync; the Butian
            // and tooltip switches stay local and are not part of State.
            foreach (var entry in new[] { difficulties, artifacts, pvp }) entry.SettingChanged += OnConfigChanged;
            commandStages.SettingChanged += OnConfigChanged;
            NetworkManagerSystem.onStartServerGlobal += ServerStart;
            NetworkManagerSystem.onStartClientGlobal += ClientStart;
            NetworkManagerSystem.onStopClientGlobal += ClientStop;
            // Freeze and Thaw bracket the lifetime of each run.
            Run.onRunStartGlobal += Freeze;
            Run.onRunDestroyGlobal += Thaw;
            log.LogInfo("Module switches: host-controlled lobby state installed.");
        }

        internal static void Uninstall()
        {
            foreach (var entry in new[] { difficulties, artifacts, pvp }) entry.SettingChanged -= OnConfigChanged;
            commandStages.SettingChanged -= OnConfigChanged;
            NetworkManagerSystem.onStartServerGlobal -= ServerStart;
            NetworkManagerSystem.onStartClientGlobal -= ClientStart;
            NetworkManagerSystem.onStopClientGlobal -= ClientStop;
            Run.onRunStartGlobal -= Freeze;
            Run.onRunDestroyGlobal -= Thaw;
            received = null;
            frozen = null;
        }

        internal static bool GetLobbyEnabled(ModuleKind module) => module switch
        {
            ModuleKind.Difficulties => Lobby.Difficulties,
            ModuleKind.Artifacts => Lobby.Artifacts,
            _ => Lobby.PvP,
        };

        /// <summary>
        /// Host only; the change is saved to the host's config and sent to every client.
        /// </summary>
        internal static void SetHostEnabled(ModuleKind module, bool enabled)
        {
            // Clients return without effect. On the host, assigning Value raises SettingChanged,
            // which runs OnConfigChanged and broadcasts the new state.
            if (!NetworkServer.active) return;
            (module == ModuleKind.Difficulties ? difficulties : module == ModuleKind.Artifacts ? artifacts : pvp).Value = enabled;
        }

        internal static bool SetHostCommandStages(string expression)
        {
            // Refused on clients, during a run and for null. The expression is not validated here,
            // so any string is stored and synced.
            if (!NetworkServer.active || Run.instance || expression == null) return false;
            commandStages.Value = expression;
            return true;
        }

        /// <summary>
        /// The host sends its state to everyone; a client asks the host for it.
        /// </summary>
        internal static void RequestSync()
        {
            // The host answers every request by broadcasting to all clients, not only to the one
            // that asked.
            if (NetworkServer.active)
            {
                NetworkServer.SendToAll(StateType, FromConfig());
                return;
            }
            var client = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.client : null;
            // Without a connected client the request is skipped.
            if (client is not null && client.isConnected) client.Send(RequestType, new Request());
        }

        private static void OnConfigChanged(object sender, EventArgs args)
        {
            RequestSync();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Any Request message from a client triggers a full broadcast through RequestSync.
        /// </summary>
        private static void ServerStart() => NetworkServer.RegisterHandler(RequestType, _ => RequestSync());

        private static void ClientStart(NetworkClient client) => client.RegisterHandler(StateType, ReceiveState);

        private static void ClientStop()
        {
            received = null;
            StateChanged?.Invoke();
        }

        private static void ReceiveState(NetworkMessage message)
        {
            received = message.ReadMessage<State>();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// A client freezes whatever it last received, or its own config if nothing has arrived.
        /// </summary>
        private static void Freeze(Run run) => frozen = Lobby;

        private static void Thaw(Run run) => frozen = null;

        internal sealed class Request : MessageBase
        {
        }

        internal sealed class State : MessageBase
        {
            /// <summary>
            /// These defaults match the defaults of the bound config entries.
            /// </summary>
            internal bool Difficulties = true, Artifacts = true, PvP = true;
            internal string CommandStages = "*";

            public override void Serialize(NetworkWriter writer)
            {
                // Deserialize must read the same fields in the same order and with the same types.
                writer.Write(Difficulties); writer.Write(Artifacts); writer.Write(PvP); writer.Write(CommandStages);
            }

            public override void Deserialize(NetworkReader reader)
            {
                Difficulties = reader.ReadBoolean(); Artifacts = reader.ReadBoolean(); PvP = reader.ReadBoolean(); CommandStages = reader.ReadString();
            }
        }
    }
}
