/*
 * Drives the chat panel's compose bar, per-channel colour choices, the player action card, emoji
 * font fallbacks and channel ordering and selection. RefreshCompose redraws the compose controls
 * only when a snapshot of the state it reads changes, or when historyRefreshPending is set.
 * Channel colours are kept in PlayerPrefs under one key per channel, with an optional saved index
 * of those keys. ShowPlayer and HidePlayer share playerTarget and playerOverlayHome: the overlay
 * is lifted onto the root while the panel is hidden and put back on close. PlayerAction reads the
 * target before HidePlayer clears it, then runs the chosen action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;
using TMPro;

public sealed partial class ChatPanelController : MonoBehaviour
{
    /// <summary>
    /// Builds a snapshot of everything the compose bar shows, compares it with the last drawn one
    /// and rewrites labels, dots and enabled states only on a difference.
    /// </summary>
    void RefreshCompose(IRC_UI.ChatChannels current, string currentLanguage)
    {
        // References are cached per root element, so a different root means the cached controls
        // belong to an old tree and must be looked up again.
        if (composeRoot != root)
            CacheComposeReferences();
        var canTalk = current != null && source.AllowedToTalk(current.irc_chan);
        var canLeave = current != null && current.can_be_left;
        var locked = cachedGuestLocked;
        var saved = cachedGuestSaved;
        // A value tuple takes at most seven plain items, so the four extra flags go into a nested
        // tuple as the eighth.
        var next = (current, current?.user_chan, current?.irc_chan, current?.chan_type, currentLanguage,
            allChannels, canTalk, (canLeave, locked, saved, draftNeedsDestination));
        // Each part is compared with ==, so the channel itself is matched by that operator and not
        // only by its names. A pending history refresh forces a redraw even when nothing else
        // changed.
        if (composePresentationValid && shownCompose.Item1 == next.Item1
            && shownCompose.Item2 == next.Item2 && shownCompose.Item3 == next.Item3 && shownCompose.Item4 == next.Item4
            && shownCompose.Item5 == next.Item5 && shownCompose.Item6 == next.Item6
            && shownCompose.Item7 == next.Item7 && shownCompose.Item8.Item1 == next.Item8.Item1
            && shownCompose.Item8.Item2 == next.Item8.Item2 && shownCompose.Item8.Item3 == next.Item8.Item3
            && shownCompose.Item8.Item4 == next.Item8.Item4 && !historyRefreshPending)
            return;
        shownCompose = next;
        composePresentationValid = true;

        // For a whisper channel whose user_chan is "player1", the default text gives "player1 ·
        // Private". With no current channel and not in all-channels mode, the text is empty.
        context.text = allChannels ? L("ui.chat.all", "All channels") :
            current == null ? "" : current.user_chan + (current.chan_type == IRC_UI.channel_type.whisp ? " · " + L("ui.chat.private", "Private") : "");
        var color = current == null ? Color.clear : ChannelColor(current);
        // The destination dot stays clear while the draft still needs a destination, so it never
        // shows a colour for an unchosen target.
        destinationDot.style.backgroundColor = draftNeedsDestination ? (Color)Color.clear : color;
        viewDot.style.backgroundColor = color;
        viewDot.style.display = allChannels || current == null ? DisplayStyle.None : DisplayStyle.Flex;
        var choosing = allChannels || draftNeedsDestination;
        var destination = draftNeedsDestination ? null : current?.user_chan;
        // With destination "trade" in all-channels mode and default texts, this gives "Send to:
        // trade ▾". The arrow appears only while a destination can be chosen.
        destinationButton.text = string.Format(L("ui.chat.destination.value", "Send to: {0}"),
            destination ?? L("ui.chat.choose", "Choose")) + (choosing ? " ▾" : "");
        input.textEdition.placeholder = draftNeedsDestination ? L("ui.chat.destination", "Send to") :
            canTalk ? string.Format(L("ui.chat.message", "Message {0}"), current.user_chan) :
            L("ui.chat.system.only", "System messages only");
        // The input stays usable while picking a destination, but sending needs both permission to
        // talk and a chosen destination.
        input.SetEnabled(canTalk || draftNeedsDestination);
        sendButton.SetEnabled(canTalk && !draftNeedsDestination);
        emojiButton.SetEnabled(canTalk);
        destinationButton.SetEnabled(choosing);
        leaveButton.style.display = canLeave ? DisplayStyle.Flex : DisplayStyle.None;
        if (composeBox != null) composeBox.style.display = locked ? DisplayStyle.None : DisplayStyle.Flex;
        // StyleKeyword.Null removes the inline display value, so the stylesheet decides the
        // button's display again.
        if (sendButton != null) sendButton.style.display = locked ? DisplayStyle.None : new StyleEnum<DisplayStyle>(StyleKeyword.Null);
        if (guestLock != null)
        {
            guestLock.style.display = locked ? DisplayStyle.Flex : DisplayStyle.None;
            if (locked) guestLock.text = saved ? GuestAccount.Saved : GuestAccount.ChatLockReason;
            PanelWindowSizing.CraftLock(guestLock, locked);
        }
    }
    /// <summary>
    /// Gives the palette colour at index as a lower-case "#rrggbb" string. Stored colours must
    /// match this exact form to be recognised.
    /// </summary>
    string ColorValue(int index) =>
        "#" + ColorUtility.ToHtmlStringRGB(colorValues[index]).ToLowerInvariant();
    /// <summary>
    /// The enum prints by name, so a whisper channel "Bob" yields the prefix followed by
    /// "whisp.bob". Case differences in irc_chan share one key.
    /// </summary>
    static string ColorKey(IRC_UI.ChatChannels channel) =>
        LegacyColorPrefix + channel.chan_type + "." + channel.irc_chan.ToLowerInvariant();
    /// <summary>
    /// Returns null when no index has been saved, meaning stored keys are read without an index
    /// check. Malformed JSON, which JsonUtility reports with ArgumentException, or a missing list
    /// gives an empty set instead.
    /// </summary>
    static HashSet<string> LoadColorKeys()
    {
        if (!PlayerPrefs.HasKey(ColorKeysPreference)) return null;
        try
        {
            var saved = JsonUtility.FromJson<SavedColorKeys>(PlayerPrefs.GetString(ColorKeysPreference));
            if (saved?.keys != null) return new HashSet<string>(saved.keys, StringComparer.Ordinal);
        }
        catch (ArgumentException) { }
        return new HashSet<string>(StringComparer.Ordinal);
    }
    HashSet<string> GetColorKeys()
    {
        // A separate flag is needed because null is itself a valid loaded result and must not
        // trigger another load.
        if (!colorKeysLoaded)
        {
            colorKeys = LoadColorKeys();
            colorKeysLoaded = true;
        }
        return colorKeys;
    }
    static void SaveColorKeys(HashSet<string> keys)
    {
        PlayerPrefs.SetString(ColorKeysPreference, JsonUtility.ToJson(new SavedColorKeys { keys = keys.ToList() }));
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Picks a palette index by channel kind or name, for example 3 for "trade" and 7 for any
    /// unnamed channel. A stored colour replaces it only when it matches a palette entry exactly.
    /// colorValues needs at least eight entries for the fallback to stay in range.
    /// </summary>
    Color ChannelColor(IRC_UI.ChatChannels channel)
    {
        var fallback = channel.chan_type == IRC_UI.channel_type.whisp ? 2
            : channel.irc_chan == "global" ? 0
            : channel.irc_chan == "local" ? 1
            : channel.irc_chan == "trade" ? 3
            : channel.irc_chan == "server" ? 6
            : 7;
        var key = ColorKey(channel);
        var keys = GetColorKeys();
        // A stored key is read only when there is no index or the index lists it. Otherwise an
        // empty string leads to the fallback.
        var stored = keys == null || keys.Contains(key) ? PlayerPrefs.GetString(key) : "";
        if (!string.IsNullOrEmpty(stored))
            for (var i = 0; i < colorValues.Length; i++)
                if (stored == ColorValue(i)) return colorValues[i];
        return colorValues[fallback];
    }
    /// <summary>
    /// Moves the button's text into a label with rich text off, so channel names show literally.
    /// Inserting the dot at position 0 places it before the name.
    /// </summary>
    void AddColorDot(Button choice, Color color)
    {
        var dot = new VisualElement { pickingMode = PickingMode.Ignore };
        dot.AddToClassList("chat-color-dot");
        dot.style.backgroundColor = color;
        choice.Insert(0, dot);
        var label = new Label(choice.text) { enableRichText = false, pickingMode = PickingMode.Ignore };
        label.AddToClassList("chat-choice-name");
        choice.text = "";
        choice.Add(label);
    }
    /// <summary>
    /// Redraws history as well, so existing messages pick up the new colour, then reopens the
    /// colour picker to show the new choice.
    /// </summary>
    void SetChannelColor(IRC_UI.ChatChannels channel, string value)
    {
        SaveChannelColor(channel, value);
        historyRefreshPending = true;
        Refresh();
        ShowPicker("color");
    }
    /// <summary>
    /// A null value deletes the channel's colour. The index is rewritten only if it exists and Add
    /// or Remove actually changed it, so saving the same colour twice writes the index once.
    /// </summary>
    void SaveChannelColor(IRC_UI.ChatChannels channel, string value)
    {
        var key = ColorKey(channel);
        var keys = GetColorKeys();
        if (value == null) PlayerPrefs.DeleteKey(key); else PlayerPrefs.SetString(key, value);
        if (keys != null && (value == null ? keys.Remove(key) : keys.Add(key))) SaveColorKeys(keys);
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Clears the target and hides the overlay. If ShowPlayer lifted the overlay onto the root, it
    /// is moved back and the panel's sorting order is restored.
    /// </summary>
    void HidePlayer()
    {
        playerTarget = null;
        var overlay = root.Q("chat-player-overlay");
        overlay.style.display = DisplayStyle.None;
        if (playerOverlayHome == null) return;
        overlay.RemoveFromClassList("chat-player-standalone");
        overlay.pickingMode = PickingMode.Ignore;
        (tradeHosted ? (VisualElement)window : playerOverlayHome).Add(overlay);
        playerOverlayHome = null;
        document.panelSettings.sortingOrder = frontSortingOrder;
        shownFrontSortingOrder = frontSortingOrder;
        LayoutClose(true);
    }
    /// <summary>
    /// Returns false without opening anything for an empty nickname, for the local player's own
    /// nickname in any case, or while trade-hosted and hidden. Other pickers, the catalog and the
    /// tooltip are closed first.
    /// </summary>
    bool ShowPlayer(string nickname)
    {
        if (tradeHosted && !shown)
            return false;
        if (string.IsNullOrEmpty(nickname) || string.Equals(nickname, source.GetComponent<IRC_engine>().nickName, StringComparison.OrdinalIgnoreCase))
            return false;
        ShowPicker("");
        ShowCatalog(false);
        HideTooltip();
        playerTarget = nickname;
        root.Q<Label>("chat-player-name").text = nickname;
        root.Q<Button>("chat-player-mute").text = source.muted_players.Any(n => string.Equals(n, nickname, StringComparison.OrdinalIgnoreCase)) ? L("ui.chat.unmute", "Unmute") : L("ui.chat.mute", "Mute");
        root.Q<Button>("chat-player-block").text = BlockLabel(nickname);
        var player = helper.LocalPlayerObject;
        // Each action needs the local player object to carry the component that performs it, so
        // these buttons stay disabled until it exists.
        root.Q<Button>("chat-player-block").SetEnabled(player != null && player.GetComponent<PlayerGeneral>() != null);
        root.Q<Button>("chat-player-report").SetEnabled(player != null && player.GetComponent<PlayerGeneral>() != null);
        root.Q<Button>("chat-player-inspect").SetEnabled(player != null && player.GetComponent<PlayerGeneral>() != null);
        root.Q<Button>("chat-player-party").SetEnabled(player != null && player.GetComponent<PlayerGeneral>() != null);
        root.Q<Button>("chat-player-friend").SetEnabled(player != null && player.GetComponent<PlayerFriendsController>() != null);
        var locked = GuestAccount.IsSessionLocked(helper);
        var whisper = root.Q<Button>("chat-player-whisper");
        if (whisper != null)
        {
            whisper.EnableInClassList("ll-btn-locked", locked);
            PanelWindowSizing.CraftLock(whisper, locked);
        }
        var trade = root.Q<Button>("chat-player-trade");
        var canTrade = player != null && player.GetComponent<PlayerInventory>() != null;
        // The lock marking is applied to trade only when trading is possible at all.
        var tradeLocked = canTrade && locked;
        trade.SetEnabled(canTrade);
        trade.EnableInClassList("ll-btn-locked", tradeLocked);
        PanelWindowSizing.CraftLock(trade, tradeLocked);
        var overlay = root.Q("chat-player-overlay");
        // While the panel is hidden, the overlay is moved to the root as a standalone popup that
        // takes pointer input and is raised to OpenSortingOrder. Its home is recorded only on the
        // first move, so a second ShowPlayer keeps the true home. NaN is unequal to every float,
        // itself included.
        if (!shown && playerOverlayHome == null)
        {
            playerOverlayHome = tradeHosted ? tradePopupParent : overlay.parent;
            root.Add(overlay);
            overlay.AddToClassList("chat-player-standalone");
            overlay.pickingMode = PickingMode.Position;
            document.panelSettings.sortingOrder = OpenSortingOrder;
            shownFrontSortingOrder = float.NaN; LayoutClose(true);
        }
        overlay.style.display = DisplayStyle.Flex;
        return true;
    }
    void PlayerAction(string action)
    {
        // The target is copied first because HidePlayer sets playerTarget to null.
        var nickname = playerTarget;
        if (nickname == null) return;
        HidePlayer();
        var player = helper.LocalPlayerObject;
        switch (action)
        {
            case "inspect":
                player?.GetComponent<PlayerGeneral>()?.InspectPlayer(nickname);
                if (shown) { linkedPanelRequested = true; RaiseLinkedPanels(); }
                break;
            case "party":
                player?.GetComponent<PlayerGeneral>()?.InviteToParty(nickname);
                break;
            case "friend":
                player?.GetComponent<PlayerFriendsController>()?.CmdaddFriend(nickname);
                break;
            case "trade":
                // ExplainLock returning true means the action is locked for this session, so
                // nothing is sent.
                if (GuestAccount.ExplainLock(helper, GuestAccount.ActionLockReason)) break;
                player?.GetComponent<PlayerInventory>()?.CmdSendTradeRequest_name(nickname);
                break;
            case "whisper":
                if (GuestAccount.ExplainLock(helper, GuestAccount.ChatLockReason)) break;
                // Reuses an existing whisper channel with this nickname, matched
                // case-insensitively.
                var channel = source.ChatDataList.FirstOrDefault(c =>
                    c.chan_type == IRC_UI.channel_type.whisp
                    && string.Equals(c.user_chan, nickname, StringComparison.OrdinalIgnoreCase));
                if (channel == null)
                {
                    // Opening a new whisper is refused once 12 channels exist. An error is shown
                    // in chat instead.
                    if (source.ChatDataList.Count >= 12)
                    {
                        source.inject_error(L("ui.chat.limit.error", "Max number of channels allowed is 12"));
                        Refresh();
                        break;
                    }
                    source.PrepareNewchannel_UI(nickname, IRC_UI.channel_type.whisp, false);
                    // The lookup is repeated because PrepareNewchannel_UI adds the channel to the
                    // list. It can still be null, which the next check covers.
                    channel = source.ChatDataList.FirstOrDefault(c =>
                        c.chan_type == IRC_UI.channel_type.whisp
                        && string.Equals(c.user_chan, nickname, StringComparison.OrdinalIgnoreCase));
                }
                if (channel != null)
                {
                    // A hidden panel is opened before selecting the channel, so the input can take
                    // focus.
                    if (!shown) Open();
                    SelectChannel(channel);
                    input.Focus();
                }
                break;
            case "mute":
                // Toggles the mute: a nickname already in the list, matched case-insensitively, is
                // unmuted.
                SetMuted(nickname, !source.muted_players.Any(n => string.Equals(n, nickname, StringComparison.OrdinalIgnoreCase)));
                break;
            case "block":
                Block(player?.GetComponent<PlayerGeneral>(), nickname, !source.IsBlocked(nickname));
                break;
            case "report":
                BugReportPanelController.Instance?.OpenReportPlayer(nickname);
                break;
        }
    }
    /// <summary>
    /// Sends the mute command through the chat command path and redraws the muted list if it is the
    /// open picker.
    /// </summary>
    void SetMuted(string nickname, bool muted)
    {
        source.GetComponent<IRC_commands>().IRCCommand((muted ? "/mute " : "/unmute ") + nickname);
        if (pickerMode == "muted") ShowPicker("muted");
        Refresh();
    }
    string BlockLabel(string nickname) =>
        source.IsBlocked(nickname) ? L("ui.mailbox.unblock", "Unblock") : L("ui.mailbox.block", "Block");
    /// <summary>
    /// Tags the request with "chat:" plus a 32-digit hex GUID, and listens only for the reply
    /// carrying that id. The handler is declared before it is assigned so it can unsubscribe itself
    /// on that first reply. It is subscribed before the command is sent. Without a PlayerGeneral
    /// nothing happens.
    /// </summary>
    void Block(PlayerGeneral general, string nickname, bool blocked)
    {
        if (general == null) return;
        var request = "chat:" + Guid.NewGuid().ToString("N");
        Action<string, string, string> done = null;
        done = (id, code, json) =>
        {
            if (id != request) return;
            general.MailReplyReceived -= done;
            if (code == "ok")
                source.AddSystemNotice(string.Format(blocked ? L("ui.chat.block.done", "{0} is blocked. You no longer see their chat, whispers, mail or requests. Unblock in Friends > Blocked players.") : L("ui.chat.unblock.done", "{0} is unblocked."), nickname));
            else source.inject_error(MailboxView.Text("status." + code, MailboxText.Status(code)));
        };
        general.MailReplyReceived += done;
        general.CmdMailBlock(request, nickname, blocked);
    }
    /// <summary>
    /// Swaps the document's text settings for a copy with emoji fallbacks added, keeping the
    /// previous settings in originalTextSettings.
    /// </summary>
    void ConfigureEmojiFonts()
    {
        originalTextSettings = document.panelSettings.textSettings;
        chatTextSettings = EmojiTextSettings(originalTextSettings, "Chat text settings");
        document.panelSettings.textSettings = chatTextSettings;
    }
    public static void EnsureEmojiFallbacks(PanelSettings settings)
    {
        // Each PanelSettings is processed once. ReleaseEmojiFallbacks only drops it from the set,
        // so a later call adds fallbacks again on top of the current settings.
        if (settings == null || emojiPanels.Contains(settings)) return;
        settings.textSettings = EmojiTextSettings(settings.textSettings, settings.name + " emoji text settings");
        emojiPanels.Add(settings);
    }
    public static void ReleaseEmojiFallbacks(PanelSettings settings)
    {
        if (settings != null) emojiPanels.Remove(settings);
    }
    /// <summary>
    /// Clones the given settings, or creates new ones, and builds the emoji fallback list in this
    /// order: emoji sprite assets, the settings' existing fallbacks, then UI Toolkit copies of
    /// TextMeshPro emoji fallbacks and colour-rendered fallback fonts.
    /// </summary>
    static PanelTextSettings EmojiTextSettings(PanelTextSettings original, string name)
    {
        var settings = original != null ? Instantiate(original) : ScriptableObject.CreateInstance<PanelTextSettings>();
        settings.name = name;
        var assets = new List<UnityEngine.TextCore.Text.TextAsset>(EmojiSpriteAssets());
        if (settings.emojiFallbackTextAssets != null) assets.AddRange(settings.emojiFallbackTextAssets);
        var textAssets = (TMP_Settings.emojiFallbackTextAssets ?? new List<TMP_Asset>())
            .Concat(TMP_Settings.fallbackFontAssets?.Where(f =>
                f != null && f.atlasRenderMode == UnityEngine.TextCore.LowLevel.GlyphRenderMode.COLOR).Cast<TMP_Asset>() ?? Enumerable.Empty<TMP_Asset>())
            .Distinct();
        foreach (var textAsset in textAssets)
        {
            // Only TextMeshPro font assets with a source font file can be converted. Sprite assets
            // and other entries are skipped.
            if (textAsset is not TMP_FontAsset font || font.sourceFontFile == null) continue;
            // Converted fonts are cached per TextMeshPro font. The null check also catches a
            // cached asset that Unity has destroyed, and recreates it.
            if (!emojiFonts.TryGetValue(font, out var emoji) || emoji == null)
            {
                emoji = UnityEngine.TextCore.Text.FontAsset.CreateFontAsset(font.sourceFontFile,
                    (int)font.faceInfo.pointSize, font.atlasPadding, font.atlasRenderMode,
                    font.atlasWidth, font.atlasHeight, UnityEngine.TextCore.Text.AtlasPopulationMode.Dynamic, true);
                emoji.name = font.name;
                emojiFonts[font] = emoji;
            }
            assets.Add(emoji);
        }
        settings.emojiFallbackTextAssets = assets;
        settings.defaultSpriteAsset = EmojiSpriteAssets().FirstOrDefault();
        return settings;
    }
    /// <summary>
    /// Leaves the all-channels view and forces a history redraw. The overlay and pickers close
    /// before the destination changes.
    /// </summary>
    void SelectChannel(IRC_UI.ChatChannels channel)
    {
        CloseLinkedItem();
        allChannels = false;
        historyRefreshPending = true;
        HidePlayer();
        ShowPicker("");
        ChooseDestination(channel);
        ShowCatalog(false);
        Refresh();
    }
    /// <summary>
    /// Returns the cached ordering unless the channel list changed in count, or at any index in
    /// reference, name or type, or channelOrder differs from the copy taken at the last rebuild.
    /// </summary>
    List<IRC_UI.ChatChannels> OrderedChannels()
    {
        var changed = channelInputs.Count != source.ChatDataList.Count || shownChannelOrder.Count != channelOrder.Count;
        for (var i = 0; !changed && i < channelInputs.Count; i++)
        {
            // Indexing is in range because the counts were already found equal.
            var channel = source.ChatDataList[i];
            var input = channelInputs[i];
            changed = channel != input.Item1 || channel.irc_chan != input.Item2 || channel.chan_type != input.Item3;
        }
        for (var i = 0; !changed && i < channelOrder.Count; i++) changed = channelOrder[i] != shownChannelOrder[i];
        if (!changed) return orderedChannels;
        // The first order puts global, local, trade, whispers, server and system ahead of the
        // rest. OrderBy is stable, so whispers keep their list order among themselves.
        if (channelOrder.Count == 0)
            channelOrder.AddRange(source.ChatDataList.OrderBy(c => c.irc_chan == "global" ? 0 : c.irc_chan == "local" ? 1 : c.irc_chan == "trade" ? 2 :
                c.chan_type == IRC_UI.channel_type.whisp ? 3 : c.irc_chan == "server" ? 4 : c.irc_chan == "system" ? 5 : 6).Select(c => c.irc_chan));
        foreach (var channel in source.ChatDataList)
            if (!channelOrder.Contains(channel.irc_chan)) channelOrder.Add(channel.irc_chan);
        orderedChannels.Clear();
        // Position comes from the index of irc_chan, so channels sharing an irc_chan sort
        // together.
        orderedChannels.AddRange(source.ChatDataList.OrderBy(c => channelOrder.IndexOf(c.irc_chan)));
        channelInputs.Clear();
        foreach (var channel in source.ChatDataList) channelInputs.Add((channel, channel.irc_chan, channel.chan_type));
        shownChannelOrder.Clear(); shownChannelOrder.AddRange(channelOrder);
        return orderedChannels;
    }
    /// <summary>
    /// Gives 0 for a channel with no unread entry.
    /// </summary>
    int Unread(IRC_UI.ChatChannels c) => source.UnreadChat.TryGetValue(c, out var n) ? n : 0;
    /// <summary>
    /// Shows every channel at once. If the active channel is missing or cannot be written to, the
    /// first channel in display order that allows talking becomes active. History then scrolls to
    /// the bottom.
    /// </summary>
    void SelectAll()
    {
        CloseLinkedItem();
        allChannels = true;
        historyRefreshPending = true;
        ShowCatalog(false);
        ShowPicker("");
        HidePlayer();
        if (source.FetchActiveChannel() == null || !source.AllowedToTalk(source.FetchActiveChannel().irc_chan)) {
            var target = OrderedChannels().FirstOrDefault(c => source.AllowedToTalk(c.irc_chan));
            if (target != null) source.SelectChannel(target);
        }
        // The scroller's highValue is the largest offset, so this shows the newest messages. Max
        // with 0 avoids a negative offset.
        history.scrollOffset = new Vector2(0f, Mathf.Max(0f, history.verticalScroller.highValue));
        Refresh();
    }
}
