// Stands in for Mirror's NetworkConnection: one end of a client-server link. Messages sent in a
// frame are gathered in a batch per channel (each with its size in front) and handed to the
// transport at the end of the frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isAuthenticated;

        /// <summary>Whether the client receives object spawns and updates.</summary>
        public bool isReady;

        /// <summary>Time.time of the last message received.</summary>
        public float lastMessageTime;

        /// <summary>The connection's player object.</summary>
        public NetworkIdentity identity { get; internal set; }

        /// <summary>The objects this connection owns.</summary>
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        readonly Dictionary<int, NetworkWriter> batches = new Dictionary<int, NetworkWriter>();

        internal readonly Transport transport;

        internal NetworkConnection(int connectionId, Transport transport)
        {
            this.connectionId = connectionId;
            this.transport = transport;
            lastMessageTime = Time.time;
        }

        public virtual string address => "localhost";

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            using (NetworkWriterPooled writer = NetworkWriterPool.Get())
            {
                NetworkMessages.Pack(message, writer);
                NetworkDiagnostics.OnSend(message, channelId, writer.Position, 1);
                Send(writer.ToArraySegment(), channelId);
            }
        }

        internal void Send(ArraySegment<byte> message, int channelId)
        {
            if (!batches.TryGetValue(channelId, out NetworkWriter batch))
                batches[channelId] = batch = new NetworkWriter();
            if (batch.Position > 0 && batch.Position + message.Count + NetworkMessages.SizePrefix > transport.GetMaxPacketSize(channelId))
                FlushBatch(batch, channelId);
            Compression.CompressVarUInt(batch, (ulong)message.Count);
            batch.WriteBytes(message.Array, message.Offset, message.Count);
        }

        /// <summary>Hands the batches gathered this frame to the transport.</summary>
        internal void Update()
        {
            foreach (KeyValuePair<int, NetworkWriter> pair in batches)
                if (pair.Value.Position > 0) FlushBatch(pair.Value, pair.Key);
        }

        void FlushBatch(NetworkWriter batch, int channelId)
        {
            SendToTransport(batch.ToArraySegment(), channelId);
            batch.Reset();
        }

        protected abstract void SendToTransport(ArraySegment<byte> segment, int channelId);

        public abstract void Disconnect();

        /// <summary>Splits a received batch into its messages and hands each to handle.</summary>
        internal static void Unbatch(ArraySegment<byte> batch, Action<NetworkReader> handle)
        {
            using (NetworkReaderPooled reader = NetworkReaderPool.Get(batch))
            {
                while (reader.Remaining > 0)
                {
                    int size = checked((int)Compression.DecompressVarUInt(reader));
                    ArraySegment<byte> message = reader.ReadBytesSegment(size);
                    using (NetworkReaderPooled messageReader = NetworkReaderPool.Get(message))
                        handle(messageReader);
                }
            }
        }

        public override string ToString() => $"connection({connectionId})";
    }
}
