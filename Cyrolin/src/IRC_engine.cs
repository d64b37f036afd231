using UnityEngine;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;

public class IRC_engine : MonoBehaviour, ITickable
{
    //IRCv3 tag names used for reactions.
    public const string REACT_TAG = "+draft/react";
    public const string UNREACT_TAG = "+draft/unreact";
    public const string REPLY_TAG = "+draft/reply";
    const float REACTION_SEND_INTERVAL = 0.5f;
    const int REACTION_QUEUE_LIMIT = 4;
    readonly Queue<string> _reactionQueue = new Queue<string>(REACTION_QUEUE_LIMIT);
    float _reactionCooldown;

    // IRCv3 capability negotiation runs before registration.
    bool _capTags;                 // message-tags acknowledged
    bool _capEcho;                 // echo-message acknowledged: we receive our own PRIVMSGs back
    string _capOffer = "";         // concatenated CAP LS offers; a '*' on a middle line means more lines follow
    bool _capPending;              // negotiation in flight
    float _capWait;                // seconds since this connection's CAP LS went out
    const float CAP_TIMEOUT = 5f;  // a server that never answers CAP delays registration by this much, then we proceed anyway
    static readonly string[] WANTED_CAPS = { "message-tags", "server-time", "echo-message" };

    // The socket reader thread only reads and queues lines; OnTick drains them. A fresh link per connection.
    sealed class ReaderLink
    {
        public volatile bool Closed;
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
    }
    ReaderLink _readerLink;

    public enum ChatLinkState
    {
        Connected,
        Reconnecting,
        Offline
    }

    // failures in a row since the link was last stable
    int _serverCloses;
    // after this long without a stable link, chat goes offline until a manual reconnect
    const double RETRY_CAP_SECONDS = 15 * 60.0;
    const int CLOSE_RETRY_LIMIT = 6;
    const float CLOSE_MAX_DELAY = 30f;
    const float SLOW_RETRY_DELAY = 60f;
    const double STABLE_SECONDS = 60.0;
    bool _chatOffline;
    bool _connectFailNotified;
    bool _backoffWaiting;       // true only while a reconnect is waiting out its backoff before dialling
    float _lastReconnectDelay;
    DateTime _retrySinceUtc = DateTime.MinValue;
    DateTime _upSinceUtc = DateTime.MinValue;

    IPAddress ip;
    TcpClient client;
    SslStream sslStream;
    StreamReader reader;
    StreamWriter writer;
    bool _connected;
    public bool readyToChat;

    public const int MaxOutgoingLineBytes = 400;
    public const string WhisperCopyIdent = "%whisp%";
    volatile bool _tlsCertificateRefused;
    bool _tlsNoticeShown;

    public ChatLinkState LinkState =>
        !(_connected && readyToChat) ? (_chatOffline ? ChatLinkState.Offline : ChatLinkState.Reconnecting) : ChatLinkState.Connected;
    public bool IsBackoffWaiting => _backoffWaiting;
    public bool TagsEnabled => _capTags;
    public bool EchoEnabled => _capEcho;

    // A link that stayed up STABLE_SECONDS earns a fresh retry window.
    private void ResetRetryIfStable()
    {
        bool stable = readyToChat
            && (DateTime.UtcNow - _upSinceUtc).TotalSeconds >= STABLE_SECONDS;
        if (!stable) return;

        _serverCloses = 0;
        _connectFailNotified = false;
        _retrySinceUtc = DateTime.MinValue;
    }

    void ScheduleBackoffReconnect(string reason)
    {
        if (_reconnectCoroutine != null || _reconnectInProgress) return;
        ResetRetryIfStable();

        if (_retrySinceUtc == DateTime.MinValue) _retrySinceUtc = DateTime.UtcNow;
        if ((DateTime.UtcNow - _retrySinceUtc).TotalSeconds >= RETRY_CAP_SECONDS)
        {
            UnityEngine.Debug.LogWarning("[WARNING][Client][IRC_engine][ScheduleBackoffReconnect] " + reason +
                ", retry cap reached, host=" + ircURL + " port=" + serverPort);
            _chatOffline = true;
            readyToChat = false;
            disconnectIRCInternal(reason);
            inject_all_chats(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.chat.offline",
                "Chat offline. Tap to reconnect."));
            return;
        }

