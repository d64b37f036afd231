// Stands in for Mirror's NetworkBehaviour: a component of a networked object. It sends Commands to
// the server and RPCs to clients, and its [SyncVar] fields and sync collections travel from the
// server to the clients whenever they change. A class that writes no SerializeSyncVars of its own
// has its [SyncVar] fields sent in declaration order, and their hooks called on the client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Finds its sync collections and [SyncVar] fields by reflection at run time, where Mirror's
    /// weaver emits the code that lists, writes and reads them when the project is built.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkIdentity _netIdentity;
        [NonSerialized] readonly List<SyncObject> initSyncObjects = new List<SyncObject>();
        [NonSerialized] SyncObject[] syncObjects;

        /// <summary>The state last sent by the server, to tell when it changed.</summary>
        [NonSerialized] internal byte[] lastState;

        /// <summary>
        /// Looked up lazily among the parents, inactive ones included; in Mirror the
        /// NetworkIdentity assigns it when it sets up its components.
        /// </summary>
        public NetworkIdentity netIdentity => _netIdentity ??= GetComponentInParent<NetworkIdentity>(true);
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isOwned => netIdentity != null && netIdentity.isOwned;
        public bool isServerOnly => isServer && !isClient;
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;

        /// <summary>This component's place among the object's network components.</summary>
        public byte ComponentIndex => (byte)Array.IndexOf(netIdentity.NetworkBehaviours, this);

        /// <summary>One bit per [SyncVar] the server changed since it was last sent.</summary>
        public ulong syncVarDirtyBits { get; protected set; }

        /// <summary>Whether the owning client, not the server, decides this component's state.</summary>
        internal virtual bool ClientAuthority => false;

        /// <summary>On the owning client: whether a client-decided component sends its state this frame.</summary>
        internal virtual bool ClientStateDue() => false;

        public virtual bool Weaved() => false;

        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }

        public void SetSyncVarDirtyBit(ulong dirtyBit) => syncVarDirtyBits |= dirtyBit;

        /// <summary>
        /// Clears only the SyncVar bits; Mirror's version also clears the dirty state of every sync
        /// collection.
        /// </summary>
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;

        protected void InitSyncObject(SyncObject syncObject)
        {
            if (syncObject == null) Debug.LogError("Uninitialized SyncObject. Manually call the constructor on your SyncList, SyncSet, SyncDictionary or SyncField<T>");
            else initSyncObjects.Add(syncObject);
        }

        // The sync collections in field order; any registered elsewhere come after.
        SyncObject[] SyncObjects()
        {
            if (syncObjects != null) return syncObjects;
            List<SyncObject> found = new List<SyncObject>();
            foreach (Type t in Hierarchy(GetType()))
                foreach (FieldInfo field in DeclaredFields(t))
                    if (typeof(SyncObject).IsAssignableFrom(field.FieldType) && field.GetValue(this) is SyncObject value && !found.Contains(value))
                        found.Add(value);
            found.AddRange(initSyncObjects.Where(o => !found.Contains(o)));
            return syncObjects = found.ToArray();
        }

        /// <summary>
        /// initialState is ignored, so every sync collection writes its full contents each time,
        /// where Mirror writes the full contents only for the initial state and just the changes
        /// after that.
        /// </summary>
        public virtual void OnSerialize(NetworkWriter writer, bool initialState)
        {
            foreach (SyncObject syncObject in SyncObjects()) syncObject.SerializeAll(writer);
            SerializeSyncVars(writer, initialState);
        }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
            foreach (SyncObject syncObject in SyncObjects()) syncObject.DeserializeAll(reader);
            DeserializeSyncVars(reader, initialState);
        }

        /// <summary>Writes the [SyncVar] fields, in declaration order, of the classes that write none themselves.</summary>
        public virtual void SerializeSyncVars(NetworkWriter writer, bool forceAll)
        {
            // forceAll is ignored, so every field is written each time; Mirror's generated
            // override writes a dirty mask and only the changed fields unless forceAll is set.
            foreach (SyncVarField syncVar in SyncVarField.Of(GetType()))
                AutoSerializer.Write(writer, syncVar.field.FieldType, syncVar.field.GetValue(this));
        }

        /// <summary>Reads them back in the same order; a hook runs when its field's value changed.</summary>
        public virtual void DeserializeSyncVars(NetworkReader reader, bool initialState)
        {
            foreach (SyncVarField syncVar in SyncVarField.Of(GetType()))
            {
                object value = AutoSerializer.Read(reader, syncVar.field.FieldType);
                object old = syncVar.field.GetValue(this);
                syncVar.field.SetValue(this, value);
                if (syncVar.hook == null || Equals(old, value)) continue;
                try
                {
                    syncVar.hook.Invoke(this, new[] { old, value });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        /// <summary>
        /// Unlike Mirror, which guards against a hook re-entering the setter of the same SyncVar on
        /// a host, this stub calls the hook with no such guard.
        /// </summary>
        protected void GeneratedSyncVarSetter<T>(T value, ref T field, ulong dirtyBit, Action<T, T> OnChanged)
        {
            if (EqualityComparer<T>.Default.Equals(value, field)) return;
            T oldValue = field;
            field = value;
            SetSyncVarDirtyBit(dirtyBit);
            // A client hears of the change when the new value arrives; only an object that is server and client at once calls the hook here.
            if (OnChanged != null && isServer && isClient) OnChanged(oldValue, value);
        }

        protected void GeneratedSyncVarDeserialize<T>(ref T field, Action<T, T> OnChanged, T value)
        {
            T previous = field;
            field = value;
            if (OnChanged != null && !EqualityComparer<T>.Default.Equals(previous, value)) OnChanged(previous, value);
        }

        protected internal void SendCommandInternal(string functionFullName, int functionHashCode, NetworkWriter writer, int channelId, bool requiresAuthority = true)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError($"Command {functionFullName} called on {name} without an active client.");
                return;
            }
            if (!NetworkClient.ready)
            {
                Debug.LogWarning($"Command {functionFullName} called on {name} while NetworkClient is not ready.");
                return;
            }
            if (!isClient)
            {
                Debug.LogError($"Command {functionFullName} called on {name}, which is not spawned on the client.");
                return;
            }
            if (requiresAuthority && !isOwned)
            {
                Debug.LogWarning($"Command {functionFullName} called on {name} without authority.");
                return;
            }
            NetworkClient.Send(new CommandMessage
            {
                netId = netId,
                componentIndex = ComponentIndex,
                functionHash = (ushort)functionHashCode,
                payload = writer.ToArraySegment()
            }, channelId);
        }

        protected internal void SendRPCInternal(string functionFullName, int functionHashCode, NetworkWriter writer, int channelId, bool includeOwner)
        {
            if (!NetworkServer.active || !isServer)
            {
                Debug.LogError($"RPC Function {functionFullName} called on {name} without an active server.");
                return;
            }
            // State changed before the call reaches the clients before it.
            NetworkServer.SendChanges(netIdentity);
            RpcMessage message = new RpcMessage
            {
                netId = netId,
                componentIndex = ComponentIndex,
                functionHash = (ushort)functionHashCode,
                payload = writer.ToArraySegment()
            };
            // Goes to every ready connection, while Mirror sends an RPC only to the object's ready
            // observers.
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
                if (conn.isReady && (includeOwner || conn != connectionToClient))
                    conn.Send(message, channelId);
        }

        protected internal void SendTargetRPCInternal(NetworkConnection conn, string functionFullName, int functionHashCode, NetworkWriter writer, int channelId)
        {
            if (!NetworkServer.active || !isServer)
            {
                Debug.LogError($"TargetRPC {functionFullName} called on {name} without an active server.");
                return;
            }
            conn ??= connectionToClient;
            if (!(conn is NetworkConnectionToClient))
            {
                Debug.LogError($"TargetRPC {functionFullName} called on {name} for no client connection.");
                return;
            }
            NetworkServer.SendChanges(netIdentity);
            conn.Send(new RpcMessage
            {
                netId = netId,
                componentIndex = ComponentIndex,
                functionHash = (ushort)functionHashCode,
                payload = writer.ToArraySegment()
            }, channelId);
        }

        // The whole state, with its size in front so one component's mistake does not spoil the next one.
        internal byte[] SerializeState()
        {
            using (NetworkWriterPooled writer = NetworkWriterPool.Get())
            {
                OnSerialize(writer, true);
                ClearAllDirtyBits();
                return writer.ToArray();
            }
        }

        internal void DeserializeState(ArraySegment<byte> state)
        {
            using (NetworkReaderPooled reader = NetworkReaderPool.Get(state))
            {
                reader.onServer = isServer;
                try
                {
                    OnDeserialize(reader, true);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to read the state of {GetType().Name} on {name} (netId={netId}): {e.Message}");
                    Debug.LogException(e);
                }
            }
        }

        internal static IEnumerable<Type> Hierarchy(Type type)
        {
            Stack<Type> chain = new Stack<Type>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType) chain.Push(t);
            return chain;
        }

        internal static IEnumerable<FieldInfo> DeclaredFields(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .OrderBy(f => f.MetadataToken);

        // A [SyncVar] field and its hook, for the classes (base first) below the first one that writes its own SerializeSyncVars.
        sealed class SyncVarField
        {
            public FieldInfo field;
            public MethodInfo hook;

            static readonly Dictionary<Type, SyncVarField[]> cache = new Dictionary<Type, SyncVarField[]>();

            public static SyncVarField[] Of(Type type)
            {
                lock (cache)
                {
                    if (cache.TryGetValue(type, out SyncVarField[] fields)) return fields;
                    List<SyncVarField> found = new List<SyncVarField>();
                    foreach (Type t in Hierarchy(type))
                    {
                        if (t.GetMethod(nameof(SerializeSyncVars), BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly) != null) break;
                        foreach (FieldInfo field in DeclaredFields(t))
                        {
                            SyncVarAttribute attribute = field.GetCustomAttribute<SyncVarAttribute>();
                            if (attribute == null) continue;
                            found.Add(new SyncVarField { field = field, hook = Hook(type, attribute.hook, field.FieldType) });
                        }
                    }
                    return cache[type] = found.ToArray();
                }
            }

            static MethodInfo Hook(Type type, string name, Type valueType)
            {
                if (string.IsNullOrEmpty(name)) return null;
                for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                {
                    MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { valueType, valueType }, null);
                    if (method != null) return method;
                }
                Debug.LogError($"SyncVar hook {name}({valueType.Name}, {valueType.Name}) not found on {type.Name}.");
                return null;
            }
        }
    }
}
