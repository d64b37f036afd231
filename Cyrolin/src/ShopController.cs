using System;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The runtime carrier for Shop V3. It replaces the legacy prefab panel with an isolated
/// <see cref="UIDocument"/> while leaving the authentication, gem, VIP and game menu owners in
/// command of their own flows.
/// </summary>
public sealed class ShopController : MonoBehaviour
{
    private ObjectHelper owner;
    private UIDocument document;
    private PanelSettings ownedSettings;
    private ShopView view;
    private Action<int> requestGemPurchase;
    private bool shown;
    // Whether the Escape layer knows us; balances register/unregister.
    private bool registered;
    // Which popup is ours. The shared popup stays owned by its menus, so an unrelated outcome
    // cannot land on us nor hand ownership to a collector.
    private bool ownsConfirmation;
    private bool confirmed;
    private bool boundPhone;
    private string confirmationTab;
    private int confirmationIndex;
    private readonly IAPmanager.ShopInputs shopInputs = new IAPmanager.ShopInputs();
    private float? carryOfferPreviousOrder;

    private static ShopController keptInstance;
    // What the committed tree already shows; a flip rebuilds even though data is unchanged.
    private int remoteMask;
    // What the cached bindings were resolved against; refetched only when the hero changes.
    private GameObject boundHero;
    private PlayerAccountInfo boundAccount;
    private PlayerGeneral boundGeneral;

    public bool IsShown => shown;
    public ShopView View => view;

    // The kept shell reattached to its kept document: re-showing it rather than rebuilding it.
    public static bool IsBuilt => keptInstance != null && keptInstance.view != null &&
                                  !keptInstance.shown && keptInstance.document != null &&
                                  keptInstance.view.Root != null && keptInstance.view.Root.panel != null;

    // Installs a kept shell once; found again after scene reloads instead of duplicated.
    public static bool Install(ObjectHelper owner)
    {
        // Without a shop layout nothing is installed, and the caller sees false.
        if (owner == null || owner.IAPmanager == null || owner.IAPmanager.ShopLayout == null) { return false; }
        // Any existing controller under the owner, inactive ones included, counts as installed.
        if (owner.GetComponentInChildren<ShopController>(true) != null) { return true; }
        var settings = ObjectHelper.FindSharedPanelSettings();
        if (settings == null) { return false; }
        var host = new GameObject("ShopV3");
        host.transform.SetParent(owner.transform, false);
        var controller = host.AddComponent<ShopController>();
        controller.owner = owner;
        controller.ownedSettings = UiScale.CreateSettings(settings);
        controller.ownedSettings.sortingOrder = 100f;
        var document = host.AddComponent<UIDocument>();
        document.panelSettings = controller.ownedSettings;
        document.visualTreeAsset = owner.IAPmanager.ShopLayout;
        controller.Bind(document, owner, UiScale.Phone);
        return true;
    }

    public void Bind(UIDocument target, ObjectHelper helper, bool phone)
    {
        owner = helper;
        document = target;
        requestGemPurchase = helper.IAPmanager.RequestGemPurchase;
        boundPhone = phone;
        EnsureView();
        // Recorded only after the view has been built against this document.
        keptInstance = this;
    }

    // Reveals the kept tree via its root, not the document component: one GameObject can carry a
    // whole UI layer under several documents, and toggling the component would blank the rest.
    private void SetWindowShown(bool on)
    {
        var root = document != null ? document.rootVisualElement : null;
        if (root != null)
        {
            if (on) { KeptWindow.Show(root); }
            else { KeptWindow.Hide(root); }
        }
        // Visual updates ride the panel's painter, so closed means paused explicitly.
        if (view != null) { view.Paused = !on; }
    }

    // Migrates the committed tree after scene reloads or settings changes.
    private bool EnsureView()
    {
        var root = document != null ? document.rootVisualElement?.Q("shop") : null;
        // Rebuilds only when a "shop" element exists and differs from the tree the current view
        // wraps.
        if (root == null || view?.Root == root) { return false; }
        // The selected tab survives a rebuild and defaults to "gems".
        var tab = view?.Tab ?? "gems";
        // Any open confirmation refers to the old view, so it is dropped before that view is
        // disposed.
        CancelConfirmation();
        view?.Dispose();
        view = null;
        // Cleared so the next SetViewport is not skipped as unchanged for the new view.
        viewportInputs = default;
        view = new ShopView(document.rootVisualElement, boundPhone,
            Purchase, Close, _ => SetViewport(new Vector2(Screen.width, Screen.height), Screen.safeArea,
                boundPhone ? ItemsUiHost.PhoneDensity() : UiScale.Factor));
        // An ignoring root lets clicks on empty areas pass through to panels below.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        SetWindowShown(shown);
        view.Select(tab);
        return true;
    }

