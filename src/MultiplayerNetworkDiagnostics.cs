/*
 * Writes tagged multiplayer diagnostics to a BepInEx log source. Install subscribes handlers to
 * networking, network-user, run and stage events, and starts a coroutine that takes a snapshot
 * every 15 real-time seconds while a remote connection exists. Each handler runs inside SafeLog,
 * so a failure while logging is written to the log and never reaches the game's event. Event and
 * snapshot numbers come from two static counters, so related lines can be matched up. Unity log
 * messages feed a send-failure counter whose totals are printed with every snapshot. Uninstall
 * reverses the subscriptions, stops the coroutine and clears the counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty {
    internal static class MultiplayerNetworkDiagnostics {
        /// <summary>
        /// Real-time seconds between periodic snapshots; the install message prints it with no
        /// decimals.
        /// </summary>
        private const float SnapshotInterval = 15f;
        /// <summary>
        /// A connection whose last message is at least this many seconds old is logged as a warning
        /// in snapshots.
        /// </summary>
        private const float StalledConnectionSeconds = 10f;
        /// <summary>
        /// Plugin whose coroutine runs the monitor; Uninstall needs it to stop that coroutine.
        /// </summary>
        private static BaseUnityPlugin owner;
        private static ManualLogSource log;
        private static Coroutine monitorCoroutine;
        /// <summary>
        /// Guards Install and Uninstall against repeated calls and keeps the monitor loop running
        /// while true.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Neither sequence is reset by Uninstall, so numbering continues across a reinstall.
        /// </summary>
        private static int eventSequence;
        private static int snapshotSequence;
        /// <summary>
        /// Filled by OnUnityLog and read by every snapshot; each Describe call moves its delta
        /// baseline.
        /// </summary>
        private static readonly NetworkSendFailureCounters SendFailures = new NetworkSendFailureCounters();

        /// <summary>
        /// The object field is the identity hash from RuntimeHelpers, which ignores any override,
        /// so the same connection object shows the same number in every line. A lastMessageTime of
        /// 0 is treated as no message yet and prints idleSeconds=n/a; otherwise idle time is
        /// Time.time minus it, clamped at zero. Example: lastMessageTime 100.0 and Time.time 112.34
        /// give idleSeconds=12.3.
        /// </summary>
        internal static string DescribeConnection(string role, NetworkConnection connection) {
            var messageAge = connection.lastMessageTime > 0f
                ? Math.Max(0f, Time.time - connection.lastMessageTime).ToString("0.0", CultureInfo.InvariantCulture)
                : "n/a";
            var description = $"role={role} type={connection.GetType().Name} object={System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(connection)} " +
                $"hostId={connection.hostId} connId={connection.connectionId} " +
                $"connected={connection.isConnected} ready={connection.isReady} error={connection.lastError} " +
                "lastMessageRaw=" + connection.lastMessageTime.ToString("0.0", CultureInfo.InvariantCulture) + " idleSeconds=" + messageAge + " " +
                $"controllers={connection.playerControllers?.Count ?? 0} ownedObjects={connection.clientOwnedObjects?.Count ?? 0}";
            // The statistics calls are guarded on their own, so if they throw, the basic
            // description is still returned with only the exception type name added.
            try {
                connection.GetStatsOut(out var outMessageCount, out var bufferedMessageCount, out var outMessageBytes,
                    out var bufferedMessagesPerSecond);
                connection.GetStatsIn(out var inMessageCount, out var inMessageBytes);
                return description +
                    $" hlapiStats=partial hlapiOutMsgs={outMessageCount} hlapiOutBytes={outMessageBytes} " +
                    $"hlapiBufferedMsgs={bufferedMessageCount} hlapiBufferedPerSec={bufferedMessagesPerSecond} " +
                    $"hlapiInMsgs={inMessageCount} hlapiInBytes={inMessageBytes}";
            } catch (Exception statisticsException) {
                return description + " hlapiStats=unavailable statsError=" + statisticsException.GetType().Name;
            }
        }

        /// <summary>
        /// A second call returns before subscribing again, so handlers never run twice per event.
        /// </summary>
        internal static void Install(BaseUnityPlugin plugin, ManualLogSource logger) {
            if (installed) {
                return;
            }
            installed = true;
            owner = plugin;
            log = logger;
            // Counters start from zero for each install, which is what
            // sendFailuresScope=plugin-session in Describe reports.
            SendFailures.Reset();
            Application.logMessageReceived += OnUnityLog;
            NetworkManagerSystem.onStartGlobal += OnNetworkManagerStart;
            NetworkManagerSystem.onStartClientGlobal += OnStartClient;
            NetworkManagerSystem.onStopClientGlobal += OnStopClient;
            NetworkManagerSystem.onClientConnectGlobal += OnClientConnect;
            NetworkManagerSystem.onClientDisconnectGlobal += OnClientDisconnect;
            NetworkManagerSystem.onStartHostGlobal += OnStartHost;
            NetworkManagerSystem.onStopHostGlobal += OnStopHost;
            NetworkManagerSystem.onStartServerGlobal += OnStartServer;
            NetworkManagerSystem.onStopServerGlobal += OnStopServer;
            NetworkManagerSystem.onServerConnectGlobal += OnServerConnect;
            NetworkManagerSystem.onServerDisconnectGlobal += OnServerDisconnect;
            NetworkManagerSystem.onServerSceneChangedGlobal += OnServerSceneChanged;
            NetworkUser.onPostNetworkUserStart += OnNetworkUserStart;
            NetworkUser.onNetworkUserLost += OnNetworkUserLost;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Stage.onStageStartGlobal += OnStageStart;
            monitorCoroutine = plugin.StartCoroutine(MonitorConnections());
            // Uses the logger argument directly for the install line; the context line goes
            // through LogInfo, which reads the log field set above.
            SafeLog(() => {
                logger.LogInfo($"[NET-DIAG] Installed multiplayer disconnect diagnostics; interval={SnapshotInterval:0}s; {DescribeDirectConnect()}.");
                LogContext("install");
            });
        }

        /// <summary>
        /// Removes exactly the handlers Install added. Clearing installed also makes the monitor
        /// loop exit at its next wake-up.
        /// </summary>
        internal static void Uninstall() {
            if (!installed) {
                return;
            }
            installed = false;
            Application.logMessageReceived -= OnUnityLog;
            NetworkManagerSystem.onStartGlobal -= OnNetworkManagerStart;
            NetworkManagerSystem.onStartClientGlobal -= OnStartClient;
            NetworkManagerSystem.onStopClientGlobal -= OnStopClient;
            NetworkManagerSystem.onClientConnectGlobal -= OnClientConnect;
            NetworkManagerSystem.onClientDisconnectGlobal -= OnClientDisconnect;
            NetworkManagerSystem.onStartHostGlobal -= OnStartHost;
            NetworkManagerSystem.onStopHostGlobal -= OnStopHost;
            NetworkManagerSystem.onStartServerGlobal -= OnStartServer;
            NetworkManagerSystem.onStopServerGlobal -= OnStopServer;
            NetworkManagerSystem.onServerConnectGlobal -= OnServerConnect;
            NetworkManagerSystem.onServerDisconnectGlobal -= OnServerDisconnect;
            NetworkManagerSystem.onServerSceneChangedGlobal -= OnServerSceneChanged;
            NetworkUser.onPostNetworkUserStart -= OnNetworkUserStart;
            NetworkUser.onNetworkUserLost -= OnNetworkUserLost;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Stage.onStageStartGlobal -= OnStageStart;
            // The cast to object tests the plain reference and bypasses Unity's destroyed-object
            // equality.
            if ((object)owner != null && monitorCoroutine != null) {
                owner.StopCoroutine(monitorCoroutine);
            }
            monitorCoroutine = null;
            owner = null;
            // The log source is dropped last, so any later LogInfo or LogWarning call does
            // nothing.
            SendFailures.Reset();
            log = null;
        }

        /// <summary>
        /// One WaitForSecondsRealtime instance is reused. Because it uses real time, game time
        /// scale does not change the interval. The first snapshot comes 15 seconds after start.
        /// </summary>
        private static IEnumerator MonitorConnections() {
            var wait = new WaitForSecondsRealtime(SnapshotInterval);
            while (installed) {
                yield return wait;
                // No periodic snapshot is taken offline or when the host has only its own local
                // client.
                if (HasRemoteConnection()) {
                    SafeLog(() => LogSnapshot("periodic"));
                }
            }
        }

        /// <summary>
        /// A client without an active server is connected to someone else's host, so it returns
        /// true. An active server returns true only if it has a non-null connection that is not the
        /// in-process local one. If neither is active, it returns false.
        /// </summary>
        private static bool HasRemoteConnection() {
            if (NetworkClient.active && !NetworkServer.active) {
                return true;
            }
            if (!NetworkServer.active) {
                return false;
            }
            foreach (var connection in NetworkServer.connections) {
                if (connection != null && !IsLocalConnection(connection)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Detects the host's in-process connection by its runtime type name containing
        /// "LocalConnection", ignoring case.
        /// </summary>
        private static bool IsLocalConnection(NetworkConnection connection) {
            return connection.GetType().Name.IndexOf("LocalConnection", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void OnNetworkManagerStart() {
            SafeLog(() => LogEvent("network-manager-start", null, false));
        }

        /// <summary>
        /// Start handlers log manager context. Stop, connect and disconnect handlers log a full
        /// snapshot instead, and stop and disconnect events are logged as warnings.
        /// </summary>
        private static void OnStartClient(NetworkClient client) {
            SafeLog(() => {
                LogEvent("client-start", client?.connection, false);
                LogContext("client-start");
            });
        }

        /// <summary>
        /// This event carries no connection, so the one still held by the manager's client is
        /// described, if any.
        /// </summary>
        private static void OnStopClient() {
            SafeLog(() => {
                LogEvent("client-stop", GetClientConnection(), true);
                LogSnapshot("client-stop");
            });
        }

        private static void OnClientConnect(NetworkConnection connection) {
            SafeLog(() => {
                LogEvent("client-connected", connection, false);
                LogSnapshot("client-connected");
            });
        }

        private static void OnClientDisconnect(NetworkConnection connection) {
            SafeLog(() => {
                LogEvent("client-disconnected", connection, true);
                LogSnapshot("client-disconnected");
            });
        }

        private static void OnStartHost() {
            SafeLog(() => {
                LogEvent("host-start", null, false);
                LogContext("host-start");
            });
        }

        private static void OnStopHost() {
            SafeLog(() => {
                LogEvent("host-stop", null, true);
                LogSnapshot("host-stop");
            });
        }

        private static void OnStartServer() {
            SafeLog(() => {
                LogEvent("server-start", null, false);
                LogContext("server-start");
            });
        }

        private static void OnStopServer() {
            SafeLog(() => {
                LogEvent("server-stop", null, true);
                LogSnapshot("server-stop");
            });
        }

        private static void OnServerConnect(NetworkConnection connection) {
            SafeLog(() => {
                LogEvent("server-peer-connected", connection, false);
                LogSnapshot("server-peer-connected");
            });
        }

        private static void OnServerDisconnect(NetworkConnection connection) {
            SafeLog(() => {
                LogEvent("server-peer-disconnected", connection, true);
                LogSnapshot("server-peer-disconnected");
            });
        }

        /// <summary>
        /// Scene changes bypass LogEvent because they carry a name, not a connection. They still
        /// take the next event number.
        /// </summary>
        private static void OnServerSceneChanged(string sceneName) {
            SafeLog(() => {
                LogInfo($"event={NextEvent()} server-scene-changed scene={Value(sceneName)}");
                LogSnapshot("server-scene-changed");
            });
        }

        private static void OnNetworkUserStart(NetworkUser user) {
            SafeLog(() => {
                LogInfo($"event={NextEvent()} network-user-start {DescribeUser(user)}");
                LogSnapshot("network-user-start");
            });
        }

        private static void OnNetworkUserLost(NetworkUser user) {
            SafeLog(() => {
                LogWarning($"event={NextEvent()} network-user-lost {DescribeUser(user)}");
                LogSnapshot("network-user-lost");
            });
        }

        private static void OnRunStart(Run run) {
            SafeLog(() => {
                // ObjectId gives 0 when the run is null or already destroyed, so the destroy event
                // still logs.
                LogInfo($"event={NextEvent()} run-start run={Value(((object)run)?.GetType().FullName)} instance={ObjectId(run)}");
                LogSnapshot("run-start");
            });
        }

        private static void OnRunDestroy(Run run) {
            SafeLog(() => {
                LogInfo($"event={NextEvent()} run-destroy run={Value(((object)run)?.GetType().FullName)} instance={ObjectId(run)}");
                LogSnapshot("run-destroy");
            });
        }

        private static void OnStageStart(Stage stage) {
            SafeLog(() => {
                LogInfo($"event={NextEvent()} stage-start stage={Value(SceneCatalog.mostRecentSceneDef?.baseSceneName)} instance={ObjectId(stage)}");
                LogSnapshot("stage-start");
            });
        }

        /// <summary>
        /// Adds a connection description only when one is given. The warning flag picks the log
        /// level.
        /// </summary>
        private static void LogEvent(string eventName, NetworkConnection connection, bool warning) {
            var message = $"event={NextEvent()} {eventName}";
            if (connection != null) {
                message += " " + DescribeConnection("event", connection);
            }
            if (warning) {
                LogWarning(message);
            } else {
                LogInfo(message);
            }
        }

        /// <summary>
        /// Writes several lines that share one snapshot number: a summary, send-failure counts, one
        /// line per connection and the user list.
        /// </summary>
        private static void LogSnapshot(string reason) {
            var snapshot = ++snapshotSequence;
            var run = Run.instance;
            var stage = SceneCatalog.mostRecentSceneDef?.baseSceneName ?? "none";
            var serverConnectionCount = NetworkServer.active ? NetworkServer.connections.Count : 0;
            var userCount = NetworkUser.readOnlyInstancesList.Count;
            LogInfo($"snapshot={snapshot} reason={reason} run={Value(((object)run)?.GetType().Name)} runId={ObjectId(run)} " +
                $"stage={Value(stage)} clears={((object)run != null ? run.stageClearCount.ToString(CultureInfo.InvariantCulture) : "n/a")} " +
                $"serverActive={NetworkServer.active} clientActive={NetworkClient.active} " +
                $"serverConnections={serverConnectionCount} networkUsers={userCount} " +
                "realtime=" + Time.realtimeSinceStartup.ToString("0.0", CultureInfo.InvariantCulture));
            // Describe also moves the (+n) baseline, so each snapshot's delta counts failures
            // since the previous snapshot, whatever its reason.
            LogInfo($"snapshot={snapshot} {SendFailures.Describe()}");

            // Identity hashes of the server connections already printed. The client connection is
            // skipped if it is the same object.
            var logged = new HashSet<int>();
            if (NetworkServer.active) {
                // Null slots still advance the index, so server[i] matches the position in
                // NetworkServer.connections.
                var index = 0;
                foreach (var connection in NetworkServer.connections) {
                    if (connection == null) {
                        LogWarning($"snapshot={snapshot} server[{index}] connection=null");
                    } else {
                        logged.Add(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(connection));
                        LogConnectionSnapshot(snapshot, $"server[{index}]", connection);
                    }
                    index++;
                }
            }
            var client = GetClientConnection();
            if (client != null && logged.Add(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(client))) {
                LogConnectionSnapshot(snapshot, "client", client);
            }
            LogInfo($"snapshot={snapshot} users={DescribeUsers()}");
        }

        /// <summary>
        /// Logs a warning when the transport reported an error or the last message is at least 10
        /// seconds old. Example: a last message 12 s ago is a warning. A lastMessageTime of 0 is
        /// never treated as stalled.
        /// </summary>
        private static void LogConnectionSnapshot(int snapshot, string role, NetworkConnection connection) {
            var description = DescribeConnection(role, connection);
            if (connection.lastError != NetworkError.Ok ||
                (connection.lastMessageTime > 0f && Time.time - connection.lastMessageTime >= StalledConnectionSeconds)) {
                LogWarning($"snapshot={snapshot} {description}");
            } else {
                LogInfo($"snapshot={snapshot} {description}");
            }
        }

        /// <summary>
        /// Users are joined with " || ". Value turns '|' inside names into '/', so the separator
        /// stays unambiguous.
        /// </summary>
        private static string DescribeUsers() {
            if (NetworkUser.readOnlyInstancesList.Count == 0) {
                return "none";
            }
            var users = new List<string>(NetworkUser.readOnlyInstancesList.Count);
            foreach (var user in NetworkUser.readOnlyInstancesList) {
                users.Add(DescribeUser(user));
            }
            return string.Join(" || ", users);
        }

        /// <summary>
        /// The object cast catches a true null and !user catches a destroyed Unity object; both
        /// print user=null.
        /// </summary>
        private static string DescribeUser(NetworkUser user) {
            if ((object)user == null || !user) {
                return "user=null";
            }
            var body = user.GetCurrentBody();
            var serverConnection = user.connectionToClient;
            return $"user={Value(user.userName)} netId={user.netId} local={user.localUser != null} " +
                $"participating={user.isParticipating} master={ObjectId(user.master)} body={Value(body?.name)} " +
                "serverConnId=" + (serverConnection == null ? "none" : serverConnection.connectionId.ToString(CultureInfo.InvariantCulture));
        }

        private static void LogContext(string reason) {
            var manager = NetworkManagerSystem.singleton;
            LogInfo($"context={reason} manager={Value(((object)manager)?.GetType().FullName)} " +
                $"serverActive={NetworkServer.active} clientActive={NetworkClient.active} " +
                $"serverLocalClient={NetworkServer.localClientActive} {DescribeDirectConnect()}");
        }

        /// <summary>
        /// The manager is tested with Unity's truthiness, so a destroyed singleton yields null.
        /// </summary>
        private static NetworkConnection GetClientConnection() {
            var manager = NetworkManagerSystem.singleton;
            return manager && manager.client != null ? manager.client.connection : null;
        }

        /// <summary>
        /// Returns the first loaded BepInEx plugin whose name or GUID contains "DirectConnect",
        /// ignoring case, in the order the plugin dictionary enumerates.
        /// </summary>
        private static string DescribeDirectConnect() {
            foreach (var entry in Chainloader.PluginInfos) {
                var info = entry.Value;
                var name = info.Metadata.Name ?? string.Empty;
                var guid = info.Metadata.GUID ?? string.Empty;
                if (name.IndexOf("DirectConnect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    guid.IndexOf("DirectConnect", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return $"directConnect={Value(name)} version={info.Metadata.Version}";
                }
            }
            return "directConnect=not-detected";
        }

        /// <summary>
        /// Every Unity log message is passed on; Observe ignores anything that is not a send error.
        /// Level and stack trace are unused.
        /// </summary>
        private static void OnUnityLog(string message, string stackTrace, LogType type) {
            SendFailures.Observe(message);
        }

        /// <summary>
        /// Pre-increment, so the first event is numbered 1.
        /// </summary>
        private static string NextEvent() {
            return (++eventSequence).ToString(CultureInfo.InvariantCulture);
        }

        private static int ObjectId(UnityEngine.Object value) {
            return (object)value != null && value ? value.GetInstanceID() : 0;
        }

        /// <summary>
        /// Keeps each value a single token for key=value lines. Null or whitespace becomes "none",
        /// and "a b|c" becomes "a_b/c".
        /// </summary>
        private static string Value(string value) {
            return string.IsNullOrWhiteSpace(value) ? "none" : value.Replace(' ', '_').Replace('|', '/');
        }

        /// <summary>
        /// Any exception from the action is logged as an error and swallowed, so event publishers
        /// and the coroutine keep running.
        /// </summary>
        private static void SafeLog(Action action) {
            try {
                action();
            } catch (Exception exception) {
                log?.LogError($"[NET-DIAG] Diagnostic callback failed without affecting networking: {exception}");
            }
        }

        private static void LogInfo(string message) {
            log?.LogInfo("[NET-DIAG] " + message);
        }

        private static void LogWarning(string message) {
            log?.LogWarning("[NET-DIAG] " + message);
        }
    }

    /// <summary>
    /// Counts Unity "Send Error" log lines by kind and by channel number.
    /// </summary>
    internal sealed class NetworkSendFailureCounters {
        /// <summary>
        /// Indexed by parsed channel number, so only channels 0 to 255 are tracked.
        /// </summary>
        private readonly long[] channels = new long[256];
        private long total;
        private long noResources;
        private long wrongConnection;
        private long unknownChannel;
        /// <summary>
        /// Value of total at the last Describe call, used for the (+n) delta.
        /// </summary>
        private long previous;

        /// <summary>
        /// Only messages that begin exactly with "Send Error: " are counted. Each one raises total,
        /// and the NoResources and WrongConnection prefixes raise their own counters. The number
        /// after "channel:", up to the next space or the end, picks the slot. For a message such as
        /// "Send Error: NoResources channel:2 ...", total, noResources and channels[2] each rise by
        /// one.
        /// </summary>
        internal void Observe(string message) {
            if (message == null || !message.StartsWith("Send Error: ", StringComparison.Ordinal)) {
                return;
            }
            total++;
            if (message.StartsWith("Send Error: NoResources ", StringComparison.Ordinal)) {
                noResources++;
            }
            if (message.StartsWith("Send Error: WrongConnection ", StringComparison.Ordinal)) {
                wrongConnection++;
            }

            var marker = message.IndexOf("channel:", StringComparison.Ordinal);
            if (marker >= 0) {
                // Skips the 8 characters of "channel:".
                marker += 8;
                var end = message.IndexOf(' ', marker);
                // NumberStyles.None rejects signs and spaces. A missing marker, an unparsable
                // number or a value of 256 or more falls through to unknownChannel.
                if (int.TryParse(end < 0 ? message.Substring(marker) : message.Substring(marker, end - marker),
                        NumberStyles.None, CultureInfo.InvariantCulture, out var channel) &&
                    channel < channels.Length) {
                    channels[channel]++;
                    return;
                }
            }
            unknownChannel++;
        }

        /// <summary>
        /// Lists only non-zero channels as index:count and then stores total as the new baseline.
        /// Example: total 7 after a previous 4 prints sendFailures=7(+3).
        /// </summary>
        internal string Describe() {
            var active = new List<string>();
            for (var i = 0; i < channels.Length; i++) {
                if (channels[i] > 0) {
                    active.Add($"{i}:{channels[i]}");
                }
            }
            var result = $"sendFailuresScope=plugin-session sendFailures={total}(+{total - previous}) " +
                $"noResources={noResources} wrongConnection={wrongConnection} " +
                $"sendFailureChannels={string.Join(",", active)} unknownChannel={unknownChannel}";
            previous = total;
            return result;
        }

        /// <summary>
        /// Clears every count and the delta baseline.
        /// </summary>
        internal void Reset() {
            Array.Clear(channels, 0, channels.Length);
            total = noResources = wrongConnection = unknownChannel = previous = 0L;
        }
    }
}
