/*
 * Runs one NPC vendor and bank window on UI Toolkit for an ObjectHelper. Static entry points find
 * or build the controller under that helper, set its mode flags and tell the NpcVendorView what to
 * show. The view reports clicks back through Route as action strings and through Purchase as a
 * selected entry, and Route sends them to bank moves, expansion prompts, the mass-sell
 * confirmation or inventory menu actions. Stock and buyback replies that arrive later are accepted
 * only while the matching request flag is still set. While shown, LateUpdate watches Escape, the
 * viewport, gold, bank state and a ten-second request timeout, and Open and Close pair each
 * EventSystemManager registration with one unregistration.
 */
using System;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

public sealed class NpcVendorController : MonoBehaviour
{
    /// <summary>
    /// Notice key and English fallback that ShowSale uses when SaleRefusal returns this key.
    /// </summary>
    public const string SaleNeedsQualityKey = "ui.vendor.sale.no_quality";
    public const string SaleNeedsQualityText = "Set a sell quality in Settings first.";

    ObjectHelper owner;
    // Reads the screen size and safe area.
    Func<(int width, int height, Rect area)> readViewport = () =>
        (Screen.width, Screen.height, Screen.safeArea);
    UIDocument document;
    /// <summary>
    /// A per-controller PanelSettings made by UiScale.CreateSettings and destroyed in OnDestroy.
    /// </summary>
    PanelSettings settings;
    NpcVendorView view;
    /// <summary>
    /// Gates Route, Purchase and LateUpdate, and ensures each window registration with
    /// EventSystemManager is undone exactly once.
    /// </summary>
    bool shown;
    /// <summary>
    /// menu with bank tells the bank menu from the vendor menu; waiting marks a buy or buyback
    /// request in flight; confirmation is true while the mass-sell popup is open.
    /// </summary>
    bool menu, bank, waiting, confirmation;
    /// <summary>
    /// Local copy of the buyback list; Purchase accepts a buyback entry only if it is still in this
    /// list.
    /// </summary>
    List<InventoryItem> buybacks = new List<InventoryItem>();
    /// <summary>
    /// Set by Route when a request goes out and cleared by every Open entry point and by Close, so
    /// a reply to an abandoned request is dropped.
    /// </summary>
    bool buybackRequested;
    bool stockRequested;
    /// <summary>
    /// Identity token for the current bank-expansion popup; FinishBankExpansion compares
    /// references, so a callback from an older prompt cannot act.
    /// </summary>
    object bankExpansionPrompt;
    /// <summary>
    /// Unscaled time of the last buy or buyback request, used for the ten-second timeout in
    /// LateUpdate.
    /// </summary>
    float requestedAt;
    /// <summary>
    /// Last subscription values passed to the view; RefreshSubscription redraws only when one of
    /// them changes.
    /// </summary>
    GameObject lastSubscriptionPlayer;
    string lastSubscriptionPlan;
    string lastSubscriptionBillingTime;
    /// <summary>
    /// Last applied viewport; EnsureView zeroes these so the next LateUpdate reflows.
    /// </summary>
    int lastWidth, lastHeight;
    float lastScale;
    Rect lastSafeArea;
    bool bankTailoringOn;
    bool bankMinionsOn;
    /// <summary>
    /// Bank snapshot taken by RefreshBank; -1 means nothing has been captured yet.
    /// </summary>
    int bankCount = -1, bankSize = -1, bankBaseSize = -1;
    /// <summary>
    /// List reference compared in LateUpdate, so a replaced list is redrawn even when its count is
    /// unchanged.
    /// </summary>
    List<InventoryItem> bankSource;
    InventoryItem bankActionItem;

    /// <summary>Exposed so the menu controller's Escape handling can stand down
    /// while this window owns a sale confirmation.</summary>
    public bool OwnsConfirmation { get { return confirmation; } }

    /// <summary>
    /// Both properties return null while there is no local player object.
    /// </summary>
    PlayerBuyingFromNPC Buyer => owner.LocalPlayerObject != null
        ? owner.LocalPlayerObject.GetComponent<PlayerBuyingFromNPC>() : null;
    PlayerInventory Inventory => owner.LocalPlayerObject != null
        ? owner.LocalPlayerObject.GetComponent<PlayerInventory>() : null;
    public bool IsShown { get { return shown; } }

