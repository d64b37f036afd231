// Part of the game server stand-in (not an outside API): the server's transport, which listens on several
// transports at once (each world entry's TCP port and UDP port) and numbers their connections apart.
using System;
using Mirror;

namespace StandIn.Servers
{
    public sealed class Listeners : Transport
    {
        Transport[] m_Transports;

        public void Use(params Transport[] transports)
        {
            m_Transports = transports;
            for (int i = 0; i < transports.Length; i++)
            {
                int index = i;
                transports[i].OnServerConnected = id => OnServerConnected(Id(id, index));
                transports[i].OnServerDataReceived = (id, data, channel) => OnServerDataReceived(Id(id, index), data, channel);
                transports[i].OnServerDisconnected = id => OnServerDisconnected(Id(id, index));
            }
        }

        // Which of the transports a connection came in on.
        public int Index(int connectionId) => connectionId % m_Transports.Length;

        Transport Of(int connectionId) => m_Transports[Index(connectionId)];

        int Id(int inner, int index) => inner * m_Transports.Length + index;

        int Inner(int connectionId) => connectionId / m_Transports.Length;

        public override bool ClientConnected() => false;
        public override void ClientConnect(string address) => throw new NotSupportedException("the game server does not connect");
        public override void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable) { }
        public override void ClientDisconnect() { }

        public override void ServerStart()
        {
            foreach (Transport transport in m_Transports) transport.ServerStart();
        }

        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable) =>
            Of(connectionId).ServerSend(Inner(connectionId), segment, channelId);

        public override void ServerDisconnect(int connectionId) => Of(connectionId).ServerDisconnect(Inner(connectionId));

        public override string ServerGetClientAddress(int connectionId) => Of(connectionId).ServerGetClientAddress(Inner(connectionId));

        public override void ServerStop()
        {
            foreach (Transport transport in m_Transports) transport.ServerStop();
        }

        public override void ServerEarlyUpdate()
        {
            foreach (Transport transport in m_Transports) transport.ServerEarlyUpdate();
        }

        public override void ServerLateUpdate()
        {
            foreach (Transport transport in m_Transports) transport.ServerLateUpdate();
        }

        public override int GetMaxPacketSize(int channelId = Channels.Reliable) => m_Transports[0].GetMaxPacketSize(channelId);
    }
}
