/*
 * Builds the shard widgets of the upgrade panel (a three-row tier summary, a details popup and the
 * confirmation cards), fills them from the current target, tier and balances, and turns upgrade
 * results from the server into outcome text. Widgets are named from fixed strings plus a tier
 * index or the card's name, and every fill method finds them again with Q and those same names, so
 * builders and fillers must stay in step. Shared fields such as target, pending, selectedBound,
 * shownShard, busy and confirming decide what each refresh shows. Refresh is the central pass: it
 * moves the result subscription if needed, repairs or rebinds the slots, rebuilds the bag grid,
 * then re-renders the localized text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using material_translation = material.material_translation;

// Merged enchant/upgrade use panel. Smith re-opens the same panel in crafting
// mode, where only the target choice changes.
//
// Shards resolve one tier from the target's level, and each attempt uses one
// shard. The server decides each attempt. The balance pair chooses bound or
// tradeable.
public sealed partial class EnchantUpgradePanelController : MonoBehaviour
{
    /// <summary>
    /// Creates an empty card whose tile, caption and name children are named after the card, which
    /// is how FillConfirmCard and FillShardCard find them later. The tile is resized on every
    /// geometry change.
    /// </summary>
    VisualElement ConfirmCard(VisualElement parent, string name)
    {
        var c = Element(parent, name, "eu-confirm-card");
        var host = Element(c, name + "-tile", "eu-slot-tile");
        host.RegisterCallback<GeometryChangedEvent>(e => SizeSlotTile(host));
        Label(c, "", "eu-slot-caption").name = name + "-caption";
        Label(c, "", "eu-slot-name").name = name + "-name";
        return c;
    }

    void FillConfirmCard(VisualElement card, InventoryItem item, string caption, bool atRisk)
    {
        // Replaces the tile's content with a fresh item face. Picking is turned off on the face
        // and all its descendants, so the face itself never takes pointer events.
        var host = card.Q(card.name + "-tile");
        host.Clear();
        var face = InventoryGridView.BuildTile(item, card.name + "-item", helper.ItemDatabase.FetchItemByID);
        face.AddToClassList("items-bag-tile");
        face.pickingMode = PickingMode.Ignore;
        face.Query().ForEach(e => e.pickingMode = PickingMode.Ignore);
        host.Add(face);
        SizeSlotTile(host);
        // Sized once right away and once more on the scheduler's next pass, after layout has had a
        // chance to run for the new face.
        host.schedule.Execute(() => SizeSlotTile(host));
        card.Q<Label>(card.name + "-caption").text = caption;
        // The level suffix is added only above zero: level 3 gives "Name +3", level 0 gives just
        // "Name".
        card.Q<Label>(card.name + "-name").text = LocalizationManager.Localize("item.name." + item.itemID)
            + (item.itemUpgrade > 0 ? " +" + item.itemUpgrade : "");
        card.EnableInClassList("eu-risk", atRisk);
    }

    /// <summary>
    /// Builds three tier rows (0 to 2). Each row has a head button that opens the details popup,
    /// range and status labels, and two balance buttons, bound first and tradeable second.
    /// </summary>
    void BuildShardSummary(VisualElement parent)
    {
        shardSummary = Element(parent, "eu-shards", "eu-shards");
        Label(shardSummary, "", "eu-shard-heading").name = "eu-shard-heading";
        var options = Element(shardSummary, "eu-shard-cards", "eu-shard-cards");
        for (int i = 0; i < 3; i++)
        {
            // Copied per iteration so each click handler keeps its own tier; a for-loop variable
            // is shared by all iterations.
            int rowTier = i;
            var row = Element(options, "eu-shard-" + i, "eu-shard-row");
            if (i > 0) row.AddToClassList("eu-shard-spaced");
            var head = new Button(() => ShowShardDetails(rowTier)) { name = "eu-shard-head-" + i };
            head.AddToClassList("eu-shard-head");
            row.Add(head);
            var icon = Element(head, "eu-shard-icon-" + i, "eu-shard-icon");
            // The row icon always uses ID 71 + tier, whichever balance is selected.
            AtlasIcon.Set(icon, helper.list_of_resourcesDB.getItemIcon((material_translation)(71 + i)), true);
            icon.pickingMode = PickingMode.Position;
            var name = Label(head, "", "eu-shard-name");
            name.name = "eu-shard-name-" + i;
            name.pickingMode = PickingMode.Position;
            Label(row, "", "eu-shard-range").name = "eu-shard-range-" + i;
            Label(row, "", "eu-shard-status").name = "eu-shard-status-" + i;
            var balances = Element(row, "eu-shard-balances-" + i, "eu-shard-balances");
            foreach (bool bound in new[] { true, false })
            {
                bool balanceBound = bound;
                // Named "eu-shard-{i}-bound" or "eu-shard-{i}-tradeable"; RefreshShardSummary
                // looks the buttons up by exactly these names.
                var candidate = Button(balances, "", "eu-shard-" + i + (bound ? "-bound" : "-tradeable"),
                    () => SelectBalance(rowTier, balanceBound));
                candidate.AddToClassList("eu-shard-balance");
                if (!bound) candidate.AddToClassList("eu-shard-spaced");
            }
        }
        Label(shardSummary, "", "eu-shard-next").name = "eu-shard-next";
    }

    /// <summary>
    /// Builds the popup once, hidden; RefreshShardDetails fills its name, text and icon when it is
    /// opened.
    /// </summary>
    void BuildShardDetails()
    {
        shardDetails = Element(window, "eu-shard-details", "eu-shard-details");
        var box = Element(shardDetails, "eu-shard-details-box", "eu-shard-details-box");
        var banner = Element(box, "eu-shard-details-header", "eu-shard-head");
        Element(banner, "eu-shard-details-icon", "eu-shard-icon");
        var name = Label(banner, "", "eu-shard-name");
        name.name = "eu-shard-details-name";
        var text = Label(box, "", "eu-shard-details-text");
        text.name = "eu-shard-details-text";
        var close = Button(box, "", "eu-shard-details-close", HideShardDetails);
        localization.Bind(close, "ui.close", "Close");
        HideShardDetails();
    }

    void ShowShardDetails(int tier)
    {
        // Ignored outside upgrade mode, while confirming, or for a tier outside 0 to 2.
        if (!upgrade || confirming || tier < 0 || tier > 2) return;
        // The selected balance picks the ID: 75 + tier when bound, 71 + tier when tradeable; tier
        // 1 with tradeable selected gives 72.
        shownShard = (selectedBound ? 75 : 71) + tier;
        RefreshShardDetails();
        shardDetails.style.display = DisplayStyle.Flex;
    }

    void RefreshShardDetails()
    {
        // Zero means no popup is open; HideShardDetails sets it, so a refresh then leaves the
        // popup alone.
        if (shownShard == 0) return;
        material_translation shard = (material_translation)shownShard;
        shardDetails.Q<Label>("eu-shard-details-name").text = MaterialsView.Name(shard);
        shardDetails.Q<Label>("eu-shard-details-text").text = MaterialsView.Description(shard);
        AtlasIcon.Set(shardDetails.Q("eu-shard-details-icon"), MaterialsView.Icon(shard), true);
    }

    void HideShardDetails()
    {
        shownShard = 0;
        // Guarded so it can run before shardDetails has been built.
        if (shardDetails != null) shardDetails.style.display = DisplayStyle.None;
    }

    void SelectBalance(int tier, bool bound)
    {
        // Only the row matching ShardTier accepts a choice, and not while busy or confirming. The
        // full text refresh then redraws the selected highlight.
        if (!upgrade || busy || confirming || tier != ShardTier) return;
        selectedBound = bound;
        RefreshLocalizedText();
    }

    void RefreshShardSummary()
    {
        // Hidden entirely in enchant mode.
        shardSummary.style.display = upgrade ? DisplayStyle.Flex : DisplayStyle.None;
        if (!upgrade) return;

        shardSummary.Q<Label>("eu-shard-heading").text = target == null
            ? T("ui.upgrade.shards.choose", "Choose shards · 1 per attempt")
            : T("ui.upgrade.shards.usable", "Usable for this item · 1 per attempt");
        var next = shardSummary.Q<Label>("eu-shard-next");
        next.text = target == null ? ""
            : T("ui.upgrade.shards.selection", "Balances: shards required by this item. Item selection spends no shards.");
        // Collapses the hint label when it has no text, i.e. before a target is picked.
        next.style.display = next.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        shardSummary.EnableInClassList("eu-shards-picked", target != null);

        // Range text per tier index, shown in the row and reused in the "Requires" status.
        string[] ranges = { "+0–+5", "+6–+8", "+9–+14" };
        for (int i = 0; i < 3; i++)
        {
            // With no target all three rows show, spaced apart; once a target is picked only the
            // row for ShardTier stays visible.
            bool compatible = i == ShardTier;
            var row = shardSummary.Q("eu-shard-" + i);
            row.style.display = target == null || compatible
                ? DisplayStyle.Flex : DisplayStyle.None;
            row.EnableInClassList("eu-shard-spaced", target == null && i > 0);
            row.EnableInClassList("eu-compatible", compatible);
            var name = shardSummary.Q<Label>("eu-shard-name-" + i);
            name.text = ShardName(71 + i);
            name.tooltip = name.text;
            shardSummary.Q<Label>("eu-shard-range-" + i).text = string.Format(
                T("ui.upgrade.shards.range", "Upgrade levels {0}"), ranges[i]);
            string status = target == null ? T("ui.upgrade.shards.selectitem", "Select an item first")
                : compatible ? string.Format(T("ui.upgrade.shards.chance", "{0}% success"), Upgrade(target.itemUpgrade, SelectedShard).Chance)
                : string.Format(T("ui.upgrade.shards.requires", "0% · Requires {0}"), ranges[i]);
            // "No shards" is appended when the compatible tier has zero in both its tradeable (71
            // + i) and bound (75 + i) balances.
            if (compatible && ShardBalance(71 + i) + ShardBalance(75 + i) == 0)
                status += " · " + T("ui.upgrade.shards.empty", "No shards");
            shardSummary.Q<Label>("eu-shard-status-" + i).text = status;
            foreach (bool bound in new[] { true, false })
            {
                var balance = shardSummary.Q<Button>("eu-shard-" + i + (bound ? "-bound" : "-tradeable"));
                int amount = ShardBalance((bound ? 75 : 71) + i);
                balance.text = BalanceName(bound) + "\n" + string.Format(
                    T("ui.upgrade.balance.named", "{0}: {1}"), ShardName(71 + i), amount);
                // The tooltip joins the two lines with ": " and adds the row status, giving one
                // line such as balance name, shard name and count, then chance.
                balance.tooltip = balance.text.Replace("\n", ": ") + " · " + status;
                // The highlight and the enabled state both apply only to the compatible row, so
                // other tiers' balances can be seen but not chosen.
                balance.EnableInClassList("eu-selected-balance", compatible && bound == selectedBound);
                balance.SetEnabled(!busy && !confirming && compatible);
            }
        }
    }

    void FillShardCard(VisualElement card, bool confirmation)
    {
        // SelectedShard is zero when no shard applies, for example with no target or a target at
        // +15 or above.
        int shard = SelectedShard;
        var tile = card.Q(card.name + "-tile");
        tile.Clear();
        if (shard > 0)
        {
            var icon = Element(tile, card.name + "-icon", "eu-shard-icon");
            icon.pickingMode = PickingMode.Ignore;
            AtlasIcon.Set(icon, helper.list_of_resourcesDB.getItemIcon((material_translation)shard), true);
        }
        // The shard card never shows the empty or risk styles that item cards use.
        card.RemoveFromClassList("eu-slot-empty");
        card.RemoveFromClassList("eu-risk");
        card.Q<Label>(card.name + "-caption").text = shard > 0
            ? BalanceName(selectedBound) + " · " + T("ui.upgrade.shards.costone", "Cost: 1")
            : T("ui.upgrade.shards.title", "Shards");
        // With no shard, the text says the item is at maximum level when the target is at +15 or
        // above, otherwise it asks for an item.
        string cardText = shard > 0 ? ShardName(shard) + " ×1"
            : target != null && target.itemUpgrade >= 15 ? T("ui.enchantupgrade.max", "This item is at the maximum level (+15).")
            : T("ui.enchantupgrade.pickitem", "Select an item");
        int token = shard > 0 ? ShardBalance(shard) : 0;
        // By default the attempt count equals the balance, since each attempt uses one shard.
        string balanceDetail = shard > 0 ? string.Format(T("ui.upgrade.balance.confirmation", "Balance: {0} · {0} attempts"), token) : "";
        material_translation token2;
        long barCost;
        int bars;
        // When a bar cost applies, attempts are capped by what the bars pay for: min(balance, bars
        // / barCost) with integer division, so a balance of 5, 7 bars and a cost of 2 give 3
        // attempts.
        if (shard > 0 && PlayerInventory.TrySmithBarCost(helper.Inventory, SmithAction.Upgrade, target, Def(target), out token2, out barCost, out bars))
            balanceDetail = string.Format(T("ui.upgrade.balance.with-bars", "Balance: {0} · Attempts: {1}"), token,
                System.Math.Min((long)token, bars / barCost));
        var cardLabel = card.Q<Label>(card.name + "-name");
        cardLabel.text = cardText + (confirmation ? "\n" + balanceDetail : "");
        cardLabel.tooltip = cardLabel.text;
        // Outside confirmation the balance detail goes to the card's "-part" label instead of
        // under the name.
        if (!confirmation) card.Q<Label>(card.name + "-part").text = balanceDetail;
    }

    /// <summary>
    /// Moves the ShardUpgradeCompleted subscription to the current player inventory, unsubscribing
    /// the old one first so results are not handled twice. On a change, the shown result, outcome
    /// and notice are cleared.
    /// </summary>
    void TrackResultPlayer()
    {
        var current = helper.Inventory.PlayerInventory;
        // Same player means nothing to do, so repeated Refresh calls never stack handlers.
        if (resultPlayer == current) return;
        if (resultPlayer != null)
            resultPlayer.ShardUpgradeCompleted -= OnShardUpgradeResult;
        resultPlayer = current;
        displayedResult = null;
        localization.Bind(outcome, () => "");
        localization.Bind(notice, () => "");
        if (resultPlayer != null)
            resultPlayer.ShardUpgradeCompleted += OnShardUpgradeResult;
    }

    void OnShardUpgradeResult(PlayerInventory.ShardUpgradeResult result)
    {
        // Results for any player other than the tracked, current one are dropped.
        if (result == null || resultPlayer == null
                || resultPlayer != helper.Inventory.PlayerInventory) return;
        var expected = pending;
        if (expected == null)
        {
            // With no pending attempt, only a recovered refusal is shown, and only if it is the
            // player's latest result, has not been shown yet, and the panel is open in upgrade
            // mode.
            if (!shown || !upgrade || !result.Recovered
                    || result.Outcome != "refused"
                    || !ReferenceEquals(resultPlayer.LastShardUpgradeResult, result)
                    || ReferenceEquals(displayedResult, result)) return;
        }
        else
        {
            // With a pending attempt, the result must match it on mode, player, attempt ID,
            // target, material and starting level; on any mismatch it is ignored and pending stays
            // set.
            if (!expected.Upgrade || expected.Player != resultPlayer
                    || result.AttemptID != expected.AttemptId
                    || result.TargetUID != expected.TargetUid
                    || result.MaterialID != expected.MaterialId
                    || result.BeforeLevel != expected.Level) return;
            pending = null;
            // The target is found again by UID so the slot holds the item as it is after the
            // attempt.
            target = Find(expected.TargetUid);
        }
        // Remembered so the same recovered result is not shown a second time.
        displayedResult = result;
        localization.Bind(notice, () => "");
        localization.Bind(outcome, () => UpgradeOutcome(result));
        // Success is styled good, downgraded and refused bad; unchanged gets neither.
        outcome.EnableInClassList("eu-good", result.Outcome == "success");
        outcome.EnableInClassList("eu-bad", result.Outcome == "downgraded"
            || result.Outcome == "refused");
        // The confirmation closes on a recovered or refused result, or when the target is gone;
        // otherwise it is left open.
        if (result.Recovered || result.Outcome == "refused" || target == null) HideConfirm();
        Refresh();
    }

    string UpgradeOutcome(PlayerInventory.ShardUpgradeResult result)
    {
        // Checks run in order: refused first, then recovered, then a returned shard, then the
        // plain outcome. A recovered refusal therefore shows its refusal reason, not the recovered
        // text.
        if (result.Outcome == "refused") return UpgradeRefusalText(result.Reason);
        if (result.Recovered) return T("ui.enchantupgrade.recovered", "The previous attempt is resolved. Check the current item and balance.");
        if (result.Reason == "SHARD_RETURNED")
            return result.Outcome == "downgraded"
                ? string.Format(T("ui.upgrade.returned.downgraded", "Failed: +{0} → +{1}. Shard returned."), result.BeforeLevel, result.AfterLevel)
                : string.Format(T("ui.upgrade.returned.unchanged", "Failed at +{0}. Shard returned."), result.AfterLevel);
        switch (result.Outcome)
        {
            case "success": return string.Format(T("ui.enchantupgrade.result.success", "Success: +{0} → +{1}."), result.BeforeLevel, result.AfterLevel);
            case "unchanged": return string.Format(T("ui.enchantupgrade.result.unchanged", "Failed: the item stays at +{0}. One shard was used."), result.AfterLevel);
            case "downgraded": return string.Format(T("ui.enchantupgrade.result.downgraded", "Failed: +{0} → +{1}. One shard was used."), result.BeforeLevel, result.AfterLevel);
            default: return T("ui.enchantupgrade.result.refused", "Attempt rejected. Check the item and balance before you confirm again.");
        }
    }

    string UpgradeRefusalText(string reason)
    {
        // Maps server reason codes to messages; any unknown or null code falls back to the generic
        // rejection text.
        switch (reason)
        {
            case "SESSION": return T("ui.enchantupgrade.refusal.session", "The upgrade session is unavailable. Reconnect before you try again.");
            case "PENDING": return T("ui.enchantupgrade.refusal.pending", "Another operation is pending. Wait before you try again.");
            case "TRADE": return T("ui.enchantupgrade.refusal.trade", "Finish the trade before you upgrade an item.");
            case "ATTEMPT": return T("ui.enchantupgrade.refusal.attempt", "The upgrade request is invalid. Close this panel and try again.");
            case "TARGET": return T("ui.enchantupgrade.refusal.target", "This item is unavailable or cannot be upgraded. Select an eligible item.");
            case "LEVEL": return T("ui.enchantupgrade.refusal.level", "The item level changed or is invalid. Select the item again.");
            case "MAX_LEVEL": return T("ui.enchantupgrade.refusal.maxlevel", "This item is at the maximum level (+15).");
            case "TIER": return T("ui.enchantupgrade.refusal.tier", "These shards cannot upgrade this item level. Select the required shard tier.");
            case "LOCKED": return T("server.smith.locked", "Corrupted: only salvage is allowed.");
            case "SHARDS": return T("ui.enchantupgrade.refusal.shards", "The selected shard balance is empty. Select a balance with shards.");
            case "BARS": return T("ui.upgrade.refusal.bars", "You need more bars.");
            case "BALANCE": return T("ui.enchantupgrade.refusal.balance", "The shard balance changed. Check the balance before you try again.");
            case "QUEUE": return T("ui.enchantupgrade.refusal.queue", "The server cannot accept the upgrade now. Try again later.");
            case "UNCLAIMED": return T("ui.enchantupgrade.refusal.unclaimed", "The server no longer owns this upgrade session. Reconnect before you try again.");
            case "ORDER": return T("ui.enchantupgrade.refusal.order", "The material save order changed. Reconnect before you try again.");
            case "ATTEMPT_CONFLICT": return T("ui.enchantupgrade.refusal.conflict", "This upgrade request conflicts with an earlier attempt. Reconnect to resolve it.");
            case "BACKEND": return T("ui.enchantupgrade.refusal.backend", "The upgrade service could not complete the request. Try again later.");
            case "NOT_FOUND": return T("ui.enchantupgrade.refusal.notfound", "The previous upgrade attempt was not found. Check the current item and balance.");
            default: return T("ui.enchantupgrade.result.refused", "Attempt rejected. Check the item and balance before you confirm again.");
        }
    }

    float Token(string key, float fallback)
    {
        float value;
        // Reads a float custom style property from root and returns the fallback when the style
        // does not define it.
        return root.customStyle.TryGetValue(new CustomStyleProperty<float>(key), out value) ? value : fallback;
    }

    List<InventoryItem> Eligible()
    {
        // Smith mode has its own list.
        if (smith) return SmithEligible();
        Inventory inv = helper.Inventory;
        // Lists bag items that are not null, not already in either slot and allowed at Location,
        // sorted by rarity, then item level, then item ID, all descending.
        return inv.InventoryList
            .Where(i => i != null && i != material && i != target
                && inv.items_allowed(Location, Def(i), i))
            .OrderByDescending(i => inv.getItemRarity(i.itemUpgrade, i.itemMods.Count, i.itemID))
            .ThenByDescending(i => Def(i).ItemLevel)
            .ThenByDescending(i => i.itemID)
            .ToList();
    }
    public void Refresh()
    {
        // Runs even when the panel is hidden, so the result subscription follows a player swap.
        TrackResultPlayer();
        if (!shown) return;
        // A panel opened from a bag kit closes once kits are no longer available and nothing is in
        // flight.
        if (fromBagKit && !SmithKits && !AnyBusy) { Close(); return; }
        LeaveUnavailableSmithMode();
        title.text = Plain(LocalizationManager.Localize(upgrade ? "ui.autogen.ItemUpgrade" : "ui.autogen.EnchantmentTransfer"));
        Inventory inv = helper.Inventory;
        if (busy)
        {
            // Keep showing what is in the slots while a move is awaiting the
            // server. A half-answered operation is rebound, never dropped.
            material = Find(pending.MaterialUid) ?? material;
            target = Find(pending.TargetUid) ?? target;
            // The waiting notice is set only when no reconnect is required and no send is under
            // way.
            if (!pending.ReconnectRequired && sending == null)
                localization.Bind(notice, () => T("ui.enchantupgrade.waiting", "Waiting for the server reply. These items stay locked."));
        }
        else
        {
            // A slot holder that left the bag or is no longer allowed here
            // goes back to the bag.
            if (material != null && (!inv.InventoryList.Contains(material)
                || !inv.items_allowed(Location, Def(material), material))) material = null;
            if (target != null && (!inv.InventoryList.Contains(target)
                || !inv.items_allowed(Location, Def(target), target))) target = null;
        }
        // Tiles are rebuilt on every refresh; a click on one views that item.
        listed.Clear();
        listed.AddRange(Eligible());
        grid.Clear();
        for (int i = 0; i < listed.Count; i++)
        {
            InventoryItem item = listed[i];
            var tile = InventoryGridView.BuildTile(item, "eu-item-" + item.itemUniqueID, helper.ItemDatabase.FetchItemByID);
            tile.AddToClassList("items-bag-tile");
            if (smith && item == smithTarget) tile.AddToClassList("eu-smith-gear-selected");
            tile.clicked += () => View(item, false);
            grid.Add(tile);
        }
        empty.text = EmptyText();
        bool noEnchantNote = ShowNoEnchantNote();
        // The empty label shows when nothing is listed or the no-enchant note applies, while the
        // bag hides only when nothing is listed, so the note can sit beside a filled bag.
        empty.style.display = listed.Count == 0 || noEnchantNote ? DisplayStyle.Flex : DisplayStyle.None;
        bag.style.display = listed.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        LayoutGrid();
        RefreshLocalizedText(true);
        RenderKitWork();
    }

    // -- The no-enchant note ----------------------------------------------

    // Enchanting moves an existing enchant, so when nothing listed carries
    // one and no source is picked, a note is shown beside the bag. Smith mode
    // and upgrading keep their own "no item" wording.
    bool ShowNoEnchantNote()
    {
        return NoEnchantNoteNeeded(smith, upgrade, material != null, listed.Count,
            listed.Count(i => i != null && i.enchants != 0));
    }

    public static bool NoEnchantNoteNeeded(bool smith, bool upgrade, bool sourcePicked, int listed, int enchanted)
    {
        // Pure check: (false, false, false, 4, 0) gives true; smith or upgrade mode, a picked
        // source, an empty list or any enchanted item gives false.
        return !smith && !upgrade && !sourcePicked && listed > 0 && enchanted == 0;
    }

    string EmptyText()
    {
        // The note takes precedence; with items listed and no note, the text is blank.
        if (ShowNoEnchantNote()) return T("ui.enchantupgrade.empty.noenchant", "No enchanted item here. An enchant only moves from an item that already has one.");
        if (listed.Count > 0) return "";
        return smith ? SmithEmptyText()
            : upgrade ? T("ui.upgrade.empty", "No items to upgrade.")
            : T("ui.enchantupgrade.empty", "No items to use.");
    }
    /// <summary>
    /// The short form passes false; Refresh calls the overload with true.
    /// </summary>
    void RefreshLocalizedText() { RefreshLocalizedText(false); }
}
