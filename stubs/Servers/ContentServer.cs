// Stand-in for the game's content web server (the client's _endpoint_base), on 127.0.0.1 over http and https: the
// login policy, support page switch and world list (/download.php, the XML that XmlSerializer reads as
// List<RemoteData>), the news feed (/news.php), the chat room catalog (/download_chatChannels.xml), the client settings
// file, the leaderboards (/actions.php?action=leaderboards, JSON as LeaderboardCache reads it, ranked from the heroes
// the account server keeps), the music files (/dl/music/: blank sound, listed in music_catalog.json) and the
// translation sheet (/dl/locals/live.csv). Any other path answers 404, which the client takes as a missing file
// (translated news, menu video, ...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StandIn.Servers
{
    public sealed class ContentServer
    {
        // The translation sheet's version, newer than the one the client bundles, and its rows: key, then the text in
        // English, PortugueseBR and Spanish.
        const string LocalizationVersion = "2";
        static readonly string[][] SheetRows =
        {
            new[] { "ui.frontdoor.news", "News and updates", "Notícias e novidades", "Noticias y novedades" },
            new[] { "generic.localization.version", LocalizationVersion, LocalizationVersion, LocalizationVersion },
        };

        // Chat rooms a player may join: IRC channel (without '#') and the name shown.
        static readonly Dictionary<string, string> ChatRooms = new Dictionary<string, string>
        {
            ["portuguese"] = "Português",
            ["castellano"] = "Castellano",
        };

        // The news feed, dated the day the server starts.
        readonly string m_News = "Cyrolin Online News\n" + DateTime.UtcNow.ToString("yyyy-M-d") +
            "\nWelcome to Cyrolin Online. Choose a hero, pick a server and play.\n";

        // The leaderboards: the number each ranks the heroes by, the other breaking ties. The account server keeps
        // levels, not experience points, so the level stands for the experience.
        static readonly Dictionary<string, Func<Hero, int>> Boards = new Dictionary<string, Func<Hero, int>>
        {
            ["Experience"] = hero => hero.Level,
            ["Rebirths"] = hero => hero.Rebirths,
        };

        // The music files by their path under /dl/music/: blank sound of these lengths in seconds.
        public static readonly Dictionary<string, int> MusicSeconds = new Dictionary<string, int>
        {
            ["cyrolin/meadow_road.wav"] = 30,
            ["cyrolin/harbor_lights.wav"] = 45,
        };
        const int SampleRate = 22050;

        // The client's class names (of the leaderboard rows and class pages) by the account server's wire names.
        static readonly Dictionary<string, string> ClassNames = new Dictionary<string, string>
        {
            ["Warrior"] = "Warrior",
            ["Mage"] = "Wizard",
            ["Archer"] = "Hunter",
            ["Support"] = "Paladin",
        };

        readonly AccountServer m_Accounts;
        HttpHost m_Host;

        ContentServer(AccountServer accounts, IEnumerable<WorldServer> servers)
        {
            m_Accounts = accounts;
            Servers = new List<WorldServer>(servers);
        }

        public int Port => m_Host.Port;
        // The address the client is given: the https one.
        public string Url => "https://127.0.0.1:" + m_Host.SecurePort;

        // The game servers of the list's one world.
        public List<WorldServer> Servers { get; }

        public bool LoginAllowed { get; set; } = true;
        // Shown while login is closed.
        public string LoginMessage { get; set; }
        // The lowest client build allowed to play; null sends none.
        public string ClientMin { get; set; }
        // The build the client is asked to update to, which it may put off; null sends none.
        public string ClientRecommended { get; set; }

        // Port 0 takes a free port.
        public static ContentServer Start(int port, AccountServer accounts, params WorldServer[] servers)
        {
            var server = new ContentServer(accounts, servers);
            server.m_Host = HttpHost.Start(port, "content server", server.Handle,
                path => path.StartsWith("/dl/music/", StringComparison.Ordinal) ? MusicFile(path.Substring("/dl/music/".Length)) : null);
            return server;
        }

        // A music file: 16-bit mono WAV of silence, or null for a file it doesn't have.
        public static byte[] MusicFile(string file)
        {
            if (!MusicSeconds.TryGetValue(file, out int seconds)) return null;
            int size = seconds * SampleRate * 2;
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write("RIFF"u8);
                writer.Write(36 + size);
                writer.Write("WAVEfmt "u8);
                writer.Write(16);
                writer.Write((short)1); // PCM
                writer.Write((short)1); // mono
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data"u8);
                writer.Write(size);
                writer.Write(new byte[size]);
            }
            return stream.ToArray();
        }

        public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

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
                case "/actions.php" when request.QueryString["action"] == "leaderboards":
                    return Leaderboard(request.QueryString["by"], request.QueryString["class"]);
                case "/dl/music/music_catalog.json":
                    return (200, new JsonObject
                    {
                        ["files"] = new JsonArray(MusicSeconds.Keys.Select(file => (file, data: MusicFile(file))).Select(music =>
                            (JsonNode)new JsonObject { ["file"] = music.file, ["bytes"] = music.data.Length, ["sha256"] = Sha256(music.data) }).ToArray()),
                    }.ToJsonString());
                case "/dl/locals/live.csv":
                    Console.WriteLine("[content server] translation sheet " + LocalizationVersion + " sent");
                    return (200, Sheet());
                default:
                    return (404, "Not found");
            }
        }

        // The board catalog, or one board (of one class's heroes): rows by rank, the hero's class by the client's name.
        (int, string) Leaderboard(string by, string heroClass)
        {
            if (by == null)
                return (200, new JsonObject
                {
                    ["boards"] = new JsonArray(Boards.Keys.Select(id => (JsonNode)new JsonObject { ["id"] = id, ["name"] = id, ["listed"] = true }).ToArray()),
                }.ToJsonString());
            if (!Boards.TryGetValue(by, out Func<Hero, int> value)) return (404, "Not found");
            List<Hero> heroes = m_Accounts.Heroes().Where(hero => heroClass == null || ClassName(hero.Class) == heroClass)
                .OrderByDescending(value).ThenByDescending(hero => hero.Rebirths).ThenByDescending(hero => hero.Level)
                .ThenBy(hero => hero.Name, StringComparer.Ordinal).ToList();
            return (200, new JsonObject
            {
                ["published"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["not_published"] = false,
                ["rows"] = new JsonArray(heroes.Select((hero, i) => (JsonNode)new JsonObject
                {
                    ["rank"] = i + 1,
                    ["name"] = hero.Name,
                    ["class"] = ClassName(hero.Class),
                    ["value"] = value(hero),
                    ["rebirth"] = hero.Rebirths,
                }).ToArray()),
            }.ToJsonString());
        }

        static string ClassName(string wireName) => ClassNames.TryGetValue(wireName ?? "", out string name) ? name : wireName;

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
                    s.UdpPort == 0 ? null : new XElement("udp_port", s.UdpPort),
                    new XElement("req_rebirth", 0)))))),
            new XElement("localization", LocalizationVersion),
            ClientMin == null ? null : new XElement("client_min", ClientMin),
            ClientRecommended == null ? null : new XElement("client_recommended", ClientRecommended),
            new XElement("guest_play_allowed", true),
            // The player may choose TCP or UDP where a server has a UDP port.
            new XElement("connection_choice_allowed", true),
            // Help opens the support page (on the account server).
            new XElement("support_page_on", true));

        // The sheet with the stamps the client checks: the count of its rows (stamps included) and the byte count of
        // what comes before the stamps.
        static string Sheet()
        {
            string sheet = "Key,English,PortugueseBR,Spanish\n" + string.Concat(SheetRows.Select(row => string.Join(",", row) + "\n"));
            return sheet + Stamp("rows", SheetRows.Length + 2) + Stamp("bytes", Encoding.UTF8.GetByteCount(sheet));
        }

        static string Stamp(string name, long value) => "generic.localization." + name + string.Concat(Enumerable.Repeat("," + value, 3)) + "\n";

        static string Xml(XElement root) => "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root;
    }
}
