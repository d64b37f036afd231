// Part of the server stand-ins (not an outside API): one game server of the content server's world list.
namespace StandIn.Servers
{
    public sealed class WorldServer
    {
        public WorldServer(string id, string name, string ip, int port)
        {
            Id = id;
            Name = name;
            Ip = ip;
            Port = port;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        // TCP port; below 31470 the client joins with Telepathy, from it on with KCP.
        public int Port { get; set; }
        // The UDP (KCP) port; 0: none.
        public int UdpPort { get; set; }
    }
}
