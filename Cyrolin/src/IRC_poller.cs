using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(IRC_engine))]
public class IRC_poller : MonoBehaviour, ITickable
{
    private IRC_engine IRC_engine;
    private IRC_UI IRC_UI;
    private string[] data;
    private bool isRegisteredWithTickManager = false;

    public const string StaffBotNick = "laurumchatbot";
    public const string StaffBotHost = "chatbot.cyrolin.online";

    void Awake()
    {
        IRC_engine = GetComponent<IRC_engine>();
        IRC_UI = GetComponent<IRC_UI>();
    }

    void Start()
    {
        // The flag stops the component from registering twice with TickManager.
        if (!isRegisteredWithTickManager)
        {
            TickManager.Instance.RegisterTickable(this);
            isRegisteredWithTickManager = true;
        }
    }

    void OnDestroy()
    {
        // TickManager may already be destroyed during shutdown, so it is checked before
        // unregistering.
        if (isRegisteredWithTickManager && TickManager.Instance != null)
        {
            TickManager.Instance.UnregisterTickable(this);
            isRegisteredWithTickManager = false;
        }
    }

    public bool submitChat(string msg, string channel, bool playerChat = true)
    {
        // An empty message is refused without starting a reconnect.
        if (msg == "") {return false;}
        try
        {
            if (IRC_engine.sendChat(msg, channel, playerChat)) { return true; }
        }
        catch (Exception) {}

        TryReconnectChat(channel);
        return false;
    }

    const float BadgeMemorySeconds = 300f;
    const int BadgeMemoryLimit = 2048;

    /// <summary>
    /// The memory is static and shared by every instance, and nicks are compared
    /// case-insensitively.
    /// </summary>
    static readonly Dictionary<string, (char vip, bool hero, float when)> KnownBadges = new Dictionary<string, (char vip, bool hero, float when)>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starting at negative infinity means the first ask is never throttled.
    /// </summary>
    static float lastBadgeAskAt = float.NegativeInfinity;

    public bool submitWhisp(string msg, string toPm)
    {
        if (msg == "") {return false;}

        bool sent;
        try
        {
            sent = IRC_engine.sendCommand(WhisperCommand(msg, toPm), true);
        }
        catch (Exception) { sent = false; }

        if (sent)
        {
            // The local copy of the whisper is added only after the send succeeded, so a failed
            // whisper never shows as sent.
            IRC_engine.injectWhisper_text(msg, IRC_engine.nickName, toPm);
            return true;
        }

        // The reconnect notice goes to the recipient's whisper tab when one exists.
        TryReconnectChat(toPm, IRC_UI.FetchChannelByPMuser(toPm));
        return false;
    }

    // A whisper is a PRIVMSG addressed to the recipient's nick.
    internal static string WhisperCommand(string message, string recipient)
    {
        return "PRIVMSG " + SingleLine(recipient) + " :" + SingleLine(message);
    }

    // A line break would end the command and start another one on the server.
    static string SingleLine(string value) => value?.Replace("\r", "").Replace("\n", "");

    // Sending into a dead link reconnects instead of failing silently: the player is told what is happening,
    // and a fresh attempt is made unless a scheduled one is already waiting.
    void TryReconnectChat(string channel, IRC_UI.ChatChannels tab = null)
    {
        // A locked session stays silent.
        if (GuestAccount.IsSessionLocked(IRC_engine != null ? IRC_engine.ObjectHelper : null))
            return;

        // The sender is ignored, and a null room is filed under "system".
        void addOutputLine(string str, string room, string sender) { IRC_UI.AddMsgToChatText(str, room ?? "system", tab); }

        if (IRC_engine.IsReconnectInProgress)
        {
            addOutputLine($"<color=yellow>Chat reconnect already in progress...</color>", channel, "Chat");
            return;
        }

        // The engine still reports a live or pending link, so the notice is shown and no second
        // attempt is started.
        if (IRC_engine.IsConnected || IRC_engine.IsConnecting)
        {
            addOutputLine($"<color=yellow>Chat connection is still initializing...</color>", channel, "Chat");
            return;
        }

        addOutputLine($"<color=yellow>{ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.notconnected", "Not connected to chat. Reconnecting...")}</color>", channel, "Chat");
        // An explicit send is worth an immediate attempt, unless a scheduled one is already waiting.
        if (IRC_engine.IsBackoffWaiting || IRC_engine.TryReconnectFresh())
            return;

