// The start: plays the engine's part for the client. It starts the stand-in servers on 127.0.0.1, makes the
// player prefab, puts the scenes in the build (0_mainScene with its builder; the maps load empty), loads
// 0_mainScene and runs the frame loop, taking one input line a frame from standard input:
//   click NAME | double NAME | hold NAME | link ID | type NAME TEXT | tap X Y | key KEY | show | wait SECONDS | quit
// (end of input quits too). A NAME may hold spaces; "TEXT" names an element by its shown text, and "TEXT" "TEXT2"
// the element showing TEXT2 nearest to the one showing TEXT. ID is a <link="ID"> in a shown text; X Y is a point
// in the world.
// Arguments, each optional: --data FOLDER (default: a new folder), --game-port N (default 7777 or the next free
// one), --content-port N, --account-port N (their http ports; the client is given their https ports, free ones),
// --chat-port N (default: free ports), --version N (the build's version), --client-min N (the lowest build the
// content server lets play), --client-recommended N (the build it asks the client to update to, which may be put
// off), --login-closed MESSAGE (login is closed), --features LIST (the feature flags the game
// server turns on for the heroes, e.g. chat_translate_v1).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StandIn;
using StandIn.Servers;
using UnityEngine;

public static class Program
{
    const double FrameSeconds = 1.0 / 60;
    // How long a long press holds.
    const double HoldSeconds = 1;

    // The stand-in servers the start runs.
    public sealed class Servers
    {
        public ContentServer Content;
        public AccountServer Accounts;
        public ChatRelay Chat;
        public GameServer Game;
    }

