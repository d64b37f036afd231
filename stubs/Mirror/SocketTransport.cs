// Part of the Mirror stand-in (not Mirror's API): what the TCP and UDP transports share. Each
// connection is a Link; its events are queued by the socket threads and handed to Mirror on the
// main thread at EarlyUpdate.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Mirror
{
    public abstract class SocketTransport : Transport, PortTransport
    {
        public ushort port = 7777;

        public ushort Port { get => port; set => port = value; }

        enum Kind { Connected, Data, Disconnected }

        // Client side; generation drops events of a connection that was already given up.
        readonly ConcurrentQueue<(int generation, Kind kind, byte[] data)> clientEvents = new ConcurrentQueue<(int, Kind, byte[])>();
        internal Link clientLink;
        bool clientConnecting, clientConnected;
        int clientGeneration;

        // Server side.
        readonly ConcurrentQueue<(int id, Kind kind, byte[] data)> serverEvents = new ConcurrentQueue<(int, Kind, byte[])>();
        readonly ConcurrentDictionary<int, Link> serverLinks = new ConcurrentDictionary<int, Link>();
        int nextConnectionId;
        bool serverActive;

        /// <summary>Opens a connection to a server (blocking; throws when it fails).</summary>
        internal abstract Link Connect(string address, ushort port);

        /// <summary>Starts accepting connections; each is handed to accepted before it starts.</summary>
        internal abstract void Listen(ushort port, Action<Link> accepted);

        internal abstract void StopListening();

        public override bool ClientConnected() => clientConnected;

        public override void ClientConnect(string address)
        {
            ClientDisconnect();
            int generation = ++clientGeneration;
            clientConnecting = true;
            ushort target = port;
            new Thread(() =>
            {
                try
                {
                    Link link = Connect(address, target);
                    link.Received = data => clientEvents.Enqueue((generation, Kind.Data, data));
                    link.Closed = () => clientEvents.Enqueue((generation, Kind.Disconnected, null));
                    lock (clientEvents)
                    {
                        if (generation != clientGeneration) { link.Close(); return; }
                        clientLink = link;
                    }
                    clientEvents.Enqueue((generation, Kind.Connected, null));
                    link.Start();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"{GetType().Name}: connecting to {address}:{target} failed: {e.Message}");
                    clientEvents.Enqueue((generation, Kind.Disconnected, null));
                }
            }) { IsBackground = true, Name = GetType().Name + " connect" }.Start();
        }

        public override void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (clientConnected) clientLink?.Send(segment);
        }

        public override void ClientDisconnect()
        {
            Link link;
            lock (clientEvents)
            {
                link = clientLink;
                clientLink = null;
                clientGeneration++;
            }
            bool wasOpen = clientConnecting || clientConnected;
            clientConnecting = clientConnected = false;
            link?.Close();
            if (wasOpen) OnClientDisconnected?.Invoke();
        }

        public override void ClientEarlyUpdate()
        {
            while (clientEvents.TryDequeue(out var e))
            {
                if (e.generation != clientGeneration) continue;
                switch (e.kind)
                {
                    case Kind.Connected:
                        clientConnecting = false;
                        clientConnected = true;
                        OnClientConnected?.Invoke();
                        break;
                    case Kind.Data:
                        OnClientDataReceived?.Invoke(new ArraySegment<byte>(e.data), Channels.Reliable);
                        break;
                    case Kind.Disconnected:
                        ClientDisconnect();
                        break;
                }
            }
        }

        public override void ClientLateUpdate() => clientLink?.Flush();


        public override void ServerStart()
        {
            if (serverActive) return;
            Listen(port, link =>
            {
                int id = Interlocked.Increment(ref nextConnectionId);
                serverLinks[id] = link;
                link.Received = data => serverEvents.Enqueue((id, Kind.Data, data));
                link.Closed = () => serverEvents.Enqueue((id, Kind.Disconnected, null));
                serverEvents.Enqueue((id, Kind.Connected, null));
                link.Start();
            });
            serverActive = true;
        }

        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (serverLinks.TryGetValue(connectionId, out Link link)) link.Send(segment);
        }

        public override void ServerDisconnect(int connectionId)
        {
            if (serverLinks.TryGetValue(connectionId, out Link link)) link.Close();
        }

        public override string ServerGetClientAddress(int connectionId) =>
            serverLinks.TryGetValue(connectionId, out Link link) ? link.address : "";

        public override void ServerStop()
        {
            if (!serverActive) return;
            serverActive = false;
            StopListening();
            foreach (Link link in serverLinks.Values) link.Close();
            serverLinks.Clear();
            serverEvents.Clear();
        }

        public override void ServerEarlyUpdate()
        {
            while (serverEvents.TryDequeue(out var e))
            {
                switch (e.kind)
                {
                    case Kind.Connected:
                        OnServerConnected?.Invoke(e.id);
                        break;
                    case Kind.Data:
                        OnServerDataReceived?.Invoke(e.id, new ArraySegment<byte>(e.data), Channels.Reliable);
                        break;
                    case Kind.Disconnected:
                        if (serverLinks.TryRemove(e.id, out _)) OnServerDisconnected?.Invoke(e.id);
                        break;
                }
            }
        }

        public override void ServerLateUpdate()
        {
            foreach (Link link in serverLinks.Values) link.Flush();
        }

        public override int GetMaxPacketSize(int channelId = Channels.Reliable) => 16 * 1024 * 1024;
    }
}
