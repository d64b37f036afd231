using Mirror;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Handles both NPC services behind the shared panel:
// full itemUpgrades-driven upgrades and material-backed magical prefix moves.
public sealed partial class EnchantUpgradePanelController : MonoBehaviour
{
    void LayoutSmithPages()
    {
        root.EnableInClassList("eu-smith-compact", SmithCompact);
        PlaceSmithKitLine();
        // Phone copy follows the player's size setting but never renders
        // below 16 real pixels.
        float minimum = viewPhone ? Mathf.Ceil(16f / settings.scale) : 0f;
        // Example: at scale 0.8 the phone minimum is ceil(16 / 0.8) = 20 units. Off phone it is 0.
        root.Query<Label>(null, "eu-smith-readable").ForEach(label =>
        {
            // The first matching class wins; labels with none of these classes get 18.
            float size = label.ClassListContains("eu-smith-outcome") ? 32
                : label.ClassListContains("eu-smith-title") ? 28
                : label.ClassListContains("eu-kit-big") ? 30
                : label.ClassListContains("eu-smith-body") ? 20 : 18;
            MenuTextStyles.SetFontSize(label, size, minimum);
        });
        MenuTextStyles.SetFontSize(smithKitChange, 16, minimum);
        MenuTextStyles.SetFontSize(smithBack, 16, minimum);
        MenuTextStyles.SetFontSize(smithAgain, 16, minimum);
        MenuTextStyles.SetFontSize(smithUse, 16, minimum);
        // Sizes above apply in every mode; those below only in smith mode.
        if (!smith) return;
        MenuTextStyles.SetFontSize(root.Q<Label>(null, "eu-heading"), 18, minimum);
        if (smithMods != null) foreach (VisualElement child in smithMods.Children()) MenuTextStyles.SetFontSize(child, 18, minimum);
        if (smithSlotEl != null)
        {
            MenuTextStyles.SetFontSize(smithSlotEl.Q<Label>("eu-smith-slot-name"), 20, minimum);
            MenuTextStyles.SetFontSize(smithSlotEl.Q<Label>("eu-smith-slot-part"), 18, minimum);
            MenuTextStyles.SetFontSize(smithSlotEl.Q<Label>("eu-smith-slot-caption"), 18, minimum);
        }
        if (confirmLayer != null)
        {
            MenuTextStyles.SetFontSize(confirmLayer.Q<Label>("eu-confirm-target-caption"), 18, minimum);
            MenuTextStyles.SetFontSize(confirmLayer.Q<Label>("eu-confirm-target-name"), 20, minimum);
            MenuTextStyles.SetFontSize(confirmLayer.Q<Label>("eu-confirm-target-part"), 18, minimum);
            MenuTextStyles.SetFontSize(confirmLayer.Q<Button>("eu-confirm-cancel"), 16, minimum);
            MenuTextStyles.SetFontSize(confirmLayer.Q<Button>("eu-confirm-accept"), 16, minimum);
        }
    }

    void PlaceSmithKitLine()
    {
        // The kit line sits in the plan head when compact and in the footer details otherwise.
        // With no container found it stays where it is, and an existing parent is not re-added.
        if (smithKitLine == null || smithPlanCard == null) return;
        VisualElement container = SmithCompact
            ? smithPlanCard.Q("eu-smith-plan-head")
            : smithPlanFooter?.Q("eu-smith-plan-details");
        if (container != null && smithKitLine.parent != container) container.Add(smithKitLine);
    }

    void LayoutSmithQuickCard(float side)
    {
        if (!smith || !quick.CardOpen) return;
        quickCard.Query<Button>().ForEach(button =>
        {
            // Only buttons that take pointer input get the square touch size.
            if (button.pickingMode == PickingMode.Position) SetSmithTouch(button, side);
        });
    }

    void LayoutSmithHelp(float side)
    {
        var help = window.Q<Button>("panel-help");
        // Stylesheet takes over for ordinary controls once smith mode ends.
        StyleLength value = smith ? side : new StyleLength(StyleKeyword.Null);
        // Width and height share one value, giving a square target.
        help.style.minWidth = help.style.minHeight = value;
    }

    static void SetSmithTouch(VisualElement control, float side)
    {
        control.style.minWidth = side;
        control.style.minHeight = side;
    }