    /// <summary>
    /// True only when a controller exists, is shown, is in menu mode and its bank flag matches the
    /// request.
    /// </summary>
    public static bool MenuShown(ObjectHelper helper, bool bankMenu)
    {
        NpcVendorController found = Find(helper);
        return found != null && found.shown && found.menu && found.bank == bankMenu;
    }

    static NpcVendorController Find(ObjectHelper helper)
    {
        // Closed vendors remain disabled, so the search includes inactive controllers.
        return helper == null ? null : helper.GetComponentInChildren<NpcVendorController>(true);
    }

    /// <summary>
    /// Reuses an existing controller when its view can be rebound, and returns null if it cannot;
    /// otherwise it builds a new host, returning null when the databases, shared panel settings or
    /// the NpcVendorPanel asset are missing.
    /// </summary>
    static NpcVendorController Ensure(ObjectHelper helper)
    {
        NpcVendorController controller = Find(helper);
        if (controller != null)
        {
            return controller.EnsureView() ? controller : null;
        }
        if (helper == null || helper.ItemDatabase == null || helper.list_of_resourcesDB == null) return null;
        PanelSettings source = ObjectHelper.FindSharedPanelSettings();
        VisualTreeAsset asset = Resources.Load<VisualTreeAsset>("NpcVendorPanel");
        if (source == null || asset == null) return null;

        var host = new GameObject("NpcVendorV3");
        host.transform.SetParent(helper.transform, false);
        controller = host.AddComponent<NpcVendorController>();
        controller.owner = helper;
        controller.settings = UiScale.CreateSettings(source);
        // A higher sorting order draws this panel above panels with lower orders.
        controller.settings.sortingOrder = 100f;
        ConfigurePanel(controller.settings, Screen.width, Screen.height);
        controller.document = host.AddComponent<UIDocument>();
        controller.document.panelSettings = controller.settings;
        controller.document.visualTreeAsset = asset;
        // The root itself takes no pointer events; only the elements inside it can be hit.
        controller.document.rootVisualElement.pickingMode = PickingMode.Ignore;
        controller.view = new NpcVendorView(
            controller.document.rootVisualElement, helper,
            controller.Route, controller.Purchase);
        // The new window stays hidden until Open.
        controller.view.Root.style.display = DisplayStyle.None;
        // OnDestroy removes this subscription.
        FeatureStateReader.Changed += controller.RefreshBankFeatures;
        return controller;
    }

    /// <summary>
    /// Rebinds the view when the document's tree has been rebuilt and its npcVendor element differs
    /// from the cached one. The old view is disposed, the shown and confirmation state is reapplied
    /// to the new view, and the viewport cache is zeroed so the layout is redone. Returns false if
    /// no npcVendor element exists.
    /// </summary>
    bool EnsureView()
    {
        VisualElement root = document != null ? document.rootVisualElement : null;
        VisualElement found = root?.Q("npcVendor");
        if (found == null)
        {
            return false;
        }
        if (view != null && view.Root == found)
        {
            return true;
        }
        view?.Dispose();
        view = new NpcVendorView(root, owner, Route, Purchase);
        view.Root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        view.SetSaleConfirmationOpen(confirmation);
        lastWidth = lastHeight = 0;
        lastScale = 0;
        lastSafeArea = default;
        return true;
    }

    public static void ConfigurePanel(PanelSettings target, int width, int height,
        CanvasScaler source = null)
    {
        UiScale.ConfigureMenu(target, width);
    }

    /// <summary>
    /// Clears any pending request first, so a late stock or buyback reply cannot replace the menu.
    /// </summary>
    public static void OpenMenu(ObjectHelper helper, bool bank)
    {
        NpcVendorController controller = Ensure(helper);
        if (controller == null) return;
        controller.stockRequested = false;
        controller.buybackRequested = false;
        controller.waiting = false;
        controller.view.SetWaiting(false);
        controller.menu = true;
        controller.bank = bank;
        controller.view.ShowMenu(bank);
        controller.Open();
    }

