// Stand-in for the game's content web server (the client's _endpoint_base), on 127.0.0.1: the login policy and
// world list (/download.php, the XML that XmlSerializer reads as List<RemoteData>), the news feed (/news.php),
// the chat room catalog (/download_chatChannels.xml) and the client settings file. Any other path answers 404,
// which the client takes as a missing file (translated news, translations, menu video, music, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace StandIn.Servers
{
    public sealed class ContentServer
    {
        HttpHost m_Host;

        ContentServer(IEnumerable<WorldServer> servers)
        {
            Servers = new List<WorldServer>(servers);
        }

        public int Port => m_Host.Port;
        public string Url => "http://127.0.0.1:" + Port;

        // The one world of the list and its game servers.
        public string WorldTitle { get; set; } = "Cyrolin";
        public List<WorldServer> Servers { get; }

        public bool LoginAllowed { get; set; } = true;
        // Shown while login is closed.
        public string LoginMessage { get; set; }
        public bool GuestPlayAllowed { get; set; } = true;
        // Whether the player may choose TCP or UDP (servers with a UDP port).
        public bool ConnectionChoiceAllowed { get; set; }
        // The lowest client build allowed to play; null sends none.
        public string ClientMin { get; set; }

        public string News { get; set; } = "Cyrolin Online News\n" + DateTime.UtcNow.ToString("yyyy-M-d") +
            "\nWelcome to Cyrolin Online. Choose a hero, pick a server and play.\n";

        // Chat rooms a player may join: IRC channel (without '#') and the name shown.
        public Dictionary<string, string> ChatRooms { get; } = new Dictionary<string, string>
        {
            ["portuguese"] = "Português",
            ["castellano"] = "Castellano",
        };

        // Port 0 takes a free port.
        public static ContentServer Start(int port, params WorldServer[] servers)
        {
            var server = new ContentServer(servers);
            server.m_Host = HttpHost.Start(port, "content server", server.Handle);
            return server;
        }

        public void Stop() => m_Host.Stop();

        (int, string) Handle(HttpListenerRequest request, string body)
        {
            switch (request.Url.AbsolutePath)
            {
                case "/download.php":
                    return (200, Xml(new XElement("ArrayOfRemoteData", RemoteData())));
                case "/news.php":
                    return (200, News);
                case "/download_chatChannels.xml":
                    return (200, Xml(new XElement("ArrayOfLoadChannels", ChatRooms.Select(room =>
                        new XElement("loadChannels", new XElement("channel", room.Key), new XElement("channelName", room.Value))))));
                case "/dl/client_settings/live.yaml":
                    return (200, "version: 1\n"); // every other setting keeps the client's default
                default:
                    return (404, "Not found");
            }
        }

        // Elements in RemoteData's field order; a field left out keeps its default.
        XElement RemoteData() => new XElement("RemoteData",
            new XElement("global_login_allowed", LoginAllowed),
            LoginMessage == null ? null : new XElement("global_login_message", LoginMessage),
            new XElement("all_worlds", new XElement("Worlds",
                new XElement("title", WorldTitle),
                new XElement("servers", Servers.Select(s => new XElement("Servers",
                    new XElement("serverID", s.Id),
                    new XElement("name", s.Name),
                    new XElement("population", s.Population),
                    new XElement("IP", s.Ip),
                    new XElement("port", s.Port),
                    s.UdpPort == 0 ? null : new XElement("udp_port", s.UdpPort),
                    new XElement("req_rebirth", s.RequiredRebirths)))))),
            ClientMin == null ? null : new XElement("client_min", ClientMin),
            new XElement("guest_play_allowed", GuestPlayAllowed),
            new XElement("connection_choice_allowed", ConnectionChoiceAllowed));

        static string Xml(XElement root) => "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root;
    }
}