    void ReleaseSmithControls()
    {
        // All smith element references are cleared together, so the null guards in the layout code
        // skip work until they are bound again.
        smithTabs = smithPage = smithSlotEl = smithMods = smithResultBox = null;
        smithActionGrid = null;
        tabNpc = smithBack = null;
        tabSmith = null;
        smithTop = smithMake = kitHeader = smithGradeRow = smithPlan = null;
        kitMealIcon = null;
        smithFacts = smithState = smithModsHeading = smithNoticeLabel = smithOutcomeLabel = null;
        tabUseKit = tabMakeKit = tabHooks = smithMakeButton = kitLess = kitMore = kitMax = null;
        forgeLevel = kitTitle = kitsLabel = barLabel = barWhy = smithMakeNotice = null;
        kitQuantityField = null;
        smithPlanCard = smithPlanStats = smithPlanFooter = null; smithKitLine = null;
        smithUse = smithAgain = smithKitChange = null;
    }
    // Acquire or deliberately release the Make-a-kit context. A locked kit
    // never drops this context; its prepared favours still have to be used.
    void SetSmithMaking(bool on)
    {
        // Short-circuit order matters: ExplainKitLock runs only when not from a bag kit. Turning
        // on also requires kits. An unchanged state returns before the window is resized or the
        // result cleared.
        if (fromBagKit || ExplainKitLock() || on == smithMaking || on && !SmithKits) return;
        smithMaking = on;
        SizeWindow();
        // Result and notice do not carry across the make and use contexts.
        smithResult = null;
        smithNotice = null;
        RefreshLocalizedText();
    }

    // Picking a tier resets the quantity, so a hidden amount is never spent.
    void PickKitGrade(int grade)
    {
        // The tier cannot change while busy or confirming, so the amount on the slip stays what
        // was shown.
        if (AnyBusy || confirming) return;
        // Assumes BAR_GRADES is non-empty. With five grades, 7 clamps to 4 and -1 to 0.
        smithGrade = Mathf.Clamp(grade, 0, SmithingRules.BAR_GRADES.Length - 1);
        kitQuantity = 1;
        smithGradePicked = true;
        smithResult = null;
        if (smith && smithMaking) RefreshSmithMake();
        else RefreshLocalizedText();
    }

    void PickKitToMake(SmithAction action)
    {
        if (ExplainKitLock()) return;
        smithMakeAction = action;
        smithResult = null;
        kitQuantity = 1;
        if (smith && smithMaking) RefreshSmithMake();
        else RefreshLocalizedText();
    }
    void SetSmithMode(bool on)
    {
        // The transfer selection is dropped on every switch, since it does not carry between tabs.
        if (fromBagKit || ExplainKitLock() || on == smith || on && !SmithTabVisible) return;
        smith = on;
        material = target = null;
        ShowWork();
        Refresh();
    }

    void ApplySmithMode()
    {
        if (smithTabs == null) return;
        // A pending smith order keeps the tabs visible even where the tab is otherwise
        // unavailable.
        bool visible = !fromBagKit && !atForge && (SmithTabVisible || smithPending != null);
        // Runs first, so the smith flag is already settled for everything below.
        LeaveUnavailableSmithMode();
        smithTabs.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        tabNpc.text = upgrade ? T("ui.smith.tab.upgrade", "Upgrade") : T("ui.smith.tab.enchant", "Move enchant");
        tabSmith.text = T("ui.smith.tab", "Smith");
        tabNpc.EnableInClassList("eu-primary", !smith);
        tabSmith.EnableInClassList("eu-primary", smith);
        // Tabs stay usable while making kits, even when busy.
        bool busy = AnyBusy || confirming;
        // While busy, both tabs are disabled unless kit making is on; CraftLock marks exactly that
        // busy-while-making state.
        tabNpc.SetEnabled(!busy || smithMaking);
        tabSmith.SetEnabled(!busy || smithMaking);
        PanelWindowSizing.CraftLock(tabNpc, smithMaking && busy);
        PanelWindowSizing.CraftLock(tabSmith, smithMaking && busy);
        root.EnableInClassList("eu-smith-mode", smith);
        LayoutSmithHelp(InventoryPresentation.TouchTargetSize(settings.scale));
        work.style.display = smith ? DisplayStyle.None : DisplayStyle.Flex;
        // The side column is restored only when leaving smith mode.
        if (!smith) root.Q("eu-side").style.display = DisplayStyle.Flex;
        smithPage.style.display = smith ? DisplayStyle.Flex : DisplayStyle.None;
        if (smith)
            title.text = atForge ? CraftingStationVisual.Name(CraftingStations.Station.Forge) : T("ui.smith.title", "Smith work");
    }

