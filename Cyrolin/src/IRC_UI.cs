/*
 * Holds the client's chat state and routes chat in both directions. It keeps the list of channel
 * tabs, each tab's capped history, a merged feed of all channels with unread counters, and a
 * two-line preview strip that fades out. Incoming lines enter through AddMsgToChatText and
 * Whisp_checks. Outgoing drafts are cleaned by removeTags_and_checkItemLinking and then sent by
 * SubmitPreparedDraft or Send_to_chat, which hand them to IRC_poller, to PlayerGeneral network
 * commands or to IRC_commands. Reactions and translations are stored on ChatEntry objects and
 * found by message id, and several Version counters are increased on each change so that readers
 * can tell when state has moved. Mute and saved-channel lists persist in PlayerPrefs; a send
 * budget with recharge and penalty coroutines throttles messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UIElements;
using VfxCore;

public class IRC_UI : MonoBehaviour
{
    /// <summary>
    /// One chat line as stored in a channel history and in MixedChat; Text is the finished display
    /// markup, while Sender, Body and MsgId are filled in later and used to match reactions, echoes
    /// and mutes.
    /// </summary>
    public sealed class ChatEntry
    {
        public ChatChannels Channel;
        public string Text;
        public string Sender;
        public string Body;
        /// <summary>
        /// Stays null until TagChatEntry or AttachEcho gives it a server id; FindEntry and
        /// ToggleReaction only work on entries that have one.
        /// </summary>
        public string MsgId;
        /// <summary>
        /// Set the first time the local player adds the thanks reaction to this line, so
        /// ThankHelper is called at most once per entry from ToggleReaction.
        /// </summary>
        public bool Thanked;
        /// <summary>
        /// Created lazily by SetReaction; maps an allowed emoji to the set of nicks that used it,
        /// and the inner sets compare nicks ignoring case.
        /// </summary>
        public Dictionary<string, HashSet<string>> Reactions;
        /// <summary>
        /// True between AskTranslation and the matching ApplyTranslation; while set, CanTranslate
        /// refuses a second request and TranslationLine shows the waiting text.
        /// </summary>
        public bool Translating;
        /// <summary>
        /// Null means no answer yet; a result of Ok blocks later requests, while any other result
        /// lets the player ask again.
        /// </summary>
        public ChatTranslate.Result? TranslationResult;
        public string Translation;
    }

    /// <summary>
    /// One chat tab; user_chan is the label shown to the player and irc_chan is the room or whisper
    /// nick that every lookup compares, ignoring case.
    /// </summary>
    [Serializable]
    public class ChatChannels
    {
        public string user_chan;
        public string irc_chan;
        /// <summary>
        /// SelectChannel clears this flag on every tab before setting it on one, so
        /// FetchActiveChannel returns the first tab that has it.
        /// </summary>
        public bool active_now;
        public bool can_be_left;
        public channel_type chan_type;
        public Coroutine blink_notification;
        /// <summary>
        /// send_to_frontChat only previews lines from channels with this flag; new tabs get true
        /// and tabless whisper channels get false.
        /// </summary>
        public bool front_chat;
        /// <summary>
        /// An RGBA hex string without a leading '#', because every caller inserts it after
        /// "&lt;color=#".
        /// </summary>
        public string chan_color;
        /// <summary>
        /// Increased on each change to Entries so that a reader can spot a new or cleared history
        /// without comparing lists.
        /// </summary>
        public int EntriesVersion { get; internal set; }
        /// <summary>
        /// Rebuilt on every read by joining the Text of each entry with newlines, so an empty
        /// history gives an empty string.
        /// </summary>
        public string History
        {
            get { return string.Join("\n", Entries.ConvertAll(entry => entry.Text)); }
        }
        /// <summary>
        /// Trimmed from the front by RecordChat and AddChannelNotice once it holds more than
        /// max_messages_per_channel entries.
        /// </summary>
        public readonly List<ChatEntry> Entries = new List<ChatEntry>();

        public ChatChannels(string user_chan, string irc_chan, bool active_now, bool can_be_left, channel_type chan_type, Coroutine blink_notification, bool front_chat, string chan_color)
        {
            this.user_chan = user_chan;
            this.irc_chan = irc_chan;
            this.active_now = active_now;
            this.can_be_left = can_be_left;
            this.chan_type = chan_type;
            this.blink_notification = blink_notification;
            this.front_chat = front_chat;
            this.chan_color = chan_color;
        }
    }

    /// <summary>
    /// A channel catalog entry that XmlSerializer reads and writes, which is why its fields are
    /// public.
    /// </summary>
    [Serializable]
    public class loadChannels
    {
        public string channel;
        public string channelName;

        public loadChannels(string channel, string channelName)
        {
            this.channel = channel;
            this.channelName = channelName;
        }

        /// <summary>
        /// XmlSerializer needs a public constructor without parameters; channelName stays null
        /// here.
        /// </summary>
        public loadChannels()
        {
            channel = string.Empty;
        }
    }

    /// <summary>
    /// Chooses the send path: irc goes through IRC_poller.submitChat, local through
    /// PlayerGeneral.CmdLocalChat, and whisp through IRC_poller.submitWhisp.
    /// </summary>
    public enum channel_type
    {
        irc = 0,
        local = 1,
        whisp = 2,
    }

    /// <summary>
    /// Adding this reaction to another player's tagged line also calls
    /// PlayerAccountInfo.ThankHelper once for that line.
    /// </summary>
    public const string THANKS_REACTION = "🙏";
    /// <summary>
    /// Allow-list used by NormalizeReaction; any emoji outside it is refused for both local toggles
    /// and remote updates.
    /// </summary>
    public static readonly string[] ReactionChoices = { "🙏", "👍", "😂", "❤️", "😮" };
    /// <summary>
    /// Increased whenever a reaction set changes, an echo id is attached, or a translation starts
    /// or finishes, so one counter covers every per-entry state change.
    /// </summary>
    public int ReactionVersion { get; private set; }

    private const float DELAY_START_RETRY_SECONDS = 3f;
    /// <summary>
    /// Used when no account is known, and also as the default when an account-specific list has
    /// never been saved.
    /// </summary>
    public const string LegacyMuteListKey = "mutelist";
    /// <summary>
    /// Prefix for per-account mute lists; MuteListKeyFor appends the account to it.
    /// </summary>
    public const string MuteListPrefix = "mutelist.";
    private const string InvalidBuildLinkKey = "ui.loadoutlink.error.invalid_format";
    private const string InvalidBuildLinkFallback = "Invalid build link.";

    public VisualTreeAsset ChatLayout;
    public bool is_chat_open;
    public Color notification_color;
    public Color notification_normal = new Color(80f, 80f, 80f, 255f);
    /// <summary>
    /// Palette that new tabs cycle through by tab count; when it is empty every tab gets opaque
    /// white.
    /// </summary>
    public List<Color> chan_colors = new List<Color>();
    /// <summary>
    /// Tab order matters: when the active tab closes, destroy_ui_elements selects the last tab in
    /// this list.
    /// </summary>
    public List<ChatChannels> ChatDataList = new List<ChatChannels>();
    public bool input_ready;
    private IRC_engine IRC_engine;
    private IRC_poller IRC_poller;
    private IRC_commands IRC_commands;
    private ObjectHelper ObjectHelper;
    /// <summary>
    /// Handle of the running retry loop; StopDelayStartRetryCoroutine and the loop's finally block
    /// both reset it to null.
    /// </summary>
    private Coroutine _delayStartRetryCoroutine;
    /// <summary>
    /// Room joined by guild tag alone; empty when no such room is held, and LeaveGuildTagRoom uses
    /// it to know what to part.
    /// </summary>
    private string _guildTagRoom = string.Empty;

    /// <summary>
    /// An empty id is stored as null so that AttachEcho still treats the entry as untagged and can
    /// fill it in later.
    /// </summary>
    public void TagChatEntry(ChatEntry entry, string sender, string body, string msgId)
    {
        if (entry == null)
        {
            return;
        }
        entry.Sender = sender;
        entry.Body = body;
        entry.MsgId = string.IsNullOrEmpty(msgId) ? null : msgId;
    }

    /// <summary>
    /// Gives a server id to the local player's own line once the server echoes it back. MixedChat
    /// is searched from oldest to newest for an untagged entry with the same body, channel and
    /// sender, so with two identical untagged lines the older one gets the id first.
    /// </summary>
    public void AttachEcho(string channel, string body, string msgId)
    {
        if (string.IsNullOrEmpty(msgId))
        {
            return;
        }
        foreach (ChatEntry entry in MixedChat)
        {
            if (entry.MsgId != null || entry.Body != body || !SameChannel(entry, channel))
            {
                continue;
            }
            // Only lines sent by the local nick can receive an echo id; a matching body from
            // another player is skipped.
            if (!string.Equals(entry.Sender, IRC_engine.nickName, StringComparison.Ordinal))
            {
                continue;
            }
            entry.MsgId = msgId;
            // The line can now take reactions, so readers watching ReactionVersion must refresh.
            ReactionVersion++;
            return;
        }
    }

    /// <summary>
    /// Applies a reaction reported by the server. It returns false when the emoji is not allowed,
    /// the entry is not in MixedChat, or the nick is empty; otherwise it returns whether the nick
    /// set actually changed.
    /// </summary>
    public bool ApplyReaction(string channel, string msgId, string emoji, string nick, bool add)
    {
        string value = NormalizeReaction(emoji);
        ChatEntry entry = FindEntry(channel, msgId);
        if (value == null || entry == null || string.IsNullOrEmpty(nick))
        {
            return false;
        }
        return SetReaction(entry, value, nick, add);
    }

    /// <summary>
    /// Handles the local player's click on a reaction. The direction comes from the current state,
    /// so a second click removes it, and the local set is only changed after
    /// IRC_engine.SendReaction accepts the request.
    /// </summary>
    public bool ToggleReaction(ChatEntry entry, string emoji)
    {
        string value = NormalizeReaction(emoji);
        if (entry == null || entry.MsgId == null || entry.Channel == null || value == null)
        {
            return false;
        }
        string nick = IRC_engine.nickName;
        bool add = !HasReaction(entry, value, nick);
        if (!IRC_engine.SendReaction(entry.Channel.irc_chan, entry.MsgId, value, add))
        {
            return false;
        }
        SetReaction(entry, value, nick, add);
        // Thanks are sent only on an add, only once per entry, and never for an entry without a
        // sender or for one's own line.
        if (add && value == THANKS_REACTION && !entry.Thanked
            && !string.IsNullOrEmpty(entry.Sender)
            && !string.Equals(entry.Sender, nick, StringComparison.Ordinal))
        {
            entry.Thanked = true;
            ObjectHelper objectHelper = IRC_engine.ObjectHelper;
            // The thanks call needs the local player's account component; when the local player
            // object is missing the thanks is skipped with a warning.
            PlayerAccountInfo account = objectHelper != null && objectHelper.LocalPlayerObject != null
                ? objectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>()
                : null;
            if (account != null)
            {
                account.ThankHelper(entry.Sender);
            }
            else
            {
                Debug.LogWarning("[WARNING][Client][IRC_UI][ToggleReaction] no local PlayerAccountInfo, thank not sent");
            }
        }
        return true;
    }

    /// <summary>
    /// A null nick is looked up as the empty string; the nick sets ignore case, so "Bob" and "bob"
    /// count as the same reactor.
    /// </summary>
    public static bool HasReaction(ChatEntry entry, string emoji, string nick)
    {
        if (entry?.Reactions != null && entry.Reactions.TryGetValue(emoji, out HashSet<string> nicks))
        {
            return nicks.Contains(nick ?? "");
        }
        return false;
    }

    /// <summary>Nicks shown for this reaction — everyone except muted users (you see your own).</summary>
    public List<string> VisibleReactors(ChatEntry entry, string emoji)
    {
        // Unknown emoji or an entry without reactions gives an empty list rather than null.
        List<string> result = new List<string>();
        if (entry?.Reactions == null || !entry.Reactions.TryGetValue(emoji, out HashSet<string> nicks))
        {
            return result;
        }
        string me = IRC_engine != null ? IRC_engine.nickName : null;
        foreach (string reactor in nicks)
        {
            // The local nick is always kept even if it is on the mute list, while other nicks are
            // dropped when muted or blocked through IsMuted(string).
            if (string.Equals(reactor, me, StringComparison.Ordinal) || !IsMuted(reactor))
            {
                result.Add(reactor);
            }
        }
        return result;
    }

    /// <summary>
    /// Counts every nick, muted ones included, so it can be larger than VisibleReactors(entry,
    /// emoji).Count.
    /// </summary>
    public static int ReactionCount(ChatEntry entry, string emoji)
    {
        return entry?.Reactions != null && entry.Reactions.TryGetValue(emoji, out HashSet<string> nicks) ? nicks.Count : 0;
    }

    /// <summary>
    /// Returns null for empty input or any emoji outside ReactionChoices; a bare heart is first
    /// given the variation selector so that both heart forms map to the same key.
    /// </summary>
    public static string NormalizeReaction(string emoji)
    {
        if (string.IsNullOrEmpty(emoji))
        {
            return null;
        }
        if (emoji == "❤")
        {
            emoji = "❤️";
        }
        return Array.IndexOf(ReactionChoices, emoji) < 0 ? null : emoji;
    }

    /// <summary>
    /// Returns true only if the set changed: adding a nick already present, or removing one that is
    /// absent, returns false and leaves ReactionVersion alone.
    /// </summary>
    private bool SetReaction(ChatEntry entry, string emoji, string nick, bool add)
    {
        if (entry.Reactions == null)
        {
            entry.Reactions = new Dictionary<string, HashSet<string>>();
        }
        if (!entry.Reactions.TryGetValue(emoji, out HashSet<string> nicks))
        {
            // Case-insensitive sets make "Alice" and "alice" one reactor, so a remote update with
            // different casing does not double-count.
            entry.Reactions[emoji] = nicks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        bool changed = add ? nicks.Add(nick) : nicks.Remove(nick);
        if (changed)
        {
            ReactionVersion++;
        }
        return changed;
    }

    /// <summary>
    /// Scans MixedChat from newest to oldest; entries already trimmed out of MixedChat can no
    /// longer be found, so reactions to them are ignored.
    /// </summary>
    private ChatEntry FindEntry(string channel, string msgId)
    {
        if (string.IsNullOrEmpty(msgId))
        {
            return null;
        }
        for (int i = MixedChat.Count - 1; i >= 0; i--)
        {
            if (MixedChat[i].MsgId == msgId && SameChannel(MixedChat[i], channel))
            {
                return MixedChat[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Entries without a channel never match; room names are compared ignoring case.
    /// </summary>
    private static bool SameChannel(ChatEntry entry, string channel)
    {
        return entry.Channel != null && string.Equals(entry.Channel.irc_chan, channel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each condition must hold: the entry is idle and not yet translated, the text is non-blank
    /// and at most 400 UTF-8 bytes, the UI language has a code, and the local player is ready with
    /// the feature flag on.
    /// </summary>
    public bool CanTranslate(ChatEntry entry, string text)
    {
        if (entry == null || entry.Translating || entry.TranslationResult == ChatTranslate.Result.Ok)
        {
            return false;
        }
        // The limit counts bytes, not characters: 400 ASCII letters pass, but 201 Cyrillic letters
        // take 402 bytes and fail.
        if (string.IsNullOrWhiteSpace(text) || System.Text.Encoding.UTF8.GetByteCount(text) > 400)
        {
            return false;
        }
        if (ChatTranslate.LanguageCode(Assets.SimpleLocalization.LocalizationManager.Language) == null)
        {
            return false;
        }
        PlayerGeneral player = ObjectHelper != null ? ObjectHelper.PlayerGeneral : null;
        // Requests go out through a network command on PlayerGeneral, so the local player object
        // and a ready client connection are required.
        return player != null
            && player.isLocalPlayer
            && NetworkClient.ready
            && player.FeatureOn("chat_translate_v1");
    }

    public bool AskTranslation(ChatEntry entry, string text)
    {
        if (!CanTranslate(entry, text))
        {
            return false;
        }
        // Request numbers start at 1 and grow by one; ApplyTranslation finds the entry again by
        // this number.
        int request = ++translateNext;
        translateAsked[request] = entry;
        entry.Translating = true;
        // Clearing the old result and text makes TranslationLine show the waiting message instead
        // of a stale answer.
        entry.TranslationResult = null;
        entry.Translation = null;
        ReactionVersion++;
        // The language name, not the code, is passed along with the raw text.
        ObjectHelper.PlayerGeneral.CmdTranslateChat(request, text, Assets.SimpleLocalization.LocalizationManager.Language);
        return true;
    }

    /// <summary>
    /// Unknown or repeated request numbers are ignored because each number is removed on its first
    /// reply.
    /// </summary>
    public void ApplyTranslation(int request, ChatTranslate.Result result, string text)
    {
        if (!translateAsked.TryGetValue(request, out ChatEntry entry))
        {
            return;
        }
        translateAsked.Remove(request);
        entry.Translating = false;
        // An Ok reply with blank text is stored as Unavailable, so the Ok state always comes with
        // a non-empty translation.
        entry.TranslationResult = result == ChatTranslate.Result.Ok && string.IsNullOrWhiteSpace(text)
            ? ChatTranslate.Result.Unavailable
            : result;
        entry.Translation = entry.TranslationResult == ChatTranslate.Result.Ok ? text.Trim() : null;
        ReactionVersion++;
    }

    /// <summary>
    /// Chooses the extra line shown under a message: waiting text while translating, the
    /// translation on Ok, a localized reason on a known failure, and null when there is no result.
    /// </summary>
    public static string TranslationLine(ChatEntry entry)
    {
        if (entry == null)
        {
            return null;
        }
        if (entry.Translating)
        {
            return ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.translate.wait", "Translating...");
        }
        switch (entry.TranslationResult)
        {
            case ChatTranslate.Result.Ok:
                return entry.Translation;
            case ChatTranslate.Result.PlayerLimit:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.translate.limit", "Too many translations. Wait a minute.");
            case ChatTranslate.Result.DayLimit:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.translate.day", "No more translations today.");
            case ChatTranslate.Result.Unavailable:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.translate.off", "Translation is not available now.");
            default:
                return null;
        }
    }

    /// <summary>
    /// Starting at -1 guarantees that the first read of FrontChatText rebuilds the text.
    /// </summary>
    private int front_chat_cached_count = -1;
    private string front_chat_cached_text = string.Empty;
    private int front_chat_cached_mutes = -1;
    /// <summary>
    /// 1 while the strip is fully shown; FadeOutFrontChat lowers it to 0 after the inactive delay.
    /// </summary>
    public float FrontChatOpacity { get; private set; } = 1f;
    [SerializeField][Tooltip("Time in seconds before front chat fades out when inactive")]
    private float front_chat_fade_delay = 5f; // Time in seconds before fading out
    [SerializeField][Tooltip("Duration of the fade out animation in seconds")]
    private float front_chat_fade_duration = 1f; // Duration of the fade animation
    /// <summary>FrontChatText with mute applied at read time, never stored, so unmuting restores the line.</summary>
    public string FrontChatText
    {
        // The cache key covers the line count, both line strings, MuteVersion and the UI language,
        // because the muted placeholder text is localized and mutes can change without the lines
        // changing.
        get
        {
            int count = front_chat_messages.Count;
            string first = count > 0 ? front_chat_messages[0] : null;
            string second = count > 1 ? front_chat_messages[1] : null;
            if (count > 2)
            {
                return JoinFrontChat();
            }
            if (front_chat_cached_count != count || front_chat_cached_first != first || front_chat_cached_second != second
                || front_chat_cached_mutes != MuteVersion
                || front_chat_cached_language != Assets.SimpleLocalization.LocalizationManager.Language)
            {
                front_chat_cached_text = JoinFrontChat();
                front_chat_cached_count = count;
                front_chat_cached_first = first;
                front_chat_cached_second = second;
                front_chat_cached_mutes = MuteVersion;
                front_chat_cached_language = Assets.SimpleLocalization.LocalizationManager.Language;
            }
            return front_chat_cached_text;
        }
    }
    // Bumped on any mute-list change, so FrontChatText's cache notices unmutes.
    public int MuteVersion { get; private set; }

    /// <summary>
    /// Muted lines are replaced by a grey localized placeholder at read time. When the sender list
    /// does not line up with the message list, no line is hidden. Only the mute list is checked
    /// here, not blocked names.
    /// </summary>
    private string JoinFrontChat()
    {
        bool bind = front_chat_senders.Count == front_chat_messages.Count;
        List<string> shown = new List<string>(front_chat_messages.Count);
        for (int i = 0; i < front_chat_messages.Count; i++)
        {
            shown.Add(bind && IsMuted(muted_players, front_chat_senders[i]) ? "<color=#8a8f98>" + MutedLineText + "</color>" : front_chat_messages[i]);
        }
        return string.Join("\n", shown);
    }
    /// <summary>
    /// Looked up on each read so that a language change takes effect at once.
    /// </summary>
    public static string MutedLineText
    {
        get
        {
            return ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.muted.line", "Message hidden (muted player)");
        }
    }
    /// <summary>
    /// Merged feed of all channels, capped at max_messages_per_channel entries in total, which is
    /// the same cap each single channel has.
    /// </summary>
    public readonly List<ChatEntry> MixedChat = new List<ChatEntry>();
    public int MixedChatVersion { get; private set; }
    /// <summary>
    /// Unread count per channel, capped at 999; a channel without a key has none unread.
    /// </summary>
    public readonly Dictionary<ChatChannels, int> UnreadChat = new Dictionary<ChatChannels, int>();

    /// <summary>
    /// Adds a line to both its channel and MixedChat, trims each from the front past the cap, and
    /// raises the channel's unread count. With the default cap of 100, the 101st entry drops index
    /// 0 of that list.
    /// </summary>
    private ChatEntry RecordChat(ChatChannels channel, string text)
    {
        ChatEntry entry = new ChatEntry { Channel = channel, Text = text };
        channel.Entries.Add(entry);
        if (channel.Entries.Count > max_messages_per_channel)
        {
            channel.Entries.RemoveAt(0);
        }
        channel.EntriesVersion++;
        MixedChat.Add(entry);
        if (MixedChat.Count > max_messages_per_channel)
        {
            MixedChat.RemoveAt(0);
        }
        // TryGetValue leaves unread at 0 for a channel with no key yet, so the first line sets the
        // count to 1.
        int unread; UnreadChat.TryGetValue(channel, out unread);
        UnreadChat[channel] = Math.Min(999, unread + 1);
        MixedChatVersion++;
        return entry;
    }

    /// <summary>
    /// Passing null marks every channel read at once.
    /// </summary>
    public void MarkChatRead(ChatChannels channel)
    {
        if (channel == null)
        {
            UnreadChat.Clear();
            return;
        }
        UnreadChat.Remove(channel);
    }
    /// <summary>
    /// Names are trimmed when added and compared ignoring case.
    /// </summary>
    public readonly HashSet<string> BlockedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces the whole set; null or whitespace entries are skipped. Pending invites from the new
    /// set are then removed through the HUD controller.
    /// </summary>
    public void SetBlockedNames(string[] names)
    {
        BlockedNames.Clear();
        if (names != null)
        {
            foreach (string name in names)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    BlockedNames.Add(name.Trim());
                }
            }
        }
        Cyrolin.UI.Hud.HudRuntimeController.RemoveBlockedInvites(ObjectHelper);
    }

    public bool IsBlocked(string nick)
    {
        return !string.IsNullOrWhiteSpace(nick) && BlockedNames.Contains(nick.Trim());
    }

    /// <summary>
    /// True for a nick on the local mute list, or a blocked nick that is not on the admin or mod
    /// team.
    /// </summary>
    public bool IsMuted(string nick)
    {
        return IsMuted(muted_players, nick) || HidesBlocked(nick);
    }

    public bool HidesBlocked(string nick)
    {
        // Staff lists come from remote variables; when they are not loaded yet, staff is null and
        // a blocked nick is hidden without the staff check.
        return IsBlocked(nick, BlockedNames, ObjectHelper != null && ObjectHelper.variables_puller != null ? ObjectHelper.variables_puller.RemoteVars : null);
    }

    /// <summary>
    /// Checks the mute list only, not blocked names; lines in the system channel and lines without
    /// a channel are never hidden.
    /// </summary>
    public bool HidesLine(ChatEntry entry)
    {
        return entry != null && entry.Channel != null && entry.Channel.irc_chan != "system" && IsMuted(muted_players, entry.Sender);
    }

    /// <summary>
    /// Stored nicks are lowercased and trimmed by ParseMutedPlayers, so the lookup does the same
    /// before its ordinal Contains.
    /// </summary>
    public static bool IsMuted(List<string> muted, string nick)
    {
        return muted != null && muted.Count > 0 && !string.IsNullOrWhiteSpace(nick) && muted.Contains(nick.Trim().ToLowerInvariant());
    }

    public static bool IsBlocked(string nick, HashSet<string> blocked, variables_puller.remoteVars staff)
    {
        // Admin and mod team members are never hidden.
        if (string.IsNullOrWhiteSpace(nick) || blocked == null || blocked.Count == 0 || !blocked.Contains(nick.Trim()))
        {
            return false;
        }
        string key = nick.Trim().ToLowerInvariant();
        // Team member lists are compared in lowercase; with no staff data at all the blocked nick
        // is hidden.
        return staff == null || !(staff.admin_team?.members?.Contains(key) == true || staff.mod_team?.members?.Contains(key) == true);
    }
    /// <summary>
    /// Lowercase nicks, saved as one comma-joined string under MuteListKey.
    /// </summary>
    public List<string> muted_players = new List<string>();
    /// <summary>
    /// Remaining sends in the budget; each accepted send takes one and gives it back 10 seconds
    /// later, never going above chat_max_msg.
    /// </summary>
    [SerializeField] int free_chat_msg;
    /// <summary>
    /// Seconds left in the spam penalty; while above zero, regular messages are refused and each
    /// further attempt adds 10 seconds.
    /// </summary>
    [SerializeField] float send_chat_penalty_time;
    [SerializeField] int chat_max_msg = 10;
    [SerializeField][Tooltip("Maximum number of messages to keep in each chat channel before trimming old ones")]
    int max_messages_per_channel = 100;
    /// <summary>
    /// Pending translation requests by number; an entry leaves this map when its reply arrives.
    /// </summary>
    readonly Dictionary<int, ChatEntry> translateAsked = new Dictionary<int, ChatEntry>();
    int translateNext;
    List<string> no_spam_channels = new List<string>() { "global", "trade", "server" };
    Coroutine temp_chat_penalty;
    Coroutine front_chat_fade_coroutine;
    string front_chat_cached_first;
    string front_chat_cached_second;
    string front_chat_cached_language;
    /// <summary>
    /// Parallel to front_chat_messages and used as the mute key for each preview line; null for
    /// server and system lines, which are never hidden.
    /// </summary>
    readonly List<string> front_chat_senders = new List<string>();

    /// <summary>
    /// The IRC components must be on the same GameObject, and ObjectHelper is taken from
    /// IRC_engine, so IRC_engine must exist before Awake. The mute list loaded here is reloaded in
    /// TryCompleteDelayedStart once the account is known.
    /// </summary>
    private void Awake()
    {
        IRC_poller = GetComponent<IRC_poller>();
        IRC_engine = GetComponent<IRC_engine>();
        IRC_commands = GetComponent<IRC_commands>();
        ObjectHelper = IRC_engine.ObjectHelper;
        Load_muted_players();
        free_chat_msg = chat_max_msg;
        send_chat_penalty_time = 0f;
        input_ready = true;
    }

    /// <summary>
    /// The panel is installed before the catalog download starts, so it exists when the channel
    /// list arrives.
    /// </summary>
    private void Start()
    {
        ChatPanelController.Install(this);
        RequestChannels();
    }

    /// <summary>
    /// Restarts the penalty countdown that OnDisable stopped, keeping whatever penalty time was
    /// left.
    /// </summary>
    private void OnEnable()
    {
        if (send_chat_penalty_time > 0 && temp_chat_penalty == null) { temp_chat_penalty = StartCoroutine(chat_spam_penalty()); }
    }

    private void OnDisable()
    {
        // Stops the delayed-start retry so that it does not run while the object is inactive.
        CleanupLifecycleState();
        if (temp_chat_penalty != null) { StopCoroutine(temp_chat_penalty); temp_chat_penalty = null; }
        // The recharges stop with the object, so their messages are returned at once.
        free_chat_msg = chat_max_msg;
    }

    private void OnDestroy()
    {
        CleanupLifecycleState();
    }

    /// <summary>
    /// Writes a one-entry channel list as XML to FileName, replacing any existing file there.
    /// </summary>
    public void SaveBoardsToXML(string FileName)
    {
        List<loadChannels> loadChannels = new List<loadChannels>();
        loadChannels.Add(new loadChannels("portuguese", "Português"));
        using (StreamWriter writer = new StreamWriter(FileName))
        {
            XmlSerializer serializer = new XmlSerializer(loadChannels.GetType());
            serializer.Serialize(writer, loadChannels);
            writer.Flush();
        }
    }

    /// <summary>
    /// Splits on commas, trims, lowercases, and drops empty and duplicate parts. For example "Bob,
    /// alice,,BOB" gives ["bob", "alice"].
    /// </summary>
    public static List<string> ParseMutedPlayers(string saved)
    {
        List<string> result = new List<string>();
        if (string.IsNullOrWhiteSpace(saved))
        {
            return result;
        }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in saved.Split(','))
        {
            string nick = part.Trim().ToLowerInvariant();
            if (nick.Length > 0 && seen.Add(nick))
            {
                result.Add(nick);
            }
        }
        return result;
    }

    /// <summary>
    /// Keeps only names that pass IsChannelValidName, removing duplicates regardless of case and
    /// keeping the first spelling. For example "Trade,trade,ab" gives ["Trade"], since "ab" is too
    /// short.
    /// </summary>
    public static List<string> ParseSavedChannels(string saved)
    {
        List<string> result = new List<string>();
        if (string.IsNullOrWhiteSpace(saved))
        {
            return result;
        }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in saved.Split(','))
        {
            string channel = part.Trim();
            if (IsChannelValidName(channel) && seen.Add(channel))
            {
                result.Add(channel);
            }
        }
        return result;
    }

    /// <summary>
    /// An empty account maps to the legacy key; otherwise the account is appended, so "abc" becomes
    /// "mutelist.abc".
    /// </summary>
    public static string MuteListKeyFor(string account)
    {
        return string.IsNullOrEmpty(account) ? LegacyMuteListKey : MuteListPrefix + account;
    }

    public string MuteListKey
    {
        get { return MuteListKeyFor(ClientPreferences.AccountOf(ObjectHelper)); }
    }

    /// <summary>
    /// Reads the account key and falls back to the legacy list, so an account with no saved list
    /// starts from the legacy one. MuteVersion is raised so cached preview text is rebuilt.
    /// </summary>
    private void Load_muted_players()
    {
        string key = MuteListKey;
        muted_players.Clear();
        muted_players.AddRange(ParseMutedPlayers(PlayerPrefs.GetString(key, PlayerPrefs.GetString(LegacyMuteListKey, ""))));
        MuteVersion++;
    }

    /// <summary>
    /// Writes only the account-specific key; the legacy key is left as it was.
    /// </summary>
    public void SaveMutedPlayers()
    {
        MuteVersion++;
        PlayerPrefs.SetString(MuteListKey, string.Join(",", muted_players));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Makes one attempt at once; on failure a loop retries every DELAY_START_RETRY_SECONDS until
    /// the player data is ready. The method finishes at once, so it works as a coroutine without
    /// blocking.
    /// </summary>
    public IEnumerator delay_start()
    {
        StopDelayStartRetryCoroutine();
        if (!TryCompleteDelayedStart())
        {
            StartDelayStartRetryCoroutine();
        }
        yield break;
    }

    /// <summary>
    /// Returns false, so that the caller retries, until the chat engine is ready and the local
    /// player has account and general components; then it rebuilds guild, party and saved tabs.
    /// </summary>
    private bool TryCompleteDelayedStart()
    {
        if (!isActiveAndEnabled || IRC_engine == null || !IRC_engine.readyToChat)
        {
            return false;
        }
        if (ObjectHelper == null || ObjectHelper.LocalPlayerObject == null)
        {
            return false;
        }
        PlayerAccountInfo account = ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        PlayerGeneral playerGeneral = ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>();
        if (account == null || playerGeneral == null)
        {
            return false;
        }
        Load_muted_players();
        // Joining tabs can move focus (the party tab is created focused), so the tab active before
        // the rebuild is selected again at the end.
        ChatChannels previousActive = FetchActiveChannel();
        PlayerGuild guild = ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>();
        // A server-named guild room takes priority; the tag room is only used when the server does
        // not name guild rooms. Without a guild component, neither path runs.
        if (guild != null && !string.IsNullOrEmpty(guild.GuildChatRoom))
        {
            SetGuildChannel(string.Empty, guild.GuildChatRoom, account.PlayerGuildAcro, false);
        }
        else if (guild != null && !guild.ServerNamesGuildRoom)
        {
            SetGuildChannelFromTag(account.PlayerGuildAcro);
        }
        // An empty party id means no party, and no party tab is created.
        if (playerGeneral._partyID != string.Empty)
        {
            if (playerGeneral.ServerNamesPartyRoom)
            {
                if (!string.IsNullOrEmpty(playerGeneral.PartyChatRoom))
                {
                    SetPartyChannel(string.Empty, playerGeneral.PartyChatRoom, true);
                }
            }
            else
            {
                // Without server-named rooms, the party id itself is the room name and the new tab
                // is focused.
                PrepareNewchannel_UI("Party", playerGeneral._partyID, channel_type.irc, canBeLeft: false, focusNow: true, notify: true);
            }
            // Runs after the party tab exists, so a queued raid notice has a tab to appear in.
            playerGeneral.FlushPartyRaidChatNotice();
        }
        RestoreSavedChannels();
        if (previousActive != null && previousActive != FetchActiveChannel() && ChatDataList.Contains(previousActive))
        {
            SelectChannel(previousActive);
        }
        return true;
    }

    /// <summary>
    /// Only rooms not already open are joined, which avoids duplicate joins after a reconnect.
    /// </summary>
    private void RestoreSavedChannels()
    {
        foreach (string channel in ParseSavedChannels(PlayerPrefs.GetString("chatchans", "")))
        {
            if (FetchChannelByIRCchan(channel) == null)
            {
                IRC_commands.ExecuteCommand("/join " + channel, false);
            }
        }
    }

    /// <summary>
    /// Unity cannot start a coroutine on an inactive behaviour, so nothing starts while disabled;
    /// any previous loop is stopped first so only one runs.
    /// </summary>
    private void StartDelayStartRetryCoroutine()
    {
        if (!isActiveAndEnabled)
        {
            return;
        }
        StopDelayStartRetryCoroutine();
        _delayStartRetryCoroutine = StartCoroutine(DelayStartRetryRoutine());
    }

    private void StopDelayStartRetryCoroutine()
    {
        if (_delayStartRetryCoroutine == null)
        {
            return;
        }
        StopCoroutine(_delayStartRetryCoroutine);
        _delayStartRetryCoroutine = null;
    }

    /// <summary>
    /// The loop ends when an attempt succeeds or the object becomes inactive; the finally block
    /// clears the handle in either case.
    /// </summary>
    private IEnumerator DelayStartRetryRoutine()
    {
        try
        {
            while (isActiveAndEnabled)
            {
                yield return new WaitForSeconds(DELAY_START_RETRY_SECONDS);
                if (TryCompleteDelayedStart())
                {
                    yield break;
                }
            }
        }
        finally
        {
            _delayStartRetryCoroutine = null;
        }
    }

    private void CleanupLifecycleState()
    {
        StopDelayStartRetryCoroutine();
    }

    /// <summary>
    /// The panel is told the active tab before the list is cleared. After ChatDataList is emptied,
    /// ClearFrontChatMessages has no channels left to purge but still clears the preview, MixedChat
    /// and unread counts.
    /// </summary>
    public void DestroyTabsAndTexts()
    {
        ChatPanelController panel = ChatPanelController.Instance;
        if (panel != null && panel.Source == this)
        {
            panel.BeforeChatChannelsReset(FetchActiveChannel());
        }
        ChatDataList.Clear();
        TablessWhispers.Clear();
        ClearFrontChatMessages();
    }

    /// <summary>
    /// Forwards only when the panel's Source is this instance, which keeps another chat owner from
    /// driving the panel.
    /// </summary>
    internal void RestoreWhisperDraftChannel()
    {
        ChatPanelController panel = ChatPanelController.Instance;
        if (panel != null && panel.Source == this)
        {
            panel.RestoreWhisperDraftChannel();
        }
    }

    internal void ReceiveWhisperPresence(string onlineNick)
    {
        ChatPanelController panel = ChatPanelController.Instance;
        if (panel != null && panel.Source == this)
        {
            panel.ReceiveWhisperPresence(onlineNick);
        }
    }

    internal void ReceiveWhisperRefusal(string recipient)
    {
        ChatPanelController panel = ChatPanelController.Instance;
        if (panel != null && panel.Source == this)
        {
            panel.ReceiveWhisperRefusal(recipient);
        }
    }

    /// <summary>
    /// Filled by downloadChannels; when a download fails or cannot be parsed it keeps its previous
    /// contents.
    /// </summary>
    public readonly List<loadChannels> ChannelCatalog = new List<loadChannels>();

    /// <summary>
    /// The application version goes in the query string, so each version asks for its own copy of
    /// the list.
    /// </summary>
    private void RequestChannels() { StartCoroutine(downloadChannels(ObjectHelper._endpoint_base + "/download_chatChannels.xml?v=" + Application.version)); }

    /// <summary>
    /// The catalog is replaced only after a successful response that parses to a list; parse
    /// failures and a null result leave it as it was.
    /// </summary>
    IEnumerator downloadChannels(string url)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            yield return LoginCapture.SendCapturedWebRequest(request, "no", "downloadChannels", "/root/lov2-dev/runs/train-v400372/wruns/release-standalone-windows-v400372-8b7444aa1-6OC5n4KI/source/Project7 cliente/Assets/scripts/IRC_UI.cs");

            if (request.result == UnityWebRequest.Result.Success)
            {
                List<loadChannels> parsed;
                try { parsed = ObjectHelper.LoadBoardsFromXML(request.downloadHandler.text); }
                catch (InvalidOperationException) { yield break; } // host answered with an error page: keep the built-ins
                if (parsed == null) { yield break; }
                ChannelCatalog.Clear();
                ChannelCatalog.AddRange(parsed);
            }
        }
        yield break;
    }
    private readonly List<string> front_chat_messages = new List<string>();

    /// <summary>One channel line: the view logs what it shows here instead of building TMP from text.</summary>
    public ChatEntry AddMsgToChatText(string msg, string channel, ChatChannels existingChannel = null)
    {
        if (channel == IRC_engine.watchdog_chan)
        {
            return null;
        }
        ChatChannels chatChannel = existingChannel ?? FetchChannelByIRCchan(channel);
        if (chatChannel == null)
        {
            return null;
        }
        return RecordChat(chatChannel, DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " <color=#" + chatChannel.chan_color + ">" + msg + "</color>");
    }
    /// <summary>
    /// The notice is dropped unless a tab with the room name "system" is open.
    /// </summary>
    public void AddSystemNotice(string msg)
    {
        AddChannelNotice(msg, "system");
    }
    /// <summary>Local notice on a channel by IRC name, for guidance that must reach the channel it is about.</summary>
    internal bool AddChannelNotice(string msg, string channel)
    {
        // Unlike RecordChat, a notice goes only into the channel's history: MixedChat and unread
        // counts are not touched. It returns false when the channel has no tab.
        ChatChannels chatChannel = FetchChannelByIRCchan(channel);
        if (chatChannel == null)
        {
            return false;
        }
        chatChannel.Entries.Add(new ChatEntry { Channel = chatChannel, Text = DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " <color=#" + chatChannel.chan_color + ">" + msg + "</color>" });
        if (chatChannel.Entries.Count > max_messages_per_channel)
        {
            chatChannel.Entries.RemoveAt(0);
        }
        chatChannel.EntriesVersion++;
        return true;
    }
    /// <summary>
    /// A whisper from a muted sender with no open tab is stored in a tabless channel with no
    /// preview. Otherwise a whisper tab is created if needed, without focus, and the line is added
    /// and previewed. The sanitized nick is stored as Sender so mute checks match it.
    /// </summary>
    public void Whisp_checks(string msg, string sender_unsatinized, bool isAction, string sender_sanitized)
    {
        //CHECK IF CHANNEL ACTIVE OR NOT
        ChatChannels chatChannel = FetchChannelByPMuser(sender_sanitized);
        if (chatChannel == null && IsMuted(muted_players, sender_sanitized))
        {
            // The line still reaches MixedChat through RecordChat; Sender is set so HidesLine can
            // hide it there.
            ChatEntry discarded = AddMsgToChatText(isAction ? "<#00ffff>** " + sender_unsatinized + " " + msg + " **</color>" : sender_unsatinized + ": " + msg, sender_sanitized, TablessWhisper(sender_sanitized));
            if (discarded != null)
            {
                discarded.Sender = sender_sanitized;
            }
            return;
        }
        if (chatChannel == null)
        {
            // Arguments: leavable, not focused, notify on, so an incoming whisper does not pull
            // the player away from the current tab.
            PrepareNewchannel_UI(sender_sanitized, sender_sanitized, channel_type.whisp, true, false, true);
            chatChannel = FetchChannelByPMuser(sender_sanitized);
        }
        {// ADD TEXT TO CHANNEL
            ChatEntry ctext = AddMsgToChatText(isAction ? "<#00ffff>** " + sender_unsatinized + " " + msg + " **</color>" : sender_unsatinized + ": " + msg, sender_sanitized, chatChannel);
            if (ctext != null)
            {
                ctext.Sender = sender_sanitized;
            }
            // The sanitized nick is passed as the mute key, while the unsanitized one is what the
            // preview shows.
            send_to_frontChat(isAction ? "<#00ffff>** " + msg + " **</color>" : msg, sender_unsatinized, chatChannel, sender_sanitized);
        }
    }
    /// <summary>Discarded, but keeps its own color like any other whisper.</summary>
    public readonly List<ChatChannels> TablessWhispers = new List<ChatChannels>();
    /// <summary>
    /// One tabless channel per sender, matched ignoring case. Its color is picked from the palette
    /// by the current tab count, the same way new tabs are colored.
    /// </summary>
    ChatChannels TablessWhisper(string sender)
    {
        ChatChannels existing = TablessWhispers.Find(c => string.Equals(c.irc_chan, sender, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            return existing;
        }
        string placeholderColor = chan_colors.Count == 0 ? "FFFFFFFF" : ColorUtility.ToHtmlStringRGBA(chan_colors[ChatDataList.Count % chan_colors.Count]);
        existing = new ChatChannels(sender, sender, false, true, channel_type.whisp, null, false, placeholderColor);
        TablessWhispers.Add(existing);
        return existing;
    }
    /// <summary>
    /// Commands run through IRC_commands when talking is allowed or the check is overridden. With
    /// freesend and a channel, the text is submitted directly with no talk check and no budget.
    /// Other messages need budget and no penalty. Every non-free send starts free_chat_recharge,
    /// which either uses one unit of budget or adds penalty time when none is left.
    /// </summary>
    public void Send_to_chat(string toSend, bool filter, bool overrideAllowToTalk, string ircchannel = null, bool freesend = false)
    {
        if (toSend != string.Empty)
        {
            //[FILTERS]
            if (filter)//some input messages should be filtered, others shouldn't i.e. auto reply bots
            {
                toSend = removeTags_and_checkItemLinking(toSend);
            }
            // VIP and community-hero prefixes are added to the sent text but not to the speech
            // bubble.
            var vipPreffix = IRC_poller.get_self_vip_prefix();
            var prefix = IRC_poller.get_self_community_hero_prefix();
            string finalToSend = vipPreffix + prefix + toSend;
            ChatChannels activeChannel = FetchActiveChannel();
            if (toSend.StartsWith("/"))//COMMANDS
            {
                if (!overrideAllowToTalk)
                {
                    if (AllowedToTalk(activeChannel.irc_chan))
                    {
                        CommandDetected(toSend);
                    }
                }
                else
                {
                    CommandDetected(toSend);
                }
            }
            else//REGULAR MESSAGE
            {
                if (freesend && ircchannel != null)
                {
                    //SEND ON CHANNEL OR WHISPER/PM
                    IRC_poller.submitChat(finalToSend, ircchannel, false);
                }
                else if (AllowedToTalk(activeChannel.irc_chan))
                {
                    if (freesend || (free_chat_msg > 0 && send_chat_penalty_time <= 0))
                    {
                        switch (activeChannel.chan_type)
                        {
                            case channel_type.irc:
                                if (ircchannel != null)
                                {
                                    IRC_poller.submitChat(finalToSend, ircchannel, true);
                                }
                                else
                                {
                                    IRC_poller.submitChat(finalToSend, activeChannel.irc_chan, true);
                                }
                                // Speech bubbles are only made for global and trade, and they use
                                // the text without prefixes.
                                switch (activeChannel.irc_chan)
                                {
                                    case "global":
                                    case "trade":
                                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdChatBubble(toSend);
                                        break;
                                }
                                break;
                            case channel_type.local:
                                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdLocalChat(finalToSend);
                                break;
                            case channel_type.whisp:
                                IRC_poller.submitWhisp(finalToSend, activeChannel.irc_chan);
                                break;
                        }
                    }
                    if (!freesend)
                    {
                        StartCoroutine(free_chat_recharge(activeChannel.irc_chan));
                    }
                }
            }
        }
    }
    /// <summary>
    /// Wrapper for callers that do not need the whisper recipient.
    /// </summary>
    public bool SubmitMessage(string draft)
    {
        string ignored;
        return SubmitDraft(draft, out ignored);
    }
    internal string PrepareDraft(string draft)
    {
        return removeTags_and_checkItemLinking(draft);
    }
    /// <summary>Recipient a plain /w names: the reply target must not depend on which tab is open.</summary>
    internal string GetExplicitWhisperRecipient(string message)
    {
        return IRC_commands.GetExplicitWhisperRecipient(message);
    }

    /// <summary>
    /// Any exception from the loadout-link check in PrepareDraft is not caught here, so it reaches
    /// the caller.
    /// </summary>
    internal bool SubmitDraft(string draft, out string whisperRecipient)
    {
        return SubmitPreparedDraft(PrepareDraft(draft), out whisperRecipient);
    }
    /// <summary>
    /// Returns false for an empty draft, no active tab, too-long text, a limiter refusal, a
    /// rejected submit or an empty budget, and true once the text has been handed off.
    /// AllowedToTalk refuses only the system tab; there nothing is sent and true is returned.
    /// </summary>
    internal bool SubmitPreparedDraft(string rawMsg, out string whisperRecipient)
    {
        whisperRecipient = null;
        if (string.IsNullOrEmpty(rawMsg))
        {
            return false;
        }
        var vipPreffix = IRC_poller.get_self_vip_prefix();
        var prefix = IRC_poller.get_self_community_hero_prefix();
        string rawToSend = rawMsg;
        string finalToSend = vipPreffix + prefix + rawMsg;
        if (rawToSend != string.Empty)
        {
            ChatChannels activeChannel = FetchActiveChannel();
            if (activeChannel == null)
            {
                return false;
            }
            if (rawToSend.StartsWith("/") && AllowedToTalk(activeChannel.irc_chan))
            {
                // Commands skip the length and budget checks; ExecuteCommand decides the result
                // and any whisper recipient.
                return IRC_commands.ExecuteCommand(rawToSend, true, out whisperRecipient);
            }
            if (AllowedToTalk(activeChannel.irc_chan))
            {
                // Length is measured on the full outgoing text including prefixes; whispers are
                // measured as the complete whisper command that IRC_poller will send.
                if (activeChannel.chan_type == channel_type.irc && !CheckMessageLength(finalToSend)) { return false; }
                if (activeChannel.chan_type == channel_type.whisp && !CheckMessageLength(global::IRC_poller.WhisperCommand(finalToSend, activeChannel.irc_chan))) { return false; }
                // Global and trade have an extra limiter on top of the shared budget, and its
                // refusal text reports the wait.
                if (activeChannel.irc_chan == "global" || activeChannel.irc_chan == "trade")
                {
                    float wait;
                    if (!ChatSendLimiter.TrySend(out wait))
                    {
                        inject_error(ChatSendLimiter.Refusal(wait));
                        return false;
                    }
                }
                // StartCoroutine runs free_chat_recharge up to its first yield at once, so on an
                // empty budget the penalty and its error message are applied before this method
                // returns false.
                if (free_chat_msg > 0 && send_chat_penalty_time <= 0)
                {
                    switch (activeChannel.chan_type)
                    {
                        case channel_type.irc:
                            if (!IRC_poller.submitChat(finalToSend, activeChannel.irc_chan, true))
                            {
                                return false;
                            }
                            switch (activeChannel.irc_chan)
                            {
                                case "global":
                                case "trade":
                                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdChatBubble(rawToSend);
                                    break;
                            }
                            break;
                        case channel_type.local:
                            ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdLocalChat(finalToSend);
                            break;
                        case channel_type.whisp:
                            if (!IRC_poller.submitWhisp(finalToSend, activeChannel.irc_chan))
                            {
                                return false;
                            }
                            whisperRecipient = activeChannel.irc_chan;
                            break;
                    }
                }
                else
                {
                    StartCoroutine(free_chat_recharge(activeChannel.irc_chan));
                    return false;
                }
                // Called only after a successful hand-off, so the budget unit is taken now and
                // returned 10 seconds later.
                StartCoroutine(free_chat_recharge(activeChannel.irc_chan));
            }
        }
        return true;
    }
    /// <summary>
    /// The limit is 400 UTF-8 bytes: 400 ASCII characters pass, while 101 four-byte emoji (404
    /// bytes) fail and add an error line to the active tab.
    /// </summary>
    internal bool CheckMessageLength(string outgoingText)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(outgoingText) <= 400)
        {
            return true;
        }
        inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.message.too_long", "Message too long."));
        return false;
    }
    private bool CommandDetected(string toSend)
    {
        return IRC_commands.ExecuteCommand(toSend, true);
    }
    /// <summary>
    /// Removes the tab but does not leave the room; callers send PART themselves. If the removed
    /// tab was active, the last remaining tab is selected and the panel is asked to fix the draft's
    /// destination.
    /// </summary>
    public void destroy_ui_elements(ChatChannels leaveThischan)
    {
        if (leaveThischan == null || !ChatDataList.Remove(leaveThischan))
        {
            return;
        }
        if (!leaveThischan.active_now)
        {
            return;
        }
        leaveThischan.active_now = false;
        ChatPanelController.Instance?.RequireDraftDestination(this);
        if (ChatDataList.Count > 0)
        {
            SelectChannel(ChatDataList[ChatDataList.Count - 1]);
        }
    }
    /// <summary>
    /// Short form: the room name goes through ChannelTranslator, and the tab is leavable and
    /// focused.
    /// </summary>
    public void PrepareNewchannel_UI(string newChannel, channel_type channeltype, bool notify)
    {
        PrepareNewchannel_UI(newChannel, ChannelTranslator(newChannel), channeltype, canBeLeft: true, focusNow: true, notify: notify);
    }
    /// <summary>
    /// A tab is a duplicate when its room matches exactly and it is of the same kind (whisper or
    /// not), so a room and a whisper with one name can both exist. The color index is the tab count
    /// before adding, so with four colors the fifth tab reuses the first color.
    /// </summary>
    public void PrepareNewchannel_UI(string newChannel, string realIRCchannel, channel_type channeltype, bool canBeLeft, bool focusNow, bool notify)
    {
        bool whisp = channeltype == channel_type.whisp;
        if (ChatDataList.Exists(channel => channel.irc_chan == realIRCchannel && (channel.chan_type == channel_type.whisp) == whisp))
        {
            return;
        }
        string channelColor = chan_colors.Count == 0 ? "FFFFFFFF"
            : ColorUtility.ToHtmlStringRGBA(chan_colors[ChatDataList.Count % chan_colors.Count]);
        ChatChannels chatChannel = new ChatChannels(newChannel, realIRCchannel, false, canBeLeft, channeltype, null, true, channelColor);
        ChatDataList.Add(chatChannel);
        if (focusNow)
        {
            SelectChannel(chatChannel);
        }
        switch (channeltype)
        {
            // Only irc tabs join a room; the "joining" line goes straight into the channel's
            // history and not into MixedChat.
            case channel_type.irc:
                IRC_engine.joinChannel(realIRCchannel);
                chatChannel.Entries.Add(new ChatEntry { Channel = chatChannel, Text = string.Format("{0} {1}...", Assets.SimpleLocalization.LocalizationManager.Localize("ui.chat.joining"), newChannel) });
                chatChannel.EntriesVersion++;
                break;
        }
    }
    /// <summary>
    /// previous must be in ChatDataList, since IndexOf returns -1 otherwise. The replacement keeps
    /// label, flags and color but starts with empty history, and previous's unread count and
    /// MixedChat lines are dropped.
    /// </summary>
    internal ChatChannels ReplaceServerChatChannel(ChatChannels previous, string room)
    {
        ChatChannels replacement = new ChatChannels(previous.user_chan, room, previous.active_now, previous.can_be_left, previous.chan_type, null, previous.front_chat, previous.chan_color);
        ChatDataList[ChatDataList.IndexOf(previous)] = replacement;
        MarkChatRead(previous);
        if (MixedChat.RemoveAll(entry => ReferenceEquals(entry.Channel, previous)) > 0)
        {
            MixedChatVersion++;
        }
        return replacement;
    }

    public void SetPartyChannel(string oldRoom, string newRoom, bool notify)
    {
        // Both the given old room and the room named by the party id are left unless either equals
        // the new room, so a party tab from an id-named room does not linger.
        LeavePartyRoom(oldRoom, newRoom);
        PlayerGeneral playerGeneral = ObjectHelper != null && ObjectHelper.LocalPlayerObject != null
            ? ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
        if (playerGeneral != null)
        {
            LeavePartyRoom(playerGeneral._partyID, newRoom);
        }
        if (string.IsNullOrEmpty(newRoom))
        {
            return;
        }
        // A server tab may already own the room by its stable id; the room then only aliases it.
        ChatChannels existing = FetchChannelByIRCchan(newRoom);
        // Reusing the tab keeps its history; only the label is changed to "Party".
        if (existing != null)
        {
            Relabel(existing, "Party");
            return;
        }
        PrepareNewchannel_UI("Party", newRoom, channel_type.irc, canBeLeft: false, focusNow: false, notify: notify);
    }
    /// <summary>
    /// Nothing happens for an empty room, the room to keep, or a room without a tab; otherwise it
    /// parts and removes the tab.
    /// </summary>
    private void LeavePartyRoom(string room, string keep)
    {
        if (string.IsNullOrEmpty(room) || room == keep)
        {
            return;
        }
        ChatChannels leaving = FetchChannelByIRCchan(room);
        if (leaving == null)
        {
            return;
        }
        IRC_engine.sendCommand("PART #" + room, false);
        destroy_ui_elements(leaving);
    }

    /// <summary>Bumps when a live server tab changes label, so the tab buttons show it without reopening chat.</summary>
    public int ChannelLabelVersion { get; private set; }

    /// <summary>Stable-id tabs are structural, but a rename inside one must still show.</summary>
    void Relabel(ChatChannels channel, string label)
    {
        // An unchanged label does not raise ChannelLabelVersion, so readers only redraw on a real
        // rename.
        if (channel.user_chan == label)
        {
            return;
        }
        channel.user_chan = label;
        ChannelLabelVersion++;
    }

    public void SetGuildChannel(string oldRoom, string newRoom, string guildTag, bool notify)
    {
        // A server-named guild room replaces any room joined by tag, so that one is left first.
        LeaveGuildTagRoom();
        if (!string.IsNullOrEmpty(oldRoom) && oldRoom != newRoom)
        {
            ChatChannels left = FetchChannelByIRCchan(oldRoom);
            if (left != null)
            {
                IRC_engine.sendCommand("PART #" + oldRoom, false);
                destroy_ui_elements(left);
            }
        }
        if (string.IsNullOrEmpty(newRoom))
        {
            return;
        }
        // The guild tag is the tab label; with no tag, the localized guild panel title is used.
        string tabLabel = string.IsNullOrEmpty(guildTag) ? Assets.SimpleLocalization.LocalizationManager.Localize("ui.guild.panel.title") : guildTag;
        // A server tab may already own the room by its stable id; the room then only aliases it.
        ChatChannels existing = FetchChannelByIRCchan(newRoom);
        if (existing != null)
        {
            Relabel(existing, tabLabel); // a rename arrives on the same stable id
            return;
        }
        PrepareNewchannel_UI(tabLabel, newRoom, channel_type.irc, canBeLeft: false, focusNow: false, notify: notify);
    }

    /// <summary>
    /// Keeps this player in their guild's own chat room by the guild tag alone. One live room at a time.
    /// </summary>
    public void SetGuildChannelFromTag(string guildTag)
    {
        // Skips work when the tag is unchanged and either there is no tag or its tab is still
        // open; an unchanged tag whose tab has closed is joined again.
        if (_guildTagRoom == guildTag && (string.IsNullOrEmpty(guildTag) || FetchChannelByIRCchan(guildTag) != null))
        {
            return;
        }
        // A failed join must not leak the client's only reference to the old guild room: leave it whenever the desired identity changes.
        if (!string.IsNullOrEmpty(_guildTagRoom))
        {
            // Passing the new tag as the room to keep means an unchanged tag does not part a room
            // that is about to be rejoined.
            LeaveGuildTagRoom(guildTag);
        }
        if (string.IsNullOrEmpty(guildTag))
        {
            return;
        }
        // Recorded before the join, so a later change can still part this room even if the tab was
        // never created.
        _guildTagRoom = guildTag;
        PrepareNewchannel_UI(guildTag, guildTag, channel_type.irc, canBeLeft: false, focusNow: false, notify: false);
    }

    /// <summary>Leave the guild tag room and close its chat channel, unless it is the room to keep.</summary>
    private void LeaveGuildTagRoom(string keep = "")
    {
        // Nothing is held, or the held room is the one to keep; in both cases the stored name
        // stays as it is.
        if (string.IsNullOrEmpty(_guildTagRoom) || _guildTagRoom == keep)
        {
            return;
        }
        ChatChannels tagChannel = FetchChannelByIRCchan(_guildTagRoom);
        if (tagChannel != null)
        {
            IRC_engine.sendCommand("PART #" + _guildTagRoom, false);
            destroy_ui_elements(tagChannel);
        }
        _guildTagRoom = string.Empty;
    }

    /// <summary>Adds a channel to this player's saved list if it is not already there.</summary>
    internal void RememberChannel(string name)
    {
        // Saved names are compared after ChannelTranslator, so saving "commands" matches an
        // existing "comms". The name is stored as given, and one that fails IsChannelValidName is
        // dropped on the next parse.
        List<string> saved = ParseSavedChannels(PlayerPrefs.GetString("chatchans", ""));
        string room = ChannelTranslator(name);
        if (saved.Exists(entry => string.Equals(ChannelTranslator(entry), room, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        saved.Add(name);
        SaveChannelPrefs(saved);
    }

    /// <summary>Drops a room from this player's saved list, so an explicit leave (the tab's X) stays left: the login restore must not put back what the player closed.</summary>
    internal void ForgetChannel(string room)
    {
        // room should already be the translated name, because each saved entry is translated
        // before the comparison.
        List<string> saved = ParseSavedChannels(PlayerPrefs.GetString("chatchans", ""));
        if (saved.RemoveAll(entry => string.Equals(ChannelTranslator(entry), room, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            SaveChannelPrefs(saved);
        }
    }

    /// <summary>
    /// Saved right away so that the list survives a crash or forced quit.
    /// </summary>
    private static void SaveChannelPrefs(List<string> saved)
    {
        PlayerPrefs.SetString("chatchans", string.Join(",", saved));
        PlayerPrefs.Save();
    }

    /// <summary>Room-name rule: letters only, 5-17 characters.</summary>
    public static bool IsChannelValidName(string channel)
    {
        // Five to seventeen ASCII letters: "trade" passes, while "abcd" (too short) and "room1"
        // (digit) fail.
        return !string.IsNullOrEmpty(channel)
            && channel.Length > 4 && channel.Length <= 17
            && System.Text.RegularExpressions.Regex.IsMatch(channel, @"^[a-zA-Z]+$");
    }

    /// <summary>Instance method; delegates to the static rule.</summary>
    public bool IsChannelValid(string channel)
    {
        return IsChannelValidName(channel);
    }
    public bool AllowedToTalk(string channel)
    {
        // Only the room named exactly "system" is refused; every other channel, whispers included,
        // is allowed.
        if (channel == "system")
        {
            return false;
        }
        return true;
    }
    public string ChannelTranslator(string newChannel)
    {
        // Only "commands" is renamed; every other name is returned unchanged.
        if (newChannel == "commands")
        {
            newChannel = "comms";
        }
        return newChannel;
    }
    public void DisableOtherChatTexts()
    {
        // Clears the flag on every tab, the one about to be selected included; SelectChannel sets
        // it again afterwards.
        for (int i = 0; i < ChatDataList.Count; i++)
        {
            ChatDataList[i].active_now = false;
        }
    }
    /// <summary>Preview message for front window</summary>
    /// <param name="senderNick">The mute key, not part of the display text.</param>
    public void send_to_frontChat(string msg, string sender, ChatChannels chan, string senderNick = null)
    {
        // Tabs with front_chat off produce no preview, and a null channel produces a server line.
        // The strip keeps only the newest two lines, and each new line restarts the fade.
        string eachmessage = "";
        if (chan != null)
        {
            if (chan.front_chat)
            {
                if (chan.chan_type != channel_type.whisp)
                {
                    eachmessage = "<color=#" + chan.chan_color + ">" + sender + " #" + chan.user_chan + ": " + msg + "</color>";
                }
                else
                {
                    eachmessage = "<color=#" + chan.chan_color + ">" + sender + " (private): " + msg + "</color>";
                }
            }
        }
        else
        {
            eachmessage = "<color=#C20014FF> Server #System>" + msg + "</color>";
        }
        if (!string.IsNullOrEmpty(eachmessage))
        {
            front_chat_messages.Add(eachmessage);
            // Sender entries are added and removed in step with the messages, which keeps the two
            // lists aligned for JoinFrontChat.
            front_chat_senders.Add(chan == null || chan.irc_chan == "system" ? null : senderNick);
            if (front_chat_messages.Count > 2)
            {
                front_chat_messages.RemoveAt(0);
                if (front_chat_senders.Count > 0) { front_chat_senders.RemoveAt(0); }
            }
            RestartFrontChatFade();
        }
    }

    /// <summary>
    /// Stopping the previous fade first prevents two coroutines from writing FrontChatOpacity at
    /// the same time.
    /// </summary>
    private void RestartFrontChatFade()
    {
        if (front_chat_fade_coroutine != null)
        {
            StopCoroutine(front_chat_fade_coroutine);
        }
        FrontChatOpacity = 1f;
        front_chat_fade_coroutine = StartCoroutine(FadeOutFrontChat());
    }

    /// <summary>
    /// Clears the preview, MixedChat, unread counts and every tab's history, stops any fade and
    /// shows the strip fully again.
    /// </summary>
    public void ClearFrontChatMessages()
    {
        front_chat_messages.Clear();
        front_chat_senders.Clear();
        MixedChat.Clear();
        UnreadChat.Clear();
        MixedChatVersion++;
        if (front_chat_fade_coroutine != null)
        {
            StopCoroutine(front_chat_fade_coroutine);
            front_chat_fade_coroutine = null;
        }
        // Clearing the strip also purges every channel.
        foreach (ChatChannels channel in ChatDataList)
        {
            channel.Entries.Clear();
            channel.EntriesVersion++;
        }
        FrontChatOpacity = 1f;
    }

    /// <summary>
    /// Waits front_chat_fade_delay, then fades linearly over front_chat_fade_duration. With the
    /// defaults of 5 and 1 seconds, opacity is about 0.5 at 5.5 seconds. A duration of zero skips
    /// the loop and hides the strip at once.
    /// </summary>
    private IEnumerator FadeOutFrontChat()
    {
        yield return new WaitForSeconds(front_chat_fade_delay);

        float elapsedTime = 0f;
        while (elapsedTime < front_chat_fade_duration)
        {
            elapsedTime += Time.deltaTime;
            FrontChatOpacity = Mathf.Lerp(1f, 0f, elapsedTime / front_chat_fade_duration);
            yield return null;
        }

        FrontChatOpacity = 0f;
        front_chat_fade_coroutine = null;
    }

    public void inject_error(string msg)
    {
        // The active tab is passed as existingChannel, so the error appears where the player is
        // typing; with no active tab, a tab named "system" is used if one exists.
        AddMsgToChatText("<color=red>" + msg + "</color>", "system", FetchActiveChannel());
    }
    public void SelectChannel(ChatChannels channel)
    {
        // Channels that are not tabs, such as tabless whispers, cannot be selected.
        if (channel == null || !ChatDataList.Contains(channel))
        {
            return;
        }
        DisableOtherChatTexts();
        channel.active_now = true;
    }
    public ChatChannels FetchChannelByUserInput(string userChannel)
    {
        for (int i = 0; i < ChatDataList.Count; i++)
        {
            if (string.Equals(ChatDataList[i].user_chan, userChannel, StringComparison.OrdinalIgnoreCase))
            {
                return ChatDataList[i];
            }
        }
        return null;
    }
    /// <summary>
    /// Whisper tabs match too, since their room field holds the nick; use FetchRoomByIRCchan to
    /// exclude them.
    /// </summary>
    public ChatChannels FetchChannelByIRCchan(string irc_chan)
    {
        for (int i = 0; i < ChatDataList.Count; i++)
        {
            if (string.Equals(ChatDataList[i].irc_chan, irc_chan, StringComparison.OrdinalIgnoreCase))
            {
                return ChatDataList[i];
            }
        }
        return null;
    }
    /// <summary>Real chat rooms only, never whispers.</summary>
    public ChatChannels FetchRoomByIRCchan(string irc_chan)
    {
        for (int i = 0; i < ChatDataList.Count; i++)
        {
            if (ChatDataList[i].chan_type != channel_type.whisp
                && string.Equals(ChatDataList[i].irc_chan, irc_chan, StringComparison.OrdinalIgnoreCase))
            {
                return ChatDataList[i];
            }
        }
        return null;
    }
    public ChatChannels FetchChannelByPMuser(string sender)
    {
        for (int i = 0; i < ChatDataList.Count; i++)
        {
            if (ChatDataList[i].chan_type == channel_type.whisp && string.Equals(ChatDataList[i].irc_chan, sender, StringComparison.OrdinalIgnoreCase))
            {
                return ChatDataList[i];
            }
        }
        return null;
    }
    /// <summary>
    /// Returns null when no tab is active, which SubmitPreparedDraft checks before sending.
    /// </summary>
    public ChatChannels FetchActiveChannel()
    {
        for (int i = 0; i < ChatDataList.Count; i++)
        {
            if (ChatDataList[i].active_now)
            {
                return ChatDataList[i];
            }
        }
        return null;
    }
    public void openKeyboard()
    {
        ChatPanelController.Instance?.FocusInput();
    }
    /// <summary>A legacy `#item@<number>@` or `#item@<number>#` link, which is no longer accepted.</summary>
    private bool LooksLikeLegacyItemLink(string sendString)
    {
        // Only the first "#item@" is checked. The content runs from just after the prefix to the
        // nearer of the next '@' or '#', and both characters must appear after it. For example
        // "#item@123@" is true, while "#item@abc@" and "#item@@" are false.
        int start = sendString.IndexOf("#item@", StringComparison.Ordinal);
        if (start < 0)
        {
            return false;
        }
        int contentStart = start + "#item@".Length;
        int at = sendString.IndexOf('@', contentStart);
        int hash = sendString.IndexOf('#', contentStart);
        if (at < 0 || hash < 0)
        {
            return false;
        }
        int contentLength = Math.Min(at, hash) - contentStart;
        if (contentLength <= 0)
        {
            return false;
        }
        return int.TryParse(sendString.Substring(contentStart, contentLength), out _);
    }
    private string removeTags_and_checkItemLinking(string sendString)
    {
        // Drop a leading <xP>/<xG>/<xS> decoration, preserving the message.
        string trimmed = sendString.TrimStart();
        if (trimmed.StartsWith("<xP>") || trimmed.StartsWith("<xG>") || trimmed.StartsWith("<xS>"))
        {
            // The first '>' of the untrimmed text ends the decoration, since leading whitespace
            // holds none.
            int decoration = sendString.IndexOf('>');
            if (decoration != -1)
            {
                sendString = sendString.Substring(decoration + 1).TrimStart();
            }
        }
        string[] finalParse;
        //TAGS
        var tagsToRemove = new string[] { "<" };
        // Splitting on "<" and joining the parts removes every '<' but keeps the rest of any tag
        // text, so "a<b>c" becomes "ab>c".
        foreach (var tag in tagsToRemove)
        {
            if (sendString.Contains(tag))
            {
                finalParse = sendString.Split(new[] { tag }, StringSplitOptions.RemoveEmptyEntries);
                sendString = "";
                for (int i = 0; i < finalParse.Length; i++)
                {
                    sendString = sendString + finalParse[i];
                }
            }
        }
        finalParse = sendString.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
        // A legacy link empties the whole message and shows an error instead of sending it.
        if (LooksLikeLegacyItemLink(sendString))
        {
            inject_error(Assets.SimpleLocalization.LocalizationManager.Localize("ui.itemlink.error.legacy_blocked"));
            return string.Empty;
        }
        //Item Links (#itemref@ codes). itemref codes are fixed length, so one code can directly
        //be followed by another codec prefix in the same no-space chat word.
        if (sendString.Contains("#itemref@"))
        {
            // Splitting on spaces with RemoveEmptyEntries also collapses runs of spaces into
            // single spaces in the rebuilt text.
            finalParse = sendString.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            List<string> parsedWords = new List<string>(finalParse.Length);
            for (int i = 0; i < finalParse.Length; i++)
            {
                string word = finalParse[i];
                if (word.Contains("#itemref@"))
                {
                    word = RewriteLinkTokens(word, "#itemref@", ItemLinkMarkup);
                    if (word.Contains("#itemref@"))
                    {
                        // Known itemref prefix, but the code itself is not a valid item code:
                        // drop only this malformed code.
                        inject_error(Assets.SimpleLocalization.LocalizationManager.Localize("ui.itemlink.error.invalid_code"));
                        // Removes only the leftover prefix with its letters and digits and an
                        // optional closing '#', keeping the rest of the word.
                        word = System.Text.RegularExpressions.Regex.Replace(word, "#itemref@[A-Za-z0-9]*#?", string.Empty);
                    }
                }
                if (!string.IsNullOrEmpty(word))
                {
                    parsedWords.Add(word);
                }
            }
            sendString = string.Join(" ", parsedWords);
        }
        // #loadout@<hash> is encoded the same way as #itemref@: a fixed-length
        // code. Rewrite each code word into a clickable link. A malformed code
        // throws, so the whole chat message is dropped (no partial send).
        if (sendString.Contains("#loadout@"))
        {
            finalParse = sendString.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            List<string> parsedWords = new List<string>(finalParse.Length);
            for (int i = 0; i < finalParse.Length; i++)
            {
                string word = finalParse[i];
                if (word.Contains("#loadout@"))
                {
                    word = RewriteLinkTokens(word, "#loadout@", LoadoutMarkup);
                    if (word.Contains("#loadout@"))
                    {
                        inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(InvalidBuildLinkKey, InvalidBuildLinkFallback));
                        // This throw escapes SubmitDraft and Send_to_chat, so a bad build link
                        // stops the whole message from being sent.
                        throw new InvalidOperationException("Invalid loadout linked");
                    }
                }
                if (!string.IsNullOrEmpty(word))
                {
                    parsedWords.Add(word);
                }
            }
            sendString = string.Join(" ", parsedWords);
        }
        return sendString;
    }

    /// <summary>
    /// Replace every 8-character link code (closed by <c>#</c>) that follows the given codec
    /// prefix in a chat word with markup. Text around the codes is kept, so consecutive links
    /// and extra text after a link both survive.
    /// </summary>
    /// <param name="word">One space-delimited word of the outgoing message.</param>
    /// <param name="tokenPrefix">Codec prefix, e.g. <c>#itemref@</c> or <c>#loadout@</c>.</param>
    /// <param name="markupForCode">Builds the markup that replaces one code.</param>
    public static string RewriteLinkTokens(string word, string tokenPrefix, Func<string, string> markupForCode)
    {
        // Matches the prefix, exactly eight ASCII letters or digits, then '#'. For example
        // "#itemref@AB12CD34#x" becomes the markup followed by "x", and two codes back to back are
        // both replaced. A code of any other length keeps its prefix, which callers treat as
        // invalid.
        System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(word, System.Text.RegularExpressions.Regex.Escape(tokenPrefix) + "(" + "[A-Za-z0-9]{" + 8 + "}" + ")#");
        if (matches.Count == 0)
        {
            return word; // callers re-scan the prefix to decide whether to seal
        }
        System.Text.StringBuilder rewritten = new System.Text.StringBuilder(word.Length + 32);
        int consumed = 0;
        for (int i = 0; i < matches.Count; i++)
        {
            System.Text.RegularExpressions.Match match = matches[i];
            rewritten.Append(word, consumed, match.Index - consumed);
            rewritten.Append(markupForCode(match.Groups[1].Value));
            consumed = match.Index + match.Length;
        }
        rewritten.Append(word, consumed, word.Length - consumed);
        return rewritten.ToString();
    }

    /// <summary>
    /// The item's name and rarity color are remembered only when the item is in the inventory's
    /// link cache; the markup is the same either way.
    /// </summary>
    private string ItemLinkMarkup(string code)
    {
        InventoryItem item;
        if (ObjectHelper.Inventory.TryGetCachedLinkItem(code, out item))
        {
            ItemLinkNames.RememberItem(code, item, ObjectHelper.Inventory.getItemRarityColor(item.itemUpgrade, item.itemMods.Count, item.itemID));
        }
        return "[<link=\"itemref@" + code + "\">Item Link</link>]";
    }

    private static string LoadoutMarkup(string hash)
    {
        return "<link=\"loadout@" + hash + "\"><color=#4FC3F7>🔗 View Build</color></link>";
    }
    public IEnumerator free_chat_recharge(string channel)
    {
        // With no budget left or a penalty running, each attempt adds 10 seconds of penalty and
        // starts the countdown if it is idle. For example, two refused attempts during one penalty
        // add 20 seconds in total.
        if (free_chat_msg <= 0 || (send_chat_penalty_time > 0))
        {
            send_chat_penalty_time += 10;
            if (temp_chat_penalty == null) { temp_chat_penalty = StartCoroutine(chat_spam_penalty()); }
            inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.spam.wait", "Too many messages. Wait {0}s before you send another one."), send_chat_penalty_time));
            if (ObjectHelper.LocalPlayerObject != null)
            {
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdTrackClientStat(83, 1);
            }
        }
        else
        {
            // The budget unit is taken before the first yield, so it is gone by the time
            // StartCoroutine returns to the sender.
            free_chat_msg--;
            if (ObjectHelper.LocalPlayerObject != null)
            {
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdTrackClientStat(82, 1);
            }
            if (no_spam_channels.Contains(channel)) { yield return new WaitForSeconds(10f); }
            else { yield return new WaitForSeconds(10f); }
            free_chat_msg++;
            // The cap keeps the budget at chat_max_msg even if OnDisable refilled it while
            // recharges were still waiting.
            if (free_chat_msg > chat_max_msg) { free_chat_msg = chat_max_msg; }
        }
    }
    public IEnumerator chat_spam_penalty()
    {
        // Counts down once per second; penalty time added during the countdown simply lengthens
        // the loop, so a penalty of 20 lasts about 20 seconds.
        while (send_chat_penalty_time > 0)
        {
            yield return new WaitForSeconds(1);
            send_chat_penalty_time--;
        }
        // The handle is cleared before the ready notice, so a later penalty can start a fresh
        // countdown.
        temp_chat_penalty = null;
        inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.spam.ready", "You can use the chat now."));
    }
}
