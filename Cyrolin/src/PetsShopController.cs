/*
 * Runs the pets shop window for the local player. The static TryOpen finds or creates a controller
 * under the helper and binds it to a UIDocument, and each Open either reuses the current catalog
 * or rebuilds it. A tap on a pet goes to Purchase, which checks ownership, the copy limit and
 * gems, then opens the shared confirmation popup; accepting that popup calls SubmitPurchase, which
 * sends a Cmd request and marks it submitted. Replies come back through the static
 * ReceiveShopState and ReceivePurchaseReply, or as a cooldown notice. Each LateUpdate checks the
 * reply timeout, Escape, viewport changes and the refresh. Two modes exist: single ownership, and
 * pet copies with server quotes, a three-copy limit and a request id kept across retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// Runtime controller for the Pets shop: coordinates the shop UI, the gem balance
/// preflight, the purchase confirmation and the server reply.
public sealed class PetsShopController : MonoBehaviour
{
    /// <summary>
    /// Source of the local player object, the databases, the notification handler and the popup
    /// host; it is null until Bind, and Open does nothing without it.
    /// </summary>
    private ObjectHelper owner;
    private IAP_store store;
    private UIDocument document;
    /// <summary>
    /// Settings clone made for a document this controller created in TryOpen; it is resized on
    /// viewport changes and destroyed in OnDestroy. It stays null when Bind received an outside
    /// document.
    /// </summary>
    private PanelSettings ownedSettings;
    private PetsShopView view;
    /// <summary>
    /// Last balance pushed to the view; Refresh resends the balance only when the account object,
    /// the view or the gem count differs from these three.
    /// </summary>
    private PlayerAccountInfo balanceAccount;
    private PetsShopView balanceView;
    private int balanceGems;
    /// <summary>
    /// Owned-pets list the catalog was last built from; catalogSpecies holds its item ids in the
    /// same order so OwnershipChanged can compare them.
    /// </summary>
    private List<InventoryItem> catalogPets;
    private readonly List<int> catalogSpecies = new List<int>();
    /// <summary>
    /// Ids bought this session that the inventory does not yet list; DisplayedCatalog removes them
    /// once the inventory contains them.
    /// </summary>
    private readonly HashSet<int> purchasedPets = new HashSet<int>();
    private const string PetCopiesFlag = "pet_copies_v1";
    private const int PetCopyLimit = 3;
    /// <summary>
    /// Cache for PetCopiesEnabled, keyed on the player object and its feature string.
    /// </summary>
    private GameObject featurePlayer;
    private PlayerGeneral featureGeneral;
    private string featureMessage;
    private bool copiesEnabled;
    private bool catalogAllowsCopies;
    private bool minionsOn;
    /// <summary>
    /// Set after a recorded purchase so the next OwnershipChanged check forces a rebuild.
    /// </summary>
    private bool catalogDirty;
    private string purchaseError;
    private int selectedPet;
    /// <summary>
    /// Footer state last shown by ShowCopies. A count of -1 means nothing is selected, and -2 (set
    /// externally) matches no real count, so the next call rebinds.
    /// </summary>
    private int copyPet;
    private int copyCount = -1;
    /// <summary>
    /// Last positive server quote; 0 means no quote has arrived yet.
    /// </summary>
    private int serverPrice;
    /// <summary>
    /// Request id of a copy charge, reused when the charge is retried; confirmPrice is the price
    /// sent with it.
    /// </summary>
    private string confirmId;
    private int confirmPrice;
    /// <summary>
    /// Pet of a copy request sent without a definitive reply; while it is set, Purchase works as a
    /// retry of that request.
    /// </summary>
    private int unresolvedPet;
    private GameObject confirmPlayer;
    private bool shown;
    private bool confirmation;
    private bool submitted;
    /// <summary>
    /// Seconds of real time before a submitted request counts as unanswered.
    /// </summary>
    private const float ReplyTimeout = 20f;
    /// Real elapsed time, used to bound the wait for a purchase reply.
    private static Func<float> clock = () => Time.realtimeSinceStartup;
    private float submittedAt;
    /// <summary>
    /// Pet whose request timed out, kept so that a late reply can still be applied to it.
    /// </summary>
    private int timedOutPet;
    private int lastWidth, lastHeight;
    private float lastScale, lastDpi;
    private Rect lastSafe;
    /// <summary>
    /// Most recently bound controller; OnDestroy clears it.
    /// </summary>
    private static PetsShopController keptInstance;

    private int ShownPrice
    {
        // With copies on and a quote of 120, the shown price is 120; with copies off or no quote
        // yet, it is store.pet_price.
        get { return PetCopiesEnabled() && serverPrice > 0 ? serverPrice : store.pet_price; }
    }

    public bool OwnsConfirmation { get { return confirmation; } }
    public bool IsShown { get { return shown; } }
    public PetsShopView View { get { return view; } }

    /// True when the kept controller already owns a hidden, valid shop document.
    public static bool IsBuilt
    {
        // Every reference in the chain is checked, so the result is false when the view exists but
        // its root has been detached from a panel.
        get { return keptInstance != null && keptInstance.view != null && !keptInstance.shown && keptInstance.document != null && keptInstance.view.Root != null && keptInstance.view.Root.panel != null; }
    }
    /// A player with `minions_v1` enabled can no longer reach this shop.
    internal static bool IsRetired(ObjectHelper helper)
    {
        // False when there is no player or no PlayerGeneral, because the null-conditional result
        // is compared with true.
        return helper != null && helper.LocalPlayerObject != null
            && helper.LocalPlayerObject.GetComponent<PlayerGeneral>()?.FeatureOn("minions_v1") == true;
    }

    /// <summary>
    /// Returns false when an input is missing or the player is retired. Otherwise it reuses a
    /// controller found under the helper (inactive ones included) or builds one. It returns true
    /// even when Open then does nothing because sales are closed or the layout lacks a petsShop
    /// root.
    /// </summary>
    public static bool TryOpen(ObjectHelper helper, IAP_store source, int ability, int selected = 0)
    {
        if (helper == null || IsRetired(helper) || source == null || source.PetsShopLayout == null || helper.ItemDatabase == null || helper.list_of_resourcesDB == null) return false;
        PetsShopController controller = helper.GetComponentInChildren<PetsShopController>(true);
        if (controller == null)
        {
            UIDocument host = CreateDocument(helper, source, "PetsShopV3");
            // Without shared panel settings no host is created and the open fails.
            if (host == null) return false;
            controller = host.gameObject.AddComponent<PetsShopController>();
            // Recording the clone lets this controller resize it and destroy it later.
            controller.ownedSettings = host.panelSettings;
            controller.Bind(helper, source, host);
        }
        controller.Open(ability, selected);
        return true;
    }

    /// <summary>
    /// Creates a child object of the helper whose UIDocument uses a clone of the shared panel
    /// settings, sorted at 100, with the shop layout. It returns null when no shared settings
    /// exist.
    /// </summary>
    public static UIDocument CreateDocument(ObjectHelper helper, IAP_store source, string name)
    {
        PanelSettings panelSettings = ObjectHelper.FindSharedPanelSettings();
        if (panelSettings == null) return null;
        GameObject host = new GameObject(name);
        host.transform.SetParent(helper.transform, false);
        PanelSettings documentSettings = UiScale.CreateSettings(panelSettings);
        documentSettings.sortingOrder = 100f;
        // The clone is sized for the current screen before the document starts using it.
        PetsShopController.ConfigurePanel(documentSettings, Screen.width, Screen.height);
        UIDocument document = host.AddComponent<UIDocument>();
        document.panelSettings = documentSettings;
        document.visualTreeAsset = source.PetsShopLayout;
        return document;
    }

    public static void ConfigurePanel(PanelSettings settings, int width, int height)
    {
        UiScale.ConfigureMenu(settings, width);
    }

    /// <summary>
    /// The fields must be set before EnsureCurrentView, which reads the document and the owner. The
    /// handler is removed before it is added again, so rebinding never subscribes twice.
    /// </summary>
    public void Bind(ObjectHelper helper, IAP_store source, UIDocument target)
    {
        owner = helper;
        store = source;
        document = target;
        // The result is ignored: without a petsShop root the view stays null until a later Open or
        // Refresh finds one.
        EnsureCurrentView();
        keptInstance = this;
        if (notices != null) notices.ServerNoticeReceived -= OnServerNotice;
        notices = helper.NotificationHandler;
        if (notices != null) notices.ServerNoticeReceived += OnServerNotice;
    }

    /// <summary>
    /// Reacts only to the purchase cooldown key while a request is submitted. It clears the
    /// submission and any timeout, shows the resolved text as an error, and re-enables the popup if
    /// it is still open, otherwise clears the confirmation state.
    /// </summary>
    private void OnServerNotice(string key, Func<string> resolve)
    {
        if (!submitted || key != "server.actions.purch.cd") return;
        submitted = false;
        timedOutPet = 0;
        purchaseError = resolve();
        if (confirmation) owner.GetComponent<SharedPopupController>()?.SetPending(false);
        else FinishConfirmation();
    }

    public void Open(int ability = 0, int selected = 0)
    {
        if (owner == null || SalesClosed() || !EnsureCurrentView()) return;
        // Registering only on the hidden-to-shown transition keeps repeated Open calls from
        // counting the window twice; Close unregisters it.
        if (!shown && EventSystemManager.Instance != null) EventSystemManager.Instance.RegisterUIWindow();
        shown = true;
        SetWindowShown(true);
        System.Collections.Generic.List<InventoryItem> ownedPets = owner.LocalPlayerObject != null
            ? owner.LocalPlayerObject.GetComponent<PlayerInventory>()?.Inventory?.PetBookList : null;
        // An explicit category or selection rebuilds the catalog.
        bool keepCatalog = ability == 0 && selected == 0 && catalogLoaded && !OwnershipChanged(ownedPets);
        // Ask the server for a fresh quote on every shop entry.
        if (PetCopiesEnabled()) owner.LocalPlayerObject?.GetComponent<PlayerAccountInfo>()?.CmdPetShopQuote();
        // When the catalog is rebuilt, the category and selection come from the arguments; 0 for
        // both keeps the view's own.
        if (!keepCatalog)
        {
            view.SetCatalog(DisplayedCatalog(ownedPets), ShownPrice, ability, selected);
            catalogLoaded = true;
        }
        // The viewport is applied again when the view was replaced since the last apply or the
        // screen changed.
        if (!ReferenceEquals(viewportView, view) || ViewportChanged()) ApplyViewport();
        Refresh();
    }

    /// <summary>
    /// Hiding also pauses the view; showing resumes it.
    /// </summary>
    private void SetWindowShown(bool on)
    {
        VisualElement root = document != null ? document.rootVisualElement : null;
        if (root != null)
        {
            if (on) KeptWindow.Show(root);
            else KeptWindow.Hide(root);
        }
        if (view != null) view.Paused = !on;
    }

    // Rotation, resolution and document-scale changes require the viewport to be applied again.
    private bool ViewportChanged()
    {
        // DPI counts only on phones; elsewhere both sides are 0, so DPI changes are ignored.
        return lastWidth != Screen.width || lastHeight != Screen.height || lastSafe != Screen.safeArea || lastScale != document.panelSettings.scale || lastDpi != (UiScale.Phone ? Screen.dpi : 0f);
    }

    /// <summary>
    /// Returns false without a document or a petsShop element. It returns true at once when the
    /// current view already wraps that element; otherwise it disposes the old view and builds a new
    /// one on the new root.
    /// </summary>
    private bool EnsureCurrentView()
    {
        VisualElement currentRoot = document != null ? document.rootVisualElement : null;
        VisualElement root = currentRoot?.Q<VisualElement>("petsShop");
        if (root == null) return false;
        if (view != null && ReferenceEquals(view.Root, root)) return true;
        int selectedBefore = view != null ? view.SelectedId : 0;
        int showingCategory = 0;
        if (view != null)
        {
            Button tab = null;
            // Preserve the selected category and selection across a replaced root.
            foreach (Button item in view.Root.Query<Button>(null, "pets-tab").ToList()) if (item.ClassListContains("selected")) { tab = item; break; }
            // Tabs are named "pets-tab-<n>", so "pets-tab-3" gives category 3; a failed parse
            // leaves 0.
            if (tab != null) int.TryParse(tab.name.Substring("pets-tab-".Length), out showingCategory);
            // An unsent confirmation is closed with the old view. A submitted one stays so that
            // its reply can still resolve it.
            if (confirmation && !submitted)
            {
                owner.GetComponent<SharedPopupController>()?.Dismiss();
                FinishConfirmation();
            }
            view.Dispose();
        }
        // Copy display is cached independently of PetsShopView and becomes stale when its root is replaced.
        copyPet = 0;
        copyCount = -1;
        // Pointer events pass through the document root itself.
        currentRoot.pickingMode = PickingMode.Ignore;
        view = new PetsShopView(currentRoot, owner.list_of_resourcesDB, UsePet, Route);
        // Clearing balanceView forces Refresh to send the balance to the new view.
        balanceView = null;
        // When the window is hidden, the next Open sees the catalog as not loaded and rebuilds it.
        catalogLoaded = false;
        SetWindowShown(shown);
        if (shown)
        {
            System.Collections.Generic.List<InventoryItem> ownedPets = owner.LocalPlayerObject != null
                ? owner.LocalPlayerObject.GetComponent<PlayerInventory>()?.Inventory?.PetBookList : null;
            view.SetCatalog(DisplayedCatalog(ownedPets), ShownPrice, showingCategory, selectedBefore);
            catalogLoaded = true;
            ApplyViewport();
        }
        return true;
    }

    /// <summary>
    /// Records the ownership snapshot and the mode, then filters the store catalog. For example,
    /// owned [5,5,7] and store [5,7,9,9] give [9] with copies off and [5,7,9] with copies on.
    /// </summary>
    private System.Collections.Generic.List<Item> DisplayedCatalog(System.Collections.Generic.List<InventoryItem> owned)
    {
        catalogPets = owned;
        catalogAllowsCopies = PetCopiesEnabled();
        catalogSpecies.Clear();
        HashSet<int> ownedSpecies = new HashSet<int>();
        if (owned != null) foreach (InventoryItem pet in owned) { catalogSpecies.Add(pet.itemID); ownedSpecies.Add(pet.itemID); }
        // Inventory ownership supersedes locally recorded purchases once it arrives.
        purchasedPets.ExceptWith(ownedSpecies);
        catalogDirty = false;
        List<Item> displayed = new List<Item>();
        HashSet<int> seen = new HashSet<int>();
        foreach (Item pet in store.PetsShopCatalog())
        {
            // Duplicate store entries are skipped by ItemID, so only the first is kept.
            if (!seen.Add(pet.ItemID)) continue;
            // With copies enabled owned pets stay listed; otherwise only unowned pets are shown.
            if (catalogAllowsCopies || (!ownedSpecies.Contains(pet.ItemID) && !purchasedPets.Contains(pet.ItemID))) displayed.Add(pet);
        }
        return displayed;
    }

    /// <summary>
    /// True when marked dirty or when the copies mode changed. In copies mode, ownership never
    /// changes the listing. Otherwise the list reference, the count and each id in order are
    /// compared, so a reordered list also counts as a change.
    /// </summary>
    private bool OwnershipChanged(System.Collections.Generic.List<InventoryItem> owned)
    {
        if (catalogDirty || catalogAllowsCopies != PetCopiesEnabled()) return true;
        if (catalogAllowsCopies) return false;
        if (!ReferenceEquals(catalogPets, owned) || catalogSpecies.Count != (owned?.Count ?? 0)) return true;
        if (owned != null) for (int i = 0; i < owned.Count; i++) if (catalogSpecies[i] != owned[i].itemID) return true;
        return false;
    }

    /// <summary>
    /// The feature string is parsed only when the player object or the string changes; minionsOn is
    /// updated in the same pass.
    /// </summary>
    private bool PetCopiesEnabled()
    {
        GameObject player = owner.LocalPlayerObject;
        if (!ReferenceEquals(featurePlayer, player)) { featurePlayer = player; featureGeneral = player != null ? player.GetComponent<PlayerGeneral>() : null; }
        string features = featureGeneral != null ? featureGeneral.enabledFeatures : null;
        if (featureMessage != features) { featureMessage = features; copiesEnabled = FeatureStateReader.IsOn(features, PetCopiesFlag); minionsOn = FeatureStateReader.IsOn(features, "minions_v1"); }
        return copiesEnabled;
    }

    /// Sales close once the minions feature is enabled for the player.
    private bool SalesClosed()
    {
        // Called for its side effect of refreshing the minionsOn cache.
        PetCopiesEnabled();
        return minionsOn;
    }

    /// <summary>
    /// Counts inventory entries with this id; it is 0 with no player or no inventory.
    /// </summary>
    private int OwnedCopies(int id)
    {
        System.Collections.Generic.List<InventoryItem> owned = owner.LocalPlayerObject != null
            ? owner.LocalPlayerObject.GetComponent<PlayerInventory>()?.Inventory?.PetBookList : null;
        int copies = 0;
        if (owned != null) foreach (InventoryItem pet in owned) if (pet.itemID == id) ++copies;
        return copies;
    }

    private bool Unavailable(int id)
    {
        System.Collections.Generic.List<InventoryItem> owned = owner.LocalPlayerObject != null
            ? owner.LocalPlayerObject.GetComponent<PlayerInventory>()?.Inventory?.PetBookList : null;
        // A local purchase record counts even before the inventory shows the pet.
        return purchasedPets.Contains(id) || (owned != null && owned.Exists(p => p.itemID == id));
    }

    public void Close()
    {
        // The catalog and view stay built, so reopening can reuse them.
        if (!shown) return;
        if (confirmation) owner.GetComponent<SharedPopupController>()?.Dismiss();
        shown = false;
        SetWindowShown(false);
        if (EventSystemManager.Instance != null) EventSystemManager.Instance.UnregisterUIWindow();
    }

    private void UsePet(int id)
    {
        if (!shown || confirmation || owner.LocalPlayerObject == null) return;
        Purchase(id);
    }

    private void Purchase(int id)
    {
        // Checks are repeated here because this can be reached while state is changing: the id
        // must still be in the store catalog and sales must be open.
        if (!shown || confirmation || submitted || owner.LocalPlayerObject == null || !store.PetsShopCatalog().Exists(p => p.ItemID == id) || SalesClosed()) return;
        bool repeat = PetCopiesEnabled();
        if (!repeat && Unavailable(id)) return;
        PlayerAccountInfo account = owner.LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (confirmPlayer != owner.LocalPlayerObject)
        {
            // An outstanding copy request belongs to another player object; forget it.
            confirmId = null; unresolvedPet = 0; timedOutPet = 0;
        }
        // A retry after no definitive reply reuses the unresolved pet and its request id, whatever
        // pet was tapped.
        if (repeat && confirmId != null && unresolvedPet != 0) id = unresolvedPet;
        else if (repeat)
        {
            // Without a quote, this tap only requests one; the user must tap again after
            // ReceiveShopState arrives.
            if (serverPrice <= 0) { account.CmdPetShopQuote(); return; }
            // A fresh 32-hex-digit id ("N" format) fixes the price for this charge.
            confirmId = Guid.NewGuid().ToString("N");
            confirmPrice = serverPrice;
        }
        int copies = repeat ? OwnedCopies(id) : 0;
        // With 3 copies owned and nothing outstanding, no popup opens; a retry skips this check.
        if (copies >= PetCopyLimit && unresolvedPet == 0) return;
        string ownedText = repeat ? CollectionText.Format("ui.pets.buy.copies", "Owned {0}/{1}", copies, PetCopyLimit) : null;
        int shownPrice = repeat ? confirmPrice : store.pet_price;
        // Not enough gems closes the shop and opens the gem shop with a warning. A retry skips
        // this because its charge is already priced.
        if (unresolvedPet == 0 && account.PlayerIAPcurrency < shownPrice) { Close(); owner.OpenGemShop(); owner.NotificationHandler.UpdateLocalizedWarnings(() => CollectionText.Localize("ui.iap.not.enoughgems", "Not enough gems")); return; }
        selectedPet = id;
        purchaseError = "";
        confirmation = true;
        // The content is a factory, so the popup can read submitted and purchaseError as they
        // change. If Show fails, the confirmation state is cleared at once.
        if (!SharedPopupController.Show(owner, () => new SharedPopupController.Content
        {
            Title = CollectionText.Localize("ui.pets.buy", "Buy companion"),
            Subject = CollectionText.Localize("item.name." + selectedPet, CollectionText.Localize("ui.pets.companion", "Companion")),
            Message = submitted ? CollectionText.Localize("ui.difficulty.status.waiting", "Waiting for server...") : (repeat ? null : CollectionText.Format("ui.iap.buypet", "You are about to spend {0} gems on this pet", store.pet_price)),
            Detail = ownedText, Caution = purchaseError,
            Price = (repeat ? confirmPrice : store.pet_price).ToString("N0"), Currency = "gem",
            Confirm = submitted ? CollectionText.Localize("ui.collections.please.wait", "Please wait") : (repeat && unresolvedPet != 0 ? CollectionText.Localize("ui.playerstats.loading.retry", "Retry") : CollectionText.Localize("ui.pets.buy", "Buy companion")), Cancel = CollectionText.Localize("ui.collections.cancel", "Cancel"), KeepOpenOnAccept = true
        }, SubmitPurchase, FinishConfirmation)) FinishConfirmation();
    }

    private void ShowCopies()
    {
        // A count of -1 (copies off or no selection) is below the limit, so the buy button stays
        // enabled.
        int selected = catalogAllowsCopies ? view.SelectedId : 0;
        int count = selected != 0 ? OwnedCopies(selected) : -1;
        // This runs every frame; rebind only when the selection or the count changes.
        if (selected == copyPet && count == copyCount) return;
        copyPet = selected; copyCount = count;
        view.Root.Q<Button>("pets-buy").SetEnabled(count < PetCopyLimit);
        CollectionText.Set(view.Root.Q<Label>("pets-footer"), count < 0 ? (Func<string>)(() => CollectionText.Localize("ui.pets.shop.footer", "Choose a pet to buy")) : count >= PetCopyLimit ? (Func<string>)(() => CollectionText.Localize("ui.pets.buy.limit", "You already own 3 of this pet.")) : () => CollectionText.Format("ui.pets.buy.copies", "Owned {0}/{1}", count, PetCopyLimit));
    }

    /// <summary>
    /// Rechecks the sales, limit and ownership conditions, which may have changed while the popup
    /// was open; if they fail, it dismisses the popup instead of sending.
    /// </summary>
    private void SubmitPurchase()
    {
        if (!confirmation || submitted || owner.LocalPlayerObject == null) return;
        bool repeat = PetCopiesEnabled();
        if (SalesClosed() || (repeat && unresolvedPet == 0 && OwnedCopies(selectedPet) >= PetCopyLimit))
        {
            owner.GetComponent<SharedPopupController>()?.Dismiss();
            Refresh(); return;
        }
        if (!repeat && Unavailable(selectedPet))
        {
            owner.GetComponent<SharedPopupController>()?.Dismiss();
            Refresh(); return;
        }
        submitted = true;
        purchaseError = "";
        // The time stamp starts the ReplyTimeout window checked in CheckReplyTimeout.
        submittedAt = clock();
        timedOutPet = 0;
        PlayerAccountInfo account = owner.LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        // Single-ownership purchases send only the pet id and leave unresolvedPet at 0.
        if (!repeat) { account.CmdIAPBuyPet(selectedPet); return; }
        // Fallback when no id was created in Purchase; it prefers the latest quote.
        if (confirmId == null) { confirmId = Guid.NewGuid().ToString("N"); confirmPrice = serverPrice > 0 ? serverPrice : confirmPrice; }
        confirmPlayer = owner.LocalPlayerObject;
        // Set before sending so that replies, notices and retries can be matched to this pet.
        unresolvedPet = selectedPet;
        confirmPlayer = owner.LocalPlayerObject;
        account.CmdIAPBuyPetCopy(selectedPet, confirmId, confirmPrice);
    }

    /// <summary>
    /// A price of 0 or less keeps the old quote but still refreshes. With serverPrice 100 and price
    /// 120, the quote changes and the open tiles are rebound at 120.
    /// </summary>
    public static void ReceiveShopState(ObjectHelper helper, int price)
    {
        PetsShopController controller = helper != null ? helper.GetComponentInChildren<PetsShopController>(true) : null;
        if (controller == null) return;
        // A new quote invalidates the copy-count cache even outside the open shop.
        bool quoteChanged = price > 0 && price != controller.serverPrice;
        if (price > 0) controller.serverPrice = price;
        // -2 matches no count that ShowCopies computes, so the footer is rebound on its next run.
        controller.copyCount = -2;
        // Rebind the visible tiles to the fresh quote while the page is open.
        if (quoteChanged && controller.shown && controller.catalogLoaded && controller.view != null)
            controller.view.UpdateCatalog(controller.DisplayedCatalog(controller.catalogPets), controller.ShownPrice);
        controller.Refresh();
    }

    public void Route(string action)
    {
        if (!shown) return;
        if (action == "close") { Close(); return; }
        // The popup's own handlers receive the action, as if its buttons were pressed.
        if (confirmation && (action == "confirm" || action == "cancel"))
            owner.GetComponent<SharedPopupController>()?.InvokeAction(action == "confirm");
    }

    /// <summary>
    /// Refreshes the open window: it closes when sales close, updates the balance, dismisses an
    /// unsent confirmation that can no longer be afforded or is already owned, rebuilds the catalog
    /// on ownership change and updates the copy footer.
    /// </summary>
    public void Refresh()
    {
        if (!shown) return;
        // Once sales are closed, the page closes instead of refreshing.
        if (SalesClosed()) { Close(); return; }
        if (!EnsureCurrentView()) return;
        PlayerAccountInfo account = owner.LocalPlayerObject != null ? owner.LocalPlayerObject.GetComponent<PlayerAccountInfo>() : null;
        if (account != null && (!ReferenceEquals(balanceAccount, account) || !ReferenceEquals(balanceView, view) || balanceGems != account.PlayerIAPcurrency))
        {
            view.SetBalance(account.PlayerIAPcurrency);
            balanceAccount = account;
            balanceView = view;
            balanceGems = account.PlayerIAPcurrency;
        }
        if (confirmation && !submitted && selectedPet != 0 && account != null && (account.PlayerIAPcurrency < (PetCopiesEnabled() ? confirmPrice : store.pet_price) || (!PetCopiesEnabled() && Unavailable(selectedPet))))
            owner.GetComponent<SharedPopupController>()?.Dismiss();
        GameObject player = owner.LocalPlayerObject;
        System.Collections.Generic.List<InventoryItem> ownedPets = player != null ? player.GetComponent<PlayerInventory>()?.Inventory?.PetBookList : null;
        if (OwnershipChanged(ownedPets))
            view.UpdateCatalog(DisplayedCatalog(ownedPets), ShownPrice);
        ShowCopies();
    }

    /// <summary>
    /// Passes no raw reply, so only IsPetCooldownRefusal can mark the reply as a cooldown.
    /// </summary>
    public static string ReceiveResult(ObjectHelper helper, bool success, string message) { return ReceivePurchaseReply(helper, success, message, null); }

    /// <summary>
    /// Returns the text the caller shows: the success text on success, otherwise the message. An
    /// outstanding copy charge is handled first. Next, a reply arriving after a timeout. Last, a
    /// normal reply to a submitted request.
    /// </summary>
    public static string ReceivePurchaseReply(ObjectHelper helper, bool success, string message, string raw)
    {
        PetsShopController controller = helper != null ? helper.GetComponentInChildren<PetsShopController>(true) : null;
        if (controller == null) return message;
        string successText = success ? CollectionText.Localize("ui.pets.purchase.success", "Your new pet is in the Pet Book.") : message;
        // Only an outstanding copy charge handles the cooldown refusal and the definitive outcome here.
        if (controller.unresolvedPet != 0 && controller.PetCopiesEnabled())
        {
            // A cooldown refusal keeps the original request open instead of starting a new charge.
            if (raw == "Error%0%server.actions.purch.cd" || PlayerAccountInfo.IsPetCooldownRefusal(raw))
            {
                controller.submitted = false;
                controller.purchaseError = CollectionText.Localize("ui.difficulty.status.waiting", "Waiting for server...");
                if (controller.confirmation) helper.GetComponent<SharedPopupController>()?.SetPending(false);
                return successText;
            }
            // Any other copy reply is definitive, so the retry state is cleared and the footer is
            // forced to recount.
            controller.unresolvedPet = 0;
            controller.confirmId = null;
            controller.timedOutPet = 0;
            controller.submitted = false;
            controller.copyCount = -2;
            if (success)
            {
                if (controller.confirmation) helper.GetComponent<SharedPopupController>()?.Dismiss();
                else controller.FinishConfirmation();
            }
            else if (controller.confirmation)
            {
                // Show the latest quoted price with the failure.
                if (controller.serverPrice > 0) controller.confirmPrice = controller.serverPrice;
                controller.purchaseError = message;
                helper.GetComponent<SharedPopupController>()?.SetPending(false);
            }
            controller.Refresh();
            return successText;
        }
        // A reply after the client gave up waiting still decides that purchase's outcome.
        if (!controller.submitted)
        {
            // With nothing timed out, the reply matches no request and the message is returned
            // unchanged.
            int recovered = controller.timedOutPet;
            controller.timedOutPet = 0;
            if (recovered == 0) return message;
            // A late failure needs no local change.
            if (!success) return successText;
            if (!controller.PetCopiesEnabled())
            {
                // A late success in single-ownership mode hides the pet just as a timely success
                // would.
                controller.purchasedPets.Add(recovered);
                controller.catalogDirty = true;
                if (controller.confirmation && controller.selectedPet == recovered) helper.GetComponent<SharedPopupController>()?.Dismiss();
            }
            controller.Refresh();
            return successText;
        }
        controller.timedOutPet = 0;
        if (success && !controller.PetCopiesEnabled())
        {
            // Hide the bought pet until the inventory replication arrives.
            controller.purchasedPets.Add(controller.selectedPet);
            controller.catalogDirty = true;
        }
        // Cleared before Refresh so that Refresh does not treat the confirmation as unsent.
        controller.submitted = false;
        controller.Refresh();
        // If the popup is already gone, FinishConfirmation also clears selectedPet now that
        // nothing is submitted.
        if (!controller.confirmation) { controller.FinishConfirmation(); return successText; }
        if (success)
        {
            helper.GetComponent<SharedPopupController>()?.Dismiss();
            return successText;
        }
        controller.purchaseError = message;
        helper.GetComponent<SharedPopupController>()?.SetPending(false);
        return successText;
    }

    private void CheckReplyTimeout()
    {
        // With submittedAt at 100 and the clock at 120, the elapsed 20 is not below 20, so the
        // request times out. This runs even while the window is hidden.
        if (!submitted || clock() - submittedAt < ReplyTimeout) return;
        submitted = false;
        // In copies mode unresolvedPet stays set, so the next Purchase retries with the same
        // request id.
        timedOutPet = selectedPet;
        purchaseError = PetCopiesEnabled() ? CollectionText.Localize("ui.pets.buy.check", "Check your Pet Book before you buy again.") : CollectionText.Localize("ui.pets.buy.timeout", "No answer from the server. Your gems were not spent. Check your pets before you buy again.");
        if (confirmation) owner.GetComponent<SharedPopupController>()?.SetPending(false);
        else FinishConfirmation();
    }

    /// <summary>
    /// Ends the confirmation and clears the error, without touching an outstanding copy request.
    /// </summary>
    private void FinishConfirmation()
    {
        confirmation = false; purchaseError = "";
        // Keep the submitted pet so a late reply can still be matched to it.
        if (!submitted) selectedPet = 0;
    }

    /// <summary>
    /// Stores the screen snapshot compared by ViewportChanged, resizes the owned settings clone and
    /// passes the layout to the view.
    /// </summary>
    private void ApplyViewport()
    {
        lastWidth = Screen.width; lastHeight = Screen.height; lastSafe = Screen.safeArea;
        // The owned settings clone follows every resolution change.
        if (ownedSettings != null) ConfigurePanel(ownedSettings, lastWidth, lastHeight);
        lastScale = document.panelSettings.scale;
        lastDpi = UiScale.Phone ? Screen.dpi : 0f;
        viewportView = view;
        view.SetViewport(lastWidth, lastHeight, lastScale, lastSafe, lastDpi);
    }

    /// <summary>
    /// View that last received the viewport; Open reapplies it when the view has been replaced.
    /// </summary>
    private PetsShopView viewportView;

    /// <summary>
    /// The timeout check comes before the shown test so a hidden shop still ends stale requests.
    /// </summary>
    private void LateUpdate()
    {
        CheckReplyTimeout();
        if (!shown) return;
        // Only acts when MenuEscape.TryTakeEscape returns true for this window layer.
        if (Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            // Cancel only the confirmation overlay before closing the catalog below it.
            if (confirmation) Route("cancel");
            else Close();
            return;
        }
        if (ViewportChanged())
        {
            ApplyViewport();
        }
        Refresh();
    }

    private bool catalogLoaded;
    private UIWarningsHandlers notices;

    /// <summary>
    /// Disabling the object hides the window and releases its registration.
    /// </summary>
    private void OnDisable() { Close(); }
    /// <summary>
    /// The shared instance is cleared only if it is this controller, so destroying an older one
    /// leaves a newer binding intact.
    /// </summary>
    private void OnDestroy()
    {
        if (ReferenceEquals(keptInstance, this)) keptInstance = null;
        Close();
        if (notices != null) notices.ServerNoticeReceived -= OnServerNotice;
        view?.Dispose();
        if (ownedSettings != null) Destroy(ownedSettings);
    }
}