    // The work tab exists only where its NPC works. Falling back to transfer
    // keeps the panel usable without a second close path.
    bool LeaveUnavailableSmithMode()
    {
        // A pending order also keeps smith mode.
        if (!smith || fromBagKit || SmithTabVisible || smithPending != null) return false;
        HideConfirm();
        smith = false;
        return true;
    }

    List<InventoryItem> SmithEligible()
    {
        Inventory inv = helper.Inventory;
        // Deduplicates by itemUniqueID across both lists. The iterator is lazy but shares this
        // set, so the equipped pass must run first and a worn copy wins over its bag entry.
        HashSet<int> seen = new HashSet<int>();
        var list = new List<InventoryItem>();

        IEnumerable<InventoryItem> Eligible(IEnumerable<InventoryItem> source)
        {
            // A null list is treated as empty.
            foreach (InventoryItem item in source ?? Enumerable.Empty<InventoryItem>())
            {
                if (item == null || !seen.Add(item.itemUniqueID)) continue;
                Item definition = Def(item);
                if (definition == null || definition.isStackable || definition.isItemArrow || definition.name == null)
                    continue;
                if (ItemDefinitions.IsWeaponLike(definition) || PanelCategoryRules.UsesEnchantTerminology(definition)) continue;
                yield return item;
            }
        }

        // Worn gear leads the list; SmithGate still blocks it until unequipped.
        list.AddRange(Eligible(inv.EquippedList));
        list.AddRange(Eligible(inv.InventoryList));
        return list;
    }

    bool IsSmithWorn(InventoryItem item)
    {
        return item != null && helper?.Inventory?.EquippedList != null
            && helper.Inventory.EquippedList.Contains(item);
    }

    string SmithEmptyText()
    {
        return T("ui.smith.empty", "No gear to work on.");
    }

    void SelectSmithTarget(InventoryItem item)
    {
        smithTarget = item;
        // Slot indices belong to the previous item, so the pick is cleared.
        smithSlot = -1;
        smithResult = null;
        smithNotice = null;
        // If the chosen action is blocked on this item, fall back to the
        // first action that is not.
        Item d = item != null ? Def(item) : null;
        // Only without kits. If no action passes, the previous choice is kept.
        if (!SmithKits && d != null
            && SmithGate(smithChosen, item, d, out _, out _, out _) != null)
        {
            foreach (SmithAction action in SmithActions)
                if (SmithGate(action, item, d, out _, out _, out _) == null)
                {
                    smithChosen = action;
                    break;
                }
        }
        // With no kit picked yet, pin one that fits this target.
        if (SmithKits && item != null && smithKitUid == 0) PinKit(smithChosen, item, d);
    }

    void PickSmithSlot(int slot)
    {
        if (smithTarget == null || AnyBusy || confirming || slot < 0 ||
            slot >= (smithTarget.itemMods?.Count ?? 0)) return;
        // Tapping the picked slot again clears the pick.
        smithSlot = smithSlot == slot ? -1 : slot;
        RefreshLocalizedText();
    }

    void DismissSmithResult()
    {
        smithResult = null;
        RefreshLocalizedText();
    }

    int SmithPolishTop(Item definition)
    {
        // No smithing owner means tier 0.
        int inheritedTop = helper.Inventory.PlayerInventory?.SmithingOwner?.ProfessionHighestTier ?? 0;
        if (DifficultyTable.LateTiersOn && SmithingRules.LatePolishTopOn)
            inheritedTop = SmithingRules.ClientPolishTier(inheritedTop, DifficultyTable.SelectableLimit(
                PlayerStatsCache.Instance.DifficultyUnlocked, PlayerStatsCache.Instance.TotalRebirths, DifficultyPanelController.GetTierClaimedThisLife()));
        return SmithingRules.PolishTop(definition, inheritedTop);
    }

