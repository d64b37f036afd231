// Stands in for Mirror's NetworkServer: listens for clients, spawns objects on them, runs the
// Commands they send, and sends each object's changed state to the ready clients several times a
// second.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror.RemoteCalls;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    /// <summary>
    /// Runs the server side: it accepts connections, spawns objects on ready clients, dispatches
    /// their messages and Commands, and sends changed component state every send interval.
    /// NetworkLateUpdate drives the sending.
    /// </summary>
    public static class NetworkServer
    {
        static Transport transport;
        static uint nextNetworkId = 1;
        static double lastSendTime;

        static readonly Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>> handlers =
            new Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>>();

        public static bool active { get; private set; }
        public static int maxConnections;

        /// <summary>How often per second the objects' state is sent.</summary>
        public static int sendRate = 30;
        public static float sendInterval => sendRate < int.MaxValue ? 1f / sendRate : 0f;

        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        // The NetworkManager's own callback; without a manager a closed connection's objects are destroyed.
        internal static Action<NetworkConnectionToClient> managerDisconnected;

        /// <summary>Starts accepting clients on the given transport.</summary>
        internal static void Listen(int maxConns, Transport listenOn)
        {
            if (listenOn == null)
            {
                Debug.LogError("NetworkServer.Listen: no transport.");
                return;
            }
            transport = listenOn;
            maxConnections = maxConns;
            NetworkLoop.Hook();
            RegisterSystemHandlers();
            transport.OnServerConnected = OnTransportConnected;
            transport.OnServerDataReceived = OnTransportData;
            transport.OnServerDisconnected = OnTransportDisconnected;
            transport.ServerStart();
            active = true;
        }

        public static void Shutdown()
        {
            if (active)
            {
                foreach (NetworkConnectionToClient conn in connections.Values.ToList()) conn.Disconnect();
                transport.ServerStop();
                // Objects with a sceneId are destroyed too, unlike Mirror, which resets and
                // deactivates them instead.
                foreach (NetworkIdentity identity in spawned.Values.ToList())
                    if (identity != null) Destroy(identity.gameObject);
            }
            active = false;
            connections.Clear();
            spawned.Clear();
            handlers.Clear();
            managerDisconnected = null;
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            if (handlers.ContainsKey(NetworkMessages.GetId<T>()))
                Debug.LogWarning($"NetworkServer.RegisterHandler replacing handler for {typeof(T).FullName}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            ReplaceHandler(handler, requireAuthentication);
        }

        /// <summary>
        /// requireAuthentication is ignored in this stub. Mirror disconnects a connection that
        /// sends such a message before it is authenticated.
        /// </summary>
        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            handlers[NetworkMessages.GetId<T>()] = (conn, reader) => handler(conn, reader.Read<T>());

        static void RegisterSystemHandlers()
        {
            ReplaceHandler<ReadyMessage>((conn, _) => SetClientReady(conn));
            ReplaceHandler<NotReadyMessage>((conn, _) => conn.isReady = false);
            ReplaceHandler<CommandMessage>(OnCommand);
            ReplaceHandler<EntityStateMessage>(OnClientState);
            ReplaceHandler<NetworkPingMessage>(OnPing);
            // Time snapshots are dropped here. Mirror's server feeds them into the connection's
            // snapshot buffer for interpolation.
            ReplaceHandler<TimeSnapshotMessage>((conn, _) => { });
        }

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable, bool sendToReadyOnly = false) where T : struct, NetworkMessage
        {
            foreach (NetworkConnectionToClient conn in connections.Values)
                if (!sendToReadyOnly || conn.isReady) conn.Send(message, channelId);
        }

        /// <summary>The client is ready: it gets every spawned object.</summary>
        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            conn.Send(new ObjectSpawnStartedMessage());
            foreach (NetworkIdentity identity in spawned.Values)
                if (identity != null) SendSpawn(identity, conn);
            conn.Send(new ObjectSpawnFinishedMessage());
        }

        /// <summary>Spawns the player object for the connection, which owns it.</summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogWarning($"AddPlayer: player GameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            if (!conn.isReady) SetClientReady(conn);
            Spawn(player, conn);
            return true;
        }

        /// <summary>Spawns the object on every ready client; the owner, when given, may send Commands on it.</summary>
        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}");
                return;
            }
            if (identity.isServer && spawned.ContainsKey(identity.netId)) return;
            if (!obj.activeSelf) obj.SetActive(true);
            // No OnStartServer callbacks run here, unlike Mirror's Spawn. An unset assetId is
            // derived from the object's name, while Mirror's comes from the prefab asset.
            identity.netId = nextNetworkId++;
            identity.isServer = true;
            if (identity.assetId == 0) identity.assetId = NetworkIdentity.AssetIdOf(obj.name);
            if (ownerConnection is NetworkConnectionToClient owner)
            {
                identity.connectionToClient = owner;
                owner.owned.Add(identity);
            }
            spawned[identity.netId] = identity;
            foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours)
                behaviour.lastState = behaviour.SerializeState();
            foreach (NetworkConnectionToClient conn in connections.Values)
                if (conn.isReady) SendSpawn(identity, conn);
        }

        /// <summary>Removes the object from the clients and destroys it.</summary>
        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            // No OnStopServer callbacks run here, unlike Mirror's Destroy.
            if (identity != null) Unspawned(identity);
            Object.Destroy(obj);
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in conn.owned.ToList())
                if (identity != null) Destroy(identity.gameObject);
            conn.owned.Clear();
            conn.identity = null;
        }

        internal static void Unspawned(NetworkIdentity identity)
        {
            if (!spawned.Remove(identity.netId)) return;
            foreach (NetworkConnectionToClient conn in connections.Values)
                if (conn.isReady) conn.Send(new ObjectDestroyMessage { netId = identity.netId });
            identity.connectionToClient?.owned.Remove(identity);
            if (identity.connectionToClient?.identity == identity) identity.connectionToClient.identity = null;
            identity.isServer = false;
        }

        static void SendSpawn(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            using (NetworkWriterPooled writer = NetworkWriterPool.Get())
            {
                NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
                WriteState(identity, behaviours.Length >= 64 ? ulong.MaxValue : (1UL << behaviours.Length) - 1, writer);
                Transform t = identity.transform;
                conn.Send(new SpawnMessage
                {
                    netId = identity.netId,
                    isLocalPlayer = conn.identity == identity,
                    isOwner = identity.connectionToClient == conn,
                    sceneId = identity.sceneId,
                    assetId = identity.assetId,
                    position = t.localPosition,
                    rotation = t.localRotation,
                    scale = t.localScale,
                    payload = writer.ToArraySegment()
                });
            }
        }

        /// <summary>The mask of the components, then the state of each component in it.</summary>
        internal static void WriteState(NetworkIdentity identity, ulong mask, NetworkWriter writer, byte[][] states = null)
        {
            Compression.CompressVarUInt(writer, mask);
            NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
            for (int i = 0; i < behaviours.Length && i < 64; i++)
                if ((mask & (1UL << i)) != 0)
                    writer.WriteBytesAndSize(states?[i] ?? behaviours[i].SerializeState());
        }

        /// <summary>Reads what WriteState wrote; each component in the mask takes its state when apply says so.</summary>
        internal static void ReadState(NetworkIdentity identity, ArraySegment<byte> payload, Func<NetworkBehaviour, bool> apply)
        {
            using (NetworkReaderPooled reader = NetworkReaderPool.Get(payload))
            {
                ulong mask = Compression.DecompressVarUInt(reader);
                NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
                for (int i = 0; i < behaviours.Length && i < 64; i++)
                {
                    if ((mask & (1UL << i)) == 0) continue;
                    ArraySegment<byte> state = reader.ReadArraySegmentAndSize();
                    if (apply(behaviours[i])) behaviours[i].DeserializeState(state);
                }
            }
        }

        // Sends each object's changed components to the ready clients.
        static void BroadcastChanges()
        {
            foreach (NetworkIdentity identity in spawned.Values.ToList())
                if (identity != null) SendChanges(identity);
        }

        /// <summary>Sends the object's changed components to the ready clients; the owner does not get back what it decides itself.</summary>
        internal static void SendChanges(NetworkIdentity identity)
        {
            NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
            byte[][] states = new byte[behaviours.Length][];
            ulong changed = 0, clientDecided = 0;
            for (int i = 0; i < behaviours.Length && i < 64; i++)
            {
                if (behaviours[i].ClientAuthority) clientDecided |= 1UL << i;
                byte[] state = behaviours[i].SerializeState();
                // Changes are found by comparing each component's serialized bytes with the last
                // ones sent. Mirror instead sends the components marked dirty once their
                // syncInterval has passed.
                if (behaviours[i].lastState != null && state.AsSpan().SequenceEqual(behaviours[i].lastState)) continue;
                behaviours[i].lastState = states[i] = state;
                changed |= 1UL << i;
            }
            if (changed == 0) return;
            foreach (NetworkConnectionToClient conn in connections.Values)
            {
                if (!conn.isReady) continue;
                ulong mask = conn == identity.connectionToClient ? changed & ~clientDecided : changed;
                if (mask == 0) continue;
                using (NetworkWriterPooled writer = NetworkWriterPool.Get())
                {
                    WriteState(identity, mask, writer, states);
                    conn.Send(new EntityStateMessage { netId = identity.netId, payload = writer.ToArraySegment() });
                }
            }
        }

        static void OnTransportConnected(int connectionId)
        {
            // A maxConnections of 0 means no limit here. Mirror rejects at the cap with no such
            // exception, and also rejects connection id 0 and ids already in use.
            if (connections.Count >= maxConnections && maxConnections > 0)
            {
                transport.ServerDisconnect(connectionId);
                return;
            }
            // Every connection starts authenticated here. In Mirror, isAuthenticated is set by an
            // authenticator, or by NetworkManager when no authenticator is used.
            NetworkConnectionToClient conn = new NetworkConnectionToClient(connectionId, transport) { isAuthenticated = true };
            connections[connectionId] = conn;
        }

        static void OnTransportData(int connectionId, ArraySegment<byte> data, int channelId)
        {
            if (!connections.TryGetValue(connectionId, out NetworkConnectionToClient conn)) return;
            conn.lastMessageTime = Time.time;
            NetworkConnection.Unbatch(data, reader =>
            {
                reader.onServer = true;
                // A missing id, an unknown id or a handler exception is only logged here. Mirror
                // disconnects the connection in each of these cases.
                if (!NetworkMessages.UnpackId(reader, out ushort id)) return;
                if (!handlers.TryGetValue(id, out var handler))
                {
                    Debug.LogWarning($"NetworkServer: unknown message id {id} from {conn}.");
                    return;
                }
                try
                {
                    handler(conn, reader);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            });
        }

        static void OnTransportDisconnected(int connectionId)
        {
            if (!connections.TryGetValue(connectionId, out NetworkConnectionToClient conn)) return;
            connections.Remove(connectionId);
            conn.isReady = false;
            if (managerDisconnected != null) managerDisconnected(conn);
            else DestroyPlayerForConnection(conn);
        }

        static void OnCommand(NetworkConnectionToClient conn, CommandMessage message)
        {
            if (!conn.isReady)
            {
                Debug.LogWarning("Command received while client is not ready.");
                return;
            }
            if (!spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
            {
                Debug.LogWarning($"Spawned object not found when handling Command message netId={message.netId}");
                return;
            }
            if (message.componentIndex >= identity.NetworkBehaviours.Length) return;
            NetworkBehaviour behaviour = identity.NetworkBehaviours[message.componentIndex];
            RemoteProcedureCalls.Scan(behaviour.GetType());
            if (RemoteProcedureCalls.CommandRequiresAuthority(message.functionHash) && identity.connectionToClient != conn)
            {
                Debug.LogWarning($"Command {RemoteProcedureCalls.GetFunctionName(message.functionHash)} received for {identity.name} [netId={message.netId}] without authority");
                return;
            }
            using (NetworkReaderPooled reader = NetworkReaderPool.Get(message.payload))
            {
                reader.onServer = true;
                if (ServerCalls.OnCommand != null && RemoteProcedureCalls.GetMethod(message.functionHash) is MethodInfo method)
                {
                    object[] args = RemoteProcedureCalls.ReadArguments(method, reader, conn);
                    if (ServerCalls.OnCommand(behaviour, method, args, conn)) return;
                    reader.Position = 0;
                }
                if (!RemoteProcedureCalls.Invoke(message.functionHash, RemoteCallType.Command, reader, behaviour, conn))
                    Debug.LogWarning($"Found no receiver for incoming Command [{message.functionHash}] on {identity.name}, the server and client should have the same NetworkBehaviour instances [netId={message.netId}].");
            }
        }

        // State of the components the owning client decides.
        static void OnClientState(NetworkConnectionToClient conn, EntityStateMessage message)
        {
            if (!spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null) return;
            if (identity.connectionToClient != conn)
            {
                Debug.LogWarning($"EntityStateMessage from {conn} for object without authority.");
                return;
            }
            ReadState(identity, message.payload, behaviour => behaviour.ClientAuthority);
        }

        static void OnPing(NetworkConnectionToClient conn, NetworkPingMessage message)
        {
            double error = NetworkTime.localTime - message.predictedTimeAdjusted;
            conn.Send(new NetworkPongMessage
            {
                localTime = message.localTime,
                predictionErrorUnadjusted = error,
                predictionErrorAdjusted = error
            }, Channels.Unreliable);
        }

        internal static void NetworkEarlyUpdate()
        {
            if (active) transport.ServerEarlyUpdate();
        }

        internal static void NetworkLateUpdate()
        {
            if (!active) return;
            if (NetworkTime.localTime - lastSendTime >= sendInterval)
            {
                lastSendTime = NetworkTime.localTime;
                BroadcastChanges();
            }
            foreach (NetworkConnectionToClient conn in connections.Values) conn.Update();
            transport.ServerLateUpdate();
        }
    }
}
