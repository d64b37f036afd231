using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Mirror;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;

// The world tests share one client, booted in this process and played through the front door into the world
// (an email account, so chat works; a new hero; the first world and server). They run one at a time.
[CollectionDefinition("World")]
public class WorldCollection : ICollectionFixture<WorldFixture>
{
}

public sealed class WorldFixture : IDisposable
{
    public const string Email = "hero@example.com", Password = "secret123", Hero = "Brenna";

    // A Command the game server received: the component's type, the method's name and the arguments read.
    public sealed record Command(Type Component, string Name, object[] Args);

    readonly List<Command> m_Commands = new List<Command>();
    readonly string m_Data;

    public Program.Servers Servers { get; }

    public WorldFixture()
    {
        m_Data = Directory.CreateTempSubdirectory("cyrolin-world-").FullName;
        Servers = Program.Boot(m_Data, 0, 0, 0, Program.FreeTcpPort(20000 + Environment.ProcessId % 5000));
        Func<NetworkBehaviour, MethodInfo, object[], NetworkConnectionToClient, bool> server = ServerCalls.OnCommand;
        ServerCalls.OnCommand = (behaviour, method, args, conn) =>
        {
            lock (m_Commands) m_Commands.Add(new Command(behaviour.GetType(), method.Name, args));
            return server(behaviour, method, args, conn);
        };
        Assert.True(Until(() => Can("terms-agree"), 30), "no terms:\n" + Shown());
        Click("terms-agree");
        Click("terms-continue");
        Assert.True(Until(() => Can("use-email"), 15), "no sign-in:\n" + Shown());
        Click("use-email");
        Frames(0.5);
        Click("register");
        Frames(0.5);
        Type("email", Email);
        Type("confirm-email", Email);
        Type("new-password", Password);
        Type("confirm-password", Password);
        Click("create-account");
        EnterWorld();
        // A new account's first-setup sheet opens once the screen has stayed clear a moment; the player keeps
        // the screen as it is, which the game remembers for the account.
        if (Until(() => Can("FirstSetup/Keep"), 10)) Click("FirstSetup/Keep");
    }

    // Plays the front door from the screen it shows (sign-in, saved session, hero list, hero creation, world list)
    // until the HUD is built; a session that ended (log out, switch hero, kick) is entered again this way.
    public void EnterWorld()
    {
        var clock = Stopwatch.StartNew();
        int loads = CommandsNamed("CmdSceneLoad").Count;
        bool played = false;
        while (!Until(() => InWorld, 1))
        {
            played = true;
            Assert.True(clock.Elapsed.TotalSeconds < 90, "did not reach the world:\n" + Shown());
            if (Can("popup-confirm")) Click("popup-confirm");
            else if (Can("create-name"))
            {
                Click("create-class-0");
                Type("create-name", Hero);
                Click("create-confirm");
            }
            else if (Can("character-slot-0"))
            {
                Click("character-slot-0");
                Frames(0.5);
                if (Can("character-enter")) Click("character-enter");
            }
            else if (Can("server-0")) Click("server-0");
            else if (Can("world-0")) Click("world-0");
            else if (Can("continue-saved")) Click("continue-saved");
            else if (Can("restored-play")) Click("restored-play");
            else if (Can("login") && Can("password"))
            {
                Type("password", Password);
                Click("login");
            }
            else continue;
            Frames(2);
        }
        // Entered now: the map is loaded once the client says so.
        if (played) Assert.True(Until(() => CommandsNamed("CmdSceneLoad").Count > loads, 30), "the map did not load");
    }

    public static bool Can(string name) => Ui.Find(name) is { enabledInHierarchy: true };

    // The HUD is up and the server has finished loading the local player.
    public bool InWorld => Ui.Find("hud-root") != null && NetworkClient.localPlayer != null
        && NetworkClient.localPlayer.GetComponent<PlayerGeneral>().server_load_finish;

