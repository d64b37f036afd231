/*
 * Keeps the chat compose draft alive across sends, the phone keyboard and lost whisper links, and
 * keeps the panel's layout and history in step with the chat source. When channels reset,
 * BeforeChatChannelsReset stores the open whisper partner in reconnectWhisper.
 * RestoreWhisperDraftChannel then sets draftNeedsDestination and opens the destination picker.
 * Later, SendWithKeyboard sends an ISON query and holds the draft in pendingWhisperDraft.
 * ReceiveWhisperPresence then selects the whisper and submits, and ReceiveWhisperRefusal can put
 * that text back. Refresh compares stored version counters with the source's. It repaints only
 * what changed, and it appends new history rows when the old ones still line up.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using Mirror;

public sealed partial class ChatPanelController : MonoBehaviour
{
    /// <summary>
    /// Acts only on a refusal for the recipient stored in whisperRetry, compared
    /// case-insensitively. It puts the refused text back, sets the reconnect target so the next
    /// send checks presence again, and asks where the draft should go.
    /// </summary>
    internal void ReceiveWhisperRefusal(string recipient)
    {
        if (!string.Equals(whisperRetry.recipient, recipient, StringComparison.OrdinalIgnoreCase))
            return;

        // The refused text goes first, followed by anything typed since. For example, refused "hi"
        // with "there" in the field gives "hi there".
        input.value = string.IsNullOrEmpty(Draft)
            ? whisperRetry.text
            : whisperRetry.text + " " + Draft;
        // Cleared so a second refusal for the same recipient does nothing.
        whisperRetry = default;
        reconnectWhisper = recipient;
        PickWhisperDraftDestination();
    }

    // The text in the field, as it would be sent.
    private string Draft => input?.value ?? "";

    public void FocusInput()
    {
        // Does nothing while the panel is hidden or the field is missing.
        if (input == null || !shown) return;
        input.Focus();
    }

    // Focus taken by the Enter key; that same Enter must not also send or release the field.
    internal void FocusInputFromSubmit()
    {
        submitFocusFrame = Time.frameCount;
        FocusInput();
    }

    // The reconnect target may take the draft when the draft names nobody else and no whisper with
    // another player is open.
    private bool CanSendReconnectDraft(IRC_UI.ChatChannels active, string explicitRecipient)
    {
        // A recipient named inside the draft's own text always wins.
        if (explicitRecipient != null) return true;
        // No active channel or a non-whisper channel lets the draft through. An active whisper
        // allows it only when its partner is the reconnect target, ignoring case.
        return active == null || active.chan_type != IRC_UI.channel_type.whisp
            || string.Equals(active.user_chan, reconnectWhisper, StringComparison.OrdinalIgnoreCase);
    }

    // The sent text leaves the field, unless the player already typed over it.
    private void ClearSentDraft(string draft)
    {
        // Remembered so that the keyboard's final report of this same text does not put it back
        // into the field.
        sentText = draft;
        if (input.value == draft) input.value = "";
        // The draft has reached a destination, so sending is no longer held back by the picker.
        draftNeedsDestination = false;
    }

    // The phone keyboard's last text goes into the field, except the text just sent.
    private void TakeFinalKeyboardText(string text)
    {
        // A null text or the text just sent is ignored.
        if (text == null || text == sentText) return;
        // Written only when different, so an identical value is not assigned again.
        if (input.value != text) input.value = text;
    }

    private void KeepKeyboardText()
    {
        // The field's live keyboard is preferred; the last one polled is the fallback after the
        // field has let it go.
        TouchScreenKeyboard keyboard = input.textEdition.touchScreenKeyboard ?? observedKeyboard;
        if (keyboard != null) TakeFinalKeyboardText(keyboard.text);
    }

    // Channels are about to be cleared for a new link: an open whisper is kept as the draft's
    // partner, and a presence check still waiting is dropped.
    internal void BeforeChatChannelsReset(IRC_UI.ChatChannels active)
    {
        // The whisper partner is remembered before its channel disappears.
        if (active != null && active.chan_type == IRC_UI.channel_type.whisp)
            reconnectWhisper = active.user_chan;
        // Dropping the held draft makes ReceiveWhisperPresence ignore a late ISON reply from the
        // old link, because it returns when no recipient is held.
        pendingWhisperDraft = default;
        // Clearing the flag lets SendWithKeyboard start a new presence check on the new link.
        awaitingWhisperCheckReply = false;
        // Both the history and the tabs are built again on the next refresh, since the channels
        // they showed are gone.
        historyRefreshPending = true;
        tabsDirty = true;
    }

    // After the standard channels are back, a draft for the lost whisper asks where it goes.
    internal void RestoreWhisperDraftChannel()
    {
        // Nothing was remembered, so there is nothing to route.
        if (reconnectWhisper == null) return;
        // A blank field needs no destination, so the reconnect target is forgotten and later sends
        // take the normal path.
        if (string.IsNullOrWhiteSpace(input?.value))
        {
            reconnectWhisper = null;
            return;
        }
        PickWhisperDraftDestination();
    }

    // The ISON answer: when the partner is online the whisper comes back and the held draft goes
    // out; otherwise the draft stays in the field.
    internal void ReceiveWhisperPresence(string onlineNick)
    {
        (string draft, _, string recipient) = pendingWhisperDraft;
        // With no held draft, the reply is stale or was never requested, so it is ignored.
        if (recipient == null) return;
        // Cleared before the check so that one reply consumes exactly one held draft.
        pendingWhisperDraft = default;
        // The leading colon is trimmed and the names are split on spaces. For example, ":Alice
        // Bob" with recipient "bob" counts as online.
        bool online = (onlineNick ?? "").TrimStart(':').Split(' ')
            .Any(nick => string.Equals(nick, recipient, StringComparison.OrdinalIgnoreCase));
        // When offline, the draft and reconnectWhisper stay as they are, so the next send asks
        // again.
        if (!online)
        {
            source.inject_error(string.Format(L("ui.chat.whisper.offline", "No player named {0} is online."), recipient));
            Refresh();
            return;
        }
        // A missing whisper channel is created and then looked up again.
        IRC_UI.ChatChannels channel = source.FetchChannelByPMuser(recipient);
        if (channel == null)
        {
            source.PrepareNewchannel_UI(recipient, IRC_UI.channel_type.whisp, false);
            channel = source.FetchChannelByPMuser(recipient);
        }
        // The channel is selected only if it exists, even after creation.
        if (channel != null) source.SelectChannel(channel);
        reconnectWhisper = null;
        // A later refusal from the server puts this text back in the field.
        whisperRetry = (recipient, draft);
        // The unprepared draft is submitted, and the field is cleared only when SubmitMessage
        // reports success.
        if (source.SubmitMessage(draft)) ClearSentDraft(draft);
        Refresh();
    }

    /// <summary>
    /// Sets the destination flag even while hidden, which blocks sending. The picker opens only
    /// when the panel is shown, after a refresh.
    /// </summary>
    private void PickWhisperDraftDestination()
    {
        RequireDraftDestination(source);
        if (!shown)
            return;

        Refresh();
        ShowPicker("destination");
    }

    internal void RequireDraftDestination(IRC_UI owner)
    {
        // Applies only to this panel's own source and only when the draft has non-blank text.
        if (source == owner && !string.IsNullOrWhiteSpace(input?.value))
            draftNeedsDestination = true;
    }

    /// <summary>
    /// Replacing the text forgets the reconnect target. Appending joins with one space, so "hello"
    /// plus "world" gives "hello world", and a blank field simply takes the new value. The panel
    /// then opens and focuses the field.
    /// </summary>
    public void SetDraft(string value, bool append = false)
    {
        if (!append) reconnectWhisper = null;
        input.value = append && !string.IsNullOrWhiteSpace(input.value)
            ? input.value + " " + value
            : value;
        Open();
        FocusInput();
    }

    private void PollKeyboard()
    {
        // Polling runs only on phones while the panel is shown.
        if (!shown || !phone)
            return;

        TouchScreenKeyboard keyboard = input.textEdition.touchScreenKeyboard;
        // A new keyboard instance starts fresh. Its Done may send again, and the previous sent
        // text no longer filters what it reports.
        if (keyboard != null && keyboard != observedKeyboard)
        {
            observedKeyboard = keyboard;
            keyboardDoneHandled = false;
            sentText = null;
        }
        // The last observed keyboard keeps being polled after the field drops it, so its final
        // status still arrives.
        if (observedKeyboard != null)
            ReceiveKeyboardStatus(observedKeyboard.status, observedKeyboard.text);
    }

    /// <summary>
    /// Once Done has been handled, every later status is ignored until a new keyboard appears.
    /// </summary>
    private void ReceiveKeyboardStatus(TouchScreenKeyboard.Status status, string text)
    {
        if (keyboardDoneHandled)
            return;
        // On Canceled or LostFocus the text is kept in the field without sending.
        if (status == TouchScreenKeyboard.Status.Canceled || status == TouchScreenKeyboard.Status.LostFocus)
        {
            TakeFinalKeyboardText(text);
            return;
        }
        // Any status other than Done, such as Visible, is ignored.
        if (status != TouchScreenKeyboard.Status.Done)
            return;

        // Set before sending. SendWithKeyboard then skips copying the keyboard text again, and
        // repeated Done polls cannot send twice.
        keyboardDoneHandled = true;
        input.value = text;
        Send();
    }

    private void Send()
    {
        // Uses the same fallback order as KeepKeyboardText.
        TouchScreenKeyboard keyboard = input.textEdition.touchScreenKeyboard ?? observedKeyboard;
        SendWithKeyboard(keyboard?.text);
    }

    private void SendWithKeyboard(string keyboardText)
    {
        // The keyboard text replaces the field unless Done already wrote it.
        if (!keyboardDoneHandled && keyboardText != null)
            input.value = keyboardText;
        // The guards come in order: a pending destination choice, then a guest chat lock (whose
        // explanation is shown), then an empty field. Any of these stops the send.
        if (draftNeedsDestination)
            return;
        if (GuestAccount.ExplainLock(helper, GuestAccount.ChatLockReason))
            return;
        if (string.IsNullOrEmpty(Draft))
            return;

        IRC_UI.ChatChannels active = source.FetchActiveChannel();
        // Reconnect path: the draft waits for a presence check instead of going straight out.
        if (reconnectWhisper != null)
        {
            // Only one presence check runs at a time. A held draft or the awaiting flag makes this
            // send do nothing.
            if (pendingWhisperDraft.Item1 != null || awaitingWhisperCheckReply)
                return;
            string draft = Draft;
            // An empty prepared text means there is nothing to send.
            string prepared = source.PrepareDraft(draft);
            if (string.IsNullOrEmpty(prepared))
                return;
            string explicitRecipient = source.GetExplicitWhisperRecipient(prepared);
            // When the draft would reach the wrong partner, the player chooses a destination
            // instead.
            if (!CanSendReconnectDraft(active, explicitRecipient))
            {
                ShowPicker("destination");
                return;
            }
            // An explicit recipient beats the remembered partner.
            string recipient = explicitRecipient ?? reconnectWhisper;
            // The draft is held only if the ISON command went out. Otherwise it stays in the field
            // and nothing is held.
            if (RequestWhisperPresence(recipient))
                pendingWhisperDraft = (draft, prepared, recipient);
            return;
        }

        // Normal path: the draft is submitted only when an active channel exists and the player
        // may talk in it.
        if (active != null && source.AllowedToTalk(active.irc_chan))
            SubmitDraft();
    }

    /// <summary>
    /// Returns whether the ISON presence query was sent. Recipients containing spaces or line
    /// breaks are refused before anything is sent.
    /// </summary>
    private bool RequestWhisperPresence(string recipient)
    {
        // A nickname never holds separators; anything else would smuggle extra IRC commands.
        if (recipient != null && recipient.IndexOfAny(new[] { ' ', '\r', '\n' }) >= 0)
            return false;
        try
        {
            // IO and disposed-object failures from the engine count as not sent, while other
            // exceptions still propagate.
            return source.GetComponent<IRC_engine>().sendCommand("ISON " + recipient, false);
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            return false;
        }
    }

    private void SubmitDraft()
    {
        // The draft is read once, so the same string is submitted and then compared in
        // ClearSentDraft.
        string draft = Draft;
        if (source.SubmitMessage(draft))
            ClearSentDraft(draft);
        Refresh();
    }

    private void Leave()
    {
        // The panel refreshes only when LeaveChannel reports success.
        if (source.GetComponent<IRC_commands>().LeaveChannel(source.FetchActiveChannel()))
            Refresh();
    }

    private void ShowCatalog(bool value)
    {
        // Measured before the display change, because showing or hiding the catalog changes the
        // layout. Being within 4 units of the end counts as at the bottom.
        bool atBottom = history.verticalScroller.highValue - history.verticalScroller.value < 4f;
        bool changed = catalogShown != value;
        if (value)
        {
            // Opening the catalog closes the player panel and any picker, and binds the hint text.
            HidePlayer();
            ShowPicker("");
            localization.Bind(root.Q<Label>("chat-catalog-hint"), "ui.chat.join.hint", "Choose a channel to join.");
        }
        catalogShown = value;
        catalog.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (value)
            RefreshCatalog(true);
        // Bottom-following is set only when the visibility really changes.
        if (changed)
            followBottomAfterResize = atBottom;
    }

    /// <summary>
    /// Set by SetViewport from the see-through viewport condition.
    /// </summary>
    public bool SeeThrough { get; private set; }

    // Device setting: a hit closes a see-through keyboard. Off until chosen.
    public static bool CloseKeyboardOnHit
    {
        // Stored as 1 or 0; a missing key reads as 0, which is off.
        get => PlayerPrefs.GetInt(CloseOnHitKey, 0) == 1;
        // Saved right away, so the choice survives a crash.
        set { PlayerPrefs.SetInt(CloseOnHitKey, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    /// <summary>
    /// Deleting the key returns the setting to its default, off.
    /// </summary>
    public static void ResetCloseKeyboardOnHit() => PlayerPrefs.DeleteKey(CloseOnHitKey);

    public bool Danger { get; private set; }

    /// <summary>
    /// Rounds up and clamps to 0–100. For example, hp 33.2 of 100 gives 34 and hp 0.5 gives 1. A
    /// maxHp of 0 or less gives 0.
    /// </summary>
    public static int DangerHpPercent(float hp, float maxHp) =>
        maxHp <= 0f ? 0 : Mathf.Clamp(Mathf.CeilToInt(100f * hp / maxHp), 0, 100);

    /// <summary>
    /// Signs show only on a shown phone panel that is hosted neither by trade nor as a windows
    /// chat. The panel must also be see-through or outside the "chat-keyboard" layout that
    /// SetViewport sets during keyboard takeover.
    /// </summary>
    private bool ShowsDangerSigns =>
        shown && phone && !tradeHosted && !windowsChat && (SeeThrough || !root.ClassListContains("chat-keyboard"));

    public static void HeroHit(float hp, float maxHp)
    {
        // Static entry point that reaches the single panel through Instance and does nothing when
        // there is none.
        ChatPanelController panel = Instance;
        if (panel == null || !panel.ShowsDangerSigns)
            return;

        // If the player opted in, the hit closes the keyboard instead of
        // showing the warning.
        if (panel.SeeThrough && CloseKeyboardOnHit)
        {
            panel.Close();
            return;
        }
        // Unscaled time keeps the warning's duration independent of the game's time scale.
        panel.ShowDanger(hp, maxHp, Time.unscaledTime);
    }

    public void ShowDanger(float hp, float maxHp, float now)
    {
        // Each hit pushes the deadline out again, so repeated hits keep the warning up.
        dangerUntil = now + DangerSeconds;
        headerDangerText.text = dangerText.text = string.Format(
            L("ui.chat.danger", "Under attack! HP {0}%"), DangerHpPercent(hp, maxHp));
        SetDanger(true);
    }

    private void UpdateDanger(float now)
    {
        // The warning clears once its deadline passes or the signs no longer apply.
        if (Danger && (!ShowsDangerSigns || now >= dangerUntil))
            SetDanger(false);
    }

    private void SetDanger(bool value)
    {
        // No-op when unchanged, so the class list is touched only on real changes.
        if (Danger == value)
            return;
        Danger = value;
        root.EnableInClassList("chat-danger", value);
    }

    // Pure rule behind CheckKeyboardArea, kept static so it is unit-testable.
    public static float KeyboardAreaZeroSince(
        float since, bool barHidden, bool keyboardVisible, float areaHeight, float now)
    {
        // Returns the start time of the current zero-area streak, or -1 when there is none. The
        // first zero sample starts the streak at now, and later ones keep the original start. For
        // example, since -1 at now 10 gives 10, and at now 10.5 it stays 10. The negated
        // comparison also counts NaN as zero.
        if (barHidden && keyboardVisible && !(areaHeight > 0f))
            return since < 0f ? now : since;
        return -1f;
    }

    /// <summary>
    /// Needs strictly more than one second. With since 10, now 11 gives false and now 11.01 gives
    /// true.
    /// </summary>
    public static bool KeyboardBarNeeded(float since, float now) =>
        since >= 0f && now - since > 1f;

    // When the keyboard stays visible with the text bar hidden but its area
    // reads 0 for over a second, the text bar comes back and the input is
    // refocused with the same draft.
    private void CheckKeyboardArea(float now, float cover)
    {
        // The measured keyboard cover is what gets checked for zero.
        keyboardAreaZeroSince = KeyboardAreaZeroSince(keyboardAreaZeroSince,
            input.hideMobileInput, TouchScreenKeyboard.visible, cover, now);
        if (!KeyboardBarNeeded(keyboardAreaZeroSince, now))
            return;

        input.hideMobileInput = false;
        root.EnableInClassList("chat-typing-line", false);
        // Resetting the streak keeps the recovery from running again every frame.
        keyboardAreaZeroSince = -1f;
        // The keyboard's text is saved into the field before the blur ends the keyboard session.
        KeepKeyboardText();
        string draft = input.value;
        input.Blur();
        // Refocus runs on a later scheduler tick. It is skipped if the panel closed in between,
        // and it restores the captured draft if the field changed.
        input.schedule.Execute(() =>
        {
            if (!shown)
                return;
            if (input.value != draft)
                input.value = draft;
            FocusInput();
        });
        Debug.LogWarning("[WARNING] Chat: keyboard area reads 0 with the text bar hidden; white text bar back on (#11868).");
    }

    // Left share of the canvas, full height.
    public static Rect KeyboardChatBounds(Vector2 canvas) =>
        new Rect(0f, 0f, canvas.x * KeyboardChatWidthShare, canvas.y);

    /// <summary>
    /// Half of the keyboard's top edge, with negatives treated as 0. Mathf.Round sends halves to
    /// the even number, so 301 gives 150 and 303 gives 152.
    /// </summary>
    public static float KeyboardHeroLiftPixels(float keyboardTopPixels) =>
        Mathf.Round(Mathf.Max(0f, keyboardTopPixels) * 0.5f);

    private void SizeMuteTargets()
    {
        // The height grows only when the touch size exceeds 64. Otherwise the style is cleared so
        // the stylesheet value applies.
        StyleLength growth = touchUnits > 64f
            ? new StyleLength(touchUnits)
            : StyleKeyword.Null;
        foreach (Button button in new[]
        {
            root.Q<Button>("chat-colors"),
            root.Q<Button>("chat-muted"),
            root.Q<Button>("chat-order")
        })
            button.style.minHeight = growth;
        // Rows of the muted picker are resized too, but only while that picker is open.
        if (pickerMode == "muted")
            root.Q("chat-picker-grid").Query<Button>().ForEach(row => row.style.minHeight = growth);
    }

    public void SetViewport(Vector2 pixels, Rect safe)
    {
        // Keyboard takeover: keys on safe-area height against pixel height.
        bool takeover = phone && safe.height < pixels.y * 0.7f;
        // Every input of the layout sits in one tuple. An equal tuple, compared element by
        // element, means nothing changed and the pass is skipped.
        var inputs = (pixels, safe, UiScale.Factor, UiScale.Phone, see: takeover && shown && !tradeHosted
            && !windowsChat && pickerMode.Length == 0 && !catalogShown && playerTarget == null);
        if (viewportInputs == inputs)
            return;

        // Units change with this layout, so keep the bottom in view when it
        // was already there.
        if (phone)
            followBottomAfterResize |= history.verticalScroller.highValue - history.verticalScroller.value < 4f;
        else if (shown && UsesCompactWindow)
            followBottomAfterResize = history.verticalScroller.highValue - history.verticalScroller.value < 4f;
        viewportInputs = inputs;
        // When see-through, the safe rect is stretched down to y 0 while keeping its top, so the
        // panel reaches the screen's bottom edge. The returned unit converts pixels into panel
        // units.
        float unit = UiScale.ConfigureViewport(document.panelSettings, pixels,
            inputs.see ? new Rect(safe.xMin, 0f, safe.width, safe.yMax) : safe);
        float touch = InventoryPresentation.TouchTargetSize(unit);
        input.style.minWidth = input.style.minHeight = touch;
        destinationButton.style.minWidth = destinationButton.style.minHeight = touch;
        sendButton.style.minHeight = touch;
        // Widen the send button only once the touch target exceeds its own
        // minimum width.
        sendButton.style.minWidth = touch > SendMinimumWidth
            ? new StyleLength(touch)
            : StyleKeyword.Null;
        if (guestLock != null)
            guestLock.style.minHeight = touch;
        dangerClose.style.minHeight = touch;
        touchUnits = touch;
        SizeMuteTargets();
        // Safe-area insets are converted from pixels by dividing by unit. With pixels.y 2400,
        // safe.yMax 2300 and unit 2, top becomes 50.
        root.style.left = safe.xMin / unit;
        root.style.right = (pixels.x - safe.xMax) / unit;
        root.style.top = (pixels.y - safe.yMax) / unit;
        root.style.bottom = safe.yMin / unit;
        root.EnableInClassList("chat-keyboard", takeover);
        SeeThrough = inputs.see;
        root.EnableInClassList("chat-see-through", inputs.see);
        // A trade-hosted panel takes its host's layout instead of its own window layout.
        if (!tradeHosted)
            LayoutChatWindow(safe.size / unit);
        else
            ApplyTradeHost();

        // Runs unforced, so the close buttons are laid out only when their scale or dpi changed.
        LayoutClose();
    }

    private void LayoutChatWindow(Vector2 canvas)
    {
        // A zero or negative canvas leaves the window as it is.
        if (canvas.x <= 0f || canvas.y <= 0f)
            return;

        if (!windowsChat)
        {
            // Outside windows chat the window fills the canvas. When see-through it is then pinned
            // to the left share at full height, with any translate cleared.
            PanelWindowSizing.Place(window, new Rect(Vector2.zero, canvas), canvas);
            if (SeeThrough)
            {
                Rect bounds = KeyboardChatBounds(canvas);
                window.style.left = bounds.x;
                window.style.top = bounds.y;
                window.style.width = bounds.width;
                window.style.height = bounds.height;
                window.style.translate = new Translate(0f, 0f);
                window.EnableInClassList("ll-world-craft", true);
            }
            return;
        }

        // Windows chat is positioned absolutely and anchored by left and bottom, so top and right
        // are released.
        PanelWindowSizing.Apply(window, canvas);
        window.style.position = Position.Absolute;
        window.style.top = window.style.right = StyleKeyword.Auto;
        window.style.translate = StyleKeyword.Null;
        if (maximizedWindow)
        {
            // Maximized, the window is inset on left and bottom, and its size is the canvas minus
            // 32 in each direction, never below 0.
            window.style.left = WindowInset;
            window.style.bottom = WindowInset;
            window.style.width = Mathf.Max(0f, canvas.x - 32f);
            window.style.height = Mathf.Max(0f, canvas.y - 32f);
        }
        else
        {
            ApplyWindowBounds(canvas);
        }
    }

    private void ApplyWindowBounds(Vector2 canvas)
    {
        // The stored position's y is used as the distance from the bottom.
        Vector2 size = CurrentWindowSize(canvas);
        Vector2 position = CurrentWindowPosition();
        window.style.left = position.x;
        window.style.bottom = position.y;
        window.style.width = size.x;
        window.style.height = size.y;
    }

    // Lays the close buttons out again only when their scale or the dpi
    // changed, unless forced.
    private void LayoutClose(bool force = false)
    {
        // Dpi counts only on phones, where a non-negative captureDpi overrides Screen.dpi.
        float dpi = phone ? (captureDpi >= 0f ? captureDpi : Screen.dpi) : 0f;
        // Zero, negative, NaN and infinite readings all become 0.
        if (!(dpi > 0f) || float.IsInfinity(dpi))
            dpi = 0f;  // no usable measurement

        Button close = root.Q<Button>("chat-close");
        // The close button's effective scale is the panel scale times its parent's world x scale.
        float pixels = document.panelSettings.scale
            * close.parent.worldTransform.lossyScale.x;
        if (!force && pixels == closePixels && dpi == closeDpi)
            return;
        closePixels = pixels;
        closeDpi = dpi;

        bool widened = playerOverlayHome != null;
        // A 52-unit player row expressed in panel units and rounded up. Scale 2 gives 26, and
        // scale 1.5 gives 35.
        float playerRow = Mathf.Ceil(52f / document.panelSettings.scale);
        // Rows get that height only while the player overlay is widened; otherwise it is cleared.
        foreach (VisualElement child in root.Q(className: "chat-player-grid").Children())
            child.style.minHeight = widened
                ? new StyleLength(playerRow)
                : StyleKeyword.Null;

        foreach (Button button in new[] { close, root.Q<Button>("chat-player-close") })
        {
            float extra = 52f;
            // The player close button is never shorter than a widened player row.
            if (button != close && widened)
                extra = Mathf.Max(extra, playerRow);
            float size = InventoryPresentation.LayoutClose(button,
                document.panelSettings.scale * button.parent.worldTransform.lossyScale.x,
                dpi, extra);
            // The main close button's size is kept in closeSide and also sizes the header.
            if (button == close)
                closeSide = size;
            button.parent.style.minHeight = size;
            if (button == close)
                PanelWindowSizing.Header(root.Q(className: "chat-header"), size);
            button.style.marginLeft = StyleKeyword.Null;
        }
    }

    // Drops Mixed entries whose channel left the roster, keeping whispers
    // that never had roster entries.
    private void PruneMixedChat()
    {
        // The roster is copied and compared by reference at each position, so any reorder,
        // addition or removal counts as a change.
        List<IRC_UI.ChatChannels> roster = source.ChatDataList;
        bool rosterChanged = mixedChatChannels.Count != roster.Count;
        for (int i = 0; !rosterChanged && i < roster.Count; i++)
            rosterChanged = mixedChatChannels[i] != roster[i];
        if (rosterChanged)
        {
            mixedChatChannels.Clear();
            mixedChatChannels.AddRange(roster);
        }

        List<IRC_UI.ChatEntry> mixed = source.MixedChat;
        // Nothing to prune when the roster is unchanged and MixedChat's version and count match
        // the last pass.
        if (!rosterChanged && prunedMixedVersion == source.MixedChatVersion && prunedMixedCount == mixed.Count)
            return;
        // An entry survives only if its channel is still in the roster or among the tabless
        // whispers.
        mixed.RemoveAll(entry => !source.ChatDataList.Contains(entry.Channel)
            && !source.TablessWhispers.Contains(entry.Channel));
        // Remember that this pass ran even if nothing was removed, so the
        // check above still answers in O(1) until the next change.
        prunedMixedVersion = source.MixedChatVersion;
        prunedMixedCount = mixed.Count;
    }

    public void Refresh()
    {
        if (source == null || root == null)
            return;

        string language = LocalizationManager.Language;
        if (this.language != language)
        {
            // A language change refreshes the bound localized texts.
            localization?.Refresh();
        }

        if (shown)
        {
            IRC_UI.ChatChannels current = source.FetchActiveChannel();
            // Reading the bottom is a read too: while nobody scrolls, a
            // message arriving at the bottom must not grow the unread set.
            if (playerTarget == null && !catalogShown && pickerMode.Length == 0
                && history.verticalScroller.highValue - history.verticalScroller.value
                    < 4f)
                source.MarkChatRead(allChannels ? null : current);
            RefreshPinnedTabs();
            RefreshCompose(current, language);
            PruneMixedChat();
            // Channels that left the roster are collected first and removed afterwards, because
            // removing from a dictionary while enumerating its keys throws.
            staleUnread.Clear();
            foreach (IRC_UI.ChatChannels channel in source.UnreadChat.Keys)
                if (!source.ChatDataList.Contains(channel))
                    staleUnread.Add(channel);
            foreach (IRC_UI.ChatChannels channel in staleUnread)
                source.UnreadChat.Remove(channel);
            int entriesVersion = current?.EntriesVersion ?? 0;
            // A rebuild is needed when any shown state differs from the source: the channel, the
            // view mode, the language or one of the version counters. In the mixed view,
            // MixedChat's version or count also counts.
            if (historyRefreshPending || linkNamesReset || shownLanguage != language || selected != current || allChannels != shownAllChannels || entriesVersion != shownChannelVersion
                || source.ReactionVersion != shownReactionVersion || source.MuteVersion != shownMuteVersion
                || source.ChannelLabelVersion != shownLabelVersion
                || (allChannels && (source.MixedChatVersion != shownMixedVersion || source.MixedChat.Count != shownMixedCount)))
            {
                // Switching channels always jumps to the bottom; otherwise the view stays at the
                // bottom only if it was already there.
                bool restoreBottom = selected != current || history.verticalScroller.highValue - history.verticalScroller.value < 4f;
                followBottomAfterResize = restoreBottom;
                {
                    // True when only entries were added or dropped, in which case appending may be
                    // enough.
                    bool repaired = !historyRefreshPending && !linkNamesReset && shownLanguage == language
                        && selected == current && allChannels == shownAllChannels
                        && source.ReactionVersion == shownReactionVersion && source.MuteVersion == shownMuteVersion
                        && source.ChannelLabelVersion == shownLabelVersion;
                    List<IRC_UI.ChatEntry> entries = allChannels ? source.MixedChat : current?.Entries;
                    // Commit before building history.
                    selected = current;
                    historyRefreshPending = false;
                    shownAllChannels = allChannels;
                    linkNamesReset = false;
                    shownLanguage = language;
                    shownChannelVersion = entriesVersion;
                    shownReactionVersion = source.ReactionVersion;
                    shownMuteVersion = source.MuteVersion;
                    shownLabelVersion = source.ChannelLabelVersion;
                    shownMixedVersion = source.MixedChatVersion;
                    shownMixedCount = source.MixedChat.Count;
                    // An append is tried only for such a repair, and the history is rebuilt when
                    // the append cannot line up the rows.
                    if (!repaired || !AppendHistory(entries, current))
                        RebuildHistory(entries, current, allChannels);
                }

                empty.style.display = history.childCount == 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // The scroll waits 1 ms so that layout has updated highValue before the offset is
                // set.
                if (restoreBottom)
                    history.schedule.Execute(() => history.scrollOffset = new Vector2(
                        0f, Mathf.Max(0f, history.verticalScroller.highValue))).ExecuteLater(1);
            }

            if (catalogShown)
                RefreshCatalog(false);
            // Link questions are refilled at most once per second.
            if (Time.unscaledTime >= nextLinkRefill)
            {
                nextLinkRefill = Time.unscaledTime + 1f;
                RefillLinkQuestions();
            }
        }

        string frontText = source.FrontChatText;
        bool frontChanged = false;
        // The front lines are rebuilt when their text or the language changes, and empty lines are
        // skipped.
        if (frontText != shownFront || shownFrontLanguage != language)
        {
            shownFront = frontText;
            shownFrontLanguage = language;
            frontLines.Clear();
            frontLinkRows.Clear();
            frontChanged = true;
            foreach (string line in frontText.Split('\n'))
                if (line.Length > 0)
                    AddLine(line, null, frontLines, false, false, null, false);
        }

        float opacity = source.FrontChatOpacity;
        int hudVersion = Cyrolin.UI.Hud.HudRuntimeController.ViewVersion;
        // These changes make the cached HUD lookup stale.
        if (frontChanged || opacity != shownFrontOpacity || helper != frontStateHelper || hudVersion != frontHudViewVersion)
        {
            frontHudStateValid = false;
        }
        frontHudViewVersion = hudVersion;
        frontStateHelper = helper;
        // The HUD is queried only while the panel is hidden and the cache is stale, and each query
        // is counted.
        if (!shown && !frontHudStateValid)
        {
            FrontHudLookups++;
            frontHudActive = Cyrolin.UI.Hud.HudRuntimeController.ActiveFor(helper);
            frontHudStateValid = true;
        }
        // The front text is visible only while the panel is hidden and not trade-hosted, no HUD is
        // active, the text is non-empty and opacity exceeds 0.01.
        bool visible = !shown && !tradeHosted && !frontHudActive && !string.IsNullOrEmpty(frontText) && opacity > 0.01f;
        // The display style is written only on a real change, or on the first pass.
        if (!shownFrontVisibilityValid || visible != shownFrontVisible)
        {
            FrontStyleWrites++;
            front.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            shownFrontVisible = visible;
            shownFrontVisibilityValid = true;
        }
        bool linksJustShown = visible && !FrontLinksVisible;
        FrontLinksVisible = visible;
        // Links are requested when the front becomes visible or its text changes while it is
        // visible.
        if (linksJustShown || (visible && frontChanged))
            AskFrontLinks();
        if (opacity != shownFrontOpacity)
        {
            FrontStyleWrites++;
            front.style.opacity = opacity;
            shownFrontOpacity = opacity;
        }
        // The sorting order switches to the front's order only while hidden and without a player
        // overlay home, and only on change.
        if (!shown && playerOverlayHome == null && shownFrontSortingOrder != frontSortingOrder)
        {
            FrontSortingWrites++;
            document.panelSettings.sortingOrder = frontSortingOrder;
            shownFrontSortingOrder = frontSortingOrder;
        }
    }

    // Test/profile counters; edit-mode tests assert on these.
    internal int HistoryRebuilds { get; private set; }   // times RebuildHistory ran
    internal int HistoryRowsBuilt { get; private set; }

    /// <summary>
    /// Clears every shown row, link map, shown entry and pending link name, then adds each entry
    /// again. The mixed view labels each row with its own channel.
    /// </summary>
    private void RebuildHistory(List<IRC_UI.ChatEntry> entries, IRC_UI.ChatChannels current, bool mixed)
    {
        HistoryRebuilds++;
        history.Clear();
        linkRows.Clear();
        linkRowOrder.Clear();
        shownEntries.Clear();
        ItemLinkNames.ClearPending();
        // Forget the shown front text so its rows are built again on the
        // next refresh.
        shownFront = null;
        if (entries != null)
            foreach (IRC_UI.ChatEntry entry in entries)
                AddEntry(entry, mixed ? entry.Channel : current, mixed);

        // The last row loses its bottom margin.
        if (history.childCount > 0)
            history[history.childCount - 1].style.marginBottom = 0f;
    }

    // Builds only the new tail when the list dropped its oldest entries since
    // the last build. Returns false when the shown rows no longer line up with
    // the list, leaving the caller to rebuild.
    private bool AppendHistory(List<IRC_UI.ChatEntry> entries, IRC_UI.ChatChannels current)
    {
        // Nothing can be appended onto an empty list, an empty display, or rows that no longer
        // match the shown entries one for one.
        if (entries == null || entries.Count == 0 || shownEntries.Count == 0 || history.childCount != shownEntries.Count)
            return false;
        // Locate the oldest entry still in the list among the shown ones.
        int found = shownEntries.IndexOf(entries[0]);
        if (found < 0)
            return false;
        // For example, shown A,B,C,D with entries C,D,E gives found 2 and retained 2. After
        // checking that C and D match, rows A and B are removed and E is appended.
        int retained = shownEntries.Count - found;
        // Retaining more rows than the list holds means entries vanished from its end, so a
        // rebuild is needed.
        if (retained > entries.Count)
            return false;
        // The retained rows must be the same objects at the same offsets.
        for (int i = 0; i < retained; i++)
            if (shownEntries[found + i] != entries[i])
                return false;
        if (found > 0)
        {
            // Drop the rows that fell off the list, then the links that lived in them.
            for (int i = 0; i < found; i++)
                history[0].RemoveFromHierarchy();
            shownEntries.RemoveRange(0, found);
            // Links whose labels left the panel are identified by a null panel.
            linkRowOrder.RemoveAll(link => link.Item1.panel == null);
            emptyLinkCodes.Clear();
            // Empty groups are collected first and removed after the loop, because removing from a
            // dictionary while enumerating it throws.
            foreach (KeyValuePair<string, List<(Label, string)>> group in linkRows)
            {
                group.Value.RemoveAll(link => link.Item1.panel == null);
                if (group.Value.Count == 0)
                    emptyLinkCodes.Add(group.Key);
            }
            foreach (string code in emptyLinkCodes)
                linkRows.Remove(code);
        }
        if (retained < entries.Count && history.childCount > 0)
        {
            // The old last row gets the stylesheet margin back before new rows follow it.
            history[history.childCount - 1].style.marginBottom = StyleKeyword.Null;
        }
        // The mixed view is recognised by reference equality with source.MixedChat.
        bool mixed = entries == source.MixedChat;
        for (int i = retained; i < entries.Count; i++)
            AddEntry(entries[i], mixed ? entries[i].Channel : current, mixed);
        if (history.childCount > 0)
            history[history.childCount - 1].style.marginBottom = 0f;
        return true;
    }
}
