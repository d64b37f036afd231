/*
 * Builds and runs a UI Toolkit friends window for the local player. It shows online and offline
 * friends and incoming and outgoing friend requests, and a second tab lists blocked players.
 * Create makes a GameObject with its own PanelSettings and UIDocument. Bind and
 * EnsureDocumentBindings hook callbacks onto the document's "friends" element, and Open shows the
 * window, asks for the friend list and starts listening for mail replies. While the window is
 * shown, LateUpdate polls the blocked-list request, handles Escape, rebuilds the lists when
 * FriendsRevision changes, expires request replies after 10 seconds and re-places the window. Each
 * click handler is stored with a matching unsubscribe action in one of four release lists, so
 * rebuilt rows or a replaced tree leave no stale handlers.
 */
using Mirror;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class FriendsPanelController : MonoBehaviour
{
    /// <summary>
    /// Kinds of footer message. UpdateStatus rewrites the label only when the kind differs from
    /// lastStatusKind, so setting None forces the next rewrite.
    /// </summary>
    private enum FooterStatusKind
    {
        None = 0,
        Accepting = 1,
        Declining = 2,
        Unconfirmed = 3,
        Slow = 4,
        Waiting = 5,
        Empty = 6,
        Select = 7,
    }

    /// <summary>
    /// The component that blocked-list commands are sent through. Its MailReplyReceived event is
    /// subscribed only between OpenBlocked and CloseBlocked.
    /// </summary>
    private PlayerGeneral blockPlayer;
    private bool blockedTab;
    /// <summary>
    /// Status code for the blocked tab. "ready" shows an empty label, and any other code is looked
    /// up as "status." plus the code.
    /// </summary>
    private string blockStatus = "ready";
    /// <summary>
    /// Id of the one outstanding blocked-list request, or null when there is none. While it is set,
    /// new requests are refused and the blocked controls are disabled.
    /// </summary>
    private string blockRequest;
    /// <summary>
    /// Null means fetch the whole list. Otherwise this is the name to block, or to unblock,
    /// according to blockValue.
    /// </summary>
    private string blockTarget;
    private bool blockValue;
    /// <summary>
    /// Send timing: a queued request goes out once realtime reaches blockNext, then times out at
    /// blockDeadline.
    /// </summary>
    private bool blockSent;
    private double blockDeadline;
    private double blockNext;
    private string[] blockedNames = new string[0];

    private showfriends source;
    private UIDocument document;
    /// <summary>
    /// Settings object made by Create. It is destroyed in OnDestroy.
    /// </summary>
    private PanelSettings ownedSettings;
    private VisualElement root, overlay;
    private Button closeButton, refreshButton;
    private readonly List<Button> actions = new List<Button>();
    private readonly List<Button> rows = new List<Button>();
    /// <summary>
    /// Unsubscribe actions for fixed controls, friend rows, request rows and blocked rows. Each
    /// group can be released without touching the others.
    /// </summary>
    private readonly List<Action> releaseClicks = new List<Action>();
    private readonly List<Action> releaseRows = new List<Action>();
    private readonly List<Action> releaseRequests = new List<Action>();
    private readonly List<Action> releaseBlocked = new List<Action>();
    /// <summary>
    /// Maps a friend name to the Time.unscaledTime at which an accept or decline was sent. Keys are
    /// case-insensitive.
    /// </summary>
    private readonly Dictionary<string, float> requestWaits = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    private Label statusLabel;
    private FooterStatusKind lastStatusKind = FooterStatusKind.None;
    /// <summary>
    /// Friend whose action popup is open, or null when no popup is open. While it is set, request
    /// buttons do nothing.
    /// </summary>
    private string selectedRow;
    private float refreshAvailableAt;
    private Assets.SimpleLocalization.LocalizedVisualTree localization;
    /// <summary>
    /// pending is true from a friend-list request until RefreshSnapshot(true) runs after a revision
    /// change.
    /// </summary>
    private bool selectedOnline, shown, pending;
    /// <summary>
    /// Last FriendsRevision seen. LateUpdate rebuilds the lists when the player's value differs
    /// from it.
    /// </summary>
    private int revision;
    /// <summary>
    /// One of null, "accepting", "declining", "refused" or "noAnswer". CurrentStatusKind reads it
    /// before anything else.
    /// </summary>
    private string requestStatus;
    private EventSystemManager inputOwner;
    /// <summary>
    /// closeDpi starts at -1, and LayoutClose never produces a negative dpi, so the first
    /// LayoutClose always runs in full.
    /// </summary>
    private float closePixels = 0f, captureDpi = -1f, closeDpi = -1f;
    /// <summary>
    /// Values from the last SetSafeArea placement. SetSafeArea skips re-placing while all of them
    /// match and layoutApplied is true.
    /// </summary>
    private Rect lastSafe;
    private Vector2 lastViewport;
    private float layoutScale;
    private bool layoutApplied;
    /// <summary>
    /// Time of the last friend-list request. It is measured against the 10-second waiting and slow
    /// thresholds.
    /// </summary>
    private float openedAt;

    /// <summary>
    /// Localizes the two tabs, the hint and the block button, wires their clicks, and starts on the
    /// friends tab.
    /// </summary>
    private void BindBlocked()
    {
        localization.Bind(root.Q<Button>("friends-tab"), "ui.game_menu.FriendsSection.name", "Friends");
        localization.Bind(root.Q<Button>("friends-blocked-tab"), "ui.friends.blocked.tab", "Blocked players");
        localization.Bind(root.Q<Label>("friends-blocked-hint"), "ui.friends.blocked.hint", "Mail from these players appears in Mailbox > Blocked.");
        localization.Bind(root.Q<Button>("friends-block-add"), "ui.mailbox.block", "Block");
        BindClick(root.Q<Button>("friends-tab"), ShowFriendsTab);
        BindClick(root.Q<Button>("friends-blocked-tab"), ShowBlockedTab);
        BindClick(root.Q<Button>("friends-block-add"), AddBlockedPlayer);
        SelectBlockedTab(false);
    }
    private void ShowFriendsTab() => SelectBlockedTab(false);
    /// <summary>
    /// Switching to the blocked tab also queues a fetch of the whole blocked list.
    /// </summary>
    private void ShowBlockedTab()
    {
        SelectBlockedTab(true);
        RequestBlocked();
    }
    /// <summary>
    /// A whitespace-only entry trims to an empty string. That string is non-null, so RequestBlocked
    /// reports invalid_request instead of fetching the list.
    /// </summary>
    private void AddBlockedPlayer()
    {
        RequestBlocked(root.Q<TextField>("friends-block-name").value.Trim(), true);
    }
    /// <summary>
    /// Closes any friend popup first, so it does not stay over the blocked tab.
    /// UpdateRequestsVisibility reads blockedTab, so blockedTab must be set before that call.
    /// </summary>
    private void SelectBlockedTab(bool blocked)
    {
        HidePopup();
        blockedTab = blocked;
        UpdateRequestsVisibility();
        root.Q("friends-columns").style.display = blocked ? DisplayStyle.None : DisplayStyle.Flex;
        root.Q("friends-blocked").style.display = blocked ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q("friends-status").style.display = blocked ? DisplayStyle.None : DisplayStyle.Flex;
        root.Q("friends-tab").EnableInClassList("friends-tab-selected", !blocked);
        root.Q("friends-blocked-tab").EnableInClassList("friends-tab-selected", blocked);
        UpdateStatus();
    }
    /// <summary>
    /// Setting blockNext 0.6 seconds ahead delays the first send that PollBlocked makes after
    /// opening.
    /// </summary>
    private void OpenBlocked()
    {
        blockPlayer = Player != null ? Player.GetComponent<PlayerGeneral>() : null;
        if (blockPlayer != null) blockPlayer.MailReplyReceived += ReceiveBlocked;
        blockNext = Time.realtimeSinceStartupAsDouble + 0.6;
        if (blockedTab) RequestBlocked();
    }
    /// <summary>
    /// Clearing blockRequest makes any late reply fail the id check in ReceiveBlocked.
    /// </summary>
    private void CloseBlocked()
    {
        if (blockPlayer != null) blockPlayer.MailReplyReceived -= ReceiveBlocked;
        blockPlayer = null;
        blockRequest = null;
    }
    /// <summary>
    /// Only queues a request; PollBlocked sends the command. The id is "friends:" followed by the
    /// GUID as 32 hex digits, and replies are matched on it.
    /// </summary>
    private void RequestBlocked(string name = null, bool blocked = false)
    {
        if (!shown || blockPlayer == null || blockRequest != null) return;
        if (name != null && string.IsNullOrWhiteSpace(name))
        {
            blockStatus = "invalid_request";
            RefreshBlockedLanguage();
            return;
        }
        blockTarget = name;
        blockValue = blocked;
        blockSent = false;
        blockRequest = "friends:" + Guid.NewGuid().ToString("N");
        blockStatus = "waiting";
        RefreshBlockedLanguage();
    }
    /// <summary>
    /// Example: a request queued at t=5.0 with blockNext=5.4 goes out on the first frame at or
    /// after 5.4, sets the deadline to 65.4 and pushes blockNext to 6.0, which spaces out the next
    /// send. With no reply by the deadline, the status becomes "unknown".
    /// </summary>
    private void PollBlocked()
    {
        if (blockRequest == null) return;
        if (blockPlayer == null)
        {
            blockRequest = null;
            blockStatus = "unknown";
            RefreshBlockedLanguage();
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        // Sends only once per request; blockSent stops repeats on later frames.
        if (!blockSent && now >= blockNext)
        {
            blockSent = true;
            blockDeadline = now + 60;
            blockNext = now + 0.6;
            if (blockTarget == null) blockPlayer.CmdMailBlocks(blockRequest);
            else blockPlayer.CmdMailBlock(blockRequest, blockTarget, blockValue);
        }
        if (blockSent && now >= blockDeadline)
        {
            blockRequest = null;
            blockStatus = "unknown";
            RefreshBlockedLanguage();
        }
    }
    /// <summary>
    /// Ignores replies whose id is not the outstanding request's id. The server's code becomes the
    /// status as-is, unless it is "ok".
    /// </summary>
    private void ReceiveBlocked(string id, string code, string json)
    {
        if (id != blockRequest) return;
        MailboxReply reply = null;
        // Empty or malformed JSON leaves reply null. An ArgumentException from JsonUtility is
        // swallowed, so an "ok" code still succeeds without replacing the list.
        try { if (!string.IsNullOrEmpty(json)) reply = JsonUtility.FromJson<MailboxReply>(json); }
        catch (ArgumentException) { }
        blockRequest = null;
        blockStatus = code;
        if (code == "ok" && reply?.blocked_names != null)
        {
            blockedNames = reply.blocked_names;
            // On "ok", a list fetch reads as "ready" and a change reads as "block_saved" or
            // "unblock_saved".
            blockStatus = blockTarget == null ? "ready" : blockValue ? "block_saved" : "unblock_saved";
            // The name field is cleared only after a successful block, not after an unblock.
            if (blockTarget != null && blockValue) root.Q<TextField>("friends-block-name").SetValueWithoutNotify(string.Empty);
            RenderBlocked();
        }
        else if (code == "ok")
            blockStatus = blockTarget == null ? "ready" : blockValue ? "block_saved" : "unblock_saved";
        RefreshBlockedLanguage();
        UpdateStatus();
    }
    /// <summary>
    /// Releases the old rows' click handlers and localization bindings before clearing, so no
    /// handler or binding outlives its element.
    /// </summary>
    private void RenderBlocked()
    {
        ClearClicks(releaseBlocked);
        ScrollView list = root.Q<ScrollView>("friends-blocked-list");
        localization.Unbind(list);
        list.Clear();
        InventoryPresentation.SlimScroll(list, 1f);
        foreach (string name in blockedNames)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("friends-blocked-row");
            Label nameLabel = new Label(name);
            nameLabel.enableRichText = false;
            nameLabel.AddToClassList("friends-blocked-name");
            row.Add(nameLabel);
            Button unblock = new Button();
            unblock.AddToClassList("friends-action");
            LayoutBlockedButton(unblock);
            // The unblock button calls RequestBlocked with blocked left at false, so it asks to
            // unblock that name.
            BindClick(unblock, () => RequestBlocked(name), releaseBlocked);
            localization.Bind(unblock, "ui.mailbox.unblock", "Unblock");
            row.Add(unblock);
            list.Add(row);
        }
        // With no names, a localized placeholder is the only child of the list.
        if (blockedNames.Length == 0)
        {
            Label empty = new Label();
            list.Add(empty);
            localization.Bind(empty, "ui.friends.blocked.empty", "No blocked players.");
        }
    }
    /// <summary>
    /// Resizes the tab and block buttons plus every unblock button currently in the list.
    /// </summary>
    private void LayoutBlockedButtons()
    {
        LayoutBlockedButton(root.Q<Button>("friends-tab"));
        LayoutBlockedButton(root.Q<Button>("friends-blocked-tab"));
        LayoutBlockedButton(root.Q<Button>("friends-block-add"));
        root.Q<ScrollView>("friends-blocked-list").Query<Button>(null, "friends-action").ForEach(LayoutBlockedButton);
    }
    /// <summary>
    /// Square minimum size: the touch floor for closePixels plus 1/closePixels, which is one screen
    /// pixel in panel units when closePixels is the panel-to-screen scale.
    /// </summary>
    private void LayoutBlockedButton(Button button)
    {
        float target = UiScale.TouchFloor(closePixels) + 1f / closePixels;
        button.style.minWidth = target;
        button.style.minHeight = target;
    }
    /// <summary>
    /// Status label and enabled state follow blockStatus and blockRequest; the controls stay
    /// disabled while a request is outstanding.
    /// </summary>
    private void RefreshBlockedLanguage()
    {
        root.Q<TextField>("friends-block-name").label = MailboxView.Text("player", "Player name");
        root.Q<Label>("friends-blocked-status").text = blockStatus == "ready" ? "" : MailboxView.Text("status." + blockStatus, MailboxText.Status(blockStatus));
        root.Q("friends-block-controls").SetEnabled(blockRequest == null);
        root.Q("friends-blocked-list").SetEnabled(blockRequest == null);
    }
    /// <summary>
    /// True whenever the controller is bound to a UIDocument. It selects the "friends-pc" or
    /// "friends-phone" class and enables style-driven re-layout.
    /// </summary>
    private bool Desktop => document != null;
    public VisualElement Root => root;
    public bool IsShown => shown;
    /// <summary>
    /// True only when the last bound controller still exists, is hidden, and its root is attached
    /// to a panel.
    /// </summary>
    public static bool IsBuilt => builtInstance != null && !builtInstance.shown && builtInstance.root != null && builtInstance.root.panel != null;
    private static FriendsPanelController builtInstance;
    public bool Pending => pending;
    /// <summary>
    /// Resolved again on every access through source's ObjectHelper, and null if any link in that
    /// chain is missing.
    /// </summary>
    private PlayerFriendsController Player => source != null && source.ObjectHelper != null && source.ObjectHelper.LocalPlayerObject != null ? source.ObjectHelper.LocalPlayerObject.GetComponent<PlayerFriendsController>() : null;

    /// <summary>
    /// Returns null when the source has no layout or no shared PanelSettings exists. The settings
    /// from UiScale.CreateSettings are kept in ownedSettings, given sorting order 100 and destroyed
    /// with the component.
    /// </summary>
    public static FriendsPanelController Create(showfriends source)
    {
        if (source == null || source.FriendsLayout == null) return null;
        PanelSettings sharedSettings = ObjectHelper.FindSharedPanelSettings();
        if (sharedSettings == null) return null;
        GameObject go = new GameObject("FriendsV3");
        go.transform.SetParent(source.transform, false);
        FriendsPanelController created = go.AddComponent<FriendsPanelController>();
        created.ownedSettings = UiScale.CreateSettings(sharedSettings);
        UiScale.ConfigureMenu(created.ownedSettings, 0f);
        created.ownedSettings.sortingOrder = 100f;
        UIDocument doc = go.AddComponent<UIDocument>();
        doc.panelSettings = created.ownedSettings;
        doc.visualTreeAsset = source.FriendsLayout;
        created.Bind(doc, source);
        return created;
    }

    /// <summary>
    /// Records this controller as builtInstance. If the tree is not ready yet, binding is retried
    /// by Open, which calls EnsureDocumentBindings again.
    /// </summary>
    public void Bind(UIDocument target, showfriends owner)
    {
        source = owner;
        document = target;
        builtInstance = this;
        EnsureDocumentBindings();
    }

    /// <summary>
    /// Returns false when the document has no "friends" element, and true immediately when that
    /// element is already bound. A new element gets a full rebind; if the window was shown, the
    /// lists are rebuilt and mail replies are listened to again.
    /// </summary>
    private bool EnsureDocumentBindings()
    {
        VisualElement target = document != null ? document.rootVisualElement?.Q("friends") : null;
        if (target == null) return false;
        if (root == target) return true;
        // Stops blocked-list listening and releases every old handler before root changes, so
        // nothing still points at the old tree.
        CloseBlocked();
        ReleaseDocumentBindings();
        root = target;
        BindCurrentTree();
        if (shown)
        {
            RefreshSnapshot();
            OpenBlocked();
        }
        return true;
    }

    /// <summary>
    /// Hides the old root and resets the layout caches, so the next LayoutClose and SetSafeArea
    /// recompute everything.
    /// </summary>
    private void ReleaseDocumentBindings()
    {
        if (root != null)
        {
            root.UnregisterCallback<CustomStyleResolvedEvent>(RefreshLayoutStyle);
            root.UnregisterCallback<GeometryChangedEvent>(RefreshGeometry);
            root.style.display = DisplayStyle.None;
        }
        ClearClicks(releaseClicks);
        ClearClicks(releaseRows);
        ClearClicks(releaseRequests);
        ClearClicks(releaseBlocked);
        localization?.Dispose();
        localization = null;
        actions.Clear();
        rows.Clear();
        selectedRow = null;
        root = null;
        overlay = null;
        closeButton = null;
        refreshButton = null;
        statusLabel = null;
        lastStatusKind = FooterStatusKind.None;
        layoutApplied = false;
        lastSafe = default;
        lastViewport = default;
        layoutScale = 0f;
        closePixels = 0f;
        closeDpi = -1f;
    }

    /// <summary>
    /// Pairs each subscription with an unsubscribe action in a release list; releaseClicks is used
    /// when no list is given.
    /// </summary>
    private void BindClick(Button button, Action callback, List<Action> bindings = null)
    {
        button.clicked += callback;
        (bindings ?? releaseClicks).Add(() => button.clicked -= callback);
    }

    /// <summary>
    /// Runs each stored unsubscribe action, then empties the list so none runs twice.
    /// </summary>
    private static void ClearClicks(List<Action> bindings)
    {
        foreach (Action releaseClick in bindings) releaseClick();
        bindings.Clear();
    }

    /// <summary>
    /// Adds "friends-short" while the content height is below 440 panel units.
    /// </summary>
    private void RefreshGeometry(GeometryChangedEvent evt)
    {
        root.EnableInClassList("friends-short", root.contentRect.height < 440f);
    }

    /// <summary>
    /// The document's own root element takes no pointer events. Order matters: localization must
    /// exist before the Bind calls. BindActions and the refreshButton assignment must come before
    /// RefreshLanguage, which writes into their labels. LayoutClose needs closeButton.
    /// </summary>
    private void BindCurrentTree()
    {
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        overlay = root.Q("friends-overlay");
        root.Q<Label>("friends-name").enableRichText = false;
        root.Q<Label>("friends-presence").enableRichText = false;
        localization = new Assets.SimpleLocalization.LocalizedVisualTree(root, RefreshLanguage);
        root.EnableInClassList("friends-pc", Desktop);
        root.EnableInClassList("friends-phone", !Desktop);
        if (Desktop)
            root.RegisterCallback<CustomStyleResolvedEvent>(RefreshLayoutStyle);

        localization.Bind(root.Q<Label>("friends-title"), () => L("ui.game_menu.FriendsSection.name", "Friends"));
        localization.Bind(root.Q<Label>("friends-online-title"), () => L("ui.online.nocolor", "Online"));
        localization.Bind(root.Q<Label>("friends-offline-title"), () => L("ui.offline.nocolor", "Offline"));
        root.Q("friends-emblem").RemoveFromHierarchy();
        PanelWindowSizing.HeaderIdentity(root.Q<Label>("friends-title"), "FriendsSection");

        closeButton = root.Q<Button>("friends-close");
        BindClick(closeButton, BackToMenu);
        BindClick(root.Q<Button>("friends-popup-close"), HidePopup);
        refreshButton = root.Q<Button>("friends-refresh");
        statusLabel = root.Q<Label>("friends-status");
        Decorate(refreshButton, null, L("ui.refresh", "Refresh"));
        BindClick(refreshButton, RefreshFriends);
        BindActions();
        root.RegisterCallback<GeometryChangedEvent>(RefreshGeometry);
        BindBlocked();
        RefreshLanguage();
        LayoutClose();
        root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// On the blocked tab, this re-fetches the blocked list. Otherwise there is a 10-second
    /// cooldown, and a still-pending request younger than 10 seconds also blocks a refresh: a
    /// refresh at t=30 allows the next one at t=40.
    /// </summary>
    private void RefreshFriends()
    {
        if (blockedTab) { RequestBlocked(); return; }
        if (!shown || Time.unscaledTime < refreshAvailableAt || (pending && Time.unscaledTime - openedAt < 10) || Player == null) return;
        refreshAvailableAt = Time.unscaledTime + 10;
        pending = true;
        openedAt = Time.unscaledTime;
        Player.CmdGetFriends();
        UpdateStatus();
    }

    /// <summary>
    /// The fixed order is whisper=0, party=1, trade=2, guild=3, remove=4, inspect=5, report=6.
    /// Select and RunAction depend on these positions. A null icon gives a text-only button.
    /// </summary>
    private void BindActions()
    {
        string[] names = { "whisper", "party", "trade", "guild", "remove", "inspect", "report" };
        string[] icons = { "inspection_pilot_whisper", "inspection_pilot_party", "inspection_pilot_trade", "inspection_pilot_guild", null, "player_inspect", null };
        string[] keys = { "ui.inspection.action.whisper", "ui.inspection.action.party", "ui.autogen.SendTradeRequest", "ui.inspection.action.guild", "ui.autogen.Removefromlist", "ui.guild.members.action.inspect", "ui.friends.action.report" };
        string[] fallbacks = { "Whisper", "Invite to party", "Request trade", "Invite to guild", "Remove friend", "Inspect", "Report player" };
        for (int i = 0; i < names.Length; i++)
        {
            int index = i;
            Button button = root.Q<Button>("friends-" + names[i]);
            Decorate(button, icons[i], L(keys[i], fallbacks[i]));
            actions.Add(button);
            BindClick(button, () => RunAction(index));
        }
    }

    /// <summary>
    /// Does nothing if the tree cannot be bound or the window is already shown. The revision is
    /// recorded before the friend list is requested, so LateUpdate notices the reply's revision
    /// change.
    /// </summary>
    public void Open()
    {
        if (!EnsureDocumentBindings() || shown) return;
        shown = true; pending = true; openedAt = Time.unscaledTime; layoutApplied = false;
        inputOwner = EventSystemManager.Instance;
        if (inputOwner != null) inputOwner.RegisterUIWindow();
        revision = Player != null ? Player.FriendsRevision : 0;
        root.style.display = DisplayStyle.Flex;
        LayoutClose();
        Player?.CmdGetFriends();
        RefreshSnapshot();
        OpenBlocked();
    }

    /// <summary>
    /// Passing true marks the list reply as arrived. Waits for requests the player no longer
    /// reports as pending are dropped. The accept or decline message stays while at least one wait
    /// remains and no list reply has arrived.
    /// </summary>
    public void RefreshSnapshot(bool replyReceived = false)
    {
        if (replyReceived) pending = false;
        HidePopup();
        ClearClicks(releaseRows);
        rows.Clear();
        foreach (string waited in new List<string>(requestWaits.Keys))
            if (Player == null || !Player.IsFriendRequestPending(waited)) requestWaits.Remove(waited);
        if (replyReceived || requestWaits.Count == 0) requestStatus = null;
        BuildRequests();
        BuildList("online", Player?.OnlineFriends);
        BuildList("offline", Player?.OfflineFriends);
        UpdateStatus();
    }

    /// <summary>
    /// Keeps the scroll offset across the rebuild. Each row's tooltip holds the friend name, which
    /// Select compares to highlight the chosen row.
    /// </summary>
    private void BuildList(string group, System.Collections.Generic.IReadOnlyList<string> friends)
    {
        ScrollView list = root.Q<ScrollView>("friends-" + group + "-list");
        InventoryPresentation.SlimScroll(list, 1f);
        Vector2 scroll = list.scrollOffset;
        list.Clear();
        int count = 0;
        if (friends != null)
            foreach (string friend in friends)
            {
                Button row = new Button { name = "friend-" + group + "-" + count, tooltip = friend };
                BindClick(row, () => Select(friend, group == "online"), releaseRows);
                row.AddToClassList("friends-row");
                LayoutRow(row);

                Label friendName = new Label(friend) { pickingMode = PickingMode.Ignore };
                friendName.enableRichText = false;
                row.Add(friendName);

                string server = group == "online" ? RemoteData.WorldName(Player?.FriendServer(friend)) : null;
                if (!string.IsNullOrEmpty(server))
                {
                    Label serverLabel = new Label(server) { name = row.name + "-server", pickingMode = PickingMode.Ignore };
                    serverLabel.enableRichText = false;
                    serverLabel.AddToClassList("friends-server");
                    row.Add(serverLabel);
                }

                Label arrow = new Label("›") { pickingMode = PickingMode.Ignore };
                arrow.AddToClassList("friends-arrow");
                row.Add(arrow);
                rows.Add(row);
                list.Add(row);
                count++;
            }
        // While pending with no rows, the count stays blank and the empty label says waiting
        // instead of showing 0 friends.
        root.Q<Label>("friends-" + group + "-count").text = pending && count == 0 ? "" : count.ToString();
        Label empty = root.Q<Label>("friends-" + group + "-empty");
        empty.text = count == 0 ? (pending ? L("ui.friends.waiting", "Waiting for friends…") : group == "online" ? L("ui.friends.empty.online", "No friends online.") : L("ui.friends.empty.offline", "No offline friends.")) : "";
        empty.style.display = count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        list.scrollOffset = scroll;
    }

    /// <summary>
    /// Rebuilds incoming rows, then outgoing rows, keeps the scroll offset, and shows or hides the
    /// section.
    /// </summary>
    private void BuildRequests()
    {
        ClearClicks(releaseRequests);
        ScrollView requests = root.Q<ScrollView>("friends-requests-list");
        InventoryPresentation.SlimScroll(requests, 1f);
        Vector2 requestScroll = requests.scrollOffset;
        requests.Clear();
        root.Q<Label>("friends-requests-title").text = L("ui.friends.requests", "Requests");
        AddRequests(Player?.PendingIn, true);
        AddRequests(Player?.PendingOut, false);
        requests.scrollOffset = requestScroll;
        UpdateRequestsVisibility();
    }

    /// <summary>
    /// Incoming requests get accept and decline buttons; outgoing ones get cancel. A row is
    /// disabled while the player reports a reply for that name as pending.
    /// </summary>
    private void AddRequests(System.Collections.Generic.IReadOnlyList<string> names, bool incoming)
    {
        if (names == null) return;
        ScrollView requests = root.Q<ScrollView>("friends-requests-list");
        for (int index = 0; index < names.Count; index++)
        {
            string friend = names[index];
            VisualElement row = new VisualElement { name = "friend-request-" + (incoming ? "in-" : "out-") + index };
            row.AddToClassList("friends-request-row");
            Label label = new Label(friend) { name = row.name + "-name" };
            label.enableRichText = false;
            label.AddToClassList("friends-request-name");
            row.Add(label);
            string[] actions = incoming ? new[] { "accept", "decline" } : new[] { "cancel" };
            for (int actionIndex = 0; actionIndex < actions.Length; actionIndex++)
            {
                string action = actions[actionIndex];
                Button button = new Button { name = row.name + "-" + action };
                BindClick(button, () => RunRequest(row, friend, action), releaseRequests);
                button.AddToClassList("friends-action");
                button.AddToClassList("friends-request-action");
                string key = action == "accept" ? "ui.accept" : action == "decline" ? "ui.hud.decline" : "ui.cancel";
                Decorate(button, null, L(key, action == "accept" ? "Accept" : action == "decline" ? "Decline" : "Cancel"));
                LayoutRow(button);
                row.Add(button);
            }
            row.SetEnabled(!Player.IsFriendRequestPending(friend));
            requests.Add(row);
        }
    }

    /// <summary>
    /// Ignored on the blocked tab, while a popup is open, or when the row or the name is already
    /// waiting. Cancel goes through RemoveFriend and is not tracked. If ReplyToFriendRequest
    /// returns false, the row is re-enabled and the footer shows the unconfirmed message; otherwise
    /// the send time is recorded.
    /// </summary>
    private void RunRequest(VisualElement row, string friend, string action)
    {
        if (!shown || blockedTab || selectedRow != null || Player == null || !row.enabledInHierarchy || Player.IsFriendRequestPending(friend)) return;
        if (action == "cancel") { Player.RemoveFriend(friend); return; }
        row.SetEnabled(false);
        if (!Player.ReplyToFriendRequest(friend, action == "accept"))
        {
            row.SetEnabled(true);
            requestStatus = "refused";
            UpdateStatus();
            return;
        }
        requestStatus = action == "accept" ? "accepting" : "declining";
        requestWaits[friend] = Time.unscaledTime;
        UpdateStatus();
    }

    /// <summary>
    /// Example: started at 12.0, checked at 22.0, the difference is 10, which is at least 10, so
    /// the request has expired.
    /// </summary>
    private static bool RequestExpired(float startedAt, float now) => now - startedAt >= 10f;

    /// <summary>
    /// Names are collected first because entries cannot be removed while enumerating the
    /// dictionary. Expired requests are abandoned with the player, and the rows are rebuilt with
    /// the "noAnswer" status.
    /// </summary>
    private void ExpireRequests()
    {
        List<string> timedOut = null;
        foreach (KeyValuePair<string, float> item in requestWaits)
            if (RequestExpired(item.Value, Time.unscaledTime))
                (timedOut ?? (timedOut = new List<string>())).Add(item.Key);
        if (timedOut == null) return;
        foreach (string friend in timedOut) { Player?.AbandonFriendRequest(friend); requestWaits.Remove(friend); }
        requestStatus = "noAnswer";
        BuildRequests();
    }

    private void UpdateRequestsVisibility()
    {
        // Hidden on the blocked tab or when there are no incoming or outgoing requests; a null
        // Player counts as zero.
        root.Q("friends-requests").style.display = blockedTab || (Player?.PendingIn.Count ?? 0) + (Player?.PendingOut.Count ?? 0) <= 0 ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Example: an online friend whose server maps to a world name gives "Online · " followed by
    /// that name. Offline friends, or a missing world name, give only the label.
    /// </summary>
    private string Presence(string friend, bool online)
    {
        string label = online ? L("ui.online.nocolor", "Online") : L("ui.offline.nocolor", "Offline");
        string server = online ? RemoteData.WorldName(Player?.FriendServer(friend)) : null;
        return string.IsNullOrEmpty(server) ? label : label + " · " + server;
    }

    /// <summary>
    /// Remove, inspect and report are always enabled. Whisper, party and trade need the friend
    /// online. Guild needs the friend online and a nonzero guild id for the local player. Trade
    /// gets lock styling when the guest session is locked and the friend is online. The lists,
    /// refresh and requests stay disabled until HidePopup.
    /// </summary>
    private void Select(string friend, bool online)
    {
        if (!shown || Player == null) return;
        selectedRow = friend;
        selectedOnline = online;
        foreach (Button button in rows) button.EnableInClassList("friends-row-selected", button.tooltip == friend);
        for (int i = 0; i < actions.Count; i++)
            actions[i].SetEnabled(i == 4 || i == 5 || i == 6 || (i == 3 ? online && Player.GetComponent<PlayerGuild>().PlayerGuildID != 0 : online));
        if (actions.Count > 2)
        {
            bool locked = GuestAccount.IsSessionLocked(source?.ObjectHelper) & online;
            actions[2].EnableInClassList("ll-btn", locked);
            actions[2].EnableInClassList("ll-v3-button", locked);
            actions[2].EnableInClassList("ll-btn-locked", locked);
            PanelWindowSizing.CraftLock(actions[2], locked, false);
        }
        root.Q<Label>("friends-name").text = friend;
        root.Q<Label>("friends-presence").text = Presence(friend, online);
        root.AddToClassList("friends-actions-open");
        overlay.style.display = DisplayStyle.Flex;
        root.Q("friends-columns").SetEnabled(false);
        refreshButton?.SetEnabled(false);
        root.Q("friends-requests").SetEnabled(false);
    }

    /// <summary>
    /// enabledSelf is checked again, so disabled actions do nothing even if a click arrives. For
    /// trade, ExplainLock can stop the action. The friend and player are captured first because
    /// HidePopup clears selectedRow and Close hides the window. Every action except remove closes
    /// the window.
    /// </summary>
    private void RunAction(int index)
    {
        if (!shown || selectedRow == null || Player == null || index < 0 || index >= actions.Count || !actions[index].enabledSelf) return;
        if (index == 2 && GuestAccount.ExplainLock(source?.ObjectHelper, null)) return;
        string friend = selectedRow;
        PlayerFriendsController player = Player;
        HidePopup();
        if (index != 4) Close();
        switch (index)
        {
            case 0: player.whispToPlayer(friend); break;
            case 1: player.GetComponent<PlayerGeneral>().InviteToParty(friend); break;
            case 2: player.GetComponent<PlayerInventory>().CmdSendTradeRequest_name(friend); break;
            case 3: source.ObjectHelper.invite_to_guild(friend); break;
            case 4: player.RemoveFriend(friend); break;
            case 5: player.GetComponent<PlayerGeneral>().InspectPlayer(friend); break;
            case 6: BugReportPanelController.Instance?.OpenReportPlayer(friend); break;
        }
    }

    /// <summary>
    /// Closes this window, then opens the game menu found under the ObjectHelper, including
    /// inactive children.
    /// </summary>
    private void BackToMenu()
    {
        Close();
        source.ObjectHelper.GetComponentInChildren<GameMenuController>(true)?.OpenMenu();
    }

    /// <summary>
    /// Does nothing before a tree is bound. It re-enables the lists and requests; the refresh
    /// button's state is left to UpdateStatus.
    /// </summary>
    public void HidePopup()
    {
        if (overlay == null) return;
        overlay.style.display = DisplayStyle.None;
        selectedRow = null;
        root.RemoveFromClassList("friends-actions-open");
        root.Q("friends-columns").SetEnabled(true);
        root.Q("friends-requests").SetEnabled(true);
        UpdateStatus();
    }

    /// <summary>
    /// Unregisters the UI window only when one was registered, and clears inputOwner so a repeated
    /// Close does not unregister again. The state is reset even when no tree is bound.
    /// </summary>
    public void Close()
    {
        CloseBlocked();
        if (inputOwner != null) inputOwner.UnregisterUIWindow();
        inputOwner = null;
        shown = false;
        if (root == null) return;
        HidePopup();
        root.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Close-button sizing is checked on every call. Placement is skipped while the safe area,
    /// viewport and scale all match the last applied values.
    /// </summary>
    public void SetSafeArea(Rect safe, Vector2 viewport)
    {
        LayoutClose();
        float scale = document.panelSettings.scale;
        if (layoutApplied && lastSafe.Equals(safe) && lastViewport.Equals(viewport) && layoutScale == scale) return;
        lastSafe = safe; lastViewport = viewport;
        root.RemoveFromClassList("friends-pc-small");
        root.EnableInClassList("friends-small-text", scale < 1f);
        PanelWindowSizing.Place(root, safe, viewport); layoutScale = scale; layoutApplied = true;
    }

    /// <summary>
    /// Forces placement again after styles resolve, but only once a viewport has been recorded.
    /// </summary>
    private void RefreshLayoutStyle(CustomStyleResolvedEvent evt)
    {
        layoutApplied = false;
        if (lastViewport.x > 0f) SetSafeArea(lastSafe, lastViewport);
    }

    /// <summary>
    /// On the blocked tab, refresh is enabled only while no blocked request is outstanding.
    /// Otherwise it needs the cooldown passed, no pending request younger than 10 seconds, and no
    /// open popup. SetEnabled and the label text change only when their values change.
    /// </summary>
    private void UpdateStatus()
    {
        if (root == null || source == null || source.ObjectHelper == null) return;
        bool editing = overlay.resolvedStyle.display != DisplayStyle.None && selectedRow != null;
        bool enabled = blockedTab ? blockRequest == null : Time.unscaledTime >= refreshAvailableAt && (!pending || Time.unscaledTime - openedAt >= 10f) && !editing;
        if (refreshButton != null && refreshButton.enabledSelf != enabled) refreshButton.SetEnabled(enabled);
        FooterStatusKind kind = CurrentStatusKind();
        if (statusLabel != null && kind != lastStatusKind)
        {
            lastStatusKind = kind;
            statusLabel.text = FormatStatusText(kind);
        }
    }

    /// <summary>
    /// Priority order: request reply states first, then the list waiting state (slow after 10
    /// seconds), then empty or select depending on whether any friend rows exist.
    /// </summary>
    private FooterStatusKind CurrentStatusKind()
    {
        if (requestStatus == "accepting") return FooterStatusKind.Accepting;
        if (requestStatus == "declining") return FooterStatusKind.Declining;
        if (requestStatus == "refused" || requestStatus == "noAnswer") return FooterStatusKind.Unconfirmed;
        if (pending)
            return Time.unscaledTime - openedAt < 10 ? FooterStatusKind.Waiting : FooterStatusKind.Slow;
        return rows.Count == 0 ? FooterStatusKind.Empty : FooterStatusKind.Select;
    }

    private string StatusText() => FormatStatusText(CurrentStatusKind());
    private static string FormatStatusText(FooterStatusKind kind)
    {
        switch (kind)
        {
            case FooterStatusKind.Accepting: return L("ui.friends.request.accepting", "Accepting friend request…");
            case FooterStatusKind.Declining: return L("ui.friends.request.declining", "Declining friend request…");
            case FooterStatusKind.Unconfirmed: return L("ui.friends.add.unconfirmed", "Could not confirm the friend request. Check your friend list.");
            case FooterStatusKind.Slow: return L("ui.friends.slow", "Still waiting. You can refresh the list.");
            case FooterStatusKind.Waiting: return L("ui.friends.waiting", "Waiting for friends…");
            case FooterStatusKind.Empty: return L("ui.friends.empty.hint", "Add friends from a player's menu.");
            default: return L("ui.friends.select", "Select a friend to see actions.");
        }
    }

    /// <summary>
    /// The blocked request is polled first. Escape closes an open popup before it leaves for the
    /// menu, and returns early. The safe area and screen size are turned from pixels into panel
    /// units: at scale 2, a 2400x1080 screen gives a 1200x540 viewport.
    /// </summary>
    private void LateUpdate()
    {
        if (!shown) return;
        PollBlocked();
        if (MenuEscape.MayTakeBack && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            if (selectedRow != null) HidePopup();
            else BackToMenu();
            return;
        }
        PlayerFriendsController current = Player;
        if (current != null && current.FriendsRevision != revision)
        {
            revision = current.FriendsRevision;
            RefreshSnapshot(true);
        }
        ExpireRequests();
        UpdateStatus();
        float scale = document.panelSettings.scale;
        SetSafeArea(new Rect(Screen.safeArea.x / scale, Screen.safeArea.y / scale, Screen.safeArea.width / scale, Screen.safeArea.height / scale), new Vector2(Screen.width / scale, Screen.height / scale));
    }

    /// <summary>
    /// Disabling hides the window. Destroying it also releases every binding, clears the static
    /// instance and destroys the owned settings.
    /// </summary>
    private void OnDisable() => Close();
    private void OnDestroy()
    {
        Close();
        ReleaseDocumentBindings();
        if (builtInstance == this) builtInstance = null;
        if (ownedSettings != null) Destroy(ownedSettings);
    }

    /// <summary>
    /// Passed to LocalizedVisualTree as its refresh callback and also run once after binding.
    /// Setting lastStatusKind to None makes the footer re-localize even when its kind is unchanged.
    /// </summary>
    private void RefreshLanguage()
    {
        RefreshBlockedLanguage();
        refreshButton.Q<Label>().text = L("ui.refresh", "Refresh");
        // Same order as in BindActions, so key i belongs to action button i.
        string[] keys = { "ui.inspection.action.whisper", "ui.inspection.action.party", "ui.autogen.SendTradeRequest", "ui.inspection.action.guild", "ui.autogen.Removefromlist", "ui.guild.members.action.inspect", "ui.friends.action.report" };
        string[] fallbacks = { "Whisper", "Invite to party", "Request trade", "Invite to guild", "Remove friend", "Inspect", "Report player" };
        for (int i = 0; i < actions.Count; i++) actions[i].Q<Label>().text = L(keys[i], fallbacks[i]);
        foreach (string group in new[] { "online", "offline" })
        {
            bool empty = root.Q<ScrollView>("friends-" + group + "-list").Query<Button>(null, "friends-row").ToList().Count == 0;
            root.Q<Label>("friends-" + group + "-empty").text = empty ? (pending ? L("ui.friends.waiting", "Waiting for friends…") : group == "online" ? L("ui.friends.empty.online", "No friends online.") : L("ui.friends.empty.offline", "No offline friends.")) : "";
        }
        BuildRequests();
        if (selectedRow != null) root.Q<Label>("friends-presence").text = Presence(selectedRow, selectedOnline);
        lastStatusKind = FooterStatusKind.None;
        UpdateStatus();
    }

    private static string L(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// Tries the combined atlas, then the two cached UI atlases, and uses the first sprite found.
    /// </summary>
    private static void SetSprite(VisualElement element, string sprite)
    {
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        Sprite found = db?.getSpriteFromAllAtlas(sprite) ?? db?.getCachedSpriteFromUiAtlas(sprite) ?? db?.getCachedSpriteFromUi2Atlas(sprite);
        AtlasIcon.Set(element, found, true);
    }

    /// <summary>
    /// A dpi is used only on phones. A non-positive, NaN or infinite value becomes 0. The method
    /// returns early while the scale and dpi are unchanged; otherwise both close buttons and every
    /// touch target are laid out again.
    /// </summary>
    private void LayoutClose()
    {
        float dpi = UiScale.Phone ? captureDpi >= 0f ? captureDpi : Screen.dpi : 0f;
        if (!(dpi > 0f) || float.IsInfinity(dpi)) dpi = 0f;
        Button close = closeButton;
        float captureScale = document.panelSettings.scale * close.parent.worldTransform.lossyScale.x;
        if (captureScale == closePixels && dpi == closeDpi) return;
        closePixels = captureScale; closeDpi = dpi;
        foreach (Button button in new[] { close, root.Q<Button>("friends-popup-close") })
        {
            InventoryPresentation.LayoutClose(button, document.panelSettings.scale * button.parent.worldTransform.lossyScale.x, dpi, 52f);
            button.style.marginLeft = StyleKeyword.Auto;
        }
        foreach (Button row in rows) LayoutRow(row);
        foreach (Button row in actions) LayoutRow(row);
        LayoutRow(refreshButton);
        LayoutBlockedButtons();
        foreach (Button button in root.Query<Button>(null, "friends-request-action").ToList()) LayoutRow(button);
    }

    /// <summary>
    /// Minimum height is the touch floor plus one pixel, using closePixels once known and otherwise
    /// the panel scale. flexShrink 0 stops rows shrinking inside scroll views.
    /// </summary>
    private void LayoutRow(Button row)
    {
        float scale = closePixels > 0f ? closePixels : document.panelSettings.scale;
        row.style.minHeight = UiScale.TouchFloor(scale) + 1f / scale;
        row.style.flexShrink = 0f;
    }

    /// <summary>
    /// Adds an icon only when a name is given, then a label named after the button that ignores
    /// pointer events, so clicks reach the button.
    /// </summary>
    private void Decorate(Button button, string iconName, string text)
    {
        if (!string.IsNullOrEmpty(iconName))
        {
            VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("friends-action-icon");
            SetSprite(icon, iconName);
            button.Add(icon);
        }
        Label label = new Label(text) { name = button.name + "-label", pickingMode = PickingMode.Ignore };
        label.AddToClassList("friends-action-label");
        button.Add(label);
    }
}