    // Steps frames, about 60 a second, for that many seconds of real time (0: one frame).
    public void Frames(double seconds) => Until(() => false, seconds);

    // Steps frames until the condition holds (true) or the time is up (false).
    public bool Until(Func<bool> condition, double timeout = 10)
    {
        var clock = Stopwatch.StartNew();
        int frame = Time.frameCount;
        while (true)
        {
            if (condition()) return true;
            if (clock.Elapsed.TotalSeconds >= timeout && (timeout > 0 || Time.frameCount > frame)) return false;
            double start = clock.Elapsed.TotalSeconds;
            Engine.Step();
            double rest = 1.0 / 60 - (clock.Elapsed.TotalSeconds - start);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
    }

    // A click or typed text as the user gives it, on an element that is shown and enabled within 5 seconds, then one
    // frame; a key press, held for one frame. Each must reach the UI.
    public void Click(string name)
    {
        Until(() => Can(name), 5);
        Delivered(Ui.Click(name));
        Frames(0);
    }

    public void Type(string name, string text)
    {
        Until(() => Can(name), 5);
        Delivered(Ui.Type(name, text));
        Frames(0);
    }

    public void Key(KeyCode key)
    {
        // The key reaches the UI and, for one frame, the keyboard state the game polls.
        Delivered(Ui.Key(key));
        Engine.SetKey(key, true);
        Frames(0);
        Engine.SetKey(key, false);
    }

    void Delivered(string error) => Assert.True(error == null, error + "\n" + Shown());

    // Clicks each of the named elements that is shown and enabled, in turn (what a test may have left open).
    public void CloseShown(params string[] names)
    {
        foreach (string name in names)
            if (Can(name)) Click(name);
    }

    // The HUD menu, one of its category tabs (0 activities, 1 character, 2 social, 3 customization, 4 system) and, when
    // given, a destination in it, which is given half a second to open.
    public void Menu(int category, string destination = null)
    {
        Click("hud-open-menu");
        Click("hud-menu-category-" + category);
        if (destination == null) return;
        Click("hud-destination-" + destination);
        Frames(0.5);
    }

    // A chat line as the player sends it: Return opens the chat, the line is typed, Return sends it.
    public void Say(string line)
    {
        Key(KeyCode.Return);
        Frames(0.5);
        Type("chat-message", line);
        Key(KeyCode.Return);
    }

    // A chat line sent from the chat window: the HUD's chat button opens it when it is closed, and it is closed
    // again after only if it was opened here.
    public void Chat(string line)
    {
        bool open = Ui.Find("chat-message") != null;
        if (!open) Click("hud-open-chat");
        Type("chat-message", line);
        Click("chat-send");
        if (!open) Click("chat-close");
    }

    // What the client and its servers print while the action runs, waiting up to 5 seconds for the given text if any.
    public string Printed(Action action, string waitFor = null)
    {
        TextWriter output = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(printed));
        try
        {
            action();
            if (waitFor != null) Until(() => printed.ToString().Contains(waitFor), 5);
        }
        finally
        {
            Console.SetOut(output);
        }
        return printed.ToString();
    }

    public string Shown() => Ui.Show();

    // Waits until the named element shows text holding that part (its own text and the texts inside it).
    public void Shows(string name, string part) =>
        Assert.True(Until(() => Texts(name)?.Contains(part) == true), name + " shows '" + Texts(name) + "', not '" + part + "'");

    static string Texts(string name) =>
        Ui.Find(name) is VisualElement e ? string.Join(" ", e.Query<TextElement>().ToList().Select(t => t.text)) : null;

    // A world thing the server spawned, as the client has it: the first one with that component that matches.
    public static T Thing<T>(Func<T, bool> match = null) where T : Component =>
        NetworkClient.spawned.Values.Select(identity => identity.GetComponent<T>()).First(c => c != null && (match == null || match(c)));

