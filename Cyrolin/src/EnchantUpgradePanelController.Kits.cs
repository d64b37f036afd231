/*
 * Paints and runs the kit-making side of the smithing panel. It shows the chosen kit's picture,
 * stats, bar cost and batch size, and checks smithing level, bars and bag room before a craft.
 * MakeOrStopKits sets kitQuantity and kitsRemaining and calls SendKitCraft. SendKitCraft stores
 * smithPending, clears smithResult and smithNotice, then sends one kit craft through the player
 * inventory. While a batch runs, RenderKitWork hides the window behind a small strip; when the
 * batch ends it either reopens the window or closes it with the result. RefreshSmithAction and
 * RefreshSmithActionIcon paint each action card's cost and payment tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class EnchantUpgradePanelController : MonoBehaviour
{
    /// <summary>
    /// Repaints the whole kit plan from smithMakeAction, smithGrade and the hero's smithing level.
    /// When ReadKit gives null for the preview's meta, a kit built straight from grade and level is
    /// used instead.
    /// </summary>
    private void RefreshKitPlan(bool hasBar, int held, bool locked)
    {
        SmithAction kitAction = smithMakeAction;
        SmithKit kit = SmithingRules.ReadKit(KitPreview(kitAction).meta_data) ??
                       new SmithKit { g = smithGrade, lv = HeroSmithingLevel };
        // A negative tier turns the gear and corruption values into dashes and clears the
        // corruption tooltip.
        int tier = SmithingRules.KitTopTier(kitAction, kit);
        // Null when the kit can be made now; otherwise the first blocking reason from
        // KitCraftProblem, without the tier hint used for HUD warnings.
        string gate = KitCraftGate(kitAction);

        // Kit head, then the summary lines.
        SetKitPicture(smithPlan.Q("eu-kit-plan-slot"), kitAction,
                      KitPageSmall ? 64f : KitHeadSlot);
        smithPlan.Q<Label>("eu-kit-plan-name").text =
            string.Format(T("ui.smith.kit.name", "{0} kit"), SmithName(kitAction));
        smithPlan.Q<Label>("eu-kit-plan-made").text =
            $"{KitPurpose(kitAction)} · {string.Format(T("ui.minions.cage.youhave", "You have {0}"), HeldKits(kitAction).Count)}";

        // The out flag picks the caption: quality when set, level otherwise.
        int best = PlayerInventory.KitGearTop(kitAction, kit, out bool pattern);
        SetKitStat("tier", tier < 0 ? "-" : best.ToString(),
                   pattern
                       ? T("ui.smith.kit.stat.quality", "Gear quality up to")
                       : T("ui.smith.kit.stat.level", "Gear level up to"));
        SetKitStat("lock", tier < 0 ? "—" : $"{Pct(PlayerInventory.KitFirstTryCorruptionChance(kitAction, kit))}%",
                   T("ui.smith.kit.first_try_corruption", "Corruption chance"));
        // The conditions behind the corruption chance show on hover rather than print.
        smithPlan.Q("eu-kit-stat-lock").tooltip = tier < 0
            ? ""
            : PlayerInventory.KitFirstTryConditions(kitAction);

        // Also records kitMealRunning, which RefreshKitMealState compares against on later polls.
        RefreshKitChance(WorkMealHud.Running);

        // The need band: the bars, and how many kits the craft makes.
        RefreshKitCosts(hasBar, held);
        // Sets the field without raising its change event, so repainting does not feed back into a
        // quantity change.
        kitQuantityField.SetValueWithoutNotify(kitQuantity);
        PanelWindowSizing.CraftLock(kitLess, locked, top: false);
        PanelWindowSizing.CraftLock(kitMore, locked, top: false);
        // The minus button dims at 1 and the plus button at KitPickerLimit, but only while
        // unlocked; when locked, CraftLock handles both.
        kitLess.EnableInClassList("st-dim", !locked && kitQuantity <= 1);
        kitMore.EnableInClassList("st-dim", !locked && kitQuantity >= KitPickerLimit);

        // A batch counts as running only with a craft request pending and kits still owed; the
        // button then reads Stop and is never dimmed.
        bool makingKits = (smithPending != null && smithPending.Craft) && kitsRemaining > 0;
        bool dim = !makingKits && (locked || gate != null);
        // A shortfall of bars is said once on this button; the stat line keeps
        // the standing need.
        bool bars = atForge && gate != null &&
                    gate == T("server.smith.no_bars", "Not enough bars.");
        // Example at the forge, not locked: gate "Not enough bars." gives "Missing materials"; any
        // other gate gives "Make kit" and the reason goes to the notice. Away from the forge, the
        // gate text itself becomes the label.
        smithMakeButton.text = makingKits
            ? ProfessionsView.T("craft.stop", "Stop")
            : locked
                ? T("ui.smith.kit.making", "Making…")
                : bars ? CraftingData.Text("missing.materials", "Missing materials")
                       : (atForge ? null : gate) ?? T("ui.smith.kit.make", "Make kit");
        // The notice receives the gate only at the forge, when unlocked and not a bar shortfall,
        // so no reason is shown twice.
        RefreshSmithNotice(atForge && !locked && !bars ? gate : null);
        smithMakeButton.EnableInClassList("ll-btn-main", !dim);
        smithMakeButton.EnableInClassList("ll-btn-locked", dim);
        PanelWindowSizing.CraftLock(smithMakeButton, dim, top: false);
    }

    /// <summary>
    /// The default arm covers AddMod and any action not listed.
    /// </summary>
    private static string KitPurpose(SmithAction action) => action switch
    {
        SmithAction.RerollAll => T("ui.smith.kit.purpose.rerollAll", "Changes every mod of gear"),
        SmithAction.RerollOne => T("ui.smith.kit.purpose.rerollOne", "Changes one mod of gear"),
        SmithAction.Polish    => T("ui.smith.kit.purpose.polish", "Raises the quality of gear by 1"),
        SmithAction.EnchantMove => T("ui.smith.kit.purpose.enchantMove", "Moves an enchant to other gear"),
        _                      => T("ui.smith.kit.purpose.addMod", "Adds a third mod to gear")
    };

    /// <summary>
    /// A work meal starting or ending repaints nothing by itself, so the screen
    /// polls it here and redraws the chance tile when it changes.
    /// </summary>
    private void RefreshKitMealState()
    {
        // Only polls while the kit page is open and its meal icon exists.
        if (!smith || !smithMaking || kitMealIcon == null) return;

        bool running = WorkMealHud.Running;
        if (running == kitMealRunning) return;
        RefreshKitChance(running);
    }

    private void RefreshKitChance(bool mealRunning)
    {
        // Recorded first, so the poll above sees the painted state even if a later step fails.
        kitMealRunning = mealRunning;
        // The chance at the kit's craft level, and the meal's share on top.
        double baseChance = SmithingRules.KitCraftChance(
            HeroSmithingLevel, SmithingRules.KitCraftLevel(smithMakeAction, smithGrade));
        double chance = mealRunning
            ? craftingRecipesDatabase.WorkMealChance(baseChance, 0.95)
            : baseChance;

        SetKitStat("chance", Pct(chance) + "%",
                   T("ui.smith.kit.stat.chance", "Craft success"));

        // A running meal shows its icon only when the base chance is above zero.
        bool boosted = mealRunning && baseChance > 0.0;
        kitMealIcon.style.display = boosted ? DisplayStyle.Flex : DisplayStyle.None;
        if (boosted) AtlasIcon.Set(kitMealIcon, WorkMealHud.Icon, true);
    }

    private void RefreshKitCosts(bool hasBar, int held)
    {
        // Example: quantity 3 of a kit needing 5 bars gives a need of 15.
        int need = kitQuantity * SmithingRules.KitBars(smithMakeAction);
        VisualElement host = smithMake.Q("eu-kit-cost-slot");
        // The grade and the page size pick the tile, so either changing
        // rebuilds the slot.
        string key = hasBar ? $"{smithGrade}:{KitPageSmall}" : "";
        // The host starts with no userData, so the first call always builds or clears the slot.
        if (host.userData as string != key)
        {
            host.userData = key;
            host.Clear();
            // The tile is built with a count of 0, and its count label is then removed.
            if (hasBar)
                // The tile shows the bar alone; the need and have lines carry the counts.
                PlaceKitTile(host,
                    InventoryGridView.BuildCountTile("eu-kit-cost-tile",
                        BarIcon(smithGrade), 0, "eu-kit-cost-count"),
                    KitPageSmall ? KitCostSlotSmall : 56f, true)
                    .Q<Label>("eu-kit-cost-count")?.RemoveFromHierarchy();
        }

        // Only the bar's name is used here; the held count comes in as a parameter.
        smithMake.Q<Label>("eu-kit-cost-name").text =
            KitBar(smithGrade, out bool _, out int _);
        smithMake.Q<Label>("eu-kit-cost-need").text =
            string.Format(T("ui.smith.gate.kit.short", "Needs {0}"), need.ToString("N0"));
        Label have = smithMake.Q<Label>("eu-kit-cost-have");
        have.text = string.Format(T("ui.minions.cage.youhave", "You have {0}"), held.ToString("N0"));
        // Held below the total need marks both the have line and the cost band as missing.
        have.EnableInClassList("bad", held < need);
        smithMake.Q("eu-kit-cost").EnableInClassList("st-missing", held < need);
    }

    /// <summary>
    /// Relies on the layout naming labels eu-kit-stat-{stat}-value and eu-kit-stat-{stat}-caption.
    /// </summary>
    private void SetKitStat(string stat, string value, string caption)
    {
        smithPlan.Q<Label>($"eu-kit-stat-{stat}-value").text = value;
        smithPlan.Q<Label>($"eu-kit-stat-{stat}-caption").text = caption;
    }

    /// <summary>
    /// A display-only item with the action's kit id, zeroed fields and meta for a kit of the
    /// current grade and hero level.
    /// </summary>
    private InventoryItem KitPreview(SmithAction action) => new InventoryItem(
        SmithingRules.KitItemId(action), 0, new List<int>(), 0, 0, 0, 0, 0,
        SmithingRules.KitMeta(new SmithKit { g = smithGrade, lv = HeroSmithingLevel }));

    /// <summary>
    /// The kits in hand for one action, highest level first, then lowest grade.
    /// </summary>
    private List<InventoryItem> HeldKits(SmithAction action) =>
        (helper.Inventory.InventoryList ?? new List<InventoryItem>())
            .Where(i => i != null && SmithingRules.KitActionOf(i.itemID) == action)
            .OrderByDescending(i => SmithingRules.ReadKit(i.meta_data)?.lv ?? 0)
            .ThenBy(i => SmithingRules.ReadKit(i.meta_data)?.g ?? 0)
            .ToList();

    /// <summary>
    /// Scans from the highest grade down to 1 for a bar the hero holds and has the level for. Grade
    /// 0 is never tested and is returned when nothing matches.
    /// </summary>
    private int BestKitGrade()
    {
        for (int g = SmithingRules.BAR_GRADES.Length - 1; g > 0; g--)
        {
            KitBar(g, out bool hasBar, out int held);
            if (hasBar && held > 0 &&
                HeroSmithingLevel >= SmithingRules.GRADE_LEVELS[g])
                return g;
        }
        return 0;
    }

    /// <summary>
    /// Null when the grade has no bar material.
    /// </summary>
    private Sprite BarIcon(int grade)
    {
        if (!SmithingRules.BarMaterial(grade, out material.material_translation bar))
            return null;
        return helper.list_of_resourcesDB.getItemIcon(bar);
    }

    /// <summary>
    /// One kit as a real item tile, the same tile the bag uses.
    /// </summary>
    private Button KitTile(VisualElement host, InventoryItem item, float side) => PlaceKitTile(
        host, InventoryGridView.BuildTile(item, host.name + "-item",
            helper.ItemDatabase.FetchItemByID, null, null), side, false);

    /// <summary>
    /// Makes the tile a fixed square of the given side that cannot be focused or clicked, including
    /// every descendant, then adds it to the host. The material flag is passed to ApplyFlow.
    /// </summary>
    private static Button PlaceKitTile(
        VisualElement host, Button tile, float side, bool material)
    {
        tile.AddToClassList("items-bag-tile");
        tile.style.minWidth = tile.style.minHeight = tile.style.width = tile.style.height = side;
        tile.style.flexShrink = 0;
        tile.focusable = false;
        // The tile is a picture only; clicks pass through it.
        tile.pickingMode = PickingMode.Ignore;
        tile.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
        host.Add(tile);
        InventoryTilePresentation.ApplyFlow(tile, true, material, false, null, 0f);
        return tile;
    }

    private void AddHeldBadge(VisualElement tile, int count)
    {
        // A zero or negative count adds no badge.
        if (count <= 0) return;
        VisualElement badge = Label(tile, "x" + count, "eu-kit-held-badge");
        badge.name = tile.name + "-held";
        badge.pickingMode = PickingMode.Ignore;
    }

    /// <summary>
    /// Returns "-" with held 0 when the grade has no bar. Otherwise it returns the bar's localized
    /// name, falling back to the enum name, and the held count from the materials list, which is 0
    /// when the list is null or has no entry.
    /// </summary>
    private string KitBar(int grade, out bool hasBar, out int held)
    {
        held = 0;
        hasBar = SmithingRules.BarMaterial(grade, out material.material_translation bar);
        if (!hasBar) return "-";
        material mat = helper.Inventory.MaterialsList?.Find(m => m != null &&
            m.Material_name == bar);
        held = mat?.Amount_held ?? 0;
        return Plain(T($"material.name.{(int)bar}", bar.ToString()));
    }

    private string KitCraftGate(SmithAction action) => KitCraftProblem(action, hudNotice: false);

    /// <summary>
    /// Checks run in order: level, bar existence, bars for a single kit, then a free bag slot. Only
    /// the first failure is returned, and the bar check ignores the batch size.
    /// </summary>
    private string KitCraftProblem(SmithAction action, bool hudNotice)
    {
        int level = SmithingRules.KitCraftLevel(action, smithGrade);
        if (HeroSmithingLevel < level)
            return CraftingData.WithTierHint(
                string.Format(T("ui.smith.gate.level", "Smithing {0} needed"), level),
                level, HeroHighestTier, hudNotice);
        KitBar(smithGrade, out bool hasBar, out int held);
        if (!hasBar) return T("server.smith.bar_missing", "This bar is not in the game yet.");
        if (held < SmithingRules.KitBars(action))
            return T("server.smith.no_bars", "Not enough bars.");

        // A kit is stock you carry, so a full bag stops the craft before the
        // server would refuse it for lack of room.
        var inventory = helper?.Inventory?.PlayerInventory;
        // A bag reporting no size skips the room check.
        if (inventory != null && inventory.invSize > 0 && inventory.inventoryFreeSpaces() < 1)
            return CraftingData.Text("bag.error", "Not enough inventory space.");
        return null;
    }

    /// <summary>
    /// Anything that would change quantity, confirmation, or craft context explains
    /// why the batch cannot be edited right now.
    /// </summary>
    private bool ExplainKitLock()
    {
        // The warning appears only while a craft is pending on the make page; the lock itself
        // comes from AnyBusy or confirming.
        if (smithMaking && smithPending != null)
            ArmoryLocalizationHelper.ShowWarning(helper,
                T("ui.smith.kit.making", "Making…"), isError: false);
        return AnyBusy || confirming;
    }

    private bool KitOrderAmountOn =>
        helper?.PlayerGeneral?.FeatureOn("craft_order_amount_v1") == true;

    /// <summary>Ten without the order-amount feature, else room for at least one kit.</summary>
    private int KitPickerLimit =>
        !KitOrderAmountOn ? 10 : Math.Max(1, MostKits());

    private void SetKitQuantity(int value, bool max = false)
    {
        if (ExplainKitLock())
        {
            // Puts the field back to the current quantity, undoing what was typed.
            kitQuantityField?.SetValueWithoutNotify(kitQuantity);
            return;
        }

        // Without the order-amount feature a Max request is taken as given.
        kitQuantity = max && !KitOrderAmountOn
            ? Math.Max(1, value)
            : Mathf.Clamp(value, 1, KitPickerLimit);
        RefreshSmithMake();
    }

    /// <summary>
    /// The most kits this hero's bars allow, and with the order-amount feature
    /// also the free bag slots.
    /// </summary>
    private int MostKits()
    {
        KitBar(smithGrade, out _, out int held);
        // Without the feature, slots never cap the count.
        int freeSlots = KitOrderAmountOn
            ? helper.Inventory.PlayerInventory.inventoryFreeSpaces()
            : int.MaxValue;
        return MostKits(held, SmithingRules.KitBars(smithMakeAction), freeSlots);
    }

    /// <summary>Kits the held bars pay for, capped by free slots; a kit that needs no bars allows one.</summary>
    public static int MostKits(int held, int bars, int freeSlots)
        => bars <= 0 ? 1 : Math.Min(held / bars, freeSlots);

    /// <summary>Whether a batch stopped partway, with some kits made and some left.</summary>
    public static bool KitBatchCut(int remaining, int quantity)
        => remaining > 0 && remaining < quantity;

    private void ChangeKitQuantity(int delta)
    {
        if (ExplainKitLock()) return;

        // Step from the shown value, capped at the current limit.
        int limit = KitPickerLimit;
        // Steps from the smaller of the stored quantity and the limit, so a quantity of 8 with a
        // limit of 4 and a delta of -1 becomes 3.
        int next = Math.Min(kitQuantity, limit) + delta;
        // An out-of-range step shows the bound as a warning and leaves the quantity unchanged.
        if (next < 1 || next > limit)
        {
            string bound = next < 1
                ? string.Format(ProfessionsView.T("craft.minimum", "Minimum quantity: {0}"), 1)
                : string.Format(ProfessionsView.T("craft.max", "Maximum quantity: {0}"), limit);
            ArmoryLocalizationHelper.ShowWarning(helper, bound, isError: false);
            return;
        }

        kitQuantity = next;
        RefreshSmithMake();
    }

    /// <summary>A kit batch is running at the forge with kits left to make.</summary>
    public bool KitsAtWork => shown && smith && smithMaking && atForge && smithPending?.Craft == true &&
                              kitsRemaining > 0;

    /// <summary>
    /// Passes the last refusal reason, whether the hero's transform is at a forge, and the
    /// window-open revision now and at batch start to StationWindowRule.Returns.
    /// </summary>
    private bool KitReturns() =>
        StationWindowRule.Returns(KitStoppedBy(),
            StationWindowRule.AtStation(CraftingStations.Station.Forge,
                helper != null && helper.PlayerGeneral != null ? helper.PlayerGeneral.transform : null),
            EventSystemManager.WindowOpenRevision, kitWorkRevision);

    /// <summary>
    /// The refusal reason of the last kit answer, or empty when it was not refused.
    /// </summary>
    private string KitStoppedBy()
    {
        // Empty when there is no result, it was not refused, or it has no message key.
        if (smithResult == null || smithResult.Outcome != "refused" || smithResult.MessageKey == null)
            return "";
        return CraftingController.RefusalReason(smithResult.MessageKey);
    }

    private string KitResultLine()
    {
        // A refusal shows its localized key, or the generic refusal text when the key is empty;
        // any other outcome reads as success.
        return smithResult == null ? "" : smithResult.Outcome == "refused"
            ? (!string.IsNullOrEmpty(smithResult.MessageKey)
                ? ArmoryLocalizationHelper.LocalizeWithFallback(
                    smithResult.MessageKey,
                    T("ui.smith.refused", "Craft refused."))
                : T("ui.smith.refused", "Craft refused."))
            : T("ui.smith.kit.result.made", "Success!");
    }

    private void RenderKitWork()
    {
        // On the first frame of a batch, stores the window revision that KitReturns later compares
        // against. When a batch ends and the window will not return, the panel closes and the
        // result shows as a warning instead.
        if (window == null) return;
        bool work = KitsAtWork;
        if (work)
        {
            if (!kitWork) { kitWork = true; kitWorkRevision = EventSystemManager.WindowOpenRevision; }
        }
        else if (kitWork)
        {
            kitWork = false;
            if (shown && !KitReturns())
            {
                string result = KitResultLine();
                Close();
                ArmoryLocalizationHelper.ShowWarning(helper, result, isError: false);
                return;
            }
        }
        // The window stays hidden for the whole batch.
        window.style.display = work ? DisplayStyle.None : DisplayStyle.Flex;
        // The registered flag equal to the work flag means the registration is out of step:
        // unregister while working, register again once done.
        if (shown && registered == work && EventSystemManager.Instance != null)
        {
            if (work) EventSystemManager.Instance.UnregisterUIWindow();
            else EventSystemManager.Instance.RegisterUIWindow();
            registered = !work;
        }
        // Without work the strip is removed, so the next batch builds a fresh one.
        if (!work)
        {
            kitStrip?.RemoveFromHierarchy();
            kitStrip = null;
            kitStripCount = null;
            return;
        }

        // Built once per batch for the current action; later calls only update its count.
        if (kitStrip == null)
        {
            kitStrip = Element(root, "eu-work-strip", "crafting");
            kitStrip.AddToClassList("craft-pc");
            kitStrip.AddToClassList("st-strip");
            // The strip lives outside the crafting page, so it takes that page's sheets.
            if (helper?.CraftingLayout != null)
                foreach (var sheet in helper.CraftingLayout.stylesheets) kitStrip.styleSheets.Add(sheet);
            KitTile(kitStrip, KitPreview(smithMakeAction), 56f)
                .AddToClassList("st-strip-slot");
            Label(kitStrip, string.Format(T("ui.smith.kit.name", "{0} kit"),
                SmithName(smithMakeAction)), "st-strip-name").AddToClassList("heading");
            kitStripCount = Label(kitStrip, "", "st-strip-count");
            kitStripCount.AddToClassList("muted");
            Button strip = Button(kitStrip, ProfessionsView.T("craft.stop", "Stop"),
                "eu-work-stop", MakeOrStopKits);
            strip.RemoveFromClassList("eu-flat");
            strip.RemoveFromClassList("eu-button");
            foreach (string cls in new[] { "ll-btn", "ll-v3-button", "st-strip-stop" }) strip.AddToClassList(cls);
        }

        // The readable class applies only when the scale is above 0 and below 1.
        kitStrip.EnableInClassList("craft-pc-readable", settings.scale > 0f && settings.scale < 1f);

        // Example: quantity 5 with 3 remaining reads "Item 3 of 5"; Max keeps both numbers at
        // least 1.
        kitStripCount.text = string.Format(CraftingData.Text("station.item.of", "Item {0} of {1}"),
            Math.Max(1, kitQuantity - kitsRemaining + 1), Math.Max(1, kitQuantity));
    }

    /// <summary>Turns one press between making kits and stopping between kits.</summary>
    private void MakeOrStopKits()
    {
        // Stopping only clears kitsRemaining and tells the player to stop world crafting; a kit
        // already sent is not recalled.
        if (smithPending?.Craft == true && kitsRemaining > 0)
        {
            // Between kits only: no further kit is sent.
            kitsRemaining = 0;
            smithPending.Player.StopWorldCraft(ProfessionSkill.Smithing);
            RefreshSmithMake();
            RenderKitWork();
            return;
        }
        if (ExplainKitLock()) return;
        // A quantity typed but not committed still counts.
        if (kitQuantityField != null && int.TryParse(kitQuantityField.text, out int typed) && typed != kitQuantity)
            SetKitQuantity(typed);
        // The HUD form may add the tier hint to a level shortfall.
        string gate = KitCraftProblem(smithMakeAction, hudNotice: true);
        if (gate != null)
        {
            ArmoryLocalizationHelper.ShowWarning(helper, gate, isError: false);
            return;
        }
        // Bars or slots may have changed since picking, so the quantity is clamped to the current
        // limit again.
        if (KitOrderAmountOn) kitQuantity = Math.Min(kitQuantity, KitPickerLimit);
        kitsRemaining = kitQuantity;
        SendKitCraft(smithMakeAction);
    }

    private void SendKitCraft(SmithAction action)
    {
        PlayerInventory inventory = helper.Inventory.PlayerInventory;
        string gate = KitCraftGate(action);
        // Any failed condition ends the batch by setting kitsRemaining to 0. The gate is kept as
        // the notice only when the batch was cut partway.
        if (!smith || !smithMaking || AnyBusy || confirming || !shown || inventory == null || !SmithKits || gate != null)
        {
            if (gate != null && KitBatchCut(kitsRemaining, kitQuantity))
                smithNotice = gate;
            kitsRemaining = 0;
            Refresh();
            return;
        }

        TrackSmithPlayer();
        // AttemptId is a fresh GUID as 32 hex digits without hyphens.
        var request = new SmithRequest
        {
            AttemptId = Guid.NewGuid().ToString("N"),
            Action = action,
            TargetUid = 0,   // a kit has no target item
            Craft = true,
            Player = inventory,
            SentAt = Time.unscaledTime,
            // The kits already in hand, to tell the new ones apart.
            KitsBefore = new HashSet<int>(HeldKits(action).Select(k => k.itemUniqueID))
        };
        // Pending is set and old result and notice cleared before the command, so the notice reads
        // as waiting.
        smithPending = request;
        smithResult = null;
        smithNotice = null;
        inventory.UseWorldCraftFeedback();
        inventory.CmdSmithKitCraft(request.AttemptId, (int)action, smithGrade);
        Refresh();
    }

    private void RefreshSmithNotice(string gate = null)
    {
        // Priority: a pending request (late or waiting), then smithNotice, then a refused craft
        // result on the make page (its key doubles as its own fallback), then the given gate.
        string text = smithPending != null
            ? smithPending.Late
                ? T("ui.smith.noreply", "No answer yet. Reconnect, then check the item.")
                : T("ui.smith.waiting", "Waiting for the server…")
            : smithNotice;
        if (smithMaking && text == null && smithResult?.Craft == true && smithResult.Outcome == "refused")
            text = T(smithResult?.MessageKey, smithResult?.MessageKey);
        text ??= gate;
        Label notice = smithMaking ? smithMakeNotice : smithNoticeLabel;
        notice.text = text ?? "";
        // Red styling shows while a request is late, or when any text shows without a pending
        // request, including a plain gate.
        bool locked = smithPending?.Late == true ||
            (smithPending == null && text != null);
        notice.EnableInClassList("eu-bad", locked);
        notice.EnableInClassList("bad", locked);
        notice.style.display = notice.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        if (smithMaking) notice.parent.EnableInClassList("st-empty", notice.text.Length == 0);
    }

    /// <summary>
    /// Paints one action's cost and whether the hero can pay it; the button is then
    /// dimmed and explains itself instead of spending a click on a refusal.
    /// </summary>
    private void RefreshSmithAction(SmithAction action, Item definition)
    {
        int id = (int)action;
        Button card = smithActionGrid.Q<Button>("eu-smith-do-" + id);
        // A null cost means the action is payable now; fair feeds the chance line.
        string cost = SmithGate(action, smithTarget, definition, out _, out _, out int fair);
        card.Q<Label>("eu-smith-name-" + id).text = SmithName(action);
        Label effect = card.Q<Label>("eu-smith-effect-" + id);
        effect.text = SmithEffect(action, smithTarget, definition);
        effect.style.display = DisplayStyle.None;
        Label costLine = card.Q<Label>("eu-smith-cost-" + id);
        costLine.text = SmithCostLine(action, smithTarget, definition) ?? "";
        costLine.style.display = DisplayStyle.None;
        Label next = card.Q<Label>("eu-smith-next-" + id);
        next.text = cost == null ? SmithNextCost(action, smithTarget) : "";
        // The next-cost line shows only off kit screens, never for AddMod, and only when not
        // empty.
        next.style.display = SmithKits || action == SmithAction.AddMod || next.text.Length == 0
            ? DisplayStyle.None
            : DisplayStyle.Flex;
        Label gate = card.Q<Label>("eu-smith-gate-" + id);
        gate.text = cost ?? SmithChanceLine(action, smithTarget, fair);
        // On a kit screen with no matching kit held, the lock reason becomes a short "Needs" line
        // naming the kit.
        if (cost != null && SmithKits && KitsFor(action, smithTarget, definition).Count == 0)
            gate.text = string.Format(T("ui.smith.gate.kit.short", "Needs {0}"), PlayerInventory.SmithKitName(action));
        gate.style.display = cost != null ? DisplayStyle.Flex : DisplayStyle.None;
        card.tooltip = cost ?? costLine.text;
        card.EnableInClassList("eu-smith-locked", cost != null);
        card.EnableInClassList("ll-btn-locked", cost != null);
        card.EnableInClassList("ll-tab-selected", action == smithChosen);
        PanelWindowSizing.CraftLock(card, cost != null, top: true);
        // Disabled while a request is pending or a confirmation is open, separate from the locked
        // styling above.
        card.SetEnabled(smithPending == null && !confirming);
        RefreshSmithActionIcon(card, action, definition, id);
    }

    /// <summary>
    /// The card's payment tile: on a kit screen the kit the action spends,
    /// otherwise the bar with its held count.
    /// </summary>
    private void RefreshSmithActionIcon(Button card, SmithAction action, Item definition, int id)
    {
        VisualElement tile = card.Q("eu-smith-kit-" + id);
        // Leaves the old tile in place when the tile, target or definition is missing.
        if (tile == null || smithTarget == null || definition == null) return;
        tile.Clear();
        float side = SmithCompact ? 44f : 56f;
        if (SmithKits)
        {
            // The kit this action spends, dimmed when none is held.
            List<InventoryItem> kits = KitsFor(action, smithTarget, definition);
            // With no kit held, a preview with empty meta stands for the action's kit.
            InventoryItem kitPreview = kits.Count > 0
                ? kits[0]
                : new InventoryItem(SmithingRules.KitItemId(action), 0, new List<int>(), 0, 0, 0, 0, 0, "");
            Button kitTile = KitTile(tile, kitPreview, side);
            kitTile.EnableInClassList("eu-kit-dim", kits.Count == 0);
            AddHeldBadge(kitTile, kits.Count);
            return;
        }
        // Other actions spend bars; the count over the tile is how many are held.
        bool hasBar = SmithBar(smithTarget, definition, out material.material_translation bar);
        // Zero when there is no bar, no materials list or no matching entry.
        int held = hasBar
            ? helper.Inventory.MaterialsList?.Find(m => m != null && m.Material_name == bar)?.Amount_held ?? 0
            : 0;
        Button barTile = InventoryGridView.BuildCountTile("eu-smith-bar-" + id,
            hasBar ? helper.list_of_resourcesDB.getItemIcon(bar) : null, held,
            "eu-smith-bar-count-" + id);
        PlaceKitTile(tile, barTile, side, true);
    }
}
