/*
 * Builds the shared pieces of the trading post tables: list headers, scrolling row lists,
 * clickable rows, name cells with a metadata line, item tiles, empty states, footers and pagers,
 * plus keyed text fields for search and filters and a drawn envelope icon. A row finds its item
 * through the tile slot's userData, so one click both selects the row and, if the press began on
 * the icon, opens the item. Text fields are cached by key in `fields` and reused across rebuilds.
 * Each Field call swaps in the new change handler through userData and resets the key's submit
 * action to null, so any submit action must be set after Field returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Trading Post presentation.
/// </summary>
public sealed partial class TradePostView
{
    /// <summary>
    /// Maps lowercase status keys to English labels; reading a key that is not listed through the
    /// indexer throws KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<string, string> Status = new Dictionary<string,string>
    {
        ["open"] = "Open",
        ["filled"] = "Filled",
        ["cancelled"] = "Cancelled",
        ["expired"] = "Expired",
    };
    /// <summary>
    /// Hint sentences keyed by filter tab name.
    /// </summary>
    static readonly Dictionary<string, string> Hints = new Dictionary<string,string>
    {
        ["Item"] = "Filters and sort apply to every page. Class needs a gear part.",
        ["Augments"] = "Specific augment needs an augment amount. Values count at least the number you type.",
        ["Stats"] = "Each minimum value needs its stat or element first.",
        ["Market"] = "Price and seller filters also apply to premium items.",
    };

    /// <summary>
    /// Seed data wins first, then kit text; only other items get the rarity, part, level and class
    /// line. Part, class and rarity index the rule arrays directly, so they must be in range, and
    /// cls 0 leaves the class out. Potions add charges: durability 3 of 5 appends " · charges 3 /
    /// 5".
    /// </summary>
    string Meta(InventoryItem i, int part, int level, int cls)
    {
        Item.MinionSeedData seedData = i.ReadMinionSeed();
        if (seedData != null)
            return TradePostRules.SeedSummary(seedData.body, seedData.red, seedData.gold);
        string kit = PlayerInventory.KitWorksOn(i);
        if (kit != null)
            return kit;
        int r = TradePostRules.RarityOf(i);
        string ink = ColorUtility.ToHtmlStringRGB(TradePostRules.RarityInk[r]);
        Item def = model.Def(i.itemID);
        string meta = $"<color=#{ink}>{TradePostText.Vocabulary(TradePostRules.Rarity[r])}</color> · {TradePostText.Vocabulary(TradePostRules.Parts[part])} · {TradePostText.Format("ui.tradepost.level", "Lv. {0}", level)}{(cls > 0 ? " · " + TradePostText.Vocabulary(TradePostRules.Classes[cls]) : "")}";
        if (TradePostRules.IsPotion(def))
            meta += TradePostText.Format("ui.tradepost.charges", " · charges {0} / {1}", i.itemDurability, def.ConsumibleCharges);
        return meta;
    }

    VisualElement NameCell(Func<string> name, Func<string> meta, bool premium = false)
    {
        // For premium rows the meta holds rich-text markup, so rich text is enabled and the label
        // is bound to localization and bound again each time its custom styles resolve.
        VisualElement cell = El(null, "tp-col-name");
        cell.Add(T(name, "tp-name"));
        Label detail = T(meta, "tp-meta");
        cell.Add(detail);
        if (premium)
        {
            detail.enableRichText = true;
            localization.Bind(detail, () => meta());
            detail.RegisterCallback<CustomStyleResolvedEvent>(ev => localization.Rebind(detail), TrickleDown.NoTrickleDown);
        }
        return cell;
    }

    VisualElement Tile(InventoryItem i, float size)
    {
        // The static season is set from the local player, or 0 when none is found, before the tile
        // is built.
        InventoryGridView.Season = ArmoryIconHelper.FindLocalPlayer(helper)?.seasonalCurrentSeason ?? 0;
        VisualElement slot = El(null, "tp-tile");
        // Row's click handler reads the item back from here.
        slot.userData = i;
        slot.style.width = slot.style.height = size;
        // Picking is ignored on the slot, the tile and every descendant so presses reach the
        // enclosing row button and not the tile's own button.
        slot.pickingMode = PickingMode.Ignore;
        Button tile = InventoryGridView.BuildTile(i, "tp-item-" + i.itemUniqueID, id => model.Def(id));
        tile.AddToClassList("items-bag-tile");
        tile.style.width = tile.style.minWidth = tile.style.maxWidth = size;
        InventoryTilePresentation.ApplyFlow(tile, true, false);
        tile.pickingMode = PickingMode.Ignore;
        tile.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
        slot.Add(tile);
        return slot;
    }

    VisualElement Head(VisualElement list, string cols, params Func<string>[] cells)
    {
        VisualElement head = El(list, "tp-list-head " + cols);
        // An empty tile column keeps header cells aligned with the row tiles.
        El(head, "tp-col-tile");
        // Any unrecognised cols value gets the four history columns. cells must not outnumber the
        // chosen class list (3, 4, 5 or 4 entries), or the loop indexes past its end.
        string[] klass = cols == "tp-cols-buy" ? new[]{"tp-col-name", "tp-col-who", "tp-col-price"} : cols == "tp-cols-own" ? new[]{"tp-col-name", "tp-col-time", "tp-col-price", "tp-col-act"} : cols == "tp-cols-order" ? new[]{"tp-col-name", "tp-col-buyer", "tp-col-wanted", "tp-col-price", "tp-col-order-act"} : new[]{"tp-col-name", "tp-col-bought", "tp-col-status", "tp-col-price"};
        for (int c = 0; c < cells.Length; c++)
            El(head, klass[c]).Add(T(cells[c], "tp-head-text"));
        return head;
    }

    ScrollView Rows(VisualElement list)
    {
        ScrollView rows = new ScrollView(ScrollViewMode.Vertical) { name = "tp-rows" };
        rows.AddToClassList("tp-scroll");
        rows.AddToClassList("tp-rows");
        list.Add(rows);
        return rows;
    }

    Button Row(ScrollView rows, string name, Action select, bool selected, string cls = null)
    {
        Button row = new Button { name = name };
        // clicked carries no position, so the press position is caught in the trickle-down phase
        // before the button handles the event.
        Vector2 down = default;
        row.RegisterCallback<PointerDownEvent>(e => down = e.position, TrickleDown.TrickleDown);
        row.clicked += () =>
        {
            VisualElement slot = row.Q(null, "tp-tile");
            InventoryItem tapped = slot?.userData as InventoryItem;
            // A row without a tile passes Rect.zero, which RowIconTapped always rejects.
            bool iconTapped = RowIconTapped(slot != null ? slot.worldBound : Rect.zero, down);
            // select runs before the item opens. The anchor is then looked up by the row's name
            // from Root, falling back to window.
            select();
            if (tapped != null && iconTapped)
                OpenItem(tapped, Root.Q(name) ?? window, true);
        };
        row.AddToClassList("tp-row");
        row.EnableInClassList("tp-row-sel", selected);
        if (cls != null)
            row.AddToClassList(cls);
        rows.Add(row);
        return row;
    }

    /// <summary>
    /// The width check stops a zero-sized rect from counting as a hit.
    /// </summary>
    public static bool RowIconTapped(Rect icon, Vector2 tap) => icon.width > 0 && icon.Contains(tap);

    /// <summary>
    /// Layout is not known when rows are built, so scrolling waits for geometry changes. The
    /// handler stays registered until the selected row is attached and has height, then removes
    /// itself and scrolls once. Without a selected row nothing is registered.
    /// </summary>
    static void ScrollToSelected(ScrollView rows)
    {
        VisualElement sel = rows.Q(null, "tp-row-sel");
        if (sel == null) return;
        EventCallback<GeometryChangedEvent> once = null;
        once = _ =>
        {
            if (sel.panel == null || sel.layout.height <= 0) return;
            rows.contentContainer.UnregisterCallback(once);
            rows.ScrollTo(sel);
        };
        rows.contentContainer.RegisterCallback(once);
    }

    VisualElement Empty(VisualElement parent, Func<string> title, Func<string> text,
        Func<string> action, Action act)
    {
        VisualElement box = El(parent, "tp-empty");
        box.name = "tp-empty";
        box.Add(T(title, "tp-empty-title"));
        box.Add(T(text, "tp-muted tp-wrap"));
        if (action != null)
            box.Add(Named(Btn(action, act), "tp-empty-action"));
        return box;
    }

    void Foot(VisualElement list, Func<string> left, Func<string> right = null)
    {
        // Footers exist only when pc is set.
        if (!pc) return;
        VisualElement foot = El(list, "tp-foot");
        foot.Add(T(left, "tp-muted"));
        if (right != null) foot.Add(T(right, "tp-muted"));
    }

    /// <summary>
    /// Back is enabled only when page &gt; 1 and forward only when page &lt; pages; on page 1 of 1
    /// both are disabled.
    /// </summary>
    VisualElement Pager(int page, int pages, Action prev, Action next, string prefix)
    {
        VisualElement bar = El(null, "tp-pager");
        Button back = Named(Btn(() => "‹", prev, "tp-square"), prefix + "-prev");
        back.SetEnabled(page > 1);
        bar.Add(back);
        bar.Add(T(() => TradePostText.Format("ui.tradepost.page", "Page {0} / {1}", page, pages), "tp-page-text"));
        Button forward = Named(Btn(() => "›", next, "tp-square"), prefix + "-next");
        forward.SetEnabled(page < pages);
        bar.Add(forward);
        return bar;
    }

    // ----- Search and filter fields -----
    static string AsciiDigits(string s) => new string((s ?? "").Where(c => c >= '0' && c <= '9').ToArray());

    /// <summary>
    /// Keeps ASCII digits, parses at most the first ten as a long and clamps the result to
    /// int.MaxValue, so "9999999999" gives 2147483647, "12a345678901" gives 1234567890 and empty
    /// input gives 0.
    /// </summary>
    static int Digits(string s)
    {
        string digits = AsciiDigits(s);
        return digits.Length == 0 ? 0 : (int)Math.Min(int.MaxValue, long.Parse(digits.Substring(0, Math.Min(digits.Length, 10))));
    }

    TextField Field(string key, string value, int max, Action<string> changed, Func<string> placeholder,
        bool digits = false)
    {
        // Each key builds its field, wrapper and placeholder once; later calls only refresh the
        // handler, value and binding.
        if (!fields.TryGetValue(key, out TextField f))
        {
            f = new TextField { name = "tp-field-" + key, maxLength = max, pickingMode = PickingMode.Position };
            f.AddToClassList("tp-input");
            if (digits)
                f.keyboardType = TouchScreenKeyboardType.NumberPad;
            VisualElement wrap = El(null, "tp-input-wrap");
            wrap.Add(f);
            Label placer = T(placeholder, "tp-placeholder");
            placer.name = "tp-placeholder";
            wrap.Add(placer);
            f.RegisterValueChangedCallback(e =>
            {
                // Digit fields drop other characters and write the cleaned text back without
                // raising another change event.
                string clean = digits ? AsciiDigits(e.newValue) : e.newValue;
                if (clean != e.newValue) f.SetValueWithoutNotify(clean);
                keyed = f;
                // On phones the caret is moved to the end of the cleaned text.
                if (UiScale.Phone)
                    Caret(f, clean.Length, clean.Length);
                Show(wrap.Q("tp-placeholder"), clean.Length == 0);
                ((Action<string>)f.userData)?.Invoke(clean);
            });
            f.RegisterCallback<KeyDownEvent>(evt =>
            {
                // Enter submits only on an editable, enabled field that has a non-null submit
                // action, and then stops other handlers seeing the key.
                if (f.isReadOnly || !f.enabledInHierarchy || !GuildEnterKey.Handle(evt, false)) return;
                if (!fieldSubmits.TryGetValue(key, out Action submit) || submit == null) return;
                evt.StopImmediatePropagation();
                submit();
            }, TrickleDown.TrickleDown);
            fields[key] = f;
        }
        f.style.minHeight = PhoneFloor ? new StyleLength(UiScale.TouchFloor(panelScale)) : new StyleLength(StyleKeyword.Null);
        f.userData = changed;
        // Submit actions are cleared on every rebuild so a stale action is not kept.
        fieldSubmits[key] = null;
        // The value is set silently so a rebuild does not call changed.
        if (f.value != value) f.SetValueWithoutNotify(value);
        Show(f.parent.Q("tp-placeholder"), value.Length == 0);
        localization.Bind(f.parent.Q<Label>("tp-placeholder"), placeholder);
        return f;
    }

    /// <summary>
    /// After selecting, a repaint is scheduled, and it runs only if the cursor, selection and text
    /// are still the same when it fires.
    /// </summary>
    static void Caret(TextField f, int cursor, int select)
    {
        f.SelectRange(cursor, select);
        int c = f.cursorIndex, s = f.selectIndex;
        string text = f.value;
        f.schedule.Execute(() =>
        {
            if (c != f.cursorIndex || s != f.selectIndex || !string.Equals(text, f.value, StringComparison.Ordinal))
                return;
            f.MarkDirtyRepaint();
        });
    }

    /// <summary>
    /// Copies the field text to the touch keyboard when they differ, then sets its selection as
    /// start = min and length = difference: cursor 5, select 2 gives start 2, length 3. Nothing
    /// happens when no keyboard is open.
    /// </summary>
    internal static Action<TextField, int, int> KeyboardSelect = delegate(TextField f, int cursor, int select)
    {
        TouchScreenKeyboard k = f.textEdition.touchScreenKeyboard;
        if (k == null)
            return;
        if (k.text != f.value)
            k.text = f.value;
        k.selection = new RangeInt(Mathf.Min(cursor, select), Mathf.Abs(select - cursor));
    };

    /// <summary>
    /// Input is capped at 40 characters. The clear button appears only when there is text and calls
    /// changed with an empty string.
    /// </summary>
    VisualElement SearchBox(string key, Func<string> placeholder, string value, Action<string> changed)
    {
        VisualElement box = El(null, "tp-search");
        box.name = "tp-search-" + key;
        TextField f = Field(key, value, 40, changed, placeholder);
        box.Add(f.parent);
        box.Add(Icon(Ui2("items_icon_search"), "tp-search-icon"));
        if (value.Length > 0)
        {
            Button clear = new Button(() => changed("")) { name = "tp-clear-" + key };
            clear.text = "×";
            clear.tooltip = TradePostText.Get("ui.tradepost.text.clear.search", "Clear search");
            BindTip(clear, () => TradePostText.Get("ui.tradepost.text.clear.search", "Clear search"));
            clear.AddToClassList("tp-clear");
            if (PhoneFloor)
                clear.style.minWidth = clear.style.minHeight = UiScale.TouchFloor(panelScale);
            box.Add(clear);
        }
        return box;
    }

    /// <summary>
    /// Stroke width and inset come from style tokens, 2 by default.
    /// </summary>
    Envelope MailIcon() => new Envelope(Token("--tp-envelope-stroke-n", 2), Token("--tp-envelope-inset-n", 2));

    sealed class Envelope : VisualElement
    {
        readonly float stroke;
        readonly float inset;
        public Envelope(float line, float edge)
        {
            stroke = line;
            inset = edge;
            pickingMode = PickingMode.Ignore;
            AddToClassList("tp-envelope");
            generateVisualContent += Draw;
            // Drawing needs the resolved --guide-gold colour, so the element repaints whenever
            // custom styles resolve.
            RegisterCallback<CustomStyleResolvedEvent>(_ => MarkDirtyRepaint(), TrickleDown.NoTrickleDown);
        }
        void Draw(MeshGenerationContext ctx)
        {
            Rect r = contentRect;
            if (r.width <= 0) return;
            Painter2D p = ctx.painter2D;
            // Nothing is drawn until the colour resolves.
            if (!customStyle.TryGetValue(new CustomStyleProperty<Color>("--guide-gold"), out Color ink))
                return;
            p.strokeColor = ink;
            p.lineWidth = stroke;
            // The body spans the inset width and the middle 60% of the height. For a 20×20 rect
            // with inset 2 it is x 2, y 4, w 16, h 12, and the flap meets at (10, 10.6).
            float x = inset, y = r.height * 0.2f, w = r.width - inset * 2, h = r.height * 0.6f;
            p.BeginPath();
            p.MoveTo(new Vector2(x, y));
            p.LineTo(new Vector2(x + w, y));
            p.LineTo(new Vector2(x + w, y + h));
            p.LineTo(new Vector2(x, y + h));
            p.ClosePath();
            p.Stroke();
            p.BeginPath();
            p.MoveTo(new Vector2(x, y));
            p.LineTo(new Vector2(x + w / 2, y + h * 0.55f));
            p.LineTo(new Vector2(x + w, y));
            p.Stroke();
        }
    }
}
