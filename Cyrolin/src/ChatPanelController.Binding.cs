/*
 * Builds and wires the chat's UI Toolkit panel, and opens, hides and closes it for the IRC_UI that
 * owns it. Install creates one hosted document per owner, then Bind runs. Bind looks up the
 * panel's elements and attaches every callback. Desktop builds then go through BindWindowsChat,
 * which loads the saved window size and position and adds the window chrome. The static entry
 * points reach the panel through Instance, which is the last controller bound. Open and Hide keep
 * the owner's is_chat_open flag, the panel's display, its sorting order and the EventSystemManager
 * registration in step. ReleaseTradeHost undoes the trade docking and restores the state the chat
 * had before it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

// The shared game-chat UI (UI Toolkit). IRC_UI is the data/command host. Phone builds bind only the
// base panel; desktop builds additionally get the floating chat window chrome (resize, maximize, drag).
// While shown as a blocking window it registers with EventSystemManager.
public sealed partial class ChatPanelController : MonoBehaviour {
    /// <summary>
    /// Pins the window at an absolute left and top with no translate, and lifts the max-size limits
    /// so the given width and height apply as they are. The visible flag sets both display and
    /// picking mode, so a hidden window also stops taking pointer presses.
    /// </summary>
    private void WriteTradeHostStyles(float left, float top, float width, float height, bool visible) {
        window.style.position = Position.Absolute;
        window.style.transformOrigin = new TransformOrigin(0f, 0f);
        window.style.translate = new Translate(0f, 0f);
        window.style.left = left;
        window.style.top = top;
        window.style.right = StyleKeyword.Auto;
        window.style.bottom = StyleKeyword.Auto;
        window.style.width = width;
        window.style.height = height;
        window.style.maxWidth = StyleKeyword.None;
        window.style.maxHeight = StyleKeyword.None;
        window.style.display =
            visible ? DisplayStyle.Flex : DisplayStyle.None;
        window.pickingMode = visible ?
            PickingMode.Position : PickingMode.Ignore;
    }

    // Returns the chat from the trade host: puts the popovers back under their parent, clears the
    // inline window styles and reopens or hides the chat as it was before the trade.
    public void ReleaseTradeHost() {
        // Calling this when the chat is not docked does nothing, so a second call is harmless.
        if (!tradeHosted) {
            return;
        }
        // The linked item panel is closed while the trade state is still set, before the fields
        // below are reset.
        if (linkedPanelRequested) {
            CloseLinkedItem();
        }

        tradeHosted = false;
        tradeHostApplied = false;
        tradeVisible = false;
        // The viewport and safe area are copied before their fields are cleared, because
        // SetViewport and LayoutChatWindow below still need them.
        Vector2 viewport = tradeHostViewport;
        Rect safeArea = tradeHostSafeArea;
        tradePixels = default;
        tradeHostInputs = default;
        tradeHostViewport = default;
        tradeHostSafeArea = default;
        tradeKeyboardCover = 0f;

        root.RemoveFromClassList("chat-trade");
        input.style.marginRight = StyleKeyword.Null;
        // With tradeHosted now false, UsesCompactWindow again reflects the desktop and maximised
        // state, so the compact class is worked out afresh.
        root.EnableInClassList("chat-compact", UsesCompactWindow);
        // Adding an element to another parent takes it out of its current one, so each popover
        // moves back rather than being duplicated.
        tradePopupParent.Add(catalog);
        tradePopupParent.Add(root.Q("chat-picker"));
        tradePopupParent.Add(root.Q("chat-player-overlay"));

        // Setting the inline styles to Null hands position and size back to the stylesheet, which
        // drops the values WriteTradeHostStyles wrote.
        window.style.position = StyleKeyword.Null;
        window.style.overflow = StyleKeyword.Null;
        window.style.transformOrigin = StyleKeyword.Null;
        window.style.translate = StyleKeyword.Null;
        window.style.top = window.style.bottom = window.style.left =
            StyleKeyword.Null;
        window.style.height = window.style.width = StyleKeyword.Null;
        window.style.maxHeight = window.style.maxWidth = StyleKeyword.Null;
        window.pickingMode = PickingMode.Position;

        if (beforeTradeShown) {
            OpenCore();
        } else {
            Hide();
        }
        SetViewport(viewport, safeArea);
        // The safe-area pixels are divided by the panel scale to give the canvas size, the same
        // way CurrentCanvas computes it.
        LayoutChatWindow(safeArea.size / document.panelSettings.scale);
        PanelWindowSizing.SetHosted(window, false);
        Refresh();
    }

    /// <summary>
    /// Set by Bind, so a controller bound for a new owner replaces the old one here.
    /// </summary>
    public static ChatPanelController Instance { get; private set; }

    internal int LinkRefillScans { get; private set; }

    internal int FrontStyleWrites { get; private set; }

    internal int FrontSortingWrites { get; private set; }

    internal int FrontHudLookups { get; private set; }

    public bool IsShown => shown;

    /// <summary>
    /// True only once a controller is bound, its root is attached to a panel, and it is hidden with
    /// its window set to display None. Bind leaves it in that state, so this stays true until the
    /// first Open.
    /// </summary>
    public static bool IsBuilt =>
        Instance != null && !Instance.shown && Instance.window != null &&
        Instance.window.style.display == DisplayStyle.None &&
        Instance.root != null && Instance.root.panel != null;

    public VisualElement Root => root;

    public IRC_UI Source => source;

    /// <summary>
    /// Only a desktop bind counts, and trade docking turns the desktop window off.
    /// </summary>
    public bool UsesDesktopWindow => windowsChat && !tradeHosted;

    public bool UsesCompactWindow => UsesDesktopWindow && !maximizedWindow;

    public bool IsMaximizedWindow => UsesDesktopWindow && maximizedWindow;

    /// <summary>
    /// The chat's own registration is subtracted. For example, an active count of 2 while
    /// registered gives 2 &gt; 1, so true. A count of 1 while registered gives false.
    /// </summary>
    public bool OtherWindowsOwnKeyboard {
        get {
            if (EventSystemManager.Instance != null) {
                return EventSystemManager.Instance.ActiveUIWindowCount > (inputRegistered ? 1 : 0);
            }
            return false;
        }
    }

    /// <summary>
    /// Compared with the frame that OnInputKeyDown recorded when an empty Enter blurred the field.
    /// </summary>
    internal bool ReleasedInputOnSubmitThisFrame => submitBlurFrame == Time.frameCount;

    /// <summary>
    /// True in the frame the compact window's Escape handler ran, or while focus sits inside the
    /// window.
    /// </summary>
    public bool OwnsEscape {
        get {
            if (!shown || !UsesCompactWindow) {
                return false;
            }
            if (escapeFrame == Time.frameCount) {
                return true;
            }
            VisualElement focused = root.focusController?.focusedElement as VisualElement;
            return focused != null && window.Contains(focused);
        }
    }

    /// <summary>
    /// An open chat blocks gameplay unless it is this instance's own compact desktop window. A
    /// phone panel, a maximised window, or a chat bound to another owner all block.
    /// </summary>
    public static bool BlocksGameplay(IRC_UI owner) {
        return owner.is_chat_open &&
            (Instance == null || Instance.source != owner || !Instance.UsesCompactWindow);
    }

    /// <summary>
    /// Does nothing without a chat layout, an ObjectHelper or shared panel settings, or when the
    /// current instance already serves this owner. Otherwise it builds a new host object under the
    /// ObjectHelper. The host gets its own panel settings made from the shared ones, with sorting
    /// order 20, and a UIDocument that shows the owner's ChatLayout.
    /// </summary>
    public static void Install(IRC_UI owner) {
        if (owner == null || owner.ChatLayout == null ||
            owner.GetComponent<IRC_engine>()?.ObjectHelper == null) {
            return;
        }
        if (Instance != null && Instance.source == owner) {
            return;
        }
        PanelSettings shared = ObjectHelper.FindSharedPanelSettings();
        if (shared == null) {
            return;
        }
        GameObject host = new GameObject("ChatV3");
        host.transform.SetParent(owner.GetComponent<IRC_engine>().ObjectHelper.transform, false);
        ChatPanelController controller = host.AddComponent<ChatPanelController>();
        controller.ownedSettings = UiScale.CreateSettings(shared);
        controller.ownedSettings.sortingOrder = 20f;
        UIDocument chatDocument = host.AddComponent<UIDocument>();
        chatDocument.panelSettings = controller.ownedSettings;
        chatDocument.visualTreeAsset = owner.ChatLayout;
        controller.BindForDevice(chatDocument, owner);
    }

    /// <summary>
    /// The phone profile comes from UiScale.Phone. Only non-phone builds get the floating window
    /// chrome.
    /// </summary>
    internal void BindForDevice(UIDocument target, IRC_UI owner) {
        Bind(target, owner, UiScale.Phone);
        if (!UiScale.Phone) {
            BindWindowsChat();
        }
    }

    /// <summary>
    /// Returns false when Install bailed out. It returns true even when Open does nothing, as with
    /// a trade-docked chat that is not visible.
    /// </summary>
    public static bool TryOpen(IRC_UI owner) {
        Install(owner);
        if (Instance == null || Instance.source != owner) {
            return false;
        }
        Instance.Open();
        return true;
    }

    /// <summary>
    /// An empty nickname fails before any install. Otherwise the result is ShowPlayer's own result.
    /// </summary>
    public static bool TryShowPlayer(IRC_UI owner, string nickname) {
        if (string.IsNullOrEmpty(nickname)) {
            return false;
        }
        Install(owner);
        return Instance != null && Instance.source == owner && Instance.ShowPlayer(nickname);
    }

    /// <summary>
    /// Unlike TryOpen, this never installs, so an owner without a panel just gets false.
    /// </summary>
    public static bool TryHide(IRC_UI owner) {
        if (Instance == null || Instance.source != owner) {
            return false;
        }
        Instance.Hide();
        return true;
    }

    /// <summary>
    /// The saved channel order is a '|'-separated string, and empty entries are dropped. The root
    /// and window must be looked up before CacheConnectionReferences. CacheComposeReferences must
    /// run before the send, emoji, guest-lock and destination buttons are used below.
    /// </summary>
    public void Bind(UIDocument target, IRC_UI owner, bool phoneProfile) {
        Instance = this;
        document = target;
        source = owner;
        phone = phoneProfile;
        ConfigureEmojiFonts();
        channelOrder.AddRange(PlayerPrefs.GetString(OrderPreference, "")
            .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        helper = owner.GetComponent<IRC_engine>().ObjectHelper;
        frontHudStateValid = false;
        root = document.rootVisualElement.Q("chat-root");
        window = root.Q("chat-window");
        CacheConnectionReferences();
        UiPalette.Attach(root);
        for (int i = 0; i < ColorTokens.Length; i++) {
            // The loop index is copied so that each palette callback keeps its own token index.
            // The for variable is shared across iterations.
            int index = i;
            InventoryPresentation.BindPalette(root, ColorTokens[i], ColorTokens[i],
                color => OnPaletteColor(index, color));
        }
        root.AddToClassList("chat-pc");
        // The document root and chat root ignore picking, so presses on their empty areas do not
        // land on them. Child elements still take their own presses.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        root.pickingMode = PickingMode.Ignore;
        catalog = root.Q("chat-catalog");
        catalogList = root.Q("chat-catalog-list");
        history = root.Q<ScrollView>("chat-history");
        input = root.Q<TextField>("chat-message");
        input.hideMobileInput = phone;
        root.EnableInClassList("chat-typing-line", phone);
        dangerText = root.Q<Label>("chat-danger-text");
        headerDangerText = root.Q<Label>("chat-header-danger");
        dangerClose = root.Q<Button>("chat-danger-close");
        dangerClose.clicked += Close;
        input.RegisterValueChangedCallback(OnComposeChanged);
        // One delegate handles both the viewport and the content, so a change in either re-pins
        // the history to the bottom while following.
        EventCallback<GeometryChangedEvent> historyGeometry = OnHistoryGeometryChanged;
        history.contentViewport.RegisterCallback(historyGeometry);
        history.contentContainer.RegisterCallback(historyGeometry);
        // The history handlers run on trickle-down, before the rows inside see the event.
        history.RegisterCallback<PointerDownEvent>(OnHistoryPointerDown, TrickleDown.TrickleDown);
        history.RegisterCallback<WheelEvent>(OnHistoryWheel, TrickleDown.TrickleDown);
        history.RegisterCallback<KeyDownEvent>(OnHistoryKeyDown, TrickleDown.TrickleDown);
        context = root.Q<Label>("chat-context");
        empty = root.Q<Label>("chat-empty");
        front = root.Q<Button>("chat-front");
        frontLines = root.Q("chat-front-text");
        frontSortingOrder = 20f;
        // Only the buttons present at this point are decorated. The resize and maximize buttons
        // are made later and get Decorate in BindWindowsChat.
        foreach (Button button in root.Query<Button>().ToList()) {
            Decorate(button);
        }
        LayoutClose(false);
        ConfigureCaretBlink();
        input.emojiFallbackSupport = true;
        input.maxLength = -1;
        input.RegisterValueChangedCallback(OnInputValueChanged);
        input.RegisterCallback<FocusOutEvent>(OnInputFocusOut);
        root.Q<Button>("chat-close").clicked += Close;
        connectionButton.clicked += ReconnectFromHeader;
        root.Q<Button>("chat-add-channel").clicked += OnAddChannelClicked;
        root.Q<Button>("chat-picker-prev").clicked += OnPickerPreviousClicked;
        root.Q<Button>("chat-picker-next").clicked += OnPickerNextClicked;
        root.Q("chat-channel-rows").RegisterCallback<GeometryChangedEvent>(OnChannelRowsGeometryChanged);
        root.Q<Button>("chat-view").clicked += OnViewClicked;
        root.Q<Button>("chat-colors").clicked += OnColorsClicked;
        root.Q<Button>("chat-muted").clicked += OnMutedClicked;
        root.Q<TextField>("chat-search").textEdition.placeholder = L("ui.chat.search", "Find channel");
        root.Q<TextField>("chat-search").RegisterValueChangedCallback(OnSearchChanged);
        root.Q<Button>("chat-player-close").clicked += HidePlayer;
        VisualElement playerOverlay = root.Q("chat-player-overlay");
        playerOverlay.RegisterCallback<ClickEvent>(evt => OnPlayerOverlayClicked(playerOverlay, evt));
        // Each action name is also the suffix of its button's element name, for example
        // "chat-player-trade".
        foreach (string action in new[] { "inspect", "whisper", "friend", "party", "trade", "mute", "block", "report" }) {
            string captured = action;
            root.Q<Button>("chat-player-" + action).clicked += () => OnPlayerAction(captured);
        }
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
        root.Q<Button>("chat-tooltip-close").clicked += HideTooltip;
        CacheComposeReferences();
        sendButton.clicked += Send;
        sendButton.RegisterCallback<GeometryChangedEvent>(OnSendGeometryChanged);
        emojiButton.RegisterCallback<PointerDownEvent>(OnEmojiPointerDown, TrickleDown.TrickleDown);
        emojiButton.clicked += OnEmojiClicked;
        guestLock.clicked += OnGuestLockClicked;
        destinationButton.clicked += OnDestinationClicked;
        root.Q<Button>("chat-picker-close").clicked += OnPickerCloseClicked;
        root.Q<Button>("chat-order").clicked += OnOrderClicked;
        root.Q<Button>("chat-earlier").clicked += OnEarlierClicked;
        root.Q<Button>("chat-later").clicked += OnLaterClicked;
        root.Q<Button>("chat-channels").clicked += OnChannelsClicked;
        root.Q<Button>("chat-catalog-close").clicked += OnCatalogCloseClicked;
        root.Q<Button>("chat-catalog-prev").clicked += OnCatalogPreviousClicked;
        root.Q<Button>("chat-catalog-next").clicked += OnCatalogNextClicked;
        leaveButton.clicked += Leave;
        front.clicked += OnFrontClicked;
        input.RegisterCallback<KeyDownEvent>(OnInputKeyDown, TrickleDown.TrickleDown);
        root.RegisterCallback<KeyDownEvent>(OnRootKeyDown);
        ItemDescriptionBridge.ChatClose = CloseLinkedItem;
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDownOutside, TrickleDown.TrickleDown);
        // The panel starts hidden, which is the state IsBuilt checks for.
        window.style.display = DisplayStyle.None;
        front.style.display = DisplayStyle.None;
        catalogList.RegisterCallback<GeometryChangedEvent>(OnCatalogListGeometryChanged);
        root.Q(className: "chat-tooltip").RegisterCallback<GeometryChangedEvent>(OnTooltipGeometryChanged);
        BindPinnedTabs();
        LocalizeChat();
    }

    /// <summary>
    /// A missing flag reads as 0 and so as false. A custom position or size is used only when both
    /// of its keys are saved.
    /// </summary>
    private void LoadWindowsWindowState() {
        largeWindow = PlayerPrefs.GetInt(SizePreference) == 1;
        maximizedWindow = PlayerPrefs.GetInt(MaximizedPreference) == 1;
        hasCustomPosition = PlayerPrefs.HasKey(PositionXPreference) && PlayerPrefs.HasKey(PositionYPreference);
        customPosition = hasCustomPosition
            ? new Vector2(PlayerPrefs.GetFloat(PositionXPreference), PlayerPrefs.GetFloat(PositionYPreference))
            : default;
        hasCustomSize = PlayerPrefs.HasKey(CustomWidthPreference) && PlayerPrefs.HasKey(CustomHeightPreference);
        customSize = hasCustomSize
            ? new Vector2(PlayerPrefs.GetFloat(CustomWidthPreference), PlayerPrefs.GetFloat(CustomHeightPreference))
            : default;
    }

    /// <summary>
    /// A missing or non-positive scale falls back to 1. For example, a 1920×1080 safe area at scale
    /// 1.5 gives a 1280×720 canvas.
    /// </summary>
    private Vector2 CurrentCanvas() {
        float scale = document != null && document.panelSettings != null && document.panelSettings.scale > 0f
            ? document.panelSettings.scale : 1f;
        return viewportInputs.Item2.size / scale;
    }

    /// <summary>
    /// A custom size is clamped between the smaller of the minimum and the 32-unit inset limit, and
    /// the full canvas. For example, a saved 400×900 on a 1280×720 canvas becomes 560 wide and 720
    /// tall. Without a custom size, the large window is 560 tall, or less if the inset limit is
    /// smaller.
    /// </summary>
    private Vector2 CurrentWindowSize(Vector2 canvas) {
        float maxWidth = Mathf.Max(0f, canvas.x - 32f);
        float maxHeight = Mathf.Max(0f, canvas.y - 32f);
        float width = hasCustomSize
            ? Mathf.Clamp(customSize.x, Mathf.Min(560f, maxWidth), canvas.x)
            : Mathf.Min(maxWidth, Mathf.Max(560f, canvas.x * (largeWindow ? LargeWidth : CompactWidth)));
        float height = hasCustomSize
            ? Mathf.Clamp(customSize.y, Mathf.Min(MinimumHeight, maxHeight), canvas.y)
            : Mathf.Min(maxHeight, largeWindow ? 560f : CompactHeight);
        return new Vector2(width, height);
    }

    /// <summary>
    /// Without a saved position the window sits WindowInset from the top left. A saved position is
    /// clamped so the whole window stays on the canvas. For example, x = 1000 with a 560-wide
    /// window on a 1280 canvas becomes 720.
    /// </summary>
    private Vector2 CurrentWindowPosition() {
        Vector2 canvas = CurrentCanvas();
        Vector2 size = CurrentWindowSize(canvas);
        if (!hasCustomPosition) {
            return new Vector2(WindowInset, WindowInset);
        }
        return new Vector2(
            Mathf.Clamp(customPosition.x, 0f, Mathf.Max(0f, canvas.x - size.x)),
            Mathf.Clamp(customPosition.y, 0f, Mathf.Max(0f, canvas.y - size.y)));
    }

    /// <summary>
    /// Registration is wanted while shown on the phone panel, or in the maximised desktop window
    /// when not trade-docked. Because &amp;&amp; binds tighter than ||, a trade-docked phone panel
    /// still registers. Unregistering clears the flag even when the manager is gone.
    /// </summary>
    private void SyncInputRegistration() {
        bool wanted = shown && (!windowsChat || maximizedWindow && !tradeHosted);
        if (wanted && !inputRegistered && EventSystemManager.Instance != null) {
            EventSystemManager.Instance.RegisterUIWindow();
            inputRegistered = true;
            return;
        }
        if (!wanted && inputRegistered) {
            if (EventSystemManager.Instance != null) {
                EventSystemManager.Instance.UnregisterUIWindow();
            }
            inputRegistered = false;
        }
    }

    /// <summary>
    /// The resize and maximize buttons are placed first and second in the header actions, before
    /// the buttons already there.
    /// </summary>
    private void BindWindowsChat() {
        windowsChat = true;
        closePixels = -1f;
        LoadWindowsWindowState();
        root.EnableInClassList("chat-compact", UsesCompactWindow);
        VisualElement actions = root.Q("chat-window-actions");
        resizeButton = new Button(ToggleWindowSize) { name = "chat-resize" };
        Decorate(resizeButton);
        actions.Insert(0, resizeButton);
        maximizeButton = new Button(ToggleMaximizeWindow) { name = "chat-maximize" };
        Decorate(maximizeButton);
        actions.Insert(1, maximizeButton);
        UpdateResizeButton();
        UpdateMaximizeButton();
        AttachWindowDrag(root.Q(className: "chat-header"));
        AttachWindowResizeHandles();
        // Escape in the compact window is caught here on trickle-down. The frame is recorded so
        // OwnsEscape answers true for the rest of that frame. OnRootKeyDown skips the compact
        // window, so Escape is handled only once.
        root.RegisterCallback<KeyDownEvent>(evt => {
            if (evt.keyCode != KeyCode.Escape || !shown || !UsesCompactWindow) {
                return;
            }
            escapeFrame = Time.frameCount;
            HandleEscape(evt);
            evt.PreventDefault();
        }, TrickleDown.TrickleDown);
    }

    /// <summary>
    /// Walks up from the pressed element until it reaches the header, and reports whether a Button
    /// or TextField lies on the way. The header itself is not checked. A target outside the header
    /// is walked up to the top of the tree.
    /// </summary>
    private static bool IsInteractiveHeaderTarget(VisualElement target, VisualElement header) {
        for (VisualElement element = target; element != null && element != header; element = element.parent) {
            if (element is Button || element is TextField) {
                return true;
            }
        }
        return false;
    }

    // Opens the chat for the player. A trade-docked chat opens only while the trade shows it.
    private void Open()
    {
        if (root == null || tradeHosted && !tradeVisible) return;
        OpenCore();
    }

    // Shows the panel and marks the owner's chat open, so LateUpdate keeps it shown.
    private void OpenCore()
    {
        if (root == null) return;
        // The owner flag is set even when the panel is already shown, so a repeated open still
        // marks the chat open.
        source.is_chat_open = true;
        if (shown) return;
        shown = true;
        window.style.display = DisplayStyle.Flex;
        document.panelSettings.sortingOrder = OpenSortingOrder;
        // NaN makes the next hidden Refresh write the front sorting order again.
        shownFrontSortingOrder = float.NaN;
        historyRefreshPending = true;
        followBottomAfterResize = true;
        tabsDirty = true;
        SyncInputRegistration();
        // Only the untrade-docked desktop window is laid out here.
        if (windowsChat && !tradeHosted) LayoutChatWindow(CurrentCanvas());
        LayoutClose(true);
        Refresh();
    }

    // Hides the panel and every layer on it, and marks the owner's chat closed.
    private void Hide()
    {
        if (root == null) return;
        // The owner flag is cleared even when the panel is already hidden.
        if (source != null) source.is_chat_open = false;
        if (!shown) return;
        shown = false;
        CloseLinkedItem();
        HidePlayer();
        HideTooltip();
        // An empty mode closes the picker, the same call the picker's close button makes.
        ShowPicker("");
        ShowCatalog(false);
        SetDanger(false);
        input.Blur();
        window.style.display = DisplayStyle.None;
        SyncInputRegistration();
        Refresh();
    }

    // The close controls: the chat closes as if the player toggled it off.
    private void Close()
    {
        CloseLinkedItem();
        Hide();
    }

    static void Decorate(Button button)
    {
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
    }

    // Theme colours arrive per token; one scheduled refresh repaints the rows for all of them.
    private void OnPaletteColor(int index, Color color)
    {
        // The same colour arriving again changes nothing and schedules nothing.
        if (colorValues[index] == color) return;
        colorValues[index] = color;
        composePresentationValid = false;
        historyRefreshPending = true;
        if (paletteRefreshPending) return;
        paletteRefreshPending = true;
        // Colours that arrive before the scheduled item runs only mark state, and the single
        // Refresh covers them all.
        root.schedule.Execute(() => { paletteRefreshPending = false; Refresh(); });
    }

    // A blank draft never waits for a destination.
    private void OnComposeChanged(ChangeEvent<string> evt)
    {
        if (string.IsNullOrWhiteSpace(evt.newValue)) draftNeedsDestination = false;
    }

    // Remembers the caret, so an emoji goes where the player was typing.
    private void OnInputValueChanged(ChangeEvent<string> evt)
    {
        emojiCursor = input.textSelection.cursorIndex;
        emojiSelection = input.textSelection.selectIndex;
    }

    // Losing focus ends the submit-focus frame; the typed text stays in the field.
    private void OnInputFocusOut(FocusOutEvent evt)
    {
        submitFocusFrame = -1;
    }

    private void OnHistoryGeometryChanged(GeometryChangedEvent evt)
    {
        if (!followBottomAfterResize) return;
        // Scrolls to the scroller's high value, the bottom. Negative values are clamped to 0.
        history.scrollOffset = new Vector2(0f, Mathf.Max(0f, history.verticalScroller.highValue));
    }

    // A press or wheel on the history means the player reads back, so the bottom is not held.
    private void OnHistoryPointerDown(PointerDownEvent evt) => followBottomAfterResize = false;

    private void OnHistoryWheel(WheelEvent evt) => followBottomAfterResize = false;

    // Home, End and the page keys scroll the history by one view height.
    private void OnHistoryKeyDown(KeyDownEvent evt)
    {
        float page = history.contentViewport.layout.height;
        // An unlaid-out viewport gives a page of 0, so Page Up and Page Down leave the offset
        // unchanged.
        if (float.IsNaN(page) || page <= 0f) page = 0f;
        float y = history.scrollOffset.y;
        switch (evt.keyCode)
        {
            case KeyCode.Home: y = 0f; break;
            case KeyCode.End: y = history.verticalScroller.highValue; break;
            case KeyCode.PageUp: y -= page; break;
            case KeyCode.PageDown: y += page; break;
            default: return;
        }
        followBottomAfterResize = false;
        history.scrollOffset = new Vector2(0f, Mathf.Clamp(y, 0f, Mathf.Max(0f, history.verticalScroller.highValue)));
        // The key is consumed so no other handler acts on it.
        evt.StopPropagation();
    }

    private void OnAddChannelClicked() => ShowPicker("channels");

    private void OnPickerPreviousClicked()
    {
        channelPickerPage--;
        ShowPicker(pickerMode);
    }

    private void OnPickerNextClicked()
    {
        channelPickerPage++;
        ShowPicker(pickerMode);
    }

    // The rows that fit the picker follow its height; a changed count refills the open picker.
    private void OnChannelRowsGeometryChanged(GeometryChangedEvent evt)
    {
        float height = evt.newRect.height;
        if (float.IsNaN(height) || height <= 0f) return;
        // The number of rows is the height divided by the larger of the touch size and the
        // remove-button size, with at least one row. For example, a 130-unit height with a 40-unit
        // row gives 3.
        int capacity = Mathf.Max(1, Mathf.FloorToInt(height / Mathf.Max(touchUnits, TabRemoveButton)));
        if (capacity == channelPickerCapacity) return;
        channelPickerCapacity = capacity;
        // Only list pickers are refilled. The react and emoji pickers, and a closed picker, are
        // left as they are.
        if (pickerMode.Length > 0 && pickerMode != "react" && pickerMode != "emoji") ShowPicker(pickerMode);
    }

    private void OnViewClicked() => ShowPicker("channels");

    private void OnColorsClicked() => ShowPicker("colors");

    private void OnMutedClicked() => ShowPicker("muted");

    // The search filters the rows of the open picker.
    private void OnSearchChanged(ChangeEvent<string> evt)
    {
        channelPickerPage = 0;
        // The flag is raised only for the duration of this refill.
        searchRefresh = true;
        if (pickerMode.Length > 0) ShowPicker(pickerMode);
        searchRefresh = false;
    }

    // A click on the dimmed backdrop, not on the card, closes the player card.
    private void OnPlayerOverlayClicked(VisualElement overlay, ClickEvent evt)
    {
        if (evt.target == overlay) HidePlayer();
    }

    private void OnPlayerAction(string action) => PlayerAction(action);

    // A press anywhere outside the tooltip hides it.
    private void OnRootPointerDown(PointerDownEvent evt)
    {
        if (!tooltipShown) return;
        VisualElement tooltip = root.Q(className: "chat-tooltip");
        // The tooltip hides when the press lands outside it, when the target is not an element, or
        // when the tooltip can't be found.
        if (tooltip == null || !(evt.target is VisualElement target) || !tooltip.Contains(target)) HideTooltip();
    }

    // The caret is read before the button takes focus from the field.
    private void OnEmojiPointerDown(PointerDownEvent evt)
    {
        emojiCursor = input.textSelection.cursorIndex;
        emojiSelection = input.textSelection.selectIndex;
    }

    private void OnEmojiClicked() => ShowPicker(pickerMode == "emoji" ? "" : "emoji");

    private void OnGuestLockClicked() => GuestAccount.ExplainLock(helper, GuestAccount.ChatLockReason);

    private void OnDestinationClicked() => ShowPicker("destination");

    private void OnPickerCloseClicked() => ShowPicker("");

    private void OnOrderClicked() => ShowPicker("order");

    private void OnEarlierClicked() => MoveOrderChannel(-1);

    private void OnLaterClicked() => MoveOrderChannel(1);

    private void OnChannelsClicked() => ShowCatalog(!catalogShown);

    private void OnCatalogCloseClicked() => ShowCatalog(false);

    private void OnCatalogPreviousClicked()
    {
        catalogPage--;
        RefreshCatalog(true);
    }

    private void OnCatalogNextClicked()
    {
        catalogPage++;
        RefreshCatalog(true);
    }

    private void OnFrontClicked() => Open();

    // Enter sends the draft. On an empty draft the desktop field lets the keyboard go back to the
    // game; the Enter that focused the field does neither.
    private void OnInputKeyDown(KeyDownEvent evt)
    {
        // Only Enter without Shift is handled. Because && binds tighter than ||, Shift with either
        // Enter key returns early.
        if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter || evt.shiftKey) return;
        // Once handled, Enter stops at the field even when nothing is sent.
        evt.StopImmediatePropagation();
        if (submitFocusFrame == Time.frameCount) return;
        if (string.IsNullOrWhiteSpace(input.value))
        {
            if (windowsChat)
            {
                // Recording the frame lets ReleasedInputOnSubmitThisFrame tell callers that this
                // Enter only handed the keyboard back.
                submitBlurFrame = Time.frameCount;
                input.Blur();
            }
            return;
        }
        Send();
    }

    // Escape on the phone and maximised layouts; the compact window handles it in BindWindowsChat.
    private void OnRootKeyDown(KeyDownEvent evt)
    {
        if (evt.keyCode != KeyCode.Escape || !shown || UsesCompactWindow) return;
        HandleEscape(evt);
    }

    // A press outside the compact window hands the keyboard back to the game.
    private void OnRootPointerDownOutside(PointerDownEvent evt)
    {
        if (!shown || !UsesCompactWindow) return;
        // A press inside the window keeps focus where it is.
        if (evt.target is VisualElement target && window.Contains(target)) return;
        (root.focusController?.focusedElement as VisualElement)?.Blur();
    }

    /// <summary>
    /// The catalog is refreshed on each size change of its list.
    /// </summary>
    private void OnCatalogListGeometryChanged(GeometryChangedEvent evt) => RefreshCatalog(false);

    /// <summary>
    /// The tooltip is repositioned whenever its own size changes.
    /// </summary>
    private void OnTooltipGeometryChanged(GeometryChangedEvent evt) => PositionTooltip();
}
