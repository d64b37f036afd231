/*
 * Runs the smithing side of the enchant/upgrade panel from a set of shared fields: `smithTarget`,
 * `smithPending`, `smithResult`, `smithChosen`, `smithSlot`, `smithKitUid`, `smithMaking` and
 * `confirming`. `RefreshSmith` rebuilds every smithing element from those fields and either hands
 * off to `RefreshSmithMake` for the kit-making view or fills the work view through the plan,
 * notice and action refreshers. Tap handlers only change the fields, then call
 * `RefreshLocalizedText` or show a warning; they never edit elements directly. Trying a kit runs
 * gate, lock and kit checks in order, then either opens a confirmation or sends at once. Shown
 * corruption odds are success chance times lock chance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class EnchantUpgradePanelController : MonoBehaviour
{
    #region Smithing kit crafting

    /// <summary>
    /// Rebuilds the whole smithing page from state; the target must be settled before its
    /// definition is read, and the result must be rendered before the visibility choices that
    /// depend on it.
    /// </summary>
    private void RefreshSmith()
    {
        // The page has not been built, so there are no elements to update.
        if (smithPage == null) return;
        var kits = SmithKits;
        // With kit mode off and no request pending, the make-kits view cannot stay open; it closes
        // and the window is resized for the changed layout.
        if (!kits && smithPending == null && smithMaking)
        {
            smithMaking = false;
            SizeWindow();
        }
        // The make view and the work view exclude each other, and the side column is hidden while
        // making kits.
        smithMake.style.display = smithMaking ? DisplayStyle.Flex : DisplayStyle.None;
        smithTop.style.display = smithMaking ? DisplayStyle.None : DisplayStyle.Flex;
        if (smithPlanCard != null)
            smithPlanCard.style.display = smithMaking ? DisplayStyle.None : DisplayStyle.Flex;
        root.Q("eu-side").style.display = smithMaking ? DisplayStyle.None : DisplayStyle.Flex;
        // Facts are forced visible here and hidden again further down when a result or lock takes
        // their place.
        smithFacts.style.display = DisplayStyle.Flex;
        // The make view fills itself; none of the target logic below runs in that mode.
        if (smithMaking)
        {
            RefreshSmithMake();
            return;
        }

        var inventory = helper.Inventory;
        if (smithPending != null)
        {
            // While a request is pending, the target is re-read by its uid so the newest copy is
            // used; if it is not found, the old reference is kept.
            smithTarget = Find(smithPending.TargetUid) ?? smithTarget;
        }
        else if (smithTarget != null)
        {
            // `&&` binds tighter than `||`: the target is re-looked-up when it is neither in the
            // bag nor worn, or when it is locked; the lookup tries found items, then equipped
            // items, and a locked result is dropped.
            if (!inventory.InventoryList.Contains(smithTarget) && !IsSmithWorn(smithTarget)
                || inventory.locked_items_UID.Contains(smithTarget.itemUniqueID))
            {
                var uid = smithTarget.itemUniqueID;
                smithTarget = Find(uid) ?? inventory.EquippedList?.Find(i => i != null && i.itemUniqueID == uid);
                if (smithTarget != null && inventory.locked_items_UID.Contains(smithTarget.itemUniqueID))
                    smithTarget = null;
            }
        }

        var definition = smithTarget != null ? Def(smithTarget) : null;
        // An item without a definition cannot be worked on, so the target is cleared.
        if (definition == null) smithTarget = null;
        FillSlot(smithSlotEl, smithTarget, T("ui.smith.item", "Item to work on"), T("ui.enchantupgrade.pickitem", "Select an item"));
        // The slot cannot be swapped while a request is pending.
        smithSlotEl.SetEnabled(smithPending == null);

        var hasTarget = smithTarget != null;
        // Without a target, a fresh `SmithMark` supplies default fields; the item counts as locked
        // when the mark's `l` is 1 or the last result came back "locked".
        var mark = hasTarget ? SmithingRules.ReadMark(smithTarget.meta_data) : new SmithMark();
        var locked = hasTarget && (mark.l == 1 || smithResult?.Outcome == "locked");
        // With a target, shows quality, earlier tries `w` and the fixed 5-point step per try;
        // otherwise shows a pick-gear prompt when kit mode has a kit uid set, else the hero's
        // level.
        smithFacts.text = hasTarget
            ? string.Format(T("ui.smith.gear.facts.tries", "Quality {0} · Earlier tries: {1} (+{2} percentage points each, up to 100%)"),
                smithTarget.quality, mark.w, Mathf.RoundToInt(5f))
            : kits && smithKitUid != 0
                ? string.Format(T("ui.smith.gear.pick", "{0} selected. Pick gear."), PlayerInventory.SmithKitName(smithChosen))
                : string.Format(T("ui.smith.level", "Your Smithing level: {0}"), HeroSmithingLevel);
        smithState.text = hasTarget && !locked ? SmithWorkRules() : "";
        smithState.style.display = smithState.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;

        // A null mod list is treated as empty.
        var mods = hasTarget ? smithTarget.itemMods ?? new List<int>() : new List<int>();
        smithModsHeading.text = T("ui.smith.gate.nomods", "The item has no mods.");

        // `RenderSmithResult` reports whether a result is on screen; that flag and `locked` decide
        // what the rest of this method hides.
        var showingResult = RenderSmithResult(locked);
        var resultOrLocked = showingResult | locked;
        smithFacts.style.display = resultOrLocked ? DisplayStyle.None : DisplayStyle.Flex;
        smithPlanCard.EnableInClassList("eu-smith-plan-result", resultOrLocked);
        if (showingResult) smithState.style.display = DisplayStyle.None;

        smithBack.text = T("ui.smith.actions.back", "Back to actions");
        smithBack.style.display = showingResult && !locked ? DisplayStyle.Flex : DisplayStyle.None;

        // Another kit is offered only after a shown, unlocked result in kit mode, and only if the
        // gate (null means allowed) still passes; the label shows how many fitting kits remain.
        var againKits = hasTarget && showingResult && !locked && SmithKits ? KitsFor(smithChosen, smithTarget, definition) : null;
        var canAgain = againKits != null && againKits.Count > 0
                       && SmithGate(smithChosen, smithTarget, definition, out _, out _, out _) == null;
        smithAgain.text = canAgain ? string.Format(T("ui.smith.result.again", "Use another kit ({0} left)"), againKits.Count) : "";
        smithAgain.style.display = canAgain ? DisplayStyle.Flex : DisplayStyle.None;
        // The button stays visible but disabled while anything is busy or a confirmation is open.
        smithAgain.SetEnabled(!AnyBusy && !confirming);

        var working = hasTarget && !locked && !showingResult;
        smithActionGrid.style.display = working ? DisplayStyle.Flex : DisplayStyle.None;

        // A slot beyond the current mods is cleared, e.g. `smithSlot` 2 with two mods becomes -1,
        // meaning no mod is picked.
        if (smithSlot >= mods.Count) smithSlot = -1;
        // Mod buttons are prebuilt children, each assumed to be a Button; those past the mod
        // count, or any shown during a lock or result, are hidden.
        for (var r = 0; r < smithMods.childCount; r++)
        {
            var modButton = (Button)smithMods[r];
            var shown = r < mods.Count && !locked && !showingResult;
            modButton.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!shown) continue;
            modButton.tooltip = T("ui.smith.effect.rerollOne", "The mod you tap changes.");
            modButton.text = ModText(mods[r], definition, smithTarget.quality);
            modButton.EnableInClassList("eu-selected-balance", r == smithSlot);
            modButton.SetEnabled(smithPending == null && !confirming);
        }
        smithMods.style.display = working && mods.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        smithModsHeading.style.display = working && mods.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;

        // Action tiles are refreshed only while a target is shown without a result.
        if (hasTarget && !showingResult)
        {
            foreach (var smithAction in SmithActions)
                RefreshSmithAction(smithAction, definition);
        }

        // Passing a null item when not working makes the plan hide its stats and button.
        RefreshSmithPlan(working ? smithTarget : null, definition);
        // The gate message is only worked out while working; when present it replaces the state
        // text so only one message shows.
        var notice = working ? SmithGate(smithChosen, smithTarget, definition, out _, out _, out _) : null;
        RefreshSmithNotice(notice);
        if (notice != null) smithState.style.display = DisplayStyle.None;

        // The card stays up after a failed try (a result that is not a craft) even with no target,
        // or while the notice label has text.
        var failedUse = smithResult != null && !smithResult.Craft;
        smithPlanCard.style.display = hasTarget || failedUse || smithNoticeLabel.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        smithPlanFooter.style.display = locked || smithResult?.Outcome == "locked" ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Fills the plan card's stats, kit line and use button; `known` needs both an item and its
    /// definition, or every stat shows a dash.
    /// </summary>
    private void RefreshSmithPlan(InventoryItem item, Item definition)
    {
        if (smithPlanCard == null) return;
        var known = item != null && definition != null;
        var heading = smithPlanCard.Q<Label>("eu-smith-plan-heading");
        smithPlanStats.style.display = known ? DisplayStyle.Flex : DisplayStyle.None;
        heading.style.display = known ? DisplayStyle.Flex : DisplayStyle.None;
        heading.text = T("ui.smith.plan", "What happens");

        var chosen = smithChosen;
        // The needed level comes from the action and the item tier, which is taken from the
        // definition and quality.
        var needed = known ? SmithingRules.NeededLevel(chosen, SmithingRules.ItemTier(definition, item.quality)) : 0;
        var success = 0d;
        var corruption = 0d;
        var kit = known && SmithKits ? PickedKit(chosen, item, definition) : null;
        // Odds are rated only outside kit mode or when a kit is picked; kit mode without a kit
        // shows dashes.
        var rated = known && (!SmithKits || kit != null);
        if (rated)
        {
            // A picked kit's own level replaces the hero's Smithing level in the odds.
            var level = kit != null ? SmithingRules.ReadKit(kit.meta_data).lv : HeroSmithingLevel;
            var tries = SmithingRules.ReadMark(item.meta_data).w;
            success = SmithingRules.SuccessChance(chosen, level, needed, true);
            // The shown corruption is the combined chance, e.g. success 0.8 and lock chance 0.25
            // give 0.2, formatted by `Pct`.
            corruption = TryCorruption(success, SmithingRules.LockChance(chosen, level, needed, tries));
        }
        SetSmithStat("success", rated ? Pct(success) + "%" : "-", T("ui.smith.success", "Success"));
        SetSmithStat("corrupt", rated ? Pct(corruption) + "%" : "-", T("ui.smith.corruption", "Corruption chance"));
        SetSmithStat("change", known ? SmithChange(chosen, item, definition) : "-", SmithChangeCaption(chosen));

        var kitCount = known && SmithKits ? KitsFor(chosen, item, definition).Count : 0;
        var kitData = kit != null ? SmithingRules.ReadKit(kit.meta_data) : null;
        // A picked kit shows its bar and level; outside kit mode the cost line is shown; kit mode
        // with no kit yields null and the line is hidden.
        var kitLine = kitData != null
            ? string.Format(T("ui.smith.kit.selected", "{0} · Smithing {1}"), KitBar(kitData.g, out _, out _), kitData.lv)
            : known && !SmithKits ? SmithCostLine(chosen, item, definition) : null;
        smithKitLine.text = kitLine ?? "";
        smithKitLine.style.display = string.IsNullOrEmpty(kitLine) ? DisplayStyle.None : DisplayStyle.Flex;

        smithKitChange.text = T("ui.smith.kit.change.short", "Change kit");
        smithKitChange.style.display = SmithKits && KitPickerEnabled(kitCount, kit != null ? 0 : -1) ? DisplayStyle.Flex : DisplayStyle.None;
        smithKitChange.SetEnabled(!AnyBusy && !confirming);

        var problem = known ? SmithGate(chosen, item, definition, out _, out _, out _) : null;
        smithUse.text = SmithKits ? T("ui.smith.use", "Use kit") : T("ui.smith.try", "Try");
        // Locked only changes styling and the tooltip; the button stays enabled unless busy or
        // confirming, and `CraftLock` also gets the flag.
        var useLocked = problem != null || SmithKits && kit == null;
        smithUse.style.display = known ? DisplayStyle.Flex : DisplayStyle.None;
        smithUse.SetEnabled(!AnyBusy && !confirming);
        smithUse.tooltip = problem;
        smithUse.EnableInClassList("ll-btn-main", !useLocked);
        smithUse.EnableInClassList("ll-btn-locked", useLocked);
        PanelWindowSizing.CraftLock(smithUse, useLocked, true);
    }

    /// <summary>
    /// Labels are found by built names, e.g. stat "success" reads "eu-smith-stat-success-value" and
    /// "eu-smith-stat-success-caption".
    /// </summary>
    private void SetSmithStat(string stat, string value, string caption)
    {
        smithPlanCard.Q<Label>("eu-smith-stat-" + stat + "-value").text = value;
        smithPlanCard.Q<Label>("eu-smith-stat-" + stat + "-caption").text = caption;
    }

    /// <summary>
    /// For rerolling one mod, the caption asks for a mod until `smithSlot` is set.
    /// </summary>
    private string SmithChangeCaption(SmithAction action)
    {
        switch (action)
        {
            case SmithAction.Polish:
                return T("ui.smith.change.quality", "Quality");
            case SmithAction.RerollAll:
                return T("ui.smith.change.rerollAll", "New mods");
            case SmithAction.RerollOne:
                return smithSlot < 0
                    ? T("ui.smith.change.pickmod", "Pick a mod")
                    : T("ui.smith.change.rerollOne", "New mod");
            default:
                return T("ui.smith.change.mods", "Mods");
        }
    }

    /// <summary>
    /// Polish shows quality 3 below a top of 5 as "3 → 4" and at the top just the number; the
    /// default case shows "2 → 3" only for exactly two mods, otherwise a dash.
    /// </summary>
    private string SmithChange(SmithAction action, InventoryItem item, Item definition)
    {
        var modCount = item.itemMods?.Count ?? 0;
        switch (action)
        {
            case SmithAction.RerollAll:
                return modCount.ToString();
            case SmithAction.RerollOne:
                return smithSlot < 0 ? "—" : "1";
            case SmithAction.Polish:
                return item.quality < SmithPolishTop(definition)
                    ? item.quality + " → " + (item.quality + 1)
                    : item.quality.ToString();
            default:
                return modCount != 2 ? "—" : modCount + " → " + (modCount + 1);
        }
    }

    /// <summary>
    /// Same combined chance as the plan, but for any action on the current target, using
    /// `SmithKitFor` instead of the picked kit; returns 0 with no definition.
    /// </summary>
    private double SmithTryRisk(SmithAction action)
    {
        var definition = smithTarget != null ? Def(smithTarget) : null;
        if (definition == null) return 0;
        var needed = SmithingRules.NeededLevel(action, SmithingRules.ItemTier(definition, smithTarget.quality));
        var kit = SmithKits ? SmithKitFor(action, smithTarget, definition) : null;
        var kitLevel = kit != null ? SmithingRules.ReadKit(kit.meta_data).lv : HeroSmithingLevel;
        var tries = SmithingRules.ReadMark(smithTarget.meta_data).w;
        return TryCorruption(SmithingRules.SuccessChance(action, kitLevel, needed, true),
                             SmithingRules.LockChance(action, kitLevel, needed, tries));
    }

    /// <summary>
    /// Entry from the bag: a null kit or one with no action, or a null owner, returns false; a move
    /// kit passes false as the second argument to `OpenService`.
    /// </summary>
    public static bool OpenKitFromBag(ObjectHelper owner, InventoryItem kit)
    {
        var action = kit == null ? SmithAction.None : SmithingRules.KitActionOf(kit.itemID);
        if (action == SmithAction.None || owner == null) return false;
        return OpenService(owner, action != SmithAction.EnchantMove, kit);
    }

    /// <summary>
    /// Checks the gate for the new action first; a blocked action warns and keeps the old choice,
    /// and without a definition the gate is skipped.
    /// </summary>
    private void PickSmithAction(SmithAction action)
    {
        if (smithTarget == null) return;
        var definition = Def(smithTarget);
        var blocked = definition == null ? null : SmithGate(action, smithTarget, definition, out _, out _, out _);
        if (blocked != null)
        {
            ArmoryLocalizationHelper.ShowWarning(helper, blocked);
            return;
        }
        // When `ExplainKitLock` reports a lock, the choice is left unchanged.
        if (ExplainKitLock()) return;
        smithChosen = action;
        // In kit mode a kit is pinned for the new action before the view refreshes.
        if (SmithKits) PinKit(action, smithTarget, definition);
        RefreshLocalizedText();
    }

    /// <summary>
    /// Moves to the next fitting kit; with none fitting, the uid stays as it was.
    /// </summary>
    private void CycleSmithKit()
    {
        if (!SmithKits || AnyBusy || smithTarget == null) return;
        var kits = KitsFor(smithChosen, smithTarget, Def(smithTarget));
        if (kits.Count == 0) return;
        smithKitUid = NextKitUid(kits, smithKitUid);
        RefreshLocalizedText();
    }

    /// <summary>
    /// Clears the last result so the view leaves result mode, re-pins a kit, then tries again; it
    /// refreshes here only when a confirmation opened.
    /// </summary>
    private void UseAnotherSmithKit()
    {
        if (!smith || smithTarget == null || AnyBusy || confirming) return;
        var current = Def(smithTarget);
        if (current == null) return;
        if (SmithKits) PinKit(smithChosen, smithTarget, current);
        smithResult = null;
        UseSmithKit();
        if (confirming) RefreshLocalizedText();
    }

    /// <summary>
    /// Order of checks: mode, definition, gate, kit lock, picked kit; then confirm or send.
    /// </summary>
    private void UseSmithKit()
    {
        if (!smith || smithTarget == null) return;
        // Opened from a bag kit while kit mode is off: nothing happens.
        if (fromBagKit && !SmithKits) return;
        var definition = Def(smithTarget);
        if (definition == null) return;
        var problem = SmithGate(smithChosen, smithTarget, definition, out var needed, out var level, out var lockChance);
        if (problem != null)
        {
            ArmoryLocalizationHelper.ShowWarning(helper, problem);
            return;
        }
        if (ExplainKitLock()) return;
        // The picked kit is checked again right before sending, since it may have been used or
        // moved after the last refresh.
        if (SmithKits && PickedKit(smithChosen, smithTarget, definition) == null)
        {
            // The picked kit is gone or does not fit; nothing is sent.
            var gone = Find(smithKitUid) == null
                ? T("ui.smith.kit.gone", "The kit you picked is gone. Nothing was sent.")
                : T("ui.smith.gate.kit.fit", "This kit does not fit this item.");
            ArmoryLocalizationHelper.ShowWarning(helper, gone);
            return;
        }
        // Outside kit mode every try asks first; with kits, only when the combined risk exceeds
        // `SmithAskAbove`.
        if (!SmithKits || SmithTryRisk(smithChosen) > SmithAskAbove)
        {
            // The work view is shown and `confirming` is set before the confirmation renders, so
            // the render sees the confirming state.
            ShowWork();
            confirming = true;
            RenderSmithConfirmation();
            return;
        }
        SendSmith();
    }

    /// <summary>Success times corruption chance, clamped to 0..1.</summary>
    public static double TryCorruption(double success, double corruption)
        => Math.Max(0, Math.Min(1, success * corruption));

    /// <summary>
    /// Hides every work-view element, then fills the kit-making view's header, tabs, rows, bar
    /// grades and plan.
    /// </summary>
    private void RefreshSmithMake()
    {
        smithState.style.display = DisplayStyle.None;
        smithModsHeading.style.display = DisplayStyle.None;
        smithMods.style.display = DisplayStyle.None;
        smithActionGrid.style.display = DisplayStyle.None;
        smithBack.style.display = DisplayStyle.None;
        smithFacts.style.display = DisplayStyle.None;
        smithOutcomeLabel.style.display = DisplayStyle.None;
        smithResultBox.style.display = DisplayStyle.None;

        // On the first visit the grade defaults to the best kit grade; the flag keeps any later
        // pick from being overwritten.
        if (!smithGradePicked)
        {
            smithGrade = BestKitGrade();
            smithGradePicked = true;
        }
        // Keeps the grade a valid index, e.g. 7 becomes 4 when `BAR_GRADES` has five entries.
        smithGrade = Mathf.Clamp(smithGrade, 0, SmithingRules.BAR_GRADES.Length - 1);
        var busy = smithPending != null || confirming;

        // The header shows only at the forge; elsewhere the view gets the embedded style.
        kitHeader.style.display = atForge ? DisplayStyle.Flex : DisplayStyle.None;
        smithMake.EnableInClassList("st-embed", !atForge);
        // The readable class applies only for a scale strictly between 0 and 1.
        smithMake.EnableInClassList("craft-pc-readable", settings.scale > 0f && settings.scale < 1f);
        kitTitle.text = CraftingStationVisual.Name(CraftingStations.Station.Forge);
        forgeLevel.text = SmithingLevelText(HeroSmithingLevel);
        tabUseKit.text = T("ui.crafting.v3.smelt", "Smelt");
        tabMakeKit.text = T("ui.smith.kit.tab.make", "Make kits");
        tabHooks.text = T("ui.crafting.v3.hooks", "Fishing hooks");
        tabHooks.style.display = CraftingData.HooksShown(helper?.PlayerGeneral) ? DisplayStyle.Flex : DisplayStyle.None;
        kitHeader.Q<Button>("eu-kit-close").tooltip = T("ui.close", "Close");
        kitsLabel.text = ProfessionsView.T("craft.kits", "Kits").ToUpperInvariant();
        barLabel.text = T("ui.smith.kit.bar", "Bar").ToUpperInvariant();
        barWhy.text = T("ui.smith.kit.bar.why", "A better bar makes a kit that works on better gear.");
        kitMax.text = CraftingData.Text("max", "Max");

        foreach (var kitAction in KitActions)
            RefreshKitRow(kitAction);
        RefreshKitGrades();
        // `KitBar`'s out values say whether the bar is locked and how many are held, and both feed
        // the plan.
        KitBar(smithGrade, out var barLocked, out var barCount);
        RefreshKitPlan(barLocked, barCount, busy);
    }

    /// <summary>
    /// Fills the station-level pattern with the Smithing profession name and the level.
    /// </summary>
    private static string SmithingLevelText(int level)
        => string.Format(CraftingData.Text("station.level", "{0} {1}"), ProfessionsView.Name("smithing"), level);

    /// <summary>
    /// Row elements are named with the action's int value; a row is too low when the hero's level
    /// is below the kit's craft level at the current grade.
    /// </summary>
    private void RefreshKitRow(SmithAction action)
    {
        var id = (int)action;
        var row = smithMake.Q<Button>("eu-smith-make-" + id);
        var needed = SmithingRules.KitCraftLevel(action, smithGrade);
        var tooLow = HeroSmithingLevel < needed;
        row.Q<Label>("eu-smith-make-name-" + id).text = SmithName(action);
        row.Q<Label>("eu-smith-make-sub-" + id).text = tooLow
            ? string.Format(T("ui.smith.gate.kit.short", "Needs {0}"), SmithingLevelText(needed))
            : string.Format(T("ui.minions.cage.youhave", "You have {0}"), HeldKits(action).Count);
        var lockIcon = row.Q("eu-smith-make-lock-" + id);
        lockIcon.style.display = tooLow ? DisplayStyle.Flex : DisplayStyle.None;
        // The lock sprite is set once; a non-null `userData` marks it as loaded.
        if (tooLow && lockIcon.userData == null)
        {
            lockIcon.userData = true;
            AtlasIcon.Set(lockIcon, list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock"), true);
        }
        SetKitPicture(row.Q("eu-kit-card-slot-" + id), action, 64f);
        row.EnableInClassList("craft-pc-selected", action == smithMakeAction);
        row.EnableInClassList("st-kit-locked", tooLow);
    }

    /// <summary>
    /// The key covers everything that changes the picture, so an unchanged key skips clearing and
    /// rebuilding the tile.
    /// </summary>
    private void SetKitPicture(VisualElement host, SmithAction action, float side)
    {
        var key = (int)action + ":" + smithGrade + ":" + HeroSmithingLevel + ":" + side + ":" + UiScale.TextFactor;
        if (host.userData as string == key) return;
        host.userData = key;
        host.Clear();
        KitTile(host, KitPreview(action), side).EnableInClassList("eu-kit-reroll-one", action == SmithAction.RerollOne);
    }

    /// <summary>
    /// Grade tiles are rebuilt only when the small-page flag differs from the one stored at build
    /// time, or when the row is empty.
    /// </summary>
    private void RefreshKitGrades()
    {
        if (smithGradeRow.childCount > 0 && !object.Equals(smithGradeRow.userData, KitPageSmall))
            smithGradeRow.Clear();
        smithGradeRow.userData = KitPageSmall;
        if (smithGradeRow.childCount == 0)
        {
            for (var grade = 0; grade < SmithingRules.BAR_GRADES.Length; grade++)
            {
                // Grades without a bar material get no tile, so tile position need not equal
                // grade.
                if (!SmithingRules.BarMaterial(grade, out _)) continue;
                // A local copy gives each tap callback its own grade rather than the loop
                // variable.
                var picked = grade;
                VisualElement tile = PlainButton(smithGradeRow, "eu-kit-grade-" + grade, () => TapKitGrade(picked),
                    "recipe st-tile craft-btn st-bar-tile");
                tile.userData = grade;
                VisualElement slot = PlaceKitTile(tile,
                    InventoryGridView.BuildCountTile("eu-kit-grade-tile-" + grade, BarIcon(grade), 0, "eu-kit-grade-count-" + grade),
                    KitPageSmall ? KitBarSlotSmall : 64f, true);
                slot.AddToClassList("st-slot");
                // The count label is removed; the tile shows the grade's level instead.
                slot.Q<Label>("eu-kit-grade-count-" + grade)?.RemoveFromHierarchy();
                KitText(tile, "eu-kit-grade-level-" + grade, "st-level").text = SmithingRules.GRADE_LEVELS[grade].ToString();
            }
        }
        foreach (var tile in smithGradeRow.Children())
        {
            // Each tile's `userData` holds the grade int stored when it was built.
            var grade = (int)tile.userData;
            var tooLow = HeroSmithingLevel < SmithingRules.GRADE_LEVELS[grade];
            tile.tooltip = KitBar(grade, out _, out _);
            tile.EnableInClassList("craft-pc-selected", grade == smithGrade);
            tile.EnableInClassList("st-tile-locked", tooLow);
            PanelWindowSizing.CraftLock((Button)tile, tooLow, false);
        }
    }

    /// <summary>Tap a bar grade: picks it, and warns when the Smithing level
    /// is below the grade's level.</summary>
    private void TapKitGrade(int grade)
    {
        // When `ExplainKitLock` reports a lock, no grade is picked.
        if (ExplainKitLock()) return;
        PickKitGrade(grade);
        // A grade above the hero's level is still picked; the warning then explains the craft
        // problem for the current make action.
        if (HeroSmithingLevel < SmithingRules.GRADE_LEVELS[grade])
            ArmoryLocalizationHelper.ShowWarning(helper, KitCraftProblem(smithMakeAction, true));
    }
    #endregion

}
