/*
 * Turns a chat line that starts with a slash into an action: ExecuteCommand splits the line on
 * single spaces and switches on the first token. Each case either changes client state (the mute
 * list, front-chat flags, the frame cap, fog components), calls Cmd methods on the local player's
 * networked components, or sends raw IRC through IRC_engine and IRC_poller. Feedback goes into the
 * chat window through IRC_UI, mostly via inject_error or the active channel. Whispers and /me
 * emotes share a path of length checks, ChatSendLimiter and a whisperRecipient out value that
 * tells the caller which private tab was used. ShowActiveBuffs and ShowElementalResistances print
 * multi-line reports in the active tab, and ParseVipTierArg feeds the daily-login debug commands.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using System.Text.RegularExpressions;
using IEnumerator = System.Collections.IEnumerator;
using System.IO;
using Object = UnityEngine.Object;
using T = System.Text.RegularExpressions.Regex;
using Dictionary = System.Collections.Generic.Dictionary<string, string>;
using UnityEngine.EventSystems;
using System.Linq;



/// <summary>
/// Awake reads IRC_engine at once, so the three public references below must be set on the
/// component before it wakes.
/// </summary>
public class IRC_commands : MonoBehaviour
{
    /// <summary>
    /// Chat window state: the tab list ChatDataList, the muted_players list, the active channel
    /// lookup and inject_error, which most commands use to print feedback.
    /// </summary>
    public IRC_UI IRC_UI;
    /// <summary>
    /// Connection side: raw sendCommand, local echo through injectChat_text and the
    /// injectChat_action methods, the player's nickName and the connect and reconnect flags read by
    /// /reconnect.
    /// </summary>
    public IRC_engine IRC_engine;
    /// <summary>
    /// Used only on the /w path, first to build the outgoing whisper line for the length check and
    /// then to submit it.
    /// </summary>
    public IRC_poller IRC_poller;

    /// <summary>
    /// Copy of IRC_engine.ObjectHelper taken in Awake. Several admin checks read
    /// IRC_engine.ObjectHelper directly instead, and both reach the same object as long as the
    /// engine does not replace its reference after Awake.
    /// </summary>
    private ObjectHelper ObjectHelper;
    private void Awake()
    {
		// Only the reference the engine holds at wake time is copied; a later reassignment on the
		// engine is not seen through this field.
		ObjectHelper = IRC_engine.ObjectHelper;
    }
    /// <summary>Close and forget a channel the player left. PM tabs just
    /// close; game-IRC channels also PART (the main channel is never left).</summary>
    public bool LeaveChannel(IRC_UI.ChatChannels channel)
    {
        // A null channel comes from FetchChannelByUserInput finding no match; returning false lets
        // /leavechan echo the name the player typed.
        if (channel == null || !channel.can_be_left)
            return false; // main channel or file tab – never part these
        // The tab's UI is torn down for every leavable tab type; only the irc branch below also
        // talks to the server.
        IRC_UI.destroy_ui_elements(channel);
        if (channel.chan_type == IRC_UI.channel_type.irc)
        {
            // ForgetChannel is the counterpart of the RememberChannel call in TryJoinChannel and
            // runs before the PART goes out. irc_chan is kept without the leading '#', which is
            // prepended for the IRC command.
            IRC_UI.ForgetChannel(channel.irc_chan);
            IRC_engine.sendCommand("PART #" + channel.irc_chan, false);
        }
        return true;
    }
    /// <summary>
    /// Shorthand for a localized string with an English fallback. Several callers pass the result
    /// to string.Format, so the fallback and the localized text must carry the same {0}
    /// placeholders.
    /// </summary>
    private static string Say(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>Put chat feedback INSIDE the chat window (in its currently
    /// active/default channel) instead of the cross-window screen overlay.
    /// Falls back to the screen overlay only when the player isn't connected
    /// at all.</summary>
    private void ReplyInActiveChannel(string text, string sender)
    {
        // The active channel decides which tab the reply lands in. When it is null the reply text
        // is dropped and only the not-connected notice is shown.
        var channel = IRC_UI.FetchActiveChannel();
        if (channel == null)
        {
            IRC_UI.inject_error(Say("ui.chat.notconnected", "Not connected to chat. Reconnecting..."));
            return;
        }
        // The line is keyed by the tab's irc_chan and labelled with the given sender, such as
        // "Chat" or "Server".
        IRC_engine.injectChat_text(text, sender, channel.irc_chan);
    }

    /// <summary>
    /// Entry point that runs a line with rememberJoinedChannel set, so a /join through here also
    /// records the channel via IRC_UI.RememberChannel. The bool result of ExecuteCommand is
    /// discarded.
    /// </summary>
    public void IRCCommand(String toSend)
    {
        ExecuteCommand(toSend, true);
    }

    /// <summary>
    /// Checks a /join target and opens its tab. The checks run in order: null name, the 12-tab cap,
    /// IsChannelValid, then tab creation and a count check. Returns true only when a new tab was
    /// actually added; otherwise refusal holds a delegate that produces the localized reason when
    /// it is called, so localization happens only if the caller shows it.
    /// </summary>
    internal bool TryJoinChannel(string channel, bool rememberJoinedChannel, out Func<string> refusal)
    {
        // A bare "/join" arrives as null and gets the same invalid-channel message as a malformed
        // name.
        if (channel == null)
        {
            refusal = () => Assets.SimpleLocalization.LocalizationManager.Localize("ui.chat.channel.invalid");
            return false;
        }

        int numberOfChannels_BeforejoiningNew = IRC_UI.ChatDataList.Count;
        // The cap counts every tab in ChatDataList, including whisper and main tabs. With 11 tabs
        // a join may go ahead; with 12 it is refused before the name is even validated.
        if (numberOfChannels_BeforejoiningNew >= 12)
        {
            refusal = () => Assets.SimpleLocalization.LocalizationManager.Localize("ui.chat.limit.error");
            return false;
        }

        if (!IRC_UI.IsChannelValid(channel))
        {
            refusal = () => Assets.SimpleLocalization.LocalizationManager.Localize("ui.chat.channel.invalid");
            return false;
        }

        // Only non-whisper tabs are compared, case-insensitively, against user_chan. A PM tab with
        // the same name as a channel does not block joining, while "/join Trade" with "trade"
        // already open skips creation.
        if (!IRC_UI.ChatDataList.Exists(tab =>
                tab.chan_type != IRC_UI.channel_type.whisp && String.Equals(tab.user_chan, channel, StringComparison.OrdinalIgnoreCase)))
            IRC_UI.PrepareNewchannel_UI(channel, IRC_UI.channel_type.irc, false);

        // Success is measured by the tab count growing. If the tab already existed, or
        // PrepareNewchannel_UI added nothing, the count stays the same and the join is reported as
        // already joined, with the channel name passed into the message.
        if (IRC_UI.ChatDataList.Count == numberOfChannels_BeforejoiningNew)
        {
            refusal = () => Assets.SimpleLocalization.LocalizationManager.Localize("ui.chat.channel.already_joined", channel);
            return false;
        }

        // Remembering happens only after the tab is confirmed new, so refused joins are never
        // stored.
        if (rememberJoinedChannel)
            IRC_UI.RememberChannel(channel);

        // On success refusal is null, so callers may only call it after a false result.
        refusal = null;
        return true;
    }

    /// <summary>
    /// Returns the whisper target from an already split "/w" line, or null when the line cannot be
    /// a whisper. For "/w Ana hello there" the array is ["/w","Ana","hello","there"] and "Ana"
    /// comes back. "/w Ana" (no text), "/w  Ana hi" (the double space makes command[1] empty), "/w
    /// &lt;own nick&gt; hi" in any case, and "/w #chan hi" all give null.
    /// </summary>
    private string ExplicitWhisperRecipient(string[] command)
    {
        if (command.Length < 3 ||
            string.IsNullOrEmpty(command[1]) ||
            string.Equals(command[1], IRC_engine.nickName, StringComparison.OrdinalIgnoreCase) ||
            command[1].Contains("#"))
        {
            return null;
        }

        return command[1];
    }

    /// <summary>
    /// Lets callers learn the recipient without running the command. Only lines that begin exactly
    /// with "/w " (ordinal match, lower-case w, one space) qualify, so "/W Ana hi" returns null
    /// here.
    /// </summary>
    internal string GetExplicitWhisperRecipient(string message)
    {
        if (!message.StartsWith("/w ", StringComparison.Ordinal))
            return null;

        // The split matches the one in ExecuteCommand, so both agree on which token is the
        // recipient.
        return ExplicitWhisperRecipient(message.Split(' '));
    }

    /// <summary>
    /// Overload for callers that do not need the whisper recipient; the result is the same bool.
    /// </summary>
    internal bool ExecuteCommand(String toSend, bool rememberJoinedChannel)
    {
        string whisperRecipient;
        return ExecuteCommand(toSend, rememberJoinedChannel, out whisperRecipient);
    }

    /// <summary>
    /// Runs one chat command line. Returns false when a /w or /me line is too long, when a
    /// rate-limited or failed send targets a whisper, and on IOException or ObjectDisposedException
    /// after a whisper target was set. Every other outcome returns true, including unknown
    /// commands, usage errors and other exceptions. whisperRecipient is non-null only when a /w or
    /// a PM-tab /me reached its sending step.
    /// </summary>
    internal bool ExecuteCommand(String toSend, bool rememberJoinedChannel, out string whisperRecipient)
    {
        // Cleared first so every early return and the catch block see null unless a whisper target
        // was set.
        whisperRecipient = null;
        try
        {
            // Splitting on single spaces keeps empty tokens, so double spaces shift arguments:
            // "/mute  Bob" yields ["/mute","","Bob"] and command[1] is empty, which several cases
            // test for. The switch on command[0] is case-sensitive, so "/Help" falls to default
            // and does nothing.
            var command = toSend.Split(' ');
            var _command = command[0];
            switch (_command)
            {
            // Forwards the whole raw line as the single argument under the name "strikes"; no team
            // check is made before sending.
            case "/strikes":
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("strikes", new[] { toSend });
                break;
            case "/strikeissue":
            case "/strikelist":
            case "/strikerevoke":
                    // Admin team only, not moderators. The command name without its slash, such as
                    // "strikelist", is sent along with the raw line; a non-member gets no message
                    // at all.
                    if (IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd(command[0].Substring(1), new[] { toSend });
                    break;

            case "/join":
                // A missing argument passes null, which TryJoinChannel turns into the
                // invalid-channel refusal. The refusal delegate is only called on failure, where
                // it is non-null.
                if (!TryJoinChannel(command.Length < 2 ? null : command[1], rememberJoinedChannel, out var joinRefusal))
                    IRC_UI.inject_error(joinRefusal());
                break;
            case "/leavechan":
                // /leavechan <channel>. PMs close, game channels part;
                // the main channel never leaves.
                if (command.Length < 2)
                {
                    // An empty string fills the channel-name slot of the cannot-leave message when
                    // no name was given.
                    IRC_UI.inject_error(Assets.SimpleLocalization.LocalizationManager.Localize("ui.chat.channel.cannot_leave", string.Empty));
                    break;
                }

                // The typed name is resolved to a tab by IRC_UI. When nothing matches, the error
                // echoes the raw input; otherwise it shows the tab's user_chan, as for the main
                // channel, which cannot be left.
                var leaveTarget = IRC_UI.FetchChannelByUserInput(command[1]);
                if (!LeaveChannel(leaveTarget))
                    IRC_UI.inject_error(Assets.SimpleLocalization.LocalizationManager.Localize("ui.chat.channel.cannot_leave", leaveTarget != null ? leaveTarget.user_chan : command[1]));
                break;
            case "/w":
                // Shares its rules with GetExplicitWhisperRecipient; a null result leads to the
                // usage text below.
                string recipient = ExplicitWhisperRecipient(command);
                if (recipient != null)
                {
                    // Rejoins everything after the recipient with single spaces, so "/w Ana see
                    // you soon" gives "see you soon". Empty tokens from double spaces come back as
                    // double spaces.
                    var whisperText = string.Join(" ", command, 2, command.Length - 2);
                    // The full outgoing line is built here only to measure it against the length
                    // limit; the actual send is submitWhisp further down.
                    var whisperLine = IRC_poller.WhisperCommand(whisperText, recipient);
                    if (!IRC_UI.CheckMessageLength(whisperLine))
                        return false;

                    float retryAfter;
                    // Runs after the length check, so an over-long message never reaches
                    // ChatSendLimiter. retryAfter is filled in on refusal and goes into the
                    // localized message.
                    if (!ChatSendLimiter.TrySend(out retryAfter))
                    {
                        IRC_UI.inject_error(ChatSendLimiter.Refusal(retryAfter));
                        return false;
                    }

                    // The PM tab is created only after both checks pass, so a refused whisper
                    // opens no tab; an existing tab for the recipient is reused.
                    if (IRC_UI.FetchChannelByPMuser(recipient) == null)
                        IRC_UI.PrepareNewchannel_UI(recipient, recipient, IRC_UI.channel_type.whisp, true, true, false);
                    // A failed submit returns false with whisperRecipient still null.
                    if (!IRC_poller.submitWhisp(whisperText, recipient))
                        return false;
                    // Set last, so it is non-null only once the whisper was handed to IRC_poller.
                    whisperRecipient = recipient;
                }
                else
                {
                    // Shown for every form that ExplicitWhisperRecipient rejects, including
                    // whispering yourself or a '#' name.
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.whisper.usage", "To whisper: /w PLAYER MESSAGE"));
                }
                break;
            case "/me":
                // Emotes go to the tab currently shown; with no active tab the command does
                // nothing and prints nothing.
                var emoteChannel = IRC_UI.FetchActiveChannel();
                if (emoteChannel == null)
                    break;

                // "/me " is four characters, so "/me waves" gives "waves". Both "/me" and "/me "
                // give empty text and the usage line.
                string emoteText = toSend.Length > 4 ? toSend.Substring(4) : string.Empty;
                if (emoteText.Length > 0)
                {
                    // Only irc and whisper tabs build a network command; any other tab type leaves
                    // ircCommand null.
                    bool isIRCChannel = emoteChannel.chan_type == IRC_UI.channel_type.irc;
                    string ircCommand = null;
                    if (isIRCChannel || emoteChannel.chan_type == IRC_UI.channel_type.whisp)
                    {
                        // IRC channels are addressed as '#' plus irc_chan, whisper tabs by the
                        // bare nickname in irc_chan. The text is wrapped in the CTCP ACTION
                        // markers, a 0x01 byte on each end, which is the IRC form of an emote.
                        string actionTarget = isIRCChannel ? "#" + emoteChannel.irc_chan : emoteChannel.irc_chan;
                        ircCommand = "PRIVMSG " + actionTarget + " :\u0001ACTION " + emoteText + "\u0001";
                        // The length check covers the whole PRIVMSG line, target included, so a
                        // long channel name leaves less room for text. An over-long emote returns
                        // false for both tab types.
                        if (!IRC_UI.CheckMessageLength(ircCommand))
                            return false;
                    }

                    float emoteRetryAfter;
                    // Every emote with text, including ones in tabs that send nothing, goes
                    // through the limiter.
                    if (!ChatSendLimiter.TrySend(out emoteRetryAfter))
                    {
                        IRC_UI.inject_error(ChatSendLimiter.Refusal(emoteRetryAfter));
                        // A refused whisper emote returns false to the caller, while a refused
                        // channel emote shows the refusal and still returns true.
                        if (emoteChannel.chan_type == IRC_UI.channel_type.whisp)
                            return false;
                        break;
                    }

                    if (ircCommand == null)
                        break; // offline channel (main/file or friendless) -> keep local-only behavior.

                    // Set before the send so that an IOException or ObjectDisposedException thrown
                    // by sendCommand reaches the catch with a recipient and returns false without
                    // a message.
                    if (!isIRCChannel)
                        whisperRecipient = emoteChannel.irc_chan;

                    // When sendCommand reports failure, a whisper emote returns false and is never
                    // echoed, while a channel emote is still echoed locally.
                    if (!IRC_engine.sendCommand(ircCommand, true))
                    {
                        if (!isIRCChannel)
                            return false;
                    }

                    // The local echo uses our own nickname as the sender and comes after the send.
                    if (isIRCChannel)
                        IRC_engine.injectChat_action(emoteText, IRC_engine.nickName, emoteChannel.irc_chan);
                    else
                        IRC_engine.injectChat_action_whisp(emoteText, IRC_engine.nickName, emoteChannel.irc_chan);
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.me.usage", "To act: /me MESSAGE"));
                }
                break;
            case "/fcmute":
                // Front-chat visibility is a per-tab flag on the active tab. The confirmation
                // names the tab as '#' plus user_chan, also for whisper tabs.
                IRC_UI.FetchActiveChannel().front_chat = false;
                ReplyInActiveChannel(string.Format(Say("ui.chat.cmd.fc.muted", "{0} messages will no longer appear in the front chat - use /fcunmute to unmute"), "#" + IRC_UI.FetchActiveChannel().user_chan), "Chat");
                break;
            case "/fcunmute":
                IRC_UI.FetchActiveChannel().front_chat = true;
                ReplyInActiveChannel(string.Format(Say("ui.chat.cmd.fc.unmuted", "{0} messages will start appearing in the front chat - use /fcmute to hide this channel again"), "#" + IRC_UI.FetchActiveChannel().user_chan), "Chat");
                break;
            case "/minionname":
                // Gated by the minions_v1 feature flag. When PlayerGeneral is missing or the flag
                // is off, the player sees the unknown-command message, as if the command did not
                // exist.
                if (ObjectHelper.PlayerGeneral == null || !ObjectHelper.PlayerGeneral.FeatureOn("minions_v1"))
                {
                    IRC_UI.inject_error(Say("ui.chat.cmd.unknown", "Command unknown - use /help or /ghelp"));
                    break;
                }
                // Exactly three tokens are required, so a name cannot contain spaces: "/minionname
                // 2 Rex" sends (2, "Rex"), while "/minionname 2 Big Rex" shows usage.
                if (command.Length == 3 && int.TryParse(command[1], out int minionData))
                {
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerInventory>().CmdRenameMinion(minionData, command[2]);
                }
                else
                {
                    IRC_UI.inject_error(Say("ui.chat.cmd.minionname.usage", "To name a Minion: /minionname NUMBER NAME"));
                }
                break;
            case "/snow":
                // The return value of TownSnow.Toggle picks the message, true printing the on
                // text. Without an active tab the toggle still happens but nothing is printed.
                bool snowOn = TownSnow.Toggle();
                var snowChannel = IRC_UI.FetchActiveChannel();
                if (snowChannel != null)
                    IRC_engine.injectChat_text(snowOn ? Say("ui.chat.cmd.snow.on", "Snow on: it falls in the towns (Weather and world effects on in Settings).") : Say("ui.chat.cmd.snow.off", "Snow off."), "Chat", snowChannel.irc_chan);
                break;
            case "/online":
                // The notice is printed first; this case itself only sends the
                // CmdOnlinePlayerCount request and prints no count.
                ReplyInActiveChannel(Say("ui.chat.cmd.online.requesting", "Requesting Online members..."), "Server");
                ObjectHelper.PlayerGeneral.CmdOnlinePlayerCount();
                break;
            case "/debugmenu":
            case "/betamenu":
                // Both names open the same panel.
                BetaDebugPanel.Open();
                break;
            case "/difficulty":
                DifficultyPanelController.Open();
                break;
            case "/towns":
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().CmdTownsInfo();
                break;
            case "/plant":
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().CmdPlantTownTotem();
                break;
            case "/mute":
                if (command.Length < 2)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.mute.usage", "To mute: /mute PLAYER"));
                    break;
                }

                // Names are stored lower-case, so mute, unmute and the self check ignore case:
                // "/mute Bob" stores "bob" and "/unmute BOB" removes it.
                string mutedName = command[1].ToLower();

                // Empty when a double space left command[1] blank; that shows usage instead of
                // muting an empty name.
                if (mutedName.Length > 0)
                {
                    if (mutedName == IRC_engine.nickName.ToLower())
                    {
                        IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.mute.self", "You cannot mute yourself."));
                    }
                    else if (!IRC_UI.muted_players.Contains(mutedName))
                    {
                        // SaveMutedPlayers runs right after every add and remove, so no change
                        // waits on a later save.
                        IRC_UI.muted_players.Add(mutedName);
                        IRC_UI.SaveMutedPlayers();
                        // The confirmation echoes the name as typed, while the stored entry is
                        // lower-case.
                        ReplyInActiveChannel(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.mute.done", "{0} is muted. Use /mutelist to see muted players and /unmute PLAYER to unmute."), command[1]), "Chat");
                    }
                    else
                    {
                        IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.mute.already", "{0} is already muted."), command[1]));
                    }
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.mute.usage", "To mute: /mute PLAYER"));
                }

                break;

            case "/mutelist":
                // Prints the stored lower-case names joined with ", "; an empty list prints the
                // label with nothing after it.
                ReplyInActiveChannel(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.mute.list", "Muted players: {0}"), string.Join(", ", IRC_UI.muted_players.ToArray())), "Chat");
                break;
            case "/unmute":
                if (command.Length < 2)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.unmute.usage", "To unmute: /unmute PLAYER"));
                    break;
                }

                string unmutedName = command[1].ToLower();

                if (unmutedName.Length > 0)
                {
                    if (IRC_UI.muted_players.Contains(unmutedName))
                    {
                        IRC_UI.muted_players.Remove(unmutedName);
                        IRC_UI.SaveMutedPlayers();
                        // This confirmation passes an empty sender label, unlike the mute reply,
                        // and shows the lower-cased name.
                        ReplyInActiveChannel(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.unmute.done", "{0} is unmuted."), unmutedName), "");
                    }
                    else
                    {
                        IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.unmute.notmuted", "{0} is not muted."), unmutedName));
                    }
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.unmute.usage", "To unmute: /unmute PLAYER"));
                }

                break;

            case "/unmuteall":
                // The names are captured before Clear so the confirmation can list them. This join
                // uses "," with no space, unlike /mutelist.
                string allUnmutedNames = String.Join(",", IRC_UI.muted_players.ToArray());
                IRC_UI.muted_players.Clear();
                IRC_UI.SaveMutedPlayers();
                ReplyInActiveChannel(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.unmute.all", "Unmuted players: {0}"), allUnmutedNames), "Chat");
                break;
            case "/unstuck":
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerMPSync>().CmdUnstuck();
                break;
            case "/add":
                if (command.Length < 2)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.add.usage", "To add a friend: /add PLAYER"));
                    break;
                }

                // A blank name from a double space makes /add do nothing at all, with no message.
                if (command[1].Length > 0)
                {
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerFriendsController>().CmdaddFriend(command[1]);
                    ReplyInActiveChannel(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.add.sent", "Adding {0} to your friend list..."), command[1]), "Chat");

                }
                break;
            case "/trade":
                if (command.Length < 2)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.trade.usage", "To trade: /trade PLAYER"));
                    break;
                }

                // Same blank-name rule as /add: nothing is sent and nothing is shown.
                if (command[1].Length > 0)
                {
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerInventory>().CmdSendTradeRequest_name(command[1]);
                    ReplyInActiveChannel(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.trade.sent", "Trade request sent to {0}."), command[1]), "Chat");
                }

                break;
            case "/duel":
                if (command.Length < 2)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.duel.usage", "To duel: /duel PLAYER"));
                    break;
                }
                // The duel_v1 feature check goes through the local player's PlayerGeneral; when it
                // is off no request is sent.
                var dgen = ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>();
                if (!dgen.FeatureOn("duel_v1"))
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.duel.unavailable", "This server has no duels yet."));
                    break;
                }
                // No confirmation is printed on this path, and a blank name sends nothing.
                if (command[1].Length > 0)
                {
                    dgen.CmdDuelRequest(command[1]);
                }
                break;
            case "/lockall":
                // This case checks the helper and its Inventory up front and prints its own
                // unavailable message instead of ending in the catch block.
                if (ObjectHelper == null || ObjectHelper.Inventory == null)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.lockall.unavailable", "Inventory is not available right now."));
                    break;
                }

                // Locking runs first and returns how many items it locked; the message is chosen
                // afterwards. An empty inventory reports "empty" even though lockedCount is also
                // 0, and only a non-empty inventory with nothing newly locked reports "already
                // locked". A null InventoryList counts as empty.
                int lockedCount = ObjectHelper.Inventory.LockAllInventoryItems();
                if ((ObjectHelper.Inventory.InventoryList?.Count ?? 0) == 0)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.lockall.empty", "Your inventory is empty."));
                }
                else if (lockedCount == 0)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.lockall.already", "All inventory items are already locked."));
                }
                else
                {
                    // With at least one item locked, a notification is raised when a handler
                    // exists, and the chat line gives the count, e.g. "Locked 5 inventory items."
                    if (ObjectHelper.NotificationHandler != null)
                        ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => Assets.SimpleLocalization.LocalizationManager.Localize("ui.notice.lockall"));
                    ReplyInActiveChannel(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.lockall.done", "Locked {0} inventory items."), lockedCount), "Chat");
                }
                break;
            case "/reconnect":
                // States are checked in a fixed order, so a reconnect in progress wins over
                // connected or connecting. TryReconnectFresh is only tried when none of the three
                // holds, and its bool picks the starting or unavailable message.
                if (IRC_engine.IsReconnectInProgress)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.reconnect.inprogress", "Chat reconnect is already in progress."));
                }
                else if (IRC_engine.IsConnected)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.reconnect.connected", "Chat is already connected."));
                }
                else if (IRC_engine.IsConnecting)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.reconnect.connecting", "Chat is already connecting."));
                }
                else if (IRC_engine.TryReconnectFresh())
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.reconnect.starting", "Reconnecting chat..."));
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.reconnect.unavailable", "Chat reconnect is unavailable right now."));
                }
                break;
            case "/count":
                // /count and /qabandon only print a notice and do nothing else.
                IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.count.removed", "This is no longer available."));
                break;
            case "/qabandon":
                IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.qabandon.deprecated", "Deprecated. Please use the UI."));
                break;
            case "/gleave":
                // A PlayerGuildRole of 7 with other members present blocks leaving and prints the
                // /abandonGuild instructions. Role 7 as the only member, or any other role, leaves
                // directly.
                if (ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().PlayerGuildRole == 7)
                {
                    if (ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().PlayerGuildMembers > 1)
                    {
                        IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.abandon.nominate", "You must nominate the new leader of this guild first."));
                        IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.abandon.usage", "Use /abandonGuild NEWLEADER"));
                        IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.abandon.example.short", "Example: /abandonGuild Velkor"));
                    }
                    else
                    {
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().CmdLeaveGuild();
                    }
                }
                else
                {
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().CmdLeaveGuild();
                }
                break;
            case "/abandonGuild":
                // The new leader's name is sent as typed; a missing or blank name prints three
                // lines of guidance.
                if (command.Length > 1 && command[1] != "")
                {
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().CmdLeaderLeaveGuild(command[1]);
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.abandon.noname", "No new leader given."));
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.abandon.usage", "Use /abandonGuild NEWLEADER"));
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.abandon.example", "Example: /abandonGuild Velkor makes Velkor the new leader"));
                }
                break;
            case "/gpromote":
                // /gpromote, /gdemote, /gkick and /ginvite share one pattern: a non-blank second
                // token is sent, otherwise the shared guild usage lines are formatted with that
                // command's name.
                if (command.Length > 1 && command[1] != "")
                {
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().CmdPromotePlayerGuild(command[1]);
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.noname", "No player's name given."));
                    IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.usage", "Use {0} PLAYER"), "/gpromote"));
                    IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.example", "Example: {0} Velkor"), "/gpromote"));
                }
                break;
            case "/gdemote":
                if (command.Length > 1 && command[1] != "")
                {
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().CmdDemotePlayerGuild(command[1]);
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.noname", "No player's name given."));
                    IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.usage", "Use {0} PLAYER"), "/gdemote"));
                    IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.example", "Example: {0} Velkor"), "/gdemote"));
                }
                break;
            case "/gkick":
                if (command.Length > 1 && command[1] != "")
                {
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGuild>().CmdKickPlayerGuild(command[1]);
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.noname", "No player's name given."));
                    IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.usage", "Use {0} PLAYER"), "/gkick"));
                    IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.example", "Example: {0} Velkor"), "/gkick"));
                }
                break;
            case "/ginvite":
                if (command.Length > 1 && command[1] != "")
                {
                    // Unlike the other guild commands, invites go through
                    // ObjectHelper.invite_to_guild rather than a PlayerGuild Cmd call.
                    ObjectHelper.invite_to_guild(command[1]);
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.noname", "No player's name given."));
                    IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.usage", "Use {0} PLAYER"), "/ginvite"));
                    IRC_UI.inject_error(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.guild.example", "Example: {0} Velkor"), "/ginvite"));
                }
                break;
            case "/help":
                string helpChan = IRC_UI.FetchActiveChannel().irc_chan;
                // Every help line goes to the active tab's irc_chan; only the header carries a
                // sender label, the rest pass an empty one.
                IRC_engine.injectChat_text("<color=yellow>" + Say("ui.chat.cmd.help.header", "Here is the list of commands you can use") + "</color>", "Help", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.w", "/w Player - sends a private message to Player"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.fcmute", "/fcmute - hides this channel's text from the front chat eg: /fcmute in global chat will hide global messages from the front chat"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.fcunmute", "/fcunmute - shows this channel's text in the front chat"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.mute", "/mute [Player] - mutes Player from all chats"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.unmute", "/unmute [Player] - unmute Player from all chats"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.mutelist", "/mutelist - List of muted players"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.unmuteall", "/unmuteall - Unmutes all players"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.online", "/online - number of online players"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.add", "/add [Player] - adds a player to you friend list eg: /add Velkor"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.me", "/me <emote> - will send an emote"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.emotes", "/wave /cheer /sit /coward /fakedeath /comeatme /teabag - your character plays this animation for nearby players. Moving, attacking or casting stops it"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.qabandon", "/qabandon - abandon current quest"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.ghelp", "/ghelp - Guild related commands"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.flush", "/flush - Clears all chats"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.invite", "/invite [Player] - Invites player to party"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.inspect", "/inspect [Player] - View player's equipped gear"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.leave", "/leave - Leaves party"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.kick", "/kick [Player] - Kicks player from party"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.lockall", "/lockall - Locks every item currently in your inventory"), "", helpChan);
				IRC_engine.injectChat_text(Say("ui.chat.cmd.help.reconnect", "/reconnect - Reconnects IRC chat from scratch"), "", helpChan);
				IRC_engine.injectChat_text(Say("ui.chat.cmd.help.resettutorial", "/resettutorial [tutorial_id] - Resets a specific tutorial"), "", helpChan);
				IRC_engine.injectChat_text(Say("ui.chat.cmd.help.resetalltutorials", "/resetalltutorials - Resets all tutorials"), "", helpChan);
				IRC_engine.injectChat_text(Say("ui.chat.cmd.help.helptutorial", "/helptutorial - Shows all available tutorial IDs"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.buffs", "/buffs - Shows your active buff scrolls and remaining time"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.resistances", "/resistances - Shows your total elemental resistance per element from equipped items"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.elementalreport", "/elementalreport - Admin/test-server: shows equipped elemental damage AND resistance per element with item provenance"), "", helpChan);
                // The /arena line shows only while ArenaPark.Parked is false, matching the /arena
                // case, which gives non-admins no response while parked.
                if (!ArenaPark.Parked)
                    IRC_engine.injectChat_text(Say("ui.chat.cmd.help.arena", "/arena - Open the arena BETA queue panel"), "", helpChan);
				IRC_engine.injectChat_text(Say("ui.chat.cmd.help.bugreport", "/bugreport - Send a bug report via email"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.bugreportcopy", "/bugreportcopy - Copy full bug report to clipboard (no size limit)"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.netdebug", "/netdebug - Records your connection for 10 min while you play, then sends it as a report"), "", helpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.help.keys", "/keys - Open keybinding settings (PC only)"), "", helpChan);
                IRC_engine.injectChat_text("<color=yellow>---------------------------------------------------</color>", "", helpChan);
                break;
            case "/helptutorial":
                string tutChan = IRC_UI.FetchActiveChannel().irc_chan;
                IRC_engine.injectChat_text("<color=yellow>" + Say("ui.chat.cmd.helptutorial.header", "Available Tutorial IDs:") + "</color>", "Tutorial_Help", tutChan);
                // One line per entry of TutorialProgress.VALID_TUTORIAL_IDS, in that collection's
                // order.
                foreach (string id in TutorialProgress.VALID_TUTORIAL_IDS)
                {
                    IRC_engine.injectChat_text($"• {id}", "", tutChan);
                }
                IRC_engine.injectChat_text("<color=yellow>" + Say("ui.chat.cmd.helptutorial.use_reset", "Use /resettutorial [tutorial_id] to reset a specific tutorial") + "</color>", "", tutChan);
                IRC_engine.injectChat_text("<color=yellow>" + Say("ui.chat.cmd.helptutorial.use_resetall", "Use /resetalltutorials to reset all tutorials") + "</color>", "", tutChan);
                IRC_engine.injectChat_text("<color=yellow>---------------------------------------------------</color>", "", tutChan);
                break;
            case "/buffs":
                ShowActiveBuffs();
                break;
            case "/resistances":
                ShowElementalResistances();
                break;
            case "/ghelp":
                string guildHelpChan = IRC_UI.FetchActiveChannel().irc_chan;
                IRC_engine.injectChat_text("<color=yellow>" + Say("ui.chat.cmd.help.header", "Here is the list of commands you can use") + "</color>", "Guild_Help", guildHelpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.ghelp.invite", "/ginvite [Player] - invites Player to your guild"), "", guildHelpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.ghelp.promote", "/gpromote [Player] - promotes Player in your guild"), "", guildHelpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.ghelp.demote", "/gdemote [Player] - demotes Player in your guild"), "", guildHelpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.ghelp.kick", "/gkick [PlayerToKick] - kicks Player from your guild"), "", guildHelpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.ghelp.abandon", "/abandonGuild [NewGuildLeader] - used to leave a guild only if you are the Guild-Master"), "", guildHelpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.ghelp.leave", "/gleave - to leave your guild"), "", guildHelpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.ghelp.help", "/help - useful commands"), "", guildHelpChan);
                IRC_engine.injectChat_text(Say("ui.chat.cmd.ghelp.ghelp", "/ghelp - this menu"), "", guildHelpChan);
                IRC_engine.injectChat_text("<color=yellow>-----------------------------------------------------</color>", "", guildHelpChan);
                break;
            case "/spectatoron":
                // Both spectator commands only print the disabled notice.
                IRC_UI.inject_error(Say("ui.chat.cmd.spectator.disabled", "Spectator view disabled"));
                break;
            case "/spectatoroff":
                IRC_UI.inject_error(Say("ui.chat.cmd.spectator.disabled", "Spectator view disabled"));
                break;
            case "/flush":
                // Delegates entirely to IRC_UI.ClearFrontChatMessages and prints no confirmation.
                IRC_UI.ClearFrontChatMessages();
                break;
            case "/invite":
                // Requires a non-blank name that differs from our own nickname, ignoring case;
                // trying to invite yourself gets the usage message.
                if (command.Length > 1 && command[1] != "" && command[1].ToLower() != IRC_engine.nickName.ToLower())
                {
                    // Inside a map instance invites are refused before party state is looked at.
                    // The refusal goes to chat and, when a handler exists, to the warning
                    // notifier.
                    if (ObjectHelper.PlayerGeneral.PlayerGuild.is_map_instance)
                    {
                        IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.party.invite.instance", "You cannot invite a player while inside an instance."));
                        ObjectHelper.NotificationHandler?.UpdateLocalizedWarnings(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.party.invite.instance", "You cannot invite a player while inside an instance."));
                    }
                    else if (ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>()._partyID == string.Empty)
                    {
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().InviteToParty(command[1]);
                    }
                    else if (ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>()._partyID != string.Empty)
                    {
                        if (ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().isPartyLeader)
                        {
                            ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().InviteToParty(command[1]);
                        }
                        else
                        {
                            IRC_UI.inject_error(Assets.SimpleLocalization.LocalizationManager.Localize("server.party.notleader"));
                            ObjectHelper.NotificationHandler?.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("server.party.notleader"));
                        }
                    }
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.party.invite.usage", "Use /invite followed by the player name."));
                    ObjectHelper.NotificationHandler?.UpdateLocalizedWarnings(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.party.invite.usage", "Use /invite followed by the player name."));
                }
                break;
            case "/inspect":
                // Inspecting yourself is refused with its own message; a missing or blank name
                // gets usage.
                if (command.Length >= 2 && !string.IsNullOrEmpty(command[1]))
                {
                    if (command[1].ToLower() != IRC_engine.nickName.ToLower())
                    {
                        // The name is passed as typed; only the comparison with our own nickname
                        // ignores case.
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().InspectPlayer(command[1]);
                        // Bring the linked panels on top so the inspect panel
                        // opens visible rather than buried under chat.
                        ChatPanelController.Instance?.RequestLinkedPanelsOnTop();
                    }
                    else
                    {
                        IRC_UI.inject_error(Say("ui.chat.cmd.inspect.self", "You cannot inspect yourself."));
                    }
                }
                else
                {
                    IRC_UI.inject_error(Say("ui.chat.cmd.inspect.usage", "Usage: /inspect PLAYER"));
                }
                break;
            case "/kick":
                // Kicking yourself is treated as bad usage. After that the checks are party
                // membership, then leadership, and only a leader's request is sent.
                if (command.Length >= 2 && command[1] != "" && command[1].ToLower() != IRC_engine.nickName.ToLower())
                {
                    if (ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>()._partyID != string.Empty)
                    {
                        if (ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().isPartyLeader)
                        {
                            ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdKickParty(command[1]);
                        }
                        else
                        {
                            IRC_UI.inject_error(Assets.SimpleLocalization.LocalizationManager.Localize("server.party.notleader"));
                            ObjectHelper.NotificationHandler?.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("server.party.notleader"));
                        }
                    }
                    else
                    {
                        IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.party.kick.noparty", "You are not in a party."));
                    }
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.party.kick.usage", "Use /kick followed by the player name."));
                }
                break;
            case "/leave":
                // Unlike most cases this path null-checks ObjectHelper, the player object, IRC_UI
                // and IRC_engine, and prints nothing when the chat side is missing.
                var leaveGeneral = ObjectHelper?.LocalPlayerObject != null ? ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
                if (leaveGeneral != null && !string.IsNullOrEmpty(leaveGeneral._partyID))
                {
                    leaveGeneral.CmdLeaveParty();
                    // The "Leaving the party" line is printed right after the request is sent,
                    // without waiting for any answer.
                    var leaveChannel = IRC_UI != null ? IRC_UI.FetchActiveChannel() : null;
                    if (leaveChannel != null && IRC_engine != null)
                        IRC_engine.injectChat_text(ArmoryLocalizationHelper.LocalizeWithFallback("ui.party.leave.sent", "Leaving the party…"), "Party", leaveChannel.irc_chan);
                }
                else if (IRC_UI != null)
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.party.kick.noparty", "You are not in a party."));
                }
                break;
            case "/fps":
                if (command.Length >= 2)
                {
                    // "On" and "Off" match case-sensitively. A whole number is taken as a frame
                    // cap; anything else gets the usage and leaves the cap as it was.
                    if (command[1] == "On")
                    {
                        IRC_UI.inject_error(Say("ui.chat.cmd.fps.on", "FPS counter On"));
                        ObjectHelper.UserConfigs.SetShowFps(true);
                    }
                    else if (command[1] == "Off")
                    {
                        IRC_UI.inject_error(Say("ui.chat.cmd.fps.off", "FPS counter Off"));
                        ObjectHelper.UserConfigs.SetShowFps(false);
                    }
                    else if (int.TryParse(command[1], out int num))
                    {
                        // The cap applies at once through Application.targetFrameRate and is
                        // written to PlayerPrefs under "FPS" with an explicit Save, after which
                        // PrefsCache is cleared. int.TryParse accepts any integer, so "/fps 0" or
                        // "/fps -1" go to Unity as they are; -1 is Unity's platform-default rate.
                        IRC_UI.inject_error(string.Format(Say("ui.chat.cmd.fps.capped", "FPS capped at {0}"), num));
                        Application.targetFrameRate = num;
                        PlayerPrefs.SetInt("FPS", num);
                        PlayerPrefs.Save();
                        PrefsCache.Clear();
                    }
                    else
                    {
                        IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.fps.usage", "Use /fps On or /fps 60"));
                    }
                }
                else
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.chat.fps.usage", "Use /fps On or /fps 60"));
                }
                break;

            case "/keys":
                // Toggles the keybind panel through its singleton; without an instance in the
                // scene a message explains what is missing.
                if (KeybindSettingsController.Instance != null)
                {
                    KeybindSettingsController.Instance.Toggle();
                }
                else
                {
                    IRC_UI.inject_error(Say("ui.chat.cmd.keys.unavailable", "Keybind settings not available. Make sure KeybindSettingsController is in the scene."));
                }
                break;

            case "/arena":
                // While the arena is parked, anyone outside the admin team gets no response;
                // admins can still open the panel.
                if (ArenaPark.Parked &&
                    !IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                    break;
                if (ArenaPanelController.Instance != null)
                    ArenaPanelController.Instance.Show();
                else
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.unavailable", "Arena UI is not available right now."));
                break;

            case "/gmcmd":
            case "/adminhelp":
                // Membership in the admin or moderator team is checked against the lower-cased
                // local nickname, and a non-member gets no message. The same test guards the
                // admin-or-mod cases below.
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                        break;

                IRC_UI.inject_error("<color=yellow>Request Sent - Admin Help</color>");
                // The full token array, with "/gmcmd" or "/adminhelp" as element 0, is sent under
                // the name "adminhelp".
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("adminhelp", command);
                // Client-only helpers never reach this file on the server, so
                // list them here straight into DebugServer -- no CmdAdminCmd round-trip.
                IRC_engine.injectChat_text("[AdminHelp] ---- Client-only helpers (not admin-gated, no server round-trip) ----", "DebugServer", "system");
                IRC_engine.injectChat_text("/resettutorial <tutorial_id>", "DebugServer", "system");
                IRC_engine.injectChat_text("/resetalltutorials  (no args)", "DebugServer", "system");
                IRC_engine.injectChat_text("/debugdaily  (prints the 5 debugdaily* sub-commands, admin or beta client only)", "DebugServer", "system");
                break;
            case "/tradepost":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                        break;

                IRC_UI.inject_error("<color=yellow>Request Sent - Trade Post</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("tradepost", command);
                break;
            case "/arenatpon":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                        break;

                IRC_UI.inject_error("<color=yellow>Request Sent - Arena Teleports On</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("arenaTPon", command);
                break;
            case "/arenatpoff":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                        break;

                IRC_UI.inject_error("<color=yellow>Request Sent - Arena Teleports Off</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("arenaTPoff", command);
                break;
            case "/minimapoff":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;

                IRC_UI.inject_error("<color=yellow>Request Sent - Minimap off</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("miniMapOff", command);
                break;
            case "/minimapon":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;

                IRC_UI.inject_error("<color=yellow>Request Sent - Minimap On</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("miniMapOn", command);
                break;
            case "/playertome":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;

                // The echo reads command[1], so a player name must follow the command for the
                // request to go out.
                IRC_UI.inject_error("<color=yellow>Request Sent - TPing " + command[1] + " to me</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("playerToMe", command);
                break;
            case "/tptoplayer":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;

                IRC_UI.inject_error("<color=yellow>Request Sent - TPing to Player  " + command[1] + "</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("tpToPlayer", command);
                break;
            case "/hide":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;
                IRC_UI.inject_error("<color=yellow>Request Sent - Hidding..</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("hide", command);
                break;

            case "/unhide":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;
                IRC_UI.inject_error("<color=yellow>Request Sent - Unhide On</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("unhide", command);
                break;
            case "/weather":
            case "/christmas":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                    break;

                // Both names are forwarded under their own name without the slash, e.g. "/weather
                // rain" sends "weather" with the full token array.
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd(command[0].Substring(1), command);
                break;
            case "/skin":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                            ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                            ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                        break;

                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("skin", command);
                break;
            case "/squadspawn":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;
                IRC_UI.inject_error("<color=yellow>Request Sent - Ashen Squad test spawn</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("squadspawn", command);
                break;
            case "/mobspawn":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;

                IRC_UI.inject_error("<color=yellow>Request Sent - spawning ID:" + command[1] + "</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("mobspawn", command);
                break;
            case "/logplayersonserver":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;
                IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("logplayersonserver", command);
                break;
            case "/honorreset":
                // Admin team only; moderators are refused silently here and for /townreset.
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                    break;

                IRC_UI.inject_error("<color=yellow>Request Sent - Resetting Honor Token</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("honorReset", command);
                break;
            case "/townreset":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                    break;
                // Result echoes privately into the DebugServer beta channel (the
                // rollback often kicks the caller before the chat line can arrive).
                IRC_UI.inject_error("<color=yellow>Request Sent - see DebugServer chat for the result</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("townreset", command);
                break;
            case "/resettutorial":
                // No team check here. Only the presence of an id is tested, not whether it appears
                // in TutorialProgress.VALID_TUTORIAL_IDS, and the confirmation prints right after
                // the request.
                if (command.Length < 2)
				{
                    IRC_UI.inject_error(Say("ui.chat.cmd.resettutorial.usage", "Usage: /resettutorial tutorial_id (e.g., tutorial_inventory)"));
					break;
				}
				ObjectHelper.PlayerGeneral.CmdResetTutorial(command[1]);
				IRC_UI.inject_error("<color=yellow>" + string.Format(Say("ui.chat.cmd.resettutorial.done", "Tutorial reset: {0}"), command[1]) + "</color>");
				break;
			case "/resetalltutorials":
				ObjectHelper.PlayerGeneral.CmdResetAllTutorials();
				IRC_UI.inject_error("<color=yellow>" + Say("ui.chat.cmd.resetalltutorials.done", "All tutorials reset") + "</color>");
				break;
            case "/aoespawn":
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                            break;
                IRC_UI.inject_error("<color=yellow>Request Sent - spawning ID:" + command[1] + "</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("aoespawn", command);
                break;
            case "/tp":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                    break;

                // With a town name the echo names it; with no argument the request is still sent
                // and the echo points to DebugServer chat for the list.
                IRC_UI.inject_error(command.Length > 1 ? ("<color=yellow>Request Sent - teleporting to town:" + command[1] + "</color>") : "<color=yellow>Request Sent - see DebugServer chat for the town list</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("tp", command);
                break;
            case "/spamfakekills":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !IRC_engine.ObjectHelper.variables_puller.RemoteVars.mod_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
                    break;

                // A guild id and a count are required; any extra tokens are sent as well.
                if (command.Length >= 3)
                {
                    IRC_UI.inject_error("<color=yellow>Spamming fake kills for guild " + command[1] + "</color>");
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().CmdAdminCmd("spamfakekills", command);
                }
                else
                {
                    IRC_UI.inject_error("<color=red>Usage: /spamfakekills <guildId> <count></color>");
                }
                break;
            case "/additem":
                    // The admin-or-beta gate: admins pass, and so does anyone whose
                    // client_for_game_version string contains "beta". The test-data cases below
                    // use the same gate.
                    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                        ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                        !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                            break;
                IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                // Tokens from index 1 on are joined back with spaces, so "/additem Old Sword"
                // sends "Old Sword" with code 0.
                string itemName = command[1];
                for (int i = 2; i < command.Length; i++)
                {
                    itemName += " " + command[i];
                }
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(0, itemName);
                break;
             case "/addexp":       
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta")) 
                    break;

                IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                // Each test-data command sends its own fixed code with one raw string argument; no
                // number check is made on this side.
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(1, command[1]);
                break;

            case "/addgold":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta")) 
                    break;

                IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(2, command[1]);
                break;

            case "/addgems":
                // Gems go through CmdBetaDebug, with the amount checked here: "/addgems 500" sends
                // 500, while "0", "100001" or "abc" print the range hint. No team check is made
                // before sending.
                if (command.Length > 1 && int.TryParse(command[1], out int gemsAmt) && gemsAmt >= 1 && gemsAmt <= 100000)
                {
                    IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdBetaDebug(new BetaDebugRequest { action = BetaDebugAction.AddGems, value = gemsAmt });
                }
                else
                {
                    IRC_UI.inject_error("/addgems <1-100000>");
                }
                break;

            case "/addset":
			    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta")) 
                    break;

                    IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(3, command[1]);
                break;
            case "/addadmingear":
			    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta")) 
                    break;

                    IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                // These codes carry an empty argument.
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(5, string.Empty);
                break;
             case "/clearinventory":    
			    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta")) 
                    break;

                    IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(6, string.Empty);
                break;
            case "/setrebirth":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                // Without a value the usage line shows the upper bound from
                // BetaDebugPanel.ServerMaxRebirth(); a given value is sent unchecked as text.
                if (command.Length >= 2)
                {
                    IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(7, command[1]);
                }
                else
                {
                    IRC_UI.inject_error("<color=red>Usage: /setrebirth <0-" + BetaDebugPanel.ServerMaxRebirth() + "></color>");
                }
                break;
            case "/addelemitem":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                // Accepts 3 to 8 tokens: the item id list, at least one mod id, and up to five
                // more mod or qNN/uNN/tNN tokens, as the usage text lists. Everything after the
                // command is joined with spaces into one payload.
                if (command.Length >= 3 && command.Length <= 8)
                {
                    IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                    string elemPayload = command[1];
                    for (int i = 2; i < command.Length; i++)
                        elemPayload += " " + command[i];
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(8, elemPayload);
                }
                else
                {
                    IRC_UI.inject_error("<color=red>Usage: /addelemitem <itemID[,itemID...]> <modID 25-37> [modID] [modID] [qNN] [uNN] [tNN]  --  25-30 damage (weapon), 31-36 resist (gear), 37 all-resist; qNN quality 0-9050, uNN upgrade 0-15, tNN temper 0-3</color>");
                }
                break;
            case "/addtestgear":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                if (command.Length >= 3)
                {
                    IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                    // string.Join from index 1 sends all arguments as one space-separated string,
                    // e.g. "/addtestgear 40 3" sends "40 3" with code 9.
                    string tgPayload = string.Join(" ", command, 1, command.Length - 1);
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(9, tgPayload);
                }
                else
                {
                    IRC_UI.inject_error("<color=red>Usage: /addtestgear <level> <count> [temper] [elem]</color>");
                }
                break;
            case "/elementalreport":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(10, string.Empty);
                break;
             case "/refresh_variables":     
			    if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta")) 
                    break;

                    IRC_UI.inject_error("<color=yellow>Request Sent</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(99, string.Empty);
                break;

            case "/resetpvp":   // GM recovery: reset a pvp rating
                // Requires exactly one non-blank argument; anything else does nothing silently. No
                // team check is made on this side, here or for /testdueltimeout.
                if (command.Length != 2 || string.IsNullOrWhiteSpace(command[1])) break;
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(11, command[1]);
                break;

            case "/testdueltimeout":   // GM e2e only: expire a pending self-duel into a draw
                // Exactly two ids are required and are sent joined by one space.
                if (command.Length != 3) break;  // /testdueltimeout <ownId> <transferId>
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(12, command[1] + " " + command[2]);
                break;

            case "/addmats":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta")) 
                    break;

                int amount = -1;
                // int.TryParse writes 0 to its out value on failure, replacing the -1 start value:
                // "/addmats 50" sends "50" and "/addmats many" sends "0".
                int.TryParse(command[1], out amount);
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(4, amount.ToString());
                break;
            case "/arenatest":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;
                {
                    // Sub-commands exercise the arena from game chat
                    // (no console/CLI for a tester).
                    string sub = command.Length > 1 ? command[1].ToLower() : "types";
                    // Maps each sub-command to a fixed test code, and a missing argument means
                    // "types". Example: "/arenatest queue" echoes code 203 and sends it with an
                    // empty argument.
                    int code = 200;
                    switch (sub)
                    {
                        case "types": code = 200; break;
                        case "queue": code = 203; break;
                        case "locks": code = 206; break;
                        case "map": code = 201; break;
                        case "controller": code = 202; break;
                        case "instance": code = 205; break;
                        default:
                            IRC_UI.inject_error("<color=yellow>Usage: /arenatest [types|map|controller|queue|locks|instance]</color>");
                            break;
                    }
                    IRC_UI.inject_error($"<color=yellow>Arena test '{sub}' sent (code {code})</color>");
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdAddTestData(code, "");
                }
                break;

            case "/instance":

				// While dungeons are parked, non-admins get no response; admins can still make
				// requests.
				if (DungeonPark.Parked &&
					!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
						ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()))
				{
					break;
				}

				// All three arguments must be present before any of them is read.
				if (command.Length < 4)
                {
					IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
						"ui.dungeon.usage",
						"Usage: /instance <Abyss> <Random|Competitive> <Tier>"));
					break;
                }
                // Only "abyss" in any case is accepted, and the value is passed on with the case
                // the player typed.
                string spawn = command[1];
				if (!String.Equals(spawn, "abyss", StringComparison.OrdinalIgnoreCase))
				{
					IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
						"ui.dungeon.usage",
						"Usage: /instance <Abyss> <Random|Competitive> <Tier>"));
					break;
				}

				// The mode is upper-cased so "random" and "Random" both match the
				// RANDOM|COMPETITIVE pattern below.
				string gamemode = command[2].ToUpper();

				// The tier is validated before the mode, so "/instance abyss foo 0" reports the
				// tier error. The range is 1 to 150 inclusive.
				if (!int.TryParse(command[3].ToUpper(), out int tier) ||
					tier < 1 || tier > 150)
				{
					IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
						"ui.dungeon.tier_invalid",
						"Invalid tier. Use a number from 1 to 150."));
					break;
				}

                if (!System.Text.RegularExpressions.Regex.IsMatch(gamemode, @"^(RANDOM|COMPETITIVE)$"))
                {
                    IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.dungeon.mode_invalid",
                        "Invalid gamemode. Use: Random or Competitive"));
                    break;
                }

				// In a party only the leader may request; players outside a party always may.
				// Example: "/instance Abyss competitive 12" sends ("Abyss", "COMPETITIVE", 12).
				if (!string.IsNullOrEmpty(ObjectHelper.PlayerGeneral._partyID))
				{
					if (ObjectHelper.PlayerGeneral.isPartyLeader)
						ObjectHelper.PlayerGeneral.CmdInstanceRequest(spawn, gamemode, tier);
					else
						IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
							"ui.dungeon.request.leader_only",
							"Only the party leader can request a dungeon."));
				}
				else
				{
					ObjectHelper.PlayerGeneral.CmdInstanceRequest(spawn, gamemode, tier);
				}

                break;
			
            case "/fog":
                // Accepts on or off in any case; anything else prints usage without touching any
                // component.
                if (command.Length < 2 || (command[1].ToLower() != "on" && command[1].ToLower() != "off"))
                {
                    IRC_UI.inject_error(Say("ui.chat.cmd.fog.usage", "Usage: /fog <on|off>"));
                    break;
                }
                
                bool enableFog = command[1].ToLower() == "on";
                
                int foundRevealers2D = 0;
                int foundWorlds = 0;
                
                // Walks every loaded scene, not just the active one, and collects components under
                // each root object, inactive ones included through GetComponentsInChildren(true),
                // so disabled objects are switched too.
                for (int loopIdx = 0; loopIdx < SceneManager.sceneCount; loopIdx++)
                {
                    Scene scene = SceneManager.GetSceneAt(loopIdx);
                    
                    foreach (GameObject go in scene.GetRootGameObjects())
                    {
                        var revealers2D = go.GetComponentsInChildren<FOW.FogOfWarRevealer2D>(true);
                        var worlds = go.GetComponentsInChildren<FOW.FogOfWarWorld>(true);
                        
                        foreach (var r in revealers2D)
                        {
                            // Only the component's enabled flag changes; the GameObjects keep
                            // their active state.
                            r.enabled = enableFog;
                            foundRevealers2D++;
                        }
                        
                        foreach (var w in worlds)
                        {
                            w.enabled = enableFog;
                            foundWorlds++;
                        }
                    }
                }
                
                string status = enableFog ? "enabled" : "disabled";
                // The counts show how many components were switched; 0 and 0 means no fog
                // components were found in any loaded scene.
                IRC_UI.inject_error($"Fog of War {status}: Found {foundRevealers2D} FogOfWarRevealer2D and {foundWorlds} FogOfWarWorld components");
                break;

            case "/debugtitle":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                // The title id must parse as an integer; the echo is printed before the request is
                // sent.
                if (command.Length >= 2 && int.TryParse(command[1], out int titleId))
                {
                    IRC_UI.inject_error("<color=yellow>Requesting title unlock...</color>");
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugUnlockTitle(titleId);
                }
                else
                {
                    IRC_UI.inject_error("<color=red>Usage: /debugtitle {titleId}</color>");
                }
                break;

            case "/debugtitleall":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                IRC_UI.inject_error("<color=yellow>Unlocking all titles...</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugUnlockAllTitles();
                break;

            case "/debugtitlelist":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                IRC_UI.inject_error("<color=yellow>Requesting title list...</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugListTitles();
                break;

            case "/debugtitlecat":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                if (command.Length >= 2)
                {
                    IRC_UI.inject_error($"<color=yellow>Unlocking {command[1]} titles...</color>");
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugUnlockCategoryTitles(command[1]);
                }
                else
                {
                    IRC_UI.inject_error("<color=red>Usage: /debugtitlecat {category}</color>");
                    IRC_UI.inject_error("<color=grey>Categories: Combat, Economy, Progression, Exploration, Social, Event, Guild, Premium, Staff</color>");
                }
                break;

            case "/debugdaily":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                // Only prints the list of daily debug sub-commands; no request is sent.
                IRC_UI.inject_error("<color=yellow>--- Daily Login Debug Commands ---</color>");
                IRC_UI.inject_error("/debugdailystatus - Show current daily login state");
                IRC_UI.inject_error("/debugdailynext [tier] - Simulate next day (tier: none/silver/gold/plat)");
                IRC_UI.inject_error("/debugdailyloss [tier] - Simulate missed-day path (grace day first, then streak loss) (tier: none/silver/gold/plat)");
                IRC_UI.inject_error("/debugdailystreak {days} - Set streak to specific day count");
                IRC_UI.inject_error("/debugdailyreset - Reset all milestone claimed flags");
                IRC_UI.inject_error("<color=grey>Tier param is optional. Omit to use your actual VIP tier.</color>");
                IRC_UI.inject_error("<color=yellow>---------------------------------</color>");
                break;

            case "/debugdailystatus":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugDailyStatus();
                break;

            case "/debugdailynext":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                // -1 means no tier argument, which the help text above describes as using the
                // player's actual VIP tier. An invalid argument stops the command before anything
                // is sent.
                int nextDayTierFlag = -1;
                if (command.Length >= 2)
                {
                    // ParseVipTierArg returns -2 for unknown input, which the < 0 test catches;
                    // valid results are VipTier values.
                    nextDayTierFlag = ParseVipTierArg(command[1]);
                    if (nextDayTierFlag < 0)
                    {
                        IRC_UI.inject_error("<color=red>Invalid tier. Use: none, silver, gold, plat</color>");
                        break;
                    }
                }

                // The echo adds " as <tier>" only when a tier was given, e.g. "/debugdailynext
                // gold" prints "Simulating next day login as Gold...".
                IRC_UI.inject_error($"<color=yellow>Simulating next day login{(nextDayTierFlag >= 0 ? $" as {(VipTier)nextDayTierFlag}" : "")}...</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugSimulateNextDayLogin(nextDayTierFlag);
                break;

            case "/debugdailyloss":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                int lossTierFlag = -1;
                if (command.Length >= 2)
                {
                    // Same tier handling as /debugdailynext: no argument sends -1, and an unknown
                    // word stops with the invalid-tier line.
                    lossTierFlag = ParseVipTierArg(command[1]);
                    if (lossTierFlag < 0)
                    {
                        IRC_UI.inject_error("<color=red>Invalid tier. Use: none, silver, gold, plat</color>");
                        break;
                    }
                }

                IRC_UI.inject_error($"<color=yellow>Simulating streak loss{(lossTierFlag >= 0 ? $" as {(VipTier)lossTierFlag}" : "")}...</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugSimulateStreakLoss(lossTierFlag);
                break;

            case "/debugdailystreak":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                // Zero is allowed; negative numbers and non-numbers print usage.
                if (command.Length >= 2 && int.TryParse(command[1], out int streakDays) && streakDays >= 0)
                {
                    IRC_UI.inject_error($"<color=yellow>Setting streak to {streakDays}...</color>");
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugDailySetStreak(streakDays);
                }
                else
                {
                    IRC_UI.inject_error("<color=red>Usage: /debugdailystreak {days} (e.g. /debugdailystreak 9)</color>");
                }
                break;

            case "/debugdailyreset":
                if (!IRC_engine.ObjectHelper.variables_puller.RemoteVars.admin_team.members.Contains(
                    ObjectHelper.LocalPlayerObject.GetComponent<PlayerAccountInfo>().PlayerNickname.ToLower()) &&
                    !ObjectHelper.ServerManager.client_for_game_version.Contains("beta"))
                    break;

                IRC_UI.inject_error("<color=yellow>Resetting all milestone flags...</color>");
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>().CmdDebugDailyResetMilestones();
                break;

            case "/bugreport":
                // Errors from building or opening the report are caught here, shown in chat and
                // logged, so they never reach the outer catch's unknown-command message.
                try
                {
                    // SupportContact.MailOn picks which notice is printed before the flow starts.
                    ReplyInActiveChannel("<color=yellow>" + (!SupportContact.MailOn(ObjectHelper) ? Say("ui.chat.cmd.bugreport.opening", "Opening Report a bug...")
                                                  : Say("ui.chat.cmd.bugreport.generating", "Generating bug report and opening email...")) + "</color>", "System");
                    SupportContact.StartSupportFlow(ObjectHelper, "chat_bugreport", "", "", null, true, null);
                }
                catch (Exception be)
                {
                    IRC_UI.inject_error(string.Format(Say("ui.chat.cmd.bugreport.error", "Bug report error: {0}"), be.Message));
                    Debug.LogError("[BugReport] Command error: " + be);
                }
                break;

            case "/netdebug":
                // "/netdebug off" in any case finishes a running recording. Finish returns false
                // when none was running, and that prints the not-running notice.
                if (command.Length > 1 && string.Equals(command[1], "off", StringComparison.OrdinalIgnoreCase))
                {
                    if (NetDebugRecorder.Finish()) break;
                    IRC_UI.inject_error(Say("ui.chat.netdebug.notrunning", "Network check is not on. Use /netdebug to start it."));
                    break;
                }
                // Begin returns false when a recording is already on. The minutes shown are
                // DurationSeconds divided by 60 and rounded, e.g. 600 seconds shows 10.
                if (NetDebugRecorder.Begin())
                    IRC_UI.inject_error(string.Format(Say("ui.chat.netdebug.on", "Network check on for {0} min. Play as normal. /netdebug off sends it now."),
                        Mathf.RoundToInt(NetDebugRecorder.DurationSeconds / 60f)));
                else
                    IRC_UI.inject_error(Say("ui.chat.netdebug.already", "Network check is already on. /netdebug off sends it now."));
                break;

            case "/bugreportcopy":
                try
                {
                    ReplyInActiveChannel("<color=yellow>" + Say("ui.chat.cmd.bugreportcopy.generating", "Copying full bug report to clipboard...") + "</color>", "System");

					// The copied message prints only if copying did not throw.
					ObjectHelper.CopyBugReportToClipboard();

					ReplyInActiveChannel("<color=green>" + Say("ui.chat.cmd.bugreportcopy.copied", "Bug report copied! Paste it into an email or Discord message.") + "</color>", "System");
                }
                catch (Exception ce)
                {
                    IRC_UI.inject_error(string.Format(Say("ui.chat.cmd.bugreportcopy.error", "Bug report copy error: {0}"), ce.Message));
                    Debug.LogError("[BugReport] Clipboard error: " + ce);
                }
                break;

            case "/wave":
            case "/cheer":
            case "/sit":
            case "/coward":
            case "/fakedeath":
            case "/comeatme":
            case "/teabag":
                // The command token, slash included (e.g. "/wave"), is passed to the animator
                // as-is.
                ObjectHelper.LocalPlayerObject.GetComponent<PlayerAnimatorC>().PlayEmoteCommand(command[0]);
                break;

            // Unrecognized commands land here and do nothing: no message is shown and the result
            // is true.
            default:
                break;
            }
        }
        catch (Exception e)
        {
            // An IOException or ObjectDisposedException after a whisper target was set returns
            // false with no message. Any other exception, including an index error from a missing
            // argument, prints the unknown-command message, is logged, and the method still
            // returns true.
            if (whisperRecipient != null && (e is IOException || e is ObjectDisposedException))
                return false;
            IRC_UI.inject_error(Say("ui.chat.cmd.unknown", "Command unknown - use /help or /ghelp"));
            Debug.LogError(e.ToString());
        }
        // Reached after every break, so handled and unhandled commands alike return true.
        return true;
    }






    // Show all currently active buff scrolls
    public void ShowActiveBuffs()
    {
        // The whole report sits in one try. Missing player data is reported in the tab, while a
        // missing tab or channel is only logged, and no exception escapes to ExecuteCommand.
        try
        {
            // Reaches IRC_UI through ObjectHelper with null-conditional access, so a missing
            // IRC_UI ends here with a log line and no chat output.
            var activeChannel = ObjectHelper.IRC_UI?.FetchActiveChannel();
            if (activeChannel == null)
            {
                Debug.LogError("ShowActiveBuffs: Unable to fetch active channel");
                return;
            }

            string activeIRCChannel = activeChannel.irc_chan;
            if (activeIRCChannel == null)
            {
                Debug.LogError("ShowActiveBuffs: IRC channel is null");
                return;
            }

            var playerObj = ObjectHelper.LocalPlayerObject;
            if (playerObj == null)
            {
                ObjectHelper.IRC_engine?.injectChat_text("<color=red>" + Say("ui.chat.cmd.buffs.player", "Unable to retrieve player data.") + "</color>", "Buffs", activeIRCChannel);
                return;
            }

            var player = playerObj.GetComponent<PlayerGeneral>();
            if (player == null)
            {
                ObjectHelper.IRC_engine?.injectChat_text("<color=red>" + Say("ui.chat.cmd.buffs.component", "Unable to retrieve player component.") + "</color>", "Buffs", activeIRCChannel);
                return;
            }

            // A null _playerBuffData is reported in chat rather than thrown.
            if (player._playerBuffData == null)
            {
                ObjectHelper.IRC_engine?.injectChat_text("<color=red>" + Say("ui.chat.cmd.buffs.data", "Unable to retrieve buff data.") + "</color>", "Buffs", activeIRCChannel);
                return;
            }

            PlayerBuffData buffData = player._playerBuffData;
            bool hasAnyBuff = false;

            ObjectHelper.IRC_engine?.injectChat_text("<color=yellow>" + Say("ui.chat.cmd.buffs.header", "--- Active Buff Scrolls ---") + "</color>", "Buffs", activeIRCChannel);

            // Check each buff type
            var buffTypes = System.Enum.GetValues(typeof(PersistentBuffType));

            // An enum with no members ends the report after the header with an error line and no
            // footer.
            if (buffTypes == null || buffTypes.Length == 0)
            {
                ObjectHelper.IRC_engine?.injectChat_text("<color=red>" + Say("ui.chat.cmd.buffs.enumerate", "Error: Unable to enumerate buff types.") + "</color>", "", activeIRCChannel);
                return;
            }

            // Each buff type is handled in its own try, so one failing entry is logged and skipped
            // while the rest still print.
            foreach (PersistentBuffType buffType in buffTypes)
            {
                try
                {
                    if (buffData.HasActiveBuff(buffType))
                    {
                        hasAnyBuff = true;

                        // Remaining time and effect value are read only for active buffs.
                        long remainingSeconds = buffData.GetRemainingSeconds(buffType);
                        float effectValue = buffData.GetEffectValue(buffType);

                        // Starts as the localized "Unknown" and is replaced only if FormatTime
                        // succeeds.
                        string timeStr = Say("ui.chat.cmd.buffs.unknown", "Unknown");
                        try
                        {
                            timeStr = PersistentBuffUtils.FormatTime(remainingSeconds);
                        }
                        catch (System.Exception timeEx)
                        {
                            Debug.LogWarning($"ShowActiveBuffs: Error formatting time for {buffType}: {timeEx.Message}");
                        }

                        // Falls back to the enum member name when GetDisplayName throws.
                        string displayName = buffType.ToString();
                        try
                        {
                            displayName = PersistentBuffUtils.GetDisplayName(buffType);
                        }
                        catch (System.Exception nameEx)
                        {
                            Debug.LogWarning($"ShowActiveBuffs: Error getting display name for {buffType}: {nameEx.Message}");
                        }

                        // Each line reads "• <name>: +<value>% - <time> remaining", with the value
                        // printed as stored, so an effect of 10 shows "+10%".
                        ObjectHelper.IRC_engine?.injectChat_text(
                            string.Format(Say("ui.chat.cmd.buffs.line", "• {0}: +{1}% - {2} remaining"), $"<color=green>{displayName}</color>", effectValue, timeStr),
                            "", activeIRCChannel);
                    }
                }
                catch (System.Exception buffEx)
                {
                    Debug.LogError($"ShowActiveBuffs: Error processing buff {buffType}: {buffEx.Message}");
                }
            }

            // The empty notice prints only when no type was active; the footer follows either way.
            if (!hasAnyBuff)
            {
                ObjectHelper.IRC_engine?.injectChat_text("<color=grey>" + Say("ui.chat.cmd.buffs.empty", "No active buff scrolls.") + "</color>", "", activeIRCChannel);
            }

            ObjectHelper.IRC_engine?.injectChat_text("<color=yellow>---------------------------</color>", "", activeIRCChannel);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"ShowActiveBuffs: Unexpected error: {ex.Message}\n{ex.StackTrace}");
        }
    }



    /// <summary>
    /// Sums elemental resistance over equipped items into seven slots, clamps each slot to ±5,
    /// validates the set and prints every non-zero slot as a percentage in the active tab. Errors
    /// are only logged.
    /// </summary>
    public void ShowElementalResistances()
    {
        try
        {
            // A missing IRC_UI, no active tab or a null irc_chan all end here with a log line and
            // no chat output.
            string activeIRCChannel = ObjectHelper.IRC_UI?.FetchActiveChannel()?.irc_chan;
            if (activeIRCChannel == null)
            {
                Debug.LogError("ShowElementalResistances: Unable to fetch active channel");
                return;
            }

            var playerObj = ObjectHelper.LocalPlayerObject;
            var player = playerObj != null ? playerObj.GetComponent<PlayerGeneral>() : null;
            // Any missing link from the player object down to EquippedList yields null and the
            // chat error.
            var equipped = player?.PlayerInventory?.Inventory?.EquippedList;
            if (equipped == null)
            {
                ObjectHelper.IRC_engine?.injectChat_text("<color=red>" + Say("ui.chat.cmd.resistances.items", "Unable to retrieve equipped items.") + "</color>", "Resistances", activeIRCChannel);
                return;
            }

            // Sum each equipped item's elemental resistance mods.
            float[] totals = new float[7];
            foreach (var invItem in equipped)
            {
                if (invItem == null) continue;
                var item = ObjectHelper.ItemDatabase.FetchItemByID(invItem.itemID);
                if (item.useAs == Item.UseAs.Summon) continue;              // pets keep innate flat resistance (not modable gear)
                // Items whose meta_data holds no elemental block are skipped before any other
                // work.
                if (!ItemElementalReader.TryParse(invItem.meta_data, out var block)) continue;
                // Resolve the temper so these totals match what the hit defense applies.
                SeasonalItemTokenReader.TryParseTemper(invItem.meta_data,
                    Inventory.ResolveCurrentSeasonForBindCheck(), out var localToken);
                // Weapon-slot status, item level and quality go into the resolve. Only the
                // resistance output is kept; the damage output is discarded.
                bool isWeaponSlot = ItemModDefinitions.IsWeaponSlot(item.useAs);
                ItemElementalReader.ResolveElementalMods(block, localToken?.tiers,
                    item.ItemLevel, invItem.quality, isWeaponSlot,
                    out _, out var itemResistances);
                // Each contributing item adds its seven values slot by slot; a null result or
                // values array adds nothing.
                if (itemResistances != null && itemResistances.values != null)
                {
                    for (int k = 0; k < 7; k++)
                        totals[k] += itemResistances.values[k];
                }
            }

            // Each finite total is clamped to [-5, 5], so 5.6 becomes 5; NaN or infinite totals
            // are left as they are and reach Validate unchanged.
            for (int k = 0; k < totals.Length; k++)
                if (float.IsFinite(totals[k])) totals[k] = Mathf.Clamp(totals[k], -5f, 5f);

            // The clamped array is wrapped so ElementResistances.Validate can check it. On failure
            // the reason is shown between the header and the footer and no slot lines print.
            var es = new ElementResistances { values = totals };
            ObjectHelper.IRC_engine?.injectChat_text("<color=yellow>" + Say("ui.chat.cmd.resistances.header", "--- Elemental Resistances (equipped) ---") + "</color>", "Resistances", activeIRCChannel);
            if (!es.Validate(out var errorText))
            {
                ObjectHelper.IRC_engine?.injectChat_text("<color=red>" + string.Format(Say("ui.chat.cmd.resistances.rejected", "Rejected: {0}"), errorText) + "</color>", "", activeIRCChannel);
                ObjectHelper.IRC_engine?.injectChat_text("<color=yellow>-----------------------------------------</color>", "", activeIRCChannel);
                return;
            }
            bool shownAny = false;
            for (int k = 0; k < totals.Length; k++)
            {
                // Zero slots are skipped; the slot index k becomes an element through
                // FromCodeOrNeutral.
                if (totals[k] == 0f) continue;
                shownAny = true;
                ElementType element = ElementDefinitions.FromCodeOrNeutral(k);
                // Totals are multiplied by 100 and printed with up to two decimals: 0.125 shows
                // "12.5%", a clamped 5 shows "500%".
                ObjectHelper.IRC_engine?.injectChat_text(
                    "<color=#00b0ff>" + string.Format(Say("ui.chat.cmd.resistances.line", "• {0}: {1}%"), element, (totals[k] * 100f).ToString("0.##")) + "</color>", "", activeIRCChannel);
            }
            // Shown when every slot is zero, including when no item contributed.
            if (!shownAny)
                ObjectHelper.IRC_engine?.injectChat_text("<color=grey>" + Say("ui.chat.cmd.resistances.empty", "No elemental resistance from equipped items.") + "</color>", "", activeIRCChannel);
            ObjectHelper.IRC_engine?.injectChat_text("<color=yellow>-----------------------------------------</color>", "", activeIRCChannel);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"ShowElementalResistances: Unexpected error: {ex.Message}\n{ex.StackTrace}");
        }
    }


    // Helper method to parse VIP tier argument
    private int ParseVipTierArg(string input)
    {
        // Ignores case, and words and digits map to the same tier: "Gold", "gold" and "2" all give
        // VipTier.Gold, and "platinum" works as well as "plat". ToLower uses the current culture.
        switch (input.ToLower())
        {
            case "none":
            case "0":
                return (int)VipTier.None;
            case "silver":
            case "1":
                return (int)VipTier.Silver;
            case "gold":
            case "2":
                return (int)VipTier.Gold;
            case "plat":
            case "platinum":
            case "3":
                return (int)VipTier.Platinum;
            default:
                // -2 keeps invalid input apart from -1, which the callers use for "no tier given".
                return -2; // Invalid
        }
    }
}