    int HeroSmithingLevel => helper.Inventory.PlayerInventory != null
        ? helper.Inventory.PlayerInventory.SmithingLevel : 0;

    int HeroHighestTier => helper.Inventory.PlayerInventory?.SmithingOwner?.ProfessionHighestTier ?? 0;
    /// <summary>
    /// A 0–1 chance as a percent with at most one decimal: 0.1234 → "12.3", 0.5 → "50".
    /// </summary>
    static string Pct(double chance) { return (chance * 100).ToString("0.#"); }

    // A mod's value and description at this item's level and quality,
    // capped for display.
    string ModText(int mod, Item def, int quality)
    {
        if (def != null && ArmoryModTextHelper.TryResolveModValueAndDescription(
            mod, def.ItemLevel, quality, 0, out float value, out string description))
            return ArmoryModTextHelper.CappedForDisplay(mod, value)
                .ToString("0.##") + " " + Plain(description);
        // Falls back to the bare number, e.g. "#17", when the item or text cannot be resolved.
        return "#" + mod;
    }

    // Standard mods that rerolls and the third mod work with: 1–24 and 38–45.
    static bool NormalMod(int mod) { return mod >= 1 && mod <= 24 || mod >= 38 && mod <= 45; }

    // The order's reason if it cannot be pressed now, else null. With kits
    // the smithing level gate is skipped.
    string SmithGate(SmithAction action, InventoryItem item, Item def, out long cost, out int held, out int needed)
    {
        // Every out value is zeroed first, so early returns leave defined numbers. Cost and held
        // are filled only when the bar is known.
        needed = held = (int)(cost = 0);
        var mods = item.itemMods ?? new List<int>();
        SmithMark mark = SmithingRules.ReadMark(item.meta_data);
        needed = SmithingRules.NeededLevel(action, SmithingRules.ItemTier(def, item.quality));
        bool barKnown = SmithBar(item, def, out var bar);
        // No matching material entry counts as 0 held.
        if (barKnown) { cost = SmithingRules.BarCost(action, item.itemUpgrade, mark.w); held = helper.Inventory.MaterialsList?.Find(m => m != null && m.Material_name == bar)?.Amount_held ?? 0; }
        bool uncapped = SmithKits;
        // Check order decides which reason the player sees: corruption, worn, level, mod
        // eligibility, tempering, empty mods, top quality, third-mod rules, then cost. The mod-tap
        // prompt comes last, so it appears only when nothing else blocks.
        if (mark.l == 1) return T("server.smith.locked", "Corrupted: only salvage is allowed.");
        if (IsSmithWorn(item)) return T("ui.smith.gate.equipped", "Unequip to work on this item.");
        if (!uncapped && HeroSmithingLevel < needed)
            return string.Format(T("ui.smith.gate.level", "Smithing {0} needed"), needed);
        bool reroll = action == SmithAction.RerollAll || action == SmithAction.RerollOne;
        // A single mod outside the standard ranges blocks both rerolls and the third mod.
        if ((reroll || action == SmithAction.AddMod) && mods.Any(m => !NormalMod(m)))
        return T("server.smith.item", "This item cannot take this work.");
        if (reroll && Inventory.TryGetB22SalvageResidueAmount(item, out _))
            return T("server.smith.tempered", "Tempered items cannot be rerolled.");
        // Reroll has nothing left to produce; the server refuses the same.
        if (reroll && mods.Count == 0) return T("ui.smith.gate.nomods", "The item has no mods.");
        if (action == SmithAction.Polish && item.quality >= SmithPolishTop(def))
        return T("server.smith.top", "This item is at its top quality.");
        if (action == SmithAction.AddMod)
        {
            if (mark.m == 1) return T("ui.smith.gate.used", "The third mod was already tried.");
            if (mods.Count != 2) return T("ui.smith.gate.mods2", "Needs exactly 2 mods.");
            if (item.quality < 35)
                return string.Format(T("ui.smith.gate.quality", "Quality {0} needed"), 35);
        }
        if (SmithKits)
        {
            if (SmithKitFor(action, item, def) == null) return PlayerInventory.SmithKitMissingLine(action);
        }
        else
        {
            if (!barKnown) return T("server.smith.bar_missing", "This bar is not in the game yet.");
            // A negative bar cost marks the work as not possible on this item.
            if (cost < 0) return T("server.smith.item", "This item cannot take this work.");
            if (held < cost) return T("server.smith.no_bars", "Not enough bars.");
        }
        if (action == SmithAction.RerollOne && smithSlot < 0)
            return T("ui.smith.gate.pickmod", "Tap a mod above first.");
        return null;
    }

