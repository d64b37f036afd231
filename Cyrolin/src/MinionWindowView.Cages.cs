/*
 * Builds the bank swap popup, the Carry and Close buttons under the bank popups, the read-only
 * comparison rows, the event-body popup, and the Cages tab with its recipe card and field of caged
 * Minions. It also routes every question through one popup layer. The parts share view state:
 * bankPick, bankSwapPick and bankSwap drive the bank popup, cageQuantity and cageCrafting drive
 * the recipe card, and pendingCage, viewCaged and teamRuleOpen decide which popup shows. Click
 * handlers only change that state and then call RenderBankPopup or Render, which throw away the
 * old elements and build new ones, so nothing here is updated in place except the quantity field
 * and its Needs line.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class MinionWindowView
{
    VisualElement SwapPopup()
    {
        // The swap pick must name a carried Minion that is not out; otherwise it moves to the
        // first carried Minion that is not out, or to 0 when none qualifies. For example, with
        // carried uids 4 (out) and 7 and a stale pick of 9, the pick becomes 7.
        var team = CarriedMinions();
        if (!team.Any(minion => minion.uid == bankSwapPick && !IsOut(minion.uid)))
            bankSwapPick = team.FirstOrDefault(minion => !IsOut(minion.uid))?.uid ?? 0;

        // ConfirmFrame returns the outer frame and hands back through body the element that the
        // rule, grid and comparison go into.
        var frame = ConfirmFrame("minions-bank-pop", "minions-confirm minions-bank-pop minions-bank-wide",
            T("ui.minions.bank.swap", "Swap"), out var body);

        body.Add(MinionKit.Text(T("ui.minions.bank.swap.rule", "Pick the carried Minion that goes to the bank"), "mk-note", "minions-bank-swap-rule"));

        // Every Minion the carry holds; the ones that are out stand here too, dimmed.
        var held = MinionKit.Box("minions-bank-swap-grid", "minions-bank-swap-grid");
        foreach (var minion in team)
        {
            var minionUid = minion.uid;
            // Whether the Minion is out is read once while the popup is built; the click handler
            // uses that snapshot until the next render.
            var held_ = IsOut(minionUid);
            // A click on a Minion that is not out moves the pick and rebuilds the bank popup, so
            // the highlight, passed in as bankSwapPick == minionUid, follows the new pick.
            var tile = Touch(PlaceTile(minion, () =>
            {
                if (held_) { ShowNotice(T("ui.minions.unbind.out", "Call it back first")); return; }
                bankSwapPick = minionUid;
                RenderBankPopup();
            }, bankSwapPick == minionUid, "minions-bank-swap-out-" + minionUid));
            tile.name = "minions-bank-swap-" + minionUid;
            tile.AddToClassList("mk-slot");
            tile.AddToClassList("minions-bank-swap-tile");
            tile.EnableInClassList("dim", held_);
            held.Add(tile);
        }
        body.Add(held);

        // A missing book counts as an empty list, so comes is then null and no comparison is
        // drawn.
        var comes = (book?.minions ?? Array.Empty<MinionRecord>()).FirstOrDefault(minion => minion != null && minion.uid == bankPick);
        var goes = team.FirstOrDefault(minion => minion.uid == bankSwapPick);
        // The comparison appears only when both sides resolve. After the reset above found no
        // eligible Minion, bankSwapPick is 0 and goes is null unless a carried record has uid 0.
        if (comes != null && goes != null)
        {
            // Two records side by side: the Minion coming out of the bank against the one going in.
            var rows = MinionKit.Box("minions-bank-rows minions-bank-compare", "minions-bank-compare");
            rows.Add(BornHead());
            rows.Add(CompareRow(comes, T("ui.minions.bank.carry", "Carry"), "minions-bank-comes"));
            rows.Add(CompareRow(goes, T("ui.minions.team.to.bank", "To bank"), "minions-bank-goes"));
            body.Add(rows);
        }

        // The Back action goes through TryDismissBankPopup, and its result is ignored here.
        frame.Add(BankButtons(T("ui.minions.bank.swap", "Swap"), T("ui.minions.bank.back", "Back"), () => TryDismissBankPopup()));
        return frame;
    }

    bool IsOut(int uid)
    {
        // Linear search over OutUids.
        return Array.IndexOf(OutUids, uid) >= 0;
    }

    // The footing under every bank popup: Carry the Minion, or Close. With carrying off, only Close.
    VisualElement BankButtons(string mainText, string closeText, Action closeAction)
    {
        var actions = Box("popup-actions minions-bank-actions");
        // With carrying switched off or no CarryMinion delegate there is nothing to carry, so the
        // footing holds only the close button.
        if (!CarryOn || CarryMinion == null)
        {
            actions.Add(BankClose(closeText, closeAction));
            return actions;
        }
        // This reason is taken while the popup is built and sets both the tooltip and the lock.
        // The click checks again because state can change between render and click.
        var reason = CarryReason();
        var main = Touch(new Button(() =>
        {
            var refusal = CarryReason();
            // On a refusal the popup is rebuilt first, so the lock and tooltip catch up before the
            // notice shows.
            if (refusal != null) { RenderBankPopup(); ShowNotice(refusal); return; }
            if (bankSwap)
            {
                // In swap mode both uids go to CarryMinion. A false result leaves the popup open.
                if (!CarryMinion(bankPick, bankSwapPick)) return;
            }
            else
            {
                var carried = CarriedMinions();
                // When a positive capacity is already filled, the click switches to swap mode and
                // rebuilds instead of carrying. For example, with capacity 3 and 3 carried, the
                // next render asks which one goes to the bank. A capacity of 0 or less skips this
                // check.
                if (CarryCapacity > 0 && carried.Length >= CarryCapacity) { bankSwap = true; RenderBankPopup(); return; }
                // Outside swap mode, 0 is passed as the Minion that goes back.
                if (!CarryMinion(bankPick, 0)) return;
            }
            // The popup closes only after CarryMinion reports success.
            CloseBankPopup();
        })
        { name = "minions-bank-carry", tooltip = reason });
        MinionKit.StyleButton(main, "minions-action-button");
        main.AddToClassList("popup-action");
        main.AddToClassList("ll-btn-main");
        main.Add(MinionKit.Text(mainText, "minions-pop-main-text"));
        MinionKit.Lock(main, reason != null);
        actions.Add(main);
        actions.Add(BankClose(closeText, closeAction));
        return actions;
    }

    Button BankClose(string closeText, Action closeAction)
    {
        var close = Touch(new Button(closeAction)
        {
            name = "minions-bank-close",
        });
        MinionKit.StyleButton(close, "minions-action-button");
        close.AddToClassList("popup-action");
        close.Add(MinionKit.Text(closeText, "minions-pop-text"));
        return close;
    }

    // Why the carry will not happen, or nothing when it will.
    string CarryReason()
    {
        // AtMinionBank takes precedence when it is set; without it the AtWarden field decides.
        if (!(AtMinionBank?.Invoke() ?? AtWarden))
            return T("ui.minions.bank.carry.far", "Only at the Soul Warden or a bank");
        if (!CarryOn || CarryMinion == null)
            return T("ui.minions.bank.carry.off", "Carrying Minions is not open yet");
        var comes = (book?.minions ?? Array.Empty<MinionRecord>()).FirstOrDefault(m => m != null && m.uid == bankPick);
        // The checks run in order: place, feature, picked record, swap pick, and the first that
        // fails supplies the text. A pick with no record in the book also reports Carried.
        if (comes == null || (IsCarried?.Invoke(comes) ?? false))
            return T("ui.minions.bank.carried", "Carried");   // the one on the panel already comes along
        if (bankSwap)
        {
            // Swap mode needs a real pick (non-zero) that is not out.
            if (bankSwapPick == 0 || IsOut(bankSwapPick))
                return T("ui.minions.unbind.out", "Call it back first");
        }
        return null;
    }

    Button KindRow(MinionRecord minion)
    {
        var carried = Carried(minion);
        // Clicking a row picks that Minion and rebuilds the bank popup. A carried row gets the
        // Carried lead text.
        var row = MinionLine(minion, () =>
        {
            bankPick = minion.uid;
            RenderBankPopup();
        }, bankPick == minion.uid, carried ? T("ui.minions.bank.carried", "Carried") : null, "minions-bank-row-" + minion.uid);
        if (!carried) return row;

        // The carried mark goes in front of the sub line.
        var sub = row.Q<Label>(null, "mk-slot-sub");
        var picture = MinionKit.Box("minions-bank-subline");
        sub.parent.Add(picture);
        picture.Add(CarriedMark("minions-bank-carried-" + minion.uid));
        picture.Add(sub);
        return row;
    }

    // One read-only row of the comparison; it takes no clicks.
    Button CompareRow(MinionRecord minion, string lead, string name)
    {
        var row = MinionLine(minion, null, false, lead, name);
        // With PickingMode.Ignore the row does not take pointer events, and its click action is
        // null anyway.
        row.pickingMode = PickingMode.Ignore;
        return row;
    }

    // A Minion's line: its picture, its name, the stateline, and its level and born values.
    Button MinionLine(MinionRecord minion, Action click, bool picked, string lead, string name)
    {
        // When a lead is given it goes in front of the status with a separator. For example, lead
        // Carry gives "Carry · Born …", where the rest comes from RollText.
        var status = F("ui.minions.roll.born", "Born {0}", MinionKit.RollText(minion));
        var row = Touch(MinionKit.Slot(click, Icon(minion), Title(minion), lead == null ? status : lead + " · " + status, picked, name));
        row.AddToClassList("minions-bank-minion");
        // The sub label is renamed after the row. KindRow still finds it by its mk-slot-sub class.
        row.Q<Label>(null, "mk-slot-sub").name = name + "-sub";

        row.Add(MinionKit.Text(F("ui.minions.lv", "Lv {0}", minion.level), "mk-level", name + "-level"));
        var born = MinionKit.Box("minions-bank-born", name + "-born");
        // Four cells, parts 0 to 3 read through Part. Each cell gets its mk-stat-N class plus the
        // class BornClass picks for its value.
        for (var part = 0; part < 4; part++)
        {
            var value = Part(minion.born, part);
            born.Add(MinionKit.Text(Number(value), "minions-bank-born-cell mk-stat-" + part + " " + MinionKit.BornClass(value), name + "-born-" + part));
        }
        row.Add(born);
        return row;
    }

    // A catalog body with no record behind it is an event body: there is nothing to place or carry.
    // Closing it is all the popup offers.
    VisualElement EventKindPopup(MinionRules.Body body)
    {
        // The title comes from PartLabel(1), and the portrait is drawn without a disc.
        var frame = ConfirmFrame("minions-bank-event", "minions-confirm minions-bank-pop", PartLabel(1), out var panel);
        var row = Box("minions-confirm-row");
        var portrait = TileStand(KindPortrait(body.Id, true), disc: false);
        portrait.AddToClassList("minions-confirm-portrait");
        row.Add(portrait);
        panel.Add(row);
        panel.Add(MinionKit.Text(T("ui.minions.bank.event", "Event reward"), "minions-confirm-line", "minions-bank-event-line"));

        var actions = Box("popup-actions minions-bank-actions");
        // Close calls CloseBankPopup directly, not the dismiss path the other bank popups use.
        var close = Touch(new Button(CloseBankPopup)
        {
            name = "minions-bank-event-close",
        });
        MinionKit.StyleButton(close, "minions-action-button");
        close.AddToClassList("popup-action");
        close.Add(MinionKit.Text(T("ui.close", "Close"), "minions-pop-text"));
        actions.Add(close);
        frame.Add(actions);
        return frame;
    }

    internal void SetCageCrafting(bool active)
    {
        // Setting the same state again does nothing. A change rebuilds the Cages pane only when
        // that tab is showing and the pane exists, since the Make button and the quantity picker
        // both depend on cageCrafting.
        if (cageCrafting == active) return;
        cageCrafting = active;
        if (tab == Tab.Cages && cagesHost != null) RenderCages();
    }

    // Asks to cage the Minion: the confirm popup opens on the next render.
    void AskCage(MinionRecord minion)
    {
        if (minion == null) return;
        // RenderPopup shows the cage confirm only while no unbind or break question is pending.
        pendingCage = minion.uid;
        Render();
    }

    VisualElement CagesPane()
    {
        // The pane is built once and reused. Later calls return the cached element, which each
        // RenderCages clears.
        if (cagesHost != null) return cagesHost;
        cagesHost = Box("minions-cages");
        cagesHost.name = "minions-cages";
        // The Cages pane is its own element, placed right after the list.
        var holder = list.parent;
        // The pane is inserted into the list's parent at the index right after the list.
        holder.Insert(holder.IndexOf(list) + 1, cagesHost);
        return cagesHost;
    }

    // Cages: the cage recipe next to the field of caged Minions.
    void RenderCages()
    {
        var pane = CagesPane();
        // Both cards are rebuilt from scratch on each call.
        pane.Clear();
        var grid = Box("minions-cage-grid");
        grid.name = "minions-cage-grid";
        grid.Add(CageRecipe());
        var bag = CageBag();
        bag.AddToClassList("mk-last");
        grid.Add(bag);
        pane.Add(grid);
    }

    int EmptyCages() => TreatCount?.Invoke(29814) ?? 0;   // Empty minion cage

    /// <summary>
    /// With no DraughtHeld delegate, the count reads as 0.
    /// </summary>
    int IngotsHeld() => DraughtHeld?.Invoke(material.material_translation.s_ingot) ?? 0;

    // The cage's art: the item icon, or the small sprite from the atlas.
    VisualElement CageIcon(string classes, string name = null, bool small = false)
    {
        var tile = MinionKit.Box(classes + " mk-icon", name);
        // Without resources the tile stays an empty box. small takes the atlas sprite instead of
        // the item icon.
        if (resources != null)
            AtlasIcon.Set(tile, small ? resources.getSpriteFromAllAtlas("minion_cage_small") : resources.getItemIcon(29814), true);
        return tile;
    }

    // The recipe card: the ingot cost, the Smithing level it needs, the Make button, and how many
    // empty cages the bag holds.
    VisualElement CageRecipe()
    {
        var block = Box("minions-cage-block minions-cage-make-block mk-card");   // the one card
        block.name = "minions-cage-recipe";
        block.Add(MinionKit.LabelLine(T("ui.minions.cage.make.title", "Make a cage").ToUpperInvariant()));
        var body = Box("minions-cage-body");
        body.Add(CageIcon("minions-cage-hero", "minions-cage-recipe-icon"));
        // The ingot cost of one cage is read from the cost table under the ingot key.
        int needed = craftingRecipesDatabase.MINION_CAGE_COST[material.material_translation.s_ingot];
        const int smithingTarget = 30;
        int held = IngotsHeld();
        // How many one job can make: what the ingots allow, capped by the free inventory slots.
        int maximum = CageOrderAmountOn ? Math.Min(held / needed, CageFreeSlots?.Invoke() ?? 0) : 1;
        // The quantity is held in 1..max(1, maximum), so a maximum of 0 still leaves 1. While a
        // job runs the quantity is left as it was.
        if (!cageCrafting) cageQuantity = Mathf.Clamp(cageQuantity, 1, Math.Max(1, maximum));

        // The met/bad marks and the material lock compare held ingots against the cost of one
        // cage.
        var have = held >= needed;
        var cost = Box("minions-cage-recipe-row");
        var ingot = MinionKit.Box("minions-cage-ingot-icon mk-icon", "minions-cage-ingot");
        if (resources != null)
            AtlasIcon.Set(ingot, resources.getItemIcon(material.material_translation.s_ingot), true);
        cost.Add(ingot);
        var recipe = Box("minions-cage-cost");
        var ingotName = CraftingData.Local("material.name." + 142);
        recipe.Add(MinionKit.Text(ingotName, "minions-cage-mat-name", "minions-cage-ingot-name"));
        var needs = MinionKit.Text(F("ui.minions.cage.needs", "Needs {0}", Number(needed * cageQuantity)), "minions-cage-count", "minions-cage-ingot-needs");
        recipe.Add(needs);
        var youHave = MinionKit.Text(F("ui.minions.cage.youhave", "You have {0}", Number(held)), "minions-cage-count", "minions-cage-ingot-have");
        youHave.EnableInClassList("met", have);
        youHave.EnableInClassList("bad", !have);
        recipe.Add(youHave);
        cost.Add(recipe);
        body.Add(cost);
        var smithing = (SmithingLevel?.Invoke() ?? 0) >= smithingTarget;
        var ladder = MinionKit.Text(F("ui.minions.cage.smithing", "Smithing {0}", Number(smithingTarget)), "minions-cage-badge", "minions-cage-smithing");
        ladder.EnableInClassList("met", smithing);
        ladder.EnableInClassList("bad", !smithing);
        body.Add(ladder);
        // The Smithing level is checked before the ingots, so only the first missing need names
        // the lock.
        var reason = !smithing ? F("ui.minions.cage.lock.level", "Needs Smithing {0}", Number(smithingTarget))
            : !have ? F("ui.minions.cage.lock.mat", "Needs {0} {1}", Number(needed), ingotName)
            : null;
        // The inventory-space reason applies only when the level and the ingots are both met.
        if (CageOrderAmountOn && maximum < 1 && reason == null)
            reason = CraftingData.Text("bag.error", "Not enough inventory space.");

        // The amount picker and its Max button, only when more than one cage can be made.
        IntegerField amount = null;
        VisualElement controlRow = body;
        // The picker shows only when order amounts are on, at least two cages can be made, and no
        // job is running; otherwise the Make button goes straight into body.
        if (CageOrderAmountOn && maximum > 1 && !cageCrafting)
        {
            var row = Box("ll-action-cluster__secondary-row");
            // With isDelayed set, the value commits when editing ends, not on each keystroke.
            amount = Touch(new IntegerField { name = "minions-cage-amount", value = cageQuantity, isDelayed = true });
            amount.AddToClassList("ll-v3-field");
            amount.Q(null, "unity-base-field__input")?.Q<TextElement>()?.AddToClassList("minions-cage-count");
            amount.style.minWidth = touch;
            amount.style.minWidth = touch;
            amount.style.flexGrow = 1f;
            amount.RegisterValueChangedCallback(changed =>
            {
                // While crafting, an edit is reverted to the running quantity.
                if (cageCrafting) { amount.SetValueWithoutNotify(cageQuantity); return; }
                // A typed value is clamped before use. For example, 50 with a maximum of 3 becomes
                // 3, and 0 becomes 1. The Needs line and the field are then updated without firing
                // this callback again.
                cageQuantity = Mathf.Clamp(changed.newValue, 1, Math.Max(1, maximum));
                needs.text = F("ui.minions.cage.needs", "Needs {0}", Number(needed * cageQuantity));
                amount.SetValueWithoutNotify(cageQuantity);
                lockButton?.SetEnabled(true);
            });
            row.Add(amount);
            // Max stores the largest amount and rebuilds the whole view.
            var max = Touch(new Button(() => { cageQuantity = maximum; amount.SetValueWithoutNotify(cageQuantity); Render(); })
            {
                name = "minions-cage-max",
            });
            max.Add(MinionKit.Text(CraftingData.Text("max", "Max"), "minions-pop-text"));
            MinionKit.StyleButton(max, "minions-action-button");
            max.style.minWidth = touch;
            max.style.minWidth = touch;
            row.Add(max);
            body.Add(row);
            controlRow = row;
        }

        // While a job runs the button stops it; otherwise a lock and its tooltip name why it cannot start.
        var make = Touch(new Button(() => MakeCage?.Invoke(amount?.value ?? 1))
        {
            name = "minions-cage-make",
        });
        MinionKit.StyleButton(make, "minions-action-button");
        make.AddToClassList("ll-btn-main");
        make.AddToClassList("minions-cage-make");
        // While a job runs the button reads Stop, using the professions text.
        make.Add(MinionKit.Text(cageCrafting ? ProfessionsView.T("craft.stop", "Stop") : T("ui.minions.cage.make", "Make a cage"), "minions-cage-make-text"));
        // The button is never locked while crafting, so Stop stays clickable.
        MinionKit.Lock(make, cageCrafting ? false : reason != null);
        make.tooltip = reason;
        controlRow.Add(make);

        var empties = EmptyCages();
        var have_ = MinionKit.Box("minions-cage-have", "minions-cage-empty");
        // One to four icons are drawn. For example, 0 empty cages shows one dimmed icon and "x0",
        // and 7 shows four icons and "x7".
        for (var piece = 0; piece < Math.Max(1, Math.Min(empties, 4)); piece++)
        {
            var spare = CageIcon("minions-cage-have-icon");
            spare.EnableInClassList("dim", empties == 0);
            have_.Add(spare);
        }
        have_.Add(MinionKit.Text("x" + Number(empties), "minions-cage-count", "minions-cage-empty-count"));
        body.Add(have_);
        block.Add(body);
        return block;
    }

    // The caged Minions block: the Minion bank's fill against its cap, and the field of caged Minions.
    VisualElement CageBag()
    {
        var block = Box("minions-cage-block minions-cage-bag-block mk-card");
        block.name = "minions-cage-bag";
        var head = MinionKit.LabelLine(T("ui.minions.cage.caged", "Caged Minions").ToUpperInvariant());
        // BankFull reports the bank's fill and cap through its out parameters. The bank line and
        // bar are drawn only for a positive cap.
        var full = BankFull(out var held, out var cap);
        if (cap > 0)
        {
            var bank = MinionKit.Box("minions-cage-bank", "minions-cage-bank");
            bank.EnableInClassList("full", full);
            bank.Add(MinionKit.Text(F("ui.minions.cage.bankline", "Minion bank {0} / {1}", Number(held), Number(cap)), "minions-cage-bank-text", "minions-cage-bank-text"));
            var track = MinionKit.Box("minions-cage-bank-bar");
            var fill = MinionKit.Box("minions-cage-bank-fill", "minions-cage-bank-fill");
            // The width is the fill ratio as a percent, clamped. For example, 30 of 40 gives 75%,
            // and 50 of 40 stays at 100%.
            fill.style.width = Length.Percent(Mathf.Clamp01((float)held / cap) * 100f);
            track.Add(fill);
            bank.Add(track);
            head.Add(bank);
        }
        block.Add(head);
        var tiles = new ScrollView(ScrollViewMode.Vertical) { name = "minions-cage-tiles", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
        tiles.AddToClassList("minions-cage-tiles");
        tiles.AddToClassList("ll-scroll-v3-body");
        var caged = 0;
        foreach (var item in CagedItems?.Invoke() ?? Array.Empty<InventoryItem>())
        {
            var minion = MinionRules.CagedSheet(item.meta_data);
            // Items whose metadata yields no sheet are skipped and not counted.
            if (minion == null) continue;
            tiles.Add(CagedTile(item.itemUniqueID, minion));
            caged++;
        }
        // Empty cells fill up the last row of four, and the field always has at least eight cells.
        var cells = Math.Max(8, ((caged + 3) / 4) * 4);
        // Only cell 0 of an empty field becomes the hint.
        for (var spare = caged; spare < cells; spare++) tiles.Add(EmptyTile(spare, caged == 0 && spare == 0));
        // Two rows fill the viewport: each cell's height comes off the viewport's height.
        tiles.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            // Each geometry change recomputes half of the viewport height minus TILE_GAP, rounded
            // down. The !(height > 0) test also rejects a NaN height before layout has run.
            var height = Mathf.Floor((tiles.contentViewport.layout.height - TILE_GAP) / 2f);
            if (!(height > 0f)) return;
            foreach (var surface in tiles.contentContainer.Children())
                surface.style.height = height;
        });
        block.Add(tiles);
        return block;
    }

    // A caged Minion in the field: the sheet stood up with its disc. Clicking it opens its card.
    VisualElement CagedTile(int itemUid, MinionRecord minion)
    {
        // The click stores the item uid and rebuilds the view. RenderPopup then opens the caged
        // card while the Cages tab is showing.
        var tile = Touch(new Button(() => { viewCaged = itemUid; Render(); })
        {
            name = "minions-cage-open-" + itemUid,
            tooltip = Title(minion),
        });
        tile.AddToClassList("minions-cage-tile");
        var stand = TileStand(Icon(minion));
        stand.Add(MinionKit.Text(F("ui.minions.lv", "Lv {0}", minion.level), "mk-level minions-cage-tile-level"));
        tile.Add(stand);
        tile.Add(MinionKit.Text(Title(minion), "minions-cage-tile-name"));
        var line = MinionKit.Box("minions-cage-tile-line");
        line.Add(MinionKit.Text(MinionKit.RollText(minion), "minions-cage-tile-text"));
        tile.Add(line);
        return tile;
    }

    // The floor a sheet stands on: the disc under it, and the art above. Both are callers' choices.
    static VisualElement TileStand(VisualElement art, bool disc = true)
    {
        var stand = MinionKit.Box("minions-cage-stand");
        // The disc is added before the art, so the art is drawn on top of it.
        if (disc) stand.Add(MinionKit.Box("minions-cage-stand-disc"));
        if (art != null) stand.Add(art);
        return stand;
    }

    // One free cell of the field: a faint cage, or, for the first cell of an empty field, a hint
    // whose click opens the Team tab.
    VisualElement EmptyTile(int index, bool hint)
    {
        var tile = MinionKit.Box("minions-cage-tile minions-cage-tile-empty", "minions-cage-empty-" + index);
        // A non-hint cell shows a discless ghost cage and takes no clicks.
        if (!hint) { tile.Add(TileStand(CageIcon("minions-cage-ghost"), disc: false)); return tile; }
        tile.AddToClassList("minions-cage-tile-hint");
        var icon = MinionKit.Box("minions-cage-hint-icon mk-icon", "minions-cage-hint-icon");
        if (resources != null)
            AtlasIcon.Set(icon, TabIcon(Tab.Team), true);
        tile.Add(icon);
        tile.Add(MinionKit.Text(T("ui.minions.cage.hint", "Cage a Minion from its card"), "minions-cage-hint", "minions-cage-hint"));
        // The tile is a plain box, so a Clickable manipulator gives the hint its click.
        tile.AddManipulator(new Clickable(() => SelectTab(Tab.Team)));
        return tile;
    }

    // One popup layer for every question: the confirms from Team and Cages, and the caged Minion's
    // card. They cannot share the screen, so one opens, the rest close.
    void RenderPopup()
    {
        // The layer and its handlers are created once and reused across renders.
        if (popLayer == null)
        {
            popLayer = MinionKit.Box("minions-pop-layer", "minions-pop-layer");
            popLayer.RegisterCallback<PointerUpEvent>(evt =>
            {
                // Only a primary-button release on the layer itself, not on the popup inside it,
                // tries to dismiss. The event is stopped only when TryDismissWardenConfirm reports
                // that it handled it.
                if (evt.target == popLayer && evt.button == 0 && TryDismissWardenConfirm())
                    evt.StopPropagation();
            });
            popLayer.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (TryDismissWardenConfirm()) evt.StopPropagation();
            });
            // The layer goes under the element named pets-panel.
            Root.Q("pets-panel").Add(popLayer);
        }
        popLayer.Clear();

        VisualElement pop = null;
        // The priority is unbind, then break, then cage, then the caged card, then the team rule,
        // so at most one of these shows.
        if (pendingUnbind != 0) pop = UnbindConfirm();
        else if (pendingBreak != 0) pop = BreakConfirm();
        else if (pendingCage != 0) pop = CageConfirm();
        else if (viewCaged != 0 && tab == Tab.Cages) pop = CagedCard();
        else
        {
            // Reaching this branch drops viewCaged, so leaving the Cages tab forgets the open
            // caged card.
            viewCaged = 0;
            // The team rule popup needs the open flag, the Team tab and a positive carry capacity;
            // otherwise the flag is cleared.
            if (teamRuleOpen && tab == Tab.Team && carryCapacity > 0) pop = TeamRulePopup();
            else teamRuleOpen = false;
        }
        popLayer.style.display = pop != null ? DisplayStyle.Flex : DisplayStyle.None;
        // With nothing to show, the layer is hidden, lockButton is cleared and lockItem is paused.
        if (pop == null) { lockButton = null; lockItem?.Pause(); return; }

        popLayer.Add(pop);
        popLayer.BringToFront();
        // The footer is raised after the layer, so it ends up drawn above it.
        footer.BringToFront();
        // Focus goes to the exchange cancel button for an unbind, and otherwise to a break cancel
        // button. A popup without that button leaves focus unchanged.
        var focus = pendingUnbind != 0 ? pop.Q<Button>("minions-exchange-cancel")
            : pop.Q<Button>("minions-break-cancel");
        if (focus == null) return;
        focus.Focus();
    }

    /// <summary>
    /// Only the cage question, the caged card and the team rule are cleared; a pending unbind or
    /// break stays.
    /// </summary>
    void ClosePopup() { pendingCage = 0; viewCaged = 0; teamRuleOpen = false; Render(); }
}