        addOutputLine($"<color=yellow>Unable to reconnect chat right now.</color>", channel, "Chat");
    }
    public void submitData(string d)
    {
        IRC_engine.sendData(d);
    }

    public void OnTick(float deltaTime)
    {
        ItemLinkNames.Pump();
        // receive and interpret incoming messages
        if (IRC_engine.getData(out data))
        {
            foreach (string d in data)
            {
                string str = "";
                string channel = "";
                string sender = "";

                IRC_MessageType type = IRC_engine.parseIRCdata(out str, out sender, out channel, d);

                // Reactions skip the mute check below because ReceiveReaction applies its own. A
                // muted sender can still take a reaction away.
                if (type == IRC_MessageType.IRC_reaction)
                    { ReceiveReaction(channel, sender); continue; }

                // Nobody holds this name: the whisper tab hears it once, and the conversation is told of the refusal.
                if (type == IRC_MessageType.ERR_NOSUCHNICK && !string.IsNullOrEmpty(channel))
                {
                    var whisperTab = IRC_UI.FetchChannelByPMuser(channel);
                    if (whisperTab != null)
                        IRC_UI.AddMsgToChatText(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.whisper.offline", "No player named {0} is online."), channel), channel, whisperTab);
                    IRC_UI.ReceiveWhisperRefusal(channel);
                    continue;
                }

                // A muted player is removed here, before anything below can reach them.
                if (!PassesMute(sender, channel, IRC_UI.HidesBlocked))
                    continue;

                // A prefix that has '!' but no '@' (a nick with no host, as in "nick!%whisp%") is
                // local. A full "nick!user@host", a bare server name, or a line with no prefix at
                // all counts as remote and is scrubbed.
                var remote = IsRemotePlayerLine(d, channel);

                // SenderBadges must run before the remote text is scrubbed. It strips a leading
                // "<xS> " or "<xCH> " from str, and once Escape has turned '<' into
                // "<noparse><</noparse>" the prefix no longer matches and would stay visible in
                // the line.
                string str_append = SenderBadges(remote, sender, ref str);
                if (remote)
                    str = IsStaffBotLine(d, sender, IRC_engine.ObjectHelper.variables_puller.RemoteVars) ? StaffBotText(str) : RemotePlayerText(str, type == IRC_MessageType.IRC_echoMessage);
                string team_append = sender_changes(sender);
                string str_block_append = str_append + team_append;

                bool ownWhisper = IsOwnWhisperCopy(d);
                // Our own whisper copy goes only to the whisper tab of its channel. Any other line
                // first tries a joined room. Failing that, a local line falls back to its IRC
                // channel tab, while a remote line gets no tab, so remote speech is never filed
                // into a channel tab.
                IRC_UI.ChatChannels channel_target =
                    (!ownWhisper ? IRC_UI.FetchRoomByIRCchan(channel) : null)
                    ?? (ownWhisper
                        ? IRC_UI.FetchChannelByPMuser(channel)
                        : (remote ? null : IRC_UI.FetchChannelByIRCchan(channel)) // remote speech stays public
                    );

                if (channel_target == null)
                {
                    // With no whisper tab for the recipient, our own copy is dropped.
                    if (ownWhisper) { continue; }
                    // Remote chat and action lines from rooms we have not joined are dropped;
                    // other types continue with a null target.
                    if (remote && type is IRC_MessageType.IRC_chatMessage or IRC_MessageType.IRC_action) { continue; } // speech of rooms we have not joined
                }
                switch (type)
                {
                    case IRC_MessageType.IRC_chatMessage:
                        // rename notices are stored as received, not as localized
                        string plain = channel == "system" && IsRenameLine(str) ? str : null;
                        str = LocalizeChatLine(channel, str);
                        plain = plain ?? str;
                        AddChannelText(str_block_append + "> " + plain, channel, sender, plain, channel_target);
                        PlayIncomingChatSound(d, channel, sender);
                        if (channel_target != null || channel == "system")
                            IRC_UI.send_to_frontChat(str, str_block_append, channel_target, sender);
                        break;
                    case IRC_MessageType.IRC_localChatMessage:
                        string localized = LocalizeChatLine(channel, str);
                        string senderStr = "<color=green>" + str_block_append + "</color>";
                        // The tagged body is the unlocalized text, while the tab shows the
                        // localized line.
                        AddChannelText(senderStr + ": " + localized, channel, sender, str, channel_target);
                        if (channel_target != null || channel == "system")
                            IRC_UI.send_to_frontChat(localized, senderStr, channel_target, senderNick: null);
                        break;
                    case IRC_MessageType.IRC_echoMessage:
                        // LastTags holds the tags of the line parsed most recently, so the msgid
                        // must be read in this iteration, before the next parseIRCdata call
                        // replaces it.
                        IRC_UI.AttachEcho(channel, str, IrcTags.Get(IRC_engine.LastTags, "msgid"));
                        break;
                    case IRC_MessageType.IRC_privmsg or IRC_MessageType.IRC_notice or IRC_MessageType.IRC_privmsg_action:
                        IRC_UI.Whisp_checks(str, str_block_append, type == IRC_MessageType.IRC_privmsg_action, sender);
                        break;
                    case IRC_MessageType.IRC_action:
                        var actionEntry = IRC_UI.AddMsgToChatText("<#00ffff>** " + str_block_append + " " + str + " **</color>", channel ?? "system", channel_target);
                        if (actionEntry != null) actionEntry.Sender = sender;
                        PlayIncomingChatSound(d, channel, sender);
                        if (channel_target != null || channel == "system")
                            IRC_UI.send_to_frontChat("<#00ffff>** " + str + " **</color>", str_block_append, channel_target, sender);
                        break;
                }
            }
        }
    }

    // The copy of a whisper we sent ourselves: its sender prefix is our own whisper identity.
    public static bool IsOwnWhisperCopy(string raw)
    {
        int space = raw == null ? -1 : raw.IndexOf(' ');
        // A null or prefix-less line is never our own whisper copy.
        return space > 0 && raw[0] == ':' && raw.Substring(0, space).EndsWith("!%whisp%", StringComparison.Ordinal);
    }

    // The mute boundary, and only the mute boundary: TTS and the speaker icons still call IsMuted directly.
    public static bool PassesMute(string sender, string channel, Func<string, bool> isMuted)
        => string.IsNullOrEmpty(sender) || channel == "system" || !isMuted(sender);

    // A line is remote unless it is a system line or its prefix carries a nick with no host.
    public static bool IsRemotePlayerLine(string raw, string channel)
    {
        if (channel == "system") return false;
        // A line without a ':' prefix cannot show a host-less nick, so it is treated as remote.
        if (string.IsNullOrEmpty(raw) || raw[0] != ':') return true;
        int space = raw.IndexOf(' ');
        string prefix = space < 0 ? raw : raw.Substring(0, space);
        return prefix.IndexOf('@') >= 0 || prefix.IndexOf('!') < 0;
    }

    // Game links of a remote line: item links and build links are rebuilt from their codes, and only the text
    // between them is escaped, so a pasted `<` becomes visible rather than live.
    static readonly Regex GameLink = new Regex(@"\[<link=""itemref@(?<code>[A-Za-z0-9]{" + 8.ToString() + @"})"">(?:<color=(?<color>#[0-9A-Fa-f]{6}|#[0-9A-Fa-f]{8}|white)>(?<name>[^<>]{1,64})</color>|(?<name>[^<>]{1,64}))</link>\]|<link=""loadout@(?<hash>[A-Za-z0-9]{8})""><color=#4FC3F7>🔗 View Build</color></link>", RegexOptions.CultureInvariant);
    public static string PlayerText(string text)
    {
        // Without a '<' no tag can open, so the text is returned untouched.
        if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text;
        var result = new StringBuilder(text.Length + 32);
        int position = 0;

        foreach (Match match in GameLink.Matches(text))
        {
            // Only text between recognised links is escaped; the links themselves are rebuilt from
            // their captured codes, not copied.
            result.Append(Escape(text.Substring(position, match.Index - position)));
            if (match.Groups["hash"].Success)
                result.Append("<link=\"loadout@")
                      .Append(match.Groups["hash"].Value)
                      .Append("\"><color=#4FC3F7>🔗 View Build</color></link>");
            else
                result.Append("[<link=\"itemref@")
                      .Append(match.Groups["code"].Value)
                      .Append("\">")
                      .Append("Item Link")
                      .Append("</link>]");
            position = match.Index + match.Length;
        }

        result.Append(Escape(text.Substring(position)));
        return result.ToString();
    }
    // Remote speech is scrubbed before it reaches any consumer of the message. Our own echo was already
    // scrubbed before it was sent.
    public static string RemotePlayerText(string text, bool ownEcho) => PlayerText(ownEcho ? text : ChatWordFilter.Apply(text));

    // The staff bot is recognised by its nick and host, and only while it is on the mod or admin team.
    public static bool IsStaffBotLine(string raw, string sender, variables_puller.remoteVars vars)
        => string.Equals(sender, StaffBotNick, StringComparison.OrdinalIgnoreCase)
        && string.Equals(SenderHost(raw), StaffBotHost, StringComparison.OrdinalIgnoreCase)
        && (vars?.mod_team?.members?.Contains(StaffBotNick) == true
        || vars?.admin_team?.members?.Contains(StaffBotNick) == true);

    public static string SenderHost(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        // Message tags are removed first so that the prefix check sees the ':' source.
        string line = IrcTags.Strip(raw, out _);
        if (string.IsNullOrEmpty(line) || line[0] != ':') return null;
        int space = line.IndexOf(' ');
        string prefix = space < 0 ? line : line.Substring(0, space);
        int at = prefix.IndexOf('@');
        // For ":nick!user@host PRIVMSG …" this returns "host"; with no '@' in the prefix it
        // returns null.
        return at < 0 ? null : prefix.Substring(at + 1);
    }

    // The staff bot may use a few formatting tags and links to known sites; everything else is escaped,
    // and a `</link>` with no link open is escaped as well.
    static readonly Regex StaffBotTag = new Regex("<color=(?:[a-z]{3,10}|#[0-9A-Fa-f]{6}|#[0-9A-Fa-f]{8})>|</color>|<b>|</b>|</link>|<link=\"link@https://(?:cyrolin\\.online|wiki\\.cyrolin\\.online|discord\\.gg)(?:/[A-Za-z0-9._~/?=&%#-]*)?\">", RegexOptions.CultureInvariant);
    public static string StaffBotText(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text;
        var result = new StringBuilder(text.Length + 32);
        int position = 0;
        int links = 0;
        foreach (Match match in StaffBotTag.Matches(text))
        {
            result.Append(Escape(text.Substring(position, match.Index - position)));
            // A "</link>" with no open link is shown as text. Otherwise it would close a link the
            // bot never opened.
            if (match.Value == "</link>" && links == 0) result.Append(Escape(match.Value));
            else
            {
                result.Append(match.Value);
                // Counts open links so that a later "</link>" is only kept while one is open.
                if (match.Value == "</link>") links--;
                else if (match.Value.StartsWith("<link=", StringComparison.Ordinal)) links++;
            }
            position = match.Index + match.Length;
        }
        result.Append(Escape(text.Substring(position)));
        return result.ToString();
    }

    /// <summary>
    /// TextMeshPro shows the '&lt;' inside noparse literally. '&gt;' is left alone because no tag
    /// can open without a '&lt;'.
    /// </summary>
    static string Escape(string text) => text.Replace("<", "<noparse><</noparse>");

    public const string PartyPickupItemId = "id:";

    // A raw item code becomes an item link; an id: item is named from the catalog.
    internal static string ServerPartyPickupLine(string item)
    {
        if (string.IsNullOrEmpty(item)) return null;
        // A bare code is wrapped as an item link and then checked by PartyPickupSentence. A code
        // that is not exactly 8 letters or digits therefore gives null.
        if (!item.StartsWith(PartyPickupItemId, StringComparison.Ordinal))
            item = "[<link=\"itemref@" + item + "\">Item Link</link>]";
        return PartyPickupSentence(item);
    }

    // Once the server formats pickup lines itself, they are shown as they arrive.
    internal static string LocalizePartyChatLine(string channel, string partyChannel, string features, string line)
        => FeatureStateReader.IsOn(features, "party_pickup_server_v1")
            ? line
            : LocalizePartyPickupLine(channel, partyChannel, line);

    internal static string LocalizePartyPickupLine(string channel, string partyChannel, string line)
    {
        if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(partyChannel)
            || !string.Equals(channel, partyChannel, StringComparison.OrdinalIgnoreCase)) return line;
        string prefix = "$$ui.loot.party.picked.up|";
        // The "$$" prefix is not handled for non-system channels upstream, so party pickup lines
        // reach this point unchanged. A null sentence keeps the original line.
        return line.StartsWith(prefix, StringComparison.Ordinal) ? PartyPickupSentence(line.Substring(prefix.Length)) ?? line : line;
    }

    // Returns null for an item that is neither a catalog id nor a whole item link, so the caller keeps its line.
    static string PartyPickupSentence(string item)
    {
        if (item.StartsWith(PartyPickupItemId, StringComparison.Ordinal))
        {
            string digits = item.Substring(PartyPickupItemId.Length);
            // The id is limited to 1–9 digits so int.TryParse cannot overflow (999,999,999 fits an
            // int). NumberStyles.None rejects signs and spaces, so "id:-5" or "id: 5" return null.
            if (digits.Length == 0 || digits.Length > 9
                || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out _)) return null;
            // The name falls back from the catalog entry to the localized generic label, and then
            // to "Item Link".
            item = ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + digits,
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.itemlink.generic", "Item Link"));
        }
        else
        {
            var done = GameLink.Match(item);
            // The match must cover the whole string and be an item link. A build link, or a link
            // with text around it, returns null.
            if (!done.Success || done.Index != 0 || done.Length != item.Length || !done.Groups["code"].Success) return null;
        }
        string sentence = ArmoryLocalizationHelper.LocalizeWithFallback("ui.loot.party.picked.up", "Picked up {0}");
        // A template without {0} returns null, so the caller keeps the received line instead of
        // losing the item.
        return sentence == null || !sentence.Contains("{0}") ? null : sentence.Replace("{0}", item);
    }

    // The server sends public facts as a key and its fields, so every client renders them in its own language.
    // Without a template the fields are shown as they are.
    public static string LocalizePublicSystemLine(string line)
    {
        // The line has the form "$$key|field|field…". For example, "$$ui.egg.public|G|M|3" gives
        // key "ui.egg.public" and fields [G, M, 3].
        var parts = line.Substring(2).Split('|');
        string key = parts[0];
        var fields = new List<string>(parts);
        fields.RemoveAt(0);
        // For an unknown key, english stays null and only the catalog can supply a template.
        PublicSystemEnglish.TryGetValue(key, out string english);
        string template = ArmoryLocalizationHelper.LocalizeWithFallback(key, english);
        if (string.IsNullOrEmpty(template))
            return LocalizeItemLinkNames(string.Join(" ", fields));

        int fieldCount = 0;
        // fieldCount is the highest placeholder plus one. For example, a template using {0}…{3}
        // needs 4 fields, even if some numbers are skipped.
        foreach (Match tag in Regex.Matches(template, @"\{(\d+)\}"))
            fieldCount = Math.Max(fieldCount, int.Parse(tag.Groups[1].Value) + 1);
        // Surplus fields are joined back into the first one.
        while (fields.Count > fieldCount && fields.Count > 1)
        {
            fields[0] = fields[0] + "|" + fields[1];
            fields.RemoveAt(1);
        }
        // A line which skipped a middle field would otherwise throw on the missing placeholder.
        while (fields.Count < fieldCount) fields.Add("");
        // A template with stray braces throws FormatException; the fields are then shown joined by
        // spaces.
        try { return LocalizeItemLinkNames(string.Format(template, fields.ToArray())); }
        catch (FormatException) { return LocalizeItemLinkNames(string.Join(" ", fields)); }
    }

    // Legacy item links carry the server's name for the item; it is replaced by the localized name, and kept
    // as the fallback.
    static readonly Regex LegacyItemLink = new Regex("<link=\"item@(?<id>[0-9]+)@(?<attrs>[^\"]*)\">(?<name>[^<>]*)</link>", RegexOptions.CultureInvariant);
    static string LocalizeItemLinkNames(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf("<link=\"item@", StringComparison.Ordinal) < 0)
            return text;

        // The id and attributes are kept as sent. Only the visible name changes, and the server's
        // name is used when the catalog has none.
        return LegacyItemLink.Replace(text, match =>
            "<link=\"item@" + match.Groups["id"].Value + "@" + match.Groups["attrs"].Value + "\">"
            + ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + match.Groups["id"].Value, match.Groups["name"].Value)
            + "</link>");
    }

    void PlayIncomingChatSound(string raw, string channel, string sender)
    {
        // Lines we sent ourselves, system lines and watchdog-channel lines make no sound, nor do
        // lines from a muted sender.
        if (string.IsNullOrEmpty(sender) || string.Equals(sender, IRC_engine.nickName, StringComparison.OrdinalIgnoreCase))
            return;
        if (channel == "system" || channel == IRC_engine.watchdog_chan)
            return;
        if (raw.Contains("!abc123 ") || IRC_UI.IsMuted(sender))
            return;

        GameAudio.PlayNotification("chat_message");
    }

    // Adds the line to its tab and tags the entry with its sender, body and message id.
    void AddChannelText(string str, string channel, string sender, string body, IRC_UI.ChatChannels destination)
    {
        if (str == null) return; // hidden (see AddMsgToChatText)
        var entry = IRC_UI.AddMsgToChatText(str, channel ?? "system", destination);
        // The msgid comes from LastTags of the line just parsed; calling this after another line
        // has been parsed would tag the entry with the wrong id.
        IRC_UI.TagChatEntry(entry, sender, body, IrcTags.Get(IRC_engine.LastTags, "msgid"));
    }

    void ReceiveReaction(string channel, string sender)
    {
        bool muted = IRC_UI.IsMuted(sender);
        var tags = IRC_engine.LastTags;
        string add = IrcTags.Get(tags, "+draft/react");
        string remove = IrcTags.Get(tags, "+draft/unreact");
        string target = IrcTags.Get(tags, "+draft/reply");
        // If both react and unreact tags are present, only the add is applied. A muted sender's
        // add is dropped, but the removal branch still runs for them.
        if (add != null && !muted) IRC_UI.ApplyReaction(channel, target, add, sender, true);
        else if (remove != null) IRC_UI.ApplyReaction(channel, target, remove, sender, false);
    }

    public void addOutputLine(string str, string channel, string sender)
    {
        if (str == null) return;
        // A null channel is filed under "system", and a null line is dropped.
        if (channel == null) channel = "system";
        IRC_UI.AddMsgToChatText(str, channel);
    }

    // Get Self VIP Prefix from server-authoritative PlayerStats (survives loading screens)
    // Plan values: "", "Silver (Beta)", "Gold (Beta)", "Platinum (Beta)", "Silver Lifetime (Beta)", "Gold Lifetime (Beta)", "Platinum Lifetime (Beta)"
    public string get_self_vip_prefix()
    {
        PlayerStats ps = IRC_engine.ObjectHelper.LocalPlayerObject.GetComponent<PlayerStats>();
        char code = VipCode(ps == null ? null : ps.vip_sub_plan_name);
        // For example, a gold plan gives "<xG> ". No plan, or an unknown one, gives an empty
        // string.
        return code == 0 ? string.Empty : $"<x{code}> ";
    }

    static char VipCode(string planName)
    {
        if (string.IsNullOrEmpty(planName)) return '\0';
        // Matched by prefix, so both "Silver (Beta)" and "Silver Lifetime (Beta)" give 'S'.
        if (planName.StartsWith("Silver")) return 'S';
        if (planName.StartsWith("Gold")) return 'G';
        if (planName.StartsWith("Platinum")) return 'P';
        return '\0';
    }

    // The badges a line is shown with. A remote player's badges come from their network object when it is
    // nearby, else from what was remembered of them recently, else they are asked for. The line's own
    // prefix is always stripped.
    public static string SenderBadges(bool remote, string sender, ref string text)
    {
        // The line's own prefix is always stripped, but its claimed badges are kept only for local
        // lines. For remote lines they are overwritten below.
        char vip = parse_vip_and_hero_prefix(ref text, out bool hero);
        if (remote)
        {
            var seen = FindSeenPlayer(sender);
            // Unity's bool conversion also treats a destroyed component as absent.
            if (seen)
            {
                var otherPs = seen.GetComponent<PlayerStats>();
                vip = VipCode(otherPs == null ? null : otherPs.vip_sub_plan_name);
                hero = seen.is_community_hero;
                RememberBadges(sender, vip, hero);
            }
            else if (KnownBadges.TryGetValue(sender ?? string.Empty, out var known)
                     && Time.realtimeSinceStartup - known.when < BadgeMemorySeconds)
            {
                vip = known.vip;
                hero = known.hero;
            }
            else
            {
                // An unknown remote sender shows no badge until an answer is remembered.
                vip = '\0';
                hero = false;
                AskBadges(sender);
            }
        }
        return get_vip_badge_only(vip) + (hero ? "<size=12><sprite=\"nameplate_icons\" index=9></size> " : string.Empty);
    }

    public static void RememberBadges(string nick, char vipCode, bool isHero)
    {
        if (string.IsNullOrEmpty(nick)) return;
        // Past the limit, evict the oldest half rather than shedding one per insert.
        if (KnownBadges.Count > BadgeMemoryLimit)
            foreach (string stale in KnownBadges.OrderBy(known => known.Value.when).Take(KnownBadges.Count / 2).Select(known => known.Key).ToArray())
                KnownBadges.Remove(stale);
        // Only 'S', 'G' and 'P' are stored; any other code is remembered as no VIP badge.
        KnownBadges[nick] = (vipCode == 'S' || vipCode == 'G' || vipCode == 'P' ? vipCode : '\0', isHero, Time.realtimeSinceStartup);
    }

    // Forgets every remembered badge, so nothing is shown again until the server vouches for it.
    public static void ForgetBadges()
    {
        KnownBadges.Clear();
        lastBadgeAskAt = float.NegativeInfinity;
    }

    static void AskBadges(string nick)
    {
        // Only stored names, never our own nick, and only with a local player in the world.
        if (!NicknameRules.IsStoredName(nick)) return;
        float now = Time.realtimeSinceStartup;
        // The throttle is shared by all nicks, 0.6 s apart. A nick skipped inside that window gets
        // no cache entry, so it is asked for on a later line.
        if (now - lastBadgeAskAt < 0.6f || !NetworkClient.ready || NetworkClient.localPlayer == null) return;
        var self = NetworkClient.localPlayer.GetComponent<PlayerAccountInfo>();
        // Asking for our own nick is skipped.
        if (self == null || string.Equals(self.PlayerNickname, nick, StringComparison.OrdinalIgnoreCase)) return;
        var cmd = NetworkClient.localPlayer.GetComponent<PlayerGeneral>();
        if (cmd == null) return;

        lastBadgeAskAt = now;
        // Negative-cache the miss so a burst of lines from a player who genuinely holds no badge does not ask at all.
        KnownBadges[nick] = ('\0', false, now);
        cmd.CmdChatBadges(nick);
    }

    // The spawned player object whose nickname matches, if it is nearby.
    static PlayerAccountInfo FindSeenPlayer(string nick)
    {
        if (string.IsNullOrEmpty(nick)) return null;
        foreach (var id in NetworkClient.spawned.Values)
            if (id != null && id.TryGetComponent<PlayerAccountInfo>(out var account)
                && string.Equals(account.PlayerNickname, nick, StringComparison.OrdinalIgnoreCase))
                return account;
        return null;
    }

    // Get Self Community Hero Prefix
    public string get_self_community_hero_prefix()
    {

        PlayerAccountInfo pa = IRC_engine.ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (pa != null && pa.is_community_hero)
        {
            return "<xCH> ";
        }
        return "";
    }

    static char parse_vip_and_hero_prefix(ref string message, out bool isCommunityHero)
    {
        isCommunityHero = false;
        if (string.IsNullOrEmpty(message)) return '\0';
        char vipCode = '\0';
        // Only the order VIP then hero is recognised. "<xG> <xCH> hi" yields 'G', hero and "hi",
        // while "<xCH> <xG> hi" strips only the hero tag.
        if (message.StartsWith("<xS> "))      { message = message.Substring(5); vipCode = 'S'; }
        else if (message.StartsWith("<xG> ")) { message = message.Substring(5); vipCode = 'G'; }
        else if (message.StartsWith("<xP> ")) { message = message.Substring(5); vipCode = 'P'; }
        if (message.StartsWith("<xCH> "))     { message = message.Substring(6); isCommunityHero = true; }
        return vipCode;
    }

    static string get_vip_badge_only(char vipCode)
    {
        // vip_sub_plan_name prefix indicates VIP tier: <xS>/<xG>/<xP>.
        switch (vipCode)
        {
            case 'G': //gold
                return "<size=12><sprite=\"nameplate_icons\" index=44></size> ";
            case 'P': //platinum
                return "<size=12><sprite=\"nameplate_icons\" index=45></size> ";
            default:
                if (vipCode == 'S') return "<size=12><sprite=\"nameplate_icons\" index=43></size> ";
                return "";
        }
    }

    string sender_changes(string sender)
    {
        if (sender != null)
        {
             string lowercase = sender.ToLower();

            // Teams are checked as admin, mod, then tutor, and the first match sets the icon and
            // name colour. Members are compared in lower case.
            if (IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(lowercase))
            {
                var chat = IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.chat;
                return $"<size=12><sprite=\"{chat.icon_set}\" index={chat.index}></size> <color={chat.text_color}>{sender}</color>";
            }
            else if(IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(lowercase))
            {
                var chat = IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.chat;
                return $"<size=12><sprite=\"{chat.icon_set}\" index={chat.index}></size> <color={chat.text_color}>{sender}</color>";
            }
            else if (IRC_engine.ObjectHelper.variables_puller.RemoteVars.tutor_team.members.Contains(lowercase))
            {
                var chat = IRC_engine.ObjectHelper.variables_puller.RemoteVars.tutor_team.chat;
                return $"<size=12><sprite=\"{chat.icon_set}\" index={chat.index}></size> <color={chat.text_color}>{sender}</color>";
            }
            return sender;
        }
        return sender;
    }
    // The server's own greetings for a new player, as prefix and suffix around the player's name, with the
    // localization key of each.
    static readonly (string prefix, string suffix, string key)[] NewHeroWelcomes =
    {
        ("", " has entered the world of Cyrolin Online!", "ui.chat.welcome.entered"),
        ("A fledgeling has wandered into our world, and his name is ", "", "ui.chat.welcome.fledgeling"),
        ("Everybody welcome ", " to the world of Cyrolin Online!", "ui.chat.welcome.everybody"),
        ("A new hero has emerged! He shall be called ", "", "ui.chat.welcome.hero"),
        ("A new fighter has joined the ranks, call this one ", "", "ui.chat.welcome.fighter"),
        ("A brand new recruit has decided to join us! Welcome ", "", "ui.chat.welcome.recruit"),
    };

    // A rename notice: two single-word names around this phrase.
    const string RenameMiddle = " is now known as ";

    internal static bool IsRenameLine(string line)
    {
        int middle = string.IsNullOrEmpty(line) ? -1 : line.IndexOf(RenameMiddle, StringComparison.Ordinal);
        // "Ab is now known as Cd" passes: the phrase starts at 2, the first space is there, and no
        // space follows the new name. Names with spaces, or an empty new name, are rejected.
        return middle > 0 && middle + RenameMiddle.Length < line.Length && line.IndexOf(' ') == middle && line.IndexOf(' ', middle + RenameMiddle.Length) < 0;
    }

    public static string LocalizeRenameLine(string line)
    {
        if (!IsRenameLine(line)) return line;
        int middle = line.IndexOf(RenameMiddle, StringComparison.Ordinal);
        string template = ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.rename.public", null);
        // Both names need a placeholder; otherwise the received line is kept so neither name is
        // lost.
        if (template == null || !template.Contains("{0}") || !template.Contains("{1}")) return line;
        return template.Replace("{0}", line.Substring(0, middle)).Replace("{1}", line.Substring(middle + RenameMiddle.Length));
    }

    internal static string LocalizeReceivedChatLine(string channel, string line)
    {
        if (channel != "system" || string.IsNullOrEmpty(line)) return line;
        // "$$" lines are checked before rename and welcome texts, so a key line is never read as
        // prose.
        if (line.StartsWith("$$", StringComparison.Ordinal)) return LocalizePublicSystemLine(line);
        if (IsRenameLine(line)) return LocalizeRenameLine(line);
        foreach (var (prefix, suffix, key) in NewHeroWelcomes)
        {
            // Both ends must be present over a non-empty name.
            int nameLength = line.Length - prefix.Length - suffix.Length;
            // A line shorter than prefix plus suffix would make the two overlap; such a line, or
            // one with an empty name, is skipped.
            if (nameLength <= 0 || !line.StartsWith(prefix, StringComparison.Ordinal) || !line.EndsWith(suffix, StringComparison.Ordinal))
                continue;
            string template = ArmoryLocalizationHelper.LocalizeWithFallback(key, null);
            if (template == null || !template.Contains("{0}")) return line; // an incomplete catalog must not drop the name
            string name = line.Substring(prefix.Length, nameLength);
            return template.Replace("{0}", name);
        }
        return line;
    }

    string LocalizeChatLine(string channel, string line)
    {
        GameObject localPlayer = IRC_engine.ObjectHelper != null ? IRC_engine.ObjectHelper.LocalPlayerObject : null;
        PlayerGeneral general = localPlayer != null ? localPlayer.GetComponent<PlayerGeneral>() : null;
        // System localization runs first, and the party pickup rewrite then runs on its result.
        return LocalizePartyChatLine(channel, general?.PartyChatChannel, general?.enabledFeatures, LocalizeReceivedChatLine(channel, line));
    }

    // English texts of the server's $$-subjects, the fallback when the catalog lacks an entry.
    static readonly System.Collections.Generic.Dictionary<string, string> PublicSystemEnglish = new System.Collections.Generic.Dictionary<string, string>
    {
        { "ui.boss.drop.public", "A boss defeated by {0} just dropped a powerful item!" },
        { "ui.egg.public", "Guild {0} placed an egg on {1}, server {2}." },
        { "ui.expbuff.activated.legendary", "💀 LEGENDARY! {0} activated a {1}-minute ({2}x) EXP buff! Total time: {3}" },
        { "ui.expbuff.activated.epic", "🔥 EPIC! {0} activated a {1}-minute ({2}x) EXP buff! Total time: {3}" },
        { "ui.expbuff.activated.major", "👑 MAJOR! {0} activated a {1}-minute ({2}x) EXP buff! Total time: {3}" },
        { "ui.expbuff.activated.solid", "👍 {0} activated a {1}-minute ({2}x) EXP buff! Total time: {3}" },
        { "ui.expbuff.activated.quick", "{0} activated a {1}-minute ({2}x) EXP buff! Time remaining: {3}" },
        { "ui.expbuff.extended.legendary", "💀 LEGENDARY! {0} added {1} minutes to the EXP buff! Total time: {2}" },
        { "ui.expbuff.extended.epic", "🔥 EPIC! {0} added {1} minutes to the EXP buff! Total time: {2}" },
        { "ui.expbuff.extended.major", "👑 MAJOR! {0} added {1} minutes to the EXP buff! Total time: {2}" },
        { "ui.expbuff.extended.solid", "👍 {0} added {1} minutes to the EXP buff! Total time: {2}" },
        { "ui.expbuff.extended.quick", "{0} extended the buff by {1} minutes! Total time: {2}" },
        { "ui.expbuff.expired", "EXP buff expired. Normal rates resumed." },
        { "ui.expbuff.cleared", "EXP buff cleared by admin" },
        { "ui.expbuff.active", "EXP buff ({0}x) is active! Time remaining: {1} | Sponsored by: {2}" },
        { "ui.expbuff.sponsor", "{0}'s buff time is now active! Time remaining: {1}" },
    };
}