    // A tap on the world at that point, as the hero's tap handler takes it from the screen.
    public void Tap(Vector3 at)
    {
        Client<PlayerClickToMovePC>().GetDestinationOnClick(Camera.main.WorldToScreenPoint(at));
        Frames(0);
    }

    // The hero walks to that point with the move keys held toward it (the default movement).
    public void WalkTo(Vector3 at)
    {
        Transform hero = Client<PlayerGeneral>().transform;
        Assert.True(Until(() =>
        {
            Vector2 way = at - hero.position;
            Engine.SetKey(KeyCode.D, way.x > 0.1f);
            Engine.SetKey(KeyCode.A, way.x < -0.1f);
            Engine.SetKey(KeyCode.W, way.y > 0.1f);
            Engine.SetKey(KeyCode.S, way.y < -0.1f);
            return Mathf.Abs(way.x) <= 0.1f && Mathf.Abs(way.y) <= 0.1f;
        }), "the hero stopped at " + hero.position + ", not " + at);
        Frames(0.2);
    }

    // The hero walks below the server's NPC of that kind and taps it.
    public GameObject TapNpc(string kind)
    {
        NPCdetails npc = Thing<NPCdetails>(n => n.NPC_type == kind);
        WalkTo(npc.transform.position + Vector3.down * 1.5f);
        Tap(npc.transform.position + Vector3.up * 0.3f);
        return NetworkServer.spawned[npc.netId].gameObject;
    }

    // The server's feature flags for the hero, once the client has them; disposing puts back the flags it had.
    public IDisposable Features(string flags)
    {
        string was = Server<PlayerGeneral>().NetworkenabledFeatures;
        SetFeatures(flags);
        return new Undo(() => SetFeatures(was));
    }

    void SetFeatures(string flags)
    {
        Server<PlayerGeneral>().NetworkenabledFeatures = flags;
        Assert.True(Until(() => Client<PlayerGeneral>().enabledFeatures == flags));
    }

    sealed class Undo : IDisposable
    {
        readonly Action undo;
        public Undo(Action undo) => this.undo = undo;
        public void Dispose() => undo();
    }

    // Feature flags with one of the server's live switches on, as they travel in the hero's enabled features.
    public static string Switch(string key) =>
        "@states:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"switches\":{\"" + key + "\":true}}"));

    // The last Command of that name the server received, waiting up to the timeout for one to come.
    public Command LastCommand(string name, double timeout = 5)
    {
        Command found = null;
        Assert.True(Until(() => (found = CommandsNamed(name).LastOrDefault()) != null, timeout), "no " + name + " reached the server");
        return found;
    }

    // Lists and saved data travel as BinaryFormatter bytes, as the client reads them.
    public static byte[] Bytes(object value) => StandIn.Servers.GameServer.Serialize(value);

    public List<Command> CommandsNamed(string name)
    {
        lock (m_Commands) return m_Commands.Where(command => command.Name == name).ToList();
    }

    public void ClearCommands()
    {
        lock (m_Commands) m_Commands.Clear();
    }

    // The local player's component: the client's copy, and the server's copy of the same player.
    public T Client<T>() where T : Component => NetworkClient.localPlayer.GetComponent<T>();

    public T Server<T>() where T : Component =>
        NetworkServer.connections.Values.Select(conn => conn.identity).First(identity => identity != null).GetComponent<T>();

    // The server calls the [TargetRpc] / [ClientRpc] of its copy of the local player's component T.
    public void TargetRpc<T>(string method, params object[] args) where T : NetworkBehaviour =>
        ServerCalls.TargetRpc(Server<T>(), null, method, args);

    public void ClientRpc<T>(string method, params object[] args) where T : NetworkBehaviour =>
        ServerCalls.ClientRpc(Server<T>(), method, args);

    public void Dispose()
    {
        Servers.Content.Stop();
        Servers.Accounts.Stop();
        Servers.Chat.Stop();
        try
        {
            Directory.Delete(m_Data, true);
        }
        catch (IOException)
        {
        }
    }
}