    public static void OpenStock(ObjectHelper helper, int[] ids)
    {
        NpcVendorController controller = Ensure(helper);
        if (controller == null) return;
        controller.stockRequested = false; controller.buybackRequested = false;
        controller.menu = false; controller.bank = false;
        controller.waiting = false; controller.view.SetWaiting(false);
        controller.view.ShowStock(ids);
        controller.Open();
    }

    /// <summary>
    /// Replies are dropped unless the window is shown and a buy request is pending; OpenStock then
    /// clears the flag.
    /// </summary>
    public static void ReceiveStock(ObjectHelper helper, int[] ids)
    {
        NpcVendorController controller = Find(helper);
        if (controller == null || !controller.shown || !controller.stockRequested) return;
        OpenStock(helper, ids);
    }

    /// <summary>
    /// With refresh, the reply is taken whenever the buyback list is on screen outside menu mode,
    /// with no pending request needed; otherwise it needs buybackRequested. Accepted items go into
    /// the inventory's buyback bag, not into the buybacks list here.
    /// </summary>
    public static void ReceiveBuyback(ObjectHelper helper, List<InventoryItem> items, bool refresh = false)
    {
        NpcVendorController controller = Find(helper);
        bool vendor = controller != null && controller.shown;
        bool requested = vendor && (refresh
            ? !controller.menu && controller.view.IsBuyback : controller.buybackRequested);
        if (!requested) return;
        controller.buybackRequested = false;
        helper.Inventory.populateEnchantTransferBag(
            items, global::Inventory.itemLocation.buyback, items.Count);
    }

    public static void OpenBuyback(ObjectHelper helper, List<InventoryItem> items)
    {
        NpcVendorController controller = Ensure(helper);
        if (controller == null) return;
        controller.stockRequested = false; controller.buybackRequested = false;
        controller.menu = false; controller.bank = false;
        controller.waiting = false; controller.view.SetWaiting(false);
        // Copies the list, so removals in Purchase leave the caller's list untouched.
        controller.buybacks = new List<InventoryItem>(items);
        controller.view.ShowBuyback(controller.buybacks);
        controller.Open();
    }

    public static void OpenBank(ObjectHelper helper)
    {
        NpcVendorController controller = Ensure(helper);
        if (controller == null) return;
        controller.stockRequested = false; controller.buybackRequested = false;
        controller.menu = false; controller.bank = true; controller.waiting = false;
        controller.bankActionItem = null;
        controller.view.SetWaiting(false);
        controller.RefreshBank();
        controller.Open();
    }

    bool TailoringOn
    {
        get
        {
            return owner?.PlayerGeneral?.FeatureOn("tailoring_v1") == true;
        }
    }

    bool MinionsOn
    {
        get
        {
            return NpcVendorView.ShouldShowBankMinions(owner);
        }
    }

    /// <summary>
    /// Snapshots the bank list reference, count, sizes and feature flags that LateUpdate and
    /// RefreshBankFeatures compare before redrawing. Does nothing without a local PlayerInventory.
    /// </summary>
    void RefreshBank()
    {
        PlayerInventory inventory = Inventory;
        if (inventory == null) return;
        bankSource = owner.Inventory.BankList;
        bankCount = bankSource.Count;
        bankSize = inventory.bankSize;
        bankBaseSize = inventory.goldBankSize;
        bankTailoringOn = TailoringOn; bankMinionsOn = MinionsOn;
        view.ShowBank(bankSource, bankSize, bankBaseSize);
    }

    /// <summary>
    /// Handler for FeatureStateReader.Changed; it redraws only when the bank grid is showing and a
    /// feature flag differs from the last snapshot.
    /// </summary>
    void RefreshBankFeatures()
    {
        if (shown && view.IsBankGrid && (bankTailoringOn != TailoringOn || bankMinionsOn != MinionsOn))
            RefreshBank();
    }

    public static void Leave(ObjectHelper helper)
    {
        Find(helper)?.Close();
    }

