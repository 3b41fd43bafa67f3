// Stand-in for UnityEngine.Networking (UNet HLAPI), written from this plugin's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public enum NetworkError { Ok }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class PlayerController { }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() => reader.ReadMessage<TMsg>();

        // No transport: a message is serialized to bytes and handed to the receiving side's handler
        // for its id in this process, read back from those bytes.
        public static bool Deliver(Dictionary<short, NetworkMessageDelegate> handlers, short msgType, MessageBase msg,
            NetworkConnection sender, NetworkConnection receiverConn)
        {
            NetworkWriter writer = new NetworkWriter();
            msg?.Serialize(writer);
            byte[] bytes = writer.ToArray();
            sender.outMessageCount++;
            sender.outMessageBytes += bytes.Length;
            if (!handlers.TryGetValue(msgType, out NetworkMessageDelegate handler) || handler == null) return true;
            if (receiverConn != sender)
            {
                receiverConn.inMessageCount++;
                receiverConn.inMessageBytes += bytes.Length;
                receiverConn.lastMessageTime = Time.time;
            }
            handler(new NetworkMessage { msgType = msgType, conn = receiverConn, reader = new NetworkReader(bytes) });
            return true;
        }
    }

    public class NetworkConnection
    {
        public int hostId { get; set; }
        public int connectionId { get; set; }
        public bool isConnected { get; set; } = true;
        /// <summary>
        /// Starts true here, unlike UNet, where a connection is not ready until its client reports
        /// ready to the server.
        /// </summary>
        public bool isReady { get; set; } = true;
        public NetworkError lastError { get; set; }
        public float lastMessageTime { get; set; }
        public List<PlayerController> playerControllers { get; } = new List<PlayerController>();
        public HashSet<NetworkInstanceId> clientOwnedObjects { get; } = new HashSet<NetworkInstanceId>();
        public int outMessageCount, outMessageBytes, inMessageCount, inMessageBytes;

        // A connection in NetworkServer.connections leads to a client: its messages reach the client
        // handlers. Any other connection leads to the server, reached only when the server runs in
        // this process (a host); there the server's connection with the same connectionId is the sender.
        public virtual bool Send(short msgType, MessageBase msg)
        {
            if (!isConnected) return false;
            if (NetworkServer.connections.Contains(this))
                return NetworkMessage.Deliver(NetworkClient.handlers, msgType, msg, this, this);
            if (!NetworkServer.active) return false;
            NetworkConnection serverSide = NetworkServer.connections.Find(c => c != null && c.connectionId == connectionId) ?? this;
            return NetworkMessage.Deliver(NetworkServer.handlers, msgType, msg, this, serverSide);
        }

        public void GetStatsOut(out int numMsgs, out int numBufferedMsgs, out int numBytes, out int lastBufferedPerSecond)
        {
            numMsgs = outMessageCount;
            // Both buffered counts are fixed at 0 here, while UNet reports the messages held in
            // its channel buffers.
            numBufferedMsgs = 0;
            numBytes = outMessageBytes;
            lastBufferedPerSecond = 0;
        }

        public void GetStatsIn(out int numMsgs, out int numBytes)
        {
            numMsgs = inMessageCount;
            numBytes = inMessageBytes;
        }

        public override string ToString() => $"hostId: {hostId} connectionId: {connectionId} isReady: {isReady}";
    }

    public static class NetworkServer
    {
        public static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public static readonly Dictionary<NetworkInstanceId, GameObject> objects = new Dictionary<NetworkInstanceId, GameObject>();
        private static uint nextNetId = 1;

        public static bool active { get; set; }
        public static bool localClientActive { get; set; }
        public static List<NetworkConnection> connections { get; } = new List<NetworkConnection>();

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool sent = true;
            foreach (NetworkConnection connection in connections.ToArray())
                if (connection != null) sent &= connection.Send(msgType, msg);
            return sent;
        }

        public static bool SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            NetworkConnection connection = connections.Find(c => c != null && c.connectionId == connectionId);
            return connection != null && connection.Send(msgType, msg);
        }

        /// <summary>
        /// Only gives an unset netId the next number from 1 up and records the object in the server
        /// table; unlike UNet, no spawn message reaches any client.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!active || !identity) return;
            if (identity.netId.IsEmpty()) identity.netId = new NetworkInstanceId(nextNetId++);
            identity.isServer = true;
            identity.isClient = localClientActive;
            objects[identity.netId] = obj;
        }

        /// <summary>
        /// Only drops the object from the server table and destroys it locally; UNet also tells the
        /// clients to destroy their copies.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity) objects.Remove(identity.netId);
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => objects.TryGetValue(netId, out GameObject obj) && obj ? obj : null;
    }

    public class NetworkClient
    {
        public static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public static bool active { get; set; }
        public NetworkConnection connection { get; set; }
        public bool isConnected => connection != null && connection.isConnected;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => connection != null && connection.Send(msgType, msg);
    }

    public static class ClientScene
    {
        public static NetworkConnection readyConnection { get; set; }
        /// <summary>
        /// Reads the server's object table, so a client finds objects only when the server runs in
        /// this process; UNet's ClientScene keeps its own table of client objects.
        /// </summary>
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; set; }
        public bool isServer { get; set; }
        public bool isClient { get; set; }
        public bool hasAuthority { get; set; }
        public bool isLocalPlayer { get; set; }
        public bool localPlayerAuthority { get; set; }
        public NetworkConnection clientAuthorityOwner { get; set; }
        public NetworkConnection connectionToClient { get; set; }
        public NetworkConnection connectionToServer { get; set; }

        // Gives a client authority over this server object: refused off the server, without
        // localPlayerAuthority, or while another connection owns it.
        public bool AssignClientAuthority(NetworkConnection conn)
        {
            // On success only the owner and the connection's owned set change: no message reaches
            // the client and hasAuthority stays as it was, unlike UNet, which sends the owner an
            // authority message.
            if (!isServer || !NetworkServer.active || !localPlayerAuthority || conn == null) return false;
            if (clientAuthorityOwner != null && clientAuthorityOwner != conn) return false;
            clientAuthorityOwner = conn;
            conn.clientOwnedObjects.Add(netId);
            return true;
        }

        private void HandleClientAuthority(bool authority) => hasAuthority = authority;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity;

        public NetworkIdentity netIdentity => identity ? identity : identity = GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : default;
        public bool isServer => netIdentity && netIdentity.isServer && NetworkServer.active;
        public bool isClient => netIdentity && netIdentity.isClient;
        public bool hasAuthority => netIdentity && netIdentity.hasAuthority;
        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public bool localPlayerAuthority => netIdentity && netIdentity.localPlayerAuthority;
        public NetworkConnection connectionToClient => netIdentity ? netIdentity.connectionToClient : null;
        public NetworkConnection connectionToServer => netIdentity ? netIdentity.connectionToServer : null;

        public uint syncVarDirtyBits { get; set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }
}
