/*
 * Drives a mailbox window: it builds the UI document for the local player, sends mail commands
 * through that player's network methods, and caches inbox pages and mail bodies between replies.
 * An action starts with Begin, which stores its arguments and a new request id. Update later calls
 * Dispatch to send it, then retries or times it out, and Receive applies the reply whose id
 * matches. Cached data is shown at once and then confirmed by a silent background request. Collect
 * and delete change the caches before the server replies and keep a rollback closure that restores
 * them if the reply fails. Follow-up actions queue in followUp and run only when no request is
 * pending and the send spacing has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class MailboxController : MonoBehaviour
{
    public MailboxView View { get; private set; }
    public MailboxSend Draft { get; } = new MailboxSend { receiver = "", subject = "", body = "", items = new int[0] };
    public MailboxReply Inbox { get; private set; } = new MailboxReply();
    public string DraftGoldText { get; set; }
    public string StatusCode { get; private set; } = "ready";
    public bool BlockedInbox { get; private set; }
    public MailboxBody Mail { get; private set; }
    public string RequestId { get; private set; }
    public string LastRequestId { get; private set; }
    public long ExpiredMailId { get; private set; }
    /// <summary>
    /// True while a foreground request is waiting. Background refreshes do not count, so the user
    /// can still start another action, which replaces the background request.
    /// </summary>
    public bool Busy => RequestId != null && !silent;
    /// <summary>
    /// Optimistic requests (collect, delete) set Busy without setting Locked, because their result
    /// is already on screen.
    /// </summary>
    public bool Locked => Busy && !local;
    public bool CanRetry { get; private set; }
    public bool IsShown { get; private set; }
    public int Remaining { get; private set; }
    public int Checking { get; private set; }
    /// <summary>
    /// Tier feeds MailboxBudget's item and gold limits in Send and Attach; it is recomputed from
    /// the player's stats on every read.
    /// </summary>
    public int Tier => MailboxBudget.Tier(player != null ? player.GetComponent<PlayerStats>()?.vip_sub_plan_name : null);
    public int Unread => player != null ? player.MailUnread : 0;
    public ObjectHelper Owner => owner;
    public PlayerGeneral Player => player;
    private ObjectHelper owner;
    private PlayerGeneral player;
    private UIDocument document;
    private PanelSettings ownedSettings;
    private bool registered;
    /// <summary>
    /// manualViewport is true when SetViewport was called from outside, which stops Update from
    /// resizing the view to the screen.
    /// </summary>
    private bool manualViewport, subscribed;
    private Vector2 viewportPixels;
    private Rect viewportSafe;
    /// <summary>
    /// A scale of -1 marks that no viewport has been recorded yet, so a rebuilt view skips
    /// replaying it.
    /// </summary>
    private float viewportScale = -1f, viewportDpi = -1f;
    private string pendingAction, pendingJson;
    private long pendingMail;
    private int pendingPage;
    /// <summary>
    /// deadline is 0 until the pending request is dispatched and then holds the time it expires.
    /// nextCommand is the earliest time the next dispatch or follow-up may run.
    /// </summary>
    private double deadline, nextCommand;
    /// <summary>
    /// followUp is one queued action run by Update once idle. rollback undoes the optimistic edits
    /// of the request in flight.
    /// </summary>
    private Action followUp, rollback;
    private bool pendingBlocked;
    private string pendingName;
    /// <summary>
    /// shownStale and inboxStale mark that what is on screen, or the inbox, may be outdated because
    /// a refresh was skipped or superseded while busy. ScheduleMissedRead turns them into a
    /// follow-up.
    /// </summary>
    private bool silent, local, shownStale, inboxStale;
    /// <summary>
    /// Mail bodies by id, filled by read replies and emptied by delete or a failed collect.
    /// </summary>
    private readonly Dictionary<long, MailboxBody> mailCache = new Dictionary<long, MailboxBody>();
    /// <summary>
    /// Inbox pages keyed by (blocked tab, page number). Header objects are shared, so edits to a
    /// header affect every page and the current Inbox that hold it.
    /// </summary>
    private readonly Dictionary<(bool, int), MailboxReply> listCache = new Dictionary<(bool, int), MailboxReply>();
    private static MailboxController builtInstance;
    /// <summary>
    /// True only when the last bound controller exists, is hidden, and its view root is attached to
    /// a panel.
    /// </summary>
    public static bool IsBuilt => builtInstance != null && !builtInstance.IsShown && builtInstance.View != null && builtInstance.View.Root.panel != null;

    /// <summary>
    /// Returns the controller under the helper if it is already bound to the current local player.
    /// Otherwise it destroys the old one and builds a new GameObject with its own panel settings
    /// derived from the shared ones. It returns null if the helper, local player, shared settings
    /// or the "MailboxPanel" asset is missing.
    /// </summary>
    public static MailboxController Ensure(ObjectHelper helper)
    {
        if (helper == null || helper.LocalPlayerObject == null) return null;
        PlayerGeneral local = helper.LocalPlayerObject.GetComponent<PlayerGeneral>();
        MailboxController existing = helper.GetComponentInChildren<MailboxController>(true);
        if (existing != null && existing.player == local) return existing;
        if (existing != null) { existing.Close(); Destroy(existing.gameObject); }
        PanelSettings shared = ObjectHelper.FindSharedPanelSettings();
        VisualTreeAsset tree = Resources.Load<VisualTreeAsset>("MailboxPanel");
        if (shared == null || tree == null || local == null) return null;
        GameObject gameObject = new GameObject("Mailbox");
        gameObject.transform.SetParent(helper.transform, false);
        MailboxController controller = gameObject.AddComponent<MailboxController>();
        controller.ownedSettings = UiScale.CreateSettings(shared);
        // Sorting order 115 sets where this panel draws among the other UI panels that use derived
        // settings.
        controller.ownedSettings.sortingOrder = 115f;
        UIDocument document = gameObject.AddComponent<UIDocument>();
        document.panelSettings = controller.ownedSettings;
        document.visualTreeAsset = tree;
        controller.Bind(document, helper, local);
        return controller;
    }

    public static void Open() => Ensure(ObjectHelper.Current)?.Show();

    /// <summary>
    /// Rebinding drops the old event subscriptions and view before storing the new targets, so
    /// handlers never stay attached to a previous player.
    /// </summary>
    public void Bind(UIDocument target, ObjectHelper helper, PlayerGeneral local)
    {
        Unsubscribe();
        ReleaseView();
        document = target;
        owner = helper;
        player = local;
        builtInstance = this;
        // The escape layer asks whether the window is shown, closes it on escape, and ranks it by
        // document sorting order and open order.
        MenuEscape.Register(this, EscapeLayer.Window,
            () => IsShown, Close, () => MenuEscape.SortingOrderOf(document),
            () => PanelWindowSizing.GetOpenOrder(View?.Root));
        EnsureCurrentView();
    }

    /// <summary>
    /// Keeps the current view if its root is still the document's "mailbox" element. If the
    /// document's visual tree was rebuilt, the view is recreated and the last viewport is
    /// reapplied.
    /// </summary>
    private void EnsureCurrentView()
    {
        if (View != null && View.Root == document.rootVisualElement.Q("mailbox")) return;
        ReleaseView();
        // The document root ignores picking so that only the mailbox's own elements take pointer
        // input.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        PopupBackdropSkin.Apply(document.rootVisualElement);
        View = new MailboxView(document.rootVisualElement, this);
        View.Root.RegisterCallback<AttachToPanelEvent>(ViewAttached);
        View.Root.RegisterCallback<DetachFromPanelEvent>(ViewDetached);
        Subscribe();
        // A new view starts hidden, on the inbox screen; Show makes it visible.
        View.Root.style.display = DisplayStyle.None;
        View.ShowInbox();
        if (viewportScale > 0f) View.SetViewport(viewportPixels, viewportSafe, viewportScale, viewportDpi);
    }

    private void ReleaseView()
    {
        if (View == null) return;
        View.Root.UnregisterCallback<AttachToPanelEvent>(ViewAttached);
        View.Root.UnregisterCallback<DetachFromPanelEvent>(ViewDetached);
        View.Root.style.display = DisplayStyle.None;
        View.Dispose();
        View = null;
    }

    /// <summary>
    /// Attach and detach events bubble up from children, so the target is compared to the root to
    /// react only when the root itself joins or leaves a panel.
    /// </summary>
    private void ViewAttached(AttachToPanelEvent evt) { if (ReferenceEquals(evt.target, View?.Root)) Subscribe(); }

    private void ViewDetached(DetachFromPanelEvent evt) { if (ReferenceEquals(evt.target, View?.Root)) Unsubscribe(); }
    private void Subscribe()
    {
        // The subscribed flag keeps handlers from being added twice, since Subscribe runs from
        // Show, from EnsureCurrentView and on attach.
        if (subscribed || player == null) return;
        player.MailReplyReceived += Receive;
        player.MailUnreadChanged += UnreadChanged;
        Inventory.ListsChanged += BagChanged;
        NetworkClient.OnDisconnectedEvent += ClientStopped;
        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed) return;
        Inventory.ListsChanged -= BagChanged;
        NetworkClient.OnDisconnectedEvent -= ClientStopped;
        if (player != null)
        {
            player.MailReplyReceived -= Receive;
            player.MailUnreadChanged -= UnreadChanged;
        }
        subscribed = false;
    }

    /// <summary>
    /// After a disconnect the pending request can no longer get a reply, so it is dropped without
    /// rollback and the window closes.
    /// </summary>
    private void ClientStopped()
    {
        RequestId = null;
        followUp = rollback = null;
        if (View != null) Close();
    }
    /// <summary>
    /// Opening refreshes page 0 of the current tab. If a request is already waiting, the view only
    /// redraws its state so the pending request is not replaced.
    /// </summary>
    public void Show()
    {
        EnsureCurrentView();
        Subscribe();
        IsShown = true;
        View.Root.style.display = DisplayStyle.Flex;
        // The window is registered with the event-system manager once per open, and Close releases
        // that registration.
        if (!registered && EventSystemManager.Instance != null)
        { EventSystemManager.Instance.RegisterUIWindow(); registered = true; }
        if (!manualViewport) ApplyViewport();
        if (!Busy) LoadInbox(0); else View.RefreshState();
    }

    /// <summary>
    /// Clearing focus before hiding means a text field inside the mailbox no longer holds keyboard
    /// focus once hidden.
    /// </summary>
    public void Close()
    {
        IsShown = false;
        if (View != null)
        {
            View.ClearSelection();
            if ((View.Root.focusController?.focusedElement) is VisualElement field
                && View.Root.Contains(field))
                field.Blur();
            View.Root.style.display = DisplayStyle.None;
        }
        if (registered && EventSystemManager.Instance != null)
            EventSystemManager.Instance.UnregisterUIWindow();
        registered = false;
    }

    public void Compose() { if (!Busy) { followUp = null; View.Compose(); } }

    /// <summary>
    /// Replies and blocks need a loaded player-sent mail with a sender name, shown outside the
    /// blocked tab and with no foreground request.
    /// </summary>
    public bool CanReply => !Busy && Mail != null && Mail.source == "player" && !BlockedInbox
        && !string.IsNullOrWhiteSpace(Mail.sender_name);

    public bool CanBlockSender => !Busy && Mail != null && Mail.source == "player" && !BlockedInbox
        && !string.IsNullOrWhiteSpace(Mail.sender_name);

    public void BlockSender()
    {
        if (!CanBlockSender) return;
        string name = Mail.sender_name;
        Begin("block", () => pendingName = name);
    }

    /// <summary>
    /// Builds a reply draft to the open mail. The subject gets the localized prefix unless it
    /// already starts with that prefix or with "Re:" (ignoring case), and it is capped at 64 chars.
    /// </summary>
    public void ReplyTo()
    {
        if (!CanReply) return;
        string subject = (Mail.subject ?? "").Trim();
        string prefix = MailboxView.Text("reply_prefix", "Re:").Trim();
        if (!subject.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase))
            subject = prefix + " " + subject;
        ClearDraft();
        Draft.receiver = Mail.sender_name;
        const int maxSubject = 64;
        int length = maxSubject;
        // If the cut would fall between a surrogate pair (char 63 is a high surrogate), one char
        // less is kept, so the subject is cut at 63 and no half-pair remains.
        if (subject.Length > length && char.IsHighSurrogate(subject[length - 1])) length--;
        Draft.subject = subject.Length > length ? subject.Substring(0, length) : subject;
        Draft.reply_to = Mail.id;
        followUp = null;
        View.Compose();
    }

    public void LoadInbox(int page) => LoadInbox(page, BlockedInbox);
    /// <summary>
    /// A cached page is shown at once and confirmed by a background request. If a foreground
    /// request is busy, the page is only marked stale, and ScheduleMissedRead queues the refresh
    /// later. A page that is not cached goes out as a foreground request and switches tabs when the
    /// request starts.
    /// </summary>
    public void LoadInbox(int page, bool blocked)
    {
        page = Math.Max(0, page);
        if (listCache.TryGetValue((blocked, page), out MailboxReply cached))
        {
            BlockedInbox = blocked;
            Inbox = cached;
            followUp = null;
            View.ShowInbox();
            if (Busy)
            {
                shownStale = true;
                return;
            }
            Begin("inbox", () => { pendingPage = page; pendingBlocked = blocked; }, true);
            return;
        }
        Begin("inbox", () => { pendingPage = page; pendingBlocked = BlockedInbox = blocked; });
    }

    /// <summary>
    /// Refetches the shown inbox page in the background. If busy, it only marks the inbox stale so
    /// it runs after the current reply.
    /// </summary>
    private void ConfirmInbox()
    {
        if (Busy) { inboxStale = true; return; }
        inboxStale = false;
        if (View.Mode == "inbox") shownStale = false;
        Begin("inbox", () => { pendingPage = Inbox.page; pendingBlocked = BlockedInbox; }, true);
    }

    /// <summary>
    /// Called after each foreground reply, it turns stale flags into one follow-up: an inbox
    /// refresh first, else a re-read of the open mail, else it just clears shownStale. An existing
    /// follow-up takes precedence.
    /// </summary>
    private void ScheduleMissedRead()
    {
        if (followUp != null) return;
        if (inboxStale || (shownStale && View.Mode == "inbox"))
        { followUp = ConfirmInbox; return; }
        if (shownStale && View.Mode == "read" && Mail != null)
        {
            long id = Mail.id;
            // The id is captured now, so the re-read targets the mail that was stale even if the
            // selection changes before it runs.
            followUp = () =>
            {
                if (Busy) return;
                shownStale = false;
                Begin("read", () => pendingMail = id, true);
            };
            return;
        }
        shownStale = false;
    }

    /// <summary>
    /// Like LoadInbox: a cached body is shown immediately and confirmed silently, while an unknown
    /// id waits for a foreground read.
    /// </summary>
    public void Read(long id)
    {
        if (mailCache.TryGetValue(id, out MailboxBody cached))
        {
            Mail = cached;
            followUp = null;
            View.ShowRead();
            if (Busy)
            {
                shownStale = true;
                return;
            }
            Begin("read", () => pendingMail = id, true);
            return;
        }
        Begin("read", () => pendingMail = id);
    }

    /// <summary>
    /// Optimistic collect: the mail's gold, checking count and item arrays are saved along with
    /// each cached header for the same id. The mail is then shown as emptied before the server
    /// answers, and rollback restores the saved values.
    /// </summary>
    public void Collect()
    {
        if (Mail == null || Busy || !Mail.CanCollect) return;
        MailboxBody mail = Mail;
        int gold = mail.gold, checking = mail.checking;
        MailboxItem[] items = mail.items, reviewItems = mail.review_items;
        // Inbox is added in case it is not one of the cached pages. Distinct removes duplicate
        // lists and then duplicate shared headers, so each header is saved once.
        List<(MailboxHeader mail, int gold, int items)> headers = listCache.Values.Append(Inbox)
            .Distinct()
            .SelectMany(l => l.mails ?? new MailboxHeader[0])
            .Where(m => m.id == mail.id)
            .Distinct()
            .Select(m => (m, m.gold, m.items))
            .ToList();
        // Begin clears rollback, so the rollback closure must be assigned after Begin and not
        // before.
        Begin("collect", () => pendingMail = mail.id, optimistic: true);
        rollback = () =>
        {
            mail.gold = gold;
            mail.checking = checking;
            mail.items = items;
            mail.review_items = reviewItems;
            foreach (var header in headers) { header.mail.gold = header.gold; header.mail.items = header.items; }
            if (View.Mode == "read" && Mail == mail) View.ShowRead();
            else if (View.Mode == "inbox") View.ShowInbox();
        };
        Collected(mail.id);
    }

    /// <summary>
    /// Optimistic delete saves every affected list's mails array and total, plus the current Inbox,
    /// tab and body. It then removes the mail locally, and rollback puts them all back.
    /// </summary>
    public void Delete()
    {
        if (Mail == null || Busy) return;
        MailboxBody mail = Mail;
        MailboxReply inbox = Inbox;
        bool blocked = BlockedInbox;
        List<(MailboxReply list, MailboxHeader[] mails, int total)> lists = DeleteLists(mail.id)
            .Select(l => (l, l.mails, l.total)).ToList();
        Begin("delete", () => pendingMail = mail.id, optimistic: true);
        rollback = () =>
        {
            foreach (var snapshot in lists) { snapshot.list.mails = snapshot.mails; snapshot.list.total = snapshot.total; }
            Inbox = inbox;
            BlockedInbox = blocked;
            mailCache[mail.id] = mail;
            if (View.Mode == "inbox") View.ShowInbox();
        };
        Deleted(mail.id);
    }

    /// <summary>
    /// Sets the cached body, or the open mail if the id matches, to no gold, no checking count and
    /// no items, and zeroes the gold and item counts of every cached header with that id.
    /// </summary>
    private void Collected(long id)
    {
        MailboxBody mail = mailCache.TryGetValue(id, out MailboxBody cached)
            ? cached : (Mail != null && Mail.id == id ? Mail : null);
        if (mail == null) return;
        mail.gold = 0;
        mail.checking = 0;
        mail.items = new MailboxItem[0];
        mail.review_items = new MailboxItem[0];
        foreach (MailboxReply list in listCache.Values)
            foreach (MailboxHeader header
                in list.mails ?? new MailboxHeader[0])
                if (header.id == id)
                {
                    header.gold = 0;
                    header.items = 0;
                }
        if (View.Mode == "read" && Mail == mail) View.ShowRead();
    }

    /// <summary>
    /// Finds the tabs (blocked or not) whose cached pages or current Inbox contain the mail. It
    /// returns every cached page of those tabs plus Inbox when Inbox's tab is among them, because a
    /// delete changes the total shared by all pages of a tab.
    /// </summary>
    private List<MailboxReply> DeleteLists(long id)
    {
        List<bool> tabs = listCache.Where(entry => entry.Value.mails != null
            && entry.Value.mails.Any(m => m.id == id)).Select(entry => entry.Key.Item1).ToList();
        if (Inbox.mails != null && Inbox.mails.Any(m => m.id == id)) tabs.Add(BlockedInbox);
        return listCache.Where(entry => tabs.Contains(entry.Key.Item1)).Select(entry => entry.Value)
            .Concat(tabs.Contains(BlockedInbox) ? new[] { Inbox } : new MailboxReply[0]).Distinct().ToList();
    }

    /// <summary>
    /// Removes the mail from its pages and lowers each affected page's total by one, never below 0.
    /// With 20 mails per page, a total of 21 dropping to 20 makes the last page (20-1)/20 = 0, so
    /// if page 1 was shown, the cached page 0 replaces it when available.
    /// </summary>
    private void Deleted(long id)
    {
        mailCache.Remove(id);
        foreach (MailboxReply list in DeleteLists(id))
        {
            if (list.mails != null)
                list.mails = list.mails.Where(m => m.id != id).ToArray();
            list.total = Math.Max(0, list.total - 1);
        }
        int lastPage = Math.Max(0, (Inbox.total - 1) / 20);
        if (Inbox.page > lastPage && listCache.TryGetValue((BlockedInbox, lastPage), out MailboxReply lastList))
            Inbox = lastList;
        if (Mail != null && Mail.id == id) { Mail = null; View.ShowInbox(); }
        else if (View.Mode == "inbox") View.ShowInbox();
    }

    /// <summary>
    /// The field is cleared before the closure runs, so a rollback can never be applied twice even
    /// if it leads to another call.
    /// </summary>
    private void Rollback()
    {
        Action rollback = this.rollback;
        this.rollback = null;
        rollback?.Invoke();
    }

    /// <summary>
    /// Validates the draft locally in a fixed order and reports the first failure as the status
    /// code without contacting the server. The gold check adds the fee in long arithmetic so a
    /// large gold amount cannot overflow int.
    /// </summary>
    public void Send()
    {
        if (GuestAccount.ExplainLock(owner, null)) return;
        if (Busy) return;
        Draft.receiver = (Draft.receiver ?? "").Trim();
        Draft.subject = (Draft.subject ?? "").Trim();
        string invalid = null;
        PlayerStats stats = player.GetComponent<PlayerStats>();
        if (string.IsNullOrWhiteSpace(Draft.receiver) || Draft.receiver.Length > 64
            || string.IsNullOrWhiteSpace(Draft.subject) || Draft.subject.Length > 64
            || (Draft.body ?? "").Length > 1000 || !View.GoldValid) invalid = "invalid_request";
        else if (stats == null || stats.PlayerLevel < 10) invalid = "level_too_low";
        else if (Draft.receiver.Equals(player.GetComponent<PlayerAccountInfo>()?.PlayerNickname,
            StringComparison.OrdinalIgnoreCase)) invalid = "self";
        else if (Draft.items.Length > MailboxBudget.Items(Tier)) invalid = "too_many_items";
        else if (Draft.gold < 0 || Draft.gold > MailboxBudget.Gold(Tier)) invalid = "gold_over_limit";
        else if (Draft.items.Length == 0 && Draft.gold == 0 && string.IsNullOrWhiteSpace(Draft.body))
            invalid = "invalid_request";
        else if (Draft.items.Any(uid => !CanAttach(uid))) invalid = "item_unavailable";
        else if ((player.GetComponent<PlayerInventory>()?.Gold ?? 0L) < (long)Draft.gold + (long)MailboxBudget.Fee(Draft.gold))
            invalid = "insufficient_gold";
        if (invalid != null) { StatusCode = invalid; View.RefreshState(); return; }
        // The draft is serialized when the action starts, so edits made while the request waits do
        // not change what is sent.
        Begin("send", () => pendingJson = JsonUtility.ToJson(Draft));
    }

    /// <summary>
    /// An item can be attached only if it is in the inventory, found in the item database, not
    /// locked, not equipped and tradeable by quality. It must also not be offered in an active
    /// trade with another player.
    /// </summary>
    public bool CanAttach(int uid)
    {
        if (player == null || owner == null) return false;
        Inventory inventory = owner?.Inventory;
        InventoryItem item = inventory?.InventoryList.FirstOrDefault(i => i.itemUniqueID == uid);
        Item data = item != null ? owner.ItemDatabase?.FetchItemByID(item.itemID) : null;
        if (item == null || data == null || inventory.locked_items_UID.Contains(uid)
            || inventory.EquippedList.Any(i => i.itemUniqueID == uid) || !Inventory.IsItemTradeableByQuality(item, data)) return false;
        PlayerInventory local = player.GetComponent<PlayerInventory>();
        return local == null || string.IsNullOrEmpty(local.TradingWith)
            || !local.TradeLocalItems.Any(i => i.itemUniqueID == uid);
    }

    public InventoryItem CurrentItem(int uid)
        => owner?.Inventory?.InventoryList.FirstOrDefault(i => i.itemUniqueID == uid);

    /// <summary>
    /// Adds an item only on the compose screen and only if it is new and the tier's item limit has
    /// room. A duplicate or over-limit item is ignored, but the view still refreshes.
    /// </summary>
    public void Attach(int uid)
    {
        if (Busy || View.Mode != "compose") return;
        if (!CanAttach(uid)) { View.ShowUnavailable(); return; }
        if (!Draft.items.Contains(uid) && Draft.items.Length < MailboxBudget.Items(Tier))
            Draft.items = Draft.items.Concat(new[] { uid }).ToArray();
        View.RefreshAttachments();
        View.RefreshState();
    }

    public void RemoveAttachment(int uid)
    {
        if (Busy || View.Mode != "compose") return;
        Draft.items = Draft.items.Where(i => i != uid).ToArray();
        View.RefreshAttachments();
        View.RefreshState();
    }

    /// <summary>
    /// Starts a request unless a foreground one is waiting. Replacing a background request with an
    /// optimistic one marks what that refresh covered as stale, so it is repeated later. deadline 0
    /// tells Update the request is not sent yet.
    /// </summary>
    private void Begin(string action, Action prepare, bool background = false, bool optimistic = false)
    {
        if (Busy) return;
        if (RequestId != null && silent && optimistic)
        {
            if (pendingAction == "inbox") inboxStale = true; else shownStale = true;
        }
        followUp = null;
        rollback = null;
        prepare();
        pendingAction = action;
        silent = background;
        local = optimistic;
        // Each action gets a fresh unique id. Replies carrying any other id are ignored, and Retry
        // resends the same id.
        RequestId = "mailui:" + Guid.NewGuid().ToString("N");
        LastRequestId = RequestId;
        if (!silent && !local) StatusCode = "waiting";
        CanRetry = false;
        deadline = 0;
        View.RefreshState();
    }

    /// <summary>
    /// Sends the pending action to the server. The reply must arrive within 60 s, and nothing else
    /// may be sent or run for 0.55 s.
    /// </summary>
    private void Dispatch()
    {
        deadline = Time.realtimeSinceStartupAsDouble + 60;
        nextCommand = Time.realtimeSinceStartupAsDouble + 0.55;
        switch (pendingAction)
        {
            case "inbox":
                if (pendingBlocked) player.CmdMailBlockedInbox(RequestId, pendingPage);
                else player.CmdMailInbox(RequestId, pendingPage);
                break;
            case "read": player.CmdMailRead(RequestId, pendingMail); break;
            case "collect": player.CmdMailCollect(RequestId, pendingMail); break;
            case "delete": player.CmdMailDelete(RequestId, pendingMail); break;
            case "block": player.CmdMailBlock(RequestId, pendingName, true); break;
            case "send": player.CmdMailSend(RequestId, pendingJson); break;
        }
    }

    /// <summary>
    /// Resetting deadline to 0 makes Update dispatch the same request id again once the 0.55 s
    /// spacing has passed.
    /// </summary>
    public void Retry()
    {
        if (RequestId == null || !CanRetry) return;
        CanRetry = false;
        deadline = 0;
        if (!local) StatusCode = "waiting";
        View.RefreshState();
    }

    /// <summary>
    /// Applies the reply to the current request. A body that fails to parse is treated as missing.
    /// </summary>
    private void Receive(string id, string code, string json)
    {
        if (id != RequestId) return;
        MailboxReply reply = null;
        try { if (!string.IsNullOrEmpty(json)) reply = JsonUtility.FromJson<MailboxReply>(json); }
        catch (ArgumentException) { }
        bool background = silent;
        // A failed background refresh is dropped silently and the cached data stays on screen.
        if (background && (code != "ok" || reply == null))
        {
            RequestId = null;
            silent = false;
            return;
        }
        if (code == "busy")
        {
            Rollback();
            CanRetry = true; StatusCode = "busy"; View.RefreshState(); return;
        }
        // These codes leave the outcome unknown. The request id is kept so Retry resends it, and
        // optimistic edits are undone in the meantime.
        if (code == "pending" || code == "server_error" || (code == "ok" && reply == null))
        {
            Rollback();
            CanRetry = true; StatusCode = "unknown"; View.RefreshState(); return;
        }
        string action = pendingAction;
        RequestId = null;
        silent = local = false;
        CanRetry = false;
        if (!background) StatusCode = code;
        // A duplicate id means the server has already handled this request, so local edits are
        // undone, a sent draft is cleared and the inbox is shown.
        if (code == "duplicate_request")
        {
            Rollback();
            if (action == "send") ClearDraft();
            pendingJson = null;
            followUp = null;
            View.ShowInbox();
            ScheduleMissedRead();
            View.RefreshState();
            return;
        }
        if (action == "collect")
        {
            Remaining = reply != null ? reply.remaining : 0;
            Checking = reply != null ? reply.checking : 0;
        }
        if (action == "collect" && code == "expired") ExpiredMailId = pendingMail;
        // bag_full, checking and pet_owned skip this generic rollback and reach the collect branch
        // below, which rolls back and re-reads the mail. expired has already recorded
        // ExpiredMailId and rolls back here.
        if (code != "ok" && !(action == "collect"
            && (code == "bag_full" || code == "checking" || code == "pet_owned")))
            Rollback();
        else if (action == "inbox")
        {
            reply = reply ?? new MailboxReply();
            // newest is the last valid page for the reply's total: total 45 gives (44)/20 = 2. A
            // total of 0 gives 0.
            int newest = Math.Max(0, (reply.total - 1) / 20);
            bool current = View.Mode == "inbox" && BlockedInbox == pendingBlocked && Inbox.page == pendingPage;
            // The requested page no longer exists, for example after deletions elsewhere. Its
            // cache entry is dropped and the last page is shown, from cache or empty, then
            // confirmed by ConfirmInbox.
            if (reply.page > newest)
            {
                listCache.Remove((pendingBlocked, pendingPage));
                if (!background || current)
                {
                    if (listCache.TryGetValue((pendingBlocked, newest), out MailboxReply newestList))
                    {
                        newestList.total = reply.total;
                        Inbox = newestList;
                    }
                    else Inbox = new MailboxReply { page = newest, total = reply.total };
                    View.ShowInbox();
                    followUp = ConfirmInbox;
                }
            }
            else
            {
                listCache[(pendingBlocked, pendingPage)] = reply;
                // A background result redraws the view only if it is still the page on screen and
                // its JSON differs from what is shown. Otherwise the data is swapped in quietly to
                // avoid a needless redraw.
                if (!background || (current && JsonUtility.ToJson(reply) != JsonUtility.ToJson(Inbox)))
                {
                    Inbox = reply;
                    View.ShowInbox();
                }
                else if (current) Inbox = reply;
            }
        }
        else if (action == "read" && reply?.mail != null)
        {
            mailCache[reply.mail.id] = reply.mail;
            // A read can change the mail's state (for example, marking it as read), so every
            // cached header with that id takes the new state.
            foreach (MailboxReply list in listCache.Values.Append(Inbox).Distinct())
                foreach (MailboxHeader mail in list.mails ?? new MailboxHeader[0])
                if (mail.id == reply.mail.id) mail.state = reply.mail.state;
            bool current = View.Mode == "read" && Mail != null && Mail.id == reply.mail.id;
            if (!background || (current && JsonUtility.ToJson(reply.mail) != JsonUtility.ToJson(Mail)))
            {
                Mail = reply.mail;
                View.ShowRead();
            }
            else if (current) Mail = reply.mail;
        }
        else if (action == "collect")
        {
            // The collect is kept only if the server reports nothing remaining and nothing under
            // checking. Any partial result undoes the local edit and re-reads the open mail, or
            // forgets the cached body if another mail is shown.
            if (code == "ok" && Remaining == 0 && Checking == 0)
            {
                rollback = null;
                Collected(pendingMail);
            }
            else
            {
                Rollback();
                long mailId = pendingMail;
                if (View.Mode == "read" && Mail != null && Mail.id == mailId)
                    followUp = () => Read(mailId);
                else mailCache.Remove(mailId);
            }
        }
        else if (action == "delete")
        {
            rollback = null;
            Deleted(pendingMail);
            if (View.Mode == "inbox") followUp = ConfirmInbox;
        }
        else if (action == "block")
        {
            // A block reply without blocked_names counts as an unknown outcome and does not change
            // local lists.
            if (reply?.blocked_names == null) StatusCode = "unknown";
            else
            {
                StatusCode = "block_saved";
                BlockedSender(pendingName);
                if (View.Mode == "inbox") followUp = ConfirmInbox;
            }
        }
        else if (action == "send")
        {
            ClearDraft();
            View.Compose();
            StatusCode = "sent";
        }
        if (!background) ScheduleMissedRead();
        View.RefreshState();
    }

    /// <summary>
    /// Removes the sender's player mails from every cached normal-tab page and Inbox, and sets all
    /// their totals to Inbox's total minus the number of distinct removed ids. All blocked-tab
    /// pages are dropped because they now differ.
    /// </summary>
    private void BlockedSender(string name)
    {
        List<MailboxReply> lists = listCache.Where(entry => !entry.Key.Item1)
            .Select(entry => entry.Value)
            .Append(Inbox).Distinct().ToList();
        HashSet<long> hidden = new HashSet<long>();
        foreach (MailboxReply list in lists)
        {
            if (list.mails == null) continue;
            foreach (MailboxHeader mail in list.mails)
                if (mail.source == "player" && mail.sender_name == name) hidden.Add(mail.id);
            list.mails = list.mails.Where(m => m.source != "player" || m.sender_name != name).ToArray();
        }
        int total = Math.Max(0, Inbox.total - hidden.Count);
        foreach (MailboxReply list in lists) list.total = total;
        foreach ((bool, int) key in listCache.Keys.Where(key => key.Item1).ToArray())
            listCache.Remove(key);
        Mail = null;
        // As in Deleted, a page past the new last page is swapped for the cached last page, or an
        // empty placeholder for it.
        int lastPage = Math.Max(0, (Inbox.total - 1) / 20);
        if (Inbox.page > lastPage)
        {
            if (listCache.TryGetValue((BlockedInbox, lastPage), out MailboxReply resolved)) Inbox = resolved;
            else Inbox = new MailboxReply { page = lastPage, total = Inbox.total };
        }
        View.ShowInbox();
    }

    private void ClearDraft()
    {
        Draft.receiver = Draft.subject = Draft.body = "";
        Draft.gold = 0; Draft.items = new int[0]; Draft.reply_to = 0; DraftGoldText = null;
    }

    private void BagChanged()
    {
        // Inventory.ListsChanged is static, so it can fire after this component is destroyed.
        // Unity's == null check catches that case and unsubscribes.
        if (this == null || player == null || owner == null) { Unsubscribe(); return; }
        if (View?.Mode == "compose")
        {
            View.RefreshAttachments();
            View.RefreshState();
        }
    }

    /// <summary>
    /// New unread mail refreshes the shown inbox. If a foreground request is busy, the inbox is
    /// only marked stale.
    /// </summary>
    private void UnreadChanged(int count)
    {
        View?.RefreshState();
        if (Busy) { inboxStale = true; return; }
        if (IsShown && View.Mode == "inbox") followUp = ConfirmInbox;
    }

    /// <summary>
    /// ConfigureViewport runs on every call, but the view is resized only when pixels, safe area,
    /// scale or DPI changed. DPI is passed only on phones and is 0 elsewhere.
    /// </summary>
    public void SetViewport(Vector2 pixels, Rect safe, float dpi)
    {
        manualViewport = true;
        float scale = UiScale.ConfigureViewport(document.panelSettings, pixels, safe);
        float printedDpi = UiScale.Phone ? dpi : 0f;
        if (pixels == viewportPixels && safe == viewportSafe
            && scale == viewportScale && printedDpi == viewportDpi) return;
        viewportPixels = pixels;
        viewportSafe = safe;
        viewportScale = scale;
        viewportDpi = printedDpi;
        View.SetViewport(pixels, safe, scale, printedDpi);
    }

    /// <summary>
    /// On phones with a visible keyboard, raises the safe rect's yMin to the keyboard's yMax, so
    /// the usable area excludes the keyboard region.
    /// </summary>
    public static Rect KeyboardInset(Rect safe, Rect keyboard)
    {
        if (UiScale.Phone && keyboard.height > 0)
            safe.yMin = Mathf.Max(safe.yMin, keyboard.yMax);
        return safe;
    }

    public static Rect KeyboardSafeArea()
    {
        Rect safe = Screen.safeArea;
        return KeyboardInset(safe,
            TouchScreenKeyboard.visible ? TouchScreenKeyboard.area : new Rect());
    }

    /// <summary>
    /// Uses SetViewport for the work, then clears the flag that call set, so automatic sizing
    /// continues each frame.
    /// </summary>
    private void ApplyViewport()
    {
        SetViewport(new Vector2(Screen.width, Screen.height), KeyboardSafeArea(), Screen.dpi);
        manualViewport = false;
    }

    private void Update()
    {
        // The window removes itself once the bound player is no longer the helper's local player
        // object.
        if (View == null) return;
        if (player == null || owner == null || owner.LocalPlayerObject != player.gameObject)
        {
            Close(); Destroy(gameObject); return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        bool active = RequestId != null;
        if (active && deadline == 0 && now >= nextCommand) Dispatch();
        // A timed-out background request is simply dropped. A foreground one rolls back and offers
        // Retry, and the CanRetry check keeps this from repeating every frame.
        if (active && deadline > 0 && now >= deadline && silent)
        {
            RequestId = null;
            silent = false;
        }
        else if (active && deadline > 0 && now >= deadline && !CanRetry)
        {
            Rollback();
            CanRetry = true;
            StatusCode = "unknown";
            View.RefreshState();
        }
        // Follow-ups wait for the same 0.55 s spacing as dispatches, so queued refreshes never
        // fire straight after a reply.
        if (RequestId == null && followUp != null && now >= nextCommand)
        {
            Action next = followUp; followUp = null; next();
        }
        if (IsShown && MenuEscape.MayTakeBack && Input.GetKeyDown(KeyCode.Escape)
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
            Close();
        if (IsShown && !manualViewport) ApplyViewport();
    }

    private void OnDisable() => Close();

    /// <summary>
    /// Unregisters and closes before releasing the view, then destroys the panel settings that
    /// Ensure created for this controller.
    /// </summary>
    private void OnDestroy()
    {
        MenuEscape.Unregister(this);
        Unsubscribe();
        Close();
        ReleaseView();
        if (builtInstance == this) builtInstance = null;
        if (ownedSettings != null) Destroy(ownedSettings);
    }
}
