/*
 * Builds and refreshes the Trade Post window. The constructor assembles the header, tabs,
 * balances, mail and close buttons, the operation strip, toolbar, body, overlay, dropdown layer
 * and item popup host, and hooks Render to model and slot-flag changes. SetViewport supplies scale
 * and safe-area geometry, then renders. Render folds requests into one scheduled RenderNow, which
 * clears the toolbar and body and rebuilds them for the current state and tab. RenderNow also
 * restores a typing field's caret and keeps an inspected popup open across refreshes. Dispose
 * undoes the constructor's subscriptions and stops both timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class TradePostView {
    /// <summary>
    /// The host's "tradepost-root" child when there is one, otherwise the host itself.
    /// </summary>
    public VisualElement Root { get; }
    /// <summary>
    /// Emptied at the start of each RenderNow and invoked from RefreshLocalizedTooltips, so only
    /// the latest build's refreshers run on a language change.
    /// </summary>
    readonly List<Action> detailRefreshers = new List<Action>();
    /// <summary>
    /// Indexed by the TradeTab value: the constructor casts each index to TradeTab, and RenderNow
    /// selects the button whose index equals (int)model.Tab.
    /// </summary>
    readonly Button[] tabButtons = new Button[3];
    List<ItemActionState> fullActions = new List<ItemActionState>();
    /// <summary>
    /// Passed to OpenItem when RenderNow reopens a kept popup on a replaced anchor.
    /// </summary>
    bool popupActionsAllowed = true;
    /// <summary>
    /// RenderNow searches these to find which field holds keyboard focus before the tree is
    /// rebuilt.
    /// </summary>
    readonly Dictionary<string, TextField> fields = new Dictionary<string, TextField>();
    readonly Dictionary<string, Action> fieldSubmits = new Dictionary<string, Action>();
    /// <summary>
    /// Set by SetViewport; read by SizeMenuButton and LayoutClose.
    /// </summary>
    float panelScale = 1f;
    /// <summary>
    /// phoneFloorUnits is nonzero only when SetViewport finds the "ll-phone-floor" class on Root.
    /// </summary>
    bool PhoneFloor => phoneFloorUnits != 0;

    // A thin dropdown window built on the Root so it paints above
    // everything; positioned over its anchor and clamped on screen.
    // A transparent shade under it closes on any outside click.
        void MenuPages(VisualElement anchor, Func<string> title, Func<string[]> options, int current,
            Action<int> pick, Func<int, bool> selected, Func<int, bool> enabled)
        {
            // Only one menu exists at a time: old bindings and children are dropped first.
            // Position picking lets the layer catch clicks while a menu is open.
            localization.Unbind(menuLayer);
            menuLayer.Clear();
            menuLayer.pickingMode = PickingMode.Position;
            // The shade is the first child, so the menu added after it paints on top and clicks
            // that miss the menu land on the shade.
            El(menuLayer, "tp-menu-shade").RegisterCallback<PointerDownEvent>(e => CloseMenu());
            // The option count is read once here, while labels call options() again for each
            // button.
            int count = options().Length, pageSize = 12;
            // With 25 options, ceil(25/12) gives 3 pages. With 0 options the Max still gives 1
            // page.
            int pages = Mathf.Max(1, Mathf.CeilToInt(count / (float)pageSize));
            // Opens on the page holding the current option: current 14 gives 14/12 = 1, the second
            // page. Out-of-range values are clamped to a real page.
            int page = Mathf.Clamp(current / pageSize, 0, pages - 1);
            // The extra class is added only when the options need more than one page.
            VisualElement menu = El(menuLayer, count > pageSize ? "tp-menu tp-menu-many" : "tp-menu");
            menu.name = "tp-menu";
            menu.Add(T(title, "tp-menu-title"));
            VisualElement opts = El(menu, "tp-menu-opts");
            opts.name = "tp-menu-options";
            VisualElement nav = El(menu, "tp-menu-pages");
            Button previous = null, next = null;
            // The label reads page and pages through the closure, so it follows the local page
            // variable.
            Label status = T(() => TradePostText.Format(
                "ui.tradepost.text.page.format", "Page {0}/{1}", page + 1, pages
            ), "tp-menu-page");
            status.name = "tp-menu-page";
            // Each arrow moves page by one, clamped at the ends, and redraws only the option list.
            previous = Named(Btn(() => "‹", () => { page = Mathf.Max(0, page - 1); draw(); }, "tp-square"), "tp-menu-prev");
            next = Named(Btn(() => "›", () => { page = Mathf.Min(pages - 1, page + 1); draw(); }, "tp-square"), "tp-menu-next");
            SizeMenuButton(previous);
            SizeMenuButton(next);
            nav.Add(previous);
            nav.Add(status);
            nav.Add(next);
            // Drawn before positioning because PositionMenu needs the resolved size, which exists
            // only after layout raises GeometryChangedEvent.
            draw();
            menu.RegisterCallback<GeometryChangedEvent>(e => PositionMenu(menu, anchor));
            // Rebuilds the buttons for the current page and then updates the navigation state.
            void draw()
            {
                opts.Clear();
                // Page 1 of 25 options covers indices 12 to 23. Page 2 covers only index 24.
                for (int i = page * pageSize; i < Mathf.Min(count, (page + 1) * pageSize); i++)
                {
                    // A per-iteration copy, so each button's label and click keep their own index.
                    int captured = i;
                    // The pick callback runs before the menu closes.
                    Button option = Btn(() => options()[captured], () => { pick(captured); CloseMenu(); }, "tp-option");
                    Named(option, "tp-menu-option-" + captured);
                    option.EnableInClassList("is-selected", selected(captured));
                    option.SetEnabled(enabled(captured));
                    opts.Add(option);
                }
                // A single page never changes, so the nav row is removed on the first draw and all
                // later pager work is skipped.
                if (pages == 1)
                {
                    nav.RemoveFromHierarchy(); return;
                }
                ((Label)status).text = TradePostText.Format(
                    "ui.tradepost.text.page.format", "Page {0}/{1}", page + 1, pages
                );
                // Sizes are re-applied on every redraw so they follow the current scale.
                SizeMenuButton(previous);
                SizeMenuButton(next);
                // CloseEdge receives whether the button sits at the first or last page.
                CloseEdge(previous, page == 0); CloseEdge(next, page >= pages - 1);
                previous.SetEnabled(page > 0);
                next.SetEnabled(page < pages - 1);
            }
        }

        /// <summary>
        /// With a phone floor the touch floor applies. Otherwise 48 is divided by the scale, but
        /// never goes below 48. Scale 0.5 gives 96, and scale 2 gives 24, raised to 48. The .01
        /// guard keeps a zero scale from dividing by zero.
        /// </summary>
        void SizeMenuButton(Button button)
        {
            float unit = PhoneFloor
                ? UiScale.TouchFloor(panelScale)
                : Mathf.Max(48f, 48f / Mathf.Max(.01f, panelScale));
            button.style.minHeight = unit;
            button.style.height = unit;
            button.style.minWidth = unit;
        }

        void PositionMenu(VisualElement menu, VisualElement anchor)
        {
            // Positions are computed relative to menuLayer, so world bounds are offset by the
            // layer's origin.
            Rect r = anchor.worldBound, b = menuLayer.worldBound;
            float width = menu.resolvedStyle.width, height = menu.resolvedStyle.height;
            // Right-aligns the menu to the anchor's right edge and keeps an 8-pixel margin. On a
            // 400-wide layer a 200-wide menu is clamped to x in 8 to 192, so an anchor edge at 150
            // gives -50, raised to 8.
            float x = Mathf.Clamp(r.xMax - b.x - width, 8f, Mathf.Max(8f, b.width - width - 8f));
            // The menu opens 4 pixels below the anchor. If that would cross the bottom margin, it
            // is lifted to end 8 pixels above the bottom, but never above 8.
            float y = r.yMax - b.y + 4f;
            if (y + height > b.height - 8f) y = Mathf.Max(8f, b.height - 8f - height);
            menu.style.left = x;
            menu.style.top = y;
        }

        /// <summary>
        /// Ignore picking lets clicks pass through the empty layer to the window beneath.
        /// </summary>
        void CloseMenu()
        {
            localization.Unbind(menuLayer);
            menuLayer.Clear();
            menuLayer.pickingMode = PickingMode.Ignore;
        }

    /// <summary>
    /// True from MenuPages filling the layer until CloseMenu clears it.
    /// </summary>
    public bool MenuOpen => menuLayer.childCount > 0;

    // One back is one thing at a time: the open dropdown, else the open
    // item popup restored to its grid.  False when nothing is open, so
    // the harness falls through to the next surface.
    public bool Back()
    {
        // The checks run from top-most surface down: the dropdown, then the info card, then the
        // popup itself.
        if (MenuOpen) { CloseMenu(); return true; }
        if (itemPopup.IsInfoOpen) { RestoreItemPopup(); return true; }
        if (itemPopup.IsOpen) { itemPopup.Hide(); return true; }
        return false;
    }

    public TradePostView(VisualElement host, TradePostModel source, ObjectHelper owner,
        Action onClose)
    {
        model = source;
        helper = owner;
        close = onClose;
        // Root falls back to the host when no "tradepost-root" child exists.
        Root = host.Q("tradepost-root") ?? host;
        // The bag is a window of its own: the inventory's shell and
        // its lobby skin, owned here so it survives a Render tear-down.
        retainedBag = El(null, "tp-bag");
        retainedBag.name = "tp-bag";
        retainedBag.AddToClassList("inv-window");
        retainedBag.AddToClassList("ll-scroll-v3");
        foreach (StyleSheet sheet in ItemsWindowController.WindowSheets())
            retainedBag.styleSheets.Add(sheet);
        // Any geometry change on Root triggers OnBagVisibilityChanged.
        Root.RegisterCallback<GeometryChangedEvent>(OnBagVisibilityChanged);
        // The localized tree calls RefreshLocalizedTooltips, which resets the plain-string
        // tooltips that bindings do not cover.
        localization = new LocalizedVisualTree(Root, RefreshLocalizedTooltips);
        // Root ignores the pointer so that only its children, such as the window, overlay and open
        // menu, take clicks.
        Root.pickingMode = PickingMode.Ignore;

        window = El(Root, "tp-window");
        window.name = "tp-window";
        notice = T(() => "", "tp-notice");
        notice.name = "tp-notice";
        window.Add(notice);
        // The notice stays hidden until ShowNotice binds text and starts its timer.
        Show(notice, false);

        VisualElement header = El(window, "tp-header");
        Label title = T(() => TradePostText.Get("ui.tradepost.text.trade.post", "Trade Post"), "tp-title");
        header.Add(title);
        PanelWindowSizing.HeaderIdentity(title, "OpenBag");
        helpButton = PanelWindowSizing.HeaderHelp(title, "tutorial_trade_post");
        tabs = El(header, "tp-tabs");
        string[] names = { "Buy", "Sell", "Buy orders" };
        string[] tabKeys =
        {
            "ui.tradepost.text.buy",
            "ui.tradepost.text.sell",
            "ui.tradepost.text.buy.orders"
        };
        // The buttons are created in TradeTab order, so button i activates tab (TradeTab)i.
        for (int i = 0; i < 3; i++)
        {
            // Copies of the index and tab, so each lambda keeps its own value rather than the loop
            // variable.
            int captured = i;
            TradeTab t = (TradeTab)i;
            tabButtons[i] = Btn(() => TradePostText.Get(tabKeys[captured], names[captured]),
                () => model.SetTab(t), "tp-tab");
            tabButtons[i].name = "tp-tab-" + i;
            tabs.Add(tabButtons[i]);
        }
        El(header, "tp-spacer");
        VisualElement goldChip = El(header, "tp-balance");
        goldChip.Add(Icon(GoldIcon(), "tp-balance-icon"));
        gold = T(() => "", "tp-balance-value");
        goldChip.Add(gold);
        // Tooltips are plain strings, set once here and again in RefreshLocalizedTooltips when the
        // language changes.
        goldChip.tooltip = TradePostText.Get("ui.tradepost.text.gold", "Gold");
        VisualElement gemChip = El(header, "tp-balance");
        gemChip.Add(Icon(ItemIcon(7701), "tp-balance-icon"));
        gems = T(() => "", "tp-balance-value");
        gemChip.Add(gems);
        gemChip.tooltip = TradePostText.Get("ui.tradepost.text.gems", "Gems");
        mailButton = new Button(model.ShowMailbox)
        {
            name = "tp-mail",
            tooltip = TradePostText.Get("ui.tradepost.text.mailbox", "Mailbox")
        };
        mailButton.AddToClassList("tp-icon-button");
        MenuTooltipHost.Ask(mailButton, true);
        header.Add(mailButton);
        mailButton.Add(MailIcon());
        mailBadge = El(mailButton, "tp-mail-badge");
        mailBadge.Add(T(() => "", "tp-mail-badge-text"));
        // The lambda reads the close field when clicked and calls the onClose delegate that was
        // passed in.
        closeButton = new Button(() => close())
        {
            name = "tp-close",
            tooltip = TradePostText.Get("ui.tradepost.text.close.trade.post", "Close Trade Post")
        };
        header.Add(closeButton);
        // Created in order after the header, so the window stacks the operation strip, then the
        // toolbar, then the body.
        opbar = El(window, "tp-opbar");
        opbar.name = "tp-opbar";
        toolbar = El(window, "tp-toolbar");
        toolbar.name = "tp-toolbar";
        body = El(window, "tp-body");
        body.name = "tp-body";
        // Only a press on the overlay itself dismisses. Presses on its children have a different
        // target and are ignored.
        overlay = El(Root, "tp-overlay");
        overlay.name = "tp-overlay";
        overlay.RegisterCallback<PointerDownEvent>(e =>
        {
            if (ReferenceEquals(e.target, overlay)) model.Dismiss();
        });
        // Added to Root after the window and overlay, so later-sibling drawing puts dropdowns
        // above both.
        menuLayer = El(Root, "tp-menu-layer");
        menuLayer.name = "tp-menu-layer";
        menuLayer.pickingMode = PickingMode.Ignore;
        // Custom properties become readable only once styles resolve, so the close button is
        // re-laid out then.
        Root.RegisterCallback<CustomStyleResolvedEvent>(OnCustomStyle);
        PopupBackdropSkin.Apply(Root);
        // Invoke closes any full view, finds the action button whose id matches, and sends it a
        // NavigationSubmitEvent so its own handler runs. It returns false when no enabled button
        // matches.
        itemPopup = new ItemPopupHost(Root, new ItemQuickContext {
            ReadActions = () => ReadPopupActions(),
            Invoke = id => {
                if (model.Full != null) model.CloseFull();
                Button target = ItemActionButtons().FirstOrDefault(b => PopupActionId(b) == id);
                if (target == null || !target.enabledInHierarchy) return false;
                itemPopup.Hide();
                // The pooled event is disposed when the block ends.
                using (var action = NavigationSubmitEvent.GetPooled())
                {
                    action.target = target;
                    target.SendEvent(action);
                }
                return true;
            },
            OpenInfo = () => { if (itemPopup.Shown?.Instance != null) RequestFull(itemPopup.Shown.Instance); },
            // The details Back restores the grid the player left, not a
            // re-render that would lose the open info card.
            BackFromInfo = () => RestoreItemPopup(),
            FetchItem = id => helper?.ItemDatabase?.FetchItemByID(id),
            IsLocked = uid => helper?.Inventory?.locked_items_UID.Contains(uid) == true
        }, window, true);
        // Both subscriptions are removed again in Dispose.
        model.Changed += Render;
        ItemsUiFlags.DetailedSlotsChanged += Render;
    }

    void OnCustomStyle(CustomStyleResolvedEvent evt) => LayoutClose();

    /// <summary>
    /// The disposed flag is set first, and each constructor subscription is undone in turn.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        bagMenu?.Close();
        Root.UnregisterCallback<GeometryChangedEvent>(OnBagVisibilityChanged);
        Root.UnregisterCallback<CustomStyleResolvedEvent>(OnCustomStyle);
        localization.Dispose();
        noticeTimer?.Pause();
        renderTimer?.Pause();
        model.Changed -= Render;
        ItemsUiFlags.DetailedSlotsChanged -= Render;
        itemPopup.Dispose();
    }

    /// <summary>
    /// Applies the scale and safe-area rectangle, resizes touch targets and the close button, then
    /// requests a render.
    /// </summary>
    public void SetViewport(Vector2 viewport, Rect safe, bool desktop, float scale, float dpi)
    {
        pc = true;
        panelScale = scale;
        densityDpi = dpi;
        // The floor size is recomputed only while Root carries "ll-phone-floor". Text styles, the
        // class and the help glyph change only when the value moves.
        int floorUnits = Root.ClassListContains("ll-phone-floor")
            ? MenuTextStyles.FloorUnits(scale) : 0;
        if (floorUnits != phoneFloorUnits)
        {
            phoneFloorUnits = floorUnits;
            MenuTextStyles.Attach(Root);
            Root.EnableInClassList("tp-phone-floor", PhoneFloor);
            // The help glyph takes the floor size inline; the Null
            // keyword retires the inline size once the floor is gone.
            helpButton.Q<Label>(null, "ll-panel-help-glyph").style.fontSize =
                PhoneFloor ? phoneFloorUnits : new StyleLength(StyleKeyword.Null);
        }
        Root.EnableInClassList("tp-pc", pc);
        Root.EnableInClassList("tp-phone", !pc);
        // Root is pinned absolutely over the safe rectangle.
        Root.style.position = Position.Absolute;
        Root.style.left = safe.x;
        Root.style.top = safe.y;
        Root.style.width = safe.width;
        Root.style.height = safe.height;
        laptop = false;
        Root.EnableInClassList("tp-laptop", laptop);
        narrowOrders = PhoneFloor;
        Root.EnableInClassList("tp-orders-narrow", narrowOrders);
        // The window is placed at the origin of Root, which already carries the safe-area offset,
        // sized to the safe area.
        PanelWindowSizing.Place(window, new Rect(Vector2.zero, safe.size), safe.size);
        if (PhoneFloor)
            window.style.height = Length.Percent(PhoneSafeHeightPercent);
        // Help, mail and tab buttons share one minimum size from the touch floor.
        float touchFloor = UiScale.TouchFloor(scale);
        helpButton.style.minWidth = helpButton.style.minHeight = touchFloor;
        mailButton.style.minWidth = mailButton.style.minHeight = touchFloor;
        foreach (Button tabButton in tabButtons) tabButton.style.minHeight = touchFloor;
        LayoutClose();
        Render();
    }

    /// <summary>
    /// Each side takes whichever is larger, the computed floor or the style token. With a floor of
    /// 52 and no tokens, both become 76. Desktop passes a dpi of 0.
    /// </summary>
    void LayoutClose()
    {
        float floor = InventoryPresentation.LayoutClose(
            closeButton, panelScale, pc ? 0f : densityDpi, 52f);
        closeButton.style.height = Mathf.Max(floor, Token("--tp-header-n", 76f));
        closeButton.style.width = Mathf.Max(floor, Token("--tp-hit-n", 76f));
    }

    /// <summary>
    /// Reads a float custom property from Root's resolved style, or returns the fallback when it is
    /// not defined.
    /// </summary>
    float Token(string key, float fallback)
    {
        return Root.customStyle.TryGetValue(
            new CustomStyleProperty<float>(key), out float value) ? value : fallback;
    }
    public bool Desktop => pc;

    /// <summary>
    /// A hidden Root closes the bag menu and popup and builds nothing.
    /// </summary>
    public void Render()
    {
        if (Root.style.display == DisplayStyle.None)
        {
            bagMenu?.Close(); itemPopup.Hide();
            return;
        }
        // A call during RenderNow only marks renderAgain, which RenderNow acts on when it
        // finishes.
        if (rendering)
        {
            renderAgain = true;
            return;
        }

        // The first call creates the scheduled item, and later calls re-run that same item instead
        // of creating another.
        if (renderTimer == null)
            renderTimer = Root.schedule.Execute(RenderNow);
        else renderTimer.ExecuteLater(0);
    }

    /// <summary>
    /// Rebuilds the view synchronously while rendering stays true.
    /// </summary>
    void RenderNow()
    {
        rendering = true;
        renderAgain = false;
        // Rebuilding the tree destroys the field that owns the keyboard.
        // Search and price refreshes must remain live without cutting typing.
        VisualElement focused = Root.panel?.focusController?.focusedElement as VisualElement;
        TextField activeField = fields.Values.FirstOrDefault(f =>
            focused != null && (ReferenceEquals(focused, f) || f.Contains(focused)));
        // hadFocus requires the focused field to be the one stored in keyed. keyed is then
        // cleared, so this holds for one render only.
        bool hadFocus = activeField != null && ReferenceEquals(activeField, keyed);
        keyed = null;
        // On phones a field that had focus gets its caret and selection at the end of its text.
        // Otherwise the old indices are kept.
        int cursor = hadFocus && UiScale.Phone
            ? activeField.value.Length
            : activeField?.cursorIndex ?? 0;
        int selection = hadFocus && UiScale.Phone
            ? activeField.value.Length
            : activeField?.selectIndex ?? 0;
        string originalValue = activeField?.value;
        InventoryItem inspected = itemPopup.IsOpen ? itemPopup.Shown?.Instance : null;
        VisualElement inspectedAnchor = inspected != null ? CurrentItemAnchor() : null;
        // Rebuilding closes the popup unless the same item and surface remain
        // authoritative.  Keep the actual popup across the one-second refresh
        // so its animation, scroll and transient change flags are not restarted.
        bool keepPopup = inspected != null &&
            popupTab == model.Tab && popupDialog == model.Dialog;
        if (!keepPopup) itemPopup.Hide();
        RetainBag();
        // On the Buy tab the listings container is kept across a refresh
        // so its rows are not rebuilt every second; other tabs drop it.
        if (retainedListings != null)
        {
            // On Buy the listings are detached for reuse. On any other tab their bindings are
            // removed and the reference is dropped.
            if (model.Tab == TradeTab.Buy) retainedListings.RemoveFromHierarchy();
            else { localization.Unbind(retainedListings); retainedListings = null; }
        }
        for (int i = 0; i < 3; i++) Select(tabButtons[i], (int)model.Tab == i);

        // Bindings re-evaluate when the language refreshes, so balances follow the current number
        // format.
        localization.Bind(gold, () => TradePostRules.N(model.Account.Gold));
        localization.Bind(gems, () => TradePostRules.N(model.Account.Gems));
        Show(mailBadge, model.Unread > 0);
        localization.Bind(mailBadge.Q<Label>(), () => model.Unread.ToString());

        // Cleared before the builders below register their refreshers.
        detailRefreshers.Clear();
        RenderOp();
        // Unbinding before Clear keeps bindings from pointing at removed elements.
        localization.Unbind(toolbar);
        localization.Unbind(body);
        toolbar.Clear();
        body.Clear();
        ITradePostService service = model.Service;
        TradePostNetworkService network = service as TradePostNetworkService;
        // Precedence: a non-empty network availability shows a message with a retry, then a
        // market-server outage, then a ban, and only then the tab content. The value "loading" has
        // its own waiting text.
        if (network != null && network.Availability.Length > 0)
            Empty(El(body, "tp-list"), () =>
                network.Availability == "loading" ? TradePostNetworkService.Text(
                    "ui.tradepost.connect",
                    "The Trade Post waits for the server."
                ) : TradePostNetworkService.Message(network.Availability),
                () => "", () => TradePostText.Get("ui.tradepost.text.try.again", "Try again"), model.RetryMarket);
        else if (!model.Account.MarketServer) Unavailable();
        else if (!string.IsNullOrEmpty(model.Account.BanText)) Banned();
        else if (model.Tab == TradeTab.Buy) BuyTab();
        else if (model.Tab == TradeTab.Sell)
        {
            SellToolbar();
            if (model.SellMine) OwnList(); else NewListing();
        }
        else
        {
            OrdersToolbar();
            if (model.OrderBrowse) OrdersBrowse(); else MyOrders();
        }
        // The toolbar is shown only if a builder put something in it.
        Show(toolbar, toolbar.childCount > 0);
        RenderDialog();
        // Happens at most once: the first tile's item is opened and immediately hidden, and
        // popupPrepared blocks any repeat.
        if (!popupPrepared && model.Full == null && !itemPopup.IsOpen &&
            body.Query<VisualElement>(null, "tp-tile").ToList().FirstOrDefault() is VisualElement firstTile &&
            firstTile.userData is InventoryItem firstItem)
        {
            OpenItem(firstItem, firstTile, false);
            itemPopup.Hide();
            popupPrepared = true;
        }

        // The full view takes precedence over restoring the popup.
        if (model.Full != null) FullView();
        else if (keepPopup)
        {
            VisualElement currentAnchor = CurrentItemAnchor();
            InventoryItem refreshed = currentAnchor.userData as InventoryItem;
            // Since && binds tighter than ||, the item counts as present if the anchor's own item
            // matches or any element under the anchor carries an item with the same unique ID.
            bool itemStillPresent = refreshed != null &&
                refreshed.itemUniqueID == inspected.itemUniqueID ||
                currentAnchor.Query<VisualElement>().ToList().Any(e => e.userData is InventoryItem item &&
                    item.itemUniqueID == inspected.itemUniqueID);
            // A vanished item closes the popup. A closed popup or a replaced anchor reopens it on
            // the new anchor.
            if (!itemStillPresent)
                itemPopup.Hide();
            else if (!itemPopup.IsOpen || !ReferenceEquals(currentAnchor, inspectedAnchor))
                OpenItem(inspected, currentAnchor, popupActionsAllowed);
        }

        // Rebuilding the tree recreates every TextField; a player
        // typing a name or price must keep the field (and its caret
        // and value) across the periodic market refresh.
        rendering = false;
        // rendering is cleared first, so this Render schedules a run instead of returning early.
        if (renderAgain) Render();
        // Focus returns only to a field still attached to a panel, and not while the full view is
        // open.
        if (model.Full == null && activeField != null &&
            activeField.panel != null)
        {
            activeField.Focus();
            // When the value changed during the rebuild, the caret goes to the end of the new
            // text.
            if (activeField.value != originalValue)
                Caret(activeField, activeField.value.Length, activeField.value.Length);
            else if (!hadFocus || UiScale.Phone)
                Caret(activeField, cursor, selection);
        }
    }

    // The operation strip restates which request is live and — once
    // the connection stops answering — offers the non-duplicating
    // lookup.  Success or failure clears it to a one-tap line.
    void RenderOp()
    {
        // The strip is rebuilt from scratch and hidden when no operation is live.
        localization.Unbind(opbar);
        opbar.Clear();
        TradeOp op = model.Op;
        Show(opbar, op != null);
        if (op == null) return;
        // The four state classes are cleared and then only the current state's lowercased name is
        // added.
        foreach (string state in new[] { "pending", "unresolved", "rejected", "done" })
            opbar.RemoveFromClassList("tp-op-" + state);
        opbar.AddToClassList("tp-op-" + op.State.ToString().ToLowerInvariant());
        // Formatted inside a lambda so the bound labels re-format it when the language changes.
        Func<string> what = () => TradePostText.Format(
            "ui.tradepost.request.label", "{0} {1} · request {2}",
            OpText(op.Kind), op.CurrentLabel, op.Id);
        // Pending shows a spinner and text. Unresolved adds Check result. Any other state shows
        // the operation's message with an OK that calls ClearOp.
        if (op.State == TradeOpState.Pending)
        {
            El(opbar, "tp-spin");
            opbar.Add(T(() => TradePostText.Format(
                "ui.tradepost.request.pending",
                "{0}. Waiting for the server. Other Trade Post actions wait.", what()), "tp-op-text"));
            return;
        }
        if (op.State == TradeOpState.Unresolved)
        {
            opbar.Add(T(() => TradePostText.Format(
                "ui.tradepost.request.unresolved",
                "{0}. No reply yet. Check result sends the same request again; it never runs twice.", what()),
                "tp-op-text"));
            opbar.Add(Named(Btn(
                () => TradePostText.Get("ui.tradepost.text.check.result", "Check result"),
                model.CheckResult, null), "tp-op-check"));
            return;
        }
        opbar.Add(T(() => op.CurrentMessage, "tp-op-text"));
        opbar.Add(Named(Btn(
            () => TradePostText.Get("ui.tradepost.text.ok", "OK"),
            model.ClearOp, null), "tp-op-ok"));
    }

    /// <summary>
    /// Every kind not listed falls to the default, the cancelling text.
    /// </summary>
    public static string OpText(TradeOpKind k)
    {
        switch (k)
        {
            case TradeOpKind.List: return TradePostText.Get("ui.tradepost.text.listing", "Listing");
            case TradeOpKind.Buy: return TradePostText.Get("ui.tradepost.text.buying", "Buying");
            case TradeOpKind.Remove: return TradePostText.Get("ui.tradepost.text.removing", "Removing");
            case TradeOpKind.OrderPost: return TradePostText.Get("ui.tradepost.text.posting.buy.order", "Posting buy order");
            case TradeOpKind.OrderSell: return TradePostText.Get("ui.tradepost.text.selling.to.buy.order", "Selling to buy order");
            default: return TradePostText.Get("ui.tradepost.text.cancelling.buy.order", "Cancelling buy order");
        }
    }

    /// <summary>
    /// Each call pauses the previous timer, so the banner hides 3500 ms after the most recent
    /// notice.
    /// </summary>
    public void ShowNotice(Func<string> text)
    {
        localization.Bind(notice, text);
        Show(notice, true);
        noticeTimer?.Pause();
        noticeTimer = notice.schedule.Execute(() => Show(notice, false));
        noticeTimer.ExecuteLater(3500);
    }

    /// <summary>
    /// The first balance chip is gold and the second is gems, following the constructor's creation
    /// order.
    /// </summary>
    void RefreshLocalizedTooltips()
    {
        window.Q(null, "tp-balance").tooltip = TradePostText.Get("ui.tradepost.text.gold", "Gold");
        var balances = window.Query(null, "tp-balance").ToList();
        if (balances.Count > 1)
            balances[1].tooltip = TradePostText.Get("ui.tradepost.text.gems", "Gems");
        mailButton.tooltip = TradePostText.Get("ui.tradepost.text.mailbox", "Mailbox");
        closeButton.tooltip = TradePostText.Get("ui.tradepost.text.close.trade.post", "Close Trade Post");
        backpack?.RefreshText();
        // Iterates a copy of the refresher list.
        foreach (Action refresh in detailRefreshers.ToArray()) refresh();
        RefreshNotice?.Invoke();
        model.RefreshSearchLanguage();
    }

    // Exposes what the notice banner currently says.  Empty once the
    // banner has been hidden.
    public string NoticeText =>
        notice.resolvedStyle.display == DisplayStyle.None ? "" : notice.text;
}
