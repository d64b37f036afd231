/*
 * Builds the item quick view into one UI Toolkit card element. It works in two modes: a floating
 * card anchored to a slot (ShowCard, ShowEmptyCard, HideCard), or a fixed side window when Panel
 * is set (ShowPanel, ShowPanelHint). Every show clears the card and fills a head, an optional
 * requirement verdict and a body of stats, enchant and set facts, then appends an action block
 * built from the ItemQuickContext. ReadStates snapshots and versions the context's actions, and
 * RefreshActions compares that snapshot with what MarkActionsShown recorded, then either relabels
 * the buttons in place or rebuilds the block. The shown field holds the displayed item and gates
 * refreshing and review, while compareOn, moreOpen and resetCardPages are per-card state that each
 * show resets or keeps under stated rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The small window opened from an inventory slot.</summary>
public sealed class ItemQuickView
{
    /// <summary>
    /// Public element names. This class queries several of them back, including LegendName,
    /// CardLevelHundredSetName and CardEnchantSetName, so renaming one also changes what those
    /// lookups and the page-break rules find.
    /// </summary>
    public const string VerdictName = "Items/Detail/Verdict";
    public const string StatsName = "Items/Detail/Stats";
    public const string HintName = "Items/Detail/Hint";
    public const string DetailLevelHundredSetName = "Items/Detail/LevelHundredSet";
    public const string DetailEnchantSetName = "Items/Detail/Set";
    /// <summary>
    /// Toggled on the side window's enchant fact only when EnchantEffect is non-empty;
    /// BuildSetPanelBlock writes the same class name as a literal, so the two must change together.
    /// </summary>
    public const string StackedFactClass = "inv-detail-fact--stacked";
    /// <summary>
    /// Name given only to the reason label inside a "nouse" verdict box.
    /// </summary>
    public const string EquipFailureName = "Items/Card/EquipFailure";
    /// <summary>
    /// Lower bound, in style units, for the legend button's side and for each review arrow in the
    /// stacking test; a larger TouchUnits replaces it, so TouchUnits 56 gives 56 and TouchUnits 0
    /// gives 48.
    /// </summary>
    const float MinHelpUnits = 48f;
    /// <summary>
    /// Pending phone text-floor job from ApplyPhoneReading; each call pauses it and starts a new
    /// one, so only the latest content gets measured.
    /// </summary>
    IVisualElementScheduledItem readingPass;

    /// <summary>
    /// Legend toggle button; the glyph is its only text and its tooltip carries the meaning.
    /// </summary>
    public const string LegendButtonName = "Items/Detail/Help";
    public const string HelpGlyph = "?";
    public const string LegendName = "Items/Detail/Legend";
    public const string ReviewRowName = "Items/Detail/Review";
    // One backpack is reviewed at a time, so these names may stay fixed.
    public const string ReviewPreviousName = "Items/Detail/Review/Previous";
    public const string ReviewNextName = "Items/Detail/Review/Next";
    public const string ReviewLockName = "Items/Detail/Review/Lock";
    public const string ReviewTrashName = "Items/Detail/Review/Trash";

    /// Holding an arrow keeps stepping. The first step waits so a tap stays a tap.
    public const long StepHoldDelayMs = 400;
    /// <summary>
    /// Spacing after the first delay: a held arrow steps at about 400, 520, 640 and 760 ms after
    /// the press, and so on until release or until CanStep refuses.
    /// </summary>
    public const long StepHoldIntervalMs = 120;

    /// <summary>
    /// Width assumed for each of the Lock and Trash word buttons when ReviewRow decides whether the
    /// four review buttons still fit on one line.
    /// </summary>
    public const float ReviewWordUnits = 104f;

    /// <summary>
    /// Layout last chosen by ReviewRow's Place; kept on the view so a freshly rebuilt review row
    /// starts in the same arrangement as the row it replaces.
    /// </summary>
    bool reviewStacked;
    /// <summary>
    /// Handle of the running hold-to-step job; null whenever no arrow is held.
    /// </summary>
    IVisualElementScheduledItem stepRepeat;
    /// <summary>
    /// Set once the card's pointer-up, pointer-cancel and detach handlers are registered; the card
    /// outlives every rebuilt review row, so registering on each press would pile up handlers.
    /// </summary>
    bool stepWired;

    public const string CardName = "Items/Card";
    public const string PrimaryName = "Items/Quick/Primary";
    public const string InfoName = "Items/Quick/Info";
    public const string InfoGlyph = "i";
    public const string MoreName = "Items/Quick/More";
    public const string CloseName = "Items/Quick/Close";
    public const string MoreRowName = "Items/Quick/MoreRow";
    public const string ShowGearName = "Items/Quick/ShowGear";
    public const string WhereToFindName = "Items/Quick/WhereToFind";
    /// <summary>
    /// Action buttons are named this prefix plus the state id, for example Items/Quick/Action/use.
    /// </summary>
    public const string ActionPrefix = "Items/Quick/Action/";

    /// <summary>
    /// Root element owned by this view; every show and hide path clears, refills or hides it in
    /// place rather than creating a new one.
    /// </summary>
    readonly VisualElement card;
    /// <summary>
    /// Optional second host for the vertical action rail; may be null, and RefreshActions keeps it
    /// in step with the card.
    /// </summary>
    readonly VisualElement infoRail;
    readonly ItemQuickContext context;

    /// <summary>
    /// Data on screen now; null after a hint or an empty-slot card, which turns RefreshActions into
    /// a no-op and ReviewOn false.
    /// </summary>
    ItemQuickData shown;
    /// <summary>
    /// Whether the overflow row is open; every show resets it, while action-block rebuilds for the
    /// same item read it so the row stays as the player left it.
    /// </summary>
    bool moreOpen;
    public const string CardLevelHundredSetName = "Items/Card/LevelHundredSet";
    public const string CardEnchantSetName = "Items/Card/Set";
    /// <summary>
    /// False until the first ReadStates, so the first read always bumps the version, even for an
    /// empty action list.
    /// </summary>
    bool actionsRead;
    /// <summary>
    /// Bumped each time ReadStates sees an action list that differs from retainedActions; compared
    /// with shownActionsVersion to tell whether the buttons on screen are stale.
    /// </summary>
    int actionsVersion;
    /// <summary>
    /// Whether the floating card shows differences against the worn item; ShowCard keeps it on only
    /// for the same instance.
    /// </summary>
    bool compareOn;
    /// <summary>
    /// Set by AddPagedCardBody to jump back to the first page; null while the card body scrolls
    /// instead of paging.
    /// </summary>
    Action resetCardPages;
    /// <summary>
    /// Side length handed to SlotPicture for the floating card's head picture; PanelPictureSide
    /// plays the same role for the side window.
    /// </summary>
    const float CardPictureSide = 64f;
    const float PanelPictureSide = 64f;

    /// <summary>
    /// Builds the button for one action: a click calls context.Invoke with the state id, and the
    /// enabled flag comes from the state. For the "use" action of a bundle material, the given
    /// class is dropped and main-button classes replace the generic inv-button. The id goes into
    /// userData, which is how UpdateActionButtons later finds the button to relabel it.
    /// </summary>
    Button ForState(ItemActionState state, string className)
    {
        bool bundle = state.Id == "use" && shown?.BundleMaterial.HasValue == true;
        Button button = ActionButton(ActionPrefix + state.Id, state.Label,
            bundle ? null : className, () => context.Invoke(state.Id), state.Enabled);
        if (bundle)
        {
            // ActionButton adds inv-button to every button, so it has to be removed here instead.
            button.RemoveFromClassList("inv-button");
            button.AddToClassList("ll-btn");
            button.AddToClassList("ll-v3-button");
            button.AddToClassList("ll-btn-main");
            button.AddToClassList("inv-bundle-open");
        }

        button.userData = state.Id;
        return button;
    }

    /// <summary>
    /// Builds the action block from a fresh ReadActions: a main row, then the review row when
    /// review is on, then a collapsible overflow row. The main row holds, in order, the side
    /// window's info icon, the primary action, on the floating card an optional compare button and
    /// the worded Info, then More and Close. With nothing secondary and no where-to-find button,
    /// More and the overflow row are left out.
    /// </summary>
    VisualElement CardActions()
    {
        var states = context.ReadActions();
        ItemActionState? primary = context.Primary(states);
        var actions = new VisualElement { name = "Items/Card/Actions" };
        actions.AddToClassList("inv-card-actions");
        // On the floating card, the touch sizing runs once the block is attached to a panel.
        if (!Panel)
            actions.RegisterCallback<AttachToPanelEvent>(_ =>
                InventoryPresentation.SizeTouchButtons(actions));
        var row = new VisualElement();
        row.AddToClassList("inv-button-row");
        bool fixedPanel = FixedPanel;
        if (fixedPanel)
            row.Add(InfoIconButton());

        if (primary != null)
        {
            var primaryButton = ForState(primary.Value, "inv-button--primary");
            primaryButton.name = PrimaryName;
            row.Add(primaryButton);
        }

        if (!fixedPanel)
        {
            // A summary card with no actions at all labels Info as Full description, since it is
            // then the only button leading further.
            bool fullSummary = card.ClassListContains("inv-card--summary");
            var info = ActionButton(InfoName,
                fullSummary && states.Count == 0
                    ? L("ui.items.fulldescription", "Full description")
                    : L("ui.items.info", "Info"),
                "inv-card-info", () => context.OpenInfo?.Invoke());
            // 16 divided by scaledPixelsPerPoint is the size in points that renders at 16 physical
            // pixels; at 2 pixels per point the floor is 8.
            if (fullSummary && card.panel?.scaledPixelsPerPoint > 0f)
                MenuTextStyles.SetFontSize(info, 20f, 16f / card.panel.scaledPixelsPerPoint);
            // With no primary action, Info on a high-quality gear card takes the main-button look,
            // so the row still has one.
            if (!Panel && primary == null && shown != null && ShowsQualityBadge(shown))
            {
                info.AddToClassList("inv-button--primary");
                info.AddToClassList("ll-btn-main");
            }

            // Quality-badge gear gets its compare button here in the action row, because ShowCard
            // puts one in the head only for gear without the badge. The body is looked up by name,
            // so the button refills the same body ShowCard built.
            if (!Panel && shown != null && shown.Compared && ShowsQualityBadge(shown))
                row.Add(CardCompare(card.Q("Items/Card/Body"), shown));
            row.Add(info);
        }

        var detail = WhereToFindButton();
        var secondary = SecondaryOrder(states, primary);

        // One hand has only so much room, so only the common primary stays in the
        // main row and every other action hangs off the one that continues the thought.
        var review = ReviewOn ? ReviewRow() : null;
        // Nothing for an overflow row, so Close follows the main buttons directly and More is not
        // shown.
        if (secondary.Count == 0 && detail == null)
        {
            AddClose(row);
            actions.Add(row);
            if (review != null)
                actions.Add(review);
            return actions;
        }

        var more = ActionButton(MoreName, "⋯", "inv-button--icon", null);
        more.tooltip = L("ui.items.more", "More");
        row.Add(more);
        AddClose(row);
        actions.Add(row);
        if (review != null)
            actions.Add(review);

        var extra = new VisualElement { name = MoreRowName };
        extra.AddToClassList("inv-button-row");
        extra.AddToClassList("inv-more-row");
        if (detail != null)
            extra.Add(detail);
        // The action DropId picks gets delete styling; SecondaryOrder puts it last, so it sits at
        // the end of the overflow row.
        string dropId = DropId(states);
        foreach (var state in secondary)
            extra.Add(ForState(state, state.Id == dropId ? "ll-btn-delete" : null));
        // Reads moreOpen, so a rebuild for the same item keeps the row open or shut as before.
        extra.style.display = moreOpen ? DisplayStyle.Flex : DisplayStyle.None;
        // The handler flips the shared moreOpen field rather than a local, which is what lets
        // RefreshActions rebuilds remember it.
        more.clicked += () =>
        {
            moreOpen = !moreOpen;
            extra.style.display = moreOpen ? DisplayStyle.Flex : DisplayStyle.None;
        };
        actions.Add(extra);
        return actions;
    }

    /// <summary>
    /// Close exists only on the floating card, and only when the context supplies a Close action.
    /// </summary>
    void AddClose(VisualElement row)
    {
        if (!FixedPanel && context.Close != null)
            row.Add(ActionButton(CloseName, L("ui.close", "Close"), null,
                context.Close));
    }

    /// <summary>
    /// Returns null when BestiaryEntryPoints says not to offer the link. Materials open by material
    /// name and everything else by item id; both values are captured when the button is built, so a
    /// click opens the item shown at that time.
    /// </summary>
    Button WhereToFindButton()
    {
        if (!BestiaryEntryPoints.ShowsWhereToFind(shown, ItemsGameData.Helper?.PlayerGeneral))
            return null;
        if (shown.IsMaterial)
        {
            var kind = shown.Material.Material_name;
            return ActionButton(WhereToFindName,
                L("ui.bestiary.tooltip.wheretofind", "Where to find"),
                null,
                () => BestiaryEntryPoints.OpenMaterialFromItem(
                    ItemsGameData.Helper, kind));
        }

        int itemId = BestiaryEntryPoints.ItemIdOf(shown);
        return ActionButton(WhereToFindName,
            L("ui.bestiary.tooltip.wheretofind", "Where to find"),
            null,
            () => BestiaryEntryPoints.OpenItemFromItem(ItemsGameData.Helper, itemId));
    }

    /// Info is an icon beside Equip on a side window; the wide card keeps the word.
    Button InfoIconButton()
    {
        // Same OpenInfo call as the worded button; the tooltip carries the word that the glyph
        // stands for.
        var info = ActionButton(InfoName, InfoGlyph, "inv-icon-button",
            () => context.OpenInfo?.Invoke());
        info.tooltip = L("ui.items.info", "Info");
        return info;
    }

    /// <summary>
    /// Vertical action list for the info rail: primary, an optional full-description button,
    /// where-to-find, then the secondary actions. The action DropId picks is skipped in that loop
    /// and added after the spacer, so it sits apart at the bottom; SecondaryOrder lists it too,
    /// which is why the loop filters it out.
    /// </summary>
    VisualElement Rail(bool includeInfo)
    {
        var states = context.ReadActions();
        ItemActionState? primary = context.Primary(states);
        var rail = new VisualElement();
        rail.AddToClassList("inv-side-rail");

        if (primary != null)
        {
            var primaryButton = ForState(primary.Value, "inv-button--primary");
            primaryButton.name = PrimaryName;
            rail.Add(primaryButton);
        }

        if (includeInfo)
            rail.Add(ActionButton(InfoName,
                L("ui.items.fulldescription", "Full description"),
                null, () => context.OpenInfo?.Invoke()));

        var detail = WhereToFindButton();
        if (detail != null)
            rail.Add(detail);

        string dropId = DropId(states);
        foreach (var state in SecondaryOrder(states, primary))
        {
            if (state.Id != dropId)
                rail.Add(ForState(state, null));
        }

        var spacer = new VisualElement();
        spacer.AddToClassList("inv-spacer");
        rail.Add(spacer);
        foreach (var state in states)
            if (state.Id == dropId)
                rail.Add(ForState(state, "ll-btn-delete"));
        return rail;
    }

    /// <summary>
    /// Fixed order for the overflow: link, lock, trash and salvage in that sequence when present,
    /// then whatever context.Others returns, then the drop-type action. While review is on, lock
    /// and trash stay out because the review row has its own buttons for them. Example with review
    /// off and states salvage, lock, drop: lock, salvage, the Others list, then drop.
    /// </summary>
    List<ItemActionState> SecondaryOrder(IList<ItemActionState> states, ItemActionState? primary)
    {
        var order = new List<ItemActionState>();
        bool review = ReviewOn;
        foreach (var key in new[] { "link", "lock", "trash", "salvage" })
            foreach (var state in states)
                if (state.Id == key && (!review || (key != "lock" && key != "trash")))
                    order.Add(state);
        order.AddRange(context.Others(states, primary));

        string remove = DropId(states);
        foreach (var state in states)
            if (state.Id == remove)
                order.Add(state);
        return order;
    }

    /// <summary>
    /// Picks by priority, not by list order: with both exchange and drop present, the result is
    /// drop. Returns null when none of the three ids is there.
    /// </summary>
    static string DropId(IList<ItemActionState> states)
    {
        foreach (var key in new[] { "drop", "destroy", "exchange" })
            foreach (var state in states)
                if (state.Id == key)
                    return key;
        return null;
    }

    // ----- a side window -------------------------------------------------

    internal bool Panel { get; set; }

    /// <summary>
    /// A side window counts as fixed only when Panel is set and the card also carries the panel
    /// class.
    /// </summary>
    internal bool FixedPanel => Panel && card.ClassListContains("inv-card--panel");

    /// <summary>
    /// One of three switches, with UiScale.Phone and FixedPanel, that must all be on for the phone
    /// text floor to run.
    /// </summary>
    internal bool BagPhoneReading { get; set; }
    /// <summary>
    /// Touch size for panel buttons in style units; 0 leaves buttons at their stylesheet size.
    /// </summary>
    internal float TouchUnits { get; set; }

    /// <summary>
    /// Rebuilds the side window for one item: head, an optional verdict, a scrolling body, then
    /// actions. A failed requirement wins the verdict, and only gear with a known inventory falls
    /// back to the better-or-worse verdict. Gear bodies come from FillGear; other items list
    /// effect, stats, quality, enchant, quantity and sell value.
    /// </summary>
    void ShowPanel(ItemQuickData data)
    {
        shown = data;
        moreOpen = false;
        card.Clear();
        card.Add(PanelHead(data));

        var inventory = ItemsGameData.Inventory;
        var verdict = RequirementVerdict(data, inventory) ??
            (data.IsGear && inventory != null ? Verdict(data, inventory) : null);
        if (verdict != null)
            card.Add(verdict);

        var body = new ScrollView(ScrollViewMode.Vertical) { name = "Items/Detail/Scroll" };
        body.AddToClassList("ll-scroll-v3-body");
        body.AddToClassList("inv-detail-scroll");
        body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        card.Add(body);

        if (data.IsGear)
            FillGear(body, data);
        else
        {
            if (!string.IsNullOrEmpty(data.EffectLine))
                body.Add(Text("inv-detail-effect", data.EffectLine));

            if (data.AllRows.Count > 0)
            {
                var stats = StatsBlock(data);
                // Non-gear stats show names and values only, so the change column that each
                // StatRow builds is hidden.
                stats.Query<Label>(null, "inv-detail-change").ForEach(change =>
                    change.style.display = DisplayStyle.None);
                body.Add(stats);
            }

            if (!string.IsNullOrEmpty(data.PotionQualityText))
                body.Add(Fact(L("ui.item.quality", "Quality"),
                    data.PotionQualityText, "Items/Detail/Quality"));
            AddEnchantFacts(body, data);
            // Quantity is left out for previews and bundle materials. QuantityText wins over the
            // number, which N0 groups in the current culture, for example 12345 as 12,345 in
            // English.
            if (!data.Preview && !data.BundleMaterial.HasValue)
                body.Add(Fact(L("ui.item.quantity", "Quantity"),
                    data.QuantityText ?? data.Quantity.ToString("N0")));
            // Materials show no sell value here. The label comes from RemoteNpcSaleNote when it
            // returns one, otherwise from the plain Sell value key.
            if (!data.IsMaterial && !string.IsNullOrEmpty(data.SellValue))
                body.Add(Fact(
                    ObjectHelper.RemoteNpcSaleNote(data.RemoteSalePercent)
                    ?? L("ui.item.sell.value", "Sell value"), data.SellValue));
        }

        card.Add(CardActions());
        // Recording what is now shown lets a later RefreshActions with unchanged states return at
        // once; the phone pass comes last so it measures the finished content.
        MarkActionsShown();
        ApplyPhoneReading();
        card.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Cancels any pending pass. Then, only on a phone, for bag reading, in a fixed side window
    /// attached to a panel, it schedules FloorReadingPass two scheduler ticks later, giving new
    /// elements time to receive resolved font sizes.
    /// </summary>
    void ApplyPhoneReading()
    {
        readingPass?.Pause();
        readingPass = null;
        if (!UiScale.Phone || !BagPhoneReading || !FixedPanel || card.panel == null)
            return;
        readingPass = card.schedule.Execute(() =>
        {
            readingPass = card.schedule.Execute(() =>
            {
                // Cleared before running, so a later ApplyPhoneReading does not pause a job that
                // has already finished.
                readingPass = null;
                FloorReadingPass();
            }).StartingIn(0);
        }).StartingIn(0);
    }

    void FloorReadingPass()
    {
        // The gates are checked again because they may have changed while the pass waited.
        if (!UiScale.Phone || !BagPhoneReading || !FixedPanel)
            return;
        float pixels = card.panel?.scaledPixelsPerPoint ?? 0f;
        if (pixels <= 0f)
            return;
        // Smallest point size that reaches 16 physical pixels, rounded up: at 2.5 pixels per
        // point, 16 / 2.5 = 6.4 becomes 7.
        float minimum = Mathf.Ceil(16f / pixels);
        // Labels inside the item's own tile art are skipped; other labels and every button below
        // the limit are floored.
        foreach (var label in card.Query<Label>().ToList())
            if (!TileMark(label) && !Readable(label, pixels))
                FloorReading(label, minimum);
        foreach (var button in card.Query<Button>().ToList())
            if (!Readable(button, pixels))
                FloorReading(button, minimum);
    }

    /// <summary>
    /// Readable when the resolved size times pixels per point reaches 16: 7 points at 2.5 gives
    /// 17.5 and passes, 6 points gives 15 and does not.
    /// </summary>
    static bool Readable(VisualElement element, float scale)
    {
        return element.resolvedStyle.fontSize * scale >= 16f;
    }
    /// <summary>
    /// Passes minimum divided by UiScale.TextFactor (the factor held at 0.01 or more so it never
    /// divides by zero), followed by minimum itself; minimum 7 with factor 1.4 gives 5 and 7.
    /// </summary>
    static void FloorReading(VisualElement element, float minimum)
    {
        MenuTextStyles.SetFontSize(element, minimum / Mathf.Max(UiScale.TextFactor, 0.01f), minimum);
    }

    /// An item's own artwork is bitmap art at its true size, never scaled text.
    static bool TileMark(VisualElement element)
    {
        // Walks from the element up through every parent. Any ancestor named as the detail icon,
        // or whose name starts with Items/Tile/ (ordinal, case-sensitive), marks it as tile art.
        for (VisualElement current = element; current != null; current = current.parent)
            if (current.name == "Items/Detail/Icon" ||
                current.name?.StartsWith("Items/Tile/", StringComparison.Ordinal) == true)
                return true;
        return false;
    }

    /// <summary>
    /// Replaces the side window's content with a title, text and optional button. Clearing shown
    /// stops RefreshActions and review for as long as the hint is up.
    /// </summary>
    void ShowPanelHint(string title, string text, Button action)
    {
        shown = null;
        moreOpen = false;
        card.Clear();
        var hint = new VisualElement { name = HintName };
        hint.AddToClassList("inv-detail-hint");
        if (!string.IsNullOrEmpty(title))
            hint.Add(Text("inv-detail-name", title));
        hint.Add(Text("inv-detail-effect", text));
        if (action != null)
            hint.Add(action);
        card.Add(hint);
        ApplyPhoneReading();
        card.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Builds the side window's head: picture, name in rarity colour, a meta line, an optional
    /// quality badge and the legend button. Slot tiles get a right margin, plain pictures the icon
    /// class. The meta line joins rarity for gear, or type for other items, with the requirements,
    /// for example Epic · Lv. 40 · RB 2.
    /// </summary>
    VisualElement PanelHead(ItemQuickData data)
    {
        var head = new VisualElement { name = "Items/Detail/Head" };
        head.AddToClassList("inv-detail-head");
        var picture = SlotPicture(data, "Items/Detail/Icon", PanelPictureSide, out bool slot);
        if (slot)
            picture.style.marginRight = 10f;
        else
            picture.AddToClassList("inv-detail-icon");
        head.Add(picture);
        var copy = new VisualElement();
        copy.AddToClassList("inv-quick-copy");
        head.Add(copy);
        var name = Text("inv-detail-name", data.Name);
        name.name = "Items/Detail/Name";
        name.style.color = data.RarityColor;
        copy.Add(name);
        var header = new List<string>();
        string rarityLine = data.IsGear ? data.RarityText : data.TypeText;
        if (!string.IsNullOrEmpty(rarityLine))
            header.Add(rarityLine);
        AddRequirements(header, data);
        var meta = Text("inv-detail-meta", string.Join(" · ", header));
        meta.name = "Items/Detail/Meta";
        copy.Add(meta);
        if (ShowsQualityBadge(data))
            copy.Add(ItemInspectorBlocks.QualityBadge(
                data.Instance.quality, "Items/Detail/QualityBand", true));

        var help = ActionButton(LegendButtonName, HelpGlyph, "inv-button--icon",
            ToggleLegend);
        help.AddToClassList("inv-detail-help");
        help.AddToClassList("inv-icon-button");
        // The help button is a square of at least MinHelpUnits, pinned by equal min, max and set
        // width; zero side padding keeps the glyph centred.
        float minimumTouch = Mathf.Max(MinHelpUnits, TouchUnits);
        help.style.minWidth = help.style.maxWidth = help.style.width = minimumTouch;
        help.style.minHeight = help.style.height = minimumTouch;
        help.style.paddingLeft = help.style.paddingRight = 0f;
        help.tooltip = L("ui.items.legend.title", "What the marks mean");
        head.Add(help);
        return head;
    }

    /// <summary>
    /// Builds the better-or-worse box for gear. VerdictState picks the state; the text is chosen by
    /// wornNow first, then by state, with an empty slot worded differently from a plain upgrade.
    /// When another item is worn in the same useAs slot and the context can fetch it, the detail
    /// becomes Compared with plus its localized name, plus +N for an upgraded one, for example +3.
    /// </summary>
    VisualElement Verdict(ItemQuickData data, Inventory inventory)
    {
        bool wornNow = inventory.EquippedList != null &&
            inventory.EquippedList.Contains(data.Instance);
        ItemUpgradeScore.Result score = ItemUpgradeScore.Evaluate(data.Instance,
            data.Item, inventory, Inventory.ResolveDisplaySeason());
        var worn = inventory.EquippedList != null
            ? inventory.FetchItemWithUseAs(data.Item.useAs, inventory.EquippedList)
            : null;

        var state = VerdictState(data.Item, data.Instance, inventory, score, wornNow, out var detail);
        if (state == null)
            return null;

        string text = wornNow ? L("ui.item.compare.worn", "You are wearing this item") :
            state == "nouse" ? L("ui.items.readable.cannot", "You cannot use this") :
            state == "better" ? (worn == null ? "↑ " + L("ui.items.readable.emptyslot", "Better: this slot is empty") :
                "↑ " + L("ui.items.readable.better", "Better than what you wear")) :
            state == "worse" ? "↓ " + L("ui.items.readable.worse", "Worse than what you wear") :
            L("ui.items.readable.same", "Same as what you wear");
        if (state != "nouse" && !wornNow && worn != null)
        {
            var other = context.FetchItem?.Invoke(worn.itemID);
            if (other != null)
                detail = string.Format(
                    L("ui.items.readable.versus", "Compared with {0}"),
                    L("item.name." + other.ItemID, "item.name." + other.ItemID) +
                    (worn.itemUpgrade > 0 ? " +" + worn.itemUpgrade : string.Empty));
        }

        return VerdictBox(state, text, detail);
    }

    /// <summary>
    /// Requirement check only: stats come from the inventory when there is one, otherwise from
    /// ItemsGameData.Stats. An empty failure string returns null, which in ShowPanel lets the gear
    /// verdict take over.
    /// </summary>
    static VisualElement RequirementVerdict(ItemQuickData data, Inventory inventory)
    {
        var stats = inventory != null ? inventory.PlayerStats : null;
        if (stats == null)
            stats = ItemsGameData.Stats;
        string failure = ItemUpgradeScore.EquipFailure(data.Item, data.Instance, stats);
        if (string.IsNullOrEmpty(failure))
            return null;
        return VerdictBox("nouse", L("ui.items.readable.cannot", "You cannot use this"), failure);
    }

    /// <summary>
    /// The state is stored both in userData and as a class suffix, such as inv-verdict--better; the
    /// detail label is added only when there is text.
    /// </summary>
    static VisualElement VerdictBox(string state, string text, string detail)
    {
        var verdict = new VisualElement { name = VerdictName, userData = state };
        verdict.AddToClassList("inv-verdict");
        verdict.AddToClassList("inv-verdict--" + state);
        verdict.Add(Text("inv-verdict-text", text));
        if (!string.IsNullOrEmpty(detail))
        {
            var reason = Text("inv-verdict-detail", detail);
            if (state == "nouse")
                reason.name = EquipFailureName;
            verdict.Add(reason);
        }
        return verdict;
    }
    // Testable without building a window: which verdict, with the reason left
    // empty when there is none to say.
    internal static string VerdictState(Item item, InventoryItem instance,
        Inventory inventory, ItemUpgradeScore.Result score,
        bool wornNow, out string reason)
    {
        // Null means no verdict: either inputs are missing, or a non-gear item's requirements
        // pass. Worn items are neutral before anything else. Unusable gear is nouse, with the
        // failure text as reason; gear for an empty slot is better whatever its score; otherwise
        // the score's sign decides, so 0.2 is better, -0.1 worse and 0 neutral.
        reason = string.Empty;
        if (item == null || instance == null || inventory == null)
            return null;
        var stats = inventory.PlayerStats;
        if (wornNow)
            return "neutral";

        if (score.Gear)
        {
            if (!score.Usable)
            {
                reason = ItemUpgradeScore.EquipFailure(item, instance, stats);
                return "nouse";
            }
            bool emptySlot = (inventory.EquippedList != null
                ? inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList) : null) == null;
            return emptySlot ? "better" : score.Score > 0f ? "better" :
                score.Score < 0f ? "worse" : "neutral";
        }
        // Non-gear items get a verdict only when a requirement fails.
        if (!ItemUpgradeScore.RequirementsFailed(item, instance, stats))
            return null;
        reason = ItemUpgradeScore.EquipFailure(item, instance, stats);
        return "nouse";
    }


    /// <summary>
    /// Tablet floor for detail text in points, worth 16 physical pixels: 1.5 pixels per point gives
    /// about 10.7. Phones return 0 because FloorReadingPass handles them, and a missing panel
    /// counts as 1 pixel per point, giving 16.
    /// </summary>
    float MinimumReading()
    {
        float scale = card.panel?.scaledPixelsPerPoint ?? 1f;
        return UiScale.Phone || scale <= 0f ? 0f : 16f / scale;
    }

    /// <summary>
    /// One StatRow per entry of AllRows, each floored to MinimumReading.
    /// </summary>
    VisualElement StatsBlock(ItemQuickData data)
    {
        var stats = new VisualElement { name = StatsName };
        stats.AddToClassList("inv-detail-stats");
        float minimum = MinimumReading();
        foreach (var row in data.AllRows)
            stats.Add(StatRow(row, minimum));
        return stats;
    }

    /// <summary>
    /// Fills the side window body for gear: stats, a quality fact when the head shows no badge and
    /// quality is above 0, enchant facts, the level-hundred set, then a state block. The block
    /// lists corrupted (marked bad), bound and locked in that order, and is left out when none of
    /// them applies.
    /// </summary>
    void FillGear(VisualElement body, ItemQuickData data)
    {
        body.Add(StatsBlock(data));
        float minimum = MinimumReading();
        var quality = data.PlainEntries.FirstOrDefault(e => e.Id == "quality" && e.Value > 0);
        if (quality != null && !ShowsQualityBadge(data))
            body.Add(Fact(L("ui.item.quality", "Quality"),
                quality.Label, "Items/Detail/Quality"));
        AddEnchantFacts(body, data);
        if (HasLevelHundredSet(data))
            body.Add(BuildLevelHundredPanelBlock(data, minimum));

        var states = new List<(string Text, bool Bad)>();
        if (data.Instance != null && SmithingRules.IsLocked(data.Instance.meta_data))
            states.Add((L("ui.item.corrupted.tip", "Corrupted: no more smith work"), true));
        if (data.Bound)
            states.Add((L("ui.item.bound", "Bound"), false));
        if (data.Instance != null && (context.IsLocked?.Invoke(data.Instance.itemUniqueID) ?? false))
            states.Add((L("ui.armory.locked", "Locked"), false));
        if (states.Count == 0)
            return;
        var block = new VisualElement { name = "Items/Detail/States" };
        block.AddToClassList("inv-detail-states");
        foreach (var (stateText, bad) in states)
        {
            var stateLabel = Text("inv-detail-state", stateText);
            stateLabel.EnableInClassList("inv-detail-state--bad", bad);
            block.Add(stateLabel);
        }
        body.Add(block);
    }

    /// <summary>
    /// Adds the enchant fact, the set block and the penalty line. The set block appears whenever
    /// SetTiers is non-empty and draws its lines from EnchantSetLines.
    /// </summary>
    void AddEnchantFacts(VisualElement body, ItemQuickData data)
    {
        if (!string.IsNullOrEmpty(data.EnchantText))
        {
            var enchant = Fact(L("ui.item.enchant", "Enchant"),
                data.EnchantDisplayText, "Items/Detail/Enchant");
            enchant.EnableInClassList(StackedFactClass,
                !string.IsNullOrEmpty(data.EnchantEffect));
            body.Add(enchant);
        }

        if (data.SetTiers.Count > 0)
            body.Add(BuildSetPanelBlock(DetailEnchantSetName, null,
                data.EnchantSetLines, MinimumReading()));
        AddEnchantPenalty(body, data, "inv-detail-fact-value");
    }

    /// <summary>
    /// True while a legend element is inside the card.
    /// </summary>
    internal bool LegendOpen => card.Q(LegendName) != null;

    void ToggleLegend()
    {
        if (LegendOpen)
            card.Q(LegendName)?.RemoveFromHierarchy();
        else
            ShowLegend();
    }

    /// <summary>
    /// Builds the legend overlay; any existing legend is removed first, so a second call replaces
    /// it rather than stacking. Rarity and quality samples and the verdict icons are always listed.
    /// The mark entries (mods, quality number, enchant, corrupt knot, temper, bound, smith lock)
    /// appear only when ItemsUiFlags.DetailedSlots is on.
    /// </summary>
    internal void ShowLegend()
    {
        card.Q(LegendName)?.RemoveFromHierarchy();
        bool detailed = ItemsUiFlags.DetailedSlots;

        var legend = new VisualElement { name = LegendName };
        legend.AddToClassList("inv-legend");
        legend.Add(Text("inv-legend-title", L("ui.items.legend.title", "What the marks mean")));

        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.AddToClassList("ll-scroll-v3-body");
        scroll.AddToClassList("inv-detail-scroll");
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        legend.Add(scroll);

        // Each row is named LegendName plus the id, and looks up its text under ui.items.legend
        // plus the id, with the English fallback.
        void Entry(string id, VisualElement sample, string fallback)
        {
            var row = new VisualElement { name = LegendName + "/" + id };
            row.AddToClassList("inv-legend-row");
            sample.AddToClassList("inv-legend-sample");
            row.Add(sample);
            row.Add(Text("inv-legend-text", L("ui.items.legend." + id, fallback)));
            scroll.Add(row);
        }

        var common = new VisualElement();
        string[] rarityInk = { "--ui-item-rarity-line-uncommon", "--ui-item-rarity-line-rare",
            "--ui-item-rarity-line-epic",
            "--ui-item-rarity-line-legendary" };
        foreach (var colour in rarityInk)
        {
            var swatch = new VisualElement();
            swatch.AddToClassList("inv-legend-swatch");
            InventoryPresentation.Palette(swatch, "background", colour, .3f);
            common.Add(swatch);
        }
        Entry("rarity", common, "Background colour: rarity.");

        var frame = new VisualElement();
        // Sample quality values run through GetItemQualityColor to show how the frame colour
        // changes along the range.
        foreach (int quality in new[] { 10, 25, 40, 55, 70 })
        {
            var swatch = new VisualElement();
            swatch.AddToClassList("inv-legend-frame");
            var ring = ArmoryColorHelper.GetItemQualityColor(quality);
            swatch.style.borderTopColor = swatch.style.borderBottomColor =
                swatch.style.borderRightColor = swatch.style.borderLeftColor = ring;
            frame.Add(swatch);
        }
        Entry("quality", frame, "Border colour: quality.");

        var verdict = new VisualElement();
        var better = new VisualElement();
        better.AddToClassList("inv-legend-icon");
        AtlasIcon.SetUi2(better, "icon_inventory_arrow_up_green");
        verdict.Add(better);
        var blocked = new VisualElement();
        blocked.AddToClassList("inv-legend-nouse");
        blocked.Add(new VisualElement());
        verdict.Add(blocked);
        Entry("verdict", verdict, "Green arrow: better than what you wear. Red sign: you cannot use it.");

        if (detailed)
        {
            var augments = new VisualElement();
            var pip = new VisualElement();
            pip.AddToClassList("inv-legend-pip");
            AtlasIcon.SetUi2(pip, "items_augment_pip");
            augments.Add(pip);
            augments.Add(Text("inv-legend-word", "3"));
            Entry("mods", augments, "Top left: how many mods the item has.");

            Entry("qualityvalue", LegendWord("70"), "Right edge: the quality number.");
            Entry("enchant",
                LegendGlyph("inventory_pilot_enchant"),
                "Bottom left: the item has an enchant.");
            Entry("enchantcorrupt",
                LegendGlyph("inventory_pilot_corrupt"),
                "Red knot: the enchant is corrupted.");
            Entry("temper", LegendGlyph("anvil", true),
                "Anvil: the item is tempered.");
            Entry("bound", LegendGlyph("items_bound"),
                "Bound: you cannot trade it.");
            Entry("smithlocked", LegendGlyph("items_corruption_rune"),
                "Corrupted: no more smith work.");
        }

        var close = ActionButton("Items/Detail/Legend/Close",
            L("ui.close", "Close"), null, () => card.Q(LegendName)?.RemoveFromHierarchy());
        close.AddToClassList("inv-legend-close");
        legend.Add(close);

        // BringToFront keeps the legend above content already in the card.
        card.Add(legend);
        legend.BringToFront();
    }

    /// <summary>
    /// One side window stat line: icon, word, value and change. The word is the part of
    /// ItemStatMeaning's sentence before the first colon, so "Attack: raises damage" shows Attack;
    /// with no sprite, no sentence or a colon at position 0, row.Label is used. The change reads an
    /// up or down arrow plus ChangeText and is empty when Sign is 0; userData keeps the row.
    /// </summary>
    static VisualElement StatRow(ItemQuickData.Row row, float minimum)
    {
        var element = new VisualElement { userData = row };
        element.AddToClassList("inv-detail-row");
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("inv-stat-icon");
        if (!string.IsNullOrEmpty(row.Sprite))
            AtlasIcon.SetUi2(icon, row.Sprite);
        element.Add(icon);
        var meaning = string.IsNullOrEmpty(row.Sprite)
            ? null : ItemStatMeaning.Sentence(row.Sprite);
        int colon = meaning == null ? -1 : meaning.IndexOf(':');
        var name = Text("inv-detail-word", colon > 0 ?
            meaning.Substring(0, colon) : row.Label);
        var value = Text("inv-detail-value", row.ValueText);
        element.Add(name);
        element.Add(value);
        var change = Text("inv-detail-change", row.Sign == 0 ? string.Empty :
            (row.Sign > 0 ? "↑ " : "↓ ") + row.ChangeText);
        change.EnableInClassList("inv-gain", row.Sign > 0);
        change.EnableInClassList("inv-loss", row.Sign < 0);
        element.Add(change);
        // tablet floors to comfortable reading
        if (minimum > 0f)
        {
            // Applied only when MinimumReading gave a floor, which it never does on a phone.
            MenuTextStyles.SetFontSize(name, 18f, minimum);
            MenuTextStyles.SetFontSize(value, 18f, minimum);
            MenuTextStyles.SetFontSize(change, 18f, minimum);
        }
        return element;
    }

    static VisualElement BuildLevelHundredPanelBlock(ItemQuickData data, float minimum)
    {
        return BuildSetPanelBlock(DetailLevelHundredSetName,
            LevelHundredHeading(data), data.LevelHundredLines, minimum);
    }

    /// <summary>
    /// Set block for the side window: a Set bonus label, an optional heading, then one line per
    /// entry. Penalty lines take the loss colour even when also On; other On lines take the gain
    /// colour.
    /// </summary>
    static VisualElement BuildSetPanelBlock(string name, string headingText,
        List<ItemInspectorBlocks.LevelHundredLine> lines, float minimum)
    {
        var block = new VisualElement { name = name };
        block.AddToClassList("inv-detail-fact");
        block.AddToClassList("inv-detail-fact--stacked");
        block.Add(Text("inv-detail-fact-label", L("ui.item.set.bonus", "Set bonus")));
        if (headingText != null)
        {
            var heading = Text("inv-detail-fact-value", headingText);
            if (minimum > 0)
                MenuTextStyles.SetFontSize(heading, 18f, minimum);
            block.Add(heading);
        }
        foreach (var line in lines)
        {
            var value = Text("inv-detail-fact-value", line.Text);
            if (line.Penalty)
                value.AddToClassList("inv-loss");
            else if (line.On)
                value.AddToClassList("inv-gain");
            if (minimum > 0)
                MenuTextStyles.SetFontSize(value, 18f, minimum);
            block.Add(value);
        }
        return block;
    }

    /// <summary>
    /// Label and value pair; the name is optional and used for lookups such as the quality and
    /// enchant facts.
    /// </summary>
    static VisualElement Fact(string label, string value, string name = null)
    {
        var element = new VisualElement { name = name };
        element.AddToClassList("inv-detail-fact");
        element.Add(Text("inv-detail-fact-label", label));
        element.Add(Text("inv-detail-fact-value", value));
        return element;
    }

    /// <summary>
    /// Review controls appear only in a fixed side window, for an item with an instance, and only
    /// when the context reports review as shown.
    /// </summary>
    bool ReviewOn => FixedPanel && shown?.Instance != null
        && (context.ReviewShown?.Invoke() ?? false);

    /// <summary>
    /// Packs the review state into bits so RefreshActions can notice changes the action list does
    /// not show: 1 review on, 2 locked, 4 trash, 8 can step back, 16 can step forward. Review on,
    /// locked and able to go forward gives 1 + 2 + 16 = 19; review off is 0.
    /// </summary>
    int ReviewBits()
    {
        if (!ReviewOn)
            return 0;
        int id = shown.Instance.itemUniqueID;
        return 1 | (context.IsLocked?.Invoke(id) == true ? 2 : 0)
            | (context.IsTrash?.Invoke(id) == true ? 4 : 0)
            | (context.CanStep?.Invoke(-1) == true ? 8 : 0)
            | (context.CanStep?.Invoke(1) == true ? 16 : 0);
    }

    /// <summary>
    /// Builds Previous, Lock, Trash and Next for stepping through the backpack. Lock and Trash take
    /// their labels and selected look from the current state, so the row must be rebuilt when that
    /// state changes, which ReviewBits triggers.
    /// </summary>
    VisualElement ReviewRow()
    {
        int id = shown.Instance.itemUniqueID;
        bool locked = context.IsLocked?.Invoke(id) == true;
        bool trash = context.IsTrash?.Invoke(id) == true;

        var row = new VisualElement { name = ReviewRowName };
        row.AddToClassList("inv-button-row");
        var previous = StepButton(ReviewPreviousName, "‹", L("ui.previous", "Previous"), -1);
        var next = StepButton(ReviewNextName, "›", L("ui.next", "Next"), 1);
        var lockButton = ActionButton(ReviewLockName,
            locked ? L("ui.items.review.unlock", "Unlock") : L("ui.items.review.lock", "Lock"),
            null, () => context.ReviewLock?.Invoke());
        lockButton.EnableInClassList("ll-tab-selected", locked);
        var trashButton = ActionButton(ReviewTrashName,
            trash ? L("ui.items.trash.unmark", "Not trash")
                  : L("ui.items.review.trash", "Trash"),
            null, () => context.ReviewTrash?.Invoke());
        trashButton.EnableInClassList("ll-tab-selected", trash);

        // Stacked puts the two words first and the arrows after them; on one line the arrows flank
        // the words.
        void Place(bool stacked)
        {
            reviewStacked = stacked;
            row.EnableInClassList("inv-review-row", !stacked);
            row.EnableInClassList("inv-more-row", stacked);
            row.Clear();
            IEnumerable<Button> order = stacked
                ? new[] { lockButton, trashButton, previous, next }
                : new[] { previous, lockButton, trashButton, next };
            foreach (var button in order)
                row.Add(button);
        }

        Place(reviewStacked);
        // Only width changes matter, so height changes caused by the restack itself do not trigger
        // another one.
        row.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (evt.oldRect.width == evt.newRect.width)
                return;
            // The arrows are widened for a thumb (InventoryPresentation), the
            // words are not, so measure what the words actually need now.
            float gap = previous.resolvedStyle.marginRight;
            // Needed width is two words plus two arrows, each with its gap: gap 4 and TouchUnits
            // 56 need 216 + 120 = 336, so a 320-wide row stacks.
            float words = 2f * ReviewWordUnits + 2f * gap;
            float arrows = 2f * Mathf.Max(TouchUnits, MinHelpUnits) + 2f * gap;
            bool stacked = evt.newRect.width < words + arrows;
            if (stacked != reviewStacked)
                Place(stacked);
        });
        return row;
    }

    /// <summary>
    /// Arrow enabled by CanStep for its direction. A click steps once, and a left-button press,
    /// caught in the trickle-down phase before the button handles it, also starts the hold repeat.
    /// </summary>
    Button StepButton(string name, string glyph, string tip, int direction)
    {
        var button = ActionButton(name, glyph, "inv-review-step",
            () => context.Step?.Invoke(direction), context.CanStep?.Invoke(direction) ?? false);
        button.tooltip = tip;
        button.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button == (int)MouseButton.LeftMouse)
                StartStepRepeat(direction);
        }, TrickleDown.TrickleDown);
        return button;
    }

    /// <summary>
    /// Ends any running repeat, wires the stop handlers on the card once, then schedules a job that
    /// first fires after StepHoldDelayMs and then every StepHoldIntervalMs.
    /// </summary>
    void StartStepRepeat(int direction)
    {
        StopStepRepeat();
        if (!stepWired)
        {
            stepWired = true;
            // Trickle-down on the card sees a release over any of its children, and detaching the
            // card stops the job too.
            card.RegisterCallback<PointerUpEvent>(_ => StopStepRepeat(),
                TrickleDown.TrickleDown);
            card.RegisterCallback<PointerCancelEvent>(_ => StopStepRepeat(),
                TrickleDown.TrickleDown);
            card.RegisterCallback<DetachFromPanelEvent>(_ => StopStepRepeat());
        }
        stepRepeat = card.schedule.Execute(() =>
        {
            // Each tick also polls the pointer, so the repeat ends at the next tick even if no
            // pointer-up reached the card; it also ends once CanStep refuses.
            if (PointerHeld() && (context.CanStep?.Invoke(direction) ?? false))
            {
                context.Step?.Invoke(direction);
                return;
            }
            StopStepRepeat();
        }).StartingIn(StepHoldDelayMs).Every(StepHoldIntervalMs);
    }

    /// The left pointer button or any screen touch.
    static bool PointerHeld()
    {
        // Polls the input manager directly instead of relying on UI events.
        return Input.GetMouseButton(0) || Input.touchCount > 0;
    }

    /// <summary>
    /// Pauses and forgets the job; with nothing running it does nothing.
    /// </summary>
    internal void StopStepRepeat()
    {
        stepRepeat?.Pause();
        stepRepeat = null;
    }

    /// <summary>
    /// Counters of which RefreshActions path ran: a full block rebuild, or a relabel in place.
    /// </summary>
    internal int ActionRebuilds { get; private set; }
    internal int ActionUpdatesInPlace { get; private set; }
    /// <summary>
    /// Copy of the last action list read. ItemActionState is a value type, so each entry keeps its
    /// own Id, Label and Enabled.
    /// </summary>
    readonly List<ItemActionState> retainedActions = new List<ItemActionState>();
    /// <summary>
    /// -1 never equals a real version or bit set, so a RefreshActions before any MarkActionsShown
    /// is never skipped.
    /// </summary>
    int shownActionsVersion = -1;
    int shownReviewBits = -1;
    /// <summary>
    /// Ids of the actions on screen, in order, taken when the buttons were last built.
    /// </summary>
    readonly List<string> shownActionIds = new List<string>();

    /// <summary>
    /// Marks the card as a window. For the floating card only, it resizes the touch buttons in the
    /// action block and in the head's top row on every geometry change.
    /// </summary>
    public ItemQuickView(VisualElement card, VisualElement infoRail, ItemQuickContext context)
    {
        this.card = card;
        card.AddToClassList("inv-window");
        this.infoRail = infoRail;
        this.context = context;
        card.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            if (Panel)
                return;
            InventoryPresentation.SizeTouchButtons(card.Q(null, "inv-card-actions"));
            InventoryPresentation.SizeTouchButtons(card.Q(null, "inv-quick-top"));
        });
    }

    /// <summary>
    /// Creates the card under the parent, hidden, with the window stylesheets and text styles
    /// attached.
    /// </summary>
    public static VisualElement CreateCard(VisualElement parent)
    {
        var card = new VisualElement { name = CardName };
        card.AddToClassList("inv-card");
        card.AddToClassList("inv-window");
        foreach (var sheet in ItemsWindowController.WindowSheets())
            card.styleSheets.Add(sheet);
        card.style.display = DisplayStyle.None;
        parent.Add(card);
        MenuTextStyles.Attach(card);
        return card;
    }

    public VisualElement Card => card;
    /// <summary>
    /// Reads the inline display style, which HideCard sets to None and the panel paths set to Flex.
    /// </summary>
    public bool CardOpen => card.style.display == DisplayStyle.Flex;
    public ItemQuickData Shown => shown;

    /// <summary>
    /// Localizes the key through ArmoryLocalizationHelper, passing the English fallback along.
    /// </summary>
    static string L(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// In panel mode hands off to ShowPanel. Otherwise the menu is hidden while the card is rebuilt
    /// and shown again after ItemQuickPlacement has positioned it.
    /// </summary>
    public void ShowCard(ItemQuickData data, VisualElement anchor, VisualElement bounds)
    {
        if (Panel)
        {
            ShowPanel(data);
            return;
        }

        ItemsUiHost.SetMenuVisible(card, false);

        // Same instance still on screen: keep the comparison the player switched on, otherwise reset.
        bool sameInstance = shown?.Item != null && data.Item != null
            && shown.Instance != null && data.Instance != null
            && shown.Item.ItemID == data.Item.ItemID
            && shown.Instance.itemUniqueID == data.Instance.itemUniqueID
            && (data.Instance.itemUniqueID != 0 || ReferenceEquals(shown.Instance, data.Instance));
        // Compare stays on only when comparison is possible, the item id and unique id match, and
        // it was already on. Unique id 0 counts as the same instance only for the very same
        // object, so two distinct instances with id 0 do not share the state.
        compareOn = data.Compared && sameInstance && compareOn;
        shown = data;
        moreOpen = false;
        resetCardPages = null;
        card.Clear();
        card.EnableInClassList("inv-card--plain", !data.IsGear);
        card.EnableInClassList("inv-card--upper-quality", ShowsQualityBadge(data));
        // Badge gear, and high-quality enchanted non-gear items, get the wide layout.
        card.EnableInClassList("inv-card--wide", ShowsQualityBadge(data) || ShowsQualityPotionEnchant(data));

        var head = CardHead(data);
        card.Add(head);
        var verdict = RequirementVerdict(data, ItemsGameData.Inventory);
        if (verdict != null)
            card.Add(verdict);
        VisualElement body;
        if (HasLevelHundredSet(data))
        {
            // The account and its payoff do not make a card longer; they page.
            body = new VisualElement { name = "Items/Card/Body" };
            AddPagedCardBody(body, head.Q(null, "inv-quick-top"));
        }
        else
        {
            var cardBody = new ScrollView(ScrollViewMode.Vertical) { name = "Items/Card/Body" };
            cardBody.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            cardBody.verticalScrollerVisibility = ScrollerVisibility.Auto;
            cardBody.AddToClassList("inv-card-body");
            cardBody.AddToClassList("ll-scroll-narrow");
            card.Add(cardBody);
            body = cardBody;
        }

        // Gear without a badge keeps Compare in the head; badge gear gets it in the action row
        // instead.
        if (data.IsGear && !ShowsQualityBadge(data))
        {
            Button compare = CardCompare(body, data);
            compare.RegisterCallback<AttachToPanelEvent>(_ =>
                InventoryPresentation.SizeTouchButtons(compare.parent));
            head.Q(null, "inv-quick-top").Add(compare);
        }
        FillCardBody(body, data);

        card.Add(CardActions());
        MarkActionsShown();
        ItemQuickPlacement.Open(card, anchor, bounds);
        ItemsUiHost.SetMenuVisible(card, true);
    }

    /// <summary>
    /// Compare toggle for the floating card. When nothing can be compared it stays dimmed, and a
    /// press only posts a notice, worded either for a worn item or for an empty slot. Otherwise it
    /// flips compareOn, refills the same body and, on a paged card, returns to the first page.
    /// </summary>
    Button CardCompare(VisualElement body, ItemQuickData data)
    {
        var button = ActionButton("Items/Card/Compare", L("ui.daily.compare", "Compare"), "inv-compare", null);
        button.EnableInClassList("inv-compare--on", compareOn);
        button.tooltip = L("ui.inventory.compare", "Compare with equipped");
        if (!data.Compared)
            button.style.opacity = .4f;
        button.clicked += () =>
        {
            if (!data.Compared)
            {
                bool worn = ItemsGameData.Inventory?.EquippedList.Contains(data.Instance) == true;
                ItemsGameData.Helper?.NotificationHandler?.UpdateLocalizedInfo(() =>
                    worn ? L("ui.item.compare.worn", "You are wearing this item")
                         : L("ui.item.compare.empty", "Nothing equipped in this slot"));
                return;
            }
            compareOn = !compareOn;
            button.EnableInClassList("inv-compare--on", compareOn);
            FillCardBody(body, data);
            resetCardPages?.Invoke();
        };
        return button;
    }

    /// <summary>
    /// Empty slot: the side window shows a hint with the show-gear button, and the floating card is
    /// rebuilt with the slot name, the hint and the same button. The size classes are set
    /// explicitly because they stay on the card between shows.
    /// </summary>
    public void ShowEmptyCard(string slotName, string showText, Action showGear,
        VisualElement anchor, VisualElement bounds)
    {
        if (Panel)
        {
            ShowPanelHint(slotName,
                string.Format(L("ui.items.slot.empty.hint",
                    "Empty slot. Pick a piece for {0} in the backpack."), slotName),
                ShowGearButton(showText, showGear));
            return;
        }

        ItemsUiHost.SetMenuVisible(card, false);

        shown = null;
        resetCardPages = null;
        card.EnableInClassList("inv-card--plain", true);
        card.EnableInClassList("inv-card--upper-quality", false);
        card.EnableInClassList("inv-card--wide", false);
        card.Clear();
        card.Add(Text("inv-card-name", slotName));
        card.Add(Text("inv-effect",
            string.Format(
                L("ui.items.slot.empty.hint", "Empty slot. Pick a piece for {0} in the backpack."),
                slotName)));
        card.Add(ShowGearButton(showText, showGear));
        ItemQuickPlacement.Open(card, anchor, bounds);
        ItemsUiHost.SetMenuVisible(card, true);
    }

    /// <summary>
    /// The side window never closes; it falls back to the tap-an-item hint. The floating card is
    /// closed and hidden, and shown keeps its last item.
    /// </summary>
    public void HideCard()
    {
        if (Panel)
        {
            ShowPanelHint(null, L("ui.items.readable.hint", "Tap an item to see what it gives."), null);
            return;
        }
        ItemQuickPlacement.Close(card);
        ItemsUiHost.SetMenuVisible(card, false);
        card.style.display = DisplayStyle.None;
        moreOpen = false;
    }

    /// <summary>
    /// Reading the version runs ReadStates first, so the value reflects the context's actions at
    /// this moment.
    /// </summary>
    internal int ActionsVersion { get { ReadStates(); return actionsVersion; } }

    /// <summary>
    /// Brings the buttons in line with the context's actions. Nothing happens when no item is
    /// shown, or when neither the action version nor the review bits changed. If only labels or
    /// enabled flags changed (same ids in the same order, same review bits), the buttons are
    /// updated in place; otherwise the action block is rebuilt where it stood and a filled info
    /// rail is refilled.
    /// </summary>
    public void RefreshActions()
    {
        if (shown == null)
            return;
        ReadStates();
        int review = ReviewBits();
        if (shownActionsVersion == actionsVersion && shownReviewBits == review)
            return;
        if (shownReviewBits == review && SameActionIds())
        {
            shownActionsVersion = actionsVersion;
            ActionUpdatesInPlace++;
            UpdateActionButtons(card);
            if (infoRail != null)
                UpdateActionButtons(infoRail);
            return;
        }
        MarkActionsShown();
        ActionRebuilds++;
        Rebuild(card, ".inv-card-actions", CardActions);
        ApplyPhoneReading();
        // An empty info rail stays empty; only one that already holds a rail is refilled.
        if (infoRail != null && infoRail.childCount > 0)
            FillInfoRail();
    }

    public void FillInfoRail()
    {
        if (infoRail == null)
            return;
        infoRail.Clear();
        infoRail.Add(Rail(false));
    }

    public VisualElement BuildRail()
    {
        return Rail(false);
    }

    /// <summary>
    /// Compares the context's list with retainedActions by Id, Label and Enabled, element by
    /// element. Any difference, a length change or the first read bumps actionsVersion and takes a
    /// new copy. A label change from Equip to Unequip bumps the version but keeps the ids, so
    /// RefreshActions relabels in place.
    /// </summary>
    void ReadStates()
    {
        var actions = context.ReadActions();
        bool changed = !actionsRead
            || retainedActions.Count != actions.Count;
        for (int index = 0; !changed && index < actions.Count; index++)
        {
            var state = actions[index];
            var retained = retainedActions[index];
            changed = state.Id != retained.Id || state.Label != retained.Label
                || state.Enabled != retained.Enabled;
        }
        if (!changed)
            return;
        actionsRead = true;
        actionsVersion++;
        retainedActions.Clear();
        for (int index = 0; index < actions.Count; index++)
            retainedActions.Add(actions[index]);
    }

    /// <summary>
    /// Records the version, review bits and action ids now on screen; it belongs right after an
    /// action block is built.
    /// </summary>
    void MarkActionsShown()
    {
        ReadStates();
        shownActionsVersion = actionsVersion;
        shownReviewBits = ReviewBits();
        shownActionIds.Clear();
        foreach (var state in retainedActions)
            shownActionIds.Add(state.Id);
    }

    /// <summary>
    /// Order-sensitive: the same ids in a different order count as different and force a rebuild.
    /// </summary>
    bool SameActionIds()
    {
        if (shownActionIds.Count != retainedActions.Count)
            return false;
        for (int index = 0; index < shownActionIds.Count; index++)
            if (shownActionIds[index] != retainedActions[index].Id)
                return false;
        return true;
    }

    /// <summary>
    /// Buttons carry their action id in userData. For each, the first matching retained state sets
    /// the label and enabled flag, written only when different. Buttons without a string userData,
    /// such as Close, More and the review buttons, are left alone.
    /// </summary>
    void UpdateActionButtons(VisualElement scope)
    {
        scope.Query<Button>().ForEach(button =>
        {
            if (!(button.userData is string id))
                return;
            foreach (var state in retainedActions)
            {
                if (state.Id != id)
                    continue;
                if (button.text != state.Label)
                    button.text = state.Label;
                if (button.enabledSelf != state.Enabled)
                    button.SetEnabled(state.Enabled);
                return;
            }
        });
    }

    /// <summary>
    /// The selector is a class selector with a leading dot, stripped before the query. The
    /// replacement is inserted at the old element's index before the old one is removed, so it
    /// keeps its place among siblings; with no match or no parent, nothing changes.
    /// </summary>
    static void Rebuild(VisualElement root, string selector, Func<VisualElement> build)
    {
        var old = root.Q(null, selector.Substring(1));
        if (old?.parent == null)
            return;
        var parent = old.parent;
        var replacement = build();
        parent.Insert(parent.IndexOf(old), replacement);
        old.RemoveFromHierarchy();
    }

    VisualElement SlotPicture(ItemQuickData data, string name, float side)
    {
        return SlotPicture(data, name, side, out _);
    }

    /// <summary>
    /// Three cases. A material with an icon becomes a count tile with its count labels removed,
    /// scaled by side / 72 (about 0.89 for 64). Any other item with both instance and item becomes
    /// an inventory tile, losing its count when quantity is unknown and it is not a bundle.
    /// Otherwise a plain button carries the icon as background. slot is true for the two tile
    /// cases, and every case ignores picking.
    /// </summary>
    VisualElement SlotPicture(ItemQuickData data, string name, float side, out bool slot)
    {
        if (data.IsMaterial && data.Icon != null)
        {
            slot = true;
            var material = InventoryGridView.BuildCountTile(name, data.Icon, 0, null);
            material.Query<Label>(null, "items-tile-count")
                .ForEach(label => label.RemoveFromHierarchy());
            material.pickingMode = PickingMode.Ignore;
            material.focusable = false;
            material.userData = data.Instance;
            material.Query<VisualElement>()
                .ForEach(e => e.pickingMode = PickingMode.Ignore);
            InventoryTilePresentation.ApplyMaterial(material, side, side / 72f, false);
            material.style.position = Position.Relative;
            material.style.left = material.style.top = StyleKeyword.Auto;
            material.style.flexShrink = 0;
            return material;
        }

        slot = !data.IsMaterial && data.Instance != null && data.Item != null;
        if (slot)
        {
            var item = data.Item;
            // The lookup ignores its argument and always returns the captured item.
            var tile = InventoryGridView.BuildTile(data.Instance, name, _ => item, context.IsLocked, null);
            if (data.UnknownQuantity && data.BundleMaterial == null)
                tile.Q<Label>(null, "items-tile-count")?.RemoveFromHierarchy();
            tile.pickingMode = PickingMode.Ignore;
            tile.focusable = false;
            tile.Query<VisualElement>()
                .ForEach(e => e.pickingMode = PickingMode.Ignore);
            InventoryTilePresentation.ApplyPicture(tile, side);
            tile.style.position = Position.Relative;
            tile.style.left = tile.style.top = StyleKeyword.Auto;
            tile.style.flexShrink = 0;
            return tile;
        }

        var picture = new Button { name = name, pickingMode = PickingMode.Ignore };
        picture.focusable = false;
        picture.userData = data.Instance;
        var icon = data.IsMaterial ? data.Icon : list_of_resourcesDB.instance
            ?.getSkillItemIcon(data.Item, null);
        if (icon != null)
            picture.style.backgroundImage = new StyleBackground(icon);
        return picture;
    }

    /// <summary>
    /// Floating card head: picture, then a copy column with a top row (name, optional quality
    /// badge) and a sub row (rarity for gear, requirements, corrupted marker). The sub row is added
    /// only when it has children.
    /// </summary>
    VisualElement CardHead(ItemQuickData data)
    {
        var head = new VisualElement();
        head.AddToClassList("inv-quick-head");

        var icon = SlotPicture(data, "Items/Card/Tile", CardPictureSide);
        icon.AddToClassList("inv-card-icon");
        // StyleKeyword.Null clears the inline margins so the stylesheet margins apply.
        icon.style.marginTop = icon.style.marginLeft = icon.style.marginBottom =
            icon.style.marginRight = StyleKeyword.Null;
        head.Add(icon);

        var copy = new VisualElement();
        copy.AddToClassList("inv-quick-copy");
        head.Add(copy);

        var top = new VisualElement();
        top.AddToClassList("inv-quick-top");
        copy.Add(top);

        var name = Text("inv-quick-name", data.Name);

        // The equipment quality band carries this when the item has one; the rarity
        // colour would only fight it on the way to the glance.
        if (!ShowsQualityBadge(data))
            name.style.color = data.RarityColor;
        top.Add(name);

        var sub = new VisualElement();
        sub.AddToClassList("inv-quick-sub");
        if (data.IsGear && !string.IsNullOrEmpty(data.RarityText))
            sub.Add(Text("inv-quick-rarity", data.RarityText));

        var parts = new List<string>();
        AddRequirements(parts, data);
        if (parts.Count > 0)
        {
            var meta = Text("inv-quick-meta", string.Join(" · ", parts));
            meta.name = "Items/Card/Meta";
            // Requirements may wrap rather than being clipped.
            meta.style.whiteSpace = WhiteSpace.Normal;
            meta.style.overflow = Overflow.Visible;
            sub.Add(meta);
        }

        if (ShowsQualityBadge(data))
            top.Add(ItemInspectorBlocks.QualityBadge(
                data.Instance.quality,
                "Items/Card/QualityBand",
                false));
        if (data.IsGear && data.Instance != null &&
            SmithingRules.IsLocked(data.Instance.meta_data))
        {
            var marker = Text("inv-quick-rarity", L("ui.item.corrupted", "Corrupted"));
            marker.name = "Items/Quick/Corrupted";
            marker.AddToClassList("inv-quick-corrupted");
            sub.Add(marker);
        }
        if (sub.childCount > 0)
            copy.Add(sub);
        return head;
    }

    /// <summary>
    /// Adds level, class and rebirth parts when present, for example Lv. 40 and RB 2; a level or
    /// rebirth of 0 or below is left out.
    /// </summary>
    static void AddRequirements(List<string> parts, ItemQuickData data)
    {
        if (data.Level > 0)
            parts.Add(string.Format(
                L("ui.inventory.levelshort", "Lv. {0}"), data.Level));
        if (!string.IsNullOrEmpty(data.ClassText))
            parts.Add(data.ClassText);
        if (data.RebirthRequirement > 0)
            parts.Add("RB " + data.RebirthRequirement);
    }

    /// <summary>
    /// Badge threshold: quality above 80, so 80 itself shows no badge.
    /// </summary>
    static bool ShowsQualityBadge(ItemQuickData data)
    {
        return data.IsGear && data.Instance != null && data.Instance.quality > 80;
    }

    /// <summary>
    /// Non-gear counterpart: an enchanted item with an instance whose quality is above 80.
    /// </summary>
    static bool ShowsQualityPotionEnchant(ItemQuickData data)
    {
        return !data.IsGear && !string.IsNullOrEmpty(data.EnchantText)
            && data.Instance != null && data.Instance.quality > 80;
    }

    /// <summary>
    /// Refills the floating card body in place, which is why CardCompare can call it again. A
    /// scroll view is reset to the top and filled through its content container. Badge gear goes to
    /// FillQualityCard; other gear gets a grid of at most 12 cells shared between base stats and
    /// mods; non-gear items list effect, modifiers, quality, enchant, quantity and value.
    /// </summary>
    void FillCardBody(VisualElement body, ItemQuickData data)
    {
        if (body is ScrollView scroll)
        {
            scroll.scrollOffset = Vector2.zero;
            body = scroll.contentContainer;
        }
        body.Clear();

        if (data.IsGear)
        {
            if (ShowsQualityBadge(data))
            {
                FillQualityCard(body, data);
                return;
            }
            var grid = new VisualElement { name = "Items/Card/Grid" };
            grid.AddToClassList("inv-card-grid");
            body.Add(grid);

            // Comparing shows entries with an applicable non-zero delta; otherwise base entries
            // with a non-zero value. Quality is kept only when there is no badge, which is always
            // the case on this path.
            IEnumerable<InventoryDetailPresentation.Entry> rows = compareOn
                ? data.Entries.Where(e => e.DeltaApplicable && e.Delta != 0)
                : data.PlainEntries.Where(e => e.Group == "base"
                    && (e.Id == "quality" ? !ShowsQualityBadge(data) : e.Value != 0));
            // Counts the cells placed; this local hides the shown field inside this method.
            int shown = 0;
            foreach (var entry in rows.Take(12))
            {
                grid.Add(CardStat(entry, compareOn));
                shown++;
            }
            grid.EnableInClassList("inv-card-grid--single", shown == 1);
            if (compareOn && shown == 0)
                grid.Add(Text("inv-effect", L("ui.inventory.no.differences", "No differences")));
            // Mods fill what the base stats left of 12: 5 base cells leave room for 7 mods.
            if (!compareOn)
            {
                var mods = data.PlainEntries.Where(e => e.Group != "base"
                    && e.Value != 0).Take(12 - shown).ToList();
                if (mods.Count > 0)
                {
                    var actives = new VisualElement { name = "Items/Card/Mods" };
                    actives.AddToClassList("inv-card-grid");
                    actives.AddToClassList("inv-card-details");
                    foreach (var entry in mods)
                        actives.Add(CardStat(entry, false));
                    body.Add(actives);
                }
            }
            AddEnchantRows(body, data);
            if (HasLevelHundredSet(data))
                body.Add(BuildLevelHundredCardBlock(data, false));
            if (data.Bound)
            {
                var bound = Text("inv-effect", L("ui.item.bound", "Bound"));
                bound.name = "Items/Card/Bound";
                body.Add(bound);
            }
            return;
        }

        if (!string.IsNullOrEmpty(data.EffectLine))
            body.Add(Text("inv-effect", data.EffectLine));

        // What potions, food and books actually do once used, shown before the trade facts that follow.
        var modifiers = data.PlainEntries.Where(e => e.Group == "mod").Take(12).ToList();
        // Modifier entries, up to 12, come before the trade facts.
        if (modifiers.Count > 0)
        {
            var modsBlock = new VisualElement { name = "Items/Card/Mods" };
            modsBlock.AddToClassList("inv-card-grid");
            modsBlock.AddToClassList("inv-card-details");
            foreach (var entry in modifiers)
                modsBlock.Add(CardStat(entry, false));
            body.Add(modsBlock);
        }

        if (!string.IsNullOrEmpty(data.PotionQualityText))
        {
            var row = InfoRow("ui.item.quality", "Quality", data.PotionQualityText);
            row.name = "Items/Card/Quality";
            body.Add(row);
        }
        if (!ShowsQualityPotionEnchant(data))
            AddEnchantRows(body, data);
        else
        {
            body.Add(Text("inv-upper-stat-tab", L("ui.autogen.effects", "Effects")));
            var block = new VisualElement { name = "Items/Card/Effects" };
            block.AddToClassList("inv-upper-effects");
            AddQualityEnchant(block, data);
            body.Add(block);
        }
        if (!data.Preview && !data.BundleMaterial.HasValue)
            body.Add(InfoRow("ui.item.quantity", "Quantity", data.QuantityText ?? data.Quantity.ToString("N0")));
        // Unlike the side window, the value line shows for materials too; a positive
        // RemoteSalePercent switches to the remote-sale wording.
        if (!string.IsNullOrEmpty(data.SellValue))
            body.Add(data.RemoteSalePercent > 0
                ? InfoRow("ui.vendor.sale.remote_half", "Remote sale: half price",
                    data.SellValue)
                : InfoRow("ui.item.sell.value", "Value", data.SellValue));
    }

    /// <summary>
    /// Layout for quality-badge gear: an optional versus line, then captioned grids for base, mod
    /// and element entries, then an Effects section. Quality is left out because the head badge
    /// shows it. In compare mode, entries with a previous value stay even at value 0, so a stat the
    /// worn item had and this one lacks still shows.
    /// </summary>
    void FillQualityCard(VisualElement body, ItemQuickData data)
    {
        if (compareOn && !string.IsNullOrEmpty(data.ComparedWith))
            body.Add(Text("inv-upper-versus",
                string.Format(
                    L("ui.items.readable.versus", "Compared with {0}"),
                    data.ComparedWith)));

        // Quality moves to the header badge.
        var stats = (compareOn ? data.Entries : data.PlainEntries)
            .Where(e => e.Id != "quality"
                && (e.Value != 0 || (compareOn && e.Previous != 0)))
            .ToList();
        AddQualityStats(body, stats, "base", L("ui.inspection.stats", "Stats"), "Grid");
        AddQualityStats(body, stats, "mod", L("ui.skills.modifiers", "Modifiers"), "Mods");
        AddQualityStats(body, stats, "element",
            L("ui.playerstats.tab.elements", "Elements"), "Elements");

        // The Effects section appears only when there is a set, a family bonus, an enchant or a
        // bound state to show; a level-hundred set takes the place of the family bonus.
        if (!HasLevelHundredSet(data) && string.IsNullOrEmpty(data.FamilyBonus)
            && string.IsNullOrEmpty(data.EnchantText) && !data.Bound)
            return;
        body.Add(Text("inv-upper-stat-tab", L("ui.autogen.effects", "Effects")));
        var block = new VisualElement { name = "Items/Card/Effects" };
        block.AddToClassList("inv-upper-effects");
        if (HasLevelHundredSet(data))
            block.Add(BuildLevelHundredCardBlock(data, true));
        else if (!string.IsNullOrEmpty(data.FamilyBonus))
            block.Add(Text("inv-upper-effect", data.FamilyBonus));
        AddQualityEnchant(block, data);
        if (data.Bound)
            block.Add(Text("inv-upper-effect", L("ui.item.bound", "Bound")));
        body.Add(block);
    }

    /// <summary>
    /// Adds the enchant row with its icon and, only when there is enchant text, the set lines; the
    /// penalty line is checked either way.
    /// </summary>
    static void AddQualityEnchant(VisualElement effects, ItemQuickData data)
    {
        if (!string.IsNullOrEmpty(data.EnchantText))
        {
            var row = new VisualElement { name = "Items/Card/Enchant" };
            row.AddToClassList("inv-upper-enchant");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("inv-stat-icon");
            StatIconCatalog.ApplyEnchant(icon, data.Instance.enchants);
            row.Add(icon);
            row.Add(Text("inv-upper-effect", data.EnchantDisplayText));
            effects.Add(row);
            if (data.SetTiers.Count > 0)
                effects.Add(BuildSetCardBlock(CardEnchantSetName, null,
                    data.EnchantSetLines, true));
        }
        AddEnchantPenalty(effects, data, "inv-upper-effect");
    }

    /// <summary>
    /// Plain card enchant rows: here the set block does not depend on the enchant text, and the
    /// penalty uses the info value style.
    /// </summary>
    void AddEnchantRows(VisualElement body, ItemQuickData data)
    {
        if (!string.IsNullOrEmpty(data.EnchantText))
        {
            var row = InfoRow("ui.item.enchant", "Enchant", data.EnchantDisplayText);
            row.name = "Items/Card/Enchant";
            body.Add(row);
        }
        if (data.SetTiers.Count > 0)
            body.Add(BuildSetCardBlock(CardEnchantSetName, null,
                data.EnchantSetLines, false));
        AddEnchantPenalty(body, data, "inv-info-value");
    }

    /// <summary>
    /// Adds nothing when there is no penalty; otherwise one line in the given style, coloured as a
    /// loss.
    /// </summary>
    static void AddEnchantPenalty(VisualElement body, ItemQuickData data, string textClass)
    {
        if (string.IsNullOrEmpty(data.EnchantPenalty))
            return;
        var penalty = Text(textClass, data.EnchantPenalty);
        penalty.AddToClassList("inv-loss");
        body.Add(penalty);
    }

    /// <summary>
    /// The caption is added only when the group produced at least one cell, so empty groups leave
    /// no heading.
    /// </summary>
    void AddQualityStats(VisualElement body, List<InventoryDetailPresentation.Entry> entries,
        string group, string caption, string name)
    {
        var grid = new VisualElement { name = "Items/Card/" + name };
        grid.AddToClassList("inv-card-grid");
        foreach (var entry in entries.Where(e => e.Group == group))
            grid.Add(CardStat(entry, compareOn && entry.DeltaApplicable, true));
        if (grid.childCount == 0)
            return;
        body.Add(Text("inv-upper-stat-tab", caption));
        body.Add(grid);
    }

    /// <summary>
    /// One grid cell: icon, abbreviation and value. Known abbreviations map to a colour kind, which
    /// is dropped for delta-only cells. When comparing without showValue, the value slot shows the
    /// delta; with showValue, a separate change label follows the value. The delta's sign picks the
    /// gain or loss colour.
    /// </summary>
    static VisualElement CardStat(InventoryDetailPresentation.Entry entry, bool compare,
        bool showValue = false)
    {
        var stat = new VisualElement { name = "Items/Card/Stat/" + entry.Id,
            tooltip = entry.Label, userData = entry };
        stat.AddToClassList("inv-card-cell");
        string kind = entry.Abbreviation switch
        {
            "PDM" or "MDM" => "attack",
            "HPT" => "health",
            "PDF" or "MDF" => "defence",
            "MSP" or "ASP" => "speed",
            _ => null,
        };
        if (kind != null && (!compare || showValue))
            stat.AddToClassList("inv-stat-" + kind);
        var inner = new VisualElement();
        inner.AddToClassList("inv-card-cell-inner");
        stat.Add(inner);
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("inv-stat-icon");
        if (!string.IsNullOrEmpty(entry.Sprite))
            AtlasIcon.SetUi2(icon, entry.Sprite);
        inner.Add(icon);
        inner.Add(Text("inv-card-acr", entry.Abbreviation));
        var value = Text("inv-card-value", compare && !showValue
            ? entry.DeltaText : entry.ValueText);
        inner.Add(value);
        if (compare)
        {
            var label = value;
            if (showValue)
            {
                label = Text("inv-upper-change", entry.DeltaText);
                inner.Add(label);
            }
            label.EnableInClassList("inv-gain", entry.Delta > 0);
            label.EnableInClassList("inv-loss", entry.Delta < 0);
        }
        return stat;
    }

    /// Page breaks are legal only between cells, level-account lines, or set lines.
    void AddPagedCardBody(VisualElement body, VisualElement header)
    {
        // Replaces scrolling with pages: the body sits in a clipping element inside a viewport,
        // and arrows in the head step through page starts computed from layout.
        var viewport = new VisualElement { name = "Items/Card/PageViewport" };
        viewport.AddToClassList("inv-card-body");
        viewport.AddToClassList("inv-card-body--paged");
        var clip = new VisualElement { name = "Items/Card/Page" };
        clip.AddToClassList("inv-card-page");
        clip.Add(body);
        viewport.Add(clip);
        card.Add(viewport);

        int page = 0;
        var previous = ActionButton("Items/Card/PreviousPage", "‹", null, null);
        var next = ActionButton("Items/Card/NextPage", "›", null, null);
        previous.clicked += () => { page--; Layout(); };
        next.clicked += () => { page++; Layout(); };
        previous.tooltip = L("ui.previous", "Previous");
        next.tooltip = L("ui.next", "Next");
        previous.style.display = next.style.display = DisplayStyle.None;
        header.Add(previous);
        header.Add(next);

        bool queued = false;
        // Coalesces several geometry events into one Layout on the next scheduler tick.
        void Queue()
        {
            if (queued)
                return;
            queued = true;
            viewport.schedule.Execute(() =>
            {
                queued = false;
                Layout();
            });
        }
        // A size change of either the viewport or the body needs a new layout; position-only
        // changes do not.
        viewport.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (evt.oldRect.size != evt.newRect.size)
                Queue();
        });
        body.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (evt.oldRect.size != evt.newRect.size)
                Queue();
        });
        // Lets CardCompare return to page 0 after refilling the body.
        resetCardPages = () => { page = 0; Queue(); };

        // Does nothing until both heights are known. Without overflow (0.5 tolerance) it returns
        // to plain flow with the arrows hidden; with overflow it computes page starts and shows
        // the current page by moving the body up.
        void Layout()
        {
            float full = body.layout.height;
            float height = viewport.layout.height;
            if (full <= 0f || height < 1f)
                return;
            bool overflow = full > height + .5f;
            previous.style.display = next.style.display =
                overflow ? DisplayStyle.Flex : DisplayStyle.None;
            if (!overflow)
            {
                page = 0;
                viewport.style.flexBasis = StyleKeyword.Auto;
                clip.style.height = StyleKeyword.Auto;
                body.style.position = Position.Relative;
                body.style.top = 0f;
                return;
            }
            InventoryPresentation.SizeTouchButtons(header);
            // Legal break offsets in body coordinates, from 0 up to the full height.
            var breaks = new List<float> { 0f };
            AddCardPageBreaks(body, body, breaks, height);
            breaks.Add(full);
            var starts = new List<float> { 0f };
            // Greedy paging: a new start goes at the last legal break that still fitted, and any
            // stretch longer than a page is cut at page-height steps. Height 100 with breaks 0,
            // 40, 90, 150 and full 300 gives starts 0, 90, 150 and 250, so four pages.
            for (int index = 1; index < breaks.Count; index++)
            {
                if (breaks[index] - starts[starts.Count - 1] <= height + .5f)
                    continue;
                float emit = breaks[index - 1];
                if (emit > starts[starts.Count - 1])
                    starts.Add(emit);
                while (breaks[index] - starts[starts.Count - 1] > height + .5f)
                    starts.Add(starts[starts.Count - 1] + height);
            }
            starts.Add(full);
            // Clamped so that a shorter body after a refill still lands on a real page.
            page = Mathf.Clamp(page, 0, starts.Count - 2);
            float start = starts[page];
            viewport.style.flexBasis = full;
            // The clip shows the page up to the next start, for example 60 tall for the page from
            // 90 to 150, never more than the viewport.
            clip.style.height = Mathf.Min(height, starts[page + 1] - start);
            body.style.position = Position.Absolute;
            body.style.left = body.style.right = 0f;
            body.style.top = -start;
            // Each arrow is enabled only when there is a page in its direction.
            previous.SetEnabled(page > 0);
            next.SetEnabled(page < starts.Count - 2);
        }
    }

    /// <summary>
    /// Adds to breaks the y positions, in body coordinates, where a page may start, walking the
    /// group's children and recursing into grids, Effects, the level-hundred block and enchant-set
    /// pairs. A child right after a caption tab is never a break, so captions stay with their grid.
    /// Only offsets more than 0.5 past the last break are added, so the list keeps rising.
    /// </summary>
    static void AddCardPageBreaks(VisualElement group, VisualElement body,
        List<float> breaks, float available)
    {
        bool level = group.name == CardLevelHundredSetName;
        // Inside a group, the first child is never a break, and in the level-hundred block neither
        // are the first two, so a heading keeps its first line; at the top level any child can be
        // one.
        int first = group == body ? 0 : (level ? 2 : 1);
        bool previousLabel = false;
        for (int index = 0; index < group.childCount; index++)
        {
            var child = group[index];
            float top = child.ChangeCoordinatesTo(body, Vector2.zero).y;
            float emitted = breaks[breaks.Count - 1];
            // An enchant row followed by its set block is kept together when the pair fits on one
            // page. There is no break if the pair still fits from the last break or already starts
            // there; otherwise one break goes at the enchant row. A pair taller than a page is
            // handled like other children and split inside.
            bool pair = child.name == CardEnchantSetName && index > 0
                && group[index - 1].name == "Items/Card/Enchant";
            if (pair)
            {
                float labelTop = group[index - 1]
                    .ChangeCoordinatesTo(body, Vector2.zero).y;
                float bottom = top + child.layout.height;
                if (bottom - labelTop <= available + .5f)
                {
                    if (bottom - emitted <= available + .5f || labelTop <= emitted + .5f)
                        continue;
                    breaks.Add(labelTop);
                    continue;
                }
            }
            // The level-hundred block's second child may still start a page when it would not fit
            // from the last break.
            bool orphan = level && index == 1
                && top + child.layout.height - emitted > available;
            if (((index >= first && !previousLabel) || orphan) && top > emitted + .5f)
                breaks.Add(top);
            if (pair || child.ClassListContains("inv-card-grid")
                || child.name == "Items/Card/Effects" || child.name == CardLevelHundredSetName)
                AddCardPageBreaks(child, body, breaks, available);
            previousLabel = child.ClassListContains("inv-upper-stat-tab");
        }
    }

    /// <summary>
    /// True only with a family name and at least one line.
    /// </summary>
    static bool HasLevelHundredSet(ItemQuickData data)
    {
        return data != null && !string.IsNullOrEmpty(data.LevelHundredFamily)
            && data.LevelHundredLines is {Count: > 0};
    }

    /// <summary>
    /// Heading with the equipped count when it is known, for example a family name followed by
    /// (3/8); a negative count shows the family alone.
    /// </summary>
    static string LevelHundredHeading(ItemQuickData data)
    {
        return data.LevelHundredEquipped < 0 ? data.LevelHundredFamily
            : data.LevelHundredFamily + " (" + data.LevelHundredEquipped + "/8)";
    }

    static VisualElement BuildLevelHundredCardBlock(ItemQuickData data, bool upper)
    {
        return BuildSetCardBlock(CardLevelHundredSetName,
            LevelHundredHeading(data), data.LevelHundredLines, upper);
    }

    /// <summary>
    /// Set block for the card. Plain cards start with a Set info row, empty when there is no
    /// heading; upper cards add the heading as text only when there is one. Line colours follow the
    /// same penalty-first rule as the side window.
    /// </summary>
    static VisualElement BuildSetCardBlock(string name, string heading,
        List<ItemInspectorBlocks.LevelHundredLine> lines, bool upper)
    {
        var block = new VisualElement { name = name };
        if (!upper)
            block.Add(InfoRow("ui.item.set.bonus", "Set", heading ?? string.Empty));
        else if (heading != null)
            block.Add(Text("inv-upper-effect", heading));
        string valueClass = upper ? "inv-upper-effect" : "inv-detail-fact-value";
        foreach (var line in lines)
        {
            var value = Text(valueClass, line.Text);
            if (line.Penalty)
                value.AddToClassList("inv-loss");
            else if (line.On)
                value.AddToClassList("inv-gain");
            block.Add(value);
        }
        return block;
    }

    /// <summary>
    /// Localized label and value pair in the card's info row style.
    /// </summary>
    static VisualElement InfoRow(string key, string fallback, string value)
    {
        var element = new VisualElement();
        element.AddToClassList("inv-info-row");
        element.Add(Text("inv-info-label", L(key, fallback)));
        element.Add(Text("inv-info-value", value));
        return element;
    }

    /// <summary>
    /// Every label ignores picking, so clicks fall through to the element beneath it.
    /// </summary>
    static Label Text(string className, string text)
    {
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("inv-label");
        label.AddToClassList(className);
        return label;
    }

    /// <summary>
    /// Base button used throughout: shared classes, ll-btn-main for the primary class, and, on a
    /// panel with a touch size, that size as minimum width, minimum height and height. onClick may
    /// be null when the caller attaches clicked itself.
    /// </summary>
    Button ActionButton(string name, string text, string className, Action onClick,
        bool enabled = true)
    {
        var button = new Button(onClick) { name = name, text = text };
        button.AddToClassList("inv-button");
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        if (!string.IsNullOrEmpty(className))
            button.AddToClassList(className);
        if (className == "inv-button--primary")
            button.AddToClassList("ll-btn-main");
        if (Panel && TouchUnits > 0)
            button.style.minWidth = button.style.minHeight = button.style.height = TouchUnits;
        button.SetEnabled(enabled);
        return button;
    }

    /// <summary>
    /// Primary-styled button that runs the caller's showGear action.
    /// </summary>
    Button ShowGearButton(string text, Action showGear)
    {
        return ActionButton(ShowGearName, text, "inv-button--primary", showGear);
    }

    /// <summary>
    /// Legend sample icon; pilot sprites go through InventoryPresentation.Sprite, the rest through
    /// the UI atlas.
    /// </summary>
    internal static VisualElement LegendGlyph(string sprite, bool pilot = false)
    {
        var row = new VisualElement();
        var pill = new VisualElement();
        pill.AddToClassList("inv-legend-icon");
        if (pilot)
            InventoryPresentation.Sprite(pill, sprite);
        else
            AtlasIcon.SetUi2(pill, sprite);
        row.Add(pill);
        return row;
    }

    /// <summary>
    /// Legend sample word, with an optional extra class.
    /// </summary>
    internal static VisualElement LegendWord(string text, string className = null)
    {
        var row = new VisualElement();
        var word = Text("inv-legend-word", text);
        if (className != null)
            word.AddToClassList(className);
        row.Add(word);
        return row;
    }
}
