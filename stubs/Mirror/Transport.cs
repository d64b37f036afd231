// Stands in for Mirror's Transport: the component that carries bytes between a client and a server.
// Received data is handed over on the main thread at EarlyUpdate; queued sends leave at LateUpdate.
using System;
using UnityEngine;

namespace Mirror
{
    public abstract class Transport : MonoBehaviour
    {
        /// <summary>The transport the client connects with (and a server listens on when none is given).</summary>
        public static Transport active;

        public Action OnClientConnected;
        public Action<ArraySegment<byte>, int> OnClientDataReceived;
        public Action OnClientDisconnected;

        public Action<int> OnServerConnected;
        public Action<int, ArraySegment<byte>, int> OnServerDataReceived;
        public Action<int> OnServerDisconnected;

        public abstract bool ClientConnected();
        public abstract void ClientConnect(string address);
        public abstract void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable);

        /// <summary>Closes the client's connection; OnClientDisconnected is raised before it returns.</summary>
        public abstract void ClientDisconnect();

        public abstract void ServerStart();
        public abstract void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable);
        public abstract void ServerDisconnect(int connectionId);
        public abstract string ServerGetClientAddress(int connectionId);
        public abstract void ServerStop();

        public abstract int GetMaxPacketSize(int channelId = Channels.Reliable);

        public virtual void ClientEarlyUpdate() { }
        public virtual void ServerEarlyUpdate() { }
        public virtual void ClientLateUpdate() { }
        public virtual void ServerLateUpdate() { }

        public virtual void Shutdown()
        {
            ClientDisconnect();
            ServerStop();
        }

        public virtual void OnApplicationQuit() => Shutdown();
    }
}
