// Stands in for Mirror's NetworkConnectionToServer: the client's end of its connection.
using System;

namespace Mirror
{
    public class NetworkConnectionToServer : NetworkConnection
    {
        internal NetworkConnectionToServer(Transport transport) : base(0, transport) { }

        protected override void SendToTransport(ArraySegment<byte> segment, int channelId) =>
            transport.ClientSend(segment, channelId);

        public override void Disconnect()
        {
            isReady = false;
            NetworkClient.ready = false;
            transport.ClientDisconnect();
        }
    }
}