    // Every kit in the bag that fits this order on this item.
    List<InventoryItem> KitsFor(SmithAction action, InventoryItem item, Item def)
    {
        return item != null && def != null
            ? PlayerInventory.FittingKits(helper.Inventory, action, SmithingRules.ItemTier(def, item.quality))
            : new List<InventoryItem>();
    }

    // The one kit a press would draw: the picked kit if it still fits,
    // else the first fitting one.
    InventoryItem SmithKitFor(SmithAction action, InventoryItem item, Item def)
    {
        List<InventoryItem> kits = KitsFor(action, item, def);
        // Null when no kit fits.
        return PickedKitOf(kits, smithKitUid) ?? kits.FirstOrDefault();
    }
    // The kit shown on the confirm slip: while confirming, the picked kit;
    // otherwise, or when it has gone, the first fitting one.
    public static InventoryItem ShownKitOf(List<InventoryItem> kits, int pickedUid, bool confirming)
    {
        // Outside confirmation the pick is ignored and the first fitting kit is always shown.
        return (confirming ? PickedKitOf(kits, pickedUid) : null) ?? kits.FirstOrDefault();
    }
    // The kit the player picked explicitly -- null if it has gone.
    InventoryItem PickedKit(SmithAction action, InventoryItem item, Item def)
    {
        return PickedKitOf(KitsFor(action, item, def), smithKitUid);
    }
    public static InventoryItem PickedKitOf(List<InventoryItem> kits, int pickedUid)
    {
        // A uid of 0 means no kit has been picked.
        return pickedUid != 0 ? kits.Find(k => k != null && k.itemUniqueID == pickedUid) : null;
    }

    public static int NextKitUid(List<InventoryItem> kits, int pickedUid)
    {
        // Wraps past the end of the list; a picked uid that is no longer listed gives index -1, so
        // the step lands on the first kit. With kits [A, B, C]: B → C, C → A, gone → A. An empty
        // list yields 0, meaning no pick.
        return kits.Count == 0 ? 0
            : kits[(kits.FindIndex(k => k.itemUniqueID == pickedUid) + 1) % kits.Count].itemUniqueID;
    }

    bool KitStillFits(SmithAction action, int targetUid, int kitUid)
    {
        InventoryItem t = Find(targetUid);
        return KitsFor(action, t, t != null ? Def(t) : null).Any(k => k.itemUniqueID == kitUid);
    }

    // Lock the default in while the item is still known, so the kit that is
    // spent is the one the player saw.
    void PinKit(SmithAction action, InventoryItem item, Item def)
    {
        List<InventoryItem> kits = KitsFor(action, item, def);
        if (PickedKitOf(kits, smithKitUid) != null) return;     // still fits this item
        smithKitUid = kits.FirstOrDefault()?.itemUniqueID ?? 0; // else the first fitting kit
    }

    // Steps to the next fitting kit on the confirm slip.
    void CycleKit()
    {
        if (!confirming || AnyBusy || !SmithKits) return;
        InventoryItem t = smith ? smithTarget : target;
        List<InventoryItem> kits = KitsFor(smith ? smithChosen : SmithAction.EnchantMove, t, t != null ? Def(t) : null);
        // With no fitting kit the pick is left alone, and the slip shows the gone text.
        if (kits.Count == 0) return;
        smithKitUid = NextKitUid(kits, smithKitUid);
        // The enchant move's preview depends on the kit, so it is rebuilt here.
        if (!smith) RefreshTransfer();
        RenderConfirmation();
    }