    /// <summary>
    /// Called again while already shown when the mode switches, so registration happens only on the
    /// first open. Each call reapplies the viewport, gold and subscription and clears the notice
    /// before the window is displayed.
    /// </summary>
    void Open()
    {
        if (!shown && EventSystemManager.Instance != null) EventSystemManager.Instance.RegisterUIWindow();
        ApplyViewport(); RefreshGold(); view.ShowNotice(""); RefreshSubscription(true); shown = true;
        view.Root.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// The expansion prompt and bank marker are cleared even when the window is already hidden; the
    /// rest runs only for a shown window.
    /// </summary>
    void Close()
    {
        if (bankExpansionPrompt != null)
        {
            bankExpansionPrompt = null;
            owner.GetComponent<SharedPopupController>()?.Dismiss();
        }
        view?.ClearBankShown();
        if (!shown) return;
        // The window owns its sale confirmation, so dismiss it here.
        // Dismissal never sells.
        if (confirmation)
        {
            // FinishSale runs before the popup is dismissed, so a confirm callback that still
            // fires sees confirmation false and does not sell.
            FinishSale();
            owner.GetComponent<SharedPopupController>()?.Dismiss();
        }
        shown = false; waiting = false; stockRequested = false; buybackRequested = false;
        bankActionItem = null;
        // Input is suspended before the root is hidden.
        view.SuspendInput(); view.Root.style.display = DisplayStyle.None;
        if (EventSystemManager.Instance != null) EventSystemManager.Instance.UnregisterUIWindow();
    }

    /// <summary>
    /// "close" is always honoured; every other action is ignored while the sale confirmation is
    /// open. Check order matters: bank-grid actions are matched before the generic verb filter.
    /// </summary>
    void Route(string action)
    {
        if (!shown) return;
        if (action == "close") { Close(); return; }
        if (confirmation) return;
        // In the bank grid, "menu" closes this window and hands over to the inventory's bank
        // dialog instead of showing the vendor menu.
        if (action == "menu" && view.IsBankGrid)
        {
            Close();
            owner.Inventory.OpenBankDialog(null);
            return;
        }
        if (action == "menu")
        {
            menu = true; waiting = false; stockRequested = false; buybackRequested = false;
            view.SetWaiting(false);
            view.ShowMenu(bank);
            return;
        }
        // Looks up the selected entry in the current bank list by unique ID; if it has gone, the
        // grid is redrawn instead.
        if (view.IsBankGrid && (action == "withdraw-item" || action == "bank-link"))
        {
            NpcVendorView.Entry selected = view.Selected;
            if (selected == null) return;
            InventoryItem item = owner.Inventory.BankList.Find(
                i => i != null && i.itemUniqueID == selected.Instance.itemUniqueID);
            if (item == null) { RefreshBank(); return; }
            string id = action == "withdraw-item" ? "withdraw" : "link";
            List<ItemAction> actions = owner.Inventory.ReadItemActions(
                global::Inventory.itemLocation.bankWithdraw, item, selected.Item, null);
            // The command runs only if the inventory offers it for this item and it is enabled.
            ItemAction command = actions.Find(entry => entry.Id == id);
            if (command != null && command.IsEnabled()) command.Invoke();
            return;
        }
        if (view.IsBankGrid && (action == "bank-deposit" || action == "bank-withdraw"))
        {
            InventoryItem moved;
            if (!view.TakePendingBankMove(out moved)) return;
            Inventory vendorInventory = owner.Inventory;
            if (vendorInventory == null || vendorInventory.PlayerInventory == null) return;
            // Capacity is checked before the move is sent.
            if (action == "bank-deposit" && vendorInventory.BankList.Count >= bankSize)
            { view.ShowLocalizedNotice("ui.bank.full.server", "The bank is full.", true); return; }
            if (action == "bank-withdraw" && vendorInventory.InventoryList.Count >= vendorInventory.PlayerInventory.invSize)
            { view.ShowLocalizedNotice("ui.inventory.full", "Inventory Full", true); return; }
            // Direction code 1 is a deposit and 2 is a withdrawal.
            vendorInventory.PlayerInventory.TrySendBankMove(
                action == "bank-deposit" ? 1 : 2, moved);
            return;
        }
        if (view.IsBankGrid && (action == "expand-bank-gold" || action == "expand-bank-gems"))
        {
            ConfirmExpandBank(action == "expand-bank-gems");
            return;
        }
        if (action != "buy" && action != "buyback" && action != "withdraw" && action != "deposit"
            && action != "sell" && action != "sell-unlocked") return;
        // Bank menus only take withdraw and deposit; vendor menus take the rest.
        bool vendorVerb = bank ? action == "withdraw" || action == "deposit"
            : action != "withdraw" && action != "deposit";
        if (!vendorVerb) return;
        if (action == "buy" || action == "buyback")
        {
            // Repeated buy or buyback clicks are ignored while a request is waiting.
            if (waiting) return;
            waiting = true; stockRequested = action == "buy";
            buybackRequested = action == "buyback"; requestedAt = Time.unscaledTime;
            view.SetWaiting(true);
            view.ShowLocalizedNotice("ui.vendor.loading", "Loading items…", true);
        }
        else if (action != "sell-unlocked") Close();
        if (action == "sell-unlocked") { ShowSale(); return; }
        owner.Inventory.RunNpcMenuAction(action);
    }

    /// <summary>
    /// The gold path is refused while tailoring is on, and the gems path stops at 300 slots. One
    /// slot costs 100 gems or 7,500 gold.
    /// </summary>
    void ConfirmExpandBank(bool gems)
    {
        if (owner.LocalPlayerObject == null || (!gems && TailoringOn)) return;
        PlayerAccountInfo account = owner.LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        PlayerInventory inventory = Inventory;
        if (gems && inventory == null) return;
        if (gems && inventory.bankSize >= 300) { view.ShowLocalizedNotice("ui.vendor.bank.expand.max", "The bank is at its largest size (300 slots).", false); return; }
        int price = gems ? 100 : 7500;
        var prompt = new object();
        bankExpansionPrompt = prompt;
        if (!SharedPopupController.Show(owner, () => new SharedPopupController.Content
            {
                // English defaults stand in where the keys are missing.
                ConfirmFirst = true,
                TitleKey = "ui.vendor.bank.expand.title",
                MessageKey = "ui.vendor.bank.expand.message",
                Title = "Expand bank",
                Message = "You are about to buy one extra bank slot.",
                Price = price.ToString("N0"),
                Currency = gems ? "gem" : "gold",
                Confirm = CollectionText.Localize("ui.confirm", "Confirm"),
                Cancel = CollectionText.Localize("ui.autogen.Cancel", "Cancel")
            }, () =>
            {
                // Ignored when the prompt was cancelled or replaced.
                if (!FinishBankExpansion(prompt)) return;
                // The confirmation is asynchronous. Revalidate the object
                // that will spend.
                if (owner == null || owner.LocalPlayerObject == null || (!gems && TailoringOn))
                    return;
                // Inventory is read again because the bank may have reached 300 slots while the
                // popup was open.
                if (gems
                    && ((inventory = Inventory) == null || inventory.bankSize >= 300))
                    return;
                if (gems ? account == null : inventory == null) return;
                // Example: with 7,000 gold against 7,500, a not-enough-gold warning is shown and
                // the window stays open; a gem shortfall closes the window and opens the gem shop.
                bool enough = gems ? account.PlayerIAPcurrency >= price : inventory.Gold >= price;
                if (enough)
                {
                    // Gold goes through the inventory; gems through PlayerAccountInfo.
                    if (gems)
                    {
                        // If the gem request is refused, the blocked notice replaces the expanding
                        // notice.
                        if (!account.RequestGemPurchase("bank_slot"))
                        {
                            owner.NotificationHandler.UpdateLocalizedInfo(
                                () => account.GemPurchaseBlockedNotice());
                            return;
                        }
                    }
                    else
                        inventory.CmdExpand_gold(false);
                    owner.NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.expanding-bank"));
                }
                else
                {
                    if (gems)
                    {
                        Close();
                        owner.OpenGemShop();
                    }
                    owner.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize(gems ? "ui.iap.not.enoughgems" : "ui.not-enough.gold"));
                }
            }, () => FinishBankExpansion(prompt)))
        {
            // Show returned false, so no callback will clear the token.
            FinishBankExpansion(prompt);
        }
    }

