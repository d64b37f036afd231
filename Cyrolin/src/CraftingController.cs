/*
 * Runs a crafting window on its own UI Toolkit document. Install creates a child host with a
 * private copy of the panel settings, and Bind attaches a CraftingView whose callbacks lead back
 * into this controller. Submit checks each order against a fresh read of the player's holdings
 * before it sends an inventory command. Results come back two ways: through Complete, and through
 * chat notices that record a refusal tag or batch counts, but only when the reply names the
 * waiting order. While the window is shown, LateUpdate settles the away state, sets the sorting
 * order, handles Escape, refreshes holdings every quarter second and passes the safe area to the
 * view. Refresh compares a cached snapshot with live state, so the view redraws only what changed
 * unless a refresh is forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;
using MaterialTranslation = material.material_translation;

/// <summary>
/// Owns the dedicated crafting document: binds the catalog, resources, result and button click to the
/// server commands such as <c>CmdCraftRecipe</c>.
/// </summary>
public sealed class CraftingController : MonoBehaviour
{
    /// <summary>
    /// Helper the controller was installed under or last bound to. It supplies the inventory,
    /// stats, player object and recipe database that every read here goes through.
    /// </summary>
    private ObjectHelper owner;
    private UIDocument document;
    private PanelSettings settings;
    private CraftingView view;
    private VisualElement container;
    /// <summary>
    /// Guards window registration: RegisterUIWindow is called only on the hidden-to-shown
    /// transition, so reopening an already shown window does not register it twice.
    /// </summary>
    private bool shown;
    private bool away;                // The window stepped aside while work goes on.
    private uint workRevision;        // Window-open revision taken when the window stepped aside.
    /// <summary>Sorting order used while the window is away at work.</summary>
    public const int AwaySortingOrder = 20;
    /// <summary>
    /// Refusal tag from RefusalReason for the waiting order. Submit clears it and so does every
    /// CompleteOrder; cooking, weave done and weave stopped results also clear it.
    /// </summary>
    private string lastRefusal = "";
    /// <summary>
    /// -1 means no count has arrived yet; a stopped notice sets 0.
    /// </summary>
    private int settledAttempts = -1;  // Batch size taken from the reply.
    /// <summary>
    /// Id of the latest loom, weave or smelt order: a new GUID in "N" form, 32 hex digits. Every
    /// other order kind sets it to empty.
    /// </summary>
    private string pendingOrder = "";

    public bool IsShown => shown;
    /// <summary>
    /// True only while the window is shown and has stepped aside for work.
    /// </summary>
    public bool AtWork => shown && away;
    /// <summary>Reopening can safely restore the retained view. After a rebind it has no root.</summary>
    public static bool IsBuilt => keptInstance != null && keptInstance.view != null
        && !keptInstance.shown && keptInstance.document != null
        && keptInstance.view.Root != null && keptInstance.view.Root.panel != null;

    public static void Install(ObjectHelper helper)
    {
        // The child search includes inactive objects, so a disabled controller still counts as
        // installed. Without a layout asset or shared panel settings nothing is created.
        if (!helper.CraftingLayout || helper.GetComponentInChildren<CraftingController>(true) != null)
            return;
        PanelSettings source = ObjectHelper.FindSharedPanelSettings();
        if (!source) return;

        GameObject host = new GameObject("CraftingV3");
        // Passing false keeps the host's local transform rather than its world position.
        host.transform.SetParent(helper.transform, false);
        CraftingController controller = host.AddComponent<CraftingController>();
        controller.owner = helper;
        // The controller owns this PanelSettings copy and destroys it in OnDestroy.
        controller.settings = UiScale.CreateSettings(source);
        ConfigurePanel(controller.settings, Screen.width);
        // 100 is also the sorting order LateUpdate falls back to when the window is not away and
        // no tutorial is visible.
        controller.settings.sortingOrder = 100;
        controller.document = host.AddComponent<UIDocument>();
        controller.document.panelSettings = controller.settings;
        controller.document.visualTreeAsset = helper.CraftingLayout;
        controller.Bind(helper, controller.document);
    }

    public void Bind(ObjectHelper helper, UIDocument target)
    {
        // Any earlier view is disposed before the new one takes over the same callbacks.
        view?.Dispose();
        owner = helper;
        document = target;
        // Clearing the snapshot makes the next Refresh a full read, with no previous state to
        // compare against.
        holdings = null;
        view = new CraftingView(target.rootVisualElement, helper.craftingRecipesDatabase,
            new Action<int, int>(Submit), new Action(Close));
        view.OpenInfusion = new Action<int>(OpenInfusion);
        // The lambda reads owner when it is called, so it follows a later Bind to another helper.
        view.StopOrder = new Action<ProfessionSkill>(skill => owner.Inventory.PlayerInventory.StopWorldCraft(skill));
        view.OpenSalvageBag = new Action(OpenSalvageBag);
        view.OpenStationStep = new Action<CraftingStations.Station, int>(OpenStationStep);
        view.EnableDesktop(target.panelSettings);
        // The root itself ignores the pointer; only the window's own elements pick events.
        target.rootVisualElement.pickingMode = PickingMode.Ignore;
        container = target.rootVisualElement;
        // Binding always leaves the window hidden; ShowStation or OpenProfession shows it.
        KeptWindow.Hide(container);
        // IsBuilt reads keptInstance, so the most recently bound controller is the one it checks.
        keptInstance = this;
    }

    /// <summary>Delegates to <see cref="UiScale"/>.</summary>
    public static float ConfigurePanel(PanelSettings panel, float viewportWidth)
    {
        // The returned scale is the divisor LateUpdate uses to turn screen pixels into panel
        // units.
        return UiScale.ConfigureMenu(panel, viewportWidth);
    }

    /// <summary>
    /// Open with no profession given defaults to Smithing.
    /// </summary>
    public void Open() { OpenProfession(CraftingProfession.Smithing); }

    public void OpenSmithing() { OpenProfession(CraftingProfession.Smithing); }
    public void OpenAlchemy() { OpenProfession(CraftingProfession.Alchemy); }
    public void OpenMining() { OpenProfession(CraftingProfession.Mining); }
    public void OpenHerbalism() { OpenProfession(CraftingProfession.Herbalism); }
    public void OpenFishing() { OpenProfession(CraftingProfession.Fishing); }

    /// <summary>
    /// While work is pending, only the station already in use may be opened again; anything else
    /// shows a busy warning.
    /// </summary>
    public static bool CanOpenStation(ObjectHelper helper, CraftingStations.Station station,
        CraftingStationVisual target)
    {
        CraftingController instance = helper != null
            ? helper.GetComponentInChildren<CraftingController>(true) : null;
        CraftingView view = instance != null ? instance.view : null;
        bool kitsAtWork = EnchantUpgradePanelController.KitsAtWorkFor(helper);
        // With no kits at work and no pending craft or alchemy work, any station may be opened. A
        // missing controller or view also counts as idle, so view is non-null whenever the next
        // check runs.
        if (!kitsAtWork && (view == null || (!view.Pending && !view.AlchemyWorkPending))) return true;

        // The station visual currently open; Close resets it to null.
        CraftingStationVisual current = CraftingStationVisual.Open;
        // Example: with a smelt pending at the Forge, opening the Loom fails because the station
        // mode differs, so the busy warning shows. Reopening the Forge with no target, or through
        // the same visual, succeeds.
        if (!kitsAtWork && view.StationMode == station
            && (target == null || current == null || current.Kind != station || current == target))
        {
            return true;
        }
        helper.NotificationHandler?.UpdateLocalizedWarnings(() => ArmoryLocalizationHelper.LocalizeWithFallback(
            "server.station.busy", "Finish or stop your current work first."));
        return false;
    }

    public static void OpenStation(ObjectHelper helper, CraftingStations.Station station)
    {
        ShowStation(helper, station, false);
    }

    /// <summary>Opens the forge on its smelting step, keeping the current selection.</summary>
    internal static void ResumeForgeSmelt(ObjectHelper helper)
    {
        ShowStation(helper, CraftingStations.Station.Forge, true);
        helper?.GetComponentInChildren<CraftingController>(true)?.view?.ShowForgeStep(0);
    }

    /// <summary>Opens the forge on its hooks step.</summary>
    internal static void OpenForgeHooks(ObjectHelper helper)
    {
        ShowStation(helper, CraftingStations.Station.Forge, false);
        helper?.GetComponentInChildren<CraftingController>(true)?.view?.ShowForgeStep(2);
    }

    private static void ShowStation(ObjectHelper helper, CraftingStations.Station station, bool keepSelection)
    {
        // The busy check runs before Install. When no controller exists yet, the view counts as
        // idle and the check passes.
        if (helper == null || !CanOpenStation(helper, station, null)) return;
        Install(helper);

        CraftingController instance = helper.GetComponentInChildren<CraftingController>(true);
        if (instance == null || instance.view == null || helper.Inventory == null || helper.PlayerStats == null
            || !instance.EnsureCurrentView())
        {
            return;
        }
        KeptWindow.Show(instance.container);
        if (!instance.shown && EventSystemManager.Instance != null)
            EventSystemManager.Instance.RegisterUIWindow();
        instance.shown = true;
        if (instance.away)    // Reopening brings the window back from work.
        {
            instance.view.ShowWindowAtWork();
            instance.away = false;
            // Balances the unregister that SettleWorkWindow made when the window stepped aside.
            if (EventSystemManager.Instance != null)
                EventSystemManager.Instance.RegisterUIWindow();
        }
        // Holdings are refreshed before the station is set, so the station view starts from
        // current values.
        instance.Refresh(false);
        // keepSelection skips SetStation only when the view is already on that station; a
        // different station always resets.
        if (!keepSelection || instance.view.StationMode != station)
            instance.view.SetStation(station);
    }

    private void OpenStationStep(CraftingStations.Station station, int step)
    {
        // Only the Forge's step 1 is routed here; it opens the kits panel and hands it Close as a
        // callback.
        if (station != CraftingStations.Station.Forge || step != 1) return;
        EnchantUpgradePanelController.OpenForgeKits(owner, new Action(Close));
    }

    private void OpenProfession(CraftingProfession profession)
    {
        if (view == null || owner.Inventory == null || owner.PlayerStats == null) return;
        if (!EnsureCurrentView()) return;
        // Switching to a profession clears any station mode first, so the profession lists show
        // without a station filter.
        if (view.StationMode != CraftingStations.Station.None)
            view.SetStation(CraftingStations.Station.None);
        KeptWindow.Show(container);
        if (!shown && EventSystemManager.Instance != null) EventSystemManager.Instance.RegisterUIWindow();
        shown = true;
        Refresh(false);
        view.SelectProfession(profession);
    }

    private void OpenInfusion(int recipeId)
    {
        // The crafting window closes before the infusion panel opens. A recipe id of 0 opens the
        // panel without a recipe.
        Close();
        if (recipeId == 0) PotionInfusionPanelController.ShowInfusionPanel();
        else PotionInfusionPanelController.ShowRecipe(recipeId);
    }

    private void OpenSalvageBag()
    {
        Close();
        ItemsWindowController.Open();
    }

    private bool EnsureCurrentView()
    {
        // The "crafting" element is looked up in the live document tree each time, because the
        // tree can be replaced under the same UIDocument.
        var currentRoot = document.rootVisualElement?.Q<VisualElement>("crafting");
        if (currentRoot == null) return false;
        // Compares references: the same element means the view is still attached and nothing needs
        // rebinding.
        if (view.Root == currentRoot) return true;

        // The document's tree was rebuilt; rebind the view to the new one.
        container = document.rootVisualElement;
        view = view.Rebind(document.rootVisualElement, owner.craftingRecipesDatabase, document.panelSettings);
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        // A rebound view has not been given any holdings, so the next Refresh must do a full read.
        holdings = null;
        return true;
    }

    public void Close()
    {
        // A running max batch is cancelled even when the window is already hidden.
        view?.CancelMaxBatch();
        if (!shown) return;
        ItemDescriptionBridge.Hide();
        view.Dismiss();
        KeptWindow.Hide(container);
        shown = false;
        CraftingStationVisual.Open = null;
        // Going away already unregistered the window, so unregistering again here would unbalance
        // the count.
        if (!away && EventSystemManager.Instance != null)
            EventSystemManager.Instance.UnregisterUIWindow();
        away = false;
    }

    /// <summary>
    /// Maps a server refusal notice key to a short refusal tag; an unknown key gives an empty tag.
    /// </summary>
    public static string RefusalReason(string chatKey)
    {
        // Several notice keys share one tag. For example "server.smelt.level" and
        // "server.weave.level" both give "level", and any unlisted key gives "".
        return chatKey switch
        {
            "server.craft.no.gold" => "gold",
            "server.craft.level" or "server.smelt.level" or "server.weave.level" => "level",
            "server.craft.bag.full" => "bag",
            "server.not-enough.materials" or "server.smelt.none" or "server.weave.none" => "materials",
            "server.material.cap.full" => "cap",
            "server.smelt.busy" => "busy",
            "server.weave.busy" => "weave_busy",
            "server.station.busy" => "station_busy",
            // Walked away / moved / hurt / wrecked before the item was ready.
            "server.station.far" => "far",
            "server.station.moved" => "moved",
            "server.station.damaged" => "damaged",
            "server.station.dead" => "dead",
            "server.station.stopped" => "station_stopped",
            "server.material_box.busy" => "box_busy",
            "server.material_box.refused" => "box_refused",
            "server.satchel.failed" => "satchel_failed",
            "server.satchel.unavailable" or "server.bundle.unavailable" or "server.expansion.unavailable"
                or "server.weave.unavailable" or "server.smelt.unavailable" or "server.material_box.unavailable" => "unavailable",
            _ => "",
        };
    }

    /// Records the refusal tag of a notice that answers the waiting order.
    private void OnNotice(string key)
    {
        string reason = RefusalReason(key);
        // Notices with no refusal tag are ignored. A tag is stored only when the reply answers the
        // waiting order.
        if (reason != "" && ReplyMatches())
            lastRefusal = reason;
    }

    /// <summary>Handles result notices with arguments for the waiting order.</summary>
    private void OnNoticeVars(string key, string[] args)
    {
        if (!ReplyMatches()) return;
        // In a max batch, smelt, weave and cooking results are counted with CountAttempts(args, 2)
        // and bundle results with CountAttempts(args, 1). A stopped notice settles the batch at
        // zero attempts.
        if (view?.MaxBatchActive == true)
        {
            if (key == "server.smelt.done" || key == "server.weave.done"
                || CookingResultFallback(key) != null)
                settledAttempts = CraftingMaxBatch.CountAttempts(args, 2);
            else if (key == "server.bundle.done")
                settledAttempts = CraftingMaxBatch.CountAttempts(args, 1);
            else if (key == "server.smelt.stopped" || key == "server.weave.stopped"
                || key == "server.bundle.stopped")
            {
                settledAttempts = 0;
            }
        }
        // Bundle results go to their own result line and skip the cooking and smelt handling
        // below.
        if (key == "server.bundle.done" || key == "server.bundle.stopped")
        {
            view?.SetBundleResult(SmeltResultText(key, args));
            return;
        }
        bool cookingStock = key == "server.cooking.stock.result";
        string cookingFallback = CookingResultFallback(key);
        // Any cooking result clears the refusal. Example: stock result with args ["3","1"] and no
        // usable localization gives "Broth made 3. Failed 1.". Text is set only when there are
        // exactly two args.
        if (cookingFallback != null)
        {
            lastRefusal = "";
            string format = ArmoryLocalizationHelper.LocalizeWithFallback(key, cookingFallback);
            if (args != null && args.Length == 2)
            {
                try { view?.SetCookingResult(string.Format(format, args[0], args[1]), cookingStock); }
                catch (FormatException) { view?.SetCookingResult(string.Format(cookingFallback, args[0], args[1]), cookingStock); }
            }
            return;
        }
        if (key == "server.weave.done" || key == "server.weave.stopped") lastRefusal = "";

        string text = SmeltResultText(key, args);
        if (text != null)
            view?.SetSmeltResult(text, args != null && args.Length != 0 && int.TryParse(args[0], out int made) ? made : -1);
    }

    /// <summary>Fallback wording for the cooking result notices.</summary>
    public static string CookingResultFallback(string key)
    {
        // Returns null for any key that is not one of the four cooking results. Callers use that
        // null to tell cooking notices apart.
        if (key == "server.cooking.stock.result") return "Broth made {0}. Failed {1}.";
        if (key == "server.cooking.draught.result") return "Draughts made {0}. Failed {1}.";
        if (key == "server.cooking.treat.result") return "Treats made {0}. Failed {1}.";
        if (key == "server.cooking.meal.result") return "Meals made {0}. Failed {1}.";
        return null;
    }

    // The order each batch reply echoes back. A reply closes the waiting bar only when it names that
    // same order; an untagged reply always does.
    private string replyOrder;

    private bool ReplyMatches()
    {
        // With no view there is nothing waiting to protect, so every reply counts as matching.
        return view == null || ReplyClosesWaiting(replyOrder, pendingOrder);
    }

    /// <summary>
    /// True for a reply that answers the order still waiting, or for an untagged reply.
    /// </summary>
    public static bool ReplyClosesWaiting(string reply, string latestOrder)
    {
        // Example: reply "a1" against latest order "b2" is false, so a late reply to an older
        // order leaves the waiting bar alone. A null reply matches any order.
        return reply == null || reply == latestOrder;
    }

    /// <summary>Stores the order id that the next batch reply answers.</summary>
    public static void SmeltReplyOrder(ObjectHelper helper, string orderId)
    {
        CraftingController it = helper.GetComponentInChildren<CraftingController>(true);
        // A null id is stored as "", which matches the empty pendingOrder that cooking and recipe
        // orders leave.
        if (it != null) it.replyOrder = orderId ?? "";
    }

    /// <summary>
    /// Result lines have a fallback in English so a missing localization never shows a raw key.
    /// </summary>
    public static string SmeltResultText(string key, string[] args)
    {
        // Only the six smelt, weave and bundle keys have a fallback. Any other key returns null,
        // so OnNoticeVars shows nothing for it.
        string fallback = key == "server.smelt.done" ? "Bars made: {0}. Failed: {1}."
            : key == "server.smelt.stopped" ? "Smelting stopped. Bars: {0}. Failed: {1}."
            : key == "server.weave.done" ? "Cloth made: {0}. Failed: {1}."
            : key == "server.weave.stopped" ? "Weaving stopped. Cloth: {0}. Failed: {1}."
            : key == "server.bundle.done" ? "Bundles packed: {0}."
            : key == "server.bundle.stopped" ? "Stopped. Bundles: {0}."
            : null;
        if (fallback == null) return null;
        string format = Assets.SimpleLocalization.LocalizationManager.Localize(key);
        // Localization returning empty text or the key itself counts as missing.
        if (string.IsNullOrEmpty(format) || format == key) format = fallback;
        // Null args become an empty array. A format with placeholders then throws, and the
        // unformatted text is returned instead.
        try { return string.Format(format, args ?? System.Array.Empty<string>()); }
        catch (System.FormatException) { return format; }
    }

    private PlayerGeneral noticeSource;

    /// <summary>Subscribes to the notices of the current player object, moving over when it changes.</summary>
    private void WatchNotices()
    {
        // Submit calls this on every order. The subscription is made on first use and moves only
        // when the player object changes.
        if (noticeSource == owner.PlayerGeneral) return;
        if (noticeSource != null)
        {
            // The old player's handlers are removed first, so one notice is never handled twice.
            noticeSource.ChatNoticeReceived -= OnNotice;
            noticeSource.ChatNoticeVarsReceived -= OnNoticeVars;
        }
        noticeSource = owner.PlayerGeneral;
        if (noticeSource != null)
        {
            noticeSource.ChatNoticeReceived += OnNotice;
            noticeSource.ChatNoticeVarsReceived += OnNoticeVars;
        }
    }

    private void Submit(int recipe, int amount)
    {
        // Per-order reply state is reset before any check, so a rejected order does not leave an
        // older refusal or count behind.
        lastRefusal = "";
        settledAttempts = -1;
        replyOrder = null;
        WatchNotices();
        if (CraftingData.IsLoomItem(recipe))
        {
            craftingRecipe row = CraftingData.LoomRows.FirstOrDefault(r => r.ID == recipe);
            CraftingData live = CraftingData.Read(owner);
            int cloth = 0;
            if (MaterialBoxes.TryGetBundle(recipe, out MaterialTranslation bundleMaterial))
            {
                // For a bundle, the cloth value the view showed, held in holdings, must still
                // equal the live value. Otherwise the order is failed locally and the view
                // refreshed, so the player sees the new amount before retrying.
                cloth = (int)live.BundleCloth(bundleMaterial);
                if (holdings == null || (int)holdings.BundleCloth(bundleMaterial) != cloth)
                {
                    view.Complete(false, "");
                    Refresh(true);
                    return;
                }
            }
            // An empty string from Problem means the order is acceptable; any other text rejects
            // it.
            if (view.StationMode != CraftingStations.Station.Loom || live.Problem(row, amount) != "")
            {
                view.Complete(false, "");
                Refresh(true); // Settle the optimistic lock from the newer live holdings.
                return;
            }
            pendingOrder = Guid.NewGuid().ToString("N");
            var playerInventory = owner.Inventory.PlayerInventory;
            playerInventory.UseWorldCraftFeedback();
            // cloth is 0 unless the recipe is a bundle.
            playerInventory.CmdCraftLoom(pendingOrder, recipe, amount, cloth);
            return;
        }
        int weaveGrade = craftingRecipesDatabase.WeaveGrade(recipe);
        // A negative grade means the recipe is not a weave; the smelt check below follows the same
        // rule.
        if (weaveGrade >= 0)
        {
            craftingRecipe row = CraftingData.WeaveRows[weaveGrade];
            if (CraftingData.Read(owner).Problem(row, amount) != "")
            {
                view.Complete(false, "");
                Refresh(true);
                return;
            }
            var playerInventory = owner.Inventory.PlayerInventory;
            playerInventory.UseWorldCraftFeedback();
            pendingOrder = Guid.NewGuid().ToString("N");
            playerInventory.CmdWeave(pendingOrder, recipe, amount);
            return;
        }
        int smeltGrade = craftingRecipesDatabase.SmeltGrade(recipe);
        if (smeltGrade >= 0)
        {
            craftingRecipe row = craftingRecipesDatabase.SmeltRecipes[smeltGrade];
            if (CraftingData.Read(owner).Problem(row, amount) != "")
            {
                view.Complete(false, "");
                Refresh(true); // Settle the optimistic lock from the newer live holdings.
                return;
            }
            pendingOrder = Guid.NewGuid().ToString("N");
            owner.Inventory.PlayerInventory.UseWorldCraftFeedback();
            owner.Inventory.PlayerInventory.CmdSmelt(pendingOrder, recipe, amount);
            return;
        }
        // Cooking and plain recipe orders carry no order id, so their replies are matched against
        // an empty id.
        pendingOrder = "";
        if (CraftingData.IsStock(recipe))
        {
            // Stock recipes index from an offset. Example: recipe 9203 reads StockRows[3].
            // Draughts below do the same from 9400.
            craftingRecipe row = CraftingData.StockRows[recipe - 9200];
            CraftingData live = CraftingData.Read(owner);
            var (stock, meat) = live.StockIngredients(row);
            // The stock and meat pair the view showed must equal the live pair; those same values
            // are then sent with the command.
            if (holdings == null || (stock, meat) != holdings.StockIngredients(row)
                || live.Problem(row, amount) != "")
            {
                view.Complete(false, "");
                Refresh(true);
                return;
            }
            owner.Inventory.PlayerInventory.UseWorldCraftFeedback();
            owner.Inventory.PlayerInventory.CmdCookStock(recipe, amount, (int)stock, (int)meat);
            return;
        }
        if (CraftingData.IsDraught(recipe))
        {
            craftingRecipe row = CraftingData.DraughtRows[recipe - 9400];
            CraftingData live = CraftingData.Read(owner);
            if (holdings == null || !holdings.SameDraughtIngredients(live, row)
                || live.Problem(row, amount) != "")
            {
                view.Complete(false, "");
                Refresh(true);
                return;
            }
            var (bottle, herb) = live.DraughtIngredients(row);
            owner.Inventory.PlayerInventory.UseWorldCraftFeedback();
            owner.Inventory.PlayerInventory.CmdCookDraught(recipe, amount, (int)bottle, (int)herb);
            return;
        }
        if (CraftingData.IsTreat(recipe) || CraftingData.IsMeal(recipe))
        {
            // Every meal uses the first meal row. Treats are located through the recipe database.
            craftingRecipe row = CraftingData.IsMeal(recipe)
                ? CraftingData.MealRows[0]
                : CraftingData.TreatRows[craftingRecipesDatabase.TreatIndex(recipe)];
            if (CraftingData.Read(owner).Problem(row, amount) != "")
            {
                view.Complete(false, "");
                Refresh(true);
                return;
            }
            owner.Inventory.PlayerInventory.UseWorldCraftFeedback();
            owner.Inventory.PlayerInventory.CmdCookTreat(recipe, amount);
            return;
        }
        craftingRecipe it = owner.craftingRecipesDatabase.FetchCraftingRecipe_by_ID(recipe);
        // Rejects unknown recipes, results listed as retired jewels and orders that fail the live
        // holdings check.
        if (it == null || craftingRecipesDatabase.IsRetiredJewel(it.ItemID_crafted_result)
            || CraftingData.Read(owner).Problem(it, amount) != "")
        {
            view.Complete(false, "");
            Refresh(true); // Settle the optimistic lock from the newer live holdings.
            return;
        }
        var craft = owner.PlayerGeneral;
        // With "craft_price_v1" on, the priced command also sends whether recipe bars were on in
        // the last snapshot, false when no snapshot exists.
        if (craft?.FeatureOn("craft_price_v1") == true)
            owner.Inventory.PlayerInventory.CmdCraftRecipePriced(recipe, amount, holdings?.RecipeBarsOn == true);
        else
            owner.Inventory.PlayerInventory.CmdCraftRecipe(recipe, amount);
    }

    internal bool CompleteOrder(bool success, int recipe)
    {
        if (view == null) return false;
        // The view is completed only for a reply that answers its pending recipe and the waiting
        // order. Other replies still fall through to the reset below.
        if (view.AnswersPending(recipe) && ReplyMatches())
        {
            if (view.MaxBatchActive)
                view.CompleteMaxBatch(success, lastRefusal, settledAttempts);
            else
                view.Complete(success, !success || CraftingData.IsCooking(recipe)
                    || view.PendingBundle
                    || craftingRecipesDatabase.WeaveGrade(recipe) >= 0 ? lastRefusal : "");
        }
        // After every completion reply the refusal and reply order are cleared and holdings are
        // reread in full.
        lastRefusal = "";
        replyOrder = null;
        Refresh(true);
        // True whenever a view exists, whether or not this reply answered the pending order.
        return true;
    }

    public static bool Complete(ObjectHelper helper, bool success, int recipe)
    {
        // False when the helper has no controller or the controller has no view.
        return helper.GetComponentInChildren<CraftingController>(true)?.CompleteOrder(success, recipe) == true;
    }

    /// <summary>
    /// Together, the fields below record exactly what the last Refresh read. HoldingsMatch compares
    /// against them to skip redundant redraws.
    /// </summary>
    private CraftingData holdings;   // Snapshot of holdings last pushed to the view, for change detection
    /// <summary>
    /// Object references are kept so that a replaced stats, inventory or materials object forces a
    /// reread even when its values look equal.
    /// </summary>
    private ObjectHelper holdingsOwner;
    private PlayerStats holdingsStats;
    private Inventory holdingsInventory;
    private PlayerInventory holdingsPlayerInventory;
    private List<material> holdingsMaterials;
    private ProfessionData holdingsProfessions;
    private readonly List<int> knownInfusions = new List<int>();
    private readonly List<int> knownInfusionParts = new List<int>();
    /// <summary>
    /// Name and amount pairs copied from the materials list, so changes inside the same list object
    /// are still detected.
    /// </summary>
    private readonly List<KeyValuePair<MaterialTranslation, int>> materialValues
        = new List<KeyValuePair<MaterialTranslation, int>>();

    // Rereads the holdings and pushes them to the view, unless nothing changed and no refresh is forced.
    private void Refresh(bool force)
    {
        PlayerStats stats = owner.PlayerStats;
        Inventory inventory = owner.Inventory;
        PlayerInventory playerInventory = inventory.PlayerInventory;
        List<material> materials = inventory.MaterialsList;
        int freeSlots = playerInventory.inventoryFreeSpaces();
        // Without force, a frame where nothing changed does no further work.
        if (!force && HoldingsMatch(stats, inventory, playerInventory, materials, freeSlots)) return;

        CraftingData previous = holdings;
        holdings = CraftingData.Read(owner);
        // Costs are redrawn when the recipe database reports the recipe-bars setting changed.
        bool recipeBars = owner.craftingRecipesDatabase?.SetRecipeBars(holdings.RecipeBarsOn) == true;
        bool alchemyTable = owner.craftingRecipesDatabase?.SetEssenceAlchemy(holdings.EssenceAtTable) == true;
        alchemyTable |= owner.craftingRecipesDatabase?.SetHookSmithing(holdings.HooksAtForge) == true;
        // The alchemy, hook and box flags also redraw the lists when they differ from the previous
        // snapshot, even if the setters report no change.
        alchemyTable |= previous != null && (previous.EssenceAtTable != holdings.EssenceAtTable
            || previous.BoxesGone != holdings.BoxesGone || previous.HooksAtForge != holdings.HooksAtForge);
        // A missing previous snapshot counts as 0 or false. Example: previous null and SmeltRows()
        // 3 gives 0 != 3, so the lists are rebuilt.
        bool show = (previous?.SmeltRows() ?? 0) != holdings.SmeltRows()
            || (previous?.WeaveVisibility() ?? 0) != holdings.WeaveVisibility()
            || (previous?.WorldCraftOn == true) != holdings.WorldCraftOn
            || (view.StationMode == CraftingStations.Station.Loom && !holdings.SameLoomRecipes(previous))
            || alchemyTable;
        // Infusions redraw on the first read, and afterwards only when the switch or the known
        // recipe and part ids change.
        bool infusions = previous == null
            || previous.InfusionsEnabled != holdings.InfusionsEnabled
            || !SameKnowledge(holdings.InfusionKnowledge?.discoveredRecipeIDs, knownInfusions)
            || !SameKnowledge(holdings.InfusionKnowledge?.knownPartIDs, knownInfusionParts);
        // The knowledge copies are taken after the comparison above, so that comparison still sees
        // the old values.
        CopyKnowledge(holdings.InfusionKnowledge?.discoveredRecipeIDs, knownInfusions);
        CopyKnowledge(holdings.InfusionKnowledge?.knownPartIDs, knownInfusionParts);
        holdingsOwner = owner;
        holdingsStats = stats;
        holdingsInventory = inventory;
        holdingsPlayerInventory = playerInventory;
        holdingsMaterials = materials;
        holdingsProfessions = owner.PlayerGeneral?.Professions;
        materialValues.Clear();
        foreach (material held in materials)
            materialValues.Add(new KeyValuePair<MaterialTranslation, int>(held.Material_name, held.Amount_held));
        // On the first read, costs redraw only when cooking is on. Later reads redraw them when a
        // cooking list's visibility or its ingredients change.
        bool cook = previous == null
            ? holdings.CookingOn
            : previous.StockVisibility() != holdings.StockVisibility()
              || previous.DraughtVisibility() != holdings.DraughtVisibility()
              || previous.TreatsOn != holdings.TreatsOn || previous.MealsOn != holdings.MealsOn
              || !holdings.SameStockIngredients(previous)
              || !previous.SameDraughtIngredients(holdings);
        // Costs are pushed before the main refresh; infusions and lists follow it.
        if (recipeBars || cook) view.RefreshCosts(holdings);
        view.Refresh(holdings);
        if (infusions) view.RefreshInfusions();
        if (show) view.RefreshLists();
    }

    private static void CopyKnowledge(List<int> current, List<int> snapshot)
    {
        snapshot.Clear();
        if (current != null) snapshot.AddRange(current);
    }

    private static bool SameKnowledge(List<int> current, List<int> snapshot)
    {
        // A null list counts as empty. The comparison is order-sensitive: [1,2] against [2,1]
        // differs.
        if ((current?.Count ?? 0) != snapshot.Count) return false;
        for (int i = 0; i < snapshot.Count; i++)
        {
            if (current[i] != snapshot[i]) return false;
        }
        return true;
    }

    private bool HoldingsMatch(PlayerStats stats, Inventory inventory, PlayerInventory playerInventory,
        List<material> materials, int freeSlots)
    {
        // Cheap reference and number checks come first. Any mismatch forces a full reread.
        if (holdings == null || owner != holdingsOwner || stats != holdingsStats || inventory != holdingsInventory
            || playerInventory != holdingsPlayerInventory || materials != holdingsMaterials
            || stats.PlayerLevel != holdings.Level || playerInventory.Gold != holdings.Gold
            || freeSlots != holdings.FreeSlots || materials.Count != materialValues.Count)
        {
            return false;
        }
        var gate = owner.PlayerGeneral;
        if (!holdings.LoomFlagsMatch(gate)
            || holdings.WorldCraftOn != (gate?.FeatureOn("world_craft_feedback_v1") == true)
            || holdings.TailoringOn != (holdings.WorldCraftOn && gate?.FeatureOn("tailoring_v1") == true)
            || holdings.InfusionsEnabled != (gate?.FeatureOn("potion_infusion_v1") == true)
            || holdings.CookingOn != (gate?.FeatureOn("cooking_v1") == true)
            || holdings.CookBatchOn != (gate?.FeatureOn("cook_batch_50") == true)
            || holdings.CraftOrderAmountOn != (gate?.FeatureOn("craft_order_amount_v1") == true)
            || holdings.TreatsOn != (gate?.FeatureOn("cooking_treats") == true)
            || holdings.MealRunning != WorkMealHud.Running
            || holdings.MealsOn != (gate?.FeatureOn("cooking_meals") == true)
            || holdings.SmeltOn != (gate?.FeatureOn("smelt_v1") == true)
            || holdings.RecipeBarsOn != (gate?.FeatureOn("recipe_bars_v1") == true)
            || holdings.EssenceAtTable != CraftingData.EssenceShown(gate)
            || holdings.BoxesGone != CraftingData.BoxesHidden(gate)
            || holdings.HooksAtForge != CraftingData.HooksShown(gate)
            || holdings.MiningRound3On != CodeSwitches.MiningRound3On || gate?.Professions != holdingsProfessions
            || !SameKnowledge(gate?.potionInfusionData?.discoveredRecipeIDs, knownInfusions)
            || !SameKnowledge(gate?.potionInfusionData?.knownPartIDs, knownInfusionParts))
        {
            return false;
        }
        // The counts are already known to be equal here, so the lists are compared pair by pair.
        for (int i = 0; i < materials.Count; i++)
        {
            if (materials[i].Material_name != materialValues[i].Key || materials[i].Amount_held != materialValues[i].Value)
                return false;
        }
        return true;
    }

    private void Update()
    {
        // Runs every frame while a view exists, shown or not.
        if (view == null) return;
        if (view.MaxBatchActive)
        {
            // A max batch is cancelled on disconnect, or when the notices being watched are no
            // longer the current player's, since batch counts arrive through those notices.
            if (!NetworkClient.isConnected || noticeSource == null || noticeSource != owner.PlayerGeneral)
                view.CancelMaxBatch();
            else if (view.MaxBatchReady)
            {
                // Holdings are reread before each batch step, so the step starts from current
                // values.
                Refresh(false);
                view.AdvanceMaxBatch();
            }
        }
        // Unscaled time keeps pending expiry unaffected by time scale.
        view.ExpirePending(Time.unscaledTime);
    }

    /// <summary>
    /// Moves the window away while work goes on and back when the work ends. Returns false when the
    /// window was closed instead because the player may not return to it.
    /// </summary>
    private bool SettleWorkWindow()
    {
        // Nothing to do when the view's work state already matches the window's.
        if (view.AtWork == away) return true;
        if (view.AtWork)
        {
            // The window-open revision at this moment is kept for the return check below.
            workRevision = EventSystemManager.WindowOpenRevision;
            away = true;
            if (EventSystemManager.Instance != null)
                EventSystemManager.Instance.UnregisterUIWindow();
            return true;
        }
        Transform player = owner != null && owner.PlayerGeneral != null ? owner.PlayerGeneral.transform : null;
        if (StationWindowRule.Returns(view.WorkStoppedBy, StationWindowRule.AtStation(view.StationMode, player),
            EventSystemManager.WindowOpenRevision, workRevision))
        {
            away = false;
            if (EventSystemManager.Instance != null)
                EventSystemManager.Instance.RegisterUIWindow();
            return true;
        }
        // The result line is read before Close, because Close dismisses the view.
        string line = view.WorkResultLine;
        Close();
        ArmoryLocalizationHelper.ShowWarning(owner, line, false);
        // False tells LateUpdate to stop for this frame, since the window has just closed.
        return false;
    }

    private void LateUpdate()
    {
        if (!shown) return;
        if (!SettleWorkWindow()) return;
        if (settings != null)
        {
            // Stay just below a visible tutorial popup.
            TutorialPopupController tutorial = owner.tutorialPopup;
            // Example: a visible tutorial at order 150 puts this window at 149. Otherwise it uses
            // 20 while away and 100 when not.
            settings.sortingOrder = tutorial != null && tutorial.IsVisible()
                && tutorial.uiDocument?.panelSettings != null
                    ? tutorial.uiDocument.panelSettings.sortingOrder - 1
                    : away ? AwaySortingOrder : 100;
        }
        // Escape is ignored while the window is away.
        if (!away && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            // Escape first dismisses an open sub-view; otherwise it closes the window.
            if (!view.Dismiss()) Close();
            return;
        }
        // Holdings, alchemy and work display are refreshed at most every 0.25 seconds of unscaled
        // time.
        if (Time.unscaledTime > nextRefresh)
        {
            nextRefresh = Time.unscaledTime + 0.25f;
            Refresh(false);
            view.TickAlchemy();
            view.RefreshWork();
        }
        var safe = Screen.safeArea;
        float scale = ConfigurePanel(document.panelSettings, Screen.width);
        // The safe area is converted to panel units. Example: at scale 2, a safe width of 2400
        // pixels becomes 1200.
        view.SetSafeArea(new Rect(safe.x / scale, safe.y / scale, safe.width / scale, safe.height / scale),
            new Vector2(Screen.width / scale, Screen.height / scale));
    }

    /// <summary>
    /// Starts at 0, so the first shown LateUpdate refreshes at once.
    /// </summary>
    private float nextRefresh;

    private void OnDisable()
    {
        // A disabled window is closed, which also releases its window registration.
        Close();
    }

    private void OnDestroy()
    {
        Close();
        // Only the controller that is still kept clears the static reference.
        if (keptInstance == this) keptInstance = null;
        if (noticeSource != null)
        {
            noticeSource.ChatNoticeReceived -= OnNotice;
            noticeSource.ChatNoticeVarsReceived -= OnNoticeVars;
        }
        view?.Dispose();
        // Only the PanelSettings created in Install is destroyed; a controller set up through Bind
        // alone has none.
        if (settings != null) Destroy(settings);
    }

    // The most recently bound crafting controller.
    private static CraftingController keptInstance;
}
