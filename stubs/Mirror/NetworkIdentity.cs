// Stands in for Mirror's NetworkIdentity: gives a GameObject its network id and knows on which side
// (server, client) it was spawned and who owns it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        [NonSerialized] uint _netId;
        [NonSerialized] bool _isServer, _isClient, _isLocalPlayer, _isOwned;
        [NonSerialized] NetworkConnectionToClient _connectionToClient;
        [NonSerialized] NetworkBehaviour[] _behaviours;

        /// <summary>The prefab this object was made from (a hash of its name), for the client to make the same.</summary>
        [NonSerialized] public uint assetId;
        public ulong sceneId;

        public uint netId { get => _netId; internal set => _netId = value; }
        public bool isServer { get => _isServer; internal set => _isServer = value; }
        public bool isClient { get => _isClient; internal set => _isClient = value; }
        public bool isLocalPlayer { get => _isLocalPlayer; internal set => _isLocalPlayer = value; }
        public bool isOwned { get => _isOwned; internal set => _isOwned = value; }

        /// <summary>On the server: the connection of the client that owns this object.</summary>
        public NetworkConnectionToClient connectionToClient { get => _connectionToClient; internal set => _connectionToClient = value; }

        /// <summary>The object's network components (its own and its children's), in a fixed order that both sides share.</summary>
        public NetworkBehaviour[] NetworkBehaviours => _behaviours ??= GetComponentsInChildren<NetworkBehaviour>(true);

        internal static uint AssetIdOf(string prefabName)
        {
            const string clone = "(Clone)";
            while (prefabName.EndsWith(clone)) prefabName = prefabName.Substring(0, prefabName.Length - clone.Length);
            return (uint)prefabName.GetStableHashCode();
        }

        /// <summary>A spawned object by netId, among the server's objects or the client's.</summary>
        internal static NetworkIdentity Find(uint netId, bool onServer)
        {
            Dictionary<uint, NetworkIdentity> spawned = onServer ? NetworkServer.spawned : NetworkClient.spawned;
            return spawned.TryGetValue(netId, out NetworkIdentity identity) ? identity : null;
        }

        void OnDestroy()
        {
            if (isServer && NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity s) && s == this)
                NetworkServer.Unspawned(this);
            if (isClient && NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity c) && c == this)
                NetworkClient.Unspawned(this);
        }
    }
}
