// The start: plays the engine's part for the client. It starts the stand-in servers on 127.0.0.1, makes the
// player prefab, puts the scenes in the build (0_mainScene with its builder; the maps load empty), loads
// 0_mainScene and runs the frame loop, taking one input line a frame from standard input:
//   click NAME | type NAME TEXT | key KEY | show | wait SECONDS | quit      (end of input quits too)
// Arguments, each optional: --data FOLDER (default: a new folder), --game-port N (default 7777 or the next free
// one), --content-port N, --account-port N (their http ports; the client is given their https ports, free ones),
// --chat-port N (default: free ports), --version N (the build's version), --client-min N (the lowest build the
// content server lets play), --login-closed MESSAGE (login is closed).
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
        var world = new WorldServer("1", "Cyrolin 1", "127.0.0.1", gamePort);
        servers.Content = ContentServer.Start(contentPort, servers.Accounts, world);
        Console.WriteLine("[start] content " + servers.Content.Url + ", accounts " + servers.Accounts.Url
            + ", chat 127.0.0.1:" + servers.Chat.Port);

        GameObject playerPrefab = PlayerPrefab.Build();
        servers.Game = GameServer.Start(gamePort, playerPrefab, servers.Accounts, world.Name);
        MainScene.Register(new MainScene.Endpoints
        {
            Content = servers.Content.Url,
            Account = servers.Accounts.Url,
            ChatPort = servers.Chat.Port,
        }, playerPrefab);
        Engine.Start(MainScene.Name);
        return servers;
    }

    // Steps frames about 60 times a second; takes the next input line when no wait is running.
    static void Run(BlockingCollection<string> lines)
    {
        var clock = Stopwatch.StartNew();
        double waitUntil = 0, quitBy = double.MaxValue;
        KeyCode? held = null;
        while (!Engine.QuitRequested && clock.Elapsed.TotalSeconds < quitBy)
        {
            double frameStart = clock.Elapsed.TotalSeconds;
            Engine.Step();
            if (held != null)
            {
                Engine.SetKey(held.Value, false);
                held = null;
            }
            if (quitBy == double.MaxValue && frameStart >= waitUntil && lines.TryTake(out string line))
            {
                if (line != null) Console.WriteLine("> " + line);
                else line = "quit";
                string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                string error = null;
                switch (words.Length == 0 || words[0].StartsWith('#') ? "" : words[0])
                {
                    case "":
                        break;
                    case "click" when words.Length == 2:
                        error = Ui.Click(words[1]);
                        break;
                    case "type" when words.Length >= 2:
                        error = Ui.Type(words[1], words.Length == 3 ? words[2] : "");
                        break;
                    case "key" when words.Length == 2 && Enum.TryParse(words[1], true, out KeyCode key):
                        // A key reaches the UI and, for one frame, the keyboard state the game polls.
                        error = Ui.Key(key);
                        Engine.SetKey(key, true);
                        held = key;
                        break;
                    case "show":
                        Console.Write(Ui.Show());
                        break;
                    case "wait" when words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                        waitUntil = frameStart + seconds;
                        break;
                    case "quit":
                        // Quitting may wait for the game's own log-out; it gets ten seconds.
                        Application.Quit();
                        quitBy = frameStart + 10;
                        break;
                    default:
                        error = "unknown input; use: click NAME, type NAME TEXT, key KEY, show, wait SECONDS, quit";
                        break;
                }
                if (error != null) Console.WriteLine("[start] " + error);
            }
            double rest = FrameSeconds - (clock.Elapsed.TotalSeconds - frameStart);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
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

    // The first free TCP port from this one on; the client joins ports below 31470 over TCP.
    public static int FreeTcpPort(int from)
    {
        for (int port = from; ; port++)
        {
            try
            {
                var probe = new TcpListener(IPAddress.Loopback, port);
                probe.Start();
                probe.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }
}