    static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        string data = options.TryGetValue("data", out string folder) ? Path.GetFullPath(folder)
            : Directory.CreateTempSubdirectory("cyrolin-").FullName;
        if (options.TryGetValue("version", out string version)) Engine.Version = version;
        Servers servers = Boot(data, Port(options, "chat-port", 0), Port(options, "account-port", 0),
            Port(options, "content-port", 0), Port(options, "game-port", FreeTcpPort(7777)));
        if (options.TryGetValue("client-min", out string clientMin)) servers.Content.ClientMin = clientMin;
        if (options.TryGetValue("client-recommended", out string recommended)) servers.Content.ClientRecommended = recommended;
        if (options.TryGetValue("features", out string features)) servers.Game.Features = features;
        if (options.TryGetValue("login-closed", out string message))
        {
            servers.Content.LoginAllowed = false;
            servers.Content.LoginMessage = message;
        }
        Run(ReadLines());
        servers.Content.Stop();
        servers.Accounts.Stop();
        servers.Chat.Stop();
        return 0;
    }

    // Starts the stand-in servers on 127.0.0.1 (port 0: a free one), makes the player prefab, puts the scenes in
    // the build and loads 0_mainScene; the data folder holds PlayerPrefs, the sign-in accounts and the accounts.
    public static Servers Boot(string data, int chatPort, int accountPort, int contentPort, int gamePort)
    {
        Engine.DataFolder = data;
        Console.WriteLine("[start] data folder " + data);
        var servers = new Servers();
        // The chat relay first: it sets up the trust of its certificate before any TLS use.
        servers.Chat = ChatRelay.Start(chatPort);
        servers.Accounts = AccountServer.Start(accountPort, data);
        // The game server's two world entries, each on a TCP port and the UDP port of the same number; the second
        // one 1000 above the first, clear of the next runs' own.
        int secondPort = FreeTcpPort(gamePort + 1000);
        WorldServer[] worlds =
        {
            new WorldServer("1", "Cyrolin 1", "127.0.0.1", gamePort) { UdpPort = gamePort },
            new WorldServer("2", "Cyrolin 2", "127.0.0.1", secondPort) { UdpPort = secondPort },
        };
        servers.Content = ContentServer.Start(contentPort, servers.Accounts, worlds);
        Console.WriteLine("[start] content " + servers.Content.Url + ", accounts " + servers.Accounts.Url
            + ", chat 127.0.0.1:" + servers.Chat.Port);

        GameObject playerPrefab = PlayerPrefab.Build();
        List<GameObject> spawnPrefabs = WorldPrefabs.Build();
        servers.Game = GameServer.Start(playerPrefab, spawnPrefabs, servers.Accounts, worlds);
        MainScene.Register(new MainScene.Endpoints
        {
            Content = servers.Content.Url,
            Account = servers.Accounts.Url,
            ChatPort = servers.Chat.Port,
        }, playerPrefab, spawnPrefabs);
        Engine.Start(MainScene.Name);
        return servers;
    }

    // Steps frames about 60 times a second; takes the next input line when no wait is running.
    static void Run(BlockingCollection<string> lines)
    {
        var clock = Stopwatch.StartNew();
        double waitUntil = 0, quitBy = double.MaxValue;
        KeyCode? held = null;
        bool holding = false;
        while (!Engine.QuitRequested && clock.Elapsed.TotalSeconds < quitBy)
        {
            double frameStart = clock.Elapsed.TotalSeconds;
            Engine.Step();
            if (held != null)
            {
                Engine.SetKey(held.Value, false);
                held = null;
            }
            if (holding && frameStart >= waitUntil)
            {
                holding = false;
                Report(Ui.Release());
            }
            if (quitBy == double.MaxValue && frameStart >= waitUntil && lines.TryTake(out string line))
            {
                if (line != null) Console.WriteLine("> " + line);
                else line = "quit";
                // The input's word, then the rest: an element's name may hold spaces.
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string what = words.Length == 2 ? words[1].Trim() : null;
                string error = null;
                switch (words.Length == 0 || words[0].StartsWith('#') ? "" : words[0])
                {
                    case "":
                        break;
                    case "click" when what != null:
                        error = Ui.Click(what);
                        break;
                    case "double" when what != null:
                        error = Ui.Click(what) ?? Ui.Click(what);
                        break;
                    case "hold" when what != null:
                        // A long press: the press is let go after HoldSeconds.
                        error = Ui.Press(what);
                        holding = error == null;
                        if (holding) waitUntil = frameStart + HoldSeconds;
                        break;
                    case "link" when what != null:
                        error = Ui.Link(what);
                        break;
                    case "type" when what != null:
                        int end = NameEnd(what);
                        error = Ui.Type(what.Substring(0, end), what.Substring(end).TrimStart());
                        break;
                    case "tap" when Point(what, out Vector2 point):
                        // The mouse goes over the point and its button is down for one frame.
                        error = Ui.Tap(point);
                        if (error == null)
                        {
                            Engine.SetKey(KeyCode.Mouse0, true);
                            held = KeyCode.Mouse0;
                        }
                        break;
                    case "key" when what != null && Enum.TryParse(what, true, out KeyCode key):
                        // A key reaches the UI and, for one frame, the keyboard state the game polls.
                        error = Ui.Key(key);
                        Engine.SetKey(key, true);
                        held = key;
                        break;
                    case "show":
                        Console.Write(Ui.Show());
                        break;
                    case "wait" when double.TryParse(what, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                        waitUntil = frameStart + seconds;
                        break;
                    case "quit":
                        // Quitting may wait for the game's own log-out; it gets ten seconds.
                        Application.Quit();
                        quitBy = frameStart + 10;
                        break;
                    default:
                        error = "unknown input; use: click NAME, double NAME, hold NAME, link ID, type NAME TEXT, tap X Y, key KEY, show, wait SECONDS, quit";
                        break;
                }
                Report(error);
            }
            double rest = FrameSeconds - (clock.Elapsed.TotalSeconds - frameStart);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
    }

    static void Report(string error)
    {
        if (error != null) Console.WriteLine("[start] " + error);
    }

    // Where the name ends in "NAME TEXT": the longest run of words that names a shown element, else the first word.
    static int NameEnd(string rest)
    {
        for (int end = rest.Length; end > 0; end = rest.LastIndexOf(' ', end - 1))
            if (Ui.Find(rest.Substring(0, end)) != null) return end;
        int space = rest.IndexOf(' ');
        return space < 0 ? rest.Length : space;
    }

    // "X Y": a point in the world.
    static bool Point(string what, out Vector2 point)
    {
        string[] xy = what?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        point = default;
        if (xy?.Length != 2 || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out point.x)) return false;
        return float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out point.y);
    }

    // Lines of standard input, read on a thread of their own; null marks the end.
    static BlockingCollection<string> ReadLines()
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            lines.Add(null);
        }) { IsBackground = true, Name = "input" }.Start();
        return lines;
    }

    static int Port(Dictionary<string, string> options, string name, int fallback) =>
        options.TryGetValue(name, out string value) ? int.Parse(value, CultureInfo.InvariantCulture) : fallback;

    // The first port from this one on that is free for TCP and UDP; the client joins ports below 31470 over TCP.
    public static int FreeTcpPort(int from)
    {
        for (int port = from; ; port++)
        {
            try
            {
                var probe = new TcpListener(IPAddress.Loopback, port);
                probe.Start();
                probe.Stop();
                new UdpClient(new IPEndPoint(IPAddress.IPv6Any, port)).Dispose();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }
}