    public void Open(string tab)
    {
        var migrated = EnsureView();
        if (view == null) { return; }
        shown = true;
        SetWindowShown(true);
        SetViewport(new Vector2(Screen.width, Screen.height), Screen.safeArea,
            boundPhone ? ItemsUiHost.PhoneDensity() : UiScale.Factor);
        // Forced after a rebuild or a tab switch so the new cells are never left showing stale
        // data.
        RefreshShop(migrated || view.Tab != tab);
        if (view.Tab != tab) { view.Select(tab); }
        // Registers once per open; Close undoes it.
        if (!registered && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.RegisterUIWindow();
            registered = true;
        }
    }

    internal void OpenCarryPlaceOffer(int place, int price, PlayerAccountInfo account,
                                      float teamOrder, Action buy)
    {
        Open("services");
        // Open leaves `shown` false when there is no view, and then no offer is raised.
        if (!shown) { return; }
        // Raise only when not already above the team panel: a team order of 100 puts the shop at
        // 101.
        if (document.panelSettings.sortingOrder <= teamOrder)
        {
            // `??=` keeps the first saved order, so a second offer made while already raised
            // cannot overwrite it with the raised value that Close would then restore.
            carryOfferPreviousOrder ??= document.panelSettings.sortingOrder;
            document.panelSettings.sortingOrder = teamOrder + 1;
        }
        CancelConfirmation();
        // Ownership is whatever Show reports; both callbacks give it back.
        ownsConfirmation = SharedPopupController.Show(owner, () =>
        {
            var balance = account != null ? account.PlayerIAPcurrency : 0;
            var locked = balance < price;
            return new SharedPopupController.Content
            {
                Title = CollectionText.Format("ui.minions.carry.unlock.title", "Unlock carry slot {0}", place),
                Message = CollectionText.Localize("ui.minions.carry.unlock.description",
                    "Carry 1 more Minion and switch between carried Minions outside combat without a bank. Change who you carry at the Soul Warden or a bank."),
                Detail = locked ? CollectionText.Format("ui.minions.slot.unlock.balance",
                    "You have {0} gems", balance) : null,
                Caution = CollectionText.Localize("ui.minions.carry.unlock.warning",
                    "Does not increase active summons. Only 1 Minion can be summoned at a time."),
                Icon = GameMenuCatalog.MinionSprite(),
                Price = price.ToString(CultureInfo.InvariantCulture),
                Currency = "gem",
                ConfirmGem = true,
                ConfirmLocked = locked,
                Confirm = CollectionText.Localize("ui.minions.service.unlock", "Unlock"),
                Cancel = CollectionText.Localize("ui.autogen.Cancel", "Cancel")
            };
        }, () =>
        {
            // Ownership is dropped before buy() runs, so a later CancelConfirmation cannot dismiss
            // a popup that no longer belongs to this offer.
            ownsConfirmation = false;
            buy();
            if (shown) { RefreshShop(true); }
        }, () => ownsConfirmation = false);
    }

    public void Close()
    {
        // Close is safe to repeat, because OnDisable and OnDestroy both call it.
        if (!shown) { return; }
        CancelConfirmation();
        shown = false;
        SetWindowShown(false);
        view.ClearReturn();
        // Puts back the order raised by a carry offer.
        if (carryOfferPreviousOrder.HasValue)
        {
            document.panelSettings.sortingOrder = carryOfferPreviousOrder.Value;
            carryOfferPreviousOrder = null;
        }

        if (registered && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.UnregisterUIWindow();
        }
        // Cleared even when the Escape layer is gone, so the next Open registers afresh.
        registered = false;
    }

