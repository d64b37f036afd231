/*
 * Runs the chat panel's compact window, its pickers and its localized text. Drag and resize
 * handlers keep the active pointer id in closure variables. They write customPosition and
 * customSize, call ApplyWindowBounds, and save to PlayerPrefs on release. ShowPicker clears and
 * rebuilds one shared grid from PickerRows, filtered by the channel search and paged by
 * channelPickerCapacity. Row callbacks often call ShowPicker again to redraw the grid.
 * RefreshChatText is handed to the localized tree as its refresh callback, so tooltips and dynamic
 * labels are set again on each language refresh.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed partial class ChatPanelController : MonoBehaviour
{
    /// <summary>
    /// Adds pointer handlers to the header so the compact window can be dragged. The closure
    /// variables are per header: owner is -1 when no pointer holds the drag, and startPos is the
    /// window position when the press began.
    /// </summary>
    void AttachWindowDrag(VisualElement header)
    {
        if (header == null) return;
        int owner = -1; bool dragged = false; Vector2 startPointer = Vector2.zero; Vector2 startPos = Vector2.zero;
        header.RegisterCallback<PointerDownEvent>(e => {
            // Only a left press on a shown compact window starts a drag, and only while no other
            // pointer owns it; presses on interactive header children are left to those children.
            if (!UsesCompactWindow || !shown || owner >= 0 || e.button != 0) return;
            if (IsInteractiveHeaderTarget(e.target as VisualElement, header)) return;
            owner = e.pointerId; dragged = false; startPointer = e.position; startPos = CurrentWindowPosition();
            PointerCaptureHelper.CapturePointer(header, owner); e.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(e => {
            if (owner != e.pointerId || !UsesCompactWindow) return;
            Vector2 delta = (Vector2)e.position - startPointer;
            // The squared pointer distance must reach WindowInset before anything moves, so a
            // plain click on the header does not shift or save the window.
            if (!dragged && delta.sqrMagnitude < WindowInset) return;
            dragged = true;
            Vector2 canvas = CurrentCanvas();
            Vector2 size = CurrentWindowSize(canvas);
            hasCustomPosition = true;
            // x follows the pointer while y is moved against pointer y; both are clamped so the
            // window stays on the canvas, and Max(0) keeps the range valid when the window is
            // larger than the canvas. Example: canvas width 1920, window 600, start x 1300, delta
            // 100 gives 1400, clamped to 1320.
            customPosition = new Vector2(Mathf.Clamp(startPos.x + delta.x, 0f, Mathf.Max(0f, canvas.x - size.x)),
                                         Mathf.Clamp(startPos.y - delta.y, 0f, Mathf.Max(0f, canvas.y - size.y)));
            ApplyWindowBounds(canvas);
            e.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(e => {
            if (owner != e.pointerId) return;
            owner = -1; PointerCaptureHelper.ReleasePointer(header, e.pointerId);
            // The position is saved only after a real drag, so a click on the header leaves the
            // stored preferences alone.
            if (dragged) { PlayerPrefs.SetFloat(PositionXPreference, customPosition.x); PlayerPrefs.SetFloat(PositionYPreference, customPosition.y); PlayerPrefs.Save(); }
            e.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        // A cancelled pointer releases the capture and frees the drag without saving anything.
        header.RegisterCallback<PointerCancelEvent>(e => { if (owner == e.pointerId) { owner = -1; PointerCaptureHelper.ReleasePointer(header, e.pointerId); } }, TrickleDown.NoTrickleDown);
        // When capture is already lost, only the owner is cleared, because there is nothing left
        // to release.
        header.RegisterCallback<PointerCaptureOutEvent>(e => { if (owner == e.pointerId) owner = -1; }, TrickleDown.NoTrickleDown);
    }

    /// <summary>
    /// Creates four edge handles and the top-right and bottom-right corners; dx and dy give which
    /// edges move (1 or -1) or stay fixed (0).
    /// </summary>
    void AttachWindowResizeHandles()
    {
        AddResizeHandle("chat-resize-top", "chat-resize-top", 0, 1);
        AddResizeHandle("chat-resize-right", "chat-resize-right", 1, 0);
        AddResizeHandle("chat-resize-bottom", "chat-resize-bottom", 0, -1);
        AddResizeHandle("chat-resize-left", "chat-resize-left", -1, 0);
        AddResizeHandle("chat-resize-tr", "chat-resize-tr", 1, 1);
        AddResizeHandle("chat-resize-br", "chat-resize-br", 1, -1);
    }

    /// <summary>
    /// Builds one resize handle inside the window and wires it the same way as the header drag, but
    /// it changes size as well as position.
    /// </summary>
    void AddResizeHandle(string id, string styleClass, int dx, int dy)
    {
        var handle = new VisualElement { name = id };
        handle.AddToClassList("chat-resize-handle"); handle.AddToClassList(styleClass); window.Add(handle);
        int owner = -1; bool resized = false; Vector2 startPointer = Vector2.zero, startPos = Vector2.zero, startSize = Vector2.zero;
        handle.RegisterCallback<PointerDownEvent>(e => {
            if (!UsesCompactWindow || !shown || owner >= 0 || e.button != 0) return;
            owner = e.pointerId; resized = false; startPointer = e.position;
            Vector2 canvas = CurrentCanvas();
            startPos = CurrentWindowPosition(); startSize = CurrentWindowSize(canvas);
            // Records, before the size changes, whether the history scroller is within 4 units of
            // its end.
            followBottomAfterResize = history.verticalScroller.highValue - history.verticalScroller.value < 4f;
            // StopImmediatePropagation keeps other handlers from also reacting to a press meant
            // for resizing.
            PointerCaptureHelper.CapturePointer(handle, owner); e.StopImmediatePropagation();
        }, TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerMoveEvent>(e => {
            if (owner != e.pointerId || !UsesCompactWindow) return;
            Vector2 delta = (Vector2)e.position - startPointer;
            if (!resized && delta.sqrMagnitude < WindowInset) return;
            resized = true;
            Vector2 canvas = CurrentCanvas();
            // Minimum width is 560 and minimum height is MinimumHeight, but neither may be larger
            // than the canvas, which is floored at 0.
            float minW = Mathf.Min(560f, Mathf.Max(0f, canvas.x));
            float minH = Mathf.Min(MinimumHeight, Mathf.Max(0f, canvas.y));
            float x = startPos.x, y = startPos.y, width = startSize.x, height = startSize.y;
            // Right edge: x stays put and width follows the pointer, up to the canvas edge and
            // never below the minimum.
            if (dx > 0) { float maxW = Mathf.Max(minW, canvas.x - x); width = Mathf.Clamp(startSize.x + delta.x, minW, maxW); }
            else if (dx < 0) { float right = startPos.x + startSize.x; width = Mathf.Clamp(startSize.x - delta.x, minW, Mathf.Max(minW, right)); x = right - width; }
            // Top edge: y stays fixed and height grows when the pointer moves up (negative
            // delta.y), capped at canvas.y - y.
            if (dy > 0) { float maxH = Mathf.Max(minH, canvas.y - y); height = Mathf.Clamp(startSize.y - delta.y, minH, maxH); }
            else if (dy < 0) { float bottom = startPos.y + startSize.y; height = Mathf.Clamp(startSize.y + delta.y, minH, Mathf.Max(minH, bottom)); y = bottom - height; }
            // Both flags are set so ApplyWindowBounds uses the custom values in place of the size
            // presets.
            hasCustomPosition = true; hasCustomSize = true;
            customPosition = new Vector2(x, y); customSize = new Vector2(width, height);
            ApplyWindowBounds(canvas);
            e.StopImmediatePropagation();
        }, TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerUpEvent>(e => {
            if (owner != e.pointerId) return; owner = -1; PointerCaptureHelper.ReleasePointer(handle, e.pointerId);
            // All four values are saved together, and only after a real resize.
            if (resized) { PlayerPrefs.SetFloat(PositionXPreference, customPosition.x); PlayerPrefs.SetFloat(PositionYPreference, customPosition.y); PlayerPrefs.SetFloat(CustomWidthPreference, customSize.x); PlayerPrefs.SetFloat(CustomHeightPreference, customSize.y); PlayerPrefs.Save(); }
            e.StopImmediatePropagation();
        }, TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerCancelEvent>(e => { if (owner == e.pointerId) { owner = -1; PointerCaptureHelper.ReleasePointer(handle, e.pointerId); } }, TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerCaptureOutEvent>(e => { if (owner == e.pointerId) owner = -1; }, TrickleDown.NoTrickleDown);
    }

    /// <summary>
    /// Each Escape press closes one layer, checked in this order: item preview, player card,
    /// tooltip, picker, catalog. After those, a compact window only loses focus, a trade-hosted
    /// chat blurs its input, and otherwise the chat closes.
    /// </summary>
    void HandleEscape(KeyDownEvent e)
    {
        if (ItemDescriptionBridge.ChatPreviewOpen)
            CloseLinkedItem();
        else if (playerTarget != null)
            HidePlayer();
        else if (tooltipShown)
            HideTooltip();
        else if (pickerMode.Length > 0)
            ShowPicker("");
        else if (catalogShown)
            ShowCatalog(false);
        else if (UsesCompactWindow)
        {
            var focused = root.focusController?.focusedElement as VisualElement;
            focused?.Blur();
        }
        else if (tradeHosted)
            input.Blur();
        else Close();
        // The key is marked as used so other menu Escape handling does not also act on this press.
        MenuEscape.ConsumeEscape();
        e.StopImmediatePropagation();
    }

    /// <summary>
    /// Switches between the small and large presets. This drops maximize and any custom size,
    /// deleting their saved values, but keeps a custom position.
    /// </summary>
    void ToggleWindowSize()
    {
        // The scroll position is read before the layout changes.
        followBottomAfterResize = history.verticalScroller.highValue - history.verticalScroller.value < 4f;
        maximizedWindow = false;
        hasCustomSize = false;
        largeWindow = !largeWindow;
        PlayerPrefs.SetInt(MaximizedPreference, 0);
        PlayerPrefs.DeleteKey(CustomWidthPreference); PlayerPrefs.DeleteKey(CustomHeightPreference);
        PlayerPrefs.SetInt(SizePreference, largeWindow ? 1 : 0); PlayerPrefs.Save();
        // The compact class is checked again after the flags change, then the buttons, input
        // registration and layout follow.
        root.EnableInClassList("chat-compact", UsesCompactWindow);
        UpdateResizeButton();
        UpdateMaximizeButton();
        SyncInputRegistration();
        LayoutChatWindow(CurrentCanvas());
    }

    /// <summary>
    /// Maximize only flips its own flag, so largeWindow and any custom size are still there when
    /// the window is restored.
    /// </summary>
    void ToggleMaximizeWindow()
    {
        followBottomAfterResize = history.verticalScroller.highValue - history.verticalScroller.value < 4f;
        maximizedWindow = !maximizedWindow;
        PlayerPrefs.SetInt(MaximizedPreference, maximizedWindow ? 1 : 0);
        PlayerPrefs.Save();
        root.EnableInClassList("chat-compact", UsesCompactWindow);
        UpdateMaximizeButton();
        SyncInputRegistration();
        LayoutChatWindow(CurrentCanvas());
    }

    void UpdateResizeButton()
    {
        if (resizeButton == null) return;
        // The button shows the action it will perform: "−" shrinks a large window and "+" enlarges
        // a small one.
        resizeButton.text = largeWindow ? "−" : "+";
        resizeButton.tooltip = largeWindow ? L("ui.settings.small", "Small") : L("ui.items.density.large", "Large");
    }

    void UpdateMaximizeButton()
    {
        if (maximizeButton == null) return;
        maximizeButton.text = maximizedWindow ? "><" : "[]";
        maximizeButton.tooltip = maximizedWindow ? L("ui.chat.restore", "Restore") : L("ui.chat.maximize", "Maximize");
    }

    /// <summary>
    /// Shorthand for a localized string, with the English fallback used by every lookup in this
    /// file.
    /// </summary>
    static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    /// <summary>
    /// Creates the localized tree with RefreshChatText as its refresh callback. Then it binds
    /// static labels by key and fallback, and binds dynamic labels through lambdas that are read
    /// again on each refresh.
    /// </summary>
    void LocalizeChat()
    {
        localization = new Assets.SimpleLocalization.LocalizedVisualTree(root, RefreshChatText);
        localization.Bind(root.Q<TextElement>("chat-title"), "ui.chat.title", "Chat");
        localization.Bind(root.Q<TextElement>("chat-empty"), "ui.chat.empty", "No messages in this channel.");
        localization.Bind(root.Q<TextElement>("chat-catalog-heading"), "ui.chat.channels", "Channels");
        localization.Bind(root.Q<TextElement>("chat-order"), "ui.chat.order", "Order channels");
        localization.Bind(root.Q<TextElement>("chat-colors"), "ui.chat.colors", "Channel colors");
        localization.Bind(root.Q<TextElement>("chat-muted"), "ui.chat.muted", "Muted players");
        localization.Bind(root.Q<TextElement>("chat-catalog-empty"), "ui.chat.catalog.empty", "Channels are unavailable.");
        localization.Bind(root.Q<TextElement>("chat-catalog-prev"), "ui.chat.previous", "Previous");
        localization.Bind(root.Q<TextElement>("chat-catalog-next"), "ui.chat.next", "Next");
        localization.Bind(root.Q<TextElement>("chat-add-channel"), "ui.chat.channel.add", "Add channel");
        localization.Bind(root.Q<TextElement>("chat-picker-prev"), "ui.chat.previous", "Previous");
        localization.Bind(root.Q<TextElement>("chat-picker-next"), "ui.chat.next", "Next");
        localization.Bind(root.Q<TextElement>("chat-limit"), "ui.chat.limit", "Up to 12 channels");
        localization.Bind(root.Q<TextElement>("chat-leave"), "ui.chat.leave", "Leave");
        localization.Bind(root.Q<TextElement>("chat-earlier"), "ui.chat.earlier", "Move up");
        localization.Bind(root.Q<TextElement>("chat-later"), "ui.chat.later", "Move down");
        localization.Bind(root.Q<TextElement>("chat-picker-close"), "ui.chat.back", "Back");
        localization.Bind(root.Q<TextElement>("chat-catalog-close"), "ui.chat.back", "Back");
        localization.Bind(root.Q<TextElement>("chat-channels"), "ui.chat.manage", "Manage channels");
        localization.Bind(root.Q<TextElement>("chat-player-inspect"), "ui.chat.inspect", "Inspect");
        localization.Bind(root.Q<TextElement>("chat-player-whisper"), "ui.chat.whisper", "Whisper");
        localization.Bind(root.Q<TextElement>("chat-player-friend"), "ui.chat.friend", "Add Friend");
        localization.Bind(root.Q<TextElement>("chat-player-party"), "ui.chat.party", "Invite to Party");
        localization.Bind(root.Q<TextElement>("chat-player-trade"), "ui.chat.trade", "Trade");
        localization.Bind(root.Q<TextElement>("chat-player-report"), "ui.friends.action.report", "Report player");
        localization.Bind(root.Q<TextElement>("chat-player-note"), "ui.chat.mute.hint", "Mute hides this player's chat messages.");
        localization.Bind(root.Q<TextElement>("chat-tooltip-close"), "ui.chat.close", "Close");
        localization.Bind(root.Q<TextElement>("chat-send"), "ui.chat.send", "Send");
        localization.Bind(root.Q<TextElement>("chat-danger-close"), "ui.chat.close.hint", "Close chat");
        // The guest lock text comes from GuestAccount each time rather than from a fixed key.
        localization.Bind(root.Q<TextElement>("chat-guest-lock"), () => GuestAccount.ChatLockDisplayReason(helper));
        // The mute button reads Unmute when playerTarget is already in muted_players, compared
        // without regard to case.
        localization.Bind(root.Q<Button>("chat-player-mute"), () =>
            source.muted_players.Any(n => string.Equals(n, playerTarget, StringComparison.OrdinalIgnoreCase)) ? L("ui.chat.unmute", "Unmute") : L("ui.chat.mute", "Mute"));
        localization.Bind(root.Q<Button>("chat-player-block"), () => BlockLabel(playerTarget));
        localization.Bind(root.Q<Label>("chat-picker-title"), () => PickerTitle());
        // Runs once now so the text is correct before any language change happens.
        RefreshChatText();
    }

    /// <summary>
    /// Shows the picker in a mode, or hides it for "". List modes page their rows by the picker's
    /// capacity and follow the channel search.
    /// </summary>
    void ShowPicker(string mode)
    {
        // A null mode is treated as "" and hides the picker.
        mode = mode ?? "";
        // The page is reset only when the mode changes, so row callbacks that call ShowPicker with
        // the same mode keep the current page.
        if (mode != pickerMode) channelPickerPage = 0;
        pickerMode = mode;
        VisualElement picker = root.Q("chat-picker");
        VisualElement grid = root.Q("chat-picker-grid");
        // Bindings on the old grid children are dropped before Clear, so refreshes do not touch
        // removed elements.
        localization?.Unbind(grid);
        grid.Clear();
        picker.style.display = mode.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q<Label>("chat-picker-title").text = PickerTitle();
        // The reorder buttons start disabled; only order mode enables them further down.
        root.Q<Button>("chat-earlier")?.SetEnabled(false);
        root.Q<Button>("chat-later")?.SetEnabled(false);
        if (mode.Length == 0) return;
        if (mode == "react") { FillReactionPicker(); return; }
        if (mode == "emoji")
        {
            // The emoji grid shows every EmojiChoices entry, with no paging and no search filter.
            for (int i = 0; i < EmojiChoices.Length; i++)
            {
                string emoji = EmojiChoices[i];
                Button choice = ReactionButton(emoji, () => InsertEmoji(emoji), false);
                choice.name = "chat-emoji-" + i;
                choice.AddToClassList("chat-reaction-choice");
                grid.Add(choice);
            }
            return;
        }
        var rows = PickerRows(mode);
        string search = root.Q<TextField>("chat-search")?.value ?? "";
        // The search is a case-insensitive substring match on each row's text, not on the label
        // shown.
        if (search.Length > 0) rows = rows.Where(row => row.text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        int capacity = Mathf.Max(1, channelPickerCapacity);
        // For example, 25 rows at capacity 10 give 3 pages; if the search then leaves 4 rows, the
        // saved page is clamped back to 0.
        int pages = Mathf.Max(1, Mathf.CeilToInt(rows.Count / (float)capacity));
        channelPickerPage = Mathf.Clamp(channelPickerPage, 0, pages - 1);
        // Only the rows on the visible page run their build action.
        foreach (var row in rows.Skip(channelPickerPage * capacity).Take(capacity))
        {
            var slot = new VisualElement();
            slot.AddToClassList("chat-choice-row");
            row.build(slot);
            grid.Add(slot);
        }
        if (rows.Count == 0 && mode == "muted")
            grid.Add(new Label(L("ui.chat.muted.none", "No muted players.")));
        Button previous = root.Q<Button>("chat-picker-prev"), next = root.Q<Button>("chat-picker-next");
        // Previous and Next are hidden when everything fits on one page.
        previous.style.display = next.style.display = pages > 1 ? DisplayStyle.Flex : DisplayStyle.None;
        previous.SetEnabled(channelPickerPage > 0);
        next.SetEnabled(channelPickerPage + 1 < pages);
        if (mode == "order")
        {
            // With no channel picked, index is -1, so both reorder buttons stay disabled.
            int index = channelOrder.IndexOf(orderChannel);
            root.Q<Button>("chat-earlier")?.SetEnabled(index > 0);
            root.Q<Button>("chat-later")?.SetEnabled(index >= 0 && index + 1 < channelOrder.Count);
        }
        if (mode == "muted") SizeMuteTargets();
    }

    // The rows of a list mode: the text the search matches and how the row is built.
    List<(string text, Action<VisualElement> build)> PickerRows(string mode)
    {
        // Each row pairs its search text with a build action that fills a slot, so building waits
        // until a row is actually shown.
        var rows = new List<(string, Action<VisualElement>)>();
        // Local helper that creates the shared choice button, marks it as selected, and adds an
        // optional colour dot.
        Button Choice(VisualElement slot, string name, string text, Action choose, bool selected, Color? dot)
        {
            var choice = new Button(choose) { name = name, text = text };
            choice.AddToClassList("chat-choice");
            choice.EnableInClassList("selected", selected);
            Decorate(choice);
            if (dot.HasValue) AddColorDot(choice, dot.Value);
            slot.Add(choice);
            return choice;
        }
        // The active channel is read once and reused for every row's selected state.
        IRC_UI.ChatChannels active = source.FetchActiveChannel();
        switch (mode)
        {
            case "channels":
                // The "all" row comes first and is selected while allChannels is set.
                rows.Add((AllTabText(), slot => { Choice(slot, "chat-choice-all", AllTabText(), SelectAll, allChannels, null); AddPinControl(slot, "all", "all"); }));
                foreach (IRC_UI.ChatChannels channel in OrderedChannels())
                {
                    IRC_UI.ChatChannels c = channel;
                    // The label adds the unread count, for example "Trade (3)", but the search
                    // text stays the bare channel name.
                    string text = c.user_chan + (Unread(c) > 0 ? " (" + Unread(c) + ")" : "");
                    rows.Add((c.user_chan, slot =>
                    {
                        Choice(slot, "chat-choice-" + c.irc_chan, text, () => SelectChannel(c), !allChannels && ReferenceEquals(c, active), ChannelColor(c));
                        AddPinControl(slot, TabIdentity(c), c.irc_chan);
                    }));
                }
                break;
            case "destination":
                // A whisper partner kept from before a reconnect is offered first; choosing it
                // keeps the draft going to that partner.
                if (reconnectWhisper != null)
                {
                    string partner = reconnectWhisper;
                    rows.Add((partner, slot => Choice(slot, "chat-choice-whisper", partner, () =>
                    {
                        // The draft keeps going to the whisper partner through the presence check.
                        draftNeedsDestination = false;
                        ShowPicker("");
                        Refresh();
                    }, false, null)));
                }
                // Only channels the source allows talking in are offered as destinations.
                foreach (IRC_UI.ChatChannels channel in OrderedChannels().Where(c => source.AllowedToTalk(c.irc_chan)))
                {
                    IRC_UI.ChatChannels c = channel;
                    rows.Add((c.user_chan, slot => Choice(slot, "chat-choice-" + c.irc_chan, c.user_chan, () =>
                    {
                        ShowPicker("");
                        ChooseDestination(c);
                        Refresh();
                    }, !draftNeedsDestination && ReferenceEquals(c, active), ChannelColor(c))));
                }
                break;
            case "colors":
                foreach (IRC_UI.ChatChannels channel in OrderedChannels())
                {
                    IRC_UI.ChatChannels c = channel;
                    rows.Add((c.user_chan, slot => Choice(slot, "chat-choice-" + c.irc_chan, c.user_chan, () =>
                    {
                        // Remembers which channel to colour and moves to the single-channel colour
                        // list.
                        colorChannel = c.irc_chan;
                        ShowPicker("color");
                    }, false, ChannelColor(c))));
                }
                break;
            case "color":
                // If colorChannel matches no channel, the color mode has no rows.
                IRC_UI.ChatChannels colored = source.ChatDataList.FirstOrDefault(c => c.irc_chan == colorChannel);
                if (colored == null) break;
                Color current = ChannelColor(colored);
                // The loop stops at the shorter of ColorNames and colorValues.
                for (int i = 0; i < ColorNames.Length && i < colorValues.Length; i++)
                {
                    int index = i;
                    string name = L("ui.chat.color." + ColorNames[i].ToLowerInvariant(), ColorNames[i]);
                    rows.Add((name, slot => Choice(slot, "chat-color-" + index, name,
                        () => SetChannelColor(colored, ColorValue(index)), current == colorValues[index], colorValues[index])));
                }
                string reset = L("ui.chat.color.default", "Default");
                // Default passes null to SetChannelColor instead of a colour.
                rows.Add((reset, slot => Choice(slot, "chat-color-default", reset, () => SetChannelColor(colored, null), false, null)));
                break;
            case "order":
                foreach (IRC_UI.ChatChannels channel in OrderedChannels())
                {
                    IRC_UI.ChatChannels c = channel;
                    rows.Add((c.user_chan, slot => Choice(slot, "chat-choice-" + c.irc_chan, c.user_chan, () =>
                    {
                        // Picking a channel marks it for Move up/Move down and redraws the order
                        // list on the same page.
                        orderChannel = c.irc_chan;
                        ShowPicker("order");
                    }, orderChannel == c.irc_chan, ChannelColor(c))));
                }
                break;
            case "muted":
                // A snapshot of muted_players is taken, so later changes to the list do not affect
                // this loop.
                foreach (string nickname in source.muted_players.ToList())
                {
                    string muted = nickname;
                    rows.Add((muted, slot =>
                    {
                        // Rich text is turned off so a nickname is shown exactly as written.
                        slot.Add(new Label(muted) { enableRichText = false });
                        Choice(slot, "chat-unmute-" + muted, L("ui.chat.unmute", "Unmute"), () => SetMuted(muted, false), false, null);
                    }));
                }
                break;
        }
        return rows;
    }

    // The picked channel becomes the one the draft goes to.
    void ChooseDestination(IRC_UI.ChatChannels channel)
    {
        // A null channel is ignored and leaves the draft state unchanged.
        if (channel == null) return;
        draftNeedsDestination = false;
        // A channel picked by hand replaces the whisper partner kept from before a reconnect.
        reconnectWhisper = null;
        // The source's selected channel is the draft's destination from now on.
        source.SelectChannel(channel);
    }

    // Moves the channel picked in the order list one place earlier or later and saves the order.
    void MoveOrderChannel(int step)
    {
        // The returned list is thrown away; channelOrder is read only after this call.
        OrderedChannels();
        int index = channelOrder.IndexOf(orderChannel);
        int target = index + step;
        // Moves that go out of range do nothing, for example index 0 with step -1, and so do moves
        // when no channel is picked.
        if (index < 0 || target < 0 || target >= channelOrder.Count) return;
        channelOrder.RemoveAt(index);
        channelOrder.Insert(target, orderChannel);
        // The order is saved as channel ids joined by "|", and tabsDirty makes the tabs rebuild.
        PlayerPrefs.SetString(OrderPreference, string.Join("|", channelOrder));
        PlayerPrefs.Save();
        tabsDirty = true;
        ShowPicker("order");
        Refresh();
    }

    // Puts the emoji over the selection the field had when the emoji button was pressed.
    void InsertEmoji(string emoji)
    {
        string value = input.value ?? "";
        // The stored cursor and selection are clamped because the text may have become shorter
        // since the emoji button was pressed.
        int first = Mathf.Clamp(emojiCursor, 0, value.Length), second = Mathf.Clamp(emojiSelection, 0, value.Length);
        // The two ends are put in order, since the selection can run backwards.
        int start = Mathf.Min(first, second), end = Mathf.Max(first, second);
        // Example: "hello" with cursor 4 and selection 1 gives start 1 and end 4, so the result is
        // "h", the emoji, then "o".
        input.value = value.Substring(0, start) + emoji + value.Substring(end);
        // The caret moves to just after the emoji, counted in UTF-16 units.
        emojiCursor = emojiSelection = start + emoji.Length;
        ShowPicker("");
        // The input is focused before SelectRange so the caret lands inside the field.
        FocusInput();
        input.SelectRange(emojiCursor, emojiCursor);
    }

    string PickerTitle()
    {
        if (pickerMode == "emoji") return L("ui.chat.emoji", "Choose emoji");
        if (pickerMode == "react") return L("ui.chat.react.add", "Add reaction");
        if (pickerMode == "destination") return L("ui.chat.destination", "Send to");
        if (pickerMode == "order") return L("ui.chat.order", "Order channels");
        if (pickerMode == "colors") return L("ui.chat.colors", "Channel colors");
        if (pickerMode == "muted") return L("ui.chat.muted", "Muted players");
        if (pickerMode == "color")
        {
            // The single-colour list is titled with the channel's display name, or left empty if
            // the channel is gone.
            var channel = source.ChatDataList.FirstOrDefault(c => c.irc_chan == colorChannel)?.user_chan;
            return channel == null ? "" : channel;
        }
        // Channels mode, and any other mode, shows the generic title.
        return L("ui.chat.open", "Open channels");
    }

    void RefreshChatText()
    {
        // Called by the localized tree on each refresh, and once by LocalizeChat.
        language = Assets.SimpleLocalization.LocalizationManager.Language;
        root.Q<TextField>("chat-search").textEdition.placeholder = L("ui.chat.search", "Find channel");
        root.Q("chat-close").tooltip = L("ui.chat.close.hint", "Close chat");
        UpdateResizeButton();
        UpdateMaximizeButton();
        root.Q("chat-player-close").tooltip = L("ui.chat.close", "Close");
        // Marked invalid before RefreshCompose so the compose area is rebuilt with the new
        // language.
        composePresentationValid = false;
        RefreshCompose(source.FetchActiveChannel(), language);
        emojiButton.tooltip = L("ui.chat.emoji", "Choose emoji");
        destinationButton.tooltip = L("ui.chat.destination", "Send to");
        var everything = root.Q<Button>("chat-select-all");
        if (everything != null) everything.tooltip = L("ui.chat.all", "All channels");
        // Colour buttons are looked up by index, and each one that exists gets its localized
        // tooltip.
        for (int c = 0; c < ColorNames.Length; c++)
        {
            var colour = root.Q<Button>("chat-color-" + c);
            if (colour != null) colour.tooltip = L("ui.chat.color." + c, ColorNames[c]);
        }
        var reset = root.Q<Button>("chat-color-reset");
        if (reset != null) reset.tooltip = L("ui.chat.color.reset", "Reset to default");
        // Cleared so the next comparison cannot match the value from before the refresh.
        catalogSignature = null;
        // An open tooltip gets its text again from its provider and is placed again on the next
        // scheduler tick, after the new text has been laid out.
        if (tooltipShown && tooltipText != null)
        {
            var card = tooltipText();
            root.Q<Label>("chat-tooltip-title").text = card.Item1;
            root.Q<Label>("chat-tooltip-copy").text = card.Item2;
            root.Q("chat-tooltip-overlay").schedule.Execute(PositionTooltip);
        }
    }

    void RefreshGuestState()
    {
        // A session counts as saved only when it is locked and the account is no longer a guest.
        cachedGuestLocked = GuestAccount.IsSessionLocked(helper);
        cachedGuestSaved = cachedGuestLocked && !GuestAccount.IsGuest;
        // Guest state changes the compose area, so its presentation is marked for rebuilding.
        composePresentationValid = false;
    }

    void CacheComposeReferences()
    {
        composeRoot = root;
        sendButton = root.Q<Button>("chat-send");
        emojiButton = root.Q<Button>("chat-emoji");
        destinationButton = root.Q<Button>("chat-destination");
        leaveButton = root.Q<Button>("chat-leave");
        guestLock = root.Q<Button>("chat-guest-lock");
        // The compose box is found by its style class rather than by name.
        composeBox = root.Q(null, "chat-compose-box");
        destinationDot = root.Q("chat-destination-dot");
        viewDot = root.Q("chat-view-dot");
        // The flag makes sure the guest-state handler is added only once, even if references are
        // cached again.
        if (!guestStateSubscribed)
        {
            GuestAccount.StateChanged += RefreshGuestState;
            guestStateSubscribed = true;
        }
        // The guest fields are filled right away instead of waiting for the first StateChanged
        // event.
        RefreshGuestState();
    }
}
