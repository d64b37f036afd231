/*
 * Drives a UI Toolkit panel. The constructor finds named elements under a host, builds one
 * clickable row for each id in ProfessionsModel.Ids and writes the localized text. Show stores a
 * runtime snapshot, and Refresh pushes it into the rows and the total and limit labels, then calls
 * RefreshDetail. RefreshDetail rebuilds the detail pane only when its inputs or its unlock list
 * differ from the last build. Paging state, the open tab, the guide flag and the single-row mode
 * are shared fields that Select, the tab buttons and SetViewport reset. SetViewport must be fed
 * screen metrics before touch targets and margins follow the UI scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using static ArmoryLocalizationHelper;

/// <summary>
/// Professions window: lists every skill with its level, limit and XP bar, and
/// shows the selected skill's unlocks, skin reward and guide.
/// All numbers flow through
/// ProfessionRules/ProfessionsModel. Locked things are painted locked rather
/// than hidden, and the detail pane marks skills that open in a later update.
/// </summary>
public sealed class ProfessionsView
{
    public VisualElement Root { get; }
    /// <summary>
    /// Starts on "mining", so the first Refresh builds the mining detail and that row carries the
    /// selected class from BuildRows.
    /// </summary>
    public string Selected { get; private set; } = "mining";

    /// <summary>
    /// Maps each profession id to its row widgets and the last row values drawn, so UpdateRow can
    /// skip labels whose numbers did not change.
    /// </summary>
    private readonly Dictionary<string, RowElements> rows =
        new Dictionary<string, RowElements>();
    private readonly ScrollView list;
    private readonly VisualElement detail;
    private readonly Button close;
    private readonly Label title;
    private readonly Label listHeading;
    private readonly Label total;
    private readonly Label cap;
    /// <summary>
    /// Last total and limit values written to the header labels; null means the label was left
    /// blank because data was missing.
    /// </summary>
    private int? displayedTotal;
    private int? displayedCap;
    /// <summary>
    /// Snapshot of everything BuildDetail depends on apart from the unlock list; RefreshDetail
    /// compares a fresh tuple field by field against it to decide whether to rebuild.
    /// </summary>
    private (string selected, bool shown, int level, int cap, int? raiseTier, bool live, bool infusion,
        (bool fishing, bool herbalism, bool tailoring, bool smelt, bool kits, bool stations)) detailInputs;
    /// <summary>
    /// Unlock list used for the last detail build; null when the pane last showed the not-loaded
    /// note.
    /// </summary>
    private List<ProfessionsModel.Unlock> detailUnlocks;

    private ProfessionData data;
    private int highestTier;
    private bool showNextUnlocks;
    /// <summary>
    /// Zero-based page of unlock tiles within the active tab; its meaning depends on the page size
    /// chosen by singleRowTextFactor.
    /// </summary>
    private int unlockPage;
    /// <summary>
    /// Set to the UI text factor once FitUnlockPage finds two tile rows do not fit; while set,
    /// pages hold five tiles instead of ten.
    /// </summary>
    private float? singleRowTextFactor;
    /// Smallest side of every specced touch target at UI scale 1.
    public const float TouchPixels = 52f;
    private bool gatheringOpen;
    private bool infusionOn;
    private PotionInfusionData knownRecipes;
    private bool smithingOn;
    private bool alchemyOn;
    private bool smeltOn;
    private bool kitsOn;
    private bool tailoringOn;
    private bool cookingOn;
    private FishingData fishing;
    private bool guideOpen;

    // One list row slot, in professions-window units.
    private const float RowUnits = 76f;
    private const float TileSlot = 72f;
    /// <summary>
    /// Minimum side for tabs, the page button and the guide close button in panel units; it stays
    /// at TouchPixels until SetViewport computes it from the scale.
    /// </summary>
    private float unlockTouch = TouchPixels;
    private const int TILES_PER_ROW = 5;
    private const int TILES_PER_PAGE = 10;
    /// <summary>
    /// Map ids whose display names fill the station line; ids with no name from
    /// ProfessionsModel.MapName are dropped.
    /// </summary>
    private static readonly string[] StationMaps =
    {
        "18_harbour", "7_S1", "21_v2_new_rynthia"
    };
    public bool StationsOn { get; set; }

    /// <summary>
    /// Every key is looked up under the "ui.prof." prefix, with the given English text used when no
    /// translation exists.
    /// </summary>
    public static string T(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.prof." + key, fallback);
    }

    /// <summary>
    /// Returns an empty string when stations are off, when the id does not parse case-insensitively
    /// as a ProfessionSkill, or when that skill has no station. Otherwise it returns a leading
    /// newline plus the station name and the joined town names, so it can be appended straight onto
    /// the Does text.
    /// </summary>
    public string StationLine(string id)
    {
        ProfessionSkill skill;
        if (!StationsOn || !Enum.TryParse(id, true, out skill)) return "";
        CraftingStations.Station station = CraftingStationVisual.ForSkill(skill);
        if (station == CraftingStations.Station.None) return "";
        string maps = string.Join(", ", StationMaps.Select(ProfessionsModel.MapName)
            .Where(name => !string.IsNullOrEmpty(name)));
        return "\n" + string.Format(
            T("station.towns", "{0}: {1}"), CraftingStationVisual.Name(station), maps);
    }

    private bool Known => data != null;
    /// <summary>
    /// Fishing rows are always treated as loaded, so they draw values even before Show supplies
    /// skill data.
    /// </summary>
    private bool FishKnown => true;

    public ProfessionsView(VisualElement host, Action onClose)
    {
        Root = host.Q("professions");
        title = Root.Q<Label>("prof-title");
        listHeading = Root.Q<Label>("prof-list-heading");
        total = Root.Q<Label>("prof-total");
        cap = Root.Q<Label>("prof-cap");
        list = Root.Q<ScrollView>("prof-list");
        detail = Root.Q("prof-detail");
        close = Root.Q<Button>("prof-close");

        // Rich text is turned off on every label already in the template, so markup inside
        // localized strings shows literally.
        foreach (Label label in Root.Query<Label>().ToList())
            label.enableRichText = false;
        InventoryPresentation.SlimScroll(list);

        close.clicked += onClose;
        // Cancel navigation closes the window and stops propagation so the same cancel does not
        // also reach parent handlers.
        Root.RegisterCallback<NavigationCancelEvent>(
            _ => { onClose(); _.StopPropagation(); }, TrickleDown.NoTrickleDown);
        PanelWindowSizing.HeaderHelp(title, () => SetGuide(!guideOpen));
        // Rows must exist before RefreshText, because it writes row names and its Refresh walks
        // the rows dictionary.
        BuildRows();
        RefreshText();
    }

    /// Stores the current runtime snapshot and refreshes values shown while
    /// the window stays open. Missing data displays unknown instead of zero.
    public void Show(ProfessionData skills, int tier, FishingData fish, bool gathering,
        bool infusion = false, PotionInfusionData recipes = null, bool smithing = false,
        bool alchemy = false, bool smelt = false, bool kits = false, bool tailoring = false,
        bool cooking = false)
    {
        data = skills;
        highestTier = tier;
        fishing = fish;
        gatheringOpen = gathering;
        infusionOn = infusion;
        knownRecipes = recipes;
        smithingOn = smithing;
        alchemyOn = alchemy;
        smeltOn = smelt;
        kitsOn = kits;
        tailoringOn = tailoring;
        cookingOn = cooking;
        Refresh();
    }

    /// <summary>
    /// Creates one button row per profession in ProfessionsModel.Ids order and records its widgets
    /// in rows.
    /// </summary>
    private void BuildRows()
    {
        foreach (string id in ProfessionsModel.Ids)
        {
            // Copies the loop variable so each click handler selects its own id.
            string current = id;
            Button row = RowButton("prof-row-" + id, Icon(id), () => Select(current));
            // The level text wraps INSIDE row-text, never as a flex sibling.

            VisualElement text = Node(row, "prof-row-text");
            VisualElement top = Node(text, "prof-row-top");
            Label name = Text(top, "prof-name", "prof-name-" + id);
            name.AddToClassList("prof-grow");
            Label level = Text(top, "prof-level", "prof-level-" + id);
            Label raiseCap = Text(top, "prof-level-cap", "prof-cap-" + id);
            VisualElement bar = Node(Node(text, "prof-bar"), "prof-bar-fill");
            Label xp = Text(text, "prof-xp", "prof-xp-" + id);
            list.Add(row);
            row.EnableInClassList("prof-selected", id == Selected);
            rows[id] = new RowElements
            {
                Row = row, Fill = bar, Name = name, Level = level,
                Cap = raiseCap, Xp = xp
            };
        }
    }

    /// <summary>
    /// The id must be a key in rows, because the dictionary indexer throws for unknown ids.
    /// Choosing the already-selected id does nothing; any other id closes the guide, returns to the
    /// current-unlocks tab at page zero and leaves single-row mode before the detail is rebuilt.
    /// </summary>
    public void Select(string id)
    {
        if (Selected == id) return;
        guideOpen = showNextUnlocks = false;
        unlockPage = 0;
        singleRowTextFactor = null;
        rows[Selected].Row.RemoveFromClassList("prof-selected");
        Selected = id;
        rows[Selected].Row.AddToClassList("prof-selected");
        RefreshDetail();
    }

    /// Restates static text after a language change, the open guide included.
    public void RefreshText()
    {
        title.text = T("title", "Professions");
        close.tooltip = T("close", "Close");
        listHeading.text = T("list.heading", "Your professions");
        foreach (KeyValuePair<string, RowElements> pair in rows)
            pair.Value.Name.text = Name(pair.Key);
        // Drops single-row paging because translated text can change tile heights; FitUnlockPage
        // will measure again after the rebuild.
        ResetUnlockPageSize();
        Refresh(true);
    }

    /// <summary>
    /// With refreshText true every label is rewritten even when its number is unchanged, which is
    /// what a language change needs.
    /// </summary>
    private void Refresh(bool refreshText = false)
    {
        int totalLevel = 0;
        foreach (KeyValuePair<string, RowElements> pair in rows)
        {
            // Rows are computed even while data is missing, and their levels are still summed, but
            // the total is only displayed when both skill and fishing data count as known.
            ProfessionsModel.Row row = ProfessionsModel.RowFor(pair.Key, data,
                highestTier, fishing);
            totalLevel += row.Level;
            UpdateRow(pair.Value, row, pair.Key == "fishing" ? FishKnown : Known, refreshText);
        }

        // Locals shadow the cached fields of the same name; the this-qualified fields hold what
        // was last written.
        int? displayedTotal = Known && FishKnown ? (int?)totalLevel : null;
        int? displayedCap = Known ? (int?)ProfessionRules.SkillCap(highestTier) : null;

        if (refreshText || this.displayedTotal != displayedTotal)
            total.text = displayedTotal != null
                ? string.Format(T("total", "Total level {0}"), displayedTotal.Value) : "";
        if (refreshText || this.displayedCap != displayedCap)
            cap.text = displayedCap != null
                ? string.Format(T("cap", "Level limit {0}"), displayedCap.Value) : "";
        // The cache is updated after the comparisons so the next Refresh compares against what is
        // now on screen.
        this.displayedTotal = displayedTotal;
        this.displayedCap = displayedCap;
        RefreshDetail(refreshText);
    }

    /// <summary>
    /// Writes each label only when something that affects it changed since the last call. Hidden
    /// rows show blank numbers, an empty bar and the waiting text. The previous fill counts as zero
    /// if the row was hidden, so showing a row with zero fill writes nothing.
    /// </summary>
    private static void UpdateRow(RowElements elements, ProfessionsModel.Row row, bool shown, bool refreshText)
    {
        ProfessionsModel.Row previous = elements.Value;
        bool stateChanged = elements.Shown != shown;
        bool fishing = row.Id == "fishing";

        if (refreshText || stateChanged ||
            (shown && (row.Level != previous.Level || row.Cap != previous.Cap ||
                       row.MaxLevel != previous.MaxLevel)))
        {
            elements.Level.text = shown ? row.Level.ToString(CultureInfo.InvariantCulture) : "";
            // The "/ limit" suffix is dropped once the level passes the limit. Fishing shows its
            // MaxLevel there instead of the shared Cap.
            elements.Cap.text = shown && row.Level <= row.Cap
                ? "/ " + (fishing ? row.MaxLevel : row.Cap).ToString(CultureInfo.InvariantCulture)
                : "";
        }

        float displayedFill = shown ? row.Fill : 0f;
        if (refreshText || displayedFill != (elements.Shown ? previous.Fill : 0f))
            elements.Fill.style.width = Length.Percent(displayedFill * 100f);
        // XP numbers matter only below max and below the limit, because XpText shows fixed phrases
        // in those two states.
        if (refreshText || stateChanged ||
            (shown && (row.AtMax != previous.AtMax || row.AtCap != previous.AtCap ||
                       (!row.AtMax && !row.AtCap &&
                        (row.XpInLevel != previous.XpInLevel || row.XpForLevel != previous.XpForLevel)))))
            elements.Xp.text = shown ? XpText(row) : T("row.waiting", "Not loaded yet");
        elements.Shown = shown;
        elements.Value = row;
    }

    /// <summary>
    /// Builds the input tuple and rebuilds the pane when it differs from detailInputs. Fishing and
    /// infusion unlocks are recomputed on every call even when the tuple matches, and a rebuild
    /// happens if that list differs from detailUnlocks under UnlockComparer. When nothing changed
    /// it returns without touching the tree.
    /// </summary>
    private void RefreshDetail(bool refreshText = false)
    {
        string selected = Selected;
        bool fish = selected == "fishing";
        bool shown = fish ? FishKnown : Known;
        ProfessionsModel.Row row = shown ? rows[selected].Value : default(ProfessionsModel.Row);
        bool liveFishing = shown && fish && FishingSkillRules.On;
        // A raise banner applies only at the limit and below max, and for fishing only when
        // FishingSkillRules.On. Example: a skill at level 40 that is capped gives RaiseTier 21.
        int? raiseTier = shown && (!fish || liveFishing) && row.AtCap && !row.AtMax
            ? (int?)RaiseTier(row.Level) : null;
        bool live = shown && ProfessionsModel.Live(selected, gatheringOpen, smithingOn,
            alchemyOn, tailoringOn, cookingOn);
        bool infusion = shown && selected == "alchemy" && infusionOn;
        (string selected, bool shown, int level, int cap, int? raiseTier, bool live, bool infusion,
            (bool fishing, bool herbalism, bool tailoring, bool smelt, bool kits, bool stations)) inputs =
            (selected, shown, row.Level, row.Cap, raiseTier, live, infusion,
            (liveFishing, shown && selected == "herbalism" && alchemyOn,
             shown && selected == "herbalism" && tailoringOn,
             selected == "smithing" && smeltOn,
             selected == "smithing" && kitsOn, StationsOn));
        bool changed = refreshText || !(inputs.selected == detailInputs.selected &&
            inputs.shown == detailInputs.shown && inputs.level == detailInputs.level &&
            inputs.cap == detailInputs.cap && inputs.raiseTier == detailInputs.raiseTier &&
            inputs.live == detailInputs.live && inputs.infusion == detailInputs.infusion &&
            inputs.Item8.fishing == detailInputs.Item8.fishing &&
            inputs.Item8.herbalism == detailInputs.Item8.herbalism &&
            inputs.Item8.tailoring == detailInputs.Item8.tailoring &&
            inputs.Item8.smelt == detailInputs.Item8.smelt &&
            inputs.Item8.kits == detailInputs.Item8.kits &&
            inputs.Item8.stations == detailInputs.Item8.stations);
        List<ProfessionsModel.Unlock> unlocks = null;
        // Unlocks stay null while the skill is not shown; BuildDetail returns before reading them
        // in that case.
        if (shown && (changed || fish || infusion))
        {
            unlocks = ProfessionsModel.Unlocks(selected, row.Level, fishing, gatheringOpen,
                infusionOn, knownRecipes, smithingOn, alchemyOn, tailoringOn, cookingOn);
            changed = changed || !unlocks.SequenceEqual(
                detailUnlocks, ProfessionsView.UnlockComparer.Instance);
        }
        if (!changed) return;

        detail.Clear();
        BuildDetail(selected, shown, live, row, raiseTier, unlocks);
        detailInputs = inputs;
        detailUnlocks = unlocks;
    }

    /// <summary>
    /// Integer division rounds the half down before adding one: level 40 gives 21 and level 39
    /// gives 20.
    /// </summary>
    public static int RaiseTier(int level)
    {
        return level / 2 + 1;
    }

    private static string XpText(ProfessionsModel.Row row)
    {
        if (row.AtMax) return T("row.max", "Max level");
        if (row.AtCap) return T("row.capped", "At your limit");
        return string.Format(T("row.xp", "{0} / {1} XP"),
            ProfessionsModel.Number(row.XpInLevel), ProfessionsModel.Number(row.XpForLevel));
    }

    /// <summary>
    /// Clears nothing itself; RefreshDetail empties detail before calling it, and the order of the
    /// Node calls sets the visual order of head, banners, tabs, tiles and guide.
    /// </summary>
    private void BuildDetail(string id, bool shown, bool live, ProfessionsModel.Row row,
        int? raiseTier, List<ProfessionsModel.Unlock> unlocks)
    {
        bool fish = id == "fishing";
        Head(Icon(id), Name(id), Does(id, StationsOn) + StationLine(id));
        if (!shown)
        {
            Note(detail, T("row.waiting", "Not loaded yet"));
            return;
        }
        if (!live) Banner(T("soon.banner", "Opens in a later update."), false);
        if (raiseTier != null)
            Banner(string.Format(T("cap.raise",
                "At your limit. Reach tier {0} to raise it."), raiseTier.Value), true);

        VisualElement unlockTabs = Node(detail, "prof-unlock-tabs");
        UnlockTab(unlockTabs, "prof-current-tab", T("now", "What you can do now"), false);
        UnlockTab(unlockTabs, "prof-next-tab", T("next", "Next unlocks"), true);
        VisualElement content = Node(detail, "prof-unlocks");
        content.name = "prof-unlocks";
        // The current tab lists open unlocks and the next tab lists locked ones, since an unlock
        // appears where Open differs from showNextUnlocks.
        var unlockList = unlocks.Where(u => u.Open != showNextUnlocks).ToList();
        // The skin reward tile takes one extra slot at the end of the next-unlocks list for every
        // profession but fishing.
        bool appendHero = showNextUnlocks && !fish;
        int total = unlockList.Count + (appendHero ? 1 : 0);
        int slots = singleRowTextFactor != null ? TILES_PER_ROW : TILES_PER_PAGE;
        // Ceiling division with at least one page. Example: 13 tiles with 10 slots gives 2 pages,
        // and page 1 covers tiles 10 to 12.
        int pages = Math.Max(1, (total + slots - 1) / slots);
        // Clamps a page left over from a longer list, such as after unlocks move between tabs.
        unlockPage = Math.Min(unlockPage, pages - 1);
        int firstPageTile = unlockPage * slots;
        int lastPageTile = Math.Min(total, firstPageTile + slots);
        VisualElement grid = Node(content,
            showNextUnlocks ? "prof-next-tiles" : "prof-tile-grid");
        grid.name = showNextUnlocks ? "prof-next-list" : "prof-now-list";
        // Tiles are laid out in rows of five inside the page, so a 10-slot page makes at most two
        // tile rows.
        for (int tile = firstPageTile; tile < lastPageTile; tile += TILES_PER_ROW)
        {
            VisualElement tileRow = Node(grid, "prof-tile-row");
            int ended = Math.Min(lastPageTile, tile + TILES_PER_ROW);
            for (int i = tile; i < ended; i++)
            {
                // Index unlockList.Count can only be reached when appendHero added the extra slot,
                // so this draws the skin tile there.
                if (i == unlockList.Count)
                    SkinTile(tileRow, id, row.AtMax);
                else
                {
                    ProfessionsModel.Unlock unlock = unlockList[i];
                    Tile(tileRow, id, unlock,
                        UnlockValue(unlock), unlock.Open);
                }
            }
        }
        if (total == 0)
            Note(grid, showNextUnlocks
                ? T("next.none", "No more unlocks yet.")
                : T("now.none", "Nothing yet."));
        if (pages > 1)
        {
            // The page button wraps around: on the last page it returns to page 0, then forces a
            // rebuild.
            Button page = new Button(() =>
            {
                unlockPage = (unlockPage + 1) % pages;
                RefreshDetail(true);
            }) { name = "prof-unlocks-page" };
            page.text = $"{unlockPage + 1} / {pages}  ›";
            page.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.collections.next.page", "Next page");
            page.style.minHeight = page.style.minWidth = unlockTouch;
            page.AddToClassList("prof-unlock-tab");
            page.AddToClassList("prof-unlock-page");
            unlockTabs.Add(page);
        }
        // The dynamic tile width may change the page size after the first
        // layout.
        if (total > 5)
        {
            // Both content and grid resizes trigger the check, and the handlers die with the
            // elements when detail is cleared.
            content.RegisterCallback<GeometryChangedEvent>(_ =>
                FitUnlockPage(content, grid));
            grid.RegisterCallback<GeometryChangedEvent>(_ =>
                FitUnlockPage(content, grid));
        }

        VisualElement guide = Node(detail, "prof-guide");
        guide.name = "prof-guide";
        // Unlike Node's default of ignoring the pointer, the guide takes pointer events itself.
        guide.pickingMode = PickingMode.Position;
        guide.style.display = guideOpen ? DisplayStyle.Flex : DisplayStyle.None;
        VisualElement guideHead = Node(guide, "prof-guide-head");
        Text(guideHead, "prof-section").text = T("how", "How it works") + " · " + Name(id);
        Node(guideHead, "prof-grow");
        Button closeGuide = new Button(() => SetGuide(false)) { name = "prof-guide-close" };
        closeGuide.text = "×";
        closeGuide.AddToClassList("prof-guide-close");
        closeGuide.style.minHeight = closeGuide.style.minWidth = unlockTouch;
        guideHead.Add(closeGuide);
        closeGuide.tooltip = T("close", "Close");
        Note(guide, GuideTrain(id, live, smeltOn, StationsOn));
        // Picks the "where" text. Smithing with kits and alchemy with extracts get dedicated keys,
        // cooking builds its text from the work meal recipe, and every other case uses the per-id
        // key with WhereFallback.
        string where = id == "smithing" && kitsOn ? T("guide.smithing.where.kits",
                "Bars come from ore. Upgrades up to +{0} cost no bars; smiths make kits from bars.")
            : id == "alchemy" && alchemyOn
                ? T("guide.alchemy.where.extracts", "Use the recipe materials and pay the extra herb extract cost.")
            : id == "cooking"
                ? GuideCookingIngredients()
            : T("guide." + id + ".where", WhereFallback(id));
        // Smithing text carries a {0} placeholder, so it is shown only while smithing is on and
        // filled with 5, giving "+5"; other ids show their text directly.
        if (where != null && id != "smithing") Note(guide, where);
        else if (where != null && smithingOn) Note(guide, string.Format(where, 5));
        if (id == "fishing") Note(guide, T("guide.fishing.afk.penalty", "Stand still too long and manual catches give up to half EXP and no treasure. Move to reset."));
        if (id == "mining" || id == "herbalism")
            Note(guide, string.Format(T("guide.chance.text",
                "Chance starts at {0} and climbs to {1}. A fail gives no XP."),
                ProfessionsModel.Percent(0.60), ProfessionsModel.Percent(0.95)));
        if (id == "smithing" && smithingOn)
        {
            Note(guide, T("guide.smithing.item", "Higher-tier gear needs a higher Smithing level and has a lower chance."));
            if (kitsOn) Note(guide, GuideKits());
        }
        else if (id == "alchemy" && !alchemyOn)
            Note(guide, T("guide.alchemy.quality", "An infusion with a known recipe always works. More of each material gives a stronger potion."));
        else if (id == "fishing" && FishingSkillRules.On)
            Note(guide, GuideConverted());
    }

    /// <summary>
    /// Runs after layout. It ignores content that is no longer in the pane or has no height yet. If
    /// the second tile row's bottom passes the content's visible bottom, with half a unit of slack,
    /// it switches to five-tile pages. Doubling the page index keeps the first visible tile: page 1
    /// of ten (tiles 10-19) becomes page 2 of five (tiles 10-14).
    /// </summary>
    private void FitUnlockPage(VisualElement content, VisualElement grid)
    {
        if (content.parent != detail || content.contentRect.height <= 0f) return;
        if (singleRowTextFactor.HasValue)
        {
            // In single-row mode a changed text factor undoes the switch and rebuilds, so the
            // ten-tile layout is measured again.
            if (singleRowTextFactor != UiScale.TextFactor && ResetUnlockPageSize())
                RefreshDetail(true);
            return;
        }
        if (grid.childCount < 2 || grid.layout.y + grid[1].layout.yMax <=
            content.contentRect.yMax + 0.5f) return;
        unlockPage *= 2;
        singleRowTextFactor = UiScale.TextFactor;
        RefreshDetail(true);
    }

    /// <summary>
    /// Halves the page index when returning to ten-tile pages. Page 3 of five (tiles 15-19) becomes
    /// page 1 of ten (tiles 10-19), which still contains it. Returns whether anything changed so
    /// callers rebuild only then.
    /// </summary>
    private bool ResetUnlockPageSize()
    {
        if (!singleRowTextFactor.HasValue) return false;
        unlockPage /= 2;
        singleRowTextFactor = null;
        return true;
    }

    private void UnlockTab(VisualElement header, string name, string text, bool next)
    {
        Button tab = new Button(() =>
        {
            // Clicking the active tab does nothing; switching tabs starts at page zero with
            // ten-tile pages.
            if (showNextUnlocks == next) return;
            showNextUnlocks = next;
            unlockPage = 0;
            singleRowTextFactor = null;
            RefreshDetail(true);
        }) { name = name };
        tab.text = text;
        tab.style.minHeight = tab.style.minWidth = unlockTouch;
        tab.AddToClassList("prof-unlock-tab");
        tab.EnableInClassList("prof-unlock-selected", showNextUnlocks == next);
        header.Add(tab);
    }

    /// <summary>
    /// Open unlocks get a plain, non-clickable tile. Locked ones become a button whose click shows
    /// the given reason as a warning.
    /// </summary>
    private VisualElement UnlockCard(VisualElement parent, string reason)
    {
        if (reason == null) return Node(parent, "prof-tile");
        Button card = new Button(() => ShowWarning(ObjectHelper.Current, reason, false));
        card.AddToClassList("prof-tile");
        parent.Add(card);
        return card;
    }

    /// <summary>
    /// Progress text wins when present. Locked unlocks show their required level, or the "soon"
    /// text when the level is zero or less. Open unlocks show "Open" or the success chance,
    /// prefixed with "≤ " when UpTo is set.
    /// </summary>
    private static string UnlockValue(ProfessionsModel.Unlock unlock)
    {
        if (unlock.Progress != null) return unlock.Progress;
        if (!unlock.Open) return unlock.Level > 0
            ? string.Format(T("row.levelOnly", "Level {0}"), unlock.Level) : T("next.soon", "Soon");
        return unlock.Chance == null ? T("now.open", "Open")
            : string.Format(T("unlock.success", "{0} success"),
            (unlock.UpTo ? "≤ " : "") + ProfessionsModel.Percent(unlock.Chance.Value));
    }

    private void Tile(VisualElement parent, string profession,
        ProfessionsModel.Unlock unlock, string value, bool open)
    {
        // The locked reason joins the short name (or the full name when there is none) and the
        // value text with " · ".
        VisualElement tile = UnlockCard(parent, open ? null : (unlock.Short ?? unlock.Name) + " · " + value);
        tile.AddToClassList(open ? "prof-open" : "prof-locked");
        VisualElement slot = Node(tile, "prof-tile-slot");
        Button item = UnlockTile(unlock, profession);
        item.AddToClassList("items-bag-tile");
        item.style.minWidth = item.style.minHeight = item.style.width = item.style.height = TileSlot;
        item.focusable = false;
        // The item art and all its children ignore the pointer and cannot take focus, so the
        // surrounding card receives the click.
        item.pickingMode = PickingMode.Ignore;
        item.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
        slot.Add(item);
        InventoryTilePresentation.ApplyFlow(item, true, unlock.ItemId == 0, false, null, 0f);
        if (!open) AtlasIcon.Set(Node(slot, "prof-lock"), LockSprite(), true);
        Label name = Text(tile, "prof-tile-name");
        name.AddToClassList("prof-line-name");
        name.text = unlock.Short ?? unlock.Name;
        Label place = Text(tile, "prof-tile-place");
        place.text = unlock.Place ?? "";
        // An empty place label is hidden so it takes no line in the tile.
        if (place.text.Length == 0) place.style.display = DisplayStyle.None;
        Text(tile, "prof-tile-value").text = value;
    }

    /// Real item art for recipe outputs, with the material, fish or tier
    /// emblem as a fallback. No number badge: the square is the content.
    private static Button UnlockTile(ProfessionsModel.Unlock unlock, string profession)
    {
        // Chooses art in order: real item art when ItemId is positive and the item database is
        // available, then the material icon, the fish sprite, and the tier emblem. The profession
        // icon is used when all of these yield nothing.
        var res = list_of_resourcesDB.instance;
        if (unlock.ItemId > 0 && ObjectHelper.Current != null && ObjectHelper.Current.ItemDatabase != null)
            return InventoryGridView.BuildTile(new InventoryItem(unlock.ItemId, 0, new List<int>(), 0, 0, 0, 0, 0, ""), "prof-tile-item",
                ObjectHelper.Current.ItemDatabase.FetchItemByID);
        Sprite sprite = unlock.Material >= 0 && res != null
            ? res.getItemIcon((material.material_translation)unlock.Material)
            : unlock.FishIcon != null && res != null
                ? res.getSpriteFromAllAtlas(unlock.FishIcon)
            : unlock.Tier > 0 ? TierEmblem(unlock.Tier) : null;
        Button button = InventoryGridView.BuildCountTile("prof-tile-item", sprite != null ? sprite : Icon(profession), 0, "prof-tile-count");
        Label count = button.Q<Label>("prof-tile-count");
        // The count label from the shared tile builder is removed so no number badge appears.
        if (count == null) return button;
        count.RemoveFromHierarchy();
        return button;
    }

    private static Sprite TierEmblem(int tier)
    {
        // Uses the first infusion recipe of the given tier and looks up the atlas sprite named
        // after that recipe's ID; no recipe of that tier gives null.
        PotionInfusionRecipe recipe = PotionInfusionRecipeDatabase.GetAllRecipes()
            .FirstOrDefault(r => r.tier == tier);
        return recipe != null ? list_of_resourcesDB.instance?.getSpriteFromAllAtlas(
            "infusion_recipe_" + recipe.ID) : null;
    }

    private static Sprite LockSprite()
    {
        return list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock");
    }

    /// Locked skin = faded full-body portrait plus a lock. Earned skin =
    /// normal portrait. No number badge: the art is the content.
    private void SkinTile(VisualElement parent, string id, bool earned)
    {
        // The skin is described as a level 100 reward. It counts as earned exactly when the row is
        // at max, as passed by BuildDetail.
        string reason = string.Format(T("row.levelOnly", "Level {0}"), 100);
        VisualElement tile = UnlockCard(parent, earned ? null : reason);
        tile.AddToClassList("prof-skin-tile");
        tile.AddToClassList(earned ? "prof-open" : "prof-locked");
        VisualElement skin = Node(tile, "prof-skin");
        VisualElement hero = Node(skin, "prof-skin-hero");
        Sprite picture = SkinPicture(id);
        if (picture != null) AtlasIcon.Set(hero, picture, true);
        Text(skin, "prof-skin-stand");
        if (!earned) AtlasIcon.Set(Node(skin, "prof-lock"), LockSprite(), true);
        Text(tile, "prof-tile-name").text = string.Format(T("reward.skin", "{0} skin"), Name(id));
        // When the portrait lookup fails, the place line says the preview is unavailable instead
        // of leaving the square unexplained.
        Text(tile, "prof-tile-place").text = picture == null
            ? T("reward.picture.pending", "Preview unavailable") : "";
        Text(tile, "prof-tile-value").text = earned ? T("reward.earned", "Earned") : reason;
    }

    /// Full-body portrait of the selected skin in the player's current class
    /// line, looked up through the Skin Book's sprite resolver.
    private static Sprite SkinPicture(string id)
    {
        ObjectHelper stats = ObjectHelper.Current;
        ProfessionSkill? skill = ProfessionsModel.Skill(id);
        // Without a current player or stats the Warrior class is used, and any class not matched
        // below also maps to the Warrior book.
        PlayerStats.PlayerClass classId = stats != null && stats.PlayerStats != null
            ? stats.PlayerStats.PlayerSelectedClass_now
            : PlayerStats.PlayerClass.Warrior;
        SkinBookClass book;
        switch (classId)
        {
            case PlayerStats.PlayerClass.Hunter: book = SkinBookClass.Hunter; break;
            case PlayerStats.PlayerClass.Wizard: book = SkinBookClass.Wizard; break;
            case PlayerStats.PlayerClass.Paladin: book = SkinBookClass.Paladin; break;
            default: book = SkinBookClass.Warrior; break;
        }
        SkinBookSpriteResolver resolver = new SkinBookSpriteResolver(stats);
        // Ids that ProfessionsModel.Skill does not map give no picture.
        if (!skill.HasValue) return null;
        return resolver.GetBodyPreviewSprite(SkinBookData.ProfessionBodySkinId(skill.Value, book));
    }

    /// <summary>
    /// Changes only the display of the guide already built, without a rebuild; BuildDetail reads
    /// guideOpen when it builds the next pane.
    /// </summary>
    public void SetGuide(bool open)
    {
        guideOpen = open;
        VisualElement guide = detail.Q("prof-guide");
        if (guide != null) guide.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void Banner(string text, bool gold)
    {
        Label banner = Text(detail, "prof-banner");
        banner.EnableInClassList("prof-banner-gold", gold);
        banner.text = text;
    }

    /// <summary>
    /// Checks run in order. Smithing and alchemy that are not live get the "no XP yet" text first.
    /// Fishing under FishingSkillRules.On gets the level 50 AFK note. Smithing with smelting gets
    /// the forge wording when stations are on, or the menu path otherwise. All other cases use
    /// TrainKey with TrainFallback.
    /// </summary>
    public static string GuideTrain(string id, bool live, bool smelt = false, bool stations = false)
    {
        if (!live && (id == "smithing" || id == "alchemy"))
            return T("guide." + id + ".off", id == "smithing"
                ? "Upgrades and tempering work as before. They give no Smithing XP yet."
                : "Infusions work as before. They give no Alchemy XP yet.");
        if (id == "fishing" && FishingSkillRules.On) return string.Format(T("guide.fishing.train.levels", "A fish at or below your level gives XP. AFK fishing gives no XP from level {0}."), 50);
        if (id == "smithing" && smelt && stations)
            return string.Format(T("guide.smithing.train.smelt.stations",
                "Smelt ore at the {0}. Mining and Smithing must both reach the ore's level. Upgrades and tempering also give XP."),
                CraftingStationVisual.Name(CraftingStations.Station.Forge));
        if (id == "smithing" && smelt)
            return T("guide.smithing.train.smelt", "Smelt ore in Crafting > Smithing > Smelt. Mining and Smithing must both reach the ore's level. Upgrades and tempering also give XP.");
        return T(TrainKey(id), TrainFallback(id));
    }

    private static string TrainFallback(string id)
    {
        switch (id)
        {
            case "mining":
                return "An ore vein takes several hits. Each swing can miss, and a miss gives no XP.";
            case "smithing":
                return "Upgrades, tempering and smith work give XP.";
            case "herbalism":
                return "A herb plant gives one pick, then it is gone. A pick can miss, and a miss gives no XP.";
            case "alchemy":
                return "A successful infusion gives Alchemy XP.";
            case "tailoring":
                return "Each cloth you weave gives Tailoring XP.";
            case "cooking":
                return "Cooking broth and Soul Draughts gives Cooking XP. A fail uses the materials and gives no XP. Work Meals and Minion treats give no XP.";
            default:
                // Fishing and any unrecognized id share this default.
                return "Each fish you catch gives XP.";
        }
    }

    public static string GuideKits()
    {
        return T("guide.smithing.kits.forge", "Smiths make kits from bars at the Forge. A kit can be traded. "
            + "Rerolls, polish, third mods and enchant moves use one kit per try. "
            + "Each kit recipe always costs the same bars.");
    }

    private static string GuideCookingIngredients()
    {
        var workMeal = craftingRecipesDatabase.WorkMeal;
        return string.Format(T("guide.cooking.where.ingredients",
            "Cook monster materials into broth. Soul Draughts use broth, an herb and Soul Ash. Work Meals use {0} Rynthia Highlands Broths and {1} Mountain Arnica. Minion treats use broth and Soul Ash. Get Soul Ash from the Soul Warden in Cyrolin Harbour."),
            workMeal.Item4, workMeal.Item6);
    }

    /// <summary>
    /// Smithing reads a separate ".train.nosmelt" key because its smelting variants are handled
    /// before this in GuideTrain.
    /// </summary>
    public static string TrainKey(string id)
    {
        return "guide." + id + (id == "smithing" ? ".train.nosmelt" : ".train");
    }

    /// Old Fishing levels count four times in the shared professions level.
    public static string GuideConverted()
    {
        // Filled with 4, 25 and 100, so the line reads old level 25 equals level 100, matching the
        // factor of four.
        return string.Format(T("guide.fishing.converted", "Old Fishing levels count x{0}: old level {1} = level {2}."), 4, 25, 100);
    }

    private static string WhereFallback(string id)
    {
        switch (id)
        {
            case "mining":
                return "Ores differ by map. Close this guide to see two tabs. What you can do now: the ores you can mine, their map and your success chance. Next unlocks: the next ores, their map and the level they need. Players share veins. An empty vein returns at another spot.";
            case "smithing":
                return "Bars come from ore. Upgrades up to +{0} cost no bars; other smith actions cost bars.";
            case "herbalism":
                return "Herbs grow on certain maps. Players share plants. A picked plant can return at another spot.";
            case "alchemy":
                return "Use the materials listed in the infusion recipe.";
            case "tailoring":
                return "Pick fibre plants in the world with Herbalism. Weave fibre into cloth.";
            default:
                // Fishing and any unrecognized id share this default.
                return "Use a fishing spot. The Fishing Book lists every fish you can catch.";
        }
    }

    // --- presentation helpers ---------------------------------------------

    public static string Name(string id)
    {
        switch (id)
        {
            case "mining": return T("name.mining", "Mining");
            case "smithing": return T("name.smithing", "Smithing");
            case "herbalism": return T("name.herbalism", "Herbalism");
            case "alchemy": return T("name.alchemy", "Alchemy");
            case "tailoring": return T("name.tailoring", "Tailoring");
            case "cooking": return T("name.cooking", "Cooking");
            default: return T("name.fishing", "Fishing");
        }
    }

    public static string Does(string id, bool stations = false)
    {
        switch (id)
        {
            case "mining":
                return T("does.mining", "Mine ore veins in the world. Ores differ by map. Professions shows each ore and its map.");
            case "smithing":
                return T("does.smithing.nosmelt", "Upgrade and temper gear.");
            case "herbalism":
                return T("does.herbalism", "Pick herbs at gathering spots.");
            case "alchemy":
                return T("does.alchemy", "Infuse potions with recipe materials.");
            case "tailoring":
                return stations
                    ? string.Format(T("does.tailoring.stations",
                        "Weave fibre into cloth at the {0}."), CraftingStationVisual.Name(CraftingStations.Station.Loom))
                    : T("does.tailoring", "Weave fibre into cloth.");
            case "cooking":
                return T("does.cooking", "Cook broth from monster materials.");
            default:
                return T("does.fishing", "Catch fish at fishing spots.");
        }
    }

    /// <summary>
    /// Returns null when the resource database is missing. The four gathering and crafting ids use
    /// menu atlas sprites, tailoring and cooking borrow item icons, and unknown ids get the info
    /// header icon.
    /// </summary>
    public static Sprite Icon(string id)
    {
        var res = list_of_resourcesDB.instance;
        if (res == null) return null;
        switch (id)
        {
            case "mining":
            case "smithing":
            case "herbalism":
            case "alchemy":
                return res.getCachedSpriteFromUi2Atlas("menu_v3_" + id);
            case "tailoring":
                return res.getItemIcon(material.material_translation.linen_cloth);
            case "cooking":
                return res.getItemIcon(material.material_translation.soul_draught_grey);
            case "fishing":
                return GameMenuCatalog.HeaderIcon("fish");
            default:
                return GameMenuCatalog.HeaderIcon("InfoBtn");
        }
    }

    private void Head(Sprite icon, string heading, string intro)
    {
        VisualElement head = Node(detail, "prof-detail-head");
        AtlasIcon.Set(Node(head, "prof-detail-icon"), icon, true);
        VisualElement text = Node(head, "prof-row-text");
        Text(text, "prof-detail-title").text = heading;
        Text(text, "prof-muted").text = intro;
    }

    private VisualElement Section(string heading, VisualElement parent = null)
    {
        VisualElement box = Node(parent ?? detail, "prof-section-box");
        Text(box, "prof-section").text = heading;
        return box;
    }

    private VisualElement Line(VisualElement parent, string left, string right)
    {
        VisualElement line = Node(parent, "prof-line");
        Label name = Text(line, "prof-line-name");
        name.text = left;
        name.AddToClassList("prof-grow");
        Text(line, "prof-line-value").text = right;
        return line;
    }

    private void Note(VisualElement parent, string text)
    {
        Text(parent, "prof-muted").text = text;
    }

    // --- element factories --------------------------------------------------

    private static Button RowButton(string name, Sprite icon, Action click)
    {
        Button row = new Button(click) { name = name };
        row.AddToClassList("prof-row");
        AtlasIcon.Set(Node(row, "prof-icon"), icon, true);
        return row;
    }

    /// <summary>
    /// Created elements ignore the pointer so clicks reach the enclosing row or card button.
    /// </summary>
    private static VisualElement Node(VisualElement parent, string cls)
    {
        VisualElement element = new VisualElement { pickingMode = PickingMode.Ignore };
        element.AddToClassList(cls);
        parent.Add(element);
        return element;
    }

    /// <summary>
    /// Rich text is off for the same reason as in the constructor; the optional name lets rows be
    /// queried by id.
    /// </summary>
    private static Label Text(VisualElement parent, string cls, string name = null)
    {
        Label text = new Label { name = name };
        text.enableRichText = false;
        text.pickingMode = PickingMode.Ignore;
        text.AddToClassList(cls);
        parent.Add(text);
        return text;
    }

    /// <summary>
    /// Converts the 52-pixel target into panel units, never below 52. The scale is clamped to at
    /// least 0.01 to avoid dividing by zero. Example: scale 0.5 gives ceil(104) = 104 units, and
    /// scale 2 gives 26, raised to 52.
    /// </summary>
    public static float TouchUnits(float scale)
    {
        return Math.Max(TouchPixels, (float)Math.Ceiling(
            TouchPixels / Math.Max(scale, 0.01f)));
    }

    /// <summary>
    /// Insets the root by the safe rect converted to panel units; the top inset comes from pixels.y
    /// minus safe.yMax and the bottom from safe.yMin. Example: height 1000, safe yMax 950 and scale
    /// 2 give a top of 25. It then resizes every touch target already built and the list rows.
    /// </summary>
    public void SetViewport(Vector2 pixels, Rect safe, float scale, float dpi)
    {
        Root.style.left = safe.xMin / scale;
        Root.style.right = (pixels.x - safe.xMax) / scale;
        Root.style.top = (pixels.y - safe.yMax) / scale;
        Root.style.bottom = safe.yMin / scale;
        PanelWindowSizing.Place(Root.Q("prof-window"),
            new Rect(Vector2.zero, safe.size / scale), safe.size / scale);
        float touch = unlockTouch = TouchUnits(scale);
        // Tabs and the page button share the "prof-unlock-tab" class, so this one query resizes
        // both.
        foreach (Button button in detail.Query<Button>(null, "prof-unlock-tab").ToList())
            button.style.minHeight = button.style.minWidth = touch;
        Button guideClose = detail.Q<Button>("prof-guide-close");
        if (guideClose != null) guideClose.style.minHeight = guideClose.style.minWidth = touch;
        float closeSize = InventoryPresentation.LayoutClose(close, scale, dpi, touch);
        Button help = Root.Q<Button>("panel-help");
        if (help != null) help.style.minHeight = help.style.minWidth = touch;
        PanelWindowSizing.Header(Root.Q("prof-header"), closeSize);
        // List rows keep their 76-unit slot but grow when the touch target needs more.
        float rowHeight = Math.Max(RowUnits, touch);
        foreach (RowElements elements in rows.Values)
            elements.Row.style.minHeight = rowHeight;
        // A new scale changes tile sizes, so single-row paging is dropped and the pane rebuilt for
        // a fresh measurement.
        if (ResetUnlockPageSize()) RefreshDetail(true);
    }

    /// <summary>
    /// Row widgets plus the last drawn state. Shown records whether values were visible, and Value
    /// holds the row last written.
    /// </summary>
    private sealed class RowElements
    {
        public Button Row;
        public VisualElement Fill;
        public Label Name;
        public Label Level;
        public Label Cap;
        public Label Xp;
        public bool Shown;
        public ProfessionsModel.Row Value;
    }

    /// <summary>
    /// Compares only name, level, open state, chance, UpTo and progress, so other unlock fields can
    /// differ without triggering a rebuild; the hash uses the same six fields to stay consistent
    /// with Equals.
    /// </summary>
    private sealed class UnlockComparer : IEqualityComparer<ProfessionsModel.Unlock>
    {
        public static readonly UnlockComparer Instance = new UnlockComparer();

        public bool Equals(ProfessionsModel.Unlock a, ProfessionsModel.Unlock b)
        {
            return a.Name == b.Name && a.Level == b.Level && a.Open == b.Open &&
                   a.Chance == b.Chance && a.UpTo == b.UpTo && a.Progress == b.Progress;
        }

        public int GetHashCode(ProfessionsModel.Unlock unlock)
        {
            return (unlock.Name, unlock.Level, unlock.Open, unlock.Chance, unlock.UpTo,
                unlock.Progress).GetHashCode();
        }
    }
}
