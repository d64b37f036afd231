/*
 * Builds the trade post's item details panel and the small UI Toolkit builders that the rest of
 * the window shares. Headers, previews and the full-details button all call OpenItem. OpenItem
 * records the tab, the dialog and the anchor that opened the quick popup, so FullView and
 * RestoreItemPopup can reopen the popup in the same place later. RequestFull saves the popup's
 * action list and whether a dialog was open, then asks the model for the full view.
 * ReadPopupActions can then keep offering those actions. Text is passed as functions bound with
 * localization.Bind rather than as fixed strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The trade post window.</summary>
public sealed partial class TradePostView
{
    // ────────────────────────────────────────────────────────────────
    //  Item details.
    // ────────────────────────────────────────────────────────────────
    private VisualElement TitleBlock(InventoryItem item, Func<string> name, Func<string[]> tags, Func<string> meta = null)
    {
        Button head = new Button() { name = "tp-order-item" };
        head.RemoveFromClassList("unity-button");
        head.AddToClassList("tp-title-block");
        // The header always opens the popup with actions disallowed, unlike the full-details
        // button and preview in Details.
        head.clicked += () => OpenItem(item, head, false);
        head.Add(Tile(item, Token("--tp-detail-tile-n", 56f)));
        VisualElement text = El(head, "tp-title-text");
        text.Add(T(name, "tp-name"));
        if (tags != null)
        {
            VisualElement row = El(text, "tp-tags");
            // tags() is called again on each loop test and again inside each tag label's text
            // function.
            for (int t = 0; t < tags().Length; t++)
            {
                // The lambda needs its own copy of the index. If it captured t directly, every
                // label would read t's final value, which equals Length and is out of range.
                int index = t;
                row.Add(T(() => TradePostText.Vocabulary(tags()[index]), "tp-tag"));
            }
        }
        if (meta != null)
        {
            text.Add(T(meta, "tp-meta"));
        }
        return head;
    }
    // The selected item's details panel: header, summary, footer.
    private VisualElement Details(InventoryItem item, Func<string> title, VisualElement extra, VisualElement foot                                 , Func<string> empty = null)
    {
        VisualElement block = Aside(title);
        // With no item the panel shows only the title and a caption: the caller's empty text if
        // given, otherwise the default "Select an item." prompt.
        if (item == null)
        {
            block.Add(T(() => empty != null ? empty()
                                               : TradePostText.Get("ui.tradepost.text.select.an.item", "Select an item."), "tp-aside-empty"));
            return block;
        }
        // The popup is opened with actions allowed before RequestFull runs. RequestFull then reads
        // those actions from the live buttons.
        Button full = IconBtn("inventory_pilot_details", () => TradePostText.Get("ui.tradepost.text.full.details", "Full details"), () => { OpenItem(item, block, true); RequestFull(item); });
        full.name = "tp-full";
        full.style.minWidth = full.style.minHeight = UiScale.TouchFloor(panelScale);
        block.Q(null, "tp-aside-top").Add(full);
        Button preview = Named(Btn(() => "", () => OpenItem(item, block, true)), "tp-item-preview");
        preview.Add(Tile(item, Token("--tp-detail-tile-n", 56f)));
        preview.Add(T(() => TradePostRules.ItemName(item), "tp-title-text tp-name"));
        block.Add(preview);
        // A minion seed summary takes priority. The caged summary is computed once here only to
        // decide whether to add its label; the label then recomputes it through its own function.
        Item.MinionSeedData seed = item.ReadMinionSeed();
        if (seed != null)
            block.Add(T(() => TradePostRules.SeedSummary(seed.body, seed.red, seed.gold), "tp-muted"));
        else
        {
            string caged = MinionWindowView.CagedSummary(item);
            if (caged != null) block.Add(T(() => MinionWindowView.CagedSummary(item), "tp-muted"));
        }
        // Only on a phone with a footer does the panel scroll. There the footer's key/value rows
        // move into the scroll area and any other footer content stays pinned below.
        bool scrolling = PhoneFloor && foot != null;
        if (scrolling)
        {
            ScrollView scroll = AsideScroll(block);
            // Move the footer's key/value rows into the scrolling area.
            foreach (VisualElement strip in foot.Query(null, "tp-kv").ToList())
                scroll.Add(strip);
            if (extra != null) scroll.Add(extra);
        }
        else if (extra != null) block.Add(extra);
        if (foot != null) El(block, "tp-aside-foot").Add(foot);
        return block;
    }
    private void OpenItem(InventoryItem item, VisualElement anchor, bool allowActions = true)
    {
        // The tab and dialog are recorded on every call. The anchor name and action permission are
        // only recorded while no full view is open, so reopening from the full view keeps the
        // original values.
        popupTab = model.Tab;
        popupDialog = model.Dialog;
        if (model.Full == null)
        {
            itemAnchorName = anchor != null ? anchor.name : null;
            popupActionsAllowed = allowActions;
        }
        VisualElement bounds = anchor;
        // The popup is bounded by the nearest ancestor with the tp-dialog class, or by that
        // dialog's pick-details area if it has one. With no such ancestor it falls back to the
        // window.
        while (bounds != null && !bounds.ClassListContains("tp-dialog"))
            bounds = bounds.parent;
        VisualElement pickDetails = bounds?.Q(null, "tp-pick-details");
        if (pickDetails != null) bounds = pickDetails;
        VisualElement boundAnchor = bounds;
        // For a list row the popup is placed at the row's tile, which gets the item-quick-below
        // class. Otherwise it uses the anchor, then the window.
        VisualElement aboveTile = anchor != null && anchor.ClassListContains("tp-row")
            ? anchor.Q(null, "tp-tile") : null;
        aboveTile?.AddToClassList("item-quick-below");
        itemPopup.Show(ItemQuickData.Build(model.Def(item.itemID), item, helper.Inventory),
            aboveTile ?? anchor ?? window, boundAnchor ?? window);
    }
    private void FullView()
    {
        // When model.Full is set, OpenItem leaves the stored anchor name and action permission
        // unchanged. So the default allowActions here does not override them.
        OpenItem(model.Full, CurrentItemAnchor());
        itemPopup.OpenInfo();
    }
    private VisualElement CurrentItemAnchor()
    {
        // The dialog is found by element name here, not by class as in OpenItem. The fallbacks are
        // the stored anchor name, then the item preview, then the dialog itself.
        VisualElement dialog = Root.Q("tp-dialog") ?? window;
        VisualElement anchor = !string.IsNullOrEmpty(itemAnchorName)
            ? dialog.Q(itemAnchorName) : null;
        if (anchor == null) anchor = dialog.Q("tp-item-preview") ?? dialog;
        return anchor;
    }
    private void RestoreItemPopup()
    {
        // The shown item must be read before CloseFull, and the popup is reopened with the
        // permission recorded when it was first opened.
        InventoryItem item = itemPopup.Shown?.Instance;
        model.CloseFull();
        if (item != null) OpenItem(item, CurrentItemAnchor(), popupActionsAllowed);
    }
    private List<Button> ItemActionButtons()
    {
        // The sell picker exposes only its chosen-item button, and any other open dialog exposes
        // none. With no dialog, every footer button plus the listing submit button counts as an
        // action.
        if (model.Dialog == TradeDialog.SellPick)
        {
            Button chosen = Root.Q<Button>("tp-sell-chosen");
            return chosen != null ? new List<Button> { chosen }
                                  : new List<Button>();
        }
        if (model.Dialog != TradeDialog.None) return new List<Button>();

        // The actions are the buttons rendered in the item panel footers.
        List<Button> buttons = window.Query(null, "tp-aside-foot").ToList()
            .SelectMany(footer => footer.Query<Button>().ToList()).ToList();
        Button whisper = window.Q<Button>("tp-list-submit");
        if (whisper != null) buttons.Add(whisper);
        return buttons;
    }
    private List<ItemActionState> ReadPopupActions()
    {
        if (!popupActionsAllowed) return new List<ItemActionState>();
        // A full view opened from a dialog uses the actions saved by RequestFull. Each stays
        // enabled only if it was enabled then, the model is not busy, and the item's unique id is
        // still in the bag.
        if (model.Full != null && fullFromDialog)
            return fullActions.Select(a => new ItemActionState(a.Id,
                a.Id == "sell"
                    ? TradePostText.Get("ui.tradepost.text.sell.this.item", "Sell this item")
                    : a.Label, a.Enabled && !model.Busy &&
                    model.Account.Bag.Any(i => i.itemUniqueID == model.Full.itemUniqueID))).ToList();
        // Live buttons supply their own state. Icon-only buttons with empty text use their tooltip
        // as the label, and enabledInHierarchy also reflects disabled parents.
        return ItemActionButtons().Select(b => new ItemActionState(
            PopupActionId(b), b.name == "tp-whisper"
                ? TradePostText.Get("ui.chat.whisper", "Whisper")
                : string.IsNullOrEmpty(b.text) ? b.tooltip : b.text,
            b.enabledInHierarchy)).ToList();
    }
    private void RequestFull(InventoryItem item)
    {
        // If a full view is already open, the popup is reopened over it instead of requesting
        // another.
        if (model.Full != null) { FullView(); return; }
        // The actions and dialog flag must be captured before ShowFull, which is what
        // ReadPopupActions relies on afterwards.
        fullActions = ReadPopupActions();
        fullFromDialog = model.Dialog != TradeDialog.None;
        model.ShowFull(item);
    }
    private static string PopupActionId(Button button)
    {
        switch (button.name)
        {
            case "tp-buy":         return "buy";
            case "tp-list-submit": return "list";
            case "tp-sell-chosen":
            case "tp-sell-order":  return "sell";
            case "tp-remove-listing": return "remove";
            case "tp-goto-own":    return "select";
            case "tp-whisper":     return "whisper";
            // Unlisted buttons keep their name under a prefix; for example, a button named tp-foo
            // becomes "context/tp-foo".
            default:               return "context/" + button.name;
        }
    }
    private VisualElement SalesBlock(InventoryItem item)
    {
        VisualElement block = El(null, "tp-sales");
        block.name = "tp-sales";
        // Premium items, potions and the two listed ids use the plain heading without the upgrade
        // and quality suffix. Otherwise, for example, upgrade 3 appends " at +3, " followed by the
        // localized quality tier name.
        bool plain = TradePostRules.IsPremium(item.itemID)
            || TradePostRules.IsPotion(model.Def(item.itemID))
            || item.itemID == 29815
            || item.itemID == 29817;
        block.Add(T(() => TradePostText.Format("ui.tradepost.sales.heading",
            "Recent sales of this item{0}",
            plain ? "" : TradePostText.Format(
                "ui.tradepost.sales.variant",
                " at +{0}, {1}",
                item.itemUpgrade,
                TradePostText.Vocabulary(TradePostRules.Quality[TradePostRules.QualityTier(item.quality)]))), "tp-sales-head"));
        int[] samples = model.SalesOf(item);
        VisualElement chart = El(block, "tp-guide");
        // Fewer than five samples shows only a count. For example, three sales gives "Not enough
        // sales yet (3 of 5)."
        if (samples.Length < 5)
        {
            chart.Add(T(
                () => TradePostText.Format("ui.tradepost.sales.few", "Not enough sales yet ({0} of {1}).", samples.Length,
                                            5), "tp-muted"));
            return block;
        }
        VisualElement bars = El(chart, "tp-bars");
        int peak = samples.Max();
        float barsWidth = Token("--tp-bars-w", 127f);
        float maxHeight = Token("--tp-bars-h", 28f);
        // Ten samples give bars 127/10 − 2 = 10.7 wide. A sample of 50 against a peak of 200 is 28
        // × 50 / 200 = 7 high, and no bar is shorter than the 3 minimum. The last bar gets its own
        // class.
        for (int i = 0; i < samples.Length; i++)
        {
            VisualElement bar = El(bars, i == samples.Length - 1 ? "tp-bar-last"
                                                                  : "tp-bar");
            bar.style.width = barsWidth / samples.Length - Token("--tp-bar-gap-n", 2f);
            bar.style.height = Mathf.Max(Token("--tp-bar-min-n", 3f), maxHeight * samples[i] / peak);
        }
        VisualElement caption = El(chart, "tp-guide-text");
        caption.Add(T(() => TradePostText.Format("ui.tradepost.sales.last", "Last {0} · median", samples.Length), "tp-muted"));
        caption.Add(Money(TradePostRules.Median(samples), "tp-small"));
        // The range is printed as the lowest and highest sample, separated by an en dash.
        caption.Add(T(() => "· " + TradePostRules.N(samples.Min()) + "–" + TradePostRules.N(samples.Max()), "tp-muted"));
        return block;
    }
    // ────────────────────────────────────────────────────────────────
    //  Small builders.
    // ────────────────────────────────────────────────────────────────
    private static VisualElement El(VisualElement parent, string cls)
    {
        VisualElement e = new VisualElement();
        // A space-separated class string adds each class. A null parent leaves the element
        // unattached.
        if (cls != null) foreach (string c in cls.Split(' ')) e.AddToClassList(c);
        parent?.Add(e);
        return e;
    }
    private Label T(Func<string> text, string cls)
    {
        // Caption labels ignore pointer picking. Each time the bound text is evaluated, a refit is
        // scheduled, and rich text is turned on only when the value contains a color tag.
        Label label = new Label() { pickingMode = PickingMode.Ignore };
        localization.Bind(label, () => {
            string value = text();
            label.schedule.Execute(() => FitWrappedCaption(label));
            label.enableRichText = value != null && value.Contains("<color");
            return value;
        });
        if (cls != null) foreach (string c in cls.Split(' ')) label.AddToClassList(c);
        label.RegisterCallback<GeometryChangedEvent>(_ => FitWrappedCaption(label));
        return label;
    }
    private static void FitWrappedCaption(TextElement caption)
    {
        // Nothing is measured until the caption is in a panel, has a positive width and wraps
        // normally.
        if (caption.panel == null || caption.contentRect.width <= 0f ||
            caption.resolvedStyle.whiteSpace != WhiteSpace.Normal)
        {
            return;
        }
        // Only menu option buttons grow with their wrapped text.
        if (caption is Button && !caption.ClassListContains("tp-menu-opt")) return;
        IResolvedStyle s = caption.resolvedStyle;
        // The needed height is the text height at the current width, plus vertical padding,
        // borders and 2 extra units.
        float measured = caption.MeasureTextSize(caption.text,
            caption.contentRect.width, VisualElement.MeasureMode.AtMost,
            0, VisualElement.MeasureMode.Undefined).y + s.paddingTop
            + s.paddingBottom + s.borderTopWidth + s.borderBottomWidth + 2f;
        if (caption is Button)
        // A button keeps at least the touch floor or the button height.
            measured = Mathf.Max(measured, MenuTextStyles.PhoneFloorOn(caption) ?
                UiScale.TouchFloor(caption.panel.scaledPixelsPerPoint) : 48f);
        // Setting minHeight causes another geometry change, which calls this method again.
        // Stopping when the value already matches ends that cycle.
        if (Mathf.Approximately(caption.style.minHeight.value.value, measured)) return;
        caption.style.minHeight = measured;
    }
    private static void Show(VisualElement e, bool on)
    {
        e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }
    private static T Named<T>(T e, string name) where T : VisualElement
    {
        e.name = name;
        return e;
    }
    // Makes a filter chip fill its row.
    private static Button Grow(Button b)
    {
        b.AddToClassList("tp-grow");
        return b;
    }
    // A locked row stays readable at reduced strength and ignores clicks.
    private static void Lock(VisualElement row, bool locked)
    {
        // Passing false leaves the row as it is; this method does not undo an earlier lock.
        if (!locked) return;
        row.SetEnabled(false);
        row.AddToClassList("tp-row-locked");
    }
    // A pager arrow with no page beyond it takes the shared locked look.
    private static void CloseEdge(Button button, bool closed) => button.EnableInClassList("ll-btn-locked", closed);
    // ────────────────────────────────────────────────────────────────
    //  Widgets.
    // ────────────────────────────────────────────────────────────────
    // Guest accounts cannot trade. A locked button stays enabled and
    // shows the lock glyph, sized so the glyph fits beside its label.
    private Button GuestLock(Button button)
    {
        // For sessions that are not guest-locked, the button is returned unchanged.
        if (!GuestAccount.IsSessionLocked(helper)) return button;
        button.SetEnabled(true);
        button.EnableInClassList("ll-btn-locked", true);
        PanelWindowSizing.CraftLock(button, true, false);
        float floor = UiScale.TouchFloor(panelScale);
        if (button.ClassListContains("tp-row-action"))
        {
            // A row action wraps its label and pads past the lock glyph.
            button.style.alignSelf = Align.Stretch;
            button.style.whiteSpace = WhiteSpace.Normal;
            button.style.paddingRight = 32f;
            // A row action is at least 64 high, or the touch floor if that is larger.
            button.style.minHeight = Mathf.Max(64f, floor);
        }
        else
        {
            // Only an unset or sub-floor minimum height is raised.
            if (button.style.minHeight.keyword == StyleKeyword.Null ||
                button.style.minHeight.value.value < floor)
                button.style.minHeight = floor;
            if (!button.ClassListContains("tp-grow"))
            {
                // Room for the lock glyph.
                button.style.paddingRight = 36f;
                button.style.paddingLeft = 14f;
                // This variable is captured by the geometry callback and passed by reference, so
                // its value persists across every geometry change of the button.
                GeometryChangedEvent first = null;
                // The probe class is added when the button attaches and removed on the next
                // scheduled tick, followed by a window repaint.
                button.RegisterCallback<AttachToPanelEvent>(_ => button.AddToClassList("ll-fit-probe"));
                button.RegisterCallback<GeometryChangedEvent>(rg =>
                    PanelWindowSizing.RescueClippedLockedContent(button, ref first, rg));
                button.schedule.Execute(() => { button.RemoveFromClassList("ll-fit-probe"); window.MarkDirtyRepaint(); });
            }
        }
        return button;
    }
    private Sprite GoldIcon()
    {
        // Returns null when the resource database is unavailable; ItemIcon also needs the item
        // database.
        return helper?.list_of_resourcesDB != null
            ? helper.list_of_resourcesDB.getSpriteFromAllAtlas("quest_gold_reward_icon")
            : null;
    }
    // Inventory item artwork by item id.
    private Sprite ItemIcon(int id)
    {
        return helper?.list_of_resourcesDB != null && helper.ItemDatabase != null
            ? helper.list_of_resourcesDB.getItemIcon(helper.ItemDatabase.FetchItemByID(id))
            : null;
    }
    private Sprite Ui2(string name)
    {
        return helper?.list_of_resourcesDB != null
            ? helper.list_of_resourcesDB.getCachedSpriteFromUi2Atlas(name)
            : null;
    }
    private static VisualElement Icon(Sprite sprite, string cls)
    {
        VisualElement element = El(null, cls);
        // Icons ignore picking so clicks reach the button or row beneath them.
        element.pickingMode = PickingMode.Ignore;
        AtlasIcon.Set(element, sprite, true);
        return element;
    }
    private Button Btn(Func<string> text, Action action, string cls = null)
    {
        Button b = new Button(action);
        // Each text evaluation schedules a caption refit, as T does for labels.
        localization.Bind(b, () => {
            b.schedule.Execute(() => FitWrappedCaption(b));
            return text();
        });
        b.RegisterCallback<GeometryChangedEvent>(_ => FitWrappedCaption(b));
        b.AddToClassList("tp-btn");
        if (PhoneFloor) b.style.minWidth = b.style.minHeight = UiScale.TouchFloor(panelScale);
        if (cls != null) foreach (string c in cls.Split(' ')) b.AddToClassList(c);
        UseFlatButton(b);
        // The primary and selected classes map onto the shared button roles.
        b.EnableInClassList("ll-btn-main", b.ClassListContains("tp-primary"));
        b.EnableInClassList("ll-tab-selected", b.ClassListContains("tp-selected"));
        return b;
    }
    private static void UseFlatButton(Button button)
    {
        // The shared flat button surface.
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
    }
    private static void Select(Button button, bool on)
    {
        // Selected and quiet are always set opposite to each other, and the main role is
        // re-derived from tp-primary.
        button.EnableInClassList("tp-selected", on);
        button.EnableInClassList("tp-quiet", !on);
        button.EnableInClassList("ll-tab-selected", on);
        button.EnableInClassList("ll-btn-main",
            button.ClassListContains("tp-primary"));
    }
    // A fullscreen overlay takes the guide panel colour.
    private static void PaintFull(VisualElement full)
    {
        // The background is only set when the guide panel colour resolves from the element's
        // custom style.
        if (full.customStyle.TryGetValue(
                new CustomStyleProperty<Color>("--guide-panel"), out Color c))
            full.style.backgroundColor = c;
    }
    private void BindTip(VisualElement element, Func<string> text)
    {
        // The hidden label only carries the binding. Its function sets the element's tooltip as a
        // side effect and returns empty text.
        Label label = new Label() { pickingMode = PickingMode.Ignore };
        label.style.display = DisplayStyle.None;
        element.Add(label);
        localization.Bind(label, () => {
            element.tooltip = text();
            return "";
        });
    }
    private Button IconBtn(string sprite, Func<string> tip, Action action)
    {
        Button button = action != null ? new Button(action) : new Button();
        // The bound function leaves the button text empty and only updates the tooltip; the
        // visible content is the glyph child.
        localization.Bind(button, () => {
            button.tooltip = tip();
            return "";
        });
        button.AddToClassList("tp-icon-btn");
        MenuTooltipHost.Ask(button, true);
        button.Add(Icon(Ui2(sprite), "tp-icon-glyph"));
        return button;
    }
    private Button Switch(Func<string> text, bool on, Action toggle)
    {
        Func<string> label = () => "";
        // The button's own text stays empty, and the visible wording is a child label. An on
        // switch gets tp-selected, which Btn maps to the selected tab role.
        Button b = Btn(label, toggle,
            on ? "tp-switch tp-selected" : "tp-switch");
        b.Add(El(null, on ? "tp-track tp-track-on" : "tp-track"));
        b.Add(T(text, "tp-switch-text"));
        // The thumb goes inside the track so styles can move it with the tp-track-on state.
        b.Q(null, "tp-track").Add(El(null, "tp-thumb"));
        return b;
    }
    private VisualElement Money(long n, string cls = null)
    {
        VisualElement row = El(null, "tp-money");
        if (cls != null) row.AddToClassList(cls);
        row.Add(Icon(GoldIcon(), "tp-money-icon"));
        // A negative amount shows a minus sign before the formatted absolute value; for example,
        // −1500 prints the sign followed by N(1500). The amount is fixed when the row is built.
        row.Add(T(() => n < 0 ? "−" + TradePostRules.N(-n) : TradePostRules.N(n),
            "tp-money-text"));
        return row;
    }
    private VisualElement Kv(Func<string> key, VisualElement value)
    {
        VisualElement row = El(null, "tp-kv");
        row.Add(T(key, "tp-kv-key"));
        value.AddToClassList("tp-kv-value");
        row.Add(value);
        return row;
    }
    private bool Blocked(string name)
    {
        // Returns false when the helper or chat UI is unavailable, so the name is shown as given.
        return helper != null && helper.IRC_UI != null &&
               helper.IRC_UI.HidesBlocked(name);
    }
    private string Shown(string name)
    {
        return Blocked(name)
            ? TradePostText.Get("ui.tradepost.text.blocked.player", "Blocked player")
            : name;
    }
    // A player name in ordinary text; the shown name is also its tooltip.
    private Label PlayerName(Func<string> text)
    {
        // Unlike caption labels, this label takes pointer picking so it can show its tooltip.
        Label label = new Label() { pickingMode = PickingMode.Position };
        label.AddToClassList("tp-value");
        label.AddToClassList("tp-player-name");
        localization.Bind(label, () => {
            string displayed = Shown(text());
            label.tooltip = displayed;
            return displayed;
        });
        return label;
    }
    // Name, online dot and time left. A blocked name shows as blocked.
    private VisualElement Who(string name, bool online, float hours, string cls
                                , bool inline = false)
    {
        VisualElement row = El(null, inline ? "tp-who-inline" : "tp-who");
        if (cls != null) row.AddToClassList(cls);
        VisualElement first = El(row, "tp-who-top");
        first.Add(El(null, online ? "tp-dot tp-dot-on" : "tp-dot"));
        // The name is passed through Shown on each evaluation, so a player blocked later displays
        // as blocked.
        first.Add(T(() => Shown(name), "tp-who-name"));
        row.Add(TimeLabel(hours));
        return row;
    }
    private Label TimeLabel(float hours)
    {
        // The time label's class depends on the hours left. Zero or less is muted, under one hour
        // is marked bad (0.5 gives tp-bad), and anything longer uses the normal time style.
        return T(() => TradePostRules.TimeLeft(hours),
            hours <= 0f ? "tp-muted" : hours < 1f ? "tp-bad" : "tp-who-time");
    }
}