    // The single purchase entry for every card and tile. Each branch owns its own gating,
    // so the confirmation press can drain the ledger without ever reaching a remote grant.
    public void Purchase(string tab, int index)
    {
        if (owner?.IAPmanager == null) { return; }
        // The guest lock applies only to the real-money tabs.
        if ((tab == "gems" || tab == "vip") && owner.IAPmanager.GuestCheckoutLocked)
        {
            // Offers only a route back to someone who can act; nothing is salvaged.
            view.GuestLocked();
            return;
        }
        if (tab == "gems") { requestGemPurchase(index); return; }
        if (tab == "vip") { owner.IAPmanager.RequestVipPurchase(index); return; }
        bool remote = tab == "remote";
        // Services have 3 cards and buffs 5; any unknown tab gets 0 and is rejected below.
        int count = tab == "services" ? 3
            : tab == "buffs" ? 5
            : remote ? MinionRules.SERVICE_KEYS.Length : 0;
        // The bounds check comes before Price, which indexes the price arrays directly.
        if (index < 0 || index >= count) { return; }
        var account = Account();
        // A pending purchase blocks any new confirmation.
        if (account == null || account.GemPurchasePending) { return; }
        // Remote availability is checked before price and balance.
        if (remote && !RemoteSold(index)) { return; }
        var price = Price(tab, index);
        if (account.PlayerIAPcurrency < price)
        {
            view.NeedGems(tab);
            return;
        }
        CancelConfirmation();
        confirmationTab = tab;
        confirmationIndex = index;
        confirmed = false;
        ownsConfirmation = true;
        RefreshConfirmationText();
    }

    // Re-resolvable rather than frozen: a remote confirmation must follow a website language
    // switch, and the same sheet serves both purchase kinds.
    private void RefreshConfirmationText()
    {
        if (!ownsConfirmation || owner == null) { return; }
        var tab = confirmationTab; var index = confirmationIndex;
        var price = Price(tab, index);
        // What is bought, separate from what the purchase does. Buffs say 'minutes' on purpose:
        // the duration is added to a shared server queue and nobody's account stores it.
        Func<string> subject = () => tab == "services"
            ? ShopView.ServiceNames[index]
            : CollectionText.Format("ui.shop.buff.subject", "{0} minutes · {1}",
                ShopView.BuffMinutes[index], ShopView.BuffNames[index]);
        Func<string> detail = () => tab == "buffs"
            ? CollectionText.Localize("ui.collections.add.this.duration.to.the.server.exp.buff.queue",
                "Add this duration to the server EXP buff queue.")
            : index == 0 ? CollectionText.Localize("ui.collections.after.purchase.menu.account",
                "After purchase: Menu → System → Nickname.")
            : CollectionText.Localize("ui.collections.the.potion.arrives.in.inventory.use.it.to.reset.points",
                "The potion arrives in Inventory. Use it to reset points.");
        // The product's own artwork: a line item, not a receipt.
        Sprite icon = tab == "remote" ? MinionWindowView.ServiceSprite(owner.list_of_resourcesDB, (MinionRules.Service)index) : null;

        // Both wordings are resolved on every build, so they follow a language switch.
        if (!SharedPopupController.Show(owner, () => tab == "remote"
            ? new SharedPopupController.Content
            {
                Title = CollectionText.Localize("ui.confirm", "Confirm"),
                Message = SharedPopupController.CurrencyWords(string.Format(
                    CollectionText.Localize("ui.minions.service.confirm",
                        "Buy {0} for {1} gems? It stays on your account for good."),
                    MinionWindowView.ServiceName((MinionRules.Service)index), price)),
                Price = price.ToString("N0", CultureInfo.InvariantCulture),
                Currency = "gem",
                Icon = icon,
                ConfirmGem = true,
                Confirm = CollectionText.Localize("ui.confirm", "Confirm"),
                Cancel = CollectionText.Localize("ui.autogen.Cancel", "Cancel")
            }
            : new SharedPopupController.Content
            {
                Title = tab == "buffs"
                    ? CollectionText.Localize("ui.collections.confirm.server.buff", "Confirm server buff")
                    : CollectionText.Localize("ui.collections.confirm.purchase", "Confirm purchase"),
                Subject = subject(),
                Detail = detail(),
                Price = price.ToString("N0"),
                Currency = "gem",
                PriceLabel = CollectionText.Localize("ui.collections.price", "Price"),
                Confirm = CollectionText.Localize("ui.collections.confirm", "Confirm"),
                Cancel = CollectionText.Localize("ui.collections.cancel", "Cancel")
            }, ConfirmPurchase, CancelConfirmation)) { ownsConfirmation = false; }
    }

