/*
 * Sizes and spaces a backpack grid held in a ScrollView through inline styles. Columns decides how
 * many tiles fit a width with a minimum gap, and UpdateSpacing uses it to spread the leftover
 * width as whole-pixel right margins on each tile. AvailableHeight measures the room from the
 * grid's top to its parent's content bottom, which FitWholeRows turns into a max height of whole
 * rows. The setters skip a write when the same inline value is already present.
 */
using UnityEngine;
using UnityEngine.UIElements;

internal static class InventoryBackpackGridLayout
{
    internal const float DefaultRowGap = 8f;
    internal const float DefaultColumnGap = 8f;

    /// <summary>
    /// The minimum gap in points between rows that FitFounderRows rounds up to whole physical
    /// pixels.
    /// </summary>
    internal const float FounderGap = 4f;

    internal static void UpdateSpacing(ScrollView grid, float minimumGap)
    {
        VisualElement content = grid.contentContainer;
        if (content.childCount == 0)
            return;
        float viewport = grid.contentViewport.contentRect.width;
        float tileWidth = InventoryTilePresentation.BagTileWidth(content[0]);
        if (float.IsNaN(viewport) || float.IsNaN(tileWidth) || viewport <= 0f || tileWidth <= 0f)
            return;
        // For example, viewport 500, tile 100 and gap 8 give 4 columns and a span of 98; the gaps
        // come out as 32, 33 and 33, because cumulative floors always sum exactly to the span.
        int columns = Columns(viewport, tileWidth, minimumGap);
        float span = Mathf.Floor(viewport - columns * tileWidth - 2f);
        for (int index = 0; index < content.childCount; index++)
        {
            VisualElement child = content[index];
            int column = index % columns;
            // The last column in each row gets -minimumGap. With one column, that column is also
            // the last, so no division by zero occurs.
            float gap = column == columns - 1
                ? -minimumGap
                : Mathf.Floor(span * (column + 1) / (columns - 1))
                    - Mathf.Floor(span * column / (columns - 1));
            // Skips the write when an identical inline margin is already set.
            if (child.style.marginRight.keyword == StyleKeyword.Undefined
                && child.style.marginRight.value.value == gap)
                continue;
            child.style.marginRight = gap;
        }
    }
    internal static float AvailableHeight(ScrollView grid)
    {
        // Returns 0 for a detached grid, and callers treat a value of 0 or less as nothing to fit.
        if (grid.parent == null)
            return 0f;
        return grid.parent.contentRect.yMax
            - grid.layout.y
            - grid.resolvedStyle.marginBottom;
    }

    internal static float FitFounderRows(ScrollView grid, float tileHeight, float available)
    {
        // The work is done in physical pixels so tiles and gaps land on whole pixels; one pixel is
        // held back from the height.
        float scale = grid.panel.scaledPixelsPerPoint;
        float height = Mathf.Floor(available * scale) - 1f;
        float tilePixels = Mathf.Ceil(tileHeight * scale);
        float gapPixels = Mathf.Ceil(FounderGap * scale);
        // For example, scale 2, available 300 and tile 50 give a height of 599, a tile of 100 and
        // a gap of 8, so there are 5 rows with a pitch of 54 points and a max height of 266.
        int rows = Mathf.Max(1,
            Mathf.FloorToInt((height + gapPixels) / (tilePixels + gapPixels)));
        float row = (tilePixels + gapPixels) / scale;
        SetFittedHeight(grid, (rows - 1) * row + tilePixels / scale);
        // Returns the actual gap in points after rounding (4 in the example above), which can
        // exceed FounderGap.
        return row - tileHeight;
    }

    internal static void FitWholeRows(ScrollView grid, float pitch)
    {
        float available = AvailableHeight(grid);
        if (float.IsNaN(available) || available <= 0f || pitch <= 0f)
            return;
        // The 0.01 tolerance keeps an available height of 299.999 with a pitch of 100 at 3 rows
        // instead of losing one to float error; at least one row is always kept.
        SetFittedHeight(grid, Mathf.Max(1, Mathf.FloorToInt((available + 0.01f) / pitch)) * pitch);
    }

    static void SetFittedHeight(ScrollView grid, float height)
    {
        // Writes when the max height is a keyword or differs from the wanted value; an equal value
        // is left alone.
        if (grid.style.maxHeight.keyword != StyleKeyword.Undefined
            || grid.style.maxHeight.value.value != height)
            grid.style.maxHeight = height;
    }

    internal static void UpdateExtent(VisualElement content, float top, float bottom, float height)
    {
        if (content.style.paddingTop.keyword != StyleKeyword.Undefined
            || content.style.paddingTop.value.value != top)
            content.style.paddingTop = top;
        if (content.style.paddingBottom.keyword != StyleKeyword.Undefined
            || content.style.paddingBottom.value.value != bottom)
            content.style.paddingBottom = bottom;
        if (content.style.minHeight.keyword != StyleKeyword.Undefined
            || content.style.minHeight.value.value != height)
            content.style.minHeight = height;
    }

    /// <summary>
    /// For example, width 424, tile 100 and gap 8 first give 4 columns, but the span of 22 (after a
    /// 2-pixel reserve) is below 3 × 8, so the result drops to 3.
    /// </summary>
    internal static int Columns(float width, float tileWidth, float minimumGap)
    {
        if (float.IsNaN(width) || float.IsNaN(tileWidth) || width <= 0f || tileWidth <= 0f)
            return 1;
        int columns = Mathf.Max(1, Mathf.FloorToInt((width + minimumGap) / (tileWidth + minimumGap)));
        float span = Mathf.Floor(width - columns * tileWidth - 2f);
        if (columns > 1 && span < (columns - 1) * minimumGap)
            columns--;
        return columns;
    }

    internal static VisualElement CreateEmptyWell()
    {
        var well = new VisualElement
        {
            name = "Items/Inventory/EmptyTile",
            pickingMode = PickingMode.Ignore
        };
        well.AddToClassList("items-inventory-tile");
        well.AddToClassList("items-inventory-tile--empty");
        well.AddToClassList("items-bag-tile");
        // A moved well has stale scale and transform, and nothing else dirties
        // the tile once the founder spacing is correct everywhere.
        well.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            // Reapplies the flow only when the size changes; a change of position alone doesn't
            // rerun it.
            if (evt.oldRect.size != evt.newRect.size)
                InventoryTilePresentation.ApplyFlow(well, false, reserveMetadataSpace: true);
        });
        // Applied once here as well, because the callback runs only after a later layout pass.
        InventoryTilePresentation.ApplyFlow(well, false, reserveMetadataSpace: true);
        return well;
    }
}