    bool RenderKitPicker(bool show, SmithAction action, InventoryItem item)
    {
        confirmKit.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show) return true;
        List<InventoryItem> kits = KitsFor(action, item, item != null ? Def(item) : null);
        // -1 when the picked kit no longer fits or has left the bag.
        int index = kits.FindIndex(k => k.itemUniqueID == smithKitUid);
        confirmKit.text = index >= 0
            ? string.Format(T("ui.smith.kit.change", "Change kit ({0} of {1})"), index + 1, kits.Count)
            : kits.Count > 0 ? T("ui.smith.kit.change.short", "Change kit")
            : T("ui.smith.kit.gone", "The kit you picked is gone. Nothing was sent.");
        // One fitting kit with the pick gone stays enabled so it can be adopted; one kit already
        // picked has nothing to step to.
        confirmKit.SetEnabled(KitPickerEnabled(kits.Count, index) && !AnyBusy);
        // True when hidden; otherwise whether the picked kit is still among the fitting ones.
        return index >= 0;
    }

    // Enabled with more than one fitting kit, or with one when the picked kit
    // has gone.
    public static bool KitPickerEnabled(int fitting, int pickedIndex) { return fitting > 1 || (fitting == 1 && pickedIndex < 0); }
    string KitUsesLine(SmithKit data)
    {
        if (data == null) return null;
        bool ok; int level;
        return string.Format(T("ui.smith.kit.uses", "Uses a kit made of {0} by a Smithing {1} smith."),
            KitBar(data.g, out ok, out level), data.lv);
    }

    // The enchant move's success %, or 0 when no fitting kit is there.
    float KitTransferValue(InventoryItem from, InventoryItem to, out string chanceLine, out string kitLine)
    {
        chanceLine = kitLine = null;
        Item a = from != null ? Def(from) : null, b = to != null ? Def(to) : null;
        // A zero base chance skips the kit lookup entirely.
        if (a == null || b == null || TransferChance(a, b) <= 0) return 0;
        // While confirming or when started from a bag kit, only the explicitly picked kit counts,
        // so a vanished pick gives 0 instead of switching kits under the player. Otherwise the
        // first fitting kit stands in.
        InventoryItem kit = fromBagKit || confirming
            ? PickedKit(SmithAction.EnchantMove, to, b) : SmithKitFor(SmithAction.EnchantMove, to, b);
        if (kit == null) return 0;
        SmithKit data = SmithingRules.ReadKit(kit.meta_data);
        KitMoveOdds(data, a, b, to, out double succeed, out double corrupt);
        chanceLine = MoveChanceLine(succeed, corrupt);
        kitLine = KitUsesLine(data);
        // Percent rounded to one decimal: 0.4567 → 45.7.
        return (float)Math.Round(succeed * 100, 1);
    }
    // The pair every move preview shows.
    static string MoveChanceLine(double success, double corruption)
    {
        return string.Format(T("ui.smith.try_chance", "Success {0}% · Corruption chance {1}%"),
            Pct(success), Pct(TryCorruption(success, corruption)));
    }
    // One kit's odds for the move: how often it succeeds and how often it
    // corrupts the target, both graded off the kit's level.
    public static void KitMoveOdds(SmithKit kit, Item fromDef, Item toDef, InventoryItem to,
        out double success, out double corruption)
    {
        MoveOdds(kit.lv, fromDef, toDef, to, out success, out corruption);
    }

    static void MoveOdds(int level, Item fromDef, Item toDef, InventoryItem to,
        out double success, out double corruption)
    {
        int need = SmithingRules.NeededLevel(SmithAction.EnchantMove, SmithingRules.ItemTier(toDef, to.quality));
        bool useMatches = fromDef.useAs == toDef.useAs;
        success = SmithingRules.SuccessChance(SmithAction.EnchantMove, level, need, useMatches);
        // Corruption reads the target's mark, not the source's.
        corruption = SmithingRules.LockChance(SmithAction.EnchantMove, level, need, SmithingRules.ReadMark(to.meta_data).w);
    }

    // The bar this item's work costs, if the player inventory knows one.
    bool SmithBar(InventoryItem item, Item def, out material.material_translation bar)
    {
        // The out value must be assigned first; it is only meaningful when this returns true.
        bar = global::material.material_translation.eventA;
        return helper.Inventory.PlayerInventory != null && helper.Inventory.PlayerInventory.SmithBarFor(item, def, out bar);
    }
    string SmithName(SmithAction action)
    {
        switch (action)
        {
            case SmithAction.RerollAll: return T("ui.prof.unlock.rerollAll", "Reroll all mods");
            case SmithAction.RerollOne: return T("ui.prof.unlock.rerollOne", "Reroll one mod");
            case SmithAction.Polish: return T("ui.prof.unlock.polish", "Polish quality");
            case SmithAction.EnchantMove: return T("ui.smith.tab.enchant", "Move enchant");
            default: return T("ui.prof.unlock.thirdMod", "Add a third mod");
        }
    }

    string SmithEffect(SmithAction action, InventoryItem item, Item def)
    {
        switch (action)
        {
            case SmithAction.RerollAll:
                return T("ui.smith.effect.rerollAll", "Every mod changes to a new one.");
            case SmithAction.RerollOne:
                // An unpicked or out-of-range slot gets the generic wording.
                if (smithSlot < 0 || smithSlot >= (item.itemMods?.Count ?? 0))
                    return T("ui.smith.effect.rerollOne", "The mod you tap changes.");
                return string.Format(T("ui.smith.effect.rerollOneMod", "Changes: {0}"), ModText(item.itemMods[smithSlot], def, item.quality));
            case SmithAction.Polish:
            {
                int top = SmithPolishTop(def);
                if (item.quality < top)
                    return string.Format(T("ui.smith.effect.polishTop", "Quality {0} → {1} (top {2})"),
                        item.quality, item.quality + 1, top);
                // At top quality only the current value is shown.
                return string.Format(T("ui.smith.quality", "Quality {0}"), item.quality);
            }
            // Any action not listed above is worded as the third mod, as in SmithName.
            default: // AddMod
                return T("ui.smith.effect.addMod", "A new third mod is added.");
        }
    }

    // What the order consumes in bars, as the player inventory words it.
    string SmithCostLine(SmithAction action, InventoryItem item, Item def)
    {
        // No cost wording becomes an empty line.
        return PlayerInventory.SmithBarCostLine(helper.Inventory, action, item, def) ?? "";
    }
    string SmithChanceLine(SmithAction action, InventoryItem item, int needed)
    {
        // With kits the line follows the kit's level, else the hero's.
        InventoryItem kit = SmithKits ? SmithKitFor(action, item, Def(item)) : null;
        // With kits the odds follow the kit's level, else the hero's.
        int level = kit != null ? SmithingRules.ReadKit(kit.meta_data).lv : HeroSmithingLevel;
        int owed = SmithingRules.ReadMark(item.meta_data).w;
        // The use-match flag is always true here; only the enchant move compares use.
        double success = SmithingRules.SuccessChance(action, level, needed, true);
        return string.Format(T("ui.smith.try_chance", "Success {0}% · Corruption chance {1}%"),
            Pct(success), Pct(TryCorruption(success, SmithingRules.LockChance(action, level, needed, owed))));
    }
    // Opened by a forge station: the panel goes straight to kit making on the
    // smith tab. `shown` runs once the window has been revealed, or at once
    // when the panel did not open.
    public static void OpenForgeKits(ObjectHelper owner, Action shown = null)
    {
        Open(owner, true);
        // If the panel did not open or is not shown, the callback runs at once so the caller never
        // waits on it.
        if (owner == null || !Owners.TryGetValue(owner, out EnchantUpgradePanelController c) || c == null || !c.shown) { shown?.Invoke(); return; }
        // The forge flag is set before the mode changes so the refreshes they trigger already hide
        // the tab row.
        c.atForge = true; c.SetSmithMode(true); c.SetSmithMaking(true);
        c.Refresh();
        PanelWindowSizing.EnterAtOnce(c.window);
        if (shown == null) return;
        // Re-checked every tick until the window is revealed or closed.
        IVisualElementScheduledItem wait = null;
        wait = c.root.schedule.Execute(() =>
        {
            // Also falls through when the panel closes or the window is gone, so `shown` still
            // runs exactly once.
            if (c.shown && c.window != null && !PanelWindowSizing.Revealed(c.window)) return;
            wait.Pause(); shown();
        }).Every(0);
    }

    // Leave the panel and hand the forge over to the crafting screens.
    void ForgeSmelt()
    {
        if (ExplainKitLock()) return;
        // Kept in a local before Close, so the hand-off does not read panel state after closing.
        ObjectHelper at = helper;
        Close();
        CraftingController.ResumeForgeSmelt(at);
    }

    void ForgeHooks()
    {
        if (ExplainKitLock()) return;
        ObjectHelper at = helper;
        Close();
        CraftingController.OpenForgeHooks(at);
    }
}
