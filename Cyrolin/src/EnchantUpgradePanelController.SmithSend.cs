using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class EnchantUpgradePanelController : MonoBehaviour
{
    // --- Panel controller surface ---------------------------------------------
    public bool IsShown { get { return shown; } }
    public bool IsBusy { get { return busy; } }

    static string T(string key, string fallback) { return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback); }
    static string Plain(string text)
    {
        // Breaks become newlines before the tag strip, which would otherwise remove them with the
        // other tags. Null reads as empty.
        return Regex.Replace((text ?? "").Replace("<br>", "\n"), "<[^>]*>", "").Trim();
    }

    // Shows the server's last answer and the item as it came out. Returns true
    // when the answer was for a work action rather than a craft.
    bool RenderSmithResult(bool corruptedItem)
    {
        smithResultBox.Clear();
        SmithOutcome outcome = smithResult;
        bool worked = outcome != null && !outcome.Craft;
        smithOutcomeLabel.style.display = DisplayStyle.None;
        smithResultBox.style.display = DisplayStyle.None;
        // For a work action, corruption comes from the server outcome "locked" and the
        // corruptedItem argument is ignored. For a craft or no result, only the argument counts.
        bool corrupted = worked ? outcome.Outcome == "locked" : corruptedItem;

        // With no work answer, an item is shown only when the target is corrupted. Before stays
        // null, so the quality line shows the bare value.
        InventoryItem after = worked ? outcome.After : (corruptedItem ? smithTarget : null);
        InventoryItem before = worked ? outcome.Before : null;

        if (worked)
        {
            // A corrupting try still counts as ok here. The item is drawn below even though the
            // label carries the bad style.
            bool ok = outcome.Outcome == "success" || corrupted;
            smithOutcomeLabel.text = corrupted ? T("ui.smith.result.corrupted_title", "Corrupted") :
                T(outcome.MessageKey, outcome.MessageKey); // the key fallback is the whole refusal reason
            smithOutcomeLabel.EnableInClassList("eu-bad", !ok || corrupted);
            smithOutcomeLabel.style.display = DisplayStyle.Flex;
            // A refusal, a fail or a missing item stops after the label and returns false, even
            // for a work action.
            if (!ok || outcome.After == null) return false;
        }
        else if (corrupted)
        {
            // A corrupt caused by this very try gets the same wording as one that was
            // already on the item when you clicked.
            smithOutcomeLabel.text = T("ui.smith.result.corrupted_title", "Corrupted");
            smithOutcomeLabel.EnableInClassList("eu-bad", true);
            smithOutcomeLabel.style.display = DisplayStyle.Flex;
        }

        if (after == null) return false;
        Item resultDef = Def(after);
        smithResultBox.style.display = DisplayStyle.Flex;
        VisualElement resultCard = Element(smithResultBox, "eu-smith-result-card", "eu-smith-result-card");
        VisualElement host = Element(resultCard, "eu-smith-result-slot", "eu-smith-result-slot");
        host.pickingMode = PickingMode.Ignore;
        var tile = InventoryGridView.BuildTile(after, "eu-smith-result-slot-item", helper.ItemDatabase.FetchItemByID, null, null);
        tile.AddToClassList("items-bag-tile");
        tile.pickingMode = PickingMode.Ignore;
        // The tile and every child ignore the pointer, so the result card cannot start a drag or a
        // click.
        tile.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
        host.Add(tile);
        // The tile is resized on every later geometry change of its host, not just once.
        host.RegisterCallback<GeometryChangedEvent>(_ => SizeSlotTile(host));
        SizeSlotTile(host);
        // The panel's scale can settle after this card first lays out (the first
        // result of a session renders before the window has its final size). Ask
        // once more after the layout pass so the tile lands on its final size.
        host.schedule.Execute(() => SizeSlotTile(host));

        VisualElement change = Element(resultCard, "eu-smith-result-change", "eu-smith-result-change");
        // The default font size shrinks as the scale grows. At scale 1.5 it is ceil(10.67) = 11.
        float changeDefault = Mathf.Ceil(16f / settings.scale);
        bool newQuality = before == null || before.quality != after.quality;
        Label qualityLine = Label(change,
            newQuality
                ? (before == null ? after.quality.ToString() : before.quality + " → " + after.quality)
                : T("ui.smith.result.newmods", "New mods"),
            "eu-smith-result-hero");
        qualityLine.name = "eu-smith-result-quality-value";
        VisualElement qualityCaption = Label(change,
            newQuality ? T("ui.smith.change.quality", "Quality") : string.Format(T("ui.smith.quality", "Quality {0}"), after.quality),
            "eu-smith-result-caption");
        qualityCaption.name = "eu-smith-result-quality-caption";
        MenuTextStyles.SetFontSize(qualityCaption, 20, changeDefault);

        // Full mod text, one per line.
        List<int> newMods = after.itemMods ?? new List<int>();
        if (newMods.Count > 0)
        {
            VisualElement mods = Element(change, "eu-smith-result-mods", "eu-smith-result-mods");
            for (int i = 0; i < newMods.Count; i++)
            {
                VisualElement modLine = Label(mods, ModText(newMods[i], resultDef, after.quality), "eu-smith-result-mod");
                modLine.name = "eu-smith-result-mod-" + i;
                MenuTextStyles.SetFontSize(modLine, 18, changeDefault);
            }
        }

        if (before != null && before.enchants != after.enchants) ResultRow(change, "eu-smith-result-enchant", EnchantText(before.enchants), EnchantText(after.enchants), true);
        if (resultDef != null)
        {
            int profession = SmithPolishTop(resultDef);
            // The goal is at least 1 and at least the item's quality, so the bar never divides by
            // zero and caps at full. With quality 3 of 5 it fills 60%. With quality 7 of 5 the
            // goal becomes 7 and it fills 100%. The label still shows the profession value.
            int goal = Math.Max(profession, Math.Max(1, after.quality));
            VisualElement progress = Label(change, string.Format(T("ui.smith.result.quality_of", "Quality {0} of {1}"), after.quality, profession),
                "eu-smith-result-progress-label");
            progress.name = "eu-smith-result-quality-of";
            MenuTextStyles.SetFontSize(progress, 18, changeDefault);
            VisualElement bar = Element(Element(change, "eu-smith-quality-bar", "eu-smith-quality-bar"), "eu-smith-quality-fill", "eu-smith-quality-fill");
            bar.style.width = Length.Percent(Mathf.Clamp01(after.quality / (float)goal) * 100f);
        }
        if (corrupted)
        {
            VisualElement corruptedLine = Label(smithResultBox, T("ui.smith.result.corrupted", "Corrupted. It still equips, trades and salvages."), "eu-smith-result-body");
            corruptedLine.name = "eu-smith-result-corrupted";
            MenuTextStyles.SetFontSize(corruptedLine, 18, changeDefault);
        }
        // When the item isn't corrupted, show the corruption chance of the next
        // try, unless the gate already closes it.
        else if (smithTarget != null)
        {
            Item smithDef = Def(smithTarget);
            // The next-try risk shows only when the gate returns null, meaning another try of the
            // chosen action is allowed.
            if (smithDef != null && SmithGate(smithChosen, smithTarget, smithDef, out _, out _, out _) == null)
            {
                double risk = SmithTryRisk(smithChosen);
                VisualElement nextTry = Label(change, string.Format(T("ui.smith.result.next_try", "Next try: corruption chance {0}%"), Pct(risk)),
                    "eu-smith-result-next");
                nextTry.name = "eu-smith-result-next";
                MenuTextStyles.SetFontSize(nextTry, 18, changeDefault);
            }
        }
        return worked;
    }

    /// <summary>
    /// Enchant 0 shows as a dash rather than a resolved name.
    /// </summary>
    static string EnchantText(int enchant) { return enchant == 0 ? "—" : ArmoryModTextHelper.ResolveEnchantName(enchant); }

    void ResultRow(VisualElement parent, string name, string before, string after, bool changed)
    {
        VisualElement row = Element(parent, name, "eu-smith-result-row");
        Label left = Label(row, before, "eu-smith-result-cell");
        left.name = name + "-before";
        Label arrow = Label(row, "→", "eu-smith-result-arrow");
        Label right = Label(row, after, "eu-smith-result-cell");
        right.name = name + "-after";
        left.AddToClassList("eu-muted");
        right.AddToClassList("eu-muted");
        left.AddToClassList("eu-smith-result-from");
        float def = Mathf.Ceil(16f / settings.scale);
        MenuTextStyles.SetFontSize(left, 20, def);
        MenuTextStyles.SetFontSize(arrow, 20, def);
        MenuTextStyles.SetFontSize(right, 20, def);
        // The row is still built when unchanged, so its named cells exist. It is only hidden.
        if (!changed) row.style.display = DisplayStyle.None;
    }

    void ShowConfirmPair(bool both)
    {
        confirmTarget.parent.style.display = DisplayStyle.Flex;
        confirmMaterial.style.display = both ? DisplayStyle.Flex : DisplayStyle.None;
        VisualElement direction = confirmLayer.Q("eu-confirm-direction");
        if (direction != null) direction.style.display = both ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void RenderSmithConfirmation()
    {
        Item def = smithTarget == null ? null : Def(smithTarget);
        if (def == null) { HideConfirm(); return; }
        long cost;
        int gold;
        string gate = SmithGate(smithChosen, smithTarget, def, out cost, out _, out gold);

        // Only the target card shows, and the material card and direction marker are hidden.
        ShowConfirmPair(false);

        // Kit mode returns early with its own title, chance line and accept rule. The info, risk,
        // outcome and kit rows stay hidden.
        if (SmithKits)
        {
            // Kit mode shows only the item and the corruption chance.
            confirmTitle.text = T("ui.smith.guard", "Use this kit?");
            FillConfirmCard(confirmTarget, smithTarget, T("ui.smith.item", "Item to work on"), true);
            confirmChance.text = string.Format(T("ui.smith.try_corruption", "Corruption chance: {0}%"), Pct(SmithTryRisk(smithChosen)));

            confirmRisk.style.display = confirmInfo.style.display = confirmOutcome.style.display = confirmKit.style.display = DisplayStyle.None;

            // Accept needs an open gate, nothing busy and a kit that can still be picked.
            confirmLayer.Q<Button>("eu-confirm-accept").SetEnabled(gate == null && !AnyBusy && PickedKit(smithChosen, smithTarget, def) != null);
            confirmLayer.style.display = DisplayStyle.Flex;
            confirmLayer.BringToFront();
            return;
        }

        confirmTitle.text = SmithName(smithChosen);
        FillConfirmCard(confirmTarget, smithTarget, T("ui.smith.item", "Item to work on"), true);
        confirmChance.text = SmithChanceLine(smithChosen, smithTarget, gold);

        // A kit is one use per try, including on a fail.
        InventoryItem kit = SmithKits ? PickedKit(smithChosen, smithTarget, def) : null;
        string summary = kit != null ? KitUsesLine(SmithingRules.ReadKit(kit.meta_data)) : null;
        // Adding a mod is one try per item, so its next-try line belongs with the risks.
        bool once = smithChosen == SmithAction.AddMod;
        string next = SmithNextCost(smithChosen, smithTarget);
        List<string> costLines = new List<string>
        {
            SmithCostLine(smithChosen, smithTarget, def),
            summary,
            once ? null : next,
            SmithCostRule()
        };
        List<string> riskLines = new List<string>
        {
            once ? next : null,
            SmithLoss(smithChosen, def),
            // With a kit a fail costs what it costs. The bar lines belong to the other mode.
            SmithKits ? null : T("ui.smith.lose.fail", "On a fail the bars are lost."),
            T("ui.smith.lose.corrupt", "Corrupted gear can still be salvaged.")
        };
        // Null and empty lines are dropped, so a missing cost or slot leaves no blank row.
        confirmInfo.text = string.Join("\n", costLines.Where(l => !string.IsNullOrEmpty(l)));
        confirmInfo.style.display = confirmInfo.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;

        confirmRisk.text = string.Join("\n", riskLines.Where(l => !string.IsNullOrEmpty(l)));
        confirmRisk.style.display = DisplayStyle.Flex;
        // The risk block sits flush under the info block. With no info it falls back to its
        // style-sheet margin.
        confirmRisk.style.marginTop = confirmInfo.text.Length > 0 ? new StyleLength(0f) : new StyleLength(StyleKeyword.Null);

        // A gate message takes the outcome line's place, so the reason the try is blocked is shown
        // instead of its effect.
        confirmOutcome.text = gate ?? SmithEffect(smithChosen, smithTarget, def);
        confirmOutcome.style.display = DisplayStyle.Flex;

        // In kit mode with no kit held this reads as unavailable, not as a number.
        bool haveKit = RenderKitPicker(SmithKits, smithChosen, smithTarget);
        confirmLayer.Q<Button>("eu-confirm-accept").SetEnabled(gate == null && !AnyBusy && haveKit);
        confirmLayer.style.display = DisplayStyle.Flex;
        confirmLayer.BringToFront();
    }

    string SmithLoss(SmithAction action, Item def)
    {
        switch (action)
        {
            case SmithAction.RerollAll:
                return T("ui.smith.lose.mods", "On success the old mods are lost.");
            case SmithAction.RerollOne:
                {
                    // A slot outside the current mods gives an empty line, which the confirm
                    // filters out.
                    if (smithSlot < 0 || smithSlot >= (smithTarget.itemMods?.Count ?? 0)) return "";
                    return string.Format(T("ui.smith.lose.mod", "Lost on success: {0}"), ModText(smithTarget.itemMods[smithSlot], def, smithTarget.quality));
                }
            case SmithAction.Polish:
                return string.Format(T("ui.smith.lose.quality", "On success the old quality {0} is replaced."), smithTarget.quality);
        }
        return "";
    }

    // The work rules for the current mode: bars without kits, kits with them.
    string SmithWorkRules()
    {
        if (!SmithKits) return SmithCostRule() + "\n" + T("ui.smith.lose.corrupt", "Corrupted gear can still be salvaged.");
        return (smithChosen == SmithAction.AddMod
                    ? T("ui.smith.work.once", "One try per item. The kit is spent even on failure.")
                    : T("ui.smith.work.spend", "One kit per try, even on failure."))
                + "\n" + T("ui.smith.work.risk", "Earlier attempts raise the chance of corruption up to 100%. Only a successful attempt can corrupt the item.");
    }

    string SmithCostRule()
    {
        if (!SmithKits) return T("ui.smith.doubles", "A try doubles the bar count for each action, even if it fails.");
        return SmithKitRule();
    }

    public static string SmithKitRule()
    {
        string cost = T("ui.smith.kit.rule", "One kit per try, also on a fail. A kit always costs the same bars.");
        // Math.Round(5d) formats as 5.
        return cost + "\n" + string.Format(T("ui.smith.kit.lockstep", "Each try adds {0} points to the corruption chance."), Math.Round(5d));
    }

    string SmithNextCost(SmithAction action, InventoryItem item)
    {
        if (action == SmithAction.AddMod) return T("ui.smith.lose.onetry", "One try per item: a fail uses it.");
        // A kit never costs the stamp's chain.
        if (SmithKits) return "";
        int w = SmithingRules.ReadMark(item.meta_data).w;
        long next = SmithingRules.BarCost(action, item.itemUpgrade, w + 1);
        // A zero or negative next cost shows no line.
        if (next <= 0) return "";
        return string.Format(T("ui.smith.next", "If you can try again: {0} bars"), next);
    }

    void SendSmith()
    {
        HideConfirm();
        PlayerInventory player = helper.Inventory.PlayerInventory;
        Item def = smithTarget != null ? Def(smithTarget) : null;
        // Gate against the bars the client is showing now. The server reads the held
        // amount again when it applies, so a count that changes in between still stops
        // at the server; this only saves a request that had no chance of landing.
        if (!smith || AnyBusy || !shown || player == null || def == null
            || !helper.Inventory.InventoryList.Contains(smithTarget)
            || SmithGate(smithChosen, smithTarget, def, out _, out _, out _) != null)
        {
            Refresh();
            return;
        }
        // A kit is paid for by the server. The id picks it out; the bars sent along
        // stay 0.
        InventoryItem kit = SmithKits ? PickedKit(smithChosen, smithTarget, def) : null;
        if (SmithKits && kit == null)
        {
            // The kit was used up between the confirm and this click. There is nothing
            // to send, so say so and show the panel's new state.
            smithNotice = T("ui.smith.kit.gone", "The kit you picked is gone. Nothing was sent.");
            Refresh();
            return;
        }
        TrackSmithPlayer();

        SmithRequest request = new SmithRequest
        {
            AttemptId = Guid.NewGuid().ToString("N"),
            Action = smithChosen,
            TargetUid = smithTarget.itemUniqueID,
            // Only a single-mod reroll points at a slot; every other action sends 0.
            Slot = smithChosen == SmithAction.RerollOne ? smithSlot : 0,
            Before = Copy(smithTarget),
            Player = player,
            SentAt = Time.unscaledTime
        };
        smithPending = request;
        // Old result and notice are cleared before the command goes out, so the panel never pairs
        // a new wait with an old answer.
        smithResult = null;
        smithNotice = null;
        if (kit != null) player.CmdSmithKitAction(request.AttemptId, (int)request.Action, request.TargetUid, 0, request.Slot, kit.itemUniqueID);
        else player.CmdSmithAction(request.AttemptId, (int)request.Action, request.TargetUid, 0, request.Slot);
        Refresh();
    }

    static InventoryItem Copy(InventoryItem item)
    {
        return new InventoryItem(
            item.itemID,
            item.itemUniqueID,
            new List<int>(item.itemMods ?? new List<int>()),
            item.itemUpgrade,
            item.itemDurability,
            item.enchants,
            item.quality,
            item.elemental,
            item.meta_data);
    }

    // Follows ObjectHelper's current local inventory, so a recreated character is
    // picked up. A changed inventory cancels the current wait and result; the
    // server remains authoritative.
    bool TrackSmithPlayer()
    {
        PlayerInventory current = helper != null && helper.Inventory != null ? helper.Inventory.PlayerInventory : null;
        // Returns true only when the tracked inventory actually changed.
        if (smithPlayer == current) return false;

        bool hadPlayer = smithPlayer != null;
        // Handlers come off the old player before any go on the new one, so a player is never
        // subscribed twice.
        StopTrackingSmithPlayer();

        smithPlayer = current;
        smithGeneral = smithPlayer != null ? smithPlayer.SmithingOwner : null;
        if (smithPlayer != null)
        {
            smithPlayer.SmithResultReceived += OnSmithResult;
            smithPlayer.SmithingStateChanged += OnSmithingStateChanged;
        }
        if (smithGeneral != null) smithGeneral.ProfessionsChanged += OnSmithProfessionsChanged;

        // The first attach after having no player keeps any result. Only a switch between players
        // clears it.
        if (hadPlayer)
        {
            // Never compare a reply from the old character to the new one.
            smithResult = null;
            if (smithPending != null)
            {
                smithPending = null;
                smithNotice = T("ui.smith.reconnected", "Connection changed. Check the item.");
            }
        }
        return true;
    }

    void StopTrackingSmithPlayer()
    {
        if (smithPlayer != null)
        {
            smithPlayer.SmithResultReceived -= OnSmithResult;
            smithPlayer.SmithingStateChanged -= OnSmithingStateChanged;
        }
        if (smithGeneral != null) smithGeneral.ProfessionsChanged -= OnSmithProfessionsChanged;
        smithPlayer = null;
        smithGeneral = null;
    }

    void OnSmithingStateChanged()
    {
        if (!shown) return;
        if (LeaveUnavailableSmithMode()) { Refresh(); return; }
        RefreshLocalizedText();
    }

    void OnSmithProfessionsChanged() { if (shown && smith) RefreshLocalizedText(); }

    void OnSmithResult(string attemptId, int action, int targetUid, string outcome, string messageKey)
    {
        SmithRequest request = smithPending;
        // A reply counts only if it matches the pending attempt id, the same tracked player and
        // the same target uid. Late or stray replies, and replies for an old character, are
        // dropped without touching the panel.
        if (request == null || smithPlayer != request.Player || attemptId != request.AttemptId || targetUid != request.TargetUid) return;
        smithPending = null;

        // A craft reports the new kit; any other action reports the target as it is now.
        InventoryItem after = request.Craft
            ? (outcome == "success"
                // The new kit is the first one held that the request had not seen.
                ? HeldKits(request.Action).FirstOrDefault(k => !request.KitsBefore.Contains(k.itemUniqueID))
                : null)
            : Find(request.TargetUid);
        smithResult = new SmithOutcome
        {
            Action = request.Action,
            Outcome = outcome,
            Craft = request.Craft,
            MessageKey = string.IsNullOrEmpty(messageKey) ? "server.smith.refused" : messageKey,
            Before = request.Before,
            After = after != null ? Copy(after) : null
        };

        // Crafting several kits sends the next craft once this one has gone through.
        if (request.Craft && kitsRemaining > 1 && outcome != "refused")
        {
            kitsRemaining--;
            SendKitCraft(request.Action);
            return;
        }
        // Any craft reply that does not continue the chain resets the count, so a later single
        // craft never inherits a leftover chain.
        if (request.Craft) kitsRemaining = 0;

        // A work action replaces the target with its state as the server reports it.
        if (after != null && !request.Craft)
        {
            smithTarget = after;
            // Pin the kit again after it was used.
            if (SmithKits && outcome != "refused") PinKit(request.Action, after, Def(after));
        }
        // Keep the slot picker on the rerolled slot while it still exists.
        if (request.Action == SmithAction.RerollOne && outcome != "refused")
            smithSlot = after != null && request.Slot >= 0 && request.Slot < (after.itemMods?.Count ?? 0) ? request.Slot : -1;
        Refresh();
    }

    // Fallback for a reply that never arrives, and guard against the live player
    // changing between the request and the result.
    void CheckSmithPending()
    {
        if (TrackSmithPlayer() && shown) Refresh();
        SmithRequest pending = smithPending;
        if (pending == null) return;
        if (pending.Player != smithPlayer || smithPlayer == null)
        {
            smithPending = null;
            smithResult = null;
            smithNotice = T("ui.smith.reconnected", "Connection changed. Check the item.");
            if (shown) Refresh();
            return;
        }
        // Past the wait, the request is marked late once; it stays pending.
        if (!pending.Late && Time.unscaledTime - pending.SentAt >= SmithReplyWait)
        {
            pending.Late = true;
            if (shown) Refresh();
        }
    }

    // --- Shared transfer rules -------------------------------------------------

    // A lower-level material cannot transfer; a matching use type gives the better chance.
    public static float TransferChance(Item material, Item target)
    {
        // Equal item levels may transfer. Only a strictly lower material level gives 0.
        if (material.ItemLevel < target.ItemLevel) return 0f;
        return material.useAs == target.useAs ? 90f : 36f;
    }

    public static UpgradeRule Upgrade(int plus, int materialId)
    {
        // Each tier of the current plus takes its own shard, tradeable or bound.
        if (plus >= 15) return default;
        // Chance drops 10 points per plus above 9: plus 9 gives 70%, plus 12 gives 40% and plus 14
        // gives 20%. A wrong shard gets the default rule.
        if (plus >= 9)  return materialId == 73 || materialId == 77 ? new UpgradeRule { Chance = 70f - (plus - 9) * 10f, Downgrade = 2, Severe = true } : default;
        if (plus >= 6)  return materialId == 72 || materialId == 76 ? new UpgradeRule { Chance = 50f, Downgrade = 1 } : default;
        if (plus >= 0)  return materialId == 71 || materialId == 75 ? new UpgradeRule { Chance = 25f } : default;
        return default;
    }

    // --- Shard path -----------------------------------------------------------

    bool busy { get { return pending != null; } }
    Inventory.itemLocation Location { get { return upgrade ? Inventory.itemLocation.item_upgrade : Inventory.itemLocation.enchant_transfer; } }
    Item Def(InventoryItem i) { return helper.ItemDatabase.FetchItemByID(i.itemID); }

    /// <summary>
    /// The tiers match the Upgrade bands: plus 0 to 5 is tier 0, 6 to 8 is tier 1, and 9 to 14 is
    /// tier 2. A null target or plus 15 and above gives -1.
    /// </summary>
    int ShardTier { get { return target != null && target.itemUpgrade < 15 ? target.itemUpgrade < 6 ? 0 : target.itemUpgrade < 9 ? 1 : 2 : -1; } }
    /// <summary>
    /// Tradeable shards start at 71 and bound shards at 75, offset by tier. For example, bound at
    /// tier 1 gives 76. With no tier the result is 0.
    /// </summary>
    int SelectedShard { get { return ShardTier < 0 ? 0 : ((selectedBound ? 75 : 71) + ShardTier); } }

    int ShardBalance(int id)
    {
        // A material not held reads as 0, and a negative amount is clamped to 0.
        return Mathf.Max(0, helper.Inventory.MaterialsList.Find(m => (int)m.Material_name == id)?.Amount_held ?? 0);
    }

    string ShardName(int id)
    {
        // Ids from 75 up count from the bound base, and all others from the tradeable base.
        // Offsets other than 0 and 1 read as the third name.
        switch ((id >= 75 ? id - 75 : id - 71))
        {
            case 0: return T("ui.upgrade.shard.prime", "Prime Shard");
            case 1: return T("ui.upgrade.shard.spirit", "Spirit Shard");
            default: return T("ui.upgrade.shard.void", "Void Shard");
        }
    }

    string BalanceName(bool bound)
    {
        return bound ? T("ui.upgrade.balance.bound", "Bound") : T("ui.upgrade.balance.tradeable", "Tradeable");
    }

    static EnchantUpgradePanelController Ensure(ObjectHelper owner)
    {
        if (owner == null) return null;
        // One controller per owner. A destroyed controller compares equal to null in Unity, so a
        // new one is built.
        if (Owners.TryGetValue(owner, out EnchantUpgradePanelController existing) && existing != null)
            return existing;

        PanelSettings sharedSettings = ObjectHelper.FindSharedPanelSettings();
        VisualTreeAsset asset = Resources.Load<VisualTreeAsset>("EnchantUpgradePanel");
        // Without shared settings or the panel asset, nothing is created and null is returned.
        if (sharedSettings == null || asset == null) return null;

        GameObject go = new GameObject("EnchantUpgradeV3");
        go.transform.SetParent(owner.transform, false);
        EnchantUpgradePanelController controller = go.AddComponent<EnchantUpgradePanelController>();
        controller.ownsSettings = true;
        // The settings are built here from the shared ones, so ownsSettings is set. The sort order
        // puts this panel above panels with a lower order.
        controller.settings = UiScale.CreateSettings(sharedSettings);
        controller.settings.sortingOrder = 110f;
        UIDocument document = go.AddComponent<UIDocument>();
        document.panelSettings = controller.settings;
        document.visualTreeAsset = asset;
        controller.Bind(document, owner);
        return controller;
    }

    public static void Open(ObjectHelper owner, bool itemUpgrade)
    {
        OpenService(owner, itemUpgrade, null);
    }
}
