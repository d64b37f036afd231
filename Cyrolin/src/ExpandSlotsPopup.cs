/*
 * Builds a hidden bag-slot purchase popup inside a host element and keeps its buttons, balances
 * and refusal messages in step with a tuple of gold, gems, current capacity and base capacity. The
 * constructor builds the whole tree once. Open refreshes it with Update, sizes it with Layout and
 * shows it, and geometry changes on the host rerun Layout while it is open. Update switches
 * between two purchase rows (gold and gems) and one expansion block, depending on TailoringOn.
 * Each buy click goes through Buy, which re-reads live values, rechecks the same reason rule, and
 * closes the popup before calling the supplied purchase action.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

/// <summary>
///     Bag-slot prices: 15,500 gold per slot below 60,
///     or 200 gems per slot up to 300.
/// </summary>
public sealed class ExpandSlotsPopup
{
    public const string PopupName = "Items/Inventory/ExpandPopup";
    public const string CapacityName = "Items/Inventory/ExpandPopup/Capacity";
    public const string GoldBuyName = "Items/Inventory/ExpandPopup/Gold/Buy";
    public const string GoldRuleName = "Items/Inventory/ExpandPopup/Gold/Rule";
    public const string GoldReasonName = "Items/Inventory/ExpandPopup/Gold/Reason";
    public const string GemsBuyName = "Items/Inventory/ExpandPopup/Gems/Buy";
    public const string GemsRuleName = "Items/Inventory/ExpandPopup/Gems/Rule";
    public const string GemsReasonName = "Items/Inventory/ExpandPopup/Gems/Reason";
    public const string CloseName = "Items/Inventory/ExpandPopup/Close";
    public const string BlockName = "Items/Inventory/ExpandPopup/Tailoring";
    public const int GoldPrice = 15500;
    public const int GemsPrice = 200;
    const float ActionHeight = 54f;
    static string L(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }
    /// <summary>
    /// Returns null when a gold purchase is allowed, otherwise the text to show. The limit is
    /// tested against base capacity, so subscription slots don't count: base 58 with capacity 68
    /// still allows gold if the balance reaches GoldPrice, while base 60 is refused whatever the
    /// gold.
    /// </summary>
    public static string GoldReason(long gold, int baseCapacity)
    {
        if (baseCapacity >= 60)
            return string.Format(L("ui.items.expand.gold_limit", "Limit reached: {0} slots without subscription slots"), 60);
        return gold < GoldPrice ? L("ui.items.expand.no_gold", "Not enough gold") : null;
    }
    /// <summary>
    /// Same contract, where null means allowed, but the limit uses total capacity, so subscription
    /// slots count toward the cap of 300. When both the limit and the balance fail, the limit
    /// message wins.
    /// </summary>
    public static string GemsReason(int gems, int capacity)
    {
        if (capacity >= 300)
            return string.Format(L("ui.items.expand.gems_limit", "Limit reached: {0} slots"), 300);
        return gems < GemsPrice ? L("ui.items.expand.no_gems", "Not enough gems") : null;
    }

    readonly VisualElement root, card;
    readonly LocalizedVisualTree localization;
    /// <summary>
    /// Optional scale read on every Layout; a null delegate or a value below 1 acts as 1.
    /// </summary>
    readonly Func<float> layoutUnit;
    readonly Label goldBalance, gemsBalance, capacity, goldReason, gemsReason, expansionRule;
    readonly SlotExpansionBlock block;
    readonly Label blockReason;
    readonly Button goldBuy, gemsBuy;
    /// <summary>
    /// Supplies fresh values for Buy and for localization refreshes; Open and Update instead take
    /// the values their caller passes.
    /// </summary>
    readonly Func<(long gold, int gems, int capacity, int baseCapacity)> read;
    /// <summary>
    /// When this returns true, Update shows the expansion block in place of the gold and gems rows;
    /// a null delegate counts as false.
    /// </summary>
    public Func<bool> TailoringOn { get; set; }

    public ExpandSlotsPopup(
        VisualElement host,
        Func<(long, int, int, int)> read,
        Action buyGold,
        Action buyGems,
        Func<float> layoutUnit = null)
    {
        this.read = read;
        this.layoutUnit = layoutUnit;
        // Starts hidden; IsOpen, Open and Close all work by switching this inline display value.
        root = new VisualElement { name = PopupName };
        root.AddToClassList("items-expand-popup");
        root.style.display = DisplayStyle.None;
        card = new VisualElement();
        card.AddToClassList("items-expand-card");
        root.Add(card);
        var title = new Label(L("ui.items.expand.title", "Bag slots"));
        title.AddToClassList("items-expand-title");
        card.Add(title);

        capacity = new Label { name = CapacityName };
        capacity.AddToClassList("items-expand-text");
        card.Add(capacity);
        // Both rows send clicks through Buy, which rechecks the limits rather than relying on the
        // button's enabled state.
        goldBuy = Row(card, "Gold", "icon_merchant_coin", GoldPrice, GoldRuleName,
            string.Format(L("ui.items.expand.gold_capacity_rule", "Gold: below {0} slots without subscription slots."), 60),
            GoldBuyName, GoldReasonName, out goldReason, out goldBalance,
            () => Buy(true, buyGold));
        gemsBuy = Row(card, "Gems", "7701", GemsPrice, GemsRuleName,
            string.Format(L("ui.items.expand.gems_up_to", "Gems buy slots up to {0}."), 300),
            GemsBuyName, GemsReasonName, out gemsReason, out gemsBalance,
            () => Buy(false, buyGems));
        gemsBuy.AddToClassList("ll-btn-main");
        // The block's buy action is the gems purchase, so it shares the gems limit and action;
        // Update also enables it from GemsReason.
        block = new SlotExpansionBlock(BlockName, "menu_v3_openbag", 200, craftingRecipesDatabase.BAG_EXPANSION_ITEM,
            () => Buy(false, buyGems));
        block.Root.style.justifyContent = Justify.Center;
        card.Add(block.Root);
        card.Add(block.Note);
        blockReason = new Label { name = BlockName + "/Reason" };
        blockReason.AddToClassList("items-expand-reason");
        blockReason.style.alignSelf = Align.Center;
        card.Add(blockReason);
        expansionRule = new Label { name = "Items/Inventory/ExpandPopup/Expansion" };
        expansionRule.AddToClassList("items-expand-text");
        expansionRule.style.whiteSpace = WhiteSpace.Normal;
        card.Add(expansionRule);
        var close = new Button(Close) { name = CloseName, text = L("ui.items.expand.close", "Close") };
        close.AddToClassList("items-expand-close");
        close.AddToClassList("ll-btn");
        close.AddToClassList("ll-v3-button");
        card.Add(close);

        // The callback re-reads values and reruns Update, so the strings Update formats itself
        // (capacity, balances, reasons) are rebuilt whenever the tree invokes it, alongside the
        // bound labels below.
        localization = new LocalizedVisualTree(root, () => Update(read()));
        localization.Bind(expansionRule, "ui.tailoring.bag.help", "Use a Bag Expansion from your bag to add slots.");
        localization.Bind(title, "ui.items.expand.title", "Bag slots");
        localization.Bind(close, "ui.items.expand.close", "Close");
        localization.Bind(goldBuy, "ui.items.expand.buy", "Buy 1 slot");
        localization.Bind(gemsBuy, "ui.items.expand.buy", "Buy 1 slot");
        // Finds the rule label by the name Row gave it, so GoldRuleName and GemsRuleName must stay
        // the names passed to Row.
        localization.Bind(root.Q<Label>(GoldRuleName), () => string.Format(
            L("ui.items.expand.gold_capacity_rule", "Gold: below {0} slots without subscription slots."), 60));
        localization.Bind(root.Q<Label>(GemsRuleName), () => string.Format(
            L("ui.items.expand.gems_up_to", "Gems buy slots up to {0}."), 300));
        host.Add(root);
        // Registered on the host, not the root, so a resize of the containing view relays out an
        // open popup; while the popup is closed, nothing is recomputed until Open calls Layout.
        host.RegisterCallback<GeometryChangedEvent>(_ => { if (IsOpen) Layout(); });
    }

    public bool IsOpen => root.style.display.value == DisplayStyle.Flex;
    public void Open((long gold, int gems, int capacity, int baseCapacity) values)
    {
        // Update hides the note only outside tailoring mode, so this line is what resets it on
        // every open in tailoring mode too.
        block.Note.style.display = DisplayStyle.None;
        Update(values);
        Layout();
        // Shown only after Update and Layout, so the first visible frame already has current text
        // and sizes.
        root.style.display = DisplayStyle.Flex;
        root.BringToFront();
    }
    public void Dispose() => localization.Dispose();
    public void Close() => root.style.display = DisplayStyle.None;
    public void Update((long gold, int gems, int capacity, int baseCapacity) values)
    {
        bool tailoringOn = TailoringOn?.Invoke() == true;
        // Hiding the parent hides the whole row built by Row, including its price, balance, rule
        // and reason.
        goldBuy.parent.style.display = tailoringOn ? DisplayStyle.None : DisplayStyle.Flex;
        gemsBuy.parent.style.display = tailoringOn ? DisplayStyle.None : DisplayStyle.Flex;
        capacity.style.display = tailoringOn ? DisplayStyle.None : DisplayStyle.Flex;
        block.Root.style.display = tailoringOn ? DisplayStyle.Flex : DisplayStyle.None;
        if (!tailoringOn)
            block.Note.style.display = DisplayStyle.None;
        expansionRule.style.display = DisplayStyle.None;
        block.Update(values.capacity, 300,
            SlotExpansionBlock.Owned(craftingRecipesDatabase.BAG_EXPANSION_ITEM));
        // The block follows the gems rule: at capacity 300, or with fewer than GemsPrice gems, the
        // block's buy button is disabled.
        string blockText = GemsReason(values.gems, values.capacity);
        block.Buy.SetEnabled(blockText == null);
        blockReason.text = blockText ?? string.Empty;
        // The block's reason is shown only in tailoring mode, and only when the purchase is
        // refused.
        blockReason.style.display = tailoringOn && blockText != null ? DisplayStyle.Flex : DisplayStyle.None;
        // For example, capacity 70 with base 60 reads "Your bag has 70 slots. Your subscription
        // adds 10."; capacity equal to base uses the shorter text.
        capacity.text = values.capacity > values.baseCapacity
            ? string.Format(L("ui.items.expand.slots_sub", "Your bag has {0} slots. Your subscription adds {1}."),
                values.capacity, values.capacity - values.baseCapacity)
            : string.Format(L("ui.items.expand.slots", "Your bag has {0} slots."), values.capacity);
        // The #,##0 format groups thousands, so 15500 shows as 15,500 under an English culture.
        goldBalance.text = string.Format(L("ui.items.expand.available", "Available: {0:#,##0}"), values.gold);
        gemsBalance.text = string.Format(L("ui.items.expand.available", "Available: {0:#,##0}"), values.gems);
        // The gold check uses baseCapacity and the gems check uses capacity, matching the two
        // reason methods.
        SetState(goldBuy, goldReason, GoldReason(values.gold, values.baseCapacity));
        SetState(gemsBuy, gemsReason, GemsReason(values.gems, values.capacity));
    }
    void Layout()
    {
        // For example, a unit of 1.5 gives a card width of 1080, spacing of 18 (or 9 in the short
        // layout) and 81-high buttons.
        float unit = Mathf.Max(1f, layoutUnit?.Invoke() ?? 1f);
        // root.parent is the host the constructor attached the root to; the short layout halves
        // the spacing and the row padding.
        bool shortLayout = root.parent.ClassListContains("inventory-pilot-short");
        float spacing = (shortLayout ? 6 : 12) * unit;
        card.style.width = 720f * unit;
        card.style.paddingLeft = card.style.paddingRight = 16f * unit;
        card.style.paddingTop = card.style.paddingBottom = spacing;
        // Every label is set to 18 × unit first, and the title is then raised to 22 × unit, so
        // these two steps must stay in this order.
        card.Query<Label>().ForEach(label => MenuTextStyles.SetFontSize(label, 18f * unit));
        MenuTextStyles.SetFontSize(card.Q<Label>(className: "items-expand-title"), 22f * unit);
        card.Query<VisualElement>(className: "items-expand-row").ForEach(row =>
        {
            row.style.marginTop = spacing;
            row.style.paddingLeft = row.style.paddingRight = 10f * unit;
            row.style.paddingTop = row.style.paddingBottom = (shortLayout ? 4 : 8) * unit;
        });
        card.Query<VisualElement>(className: "items-expand-icon").ForEach(icon =>
        {
            icon.style.width = icon.style.height = 24f * unit;
            icon.style.marginLeft = 6f * unit;
        });
        card.Query<Button>().ForEach(button =>
        {
            MenuTextStyles.SetFontSize(button, 18f * unit);
            // The gems and block buy buttons keep their natural width; every other button gets a
            // minimum width of 144 × unit.
            if (button != gemsBuy && button != block.Buy)
                button.style.minWidth = 144f * unit;
            button.style.height = button.style.minHeight = ActionHeight * unit;
        });
        card.Q<Button>(CloseName).style.marginTop = spacing;
        block.Layout(unit);
        block.Root.style.marginTop = spacing;
        // Set after block.Layout, so the block's buy button ends at ActionHeight whatever
        // block.Layout assigned.
        block.Buy.style.height = block.Buy.style.minHeight = ActionHeight * unit;
    }
    /// <summary>
    /// A null text enables the button and hides the reason; any other text disables the button and
    /// shows that text.
    /// </summary>
    static void SetState(Button buy, Label reason, string text)
    {
        buy.SetEnabled(text == null);
        reason.text = text ?? string.Empty;
        reason.style.display = text == null ? DisplayStyle.None : DisplayStyle.Flex;
    }
    void Buy(bool gold, Action action)
    {
        // Uses live values instead of those last shown, and redraws with them first, so a refused
        // click still leaves current state on screen.
        var values = read();
        Update(values);
        // Gold purchases are refused in tailoring mode, where the gold row is hidden.
        if (gold && TailoringOn?.Invoke() == true)
            return;
        if ((gold ? GoldReason(values.gold, values.baseCapacity)
            : GemsReason(values.gems, values.capacity)) != null)
            return;
        // The popup is closed before the action runs; a null action is skipped.
        Close();
        action?.Invoke();
    }
    /// <summary>
    /// Builds one row with a text column (a cost line holding price, icon and balance, then the
    /// rule, then the reason) and a buy button. It adds the row to the card, returns the button,
    /// and hands back the reason and balance labels through out parameters.
    /// </summary>
    static Button Row(
        VisualElement card, string key, string icon, long price, string ruleName, string rule,
        string buyName, string reasonName, out Label reason, out Label balance, Action onBuy)
    {
        var row = new VisualElement { name = "Items/Inventory/ExpandPopup/" + key };
        row.AddToClassList("items-expand-row");
        var texts = new VisualElement();
        texts.AddToClassList("items-expand-texts");
        var cost = new VisualElement();
        cost.AddToClassList("items-expand-cost");
        // N0 groups the price by culture, so 15500 reads 15,500 under an English culture.
        var priceLabel = new Label(price.ToString("N0")) { name = "Items/Inventory/ExpandPopup/" + key + "/Price" };
        priceLabel.AddToClassList("items-expand-text");
        cost.Add(priceLabel);
        var iconElement = new VisualElement { pickingMode = PickingMode.Ignore };
        iconElement.AddToClassList("items-expand-icon");
        iconElement.AddToClassList("ll-icon-socket");
        // Tries the atlas icon first and falls back to the other sprite source only when no sprite
        // was assigned.
        InventoryGridView.SetAtlasIcon(iconElement, icon);
        if (iconElement.style.backgroundImage.value.sprite == null)
            InventoryGridView.SetUi2Sprite(iconElement, icon);
        cost.Add(iconElement);
        texts.Add(cost);
        balance = new Label { name = "Items/Inventory/ExpandPopup/" + key + "/Balance" };
        balance.AddToClassList("items-expand-text");
        balance.AddToClassList("items-expand-balance");
        // Added to the cost line after the icon, so the balance sits on the same line as the
        // price.
        cost.Add(balance);
        var rules = new Label(rule) { name = ruleName };
        rules.AddToClassList("items-expand-text");
        texts.Add(rules);
        reason = new Label { name = reasonName };
        reason.AddToClassList("items-expand-reason");
        texts.Add(reason);
        row.Add(texts);
        var buy = new Button(onBuy) { name = buyName, text = L("ui.items.expand.buy", "Buy 1 slot") };
        buy.AddToClassList("items-expand-buy");
        buy.AddToClassList("ll-btn");
        buy.AddToClassList("ll-v3-button");
        row.Add(buy);
        card.Add(row);
        return buy;
    }
}
