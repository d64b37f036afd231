/*
 * Pages a list of elements into a grid with a previous/next pager below it. SetItems replaces the
 * items and lays out, both at once and again after styles resolve. Layout works out the column
 * count and width from the grid's width and the widest item, picks a row height from several
 * optional sources, fits as many rows as the height allows, and shows only the current page's
 * items. It also runs on grid geometry changes unless the owner opts out, on pager clicks and when
 * CurrentPage is set. The last applied values are cached so that a pass which changes nothing
 * restyles nothing.
 */
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class PlayerStatsV3Pages
{
    public readonly VisualElement Grid, Pager;
    readonly List<VisualElement> items = new List<VisualElement>();
    readonly Button previous, next; readonly Label pageLabel;
    /// <summary>
    /// captionPage and captionPages start at -1 so that the first layout always writes the page
    /// label; after that, the label is rewritten only when either value changes.
    /// </summary>
    float minimumWidth, rowHeight; int page = 0, pages, captionPage = -1, captionPages = -1;
    /// <summary>
    /// itemsVersion rises with every SetItems, so a new item set is restyled even when all geometry
    /// matches the cached values.
    /// </summary>
    int itemsVersion = 0, appliedVersion = -1;
    /// <summary>
    /// Counts the layout passes that actually restyled items, summed over every instance.
    /// </summary>
    internal static int LayoutPasses;
    int appliedColumns = -1, appliedSize = -1, appliedPage = -1;
    float appliedCellWidth = -1f, appliedHeight = -1f, appliedColumnGap = -1f, appliedRowGap = -1f;

    public LocalizedVisualTree Localization { get; set; }
    public float ColumnGap { get; set; } = 8f;
    public float RowGap { get; set; } = 8f;
    /// <summary>
    /// The value is not clamped here; Layout clamps it to the page range, unless it returns early
    /// because the grid has no size yet.
    /// </summary>
    public int CurrentPage { get { return page; } set { page = value; Layout(); } }
    public int MaximumColumns { get; set; }
    // When set, the owner lays out on geometry changes itself and the grid's
    // own GeometryChanged callback does nothing.
    public bool OwnerLaysOutOnGeometry { get; set; }
    /// <summary>
    /// The setter keeps the width at 1 or more, because Layout divides the grid width by it.
    /// </summary>
    public float MinimumWidth { get { return minimumWidth; } set { minimumWidth = Mathf.Max(1f, value); } }
    public float DesktopHeight { get; set; }
    public float ContentRowHeight { get; set; }
    // Row height used while the grid sits inside a v3-short container.
    public float ShortRowHeight { get; set; }
    // Short rows may grow to fit their labels' wrapped text.
    public bool FitShortRowsToContent { get; set; }
    // Short rows may grow to divide the grid's height evenly.
    public bool FillShortRows { get; set; }
    public bool Desktop { get; set; }
    public float PcRowHeight { get; set; }
    public System.Func<VisualElement, float> ItemContentHeight { get; set; }
    public System.Func<VisualElement, float> ItemContentWidth { get; set; }

    // Caps the grid's minimum height: the grid grows to fit all its rows up
    // to this limit.
    public System.Func<float> GrowLimit { get; set; }

    public PlayerStatsV3Pages(VisualElement host, string name, Vector2 cell, int columns)
    {
        MaximumColumns = columns; minimumWidth = cell.x; rowHeight = cell.y;
        Grid = PlayerStatsV3UI.Element(name, "v3-grid"); host.Add(Grid);
        Pager = PlayerStatsV3UI.Element(name + "-pages", "v3-pager");
        // These handlers do not check bounds; Layout disables the buttons at either end and clamps
        // the page.
        previous = PlayerStatsV3UI.Button("‹", name + "-previous", () => { page--; Layout(); });
        next = PlayerStatsV3UI.Button("›", name + "-next", () => { page++; Layout(); });
        pageLabel = PlayerStatsV3UI.Label("");
        Pager.Add(previous); Pager.Add(pageLabel); Pager.Add(next); host.Add(Pager);
        Grid.RegisterCallback<GeometryChangedEvent>(_ => { if (!OwnerLaysOutOnGeometry) Layout(); });
    }

    public void SetPagerTouchFloor(float size)
    {
        previous.style.minWidth = previous.style.minHeight = size;
        next.style.minWidth = next.style.minHeight = size;
    }

    public void SetItems(IEnumerable<VisualElement> elements)
    {
        // Only items that leave the grid are unbound from localization; items that stay keep their
        // bindings.
        var incoming = new List<VisualElement>(elements);
        foreach (var old in items)
            if (!incoming.Contains(old)) Localization?.Unbind(old);
        Grid.Clear(); items.Clear(); items.AddRange(incoming);
        foreach (var item in items) Grid.Add(item);
        // New content always starts on the first page.
        itemsVersion++; page = 0; Layout();
        // One deferred layout once the new items have resolved their styles.
        Grid.schedule.Execute(Layout);
    }

    public void Layout()
    {
        // Before the first geometry pass the content rect is empty; the geometry callback or the
        // deferred call tries again later.
        if (Grid.contentRect.height <= 0f || Grid.contentRect.width <= 0f) return;
        float columnWidth = minimumWidth;
        // A measured content width may widen the column beyond the minimum.
        if (ItemContentWidth != null)
            foreach (var item in items)
            {
                float width = ItemContentWidth(item);
                if (width > columnWidth && !float.IsInfinity(width)) columnWidth = width;
            }
        // With a 500-wide grid and 150-wide columns, floor(3.33) gives 3, which is then capped by
        // MaximumColumns.
        int columns = Mathf.Clamp(Mathf.FloorToInt(Grid.contentRect.width / columnWidth), 1, MaximumColumns);
        // Cell width leaves at least one device pixel of slack per row.
        float pixel = 1f / Mathf.Max(0.01f, Grid.panel?.scaledPixelsPerPoint ?? 1f);
        // With a width of 500, 3 columns, a gap of 8 and a scale of 1: (500 - 16 - 3) / 3 =
        // 160.33, floored to 160.
        float cellWidth = Mathf.Floor((Grid.contentRect.width - (columns - 1) * ColumnGap - Mathf.Max(1f, columns * pixel)) / columns);
        bool shortGrid = false;
        for (var ancestor = Grid.parent; ancestor != null; ancestor = ancestor.parent)
            if (ancestor.ClassListContains("v3-short")) { shortGrid = true; break; }
        // Priority: the short height inside a v3-short ancestor, then DesktopHeight when Desktop
        // is set, then the larger of the constructor row height and ContentRowHeight.
        float height = shortGrid && ShortRowHeight > 0f ? ShortRowHeight : Desktop && DesktopHeight > 0f ? DesktopHeight : Mathf.Max(rowHeight, ContentRowHeight);
        // Short rows grow to fit their labels' wrapped text at the cell's width.
        if (shortGrid && FitShortRowsToContent)
            foreach (var item in items)
            {
                float vertical = item.resolvedStyle.paddingTop + item.resolvedStyle.paddingBottom;
                float horizontal = cellWidth - item.resolvedStyle.paddingLeft - item.resolvedStyle.paddingRight;
                if (float.IsNaN(vertical) || float.IsNaN(horizontal) || horizontal <= 0f)
                    continue;
                // The needed height is the vertical padding plus the wrapped height of each direct
                // Label child; padding that is not yet resolved (NaN) skips the item.
                float needed = vertical;
                foreach (var child in item.Children())
                    if (child is Label label)
                        needed += Mathf.Ceil(PlayerStatsV3UI.Measure(label, label.text, horizontal, VisualElement.MeasureMode.Exactly).y);
                if (!float.IsNaN(needed) && !float.IsInfinity(needed)) height = Mathf.Max(height, needed);
            }
        float contentHeight = 0f;
        if (ItemContentHeight != null)
            foreach (var item in items)
            {
                float needed = ItemContentHeight(item);
                if (needed > contentHeight && !float.IsInfinity(needed)) contentHeight = needed;
            }
        if (contentHeight > height) height = contentHeight;
        // Short rows may grow to divide the grid's height evenly, capped at
        // twice the short row height.
        if (shortGrid && FillShortRows && items.Count > 0)
        {
            int rows = Mathf.CeilToInt(items.Count / (float)columns);
            // A height of 300, a gap of 8 and 4 rows give 308 / 4 - 8 = 69.
            float fill = Mathf.Floor((Grid.contentRect.height + RowGap) / rows - RowGap);
            if (ShortRowHeight > 0f) fill = Mathf.Min(fill, ShortRowHeight * 2f);
            if (fill > height) height = fill;
        }
        // The PC height replaces all of the above, fit and fill growth included, but never drops
        // below the measured content height.
        if (PcRowHeight > 0f && PlayerStatsV3UI.IsPc(Grid))
            height = Mathf.Max(PcRowHeight, contentHeight);
        if (GrowLimit != null)
        {
            // 10 items in 3 columns make 4 rows; with a height of 40 and a gap of 8 that is 4 * 48
            // - 8 + 1 = 185. The min height is written only when it moves by 0.5 or more, so a
            // repeat pass leaves the grid's style alone.
            float grown = Mathf.CeilToInt(items.Count / (float)columns) * (height + RowGap) - RowGap + 1f;
            float limit = Mathf.Max(0f, Mathf.Min(grown, GrowLimit()));
            if (!(Mathf.Abs(Grid.resolvedStyle.minHeight.value - limit) < 0.5f))
                Grid.style.minHeight = limit;
        }
        // At least one row per page.
        int size = Mathf.Max(1, Mathf.FloorToInt((Grid.contentRect.height + RowGap) / (height + RowGap)));
        // A visible pager beside the grid may give its room back when that
        // fits every item on a single page.
        if (Pager.parent == Grid.parent && !Pager.ClassListContains("v3-pager-single"))
        {
            // Rows are recounted as if the grid had 48 more units of height. The count is used
            // only if every item then fits on one page; that makes pages 1 and sets
            // v3-pager-single, which turns this branch off.
            int recovered = Mathf.Max(1, Mathf.FloorToInt(
                (Grid.contentRect.height + 48f + RowGap) / (height + RowGap)));
            if (items.Count <= recovered * columns) size = recovered;
        }
        int pageItems = columns * size;
        pages = Mathf.Max(1, Mathf.CeilToInt(items.Count / (float)pageItems));
        page = Mathf.Clamp(page, 0, pages - 1);
        // Floats are compared exactly, so any change in width or height restyles the items.
        if (appliedVersion == itemsVersion && appliedColumns == columns && appliedSize == pageItems
            && appliedPage == page && appliedCellWidth.Equals(cellWidth) && appliedHeight.Equals(height)
            && appliedColumnGap.Equals(ColumnGap) && appliedRowGap.Equals(RowGap))
            return;
        appliedVersion = itemsVersion; appliedColumns = columns; appliedSize = pageItems;
        appliedPage = page; appliedCellWidth = cellWidth; appliedHeight = height;
        appliedColumnGap = ColumnGap; appliedRowGap = RowGap; LayoutPasses++;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            item.style.width = cellWidth;
            // The last column of each row has no right margin, so the cells and gaps fit within
            // the width computed above.
            item.style.marginRight = i % columns < columns - 1 ? ColumnGap : 0f;
            item.style.height = height; item.style.marginBottom = RowGap;
            // Integer division gives each item's page: with 6 items per page, items 6 to 11 show
            // on page 1.
            item.style.display = i / pageItems == page ? DisplayStyle.Flex : DisplayStyle.None;
        }
        previous.SetEnabled(page > 0); next.SetEnabled(page < pages - 1);
        if (captionPage != page || captionPages != pages)
        {
            pageLabel.text = (page + 1) + " / " + pages; captionPage = page; captionPages = pages;
        }
        Pager.EnableInClassList("v3-pager-single", pages == 1);
    }
}
