/*
 * Builds and drives a shop panel in UI Toolkit with five tabs (gem packs, utility services, remote
 * services, VIP tokens and server buffs) and routes every buy click to a purchase callback
 * supplied by the host. Each tab switch or mode change rebuilds the content from scratch in
 * Render, which records every buy button in a list. Refresh then takes the latest ShopSnapshot and
 * uses that list to set each button's enabled state, lock styling and label, plus the balance,
 * status line and support button. A short submission latch stops repeated gem or VIP clicks while
 * a payment is under way. Separately, a 50 ms scheduled task animates the shine overlays, and
 * SetViewport fits the panel to a safe area and enlarges touch targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyrolin.UI.Hud;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class ShopView : IDisposable
{
	/// <summary>
	/// Matches the "remote" entry in Tabs; SelectTab sends this tab to "gems" whenever the
	/// snapshot's remote flag is off.
	/// </summary>
	public const string RemoteTab = "remote";

	/// <summary>
	/// The order of the tab keys must match TabNames(), because the constructor labels tab button i
	/// with TabNames()[i]. SelectTab ignores any value that is not in this array.
	/// </summary>
	private static readonly string[] Tabs = new string[5] { "gems", "services", "remote", "vip", "buffs" };

	/// <summary>
	/// Each price lines up by index with ServiceNames, ServiceLines and ServiceNotes, and Services
	/// shows it through Price next to the same icon as the header balance.
	/// </summary>
	public static readonly int[] ServicePrices = new int[3] { 456, 380, 380 };

	/// <summary>
	/// Together with BuffPrices and BuffNames, each index describes one row in Buffs; for example,
	/// index 2 is 120 minutes for 780.
	/// </summary>
	public static readonly int[] BuffMinutes = new int[5] { 20, 60, 120, 240, 360 };

	public static readonly int[] BuffPrices = new int[5] { 180, 450, 780, 1320, 3000 };

	private readonly VisualElement content;

	private readonly VisualElement context;

	private readonly Button contactSupport;

	private readonly Action<string, int> purchase;

	private readonly Action<string> tabChanged;

	private readonly IVisualElementScheduledItem animation;

	/// <summary>
	/// Holds every buy button created by the current Render, with its product key and index.
	/// Refresh walks this list to apply availability, lock state and labels. Render clears it
	/// before building new buttons.
	/// </summary>
	private readonly List<(Button element, string product, int index)> purchases = new List<(Button, string, int)>();

	/// <summary>
	/// Shine overlays created by Shine for the current content. SetAnimationTime advances all of
	/// them; Render clears the list along with the content.
	/// </summary>
	private readonly List<GemShopView.GemLight> lights = new List<GemShopView.GemLight>();

	/// <summary>
	/// Latest snapshot passed to Refresh. It is null until the first Refresh, and the remote and
	/// availability checks then report nothing as owned, locked or buyable.
	/// </summary>
	private ShopSnapshot current;

	/// <summary>
	/// Tab to go back to after a detour to gems. Only NeedGems sets it, through SelectTab's
	/// previous argument. The Return button uses it once and then clears it, and ClearReturn also
	/// clears it.
	/// </summary>
	private string returnTab;

	/// <summary>
	/// Chooses the CompareRows page in VipCompare: 0 for benefits, 1 for trade post, 2 for mail.
	/// </summary>
	private int vipComparePage;

	private string tab = "gems";

	private string vipMode = "offers";

	/// <summary>
	/// Index into TierNames (0–2) for the tier shown in VipOffers. It starts on the last tier,
	/// which is also the tier whose card gets the "featured" class.
	/// </summary>
	private int vipTier = 2;

	/// <summary>
	/// Set when a gem or VIP purchase is sent. While it is set, those buttons stay disabled until
	/// SubmissionDelayExpired holds during a Refresh.
	/// </summary>
	private bool submitted;

	/// <summary>
	/// Starts far in the past so the one-second check never counts from zero.
	/// </summary>
	private float submittedAt = -10f;

	/// <summary>
	/// Scale and dpi used in the last LayoutClose; -1 makes the first call always run.
	/// </summary>
	private float closeScale = -1f;

	private float closeDpi = -1f;

	/// <summary>
	/// True while the touch minimum sizes are applied to the buttons. It lets ApplyTouchFloor
	/// remove them once when the floor drops.
	/// </summary>
	private bool touchApplied;

	/// <summary>
	/// Touch floor in panel units. It stays -1, meaning no floor, until SetViewport passes a
	/// positive scale.
	/// </summary>
	private float touchUnits = -1f;

	/// <summary>
	/// True after a detour from another tab into gems. Refresh then shows the shortage message
	/// instead of the normal status.
	/// </summary>
	private bool shortageStatus;

	/// <summary>
	/// ResultSerial seen when the tab was selected. A later snapshot with a different serial and a
	/// non-empty status replaces the shortage message.
	/// </summary>
	private int shortageSerial;

	/// <summary>
	/// Builds a new array on each access, so names follow the current language; indexed by VIP tier
	/// 0–2.
	/// </summary>
	private static string[] TierNames => new string[3]
	{
		CollectionText.Localize("ui.collections.silver", "Silver"),
		CollectionText.Localize("ui.collections.gold", "Gold"),
		CollectionText.Localize("ui.collections.platinum", "Platinum")
	};

	public static string[] ServiceNames => new string[3]
	{
		CollectionText.Localize("ui.collections.name.change", "Name change"),
		CollectionText.Localize("ui.collections.lp.reset.potion", "LP reset potion"),
		CollectionText.Localize("ui.collections.rp.reset.potion", "RP reset potion")
	};

	public static string[] BuffNames => new string[5]
	{
		CollectionText.Localize("ui.collections.quick.boost", "Quick Boost"),
		CollectionText.Localize("ui.collections.power.hour", "Power Hour"),
		CollectionText.Localize("ui.collections.extended.session", "Extended Session"),
		CollectionText.Localize("ui.collections.epic.marathon", "Epic Marathon"),
		CollectionText.Localize("ui.collections.legendary.sponsorship", "Legendary Sponsorship")
	};

	/// <summary>
	/// One note per service, indexed like ServicePrices; the embedded line breaks split the label
	/// text.
	/// </summary>
	private static string[] ServiceNotes => new string[3]
	{
		CollectionText.Localize("ui.collections.after.purchase.menu.account", "After purchase: Menu → System → Nickname."),
		CollectionText.Localize("ui.collections.delivered.to.inventory.use.from.level.20", "Delivered to inventory.\nUse from level 20."),
		CollectionText.Localize("ui.collections.delivered.to.inventory.use.from.level.1", "Delivered to inventory.\nUse from level 1.")
	};

	public VisualElement Root { get; }

	/// <summary>
	/// Pausing also pauses the scheduled shine animation, and resuming restarts it. Setting the
	/// same value again does nothing.
	/// </summary>
	public bool Paused
	{
		get
		{
			return paused;
		}
		set
		{
			if (paused != value)
			{
				paused = value;
				if (paused)
				{
					animation?.Pause();
				}
				else
				{
					animation?.Resume();
				}
			}
		}
	}

	public Action LocalizeConfirmation;

	private bool paused;

	public string Tab => tab;

	/// <summary>
	/// Bit 0x100 of RemoteMask controls whether the remote tab exists. A null snapshot counts as
	/// off.
	/// </summary>
	private bool RemoteOn
	{
		get
		{
			if (current != null)
			{
				return (current.RemoteMask & 0x100) != 0;
			}
			return false;
		}
	}

	/// <summary>
	/// True only after a submission, once the current snapshot is no longer pending and at least
	/// one unscaled second has passed. Example: a click at t=10.0 and a non-pending snapshot at
	/// t=10.4 keep the latch; the same snapshot at t=11.2 lets Refresh release it.
	/// </summary>
	public bool SubmissionDelayExpired
	{
		get
		{
			if (submitted && current != null && !current.Pending)
			{
				return Time.unscaledTime - submittedAt >= 1f;
			}
			return false;
		}
	}

	/// <summary>
	/// Finds the named shop elements under host, wires the close, return, support and tab buttons,
	/// starts the animation and renders the gems tab. The phone argument is not read here; the PC
	/// class is always applied.
	/// </summary>
	public ShopView(VisualElement host, bool phone, Action<string, int> purchase, Action close, Action<string> tabChanged)
	{
		this.purchase = purchase;
		this.tabChanged = tabChanged;
		Root = host.Q("shop");
		content = Root.Q("shop-content");
		context = Root.Q("shop-context");
		CollectionText.Initialize(Root, RefreshLocalizedControls);
		CollectionCaptions.Shop(Root);
		PanelWindowSizing.HeaderIdentity(Root.Q<Label>("shop-title"), "OpenPremiumShop");
		Root.AddToClassList("shop-pc");
		Root.RemoveFromClassList("shop-phone");
		Icon(Root.Q("shop-gem"), "7701");
		Root.Q<Button>("shop-close").clicked += close;
		// Runs the header layout once with zero scale and dpi, which differ from the -1 cache;
		// SetViewport later supplies real values.
		LayoutClose(0f, 0f);
		Button button = Root.Q<Button>("shop-return");
		Shared(button);
		// Goes back to the saved tab and forgets it. With no saved tab it falls back to
		// "services".
		button.clicked += delegate
		{
			string text = returnTab;
			returnTab = null;
			Select(text ?? "services");
		};
		// Opens the support flow with the snapshot's reason code, or "purchase_failed" when that
		// is empty. For the message it prefers the refusal text, then the resolved status, then
		// the plain status. Nothing happens before the first snapshot.
		contactSupport = AddButton(Root.Q(null, "shop-footer"), () => SupportContact.ButtonLabel(), "shop-contact-support", delegate
		{
			if (current != null)
			{
				string text2 = (string.IsNullOrEmpty(current.SupportReasonCode) ? "purchase_failed" : current.SupportReasonCode);
				string text3;
				if (string.IsNullOrEmpty(current.SupportRefusalText))
				{
					Func<string> resolveStatus = current.ResolveStatus;
					text3 = ((resolveStatus != null) ? resolveStatus() : null) ?? current.Status;
				}
				else
				{
					text3 = current.SupportRefusalText;
				}
				string status = text3;
				SupportContact.StartSupportFlow(ObjectHelper.Current, text2, text2, status);
			}
		});
		// Hidden until Refresh shows it on the gems or VIP tab when the snapshot asks for it.
		contactSupport.style.display = DisplayStyle.None;
		using IEnumerator<int> enumerator = Enumerable.Range(0, Tabs.Length).GetEnumerator();
		while (((IEnumerator)enumerator).MoveNext())
		{
			int i = enumerator.Current;
			string tab = Tabs[i];
			// i and tab are declared inside the loop, so each label and click handler keeps its
			// own index and key. The local tab hides the field of the same name.
			Button button2 = AddButton(Root.Q("shop-tabs"), () => TabNames()[i], "tab-" + tab, delegate
			{
				Select(tab);
			}, "shop-tab");
			// The remote tab starts hidden; Refresh shows it when RemoteOn becomes true.
			if (tab == "remote")
			{
				button2.style.display = DisplayStyle.None;
			}
		}
		// Every 50 ms, pushes the current unscaled time to the shine overlays. It skips this while
		// the panel is paused, hidden (display None) or in reduced-motion mode, where either the
		// global flag or the "ui.gemShop.reduceMotion" preference is enough.
		animation = Root.schedule.Execute(delegate()
		{
			if (!Paused && !(Root.resolvedStyle.display == DisplayStyle.None) && !HudRuntimeController.ReducedMotion && PrefsCache.GetInt("ui.gemShop.reduceMotion", 0) == 0)
			{
				SetAnimationTime(Time.unscaledTime);
			}
		}).Every(50L);
		// First render; current is still null, so Render does not call Refresh here.
		Select("gems");
	}

	/// <summary>
	/// Called by CollectionText when the language changes. It re-applies the last snapshot so
	/// composed labels are rebuilt, then lets the host re-localize its confirmation.
	/// </summary>
	private void RefreshLocalizedControls()
	{
		if (current != null)
		{
			Refresh(current);
		}
		LocalizeConfirmation?.Invoke();
	}

	public void Select(string value)
	{
		SelectTab(value, null);
	}

	/// <summary>
	/// Switches tab, marks the tab buttons, rebuilds the content and then reports the final tab. An
	/// unknown value changes nothing, and "remote" becomes "gems" while remote is off.
	/// </summary>
	private void SelectTab(string value, string previous)
	{
		if (Array.IndexOf(Tabs, value) < 0)
		{
			return;
		}
		if (value == "remote" && !RemoteOn)
		{
			value = "gems";
		}
		returnTab = previous;
		// The shortage message applies only when a caller came from another tab into gems; a plain
		// Select always clears it.
		shortageStatus = previous != null && value == "gems";
		tab = value;
		// Records the current result serial so Refresh can tell whether a newer purchase result
		// has arrived since the detour.
		shortageSerial = current?.ResultSerial ?? 0;
		string[] tabs = Tabs;
		foreach (string text in tabs)
		{
			MarkSelected(Root.Q("tab-" + text), text == tab);
		}
		Render();
		tabChanged?.Invoke(tab);
	}

	/// <summary>
	/// Opens gems and remembers previous, so the Return button appears and the shortage message is
	/// shown.
	/// </summary>
	public void NeedGems(string previous)
	{
		SelectTab("gems", previous);
	}

	/// <summary>
	/// Shows the guest checkout reason in the status line. The next Refresh may overwrite it.
	/// </summary>
	public void GuestLocked()
	{
		CollectionText.Set(Root.Q<Label>("shop-status"), () => GuestAccount.CheckoutLockReason);
	}

	/// <summary>
	/// Drops the detour state and hides Return at once; Refresh then redraws the status without the
	/// shortage text.
	/// </summary>
	public void ClearReturn()
	{
		returnTab = null;
		shortageStatus = false;
		Root.Q<Button>("shop-return").style.display = DisplayStyle.None;
		if (current != null)
		{
			Refresh(current);
		}
	}

	/// <summary>
	/// Tests bit index of RemoteMask; for example, index 2 tests bit value 4. A null snapshot owns
	/// nothing.
	/// </summary>
	private bool RemoteOwned(int index)
	{
		if (current != null)
		{
			return (current.RemoteMask & (1 << index)) != 0;
		}
		return false;
	}

	/// <summary>
	/// Only remote index 2 can be locked, and only when bit 0x200 of RemoteMask is set.
	/// </summary>
	private bool RemoteLocked(int index)
	{
		if (index != 2 || current == null)
		{
			return false;
		}
		return (current.RemoteMask & 0x200) != 0;
	}

	private static string MarketReason()
	{
		return CollectionText.Localize("ui.minions.service.travel.market", "Town travel does not work here.");
	}

	/// <summary>
	/// Gem packs count as buyable only for a non-guest snapshot with no store failure and no
	/// pending request. Refresh uses this to decide whether the shortage hint still makes sense.
	/// </summary>
	private static bool CanBuyGemPack(ShopSnapshot snapshot)
	{
		if (snapshot != null && !snapshot.Guest && !snapshot.StoreFailure)
		{
			return !snapshot.Pending;
		}
		return false;
	}

	/// <summary>
	/// Applies a snapshot to the existing buttons and status line. It rebuilds the content only
	/// when the account presence or remote mask changed. Render itself calls Refresh, and at that
	/// point current is already the same snapshot, so the nested call skips the rebuild.
	/// </summary>
	public void Refresh(ShopSnapshot snapshot)
	{
		// The first snapshot always counts as a change, because current is null.
		bool num = current == null || current.HasAccount != snapshot.HasAccount || current.RemoteMask != snapshot.RemoteMask;
		current = snapshot;
		Root.Q("tab-remote").style.display = (RemoteOn ? DisplayStyle.Flex : DisplayStyle.None);
		// If the remote tab vanishes while it is open, switch to gems. The return is safe because
		// Select renders and, through Render, refreshes with the new snapshot.
		if (tab == "remote" && !RemoteOn)
		{
			Select("gems");
			return;
		}
		// Releases the purchase latch once the request has settled and a second has passed.
		if (SubmissionDelayExpired)
		{
			submitted = false;
		}
		CollectionText.Set(Root.Q<Label>("shop-balance"), () => snapshot.Balance);
		if (num)
		{
			Render();
		}
		foreach (var purchase in purchases)
		{
			bool isMoney = purchase.product == "gems" || purchase.product == "vip";
			// Gem buttons read Gems.Available, VIP buttons read VipAvailable, and every other
			// product needs only HasAccount.
			bool available = ((!(purchase.product == "gems")) ? ((purchase.product != "vip") ? snapshot.HasAccount : snapshot.VipAvailable[purchase.index]) : snapshot.Gems.Available[purchase.index]);
			bool locked = (isMoney && snapshot.Guest) || (purchase.product == "remote" && RemoteLocked(purchase.index));
			// Locked buttons stay enabled so a click can show the lock reason or pass the guest
			// on. Other buttons need availability and no pending request, and gem or VIP buttons
			// also need the latch clear. Example: an available gem pack with submitted=true is
			// disabled.
			purchase.element.SetEnabled(locked || (available && !snapshot.Pending && (!isMoney || !submitted)));
			purchase.element.EnableInClassList("ll-btn-locked", locked);
			purchase.element.EnableInClassList("ll-tab-selected", !locked);
			if (isMoney)
			{
				PanelWindowSizing.CraftLock(purchase.element, locked);
			}
			if (purchase.product == "vip")
			{
				// The VIP label shows, in order of precedence: Unavailable, Please wait, then a
				// price label when store prices exist, otherwise plain Buy. Compare-table buttons
				// use the short "Buy · price" form; the offer card names the tier.
				CollectionText.Set(purchase.element, () => (!available && !snapshot.Pending) ? CollectionText.Localize("ui.collections.unavailable", "Unavailable") : (snapshot.Pending ? CollectionText.Localize("ui.collections.please.wait", "Please wait") : (snapshot.HasStorePrices ? (purchase.element.ClassListContains("shop-compare-buy") ? CollectionText.Format("ui.shop.buy.price", "Buy · {0}", snapshot.VipPrices[purchase.index]) : CollectionText.Format("ui.shop.buy.vip", "Buy {0} VIP · {1}", TierNames[purchase.index], snapshot.VipPrices[purchase.index])) : CollectionText.Localize("ui.collections.buy.92", "Buy"))));
			}
			else if (purchase.product == "gems")
			{
				CollectionText.Set(purchase.element, delegate
				{
					if (!available && !snapshot.Pending)
					{
						return CollectionText.Localize("ui.collections.unavailable", "Unavailable");
					}
					// Gem labels use "Open shop" wording for a web store and "Buy" otherwise. A
					// per-pack price resolver overrides the static price when it is present and
					// returns non-null.
					return snapshot.Pending ? CollectionText.Localize("ui.collections.please.wait", "Please wait") : CollectionText.Format(snapshot.Gems.Web ? "ui.shop.open.price" : "ui.shop.buy.price", snapshot.Gems.Web ? "Open shop · {0}" : "Buy · {0}", snapshot.Gems.ResolvePrices[purchase.index]?.Invoke() ?? snapshot.Gems.Prices[purchase.index]);
				});
			}
		}
		// Rebinds the tier price labels that VipOffers named vip-price-0 to vip-price-2. On other
		// tabs the lookups return null and are skipped.
		using (IEnumerator<int> enumerator2 = Enumerable.Range(0, 3).GetEnumerator())
		{
			while (((IEnumerator)enumerator2).MoveNext())
			{
				int i = enumerator2.Current;
				Label label = content.Q<Label>("vip-price-" + i);
				if (label != null)
				{
					CollectionText.Set(label, () => snapshot.VipPrices[i]);
				}
			}
		}
		Label label2 = Root.Q<Label>("shop-status");
		// The status rules differ between the store tabs (gems, VIP) and the others.
		bool storeTab = tab == "gems" || tab == "vip";
		contactSupport.style.display = ((snapshot.ShowContactSupport && storeTab) ? DisplayStyle.Flex : DisplayStyle.None);
		// On a store tab a guest sees only the checkout lock reason, shown without the error
		// style; the rest of the status logic is skipped.
		if (snapshot.Guest && storeTab)
		{
			label2.EnableInClassList("shop-error", enable: false);
			CollectionText.Set(label2, () => GuestAccount.CheckoutLockReason);
			return;
		}
		// Off the store tabs, a store failure hides the status so service tabs are not blamed for
		// store problems.
		string status = (((storeTab || !snapshot.StoreFailure) ? (snapshot.ResolveStatus?.Invoke() ?? snapshot.Status) : null));
		// The shortage hint stays while a detour into gems is active and packs are buyable, until
		// a new result serial arrives with a non-empty status.
		bool showShortage = shortageStatus && returnTab != null && tab == "gems" && CanBuyGemPack(snapshot) && (snapshot.ResultSerial == shortageSerial || string.IsNullOrEmpty(status));
		// The error style follows the snapshot's error flag, unless the status is suppressed; the
		// shortage hint always uses it.
		label2.EnableInClassList("shop-error", (snapshot.Error && (storeTab || !snapshot.StoreFailure)) || showShortage);
		CollectionText.Set(label2, delegate
		{
			if (showShortage)
			{
				return snapshot.ResolveStoreConnectionFailure?.Invoke() ?? CollectionText.Localize("ui.collections.not.enough.gems.choose.a.gem.pack.then.return.to.your.item", "Not enough gems. Choose a gem pack, then return to your item.");
			}
			// When there is no status, the fallback is the web-shop note or the reference-price
			// note on store tabs, and a generic confirm note elsewhere.
			string text = (((!storeTab && snapshot.StoreFailure) ? null : (snapshot.ResolveStatus?.Invoke() ?? snapshot.Status)));
			if (!string.IsNullOrEmpty(text))
			{
				return text;
			}
			if (storeTab && snapshot.Gems.Web)
			{
				return GemShopSnapshot.Text("webdetail", "The web shop shows the final price and payment options.");
			}
			if (storeTab && !snapshot.HasStorePrices)
			{
				return CollectionText.Localize("ui.collections.reference.usd.prices.check.the.final.price.at.checkout", "Reference USD prices. Check the final price at checkout. Payment approval can take several minutes before your item arrives.");
			}
			return CollectionText.Localize("ui.collections.confirm.the.product.and.price.before.purchase", "Confirm the product and price before purchase.");
		});
	}

	/// <summary>
	/// Rebuilds the context row and content for the current tab and VIP mode. Afterwards it
	/// re-applies the snapshot, touch sizes and confirmation text to the new elements.
	/// </summary>
	private void Render()
	{
		purchases.Clear();
		lights.Clear();
		// Text bindings are released before the elements are removed, so old label lambdas stop
		// being updated.
		CollectionText.Unbind(content);
		content.Clear();
		CollectionText.Unbind(context);
		context.Clear();
		Button button = Root.Q<Button>("shop-return");
		// Return is visible only on gems with a saved tab. Its label names the saved tab, and
		// anything other than buffs or remote reads "Back to Utilities".
		button.style.display = (((returnTab != null && tab == "gems") ? DisplayStyle.Flex : DisplayStyle.None));
		CollectionText.Set(button, () => (returnTab == "buffs") ? CollectionText.Localize("ui.collections.back.to.server.buffs", "Back to server buffs") : ((returnTab == "remote") ? CollectionText.Localize("ui.shop.back.remote", "Back to Services") : CollectionText.Localize("ui.collections.back.to.utilities", "Back to Utilities")));
		// The VIP tab gets two toggle buttons; pressing the active one returns to offers.
		if (tab == "vip")
		{
			AddButton(context, () => (vipMode == "how") ? CollectionText.Localize("ui.collections.vip.offers", "VIP offers") : CollectionText.Localize("ui.collections.how.vip.works", "How VIP works"), "vip-how", delegate
			{
				SetVipMode((vipMode == "how") ? "offers" : "how");
			});
			AddButton(context, () => (vipMode == "compare") ? CollectionText.Localize("ui.collections.vip.offers", "VIP offers") : CollectionText.Localize("ui.collections.compare.tiers", "Compare tiers"), "vip-compare", delegate
			{
				SetVipMode((vipMode == "compare") ? "offers" : "compare");
			});
		}
		// Without account data the account-bound tabs show a placeholder and skip the animation,
		// Refresh and touch steps; gems and VIP still render.
		if (current != null && !current.HasAccount && (tab == "services" || tab == "remote" || tab == "buffs"))
		{
			VisualElement visualElement = Element(content, "shop-empty");
			Text(visualElement, () => CollectionText.Localize("ui.collections.shop.unavailable", "Shop unavailable"), "shop-heading");
			Text(visualElement, () => CollectionText.Localize("ui.collections.your.account.data.is.unavailable.reopen.the.shop.after.your.character.connects", "Your account data is unavailable. Reopen the shop after your character connects."), "shop-copy");
		}
		else
		{
			if (tab == "gems")
			{
				Gems();
			}
			else if (tab == "services")
			{
				Services();
			}
			else if (tab == "remote")
			{
				Remote();
			}
			else if (tab == "buffs")
			{
				Buffs();
			}
			else if (vipMode == "how")
			{
				VipHelp();
			}
			else if (vipMode == "compare")
			{
				VipCompare();
			}
			else
			{
				VipOffers();
			}
			// Draws the new overlays once at the current time, or frozen at time 0 when motion is
			// reduced.
			SetAnimationTime((!HudRuntimeController.ReducedMotion && PrefsCache.GetInt("ui.gemShop.reduceMotion", 0) == 0) ? Time.unscaledTime : 0f);
			// New buttons start enabled with plain text, so the snapshot has to be applied to them
			// right away.
			if (current != null)
			{
				Refresh(current);
			}
			// Newly created buttons need the current touch minimum sizes.
			ApplyTouchFloor();
			LocalizeConfirmation?.Invoke();
		}
	}

	/// <summary>
	/// Any mode other than "how" or "compare" renders the offers view.
	/// </summary>
	public void SetVipMode(string mode)
	{
		vipMode = mode;
		Render();
	}

	/// <summary>
	/// Tiers outside 0–2 are ignored. A valid tier also leaves the help or compare view.
	/// </summary>
	public void SetVipTier(int tier)
	{
		if (tier >= 0 && tier <= 2)
		{
			vipTier = tier;
			vipMode = "offers";
			Render();
		}
	}

	/// <summary>
	/// Four gem pack cards. Packs 2 and 3 get the "featured" class and their own eyebrow text, and
	/// each card carries an index-based icon, a fixed amount string and a buy button keyed "gems".
	/// </summary>
	private void Gems()
	{
		VisualElement parent = Element(content, "shop-cards");
		Color[] accent = new Color[4]
		{
			new Color(0.3f, 0.59f, 0.92f),
			new Color(0.7f, 0.44f, 0.96f),
			new Color(0.31f, 0.7f, 1f),
			new Color(1f, 0.76f, 0.28f)
		};
		string[] amounts = new string[4] { "100", "420", "1,050", "2,800" };
		using IEnumerator<int> enumerator = Enumerable.Range(0, 4).GetEnumerator();
		while (((IEnumerator)enumerator).MoveNext())
		{
			int i = enumerator.Current;
			VisualElement visualElement = Element(parent, "shop-card shop-gem-card" + ((i >= 2) ? " featured" : ""));
			visualElement.name = "gem-offer-" + i;
			// Shine strength grows with the index: 0.045 for pack 0 up to 0.15 for pack 3.
			Shine(visualElement, accent[i], i, 0.045f + (float)i * 0.035f);
			Text(visualElement, () => (i == 2) ? CollectionText.Localize("ui.collections.featured", "FEATURED") : ((i == 3) ? CollectionText.Localize("ui.collections.best.value", "BEST VALUE") : CollectionText.Localize("ui.collections.gem.crate", "GEM CRATE")), "shop-eyebrow shop-name");
			Icon(Element(Element(visualElement, "shop-gem-art"), "shop-gem-crate"), (4010 + i).ToString());
			VisualElement visualElement2 = Element(visualElement, "shop-gem-quantity");
			Text(visualElement2, () => amounts[i], "shop-gem-amount");
			Text(visualElement2, () => CollectionText.Localize("ui.collections.gems", "gems"), "shop-gem-unit");
			Text(visualElement, () => CollectionText.Localize("ui.collections.for.your.next.purchase", "For your next purchase"), "shop-gem-note");
			PurchaseButton(visualElement, "gems", i);
		}
	}

	/// <summary>
	/// Three service cards. Each has art, a name, a description, a requirement note and a price row
	/// with a buy button keyed "services".
	/// </summary>
	private void Services()
	{
		VisualElement parent = Element(content, "shop-cards");
		using IEnumerator<int> enumerator = Enumerable.Range(0, 3).GetEnumerator();
		while (((IEnumerator)enumerator).MoveNext())
		{
			int i = enumerator.Current;
			VisualElement visualElement = Element(parent, "shop-card shop-service");
			VisualElement visualElement2 = Element(visualElement, "shop-service-art");
			// The name-change card shows letters. The other two show an item tile with id 29049
			// plus the index, so 29050 and 29051.
			if (i == 0)
			{
				Text(visualElement2, () => "Aa", "shop-letters");
			}
			else
			{
				ItemSlot(visualElement2, 29049 + i);
			}
			Text(visualElement, () => ServiceNames[i], "shop-heading shop-name");
			Text(visualElement, () => ServiceLines()[i], "shop-copy");
			Text(visualElement, () => ServiceNotes[i], "shop-requirement");
			VisualElement parent2 = Element(visualElement, "shop-buy-row");
			Price(parent2, ServicePrices[i]);
			PurchaseButton(parent2, "services", i);
		}
	}

	/// <summary>
	/// One card per MinionRules service key, with the loop index cast to the Service enum for its
	/// sprite, name and description.
	/// </summary>
	private void Remote()
	{
		VisualElement parent = Element(content, "shop-cards");
		using IEnumerator<int> enumerator = Enumerable.Range(0, MinionRules.SERVICE_KEYS.Length).GetEnumerator();
		while (((IEnumerator)enumerator).MoveNext())
		{
			int i = enumerator.Current;
			MinionRules.Service service = (MinionRules.Service)i;
			VisualElement visualElement = Element(parent, "shop-card shop-service");
			visualElement.name = "remote-service-" + i;
			VisualElement element = Element(visualElement, "shop-service-art");
			element.pickingMode = PickingMode.Ignore;
			AtlasIcon.Set(element, MinionWindowView.ServiceSprite(list_of_resourcesDB.instance, service));
			Text(visualElement, () => MinionWindowView.ServiceName(service), "shop-heading shop-name");
			Text(visualElement, () => MinionWindowView.ServiceLine(service), "shop-copy");
			// The requirement line stays empty unless the service is market-locked.
			Text(visualElement, () => RemoteLocked(i) ? MarketReason() : "", "shop-requirement");
			VisualElement visualElement2 = Element(visualElement, "shop-buy-row");
			// Owned services show a check mark and "Owned" instead of the fixed 949 price and a
			// buy button, so they never enter the purchases list.
			if (RemoteOwned(i))
			{
				visualElement2.name = "remote-owned-" + i;
				VisualElement visualElement3 = Element(visualElement2, "shop-price-row shop-owned");
				VisualElement element2 = Element(visualElement3, "shop-small-icon");
				element2.pickingMode = PickingMode.Ignore;
				AtlasIcon.SetUi2(element2, "inventory_pilot_check");
				Text(visualElement3, () => CollectionText.Localize("ui.minions.service.owned", "Owned"), "shop-name");
			}
			else
			{
				Price(visualElement2, 949);
				PurchaseButton(visualElement2, "remote", i);
			}
		}
	}

	/// <summary>
	/// A description column beside five buff rows. Each row shows duration, name, price and a buy
	/// button keyed "buffs", over a shine overlay with strength 0.1 to 0.22.
	/// </summary>
	private void Buffs()
	{
		VisualElement parent = Element(content, "shop-buff-layout");
		VisualElement parent2 = Element(parent, "shop-buff-about");
		VisualElement visualElement = Element(parent2, "shop-buff-hero");
		Text(visualElement, () => CollectionText.Localize("ui.collections.server.boost", "SERVER BOOST"), "shop-eyebrow");
		Text(visualElement, () => CollectionText.Localize("ui.collections.1.5.exp", "1.5× EXP"), "shop-buff-value");
		Text(parent2, () => CollectionText.Localize("ui.collections.for.players.on.this.server", "For players on this server."), "shop-copy");
		Text(parent2, () => CollectionText.Localize("ui.collections.applies.to.monster.and.quest.exp", "Applies to monster and quest EXP."), "shop-copy");
		Text(parent2, () => CollectionText.Localize("ui.collections.contributions.add.time.to.the.server.buff.queue", "Contributions add time to the server buff queue."), "shop-copy");
		Text(parent2, () => CollectionText.Localize("ui.collections.your.contribution.is.announced.to.the.server.community.hero.marks.your.contribution", "Your contribution is announced to the server. Community Hero marks your contribution."), "shop-buff-note");
		VisualElement parent3 = Element(parent, "shop-buff-offers");
		Color[] accent = new Color[5]
		{
			new Color(0.35f, 0.65f, 0.95f),
			new Color(0.3f, 0.82f, 0.8f),
			new Color(0.5f, 0.55f, 1f),
			new Color(0.72f, 0.48f, 1f),
			new Color(0.65f, 0.75f, 1f)
		};
		using IEnumerator<int> enumerator = Enumerable.Range(0, 5).GetEnumerator();
		while (((IEnumerator)enumerator).MoveNext())
		{
			int i = enumerator.Current;
			VisualElement visualElement2 = Element(parent3, "shop-buff-row");
			visualElement2.name = "buff-offer-" + i;
			Shine(visualElement2, accent[i], i, 0.1f + (float)i * 0.03f);
			VisualElement parent4 = Element(visualElement2, "shop-buff-names");
			Text(parent4, () => CollectionText.Format("ui.shop.duration", "{0} min", BuffMinutes[i]), "shop-buff-duration");
			Text(parent4, () => BuffNames[i], "shop-name shop-muted");
			Price(visualElement2, BuffPrices[i]);
			PurchaseButton(visualElement2, "buffs", i);
		}
	}

	/// <summary>
	/// Builds a tier picker, a feature card for vipTier, an activation note and one buy button
	/// keyed "vip" for the selected tier.
	/// </summary>
	private void VipOffers()
	{
		VisualElement parent = Element(content, "shop-vip-layout");
		VisualElement visualElement = Element(parent, "shop-vip-choices");
		using (IEnumerator<int> enumerator = Enumerable.Range(0, 3).GetEnumerator())
		{
			while (((IEnumerator)enumerator).MoveNext())
			{
				int t = enumerator.Current;
				// Tier buttons have no text of their own; their icon, name and price are child
				// labels, and clicking one goes through SetVipTier.
				Button button = AddButton(visualElement, () => "", "vip-tier-" + t, delegate
				{
					SetVipTier(t);
				}, "shop-vip-choice");
				MarkSelected(button, t == vipTier);
				ItemSlot(Element(button, "shop-vip-icon"), 29100 + t);
				VisualElement parent2 = Element(button, "shop-grow");
				Text(parent2, () => TierNames[t], "shop-heading");
				// The name lets Refresh find this label and bind it to the snapshot's price;
				// before any snapshot it is empty.
				Text(parent2, () => current?.VipPrices[t] ?? "", "shop-price", "vip-price-" + t);
			}
		}
		Text(visualElement, () => CollectionText.Localize("ui.collections.every.tier.includes.vip.titles.icons.and.daily.rewards", "Every tier includes VIP titles, icons and daily rewards."), "shop-vip-shared");
		VisualElement visualElement2 = Element(parent, "shop-vip-feature" + ((vipTier == 2) ? " featured" : ""));
		VisualElement parent3 = Element(visualElement2, "shop-vip-head");
		VisualElement parent4 = Element(parent3, "shop-grow");
		Text(parent4, () => TierNames[vipTier] + " VIP", "shop-vip-title shop-name");
		Text(parent4, () => CollectionText.Localize("ui.collections.30.days.after.token.use", "30 days after token use"), "shop-muted");
		ItemSlot(Element(parent3, "shop-vip-token"), 29100 + vipTier);
		VisualElement parent5 = Element(visualElement2, "shop-vip-stats");
		// Stat values are chosen by tier; for example, tier 1 gives "+40%", "+15" and "+10", in
		// the order of VipStatNames.
		string[] values = new string[3]
		{
			"+" + (new int[3] { 20, 40, 55 })[vipTier] + "%",
			"+" + (new int[3] { 5, 15, 30 })[vipTier].ToString(),
			new string[3] { "—", "+10", "+40" }[vipTier]
		};
		using (IEnumerator<int> enumerator2 = Enumerable.Range(0, 3).GetEnumerator())
		{
			while (((IEnumerator)enumerator2).MoveNext())
			{
				int i = enumerator2.Current;
				VisualElement visualElement3 = Element(parent5, "shop-vip-stat");
				Text(visualElement3, () => values[i], "shop-vip-value");
				Text(visualElement3, () => VipStatNames()[i], "shop-muted");
			}
		}
		VisualElement parent6 = Element(visualElement2, "shop-vip-perks");
		foreach (int r in Enumerable.Range(0, 2))
		{
			VisualElement parent7 = Element(parent6, "shop-perk-row");
			foreach (int n in Enumerable.Range(0, 2))
			{
				// VipPerks holds four label/detail pairs. Row r, slot n uses entries (r*2+n)*2 and
				// the next one; for example, r=1, n=0 uses entries 4 and 5.
				int perk = (r * 2 + n) * 2;
				Text(Element(parent7, "shop-perk"), () => VipPerks()[perk] + " · " + VipPerks()[perk + 1], "shop-perk-inline");
			}
		}
		// The featured tier's buy button also gets the "selected" class.
		VisualElement item = PurchaseButton(visualElement2, "vip", vipTier);
		item.AddToClassList("shop-vip-cta");
		item.EnableInClassList("selected", vipTier == 2);
		Activation(content);
	}

	/// <summary>
	/// Three numbered step cards followed by static notes about login rewards.
	/// </summary>
	private void VipHelp()
	{
		VisualElement parent = Element(content, "shop-vip-steps");
		using (IEnumerator<int> enumerator = Enumerable.Range(0, 3).GetEnumerator())
		{
			while (((IEnumerator)enumerator).MoveNext())
			{
				int i = enumerator.Current;
				VisualElement host = Element(parent, "shop-card");
				Text(host, () => (i + 1).ToString(), "shop-vip-value");
				Text(host, () => VipStepTitles()[i], "shop-heading");
				Text(host, () => VipStepCopy()[i], "shop-copy");
			}
		}
		Text(content, () => CollectionText.Localize("ui.collections.login.rewards", "Login rewards"), "shop-heading");
		Text(content, () => CollectionText.Localize("ui.collections.all.tiers.bonus.items.on.days.1.4.and.vip.rewards.on.days.5.7", "All tiers: bonus items on days 1–4 and VIP rewards on days 5–7."), "shop-copy");
		Text(content, () => CollectionText.Localize("ui.collections.gold.and.platinum.pet.skin.box.at.a.10.day.login.streak.platinum.weapon.skin.box.at.a.20.day.streak", "Gold and Platinum: Pet Skin Box at a 10-day login streak. Platinum: Weapon Skin Box at a 20-day streak."), "shop-copy");
	}

	/// <summary>
	/// Builds page buttons and a table from CompareRows, then a buy row with one "vip" button per
	/// tier.
	/// </summary>
	private void VipCompare()
	{
		Text(content, () => CollectionText.Localize("ui.collections.all.tiers.vip.titles.and.icons.daily.bonus.items.on.days.1.4.vip.rewards.on.days.5.7", "All tiers: VIP titles and icons. Daily bonus items on days 1–4; VIP rewards on days 5–7."), "shop-vip-common");
		VisualElement visualElement = Element(content, "shop-compare-pages");
		using (IEnumerator<int> enumerator = Enumerable.Range(0, 3).GetEnumerator())
		{
			while (((IEnumerator)enumerator).MoveNext())
			{
				int page = enumerator.Current;
				// Choosing a page stores it and rebuilds the whole content.
				MarkSelected(AddButton(visualElement, () => ComparePageTitles()[page], "vip-compare-page-" + page, delegate
				{
					vipComparePage = page;
					Render();
				}, "shop-compare-page"), page == vipComparePage);
			}
		}
		// The trade post and mail pages have an extra Free column, so they use five columns
		// instead of four.
		bool trade = vipComparePage != 0;
		VisualElement visualElement2 = Element(content, "shop-table" + (trade ? " shop-table-allowances" : ""));
		foreach (int row in Enumerable.Range(0, CompareRows().Length))
		{
			VisualElement host = Element(visualElement2, "shop-table-row" + ((row == 0) ? " shop-table-head" : ""));
			using IEnumerator<int> enumerator2 = Enumerable.Range(0, trade ? 5 : 4).GetEnumerator();
			while (((IEnumerator)enumerator2).MoveNext())
			{
				int column = enumerator2.Current;
				// Header cells after the key column (and after Free on trade pages) get a tier
				// icon. tier counts from 1, so 29099+tier gives the same ids as VipOffers'
				// 29100+t; for example, column 2 on a trade page gives tier 1 and id 29100.
				if (row == 0 && column > (trade ? 1 : 0))
				{
					int tier = column - (trade ? 1 : 0);
					VisualElement parent = Element(host, "shop-table-cell shop-table-tier");
					ItemSlot(Element(parent, "shop-vip-icon"), 29099 + tier);
					Text(parent, () => CompareRows()[row][column], "shop-name");
				}
				else
				{
					Text(host, () => CompareRows()[row][column], (column == 0) ? "shop-table-key" : "shop-table-cell");
				}
			}
		}
		// The buy row mirrors the table's columns: a key cell, Free on trade pages, then one cell
		// per tier.
		VisualElement host2 = Element(visualElement2, "shop-table-buy");
		Text(host2, () => CollectionText.Localize("ui.collections.tradeable.token.use.starts.30.days.and.replaces.existing.vip.time", "Tradeable token. Activate after your current VIP expires to start 30 days."), "shop-table-key shop-copy");
		if (trade)
		{
			Text(host2, () => CollectionText.Localize("ui.vip.listing.free", "Free"), "shop-table-cell");
		}
		foreach (int tier2 in Enumerable.Range(0, 3))
		{
			VisualElement parent2 = Element(host2, "shop-table-cell");
			// The class tells Refresh to use the short "Buy · price" label for these buttons.
			PurchaseButton(parent2, "vip", tier2).AddToClassList("shop-compare-buy");
		}
	}

	private void Activation(VisualElement parent)
	{
		VisualElement visualElement = Element(parent, "shop-activation");
		Text(visualElement, () => CollectionText.Localize("ui.collections.buy.token.use.in.inventory.start.30.days", "Buy token → Use in Inventory → Start 30 days"), "shop-activation-main");
		Text(visualElement, () => CollectionText.Localize("ui.collections.using.the.token.replaces.existing.vip.and.remaining.time.it.does.not.add.time", "You can activate this token after your current VIP expires."), "shop-muted");
	}

	/// <summary>
	/// Creates a buy button, records it in purchases for Refresh, and on click checks the current
	/// snapshot again before calling the purchase callback.
	/// </summary>
	private Button PurchaseButton(VisualElement parent, string key, int index)
	{
		bool locked = key == "remote" && RemoteLocked(index);
		// A locked remote button has empty button text because its caption is a separate label
		// next to the lock icon.
		Button button = AddButton(parent, locked ? (() => "") : ((Func<string>)(() => CollectionText.Localize("ui.collections.buy.92", "Buy"))), "buy-" + key + "-" + index, delegate
		{
			// Guests pressing gem or VIP buttons go straight to the purchase callback, without the
			// availability or pending checks.
			if (current != null && current.Guest && (key == "gems" || key == "vip"))
			{
				purchase(key, index);
			}
			else if (key == "remote" && RemoteLocked(index))
			{
				CollectionText.Set(Root.Q<Label>("shop-status"), () => MarketReason());
			}
			else if (current != null && !current.Pending && ((key != "gems" && key != "vip") || !submitted))
			{
				bool flag = ((!(key == "gems")) ? ((key != "vip") ? current.HasAccount : current.VipAvailable[index]) : current.Gems.Available[index]);
				if (flag)
				{
					if (key == "gems" || key == "vip")
					{
						// Only money products start the latch and drop the shortage hint, so a
						// repeat click within the delay is blocked.
						submitted = true;
						submittedAt = Time.unscaledTime;
						shortageStatus = false;
					}
					purchase(key, index);
					// Applies the new latch to the buttons at once; the callback may have replaced
					// current, hence the null check.
					if (current != null)
					{
						Refresh(current);
					}
				}
			}
		}, locked ? "shop-buy shop-buy-locked" : "shop-buy");
		// Locked buttons get a named lock icon that ignores pointer events, plus the visible Buy
		// label.
		if (locked)
		{
			VisualElement visualElement = Element(button, "shop-lock-icon");
			visualElement.name = "craft-lock";
			visualElement.pickingMode = PickingMode.Ignore;
			AtlasIcon.Set(visualElement, list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock"));
			Text(button, () => CollectionText.Localize("ui.collections.buy.92", "Buy"), "shop-name", "shop-buy-label");
		}
		// Starts in the unlocked style; Refresh removes the class again when the button is locked.
		button.AddToClassList("ll-tab-selected");
		purchases.Add((button, key, index));
		return button;
	}

	/// <summary>
	/// Adds a shine overlay behind the parent's later children and registers it for animation.
	/// </summary>
	private void Shine(VisualElement parent, Color color, int index, float strength)
	{
		GemShopView.GemLight gemLight = new GemShopView.GemLight(color, index, strength);
		gemLight.AddToClassList("shop-foil");
		parent.Add(gemLight);
		lights.Add(gemLight);
	}

	/// <summary>
	/// Sets the time on each overlay and marks it for repaint; the time value is all it uses.
	/// </summary>
	public void SetAnimationTime(float time)
	{
		foreach (GemShopView.GemLight light in lights)
		{
			light.Time = time;
			light.MarkDirtyRepaint();
		}
	}

	/// <summary>
	/// Positions the root inside the safe rect, converting pixels to panel units by dividing by
	/// scale. The rect is treated as bottom-up: the top inset is height minus yMax. Example: pixels
	/// 1920×1080, safe rect y 0..1030, scale 2 gives top 25 and bottom 0.
	/// </summary>
	public void SetViewport(Vector2 pixels, Rect safe, float scale, float dpi)
	{
		Root.style.left = safe.xMin / scale;
		Root.style.right = (pixels.x - safe.xMax) / scale;
		Root.style.top = (pixels.y - safe.yMax) / scale;
		Root.style.bottom = safe.yMin / scale;
		PanelWindowSizing.Place(Root.Q(null, "shop-window"), new Rect(Vector2.zero, safe.size / scale), safe.size / scale);
		LayoutClose(scale, dpi);
		ApplyTouchFloor(scale);
	}

	/// <summary>
	/// Computes a new touch floor only for a positive scale; otherwise the previous floor is kept.
	/// </summary>
	private void ApplyTouchFloor(float scale)
	{
		if (scale > 0f)
		{
			touchUnits = UiScale.TouchFloor(scale);
			ApplyTouchFloor();
		}
	}

	/// <summary>
	/// Applies min sizes when the floor is above 52 units. If it is not, and they were applied
	/// before, it removes them once; if they were never applied it does nothing.
	/// </summary>
	private void ApplyTouchFloor()
	{
		bool flag = touchUnits > 52f;
		if (!(!flag && !touchApplied))
		{
			touchApplied = flag;
			foreach (Button item in Root.Query<Button>().ToList())
			{
				// The close button is excluded; LayoutClose sizes it.
				if (!(item.name == "shop-close"))
				{
					if (flag)
					{
						item.style.minWidth = touchUnits;
						item.style.minHeight = touchUnits;
					}
					else
					{
						item.style.minWidth = StyleKeyword.Null;
						item.style.minHeight = StyleKeyword.Null;
					}
					// VIP tier buttons are also capped at the floor height, so they stay
					// square-ish rows.
					if (item.ClassListContains("shop-vip-choice"))
					{
						if (flag)
						{
							item.style.maxHeight = touchUnits;
						}
						else
						{
							item.style.maxHeight = StyleKeyword.Null;
						}
					}
				}
			}
			// Owned-service rows match the button height so the cards line up.
			foreach (VisualElement item2 in Root.Query(null, "shop-owned").ToList())
			{
				item2.style.minHeight = (flag ? touchUnits : StyleKeyword.Null);
			}
		}
	}

	/// <summary>
	/// Recomputes the close button layout only when scale or dpi changed. The header min height
	/// comes from the helper, with 52 as its third argument.
	/// </summary>
	private void LayoutClose(float scale, float dpi)
	{
		if (!(scale != closeScale) && !(dpi != closeDpi))
		{
			return;
		}
		closeScale = scale;
		closeDpi = dpi;
		Button button = Root.Q<Button>("shop-close");
		Root.Q("shop-header").style.minHeight = InventoryPresentation.LayoutCloseInPanel(button, dpi, 52f);
		button.style.marginLeft = StyleKeyword.Null;
	}

	/// <summary>
	/// Stops the animation and releases the text bindings under the root; the view is not meant to
	/// be used afterwards.
	/// </summary>
	public void Dispose()
	{
		animation.Pause();
		CollectionText.Dispose(Root);
	}

	/// <summary>
	/// Creates an empty element, adds one class per space-separated name and appends it to parent.
	/// </summary>
	private static VisualElement Element(VisualElement parent, string classes)
	{
		VisualElement visualElement = new VisualElement();
		string[] array = classes.Split(' ');
		foreach (string className in array)
		{
			visualElement.AddToClassList(className);
		}
		parent.Add(visualElement);
		return visualElement;
	}

	/// <summary>
	/// Creates a non-interactive label whose text and tooltip are taken from value now and bound
	/// for later language changes. value runs at least twice here, so it should have no side
	/// effects.
	/// </summary>
	private static Label Text(VisualElement parent, Func<string> value, string classes, string name = null)
	{
		Label label = new Label(value())
		{
			name = name,
			pickingMode = PickingMode.Ignore,
			tooltip = value()
		};
		CollectionText.Set(label, value);
		CollectionText.Tooltip(label, value);
		string[] array = classes.Split(' ');
		foreach (string className in array)
		{
			label.AddToClassList(className);
		}
		parent.Add(label);
		return label;
	}

	/// <summary>
	/// Creates a named button with the shared styles and bound text. Empty class names are skipped,
	/// so the default empty string adds no class.
	/// </summary>
	private static Button AddButton(VisualElement parent, Func<string> text, string name, Action action, string classes = "")
	{
		Button button = new Button(action)
		{
			name = name,
			text = text()
		};
		string[] array = classes.Split(' ');
		foreach (string className in array)
		{
			if (className.Length > 0)
			{
				button.AddToClassList(className);
			}
		}
		CollectionText.Set(button, text);
		Shared(button);
		parent.Add(button);
		return button;
	}

	private static void Shared(Button element)
	{
		element.AddToClassList("ll-btn");
		element.AddToClassList("ll-v3-button");
	}

	/// <summary>
	/// Both selection classes are toggled together, so either stylesheet hook follows the same
	/// state.
	/// </summary>
	private static void MarkSelected(VisualElement element, bool selected)
	{
		element.EnableInClassList("selected", selected);
		element.EnableInClassList("ll-tab-selected", selected);
	}

	/// <summary>
	/// Shows an item tile for itemId built from a default inventory item, making the tile and all
	/// its children ignore pointer events.
	/// </summary>
	private static void ItemSlot(VisualElement host, int itemId)
	{
		host.pickingMode = PickingMode.Ignore;
		ItemDatabase itemDatabase = ItemsGameData.Helper?.ItemDatabase;
		Button tile = InventoryGridView.BuildTile(new InventoryItem(itemId, 0, new List<int>(), 0, 1, 0, 0, 0, string.Empty), "shop-item-slot-" + itemId, (int id) => itemDatabase?.FetchItemByID(id), (int _) => false);
		// When the item database lacks the id, the tile's foreground falls back to an atlas sprite
		// looked up by the id's text.
		if (itemDatabase?.FetchItemByID(itemId) == null)
		{
			PixelPetShopArt.Set(ArmoryIconHelper.GetItemIconForeground(tile), list_of_resourcesDB.instance?.getSpriteFromAllAtlas(itemId.ToString()));
		}
		tile.focusable = false;
		tile.Query<VisualElement>().ForEach((VisualElement e) => e.pickingMode = PickingMode.Ignore);
		host.Add(tile);
		// Resizes the tile to the smaller side of the host whenever the layout changes; for
		// example, a 144×160 host gives size 144 at scale 2, relative to 72.
		host.RegisterCallback<GeometryChangedEvent>(delegate
		{
			float num = Mathf.Min(host.contentRect.width, host.contentRect.height);
			if (num > 0f)
			{
				InventoryTilePresentation.Apply(tile, num, num / 72f, true, true, false);
			}
		});
	}

	/// <summary>
	/// The element ignores pointer events; the sprite comes from the shared atlas when the resource
	/// database exists.
	/// </summary>
	private static void Icon(VisualElement element, string id)
	{
		element.pickingMode = PickingMode.Ignore;
		Sprite icon = list_of_resourcesDB.instance?.getSpriteFromAllAtlas(id);
		AtlasIcon.Set(element, icon);
	}

	/// <summary>
	/// Shows the price with group separators, following the current culture (3000 gives "3,000" in
	/// English), next to the same icon as the header balance.
	/// </summary>
	private static void Price(VisualElement parent, int price)
	{
		VisualElement visualElement = Element(parent, "shop-price-row");
		Text(visualElement, () => price.ToString("N0"), "shop-price");
		Icon(Element(visualElement, "shop-small-icon"), "7701");
	}

	/// <summary>
	/// Order must match Tabs, since tab button i shows entry i.
	/// </summary>
	internal static string[] TabNames()
	{
		return new string[5]
		{
			CollectionText.Localize("ui.collections.gems", "Gems"),
			CollectionText.Localize("ui.collections.utilities", "Utilities"),
			CollectionText.Localize("ui.shop.tab.remote", "Services"),
			CollectionText.Localize("ui.collections.vip", "VIP"),
			CollectionText.Localize("ui.collections.server.buffs", "Server buffs")
		};
	}

	internal static string[] ServiceLines()
	{
		return new string[3]
		{
			CollectionText.Localize("ui.collections.change.your.player.name.once", "Change your player name once."),
			CollectionText.Localize("ui.collections.reset.your.allocated.level.points", "Reset your allocated level points."),
			CollectionText.Localize("ui.collections.reset.your.allocated.rebirth.points", "Reset your allocated rebirth points.")
		};
	}

	internal static string[] VipStatNames()
	{
		return new string[3]
		{
			CollectionText.Localize("ui.collections.exp.bonus", "EXP bonus"),
			CollectionText.Localize("ui.collections.inventory.slots", "Inventory slots"),
			CollectionText.Localize("ui.collections.extra.bank.slots", "Extra bank slots")
		};
	}

	internal static string[] VipStepTitles()
	{
		return new string[3]
		{
			CollectionText.Localize("ui.collections.buy.a.vip.token", "Buy a VIP token"),
			CollectionText.Localize("ui.collections.use.it.from.inventory", "Use it from Inventory"),
			CollectionText.Localize("ui.collections.enjoy.30.days", "Enjoy 30 days")
		};
	}

	internal static string[] VipStepCopy()
	{
		return new string[3]
		{
			CollectionText.Localize("ui.collections.pay.through.the.existing.store.checkout.the.token.arrives.in.your.inventory.and.can.be.traded", "Pay through the existing store checkout. The token arrives in your inventory and can be traded."),
			CollectionText.Localize("ui.collections.use.the.token.then.confirm.twice.the.30.days.start.when.you.use.it", "Use the token, then confirm twice. The 30 days start when you use it."),
			CollectionText.Localize("ui.collections.activation.replaces.your.current.vip.plan.and.remaining.time.vip.time.does.not.stack", "If your VIP is active, wait for it to expire first.")
		};
	}

	internal static string[] ComparePageTitles()
	{
		return new string[3]
		{
			CollectionText.Localize("ui.collections.compare.benefits", "Compare benefits"),
			CollectionText.Localize("ui.vip.listing.tradepost", "Trade Post"),
			CollectionText.Localize("ui.vip.listing.mail", "Mail")
		};
	}

	/// <summary>
	/// Returns four label/detail pairs for vipTier, read by the perk grid in VipOffers. Any tier
	/// other than 1 or 2 uses the base list.
	/// </summary>
	private string[] VipPerks()
	{
		switch (vipTier)
		{
		case 2:
			return new string[8]
			{
				CollectionText.Localize("ui.collections.equip.bank.items", "Equip bank items"),
				CollectionText.Localize("ui.collections.through.armory", "Through Armory"),
				CollectionText.Localize("ui.collections.platinum.shine", "Platinum shine"),
				CollectionText.Localize("ui.collections.visual.effect", "Visual effect"),
				CollectionText.Localize("ui.collections.pet.skin.box", "Pet Skin Box"),
				CollectionText.Localize("ui.collections.10.day.login.streak", "10-day login streak"),
				CollectionText.Localize("ui.collections.weapon.skin.box", "Weapon Skin Box"),
				CollectionText.Localize("ui.collections.20.day.login.streak", "20-day login streak")
			};
		case 1:
			return new string[8]
			{
				CollectionText.Localize("ui.collections.pet.skin.box", "Pet Skin Box"),
				CollectionText.Localize("ui.collections.10.day.login.streak", "10-day login streak"),
				CollectionText.Localize("ui.collections.vip.titles.icons", "VIP titles & icons"),
				CollectionText.Localize("ui.collections.chat.and.nameplate", "Chat and nameplate"),
				CollectionText.Localize("ui.collections.daily.bonus.items", "Daily bonus items"),
				CollectionText.Localize("ui.collections.days.1.4", "Days 1–4"),
				CollectionText.Localize("ui.collections.vip.daily.rewards", "VIP daily rewards"),
				CollectionText.Localize("ui.collections.days.5.7", "Days 5–7")
			};
		default:
			return new string[8]
			{
				CollectionText.Localize("ui.collections.vip.titles", "VIP titles"),
				CollectionText.Localize("ui.collections.silver.vip.and.vip", "Silver VIP and VIP"),
				CollectionText.Localize("ui.collections.vip.icons", "VIP icons"),
				CollectionText.Localize("ui.collections.chat.and.nameplate", "Chat and nameplate"),
				CollectionText.Localize("ui.collections.daily.bonus.items", "Daily bonus items"),
				CollectionText.Localize("ui.collections.days.1.4", "Days 1–4"),
				CollectionText.Localize("ui.collections.vip.daily.rewards", "VIP daily rewards"),
				CollectionText.Localize("ui.collections.days.5.7", "Days 5–7")
			};
		}
	}

	/// <summary>
	/// Header for the trade post and mail pages: page title, Free, then the three tier names.
	/// </summary>
	private string[] CompareHeader()
	{
		return new string[5]
		{
			ComparePageTitles()[vipComparePage],
			CollectionText.Localize("ui.vip.listing.free", "Free"),
			TierNames[0],
			TierNames[1],
			TierNames[2]
		};
	}

	/// <summary>
	/// Rows for the selected compare page. The first row is the header, and each row has one cell
	/// per column that VipCompare draws: 4 on page 0, 5 on pages 1 and 2.
	/// </summary>
	private string[][] CompareRows()
	{
		switch (vipComparePage)
		{
		case 1:
			return new string[6][]
			{
				CompareHeader(),
				new string[5]
				{
					CollectionText.Localize("ui.vip.listing.active", "Active listings"),
					"5",
					"10",
					"20",
					"40"
				},
				new string[5]
				{
					CollectionText.Localize("ui.vip.listing.orders", "Open buy orders"),
					"2",
					"4",
					"8",
					"15"
				},
				new string[5]
				{
					CollectionText.Localize("ui.vip.listing.quantity", "Items per buy order"),
					"5",
					"10",
					"20",
					"30"
				},
				new string[5]
				{
					CollectionText.Localize("ui.vip.listing.duration", "Listing duration"),
					"10d",
					"10d",
					"10d",
					"10d"
				},
				new string[5]
				{
					CollectionText.Localize("ui.vip.listing.tax", "Buy-order sale tax"),
					"10%",
					"8%",
					"6%",
					"4%"
				}
			};
		case 2:
			return new string[4][]
			{
				CompareHeader(),
				new string[5]
				{
					CollectionText.Localize("ui.vip.listing.mails", "Mails per day"),
					"2",
					"5",
					"10",
					"20"
				},
				new string[5]
				{
					CollectionText.Localize("ui.vip.listing.items", "Items per mail"),
					"1",
					"2",
					"4",
					"6"
				},
				new string[5]
				{
					CollectionText.Localize("ui.vip.listing.gold.per.mail", "Gold per mail"),
					CollectionText.Localize("ui.vip.listing.none", "None"),
					"50k",
					"250k",
					"1M"
				}
			};
		default:
			return new string[8][]
			{
				new string[4]
				{
					CollectionText.Localize("ui.collections.compare.benefits", "Compare benefits"),
					CollectionText.Localize("ui.collections.silver", "Silver"),
					CollectionText.Localize("ui.collections.gold", "Gold"),
					CollectionText.Localize("ui.collections.platinum", "Platinum")
				},
				new string[4]
				{
					CollectionText.Localize("ui.collections.exp.bonus", "EXP bonus"),
					"+20%",
					"+40%",
					"+55%"
				},
				new string[4]
				{
					CollectionText.Localize("ui.collections.extra.inventory.slots", "Extra inventory slots"),
					"+5",
					"+15",
					"+30"
				},
				new string[4]
				{
					CollectionText.Localize("ui.collections.extra.bank.slots", "Extra bank slots"),
					"—",
					"+10",
					"+40"
				},
				new string[4]
				{
					CollectionText.Localize("ui.collections.10.day.streak.pet.skin.box", "10-day streak: Pet Skin Box"),
					"—",
					CollectionText.Localize("ui.collections.included", "Included"),
					CollectionText.Localize("ui.collections.included", "Included")
				},
				new string[4]
				{
					CollectionText.Localize("ui.collections.20.day.streak.weapon.skin.box", "20-day streak: Weapon Skin Box"),
					"—",
					"—",
					CollectionText.Localize("ui.collections.included", "Included")
				},
				new string[4]
				{
					CollectionText.Localize("ui.collections.equip.bank.items.from.armory", "Equip bank items from Armory"),
					"—",
					"—",
					CollectionText.Localize("ui.collections.included", "Included")
				},
				new string[4]
				{
					CollectionText.Localize("ui.collections.vip.shine.effect", "VIP shine effect"),
					"—",
					"—",
					CollectionText.Localize("ui.collections.included", "Included")
				}
			};
		}
	}
}
