/*
 * Builds and runs a mailbox window over a UI Toolkit tree, working with a controller that owns the
 * inbox page, the open mail, the compose draft and the busy/lock state. The view has three modes,
 * "inbox", "compose" and "read". Each mode rebuilds the shared content element from scratch
 * through Clear, and clicks are forwarded back to the controller. One item quick card serves both
 * compose and read modes. It opens pinned after a click, or unpinned from mouse hover or keyboard
 * focus, and unpinned cards close on pointer leave, focus loss or Tab routing. In read mode the
 * message body is split into pages by measuring text against the label's real size, and this is
 * redone whenever layout, language or text style changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class MailboxView : IDisposable
{
	/// <summary>
	/// Looks up a key under the "ui.mailbox." prefix and returns the given fallback when no
	/// localized value resolves.
	/// </summary>
	public static string Text(string key, string fallback)
	{
		return ArmoryLocalizationHelper.LocalizeWithFallback("ui.mailbox." + key, fallback);
	}

	/// <summary>
	/// Height of the quick item card, as a percent of its container.
	/// </summary>
	const float ItemSummaryHeightPercent = 65f;
	readonly MailboxController controller;
	readonly Assets.SimpleLocalization.LocalizedVisualTree localization;
	readonly VisualElement content, quickCard;
	readonly ItemQuickView quick;
	readonly ItemCardOutsidePress quickOutside;
	readonly ItemDetailsPanel details;
	/// <summary>
	/// selectedUid is the compose item whose card or unavailable panel is showing. HideQuick leaves
	/// it as it is, while DismissQuick and ClearSelection reset it to null.
	/// </summary>
	public bool HasSelection => selectedUid.HasValue;
	public int? SelectedUid => selectedUid;
	/// <summary>
	/// Set only by Clear. Most compose-only paths return early unless this is "compose", and
	/// FitRead only runs in "read".
	/// </summary>
	public string Mode { get; private set; } = "inbox";
	public VisualElement Root { get; }
	VisualElement form, selection, attachments;
	InventoryBackpackView backpack;
	InventoryMenuPopup bagMenu;
	/// <summary>
	/// filterFirebaseReady turns true only after a Firebase session resumes for the current player.
	/// disposed stops late async work and FitRead. restoringAttachmentFocus stops FocusInEvent from
	/// opening a card while FocusAttachment moves focus.
	/// </summary>
	bool filterFirebaseReady, disposed, restoringAttachmentFocus;
	GameObject filterAccountPlayer;
	/// <summary>
	/// Data of the card currently shown. OpenDetails and RefreshLanguage rebuild from it.
	/// </summary>
	ItemQuickData shownData;
	/// <summary>
	/// Pinned cards come from clicks and stay open. Unpinned cards come from hover or focus and
	/// close on their own.
	/// </summary>
	bool quickPinned;
	IVisualElementScheduledItem quickClose;
	VisualElement quickAnchor;
	/// <summary>
	/// Last scale passed to SetViewport. It stays 0 until the first call, and until then Scale
	/// falls back to the panel's pixels-per-point.
	/// </summary>
	float viewportScale;
	int? selectedUid;
	TextField receiver, subject, body, gold;
	public bool GoldValid { get; private set; } = true;
	/// <summary>
	/// Read-mode pagination state: readPage is the index into readPages. readMailId detects a
	/// switch to another mail. The readWidth/readHeight/readMetrics/readBody/readLanguage values
	/// cache the inputs of the last split so FitRead can skip unchanged calls.
	/// </summary>
	int readPage;
	long? readMailId;
	Label readText;
	readonly List<string> readPages = new();
	float readWidth, readHeight;
	ReadTextMetrics readMetrics;
	IVisualElementScheduledItem readRefresh;
	string readBody, readLanguage;
	/// <summary>
	/// Snapshot of the resolved text style of the read label. If any of these values differ, the
	/// text wraps differently and the pages must be split again.
	/// </summary>
	readonly struct ReadTextMetrics
	{
		readonly Font font;
		readonly FontDefinition fontDefinition;
		readonly FontStyle fontStyle;
		readonly WhiteSpace whiteSpace;
		readonly float size, letterSpacing, wordSpacing, paragraphSpacing, pixelsPerPoint;
		public ReadTextMetrics(Label label)
		{
			var style = label.resolvedStyle;
			font = style.unityFont;
			fontDefinition = style.unityFontDefinition;
			fontStyle = style.unityFontStyleAndWeight;
			whiteSpace = style.whiteSpace;
			size = style.fontSize;
			letterSpacing = style.letterSpacing;
			wordSpacing = style.wordSpacing;
			paragraphSpacing = style.unityParagraphSpacing;
			// Needs a label attached to a panel. FitRead checks readText.panel before building
			// one.
			pixelsPerPoint = label.panel.scaledPixelsPerPoint;
		}
		/// <summary>
		/// Exact float comparison: any change in size, spacing or scaling counts as a mismatch and
		/// causes a re-split.
		/// </summary>
		public bool Matches(ReadTextMetrics other) => font == other.font
			&& fontDefinition.Equals(other.fontDefinition)
			&& fontStyle == other.fontStyle
			&& whiteSpace == other.whiteSpace
			&& size == other.size
			&& letterSpacing == other.letterSpacing
			&& wordSpacing == other.wordSpacing
			&& paragraphSpacing == other.paragraphSpacing
			&& pixelsPerPoint == other.pixelsPerPoint;
	}

	public MailboxView(VisualElement root, MailboxController owner)
	{
		controller = owner;
		// Every later lookup searches under the "mailbox" element, not under the root that was
		// passed in.
		Root = root.Q("mailbox");
		content = Root.Q("mail-content");
		var mailWindow = Root.Q("mail-window");
		quickCard = mailWindow.Q("Items/Card");
		quickCard.AddToClassList("ll-scroll-v3");
		quickCard.style.height = Length.Percent(ItemSummaryHeightPercent);
		MenuTextStyles.Attach(quickCard);
		// Wires the card's Attach/Remove actions to this view. Lock state is only reported in
		// compose mode, so received items in read mode never show as locked.
		quick = new ItemQuickView(quickCard, null, new()
		{
			PrimaryIds = new[] { "attach", "remove" },
			ReadActions = ComposeActions,
			Invoke = InvokeAction,
			OpenInfo = OpenDetails,
			Close = DismissQuick,
			FetchItem = id => controller.Owner.ItemDatabase.FetchItemByID(id),
			IsLocked = uid => Mode == "compose" && controller.Owner.Inventory.locked_items_UID.Contains(uid)
		})
		{ Panel = true };
		// Dismisses the card when a press lands outside it while it is open.
		quickOutside = new(quickCard, () => quick.CardOpen, DismissQuick);
		details = new(mailWindow);
		// Entering the card pauses a pending timed close. This lets the pointer move from a
		// hovered tile onto the card without the card vanishing.
		quickCard.RegisterCallback<PointerEnterEvent>(_ => quickClose?.Pause());
		quickCard.RegisterCallback<PointerLeaveEvent>(_ => ScheduleQuickClose());
		quickCard.RegisterCallback<FocusOutEvent>(evt => CloseUnpinnedCardOnFocusLeave(quickAnchor, evt.relatedTarget as VisualElement));
		// Registered in trickle-down so RouteCardTab sees Tab before the focus controller moves
		// focus. Dispose removes it with the same phase.
		Root.RegisterCallback<NavigationMoveEvent>(RouteCardTab, TrickleDown.TrickleDown);
		// A press anywhere in the window outside the card closes it. Trickle-down runs this before
		// the target's own handlers.
		mailWindow.RegisterCallback<PointerDownEvent>(evt =>
		{
			if (quick.CardOpen && (evt.target is not VisualElement target || !quickCard.Contains(target)))
				DismissQuick();
		}, TrickleDown.TrickleDown);
		// The card starts hidden.
		CloseItemCard();
		localization = new(Root, RefreshLanguage);
		var title = Root.Q<Label>("mail-title");
		localization.Bind(title, "ui.mailbox.title", "Mailbox");
		PanelWindowSizing.HeaderHelp(title, "tutorial_mail");
		// Coming back from the blocked list reopens page 0. Otherwise the current inbox page is
		// reloaded.
		Bind(Root.Q<Button>("mail-inbox"), "inbox", "Inbox", () => controller.LoadInbox(controller.BlockedInbox ? 0 : controller.Inbox.page, false));
		Bind(Root.Q<Button>("mail-blocked"), "blockedTab", "Blocked", () => controller.LoadInbox(0, true));
		Bind(Root.Q<Button>("mail-compose"), "compose", "Compose", controller.Compose);
		Bind(Root.Q<Button>("mail-retry"), "retry", "Retry", controller.Retry);
		Root.Q<Button>("mail-close").clicked += controller.Close;
		localization.Bind(Root.Q<Label>("mail-status"), Status);
		Root.RegisterCallback<NavigationCancelEvent>(e => { controller.Close(); e.StopPropagation(); });
		// Static event subscription. Dispose must remove it, or the view stays reachable and keeps
		// reacting.
		ItemsUiFlags.DetailedSlotsChanged += RefreshSlotPresentation;
	}
	/// <summary>
	/// Re-shows a pinned card so its text uses the new language: a compose selection first, then a
	/// read item. Unpinned cards are hidden unless the details panel is open. Text field labels are
	/// not bound through localization, so they are reset by hand.
	/// </summary>
	void RefreshLanguage()
	{
		if (quick.CardOpen && quickPinned && selectedUid.HasValue) ShowCard(selectedUid.Value, true);
		else if (quick.CardOpen && quickPinned && shownData != null) ShowReadItem(shownData.Item, shownData.Instance);
		else if (!details.IsOpen) HideQuick();
		if (receiver != null && Mode == "compose")
		{ receiver.label = Text("recipient", "Recipient"); subject.label = Text("subject", "Subject"); body.label = Text("body", "Message"); gold.label = Text("gold", "Gold"); }
		Root.Q<Button>("mail-close").tooltip = Text("close", "Close");
		backpack?.RefreshText();
		FitRead();
	}
	void Bind(Button button, string key, string fallback, Action click) { localization.Bind(button, "ui.mailbox." + key, fallback); button.clicked += click; }
	string FilterAccountIdentity()
		=> ClientPreferences.ResolveFilterAccount(controller.Owner, filterFirebaseReady, filterAccountPlayer);
	/// <summary>
	/// Fire-and-forget async. It only applies to Firebase logins. After the await it gives up if
	/// the view was disposed, the owner or local player changed, or no session came back. The
	/// backpack is refreshed only if Compose has not replaced it in the meantime. On an exception
	/// the flag stays false and a warning is logged.
	/// </summary>
	async void ResolveFilterAccount(InventoryBackpackView currentBackpack)
	{
		var helper = controller.Owner;
		if (helper == null || helper.LocalPlayerObject == null
			|| helper.login_method_used != ObjectHelper.login_type.firebase)
			return;
		filterAccountPlayer = helper.LocalPlayerObject;
		try
		{
			var session = await FirebaseAuthService.ResumeSessionAsync();
			if (disposed || controller.Owner != helper || helper.LocalPlayerObject != filterAccountPlayer || session == null)
				return;
			filterFirebaseReady = true;
			if (ReferenceEquals(backpack, currentBackpack)) backpack.RefreshUpgradeComparison();
		}
		catch (Exception)
		{
			Debug.LogWarning("[WARNING][MailboxView] Account identity unavailable for bag filter settings.");
		}
	}
	VisualElement Node(VisualElement parent, string name, string cls) { var v = new VisualElement { name = name }; v.AddToClassList(cls); parent.Add(v); return v; }
	/// <summary>
	/// Rich text is disabled, and the text function is bound so each localization refresh
	/// recomputes it.
	/// </summary>
	Label Label(VisualElement parent, string name, Func<string> text, string cls = "mail-copy") { var label = new Label { name = name, enableRichText = false }; label.AddToClassList(cls); parent.Add(label); localization.Bind(label, text); return label; }
	/// <summary>
	/// The copy tuple is (key under "ui.mailbox.", fallback).
	/// </summary>
	Button Button(VisualElement parent, string name, (string, string) copy, Action click) { var b = new Button { name = name }; b.AddToClassList("ll-btn"); b.AddToClassList("mail-control"); parent.Add(b); Bind(b, copy.Item1, copy.Item2, click); return b; }
	/// <summary>
	/// Resets everything that belongs to the previous mode. Localization bindings in content are
	/// removed before the elements go, so stale lambdas are not re-evaluated. Compose and read
	/// references are nulled so guards such as attachments == null make later calls no-ops.
	/// </summary>
	void Clear(string mode)
	{
		readRefresh?.Pause(); readRefresh = null;
		ClearSelection();
		selection = null;
		Mode = mode; localization.Unbind(content); content.Clear(); backpack = null; bagMenu = null; form = attachments = null; receiver = subject = body = null; gold = null; readText = null;
	}
	ScrollView Scroll(VisualElement parent, string name, string cls)
	{ var v = new ScrollView(ScrollViewMode.Vertical) { name = name, horizontalScrollerVisibility = ScrollerVisibility.Hidden }; v.AddToClassList(cls); parent.Add(v); InventoryPresentation.SlimScroll(v, 1f); return v; }
	public void ShowInbox()
	{
		// One page of headers from the controller. The pager below assumes 20 mails per page.
		Clear("inbox"); var page = controller.Inbox; var list = Scroll(content, "mail-list", "mail-list");
		if (page.mails == null || page.mails.Length == 0)
			Label(list, "mail-empty", () => controller.BlockedInbox ? Text("emptyBlocked", "No mail from blocked players.") : Text("empty", "Your inbox is empty."));
		foreach (var item in page.mails ?? Array.Empty<MailboxHeader>())
		{
			// Copied to a local so each row's click and text lambdas keep their own header.
			var row = item;
			var button = new Button(() => controller.Read(row.id)) { name = "mail-row-" + item.id, enableRichText = false };
			button.AddToClassList("mail-inbox-row");
			button.EnableInClassList("mail-unread", item.state == "new");
			list.Add(button);
			// Text is an optional "Unread · " prefix, the subject, a newline, then the sender
			// followed by Summary's " · gold · items" tail.
			localization.Bind(button, () => (row.state == "new" ? Text("unread", "Unread") + " · " : "") + MailboxText.Content(row.source, row.subject) + "\n" + Sender(row.source, row.sender_name) + Summary(row.gold, row.items));
		}
		var pager = Node(content, "mail-pager", "mail-row");
		Button(pager, "mail-previous", ("previous", "Previous"), () => controller.LoadInbox(page.page - 1)).SetEnabled(page.page > 0);
		// Pages are zero-based. For example, total 45 gives (45+19)/20 = 3, so page 2 shows "3 /
		// 3". A total of 0 still shows "1 / 1".
		Label(pager, "mail-page", () => (page.page + 1) + " / " + Math.Max(1, (page.total + 19) / 20), "mail-page");
		// Next is enabled only while more mails lie beyond this page: on page 2 with total 45, 60
		// < 45 is false.
		Button(pager, "mail-next", ("next", "Next"), () => controller.LoadInbox(page.page + 1)).SetEnabled((page.page + 1) * 20 < page.total);
		RefreshState();
	}
	public void Compose()
	{
		Clear("compose");
		// Runs before the fields are built, so GoldValid and Draft.gold match the draft text. When
		// there is no stored text, the numeric draft gold is used.
		SetGoldText(controller.DraftGoldText ?? controller.Draft.gold.ToString());
		var columns = Node(content, "mail-compose-columns", "mail-columns");
		form = Node(columns, "mail-form", "mail-column");
		// Typing a different recipient clears reply_to to 0, which drops the link to the mail
		// being answered.
		receiver = Field(form, ("mail-recipient", Text("recipient", "Recipient"), 64), controller.Draft.receiver, v => { if (v != controller.Draft.receiver) controller.Draft.reply_to = 0; controller.Draft.receiver = v; });
		subject = Field(form, ("mail-subject", Text("subject", "Subject"), 64), controller.Draft.subject, v => controller.Draft.subject = v);
		body = Field(form, ("mail-body", Text("body", "Message"), 1000), controller.Draft.body, v => controller.Draft.body = v);
		body.multiline = true;
		body.AddToClassList("mail-body-field");
		// Each edit re-parses the gold and refreshes bindings, so the fee line switches between
		// the fee and the invalid-number message.
		gold = Field(form, ("mail-gold", Text("gold", "Gold"), 10), controller.DraftGoldText, v => { SetGoldText(v); localization.Refresh(); });
		gold.keyboardType = TouchScreenKeyboardType.NumberPad;
		Label(form, "mail-fee", () => GoldValid
			? string.Format(Text("fee", "Fee: {0} gold"), MailboxBudget.Fee(controller.Draft.gold))
			: Text("goldInvalid", "Enter a whole number of gold."), "mail-note");
		var attach = Node(columns, "mail-compose-attachments", "mail-column"); attach.AddToClassList("mail-attachments");
		Label(attach, "mail-limits", () => string.Format(Text("limits", "Level 10 · {0} mails/day · {1} items/mail · {2} gold/mail"), MailboxBudget.Daily(controller.Tier), MailboxBudget.Items(controller.Tier), MailboxBudget.Gold(controller.Tier)), "mail-note");
		Label(attach, "mail-attachment-hint", () => Text("attachmentHint", "Tap a bag item for details then Attach. Tap an attachment for details and Remove."), "mail-note");
		attachments = Node(attach, "mail-attachments", "mail-grid");
		var mailBag = Node(attach, "mail-bag", "mail-bag");
		mailBag.AddToClassList("inv-window");
		mailBag.AddToClassList("ll-scroll-v3");
		// The card's style sheets are copied onto the bag container so backpack tiles get the same
		// styling as the card.
		for (int sheet = 0; sheet < quickCard.styleSheets.count; sheet++)
			mailBag.styleSheets.Add(quickCard.styleSheets[sheet]);
		bagMenu = new InventoryMenuPopup(mailBag);
		backpack = new InventoryBackpackView(controller.Owner.ItemDatabase.FetchItemByID, uid => controller.Owner.Inventory.locked_items_UID.Contains(uid), bagMenu,
			FilterAccountIdentity);
		// Not awaited. The backpack reads the filter identity lazily through FilterAccountIdentity
		// and is refreshed when the session resolves.
		ResolveFilterAccount(backpack);
		backpack.ItemTapped = (item, _) => ShowSelection(item.itemUniqueID);
		backpack.Root.Q("Items/Bag/Settings").AddToClassList("mail-bag-settings");
		mailBag.Insert(0, backpack.Root);
		// Panel shown only by ShowUnavailable, for selections that can no longer be attached.
		selection = Node(attach, "mail-selection", "mail-selection");
		Label(selection, "mail-selection-status", () => Text("selectionUnavailable", "This selection is no longer available. Select the item again from your bag."), "mail-note");
		var actions = Node(selection, "mail-selection-actions", "mail-actions");
		Button(actions, "mail-remove", ("remove", "Remove"), () => { if (selectedUid.HasValue) controller.RemoveAttachment(selectedUid.Value); });
		Button(actions, "mail-selection-back", ("backToBag", "Back to bag"), ClearSelection);
		ClearSelection();
		var send = Button(form, "mail-send", ("send", "Send"), controller.Send);
		ApplySendTouchFloor(send);
		if (GuestAccount.IsSessionLocked(controller.Owner))
		{
			send.AddToClassList("ll-v3-button");
			send.AddToClassList("ll-btn-locked");
			PanelWindowSizing.CraftLock(send, true, false);
		}
		// Enter in single-line fields sends. The body is left out so Return can insert a newline
		// there.
		foreach (var field in new[] { receiver, subject, gold })
			field.RegisterCallback<KeyDownEvent>(evt => { if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) controller.Send(); }, TrickleDown.TrickleDown);
		RefreshAttachments();
		RefreshState();
	}
	/// <summary>
	/// For example, "12" gives GoldValid true and gold 12. "-3", "abc", "" or a value beyond int
	/// range gives false and gold 0. The raw text is kept so the field shows what was typed.
	/// </summary>
	void SetGoldText(string value)
	{
		controller.DraftGoldText = value;
		GoldValid = int.TryParse(value, out var parsed) && parsed >= 0;
		controller.Draft.gold = GoldValid ? parsed : 0;
	}
	TextField Field(VisualElement parent, (string name, string label, int max) spec, string value, Action<string> changed)
	{
		var field = new TextField(spec.label) { name = spec.name, value = value ?? "", maxLength = spec.max };
		field.AddToClassList("mail-field"); parent.Add(field);
		// Reacts only to change events whose target is this field.
		field.RegisterValueChangedCallback(e => { if (e.target == field) changed(e.newValue); });
		return field;
	}
	/// <summary>
	/// Rebuilds the attachment tiles and the bag from the draft and inventory. If focus was on an
	/// unpinned card's tile, that uid is remembered. The unpinned card is dismissed because its
	/// anchor tile is about to be destroyed. A pinned card is reopened afterwards by
	/// RefreshSelection.
	/// </summary>
	public void RefreshAttachments()
	{
		if (Mode != "compose" || attachments == null) return;
		var restore = UnpinnedCardUid();
		if (quick.CardOpen && !quickPinned) DismissQuick();
		InventoryGridView.Season = Inventory.ResolveDisplaySeason();
		localization.Unbind(attachments); attachments.Clear();
		var items = controller.Owner?.Inventory?.InventoryList;
		foreach (var uid in controller.Draft.items)
		{
			// A uid in the draft that is no longer in the inventory gets a plain "Missing item
			// details" button instead of a tile.
			var item = items?.FirstOrDefault(i => i.itemUniqueID == uid);
			if (item != null)
			{
				var tile = BuildItemSlot(item, "mail-attachment-" + uid, true);
				tile.style.marginLeft = tile.style.marginRight = tile.style.marginTop = tile.style.marginBottom = 3;
				tile.style.flexShrink = 0;
				tile.clicked += () => ShowSelection(uid);
				tile.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + item.itemID, item.itemID.ToString());
				attachments.Add(tile);
				tile.RegisterCallback<PointerEnterEvent>(evt =>
				{
					// Hover cards open only for a real mouse, off phone layout, and when no pinned
					// card or details panel is open.
					if (UiScale.Phone || evt.pointerType != PointerType.mouse || quickPinned || details.IsOpen) return;
					ShowCard(uid, false);
				});
				tile.RegisterCallback<PointerLeaveEvent>(_ => ScheduleQuickClose());
				tile.RegisterCallback<FocusInEvent>(_ =>
				{
					if (restoringAttachmentFocus || UiScale.Phone || quickPinned || details.IsOpen) return;
					ShowCard(uid, false);
				});
				tile.RegisterCallback<FocusOutEvent>(evt => CloseUnpinnedCardOnFocusLeave(tile, evt.relatedTarget as VisualElement));
			}
			else Button(attachments, "mail-attachment-" + uid, ("missingItem", "Missing item details"), () => ShowSelection(uid));
		}
		if (controller.Draft.items.Length == 0) Label(attachments, "mail-no-attachments", () => Text("noAttachments", "No items attached."), "mail-note");
		// The bag only lists items the controller allows to be attached.
		var mailBagItems = (items ?? Enumerable.Empty<InventoryItem>()).Where(i => controller.CanAttach(i.itemUniqueID)).ToList();
		backpack.Render(mailBagItems, null, mailBagItems.Count);
		RefreshSelection();
		// Puts focus back on the rebuilt tile without reopening a card.
		FocusAttachment(restore);
	}
	public void ClearSelection()
	{
		HideQuick();
		details?.Hide();
		bagMenu?.Close();
		backpack?.ClearSelection();
		selectedUid = null;
		if (selection != null) selection.style.display = DisplayStyle.None;
	}
	/// <summary>
	/// Closes the card and clears its anchor, data and pin, but keeps selectedUid. DismissQuick
	/// also clears that.
	/// </summary>
	void HideQuick()
	{
		quickClose?.Pause();
		quickClose = null;
		CloseItemCard();
		quickAnchor = null;
		shownData = null;
		quickPinned = false;
	}
	void CloseItemCard()
	{
		ItemQuickPlacement.Close(quickCard);
		ItemsUiHost.SetMenuVisible(quickCard, false);
		quickCard.style.display = DisplayStyle.None;
	}
	void ScheduleQuickClose()
	{
		quickClose?.Pause();
		if (quickPinned || !quick.CardOpen) return;
		// Waits 220 ms so the pointer can cross from the tile onto the card, whose PointerEnter
		// pauses this.
		quickClose = Root.schedule.Execute(HideQuick).StartingIn(220);
	}
	/// <summary>
	/// Only closes the card that was opened from this opener. Focus moving to the opener itself or
	/// into the card keeps it open. A null next, meaning focus left the panel, closes it.
	/// </summary>
	void CloseUnpinnedCardOnFocusLeave(VisualElement opener, VisualElement next)
	{
		if (quickPinned || !quick.CardOpen || quickAnchor != opener || details.IsOpen) return;
		if (next != null && (ReferenceEquals(next, opener) || quickCard.Contains(next)))
			return;
		DismissQuick();
	}
	void DismissQuick()
	{
		HideQuick();
		selectedUid = null;
	}
	/// <summary>
	/// Returns the selected uid only when an unpinned card is open and focus is on its anchor or
	/// inside the card. Otherwise it returns 0, which FocusAttachment treats as nothing to restore.
	/// </summary>
	int UnpinnedCardUid()
	{
		if (quickPinned || !quick.CardOpen || selectedUid == null || details.IsOpen) return 0;
		if (Root.focusController?.focusedElement is not VisualElement focused) return 0;
		return focused == quickAnchor || quickCard.Contains(focused) ? selectedUid.Value : 0;
	}
	void FocusAttachment(int uid)
	{
		if (uid == 0 || UiScale.Phone) return;
		var button = Root.Q<Button>("mail-attachment-" + uid);
		if (button == null) return;
		restoringAttachmentFocus = true;
		try { button.Focus(); }
		finally { restoringAttachmentFocus = false; }
	}
	/// <summary>
	/// Forward Tab from the anchor jumps into the card's first control. Forward Tab from the card's
	/// last focusable leaves the card for the next focusable after the anchor, and closes it.
	/// IgnoreEvent stops the focus controller's own move so focus lands only where this handler
	/// puts it.
	/// </summary>
	void RouteCardTab(NavigationMoveEvent evt)
	{
		if (evt.direction != NavigationMoveEvent.Direction.Next || quickPinned
			|| !quick.CardOpen || details.IsOpen
			|| Root.focusController.focusedElement is not VisualElement focused)
			return;
		if (focused == quickAnchor)
		{
			var first = FirstCardControl();
			if (first == null) return;
			Root.focusController.IgnoreEvent(evt);
			evt.StopPropagation();
			first.Focus();
			return;
		}
		if (!quickCard.Contains(focused) || LastFocusable(quickCard) != focused)
			return;
		var next = NextFocusableAfter(content, quickAnchor);
		if (next == null) return;
		Root.focusController.IgnoreEvent(evt);
		evt.StopPropagation();
		DismissQuick();
		next.Focus();
	}
	VisualElement FirstCardControl()
		=> FirstFocusable(quickCard.Q(null, "inv-card-actions")) ?? FirstFocusable(quickCard);
	/// <summary>
	/// Depth-first pre-order: a parent that can take focus wins over its children.
	/// </summary>
	static VisualElement FirstFocusable(VisualElement parent)
	{
		if (parent == null) return null;
		foreach (var child in parent.Children())
		{
			if (CanFocus(child)) return child;
			var nested = FirstFocusable(child);
			if (nested != null) return nested;
		}
		return null;
	}
	/// <summary>
	/// Keeps overwriting, so the result is the last focusable in pre-order, which may be nested
	/// deep.
	/// </summary>
	static VisualElement LastFocusable(VisualElement parent)
	{
		if (parent == null) return null;
		VisualElement last = null;
		foreach (var child in parent.Children())
		{
			if (CanFocus(child)) last = child;
			var nested = LastFocusable(child);
			if (nested != null) last = nested;
		}
		return last;
	}
	/// <summary>
	/// Pre-order walk over the whole scope. Every node reached after current, including current's
	/// own descendants, is a candidate. The first one that can focus is returned.
	/// </summary>
	static VisualElement NextFocusableAfter(VisualElement scope, VisualElement current)
	{
		if (scope == null || current == null) return null;
		var passed = false;
		VisualElement Walk(VisualElement node)
		{
			if (ReferenceEquals(node, current)) passed = true;
			else if (passed && CanFocus(node)) return node;
			foreach (var child in node.Children())
			{
				var found = Walk(child);
				if (found != null) return found;
			}
			return null;
		}
		return Walk(scope);
	}
	static bool CanFocus(VisualElement element)
	{
		if (element == null || !element.focusable || !element.enabledInHierarchy
			|| !element.visible) return false;
		// An ancestor with display none hides the element, so the whole parent chain is checked.
		for (var node = element; node != null; node = node.parent)
			if (node.resolvedStyle.display == DisplayStyle.None) return false;
		return true;
	}
	/// <summary>
	/// True once the draft holds as many items as the tier allows. For example, a cap of 3 with 3
	/// attached is reached.
	/// </summary>
	bool LimitReached => controller.Draft.items.Length >= MailboxBudget.Items(controller.Tier);
	/// <summary>
	/// Always yields exactly one action in compose mode with a selection: Remove when the item is
	/// attached, otherwise Attach. Attach is disabled while busy, when the controller rejects the
	/// item, or when the limit is reached.
	/// </summary>
	List<ItemActionState> ComposeActions()
	{
		var actions = new List<ItemActionState>();
		if (Mode != "compose" || !selectedUid.HasValue) return actions;
		var itemUid = selectedUid.Value;
		if (controller.Draft.items.Contains(itemUid))
			actions.Add(new("remove", Text("remove", "Remove"), !controller.Busy));
		else actions.Add(new("attach", Text("attach", "Attach"),
			!controller.Busy && controller.CanAttach(itemUid) && !LimitReached));
		return actions;
	}
	bool InvokeAction(string id)
	{
		if (Mode != "compose" || controller.Busy || !selectedUid.HasValue) return false;
		var uid = selectedUid.Value; var attached = controller.Draft.items.Contains(uid);
		// The selection is cleared before the controller call, so no card stays pointing at an
		// item that is moving.
		if (id == "remove" && attached) { ClearSelection(); controller.RemoveAttachment(uid); return true; }
		if (id == "attach" && !attached) { ClearSelection(); controller.Attach(uid); return true; }
		return false;
	}
	/// <summary>
	/// Swaps the card for the details panel while keeping shownData and selectedUid. Both are
	/// captured so that closing details reopens the same compose card, or, when there is no uid,
	/// the read item.
	/// </summary>
	void OpenDetails()
	{
		if (shownData == null) return;
		var data = shownData; var uid = selectedUid;
		quickClose?.Pause();
		quickClose = null;
		CloseItemCard();
		details.Show(data, quick, () =>
		{
			if (uid.HasValue) ShowSelection(uid.Value);
			else ShowReadItem(data.Item, data.Instance);
		});
	}
	/// <summary>
	/// Shows the panel explaining that the selection is gone, with Remove hidden. ShowCard shows
	/// Remove again when the item is still attached.
	/// </summary>
	public void ShowUnavailable()
	{
		ClearSelection();
		if (selection == null) return;
		selection.style.display = DisplayStyle.Flex;
		selection.Q("mail-remove").style.display = DisplayStyle.None;
	}
	public void ShowSelection(int uid) => ShowCard(uid, true);
	/// <summary>
	/// Does nothing outside compose or while busy. An item without a definition, or one not
	/// attached and no longer attachable, goes to the unavailable panel. The anchor is the
	/// attachment tile for attached items, otherwise the bag tile, and finally the attachments
	/// container.
	/// </summary>
	void ShowCard(int uid, bool pinned)
	{
		if (Mode != "compose" || controller.Busy) return;
		HideQuick(); details.Hide(); bagMenu?.Close();
		var item = controller.CurrentItem(uid);
		var definition = item == null ? null : controller.Owner.ItemDatabase.FetchItemByID(item.itemID);
		bool attached = controller.Draft.items.Contains(uid);
		if (definition == null || (!attached && !controller.CanAttach(uid)))
		{
			ShowUnavailable();
			if (attached) { selectedUid = uid; selection.Q("mail-remove").style.display = DisplayStyle.Flex; }
			return;
		}
		selectedUid = uid;
		quickPinned = pinned;
		selection.style.display = DisplayStyle.None;
		backpack?.SetSelected(attached ? null : item);
		shownData = ItemQuickData.Build(definition, item, controller.Owner.Inventory);
		var anchor = (attached ? Root.Q("mail-attachment-" + uid) : backpack?.TileOf(uid)) ?? attachments;
		ShowItemCard(anchor);
	}
	/// <summary>
	/// Reopens the selected card after a rebuild. If details were open, they are reopened on top,
	/// since ShowCard hides them.
	/// </summary>
	void RefreshSelection()
	{
		if (!selectedUid.HasValue) return;
		bool detailsWereOpen = details.IsOpen;
		ShowCard(selectedUid.Value, true);
		if (detailsWereOpen && quick.CardOpen) OpenDetails();
	}
	/// <summary>
	/// Read-mode cards are always pinned, and selectedUid is null so compose actions stay empty.
	/// </summary>
	void ShowReadItem(Item definition, InventoryItem item)
	{
		HideQuick(); details.Hide(); selectedUid = null;
		shownData = ItemQuickData.Build(definition, item, controller.Owner.Inventory); quickPinned = true;
		ShowItemCard(Root.Q("mail-read-item-" + item.itemUniqueID) ?? content);
	}
	void ShowItemCard(VisualElement anchor)
	{
		quickAnchor = anchor;
		var host = Root.Q("mail-window");
		// Touch target size follows the current viewport scale.
		quick.TouchUnits = InventoryPresentation.TouchTargetSize(Scale);
		quick.ShowCard(shownData, anchor, host);
		// Received items are not in the player's inventory, so the lock overlay is removed from
		// the card icon.
		if (Mode == "read")
		{
			var icon = quickCard.Q("Items/Detail/Icon");
			icon?.Q("Items/Tile/Lock")?.RemoveFromHierarchy();
		}
		else if (selectedUid.HasValue && !controller.Draft.items.Contains(selectedUid.Value) && LimitReached)
		{
			// Shown only for an unattached item when the limit is reached, inserted just below the
			// first child of the card.
			var note = new Label(Text("attachmentLimit", "Item limit reached. Remove an attachment to attach another item.")) { name = "Items/Card/Note", pickingMode = PickingMode.Ignore };
			note.AddToClassList("inv-effect");
			note.AddToClassList("item-inspector-loss");
			quickCard.Insert(1, note);
		}
		// Placement, menu visibility and front ordering run after content is built so the final
		// size is used. Watch arms the outside-press dismissal.
		ItemQuickPlacement.Open(quickCard, anchor, host);
		ItemsUiHost.SetMenuVisible(quickCard, true);
		quickCard.BringToFront();
		quickOutside.Watch();
	}
	Button BuildItemSlot(InventoryItem item, string name, bool ownItem)
	{
		var tile = InventoryGridView.BuildTile(item, name, controller.Owner.ItemDatabase.FetchItemByID,
			ownItem ? uid => controller.Owner.Inventory.locked_items_UID.Contains(uid) : null);
		tile.AddToClassList("items-bag-tile");
		if (!ownItem) tile.AddToClassList("inspection-item-tile");
		ApplyItemSlot(tile, AttachmentSide);
		return tile;
	}
	/// <summary>
	/// Viewport scale if SetViewport has run, else the panel's pixels-per-point, else 0.
	/// </summary>
	float Scale => viewportScale > 0f ? viewportScale : Root.panel?.scaledPixelsPerPoint ?? 0f;
	float AttachmentSide => InventoryBackpackView.SlotSide(ItemsUiFlags.InventoryTileScale(UiScale.Phone), Scale);
	static void ApplyItemSlot(Button tile, float width)
	{
		tile.style.minWidth = tile.style.maxWidth = tile.style.width = width;
		InventoryTilePresentation.ApplyFlow(tile, false, false, false, null, 0f);
	}
	/// <summary>
	/// Turns the tile and all its descendants inert so the wrapping read-item button receives the
	/// clicks and focus.
	/// </summary>
	static void MakeDecorative(VisualElement tile)
	{
		tile.pickingMode = PickingMode.Ignore;
		tile.focusable = false;
		tile.Query<VisualElement>().ForEach(element =>
		{
			element.pickingMode = PickingMode.Ignore;
			element.focusable = false;
		});
	}
	/// <summary>
	/// Runs on the global slot-detail change. It re-applies tile sizes and flow, and reopens an
	/// open card on its anchor so the card layout updates.
	/// </summary>
	void RefreshSlotPresentation()
	{
		InventoryGridView.Season = Inventory.ResolveDisplaySeason();
		backpack?.RefreshPresentation();
		RefreshAttachmentSlots();
		if (quick.CardOpen) ShowItemCard(quickAnchor);
		if (details.IsOpen) InventoryTilePresentation.ApplyFlow(details.Root.Q("Items/Description/Tile"), false, false, false, null, 0f);
	}
	void RefreshAttachmentSlots()
	{
		// Compose tiles live in attachments. Read tiles live in the "mail-read-items" grid.
		var container = Mode == "compose" ? attachments : content.Q("mail-read-items");
		float side = AttachmentSide;
		container?.Query<Button>(null, "items-bag-tile")
			.ForEach(tile => ApplyItemSlot(tile, side));
	}
	public void ShowRead()
	{
		// Page and cached pages are reset only when a different mail opens. Re-rendering the same
		// mail keeps the current page.
		if (readMailId != controller.Mail?.id) { readMailId = controller.Mail?.id; readPage = 0; readPages.Clear(); }
		RenderRead();
	}
	void RenderRead()
	{
		Clear("read");
		var mail = controller.Mail; if (mail == null) return;
		var columns = Node(content, "mail-read-columns", "mail-columns");
		var message = Node(columns, "mail-read-message", "mail-column");
		Label(message, "mail-read-subject", () => MailboxText.Content(mail.source, mail.subject));
		Label(message, "mail-read-sender", () => Sender(mail.source, mail.sender_name));
		// Counts as expired only when the controller flagged this mail and it still carries gold
		// or items.
		bool expired = controller.ExpiredMailId == mail.id && (mail.gold > 0 || (mail.items?.Length ?? 0) > 0);
		Label(message, "mail-read-expiry", () => expired
			? Text("expiredNote", "This mail expired. Its gold and items went back to the sender. Tap Inbox to refresh.")
			: mail.expires <= 0
			? Text("noExpiry", "No expiry.")
			: string.Format(Text("expires", "Expires: {0} UTC"), DateTimeOffset.FromUnixTimeSeconds(mail.expires).UtcDateTime.ToString("yyyy-MM-dd HH:mm")), "mail-note");
		if (controller.BlockedInbox)
			Label(message, "mail-blocked-note", () => Text("blockedNote", "You blocked this sender. You can still collect this mail. To reply, unblock the sender in Friends > Blocked players."), "mail-note");
		if (MailboxText.IsReturned(mail.source, mail.subject))
			Label(message, "mail-returned-note", () => Text("returnedNote", "This mail came back to you. Collect your gold and items here."), "mail-note");
		if (mail.checking > 0)
			Label(message, "mail-checking", () => string.Format(Text("checkingReason", "{0} item(s) are held for a team check. You cannot collect them or delete this mail yet. Nothing to do: when the check ends, Collect appears here or the mail closes by itself within 30 days."), mail.checking), "mail-note");
		// Shows the current page, or empty text while readPage is outside the split pages. FitRead
		// clamps it.
		readText = Label(message, "mail-read-body", () => readPage >= 0 && readPage < readPages.Count ? readPages[readPage] : "", "mail-read-body");
		readText.AddToClassList("mail-grow");
		// The cached size belongs to the label just replaced. Zeroing it makes the next FitRead
		// split again and fill the new label and pager.
		readWidth = readHeight = 0;
		readText.RegisterCallback<GeometryChangedEvent>(_ => FitRead());
		var pager = Node(message, "mail-read-pager", "mail-row");
		// Paging re-renders the whole read view. FitRead then clamps the page and sets which pager
		// buttons are enabled.
		Button(pager, "mail-text-previous", ("previous", "Previous"), () => { readPage--; RenderRead(); });
		Label(pager, "mail-text-page", () => (readPage + 1) + " / " + Math.Max(1, readPages.Count), "mail-page");
		Button(pager, "mail-text-next", ("next", "Next"), () => { readPage++; RenderRead(); });
		if (mail.gold > 0 || (mail.items?.Length ?? 0) > 0)
			if (mail.checking == 0 && !expired)
				Label(message, "mail-delete-hint", () => Text("deleteHint", "Collect the gold and items before you delete this mail."), "mail-note");
		var attachments = Node(columns, "mail-read-attachments", "mail-column");
		attachments.AddToClassList("mail-attachments");
		attachments.AddToClassList("mail-read-attachments");
		Label(attachments, "mail-read-gold", () => mail.checking > 0
			? string.Format(Text("availableSummary", "Available: {0} gold · {1} items"), mail.gold, mail.items?.Length ?? 0)
			: string.Format(Text("summary", "{0} gold · {1} items"), mail.gold, mail.items?.Length ?? 0), "mail-note");
		var receivedItems = Node(attachments, "mail-read-items", "mail-grid");
		InventoryGridView.Season = Inventory.ResolveDisplaySeason();
		foreach (var row in mail.items ?? Array.Empty<MailboxItem>()) ReadItem(receivedItems, row, false);
		foreach (var row in mail.review_items ?? Array.Empty<MailboxItem>()) ReadItem(receivedItems, row, true);
		var actions = Node(content, "mail-read-actions", "mail-actions");
		if (controller.CanReply)
			Button(actions, "mail-reply", ("reply", "Reply"), controller.ReplyTo);
		if (controller.CanBlockSender)
			Button(actions, "mail-block-sender", ("blockSender", "Block sender"), controller.BlockSender);
		if (mail.CanCollect) Button(actions, "mail-collect", ("collect", "Collect"), controller.Collect);
		var delete = Button(actions, "mail-delete", ("delete", "Delete"), controller.Delete);
		// Delete is enabled only when no gold, no items and nothing under check remain.
		delete.SetEnabled(mail.gold == 0 && (mail.items?.Length ?? 0) == 0 && mail.checking == 0);
		RefreshState();
		// Polls FitRead every 100 ms on top of GeometryChanged. The cache check makes unchanged
		// polls return early. Clear and Dispose stop this.
		readRefresh = readText.schedule.Execute(FitRead).Every(100);
	}
	/// <summary>
	/// Items whose definition cannot be found are skipped. underCheck adds a label but still lets
	/// the item open a card.
	/// </summary>
	void ReadItem(VisualElement parent, MailboxItem row, bool underCheck)
	{
		var definition = controller.Owner.ItemDatabase.FetchItemByID(row.itemID);
		if (definition == null) return;
		var item = row.Build(definition);
		var button = new Button(() => ShowReadItem(definition, item)) { name = "mail-read-item-" + row.uniqueItemID };
		button.AddToClassList("mail-received-item");
		parent.Add(button);
		var tile = BuildItemSlot(item, "mail-read-tile-" + row.uniqueItemID, false);
		MakeDecorative(tile);
		button.Add(tile);
		var copy = Node(button, "mail-read-item-copy-" + row.uniqueItemID, "mail-received-copy");
		// If the name is not localized, the fallback is the key itself.
		Label(copy, "mail-read-item-name-" + row.uniqueItemID, () => ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + row.itemID, "item.name." + row.itemID), "mail-received-name");
		if (underCheck) Label(copy, "mail-read-item-state-" + row.uniqueItemID, () => Text("underCheck", "Under check"), "mail-note");
	}
	void FitRead()
	{
		// Skips work when disposed, outside read mode, when the label is detached, when there is
		// no mail, or when the window is hidden.
		if (disposed || Mode != "read" || readText?.panel == null || controller.Mail == null
			|| Root.resolvedStyle.display == DisplayStyle.None) return;
		float width = readText.contentRect.width, height = readText.contentRect.height;
		if (float.IsNaN(width) || float.IsInfinity(width) || float.IsNaN(height) || float.IsInfinity(height)
			|| width <= 0f || height <= 0f) return;
		var body = MailboxText.Content(controller.Mail.source, controller.Mail.body);
		var metrics = new ReadTextMetrics(readText);
		// Splitting again is skipped when body, language, size within half a unit, and text
		// metrics all match the last split.
		if (body == readBody && readLanguage == Assets.SimpleLocalization.LocalizationManager.Language
			&& Math.Abs(width - readWidth) < 0.5f && Math.Abs(height - readHeight) < 0.5f
			&& readMetrics.Matches(metrics)) return;
		readBody = body; readLanguage = Assets.SimpleLocalization.LocalizationManager.Language;
		readWidth = width; readHeight = height; readMetrics = metrics;
		readPages.Clear(); var remaining = body;
		// Each page is the longest prefix whose wrapped height at this width fits. It is found by
		// binary search on the prefix length. For example, 500 remaining chars with 180 fitting
		// and 181 not gives a 180-char page. fit starts at 1, so every page takes at least one
		// char and the loop always ends.
		while (remaining.Length > 0)
		{
			int low = 1, high = remaining.Length, fit = 1;
			while (low <= high)
			{
				int middle = (low + high) / 2;
				if (readText.MeasureTextSize(remaining.Substring(0, middle), width,
						VisualElement.MeasureMode.Exactly, 0, VisualElement.MeasureMode.Undefined).y <= height)
				{ fit = middle; low = middle + 1; }
				else high = middle - 1;
			}
			// Steps back one char when the cut would separate a high surrogate from its low half,
			// keeping the pair on the next page.
			if (fit < remaining.Length && char.IsHighSurrogate(remaining[fit - 1]) && fit > 1) fit--;
			readPages.Add(remaining.Substring(0, fit)); remaining = remaining.Substring(fit);
		}
		// An empty body still yields one empty page, so readPages[readPage] below is valid.
		if (readPages.Count == 0) readPages.Add("");
		readPage = Math.Max(0, Math.Min(readPage, readPages.Count - 1));
		Root.Q<Button>("mail-text-previous").SetEnabled(readPage > 0);
		Root.Q<Button>("mail-text-next").SetEnabled(readPage + 1 < readPages.Count);
		// Written directly because the bound text only updates on a localization refresh.
		readText.text = readPages[readPage];
		Root.Q<Label>("mail-text-page").text = (readPage + 1) + " / " + readPages.Count;
	}
	/// <summary>
	/// System and trade post mails get a localized sender name. Otherwise the stored name is used,
	/// or "" when it is null.
	/// </summary>
	static string Sender(string source, string sender) => source == "system"
		? Text("system", "System")
		: source == "tradepost" ? Text("tradePost", "Trade Post") : sender ?? "";
	/// <summary>
	/// Returns a leading separator so it can be appended after the sender. For example, gold 5 and
	/// items 2 give " · 5 gold · Items: 2". Gold 0 and items 0 give "".
	/// </summary>
	public static string Summary(int gold, int items)
	{
		string money = gold > 0 ? string.Format(Text("goldSummary", "{0} gold"), gold) : "";
		if (items > 0)
		{
			string summary = string.Format(Text("itemsCount", "Items: {0}"), items);
			money = money.Length == 0 ? summary : money + " · " + summary;
		}
		return money.Length == 0 ? "" : " · " + money;
	}
	/// <summary>
	/// Locks content and tabs while the controller is locked. It marks the active tab, with read
	/// mode counting as inbox or blocked, and shows Retry only when allowed. It then recomputes all
	/// bound text.
	/// </summary>
	public void RefreshState()
	{
		content.SetEnabled(!controller.Locked);
		Root.Q<Button>("mail-inbox").SetEnabled(!controller.Locked);
		Root.Q<Button>("mail-compose").SetEnabled(!controller.Locked);
		Root.Q<Button>("mail-blocked").SetEnabled(!controller.Locked);
		Root.Q("mail-inbox").EnableInClassList("mail-tab-selected", Mode != "compose" && !controller.BlockedInbox);
		Root.Q("mail-blocked").EnableInClassList("mail-tab-selected", Mode != "compose" && controller.BlockedInbox);
		Root.Q("mail-compose").EnableInClassList("mail-tab-selected", Mode == "compose");
		Root.Q("mail-retry").style.display = controller.CanRetry ? DisplayStyle.Flex : DisplayStyle.None;
		localization.Refresh();
	}
	/// <summary>
	/// bag_full and checking embed counts. Any other code uses the "status." key with MailboxText's
	/// text as fallback.
	/// </summary>
	string Status() => controller.StatusCode == "bag_full"
		? string.Format(Text("bag_full", "Bag full. {0} item(s) remain in the mail. Free bag space and tap Collect again."), controller.Remaining)
		: controller.StatusCode == "checking"
		? string.Format(Text("checkingCount", "Collected. {0} item(s) stay held for a team check. You cannot collect them yet."), controller.Checking)
		: Text("status." + controller.StatusCode, MailboxText.Status(controller.StatusCode));
	/// <summary>
	/// The safe rect is in pixels with a bottom-left origin, so top uses pixels.y - safe.yMax.
	/// Values are divided by scale into panel units. For example, with width 1920, safe xMin 80,
	/// xMax 1840 and scale 2, left and right are both 40. Layout runs on every call, but
	/// scale-dependent refreshes only run when the scale changes.
	/// </summary>
	public void SetViewport(Vector2 pixels, Rect safe, float scale, float dpi)
	{
		Root.style.left = safe.xMin / scale; Root.style.right = (pixels.x - safe.xMax) / scale;
		Root.style.top = (pixels.y - safe.yMax) / scale; Root.style.bottom = safe.yMin / scale;
		PanelWindowSizing.Place(Root.Q(null, "mail-window"), new(Vector2.zero, safe.size / scale), safe.size / scale);
		float button = InventoryPresentation.LayoutClose(Root.Q<Button>("mail-close"), scale, dpi, 50f);
		PanelWindowSizing.Header(Root.Q("mail-header"), button);
		if (viewportScale == scale) return;
		viewportScale = scale;
		ApplySendTouchFloor(form?.Q<Button>("mail-send"));
		RefreshAttachmentSlots();
		if (quick.CardOpen) ShowItemCard(quickAnchor);
	}
	/// <summary>
	/// Skipped until a scale is known, since the touch floor is derived from it.
	/// </summary>
	void ApplySendTouchFloor(Button sendButton)
	{
		if (sendButton == null) return;
		if (Scale > 0f)
			sendButton.style.minHeight = UiScale.TouchFloor(Scale);
	}
	/// <summary>
	/// Removes the static and trickle-down subscriptions and sets disposed, which stops the async
	/// account callback and FitRead. It also stops the poll and closes the menu, card and details
	/// panel.
	/// </summary>
	public void Dispose()
	{
		ItemsUiFlags.DetailedSlotsChanged -= RefreshSlotPresentation;
		Root.UnregisterCallback<NavigationMoveEvent>(RouteCardTab, TrickleDown.TrickleDown);
		disposed = true; readRefresh?.Pause(); readRefresh = null; bagMenu?.Close(); HideQuick(); details.Dispose(); localization.Dispose();
	}
}