    /// <summary>
    /// Returns true only for the current prompt and clears it, so confirm, cancel and a failed show
    /// each release a given token at most once.
    /// </summary>
    bool FinishBankExpansion(object prompt)
    {
        if (!ReferenceEquals(bankExpansionPrompt, prompt)) return false;
        bankExpansionPrompt = null;
        return true;
    }

    void ShowSale()
    {
        if (owner.Inventory == null) return;
        var items = owner.Inventory.GetMassSellItems();
        // Without UserConfigs the quality is 0, which SaleRefusal refuses.
        int quality = owner.UserConfigs != null ? owner.UserConfigs.quality_sell_under : 0;
        // A quality of zero would let every unlocked item clear the sell
        // floor, so it is refused here before the popup opens.
        string refusal = SaleRefusal(quality, items.Count);
        if (refusal != null)
        {
            view.ShowLocalizedNotice(refusal, refusal == NpcVendorController.SaleNeedsQualityKey
                ? NpcVendorController.SaleNeedsQualityText : "No items to sell", true);
            return;
        }
        Func<string> confirmationText = owner.Inventory.MassSellConfirmation(items);
        // Set before the popup opens, so Route and LateUpdate stop acting and Close knows to
        // dismiss it.
        confirmation = true;
        if (!SharedPopupController.Show(owner, () => new SharedPopupController.Content
        {
            Title = CollectionText.Localize("ui.sell.unlocked", "Sell unlocked items"),
            Message = confirmationText(),
            Confirm = CollectionText.Localize("ui.confirm", "Confirm"),
            Cancel = CollectionText.Localize("ui.autogen.Cancel", "Cancel")
        }, () =>
        {
            // Close may already have cleared the flag, and then the confirm does nothing.
            if (!confirmation) return;
            FinishSale();
            // The flag is cleared before selling, so the Close that follows does not dismiss the
            // popup a second time.
            owner.Inventory.MassSell(items);
            Close();
        }, FinishSale))
        {
            FinishSale();
            return;
        }
        view.SetSaleConfirmationOpen(true);
    }

