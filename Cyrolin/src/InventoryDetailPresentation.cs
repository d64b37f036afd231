/*
 * Builds a compact stat view of one item, or of a saved equipment set, inside a UI Toolkit
 * description panel. It can also open a full-details popup that compares against the item equipped
 * in the same slot. Static entry points find the live instance through the child element named
 * Name, whose userData holds it. Resolve turns a definition plus instance into Entry rows; the
 * comparing constructor also resolves the equipped item, merges rows by Id and keeps equipped-only
 * rows in lost. Nothing is drawn until Layout records size, unit and footer position and calls
 * Build; Open fills the popup and LayoutFull places it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Instances are created only through the static factories (Bind, BindEquipment, ResolveEquipment,
/// CompareEntries). Callers outside the class reach an instance only by looking up the element
/// named Name and reading its userData.
/// </summary>
public sealed class InventoryDetailPresentation
{
    /// <summary>
    /// Element name of the root view. Every static entry point runs panel.Q(Name) and casts its
    /// userData to find the live presentation, so two views with this name in one panel would
    /// shadow each other.
    /// </summary>
    public const string Name = "Inventory/Detail/Presentation";
    /// <summary>
    /// Same string as the name given to the full popup element created in Open, and the same value
    /// as FullPrefix.
    /// </summary>
    public const string FullName = "Inventory/Detail/Full";
    /// <summary>
    /// Name of the button that opens the full popup. LayoutActions and LayoutHostedActions look it
    /// up first and only create a new button when none exists, so repeated layouts reuse one
    /// button.
    /// </summary>
    public const string DetailsName = "Inventory/Detail/Expand";
    /// <summary>
    /// Name of the coin-and-price element that LayoutSalePrice creates once and removes again
    /// whenever no sell button or helper is present.
    /// </summary>
    public const string SalePriceName = "Inventory/Detail/SalePrice";
    /// <summary>
    /// Palette variable names passed to InventoryPresentation.Palette. Pale is the default text
    /// colour of every label made by Text; Gain and Loss colour positive and negative deltas
    /// through DifferenceColor.
    /// </summary>
    private const string Pale = "--ui-item-detail-text";
    private const string Muted = "--ui-text-subtle";
    private const string Gain = "--ui-success";
    private const string Loss = "--ui-danger";
    private const string Line = "--ui-border";
    /// <summary>
    /// Element-name prefixes that keep compact and popup copies of the metadata tags apart. The
    /// compact level tag is "Inventory/Detail/Level" and the popup's is
    /// "Inventory/Detail/FullLevel", so each RefreshRequirements query finds only its own surface.
    /// </summary>
    internal const string CompactPrefix = "Inventory/Detail/";
    internal const string FullPrefix = "Inventory/Detail/Full";
    /// <summary>
    /// Fallback labels indexed by base stat number. They are used when the
    /// "generic.stats.&lt;i&gt;" key has no translation, and index directly with the number parsed
    /// from a "base:&lt;i&gt;" Id.
    /// </summary>
    private static readonly string[] BaseLabelFallback = {
        "P.DMG", "CRIT", "M.DMG", "HP", "MP", "P.DEF", "M.DEF", "DODGE", "LCK"
    };
    /// <summary>
    /// Abbreviations indexed by base stat number. Resolve loops to the shorter of the stats array
    /// and this table, so stats past its nine entries are never shown.
    /// </summary>
    private static readonly string[] BaseShort = {
        "PDM", "CRT", "MDM", "HPT", "MPT", "PDF", "MDF", "DDG", "LCK"
    };
    /// <summary>
    /// Abbreviations indexed by modifier id; index zero is empty. AddMod uses the trimmed
    /// description text for ids outside the table and replaces the value for boss modifiers.
    /// </summary>
    private static readonly string[] ModShort = {
        "", "STR", "DEX", "INT", "WIS", "STA", "PDF", "MDF", "HPT", "MPT", "DDG", "RFL", "ASP", "HRG", "HOK", "MOK",
        "CRT", "CDM", "MSP", "CSP", "IDC", "GDB", "EXP", "CDR", "AGI", "FDM", "IDM", "VDM", "BDM", "CHD", "SDM", "FRS",
        "IRS", "VRS", "BRS", "CHR", "SRS", "ARS", "TSR", "TDX", "TIN", "TST", "TWI", "TDF", "TMD", "TAG"
    };

    /// <summary>
    /// Set only by the BindEquipment constructor. It routes Build to BuildAggregate and makes
    /// requirement refreshes and enchant blocks return early, because item and instance stay null
    /// in that mode.
    /// </summary>
    private readonly bool aggregate;
    /// <summary>
    /// Starts as the caller's text and is replaced by the localized armory description in
    /// RefreshText; the popup prints it last.
    /// </summary>
    private string aggregateDescription;
    /// <summary>
    /// Short reading layout flag set by ConfigureReadingHost; it selects 18-unit fonts in cells and
    /// the shorter popup header padding.
    /// </summary>
    private bool aggregateShort;
    /// <summary>
    /// Reading host set by ConfigureReadingHost. When present, the popup is placed and centred
    /// inside it, stat labels use full names, and its userData may supply an Action that paints
    /// chrome on the popup, Back and footer buttons.
    /// </summary>
    private VisualElement wideHost;
    /// <summary>
    /// Label used only as a text ruler in AggregateColumns.
    /// </summary>
    private Label readingMeasure;
    /// <summary>
    /// Dimming layer behind the popup; created only when a reading host exists and removed in
    /// CloseFull.
    /// </summary>
    private VisualElement fullBackdrop;
    /// <summary>
    /// Description panel that owns the view; Build hides its other children and reads its labels.
    /// </summary>
    private readonly VisualElement panel;
    /// <summary>
    /// Root element of the compact view, carrying this instance in userData. It stays null when the
    /// instance was built with a null panel, as in CompareEntries and ResolveEquipment.
    /// </summary>
    private readonly VisualElement view;
    /// <summary>
    /// Player inventory; null in aggregate mode and in inspections without local comparison, which
    /// turns off comparison, lock state and requirement colouring.
    /// </summary>
    private readonly Inventory inventory;
    /// <summary>
    /// Helper used for database lookups; the comparing constructor falls back to the inventory's
    /// helper when none is passed.
    /// </summary>
    private readonly ObjectHelper displayHelper;
    /// <summary>
    /// Inspection mode hides the compact view while the popup is open and takes the
    /// inspection-specific column widths and spacing.
    /// </summary>
    private readonly bool inspection;
    private readonly bool localComparison;
    /// <summary>
    /// True when either compared item has an "element:37" row. In that case the comparison uses
    /// elemental totals instead of the per-element rows.
    /// </summary>
    private readonly bool expandAllResist;
    /// <summary>
    /// Definition and instance of the shown item; both are null in the aggregate instance.
    /// </summary>
    private readonly Item item;
    private readonly InventoryItem instance;
    private readonly int season;
    /// <summary>
    /// Rows of the selected item as resolved; RefreshText relabels them in place.
    /// </summary>
    private readonly List<Entry> entries;
    /// <summary>
    /// Merged clones used for comparison, or the same list as entries in aggregate mode. When it is
    /// null, VisibleEntries and CompareEntries fall back to entries.
    /// </summary>
    private List<Entry> comparisonEntries;
    /// <summary>
    /// True when an equipped counterpart exists; compareMode can only become true while this is
    /// set.
    /// </summary>
    private bool compared;
    private bool compareMode;
    /// <summary>
    /// Height cached by PreferredHeight; it is valid only while preferredWidth equals lastWidth,
    /// and zero means stale.
    /// </summary>
    private float preferredHeight;
    /// <summary>
    /// Phone flag from the last Layout call; it caps the stat groups at half the width when no
    /// reading host exists.
    /// </summary>
    private bool phoneLayout;
    /// <summary>
    /// The open popup, or null. Several paths test it to decide whether the popup must be rebuilt
    /// or laid out.
    /// </summary>
    private VisualElement full;
    /// <summary>
    /// Gap under the popup header and margin under its body, set by whichever LayoutFull branch ran
    /// last and read by LayoutFullBody.
    /// </summary>
    private float fullHeaderGap;
    private float fullBodyBottom;
    /// <summary>
    /// Inputs of the last Layout call. Layout rebuilds only when one differs, so setting lastWidth
    /// to -1 forces the next rebuild.
    /// </summary>
    private float lastWidth;
    private float lastHeight;
    private float lastFooterTop;
    /// <summary>
    /// Scroll offsets carried across rebuilds and across rebinds of the same item; they are applied
    /// in a scheduled callback after layout.
    /// </summary>
    private Vector2 retainedCompact;
    private Vector2 retainedFull;

    /// <summary>
    /// One stat row. Id is "quality" or "&lt;group&gt;:&lt;number&gt;", Value is the selected side,
    /// Previous the equipped side. HasPrevious marks rows that took part in a comparison.
    /// </summary>
    public sealed class Entry
    {
        public string Id;
        public string Label;
        public string Abbreviation;
        public string Sprite;
        public string Group;
        public string Unit;
        public string Text;
        public float Value;
        public float Previous;
        /// <summary>
        /// Capped comparison values filled by SetComparisonValues for modifier rows. They replace
        /// Value and Previous in Delta only; ValueText and PreviousText still print the uncapped
        /// numbers.
        /// </summary>
        public float? CappedValue;
        public float? CappedPrevious;
        public int Tier;
        public bool Percent;
        public bool HasPrevious;
        public bool DeltaApplicable = true;
        public float CompareValue => CappedValue ?? Value;
        public float ComparePrevious => CappedPrevious ?? Previous;
        /// <summary>
        /// Differences under 0.005 in magnitude count as zero. For example, 12.5 against 10 gives
        /// 2.5, while 10.003 against 10.001 gives 0, which DifferenceColor paints Pale.
        /// </summary>
        public float Delta => Mathf.Abs(CompareValue - ComparePrevious) < 0.005f ? 0 : CompareValue - ComparePrevious;
        /// <summary>
        /// Text overrides the number. Otherwise the value prints with at most two decimals and then
        /// "%" or Unit, so 3.456 with Percent becomes "3.46%" and 4 with Unit "s" becomes "4s".
        /// </summary>
        public string ValueText => Text ?? Value.ToString("0.##") + (Percent ? "%" : Unit ?? "");
        public string PreviousText => Previous.ToString("0.##") + (Percent ? "%" : Unit ?? "");
        /// <summary>
        /// Positive deltas get an explicit "+"; negative ones carry the minus from ToString, and
        /// zero prints "0".
        /// </summary>
        public string DeltaText => (Delta > 0 ? "+" : "") + Delta.ToString("0.##") + (Percent ? "%" : Unit ?? "");
    }

    /// <summary>
    /// Cached requirement labels of one surface. Key is the tuple (player, level, class, rebirths,
    /// rebirths required); Resolved says the labels are known, and KeyValid says Key matches what
    /// they currently show.
    /// </summary>
    private sealed class Requirements
    {
        internal bool Resolved;
        internal bool KeyValid;
        internal Label Failure;
        internal Label Level;
        internal Label Rebirth;
        internal Label Class;
        internal (PlayerStats, int, PlayerStats.PlayerClass, int, int) Key;
    }

    /// <summary>
    /// Sums the rows of several equipped items into one list. Items without a definition are
    /// skipped, so a null helper leaves only the quality row. Rows with the same Id are merged into
    /// the first row seen, and the merged totals are capped afterwards. For example, mod:1 of 5 and
    /// 7 across two items becomes one row of 12, then passes through CappedForDisplay.
    /// </summary>
    public static List<Entry> ResolveEquipment(IEnumerable<InventoryItem> items, ObjectHelper helper, int displaySeason)
    {
        // Throwaway instance that carries only helper and season, which Resolve needs; it has no
        // panel or view.
        var presentation = new InventoryDetailPresentation(helper, displaySeason);
        var modifierDeltas = new Dictionary<string, Entry>();
        var snapshot = new List<ArmorySnapshotItem>();
        foreach (var item in items ?? Enumerable.Empty<InventoryItem>())
        {
            var definition = item == null || helper == null ? null : helper.ItemDatabase?.FetchItemByID(item.itemID);
            if (definition == null)
            {
                continue;
            }
            // The snapshot is recorded before the slot check, so an item outside the first ten
            // slots still counts toward the quality score while its stats are left out.
            snapshot.Add(new ArmorySnapshotItem { itemId = item.itemID, itemQuality = item.quality });
            var slot = Array.IndexOf(ArmorySlotMapping.Slots, definition.useAs);
            if (slot < 0 || slot >= 10)
            {
                continue;
            }

            var resolved = presentation.Resolve(definition, item);
            // An "element:37" row is removed and its value is added to six rows, ids 31 to 36, so
            // it sums with per-element rows from other items. AddMod drops any of those ids that
            // has no description text.
            var allElementalResistances = resolved.FirstOrDefault(e => e.Id == "element:37");
            if (allElementalResistances != null)
            {
                resolved.Remove(allElementalResistances);
                // Preserve six independently additive runs.
                for (int element = 31; element <= 36; element++)
                {
                    AddMod(resolved, element, allElementalResistances.Value, "element", 0);
                }
            }
            // Per-item quality rows are excluded; the set's quality comes from the snapshot score
            // instead.
            foreach (var entry in resolved.Where(e => e.Id != "quality"))
            {
                if (modifierDeltas.TryGetValue(entry.Id, out var existing))
                {
                    // The first item's Entry object becomes the accumulator, so its label, tier
                    // and other fields win for the merged row.
                    existing.Value += entry.Value;
                }
                else
                {
                    modifierDeltas.Add(entry.Id, entry);
                }
            }
        }

        // The quality row goes first, and DeltaApplicable is false, so it never shows a delta.
        var values = new List<Entry>
        {
            new Entry
            {
                Id = "quality", Group = "base", Label = L("ui.armory.average.quality", "Average Quality"),
                Abbreviation = "QUA", Sprite = "stat_gear_quality",
                Value = ArmoryStatHelper.ComputeQualityScore(snapshot, helper), DeltaApplicable = false
            }
        };
        foreach (var value in modifierDeltas.Values)
        {
            // Every Id with a colon, base, mod and element rows alike, passes the number after the
            // colon to CappedForDisplay, so caps apply to totals rather than to each item.
            var separator = value.Id.IndexOf(':');
            if (separator >= 0 &&
                int.TryParse(value.Id.Substring(separator + 1), out int modifier))
            {
                value.Value = ArmoryModTextHelper.CappedForDisplay(modifier, value.Value);
            }
        }
        values.AddRange(modifierDeltas.Values);
        return values;
    }

    /// <summary>
    /// Rows that exist only on the equipped side, with Value 0 and Previous holding the equipped
    /// value. Their Delta is therefore negative, and VisibleEntries appends them in comparison
    /// views.
    /// </summary>
    private readonly List<Entry> lost = new List<Entry>();
    /// <summary>
    /// A value of -1 means no preferred height has been cached for any width.
    /// </summary>
    private float preferredWidth = -1f;
    /// <summary>
    /// Scale factor from Layout; nearly every size in this class is a multiple of it.
    /// </summary>
    private float unit = 1f;
    /// <summary>
    /// Separate caches for the compact view and the popup, chosen by prefix in the requirement
    /// helpers.
    /// </summary>
    private readonly Requirements compactRequirements = new Requirements();
    private readonly Requirements fullRequirements = new Requirements();

    private InventoryDetailPresentation(ObjectHelper helper, int displaySeason)
    {
        displayHelper = helper;
        season = displaySeason;
    }

    /// <summary>
    /// Closes the previous instance's popup before removing its view, because the popup can live
    /// outside the view. The new view starts empty; the next Layout sees childCount 0 and builds
    /// it.
    /// </summary>
    public static void BindEquipment(VisualElement panel, List<Entry> selected, List<Entry> worn, string description)
    {
        (panel.Q(Name)?.userData as InventoryDetailPresentation)?.CloseFull();
        panel.Q(Name)?.RemoveFromHierarchy();
        var presentation = new InventoryDetailPresentation(panel, selected, worn, description);
        presentation.view.userData = presentation;
        panel.Add(presentation.view);
    }

    /// <summary>
    /// Aggregate-mode constructor. The inspection and localComparison flags are set along with
    /// aggregate. When a worn list is given, it writes comparison data into the passed entries:
    /// selected mod:2 of 10 against worn 6 gives Previous 6 and delta +4.
    /// </summary>
    private InventoryDetailPresentation(VisualElement panel, List<Entry> selected, List<Entry> worn, string description)
    {
        this.panel = panel;
        inspection = localComparison = aggregate = true;
        aggregateDescription = description;
        entries = selected;
        compared = worn != null;
        view = new VisualElement { name = Name, pickingMode = PickingMode.Ignore };
        // Closes the popup when the view leaves its panel. The target check limits this to the
        // view's own detach.
        view.RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            if (_.target == view)
            {
                CloseFull();
            }
        });
        // Aliasing makes VisibleEntries and RefreshText read the same rows in aggregate mode.
        comparisonEntries = entries;
        if (worn == null)
        {
            return;
        }
        // A selected row missing from the worn list gets Previous 0, so its whole value shows as a
        // gain.
        foreach (var entry in entries)
        {
            entry.Previous = worn.FirstOrDefault(e => e.Id == entry.Id)?.Value ?? 0;
            entry.HasPrevious = true;
        }
        // Worn-only rows are mutated in place: worn mod:5 of 3 becomes Value 0, Previous 3, delta
        // -3, and joins lost.
        foreach (var old in worn.Where(e => entries.All(n => n.Id != e.Id)))
        {
            old.Previous = old.Value;
            old.Value = 0;
            old.HasPrevious = true;
            lost.Add(old);
        }
    }

    public static void ConfigureReadingHost(VisualElement panel, VisualElement fullHost, bool shortLayout, Label measure)
    {
        // Does nothing unless a presentation is bound to the panel.
        if ((panel != null ? panel.Q(Name)?.userData : null) is not InventoryDetailPresentation presentation)
        {
            return;
        }
        // Stored lastWidth is reset only when the short flag flips, because the cell font size and
        // columns depend on it while the width may not change.
        if (presentation.aggregateShort != shortLayout)
        {
            // Signal a different container width so the next Layout pass rebuilds.
            presentation.lastWidth = -1;
        }
        presentation.aggregateShort = shortLayout;
        presentation.wideHost = fullHost;
        presentation.readingMeasure = measure;
    }

    /// <summary>
    /// Aggregate build: a scroll with an empty StatGroups container. SetCompareMode then fills it,
    /// since an empty groups element always triggers RebuildStatRows.
    /// </summary>
    private void BuildAggregate(float width, float footerTop)
    {
        view.Clear();
        Box(view, 0, 0, width, footerTop);
        var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "Inventory/Detail/CompactScroll" };
        // The scroll ends 4 units above the footer top; the height is clamped so a tiny footer top
        // cannot go negative.
        Box(scroll, 0, 0, width, Mathf.Max(0, footerTop - 4 * unit));
        InventoryPresentation.SlimScroll(scroll, unit);
        view.Add(scroll);
        var groups = new VisualElement { name = "Inventory/Detail/StatGroups" };
        groups.style.flexShrink = 0;
        scroll.Add(groups);
        SetCompareMode(compareMode);
    }

    // Wide reading layouts show the full modifier name.
    private string ReadingLabel(Entry entry)
    {
        // On a reading host, modifier rows look up a name keyed by their lowercased abbreviation;
        // "STR" becomes "ui.stat.name.str", and the current label is the fallback.
        if (wideHost == null || entry.Group != "mod") return entry.Label;
        var stat = entry.Abbreviation.ToLowerInvariant();
        return L("ui.stat.name." + stat, entry.Label);
    }

    private int AggregateColumns(IEnumerable<Entry> group)
    {
        // Without a measuring label or a resolved font size, the grid stays at two columns.
        if (readingMeasure == null || readingMeasure.resolvedStyle.fontSize <= 0) return 2;
        // Converts widths measured at the ruler's font size to the 20-unit cell font. For example,
        // unit 1, text factor 1 and a 10-point ruler give a factor of 2.
        float compactFactor = 20f * unit * UiScale.TextFactor / readingMeasure.resolvedStyle.fontSize;
        float widest = 0;
        foreach (var entry in group)
        {
            var labelWidth = readingMeasure.MeasureTextSize(ReadingLabel(entry), 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).x * compactFactor;
            var valueWidth = readingMeasure.MeasureTextSize(compareMode && compared && entry.DeltaApplicable ? entry.DeltaText : entry.ValueText, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).x * compactFactor;
            // Each cell needs its label, its value (the delta text when deltas show) and a fixed
            // 27 units of extra width; the widest cell of the group decides.
            widest = Mathf.Max(widest, labelWidth + valueWidth + 19 * unit + 8 * unit);
        }
        // Two columns must fit inside the groups band (content width minus margins).
        var available = lastWidth - 6 * unit;
        // Two cells plus the 16-unit gap must fit the width minus 6 units. With lastWidth 400, 394
        // is available, so a widest cell of 180 (376) keeps two columns and 190 (396) drops to
        // one.
        return widest * 2 + 16 * unit <= available ? 2 : 1;
    }

    /// <summary>
    /// Centres the popup in the reading host, capped at 760 by 680 units. For example, a 1000 by
    /// 500 host at unit 1 gives a 760 by 500 window at (120, 0).
    /// </summary>
    private void LayoutReadingFull()
    {
        var containerWidth = wideHost.contentRect.width;
        var containerHeight = wideHost.contentRect.height;
        var windowWidth = Mathf.Min(containerWidth, 760 * unit);
        var windowHeight = Mathf.Min(containerHeight, 680 * unit);
        Box(full, (containerWidth - windowWidth) / 2, (containerHeight - windowHeight) / 2, windowWidth, windowHeight);
        // The host supplies the chrome when it provides one.
        if (wideHost.userData is Action<VisualElement, string, float> chrome) chrome(full, "panel", unit);
        else InventoryPresentation.Sprite(full, "panel");
        // Nine-slice settings for the panel sprite, with the slice scale following the unit.
        full.style.unitySliceScale = 0.5f * unit;
        full.style.unitySliceLeft = full.style.unitySliceRight = full.style.unitySliceTop = full.style.unitySliceBottom = 12;
        // Short reading layouts use half the padding and a taller header so the title can wrap.
        var pad = (aggregateShort ? 8 : 16) * unit;
        var headerHeight = (aggregateShort ? 48 : 34) * unit;
        fullHeaderGap = 8 * unit;
        fullBodyBottom = pad;
        // The title gets the width minus 110 units and the Back button a fixed 80 units at the
        // right. The body starts under whichever of them measures lower, plus the gap.
        var bodyTop = LayoutFullHeader(
            new Rect(pad, pad, windowWidth - 110 * unit, headerHeight),
            new Rect(windowWidth - pad - 80 * unit, pad, 80 * unit, headerHeight),
            aggregateShort) + fullHeaderGap;
        if (wideHost.userData is Action<VisualElement, string, float> backChrome)
        {
            backChrome(full.Q("Inventory/Detail/FullBack"), "button", unit);
        }
        var scroll = full.Q<ScrollView>("Inventory/Detail/FullScroll");
        // The body height is clamped at zero when the header is taller than the window.
        Box(scroll, pad, bodyTop, windowWidth - pad * 2, Mathf.Max(0, windowHeight - fullBodyBottom - bodyTop));
        InventoryPresentation.SlimScroll(scroll, unit);
        // The backdrop covers the whole host, and the popup is brought to the front so it draws
        // above it.
        Box(fullBackdrop, 0, 0, containerWidth, containerHeight);
        full.BringToFront();
    }

    // Lays out the hosted details button. Returns the footer top unchanged.
    private float LayoutHostedActions(float width, float top, float height, bool shortLayout)
    {
        // Shared footer for aggregate and reading hosts. It shows only the details button, never
        // moves the footer top, and returns the given top when the panel has no actions container.
        var actions = panel.Q("Items/Description/Actions");
        if (actions == null) return top;
        actions.style.display = DisplayStyle.Flex;
        actions.style.marginTop = actions.style.marginBottom = actions.style.marginLeft = actions.style.marginRight = 0;
        actions.style.borderTopWidth = actions.style.borderBottomWidth = actions.style.borderLeftWidth = actions.style.borderRightWidth = 0;
        var details = actions.Q<Button>(DetailsName);
        if (details == null)
        {
            details = new Button(Open) { name = DetailsName };
            actions.Add(details);
        }
        // Short layouts get a shorter caption, and for a single item a two-line one.
        details.text = shortLayout
            ? (aggregate ? L("ui.inventory.full.description", "Full description") : L("ui.inventory.full.description.compact", "Full\ndescription"))
            : L("ui.inventory.show.full.description", "Show full description");
        details.tooltip = L("ui.inventory.show.full.description", "Show full description");
        Box(actions, 0, top, width, height);
        actions.style.paddingTop = actions.style.paddingBottom = actions.style.paddingLeft = actions.style.paddingRight = 0;
        const float footerGap = 4;
        // In a short single-item footer the button takes half the width less half the gap; at
        // width 300 and unit 1 that is 148. Otherwise it is capped at 160 or 170 units.
        var detailsWidth = shortLayout && !aggregate
            ? (width - footerGap * unit) / 2
            : Mathf.Min(width, (shortLayout ? 160 : 170) * unit);
        InventoryPresentation.FooterButton(
            details, 0, 0, detailsWidth,
            height, unit, shortLayout);
        if (wideHost?.userData is Action<VisualElement, string, float> footerChrome)
        {
            footerChrome(details, "button", unit);
        }
        return top;
    }

    /// <summary>
    /// Resolves comparison rows without any view, since a null panel skips view creation. The
    /// result lists the merged selected rows, or the plain rows when nothing is equipped, followed
    /// by lost rows.
    /// </summary>
    internal static List<Entry> CompareEntries(Inventory inventory, Item item, InventoryItem instance, int season, out bool compared)
    {
        var view = new InventoryDetailPresentation(null, inventory, item, instance, season, false, null, false);
        compared = view.compared;
        var values = new List<Entry>(view.comparisonEntries ?? view.entries);
        values.AddRange(view.lost);
        return values;
    }

    /// <summary>
    /// Inspection spacing needs both inspection mode and the panel's inspection-item-details class.
    /// </summary>
    private bool InspectionSpacing => inspection && panel.ClassListContains("inspection-item-details");
    /// <summary>
    /// The popup shows the Equipped, Selected and Change columns in aggregate mode, on a reading
    /// host, or in compare mode outside pure inspection.
    /// </summary>
    private bool ComparisonColumns => aggregate || wideHost != null || (compareMode && (!inspection || localComparison));
    /// <summary>
    /// The plain compact view hides zero rows except quality and text rows. Comparison and hosted
    /// views show the comparison list plus lost rows, so zero values on one side remain visible.
    /// </summary>
    private IEnumerable<Entry> VisibleEntries => (!compareMode && !aggregate && wideHost == null)
        ? entries.Where(e => e.Id == "quality" || e.Value != 0 || e.Text != null)
        : (comparisonEntries ?? entries).Concat(lost);

    /// <summary>
    /// No-op when the panel holds no presentation.
    /// </summary>
    public static void Close(VisualElement panel)
    {
        ((panel != null ? panel.Q(Name)?.userData : null) as InventoryDetailPresentation)?.CloseFull();
    }

    public static void OpenFull(VisualElement panel)
    {
        ((panel != null ? panel.Q(Name)?.userData : null) as InventoryDetailPresentation)?.Open();
    }

    public static void RefreshText(VisualElement panel)
    {
        ((panel != null ? panel.Q(Name)?.userData : null) as InventoryDetailPresentation)?.RefreshText();
    }

    /// <summary>
    /// Relabels every row in place after a language change, then rebuilds. Distinct avoids handling
    /// the same row twice when comparisonEntries is entries; clones in comparisonEntries still need
    /// their own pass.
    /// </summary>
    private void RefreshText()
    {
        foreach (var entry in entries.Concat(comparisonEntries ?? entries).Concat(lost).Distinct())
        {
            if (entry.Id == "quality")
            {
                // aggregate is tested first because instance is null in the aggregate instance.
                entry.Label = aggregate
                    ? L("ui.armory.average.quality", "Average Quality")
                    : QualityLabel(instance.quality);
            }
            else if ((entry.Group == "mod" || entry.Group == "element") &&
                     int.TryParse(entry.Id.Substring(entry.Id.IndexOf(':') + 1), out int modifier) &&
                     ArmoryModTextHelper.TryResolveDescriptionText(modifier, out string description))
            {
                // Labels come from the modifier description with markup, spaces and a trailing
                // colon removed.
                entry.Label = Plain(description).Trim().TrimEnd(':');
            }
            else if (entry.Id.StartsWith("base:") && int.TryParse(entry.Id.Substring(5), out int stat))
            {
                // Non-gear rows take their labels from the non-gear resolver.
                entry.Label = aggregate || ItemInspectorBlocks.IsComparable(item)
                    ? Plain(L("generic.stats." + stat, BaseLabelFallback[stat]))
                    : ResolveNonGear(item, instance).FirstOrDefault(e => e.Id == entry.Id)?.Label ?? entry.Label;
            }
        }
        if (aggregate)
        {
            aggregateDescription = L("ui.armory.stats.description",
                "Saved equipment only. Average Quality uses the Armory score (sum / 12). Values sum additive item properties. Player passives and non-additive set or enchantment effects are excluded. Select an item for its full effects.");
        }
        // Invalidates the cached preferred size and saves the compact scroll position so the
        // rebuild below can restore it.
        preferredWidth = -1;
        preferredHeight = 0;
        retainedCompact = view.Q<ScrollView>("Inventory/Detail/CompactScroll")?.scrollOffset ?? Vector2.zero;
        var details = panel.Q<Button>(DetailsName);
        if (details != null)
        {
            details.tooltip = wideHost != null
                ? L("ui.inventory.show.full.description", "Show full description")
                : L("ui.inventory.fulldetails", "Full item details");
        }
        var salePrice = panel.Q(SalePriceName);
        if (salePrice != null)
        {
            salePrice.tooltip = L("ui.item.sell.value", "Sell value");
        }
        var expanded = full != null;
        // A positive lastWidth means Layout has already run; before that, the first Layout builds
        // the view.
        if (lastWidth > 0)
        {
            Build(lastWidth, lastHeight, lastFooterTop);
        }
        // The popup's title and Back text are updated directly, and Open then rebuilds its body
        // with the new labels.
        if (expanded)
        {
            full.Q<Label>("Inventory/Detail/FullTitle").text = aggregate
                ? L("ui.armory.full.details", "Full equipment details")
                : L("ui.inventory.fulldetails", "Full item details");
            full.Q<Button>("Inventory/Detail/FullBack").text = L("ui.back", "Back");
            Open();
        }
    }

    private static string L(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    public static string QualityLabel(int quality)
    {
        // Combines the band name with the raw number, such as "<band> (75)".
        return QualityBandLabel(quality) + " (" + quality + ")";
    }

    public static string QualityBandLabel(int quality)
    {
        // The band enum name, lowercased, forms the localization key and is also the fallback
        // text.
        var band = QualityVariables.GetQualityLevel(quality).ToString();
        var label = L("ui.tradepost.vocabulary." + band.ToLowerInvariant(), band);
        // Above 80 the band index is appended.
        return quality <= 80 ? label : label + " " + QualityVariables.GetQualityBandIndex(quality);
    }

    // Description glyphs arrive as rich text; strip the markup.
    private static string Plain(string s) { return Regex.Replace(s ?? "", @"<[^>]*>", ""); }

    /// <summary>
    /// Binds the selected item to a description panel. Outside inspection it needs a pilot root; in
    /// inspection without local comparison the inventory is dropped, which disables comparison.
    /// Rebinding the same unique item keeps the scroll offsets, compare mode and an open popup.
    /// </summary>
    public static void Bind(VisualElement root, Inventory inventory, Item item, InventoryItem instance, int season, bool inspection = false, ObjectHelper helper = null, bool localComparison = false)
    {
        if (!inspection && !InventoryPresentation.IsPilot(root))
        {
            return;
        }
        if (inspection && !localComparison)
        {
            inventory = null;
        }
        // The root itself may be the description panel, or it must contain one.
        var description = root.name == "Items/Description" ? root : root.Q("Items/Description");
        if (description == null)
        {
            return;
        }
        var previous = description.Q(Name)?.userData as InventoryDetailPresentation;
        // Never true in inspection, so inspections always start fresh.
        bool sameItem = !inspection && previous != null && previous.instance.itemUniqueID == instance.itemUniqueID;
        bool wasFull = sameItem && previous.full != null;
        // Offsets are read before the old view is removed, while its scroll views still exist.
        var retained = sameItem ? (previous.view.Q<ScrollView>("Inventory/Detail/CompactScroll")?.scrollOffset ?? Vector2.zero) : Vector2.zero;
        var retainedFull = wasFull
            ? previous.full.Q<ScrollView>("Inventory/Detail/FullScroll").scrollOffset
            : Vector2.zero;
        // The old popup may be attached to an ancestor rather than the view, so it is removed
        // explicitly.
        previous?.full?.RemoveFromHierarchy();
        description.Q(Name)?.RemoveFromHierarchy();
        // Build hides these panel children, so they are shown again before deciding whether a
        // compact view replaces them. Non-comparable items outside inspection keep the default
        // panel.
        description.Q("item-description-header").style.display = DisplayStyle.Flex;
        description.Q("item-description-scroll").style.display = DisplayStyle.Flex;
        if (!inspection && !ItemInspectorBlocks.IsComparable(item))
        {
            return;
        }
        var presentation = new InventoryDetailPresentation(description, inventory, item, instance, season, inspection, helper, localComparison);
        description.Q("item-description-header").style.display = DisplayStyle.Flex;
        description.Q("item-description-scroll").style.display = DisplayStyle.Flex;
        // Compare mode carries over only when the new presentation can compare too.
        presentation.compareMode = sameItem && previous.compareMode && presentation.compared;
        presentation.retainedCompact = retained;
        presentation.retainedFull = retainedFull;
        presentation.view.userData = presentation;
        description.Add(presentation.view);
        if (wasFull)
        {
            // Open is scheduled so it runs after the view is attached and laid out.
            presentation.view.schedule.Execute(presentation.Open);
        }
    }

    /// <summary>
    /// With a null panel no view is created; CompareEntries relies on this. Comparison runs when
    /// the item is comparable and an item with the same useAs is equipped, and either this is an
    /// inspection or the equipped item is a different unique instance.
    /// </summary>
    private InventoryDetailPresentation(VisualElement panel, Inventory inventory, Item item, InventoryItem instance, int season, bool inspection, ObjectHelper helper, bool localComparison)
    {
        this.panel = panel;
        this.inventory = inventory;
        this.inspection = inspection;
        this.localComparison = localComparison;
        displayHelper = helper ?? inventory?.ObjectHelper;
        if (panel != null)
        {
            view = new VisualElement { name = Name, pickingMode = PickingMode.Ignore };
            view.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (_.target == view)
                {
                    CloseFull();
                }
            });
        }
        this.item = item;
        this.instance = instance;
        this.season = season;
        entries = Resolve(item, instance);
        var equipped = inventory?.EquippedList != null ? inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList) : null;
        if (ItemInspectorBlocks.IsComparable(item) && equipped != null && (inspection || equipped.itemUniqueID != instance.itemUniqueID))
        {
            // Comparison needs the equipped item's definition; without it compared stays false.
            var old = inventory.ObjectHelper?.ItemDatabase.FetchItemByID(equipped.itemID);
            if (old != null)
            {
                compared = true;
                var oldValues = Resolve(old, equipped);
                expandAllResist = entries.Concat(oldValues).Any(e => e.Id == "element:37");
                // With expansion active, element rows of both sides are left out of the sums and
                // replaced by elemental totals below.
                var previous = expandAllResist ? entries.Where(e => e.Group != "element") : entries;
                // comparisonEntries holds the summed clones of the selected item, while the
                // variable named selected holds those of the equipped item.
                comparisonEntries = SumForComparison(previous);
                var selected = SumForComparison(expandAllResist ? oldValues.Where(e => e.Group != "element") : oldValues);
                if (expandAllResist)
                {
                    // Index i of the totals is added under id i + 25; index 6, for example,
                    // becomes "element:31". Zero totals add no row.
                    var selectedElements = ItemElementalDisplay.Totals(ItemElementalDisplay.Resolve(item, instance, season, inventory.ObjectHelper));
                    var wornElements = ItemElementalDisplay.Totals(ItemElementalDisplay.Resolve(old, equipped, season, inventory.ObjectHelper));
                    for (int i = 0; i < selectedElements.Length; i++)
                    {
                        if (selectedElements[i] != 0)
                        {
                            AddMod(comparisonEntries, i + 25, selectedElements[i], "element", 0);
                        }
                        if (wornElements[i] != 0)
                        {
                            AddMod(selected, i + 25, wornElements[i], "element", 0);
                        }
                    }
                    // The item's own per-element rows carry no delta.
                    foreach (var element in entries.Where(e => e.Group == "element"))
                    {
                        element.DeltaApplicable = false;
                    }
                }
                // Caps from the inventory for this pair are applied to modifier rows in
                // SetComparisonValues.
                var capped = inventory.CappedCompareCaps(equipped, instance, season);
                foreach (var entry in comparisonEntries)
                {
                    // A selected row without an equipped match compares against 0, and HasPrevious
                    // records whether a match existed.
                    var other = selected.FirstOrDefault(o => o.Id == entry.Id);
                    SetComparisonValues(entry, other?.Value ?? 0, entry.Value, capped);
                    entry.HasPrevious = other != null;
                }
                foreach (var entry in selected)
                {
                    // Equipped-only rows get Value 0 and Previous equal to the equipped value, so
                    // they show as losses.
                    if (!comparisonEntries.Any(n => n.Id == entry.Id))
                    {
                        SetComparisonValues(entry, entry.Value, 0, capped);
                        entry.HasPrevious = true;
                        lost.Add(entry);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Merges rows by Id into clones, leaving the inputs unchanged. Quality rows are never merged.
    /// Duplicate Ids sum their values and reset Tier to 0. Boss modifiers are counted per source
    /// row before merging; with more than one, every boss modifier row is zeroed. Modifier values
    /// are then capped for display.
    /// </summary>
    private static List<Entry> SumForComparison(IEnumerable<Entry> source)
    {
        var result = new List<Entry>();
        var useful = new Dictionary<string, Entry>();
        int selectedExclusiveModifiers = 0;
        foreach (var entry in source)
        {
            if (entry.Group == "mod" &&
                int.TryParse(entry.Id.Substring(entry.Id.IndexOf(':') + 1), out int selectedModifier) &&
                BossJewelry.IsMod(selectedModifier))
            {
                selectedExclusiveModifiers++;
            }
            if (entry.Id == "quality")
            {
                result.Add(CloneEntry(entry));
            }
            else if (useful.TryGetValue(entry.Id, out var equipped))
            {
                equipped.Value += entry.Value;
                equipped.Tier = 0;
            }
            else
            {
                var clone = CloneEntry(entry);
                useful[entry.Id] = clone;
                result.Add(clone);
            }
        }
        foreach (var entry in result)
        {
            if (entry.Group == "mod" &&
                int.TryParse(entry.Id.Substring(entry.Id.IndexOf(':') + 1), out int modifier))
            {
                // More than one boss modifier cancels them all.
                if (selectedExclusiveModifiers > 1 && BossJewelry.IsMod(modifier))
                {
                    // Two boss modifier rows, even with the same id, make the count 2 and zero
                    // both.
                    entry.Value = 0;
                }
                entry.Value = ArmoryModTextHelper.CappedForDisplay(modifier, entry.Value);
            }
        }
        return result;
    }

    /// <summary>
    /// Sets raw values and, for modifier rows only, capped values. Substring(4) skips the "mod:"
    /// prefix, and the previous and selected sides pass false and true to the cap call.
    /// </summary>
    private static void SetComparisonValues(Entry entry, float previous, float selected, Inventory.CompareCaps cappedCompare)
    {
        entry.Previous = previous;
        entry.Value = selected;
        if (entry.Group == "mod" && int.TryParse(entry.Id.Substring(4), out int modifier))
        {
            entry.CappedPrevious = Inventory.CappedCompareValue(modifier, previous, cappedCompare, false);
            entry.CappedValue = Inventory.CappedCompareValue(modifier, selected, cappedCompare, true);
        }
    }

    private static Entry CloneEntry(Entry e)
    {
        // Copies every field, so later merging and comparison never touch the original rows.
        return new Entry { Id = e.Id, Label = e.Label, Abbreviation = e.Abbreviation, Sprite = e.Sprite, Group = e.Group,
            Unit = e.Unit, Text = e.Text, Value = e.Value, Previous = e.Previous, CappedValue = e.CappedValue,
            CappedPrevious = e.CappedPrevious, Tier = e.Tier, Percent = e.Percent, HasPrevious = e.HasPrevious, DeltaApplicable = e.DeltaApplicable };
    }

    private List<Entry> Resolve(Item definition, InventoryItem value)
    {
        // Non-gear items take the potion and skill rows from ResolveNonGear instead.
        if (!ItemInspectorBlocks.IsComparable(definition))
        {
            return ResolveNonGear(definition, value);
        }
        var result = new List<Entry>
        {
            new Entry {
                // Quality is the raw instance quality and never shows a delta.
                Id = "quality", Group = "base", Label = QualityLabel(value.quality),
                Abbreviation = "QUA", Sprite = "stat_gear_quality", Value = value.quality,
                DeltaApplicable = false
            }
        };
        var helper = displayHelper;
        var protoSelection = new List<ArmorySnapshotItem>
        {
            new ArmorySnapshotItem { itemId = definition.ItemID, itemUpgrade = value.itemUpgrade, itemQuality = value.quality }
        };
        // Stats come from a one-item snapshot that includes upgrade and quality. When all are
        // zero, the definition's own stats are used instead.
        var stats = ArmoryStatHelper.ComputeStats(protoSelection, helper);
        if (stats.All(n => n == 0) && definition.ItemStats != null)
        {
            stats = definition.ItemStats;
        }
        for (int i = 0; i < Math.Min(stats.Length, BaseShort.Length); i++)
        {
            // Zero stats get no row, so an item shows only the base stats it has.
            if (stats[i] != 0)
            {
                result.Add(new Entry {
                    Id = "base:" + i, Group = "base", Label = Plain(L("generic.stats." + i, BaseLabelFallback[i])),
                    Abbreviation = BaseShort[i], Sprite = StatIconCatalog.Base(i), Value = stats[i],
                    // Only crit and dodge are percentages.
                    Percent = i == 1 || i == 7
                });
            }
        }
        foreach (var element in ItemElementalDisplay.Resolve(definition, value, season, helper))
        {
            AddMod(result, element.mod, element.value, "element", element.tier);
        }
        // Temper tiers apply only to the first three modifiers; later modifiers, or all of them
        // without a token, get tier 0.
        var tempering = Inventory.ResolveDisplayTemperToken(value.meta_data, season);
        if (value.itemMods != null)
        {
            for (int i = 0; i < value.itemMods.Count; i++)
            {
                // Modifiers whose value cannot be resolved are left out.
                if (ArmoryModTextHelper.TryResolveModValueAndDescription(value.itemMods[i], definition.ItemLevel, value.quality,
                        tempering != null && i < 3 ? tempering.tiers[i] : 0, out float modifierValue, out string description))
                {
                    AddMod(result, value.itemMods[i], modifierValue, "mod", tempering != null && i < 3 ? tempering.tiers[i] : 0);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Rows for potions and learnable skills; every other non-gear item gets an empty list. Ids
    /// base:0 to base:2 are reused with item-specific meanings, and every row here is excluded from
    /// deltas.
    /// </summary>
    private List<Entry> ResolveNonGear(Item definition, InventoryItem value)
    {
        var result = new List<Entry>();
        if (definition.useAs == Item.UseAs.HPPotion || definition.useAs == Item.UseAs.MPPotion)
        {
            var hp = definition.useAs == Item.UseAs.HPPotion;
            // Both potion kinds report a percentage derived from level, upgrade and quality.
            double amount = hp
                ? PotionPercentHeal.HealPercent(definition.ItemLevel, value.itemUpgrade, value.quality)
                : PotionPercentHeal.ManaPercent(definition.ItemLevel, value.itemUpgrade, value.quality);
            result.Add(new Entry {
                Id = "base:0", Group = "base", Label = hp ? L("ui.item.restore.maxhp", "Maximum HP restored") : L("ui.item.restore.maxmp", "Maximum MP restored"),
                Abbreviation = hp ? "RHP" : "RMP", Sprite = StatIconCatalog.Base(hp ? 3 : 4),
                Value = (float)amount, Percent = true, DeltaApplicable = false });
            // Only a real instance (unique id set) reports its current charges;
            // otherwise the definition's capacity is shown.
            bool active = value.itemUniqueID != 0;
            string potionIcon = hp ? "icon_inventory_items_item_red_potion" : "icon_inventory_items_item_blue_potion";
            result.Add(new Entry {
                Id = "base:1", Group = "base", Sprite = potionIcon, DeltaApplicable = false,
                Label = active ? L("ui.item.charges", "Charges") : L("ui.item.capacity", "Maximum charges"),
                Abbreviation = active ? "CHG" : "CAP",
                Value = active ? Mathf.Max(0, value.itemDurability) : definition.ConsumibleCharges,
                Text = active ? InventoryGridView.BottleChargeReading(definition, value) : null });
            // Infusion charges are read only for real instances, and the row appears only when
            // there is at least one.
            int infusionCharges = active ? InventoryGridView.ActiveInfusionCharges(definition, value) : 0;
            if (infusionCharges > 0)
            {
                result.Add(new Entry {
                    Id = "base:2", Group = "base", Sprite = potionIcon, DeltaApplicable = false,
                    Label = L("ui.item.infusion.charges", "Infusion charges"), Abbreviation = "INF",
                    Value = infusionCharges });
            }
            if (value.itemMods != null)
            {
                foreach (var mod in value.itemMods)
                {
                    if (ArmoryModTextHelper.TryResolveModValueAndDescription(mod, definition.ItemLevel, value.quality, 0, out float modifier, out string description))
                    {
                        AddMod(result, mod, modifier, "mod", 0);
                    }
                }
            }
        }
        if (definition.useAs == Item.UseAs.SkillMain || definition.useAs == Item.UseAs.SkillSecondary)
        {
            var skill = displayHelper?.skillDB?.FetchSkillByID(definition.ItemID);
            // Skill rows appear only for a skill with a non-negative id whose action is Learn.
            if (skill != null && skill.SkillID >= 0 && skill.action == skill.SkillAction.Learn)
            {
                result.Add(new Entry { Id = "base:0", Group = "base", Label = L("ui.item.base.mana", "Base mana cost"), Abbreviation = "MPC", Sprite = "stat_mana", Value = skill.baseMana, DeltaApplicable = false });
                result.Add(new Entry { Id = "base:1", Group = "base", Label = L("ui.item.base.cooldown", "Base cooldown"), Abbreviation = "CLD", Sprite = "stat_cooldown_reduction", Value = skill.cd, Unit = "s", DeltaApplicable = false });
                result.Add(new Entry { Id = "base:2", Group = "base", Label = L("ui.item.base.casttime", "Base cast time"), Abbreviation = "CST", Sprite = "stat_casting_speed", Value = skill.casting, Unit = "s", DeltaApplicable = false });
            }
        }
        return result;
    }

    private string DefinitionDescription()
    {
        // Skills use the player's own skill description when it is available.
        if ((item.useAs == Item.UseAs.SkillMain || item.useAs == Item.UseAs.SkillSecondary) &&
            inventory?.PlayerStats != null &&
            inventory.ObjectHelper?.skillDB?.FetchSkillByID(item.ItemID) != null)
        {
            // With a player and a known skill, the player's two description lines are joined with
            // a newline instead of the generic text.
            var skillDescription = inventory.load_skill_descriptions(item.ItemID);
            return Plain(ItemDescriptionView.FormatText(skillDescription[0] + "\n" + skillDescription[1]));
        }
        var raw = ItemQuickData.DescriptionText(item, displayHelper?.PlayerGeneral);
        // Text equal to its own key, such as "item.desc.42" for id 42, or "..." counts as no
        // description, and an empty string is returned.
        if (raw == "item.desc." + item.ItemID || raw == "...")
        {
            return "";
        }
        if (item.useAs == Item.UseAs.SkillMain || item.useAs == Item.UseAs.SkillSecondary)
        {
            var skill = displayHelper?.skillDB?.FetchSkillByID(item.ItemID);
            // Skill descriptions carry {placeholders}; resolve from multipliers when present.
            if (skill?.multipliers != null)
            {
                // Placeholders are filled from the multipliers in order. A placeholder beyond
                // their count throws FormatException and yields no description, as does any brace
                // left without multipliers.
                try { raw = string.Format(raw, skill.multipliers.Select(v => v.ToString()).ToArray()); }
                catch (FormatException) { return ""; }
            }
            else if (raw.Contains("{"))
            {
                return "";
            }
        }
        return Plain(raw);
    }

    public static float PreferredHeight(VisualElement panel, float limit)
    {
        // While the popup is open, or with no presentation, the host gets its full limit.
        if ((panel != null ? panel.Q(Name)?.userData : null) is not InventoryDetailPresentation presentation || presentation.full != null)
        {
            return limit;
        }
        var header = presentation.view.Q("Inventory/Detail/Header");
        var scroll = presentation.view.Q<ScrollView>("Inventory/Detail/CompactScroll");
        // The cached height is used only when it was measured at the current width; otherwise the
        // limit is the fallback.
        var cached = presentation.preferredWidth == presentation.lastWidth && presentation.preferredHeight > 0
            ? Mathf.Min(limit, presentation.preferredHeight)
            : limit;
        if (header == null || scroll == null)
        {
            return cached;
        }
        var headerHeight = header.layout.height;
        float bodyHeight = 0;
        // The negated test also rejects NaN, and an infinite or unmeasured header keeps the
        // fallback.
        if (!(headerHeight > 0) || float.IsInfinity(headerHeight))
        {
            return cached;
        }
        foreach (var child in scroll.contentContainer.Children())
        {
            if (child.resolvedStyle.display != DisplayStyle.None)
            {
                // The body needs the lowest bottom edge, including margin, of any displayed
                // content child.
                var required = child.layout.yMax + child.resolvedStyle.marginBottom;
                if (float.IsNaN(required) || float.IsInfinity(required))
                {
                    return cached;
                }
                bodyHeight = Mathf.Max(bodyHeight, required);
            }
        }
        if (!(bodyHeight > 0))
        {
            return cached;
        }
        // The required height is header plus body plus 62 units, rounded up; header 60, body 200
        // and unit 1 give 322, and a limit of 300 returns 300. Changes of one pixel or less keep
        // the cached value.
        presentation.preferredWidth = presentation.lastWidth;
        if (Mathf.Abs(presentation.preferredHeight - Mathf.Ceil(headerHeight + bodyHeight + 62 * presentation.unit)) <= 1)
        {
            return Mathf.Min(limit, presentation.preferredHeight);
        }
        presentation.preferredHeight = Mathf.Ceil(headerHeight + bodyHeight + 62 * presentation.unit);
        return Mathf.Min(limit, presentation.preferredHeight);
    }

    private static IEnumerable<Entry> Ordered(IEnumerable<Entry> values)
    {
        // Quality comes first, then base, mod, element and any other group. Within a group rows
        // sort by the number after the colon, non-numbers counting as 0, so mod:2 precedes mod:10,
        // which plain string order would reverse; the ordinal Id breaks ties.
        return values
            .OrderBy(e => e.Id == "quality" ? -1 : e.Group == "base" ? 0 : e.Group == "mod" ? 1 : e.Group == "element" ? 2 : 3)
            .ThenBy(e => { var separator = e.Id.IndexOf(':'); return separator >= 0 && int.TryParse(e.Id.Substring(separator + 1), out int id) ? id : 0; })
            .ThenBy(e => e.Id, StringComparer.Ordinal);
    }

    private static void AddMod(List<Entry> entries, int mod, float value, string group, int tier)
    {
        // Modifiers without description text are skipped entirely, so callers cannot rely on every
        // id producing a row.
        if (!ArmoryModTextHelper.TryResolveDescriptionText(mod, out string rawDescription))
        {
            return;
        }
        value = ArmoryModTextHelper.CappedForDisplay(mod, value);
        var description = Plain(rawDescription).Trim();
        // A leading "%" in the description marks a percent value and is stripped from label and
        // fallback abbreviation. For example, "% X" gives label "X" with Percent true.
        var abbreviation = mod >= 0 && mod < ModShort.Length ? ModShort[mod] : description.TrimStart('%').Trim();
        var sprite = StatIconCatalog.Modifier(mod);
        // Boss modifiers show their power tier.
        if (BossJewelry.IsMod(mod))
        {
            // Boss modifiers show a localized short name of their power tier instead of the table
            // abbreviation.
            var tierKey = BossJewelry.Power(mod).ToString();
            abbreviation = L("items.mods.boss." + tierKey.ToLowerInvariant() + ".short", tierKey);
        }
        entries.Add(new Entry {
            Id = group + ":" + mod, Label = description.TrimStart('%').Trim(), Abbreviation = abbreviation,
            Sprite = sprite, Group = group, Value = value, Tier = tier, Percent = description.StartsWith("%")
        });
    }

    /// <summary>
    /// Called by the host on each layout pass; it returns false when the panel holds no
    /// presentation. Footer actions are laid out first because they can raise the footer top that
    /// Build uses. The compact view is rebuilt only when an input changed or it is empty, and an
    /// open popup is always laid out again.
    /// </summary>
    public static bool Layout(VisualElement panel, float width, float height, float unit, float footerTop, float footerHeight, bool shortLayout, bool inventoryPhone = false)
    {
        if (panel.Q(Name)?.userData is not InventoryDetailPresentation presentation)
        {
            return false;
        }
        var unitChanged = presentation.unit != unit;
        // A popup open during a unit change was sized with the old unit, so Open rebuilds it after
        // the compact view.
        var wasFull = presentation.full != null && unitChanged;
        presentation.unit = unit;
        footerTop = presentation.LayoutActions(width, footerTop, footerHeight, shortLayout);
        if (unitChanged || inventoryPhone != presentation.phoneLayout || width != presentation.lastWidth || height != presentation.lastHeight || footerTop != presentation.lastFooterTop || presentation.view.childCount == 0)
        {
            presentation.lastWidth = width;
            presentation.lastHeight = height;
            presentation.lastFooterTop = footerTop;
            presentation.phoneLayout = inventoryPhone;
            presentation.Build(width, height, footerTop);
        }

        if (wasFull)
        {
            presentation.Open();
        }
        presentation.LayoutFull();
        return true;
    }

    /// <summary>
    /// Rich text is off, so markup would show literally; callers pass text through Plain first. The
    /// size is scaled by unit and margins and padding are cleared.
    /// </summary>
    private Label Text(string text, float size = 20, string color = null)
    {
        var label = new Label(text) { enableRichText = false, pickingMode = PickingMode.Ignore };
        MenuTextStyles.SetFontSize(label, size * unit);
        InventoryPresentation.Palette(label, "text", color ?? Pale);
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom = 0;
        label.style.paddingLeft = label.style.paddingRight = label.style.paddingTop = label.style.paddingBottom = 0;
        label.style.flexShrink = 0;
        label.style.minWidth = 0;
        return label;
    }

    /// <summary>
    /// Positions the element absolutely and zeroes its minimum size so it can shrink below its
    /// content.
    /// </summary>
    private static void Box(VisualElement e, float x, float y, float w, float h)
    {
        e.style.position = Position.Absolute; e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
        e.style.minWidth = 0f;
        e.style.minHeight = 0f;
    }

    /// <summary>
    /// Draws a one-pixel border on top and adds 4 units of margin and padding to separate stacked
    /// blocks.
    /// </summary>
    private void Divider(VisualElement e)
    {
        e.style.borderTopWidth = 1.0f;
        InventoryPresentation.Palette(e, "top", "--ui-border");
        e.style.marginTop = 4 * unit;
        e.style.paddingTop = 4 * unit;
    }

    /// <summary>
    /// The quality icon is looked up in three atlases in turn; other rows use stat icons. A row
    /// without a sprite gets an empty 24-unit element, so labels stay aligned.
    /// </summary>
    private VisualElement Icon(Entry entry)
    {
        VisualElement icon;
        if (entry.Id == "quality")
        {
            icon = new VisualElement { name = "Items/Description/Icon/" + entry.Sprite, pickingMode = PickingMode.Ignore };
            var atlas = list_of_resourcesDB.instance;
            if (atlas != null)
            {
                var sprite = atlas.getSpriteFromAllAtlas(entry.Sprite)
                             ?? atlas.getCachedSpriteFromUiAtlas(entry.Sprite)
                             ?? atlas.getCachedSpriteFromUi2Atlas(entry.Sprite);
                AtlasIcon.Set(icon, sprite, true);
            }
        }
        else
        {
            icon = string.IsNullOrEmpty(entry.Sprite) ? new VisualElement() : ItemInspectorBlocks.StatIconElement(entry.Sprite);
        }
        icon.style.width = icon.style.height = 24 * unit;
        icon.style.minWidth = icon.style.minHeight = 24 * unit;
        icon.style.flexShrink = 0;
        icon.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        icon.style.marginLeft = icon.style.marginRight = icon.style.marginTop = icon.style.marginBottom = 0;
        return icon;
    }

    /// <summary>
    /// Neutral tags use the surface and border colours; otherwise the token colours text and border
    /// and, at 0.16 opacity, the background.
    /// </summary>
    private void TagTint(Label label, string token, bool neutral = false)
    {
        InventoryPresentation.Palette(label, "text", neutral ? Pale : token);
        InventoryPresentation.Palette(label, "background", neutral ? "--ui-surface" : token, neutral ? null : (float?)0.16f);
        InventoryPresentation.Palette(label, "border", neutral ? "--ui-border" : token);
    }

    // Paints the tag from a fixed colour, with a translucent background.
    private void TagTint(Label label, Color tint)
    {
        // Text and border use the full colour before alpha is lowered for the background.
        InventoryPresentation.FixedPalette(label, "text", tint);
        InventoryPresentation.FixedPalette(label, "border", tint);
        tint.a = 0.16f;
        InventoryPresentation.FixedPalette(label, "background", tint);
    }

    /// <summary>
    /// Small bordered, non-wrapping tag that takes pointer input so its tooltip shows. It starts
    /// neutral and is recoloured later by the requirement refresh or the caller.
    /// </summary>
    private Label MetadataTag(VisualElement target, string text, string name, string tooltip)
    {
        var label = Text(text, 12);
        label.name = name;
        label.tooltip = tooltip;
        label.pickingMode = PickingMode.Position;
        label.style.borderLeftWidth = label.style.borderRightWidth = label.style.borderTopWidth = label.style.borderBottomWidth = unit;
        label.style.borderTopLeftRadius = label.style.borderTopRightRadius = label.style.borderBottomLeftRadius = label.style.borderBottomRightRadius = 3 * unit;
        label.style.paddingLeft = label.style.paddingRight = 4 * unit;
        label.style.paddingTop = label.style.paddingBottom = unit;
        label.style.minHeight = 20 * unit * UiScale.TextFactor;
        label.style.alignSelf = Align.FlexStart;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        label.style.marginRight = 5 * unit;
        label.style.marginBottom = 2 * unit;
        label.style.whiteSpace = WhiteSpace.NoWrap;
        TagTint(label, Pale, true);
        target.Add(label);
        return label;
    }

    private void BuildMetadata(VisualElement target, bool expanded = false)
    {
        var prefix = expanded ? FullPrefix : CompactPrefix;
        // Rarity text is copied from the panel's existing quality label, markup removed.
        var rarityText = Plain(panel.Q<Label>("item-description-quality")?.text);
        var rarity = MetadataTag(target, rarityText, prefix + "Rarity", rarityText);
        TagTint(rarity, ArmoryColorHelper.GetItemRarityColor(instance.itemUpgrade, instance.itemMods?.Count ?? 0, instance.itemID));
        // The rarity tag's text is set back to Pale after tinting, so only its border and
        // background carry the rarity colour.
        InventoryPresentation.Palette(rarity, "text", Pale);

        var kind = L("item.useas." + item.useAs.ToString().ToLowerInvariant(), item.useAs.ToString());
        MetadataTag(target, kind, prefix + "Identity", kind);
        var level = MetadataTag(target, string.Format(L("ui.inventory.levelshort", "Lv. {0}"), item.ItemLevel), prefix + "Level",
            L("ui.item.level.required", "Required level") + ": " + item.ItemLevel);
        // The rebirth tag exists only when the requirement is above zero, and RefreshRequirements
        // skips a null tag.
        var rebirth = TierRewardRules.RebirthRequiredToEquip(item, instance.quality) is int required && required > 0
            ? MetadataTag(target, "RB" + required, prefix + "Rebirth", string.Format(L("ui.item.rebirth.required", "Rebirth {0} required"), required))
            : null;
        if (SmithingRules.IsLocked(instance.meta_data))
        {
            TagTint(MetadataTag(target, L("ui.item.corrupted", "Corrupted"), prefix + "Corrupted", L("ui.item.corrupted.tip", "Corrupted: no more smith work")), Loss);
        }
        // Items whose class list contains Any, or is empty, get no class tag.
        bool restricted = item.requiredClass != null && item.requiredClass.Length > 0 && !item.requiredClass.Contains(PlayerStats.PlayerClass.Any);
        Label classTag = null;
        if (restricted)
        {
            string list = string.Join("/", item.requiredClass.Select(c => L("class." + c.ToString().ToLowerInvariant(), c.ToString())));
            classTag = MetadataTag(target, list, prefix + "ClassWarning", list);
        }
        Label failure = null;
        // The failure line is built only where requirements are evaluated, matching the early
        // return in RefreshRequirements.
        if (!inspection || localComparison)
        {
            failure = Text("", 20, Loss);
            failure.name = prefix + "EquipFailure";
            failure.style.width = Length.Percent(100);
            target.Add(failure);
        }
        // Storing the labels directly lets the refresh skip its tree queries; KeyValid is cleared
        // so colours and text are computed at once.
        RememberRequirements(prefix, failure, level, rebirth, classTag);
        RefreshRequirements(target, prefix);
    }

    private void Build(float width, float height, float footerTop)
    {
        // Aggregate mode replaces the whole single-item layout.
        if (aggregate)
        {
            BuildAggregate(width, footerTop);
            return;
        }
        view.Clear();
        Box(view, 0, 0, width, Mathf.Max(0, footerTop));
        // Every other panel child is hidden except the popup and the actions footer; Bind shows
        // the header and scroll again on the next bind.
        foreach (var child in panel.Children())
        {
            if (child != view && child != full && child.name != "Items/Description/Actions")
            {
                child.style.display = DisplayStyle.None;
            }
        }
        var sourceName = panel.Q<Label>("item-description-name");
        // The panel's name label supplies the title; the item id is the fallback.
        var title = Text(sourceName?.text ?? item.ItemID.ToString(), 16);
        title.name = "Inventory/Detail/Name";
        title.tooltip = title.text;
        title.style.overflow = Overflow.Hidden;
        title.style.textOverflow = TextOverflow.Ellipsis;
        // The short reading layout uses an 18-unit title.
        bool shortReading = wideHost != null && aggregateShort;
        if (shortReading) MenuTextStyles.SetFontSize(title, 18 * unit);
        // Starting header height, replaced by the measured height in CompactGeometry.
        var headerHeight = 40 * unit;
        var header = new VisualElement { name = "Inventory/Detail/Header" };
        Box(header, 0, 0, width, headerHeight);
        // Auto height with a minimum lets the header grow when metadata wraps, which is why the
        // body is repositioned later.
        header.style.height = StyleKeyword.Auto;
        header.style.minHeight = 44 * unit + 1;
        header.style.paddingLeft = 46 * unit;
        header.style.paddingBottom = 4 * unit;
        header.style.borderBottomWidth = 1.0f;
        InventoryPresentation.Palette(header, "bottom", "--ui-border");
        view.Add(header);
        // The tile resolves to this item and shows a lock only outside inspection and with an
        // inventory.
        var portrait = InventoryGridView.BuildTile(instance, "Inventory/Detail/Portrait", _ => item, uid =>
            !inspection && inventory != null && inventory.locked_items_UID.Contains(uid), null);
        if (inspection)
        {
            portrait.AddToClassList("inspection-item-tile");
            portrait.Q<Label>(null, "items-tile-count")?.RemoveFromHierarchy();
        }
        InventoryTilePresentation.ApplyPicture(portrait, 40 * unit);
        // The portrait is static: it takes neither focus nor pointer input.
        portrait.focusable = false;
        portrait.pickingMode = PickingMode.Ignore;
        // Every descendant of the tile ignores the pointer as well, not only the tile.
        portrait.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
        Box(portrait, 0, 0, 40 * unit, 40 * unit);
        header.Add(portrait);
        title.style.width = Mathf.Max(0, width - 46 * unit);
        header.Add(title);
        var metadata = new VisualElement { name = "Inventory/Detail/Metadata" };
        metadata.style.flexDirection = FlexDirection.Row;
        metadata.style.flexWrap = Wrap.Wrap;
        metadata.style.flexShrink = 0;
        header.Add(metadata);
        BuildMetadata(metadata);
        var markers = new VisualElement();
        markers.style.flexDirection = FlexDirection.Row;
        markers.style.flexWrap = Wrap.Wrap;
        markers.style.minHeight = 14 * unit;
        markers.style.flexShrink = 0;
        header.Add(markers);
        void GlyphTag(string sprite, string caption)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexShrink = 0;
            markers.Add(row);
            var glyph = ItemInspectorBlocks.StatIconElement(sprite);
            glyph.style.width = glyph.style.height = 12 * unit;
            glyph.style.marginRight = 2 * unit;
            row.Add(glyph);
            if (caption != null)
            {
                var label = Text(caption, 12);
                label.style.marginRight = 5 * unit;
                row.Add(label);
            }
        }
        // Glyph markers show the modifier count, the element row count with the first element's
        // icon, an enchant or corruption glyph (negative enchant ids use corrupt), and an anvil
        // when fully tempered.
        int mods = instance.itemMods?.Count ?? 0;
        if (mods > 0) GlyphTag("inventory_pilot_mod", mods.ToString());
        int elements = entries.Count(e => e.Group == "element");
        if (elements > 0) GlyphTag(entries.First(e => e.Group == "element").Sprite, elements.ToString());
        if (instance.enchants != 0) GlyphTag(instance.enchants < 0 ? "inventory_pilot_corrupt" : "inventory_pilot_enchant", null);
        if (Inventory.IsItemFullyTempered(instance, season))
        {
            GlyphTag("inventory_pilot_anvil", null);
        }

        var body = new ScrollView(ScrollViewMode.Vertical) { name = "Inventory/Detail/CompactScroll" };
        view.Add(body);
        body.contentContainer.style.paddingRight = 5 * unit;
        // First placement of the body, 4 units under the header and ending 6 units above the
        // footer top; CompactGeometry corrects it once the header height is known.
        Box(body, 0, headerHeight + 4 * unit, width, Mathf.Max(0, footerTop - headerHeight - 10 * unit));
        InventoryPresentation.SlimScroll(body, unit);
        if (wideHost != null)
        {
            // On a reading host the content width is fixed and horizontal scrolling is removed.
            body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            body.horizontalScroller.style.display = DisplayStyle.None;
            body.contentContainer.style.width = Mathf.Max(0, width - 10 * unit);
        }

        var column = panel.parent;
        // Walks up to the description column to find its Back button, which the title must stay
        // clear of.
        while (column != null && column.name != "Items/DescriptionColumn")
        {
            column = column.parent;
        }
        var back = column != null ? column.Q<Button>("Items/Description/Back") : null;
        float fittedWidth = -1;
        float fittedFont = -1;
        float fittedHeight = 0;
        // Fits the title beside the Back button and moves the body below the header.
        void CompactGeometry(GeometryChangedEvent evt)
        {
            // Waits until the title is attached and the header has a width.
            if (title.panel == null || header.contentRect.width <= 0)
            {
                return;
            }
            float available = header.contentRect.width;
            if (back != null && back.resolvedStyle.display != DisplayStyle.None && back.visible && back.worldBound.width > 0)
            {
                // The title stops at Back's left edge, less the 46-unit portrait indent and a
                // 6-unit gap.
                available = Mathf.Min(available, header.WorldToLocal(back.worldBound.position).x - 46 * unit - 6 * unit);
            }
            available = Mathf.Max(0, available);
            // Changing the width ends this pass; the resulting geometry event runs the handler
            // again with the new width.
            if (!Mathf.Approximately(title.style.width.value.value, available))
            {
                title.style.width = available;
                return;
            }
            metadata.style.width = shortReading ? Mathf.Max(0, width - 16 * unit) : available;
            markers.style.width = shortReading ? Mathf.Max(0, width - 16 * unit) : available;
            float titleWidth = title.contentRect.width;
            float titleFont = title.resolvedStyle.fontSize;
            // Fitting is redone only when the title width or font changed, or when the last fit
            // returned 0.
            if (!Mathf.Approximately(fittedWidth, titleWidth) || fittedFont != titleFont || fittedHeight <= 0)
            {
                fittedWidth = titleWidth;
                fittedFont = titleFont;
                fittedHeight = FitCompactTitle(title);
            }
            float titleHeight = fittedHeight;
            if (titleHeight > 0 && !Mathf.Approximately(title.resolvedStyle.height, titleHeight))
            {
                title.style.height = titleHeight;
            }
            // The body follows the real header height, so wrapped metadata pushes it down.
            headerHeight = Mathf.Ceil(header.resolvedStyle.height);
            body.style.top = headerHeight + 4 * unit;
            body.style.height = Mathf.Max(0, footerTop - headerHeight - 10 * unit);
        }
        // Registered on title, header and Back, so a change in any of them refits the header.
        title.RegisterCallback<GeometryChangedEvent>(CompactGeometry);
        header.RegisterCallback<GeometryChangedEvent>(CompactGeometry);
        if (back != null)
        {
            back.RegisterCallback<GeometryChangedEvent>(CompactGeometry);
            // Stop following Back once the title detaches.
            title.RegisterCallback<DetachFromPanelEvent>(_ => back.UnregisterCallback<GeometryChangedEvent>(CompactGeometry));
        }
        // Empty container that SetCompareMode fills, since it has no children yet.
        var groups = new VisualElement { name = "Inventory/Detail/StatGroups" };
        groups.style.flexShrink = 0;
        groups.style.minWidth = 0;
        body.Add(groups);
        // On a phone without a reading host the stat groups take at most half the width.
        if (phoneLayout && wideHost == null)
        {
            // Groups are capped at half the view width.
            groups.style.maxWidth = width * .5f;
        }
        SetCompareMode(compareMode);
        if (shortReading)
        {
            // Add moves metadata and markers out of the header into the body, so short reading
            // layouts keep the header to portrait and title.
            body.Add(metadata);
            body.Add(markers);
        }
        // Non-gear items add their description text, a caption above skill values, and a skin
        // preview.
        if (!ItemInspectorBlocks.IsComparable(item))
        {
            var description = DefinitionDescription();
            if (description.Length > 0)
            {
                var label = Text(description);
                label.name = "Inventory/Detail/Description";
                label.style.marginTop = 4 * unit;
                body.Add(label);
            }
            if (item.useAs == Item.UseAs.SkillMain || item.useAs == Item.UseAs.SkillSecondary)
            {
                body.Add(Text(L("ui.item.base.values", "Base skill values"), 12, Muted));
            }
            if (item.useAs == Item.UseAs.SkinBody || item.useAs == Item.UseAs.SkinWeapon ||
                item.useAs == Item.UseAs.SkinBodyV2 || item.useAs == Item.UseAs.SkinWeaponV2)
            {
                if (inventory != null)
                {
                    // One element per layer, named Body, LeftWeapon and RightWeapon in order.
                    var layers = inventory.ReadSkinLayers(item);
                    var preview = new VisualElement { name = "Inventory/Detail/Skin", pickingMode = PickingMode.Ignore };
                    preview.AddToClassList("item-description-skin");
                    float scaleFactor = 1;
                    string[] layerNames = { "Body", "LeftWeapon", "RightWeapon" };
                    for (int i = 0; i < layers.Length; i++)
                    {
                        var layer = layers[i];
                        var element = new VisualElement { name = "Inventory/Detail/Skin/" + layerNames[i], pickingMode = PickingMode.Ignore };
                        element.AddToClassList("item-description-skin-layer");
                        bool visible = layer.Visible && layer.Sprite != null;
                        element.style.backgroundImage = visible ? new StyleBackground(layer.Sprite) : (StyleBackground)StyleKeyword.Null;
                        element.style.scale = new Scale(new Vector3(layer.Scale.x, layer.Scale.y, 1));
                        // Hidden layers are not displayed.
                        element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                        // The preview grows with the largest absolute scale among visible layers
                        // and never below 1. Scales 1.5 and 0.8 give 160 × 1.5 = 240.
                        if (visible) scaleFactor = Mathf.Max(scaleFactor, Mathf.Abs(layer.Scale.x), Mathf.Abs(layer.Scale.y));
                        preview.Add(element);
                    }
                    preview.style.width = preview.style.height = 160 * scaleFactor;
                    body.Add(preview);
                }
            }
        }
        BuildEnchant(body);
        var restore = retainedCompact;
        // The offset is captured in a local and applied after layout, when the new scroll view can
        // take it.
        body.schedule.Execute(() => body.scrollOffset = restore);
    }

    public static void RefreshRequirements(VisualElement panel)
    {
        if (panel == null)
        {
            return;
        }
        // Only direct children are scanned, from the end, and the first presentation found is
        // refreshed.
        for (int i = panel.childCount - 1; i >= 0; i--)
        {
            var child = panel[i];
            if (child.name == Name)
            {
                (child.userData as InventoryDetailPresentation)?.RefreshRequirements();
                return;
            }
        }
    }

    private void RefreshRequirements()
    {
        // The popup is refreshed only while it exists.
        RefreshRequirements(view, CompactPrefix);
        if (full != null)
        {
            RefreshRequirements(full, FullPrefix);
        }
    }

    private void RememberRequirements(string prefix, Label failure, Label level, Label rebirth, Label classTag)
    {
        // Marks the labels as known but the key as stale, so the next refresh recolours them.
        var retained = prefix == FullPrefix ? fullRequirements : compactRequirements;
        retained.Resolved = true;
        retained.KeyValid = false;
        retained.Failure = failure;
        retained.Level = level;
        retained.Rebirth = rebirth;
        retained.Class = classTag;
    }

    private void ForgetRequirements(string prefix)
    {
        // Called when the popup closes, so labels of a discarded popup are never reused.
        var retained = prefix == FullPrefix ? fullRequirements : compactRequirements;
        retained.Resolved = false;
        retained.KeyValid = false;
        retained.Failure = retained.Level = retained.Rebirth = null;
        retained.Class = null;
    }

    // RequirementLabelSearches counts tree queries made while a cache was
    // unresolved.
    public static int RequirementLabelSearches;

    private void RefreshRequirements(VisualElement target, string prefix)
    {
        // Aggregate views and inspections without local comparison show no requirement state.
        if (aggregate || (inspection && !localComparison))
        {
            return;
        }
        var retained = prefix == FullPrefix ? fullRequirements : compactRequirements;
        var player = inventory?.PlayerStats;
        int rebirth = TierRewardRules.RebirthRequiredToEquip(item, instance.quality);
        // The key includes the player reference, so a different PlayerStats object forces a
        // refresh even with equal numbers.
        var key = (player, player != null ? player.PlayerLevel : -1,
            player != null ? player.PlayerSelectedClass_now : 0,
            player != null ? player.Total_rebirths : -1, rebirth);
        if (retained.Resolved && retained.KeyValid && key.Equals(retained.Key))
        {
            return;
        }
        // Labels not stored by RememberRequirements are looked up once by name, and the public
        // counter records the four queries.
        if (!retained.Resolved)
        {
            retained.Failure = target.Q<Label>(prefix + "EquipFailure");
            retained.Level = target.Q<Label>(prefix + "Level");
            retained.Rebirth = target.Q<Label>(prefix + "Rebirth");
            retained.Class = target.Q<Label>(prefix + "ClassWarning");
            RequirementLabelSearches += 4;
            retained.Resolved = true;
        }
        retained.Key = key;
        retained.KeyValid = true;
        if (retained.Failure != null)
        {
            var failure = ItemUpgradeScore.EquipFailure(item, instance, player);
            // An empty failure text hides the line.
            retained.Failure.text = failure;
            retained.Failure.style.display = failure.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        bool noPlayer = player == null;
        if (retained.Level != null)
        {
            // Each tag turns to the met or Loss colour; with no player, every tag is neutral.
            TagTint(retained.Level, player != null && player.PlayerLevel >= item.ItemLevel
                ? "--ui-item-requirement-met" : Loss, noPlayer);
        }
        if (retained.Rebirth != null)
        {
            TagTint(retained.Rebirth, player != null && player.Total_rebirths >= rebirth
                ? "--ui-item-requirement-met" : Loss, noPlayer);
        }
        if (retained.Class != null)
        {
            TagTint(retained.Class, ItemUpgradeScore.ClassAllowed(item, player)
                ? "--ui-item-requirement-met" : Loss, noPlayer);
        }
    }

    /// <summary>
    /// Truncates the title with an ellipsis to fit at most two lines and returns the height to use,
    /// or 0 when nothing can be measured yet. It restarts from the tooltip, which Build set to the
    /// full name, so shrinking and growing never compound.
    /// </summary>
    private static float FitCompactTitle(Label title)
    {
        var original = title.tooltip;
        float width = title.contentRect.width;
        if (width <= 0)
        {
            return 0;
        }
        // Heights of one and two lines at the current font serve as limits for every check.
        float oneLine = title.MeasureTextSize("Ag", 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).y;
        float twoLines = title.MeasureTextSize("Ag\nAg", 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).y;
        bool Fits(string value)
        {
            var measured = title.MeasureTextSize(value, width, MeasureMode.AtMost, 0, MeasureMode.Undefined);
            // Unity's AtMost height of a soft-wrapped word is its unconstrained one-line height, and can
            // exceed the explicit two-line limit. Keep the width and row measures independent.
            return measured.x <= width && measured.y <= twoLines;
        }
        // No valid font yet: do not cache or collapse this temporarily empty header.
        if (oneLine <= 0 || twoLines <= 0)
        {
            return 0;
        }
        var unconstrained = title.MeasureTextSize(original, width, MeasureMode.AtMost, 0, MeasureMode.Undefined);
        // The height is between one and two lines, depending on how the full text wraps.
        float height = Mathf.Ceil(Mathf.Min(twoLines, Mathf.Max(oneLine, unconstrained.y)));

        var fitted = original;
        // Text that already fits keeps its full form.
        if (!Fits(original))
        {
            // Individual glyphs can be combining marks. Build only prefixes
            // ending on text-element boundaries, then binary-search them.
            var starts = System.Globalization.StringInfo.ParseCombiningCharacters(original);
            // Prefix(count) ends before the count-th text element and appends "…"; Prefix(0) is
            // only the ellipsis.
            string Prefix(int count)
            {
                var end = count == starts.Length ? original.Length : starts[count];
                return original.Substring(0, end).TrimEnd() + "…";
            }
            // Binary search for the longest fitting prefix. With 10 elements: 5 fits, 8 fails, 6
            // fits, 7 fails, so six elements are kept. Rounding the midpoint up ensures the loop
            // ends.
            int low = 0, high = starts.Length;
            while (low < high)
            {
                int candidate = (low + high + 1) / 2;
                if (Fits(Prefix(candidate))) low = candidate;
                else high = candidate - 1;
            }
            fitted = Prefix(low);
        }
        if (title.text != fitted)
        {
            title.text = fitted;
        }
        return height;
    }
    /// <summary>
    /// The cell stores its Entry in userData; SetCompareMode relies on it to find cells and rewrite
    /// their values. Lost rows with a negative delta get a tooltip such as "Label · Lost if
    /// equipped: 3 → 0".
    /// </summary>
    private VisualElement CompactCell(Entry e, bool isLost = false)
    {
        var cell = new VisualElement
        {
            name = "Inventory/Detail/Stat/" + e.Id,
            userData = e,
            tooltip = isLost && e.Delta < 0 ? e.Label + " · " + L("ui.inventory.lost", "Lost if equipped") + ": " + e.PreviousText + " → " + e.ValueText : e.Label
        };
        // Zero basis with grow 1 gives every cell in a row an equal share of its width.
        cell.style.flexBasis = 0;
        cell.style.flexGrow = 1;
        cell.style.minWidth = 0;
        cell.style.flexShrink = 0;
        cell.style.paddingRight = 2 * unit;
        var label = new VisualElement();
        label.style.flexDirection = FlexDirection.Row;
        label.style.alignItems = Align.Center;
        label.style.minHeight = 24 * unit;
        cell.Add(label);
        label.Add(Icon(e));
        // Reading hosts show full names, except in the short single-item layout; elsewhere the
        // abbreviation shows.
        var abbreviation = Text(wideHost != null && (!aggregateShort || aggregate) ? ReadingLabel(e) : e.Abbreviation, aggregateShort ? 18 : 20, Muted);
        abbreviation.name = "Inventory/Detail/StatLabel";
        abbreviation.style.whiteSpace = WhiteSpace.NoWrap;
        label.Add(abbreviation);
        // The number belongs with the category and turns to the delta during a comparison.
        var valueRow = new VisualElement();
        // The value is right-aligned and truncated with an ellipsis when space runs out.
        valueRow.style.flexDirection = FlexDirection.Row;
        valueRow.style.alignItems = Align.Center;
        valueRow.style.justifyContent = Justify.FlexEnd;
        valueRow.style.flexGrow = 1;
        valueRow.style.flexShrink = 1;
        valueRow.style.minWidth = 0;
        valueRow.style.marginLeft = unit;
        label.Add(valueRow);
        var value = Text(e.ValueText, aggregateShort ? 18 : 20);
        value.name = "Inventory/Detail/StatValue";
        value.style.flexShrink = 1;
        value.style.whiteSpace = WhiteSpace.NoWrap;
        value.style.overflow = Overflow.Hidden;
        value.style.textOverflow = TextOverflow.Ellipsis;
        valueRow.Add(value);
        // Wide hosts let the label wrap and keep the value whole.
        if (wideHost != null)
        {
            // The label may wrap and grow while the value keeps its own width.
            abbreviation.style.whiteSpace = WhiteSpace.Normal;
            abbreviation.style.overflow = Overflow.Visible;
            abbreviation.style.textOverflow = TextOverflow.Clip;
            abbreviation.style.flexShrink = 1;
            abbreviation.style.flexGrow = 1;
            valueRow.style.flexGrow = 0;
            valueRow.style.flexShrink = 0;
            value.style.flexShrink = 0;
            value.style.overflow = Overflow.Visible;
            value.style.textOverflow = TextOverflow.Clip;
        }
        if (e.Id == "quality")
        {
            // Quality cells get a "Quality · <label>" tooltip instead of the plain label.
            cell.tooltip = L("ui.item.quality", "Quality") + " · " + e.Label;
        }
        return cell;
    }

    public static bool CanCompare(VisualElement panel)
    {
        // Needs a bound presentation with a comparable item; aggregate presentations have no item
        // and fail the second test.
        return (panel != null ? panel.Q(Name)?.userData : null) is InventoryDetailPresentation presentation && ItemInspectorBlocks.IsComparable(presentation.item);
    }

    public static bool ComparisonState(VisualElement panel, out bool enabled)
    {
        // The out value tells whether comparison is available; the result tells whether it is
        // currently active.
        var presentation = (panel != null ? panel.Q(Name)?.userData : null) as InventoryDetailPresentation;
        enabled = presentation != null && presentation.compared;
        return enabled && presentation.compareMode;
    }

    public static void ChangeComparison(VisualElement panel, bool compare)
    {
        ((panel != null ? panel.Q(Name)?.userData : null) as InventoryDetailPresentation)?.SetCompareMode(compare);
    }

    /// <summary>
    /// Rebuilds the grid from the visible rows. Ordered sorts by group first, and GroupBy keeps
    /// first-seen order, so groups appear in the same order. Each group after the first gets a
    /// divider and is split into rows of columns cells, with a 16-unit gap before every later cell.
    /// </summary>
    private void RebuildStatRows(VisualElement groups)
    {
        groups.Clear();
        foreach (var group in Ordered(VisibleEntries).GroupBy(e => e.Group))
        {
            var groupElement = new VisualElement();
            groupElement.style.minWidth = 0;
            groupElement.style.flexShrink = 0;
            if (groups.childCount > 0)
            {
                Divider(groupElement);
            }
            groups.Add(groupElement);

            // Only wide, non-short hosts measure their column count; all others use two.
            int columns = wideHost != null && !aggregateShort ? AggregateColumns(group) : 2;
            VisualElement currentRow = null;
            foreach (var entry in group)
            {
                if (currentRow == null || currentRow.childCount == columns)
                {
                    currentRow = new VisualElement();
                    currentRow.style.flexDirection = FlexDirection.Row;
                    currentRow.style.flexWrap = Wrap.NoWrap;
                    currentRow.style.minWidth = 0;
                    currentRow.style.flexShrink = 0;
                    groupElement.Add(currentRow);
                }
                // lost.Contains compares references, so a row counts as lost only if it is the
                // same object.
                var cell = CompactCell(entry, lost.Contains(entry));
                if (currentRow.childCount > 0)
                {
                    cell.style.marginLeft = 16 * unit;
                }
                currentRow.Add(cell);
            }
            // An odd entry leaves the right grid track open instead of letting
            // the solitary column span both tracks and change its row height.
            if (currentRow != null && currentRow.childCount == 1 && columns == 2)
            {
                // The filler matches a cell's basis, padding and margin, so the single cell keeps
                // half the width.
                var filler = new VisualElement { pickingMode = PickingMode.Ignore };
                filler.style.flexBasis = 0;
                filler.style.flexGrow = 1;
                filler.style.minWidth = 0;
                filler.style.paddingRight = 2 * unit;
                filler.style.marginLeft = 16 * unit;
                currentRow.Add(filler);
            }
        }
    }

    private void SetCompareMode(bool compare)
    {
        // Compare mode is forced off when no comparison exists, and changed compares against that
        // effective value.
        var changed = compareMode != (compare && compared);
        compareMode = compare && compared;
        var groups = view.Q("Inventory/Detail/StatGroups");
        if (groups != null)
        {
            // Rows are rebuilt on a change, because VisibleEntries differs between modes, or when
            // the grid is still empty.
            if (changed || groups.childCount == 0)
            {
                RebuildStatRows(groups);
            }
        }
        if (changed)
        {
            preferredHeight = 0;
        }
        // Every descendant holding an Entry gets its value text and colour updated. Deltas show
        // only in compare mode, but difference colours also apply to values on aggregate and
        // reading hosts.
        view.Query().ForEach(cell =>
        {
            if (cell.userData is not Entry entry || cell.Q<Label>("Inventory/Detail/StatValue") is not Label value)
            {
                return;
            }
            bool difference = compared && entry.DeltaApplicable;
            value.text = compareMode && difference ? entry.DeltaText : entry.ValueText;
            InventoryPresentation.Palette(
                value,
                "text",
                ((aggregate || wideHost != null || compareMode) && difference) ? DifferenceColor(entry) : Pale);
            if (wideHost != null && entry.Id == "quality")
            {
                // Quality keeps its quality colour on wide hosts.
                InventoryPresentation.FixedPalette(value, "text", ArmoryColorHelper.GetItemQualityColor((int)entry.Value));
            }
        });
        if (changed && full != null)
        {
            // Both surfaces use the increase/decrease colour, so the full view needs a rebuild.
            Open();
        }
    }

    private static string DifferenceColor(Entry entry)
    {
        // Uses Delta, so differences under 0.005 stay Pale.
        return entry.Delta == 0 ? Pale : entry.Delta > 0 ? Gain : Loss;
    }

    private void BuildEnchant(VisualElement target, bool expanded = false)
    {
        // Requires an enchant and the panel's set block, whose labels supply the tier, count and
        // penalty text copied below.
        if (aggregate || instance.enchants == 0)
        {
            return;
        }
        var set = panel.Q("Items/Description/Set");
        if (set == null)
        {
            return;
        }
        var enchant = new VisualElement { name = "Inventory/Detail/Enchant" };
        Divider(enchant);
        enchant.style.paddingTop = 6 * unit;
        target.Add(enchant);
        displayHelper?.EnsureEnchantTranslations();
        // A translated name is preferred; otherwise the enchant resolver's name is used.
        string name = displayHelper?.Translations?.enchantTranslations != null
            && displayHelper.Translations.enchantTranslations.TryGetValue(instance.enchants, out string localisedName)
            ? Plain(localisedName)
            : Plain(ArmoryModTextHelper.ResolveEnchantName(instance.enchants));
        if (name == "Enchanted" || string.IsNullOrWhiteSpace(name))
        {
            // Build a name from the enchant base when no translation resolves.
            var cache = displayHelper?.enchantsDB?.FetchEnchantBase(instance.enchants);
            // A missing base or id leaves the name unchanged. Otherwise the name is built from
            // localized pieces, keyed by the enchant's position in its base list plus 6, with an
            // extra prefix for negative ids.
            int position = cache != null ? cache.IDs.IndexOf(instance.enchants) : -1;
            if (position >= 0)
            {
                string quality = instance.enchants < 0 ? L("generic.legacy.0", "") + " " : "";
                name = Plain(quality + L("generic.legacy." + (position + 6), "") + " " +
                    L(PotionPercentHeal.EnchantDescKey(cache.IDs[0]), "")).Trim();
            }
        }
        // Text before the first colon is the heading and text after it the effect; with no colon
        // the effect is empty.
        int divider = name.IndexOf(':');
        var prefix = divider >= 0 ? name.Substring(0, divider) : name;
        var effect = divider >= 0 ? name.Substring(divider + 1).Trim() : "";
        // Sapphires (11-15) use their own effect text.
        if (instance.enchants >= 11 && instance.enchants <= 15)
        {
            // The fallback is the wording shown when the localization key has no translation.
            effect = L(PotionPercentHeal.SapphireEffectKey(), "Chance on kill: heal for your equipped HP potion’s amount.");
        }
        var header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        var icon = new VisualElement { name = "Inventory/Detail/EnchantIcon", pickingMode = PickingMode.Ignore };
        StatIconCatalog.ApplyEnchant(icon, instance.enchants);
        icon.style.width = icon.style.height = 22 * unit;
        icon.style.marginRight = 4 * unit;
        header.Add(icon);
        var rankColors = new[] { Muted, "--ui-item-enchant-rank-two", "--ui-item-enchant-rank-three", "--ui-item-enchant-rank-four", "--ui-item-enchant-rank-five" };
        // The colour index is the absolute enchant id minus one, modulo five: id 1 uses Muted, id
        // 5 the fifth token, and id -7 gives 6 % 5 = 1, the rank-two token.
        var label = Text(prefix, 20, rankColors[(Math.Abs(instance.enchants) - 1) % rankColors.Length]);
        label.name = "Inventory/Detail/EnchantName";
        header.Add(label);
        enchant.Add(header);
        if (effect.Length > 0)
        {
            var description = Text(effect);
            description.name = "Inventory/Detail/EnchantEffect";
            description.style.marginTop = 4 * unit;
            description.style.marginBottom = 6 * unit;
            enchant.Add(description);
        }
        var tiers = new VisualElement();
        tiers.style.flexDirection = FlexDirection.Row;
        enchant.Add(tiers);
        var displayedTiers = set.Q("Items/Description/Set/Tiers");
        // Outside inspection, tier columns are copied from the panel's tier labels. A label like
        // "(3) +10% X" becomes "3 pieces" over "10% X", and the met tiers are coloured Gain.
        if (!inspection && displayedTiers != null)
        {
            foreach (var tier in displayedTiers.Children().OfType<Label>())
            {
                var match = Regex.Match(Plain(tier.text), @"\((\d+)\)\s*(.*)");
                if (match.Success)
                {
                    // The regex accepted only digits here, so int.Parse sees a digit string.
                    int pieces = int.Parse(match.Groups[1].Value);
                    var column = new VisualElement();
                    column.style.width = Length.Percent(33.333f);
                    bool met = tier.ClassListContains("item-inspector-gain");
                    var count = Text(string.Format(L("ui.inventory.pieces", "{0} pieces"), pieces), 20, met ? Gain : Muted);
                    count.style.unityTextAlign = TextAnchor.MiddleCenter;
                    column.Add(count);
                    var percent = Text(match.Groups[2].Value.TrimStart('+'), 20, met ? Gain : Muted);
                    percent.style.unityTextAlign = TextAnchor.MiddleCenter;
                    column.Add(percent);
                    tiers.Add(column);
                }
            }
        }
        // Equipped and active set counts only apply outside inspection.
        if (!inspection)
        {
            // The equipped and active counts are inserted above the tier row, with the label and
            // value joined by a colon.
            foreach (var name2 in new[] { "Items/Description/Set/Equipped", "Items/Description/Set/Active" })
            {
                var row = set.Q(name2);
                var label2 = row?.Q<Label>(null, "item-inspector-label");
                var value = row?.Q<Label>(null, "item-inspector-value");
                if (label2 != null && value != null)
                {
                    var prefixText = Text(Plain(label2.text) + ": " + Plain(value.text));
                    prefixText.name = name2 == "Items/Description/Set/Equipped" ? "Inventory/Detail/EnchantEquipped" : "Inventory/Detail/EnchantActive";
                    prefixText.style.marginBottom = 4 * unit;
                    enchant.Insert(enchant.IndexOf(tiers), prefixText);
                }
            }
        }
        if (inspection)
        {
            // In inspection, tiers come from the base's set bonuses for this enchant's position;
            // the i-th bonus is labelled i + 2 pieces and the columns share the width equally.
            var cache = displayHelper?.enchantsDB?.FetchEnchantBase(instance.enchants);
            int activePosition = cache != null ? cache.IDs.IndexOf(instance.enchants) : -1;
            if (activePosition >= 0 && activePosition < cache.set_bonuses.Count)
            {
                float[] set_bonus = cache.set_bonuses[activePosition];
                for (int i = 0; i < set_bonus.Length; i++)
                {
                    var column = new VisualElement();
                    column.style.width = Length.Percent(100f / set_bonus.Length);
                    var count = Text(string.Format(L("ui.inventory.pieces", "{0} pieces"), i + 2), 20, Muted);
                    count.style.unityTextAlign = TextAnchor.MiddleCenter;
                    column.Add(count);
                    var percent = Text(set_bonus[i].ToString("0.##") + "%", 20, Muted);
                    percent.style.unityTextAlign = TextAnchor.MiddleCenter;
                    column.Add(percent);
                    tiers.Add(column);
                }
            }
        }
        if (inspection && displayedTiers == null && instance.enchants < 0)
        {
            // Penalty text appears for negative enchants only when inspecting without tier labels
            // in the panel.
            if (displayHelper?.Translations?.enchantDescriptions_penalties_translations != null
                && displayHelper.Translations.enchantDescriptions_penalties_translations.TryGetValue(instance.enchants, out string penalty))
            {
                enchant.Add(Text(Plain(penalty), 20, Loss));
            }
        }
        // Every loss-styled label in the set block is repeated in Loss colour.
        foreach (var description in set.Children().OfType<Label>().Where(l => l.ClassListContains("item-inspector-loss")))
        {
            enchant.Add(Text(Plain(description.text), 20, Loss));
        }
    }

    private VisualElement Clone(VisualElement source)
    {
        // A null source still yields an empty element, so callers can add the copy
        // unconditionally.
        if (source == null)
        {
            return new VisualElement();
        }
        // Labels are copied as text; other elements are copied with their children.
        VisualElement copy;
        if (source is Label label)
        {
            // Labels become fresh Text labels, plain text only, keeping loss and gain colours as
            // palette tokens.
            copy = Text(Plain(label.text));
            copy.tooltip = label.tooltip;
            InventoryPresentation.Palette(copy, "text", label.ClassListContains("item-inspector-loss") ? "--ui-danger" : label.ClassListContains("item-inspector-gain") ? "--ui-success" : Pale);
        }
        else
        {
            copy = new VisualElement();
            // Inspector rows keep their row direction; the footer quality child is skipped when
            // children are copied.
            if (source.ClassListContains("item-inspector-row"))
            {
                copy.style.flexDirection = FlexDirection.Row;
                copy.style.justifyContent = Justify.FlexStart;
            }
            copy.style.backgroundImage = source.style.backgroundImage;
            foreach (var child in source.Children())
            {
                if (child.name != "Items/Description/Footer/Quality")
                {
                    copy.Add(Clone(child));
                }
            }
        }
        // Icon, label and value classes get fixed sizing: 22-unit icons, flexible labels, and
        // values fixed at 40 percent and right-aligned.
        if (source.ClassListContains("items-inspector-tag-icon"))
        {
            copy.style.width = copy.style.minWidth = copy.style.height = 22 * unit;
            copy.style.flexShrink = 0;
        }
        if (source.ClassListContains("item-inspector-label"))
        {
            copy.style.flexGrow = 1;
            copy.style.flexShrink = 1;
            copy.style.minWidth = 0;
            copy.style.marginRight = 6 * unit;
        }
        if (source.ClassListContains("item-inspector-value"))
        {
            copy.style.width = Length.Percent(40);
            copy.style.flexGrow = 0;
            copy.style.flexShrink = 0;
            copy.style.unityTextAlign = TextAnchor.UpperRight;
        }
        copy.name = "Inventory/Detail/Copy/" + source.name;
        return copy;
    }

    /// <summary>
    /// Lays out the pilot footer and returns the possibly raised footer top. When the buttons need
    /// more than one row, the top moves up by the extra height: footer 40 and action height 84 move
    /// a top of 500 to 456.
    /// </summary>
    private float LayoutActions(float width, float footerTop, float footerHeight, bool shortLayout)
    {
        // Aggregate and wide hosts use their own footer.
        if (aggregate || wideHost != null)
        {
            return LayoutHostedActions(width, footerTop, footerHeight, shortLayout);
        }
        var pilotActions = panel.Q("Items/Description/Actions");
        if (pilotActions == null)
        {
            return footerTop;
        }
        pilotActions.style.display = DisplayStyle.Flex;
        var details = pilotActions.Q<Button>(DetailsName);
        // The details button is created once with an arrow glyph; later passes only lay it out.
        if (details == null)
        {
            details = new Button(Open) { name = DetailsName }; details.text = "↗";
            details.tooltip = L("ui.inventory.fulldetails", "Full item details");
            pilotActions.Add(details);
        }
        // Buttons hidden through inline style are left out of sizing and placement.
        var buttons = pilotActions.Children().OfType<Button>().Where(b => b.style.display.value != DisplayStyle.None).ToList();
        // The inspection back button has no icon. Other buttons pass the name part after the
        // action prefix, or "details", together with the lock state of this item.
        string ActionSprite(Button b)
        {
            if (inspection && b.name == "inspectionItemBack")
            {
                return null;
            }
            return ItemDescriptionView.ActionIconSprite(
                b.name.StartsWith("Items/Description/Action/", StringComparison.Ordinal) ? b.name.Substring("Items/Description/Action/".Length) : "details",
                inventory != null && inventory.locked_items_UID.Contains(instance.itemUniqueID));
        }
        pilotActions.style.paddingLeft = pilotActions.style.paddingRight = pilotActions.style.paddingTop = pilotActions.style.paddingBottom = 0;
        var widths = ItemDescriptionView.ActionButtonWidths(
            buttons, ActionSprite, footerHeight, unit, width,
            InventoryPresentation.Typography.Footer(shortLayout) * unit);
        var buttonRects = ItemDescriptionView.ActionButtonRects(buttons, widths, footerHeight, unit, width, out float actionHeight);
        footerTop -= actionHeight - footerHeight;
        InventoryPresentation.Box(pilotActions, 0, footerTop, width, actionHeight, true);
        foreach (var button in buttons)
        {
            var icon = ActionSprite(button);
            var rect = buttonRects[button];
            var buttonWidth = rect.width;
            InventoryPresentation.FooterButton(button, rect.x, rect.y, buttonWidth, footerHeight, unit, shortLayout);
            button.style.paddingLeft = button.style.paddingRight = 0;
            button.style.minWidth = button.style.minHeight = 0;
            ItemDescriptionView.LayoutActionIcon(button, icon, buttonWidth, footerHeight, unit);
        }
        // The sale price is placed after the buttons, using the same rectangles.
        LayoutSalePrice(pilotActions, buttons, buttonRects, width, footerHeight, shortLayout);
        return footerTop;
    }

    private void LayoutSalePrice(
        VisualElement actions,
        List<Button> buttons,
        Dictionary<Button, Rect> rects,
        float width,
        float height,
        bool shortLayout)
    {
        // The sale price needs a visible sell button and a helper; otherwise an existing price
        // element is removed.
        var existing = actions.Q(SalePriceName);
        Button sell = buttons.FirstOrDefault(b => b.name == "Items/Description/Action/sell");
        ObjectHelper helper = inventory?.ObjectHelper;
        if (sell == null || helper == null)
        {
            existing?.RemoveFromHierarchy();
            return;
        }

        // Built once as coin plus amount label; later passes index its two children directly.
        if (existing == null)
        {
            existing = new VisualElement
            {
                name = SalePriceName,
                pickingMode = PickingMode.Ignore,
                tooltip = L("ui.item.sell.value", "Sell value")
            };
            existing.style.flexDirection = FlexDirection.Row;
            existing.style.alignItems = Align.Center;
            existing.Add(ItemInspectorBlocks.StatIconElement("items_icon_gold"));
            var amount = Text(string.Empty, InventoryPresentation.Typography.Footer(shortLayout), "--ui-item-sale-text");
            amount.style.whiteSpace = WhiteSpace.NoWrap;
            existing.Add(amount);
            actions.Add(existing);
        }

        var coin = existing[0];
        coin.style.width = coin.style.height = 20 * unit;
        coin.style.marginRight = 4 * unit;
        // An enlarged reading font must not squeeze the coin out of the price.
        coin.style.flexShrink = 0;
        // The sale percentage drives both the tooltip note and the price; a missing price shows an
        // empty string.
        var saleFormula = helper.RemoteNpcSalePercentFor(instance);
        existing.tooltip = ObjectHelper.RemoteNpcSaleNote(saleFormula)
            ?? L("ui.item.sell.value", "Sell value");
        var price = (Label)existing[1];
        price.text = (ObjectHelper.NpcSalePrice(item, instance, saleFormula)?.ToString()) ?? string.Empty;
        MenuTextStyles.SetFontSize(price, InventoryPresentation.Typography.Footer(shortLayout) * unit);
        // The price starts 8 units right of the rightmost button on the sell button's row and
        // takes the remaining width, never less than zero.
        float? row = rects[sell].y;
        float left = rects.Values
            .Where(r => Mathf.Approximately(r.y, row.Value))
            .Max(r => r.xMax) + 8 * unit;
        InventoryPresentation.Box(existing, left, row.Value, Mathf.Max(0, width - left), height, true);
    }

    private void Chrome(VisualElement element)
    {
        // Applies the button sprite with nine-slice scaling and a clear background, plus the fill
        // state for real buttons.
        InventoryPresentation.Sprite(element, "button");
        element.style.unitySliceScale = 0.5f * unit;
        element.style.unitySliceLeft = element.style.unitySliceRight = element.style.unitySliceTop = element.style.unitySliceBottom = 12;
        element.style.backgroundColor = Color.clear;
        if (element is Button button)
        {
            InventoryButtonFill.ApplyState(button, false, unit);
        }
    }

    private void CloseFull()
    {
        // Tolerates a closed popup, forgets the popup's requirement labels and, in inspection,
        // shows the compact view and actions again.
        ForgetRequirements(FullPrefix);
        full?.RemoveFromHierarchy();
        full = null;
        fullBackdrop?.RemoveFromHierarchy();
        fullBackdrop = null;
        if (inspection)
        {
            view.style.visibility = Visibility.Visible;
            panel.Q("Items/Description/Actions").style.visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Builds or refreshes the popup in place. Title, Back and body are created once and reused,
    /// while the body is cleared and refilled on every call; that is why RefreshText,
    /// SetCompareMode and Layout call it to refresh. The popup's scroll offset is saved first and
    /// restored after layout.
    /// </summary>
    private void Open()
    {
        if (full != null)
        {
            retainedFull = full.Q<ScrollView>("Inventory/Detail/FullScroll").scrollOffset;
        }
        // Reading hosts own the popup; otherwise it attaches to the panel or, outside inspection,
        // to the nearest inventory-pilot ancestor (the topmost element if none is found).
        var container = wideHost ?? panel;
        if (wideHost == null && !inspection)
        {
            // Outside inspection the popup attaches to the pilot root.
            while (container.parent != null && !container.ClassListContains("inventory-pilot"))
            {
                container = container.parent;
            }
        }
        // The backdrop is added before the popup, so the popup draws above it.
        if (wideHost != null && fullBackdrop == null)
        {
            fullBackdrop = new VisualElement { name = "Inventory/Detail/Backdrop" };
            InventoryPresentation.Palette(fullBackdrop, "background", "--ui-item-detail-backdrop");
            container.Add(fullBackdrop);
        }
        if (full == null)
        {
            full = new VisualElement { name = "Inventory/Detail/Full" };
            // Local-comparison inspections style the popup with a class; others use the surface
            // colour.
            if (inspection && localComparison)
            {
                full.AddToClassList("item-popup-surface");
            }
            else
            {
                InventoryPresentation.Palette(full, "background", "--ui-surface");
            }
            container.Add(full);
        }
        // Inspection hides the compact view and footer while the popup covers them.
        if (inspection)
        {
            view.style.visibility = Visibility.Hidden;
            panel.Q("Items/Description/Actions").style.visibility = Visibility.Hidden;
        }
        var title = full.Q<Label>("Inventory/Detail/FullTitle");
        if (title == null)
        {
            title = Text(aggregate ? L("ui.armory.full.details", "Full equipment details") : L("ui.inventory.fulldetails", "Full item details"), 18); title.name = "Inventory/Detail/FullTitle";
            // Title and Back reposition the body whenever their measured size changes.
            title.RegisterCallback<GeometryChangedEvent>(_ => LayoutFullBody());
            full.Add(title);
        }
        MenuTextStyles.SetFontSize(title, 18 * unit);
        var back = full.Q<Button>("Inventory/Detail/FullBack");
        if (back == null)
        {
            back = new Button(CloseFull) { name = "Inventory/Detail/FullBack", text = L("ui.back", "Back") };
            back.RegisterCallback<GeometryChangedEvent>(_ => LayoutFullBody());
            full.Add(back);
        }
        Chrome(back);
        back.AddToClassList("inventory-footer");
        InventoryPresentation.Palette(back, "text", Pale);
        // The Back font follows the short flag of the container.
        MenuTextStyles.SetFontSize(back, InventoryPresentation.Typography.Footer(container.ClassListContains("inventory-pilot-short")) * unit);
        var body = full.Q<ScrollView>("Inventory/Detail/FullScroll");
        if (body == null)
        {
            body = new ScrollView(ScrollViewMode.Vertical) { name = "Inventory/Detail/FullScroll" };
            body.verticalScrollerVisibility = ScrollerVisibility.Auto;
            full.Add(body);
            // The phone viewport fix is registered only when the body is created in inspection
            // spacing.
            if (InspectionSpacing)
            {
                body.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => AlignPhoneFullViewport(body));
                body.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => AlignPhoneFullViewport(body));
            }
        }
        body.Clear();
        // The body is refilled from scratch: name, saved-only note in aggregate mode, and metadata
        // for single items.
        body.Add(Text(panel.Q<Label>("item-description-name")?.text, 16));
        if (aggregate)
        {
            body.Add(Text(L("ui.armory.saved.only", "Saved equipment only"), 20, Muted));
        }
        var metadata = new VisualElement { name = "Inventory/Detail/FullMetadata" };
        metadata.style.flexDirection = FlexDirection.Row;
        metadata.style.flexWrap = Wrap.Wrap;
        metadata.style.marginBottom = 4 * unit;
        if (!aggregate)
        {
            BuildMetadata(metadata, true);
        }
        body.Add(metadata);

        var header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        // Two columns without comparison, otherwise Stat, Equipped, Selected and Change.
        foreach (var value in !ComparisonColumns
            ? new[] { L("ui.item.stats", "Stat"), L("ui.inventory.selected", "Selected") }
            : new[] { L("ui.item.stats", "Stat"), L("ui.inventory.equipped", "Equipped"), L("ui.inventory.selected", "Selected"), L("ui.inventory.change", "Change") })
        {
            var column = Text(value, 20, Muted);
            bool stat = value == L("ui.item.stats", "Stat");
            // Widths always add up to 100 percent: 70 + 30, or 40 + 3 × 20, or 34 + 3 × 22 in
            // inspection.
            column.style.width = Length.Percent(!ComparisonColumns ? stat ? 70 : 30 : stat ? (inspection ? 34f : 40) : (inspection ? 22f : 20));
            if (inspection && ComparisonColumns)
            {
                column.style.paddingLeft = 3 * unit;
                column.style.unityTextAlign = stat ? TextAnchor.UpperLeft : TextAnchor.UpperRight;
            }
            if (InspectionSpacing && !stat)
            {
                column.style.unityTextAlign = TextAnchor.UpperRight;
            }
            header.Add(column);
        }
        body.Add(header);
        foreach (var e in Ordered(VisibleEntries))
        {
            bool quality = e.Id == "quality";
            var row = new VisualElement { name = "Inventory/Detail/FullStat/" + e.Id, tooltip = e.Label };
            row.style.flexDirection = FlexDirection.Row;
            row.style.minHeight = 26 * unit;
            var label = new VisualElement();
            label.style.flexDirection = FlexDirection.Row; label.style.width = Length.Percent(!ComparisonColumns ? 70 : (inspection ? 34f : 40f));
            label.style.minWidth = 0; label.Add(Icon(e));
            // Wide hosts show the full modifier name.
            var name = Text(quality && !aggregate ? L("ui.item.quality", "Quality") + " · " + e.Label : ReadingLabel(e));
            name.style.flexGrow = 1; name.style.flexShrink = 1; name.style.flexBasis = 0; label.Add(name); row.Add(label);
            // The Change cell shows a dash when there is no comparison or the row takes no delta.
            string delta = compared && e.DeltaApplicable ? e.DeltaText : "—";
            // Without comparison columns only the value is shown.
            var cells = !ComparisonColumns ? new[] { e.ValueText } : new[] { compared ? e.PreviousText : "—", e.ValueText, delta };
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = Text(cells[i], 20, i == 2 && compared && e.DeltaApplicable ? DifferenceColor(e) : Pale);
                cell.style.width = Length.Percent(!ComparisonColumns ? 30 : (inspection ? 22f : 20f));
                cell.style.unityTextAlign = TextAnchor.UpperRight;
                if (quality)
                {
                    // Colour quality values: always the current value, and the
                    // previous value only when there is a comparison.
                    if (!ComparisonColumns || (i < 2 && (i == 1 || compared)))
                    {
                        // The Equipped column (index 0) colours by the previous quality and the
                        // Selected column by the current quality.
                        InventoryPresentation.FixedPalette(cell, "text", ArmoryColorHelper.GetItemQualityColor((int)(ComparisonColumns && i == 0 ? e.Previous : e.Value)));
                        cell.tooltip = QualityLabel((int)(ComparisonColumns && i == 0 ? e.Previous : e.Value));
                        cell.pickingMode = PickingMode.Position;
                    }
                }
                row.Add(cell);
            }
            body.Add(row);
        }
        // Outside inspection, an empty slot is stated explicitly.
        if (!inspection && !compared)
        {
            body.Add(Text(L("ui.item.compare.empty", "Nothing equipped in this slot"), 20, Muted));
        }
        // List the item's per-element contributions behind the expanded resistance rows.
        if (compareMode && expandAllResist &&
            entries.Any(e => e.Group == "element"))
        {
            // In compare mode with expanded resistances, the item's own element rows are listed as
            // plain text.
            body.Add(Text(L("ui.inventory.element.contributions", "Elemental modifier contributions"), 20, Muted));
            foreach (var e in Ordered(entries.Where(e => e.Group == "element")))
            {
                body.Add(Text(e.Label + " " + e.ValueText));
            }
        }
        if (!aggregate)
        {
            // Single items show their upgrade level and modifier count.
            body.Add(Text(L("ui.autogen.Upgrade", "Upgrade") + " +" + instance.itemUpgrade + " · " + L("ui.item.augments", "Augments") + " " + (instance.itemMods?.Count ?? 0), 20, Muted));
        }
        BuildEnchant(body, true);
        if (aggregate)
        {
            // Aggregate views end with the set description; reading hosts and non-gear items add
            // the definition text.
            body.Add(Text(aggregateDescription));
        }
        else if (wideHost != null || !ItemInspectorBlocks.IsComparable(item))
        {
            var description = DefinitionDescription();
            if (description.Length > 0)
            {
                body.Add(Text(description));
            }
        }
        // Copy the footer and, outside wide hosts, the description text.
        foreach (var source in new[] { "Items/Description/Footer", "item-description-text" })
        {
            // Reading hosts skip the panel's description copy because the definition text is
            // already shown.
            if (wideHost != null && source == "item-description-text") continue;
            var element = panel.Q(source);
            if (element != null)
            {
                var copy = Clone(element);
                Divider(copy);
                body.Add(copy);
            }
        }
        // The tempering block shows the total hits across tiers and the tier of each non-base row.
        var tempered = aggregate ? null : Inventory.ResolveDisplayTemperToken(instance.meta_data, season);
        if (tempered != null)
        {
            var tempering = new VisualElement();
            Divider(tempering);
            tempering.Add(Text(L("ui.inventory.temperbreakdown", "Tempering by modifier"), 20, Muted));
            tempering.Add(Text(string.Format(L("ui.temper.header.hits", "{0}/5 hits"), tempered.tiers.Sum()), 20));
            foreach (var value in Ordered(entries.Where(e => e.Group != "base")))
            {
                tempering.Add(Text(value.Label + " · " + string.Format(L("ui.inventory.tier", "Tier {0}"), value.Tier)));
            }
            body.Add(tempering);
        }
        LayoutFull();
        // Restore the scroll offset after the layout settles.
        var restore = retainedFull;
        // The callback checks the surface built here, refreshing its palette bindings only if it
        // is still attached, and clamps a negative offset to zero.
        var renderedFull = full;
        body.schedule.Execute(() =>
        {
            // Refresh palette bindings once the surface is attached.
            if (renderedFull.panel != null)
            {
                InventoryPresentation.RefreshPaletteBindings(renderedFull);
            }
            body.scrollOffset = new Vector2(restore.x, Mathf.Max(0, restore.y));
        });
    }

    // On phone inspection, shortens the full scroll so no row is cut off at its bottom.
    private void AlignPhoneFullViewport(ScrollView scroll)
    {
        // Wait until the scroll view is attached and laid out.
        if (!InspectionSpacing || !panel.ClassListContains("inspection-item-details-phone") || scroll.panel == null || scroll.contentContainer.contentRect.height <= 0)
        {
            // Runs only in phone inspection, once the scroll view is attached and its content has
            // height.
            return;
        }
        // The visible space runs from the scroll top to the bottom of the popup's content.
        float available = Mathf.Max(0, full.contentRect.height - scroll.layout.y);
        float visible = available;
        var content = scroll.contentContainer;
        content.Query<Label>().ForEach(label =>
        {
            // Use the outermost row that holds the label.
            VisualElement row = label;
            // Climbs to the outermost row ancestor below the content, so a whole row is tested
            // rather than a single label.
            for (var p = label.parent; p != null && p != content; p = p.parent)
            {
                if (p.resolvedStyle.flexDirection == FlexDirection.Row) row = p;
            }
            float top = content.WorldToLocal(row.worldBound.min).y;
            float bottom = content.WorldToLocal(row.worldBound.max).y;
            // A row that starts inside the viewport but ends past it shortens the viewport to its
            // top; a row spanning 480 to 520 with 500 available gives 480.
            if (top > 0 && top < available && bottom > available + .01f)
            {
                visible = Mathf.Min(visible, top);
            }
        });
        // Writing only on change avoids triggering another geometry event on every pass.
        if (!Mathf.Approximately(scroll.style.height.value.value, visible))
        {
            scroll.style.height = visible;
        }
    }

    // Places the full title and Back button; returns the lower edge of the taller one.
    private float LayoutFullHeader(Rect titleBounds, Rect backBounds, bool shortLayout)
    {
        float TitleHeight(TextElement text, float width, float minimum)
        {
            // Height of the text wrapped at the given width (at least 1), rounded up and never
            // below the minimum.
            return Mathf.Max(minimum, Mathf.Ceil(text.MeasureTextSize(text.text, Mathf.Max(1, width), MeasureMode.AtMost, 0, MeasureMode.Undefined).y));
        }

        var title = full.Q<Label>("Inventory/Detail/FullTitle");
        var back = full.Q<Button>("Inventory/Detail/FullBack");
        // Both elements get auto height with the given height as minimum, so long text can grow
        // them.
        Box(title, titleBounds.x, titleBounds.y, titleBounds.width, titleBounds.height);
        title.style.height = StyleKeyword.Auto;
        title.style.minHeight = titleBounds.height;
        InventoryPresentation.FooterButton(back, backBounds.x, backBounds.y, backBounds.width, backBounds.height, unit, shortLayout);
        back.style.height = StyleKeyword.Auto;
        back.style.minHeight = backBounds.height;
        return Mathf.Max(
            titleBounds.y + TitleHeight(title, titleBounds.width, titleBounds.height),
            backBounds.y + TitleHeight(back, backBounds.width, backBounds.height));
    }

    // Place the scroller below the measured header.
    private void LayoutFullBody()
    {
        // Runs from geometry callbacks and returns early until the popup is attached and has a
        // body.
        if (full?.panel == null)
        {
            return;
        }
        var body = full.Q<ScrollView>("Inventory/Detail/FullScroll");
        if (body == null)
        {
            return;
        }
        var title = full.Q("Inventory/Detail/FullTitle");
        var back = full.Q("Inventory/Detail/FullBack");
        // The body starts below the lower of title and Back plus the header gap, and ends above
        // the body margin.
        float top = Mathf.Ceil(Mathf.Max(title.layout.yMax, back.layout.yMax) + fullHeaderGap);
        body.style.top = top;
        body.style.height = Mathf.Max(0, full.contentRect.height - top - fullBodyBottom);
    }

    private void LayoutFull()
    {
        // Three placements follow: inside a reading host, over the inspection panel, or across the
        // pilot inventory.
        if (full == null)
        {
            return;
        }
        if (wideHost != null)
        {
            LayoutReadingFull();
            return;
        }

        if (inspection)
        {
            float width = wideHost != null ? wideHost.contentRect.width : lastWidth;
            float height = wideHost != null ? wideHost.contentRect.height : lastHeight;
            bool spacedPhone = InspectionSpacing && panel.ClassListContains("inspection-item-details-phone");
            // Spaced phone inspections have no header gap; the body runs to the bottom with no
            // margin.
            fullHeaderGap = spacedPhone ? 0 : 4 * unit;
            fullBodyBottom = 0;
            Box(full, 0, 0, width, height);
            // The header is 48 units tall, Back 80 units wide at the right and the title 84 units
            // short of the width.
            float bodyTop = LayoutFullHeader(
                new Rect(0, 0, width - 84 * unit, 48 * unit),
                new Rect(width - 80 * unit, 0, 80 * unit, 48 * unit),
                true) + fullHeaderGap;
            var body = full.Q<ScrollView>("Inventory/Detail/FullScroll");
            Box(body, 0, bodyTop, width, Mathf.Max(0, height - bodyTop));
            InventoryPresentation.SlimScroll(body, unit);
            if (InspectionSpacing)
            {
                // Hide the horizontal scroller.
                body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                body.horizontalScroller.style.display = DisplayStyle.None;
                body.contentContainer.style.width = Mathf.Max(0, width - 6 * unit);
                // Padding keeps the content clear of the slim vertical scroller.
                body.contentContainer.style.paddingRight = 6 * unit + 8;
            }
            full.BringToFront();
            return;
        }
        var bag = full.parent.Q("Items/Bag");
        var column = full.parent.Q("Items/DescriptionColumn");
        var frame = full.parent.Q("Items/Frame");
        // Short mode: the popup covers the frame. Otherwise it spans from the
        // bag's top-left to the description column's bottom-right.
        bool shortLayout = full.parent.ClassListContains("inventory-pilot-short");
        // The world bounds are the frame in short mode, otherwise from the bag's top-left to the
        // description column's bottom-right, converted into the parent's local space.
        var bounds = shortLayout
            ? frame.worldBound
            : Rect.MinMaxRect(bag.worldBound.xMin, bag.worldBound.yMin, column.worldBound.xMax, column.worldBound.yMax);
        var local = full.parent.WorldToLocal(bounds.position);
        var bottomRight = full.parent.WorldToLocal(new Vector2(bounds.xMax, bounds.yMax));
        float frameWidth = bottomRight.x - local.x;
        float frameHeight = bottomRight.y - local.y;
        Box(full, local.x, local.y, frameWidth, frameHeight);
        fullHeaderGap = 8 * unit;
        fullBodyBottom = 10 * unit;
        // The title is inset 10 units and Back 80 units from the right edge; the body sits below
        // them with a 10-unit margin on the sides and bottom.
        float frameBodyTop = LayoutFullHeader(
            new Rect(10 * unit, 8 * unit, frameWidth - 100 * unit, 34 * unit),
            new Rect(frameWidth - 80 * unit, 8 * unit, 70 * unit, 30 * unit),
            shortLayout) + fullHeaderGap;
        var scroll = full.Q<ScrollView>("Inventory/Detail/FullScroll");
        Box(scroll, 10 * unit, frameBodyTop, frameWidth - 20 * unit, Mathf.Max(0, frameHeight - frameBodyTop - fullBodyBottom));
        scroll.style.borderTopWidth = 1.0f; InventoryPresentation.Palette(scroll, "top", "--ui-border"); scroll.style.paddingTop = 6 * unit;
        InventoryPresentation.SlimScroll(scroll, unit);
        // The popup is brought to the front so it covers the bag and column it spans.
        full.BringToFront();
    }
}