        _serverCloses++;
        _lastReconnectDelay = _serverCloses > CLOSE_RETRY_LIMIT
            ? SLOW_RETRY_DELAY
            : Mathf.Min(Mathf.Pow(2f, _serverCloses), CLOSE_MAX_DELAY);
        if (_serverCloses == CLOSE_RETRY_LIMIT + 1)
        {
            // Announced once per outage, when the retries slow down.
            if (this.IRC_UI.FetchChannelByIRCchan("system") == null)
                this.IRC_UI.PrepareNewchannel_UI("System", "system", IRC_UI.channel_type.irc, false, false, false);
            this.IRC_UI.AddMsgToChatText(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.chat.reconnect.slow",
                "Chat server unavailable. Retrying every minute."), "system");
        }
        UnityEngine.Debug.LogWarning("[WARNING][Client][IRC_engine][ScheduleBackoffReconnect] " + reason + ", reconnect in " + _lastReconnectDelay + " s (failure " + _serverCloses + ")");
        RequestAutomaticReconnect(reason, _lastReconnectDelay);
        // No reconnect could be started (inactive object or locked session): drop the link anyway.
        if (_reconnectCoroutine == null && !_reconnectInProgress)
        {
            readyToChat = false;
            disconnectIRCInternal(reason);
        }
    }

    bool ShouldNotifyConnectFailure()
    {
        if (_serverCloses > CLOSE_RETRY_LIMIT) return false;
        if (_serverCloses == 0) return true;
        if (_connectFailNotified) return false;
        _connectFailNotified = true;
        return true;
    }

    // One write to the server, from the main thread only.
    void WriteServerLine(string line)
    {
        if (writer == null) return;
        writer.WriteLine(line);
        writer.Flush();
    }

    // A server that lists caps but never answers with ACK/NAK cannot hold registration behind itself.
    void TickCapTimeout(float deltaTime)
    {
        if (!_capPending) return;
        _capWait += deltaTime;
        if (_capWait >= CAP_TIMEOUT) WriteCapEnd("timeout after " + CAP_TIMEOUT + " s, continuing without tags");
    }

    // Drain outgoing reactions one interval at a time, so a burst of taps does not flood the server.
    void TickReactionQueue(float deltaTime)
    {
        _reactionCooldown -= deltaTime;
        if (_reactionCooldown > 0f || _reactionQueue.Count == 0) return;
        if (!readyToChat || writer == null) { _reactionQueue.Clear(); return; }

        _reactionCooldown = REACTION_SEND_INTERVAL;
        try
        {
            writer.WriteLine(_reactionQueue.Dequeue());
            writer.Flush();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[WARNING][Client][IRC_engine][TickReactionQueue] send failed: " + e.Message);
            RequestAutomaticReconnect("Game:sendReaction", 0f);
        }
    }

    public void StartReaderThread(TextReader source)
    {
        ReaderLink link = new ReaderLink();
        _readerLink = link;
        new Thread(() => ReadLinesRoutine(source, link)) { IsBackground = true, Name = "IRC reader" }.Start();
    }

    // On the socket reader thread: queue every line until EOF or a socket error.
    static void ReadLinesRoutine(TextReader source, ReaderLink link)
    {
        try
        {
            string line;
            while ((line = source.ReadLine()) != null) link.Lines.Enqueue(line);
        }
        catch (Exception)
        {
            // The connection was torn down under us; the main thread decides what happens next.
        }
        finally
        {
            link.Closed = true;
        }
    }

    void TickReader()
    {
        ReaderLink link = _readerLink;
        if (link == null || writer == null) return;

        while (link.Lines.TryDequeue(out string line))
        {
            incomingData.Add(line);
        }
        if (!link.Closed || !link.Lines.IsEmpty) return;

        // EOF or a hard socket error.
        _readerLink = null;
        ScheduleBackoffReconnect("Game:readerClosed");
    }

    public bool SendReaction(string channel, string msgId, string emoji, bool add)
    {
        if (!readyToChat || !_capTags || string.IsNullOrEmpty(channel) || string.IsNullOrEmpty(msgId) || string.IsNullOrEmpty(emoji)) return false;
        if (_reactionQueue.Count >= REACTION_QUEUE_LIMIT)
        {
            UnityEngine.Debug.LogWarning("[WARNING][Client][IRC_engine][SendReaction] reaction queue full, tap dropped channel=" + channel);
            return false;
        }

        _reactionQueue.Enqueue((add ? "@" + REACT_TAG + "=" : "@" + UNREACT_TAG + "=") +
            IrcTags.Escape(emoji) + ";" + REPLY_TAG + "=" + IrcTags.Escape(msgId) + " TAGMSG #" + channel);
        TickReactionQueue(0f);
        return true;
    }

    void BeginCapNegotiation()
    {
        _capOffer = "";
        _capTags = false;
        _capEcho = false;
        _capPending = true;
        _capWait = 0f;
        // A previous connection's reactions do not belong to this one.
        _reactionQueue.Clear();
        _reactionCooldown = 0f;
        writer.WriteLine("CAP LS 302");
        writer.Flush();
    }

    // Returns true when the line was CAP traffic and must not reach the chat parser.
    bool TryHandleCap(string line)
    {
        int trailing = line.IndexOf(" :", StringComparison.Ordinal);
        string parameters = trailing >= 0 ? line.Substring(0, trailing) : line;
        string trailingText = trailing >= 0 ? line.Substring(trailing + 2) : "";

        string[] parameterWords = parameters.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int subcommand = (parameterWords.Length > 0 && parameterWords[0].StartsWith(":", StringComparison.Ordinal)) ? 1 : 0;
        if (parameterWords.Length < subcommand + 3 || !string.Equals(parameterWords[subcommand], "CAP", StringComparison.OrdinalIgnoreCase)) return false;

        string verb = parameterWords[subcommand + 2].ToUpperInvariant();
        if (verb == "LS")
        {
            _capOffer += " " + trailingText;
            // CAP LS 302: "...*" means another line of this reply is still coming.
            bool moreComing = parameterWords.Length > subcommand + 3 && parameterWords[subcommand + 3] == "*";
            if (!moreComing) RequestCaps();
        }
        else if (verb == "ACK")
        {
            foreach (string name in trailingText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (name == "message-tags") _capTags = true;
                if (name == "echo-message") _capEcho = true;
            }
            WriteCapEnd("ack tags=" + _capTags + " echo=" + _capEcho);
        }
        else if (verb == "NAK")
        {
            WriteCapEnd("nak " + trailingText);
        }

        return true;
    }

    void RequestCaps()
    {
        var offered = new HashSet<string>();
        foreach (string token in _capOffer.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = token.IndexOf('=');
            offered.Add(equals < 0 ? token : token.Substring(0, equals));   // "sts=duration=600" is one cap
        }

        var want = new List<string>(WANTED_CAPS.Length);
        foreach (string cap in WANTED_CAPS)
            if (offered.Contains(cap) && (cap != "echo-message" || offered.Contains("message-tags"))) want.Add(cap);

        if (want.Count == 0) WriteCapEnd("no wanted caps offered");
        else WriteServerLine("CAP REQ :" + string.Join(" ", want));
    }

    void WriteCapEnd(string reason)
    {
        _capPending = false;
        UnityEngine.Debug.Log("[INFO][Client][IRC_engine][WriteCapEnd] " + reason);
        WriteServerLine("CAP END");
    }

    // Classify a PRIVMSG/TAGMSG that may carry tags. null means the line is left to the ordinary parser.
    IRC_MessageType? ClassifyTaggedLine(string line, Dictionary<string, string> tags, out string visibleMessage, out string sender, out string channel)
    {
        visibleMessage = null;
        sender = null;
        channel = null;
        if (tags == null || !TrySplitLine(line, out string nick, out string command, out string target, out string text)) return null;

        bool ours = string.Equals(nick, nickName, StringComparison.OrdinalIgnoreCase);

        if (command == "TAGMSG")
        {
            if (ours || !target.StartsWith("#", StringComparison.Ordinal)) return IRC_MessageType.IRC_unhandled;
            sender = nick;
            channel = target.Substring(1);
            return IRC_MessageType.IRC_reaction;
        }

        // Our own PRIVMSG/NOTICE sent back by echo-message.
        if (ours && _capEcho && (command == "PRIVMSG" || command == "NOTICE"))
        {
            if (command == "PRIVMSG" && target.StartsWith("#", StringComparison.Ordinal) && !text.StartsWith("\u0001", StringComparison.Ordinal))
            {
                sender = nick;
                channel = target.Substring(1);
                visibleMessage = text;
                return IRC_MessageType.IRC_echoMessage;
            }
            return IRC_MessageType.IRC_unhandled;
        }

        return null;
    }

    // Split one IRC line into nick, command and target. text is the trailing argument, empty when there is none.
    static bool TrySplitLine(string line, out string nick, out string command, out string target, out string text)
    {
        nick = command = target = text = "";
        if (!line.StartsWith(":", StringComparison.Ordinal)) return false;

        int trailing = line.IndexOf(" :", StringComparison.Ordinal);
        string parameters = trailing >= 0 ? line.Substring(0, trailing) : line;
        text = trailing >= 0 ? line.Substring(trailing + 2) : "";

        string[] parameterWords = parameters.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parameterWords.Length < 2) return false;

        int bang = parameterWords[0].IndexOf('!');
        nick = bang < 0 ? parameterWords[0].Substring(1) : parameterWords[0].Substring(1, bang - 1);
        command = parameterWords[1].ToUpperInvariant();
        target = parameterWords.Length > 2 ? parameterWords[2] : text;
        return true;
    }

    public bool getData(out string[] data)
    {
        if (incomingData.Count > 0)
        {
            data = incomingData.ToArray();
            incomingData.Clear();
            return true;
        }
        else
        {
            data = null;
            return false;
        }

    }

    public string[] getMembers()
    {
        return members.ToArray();
    }

    public string[] getMembers(int clampNames)
    {
        string[] names = members.ToArray();
        for (int i = 0; i < names.Length; i++)
        {
            if (names[i].Length > clampNames) names[i] = names[i].Substring(0, clampNames);
        }
        return names;
    }

    public bool IsConnected => _connected;
    public bool IsConnecting => _connectInProgress;
    public bool IsReconnectInProgress => _reconnectInProgress && !_backoffWaiting;
    public bool CanReconnectFresh => gameObject.activeInHierarchy && !_connected && !GuestAccount.IsSessionLocked(this.ObjectHelper);

    private IRC_UI IRC_UI;
    private string[] tokens;//temporary array for splitting strings into pieces

    //the watch_<nick> channel the watchdog messages go to
    public string watchdog_chan;

    public ObjectHelper ObjectHelper;

    public string server_chan;
    // The tab created for the server chat channel.
    private IRC_UI.ChatChannels _serverChatChannel;

    private bool isRegisteredWithTickManager = false;

    private float _watchdogTimer = 0f;
    const float WATCHDOG_INTERVAL = 9f; //9 seconds
    bool _reconnectInProgress;
    bool _connectInProgress;
    int _connectAttemptVersion;
    Coroutine _reconnectCoroutine;
    Coroutine _bootstrapCoroutine;
    Action _closePendingConnection;
    float _tlsDeadline;
    float _registrationDeadline;     // Time.realtimeSinceStartup at which a still-unregistered link is declared stale
    const float REGISTRATION_TIMEOUT = 30f;

    public IRC_engine()
    {
    }

    public string nickName = "Trollbait";
    [Tooltip("9 is the maximum nickname length in the IRC spec, but many implementations allow more (eg, quakenet.org allows 15).")]
    public int nickMaxLength = 30; //default
    [Tooltip("example: \"irc.quakenet.org\"   - you can leave it blank and use only the ircIP variable,  but using this results in a reliable chat if you can't guarantee a static IP")]
    public string ircURL = "";
    [Tooltip("example:  \"128.39.65.226\"  can be left blank or used as a backup if ircURL doesn't resolve")]
    public string ircIP = "";
    [Tooltip("the password for #channel, if it has one")]
    public string IRC_password = "";
    [Tooltip("a hidden back channel that can be used to communicate data between instances of the chat/game")]
    public string dataChannel = "EasyIRC_data";
    [Tooltip("6697 is the standard irc port")]
    public int serverPort = 6697;
    [Tooltip("the code will try for this many milliseconds to connect to the IRC server before timing out.")]
    public int timeOutMS = 10000;//10 seconds

    //temporary storage of all the irc messages we get
    List<string> incomingData = new List<string>();//like an array that can change size dynamically
    //temporary storage of the current member list
    List<string> members = new List<string>();

    //the parsed tags of the last line parsed
    public System.Collections.Generic.Dictionary<string, string> LastTags { get; private set; }

    private void Awake()
    {
        this.IRC_UI = this.GetComponent<IRC_UI>();
    }

    void Start()
    {
        if (!isRegisteredWithTickManager)
        {
            TickManager.Instance.RegisterTickable(this);
            isRegisteredWithTickManager = true;
        }
    }

    private void OnDisable()
    {
        disconnectIRC(disconnectMessage: "Game:OnDisable");
    }

    private void OnDestroy()
    {
        disconnectIRC(disconnectMessage: "Game:OnDestroy");
        if (isRegisteredWithTickManager && TickManager.Instance != null)
        {
            TickManager.Instance.UnregisterTickable(this);
            isRegisteredWithTickManager = false;
        }
    }

    public void OnTick(float deltaTime)
    {
        if (_connected) TickReader();       // incoming lines first
        if (_connected) TickCapTimeout(deltaTime);
        TickRegistrationTimeout();
        if (_connected && readyToChat)
        {
            _watchdogTimer += deltaTime; //add the delta time to the watchdog timer
            if (_watchdogTimer >= WATCHDOG_INTERVAL) //after 9 seconds
            {
                _watchdogTimer = 0f;  //reset it
                sendData("0");
            }
        }
        if (_connected) TickReactionQueue(deltaTime);
    }

    // Cut text to at most maxBytes of UTF-8 without ever splitting a character.
    public static string CapToBytes(string text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text) || Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;

        int usedChars = 0, usedBytes = 0;
        while (usedChars < text.Length)
        {
            char character = text[usedChars];
            bool needsPair = char.IsHighSurrogate(character)
                          && usedChars + 1 < text.Length && char.IsLowSurrogate(text[usedChars + 1]);
            int needed = needsPair ? 4 : character < 0x80 ? 1 : character < 0x800 ? 2 : 3;
            if (usedBytes + needed > maxBytes) break;
            usedBytes += needed;
            usedChars += needsPair ? 2 : 1;
        }
        return text.Substring(0, usedChars);
    }

    //for sending common chat messages  //if its for the watchdog, do it manually
    public bool sendChat(string sendString, string channel, bool playerChat = true)
    {
        sendString = CapToBytes(RemoveLineEndings(sendString), MaxOutgoingLineBytes);
        try
        {
            if (readyToChat && sendString != "")
            {
                writer.WriteLine("PRIVMSG #" + channel + " :" + sendString);
                writer.Flush();
                if (playerChat) ReportPlayerChat(channel, sendString, isPrivate: false);
                incomingData.Add(":" + nickName + "!%%% PRIVMSG #" + channel + " :" + sendString);//local copy of our own line
                return true;
            }
            else return false;
        }
        catch (Exception)
        {
            RequestAutomaticReconnect("Game:sendChat");
            throw;
        }
    }

    //wrapper for a watchdog message
    public bool sendData(string sendString)
    {
        try
        {
            if (readyToChat && sendString != "")
            {
                writer.WriteLine("PRIVMSG #" + watchdog_chan + " :" + sendString);
                writer.Flush();
                return true;
            }
            else return false;
        }
        catch (Exception)
        {
            RequestAutomaticReconnect("Game:sendData");
            return false;
        }
    }

    //for sending data to other game instances
    public bool sendDataChannel(string sendString)
    {
        try
        {
            if (readyToChat && sendString != "")
            {
#if UNITY_EDITOR
                UnityEngine.Debug.Log("outgoing data: " + sendString);
#endif
                writer.WriteLine("PRIVMSG #" + dataChannel + " :" + RemoveLineEndings(sendString));
                writer.Flush();
                return true;
            }
            else
            {
#if UNITY_EDITOR
                if (!readyToChat) UnityEngine.Debug.Log("Not ready to chat:  " + sendString);
                if (sendString == "") UnityEngine.Debug.Log("empty string " + sendString);
#endif
                return false;
            }
        }
        catch (Exception) { RequestAutomaticReconnect("Game:sendDataChannel"); throw; }//re-throw so the calling method can detect if it failed
    }

    public string RemoveLineEndings(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        string lineSeparator = ((char)0x2028).ToString();
        string paragraphSeparator = ((char)0x2029).ToString();

        return
            value.Replace("\r\n", string.Empty)
                .Replace("\n", string.Empty)
                .Replace("\r", string.Empty)
                .Replace(lineSeparator, string.Empty)
                .Replace(paragraphSeparator, string.Empty);
    }

    //use for username commands (users can send raw irc tokens as visible chat and it will show up in the 'game channel' window. Its a safety feature)
    public bool sendCommand(string sendString, bool playerChat = false)
    {
        sendString = CapToBytes(sendString, MaxOutgoingLineBytes);
        try
        {
            if (readyToChat && sendString != "")
            {
                writer.WriteLine(sendString);
                writer.Flush();
                if (playerChat) ReportPlayerPrivmsg(sendString);
                return true;
            }
            else return false;
        }
        catch (Exception) { RequestAutomaticReconnect("Game:sendCommand"); throw; }
    }

    //Only our own PRIVMSGs are reported; other commands are not chat.
    private void ReportPlayerPrivmsg(string line)
    {
        // PRIVMSG <dest> :<text> -- a channel destination is "#room"; anything else is a DM.
        int trailing = line.IndexOf(" :", StringComparison.Ordinal);
        if (trailing <= "PRIVMSG ".Length || !line.StartsWith("PRIVMSG ", StringComparison.Ordinal)) return;

        bool isPrivate = line["PRIVMSG ".Length] != '#';
        int destStart = "PRIVMSG ".Length + (isPrivate ? 0 : 1);
        ReportPlayerChat(line.Substring(destStart, trailing - destStart), line.Substring(trailing + 2), isPrivate);
    }

    private void ReportPlayerChat(string destination, string text, bool isPrivate)
    {
        try
        {
            PlayerGeneral player = ObjectHelper != null ? ObjectHelper.PlayerGeneral : null;
            if (player == null || !player.isLocalPlayer || !Mirror.NetworkClient.ready || !player.FeatureOn("chat_audit_v1")) return;

            player.CmdReportChatLine(ClassifyChatDestination(player, destination, isPrivate), destination, text);
        }
        catch (Exception)
        {
        }
    }

    private ChatAudit.Kind ClassifyChatDestination(PlayerGeneral player, string destination, bool isPrivate)
    {
        // Precedence: Private, Trade, Public, Party, Guild, Room.
        if (isPrivate) return ChatAudit.Kind.Private;
        if (string.Equals(destination, "trade", StringComparison.OrdinalIgnoreCase)) return ChatAudit.Kind.Trade;
        if (string.Equals(destination, "global", StringComparison.OrdinalIgnoreCase)
            || string.Equals(destination, server_chan, StringComparison.OrdinalIgnoreCase)) return ChatAudit.Kind.Public;
        if (string.Equals(destination, player.PartyChatChannel, StringComparison.OrdinalIgnoreCase)) return ChatAudit.Kind.Party;
        if (string.Equals(destination, player.PlayerGuild?.GuildChatRoom, StringComparison.OrdinalIgnoreCase)) return ChatAudit.Kind.Guild;
        return ChatAudit.Kind.Room;
    }

    public bool setNewNickName(string newNick)//used every time a new nickname is selected in main menu
    {
        newNick = validateNickName(newNick, nickMaxLength);
        if (newNick == "") return false;

        nickName = newNick;
        if (_connected)
        {
            writer.WriteLine("NICK " + newNick);
            writer.Flush();
        }
        return true;
    }

    public string validateNickName(string nick, int maxLength)
    {
        if (nick == "") return "";
        if (nick.Length > maxLength) nick = nick.Substring(0, maxLength);
        nick = nick.Replace(' ', '_');
        nick = new Regex(@"[^a-zA-Z0-9_-]").Replace(nick, "x");//replace illegal characters with x
        if (new Regex(@"^[a-zA-Z0-9_-]+$").IsMatch(nick)) return nick;
        return "";
    }

    //asks the IRC server who's who
    public void requestMemberListUpdate(string channel)
    {
        sendCommand("NAMES #" + channel);
    }

    // A NAMES reply (353 lines closed by a 366) is collected into members; the version rises when a reply completes.
    private int _memberListVersion;
    private bool _namReplyOpen;
    private string _namReplyRoom;
    private string _namReplyServer;
    public int memberListVersion() { return _memberListVersion; }
    public string memberListRoom() { return _namReplyRoom; }
    public string memberListServer() { return _namReplyServer; }

    // The channel named in a 353/366 line, without its '#'.
    private static bool NamReplyRoom(string head, out string room)
    {
        room = null;
        if (string.IsNullOrEmpty(head)) return false;
        int hash = head.IndexOf('#');
        if (hash < 0) return false;
        int end = head.IndexOf(' ', hash);
        room = (end < 0 ? head.Substring(hash + 1) : head.Substring(hash + 1, end - hash - 1)).Trim();
        return room.Length > 0;
    }

    private static bool SameRoom(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public IEnumerator requestDelayedMemberListUpdate(int delaySeconds, string channel)
    {
        yield return new WaitForSeconds(delaySeconds);
        requestMemberListUpdate(channel);
    }

    public void inject_all_chats(string msg)
    {
        for (int i = 0; i < this.IRC_UI.ChatDataList.Count; i++)
        {
            this.IRC_UI.AddMsgToChatText(msg, this.IRC_UI.ChatDataList[i].irc_chan, this.IRC_UI.ChatDataList[i]);
        }
    }

    public void inject_system_notice(string msg)
    {
        this.IRC_UI.AddSystemNotice(msg);
    }

    public void injectChat_text(string text, string sender, string channel)
    {
        incomingData.Add(":" + sender + "!abc123 PRIVMSG #" + channel + " :" + text);
    }

    public void injectChat_action(string text, string sender, string channel)
    {
        incomingData.Add(":" + sender + "!abc123 PRIVMSG #" + channel + " :\u0001ACTION " + text);
    }

    public void injectWhisper_text(string text, string sender, string toWhisp)
    {
        incomingData.Add(":" + sender + "!" + WhisperCopyIdent + " PRIVMSG #" + toWhisp + " :" + text);
    }

    public void injectChat_action_whisp(string text, string sender, string toWhisp)
    {
        incomingData.Add(":" + sender + "!" + WhisperCopyIdent + " PRIVMSG " + toWhisp + " :\u0001ACTION " + text);
    }

    public IEnumerator connectIRC()
    {
        if (GuestAccount.IsSessionLocked(this.ObjectHelper)) yield break;
        if (_connected)
        {
            UpdateServerChatChannel();
            yield break;
        }

        int expectedVersion = _connectAttemptVersion + 1;
        yield return ConnectRoutine(false, "initial");
        if (expectedVersion == _connectAttemptVersion && !_connected && !_connectInProgress && !_reconnectInProgress && _reconnectCoroutine == null)
            ScheduleBackoffReconnect("Game:firstConnectFailed");
    }

    public static bool ValidateChatCertificate(string host, bool devRoute, X509Certificate certificate, SslPolicyErrors sslPolicyErrors)
    {
        if (sslPolicyErrors == SslPolicyErrors.None) return true;

        bool allowed = certificate != null && DevPinAllowed(host, devRoute, certificate.GetCertHashString());
        if (!allowed)
            UnityEngine.Debug.LogWarning("[WARNING][IRC_engine][ValidateChatCertificate] chat TLS certificate rejected: " + sslPolicyErrors + " host=" + host);
        return allowed;
    }

    public static bool DevPinAllowed(string host, bool devRoute, string certificateSha1)
    {
        return false;
    }

    // The localization key of the certificate notice, once per refusal run.
    public static string TlsRefusalNotice(bool certificateRefused, ref bool shown)
    {
        if (!certificateRefused || shown) return null;
        shown = true;
        return "ui.chat.tls.refused";
    }

    public void disconnectIRC()
    {
        disconnectIRC("");
    }

    public void disconnectIRC(string disconnectMessage)
    {
        readyToChat = false;
        _watchdogTimer = 0f;
        CancelConnectAttempt();
        StopBootstrapCoroutine();
        StopReconnectCoroutine();
        disconnectIRCInternal(disconnectMessage);
    }

    public void ReconnectFresh()
    {
        TryReconnectFresh();
    }

    public bool TryReconnectFresh()
    {
        if (!CanReconnectFresh) return false;

        if (_chatOffline)
        {
            _serverCloses = 0;
            _connectFailNotified = false;
        }
        _chatOffline = false;
        _retrySinceUtc = DateTime.MinValue;
        CancelConnectAttempt();
        StopBootstrapCoroutine();
        StopReconnectCoroutine();
        _reconnectCoroutine = StartCoroutine(ReconnectFreshRoutine());
        return true;
    }

    private IEnumerator ReconnectFreshRoutine()
    {
        _reconnectInProgress = true;
        bool connectFailed = false;
        try
        {
            readyToChat = false;
            _watchdogTimer = 0f;
            disconnectIRCInternal("Game:ManualReconnect");
            incomingData.Clear();
            members.Clear();
            watchdog_chan = string.Empty;
            yield return null;

            yield return ConnectRoutine(true, "manual");
            if (_connected)
            {
                StartBootstrapCoroutine();
            }
            else
            {
                connectFailed = true;
                UnityEngine.Debug.LogWarning("[WARNING][Client][IRC_engine][ReconnectFreshRoutine] manual reconnect failed, host=" + ircURL + " ip=" + ip?.ToString() + " port=" + serverPort);
            }
        }
        finally
        {
            _reconnectInProgress = false;
            _reconnectCoroutine = null;
        }
        if (connectFailed) ScheduleBackoffReconnect("Game:manualReconnectFailed");
    }

    private string RedactConnectionDetail(string detail)
    {
        if (!string.IsNullOrEmpty(IRC_password)) detail = detail.Replace(IRC_password, "[redacted]");
        if (!string.IsNullOrEmpty(nickName)) detail = Regex.Replace(detail, Regex.Escape(nickName), "[redacted]", RegexOptions.IgnoreCase);
        return detail;
    }

    private void LogConnection(string step, string result, string reason = "none", long elapsed = 0L, string detail = "", string addresses = "-", string chosen = null, bool warning = false)
    {
        detail = RedactConnectionDetail(detail);
        string chosenAddress = chosen ?? (ip == null ? "-" : ip.ToString());
        string head = (warning ? "[WARNING]" : "[INFO]") + "[Client][IRC_engine][Connection] step=" + step
            + " attempt=" + _connectAttemptVersion
            + " reason=" + reason
            + " nickLength=" + (nickName == null ? 0 : nickName.Length)
            + " host=" + (string.IsNullOrEmpty(ircURL) ? "-" : ircURL)
            + " addresses=" + addresses
            + " chosen=" + chosenAddress
            + " family=" + (ip == null ? "none" : ip.AddressFamily.ToString())
            + " elapsedMs=" + elapsed
            + " result=" + result
            + " text=";
        string line = BugReportLog.SanitizeIrcConnection(head + detail) ?? BugReportLog.SanitizeIrcConnection(head + "[redacted]");
        if (line == null) return;

        if (warning) UnityEngine.Debug.LogWarning(line);
        else UnityEngine.Debug.Log(line);
    }

    // Logs the registration outcome (welcome, nick in use, password refused, banned) without names or passwords.
    private void LogRegistration(string data)
    {
        Match match = Regex.Match(data, @"\A(?::[^ ]+ +)?(?<code>001|433|464|465) +(?<parameters>[^:]*)(?::(?<text>.*))?\z");
        if (!match.Success) return;

        string text = match.Groups["text"].Value;
        foreach (string parameter in match.Groups["parameters"].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (parameter != "*") text = Regex.Replace(text, Regex.Escape(parameter), "[redacted]", RegexOptions.IgnoreCase);
        }
        text = Regex.Replace(text, @"(?i)\b(?:nickname|password)\b", "[redacted]");
        LogConnection("registration", match.Groups["code"].Value, detail: text);
    }

    private bool tryConnecting(TcpClient connection, IPAddress ip, int timeOutMS)
    {
        bool connected = false;
        Stopwatch stopwatch = Stopwatch.StartNew();
        LogConnection("tcp-start", "start");
        try
        {
            IAsyncResult result = connection.BeginConnect(ip, serverPort, null, null);
            connected = result.AsyncWaitHandle.WaitOne(timeOutMS, true);
            if (!connected)
            {
                LogConnection("tcp-end", "timeout", elapsed: stopwatch.ElapsedMilliseconds, warning: true);
                connection.Close();
                return false;
            }
            try
            {
                connection.EndConnect(result);
            }
            catch (Exception e)
            {
                LogConnectFailure(e, ip, stopwatch.ElapsedMilliseconds);
                connected = false;
            }
            if (!connected || !connection.Connected)
            {
                if (connected) LogConnection("tcp-end", "disconnected", elapsed: stopwatch.ElapsedMilliseconds, warning: true);
                connection.Close();
                return false;
            }
        }
        catch (Exception e)
        {
            connection.Close();
            LogConnectFailure(e, ip, stopwatch.ElapsedMilliseconds);
            return false;
        }
        LogConnection("tcp-end", "connected", elapsed: stopwatch.ElapsedMilliseconds);
        return true;
    }

    private void LogConnectFailure(Exception e, IPAddress address, long elapsed)
    {
        UnityEngine.Debug.LogWarning(BugReportLog.SanitizeIrcConnection("[WARNING][Client][IRC_engine][tryConnecting] connect failed: " + RedactConnectionDetail(e.Message)
            + ", host=" + ircURL + " ip=" + address?.ToString() + " port=" + serverPort)
            ?? "[WARNING][Client][IRC_engine][tryConnecting] connect failed: [redacted]");
        SocketException socketError = e as SocketException;
        LogConnection("tcp-end", socketError != null && socketError.SocketErrorCode == SocketError.ConnectionRefused ? "refused" : "exception",
            elapsed: elapsed, detail: e.Message, warning: true);
    }

    private bool resolveDNS(string url)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            IPHostEntry entry = Dns.GetHostEntry(url);
            if (entry.AddressList.Length != 0)
            {
                ip = entry.AddressList[0];
                LogConnection("dns", "ok", elapsed: stopwatch.ElapsedMilliseconds,
                    addresses: string.Join(",", Array.ConvertAll(entry.AddressList, address => address.ToString())));
                return true;
            }
            LogConnection("dns", "empty", elapsed: stopwatch.ElapsedMilliseconds);
            ip = null;
            return false;
        }
        catch (Exception e)
        {
            ip = null;
            LogConnection("dns", "exception", elapsed: stopwatch.ElapsedMilliseconds, detail: e.Message, warning: true);
        }
        return false;
    }

    public virtual IRC_MessageType parseIRCdata(out string visibleMessage, out string sender, out string channel, string data)
    {
        visibleMessage = null;
        sender = null;
        channel = null;
        if (string.IsNullOrEmpty(data)) return IRC_MessageType.IRC_unhandled;

        data = IrcTags.Strip(data, out Dictionary<string, string> tags);
        LastTags = tags;
        LogRegistration(data);
        if (TryHandleCap(data)) return IRC_MessageType.IRC_unhandled;

        IRC_MessageType? tagged = ClassifyTaggedLine(data, tags, out visibleMessage, out sender, out channel);
        if (tagged.HasValue) return tagged.Value;

        tokens = data.Split(':');

        //channel message
        if (tokens.Length >= 3 && tokens[1].Contains(" PRIVMSG #", StringComparison.OrdinalIgnoreCase) && tokens[1].Contains("!"))
        {
            string[] prefix = tokens[1].Split('!');
            sender = prefix[0];
            channel = tokens[1].Split('#')[1].Split(' ')[0];
            visibleMessage = string.Join(":", tokens, 2, tokens.Length - 2);
            if (channel == dataChannel) return IRC_MessageType.IRC_dataChannelMessage;
            if (prefix[1].Substring(0, 3) == "%%%") return IRC_MessageType.IRC_localChatMessage;
            if (tokens[2].StartsWith("\u0001ACTION "))
            {
                visibleMessage = visibleMessage.Substring(8);
                return IRC_MessageType.IRC_action;
            }
            return IRC_MessageType.IRC_chatMessage;
        }

        //private message to us
        if (tokens.Length >= 3 && tokens[1].Contains(" PRIVMSG " + nickName + " ", StringComparison.OrdinalIgnoreCase) && tokens[1].Contains("!"))
        {
            sender = tokens[1].Split('!')[0];
            visibleMessage = string.Join(":", tokens, 2, tokens.Length - 2);
            if (visibleMessage.StartsWith("\u0001ACTION "))
            {
                visibleMessage = visibleMessage.Split('\u0001')[1].Substring(7);
                return IRC_MessageType.IRC_privmsg_action;
            }
            return IRC_MessageType.IRC_privmsg;
        }

        //action sent elsewhere
        if (tokens.Length >= 3 && tokens[1].Contains(" PRIVMSG ", StringComparison.OrdinalIgnoreCase) && tokens[2].Contains("\u0001ACTION ") && tokens[1].Contains("!"))
        {
            sender = tokens[1].Split('!')[0];
            channel = tokens[1].Split(' ')[2];
            visibleMessage = string.Join(":", tokens, 2, tokens.Length - 2).Substring(8);
            return IRC_MessageType.IRC_action;
        }

        //notice to us
        if (tokens.Length >= 3 && tokens[1].Contains(" NOTICE " + nickName + " ", StringComparison.OrdinalIgnoreCase) && tokens[1].Contains("!"))
        {
            sender = tokens[1].Split('!')[0];
            visibleMessage = string.Join(":", tokens, 2, tokens.Length - 2);
            return IRC_MessageType.IRC_notice;
        }

        if (tokens.Length == 2 && tokens[1].Contains(" JOIN #" + channel, StringComparison.OrdinalIgnoreCase) && tokens[1].Contains("!"))
        {
            string joined = tokens[1].Split('!')[0];
            if (!members.Contains(joined))
            {
                members.Add(joined);
                sender = joined;
            }
            return IRC_MessageType.IRC_joined;
        }

        if (tokens.Length == 2 && tokens[1].Contains(" PART #" + channel, StringComparison.OrdinalIgnoreCase) && tokens[1].Contains("!"))
        {
            sender = tokens[1].Split('!')[0];
            members.Remove(sender);
            return IRC_MessageType.IRC_left;
        }

        if (tokens.Length >= 3 && tokens[1].Contains(" QUIT ") && tokens[1].Contains("!"))
        {
            sender = tokens[1].Split('!')[0];
            members.Remove(sender);
            visibleMessage = tokens[tokens.Length - 1];
            return IRC_MessageType.IRC_left;
        }

        //NAMES reply
        if (tokens.Length == 3 && tokens[1].Contains(" 353 ") && NamReplyRoom(tokens[1], out string namRoom))
        {
            channel = namRoom;
            string server = tokens[1].TrimStart(' ').Split(' ')[0].TrimStart(':');
            if (!_namReplyOpen || !SameRoom(_namReplyRoom, namRoom) || !string.Equals(_namReplyServer, server, StringComparison.OrdinalIgnoreCase))
            {
                members.Clear();
                _namReplyRoom = namRoom;
                _namReplyServer = server;
                _namReplyOpen = true;
            }
            if (tokens[2] != "@" + nickName)
                members.AddRange(tokens[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return IRC_MessageType.RplNamReply;
        }

        //end of NAMES reply
        if (tokens.Length == 3 && tokens[1].Contains(" 366 ") && NamReplyRoom(tokens[1], out string endRoom))
        {
            channel = endRoom;
            if (_namReplyOpen && SameRoom(_namReplyRoom, endRoom))
            {
                _namReplyOpen = false;
                _memberListVersion++;
            }
            return IRC_MessageType.IRC_unhandled;
        }

        if (tokens.Length == 3 && tokens[1].Contains(" 433 ") && tokens[2].Contains("Nickname is already in use"))
        {
            sender = nickName;
            return IRC_MessageType.ERR_NICKNAMEINUSE;
        }

        if (tokens.Length == 3 && tokens[1].Contains(" 468 ") && tokens[2].Contains("username is invalid"))
        {
            sender = nickName;
            return IRC_MessageType.ERR_NICKNAMEINVALID;
        }

        if (tokens.Length == 2 && tokens[1].Contains(" 221 ")) return IRC_MessageType.RPL_UMODEIS;

        if (tokens.Length >= 3 && tokens[1].Contains(" 375 "))
        {
            visibleMessage = tokens[2];
            joinChannel();
            return IRC_MessageType.RPL_MOTDSTART;
        }

        if (tokens.Length >= 3 && tokens[1].Contains(" 372 "))
        {
            visibleMessage = string.Join(":", tokens, 2, tokens.Length - 2);
            joinChannel();
            return IRC_MessageType.RPL_MOTD;
        }

        if (tokens.Length >= 2 && (tokens[1].Contains(" 376 ") || tokens[1].Contains(" 422 ")))
        {
            joinChannel();
            return tokens[1].Contains(" 376 ") ? IRC_MessageType.RPL_ENDOFMOTD : IRC_MessageType.ERR_NOMOTD;
        }

        if (tokens.Length >= 3 && tokens[1].Contains(" 002 ") && tokens[2].StartsWith("Your host is"))
        {
            joinChannel();
            return IRC_MessageType.RPL_YOURHOST;
        }

        if (tokens.Length >= 3 && tokens[1].Contains(" 332 "))
        {
            channel = tokens[1].Split('#')[1].Split(' ')[0];
            visibleMessage = tokens[2];
            return IRC_MessageType.RPL_TOPIC;
        }

        if (tokens.Length == 2 && tokens[0] == "PING ")
        {
            WriteServerLine("PONG " + tokens[1]);
            return IRC_MessageType.IRC_ping;
        }

        if (tokens.Length == 3 && tokens[1].Contains(" 475 ")) return IRC_MessageType.ERR_BADCHANNELKEY;

        if (tokens.Length == 3 && tokens[1].Contains(" 322 "))
        {
            visibleMessage = tokens[1].Split(' ')[4];
            channel = this.IRC_UI.FetchActiveChannel().irc_chan;
            return IRC_MessageType.RPL_LIST;
        }

        //ISON reply: which whisper partners are online
        if (tokens.Length >= 3 && tokens[1].TrimEnd().EndsWith(" 303 " + nickName, StringComparison.OrdinalIgnoreCase))
        {
            this.IRC_UI.ReceiveWhisperPresence(tokens[2]);
            return IRC_MessageType.IRC_unhandled;
        }

        //cannot send to a channel because we are muted
        if (tokens.Length >= 3 && tokens[1].Contains(" 404 ") && tokens[1].Contains(" #") && data.Contains("(mute)"))
        {
            PlayerGeneral player = ObjectHelper != null ? ObjectHelper.PlayerGeneral : null;
            if (player != null && player.isLocalPlayer && player.WorldKnowsChatSilence && Mirror.NetworkClient.ready)
                player.CmdChatSilenceLeft();
            return IRC_MessageType.IRC_unhandled;
        }

        if (tokens.Length == 3 && tokens[1].Contains(" 401 "))
        {
            channel = tokens[1].Split(' ')[3];
            return IRC_MessageType.ERR_NOSUCHNICK;
        }

        if (tokens.Length == 3 && tokens[1].Contains(" 451 "))
        {
            readyToChat = false;
            return IRC_MessageType.ERR_NOTREGISTERED;
        }

        if (tokens.Length == 3 && tokens[1].Contains("421") && tokens[2] == "Unknown command") return IRC_MessageType.ERR_UNKNOWNCOMMAND;

        return IRC_MessageType.IRC_unhandled;
    }

    // Registration finished: build the tabs and join the standard channels once per connection.
    private void joinChannel()
    {
        if (!_connected || readyToChat) return;

        this.IRC_UI.DestroyTabsAndTexts();
        IRC_poller.ForgetBadges();
        this.IRC_UI.PrepareNewchannel_UI("Local", "local", IRC_UI.channel_type.local, false, false, false);
        this.IRC_UI.PrepareNewchannel_UI("System", "system", IRC_UI.channel_type.irc, false, false, false);
        this.IRC_UI.PrepareNewchannel_UI("Global", "global", IRC_UI.channel_type.irc, false, true, false);
        this.IRC_UI.PrepareNewchannel_UI("Server", server_chan, IRC_UI.channel_type.irc, false, false, false);
        _serverChatChannel = this.IRC_UI.FetchChannelByIRCchan(server_chan);
        this.IRC_UI.PrepareNewchannel_UI("Trade", "trade", IRC_UI.channel_type.irc, true, false, false);
        (string, string) languageRoom = LanguageChatRoom(Assets.SimpleLocalization.LocalizationManager.Language);
        if (languageRoom.Item1 != null)
            this.IRC_UI.PrepareNewchannel_UI(languageRoom.Item2, languageRoom.Item1, IRC_UI.channel_type.irc, true, false, false);
        this.IRC_UI.RestoreWhisperDraftChannel();

        readyToChat = true;
        _registrationDeadline = 0f;
        _upSinceUtc = DateTime.UtcNow;
        this.IRC_UI.AddMsgToChatText(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.connected", "Chat connected."), "system", this.IRC_UI.FetchChannelByIRCchan("system"));

        writer.WriteLine("JOIN #watch_" + nickName);
        writer.Flush();
        watchdog_chan = "watch_" + nickName;
        writer.WriteLine("JOIN #system");
        writer.Flush();
        writer.WriteLine("JOIN #global");
        writer.Flush();
        writer.WriteLine("JOIN #trade");
        writer.Flush();
        writer.WriteLine("JOIN #" + dataChannel);
        writer.Flush();
    }

    private void UpdateServerChatChannel()
    {
        if (!readyToChat || _serverChatChannel == null || string.IsNullOrEmpty(server_chan)
            || string.Equals(_serverChatChannel.irc_chan, server_chan, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            WriteServerLine("PART #" + _serverChatChannel.irc_chan);
            WriteServerLine("JOIN #" + server_chan);
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            RequestAutomaticReconnect("Game:serverChatSwitch", 0f);
            return;
        }
        _serverChatChannel = this.IRC_UI.ReplaceServerChatChannel(_serverChatChannel, server_chan);
    }

    // The extra chat room for a game language: (channel, tab label), or nulls when there is none.
    public static (string, string) LanguageChatRoom(string language)
    {
        switch (language)
        {
            case "PortugueseBR":
                return ("portuguese", "Português");
            case "Spanish":
                return ("castellano", "Castellano");
            default:
                return (null, null);
        }
    }

    public void joinChannel(string channel)
    {
        if (_connected && writer != null)
        {
            writer.WriteLine("JOIN #" + channel);
            writer.Flush();
        }
    }

    private bool TryBeginConnectAttempt(bool reconnectOwned, out int connectAttemptVersion)
    {
        connectAttemptVersion = 0;
        if (!gameObject.activeInHierarchy || _connected || _connectInProgress)
        {
            LogConnection("skip", "skipped", !gameObject.activeInHierarchy ? "inactive" : _connected ? "already-connected" : "in-progress");
            return false;
        }
        if (_reconnectInProgress && !reconnectOwned)
        {
            LogConnection("skip", "skipped", "reconnect-owned");
            return false;
        }

        _connectInProgress = true;
        _tlsDeadline = 0f;
        _connectAttemptVersion++;
        connectAttemptVersion = _connectAttemptVersion;
        return true;
    }

    private IEnumerator ConnectRoutine(bool reconnectOwned, string reason)
    {
        if (!TryBeginConnectAttempt(reconnectOwned, out int connectAttemptVersion)) yield break;

        LogConnection("attempt", "start", reason);
        TcpClient pendingClient = null;
        SslStream pendingTls = null;
        Action closePending = () =>
        {
            try { pendingClient?.Close(); } catch (Exception) { }
            try { pendingTls?.Dispose(); } catch (Exception) { }
        };
        _closePendingConnection = closePending;
        try
        {
            string validNick = validateNickName(nickName, nickMaxLength);
            if (validNick == "") yield break;
            nickName = validNick;

            yield return ResolveConnectAddressRoutine();
            if (!IsConnectAttemptCurrent(connectAttemptVersion)) yield break;
            if (ip == null) yield break;

            pendingClient = new TcpClient();
            TcpClient dialClient = pendingClient;
            IPAddress dialAddress = ip;
            int dialTimeout = timeOutMS;
            Task<bool> dial = Task.Run(() => tryConnecting(dialClient, dialAddress, dialTimeout));
            while (!dial.IsCompleted && IsConnectAttemptCurrent(connectAttemptVersion)) yield return null;
            bool tcpConnected = dial.IsCompleted && !dial.IsFaulted && dial.Result;
            yield return null;
            if (!IsConnectAttemptCurrent(connectAttemptVersion)) yield break;
            if (!tcpConnected)
            {
                if (ShouldNotifyConnectFailure())
                    inject_all_chats(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.cmd.chat.connect_failed", "Failed to connect chat."));
                yield break;
            }

            Task authentication = BeginAuthentication(pendingClient, out pendingTls);
            if (authentication == null) yield break;
            yield return CompleteAuthentication(authentication, pendingClient, pendingTls, connectAttemptVersion);
            // The connection was adopted: it must not be closed below.
            if (client == pendingClient)
            {
                pendingClient = null;
                pendingTls = null;
            }
        }
        finally
        {
            closePending();
            if (_closePendingConnection == closePending) _closePendingConnection = null;
            if (connectAttemptVersion == _connectAttemptVersion) _connectInProgress = false;
        }
    }

    private IEnumerator ResolveConnectAddressRoutine()
    {
        ip = null;
        if (ircURL != "" && !IPAddress.TryParse(ircURL, out ip))
            yield return resolveDNS(ircURL);

        if (ip == null && (ircIP == "" || !IPAddress.TryParse(ircIP, out ip)))
        {
            UnityEngine.Debug.LogError("[ERROR][IRC_engine][ConnectRoutine] Could not resolve an IP to connect to");
            inject_all_chats(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.cmd.chat.resolve_failed", "IRC chat failed. Could not resolve either DNS or IP."));
        }
    }

    private Task BeginAuthentication(TcpClient pendingClient, out SslStream pendingTls)
    {
        pendingTls = null;
        try
        {
            string host = ircURL;
            bool devRoute = this.ObjectHelper != null && this.ObjectHelper.ConnectTo != default;
            _tlsCertificateRefused = false;
            pendingTls = new SslStream(pendingClient.GetStream(), false, (sender, certificate, chain, errors) =>
            {
                bool accepted = ValidateChatCertificate(host, devRoute, certificate, errors);
                if (!accepted) _tlsCertificateRefused = true;
                return accepted;
            }, null);
            LogConnection("tls-start", "start");
            return pendingTls.AuthenticateAsClientAsync(ircURL);
        }
        catch (Exception e)
        {
            LogConnection("tls-end", "exception", detail: e.Message, warning: true);
            return null;
        }
    }

    private IEnumerator CompleteAuthentication(Task authentication, TcpClient connection, Stream stream, int version)
    {
        // Observe a late failure so it is never reported as unobserved.
        authentication.ContinueWith(task => { _ = task.Exception; },
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        if (!IsConnectAttemptCurrent(version)) yield break;

        _tlsDeadline = Time.realtimeSinceStartup + Mathf.Max(0.001f, timeOutMS / 1000f);
        while (IsConnectAttemptCurrent(version) && Time.realtimeSinceStartup < _tlsDeadline && !authentication.IsCompleted)
            yield return null;
        if (!IsConnectAttemptCurrent(version)) yield break;

        if (Time.realtimeSinceStartup >= _tlsDeadline || authentication.IsCanceled || authentication.IsFaulted)
        {
            LogConnection("tls-end", authentication.IsFaulted ? "exception" : authentication.IsCanceled ? "cancelled" : "timeout",
                detail: authentication.Exception?.GetBaseException().Message ?? "", warning: true);
            string notice = TlsRefusalNotice(_tlsCertificateRefused, ref _tlsNoticeShown);
            if (notice != null)
                inject_all_chats(ArmoryLocalizationHelper.LocalizeWithFallback(notice, "Chat is closed: the chat server did not prove its identity. Your game is safe; chat retries later."));
            yield break;
        }

        try
        {
            StreamReader newReader = new StreamReader(stream);
            StreamWriter newWriter = new StreamWriter(stream);
            client = connection;
            sslStream = stream as SslStream;
            reader = newReader;
            writer = newWriter;

            BeginCapNegotiation();
            writer.WriteLine("PASS " + IRC_password);
            writer.Flush();
            writer.WriteLine("NICK " + nickName);
            writer.Flush();
            writer.WriteLine("USER " + nickName + " 0 * :" + nickName);
            writer.Flush();

            _connected = true;
            readyToChat = false;
            _registrationDeadline = Time.realtimeSinceStartup + REGISTRATION_TIMEOUT;
            StartReaderThread(reader);
            LogConnection("tls-end", "ok");
            _tlsNoticeShown = false;
        }
        catch (Exception e)
        {
            LogConnection("tls-end", "exception", detail: e.Message, warning: true);
            CleanupConnectionResources();
        }
    }

    // A server that never completes registration cannot hold the link forever.
    private void TickRegistrationTimeout()
    {
        if (!_connected || readyToChat || _registrationDeadline <= 0f || Time.realtimeSinceStartup < _registrationDeadline) return;

        _registrationDeadline = 0f;
        LogConnection("registration", "timeout", warning: true);
        ScheduleBackoffReconnect("Game:registrationTimeout");
    }

    private bool IsConnectAttemptCurrent(int connectAttemptVersion)
    {
        return connectAttemptVersion == _connectAttemptVersion;
    }

    private void CancelConnectAttempt()
    {
        _connectAttemptVersion++;
        _connectInProgress = false;
        Action closePending = _closePendingConnection;
        _closePendingConnection = null;
        closePending?.Invoke();
    }

    private void RequestAutomaticReconnect(string disconnectMessage, float delaySeconds = 0f)
    {
        if (GuestAccount.IsSessionLocked(this.ObjectHelper)) return;
        if (delaySeconds <= 0f) ResetRetryIfStable();
        if (!gameObject.activeInHierarchy || _reconnectCoroutine != null || _reconnectInProgress) return;

        if (delaySeconds < SLOW_RETRY_DELAY)
            inject_all_chats(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.cmd.chat.disconnected", "Chat disconnected. Attempting to reconnect..."));
        StopBootstrapCoroutine();
        _backoffWaiting = delaySeconds > 0f;
        _reconnectCoroutine = StartCoroutine(AutoReconnectRoutine(disconnectMessage, delaySeconds));
    }

    private IEnumerator AutoReconnectRoutine(string disconnectMessage, float delaySeconds)
    {
        _reconnectInProgress = true;
        bool connectFailed = false;
        try
        {
            readyToChat = false;
            _watchdogTimer = 0f;
            disconnectIRCInternal(disconnectMessage);
            yield return null;
            if (delaySeconds > 0f) yield return new WaitForSecondsRealtime(delaySeconds);
            _backoffWaiting = false;

            yield return ConnectRoutine(true, "automatic");
            if (_connected) StartBootstrapCoroutine();
            else connectFailed = true;
        }
        finally
        {
            _reconnectInProgress = false;
            _reconnectCoroutine = null;
        }
        if (connectFailed) ScheduleBackoffReconnect("Game:connectFailed");
    }

    private void StartBootstrapCoroutine()
    {
        StopBootstrapCoroutine();
        _bootstrapCoroutine = StartCoroutine(BootstrapRoutine());
    }

    // Waits for registration, then lets the UI run its delayed start.
    private IEnumerator BootstrapRoutine()
    {
        try
        {
            while (gameObject.activeInHierarchy && _connected && !readyToChat)
                yield return new WaitForSeconds(3f);
            if (gameObject.activeInHierarchy && _connected && readyToChat)
                yield return this.IRC_UI.delay_start();
        }
        finally
        {
            _bootstrapCoroutine = null;
        }
    }

    private void StopBootstrapCoroutine()
    {
        if (_bootstrapCoroutine != null)
        {
            StopCoroutine(_bootstrapCoroutine);
            _bootstrapCoroutine = null;
        }
    }

    private void StopReconnectCoroutine()
    {
        if (_reconnectCoroutine != null)
        {
            StopCoroutine(_reconnectCoroutine);
            _reconnectCoroutine = null;
        }
        _reconnectInProgress = false;
        _backoffWaiting = false;
    }

    private void disconnectIRCInternal(string disconnectMessage)
    {
        CancelConnectAttempt();
        _registrationDeadline = 0f;
        _capPending = false;
        _readerLink = null;
        try
        {
            if (writer != null)
            {
                writer.WriteLine(string.IsNullOrEmpty(disconnectMessage) ? "QUIT" : "QUIT :" + disconnectMessage);
                writer.Flush();
            }
        }
        catch (Exception)
        {
        }
        CleanupConnectionResources();
    }

    private void CleanupConnectionResources()
    {
        _registrationDeadline = 0f;
        readyToChat = false;
        _connected = false;
        _readerLink = null;

        TcpClient oldClient = client;
        StreamWriter oldWriter = writer;
        StreamReader oldReader = reader;
        SslStream oldTls = sslStream;
        client = null;
        writer = null;
        reader = null;
        sslStream = null;

        try { oldClient?.Close(); } catch (Exception) { }
        try { oldWriter?.Dispose(); } catch (Exception) { }
        try { oldReader?.Dispose(); } catch (Exception) { }
        try { oldTls?.Dispose(); } catch (Exception) { }
    }
}
