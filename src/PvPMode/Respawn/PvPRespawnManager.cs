/*
 * Schedules delayed respawns for dead players on the server and tells each player's client how
 * long they have to wait. A death stores a PendingRespawn in a dictionary keyed by master and
 * starts a coroutine. Each entry carries a generation number, and the coroutine acts only while
 * its entry is still the current one. Body start, a lost network user, failed checks and run
 * destruction all remove entries. Removal through CancelPendingRespawn also sends an inactive
 * countdown when the master is still alive. Countdowns travel under a custom message id registered
 * on client start. The file also blocks run endings that the match manager did not trigger.
 */
using System.Collections;
using System.Collections.Generic;
using PvPMode.Config;
using PvPMode.Match;
using PvPMode.Spawn;
using PvPMode.Teams;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace PvPMode.Respawn
{
    internal static class PvPRespawnManager
    {
        /// <summary>
        /// The server's Send and the client's RegisterHandler both use this id, so both sides must
        /// agree on it.
        /// </summary>
        private const short CountdownMessageType = 19736;

        /// <summary>
        /// Holds at most one entry per master, from the death until the respawn or its
        /// cancellation.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, PendingRespawn> PendingRespawns =
            new Dictionary<CharacterMaster, PendingRespawn>();

        private static bool installed;
        /// <summary>
        /// Grows with every scheduled respawn and resets when a run is destroyed. For example, a
        /// death gets generation 3, a body start cancels it, and a second death gets 4. The first
        /// coroutine then wakes, sees 4 and stops.
        /// </summary>
        private static int nextGeneration;

        internal static void Install()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            NetworkUser.onNetworkUserLost += OnNetworkUserLost;
            NetworkManagerSystem.onStartClientGlobal += OnStartClient;
            On.RoR2.Run.BeginGameOver += RunBeginGameOver;
            Run.onRunDestroyGlobal += OnRunDestroy;
            UI.PvPRespawnCountdownUI.Install();

            // If the client started before Install, onStartClientGlobal has already fired, so the
            // handler is registered directly here.
            var manager = NetworkManagerSystem.singleton;
            var client = manager ? manager.client : null;
            if (client != null)
            {
                OnStartClient(client);
            }
        }

        internal static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            installed = false;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            NetworkUser.onNetworkUserLost -= OnNetworkUserLost;
            NetworkManagerSystem.onStartClientGlobal -= OnStartClient;
            On.RoR2.Run.BeginGameOver -= RunBeginGameOver;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            // Coroutines still waiting find no entry afterwards and stop without respawning
            // anyone.
            PendingRespawns.Clear();
            UI.PvPRespawnCountdownUI.Uninstall();
        }

        private static void OnStartClient(NetworkClient client)
        {
            client.RegisterHandler(CountdownMessageType, ClientHandleCountdown);
        }

        private static void ClientHandleCountdown(NetworkMessage networkMessage)
        {
            var message = networkMessage.ReadMessage<RespawnCountdownMessage>();
            if (message.Active)
            {
                UI.PvPRespawnCountdownUI.SetCountdown(message.MasterNetId, message.Deadline, message.RemainingLives);
            }
            else
            {
                UI.PvPRespawnCountdownUI.ClearCountdown(message.MasterNetId);
            }
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            if (!Plugin.IsPvPModeActive || !NetworkServer.active)
            {
                return;
            }

            var victim = report.victimMaster;
            if (!victim || !victim.playerCharacterMasterController)
            {
                return;
            }

            // When the match manager refuses a respawn, any pending one is removed, which also
            // clears that player's countdown.
            if (!PvPMatchManager.CanRespawn(victim))
            {
                CancelPendingRespawn(victim);
                return;
            }

            // A further death report while a respawn is already pending is ignored, so the first
            // deadline stands.
            if (PendingRespawns.ContainsKey(victim))
            {
                return;
            }

            var delay = PvPConfig.CurrentRespawnDelaySeconds;
            var run = Run.instance;
            // The deadline uses run fixed time when a run exists. For example, fixedTime 120 plus
            // a 5 second delay gives 125.
            var deadline = (run ? run.fixedTime : Time.fixedTime) + delay;
            var pending = new PendingRespawn(++nextGeneration, deadline);
            PendingRespawns[victim] = pending;
            // The countdown, with the lives left, is only shown to clients in the limited-lives mode.
            if (PvPConfig.CurrentMatchMode == PvPConfig.MatchModeKind.LimitedLives)
            {
                SendCountdown(victim, true, deadline);
            }

            // The respawn itself is timed by WaitForSeconds on the same delay, which follows
            // scaled time, not by the stored deadline.
            Plugin.Instance.StartCoroutine(RespawnAfterDelay(victim, pending.Generation, delay));
        }

        private static IEnumerator RespawnAfterDelay(CharacterMaster master, int generation, float delay)
        {
            yield return new WaitForSeconds(delay);

            // Stops without a message if the entry was removed or replaced during the wait.
            if (!IsCurrentGeneration(master, generation))
            {
                yield break;
            }

            // These checks are repeated after the wait because the mode, the server state, the
            // master or the lives left may have changed.
            if (!Plugin.IsPvPModeActive || !NetworkServer.active || !master || !PvPMatchManager.CanRespawn(master))
            {
                CancelPendingRespawn(master, generation);
                yield break;
            }

            var existingBody = master.GetBody();
            // A living body means the player is already back, so the pending respawn is dropped
            // instead of spawning a second body.
            if (existingBody && existingBody.healthComponent && existingBody.healthComponent.alive)
            {
                CancelPendingRespawn(master, generation);
                yield break;
            }

            if (!PvPTeamManager.TryGetTeamId(master, out var teamId))
            {
                CancelPendingRespawn(master, generation);
                yield break;
            }

            var bodyPrefabAsset = master.bodyPrefab;
            var bodyPrefab = bodyPrefabAsset ? bodyPrefabAsset.GetComponent<CharacterBody>() : null;
            if (!bodyPrefab)
            {
                Plugin.Log.LogError("Cannot respawn " + master.name + ": body prefab is unavailable.");
                CancelPendingRespawn(master, generation);
                yield break;
            }

            // The position comes from the team's spawn logic, and the facing is a random yaw drawn
            // from the run's spawn RNG.
            var position = PvPSpawnManager.GetSpawnPosition(bodyPrefab, teamId, true);
            var body = master.Respawn(
                position,
                Quaternion.Euler(0f, Run.instance.spawnRng.RangeFloat(0f, 360f), 0f),
                true);
            // The team is applied after Respawn, once the new body exists.
            PvPTeamManager.ApplyTeam(master, teamId);

            if (body)
            {
                PvPSpawnManager.AddProtection(body, PvPConfig.RespawnInvulnerabilitySeconds.Value);
            }

            // Removing this generation's entry clears the client countdown. If OnBodyStart already
            // removed it when the new body started, this call does nothing.
            CancelPendingRespawn(master, generation);
        }

        private static void OnBodyStart(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !body.master)
            {
                return;
            }

            // Any body starting for a master ends that master's pending respawn, including the
            // body created by the respawn coroutine.
            CancelPendingRespawn(body.master);
        }

        private static void OnNetworkUserLost(NetworkUser user)
        {
            var master = user && user.master ? user.master : null;
            if (master)
            {
                CancelPendingRespawn(master);
            }
        }

        private static bool IsCurrentGeneration(CharacterMaster master, int generation)
        {
            // The `is null` test checks the reference only, so a destroyed master can still be
            // found and removed.
            return !(master is null) && PendingRespawns.TryGetValue(master, out var pending) && pending.Generation == generation;
        }

        private static void CancelPendingRespawn(CharacterMaster master, int? generation = null)
        {
            // With a generation, only that exact entry is removed. Without one, whatever is
            // pending for the master is removed.
            if (master is null || !PendingRespawns.TryGetValue(master, out var pending) ||
                generation.HasValue && pending.Generation != generation.Value)
            {
                return;
            }

            PendingRespawns.Remove(master);
            // A destroyed master still loses its entry, but no clear message is sent for it.
            if (master)
            {
                SendCountdown(master, false, 0f);
            }
        }

        private static void SendCountdown(CharacterMaster master, bool active, float deadline)
        {
            if (!master || !master.networkIdentity)
            {
                return;
            }

            // Only players with a network user are told. RemainingLives is read at send time, so a
            // clear message also carries the current count.
            var controller = master.playerCharacterMasterController;
            var user = controller ? controller.networkUser : null;
            if (!user)
            {
                return;
            }

            var message = new RespawnCountdownMessage
            {
                MasterNetId = master.networkIdentity.netId,
                Active = active,
                Deadline = deadline,
                RemainingLives = PvPMatchManager.GetRemainingLives(user)
            };
            var connection = user.connectionToClient;
            if (connection != null)
            {
                connection.Send(CountdownMessageType, message);
            }

            // The host's own player has its UI updated directly here, without going through the
            // client handler.
            if (user.isLocalPlayer)
            {
                if (active)
                {
                    UI.PvPRespawnCountdownUI.SetCountdown(message.MasterNetId, deadline, message.RemainingLives);
                }
                else
                {
                    UI.PvPRespawnCountdownUI.ClearCountdown(message.MasterNetId);
                }
            }
        }

        private static void RunBeginGameOver(On.RoR2.Run.orig_BeginGameOver orig, Run self, GameEndingDef gameEndingDef)
        {
            // During a PvP run, a game over the match manager did not start is suppressed by never
            // calling orig.
            if (Plugin.IsPvPModeRun(self) && !PvPMatchManager.IsEndingTriggered)
            {
                Plugin.Log.LogDebug("Suppressed a non-match ending while a PvP match is active.");
                return;
            }

            orig(self, gameEndingDef);
        }

        private static void OnRunDestroy(Run run)
        {
            // Pending entries and the generation counter start fresh with each run.
            PendingRespawns.Clear();
            nextGeneration = 0;
        }

        private readonly struct PendingRespawn
        {
            internal PendingRespawn(int generation, float deadline)
            {
                Generation = generation;
                Deadline = deadline;
            }

            internal int Generation { get; }
            internal float Deadline { get; }
        }

        /// <summary>
        /// Serialize and Deserialize must keep the same fields in the same order and with the same
        /// types, or the client reads garbage.
        /// </summary>
        private sealed class RespawnCountdownMessage : MessageBase
        {
            internal NetworkInstanceId MasterNetId;
            internal bool Active;
            internal float Deadline;
            internal int RemainingLives;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(MasterNetId);
                writer.Write(Active);
                writer.Write(Deadline);
                writer.Write(RemainingLives);
            }

            public override void Deserialize(NetworkReader reader)
            {
                MasterNetId = reader.ReadNetworkId();
                Active = reader.ReadBoolean();
                Deadline = reader.ReadSingle();
                RemainingLives = reader.ReadInt32();
            }
        }
    }
}
