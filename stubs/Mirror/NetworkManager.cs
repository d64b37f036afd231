// Stands in for Mirror's NetworkManager: starts and stops the client (and a server), registers the
// player prefab and the spawnable prefabs, and turns connection events into the overridable
// callbacks. The default callbacks make a connected client ready and ask for its player, and make
// the server spawn the player prefab for each client that asks.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }

    public class NetworkManager : MonoBehaviour
    {
        static readonly List<NetworkManager> managers = new List<NetworkManager>();

        /// <summary>The game's manager: the newest one that is not running only as a server.</summary>
        public static NetworkManager singleton =>
            managers.LastOrDefault(m => m != null && m.mode != NetworkManagerMode.ServerOnly) ?? managers.LastOrDefault(m => m != null);

        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public bool autoCreatePlayer = true;
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        /// <summary>The transport this manager uses; the one on its GameObject when not set.</summary>
        public Transport transport;

        public NetworkManagerMode mode { get; private set; }

        public virtual void Awake()
        {
            managers.Add(this);
            if (transport == null) transport = GetComponent<Transport>();
        }

        public virtual void Start() { }

        public virtual void OnDestroy()
        {
            managers.Remove(this);
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            if (Transport.active == null) Transport.active = transport;
            mode = NetworkManagerMode.ClientOnly;
            if (playerPrefab != null) NetworkClient.RegisterPrefab(playerPrefab);
            foreach (GameObject prefab in spawnPrefabs)
                if (prefab != null) NetworkClient.RegisterPrefab(prefab);
            NetworkClient.managerConnected = OnClientConnect;
            NetworkClient.managerDisconnected = OnClientDisconnect;
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        public void StopClient()
        {
            if (mode == NetworkManagerMode.Offline) return;
            mode = NetworkManagerMode.Offline;
            OnStopClient();
            NetworkClient.Shutdown();
        }

        /// <summary>Starts a server on this manager's transport.</summary>
        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            mode = NetworkManagerMode.ServerOnly;
            NetworkServer.Listen(maxConnections, transport != null ? transport : Transport.active);
            NetworkServer.managerDisconnected = OnServerDisconnect;
            NetworkServer.ReplaceHandler<AddPlayerMessage>((conn, _) => OnServerAddPlayer(conn));
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            NetworkServer.Shutdown();
            mode = NetworkManagerMode.Offline;
        }

        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            if (autoCreatePlayer) NetworkClient.AddPlayer();
        }

        public virtual void OnClientDisconnect()
        {
            if (mode == NetworkManagerMode.ServerOnly) return;
            StopClient();
        }

        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            GameObject player = Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            player.GetComponent<NetworkIdentity>().assetId = NetworkIdentity.AssetIdOf(playerPrefab.name);
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnApplicationQuit()
        {
            if (NetworkClient.active) StopClient();
            if (NetworkServer.active) StopServer();
        }
    }
}