    public void ConfirmPurchase()
    {
        // `confirmed` stops a second press from sending a second request; only Purchase resets it.
        if (!ownsConfirmation || confirmed) { return; }
        var account = Account();
        if (account == null || account.GemPurchasePending)
        {
            CancelConfirmation();
            return;
        }

        // Balance and pending state are re-read because they can change while the popup waits for
        // a tap.
        if (account.PlayerIAPcurrency < Price(confirmationTab, confirmationIndex))
        {
            var tab = confirmationTab;
            CancelConfirmation();
            view.NeedGems(tab);
            return;
        }
        // The confirmation waited for a tap; the catalogue may have moved under it.
        if (confirmationTab == "remote" && !RemoteSold(confirmationIndex))
        {
            CancelConfirmation();
            return;
        }

        confirmed = true;
        // Services map 0 → "nickname", 1 → "lpreset", anything else → "rpreset"; a BuffMinutes
        // entry of 30 gives "exp_buff_30min".
        var key = confirmationTab == "remote"
            ? MinionRules.ServiceProduct((MinionRules.Service)confirmationIndex)
            : confirmationTab == "services" ? confirmationIndex == 0 ? "nickname"
                : confirmationIndex == 1 ? "lpreset" : "rpreset"
            : "exp_buff_" + ShopView.BuffMinutes[confirmationIndex] + "min";
        account.RequestGemPurchase(key);
        // A forced refresh right after the request lets the pending marker show before any other
        // input changes.
        RefreshShop(true);
        CancelConfirmation();
    }

    // Both IAP owners publish their server results here; the account handles the outcome.
    public static void ReceiveGemPurchaseResult(PlayerAccountInfo account, string message)
    {
        account?.ReceiveGemPurchaseResult(message);
    }

    // The only place ledger state becomes view state.
    private ShopSnapshot ReadShop()
    {
        return ApplyAccountPending(owner.IAPmanager.ReadShop());
    }

    // The remote shop's input set. Each flag is a website switch mirrored into the authenticated
    // snapshot, because the client owns no timer for it.
    private int RemoteMask()
    {
        var general = General();
        if (general == null || !general.FeatureOn("minion_services_v1"))
        {
            return 0;
        }
        // Owned flags use bits from 0 upward and the gate is bit 8, so SERVICE_OWNED_FLAGS must
        // stay below 8 entries. With the gate on and services 0 and 2 owned, the mask is 256 | 1 |
        // 4 = 261.
        int mask = ShopSnapshot.REMOTE_ON;
        for (int index = 0; index < MinionRules.SERVICE_OWNED_FLAGS.Length; index++)
        {
            if (general.FeatureOn(MinionRules.SERVICE_OWNED_FLAGS[index])) { mask |= 1 << index; }
        }
        if (MinionWindowController.IsMarketServer(general)) { mask |= ShopSnapshot.REMOTE_MARKET; }
        return mask;
    }

    // For sale only while the gate is on and the service is not already owned; the third
    // service is not sold on a market server.
    private bool RemoteSold(int index)
    {
        int mask = RemoteMask();
        // Sold means the gate is on, the owned bit is clear, and for index 2 the market bit is
        // clear too.
        return (mask & ShopSnapshot.REMOTE_ON) != 0
            && (mask & (1 << index)) == 0
            && (index != 2 || (mask & ShopSnapshot.REMOTE_MARKET) == 0);
    }

    // Turns the account's pending purchase marker into visible waiting state instead of
    // silently dead taps.
    private ShopSnapshot ApplyAccountPending(ShopSnapshot snapshot)
    {
        snapshot.RemoteMask = RemoteMask();
        var account = Account();
        if (account != null && account.GemPurchasePending)
        {
            snapshot.Pending = true;
            // While a purchase is pending, a store failure is hidden, and its error flag with it,
            // in favour of the waiting state.
            if (snapshot.StoreFailure)
            {
                snapshot.Error = false;
                snapshot.StoreFailure = false;
            }
            // Kept as a function so the timed-out notice can replace the waiting text without
            // building a new snapshot.
            snapshot.ResolveStatus = () => account.GemPurchaseTimedOut
                ? account.GemPurchaseBlockedNotice()
                : CollectionText.Localize("ui.difficulty.status.waiting", "Waiting for server...");
            snapshot.Status = snapshot.ResolveStatus();
        }
        return snapshot;
    }

    private void RefreshShop(bool force = false)
    {
        var account = Account();
        // The remote flags are cell-level, and switching a server off changes no account field.
        var mask = RemoteMask();
        // `!=` binds tighter than `|`, so this ORs Capture's result with the mask test, and the
        // non-short-circuit `|` always runs Capture so its stored inputs stay current.
        bool changed = shopInputs.Capture(owner.IAPmanager, account) | mask != remoteMask;
        remoteMask = mask;
        // SubmissionDelayExpired forces a repaint even when no input changed.
        if (force || changed || view.SubmissionDelayExpired) { view.Refresh(ReadShop()); }
    }

