/*
 * Drives the enchant-transfer and shard-upgrade panel at runtime. RefreshLocalizedText rebuilds
 * every label, slot and enabled state from the shared fields (upgrade, material, target, busy,
 * confirming, viewing, pending), using RefreshUpgrade or RefreshTransfer for the mode-specific
 * text and chance. Picking goes through View, which shows a quick card, then DetailAction, which
 * puts the item into a slot or takes it out. Confirm opens the confirmation layer, and
 * AcceptConfirm sends the attempt. The transfer path runs the Sending coroutine, which waits,
 * checks everything again and only then issues the server command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Unity UI presentation for runtime refreshes, panel sections, and transfer validation.
/// </summary>
public sealed partial class EnchantUpgradePanelController
{
    // ---- refresh ----------------------------------------------------------
    void RefreshLocalizedText(bool inventoryChanged)
    {
        // Until the visual tree and title exist there is nothing to fill, so early refreshes do
        // nothing.
        if (root == null || title == null)
            return;
        // The eu-upgrade class lets the stylesheet switch the layout between the two modes.
        root.EnableInClassList("eu-upgrade", upgrade);
        helper?.arm_enchant_descriptions();
        title.text = Plain(LocalizationManager.Localize(upgrade ? "ui.autogen.ItemUpgrade" : "ui.autogen.EnchantmentTransfer"));
        root.Q<Button>("eu-close").tooltip = T("ui.close", "Close");
        root.Q<Button>("eu-confirm-close").tooltip = T("ui.autogen.Cancel", "Cancel");
        empty.text = EmptyText();
        if (upgrade)
            FillShardCard(materialSlot, false);
        else
            FillSlot(materialSlot, material, T("ui.enchantupgrade.material", "Material item"),
                T("ui.enchantupgrade.pickmaterial", "Select an enchanted item"));
        RefreshShardSummary();
        RefreshShardDetails();
        FillSlot(targetSlot, target, upgrade ? T("ui.enchantupgrade.target.upgrade", "Item to upgrade") : T("ui.enchantupgrade.target.enchant", "Receiving item"),
            T("ui.enchantupgrade.pickitem", "Select an item"));
        // FillSlot has already written "Lv. N" here; for an upgrade target this line is
        // overwritten with the current upgrade level.
        if (upgrade && target != null)
            targetSlot.Q<Label>("eu-slot-target-part").text = string.Format(T("ui.upgrade.level.current", "Current level +{0}"), target.itemUpgrade);
        // These calls write action, info, warning and chance text, which the display toggles below
        // and RenderConfirmation then read, so they must run first.
        if (upgrade)
            RefreshUpgrade();
        else
            RefreshTransfer();
        // Upgrade mode hides an empty warning or outcome; transfer mode always shows both.
        if (upgrade)
        {
            warning.style.display = warning.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            outcome.style.display = outcome.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        else
        {
            warning.style.display = outcome.style.display = DisplayStyle.Flex;
        }
        // A null pending request counts as no reconnect needed.
        var needsReconnect = pending?.ReconnectRequired ?? false;
        reconnectNotice.style.display = needsReconnect ? DisplayStyle.Flex : DisplayStyle.None;
        // While busy, the slots and bag are locked, and the action button works only as a
        // reconnect button: it is enabled only when a reconnect is required and a network manager
        // exists.
        if (busy)
        {
            if (needsReconnect) action.text = T("ui.enchantupgrade.reconnect", "Reconnect");
            action.SetEnabled(needsReconnect && helper._ServerNetworkManager != null);
            materialSlot.SetEnabled(false);
            targetSlot.SetEnabled(false);
            bag.SetEnabled(false);
        }
        else
        {
            // In upgrade mode the material slot holds the shard card, so it is never clickable.
            materialSlot.SetEnabled(!upgrade);
            targetSlot.SetEnabled(true);
            bag.SetEnabled(true);
        }
        ApplySmithMode();
        if (smith)
            RefreshSmith();
        // Drawn again after the refresh so an open confirmation mirrors the new chance and warning
        // text.
        if (confirming)
            RenderConfirmation();
        // With full details open, the quick actions are refreshed and the full view is rebuilt
        // after inventory changes; otherwise the quick card is shown again.
        if (viewing != null)
        {
            if (itemDetails.IsOpen)
            {
                quick.RefreshActions();
                if (inventoryChanged)
                    OpenFull();
            }
            else
            {
                ShowUpgradeCard();
            }
        }
    }

    /// <summary>
    /// Child elements are found by the slot's name prefix: a slot named eu-slot-target uses
    /// eu-slot-target-caption, -tile, -name and -part. A null item shows the placeholder and adds
    /// the eu-slot-empty class.
    /// </summary>
    void FillSlot(VisualElement slot, InventoryItem item, string caption, string placeholder)
    {
        slot.Q<Label>(slot.name + "-caption").text = caption;
        var host = slot.Q(slot.name + "-tile");
        // Clearing first keeps exactly one tile in the host, which SizeSlotTile relies on by
        // reading host[0].
        host.Clear();
        slot.EnableInClassList("eu-slot-empty", item == null);
        var nameLabel = slot.Q<Label>(slot.name + "-name");
        var partLabel = slot.Q<Label>(slot.name + "-part");
        if (item == null)
        {
            nameLabel.text = placeholder;
            partLabel.text = "";
            return;
        }
        var def = Def(item);
        var tile = InventoryGridView.BuildTile(item, slot.name + "-item",
            helper.ItemDatabase.FetchItemByID,
            null,
            null);
        tile.AddToClassList("items-bag-tile");
        // The tile and all its descendants ignore pointer picking, so clicks reach the slot
        // itself.
        tile.pickingMode = PickingMode.Ignore;
        tile.Query().ForEach(e => e.pickingMode = PickingMode.Ignore);
        host.Add(tile);
        // Sized now and again on the next scheduler tick, because the host width can still be zero
        // before layout, and SizeSlotTile skips zero widths.
        SizeSlotTile(host);
        host.schedule.Execute(() => SizeSlotTile(host));
        // An item with itemUpgrade 3 reads as its localized name plus " +3"; a level of 0 adds
        // nothing.
        nameLabel.text = LocalizationManager.Localize("item.name." + def.ItemID) + (item.itemUpgrade > 0 ? " +" + item.itemUpgrade : "");
        nameLabel.tooltip = nameLabel.text;
        // Upgrade stones get no part line. Other items show "Lv. N", plus " · " and the enchant
        // name when enchants is non-zero.
        partLabel.text = def.useAs == Item.UseAs.UpgradeStone
            ? ""
            : string.Format(T("ui.inventory.levelshort", "Lv. {0}"), def.ItemLevel) + (item.enchants != 0 ? " · " + Plain(ArmoryModTextHelper.ResolveEnchantName(item.enchants)) : "");
    }

    /// <summary>
    /// Makes the host's first child as wide as the host. It skips an empty host, a shard icon, or a
    /// width that is not positive; the negated comparison also rejects NaN.
    /// </summary>
    static void SizeSlotTile(VisualElement host)
    {
        var size = host.contentRect.width;
        if (host.childCount == 0 || host[0].ClassListContains("eu-shard-icon") || !(size > 0f))
            return;
        host[0].style.width = size;
        // The smith slot tile keeps no smith mark.
        InventoryTilePresentation.ApplyFlow(host[0], true, false, false, null);
        if (host.name == "eu-smith-slot-tile")
            host[0].Q("Items/Tile/SmithMark")?.RemoveFromHierarchy();
    }

    // Work view for the enchant transfer: enchant print, slots, one button.
    void RefreshTransfer()
    {
        action.text = Plain(LocalizationManager.Localize("ui.autogen.Transfer"));
        // The localized text is split on newlines: the first line becomes the info text and the
        // second, if any, the starting warning.
        var lines = Plain(LocalizationManager.Localize("generic.legacy.11")).Split('\n');
        info.text = lines[0];
        warning.text = lines.Length > 1 ? lines[1] : "";
        // An enchanted material replaces the info text with the enchant's translation and, when
        // stats and the enchant database are loaded, its values on a new line.
        if (this.material != null && this.material.enchants != 0)
        {
            var line = helper.Translations != null && helper.Translations.enchantTranslations.TryGetValue(this.material.enchants, out var translation)
                ? translation
                : "";
            if (helper.PlayerStats != null && helper.enchantsDB != null)
                line += "\n" + Plain(helper.GetEnchantValues_nice(this.material.enchants));
            // A negative enchant id that has a penalty description puts that description before
            // the warning. Every later warning is also prepended, so the last one added is shown
            // first.
            if (this.material.enchants < 0 && helper.Translations != null
                && helper.Translations.enchantDescriptions_penalties_translations.TryGetValue(this.material.enchants, out var penalty))
                warning.text = Plain(penalty) + "\n" + warning.text;
            info.text = Plain(line);
        }
        if (target != null && target.enchants != 0)
            warning.text = Plain(LocalizationManager.Localize("generic.legacy.5")) + "\n" + warning.text;
        var barLine = target != null ? PlayerInventory.SmithBarCostLine(helper.Inventory, SmithAction.EnchantMove, target, Def(target)) : null;
        if (barLine != null)
            warning.text = barLine + "\n" + warning.text;
        // The chance stays 0 unless both items are picked and TransferChance allows the pair.
        var chance = this.material != null && target != null ? TransferChance(Def(this.material), Def(target)) : 0f;
        if (this.material != null && target != null && chance <= 0f)
            warning.text = T("ui.enchantupgrade.level", "The material item level must be the same or higher than the receiving item level.") + "\n" + warning.text;
        // A locked item on either side forces the chance to 0, which skips the kit and server-odds
        // branches and lets SetChance disable the action.
        if (MoveRefusedAsCorrupted(this.material, target))
        {
            warning.text = T("server.smith.locked", "Corrupted: only salvage is allowed.") + "\n" + warning.text;
            chance = 0f;
        }
        string moveOddsLine = null;
        var kitBadPick = false;
        // In kit mode KitTransferValue replaces the chance and may supply an odds line. Its
        // refusal, if any, is shown; otherwise a kit warning is added, depending on whether a kit
        // was already picked.
        if (chance > 0f && SmithKits)
        {
            chance = KitTransferValue(material, target, out moveOddsLine, out var kitRefusal);
            if (kitRefusal != null)
                warning.text = kitRefusal + "\n" + warning.text;
            else if (fromBagKit || confirming)
            {
                warning.text = (Find(smithKitUid) == null
                    ? T("ui.smith.kit.gone", "The kit you picked is gone. Nothing was sent.")
                    : T("ui.smith.gate.kit.fit", "This kit does not fit this item."))
                    + "\n" + warning.text;
                // kitBadPick is set only when other fitting kits exist; the action then becomes a
                // "Change kit" button.
                kitBadPick = KitsFor(SmithAction.EnchantMove, target, Def(target)).Count > 0;
            }
            else
            {
                warning.text = PlayerInventory.SmithKitMissingLine(SmithAction.EnchantMove) + "\n" + warning.text;
            }
        }
        else if (chance > 0f)
        {
            // Without kits but with server smithing on, the chance becomes the success probability
            // times 100, so 0.35 shows as 35.
            if (helper.Inventory.PlayerInventory?.SmithingServerOn ?? false)
            {
                BarMoveOdds(HeroSmithingLevel, Def(material), Def(target), target, out var moveSuccess, out var moveCorruption);
                chance = (float)(moveSuccess * 100d);
                moveOddsLine = MoveChanceLine(moveSuccess, moveCorruption);
            }
        }
        // SetChance writes the default chance label and enabled state; an odds line then replaces
        // that label.
        SetChance(chance);
        if (moveOddsLine != null)
            this.chance.text = moveOddsLine;
        // Re-enables the action for a kit change, overriding SetChance when the chance came back
        // as 0.
        if (kitBadPick && !busy)
        {
            action.text = T("ui.smith.kit.change.short", "Change kit");
            action.SetEnabled(true);
        }
    }

    // Move odds with the smithing level floored at 1.
    static void BarMoveOdds(int smithingLevel, Item fromDef, Item toDef, InventoryItem to,
        out double success, out double corruption)
    {
        // Smithing levels of 0 or below are treated as level 1.
        MoveOdds(Math.Max(1, smithingLevel), fromDef, toDef, to, out success, out corruption);
    }

    // Work view for the upgrade: slot 2 on a blank panel, ready upgrade button.
    void RefreshUpgrade()
    {
        action.text = Plain(LocalizationManager.Localize("ui.autogen.Upgrade"));
        info.text = T("ui.upgrade.shards.instructions", "Select an item, then choose bound or tradeable shards.");
        warning.text = "";
        var player = helper.Inventory.PlayerInventory;
        var shardServer = player?.SmithUpgradeServerOn ?? false;
        float chance = 0;
        // Only levels 0 to 14 get a preview. Higher or negative levels keep chance 0, and
        // UpgradeRefusal then reports them.
        if (target != null && target.itemUpgrade is >= 0 and < 15)
        {
            var level = target.itemUpgrade;
            var rule = Upgrade(level, SelectedShard);
            chance = rule.Chance;
            // With downgrade 2 at level 5, failure reads "−2 (+3)". Mathf.Max stops the result at
            // 0, so level 1 with downgrade 3 gives +0.
            var failureResult = rule.Downgrade > 0
                ? string.Format(T("ui.upgrade.preview.downgrade", "−{0} (+{1})"), rule.Downgrade, Mathf.Max(0, level - rule.Downgrade))
                : (shardServer ? "+" + level : T("ui.upgrade.preview.noloss", "no loss"));
            info.text = string.Format(T("ui.upgrade.preview.result", "Success → +{0} · Failure → {1}"), level + 1, failureResult);
            if (chance > 0)
            {
                warning.text = rule.Severe ? Plain(LocalizationManager.Localize("ui.itemmaybeseveredowngrade")) :
                    rule.Downgrade > 0 ? Plain(LocalizationManager.Localize("generic.legacy.15")) + " +" + Mathf.Max(0, level - rule.Downgrade) :
                    T("ui.upgrade.preview.unchanged", "On fail, the item keeps its level. One shard is used.");
                if (shardServer)
                {
                    var cost = PlayerInventory.SmithBarCostLine(helper.Inventory, SmithAction.Upgrade, target, Def(target));
                    var returnLine = string.Format(T("ui.upgrade.preview.shard-return", "Shard return on failure: {0:0.#}%"),
                        SmithingRules.ShardReturnChance(player.SmithingLevel) * 100d);
                    // Empty or null parts are dropped from the join, so without a bar-cost line
                    // only the warning and the return-chance line remain.
                    warning.text = string.Join("\n", new[] { cost, warning.text, returnLine }.Where(line => !string.IsNullOrEmpty(line)));
                }
            }
        }
        SetChance(chance);
        // The refusal check runs after SetChance and decides the final enabled state. Its text
        // replaces the instructions, except for "TARGET" when nothing is picked yet.
        validationReason = UpgradeRefusal();
        action.SetEnabled(validationReason == null);
        if (validationReason != null && (target != null || validationReason != "TARGET"))
            info.text = UpgradeRefusalText(validationReason);
    }

    void SetChance(float value)
    {
        chance.text = upgrade
            ? string.Format(T("ui.upgrade.chance", "Chance of success: {0}%"), value)
            : Plain(LocalizationManager.Localize("ui.autogen.Chanceofsuccess")).TrimEnd(':', ' ') + "  " + value + "%";
        // The action is enabled only when not busy and the chance is positive; callers may
        // override this afterwards.
        action.SetEnabled(!busy && value > 0);
    }

    // ---- item detail-----------------------------------------------------
    void View(InventoryItem item, bool fromSlot)
    {
        // Ignored for null items, while anything is busy, or during a confirmation.
        if (item == null || AnyBusy || confirming)
            return;
        viewing = item;
        viewingSlot = fromSlot;
        // Only transfer mode binds this nudge. It appears when a bag item without an enchant is
        // viewed before any material is picked; other modes leave the notice as it is.
        if (!smith && !upgrade)
            localization.Bind(notice, () => !fromSlot && HasNoEnchantToMove(smith, upgrade, material != null, item)
                ? T("ui.enchantupgrade.needenchant", "No enchant to move. Pick an enchanted item.")
                : "");
        ShowUpgradeCard();
    }

    void ShowUpgradeCard()
    {
        if (viewing == null)
            return;
        itemDetails?.Hide();
        // Visibility.Hidden keeps the work area's layout space while the quick card is on top.
        work.style.visibility = Visibility.Hidden;
        quick.ShowCard(ItemQuickData.Build(Def(viewing), viewing, helper.Inventory), quickBounds, quickBounds);
        LayoutSmithQuickCard(InventoryPresentation.TouchTargetSize(settings.scale));
    }

    bool Accepts(InventoryItem item)
    {
        // In smith mode, acceptance depends only on there being no pending smith request, not on
        // the item.
        if (smith)
            return smithPending == null;
        // Upgrade mode accepts only while the target slot is empty. Transfer mode accepts an
        // enchanted item as the first pick, then any item while the target is empty; && binds
        // tighter than ||.
        return upgrade ? target == null :
            material == null && item.enchants != 0 || material != null && target == null;
    }

    void DetailAction()
    {
        var item = viewing;
        if (item == null || AnyBusy || confirming)
            return;
        // An item viewed from a slot is taken out of whichever slot holds it; a bag item is placed
        // into the next free slot Accepts allows.
        if (viewingSlot)
        {
            if (item == material) material = null;
            else if (item == target) target = null;
            else if (item == smithTarget) SelectSmithTarget(null);
        }
        else if (Accepts(item))
        {
            if (smith) SelectSmithTarget(item);
            else if (upgrade)
            {
                target = item;
                // selectedBound becomes true only when ShardTier is non-negative and
                // ShardBalance(75 + ShardTier) is positive; for example, tier 2 checks id 77.
                selectedBound = ShardTier >= 0 && ShardBalance(75 + ShardTier) > 0;
            }
            else if (material == null) material = item;
            else target = item;
        }
        // Clears any earlier outcome before returning to the work view and refreshing.
        localization.Bind(outcome, () => "");
        ShowWork();
        Refresh();
    }

    // ---- detail card ------------------------------------------------------
    public static bool HasNoEnchantToMove(bool smith, bool upgrade, bool sourcePicked, InventoryItem item)
        => !smith && !upgrade && !sourcePicked && item != null && item.enchants == 0;

    /// <summary>
    /// Returns false when either item is null; otherwise true when either item's metadata is
    /// locked.
    /// </summary>
    public static bool MoveRefusedAsCorrupted(InventoryItem from, InventoryItem to)
        => from != null && to != null
        && (SmithingRules.IsLocked(from.meta_data) || SmithingRules.IsLocked(to.meta_data));

    void ShowWork()
    {
        HideShardDetails();
        viewing = null;
        HideQuick();
        itemDetails?.Hide();
        if (work == null)
            return;
        // The work area is fully hidden in smith mode and shown in the other modes.
        work.style.display = smith ? DisplayStyle.None : DisplayStyle.Flex;
        work.style.visibility = Visibility.Visible;
    }

    void OpenFull()
    {
        if (viewing == null)
            return;
        HideQuick();
        // ShowUpgradeCard is passed as the details view's callback.
        itemDetails.Show(ItemQuickData.Build(Def(viewing), viewing, helper.Inventory), quick, ShowUpgradeCard);
    }

    // ---- action -------
    void Confirm()
    {
        // When a reconnect is required, the button only closes the panel and calls ReturnNow, and
        // only while the panel is shown and a manager exists. It returns in every case.
        if (pending?.ReconnectRequired ?? false)
        {
            if (shown && helper._ServerNetworkManager != null)
            {
                Close();
                helper._ServerNetworkManager.ReturnNow();
            }
            return;
        }
        if (smith)
            return;
        if (upgrade)
        {
            // Upgrade mode needs only CanUpgrade before opening the confirmation; the transfer
            // checks below do not apply.
            if (busy || confirming || !CanUpgrade())
                return;
            ShowWork();
            confirming = true;
            RefreshShardSummary();
            RenderConfirmation();
            return;
        }
        // A kit picked from the bag is usable only while kit mode is on.
        if (busy || confirming || material == null || target == null || fromBagKit && !SmithKits)
            return;
        var inventory = helper.Inventory;
        // If either item has left the inventory, the panel refreshes instead of confirming.
        if (!inventory.InventoryList.Contains(material) || !inventory.InventoryList.Contains(target))
        {
            Refresh();
            return;
        }
        if (TransferChance(Def(material), Def(target)) <= 0f || MoveRefusedAsCorrupted(material, target))
            return;
        // Kit mode needs at least one fitting kit; a kit is pinned here unless one was already
        // picked from the bag.
        if (SmithKits)
        {
            if (KitsFor(SmithAction.EnchantMove, target, Def(target)).Count == 0)
                return;
            if (!fromBagKit)
                PinKit(SmithAction.EnchantMove, target, Def(target));
        }
        // confirming is set before the refresh because RefreshLocalizedText(bool) renders the
        // confirmation only while it is true.
        confirming = true;
        RefreshLocalizedText();
    }

    void RenderConfirmation()
    {
        if (smith)
        {
            RenderSmithConfirmation();
            return;
        }
        ShowConfirmPair(true);
        confirmTitle.text = upgrade ? action.text : Plain(LocalizationManager.Localize("ui.autogen.Transfer"));
        if (upgrade)
            FillShardCard(confirmMaterial, true);
        else
            FillConfirmCard(confirmMaterial, material, materialSlot.Q<Label>("eu-slot-material-caption").text, true);
        // Without a target there is nothing to confirm, so the layer is hidden and confirming
        // cleared.
        if (target == null)
        {
            HideConfirm();
            return;
        }
        FillConfirmCard(confirmTarget, target, targetSlot.Q<Label>("eu-slot-target-caption").text, upgrade);
        confirmInfo.style.display = DisplayStyle.None;
        confirmRisk.style.marginTop = StyleKeyword.Null;
        confirmChance.text = chance.text;
        // At upgrade level 15 or above, the info text holds the refusal message written by
        // RefreshUpgrade, so it is shown as the risk instead of the warning.
        confirmRisk.text = upgrade && target.itemUpgrade >= 15 ? info.text : warning.text;
        confirmRisk.style.display = confirmRisk.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        var refusal = upgrade ? UpgradeRefusal() : null;
        confirmOutcome.text = upgrade ? (refusal != null ? UpgradeRefusalText(refusal) : outcome.text) : "";
        confirmOutcome.style.display = confirmOutcome.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        // The kit picker is active only for transfers in kit mode. Its legality, a non-busy state
        // and, for upgrades, CanUpgrade all gate the accept button.
        var pickerLegal = RenderKitPicker(!upgrade && SmithKits, SmithAction.EnchantMove, target);
        confirmLayer.Q<Button>("eu-confirm-accept").SetEnabled(!busy && (!upgrade || CanUpgrade()) && pickerLegal);
        confirmLayer.style.display = DisplayStyle.Flex;
        confirmLayer.BringToFront();
    }
        
    void HideConfirm()
    {
        // confirming is cleared even when the layer has not been built.
        confirming = false;
        if (confirmLayer != null)
            confirmLayer.style.display = DisplayStyle.None;
    }

    void CancelConfirm()
    {
        HideConfirm();
        // Smith mode redraws the whole panel; the other modes only refresh the shard summary.
        if (smith)
            RefreshLocalizedText();
        else
            RefreshShardSummary();
    }

    void AcceptConfirm()
    {
        if (!confirming || AnyBusy)
            return;
        if (smith) { SendSmith(); return; }
        if (upgrade)
        {
            SendShardUpgrade();
            return;
        }
        // The transfer path closes the confirmation before sending. The upgrade path leaves it
        // open, and SendShardUpgrade hides it only when the request is rejected.
        HideConfirm();
        Send();
    }

    bool CanUpgrade()
        => UpgradeRefusal() == null;

    /// <summary>
    /// Returns the first failing check as a code, or null when the upgrade may proceed. The order
    /// decides which message wins; a kit picked from the bag always yields "TARGET".
    /// </summary>
    string UpgradeRefusal()
    {
        if (fromBagKit)
            return "TARGET";
        var inventory = helper.Inventory;
        var player = inventory.PlayerInventory;
        if (player == null) return "SESSION";
        if (!PlayerInventory.ShardUpgradeReleaseEnabled) return "BACKEND";
        if (busy || player.PendingShardUpgradeAttempt != null) return "PENDING";
        if (!string.IsNullOrEmpty(player.TradingWith)) return "TRADE";
        if (target == null || !inventory.InventoryList.Contains(target)
            || !inventory.items_allowed(Inventory.itemLocation.item_upgrade, Def(target), target))
            return "TARGET";
        if (target.itemUpgrade < 0) return "LEVEL";
        if (target.itemUpgrade >= 15) return "MAX_LEVEL";
        if (SelectedShard == 0 || Upgrade(target.itemUpgrade, SelectedShard).Chance <= 0f) return "TIER";
        var lockMetadata = target.meta_data;
        // The lock state is recomputed only when the target's metadata differs from the cached
        // value, so repeated refreshes reuse the result.
        if (lockMetadata != upgradeLockMetadata) { upgradeTargetLocked = SmithingRules.IsLocked(lockMetadata); upgradeLockMetadata = lockMetadata; }
        if (upgradeTargetLocked) return "LOCKED";
        if (ShardBalance(SelectedShard) == 0) return "SHARDS";
        // Bars refuse only when the cost lookup succeeds and the held count is below the need; a
        // failed lookup does not refuse.
        if (PlayerInventory.TrySmithBarCost(inventory, SmithAction.Upgrade, target, Def(target), out _,
            out var need, out var have) && have < need)
            return "BARS";
        return null;
    }

    // Sends the shard upgrade request to the server.
    void SendShardUpgrade()
    {
        // All checks run again at send time; if any fails, the panel just refreshes.
        if (busy || !shown || !CanUpgrade())
        {
            Refresh();
            return;
        }
        TrackResultPlayer();
        var inventory = helper.Inventory;
        var player = inventory.PlayerInventory;
        // Each attempt gets a fresh id formatted as 32 hex digits without dashes, and the shard
        // balance as it stands now is sent with it.
        var request = new Request
        {
            Upgrade = true, Player = player, AttemptId = Guid.NewGuid().ToString("N"),
            TargetUid = target.itemUniqueID, MaterialId = SelectedShard, Level = target.itemUpgrade,
            Balance = ShardBalance(SelectedShard),
        };
        // pending is set before the call and cleared if the request is rejected. The notice then
        // shows the current refusal, or "BACKEND" when none applies.
        pending = request;
        localization.Bind(outcome, () => "");
        if (!player.RequestShardUpgrade(request.AttemptId, request.TargetUid, request.MaterialId, request.Level, request.Balance))
        {
            pending = null;
            HideConfirm();
            localization.Bind(notice, () => UpgradeRefusalText(UpgradeRefusal() ?? "BACKEND"));
        }
        Refresh();
    }
        
    void Send()
    {
        // The transfer send repeats the Confirm guards, then checks that both items are still in
        // the inventory and still valid.
        if (upgrade || busy || material == null || target == null || fromBagKit && !SmithKits)
            return;
        var inventory = helper.Inventory;
        if (!shown || !inventory.InventoryList.Contains(material) || !inventory.InventoryList.Contains(target)
            || !Valid(upgrade, material.itemUniqueID, target.itemUniqueID))
        {
            Refresh();
            return;
        }
        // A kit uid of 0 means no kit. In kit mode, a 0 means the picked kit vanished, so nothing
        // is sent.
        var kitUid = 0;
        if (SmithKits)
        {
            kitUid = PickedKit(SmithAction.EnchantMove, target, Def(target))?.itemUniqueID ?? 0;
            if (kitUid == 0)
            {
                localization.Bind(notice,
                    () => T("ui.smith.kit.gone", "The kit you picked is gone. Nothing was sent."));
                Refresh();
                return;
            }
        }
        pending = new Request { Upgrade = upgrade, MaterialUid = material.itemUniqueID, TargetUid = target.itemUniqueID, Player = inventory.PlayerInventory, KitUid = kitUid };
        localization.Bind(outcome, () => "");
        localization.Bind(notice, () => "");
        // The coroutine handle is kept in sending, and the refresh that follows shows the busy
        // state.
        sending = StartCoroutine(Sending(pending));
        Refresh();
    }

    IEnumerator Sending(Request request)
    {
        helper.trigger_SFX_UI("enchant_transfer");
        // Six steps of 0.5 seconds give a 3-second loading phase. The good and bad outcome classes
        // are removed on each step.
        for (var step = 0; step < 6; step++)
        {
            localization.Bind(outcome, () => T("ui.enchantupgrade.loading", "Preparing the attempt…"));
            outcome.RemoveFromClassList("eu-good");
            outcome.RemoveFromClassList("eu-bad");
            yield return new WaitForSeconds(0.5f);
        }
        sending = null;
        var inventory = helper.Inventory;
        var player = inventory.PlayerInventory;
        // The attempt is dropped if pending was replaced or cleared meanwhile, or if the player
        // object changed.
        if (pending != request || player == null || player != request.Player)
        {
            pending = null;
            localization.Bind(outcome, () => "");
            Refresh();
            yield break;
        }
        // Item validity, and the kit's fit when a kit is used, are checked again after the wait,
        // since either can change during it.
        if (!Valid(request.Upgrade, request.MaterialUid, request.TargetUid)
            || request.KitUid != 0
            && !KitStillFits(SmithAction.EnchantMove, request.TargetUid, request.KitUid))
        {
            // A kit that left or stopped fitting mid-send cancels the attempt.
            pending = null;
            localization.Bind(outcome, () => "");
            localization.Bind(notice, () => T("ui.enchantupgrade.changed", "These items changed. Nothing was sent."));
            Refresh();
            yield break;
        }
        // Item states and the unscaled send time are recorded on the request; unscaled time
        // ignores Time.timeScale.
        request.MaterialState = State(request.MaterialUid);
        request.TargetState = State(request.TargetUid);
        request.SentAt = Time.unscaledTime;
        // A kit transfer goes through CmdSmithKitAction with a new attempt id; a transfer without
        // a kit uses CmdEnchant_transfer.
        if (request.KitUid != 0)
            player.CmdSmithKitAction(Guid.NewGuid().ToString("N"), 6, request.TargetUid, request.MaterialUid, 0, request.KitUid);
        else
            player.CmdEnchant_transfer(request.MaterialUid, request.TargetUid);
        Refresh();
    }
}
