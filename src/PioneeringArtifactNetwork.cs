/*
 * Keeps a server-side map from each network user to the name of their stored offering, and moves
 * that name between clients and the server using two custom message ids. When a user with a local
 * profile starts, the name is loaded from local storage. A host writes it straight into the map. A
 * remote client sends it to the server, which accepts it only from that user's own connection and
 * only while the user has no entry. When the server stores a new offering, it saves the name
 * locally for a local user, or tells the owning client to save it. Install also runs the start
 * handlers at once if a server or client is already up, and Uninstall clears the map.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UE = UnityEngine;

namespace HurricaneDifficulty
{
    /// <summary>Server-authoritative delivery of an existing player's current offer.</summary>
    internal static class PioneeringArtifactNetwork
    {
        /// <summary>
        /// Message id sent from a client to the server, carrying the offering loaded from that
        /// client's local storage.
        /// </summary>
        const short SyncMessage = 19741;
        /// <summary>
        /// Message id sent from the server to one client, asking it to save a newly stored offering
        /// to its local profile.
        /// </summary>
        const short SaveMessage = 19742;
        /// <summary>
        /// Filled by OnUserStart on a host, by ReceiveOffering for remote clients and by
        /// StoreOffering. Entries are removed when a user is lost and cleared when the server
        /// stops.
        /// </summary>
        static readonly Dictionary<NetworkUser, string> Offerings = new Dictionary<NetworkUser, string>();
        /// <summary>
        /// The client that holds the SaveMessage handler, kept so the handler can be unregistered
        /// when that client stops or is replaced.
        /// </summary>
        static NetworkClient client;

        internal static void Install()
        {
            NetworkManagerSystem.onStartServerGlobal += OnStartServer;
            NetworkManagerSystem.onStopServerGlobal += OnStopServer;
            NetworkManagerSystem.onStartClientGlobal += OnStartClient;
            NetworkManagerSystem.onStopClientGlobal += OnStopClient;
            NetworkUser.onPostNetworkUserStart += OnUserStart;
            NetworkUser.onNetworkUserLost += OnUserLost;
            // Covers installing while a server is already running, since the start event will not
            // fire again for it.
            if(NetworkServer.active) OnStartServer();
            var manager = NetworkManagerSystem.singleton;
            // Same for a client that has already started.
            if(manager && manager.client != null) OnStartClient(manager.client);
        }

        internal static void Uninstall()
        {
            NetworkManagerSystem.onStartServerGlobal -= OnStartServer;
            NetworkManagerSystem.onStopServerGlobal -= OnStopServer;
            NetworkManagerSystem.onStartClientGlobal -= OnStartClient;
            NetworkManagerSystem.onStopClientGlobal -= OnStopClient;
            NetworkUser.onPostNetworkUserStart -= OnUserStart;
            NetworkUser.onNetworkUserLost -= OnUserLost;
            // Runs the stop handlers directly, so handlers and stored offerings are dropped even
            // if no stop event follows.
            OnStopServer();
            OnStopClient();
        }

        static void OnStartServer()
        {
            NetworkServer.RegisterHandler(SyncMessage, ReceiveOffering);
        }

        static void OnStopServer()
        {
            NetworkServer.UnregisterHandler(SyncMessage);
            Offerings.Clear();
        }

        static void OnStartClient(NetworkClient value)
        {
            // Unregisters from the previous client first, so only the current client holds the
            // handler.
            client?.UnregisterHandler(SaveMessage);
            client = value;
            client.RegisterHandler(SaveMessage, ReceiveSave);
        }

        static void OnStopClient()
        {
            client?.UnregisterHandler(SaveMessage);
            client = null;
        }

        static void OnUserLost(NetworkUser user)
        {
            Offerings.Remove(user);
        }

        static void OnUserStart(NetworkUser user)
        {
            // Only users with a local profile have a stored offering to load here; offerings for
            // remote users arrive by message instead.
            if(!user || user.localUser == null) return;
            var serialized = PioneeringArtifactModule.Load(user.localUser);
            if(NetworkServer.active) Offerings[user] = serialized;
            else client?.Send(SyncMessage, new OfferingMessage { User = user.netId, Pickup = serialized });
        }

        static NetworkUser FindUser(NetworkInstanceId id)
        {
            // Linear scan over every network user; returns null when no user has the id, for
            // example one that has already left.
            foreach(var candidate in NetworkUser.readOnlyInstancesList)
                if(candidate && candidate.netId == id) return candidate;
            return null;
        }

        static void ReceiveOffering(NetworkMessage networkMessage)
        {
            var message = networkMessage.ReadMessage<OfferingMessage>();
            var user = FindUser(message.User);
            // Drops the message unless the named user belongs to the sending connection, so a
            // client can only set its own users. Names over 512 characters are also dropped, and a
            // user who already has an entry keeps the first value.
            if(!NetworkServer.active || !user || user.connectionToClient != networkMessage.conn || message.Pickup.Length > 512 || Offerings.ContainsKey(user)) return;
            Offerings[user] = message.Pickup;
        }

        internal static bool TryGetOffering(NetworkUser user, out string pickup)
        {
            // A user with no entry yields an empty string and false.
            if(Offerings.TryGetValue(user, out var value)) { pickup = value; return true; }
            pickup = string.Empty;
            return false;
        }

        internal static void StoreOffering(NetworkUser user, ItemIndex item)
        {
            // Only the server records offerings, and only for participating users.
            if(!NetworkServer.active || !user || !user.isParticipating) return;
            var definition = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item));
            // Stops when the item has no pickup definition or that definition is not an item.
            if(definition == null || definition.itemIndex == ItemIndex.None) return;
            Offerings[user] = definition.internalName;
            // On the host, users with a local profile save directly. Other users get a SaveMessage
            // over their connection, which is skipped when the connection is null.
            if(user.localUser != null) PioneeringArtifactModule.Save(user.localUser, definition.internalName);
            else user.connectionToClient?.Send(SaveMessage, new OfferingMessage { User = user.netId, Pickup = definition.internalName });
        }

        static void ReceiveSave(NetworkMessage networkMessage)
        {
            // On a host, StoreOffering has already saved the name, so the echoed message is
            // ignored.
            if(NetworkServer.active) return;
            var message = networkMessage.ReadMessage<OfferingMessage>();
            var user = FindUser(message.User);
            if(!user || user.localUser == null || message.Pickup.Length > 512) return;
            // The name is checked against the pickup catalog before saving, so only names that
            // resolve to an item are written.
            var definition = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(message.Pickup));
            if(definition != null && definition.itemIndex != ItemIndex.None)
                PioneeringArtifactModule.Save(user.localUser, message.Pickup);
        }

        /// <summary>
        /// Both message ids use this type. It is serialized as the net id followed by the string
        /// and read back in the same order, and Pickup defaults to an empty string.
        /// </summary>
        sealed class OfferingMessage : MessageBase
        {
            public NetworkInstanceId User;
            public string Pickup = string.Empty;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(User);
                writer.Write(Pickup);
            }

            public override void Deserialize(NetworkReader reader)
            {
                User = reader.ReadNetworkId();
                Pickup = reader.ReadString();
            }
        }
    }
}