    void FinishSale()
    {
        confirmation = false;
        view.SetSaleConfirmationOpen(false);
    }

    /// <summary>
    /// Example: (3, 0) gives "server.mass.sell.none", (3, 5) gives null and the sale proceeds, and
    /// (0, 5) or (-1, 5) give SaleNeedsQualityKey.
    /// </summary>
    public static string SaleRefusal(int sellUnder, int sellable)
    {
        if (sellUnder > 0) return sellable == 0 ? "server.mass.sell.none" : null;
        // A quality of zero or less is no selection at all. The mass-sell
        // treats that value as a floor that every item clears.
        return NpcVendorController.SaleNeedsQualityKey;
    }

    void Purchase(NpcVendorView.Entry selected)
    {
        PlayerBuyingFromNPC purchaseOwner = Buyer;
        if (!shown || purchaseOwner == null || selected == null) return;
        if (view.IsBuyback && !buybacks.Contains(selected.Instance)) return;
        // BuyCD is sampled before and after checkFundsAndBuy; the local list changes only when it
        // was set before the call and clear after it.
        bool coolingDown = purchaseOwner.BuyCD;
        purchaseOwner.checkFundsAndBuy(selected.Instance, view.Price(selected, view.IsBuyback),
            view.IsBuyback, null);
        // A bought-back item leaves the local list once the cooldown has
        // cleared after the purchase.
        if (view.IsBuyback && coolingDown && !purchaseOwner.BuyCD)
        {
            // Removes every entry with that unique ID, then redraws the list.
            buybacks.RemoveAll(i => i.itemUniqueID == selected.Instance.itemUniqueID);
            view.ShowBuyback(buybacks);
        }
    }

    void RefreshGold()
    {
        PlayerInventory inventory = Inventory;
        if (inventory != null) view.SetGold(inventory.Gold);
    }