    public void CancelConfirmation()
    {
        // The shared popup belongs to other menus unless this window opened it, so only an owned
        // popup is dismissed.
        if (!ownsConfirmation || owner == null) { return; }
        ownsConfirmation = false;
        owner.GetComponent<SharedPopupController>()?.Dismiss();
    }

    private static int Price(string tab, int index)
        => tab == "remote" ? 949
            : tab == "services" ? ShopView.ServicePrices[index]
            : ShopView.BuffPrices[index];

    private PlayerAccountInfo Account()
    {
        BindHero();
        return boundAccount;
    }

    private PlayerGeneral General()
    {
        BindHero();
        return boundGeneral;
    }

    // Two scene walks a frame for nothing unless the hero actually changed.
    private void BindHero()
    {
        var hero = owner != null ? owner.LocalPlayerObject : null;
        if (hero == null)
        {
            boundHero = null;
            boundAccount = null;
            boundGeneral = null;
            return;
        }
        // Rebinds while either component is still missing on the same hero, not only when the hero
        // changes.
        if (ReferenceEquals(hero, boundHero) && boundAccount != null && boundGeneral != null) { return; }
        boundHero = hero;
        hero.TryGetComponent(out boundAccount);
        hero.TryGetComponent(out boundGeneral);
    }

    private (Vector2 Pixels, Rect Safe, float Density, bool Phone) viewportInputs;

    public void SetViewport(Vector2 pixels, Rect safe, float density)
    {
        if (view == null) { return; }
        var inputs = (pixels, safe, UiScale.Factor, UiScale.Phone);
        // Unchanged pixels, safe area, factor and phone flag skip panel reconfiguration.
        if (viewportInputs == inputs) { return; }
        viewportInputs = inputs;
        float scale = UiScale.ConfigureViewport(document.panelSettings, pixels, safe);
        view.SetViewport(pixels, safe, scale, UiScale.Phone ? Screen.dpi : 0f);
    }

    private void LateUpdate()
    {
        if (!shown) { return; }
        var migrated = EnsureView();
        SetViewport(new Vector2(Screen.width, Screen.height), Screen.safeArea,
            UiScale.Phone ? ItemsUiHost.PhoneDensity() : UiScale.Factor);
        RefreshShop(migrated);
        // The shell's own shared popup may already be up (an error from this same window):
        // it takes the layer, ours waits beneath it.
        bool popup = owner.TryGetComponent<SharedPopupController>(out var mine) && mine.IsShown;
        if (Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            // Escape first dismisses this window's confirmation; otherwise the window closes only
            // when no other shared popup is showing.
            if (ownsConfirmation) { CancelConfirmation(); return; }
            if (!popup) { Close(); }
        }
    }

    private void OnDisable()
    {
        Close();
    }

    private void OnDestroy()
    {
        if (keptInstance == this) { keptInstance = null; }
        Close();
        view?.Dispose();
        // These settings were created in Install for this controller alone, so they are destroyed
        // with it.
        if (ownedSettings != null) { Destroy(ownedSettings); }
    }
}

public sealed class ShopSnapshot
{
    // Bits of RemoteMask, mirroring the server's enabled list and gate.
    public const int REMOTE_ON = 1 << 8;
    public const int REMOTE_MARKET = 1 << 9;
    // Which remote services this account already owns, plus the gate and market bits.
    public int RemoteMask;
    public GemShopSnapshot Gems = new GemShopSnapshot();
    public string SupportReasonCode = "";
    public string SupportRefusalText = "";
    public string Balance = "—";
    public string Status = "";
    public string[] VipPrices = { GemShopSnapshot.Text("priceUnavailable", "Price unavailable."), GemShopSnapshot.Text("priceUnavailable", "Price unavailable."), GemShopSnapshot.Text("priceUnavailable", "Price unavailable.") };
    /// <summary>
    /// Three entries, one for each VipPrices slot.
    /// </summary>
    public bool[] VipAvailable = new bool[3];
    public bool HasAccount;
    public bool Pending;
    public bool Error;
    public bool StoreFailure;
    public bool HasStorePrices;
    public bool WebOpened;
    public bool ShowContactSupport;
    // The opening window had no bound sign-in.
    public bool Guest;
    // Status text sources, resolved when shown.
    public Func<string> ResolveStatus;
    public Func<string> ResolveStoreConnectionFailure;
    // Changes only when a definitive server result is consumed.
    public int ResultSerial;
}
