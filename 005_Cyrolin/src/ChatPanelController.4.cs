using Mirror;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed partial class ChatPanelController : MonoBehaviour
{
    void AttachWindowDrag(VisualElement header)
    {
        if (header == null) return;
        int owner = -1; bool dragged = false; Vector2 startPointer = Vector2.zero; Vector2 startPos = Vector2.zero;
        header.RegisterCallback<PointerDownEvent>(e => {
            // Only one pointer can own a drag at a time, and only the primary button starts it.
            // Presses on header controls are left to those controls.
            if (!UsesCompactWindow || !shown || owner >= 0 || e.button != 0) return;
            if (IsInteractiveHeaderTarget(e.target as VisualElement, header)) return;
            // The start pointer and position are captured once, and each move is computed from
            // them rather than step by step, so rounding never builds up.
            owner = e.pointerId; dragged = false; startPointer = e.position; startPos = CurrentWindowPosition();
            PointerCaptureHelper.CapturePointer(header, owner); e.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerMoveEvent>(e => {
            if (owner != e.pointerId || !UsesCompactWindow) return;
            Vector2 delta = (Vector2)e.position - startPointer;
            // The threshold is compared with the squared distance, so a WindowInset of N starts
            // the drag only after about √N pixels of movement. Smaller jitters stay clicks.
            if (!dragged && delta.sqrMagnitude < WindowInset) return;
            dragged = true;
            Vector2 canvas = CurrentCanvas();
            Vector2 size = CurrentWindowSize(canvas);
            hasCustomPosition = true;
            // Position y runs opposite to pointer y, so the vertical delta is subtracted. Both
            // axes are clamped so the whole window stays on the canvas; on a canvas smaller than
            // the window the upper bound falls to 0.
            customPosition = new Vector2(Mathf.Clamp(startPos.x + delta.x, 0f, Mathf.Max(0f, canvas.x - size.x)),
                                         Mathf.Clamp(startPos.y - delta.y, 0f, Mathf.Max(0f, canvas.y - size.y)));
            ApplyWindowBounds(canvas);
            e.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerUpEvent>(e => {
            if (owner != e.pointerId) return;
            owner = -1; PointerCaptureHelper.ReleasePointer(header, e.pointerId);
            // Prefs are written only after a real drag, so a plain click on the header never
            // touches saved position.
            if (dragged) { PlayerPrefs.SetFloat(PositionXPreference, customPosition.x); PlayerPrefs.SetFloat(PositionYPreference, customPosition.y); PlayerPrefs.Save(); }
            e.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        // Cancel and lost capture both free the owner. Without this, the next press would be
        // ignored because owner stays at or above 0.
        header.RegisterCallback<PointerCancelEvent>(e => { if (owner == e.pointerId) { owner = -1; PointerCaptureHelper.ReleasePointer(header, e.pointerId); } }, TrickleDown.NoTrickleDown);
        header.RegisterCallback<PointerCaptureOutEvent>(e => { if (owner == e.pointerId) owner = -1; }, TrickleDown.NoTrickleDown);
    }

    /// <summary>
    /// dx of 1 or -1 moves the right or left edge. dy of 1 or -1 moves the top or bottom edge. Only
    /// the right-hand corners get diagonal handles.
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
            // Records whether history sat within 4 px of the bottom before the resize, so layout
            // can keep it pinned there.
            followBottomAfterResize = history.verticalScroller.highValue - history.verticalScroller.value < 4f;
            PointerCaptureHelper.CapturePointer(handle, owner); e.StopImmediatePropagation();
        }, TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerMoveEvent>(e => {
            if (owner != e.pointerId || !UsesCompactWindow) return;
            Vector2 delta = (Vector2)e.position - startPointer;
            if (!resized && delta.sqrMagnitude < WindowInset) return;
            resized = true;
            Vector2 canvas = CurrentCanvas();
            // The minimum is 560 but never more than the canvas. On a 400-wide canvas the minimum
            // becomes 400.
            float minW = Mathf.Min(560f, Mathf.Max(0f, canvas.x));
            float minH = Mathf.Min(MinimumHeight, Mathf.Max(0f, canvas.y));
            float x = startPos.x, y = startPos.y, width = startSize.x, height = startSize.y;
            if (dx > 0) { float maxW = Mathf.Max(minW, canvas.x - x); width = Mathf.Clamp(startSize.x + delta.x, minW, maxW); }
            else if (dx < 0) { float right = startPos.x + startSize.x; width = Mathf.Clamp(startSize.x - delta.x, minW, Mathf.Max(minW, right)); x = right - width; }
            // y is the window's lower edge, so the top handle changes only height, capped at
            // canvas.y - y. The bottom handle keeps the top edge (y + height) fixed and moves y,
            // which never drops below 0.
            if (dy > 0) { float maxH = Mathf.Max(minH, canvas.y - y); height = Mathf.Clamp(startSize.y - delta.y, minH, maxH); }
            else if (dy < 0) { float bottom = startPos.y + startSize.y; height = Mathf.Clamp(startSize.y + delta.y, minH, Mathf.Max(minH, bottom)); y = bottom - height; }
            // Any resize also pins the position, since left and bottom resizes move it.
            hasCustomPosition = true; hasCustomSize = true;
            customPosition = new Vector2(x, y); customSize = new Vector2(width, height);
            ApplyWindowBounds(canvas);
            e.StopImmediatePropagation();
        }, TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerUpEvent>(e => {
            if (owner != e.pointerId) return; owner = -1; PointerCaptureHelper.ReleasePointer(handle, e.pointerId);
            if (resized) { PlayerPrefs.SetFloat(PositionXPreference, customPosition.x); PlayerPrefs.SetFloat(PositionYPreference, customPosition.y); PlayerPrefs.SetFloat(CustomWidthPreference, customSize.x); PlayerPrefs.SetFloat(CustomHeightPreference, customSize.y); PlayerPrefs.Save(); }
            e.StopImmediatePropagation();
        }, TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerCancelEvent>(e => { if (owner == e.pointerId) { owner = -1; PointerCaptureHelper.ReleasePointer(handle, e.pointerId); } }, TrickleDown.NoTrickleDown);
        handle.RegisterCallback<PointerCaptureOutEvent>(e => { if (owner == e.pointerId) owner = -1; }, TrickleDown.NoTrickleDown);
    }

    void HandleEscape(KeyDownEvent e)
    {
        // Each Escape press closes only the topmost layer, in this order. In the compact window it
        // only drops focus and never closes chat.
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
        // The press is consumed here so other menu Escape handlers do not also act on it.
        MenuEscape.ConsumeEscape();
        e.StopImmediatePropagation();
    }

    void ToggleWindowSize()
    {
        // Bottom-follow is sampled before any flag changes the layout.
        followBottomAfterResize = history.verticalScroller.highValue - history.verticalScroller.value < 4f;
        // Switching preset size leaves maximised mode and drops the custom size, also from prefs,
        // so the preset applies now and on next launch.
        maximizedWindow = false;
        hasCustomSize = false;
        largeWindow = !largeWindow;
        PlayerPrefs.SetInt(MaximizedPreference, 0);
        PlayerPrefs.DeleteKey(CustomWidthPreference); PlayerPrefs.DeleteKey(CustomHeightPreference);
        PlayerPrefs.SetInt(SizePreference, largeWindow ? 1 : 0); PlayerPrefs.Save();
        // Flags are set first. The compact class, buttons, input registration and layout read them
        // afterwards.
        root.EnableInClassList("chat-compact", UsesCompactWindow);
        UpdateResizeButton();
        UpdateMaximizeButton();
        SyncInputRegistration();
        LayoutChatWindow(CurrentCanvas());
    }

    void ToggleMaximizeWindow()
    {
        followBottomAfterResize = history.verticalScroller.highValue - history.verticalScroller.value < 4f;
        // Maximise leaves largeWindow and the custom size untouched, so restoring returns to the
        // previous size.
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
        resizeButton.text = largeWindow ? "−" : "+";
        resizeButton.tooltip = largeWindow ? L("ui.settings.small", "Small") : L("ui.items.density.large", "Large");
    }

    void UpdateMaximizeButton()
    {
        if (maximizeButton == null) return;
        maximizeButton.text = maximizedWindow ? "><" : "[]";
        maximizeButton.tooltip = maximizedWindow ? L("ui.chat.restore", "Restore") : L("ui.chat.maximize", "Maximize");
    }

    static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    void LocalizeChat()
    {
        // RefreshChatText is the language-change callback, and it also runs once at the end of
        // setup.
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
        localization.Bind(root.Q<TextElement>("chat-guest-lock"), () => GuestAccount.ChatLockDisplayReason(helper));
        // The label is a delegate, so it is re-evaluated on each refresh. Mute names match
        // case-insensitively.
        localization.Bind(root.Q<Button>("chat-player-mute"), () =>
            source.muted_players.Any(n => string.Equals(n, playerTarget, StringComparison.OrdinalIgnoreCase)) ? L("ui.chat.unmute", "Unmute") : L("ui.chat.mute", "Mute"));
        localization.Bind(root.Q<Button>("chat-player-block"), () => BlockLabel(playerTarget));
        localization.Bind(root.Q<Label>("chat-picker-title"), () => PickerTitle());
        RefreshChatText();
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
            // The colour picker is titled with the channel's user-facing name. It is empty when no
            // channel matches colorChannel.
            var channel = source.ChatDataList.FirstOrDefault(c => c.irc_chan == colorChannel)?.user_chan;
            return channel == null ? "" : channel;
        }
        // Any other mode falls through to the channel list title.
        return L("ui.chat.open", "Open channels");
    }

    void RefreshChatText()
    {
        language = Assets.SimpleLocalization.LocalizationManager.Language;
        root.Q<TextField>("chat-search").textEdition.placeholder = L("ui.chat.search", "Find channel");
        root.Q("chat-close").tooltip = L("ui.chat.close.hint", "Close chat");
        UpdateResizeButton();
        UpdateMaximizeButton();
        root.Q("chat-player-close").tooltip = L("ui.chat.close", "Close");
        // Invalidating first makes RefreshCompose rebuild with the new language instead of reusing
        // cached text.
        composePresentationValid = false;
        RefreshCompose(source.FetchActiveChannel(), language);
        emojiButton.tooltip = L("ui.chat.emoji", "Choose emoji");
        destinationButton.tooltip = L("ui.chat.destination", "Send to");
        var everything = root.Q<Button>("chat-select-all");
        if (everything != null) everything.tooltip = L("ui.chat.all", "All channels");
        for (int c = 0; c < ColorNames.Length; c++)
        {
            var colour = root.Q<Button>("chat-color-" + c);
            if (colour != null) colour.tooltip = L("ui.chat.color." + c, ColorNames[c]);
        }
        var reset = root.Q<Button>("chat-color-reset");
        if (reset != null) reset.tooltip = L("ui.chat.color.reset", "Reset to default");
        // Clearing the signature forces the catalog to rebuild its translated rows.
        catalogSignature = null;
        if (tooltipShown && tooltipText != null)
        {
            var card = tooltipText();
            root.Q<Label>("chat-tooltip-title").text = card.Item1;
            root.Q<Label>("chat-tooltip-copy").text = card.Item2;
            // Positioning is deferred so it measures the tooltip after the new text has been laid
            // out.
            root.Q("chat-tooltip-overlay").schedule.Execute(PositionTooltip);
        }
    }

    void RefreshGuestState()
    {
        cachedGuestLocked = GuestAccount.IsSessionLocked(helper);
        // Saved means the session is locked while the account is no longer a guest.
        cachedGuestSaved = cachedGuestLocked && !GuestAccount.IsGuest;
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
        composeBox = root.Q(null, "chat-compose-box");
        destinationDot = root.Q("chat-destination-dot");
        viewDot = root.Q("chat-view-dot");
        // This may run more than once, and the flag keeps the handler from being subscribed twice.
        if (!guestStateSubscribed)
        {
            GuestAccount.StateChanged += RefreshGuestState;
            guestStateSubscribed = true;
        }
        RefreshGuestState();
    }
}