    /// <summary>
    /// Compares the player object and both strings by value; unless forced, the view is refreshed
    /// only when one of them changed.
    /// </summary>
    void RefreshSubscription(bool force = false)
    {
        GameObject value = owner.LocalPlayerObject;
        PlayerStats stats = value != null ? value.GetComponent<PlayerStats>() : null;
        string plan = stats != null ? stats.vip_sub_plan_name : null;
        string billingTime = stats != null ? stats.vip_next_billing_time : null;
        if (!force && value == lastSubscriptionPlayer
            && plan == lastSubscriptionPlan && billingTime == lastSubscriptionBillingTime) return;
        lastSubscriptionPlayer = value; lastSubscriptionPlan = plan;
        lastSubscriptionBillingTime = billingTime; view.RefreshSubscription();
    }

    void ApplyViewport()
    {
        ApplyViewport(readViewport());
    }

    /// <summary>
    /// Converts the safe area from screen pixels to panel units. Example: at scale 2, a safe area
    /// at x 40 with width 1000 becomes x 20 with width 500, and a 1920×1080 screen becomes 960×540.
    /// </summary>
    void ApplyViewport((int width, int height, Rect safeArea) viewport)
    {
        lastWidth = viewport.width; lastHeight = viewport.height;
        ConfigurePanel(settings, lastWidth, lastHeight);
        lastScale = settings.scale;
        // Hit geometry follows the panel scale.
        view.SetDesktop(true, settings.scale);
        view.SetViewport(lastWidth, lastHeight);
        float panelScale = settings.scale;
        view.SetSafeArea(new Rect(viewport.safeArea.x / panelScale, viewport.safeArea.y / panelScale,
            viewport.safeArea.width / panelScale,
            viewport.safeArea.height / panelScale),
            new Vector2(lastWidth / panelScale, lastHeight / panelScale));
        lastSafeArea = viewport.safeArea;
    }

    void LateUpdate()
    {
        if (!shown) return;
        // Subscription changes are tracked even while a popup is open; everything after this stops
        // while one is showing, so Escape cannot close the window underneath it.
        RefreshSubscription();
        if (confirmation || owner.GetComponent<SharedPopupController>()?.IsShown == true)
            return;
        if (MenuEscape.MayTakeBack && Input.GetKeyDown(KeyCode.Escape)
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
            { Close(); return; }
        (int width, int height, Rect safeArea) viewport = readViewport();
        // Reflow only when the size, scale or safe area changed.
        if (lastWidth != viewport.width || lastHeight != viewport.height
            || !Mathf.Approximately(lastScale, settings.scale)
            || lastSafeArea != viewport.safeArea)
        {
            ApplyViewport(viewport);
        }
        RefreshGold();
        // Redraws the bank grid when the list is replaced, its count or either size changes, or
        // the minions flag flips; tailoring changes arrive through RefreshBankFeatures.
        if (view.IsBankGrid && Inventory != null
            && (!ReferenceEquals(bankSource, owner.Inventory.BankList)
                || bankCount != owner.Inventory.BankList.Count
                || bankSize != Inventory.bankSize || bankBaseSize != Inventory.goldBankSize
                || bankMinionsOn != MinionsOn))
            RefreshBank();
        // Example: a request at 5.0 s times out after 15.0 s. Only waiting is cleared; the request
        // flag stays set, so a late reply is still shown and the user can retry.
        if (waiting && Time.unscaledTime - requestedAt > 10f)
        { waiting = false; view.SetWaiting(false);
          view.ShowLocalizedNotice("ui.vendor.slow", "Still waiting. Return to the menu to retry.", false); }
    }

    /// <summary>
    /// Disabling the component closes the window and releases its registration.
    /// </summary>
    void OnDisable() { Close(); }
    /// <summary>
    /// Unsubscribes, closes, disposes the view and destroys the PanelSettings made in Ensure.
    /// </summary>
    void OnDestroy()
    {
        FeatureStateReader.Changed -= RefreshBankFeatures;
        Close(); view?.Dispose();
        if (settings != null) Destroy(settings);
    }
}
