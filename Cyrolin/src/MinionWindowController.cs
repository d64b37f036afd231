/*
 * Drives one minion window instance. TryOpen builds the UI document once, Bind wires the view's
 * callbacks to commands on the local PlayerInventory, and OpenAt shows the window and asks the
 * server for a minion book. Most commands pass through EditReady and Wait, which throttle edits,
 * set a reply deadline and show a waiting notice. Receive, called directly or by ReceivePart once
 * chunks are joined, clears that wait and pushes feature flags and the book into the view. Refusal
 * notices arrive through the owner's notification handler and replace the status line. LateUpdate
 * handles Escape, the reply timeout and screen changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// A pet owner's minion window. It names minions, sets which go out, crafts and
// opens cages, uses treats and draughts, breaks seeds and unbinds minions at
// the soul warden, and moves minions between the carry place and a minion
// bank. Built in code over a pets-shop document.
public sealed class MinionWindowController : MonoBehaviour
{
    public const string HIDE_NAMES_KEY = "minions.other_names_hidden";
    public static bool OtherNamesHidden
    {
        // Names are hidden when either source says so: the cached pref equal to 1, or the saved
        // user config.
        get { return PrefsCache.GetInt(HIDE_NAMES_KEY, 0) == 1 || UserConfigs.HidePetNamesSaved; }
        set
        {
            // When the helper's UserConfigs exist, the choice goes there and the setter returns at
            // once; only the other path saves the choice and refreshes nameplates here.
            var configs = list_of_resourcesDB.ObjectHelper != null ? list_of_resourcesDB.ObjectHelper.UserConfigs : null;
            if (configs != null) { configs.SetHidePetNames(value); return; }
            UserConfigs.SavePetNamesChoice(value);
            PetSystem.RefreshNameplates();
        }
    }
    /// <summary>
    /// Deletes and saves the pref key, then clears the prefs cache and refreshes nameplates through
    /// ReloadOtherNamesHidden.
    /// </summary>
    public static void ResetOtherNamesHidden()
    {
        PlayerPrefs.DeleteKey(HIDE_NAMES_KEY);
        PlayerPrefs.Save();
        ReloadOtherNamesHidden();
    }
    public static void ReloadOtherNamesHidden()
    {
        PrefsCache.Clear();
        PetSystem.RefreshNameplates();
    }
    /// <summary>
    /// REPLY_SECONDS is the reply deadline Wait sets; EDIT_SECONDS is the minimum gap between
    /// edits, stored in editReadyAt.
    /// </summary>
    const float REPLY_SECONDS = 10f, EDIT_SECONDS = 2.5f;
    public const float BANK_NPC_RANGE = 2f;

    /// <summary>
    /// Set by Bind and cleared in OnDestroy only when it is this component; the static entry points
    /// Receive, CageOrderComplete and CloseWarden all reach the window through it.
    /// </summary>
    static MinionWindowController instance;
    ObjectHelper owner;
    // The notice handler the window is subscribed to.
    UIWarningsHandlers notices;
    UIDocument document;
    /// <summary>
    /// Set only for documents created by TryOpen; reconfigured on viewport changes and destroyed
    /// with this component.
    /// </summary>
    PanelSettings ownedSettings;
    MinionWindowView view;
    /// <summary>
    /// clearNoticeOnBook tells the next book to wipe the status line; Wait and the timeout set it,
    /// and a shown refusal clears it so the refusal stays visible.
    /// </summary>
    bool shown, clearNoticeOnBook;
    /// <summary>
    /// The inventory with a pending amount cage order; while non-null, EditReady refuses every
    /// edit.
    /// </summary>
    PlayerInventory cageOrderPlayer;
    /// <summary>
    /// waitUntil is the unscaled time a pending reply times out, with 0 meaning nothing is pending.
    /// </summary>
    float waitUntil, editReadyAt;
    /// <summary>
    /// Last applied screen size and safe area, compared each LateUpdate to spot changes.
    /// </summary>
    int lastWidth, lastHeight;
    Rect lastSafe;

    public bool IsShown { get { return shown; } }
    // The open window's view.
    public MinionWindowView View { get { return view; } }

    // Every minion refusal is one "server.minion." key; sound notices sharing
    // the prefix are not refusals and must not land in the window's status line.
    static bool IsMinionRefusal(string key)
    {
        // For example "server.minion.rename.ok" has the prefix but is in the set, so it is not a
        // refusal; a null or empty key is never one.
        return string.IsNullOrEmpty(key)
            ? false
            : key.StartsWith("server.minion.", StringComparison.Ordinal)
                && !key.StartsWith("server.minion.seed.", StringComparison.Ordinal)
                && !key.StartsWith("server.minion.awake.", StringComparison.Ordinal)
                && !NonRefusalMinionNotices.Contains(key);
    }

    /// <summary>
    /// Exact ordinal matches only; any other key under the prefix and outside the seed and awake
    /// prefixes counts as a refusal.
    /// </summary>
    static readonly HashSet<string> NonRefusalMinionNotices = new HashSet<string>(StringComparer.Ordinal)
    {
        "server.minion.knocked",
        "server.minion.rename.ok",
        "server.minion.slot.done",
        "server.minion.bank.done",
        "server.minion.cage.made",
        "server.minion.cage.done",
        "server.minion.cage.opened",
        "server.minion.cooking.done",
        "server.minion.treat.woken",
        "server.minion.treat.training",
        "server.minion.carry.done",
        "server.minion.to.bank",
        "server.minion.to.team",
    };

    /// <summary>
    /// Does nothing if already attached to the current handler, and detaches from any earlier one
    /// first, so OnServerNotice is never attached twice.
    /// </summary>
    void SubscribeNotices()
    {
        UIWarningsHandlers current = owner != null ? owner.NotificationHandler : null;
        if (notices == current) { return; }
        UnsubscribeNotices();
        notices = current;
        if (notices != null) { notices.ServerNoticeReceived += OnServerNotice; }
    }
    void UnsubscribeNotices()
    {
        if (notices != null) { notices.ServerNoticeReceived -= OnServerNotice; }
        notices = null;
    }
    void OnServerNotice(string key, Func<string> resolve)
    {
        // The text is resolved only after every filter passes.
        if (!shown || view == null || resolve == null || !IsMinionRefusal(key)) { return; }
        string text = resolve();
        if (string.IsNullOrEmpty(text)) { return; }
        // Clearing the wait stops the timeout message from replacing the refusal, and the next
        // book will not wipe it.
        waitUntil = 0f;
        clearNoticeOnBook = false;
        view.ShowNotice(text);
    }

    static PlayerInventory LocalInventory(ObjectHelper helper)
    {
        return helper != null && helper.LocalPlayerObject != null
            ? helper.LocalPlayerObject.GetComponent<PlayerInventory>() : null;
    }

    PlayerAccountInfo LocalAccount()
    {
        return owner != null && owner.LocalPlayerObject != null
            ? owner.LocalPlayerObject.GetComponent<PlayerAccountInfo>() : null;
    }

    // Near the soul warden, a bank NPC, or the inventory's bank NPC.
    public static bool IsNearBank(ObjectHelper helper)
    {
        // The cast to object makes this a plain reference check, skipping any overloaded == on the
        // type.
        GameObject local = (object)helper != null ? helper.LocalPlayerObject : null;
        if (local == null) { return false; }
        PlayerGeneral general = local.GetComponent<PlayerGeneral>();
        Vector3 p = local.transform.position;
        // Checks run in order: the soul warden in the player's scene, any NPC of type "Bank"
        // within 4 units, then the inventory's own bank NPC test; only x and y are used.
        if (general != null && SoulWarden.IsNear(general.PlayerGuild?.player_location_scene_name, p.x, p.y)) { return true; }
        const float npcRange = 4f;
        if (NPCdetails.IsNearType("Bank", p.x, p.y, npcRange)) { return true; }
        return helper.Inventory != null && helper.Inventory.IsNearBankNpc(p.x, p.y, npcRange);
    }

    public static bool TryOpen(ObjectHelper helper,
                               bool warden = false, MinionWindowView.Tab? tab = null)
    {
        PlayerGeneral general = helper != null && helper.LocalPlayerObject != null
            ? helper.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
        IAP_store store = helper != null ? helper.IAP_store_class : null;
        // Fails without the "minions_window" feature or a pets shop layout, so no document is
        // created in those cases.
        if (general == null || !general.FeatureOn("minions_window")
            || store == null || store.PetsShopLayout == null) { return false; }
        if (instance == null)
        {
            UIDocument document = PetsShopController.CreateDocument(helper, store, "MinionsV3");
            if (document == null) { return false; }
            // AddComponent then Bind makes the new component the static instance before OpenAt is
            // called on it.
            MinionWindowController created = document.gameObject.AddComponent<MinionWindowController>();
            created.ownedSettings = document.panelSettings;
            created.Bind(helper, document);
        }
        // Returns true once a window exists, even when OpenAt declines a warden opening.
        instance.OpenAt(warden, tab);
        return true;
    }

    public void Bind(ObjectHelper helper, UIDocument target)
    {
        instance = this;
        owner = helper;
        document = target;
        // The root ignores picking, so only its child elements take pointer input.
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        view = new MinionWindowView(document.rootVisualElement,
            helper != null ? helper.list_of_resourcesDB : null,
            Close, Rename, SetOut);
        // Lists inventory items whose itemID is 29815, or null when the inventory or its list is
        // missing.
        view.CagedItems = () =>
        {
            PlayerInventory inventory = LocalInventory(owner);
            return inventory?.Inventory?.InventoryList?.FindAll(
                i => i.itemID == 29815).ToArray();
        };
        view.MakeCage = MakeCages;
        view.CageFreeSlots = () =>
        {
            PlayerInventory inventory = LocalInventory(owner);
            return inventory != null ? inventory.inventoryFreeSpaces() : 0;
        };
        // Caging and opening go through SendCage, so both are throttled and wait for an answer.
        view.CageMinion = uid => SendCage(inventory => inventory.CmdCageMinion(uid));
        view.OpenCage = uid => SendCage(inventory => inventory.CmdOpenMinionCage(uid));
        view.SmithingLevel = () =>
        {
            PlayerInventory inventory = LocalInventory(owner);
            return inventory != null ? inventory.SmithingLevel : 0;
        };
        view.TreatItem = id =>
        {
            PlayerInventory inventory = LocalInventory(owner);
            return inventory?.Inventory?.InventoryList?.Find(i => i.itemID == id);
        };
        view.Infuse = (uid, draught) =>
        {
            // The shown XP is Item5 of the first draught recipe whose Item2 matches; First throws
            // if no row matches.
            int xp = craftingRecipesDatabase.DraughtRecipes(true)
                .First(row => row.Item2 == draught).Item5;
            ConfirmCooking(false, "ui.minions.infuse.confirm",
                "Use 1 {0} for up to {1} XP?",
                inv => inv.CmdInfuseMinion(uid, (int)draught),
                CraftingData.Local("material.name." + ((int)draught)), xp);
        };
        // Amount held of the matching material, or 0 when the inventory, list or material is
        // missing.
        view.DraughtHeld = draught =>
            owner?.Inventory?.MaterialsList?.Find(m => m.Material_name == draught)?.Amount_held ?? 0;
        view.TreatCount = id =>
        {
            PlayerInventory inventory = LocalInventory(owner);
            return inventory?.Inventory?.InventoryList == null ? 0
                : inventory.Inventory.InventoryList.Count(i => i.itemID == id);
        };
        view.UseTreat = (item, minion, stat) =>
            SendCage(inv => inv.CmdUseMinionTreat(item, minion, stat));
        // Seed breaking and unbinding also need the window open and the warden in reach.
        view.BreakSeed = uid => SendWardenAction(inv => inv.CmdBreakMinionSeed(uid));
        view.Unbind = (uid, _) => SendWardenAction(inv => inv.CmdUnbindMinion(uid));
        view.AtMinionBank = () => IsNearBank(owner);
        view.IsCarried = m => m != null && m.carried;
        view.CarryMinion = CarryMinion;
        view.Account = AccountName;
        view.BuyAwakeningSlot = BuyAwakeningSlot;
        view.BuyCarryPlace = BuyCarryPlace;
        view.NearMinionBank = () => IsNearBank(owner);
        // Selects the bank tab only while shown and near a bank; the result is the view's own
        // answer.
        view.OpenMinionBank = () =>
            shown && IsNearBank(owner) && view.TrySelectBankTab();
        // Sends a carry with 0 as the carry uid; unlike CarryMinion, only SendCage's checks apply
        // here.
        view.MoveToMinionBank = uid =>
            SendCage(inv => inv.CmdCarryMinion(0, uid));
        SubscribeNotices();
        // The window starts hidden until OpenAt.
        KeptWindow.Hide(document.rootVisualElement);
    }

    // The signed-in account, else the helper's local account name.
    string AccountName()
    {
        // Falls back to the helper's local account name only when no authenticated account is
        // known.
        string account = QuickAccessPreferences.AuthenticatedAccount();
        if (account == null)
        {
            if ((object)owner == null) { return null; }
            account = owner.LocalAccountName();
        }
        return account;
    }

    public void Open() { OpenAt(false); }

    // Called when the player leaves the warden's range.
    public static void CloseWarden()
    {
        // Closes only an open window that was opened at the warden.
        if (instance != null && instance.shown && instance.view.AtWarden) { instance.Close(); }
    }

    void OpenAt(bool warden, MinionWindowView.Tab? tab = null)
    {
        if (view == null) { return; }
        // A warden opening needs WardenAvailable; if it fails, the method returns without showing
        // anything.
        view.AtWarden = warden && WardenAvailable();
        if (warden && !view.AtWarden) { return; }
        // Cooking needs its own feature and the minions window's.
        view.CookingOn = CookingAvailable(false);
        if (tab.HasValue) { view.SelectTab(tab.Value); }
        SubscribeNotices();
        // The UI window is registered only on the hidden-to-shown change, matching the single
        // unregister in Close.
        if (!shown && EventSystemManager.Instance != null) { EventSystemManager.Instance.RegisterUIWindow(); }
        shown = true;
        KeptWindow.Show(document.rootVisualElement);
        ApplyViewport();
        view.Loading();
        // Wait sets the deadline before the book request is sent, so LateUpdate can report a
        // missing reply.
        Wait();
        LocalInventory(owner)?.CmdMinionBook();
    }

    public void Close()
    {
        // Closing twice is harmless; the second call returns here, so the server is told only
        // once.
        if (!shown) { return; }
        shown = false;
        waitUntil = 0f;
        clearNoticeOnBook = false;
        view?.Stop();
        KeptWindow.Hide(document.rootVisualElement);
        LocalInventory(owner)?.CmdMinionBookClosed();
        if (EventSystemManager.Instance != null) { EventSystemManager.Instance.UnregisterUIWindow(); }
    }

    void Wait()
    {
        // Example: at unscaled time 100 the deadline is 110, and LateUpdate shows the timeout
        // after 110 unless a book or refusal clears it first.
        waitUntil = Time.unscaledTime + REPLY_SECONDS;
        clearNoticeOnBook = true;
        view.ShowNotice(PetsShopView.Text("ui.difficulty.status.waiting", "Waiting for server..."));
    }

    // No cage order or answer pending, and one edit per EDIT_SECONDS.
    bool EditReady()
    {
        // Example: a rename at time 50 stamps editReadyAt 52.5, and its Wait also blocks edits
        // until the book or a refusal sets waitUntil back to 0.
        if (cageOrderPlayer == null && waitUntil <= 0f
            && Time.unscaledTime >= editReadyAt) { return true; }
        view.ShowNotice(PetsShopView.Text("ui.minions.busy", "One moment, then try again."));
        return false;
    }

    void Rename(int place, string name)
    {
        PlayerInventory inventory = LocalInventory(owner);
        if (inventory == null || !EditReady()) { return; }
        // The stamp and Wait come before the send, so a second click in the same frame is refused.
        editReadyAt = Time.unscaledTime + EDIT_SECONDS;
        Wait();
        inventory.CmdRenameMinion(place, name);
    }

    void SetOut(int[] uids)
    {
        PlayerInventory inventory = LocalInventory(owner);
        if (inventory == null || !EditReady()) { return; }
        editReadyAt = Time.unscaledTime + EDIT_SECONDS;
        Wait();
        inventory.CmdSetMinionsOut(uids);
    }

    void MakeCages(int amount)
    {
        PlayerInventory inventory = LocalInventory(owner);
        if (inventory == null) { return; }
        // A second call while this inventory's order is pending stops smithing instead of ordering
        // again.
        if (cageOrderPlayer == inventory)
        {
            inventory.StopWorldCraft(ProfessionSkill.Smithing);
            return;
        }
        // Without the amount feature a single cage is crafted through the throttled SendCage path.
        if (owner?.PlayerGeneral?.FeatureOn("craft_order_amount_v1") != true)
        {
            SendCage(inv => inv.CmdCraftMinionCage());
            return;
        }
        if (!EditReady()) { return; }
        // This path does not call Wait; the pending order itself blocks edits until
        // CageOrderComplete.
        cageOrderPlayer = inventory;
        view.SetCageCrafting(true);
        inventory.CmdCraftMinionCageOrder(amount);
    }

    // Ends the local player's cage order and shows its result.
    public static void CageOrderComplete(PlayerInventory player, string key)
    {
        // Only the inventory that placed the order ends it; the crafting state is reset even when
        // hidden, but the result is shown only while open.
        if (instance == null || instance.cageOrderPlayer != player) { return; }
        instance.cageOrderPlayer = null;
        instance.view?.SetCageCrafting(false);
        if (instance.shown) { instance.view.ShowNotice(CraftingData.Local(key)); }
    }

    /// <summary>
    /// The common throttled send: needs a local inventory and EditReady, stamps the edit gap,
    /// starts the wait, then runs the command.
    /// </summary>
    void SendCage(Action<PlayerInventory> send)
    {
        PlayerInventory inventory = LocalInventory(owner);
        if (inventory == null || !EditReady()) { return; }
        editReadyAt = Time.unscaledTime + EDIT_SECONDS;
        Wait();
        send(inventory);
    }

    // Only when the last book allowed carrying and the player is near a bank.
    bool CarryMinion(int carryUid, int bankUid)
    {
        PlayerInventory inventory = LocalInventory(owner);
        // Carrying also needs the last book to have allowed it (CarryOn) and a bank in reach.
        if (inventory == null || view == null || !view.CarryOn || !IsNearBank(owner) || !EditReady()) { return false; }
        editReadyAt = Time.unscaledTime + EDIT_SECONDS;
        Wait();
        inventory.CmdCarryMinion(carryUid, bankUid);
        return true;
    }

    bool WardenAvailable()
    {
        PlayerGeneral general = owner?.LocalPlayerObject != null
            ? owner.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
        if (general == null || !general.FeatureOn("minions_window")) { return false; }
        Vector3 p = owner.LocalPlayerObject.transform.position;
        // Needs the minions window feature and the player near the warden in the current scene.
        return SoulWarden.IsNear(general.PlayerGuild?.player_location_scene_name, p.x, p.y);
    }

    // Cooking's feature gates; at the warden also the warden's reach.
    bool CookingAvailable(bool atWarden)
    {
        GameObject local = owner?.LocalPlayerObject;
        PlayerGeneral g = local != null ? local.GetComponent<PlayerGeneral>() : null;
        // Both "cooking_v1" and "minions_window" must be on; the warden range is checked only when
        // atWarden is true.
        if (g == null || !g.FeatureOn("cooking_v1") || !g.FeatureOn("minions_window")) { return false; }
        if (!atWarden) { return true; }
        Vector3 p = local.transform.position;
        return SoulWarden.IsNear(g.PlayerGuild?.player_location_scene_name, p.x, p.y);
    }

    // Warden rules for the seed/unbind commands: open, near the warden,
    // cooking gates on.
    void SendWardenAction(Action<PlayerInventory> send)
    {
        if (shown && CookingAvailable(true)) { SendCage(send); }
    }

    // Re-checks the cooking gates at confirm time, then sends.
    void ConfirmCooking(bool atWarden, string key, string fallback,
        Action<PlayerInventory> send, params object[] values)
    {
        if (!CookingAvailable(atWarden) || !EditReady()) { return; }
        // The message is formatted when the popup asks for it; the confirm re-checks shown and the
        // gates, and SendCage checks EditReady again.
        owner.ShowBuyConfirmation(() => string.Format(
            PetsShopView.Text(key, fallback), values), () =>
        {
            if (shown && CookingAvailable(atWarden)) { SendCage(send); }
        });
    }

    internal static bool IsMarketServer(PlayerGeneral general)
    {
        // Exact, case-sensitive match on "Market".
        return general != null && string.Equals(
            general.serverDifficulty, "Market", StringComparison.Ordinal);
    }

    void BuyAwakeningSlot(int gemSlots)
    {
        PlayerAccountInfo account = LocalAccount();
        // A gemSlots value that no longer matches the view's count is ignored, so a click from an
        // older book does nothing.
        if (account == null || !shown || gemSlots != view.AwakeningGemSlots || !EditReady()) { return; }
        if (account.AwakeningSlotAwaitingBook || account.GemPurchasePending)
        {
            ShowGemRoomPurchaseNotice(account);
            return;
        }
        // No stale status line stays behind the popup.
        view.ShowNotice("");
        Sprite icon = view.AwakeningSlotIcon;
        SharedPopupController.Show(owner,
            () =>
            {
                // Example: with 450 gems held, poor is true, the message reads "You have 450 gems"
                // and the confirm button is locked.
                int held = account != null ? account.PlayerIAPcurrency : 0;
                bool poor = held < 600;
                return new SharedPopupController.Content
                {
                    Title = PetsShopView.Text("ui.minions.slot.unlock.title", "Awakening slot"),
                    Message = poor ? string.Format(PetsShopView.Text("ui.minions.slot.unlock.balance", "You have {0} gems"), held) : null,
                    Icon = icon,
                    Price = 600.ToString(CultureInfo.InvariantCulture),
                    Currency = "gem",
                    ConfirmGem = true,
                    ConfirmLocked = poor,
                    Confirm = PetsShopView.Text("ui.minions.service.unlock", "Unlock"),
                    Cancel = PetsShopView.Text("ui.autogen.Cancel", "Cancel"),
                };
            },
            () =>
            {
                // The confirm re-checks that the window is open, the account is still the local
                // one, the slot count is unchanged and 600 gems are held.
                if (!shown || account == null || account != LocalAccount() || gemSlots != view.AwakeningGemSlots
                    || account.PlayerIAPcurrency < 600) { return; }
                if (!account.RequestAwakeningSlot(gemSlots)) { ShowGemRoomPurchaseNotice(account); }
            },
            null);
    }

    public void BuyCarryPlace(int place)
    {
        string product = MinionRules.CarryProduct(place);
        // Only the next carry place with a known product can be bought.
        if (!shown || product == null || !view.IsNextCarryPlace(place)) { return; }
        PlayerAccountInfo account = LocalAccount();
        if (account == null || !EditReady()) { return; }
        if (account.GemPurchasePending) { ShowGemRoomPurchaseNotice(account); return; }
        if (!ShopController.Install(owner)) { return; }
        // Install ensures a ShopController exists; the search includes inactive children.
        var carrier = owner.GetComponentInChildren<ShopController>(true);
        int price = view.CarryCost;
        view.ShowNotice("");
        // The price is captured now and the offer gets this panel's sorting order.
        carrier.OpenCarryPlaceOffer(place, price, account, document.panelSettings.sortingOrder, () =>
        {
            // Buys only if the place is still next, the price is unchanged and the balance covers
            // it.
            if (!shown || account != LocalAccount() || !view.IsNextCarryPlace(place)
                || price != view.CarryCost
                || account.PlayerIAPcurrency < price) { return; }
            if (!account.RequestGemPurchase(product)) { ShowGemRoomPurchaseNotice(account); }
        });
    }

    void ShowGemRoomPurchaseNotice(PlayerAccountInfo account)
    {
        // A timed-out purchase gets its own notice; any other pending state gets the busy text.
        view.ShowNotice(account.GemPurchaseTimedOut
            ? PlayerAccountInfo.GemRoomTimeoutNotice(account.PendingGemPurchase)
            : PetsShopView.Text("ui.minions.busy", "One moment, then try again."));
    }

    // minions_book's reply. A book without the slotsTailor key marks it as
    // not told (-1), distinct from a told 0.
    public static MinionBookData Book(string json)
    {
        MinionBookData book = JsonUtility.FromJson<MinionBookData>(json);
        // Example: a reply with "slotsTailor":0 keeps 0, while one without the key gets -1.
        if (book != null && !json.Contains("\"slotsTailor\"")) { book.slotsTailor = -1; }
        return book;
    }

    // The last received book and how many books arrived.
    public static string LastBookJson { get; private set; }
    public static int LastBookCount { get; private set; }

    public static void Receive(string json)
    {
        // A whole book drops any half-built chunk assembly.
        partsText = null;
        MinionBookData book = null;
        try
        {
            book = string.IsNullOrEmpty(json) ? null : Book(json);
        }
        catch (ArgumentException)
        {
            // A malformed reply is dropped.
            book = null;
        }

        if (book == null) { return; }
        // The last book and count are recorded even when the window is closed.
        LastBookJson = json;
        LastBookCount++;
        MinionWindowView.LastRuleVersion = book.ruleVersion;

        if (instance == null || !instance.shown) { return; }

        // Read before the reset so the waiting notice is wiped after Show, while a shown refusal
        // survives.
        bool clearNotice = instance.clearNoticeOnBook;
        instance.waitUntil = 0f;
        instance.clearNoticeOnBook = false;
        PlayerGeneral general = instance.owner != null && instance.owner.LocalPlayerObject != null
            ? instance.owner.LocalPlayerObject.GetComponent<PlayerGeneral>() : null;
        instance.view.CageOn = general != null
            && general.FeatureOn("minion_cage");
        instance.view.CageOrderAmountOn = general != null
            && general.FeatureOn("craft_order_amount_v1");
        // Only the player who ordered the cages keeps the crafting state.
        instance.view.SetCageCrafting(instance.cageOrderPlayer != null
            && instance.cageOrderPlayer == LocalInventory(instance.owner));
        instance.view.SpecialStatsOn = general != null
            && general.FeatureOn("minion_special_stats_v1");
        instance.view.WildSeedsOn = general != null
            && general.FeatureOn("minion_wild_seeds_v1");
        instance.view.WildFightPowerOn = general != null
            && general.FeatureOn("minion_wild_fight_power_v1");
        instance.view.TunedPassivesOn = general != null
            && general.FeatureOn("minion_tuned_passives_v1");
        instance.view.CookingOn = instance.CookingAvailable(false);
        // A warden window stays in warden mode only while the warden is still in reach.
        instance.view.AtWarden = instance.view.AtWarden
            && instance.WardenAvailable();
        instance.view.TreatsOn = general != null
            && general.FeatureOn("cooking_treats");
        // Carrying is allowed only when the book's carry value is above 0, which CarryMinion
        // checks.
        instance.view.CarryOn = book.carry > 0;
        instance.view.CarryCapacity = book.carry;
        instance.view.IsCarried = m => m != null && m.carried;
        instance.view.Show(book);
        // Passes on the view's own awakening slot count.
        instance.LocalAccount()?.ReceiveAwakeningSlotCount(instance.view.AwakeningGemSlots);
        if (clearNotice) { instance.view.ShowNotice(""); }
    }

    // Chunked book: parts carry their total and their order; a stray or
    // out-of-order part drops the assembly rather than splicing.
    static StringBuilder partsText;
    static int partsExpected, partsNext;

    public static void ReceivePart(int part, int parts, string text)
    {
        // Example with 3 parts: part 0 starts the buffer, parts 1 and 2 follow, and after part 2
        // the joined text goes to Receive.
        if (text == null || parts <= 0 || part < 0 || part >= parts) { return; }
        if (part == 0)
        {
            partsText = new StringBuilder(text.Length); partsExpected = parts; partsNext = 0;
        }
        else if (partsText == null || partsExpected != parts || partsNext != part)
        {
            partsText = null; return;
        }
        partsText.Append(text);
        if (++partsNext < partsExpected) { return; }
        string joined = partsText.ToString();
        partsText = null;
        Receive(joined);
    }

    void ApplyViewport()
    {
        lastWidth = Screen.width; lastHeight = Screen.height; lastSafe = Screen.safeArea;
        if (ownedSettings != null) { PetsShopController.ConfigurePanel(ownedSettings, lastWidth, lastHeight); }
        // The screen dpi is passed only on phones, otherwise 0.
        view.SetViewport(lastWidth, lastHeight, document.panelSettings.scale, lastSafe,
            UiScale.Phone ? Screen.dpi : 0f);
    }

    // Back dismisses an open warden confirm or bank popup before it closes
    // the window.
    void Back()
    {
        // Each Back press closes one layer: the warden confirm, then the bank popup, then the
        // window.
        if (view.TryDismissWardenConfirm() || view.TryDismissBankPopup()) { return; }
        Close();
    }

    void LateUpdate()
    {
        if (!shown) { return; }
        // Escape is handled first and ends the frame's work for this window.
        if (MenuEscape.MayTakeBack
            && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            Back();
            return;
        }
        // The window closes once the owner or local player is gone.
        if (owner == null || owner.LocalPlayerObject == null) { Close(); return; }
        if (waitUntil > 0f && Time.unscaledTime > waitUntil)
        {
            waitUntil = 0f;
            // A book arriving after the timeout will clear the timeout message.
            clearNoticeOnBook = true;
            view.ShowNotice(PetsShopView.Text("ui.pets.summon.timeout", "No answer from the server. Try again."));
        }
        // The viewport is re-applied only when size or safe area changed since the last apply.
        if (lastWidth != Screen.width || lastHeight != Screen.height || lastSafe != Screen.safeArea)
        {
            ApplyViewport();
        }
    }

    /// <summary>
    /// Re-attaches to notices on enable only after Bind has set an owner.
    /// </summary>
    void OnEnable() { if (owner != null) { SubscribeNotices(); } }
    void OnDisable() { Close(); UnsubscribeNotices(); }

    void OnDestroy()
    {
        // Closes and detaches, releases the static slot only if it is still this, and destroys
        // settings this component owns.
        Close(); UnsubscribeNotices();
        if (instance == this) { instance = null; }
        if (ownedSettings != null) { Destroy(ownedSettings); }
    }
}
