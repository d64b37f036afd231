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
        // Chat rooms a player may join: IRC channel (without '#') and the name shown.
        static readonly Dictionary<string, string> ChatRooms = new Dictionary<string, string>
        {
            ["portuguese"] = "Português",
            ["castellano"] = "Castellano",
        };

        // The news feed, dated the day the server starts.
        readonly string m_News = "Cyrolin Online News\n" + DateTime.UtcNow.ToString("yyyy-M-d") +
            "\nWelcome to Cyrolin Online. Choose a hero, pick a server and play.\n";
        HttpHost m_Host;

        ContentServer(IEnumerable<WorldServer> servers)
        {
            Servers = new List<WorldServer>(servers);
        }

        public int Port => m_Host.Port;
        public string Url => "http://127.0.0.1:" + Port;

        // The game servers of the list's one world.
        public List<WorldServer> Servers { get; }

        public bool LoginAllowed { get; set; } = true;
        // Shown while login is closed.
        public string LoginMessage { get; set; }
        // The lowest client build allowed to play; null sends none.
        public string ClientMin { get; set; }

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
                    return (200, m_News);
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
                new XElement("title", "Cyrolin"),
                new XElement("servers", Servers.Select(s => new XElement("Servers",
                    new XElement("serverID", s.Id),
                    new XElement("name", s.Name),
                    // The tier word the client reads, optionally with a percentage: "Full (100%)" marks a full server.
                    new XElement("population", "Ideal (0%)"),
                    new XElement("IP", s.Ip),
                    new XElement("port", s.Port),
                    new XElement("req_rebirth", 0)))))),
            ClientMin == null ? null : new XElement("client_min", ClientMin),
            new XElement("guest_play_allowed", true),
            // No server has a UDP port, so the player has no choice of TCP or UDP.
            new XElement("connection_choice_allowed", false));

        static string Xml(XElement root) => "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root;
    }
}
