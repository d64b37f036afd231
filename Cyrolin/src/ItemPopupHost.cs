/*
 * Hosts an item quick-view card, a details panel and an overlay layer for legacy actions and a
 * skill picker, all inside one UI Toolkit element. Callers show either prebuilt ItemQuickData or
 * an Item with its InventoryItem. The second path also loads the legacy ItemDescriptionView, whose
 * actions reach the card through the context's ReadActions and Invoke delegates. While the card is
 * open, a scheduled task refreshes its actions on every tick; the task is paused whenever the card
 * gives way to the details panel or is hidden. ItemQuickContext holds these delegates and splits
 * action states into one primary action and the remaining non-secondary ones.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class ItemPopupHost : System.IDisposable
{
	public const string SummaryClass = "inv-card--summary";
	readonly VisualElement host;
	readonly VisualElement infoBounds;
	readonly ItemQuickView popup;
	readonly ItemDetailsPanel details;
	readonly VisualElement actionLayer;
	readonly VisualElement skillPicker;
	readonly IVisualElementScheduledItem refresh;
	bool disposed;
	Item sourceItem;
	InventoryItem sourceInstance;
	Inventory.itemLocation sourceLocation;
	GameObject sourceSlot;
	readonly ItemQuickContext context;
	readonly Assets.SimpleLocalization.LocalizedVisualTree localization;
	VisualElement anchor;
	VisualElement bounds;
	ItemQuickData data;
	internal bool RefreshScheduled => refresh.isActive;
	readonly ItemDescriptionView actions = new ItemDescriptionView();
	readonly VisualElement actionHost = new VisualElement();
	readonly ItemCardOutsidePress outside;
	public System.Action CloseAll;
	public ItemPopupHost(VisualElement host, ItemQuickContext context = null,
		VisualElement infoBounds = null, bool summary = false)
	{
		this.host = host;
		this.infoBounds = infoBounds;
		// Without a supplied context, a default one reads and invokes actions through the legacy
		// view and looks up items and locks in the shared game data. A supplied context is used as
		// given; only Close and OpenInfo are filled in or wrapped below.
		this.context = context ?? new ItemQuickContext
		{
			ReadActions = () => actions.ReadActions(),
			Invoke = InvokeLegacyAction,
			FetchItem = id => ItemsGameData.Helper?.ItemDatabase?.FetchItemByID(id),
			IsLocked = id => ItemsGameData.Inventory?.locked_items_UID.Contains(id) ?? false
		};
		// Close falls back to Dismiss, so closing goes through CloseAll whenever a caller has set
		// it.
		if(this.context.Close == null) this.context.Close = Dismiss;
		var requestedInfo = this.context.OpenInfo;
		// OpenInfo is always replaced by a wrapper. The caller's delegate is captured before the
		// swap so the wrapper never calls itself; when there is none, this host's own details
		// panel opens.
		this.context.OpenInfo = () =>
		{
			if(requestedInfo != null) requestedInfo();
			else OpenInfo();
		};
		popup = new ItemQuickView(ItemQuickView.CreateCard(host), null, this.context) { Panel = summary };
		if(summary) popup.Card.AddToClassList(SummaryClass);
		details = new ItemDetailsPanel(host);
		// The layer covers the whole host with no background or borders and ignores picking
		// itself, so only its children, the action host and the skill picker, receive pointer
		// input.
		actionLayer = new VisualElement { name = "Items/ActionLayer", pickingMode = PickingMode.Ignore };
		actionLayer.AddToClassList("inv-window");
		actionLayer.AddToClassList("items-skill-picker-host");
		foreach(var sheet in ItemsWindowController.WindowSheets())
			actionLayer.styleSheets.Add(sheet);
		actionLayer.style.position = Position.Absolute;
		actionLayer.style.top = actionLayer.style.right = actionLayer.style.bottom =
			actionLayer.style.left = 0f;
		actionLayer.style.backgroundColor = Color.clear;
		actionLayer.style.borderTopWidth = actionLayer.style.borderRightWidth =
			actionLayer.style.borderBottomWidth = actionLayer.style.borderLeftWidth = 0f;
		actionHost.AddToClassList("items-full-info");
		actionHost.style.display = DisplayStyle.None;
		actionLayer.Add(actionHost);
		skillPicker = new VisualElement { name = "Items/SkillPicker" };
		skillPicker.AddToClassList("items-skill-picker");
		skillPicker.style.display = DisplayStyle.None;
		actionLayer.Add(skillPicker);
		host.Add(actionLayer);
		MenuTextStyles.Attach(actionLayer);
		// Every(0) runs the refresh on each scheduler tick. It is paused right after creation and
		// resumed only by ShowCard.
		refresh = host.schedule.Execute(() =>
		{
			if(popup.CardOpen) popup.RefreshActions();
		}).Every(0);
		outside = new ItemCardOutsidePress(host, () => popup.CardOpen,
			Dismiss, () => skillPicker.style.display == DisplayStyle.Flex);
		refresh.Pause();
		host.RegisterCallback<DetachFromPanelEvent>(OnDetach);
		// Registered in the trickle-down phase, so the host sees a press before the pressed
		// element handles it.
		host.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
		// When the language changes, the shown data is rebuilt from its source so that its texts
		// are read again. The preview and the unknown-quantity flag are carried over by hand, and
		// the card is redrawn if it is open.
		localization = new Assets.SimpleLocalization.LocalizedVisualTree(host, () =>
		{
			if(data == null) return;
			if(data.IsMaterial && data.Material != null)
			{
				var preview = data.Preview;
				data = ItemQuickData.BuildMaterial(data.Material);
				data.Preview = preview;
			}
			else if(data.Item != null && data.Instance != null)
			{
				var unknown = data.UnknownQuantity;
				data = ItemQuickData.Build(data.Item, data.Instance, ItemsGameData.Inventory);
				data.UnknownQuantity = unknown;
			}
			if(popup.CardOpen) ShowCard();
		});
	}
	public event System.Action Hidden;
	void Dismiss()
	{
		if(CloseAll != null) CloseAll();
		else Hide();
	}
	public VisualElement Card => popup.Card;
	public ItemQuickData Shown => data;
	public bool IsOpen => popup.CardOpen || details.IsOpen;
	public bool IsInfoOpen => details.IsOpen;
	public void Show(ItemQuickData item, VisualElement source, VisualElement limit)
	{
		// Clearing sourceItem makes RestoreSourceCard simply redraw this data instead of
		// rebuilding it from an item.
		sourceItem = null;
		ShowData(item, source, limit);
	}
	void ShowData(ItemQuickData item, VisualElement source, VisualElement limit)
	{
		details.Hide();
		data = item;
		anchor = source;
		// Without a limit, placement is bounded by the host itself.
		bounds = limit ?? host;
		ShowCard();
	}
	public void Show(Item item, InventoryItem instance, VisualElement source,
		VisualElement limit, Inventory.itemLocation location = Inventory.itemLocation.itemLinking,
		GameObject slot = null)
	{
		details.Hide();
		sourceItem = item;
		sourceInstance = instance;
		sourceLocation = location;
		sourceSlot = slot;
		actions.Show(item, instance, actionHost, location, slot);
		ShowData(Source(item, instance), source, limit);
	}
	ItemQuickData Source(Item item, InventoryItem instance)
	{
		var data = ItemQuickData.Build(item, instance, ItemsGameData.Inventory);
		// Quantity is marked unknown only for the itemLinking location, which is also Show's
		// default.
		data.UnknownQuantity = sourceLocation == Inventory.itemLocation.itemLinking;
		return data;
	}
	/// <summary>
	/// Returns false when the legacy view does not handle the id. If the view asks for a refresh,
	/// the card is left alone. Otherwise an open gold offer swaps the card for the details panel,
	/// which returns through RestoreSourceCard. A visible skill picker lifts the action layer above
	/// the card, and any other action hides everything.
	/// </summary>
	bool InvokeLegacyAction(string id)
	{
		if(!actions.InvokeAction(id, out var refresh)) return false;
		if(refresh) return true;
		if(actions.GoldOfferOpen && ItemsGameData.Inventory?.GoldOfferOpen == true)
		{
			data = Source(actions.ShownItem, actions.ShownInstance);
			this.refresh.Pause();
			HideCard();
			details.ShowBound(data, actions, popup, RestoreSourceCard);
		}
		else if(skillPicker.style.display == DisplayStyle.Flex) actionLayer.BringToFront();
		else Hide();
		return true;
	}
	void RestoreSourceCard()
	{
		if(sourceItem == null)
		{
			ShowCard();
			return;
		}
		actions.Show(sourceItem, sourceInstance, actionHost, sourceLocation, sourceSlot);
		data = Source(sourceItem, sourceInstance);
		ShowCard();
	}
	/// <summary>
	/// Does nothing until data exists. For panel cards, TouchUnits becomes the points covering 52
	/// physical pixels, with a minimum of 48. At a scale of 2, Ceil(52/2) is 26, so 48 is used; a
	/// scale of 0 or no panel gives 0.
	/// </summary>
	void ShowCard()
	{
		if(data == null) return;
		refresh.Resume();
		outside.Watch();
		popup.Card.BringToFront();
		if(popup.Panel)
		{
			var scale = popup.Card.panel?.scaledPixelsPerPoint ?? 0f;
			popup.TouchUnits = scale > 0f ? Mathf.Max(48f, Mathf.Ceil(52f / scale)) : 0f;
		}
		popup.ShowCard(data, anchor ?? bounds, bounds);
		if(!popup.Panel) return;
		ItemQuickPlacement.Open(popup.Card, anchor ?? bounds, bounds);
		ItemsUiHost.SetMenuVisible(popup.Card, true);
	}
	void HideCard()
	{
		// Panel cards undo the placement and menu visibility that ShowCard set, then hide through
		// display style; other cards use the view's own hide.
		if(!popup.Panel)
		{
			popup.HideCard();
			return;
		}
		ItemQuickPlacement.Close(popup.Card);
		ItemsUiHost.SetMenuVisible(popup.Card, false);
		popup.Card.style.display = DisplayStyle.None;
	}
	public void OpenInfo()
	{
		if(data == null) return;
		refresh.Pause();
		HideCard();
		// This local shadows the field. infoBounds wins over the card's bounds, and the host is
		// the last fallback.
		var bounds = infoBounds ?? this.bounds ?? host;
		if(bounds != host)
		{
			var rect = host.WorldToLocal(bounds.worldBound);
			InventoryPresentation.Box(details.Root, rect.x, rect.y, rect.width, rect.height, true);
		}
		details.Show(data, popup, () =>
		{
			// Returning from info prefers the context's BackFromInfo and otherwise redraws the
			// card.
			if(context.BackFromInfo != null) context.BackFromInfo();
			else ShowCard();
		});
	}
	public void Hide()
	{
		refresh.Pause();
		HideCard();
		details.Hide();
		actions.Hide();
		// Hidden fires on every Hide, including the ones from detach and Dispose.
		Hidden?.Invoke();
	}
	void OnPointerDown(PointerDownEvent evt)
	{
		// Presses are ignored while the skill picker or the gold offer is open. A press on the
		// card or any descendant keeps the card open; any other press dismisses it.
		if(skillPicker.style.display == DisplayStyle.Flex || actions.GoldOfferOpen) return;
		if(!popup.CardOpen || evt.target is not VisualElement target) return;
		if(target != popup.Card && !popup.Card.Contains(target)) Dismiss();
	}
	void OnDetach(DetachFromPanelEvent evt)
	{
		// Detach events from descendants also reach the host, so only the host's own detach hides
		// the popup.
		if(evt.target == host) Hide();
	}
	public void Dispose()
	{
		// Later calls return at once, so teardown runs only once.
		if(disposed) return;
		disposed = true;
		refresh.Pause();
		outside.Stop();
		Hide();
		host.UnregisterCallback<DetachFromPanelEvent>(OnDetach);
		host.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
		localization.Dispose();
		details.Dispose();
		actions.Dispose();
		actionLayer.RemoveFromHierarchy();
		popup.Card.RemoveFromHierarchy();
	}
}
public sealed class ItemQuickContext
{
	public System.Func<List<ItemActionState>> ReadActions;
	public System.Func<string, bool> Invoke;
	public System.Action OpenInfo;
	public System.Action BackFromInfo;
	public System.Action Close;
	public System.Func<int, Item> FetchItem;
	public System.Func<int, bool> IsLocked;
	public System.Func<bool> ReviewShown;
	public System.Func<int, bool> CanStep;
	public System.Action<int> Step;
	public System.Action ReviewLock;
	public System.Action ReviewTrash;
	public System.Func<int, bool> IsTrash;
	public static readonly string[] DefaultPrimaryIds = {"equip","use","unequip","sell",
		"deposit","withdraw","trade","list","buy","select","remove"};
	public static readonly string[] SecondaryIds = {"link","lock","trash","drop",
		"destroy","exchange","salvage"};
	public string[] PrimaryIds = DefaultPrimaryIds;
	/// <summary>
	/// The order of PrimaryIds sets priority: the first id matched by any state wins, whatever
	/// order the states arrive in. For example, states "sell" and "equip" give "equip". Returns
	/// null when nothing matches.
	/// </summary>
	public ItemActionState? Primary(IList<ItemActionState> states)
	{
		foreach(var id in PrimaryIds)
			foreach(var state in states)
				if(state.Id == id) return state;
		return null;
	}
	/// <summary>
	/// Keeps states that are not the primary and whose id is in neither id list, so secondary
	/// actions and unchosen primary candidates are left out.
	/// </summary>
	public List<ItemActionState> Others(IList<ItemActionState> states, ItemActionState? primary)
	{
		var result = new List<ItemActionState>();
		foreach(var state in states)
			if((primary == null || primary.Value.Id != state.Id)
				&& System.Array.IndexOf(PrimaryIds, state.Id) < 0
				&& System.Array.IndexOf(SecondaryIds, state.Id) < 0)
				result.Add(state);
		return result;
	}
}
