/*
 * Lets each player pick a controllable character body and a body size, and keeps those picks in
 * step between the host and its clients. A client calls Request, which sends a RequestMessage to
 * the host. The host checks it against the lobby state and replies with a StateMessage holding the
 * whole roster. Lobby picks live in Choices and Sizes, and RunStart copies them into RunChoices
 * and RunSizes. The spawn hook, body setup and the query methods read those run copies. Install
 * must run before the hooks fire, because the request handler and BodyStart write to its logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HurricaneDifficulty.Debugging
{
    internal static class DebugCharacterModule
    {
        /// <summary>
        /// Message ids for client-to-host requests and host-to-client roster state. Both sides
        /// register handlers under these same values.
        /// </summary>
        private const short RequestType = 19831;
        private const short StateType = 19832;
        private static string[] candidates;
        /// <summary>
        /// Lobby body picks keyed by the user's network id. A missing key means no override, and
        /// Choice then returns an empty string.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, string> Choices = new Dictionary<NetworkInstanceId, string>();
        /// <summary>
        /// Run snapshot of Choices taken in RunStart. The host rejects body changes while a run
        /// exists, so during a run this table is read instead.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, string> RunChoices = new Dictionary<NetworkInstanceId, string>();
        /// <summary>
        /// Lobby size picks. A missing key means the default size of 1, because a request for 1
        /// removes the entry instead of storing it.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, float> Sizes = new Dictionary<NetworkInstanceId, float>();
        private static readonly Dictionary<NetworkInstanceId, float> RunSizes = new Dictionary<NetworkInstanceId, float>();
        private static ManualLogSource log = null;
        internal static ManualLogSource Log => log;
        /// <summary>
        /// Built once on first access and then cached, so the body catalog must already be filled
        /// by then. Ordinal sorting gives the same order on every machine.
        /// </summary>
        internal static string[] Candidates => candidates ?? (candidates = BodyCatalog.allBodyPrefabs.Where(Controllable).Select(prefab => prefab.name).OrderBy(name => name, StringComparer.Ordinal).ToArray());
        /// <summary>
        /// The Unity bool conversion makes a destroyed or missing user fall through to the default.
        /// </summary>
        internal static string Choice(NetworkUser user) => user && Choices.TryGetValue(user.netId, out string choice) ? choice : "";
        internal static float Size(NetworkUser user) => user && Sizes.TryGetValue(user.netId, out float size) ? size : 1f;
        /// <summary>
        /// Finds the owning user through the body's master and its player controller. Bodies
        /// without one, and death drones, get size 1 whatever the user picked.
        /// </summary>
        internal static float RunSize(CharacterBody body)
        {
            if (DebugRemoteOperation.IsDeathDrone(body))
            {
                return 1f;
            }
            NetworkUser user = body.master && body.master.playerCharacterMasterController ? body.master.playerCharacterMasterController.networkUser : null;
            return user && RunSizes.TryGetValue(user.netId, out float size) ? size : 1f;
        }

        /// <summary>
        /// Wires the helper modules first, then the network, run, spawn and body hooks; Uninstall
        /// detaches each of these in the same order.
        /// </summary>
        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            PlayerMonsterCompatibility.Install();
            DebugBodyScaleController.Install();
            PlayerBodyEquipment.Install();
            DebugRemoteOperation.Install();
            NetworkManagerSystem.onStartServerGlobal += StartServer;
            NetworkManagerSystem.onStartClientGlobal += StartClient;
            NetworkUser.onNetworkUserLost += UserLost;
            Run.onRunStartGlobal += RunStart;
            Run.onRunDestroyGlobal += RunDestroy;
            On.RoR2.CharacterMaster.SpawnBody_SpawnBodyArgs += SpawnBody;
            On.RoR2.CharacterBody.Start += BodyStart;
            On.RoR2.PickupPickerController.FixedUpdateServer += PlayerBodyInteraction.UpdatePickerServer;
            RoR2Application.onLoad += PlayerBodyInteraction.PrepareCatalog;
        }

        internal static void Uninstall()
        {
            PlayerMonsterCompatibility.Uninstall();
            DebugBodyScaleController.Uninstall();
            PlayerBodyEquipment.Uninstall();
            DebugRemoteOperation.Uninstall();
            NetworkManagerSystem.onStartServerGlobal -= StartServer;
            NetworkManagerSystem.onStartClientGlobal -= StartClient;
            NetworkUser.onNetworkUserLost -= UserLost;
            Run.onRunStartGlobal -= RunStart;
            Run.onRunDestroyGlobal -= RunDestroy;
            On.RoR2.CharacterMaster.SpawnBody_SpawnBodyArgs -= SpawnBody;
            On.RoR2.CharacterBody.Start -= BodyStart;
            On.RoR2.PickupPickerController.FixedUpdateServer -= PlayerBodyInteraction.UpdatePickerServer;
            RoR2Application.onLoad -= PlayerBodyInteraction.PrepareCatalog;
            ClearChoices();
        }

        /// <summary>
        /// A body qualifies only if its prefab has a body, a network identity, an input bank and a
        /// skill locator, and is not an echo playback. At least one GenericSkill must also give a
        /// skill def, either directly or through a variant of its family.
        /// </summary>
        internal static bool Controllable(GameObject prefab)
            => prefab && prefab.GetComponent<CharacterBody>() && prefab.GetComponent<NetworkIdentity>()
                && prefab.GetComponent<InputBankTest>() && !prefab.GetComponent<EchoResonancePlayback>()
                && prefab.GetComponent<SkillLocator>()
                && prefab.GetComponents<GenericSkill>().Any(skill => skill && ((skill.skillFamily
                    && skill.skillFamily.variants.Any(variant => variant.skillDef)) || skill.skillDef));

        private static void ClearChoices()
        {
            Choices.Clear();
            RunChoices.Clear();
            Sizes.Clear();
            RunSizes.Clear();
        }
        /// <summary>
        /// Clears picks left from an earlier session before accepting requests. On a host,
        /// StartClient also clears them.
        /// </summary>
        private static void StartServer()
        {
            ClearChoices();
            NetworkServer.RegisterHandler(RequestType, ReceiveRequest);
        }
        private static void StartClient(NetworkClient client)
        {
            ClearChoices();
            client.RegisterHandler(StateType, ReceiveState);
        }
        private static void UserLost(NetworkUser user)
        {
            Choices.Remove(user.netId);
            RunChoices.Remove(user.netId);
            Sizes.Remove(user.netId);
            RunSizes.Remove(user.netId);
        }
        /// <summary>
        /// Copies the lobby tables so the run keeps the picks made before it started.
        /// </summary>
        private static void RunStart(Run run)
        {
            RunChoices.Clear();
            foreach (KeyValuePair<NetworkInstanceId, string> choice in Choices)
            {
                RunChoices[choice.Key] = choice.Value;
            }
            RunSizes.Clear();
            foreach (KeyValuePair<NetworkInstanceId, float> size in Sizes)
            {
                RunSizes[size.Key] = size.Value;
            }
        }
        private static void RunDestroy(Run run) => ClearChoices();
        /// <summary>
        /// A null bodyName leaves the body pick unchanged, and an empty string clears it. A null
        /// size leaves the size unchanged. For example, Request(size: 2.5f) sends Change=false,
        /// BodyName="", ChangeSize=true and Size=2.5. When not connected, nothing is sent.
        /// </summary>
        internal static void Request(string bodyName = null, float? size = null)
        {
            NetworkClient client = NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.client : null;
            if (client?.isConnected == true)
            {
                client.Send(RequestType, new RequestMessage { Change = bodyName != null, BodyName = bodyName ?? "", ChangeSize = size.HasValue, Size = size ?? 1f });
            }
        }
        private static void ReceiveRequest(NetworkMessage message)
        {
            // Requests are handled only on the host, and only while a lobby or a run exists.
            if (!NetworkServer.active || (!Run.instance && !PreGameController.instance))
            {
                return;
            }
            RequestMessage request = message.ReadMessage<RequestMessage>();
            // The sender is found by matching its connection. A connection with no network user is
            // ignored.
            NetworkUser user = NetworkUser.readOnlyInstancesList.FirstOrDefault(candidate => candidate && candidate.connectionToClient == message.conn);
            if (!user)
            {
                return;
            }
            // Body changes are accepted only outside a run. An empty name clears the pick. Any
            // other name must be at most 128 characters and one of the Candidates.
            if (!Run.instance && request.Change && (request.BodyName.Length == 0
                || (request.BodyName.Length <= 128 && Candidates.Contains(request.BodyName))))
            {
                if (request.BodyName.Length == 0)
                {
                    Choices.Remove(user.netId);
                }
                else
                {
                    Choices[user.netId] = request.BodyName;
                }
                log.LogInfo("Debug character lobby selection: " + user.userName + " => " + request.BodyName + ".");
            }
            // Sizes are checked by DebugBodyScaleRules.IsValid. A value of exactly 1 removes the
            // entry, so the table holds only sizes that differ from the default.
            if (!Run.instance && request.ChangeSize && DebugBodyScaleRules.IsValid(request.Size))
            {
                if (request.Size == 1f)
                {
                    Sizes.Remove(user.netId);
                }
                else
                {
                    Sizes[user.netId] = request.Size;
                }
                log.LogInfo($"Debug character size: {user.userName} => {request.Size:0.###}.");
            }

            // A reply is sent even when nothing changed or the request was refused. During a run
            // only the sender gets it, filled from the run tables. In the lobby every client gets
            // it, so they all see the new pick.
            StateMessage state = new StateMessage
            {
                Entries = (Run.instance ? RunChoices : Choices).ToArray(),
                Sizes = (Run.instance ? RunSizes : Sizes).ToArray()
            };
            if (Run.instance)
            {
                message.conn.Send(StateType, state);
            }
            else
            {
                NetworkServer.SendToAll(StateType, state);
            }
        }
        private static void ReceiveState(NetworkMessage message)
        {
            // The host ignores this message, so its own tables are never overwritten.
            if (NetworkServer.active)
            {
                return;
            }
            StateMessage state = message.ReadMessage<StateMessage>();
            Choices.Clear();
            foreach (KeyValuePair<NetworkInstanceId, string> entry in state.Entries)
            {
                Choices[entry.Key] = entry.Value;
            }
            Sizes.Clear();
            foreach (KeyValuePair<NetworkInstanceId, float> entry in state.Sizes)
            {
                Sizes[entry.Key] = entry.Value;
            }
            // During a run the roster received is the host's run snapshot, so it fills the run
            // tables as well. Bodies that already exist are then set up again to pick up the new
            // size, equipment and interaction settings.
            if (Run.instance)
            {
                RunChoices.Clear();
                foreach (KeyValuePair<NetworkInstanceId, string> entry in state.Entries)
                {
                    RunChoices[entry.Key] = entry.Value;
                }
                RunSizes.Clear();
                foreach (KeyValuePair<NetworkInstanceId, float> entry in state.Sizes)
                {
                    RunSizes[entry.Key] = entry.Value;
                }
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                {
                    DebugBodyScaleController.Configure(body);
                    PlayerBodyEquipment.Configure(body);
                    PlayerBodyInteraction.Configure(body);
                }
            }
        }
        /// <summary>
        /// Runs only on the host during a run, for masters owned by a player. A duel boss keeps its
        /// body, and so does any master for which ChimeraModule.SelectSpawn returns true. The
        /// stored name must still resolve to a controllable prefab. The prefab is then swapped
        /// before orig spawns the body.
        /// </summary>
        private static CharacterBody SpawnBody(On.RoR2.CharacterMaster.orig_SpawnBody_SpawnBodyArgs orig, CharacterMaster self, CharacterMaster.SpawnBodyArgs args)
        {
            NetworkUser user = self.playerCharacterMasterController ? self.playerCharacterMasterController.networkUser : null;
            if (NetworkServer.active && Run.instance && user
                && (!DuelPantheon.DuelRunController.Instance || !DuelPantheon.DuelRunController.Instance.IsBoss(self))
                && !ChimeraModule.SelectSpawn(self)
                && RunChoices.TryGetValue(user.netId, out string bodyName) && Controllable(BodyCatalog.FindBodyPrefab(bodyName)))
            {
                self.bodyPrefab = DebugRemoteOperation.SelectSpawnPrefab(self, BodyCatalog.FindBodyPrefab(bodyName));
                DebugRemoteOperation.PrepareSelectedBody(self);
            }
            return orig(self, args);
        }
        /// <summary>
        /// The original Start runs first, and only player-controlled bodies get the extra setup.
        /// </summary>
        private static void BodyStart(On.RoR2.CharacterBody.orig_Start orig, CharacterBody body)
        {
            orig(body);
            if (!body || !body.isPlayerControlled)
            {
                return;
            }
            EnsurePlayerCamera(body);
            PlayerBodyEquipment.Configure(body);
            DebugBodyScaleController.Configure(body);
            PlayerBodyInteraction.Configure(body);
            if (NetworkServer.active && body.isRemoteOp && body.master)
            {
                log.LogInfo($"Debug remote lifecycle: body={body.name}, deathTakeover={DebugRemoteOperation.IsDeathDrone(body)}, "
                    + $"selected={IsSelectedRunBody(body)}, masterRemote={body.master.GetInRemoteOp()}, "
                    + $"preventGameOver={body.master.preventGameOver}, lostBodyToDeath={body.master.lostBodyToDeath}, "
                    + $"equipmentDisabled={body.inventory.GetEquipmentDisabled()}.");
            }
            // An authoritative client sends an empty request (Change and ChangeSize are false). It
            // changes nothing but makes the host reply with the current roster.
            if (!NetworkServer.active && body.hasEffectiveAuthority)
            {
                Request();
            }
        }
        /// <summary>
        /// True only when the body's index matches the user's run pick. Death drones always return
        /// false.
        /// </summary>
        internal static bool IsSelectedRunBody(CharacterBody body)
        {
            if (DebugRemoteOperation.IsDeathDrone(body))
            {
                return false;
            }
            NetworkUser user = body.master && body.master.playerCharacterMasterController ? body.master.playerCharacterMasterController.networkUser : null;
            return user && RunChoices.TryGetValue(user.netId, out string bodyName) && BodyCatalog.FindBodyIndex(bodyName) == body.bodyIndex;
        }
        internal static bool IsSelectedRunPrefab(CharacterMaster master)
        {
            NetworkUser user = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
            return user && RunChoices.TryGetValue(user.netId, out string bodyName) && master.bodyPrefab == BodyCatalog.FindBodyPrefab(bodyName);
        }
        /// <summary>
        /// Adds CameraTargetParams when the body has none. When no camera params are set, it
        /// borrows those of the CommandoBody prefab.
        /// </summary>
        internal static void EnsurePlayerCamera(CharacterBody body)
        {
            CameraTargetParams targetParams = body.GetComponent<CameraTargetParams>() ?? body.gameObject.AddComponent<CameraTargetParams>();
            if (!targetParams.cameraParams)
            {
                targetParams.cameraParams = BodyCatalog.FindBodyPrefab("CommandoBody")
                    .GetComponent<CameraTargetParams>().cameraParams;
            }
        }

        /// <summary>
        /// Round-trips both message types through a writer and a reader and returns true only when
        /// every decoded field equals the input. StateMessage.Deserialize throws if
        /// DebugBodyScaleRules rejects 0.35 or 2.5.
        /// </summary>
        internal static bool AuditSizeMessages()
        {
            NetworkWriter writer = new NetworkWriter();
            new RequestMessage { Change = false, BodyName = "", ChangeSize = true, Size = 0.35f }.Serialize(writer);
            RequestMessage request = new RequestMessage();
            request.Deserialize(new NetworkReader(writer.ToArray()));
            bool compatible = !request.Change && request.BodyName == "" && request.ChangeSize && request.Size == 0.35f;

            StateMessage state = new StateMessage
            {
                Entries = new[] { new KeyValuePair<NetworkInstanceId, string>(new NetworkInstanceId(71U), "ClayBossBody") },
                Sizes = new[]
                {
                    new KeyValuePair<NetworkInstanceId, float>(new NetworkInstanceId(71U), 0.35f),
                    new KeyValuePair<NetworkInstanceId, float>(new NetworkInstanceId(92U), 2.5f)
                }
            };
            writer = new NetworkWriter();
            state.Serialize(writer);
            StateMessage decoded = new StateMessage();
            decoded.Deserialize(new NetworkReader(writer.ToArray()));
            return compatible && state.Entries.SequenceEqual(decoded.Entries) && state.Sizes.SequenceEqual(decoded.Sizes);
        }

        /// <summary>
        /// Serialize and Deserialize must keep the same field order: body flag, name, size flag,
        /// size.
        /// </summary>
        private sealed class RequestMessage : MessageBase
        {
            internal bool Change;
            internal string BodyName = "";
            internal bool ChangeSize;
            internal float Size = 1f;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Change);
                writer.Write(BodyName);
                writer.Write(ChangeSize);
                writer.Write(Size);
            }
            public override void Deserialize(NetworkReader reader)
            {
                Change = reader.ReadBoolean();
                BodyName = reader.ReadString();
                ChangeSize = reader.ReadBoolean();
                Size = reader.ReadSingle();
            }
        }
        /// <summary>
        /// Each roster is written as an Int32 count followed by that many id/value pairs: first the
        /// body picks, then the sizes.
        /// </summary>
        private sealed class StateMessage : MessageBase
        {
            internal KeyValuePair<NetworkInstanceId, string>[] Entries = Array.Empty<KeyValuePair<NetworkInstanceId, string>>();
            internal KeyValuePair<NetworkInstanceId, float>[] Sizes = Array.Empty<KeyValuePair<NetworkInstanceId, float>>();
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Entries.Length);
                foreach (KeyValuePair<NetworkInstanceId, string> entry in Entries)
                {
                    writer.Write(entry.Key); writer.Write(entry.Value);
                }
                writer.Write(Sizes.Length);
                foreach (KeyValuePair<NetworkInstanceId, float> entry in Sizes)
                {
                    writer.Write(entry.Key); writer.Write(entry.Value);
                }
            }
            public override void Deserialize(NetworkReader reader)
            {
                int length = reader.ReadInt32();
                // A count outside 0..256 throws before any array is allocated.
                if (length < 0 || length > 256)
                {
                    throw new InvalidOperationException("Invalid debug character roster length.");
                }
                Entries = new KeyValuePair<NetworkInstanceId, string>[length];
                for (int index = 0; index < length; ++index)
                {
                    Entries[index] = new KeyValuePair<NetworkInstanceId, string>(reader.ReadNetworkId(), reader.ReadString());
                }
                int sizeLength = reader.ReadInt32();
                if (sizeLength < 0 || sizeLength > 256)
                {
                    throw new InvalidOperationException("Invalid debug size roster length.");
                }
                Sizes = new KeyValuePair<NetworkInstanceId, float>[sizeLength];
                for (int index = 0; index < sizeLength; ++index)
                {
                    NetworkInstanceId id = reader.ReadNetworkId();
                    float size = reader.ReadSingle();
                    // Each received size is checked again, and the whole message fails on the
                    // first value that is not valid.
                    if (!DebugBodyScaleRules.IsValid(size))
                    {
                        throw new InvalidOperationException("Invalid debug body size.");
                    }
                    Sizes[index] = new KeyValuePair<NetworkInstanceId, float>(id, size);
                }
            }
        }
    }
}
