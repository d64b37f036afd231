// Part of the Telepathy stand-in: one TCP connection; each frame is a 4-byte big-endian length and the bytes.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Mirror;

namespace Telepathy
{
    internal sealed class TcpLink : Link
    {
        readonly TcpClient client;
        readonly NetworkStream stream;
        int closed;

        public TcpLink(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
            address = client.Client.RemoteEndPoint is System.Net.IPEndPoint end ? end.Address.ToString() : "";
        }

        public override void Start() =>
            new Thread(ReceiveLoop) { IsBackground = true, Name = "Telepathy receive" }.Start();

        void ReceiveLoop()
        {
            byte[] header = new byte[4];
            try
            {
                while (true)
                {
                    stream.ReadExactly(header, 0, 4);
                    int size = BinaryPrimitives.ReadInt32BigEndian(header);
                    byte[] data = new byte[size];
                    stream.ReadExactly(data, 0, size);
                    Received?.Invoke(data);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is EndOfStreamException) { }
            Close();
        }

        public override void Send(ArraySegment<byte> frame)
        {
            byte[] packet = new byte[4 + frame.Count];
            BinaryPrimitives.WriteInt32BigEndian(packet, frame.Count);
            frame.AsSpan().CopyTo(packet.AsSpan(4));
            try
            {
                lock (stream) stream.Write(packet, 0, packet.Length);
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                Close();
            }
        }

        public override void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            client.Close();
            Closed?.Invoke();
        }
    }
}
