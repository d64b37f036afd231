// Part of the server stand-ins (not an outside API): one game server of the content server's world list.
namespace StandIn.Servers
{
    public sealed class WorldServer
    {
        public WorldServer(string id, string name, string ip, int port, int udpPort = 0)
        {
            Id = id;
            Name = name;
            Ip = ip;
            Port = port;
            UdpPort = udpPort;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        // TCP port; below 31470 the client joins with Telepathy, from it on with KCP.
        public int Port { get; set; }
        // 0 when the server has no UDP port.
        public int UdpPort { get; set; }
        // The tier word the client reads, optionally with a percentage: "Full (100%)" marks a full server.
        public string Population { get; set; } = "Ideal (0%)";
        public int RequiredRebirths { get; set; }
    }
}
