// Stands in for Mirror's TelepathyTransport: messages over TCP, each framed by a 4-byte length.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Telepathy;

namespace Mirror
{
    public class TelepathyTransport : SocketTransport
    {
        TcpListener listener;

        internal override Link Connect(string address, ushort port)
        {
            TcpClient client = new TcpClient();
            client.NoDelay = true;
            client.Connect(address, port);
            return new TcpLink(client);
        }

        internal override void Listen(ushort port, Action<Link> accepted)
        {
            listener = TcpListener.Create(port);
            listener.Start();
            TcpListener current = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = current.AcceptTcpClient();
                        client.NoDelay = true;
                        accepted(new TcpLink(client));
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true, Name = "Telepathy accept" }.Start();
        }

        internal override void StopListening()
        {
            listener?.Stop();
            listener = null;
        }
    }
}
