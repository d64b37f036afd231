// Stands in for Mirror's NetworkClient: the client's connection to the game server, the objects the
// server spawned on it, and the handlers of the messages it receives.
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror.RemoteCalls;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    public static class NetworkClient
    {
        enum ConnectState { None, Connecting, Connected, Disconnecting }

        static ConnectState connectState;
        static Transport transport;

        static readonly Dictionary<ushort, Action<NetworkReader>> handlers = new Dictionary<ushort, Action<NetworkReader>>();

        /// <summary>Prefabs the client can spawn, by asset id.</summary>
        internal static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static NetworkConnection connection { get; internal set; }
        public static NetworkIdentity localPlayer { get; internal set; }
        public static bool ready { get; internal set; }

        public static bool active => connectState == ConnectState.Connecting || connectState == ConnectState.Connected;
        public static bool isConnected => connectState == ConnectState.Connected;

        public static event Action OnDisconnectedEvent;

        // The NetworkManager's own callbacks; managerDisconnected is called before OnDisconnectedEvent.
        internal static Action managerConnected, managerDisconnected;

        public static void Connect(string address)
        {
            transport = Transport.active;
            if (transport == null)
            {
                Debug.LogError("NetworkClient.Connect: no Transport.active.");
                return;
            }
            NetworkLoop.Hook();
            RegisterSystemHandlers();
            transport.OnClientConnected = OnTransportConnected;
            transport.OnClientDataReceived = OnTransportData;
            transport.OnClientDisconnected = OnTransportDisconnected;
            connectState = ConnectState.Connecting;
            connection = new NetworkConnectionToServer(transport);
            transport.ClientConnect(address);
        }

        public static void Disconnect()
        {
            if (connectState != ConnectState.Connecting && connectState != ConnectState.Connected) return;
            connectState = ConnectState.Disconnecting;
            ready = false;
            connection?.Disconnect();
            OnTransportDisconnected();
        }

        public static void Shutdown()
        {
            // Disconnect cleans up after a live connection; without one it is done here.
            if (active) Disconnect();
            else
            {
                DestroyAllClientObjects();
                ready = false;
                connectState = ConnectState.None;
                connection = null;
            }
            handlers.Clear();
            if (transport != null)
            {
                transport.OnClientConnected = null;
                transport.OnClientDataReceived = null;
                transport.OnClientDisconnected = null;
            }
        }

        public static void RegisterPrefab(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<NetworkIdentity>() == null)
            {
                Debug.LogError($"Could not register '{(prefab != null ? prefab.name : "null")}' since it contains no NetworkIdentity component");
                return;
            }
            // The key is a hash of the prefab's name with any "(Clone)" suffix cut off, so prefabs
            // with the same name collide. Mirror keys prefabs by the assetId stored on their
            // NetworkIdentity.
            prefabs[NetworkIdentity.AssetIdOf(prefab.name)] = prefab;
        }

        /// <summary>Tells the server this client is ready to receive its objects.</summary>
        public static bool Ready()
        {
            if (ready || connection == null)
            {
                Debug.LogError("Ready() called while the client is already ready or not connected.");
                return false;
            }
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
            return true;
        }

        /// <summary>Asks the server for this client's player object.</summary>
        public static bool AddPlayer()
        {
            if (connection == null || !ready)
            {
                Debug.LogError("AddPlayer() called while the client is not connected or not ready.");
                return false;
            }
            connection.Send(new AddPlayerMessage());
            return true;
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null || connectState != ConnectState.Connected)
            {
                Debug.LogError($"NetworkClient.Send {typeof(T).Name} while not connected.");
                return;
            }
            connection.Send(message, channelId);
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            if (handlers.ContainsKey(NetworkMessages.GetId<T>()))
                Debug.LogWarning($"NetworkClient.RegisterHandler replacing handler for {typeof(T).FullName}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            ReplaceHandler(handler, requireAuthentication);
        }

        /// <summary>
        /// requireAuthentication is ignored in this stub. In Mirror, such a handler refuses
        /// messages that arrive on a connection that is not authenticated.
        /// </summary>
        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            handlers[NetworkMessages.GetId<T>()] = reader => handler(reader.Read<T>());

        static void RegisterSystemHandlers()
        {
            // Spawn start and finish messages do nothing in this stub. Mirror uses them to hold
            // back OnStartClient calls until the whole initial batch of spawns has arrived.
            ReplaceHandler<ObjectSpawnStartedMessage>(_ => { });
            ReplaceHandler<ObjectSpawnFinishedMessage>(_ => { });
            // Time snapshots are dropped here, while Mirror feeds them into the client's snapshot
            // interpolation timeline.
            ReplaceHandler<TimeSnapshotMessage>(_ => { });
            ReplaceHandler<SpawnMessage>(OnSpawn);
            ReplaceHandler<ObjectDestroyMessage>(message => DestroyObject(message.netId));
            ReplaceHandler<ObjectHideMessage>(message => DestroyObject(message.netId));
            ReplaceHandler<ChangeOwnerMessage>(OnChangeOwner);
            ReplaceHandler<RpcMessage>(OnRpc);
            ReplaceHandler<EntityStateMessage>(OnEntityState);
            ReplaceHandler<NetworkPongMessage>(NetworkTime.OnPong);
            ReplaceHandler<NotReadyMessage>(_ => { ready = false; if (connection != null) connection.isReady = false; });
            // The scene is never changed in this stub, while Mirror's NetworkManager loads the
            // scene the message names.
            ReplaceHandler<SceneMessage>(message => Debug.Log($"NetworkClient: scene message for {message.sceneName} ignored."));
        }

        static void OnTransportConnected()
        {
            if (connectState != ConnectState.Connecting) return;
            connectState = ConnectState.Connected;
            connection.isAuthenticated = true;
            NetworkTime.ResetStatics();
            managerConnected?.Invoke();
        }

        static void OnTransportData(ArraySegment<byte> data, int channelId)
        {
            if (connection == null) return;
            connection.lastMessageTime = Time.time;
            NetworkConnection.Unbatch(data, HandleMessage);
        }

        static void HandleMessage(NetworkReader reader)
        {
            if (!NetworkMessages.UnpackId(reader, out ushort id)) return;
            if (!handlers.TryGetValue(id, out Action<NetworkReader> handler))
            {
                Debug.LogWarning($"NetworkClient: unknown message id {id}. Register a handler for it with NetworkClient.RegisterHandler.");
                return;
            }
            try
            {
                handler(reader);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        static void OnTransportDisconnected()
        {
            if (connectState == ConnectState.None) return;
            connectState = ConnectState.None;
            ready = false;
            managerDisconnected?.Invoke();
            OnDisconnectedEvent?.Invoke();
            DestroyAllClientObjects();
            connection = null;
        }

        static void OnSpawn(SpawnMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity known) && known != null)
            {
                ApplyState(known, message.payload, true);
                return;
            }
            // Only registered prefabs can be spawned in this stub. Mirror also matches scene
            // objects by sceneId and runs custom spawn handlers.
            if (!prefabs.TryGetValue(message.assetId, out GameObject prefab))
            {
                Debug.LogError($"Failed to spawn server object, did you forget to add it to the NetworkManager? assetId={message.assetId} netId={message.netId}");
                return;
            }
            GameObject go = Object.Instantiate(prefab, message.position, message.rotation);
            go.transform.localScale = message.scale;
            if (!go.activeSelf) go.SetActive(true);
            NetworkIdentity identity = go.GetComponent<NetworkIdentity>();
            identity.netId = message.netId;
            identity.assetId = message.assetId;
            identity.isClient = true;
            identity.isOwned = message.isOwner;
            identity.isLocalPlayer = message.isLocalPlayer;
            spawned[message.netId] = identity;
            if (message.isLocalPlayer)
            {
                localPlayer = identity;
                connection.identity = identity;
            }
            ApplyState(identity, message.payload, true);
            foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours)
            {
                // Owned objects get no OnStartAuthority call in this stub, unlike Mirror, which
                // calls it for objects the client owns.
                Call(behaviour.OnStartClient);
                if (identity.isLocalPlayer) Call(behaviour.OnStartLocalPlayer);
            }
        }

        static void OnChangeOwner(ChangeOwnerMessage message)
        {
            if (!spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null) return;
            bool wasLocal = identity.isLocalPlayer;
            identity.isOwned = message.isOwner;
            identity.isLocalPlayer = message.isLocalPlayer;
            if (message.isLocalPlayer && !wasLocal)
            {
                localPlayer = identity;
                connection.identity = identity;
                foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours) Call(behaviour.OnStartLocalPlayer);
            }
        }

        static void OnRpc(RpcMessage message)
        {
            if (!spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
            {
                Debug.LogWarning($"Spawned object not found when handling ClientRpc message [netId={message.netId}]");
                return;
            }
            if (message.componentIndex >= identity.NetworkBehaviours.Length) return;
            NetworkBehaviour behaviour = identity.NetworkBehaviours[message.componentIndex];
            using (NetworkReaderPooled reader = NetworkReaderPool.Get(message.payload))
            {
                if (!RemoteProcedureCalls.Invoke(message.functionHash, RemoteCallType.ClientRpc, reader, behaviour))
                    Debug.LogWarning($"Found no receiver for incoming RPC [{message.functionHash}] on {identity.name}, the server and client should have the same NetworkBehaviour instances [netId={message.netId}].");
            }
        }

        static void OnEntityState(EntityStateMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity) && identity != null)
                ApplyState(identity, message.payload, false);
        }

        // A state payload: the mask of the components it holds, then each one's state; the owner keeps its own client-decided state.
        static void ApplyState(NetworkIdentity identity, ArraySegment<byte> payload, bool initial)
        {
            if (payload.Count != 0)
                NetworkServer.ReadState(identity, payload, behaviour => !(behaviour.ClientAuthority && identity.isOwned && !initial));
        }

        static void DestroyObject(uint netId)
        {
            if (spawned.TryGetValue(netId, out NetworkIdentity identity) && identity != null)
            {
                Unspawned(identity);
                Object.Destroy(identity.gameObject);
            }
            spawned.Remove(netId);
        }

        static void DestroyAllClientObjects()
        {
            foreach (uint netId in spawned.Keys.ToList()) DestroyObject(netId);
            localPlayer = null;
        }

        // The object leaves the client: its components hear of it first.
        internal static void Unspawned(NetworkIdentity identity)
        {
            spawned.Remove(identity.netId);
            foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours)
            {
                if (identity.isLocalPlayer) Call(behaviour.OnStopLocalPlayer);
                Call(behaviour.OnStopClient);
            }
            identity.isClient = false;
            if (localPlayer == identity) localPlayer = null;
        }

        static void Call(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // Sends what the owned objects' client-decided components changed.
        static void SendClientState()
        {
            foreach (NetworkIdentity identity in spawned.Values)
            {
                if (identity == null || !identity.isOwned) continue;
                NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
                ulong mask = 0;
                for (int i = 0; i < behaviours.Length && i < 64; i++)
                    if (behaviours[i].ClientAuthority && behaviours[i].ClientStateDue()) mask |= 1UL << i;
                if (mask != 0)
                    using (NetworkWriterPooled writer = NetworkWriterPool.Get())
                    {
                        NetworkServer.WriteState(identity, mask, writer);
                        Send(new EntityStateMessage { netId = identity.netId, payload = writer.ToArraySegment() });
                    }
            }
        }

        /// <summary>End of the frame: sends the owned objects' state and hands the gathered messages to the transport.</summary>
        internal static void NetworkLateUpdate()
        {
            if (connection != null && isConnected)
            {
                NetworkTime.UpdateClient();
                if (ready) SendClientState();
                connection.Update();
            }
            transport?.ClientLateUpdate();
        }

        internal static void NetworkEarlyUpdate() => transport?.ClientEarlyUpdate();
    }
}
