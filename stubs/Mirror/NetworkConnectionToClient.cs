// Stands in for Mirror's NetworkConnectionToClient: the server's end of one client's connection.
using System;

namespace Mirror
{
    public class NetworkConnectionToClient : NetworkConnection
    {
        internal NetworkConnectionToClient(int connectionId, Transport transport) : base(connectionId, transport) { }

        public override string address => transport.ServerGetClientAddress(connectionId);

        protected override void SendToTransport(ArraySegment<byte> segment, int channelId) =>
            transport.ServerSend(connectionId, segment, channelId);

        /// <summary>Closes this client's connection; the server cleans up when the transport reports it closed.</summary>
        public override void Disconnect()
        {
            isReady = false;
            transport.ServerDisconnect(connectionId);
        }
    }
}
