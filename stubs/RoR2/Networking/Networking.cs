// Stand-in for the game (RoR2.Networking), written from this plugin's calls.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    // The game's network manager: holds its client; the static events are plain events that nothing fires by itself.
    public class NetworkManagerSystem : MonoBehaviour
    {
        public static NetworkManagerSystem singleton { get; set; }
        public NetworkClient client;

        public static event Action onStartGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;
        public static event Action onStopClientGlobal;
        public static event Action<NetworkConnection> onClientConnectGlobal;
        public static event Action<NetworkConnection> onClientDisconnectGlobal;
        public static event Action onStartHostGlobal;
        public static event Action onStopHostGlobal;
        public static event Action onStartServerGlobal;
        public static event Action onStopServerGlobal;
        public static event Action<NetworkConnection> onServerConnectGlobal;
        public static event Action<NetworkConnection> onServerDisconnectGlobal;
        public static event Action<string> onServerSceneChangedGlobal;

        /// <summary>
        /// Here each handler only stores the client or fires its event; the game's handlers also do
        /// the server and client setup.
        /// </summary>
        public virtual void OnStartServer() => onStartServerGlobal?.Invoke();
        public virtual void OnStartClient(NetworkClient newClient)
        {
            client = newClient;
            onStartClientGlobal?.Invoke(newClient);
        }
        public virtual void OnServerDisconnect(NetworkConnection conn) => onServerDisconnectGlobal?.Invoke(conn);
        public virtual void OnStopServer() => onStopServerGlobal?.Invoke();
        public virtual void OnStopClient() => onStopClientGlobal?.Invoke();
    }

    public class NetworkedViewAngles : NetworkBehaviour { }
}
