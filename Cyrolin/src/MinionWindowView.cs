/*
 * Builds the Bank tab of the minion window: a paged catalogue of minion kinds split into a wild
 * part and a special part, plus a popup that lists one kind's owned minions. RenderCatalogue draws
 * the grid, and each kind tile calls OpenKind, which stores the chosen kind, picked uid and row
 * page in fields. RenderBankPopup rebuilds the popup from those fields every time it runs. Counts
 * and orderings are recomputed from the loaded book on each call rather than cached.
 * CloseBankPopup and TryDismissBankPopup reset the same fields, and the popup hides itself when
 * the kind is cleared, the tab is not Bank, or the kind must be owned and none is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class MinionWindowView
{
    /// <summary>
    /// Read by RenderCatalogue to decide whether to show the far-away note; when no callback is
    /// set, AtWarden decides instead.
    /// </summary>
    public Func<bool> AtMinionBank;
    public bool CarryOn;
    public Func<int, int, bool> CarryMinion;
    /// <summary>
    /// When unset, no minion counts as carried. Carried also requires CarryOn, while OpenKind and
    /// CarriedMinions only check that this is set.
    /// </summary>
    public Predicate<MinionRecord> IsCarried;
    public int CarryCapacity;

    VisualElement bankHost, bankPopup;
    /// <summary>
    /// A bankKind of zero means no popup is open. bankPick holds a minion uid, not an index.
    /// bankPartPage pages the catalogue grid and bankRowPage pages the popup rows.
    /// </summary>
    int bankPart, bankPartPage, bankKind, bankPick, bankRowPage;
    /// <summary>
    /// While set, RenderBankPopup shows SwapPopup instead of the kind list, and Back clears it
    /// before closing the popup.
    /// </summary>
    bool bankSwap;
    int bankSwapPick;
    /// <summary>
    /// The role filter value meaning no filter; any other value is cast to MinionRules.Role.
    /// </summary>
    public const int BankRoleAll = -1;
    public const int BankColumns = 9;
    public const int BankRows = 3;
    public const int BankPopupRows = 4;
    public const int BankPopupRowsWithLooks = 3;

    int pendingCage;
    bool cageCrafting;
    int viewCaged;
    bool readOnlyCard;
    VisualElement cagesHost, popLayer;
    const int TILE_COLUMNS = 4;
    const int TILE_ROWS = 2;
    const float TILE_GAP = 14f;
    const int EMPTY_CAGE_ICONS = 4;
    public const int VALUABLE_LEVEL = 50;
    public const int VALUABLE_BORN_SUM = 87;
    public const int SEED_NEAR_PERCENT = 80;
    public const int LOCK_SECONDS = 3;
    int pendingUnbind, pendingBreak;
    float lockUntil;
    Button lockButton;
    IVisualElementScheduledItem lockItem;
    public Action<int> BuyAwakeningSlot;
    const int SUMMON_CLIP = 11;
    const int LOOP_MINION = 508;
    const int LOOP_MONSTER = 359;
    VisualElement seedsHost;
    IVisualElementScheduledItem summonItem;
    VisualElement revealSeed, revealBurst, revealSprite;
    const int REVEAL_FLASH = 4;
    const int REVEAL_APPEAR = 7;
    const int REVEAL_SUMMON = 11;
    IVisualElementScheduledItem revealItem;
    float revealStart;
    IVisualElementScheduledItem pulseItem;
    int pulseTick;
    const string KNOWN_SEEDS = "minions.known.seeds.";
    const string KNOWN_MINIONS = "minions.known.minions.";
    static string knownAccount;
    public Func<string> Account;
    int revealShown;
    const string GEM_ICON = "7701";
    VisualElement treatPop;
    IVisualElementScheduledItem treatCountdown;
    public const string ABILITY_RULE_FALLBACK = "While this Minion is out and still up, its passive is always on. In a fight, its abilities take turns, about one every {0} s.";
    const string TRINKET_GLYPH = "items_glyph_neck";
    const float STAND_FEET = 40f;

    readonly list_of_resourcesDB resources;
    readonly Action<int, string> rename;
    readonly Action<int[]> setOut;
    readonly ScrollView list, sheet;
    readonly VisualElement details, cardHost, actionBar, teamPlaces;

    public Func<bool> NearMinionBank;
    public Func<bool> OpenMinionBank;
    public Action<int> MoveToMinionBank;
    readonly Label heading, footer;
    MinionBookData book;
    public enum Tab { Team, Seeds, Cages, Bank }
    Tab tab;
    bool tabChosen;
    int selected;
    int revealRenameUid;
    TextField nameField;
    int sheetUid;
    string sheetKey;
    bool fightView;
    Image sprite;
    VisualElement stand;
    Sprite[] frames;
    int frameKind, frameKindShown, frameRequest, frameTick;
    IVisualElementScheduledItem animation;
    public Action<int> BuyCarryPlace;
    public bool CageOn;
    public bool SpecialStatsOn;
    public bool WildSeedsOn;
    public bool WildFightPowerOn;
    public bool TunedPassivesOn;
    public Func<InventoryItem[]> CagedItems;
    public Action<int> MakeCage;
    public Func<int> CageFreeSlots;
    public bool CageOrderAmountOn;
    public Action<int> CageMinion;
    public Action<int> OpenCage;
    public bool CookingOn;
    public bool AtWarden;
    public Action<int> BreakSeed;
    public Action<int, int> Unbind;
    public Action<int, material.material_translation> Infuse;
    public Func<material.material_translation, int> DraughtHeld;
    public Func<int> SmithingLevel;
    const int FRAME_W = 60;
    const int FRAME_H = 64;
    const float NARROW_UNITS = 1900f;
    // The card header's role row narrows below this width while narrowTween is positive; nothing
    // sets narrowTween yet, so the row keeps its wide layout.
    const float RoleBreakWidth = 640f;
    const string narrowRole = "minions-role-narrow";
    float narrowTween;
    const int IDLE_DOWN_CLIP = 4;
    const int FRAME_MS = 125;
    public bool TreatsOn;
    public Func<int, InventoryItem> TreatItem;
    public Func<int, int> TreatCount;
    public Action<int, int, int> UseTreat;
    float bookAt;
    public static int LastRuleVersion;
    bool teamRuleOpen;

    /// <summary>
    /// Created on first use and inserted directly after the list in the list's parent column, so
    /// later calls return the same element and RenderCatalogue only clears its children. The list
    /// must already have a parent.
    /// </summary>
    VisualElement BankHost()
    {
        if (bankHost != null) return bankHost;
        bankHost = MinionKit.Box("minions-bank", "minions-bank");
        var column = list.parent;
        column.Insert(column.IndexOf(list) + 1, bankHost);
        return bankHost;
    }

    /// <summary>The Bank tab's parts: wild kinds, then special kinds.</summary>
    IList<MinionRules.Body> PartKinds(int part)
    {
        // Part 1 is the special part; any other value gives the wild kinds.
        if (part == 1)
        {
            var family = MinionRules.SpecialKinds(WildSeedsOn);
            // Kind 521 joins the special kinds once one is owned.
            const int GemDrakeEgg = 521;
            // While none of kind 521 is owned, the family is returned as is. Otherwise Append and
            // ToArray build a new array rather than adding to the returned list.
            if (KindCount(GemDrakeEgg) <= 0) return family;
            return family.Append(MinionRules.BodyOf(GemDrakeEgg)).ToArray();
        }
        return MinionRules.WildKinds(WildSeedsOn);
    }

    /// <summary>A part's kinds, narrowed to one role when the filter is on.</summary>
    IList<MinionRules.Body> ShownKinds(int part)
    {
        var kinds = PartKinds(part);
        if (bankRole == BankRoleAll) return kinds;
        // Keeps kinds whose Types contain the chosen role, so a kind with several types appears
        // under each of its roles.
        return kinds.Where(body => System.Array.IndexOf(body.Types, (MinionRules.Role)bankRole) >= 0).ToArray();
    }

    /// <summary>The catalogue's role filter.</summary>
    Button RoleFilterButton()
    {
        // A cycler: All, then each of the game's roles by enum value.
        var button = new Button(() =>
        {
            // Steps through the role values and wraps back to All. With five role icons, for
            // example, it goes -1, 0, 1, 2, 3, 4, then -1 again. The page resets because the
            // filtered list can have fewer pages, and the popup closes because its kind may be
            // filtered out.
            bankRole = bankRole + 1 < RoleIcons.Length ? bankRole + 1 : BankRoleAll;
            bankPartPage = 0;
            CloseBankPopup();
            Render();
        })
        { name = "minions-bank-role" };
        button.text = bankRole == BankRoleAll ? T("ui.minions.bank.role.all", "All types") : RoleName((MinionRules.Role)bankRole);
        var element = Touch(button);
        MinionKit.StyleButton(element, "minions-use-tab");
        // Marked selected only while a role filter is active.
        element.EnableInClassList("ll-tab-selected", bankRole != BankRoleAll);
        return element;
    }

    void RenderCatalogue()
    {
        var host = BankHost();
        host.Clear();
        var header = MinionKit.LabelLine(T("ui.minions.tab.bank", "Bank").ToUpperInvariant());
        var kinds = ShownKinds(bankPart);
        const int perPage = BankColumns * BankRows;
        // With 30 kinds this is ceil(30 / 27) = 2 pages. With no kinds it still gives 1 page, so
        // the clamp range 0..pages-1 stays valid.
        var pages = Mathf.Max(1, Mathf.CeilToInt((float)kinds.Count / perPage));
        // A part or filter change can leave the stored page past the end, so it is pulled back
        // into range here.
        bankPartPage = Mathf.Clamp(bankPartPage, 0, pages - 1);
        if (pages > 1)
        {
            var head = Pager("minions-bank-prev", "minions-bank-next", bankPartPage, pages, step =>
            {
                bankPartPage += step;
                Render();
            });
            head.AddToClassList("minions-bank-pager-head");
            header.Add(head);
        }
        header.Add(RoleFilterButton());
        var parts = MinionKit.Box("mk-seg", "minions-bank-parts");
        parts.Add(PartButton(0));
        parts.Add(PartButton(1));
        header.Add(parts);
        host.Add(header);
        var grid = MinionKit.Box("minions-bank-grid", "minions-bank-grid");
        for (var row = 0; row < BankRows; row++)
        {
            var line = MinionKit.Box("minions-bank-row", "minions-bank-row-" + row);
            for (var column = 0; column < BankColumns; column++)
            {
                // Index into the filtered kinds. For example, page 1, row 2, column 3 gives 27 +
                // 18 + 3 = 48. Slots past the end get empty gap boxes, so every page keeps its 3
                // by 9 shape.
                var item = bankPartPage * perPage + row * BankColumns + column;
                line.Add(item < kinds.Count ? KindTile(kinds[item]) : MinionKit.Box("minions-bank-tile minions-bank-gap"));
            }
            grid.Add(line);
        }
        host.Add(grid);
        // Shown only while carry is on and the player is not at a bank, or at the Soul Warden when
        // no bank callback is set.
        if (CarryOn && !(AtMinionBank?.Invoke() ?? AtWarden))
            host.Add(MinionKit.Text(T("ui.minions.bank.far.note", "Carry works only at the Soul Warden or a bank. The Remote bank does not count."), "mk-note minions-bank-far", "minions-bank-far"));
        // The popup is redrawn after the grid so an open popup picks up new counts. It also
        // re-checks whether its kind may still be shown.
        RenderBankPopup();
    }

    string PartLabel(int part)
    {
        var kinds = PartKinds(part);
        // Counts kinds with at least one minion, not minions, so the label reads like "Wild 3 /
        // 20".
        var owned = kinds.Count(body => KindCount(body.Id) > 0);
        return part == 1
            ? F("ui.minions.bank.special", "Special {0} / {1}", owned, kinds.Count)
            : F("ui.minions.bank.wild", "Wild {0} / {1}", owned, kinds.Count);
    }

    Button PartButton(int part)
    {
        var button = new Button(() =>
        {
            bankPart = part;
            bankPartPage = 0;
            CloseBankPopup();
            Render();
        }) { name = "minions-bank-part-" + part };
        button.text = PartLabel(part);
        var element = Touch(button);
        MinionKit.StyleButton(element, "minions-use-tab");
        element.EnableInClassList("ll-tab-selected", bankPart == part);
        return element;
    }

    VisualElement Pager(string previous, string next, int page, int pages, Action<int> turn)
    {
        var box = MinionKit.Box("minions-bank-pager", "minions-bank-pager");
        // The previous button is disabled on the first page and the next button on the last page.
        // Each calls turn with a step of -1 or +1.
        box.Add(PagerButton(previous, "◀", page > 0, () => turn(-1)));
        box.Add(MinionKit.Text(F("ui.minions.bank.page", "Page {0} / {1}", page + 1, pages), "minions-bank-page", null));
        box.Add(PagerButton(next, "▶", page + 1 < pages, () => turn(1)));
        return box;
    }

    Button PagerButton(string name, string glyph, bool on, Action action)
    {
        var button = new Button(action) { name = name, text = glyph };
        var element = Touch(button);
        MinionKit.StyleButton(element, "minions-use-tab");
        element.SetEnabled(on);
        return element;
    }

    int KindCount(int body)
    {
        var n = 0;
        // A missing book counts as zero minions, and null entries are skipped.
        foreach (var minion in book?.minions ?? System.Array.Empty<MinionRecord>())
            if (minion != null && minion.body == body) n++;
        return n;
    }

    /// <summary>Whether any minion of this kind wears the given sheet.</summary>
    bool KindHasColour(int body, int colour)
    {
        foreach (var minion in book?.minions ?? System.Array.Empty<MinionRecord>())
            if (minion != null && minion.body == body && minion.colour == colour) return true;
        return false;
    }

    static IEnumerable<MinionRecord> Strongest(IEnumerable<MinionRecord> minions)
        // Level first; at equal level the higher born total, then the lower uid. The result is then
        // grouped by kind, each kind in the order its strongest minion came.
        => minions.OrderByDescending(minion => minion.level)
            .ThenByDescending(minion => MinionRules.BornSum(minion))
            .ThenBy(minion => minion.uid).GroupBy(minion => minion.body).SelectMany(kind => kind);

    /// <summary>One kind's minions, strongest first, as the page and the tile order them.</summary>
    MinionRecord[] KindMinions(int body)
        => Strongest((book?.minions ?? System.Array.Empty<MinionRecord>())
            .Where(minion => minion != null && minion.body == body)).ToArray();

    /// <summary>Whether carry is on and the host reports this minion as carried.</summary>
    bool Carried(MinionRecord minion) => CarryOn && (IsCarried?.Invoke(minion) ?? false);

    VisualElement CarriedMark(string name)
    {
        var mark = MinionKit.Box("minions-bank-paw mk-icon", name);
        if (resources != null) AtlasIcon.Set(mark, TabIcon(Tab.Team), true);
        return mark;
    }

    /// <summary>
    /// Returns nothing when IsCarried is unset. Unlike Carried, it does not check CarryOn.
    /// </summary>
    MinionRecord[] CarriedMinions()
        => IsCarried == null ? System.Array.Empty<MinionRecord>()
            : Strongest((book?.minions ?? System.Array.Empty<MinionRecord>())
                .Where(minion => minion != null && IsCarried(minion))).ToArray();

    /// <summary>One kind tile: the kind's portrait, dark when none is owned. Owned kinds add a dot
    /// per sheet, the count and the carried mark.</summary>
    Button KindTile(MinionRules.Body body)
    {
        var count = KindCount(body.Id);
        var tile = Touch(new Button(() => OpenKind(body.Id)) { name = "minions-bank-kind-" + body.Id });
        tile.AddToClassList("mk-slot");
        tile.AddToClassList("minions-bank-tile");
        tile.AddToClassList("minions-bank-kind");
        tile.AddToClassList(count > 0 ? "owned" : "dark");
        tile.Add(KindPortrait(body.Id, count == 0));
        // Unowned tiles stop after the portrait, so they get no sheet dots, count or carried mark.
        if (count == 0) return tile;
        var dots = MinionKit.Box("minions-bank-dots", "minions-bank-dots-" + body.Id);
        var sheets = MinionRules.SheetCount(body.Id);
        for (var sheet = 0; sheet < sheets; sheet++)
        {
            var dot = MinionKit.Box("minions-bank-dot", "minions-bank-dot-" + body.Id + "-" + sheet);
            // A kind with a single sheet always has its dot lit. Otherwise a dot is lit when some
            // owned minion of the kind has that colour index.
            dot.EnableInClassList("on", sheets == 1 || KindHasColour(body.Id, sheet));
            dots.Add(dot);
        }
        tile.Add(dots);
        tile.Add(MinionKit.Text("x" + count, "minions-bank-count", "minions-bank-count-" + body.Id));
        // The mark appears if any minion of the kind is carried, using Carried, so it never shows
        // while CarryOn is false.
        if (KindMinions(body.Id).Any(Carried)) tile.Add(CarriedMark("minions-bank-paw-" + body.Id));
        return tile;
    }

    /// <summary>The portrait of one kind from its first sheet; a dark one gets the shape class and
    /// the veil on top.</summary>
    VisualElement KindPortrait(int body, bool dark)
    {
        var stack = MinionKit.Box("minions-team-portrait");
        stack.Add(MinionKit.Box("minions-cage-stand-disc"));
        var fixture = Box("minions-icon");
        // Looks up sprites by "ui_pet_" plus the kind's first sheet. When resources or sprites are
        // missing, the fixture stays blank.
        var sprites = resources == null
            ? null : resources.get_pet_ui_sprites("ui_pet_" + MinionRules.SheetOf(body, 0));
        if (sprites != null && sprites.Length > 0) PixelPetShopArt.Set(fixture, sprites[0], true);
        stack.Add(fixture);
        if (!dark) return stack;
        fixture.AddToClassList("minions-bank-shape");
        stack.Add(MinionKit.Box("minions-bank-veil", "minions-bank-veil-" + body));
        return stack;
    }

    /// <summary>
    /// Kind 521 and wild kinds can only be opened when owned. Other special kinds open even with
    /// none owned and then show EventKindPopup.
    /// </summary>
    bool KindRequiresOwnership(MinionRules.Body kind)
        => kind.Id == 521 || MinionRules.IsWild(kind, WildSeedsOn);

    void OpenKind(int body)
    {
        var kind = MinionRules.BodyOf(body);
        if (kind == null
            || (KindCount(body) == 0 && KindRequiresOwnership(kind))) return;
        bankKind = body;
        bankPick = 0;
        bankRowPage = 0;
        bankSwap = false;
        bankSwapPick = 0;
        var list = KindMinions(body);
        if (list.Length > 0)
        {
            // The first pick is the strongest minion that is not carried; if all are carried, or
            // carry is off, it is the strongest overall.
            var pick = CarryOn && IsCarried != null
                ? list.FirstOrDefault(m => !IsCarried(m)) : null;
            pick = pick ?? list[0];
            bankPick = pick.uid;
            // Integer division finds the page holding the pick. With four rows per page, a pick at
            // index 5 lands on page 1.
            bankRowPage = System.Array.IndexOf(list, pick) / PopupRows(body);
        }
        RenderBankPopup();
    }

    void CloseBankPopup()
    {
        // Returns early when nothing is open, so closing twice does not redraw.
        if (bankKind == 0) return;
        bankKind = 0; bankPick = 0; bankRowPage = 0; bankSwap = false; bankSwapPick = 0;
        RenderBankPopup();
    }

    /// <summary>Back closes the innermost part first: the swap view, then the popup.
    /// The host checks here before the window, or Back would close everything at once.</summary>
    internal bool TryDismissBankPopup()
    {
        if (bankKind == 0) return false;
        // Closes only the swap view and keeps the kind, pick and pages, so the kind list comes
        // back as it was.
        if (bankSwap) { bankSwap = false; bankSwapPick = 0; RenderBankPopup(); }
        else CloseBankPopup();
        return true;
    }

    void RenderBankPopup()
    {
        if (bankPopup == null)
        {
            bankPopup = MinionKit.Box("minions-pop-layer", "minions-bank-pop-layer");
            // Closes only on a primary-button release whose target is the backdrop layer itself.
            // Clicks inside the popup target its children and leave it open.
            bankPopup.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (evt.target == bankPopup && evt.button == 0) { CloseBankPopup(); evt.StopPropagation(); }
            });
            // The layer is built once and added to the pets-panel element, which must exist under
            // Root.
            Root.Q("pets-panel").Add(bankPopup);
        }
        bankPopup.Clear();
        // Leaving the Bank tab makes the kind null here, which clears bankKind and hides the layer
        // on this render.
        var kind = bankKind == 0 || tab != Tab.Bank ? null : MinionRules.BodyOf(bankKind);
        if (kind == null || (KindCount(kind.Id) == 0 && KindRequiresOwnership(kind)))
        {
            bankKind = 0;
            bankPopup.style.display = DisplayStyle.None;
            return;
        }
        bankPopup.style.display = DisplayStyle.Flex;
        // Zero owned can only reach here for kinds that do not require ownership; those get the
        // event popup. Owned kinds get either the swap view or the minion list.
        bankPopup.Add(KindCount(kind.Id) == 0 ? EventKindPopup(kind)
            : bankSwap ? SwapPopup() : KindPopup(kind));
        // The footer is brought to the front after the layer so it stays above the popup backdrop.
        bankPopup.BringToFront();
        footer.BringToFront();
    }

    VisualElement KindPopup(MinionRules.Body body)
    {
        var kinds = KindMinions(body.Id);
        var rows = PopupRows(body.Id);
        // Uses the same page math as the catalogue. For example, 9 minions at 4 rows per page give
        // 3 pages.
        var pages = Mathf.Max(1, Mathf.CeilToInt((float)kinds.Length / rows));
        bankRowPage = Mathf.Clamp(bankRowPage, 0, pages - 1);
        var frame = ConfirmFrame("minions-bank-pop", "minions-confirm minions-bank-pop minions-bank-wide",
            T("item.name." + body.Id, "Minion"), out var stack);
        if (ShowsLooks(body.Id)) stack.Add(LooksStrip(body.Id));
        stack.Add(BornHead());
        var page = kinds.Skip(bankRowPage * rows).Take(rows).ToArray();
        // After a page turn the old pick may sit on another page. The pick then moves to the first
        // uncarried minion on the new page, or to its first row.
        if (page.Length > 0 && !page.Any(m => m.uid == bankPick))
            bankPick = (page.FirstOrDefault(m => !Carried(m)) ?? page[0]).uid;
        var box = MinionKit.Box("minions-bank-rows", "minions-bank-rows");
        foreach (var minion in page) box.Add(KindRow(minion));
        stack.Add(box);
        if (pages > 1)
            stack.Add(Pager("minions-bank-row-prev", "minions-bank-row-next", bankRowPage, pages, step =>
            {
                bankRowPage += step;
                RenderBankPopup();
            }));
        // The carry and close buttons are added after the rows and pager, so they sit at the
        // bottom of the frame.
        frame.Add(BankButtons(T("ui.minions.bank.carry", "Carry"), T("ui.close", "Close"), CloseBankPopup));
        return frame;
    }

    /// <summary>Rows per popup page: three when the look strip shows, else four.</summary>
    int PopupRows(int body) => ShowsLooks(body) ? 3 : 4;

    /// <summary>The look strip shows for kinds with a second sheet, once wild seeds are on.</summary>
    bool ShowsLooks(int body) => WildSeedsOn && MinionRules.HasSecondSheet(body);

    /// <summary>One slot per sheet the kind has, lit for the owned ones; missing sheets stay shown.</summary>
    VisualElement LooksStrip(int body)
    {
        var strip = MinionKit.Box("minions-bank-looks", "minions-bank-looks");
        var sheets = MinionRules.SheetCount(body);
        for (var sheet = 0; sheet < sheets; sheet++)
        {
            var owned = KindHasColour(body, sheet);
            var key = MinionRules.ColourKey(body, sheet);
            var fixture = Box("minions-icon");
            var sprites = resources == null
                ? null : resources.get_pet_ui_sprites("ui_pet_" + MinionRules.SheetOf(body, sheet));
            if (sprites != null && sprites.Length > 0) PixelPetShopArt.Set(fixture, sprites[0], true);
            // The slot's label names the look; without a colour key it shows a star.
            var label = key == null ? "★" : T(key, key.Substring(key.LastIndexOf('.') + 1));
            var stack = Touch(MinionKit.Slot(null, fixture, label, null, false,
                "minions-bank-look-" + body + "-" + sheet));
            // Set so the slot receives pointer events itself.
            stack.pickingMode = PickingMode.Position;
            stack.AddToClassList("minions-bank-look");
            stack.AddToClassList(owned ? "owned" : "missing");
            var dot = MinionKit.Box("minions-bank-dot", "minions-bank-look-dot-" + body + "-" + sheet);
            dot.EnableInClassList("on", owned);
            stack.Add(dot);
            strip.Add(stack);
        }
        return strip;
    }

    const int BAR_MAX = 240;
    // The head row of the popup: one icon cell per stat.
    static VisualElement BornHead()
    {
        var box = MinionKit.Box("minions-bank-born minions-bank-born-head", "minions-bank-born-head");
        // One cell per stat, four in all, so StatIcons must hold at least four entries.
        for (var col = 0; col < 4; col++)
        {
            var cell = MinionKit.Box("minions-bank-born-cell");
            var icon = MinionKit.Box("minions-reveal-born-icon mk-icon");
            StatIconCatalog.ApplyIcon(icon, StatIcons[col]);
            cell.Add(icon);
            box.Add(cell);
        }
        return box;
    }
}
