// Part of the kcp2k stand-in: one connection over UDP made reliable and ordered. The frames (each a
// 4-byte length and the bytes) form a stream that is cut into numbered datagrams; each datagram is
// acknowledged, sent again until it is, and delivered in number order.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mirror;

namespace kcp2k
{
    internal sealed class KcpLink : Link
    {
        public const byte Hello = 1, Welcome = 2, Data = 3, Ack = 4, Bye = 5, Ping = 6;
        const int ChunkSize = 1200, Window = 256;
        const long ResendMs = 200, PingMs = 1000, TimeoutMs = 10000;

        static readonly Stopwatch clock = Stopwatch.StartNew();

        readonly Socket socket;
        readonly EndPoint remote;
        readonly bool ownsSocket;
        readonly object gate = new object();

        // Sending: bytes waiting to be cut, chunks waiting for room in the window, chunks not yet acknowledged.
        readonly List<byte> pending = new List<byte>();
        readonly Queue<(uint seq, byte[] packet)> waiting = new Queue<(uint, byte[])>();
        readonly Dictionary<uint, (byte[] packet, long sentAt)> unacked = new Dictionary<uint, (byte[], long)>();
        uint nextSendSeq;
        long lastSendAt;

        // Receiving: chunks that came early, and the bytes of the frame being put together.
        readonly Dictionary<uint, byte[]> early = new Dictionary<uint, byte[]>();
        readonly List<byte> stream = new List<byte>();
        uint nextReceiveSeq;
        long lastReceiveAt = clock.ElapsedMilliseconds;

        int closed;

        public Action<KcpLink> onClosed;

        public KcpLink(Socket socket, EndPoint remote, bool ownsSocket)
        {
            this.socket = socket;
            this.remote = remote;
            this.ownsSocket = ownsSocket;
            address = remote is IPEndPoint end ? (end.Address.IsIPv4MappedToIPv6 ? end.Address.MapToIPv4() : end.Address).ToString() : "";
        }

        public bool IsClosed => closed != 0;

        /// <summary>A client link runs its own receive loop; a server link is fed by the server's socket.</summary>
        public override void Start()
        {
            if (!ownsSocket) return;
            new Thread(() =>
            {
                byte[] buffer = new byte[ChunkSize + 64];
                while (!IsClosed)
                {
                    try
                    {
                        int count = socket.Receive(buffer);
                        OnDatagram(buffer, count);
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut) { }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { break; }
                    Tick();
                }
            }) { IsBackground = true, Name = "kcp receive" }.Start();
        }

        public void SendControl(byte kind, uint seq = 0)
        {
            byte[] packet = new byte[5];
            packet[0] = kind;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), seq);
            Transmit(packet);
        }

        void Transmit(byte[] packet)
        {
            try
            {
                if (ownsSocket) socket.Send(packet);
                else socket.SendTo(packet, remote);
                lastSendAt = clock.ElapsedMilliseconds;
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        public override void Send(ArraySegment<byte> frame)
        {
            lock (gate)
            {
                Span<byte> header = stackalloc byte[4];
                BinaryPrimitives.WriteInt32BigEndian(header, frame.Count);
                pending.AddRange(header.ToArray());
                pending.AddRange(frame);
            }
        }

        public override void Flush()
        {
            if (IsClosed) return;
            lock (gate)
            {
                for (int offset = 0; offset < pending.Count; offset += ChunkSize)
                {
                    int count = Math.Min(ChunkSize, pending.Count - offset);
                    byte[] packet = new byte[5 + count];
                    packet[0] = Data;
                    BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), nextSendSeq);
                    pending.CopyTo(offset, packet, 5, count);
                    waiting.Enqueue((nextSendSeq++, packet));
                }
                pending.Clear();
                long now = clock.ElapsedMilliseconds;
                while (waiting.Count > 0 && unacked.Count < Window)
                {
                    var (seq, packet) = waiting.Dequeue();
                    unacked[seq] = (packet, now);
                    Transmit(packet);
                }
            }
        }

        /// <summary>Sends what is due: new chunks, chunks not acknowledged in time, a keep-alive; closes a silent link.</summary>
        public void Tick()
        {
            if (IsClosed) return;
            long now = clock.ElapsedMilliseconds;
            if (now - lastReceiveAt > TimeoutMs) { Close(); return; }
            Flush();
            lock (gate)
            {
                foreach (uint seq in new List<uint>(unacked.Keys))
                {
                    var (packet, sentAt) = unacked[seq];
                    if (now - sentAt < ResendMs) continue;
                    unacked[seq] = (packet, now);
                    Transmit(packet);
                }
            }
            if (now - lastSendAt > PingMs) SendControl(Ping);
        }

        public void OnDatagram(byte[] buffer, int count)
        {
            if (IsClosed || count < 5) return;
            lastReceiveAt = clock.ElapsedMilliseconds;
            uint seq = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(1));
            switch (buffer[0])
            {
                case Data:
                    SendControl(Ack, seq);
                    List<byte[]> frames = new List<byte[]>();
                    lock (gate)
                    {
                        if (seq >= nextReceiveSeq && !early.ContainsKey(seq))
                            early[seq] = buffer.AsSpan(5, count - 5).ToArray();
                        while (early.Remove(nextReceiveSeq, out byte[] chunk))
                        {
                            nextReceiveSeq++;
                            stream.AddRange(chunk);
                        }
                        while (stream.Count >= 4)
                        {
                            int size = (stream[0] << 24) | (stream[1] << 16) | (stream[2] << 8) | stream[3];
                            if (stream.Count < 4 + size) break;
                            frames.Add(stream.GetRange(4, size).ToArray());
                            stream.RemoveRange(0, 4 + size);
                        }
                    }
                    foreach (byte[] frame in frames) Received?.Invoke(frame);
                    break;
                case Ack:
                    lock (gate) unacked.Remove(seq);
                    break;
                case Bye:
                    Close();
                    break;
            }
        }

        public override void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            SendControl(Bye);
            if (ownsSocket) socket.Close();
            onClosed?.Invoke(this);
            Closed?.Invoke();
        }
    }
}
