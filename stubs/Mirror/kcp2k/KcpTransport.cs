// Stands in for kcp2k's KcpTransport: messages over UDP, made reliable and ordered by KcpLink.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mirror;

namespace kcp2k
{
    public class KcpTransport : SocketTransport
    {
        const int HandshakeMs = 5000, PollMs = 20;

        Socket serverSocket;

        /// <summary>Sends what the client queued this frame right away instead of at the end of the frame.</summary>
        public void ClientFlushNow() => clientLink?.Flush();

        internal override Link Connect(string address, ushort port)
        {
            IPAddress[] addresses = Dns.GetHostAddresses(address);
            IPAddress ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
            Socket socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(new IPEndPoint(ip, port));
            socket.ReceiveTimeout = PollMs;
            KcpLink link = new KcpLink(socket, socket.RemoteEndPoint, true);
            byte[] buffer = new byte[64];
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.ElapsedMilliseconds < HandshakeMs)
            {
                link.SendControl(KcpLink.Hello);
                try
                {
                    if (socket.Receive(buffer) >= 5 && buffer[0] == KcpLink.Welcome)
                        return link;
                }
                catch (SocketException) { Thread.Sleep(PollMs); }
            }
            socket.Close();
            throw new TimeoutException("no answer from the server");
        }

        internal override void Listen(ushort port, Action<Link> accepted)
        {
            Socket socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true };
            socket.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
            socket.ReceiveTimeout = PollMs;
            serverSocket = socket;
            ConcurrentDictionary<EndPoint, KcpLink> links = new ConcurrentDictionary<EndPoint, KcpLink>();
            new Thread(() =>
            {
                byte[] buffer = new byte[2048];
                while (serverSocket == socket)
                {
                    try
                    {
                        EndPoint from = new IPEndPoint(IPAddress.IPv6Any, 0);
                        int count = socket.ReceiveFrom(buffer, ref from);
                        if (links.TryGetValue(from, out KcpLink link)) link.OnDatagram(buffer, count);
                        else if (count >= 5 && buffer[0] == KcpLink.Hello)
                        {
                            link = new KcpLink(socket, from, false);
                            link.onClosed = closed => links.TryRemove(from, out _);
                            links[from] = link;
                            accepted(link);
                        }
                        if (link != null && count >= 5 && buffer[0] == KcpLink.Hello) link.SendControl(KcpLink.Welcome);
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { break; }
                    foreach (KcpLink link in links.Values) link.Tick();
                }
                foreach (KcpLink link in links.Values) link.Close();
            }) { IsBackground = true, Name = "kcp server" }.Start();
        }

        internal override void StopListening()
        {
            Socket socket = serverSocket;
            serverSocket = null;
            socket?.Close();
        }
    }
}
