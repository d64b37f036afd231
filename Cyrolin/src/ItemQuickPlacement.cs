/*
 * Positions a floating card next to an anchor element, keeps it inside a bounds element, and
 * re-places it when the anchor, the bounds, any enclosing scroll view or the card's own size
 * changes. Open first calls Close, then stores one Placement per target in a weak table and hooks
 * geometry, detach and scroller callbacks. It then caps the card's size and shows the card hidden
 * while Place is scheduled. Place waits for resolved layouts, asks Spot for a position and reveals
 * the card. Close unhooks exactly what Open hooked and drops the entry.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

public static class ItemQuickPlacement
{
    /// <summary>
    /// Margin kept between the card and the edges of the bounds, and the gap beside the anchor in
    /// side placement.
    /// </summary>
    const float CardEdge = 12f;

    public const string BelowClass = "item-quick-below";
    public const string WideClass = "inv-card--wide";

    sealed class Placement
    {
        public VisualElement Anchor;
        public VisualElement Bounds;
        public EventCallback<GeometryChangedEvent> Changed;
        public EventCallback<DetachFromPanelEvent> Detached;
        public Action<float> Scrolled;
        public readonly System.Collections.Generic.List<ScrollView> Scrolls = new();
    }

    /// <summary>
    /// The table holds targets weakly. Place and the detach handler compare against the stored
    /// entry so that callbacks left over from an earlier Open do nothing.
    /// </summary>
    static readonly ConditionalWeakTable<VisualElement, Placement> placements = new();
    const int MaxAttempts = 5;
    /// <summary>
    /// A size change within this many units on both axes counts as rounding rather than a real
    /// resize.
    /// </summary>
    internal const float ResizeSlack = 2f;

    public static void Open(VisualElement target, VisualElement anchor, VisualElement bounds)
    {
        Close(target);
        var placement = new Placement { Anchor = anchor, Bounds = bounds };
        // Geometry and scroll events only schedule placement, so layout is read after the event
        // has been handled.
        placement.Changed = _ => target.schedule.Execute(() => Place(target, anchor, bounds, 0));
        placement.Scrolled = _ => target.schedule.Execute(() => Place(target, anchor, bounds, 0));
        placement.Detached = evt =>
        {
            // Acts only when the event targets the anchor itself and this placement is still
            // current, so a stale handler cannot close a card that was reopened.
            if (evt.target != anchor || !placements.TryGetValue(target, out var current) || current != placement)
            {
                return;
            }

            Close(target);
            ItemsUiHost.SetMenuVisible(target, false);
            target.style.display = DisplayStyle.None;
        };
        placements.Add(target, placement);

        bounds?.RegisterCallback(placement.Changed);
        // Close repeats this check, so registration and removal stay paired when the anchor is
        // also the bounds.
        if (anchor != bounds)
        {
            anchor?.RegisterCallback(placement.Changed);
        }

        anchor?.RegisterCallback(placement.Detached);
        // Every ScrollView ancestor is watched on both axes, because scrolling can move the anchor
        // on screen.
        for (var parent = anchor?.parent; parent != null; parent = parent.parent)
        {
            if (parent is not ScrollView scroll)
            {
                continue;
            }

            placement.Scrolls.Add(scroll);
            scroll.horizontalScroller.valueChanged += placement.Scrolled;
            scroll.verticalScroller.valueChanged += placement.Scrolled;
        }

        Constrain(target, bounds);
        // Removing the handler before adding it keeps ClampAfterResize attached once across
        // repeated Open calls.
        target.UnregisterCallback<GeometryChangedEvent>(ClampAfterResize);
        target.RegisterCallback<GeometryChangedEvent>(ClampAfterResize);
        // The card is displayed but invisible so that layout can give it a size before it appears.
        // Place later makes it visible.
        target.style.display = DisplayStyle.Flex;
        target.style.visibility = Visibility.Hidden;
        target.schedule.Execute(() => Place(target, anchor, bounds, 0));
    }

    public static void Close(VisualElement target)
    {
        if (!placements.TryGetValue(target, out var placement))
        {
            return;
        }

        placement.Bounds?.UnregisterCallback(placement.Changed);
        if (placement.Anchor != placement.Bounds)
        {
            placement.Anchor?.UnregisterCallback(placement.Changed);
        }
        placement.Anchor?.UnregisterCallback(placement.Detached);
        target.UnregisterCallback<GeometryChangedEvent>(ClampAfterResize);
        foreach (var scroll in placement.Scrolls)
        {
            scroll.horizontalScroller.valueChanged -= placement.Scrolled;
            scroll.verticalScroller.valueChanged -= placement.Scrolled;
        }
        placements.Remove(target);
    }

    /// <summary>
    /// Maps the element's world rect into the target parent's local space, minus the parent's left
    /// and top border, which is where style.left and style.top apply.
    /// </summary>
    static Rect InParentSpace(VisualElement target, VisualElement element)
    {
        var parent = target.parent;
        if (parent == null)
        {
            return element.worldBound;
        }

        var local = parent.WorldToLocal(element.worldBound);
        local.position -= new Vector2(parent.resolvedStyle.borderLeftWidth, parent.resolvedStyle.borderTopWidth);
        return local;
    }

    static void Constrain(VisualElement target, VisualElement bounds)
    {
        if (bounds == null)
        {
            return;
        }

        var area = InParentSpace(target, bounds);
        // The negated comparisons also reject NaN sizes from bounds that have not been laid out.
        if (!(area.width > 0f) || !(area.height > 0f))
        {
            return;
        }

        var wide = target.ClassListContains(WideClass);
        // Caps are 820 wide, 400 plain and 520 otherwise, and never more than the bounds width
        // less two margins. For example, bounds 500 wide gives min(520, 476) = 476.
        var maxWidth = wide ? 820f : target.ClassListContains("inv-card--plain") ? 400f : 520f;
        target.style.maxWidth = Mathf.Min(maxWidth, Mathf.Max(0f, area.width - CardEdge * 2f));
        var screenHeight = target.panel?.visualTree is { } tree ? InParentSpace(target, tree).height : area.height;
        var pagedBank = target.Q("Items/Card/PageViewport") != null;
        // With a screen height of 1000 and bounds 800, an ordinary card gets min(776, 650) = 650.
        var maxHeight = screenHeight * (wide || pagedBank ? 1f : 0.65f);
        target.style.maxHeight = Mathf.Min(Mathf.Max(0f, area.height - CardEdge * 2f), maxHeight);
    }

    static void ClampAfterResize(GeometryChangedEvent evt)
    {
        // Moves that keep the same size are ignored.
        if (evt.oldRect.size == evt.newRect.size)
        {
            return;
        }

        var target = (VisualElement)evt.currentTarget;
        // Rounding after placement nudges the card a pixel or two and would otherwise
        // re-run the whole placement; a resize large enough to unseat its edge re-runs it.
        if (target.resolvedStyle.visibility == Visibility.Visible &&
            IsRoundingStep(evt.oldRect.size, evt.newRect.size))
        {
            return;
        }
        if (placements.TryGetValue(target, out var placement))
        {
            Place(target, placement.Anchor, placement.Bounds, 0);
        }
    }

    internal static bool IsRoundingStep(Vector2 from, Vector2 to) =>
        Mathf.Abs(to.x - from.x) <= ResizeSlack && Mathf.Abs(to.y - from.y) <= ResizeSlack;

    static void Place(VisualElement target, VisualElement anchor, VisualElement bounds, int attempt)
    {
        // Drops scheduled calls whose placement was closed or replaced.
        if (!placements.TryGetValue(target, out var placement) || placement.Anchor != anchor || placement.Bounds != bounds)
        {
            return;
        }

        Constrain(target, bounds);
        // With no panel, anchor or bounds there is nothing to place against, so the card is only
        // revealed.
        if (target.panel == null || anchor == null || bounds == null)
        {
            target.style.visibility = Visibility.Visible;
            return;
        }

        var width = target.layout.width;
        var height = target.layout.height;
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 0f || height <= 0f ||
            float.IsNaN(anchor.layout.width) || anchor.layout.width <= 0f || anchor.layout.height <= 0f)
        {
            // After MaxAttempts retries, it places the card using whatever layout exists.
            if (attempt < MaxAttempts)
            {
                target.schedule.Execute(() => Place(target, anchor, bounds, attempt + 1));
                return;
            }
        }

        var tile = InParentSpace(target, anchor);
        var area = InParentSpace(target, bounds);
        var below = anchor.ClassListContains(BelowClass);
        var spot = Spot(tile, area, width, height, below);
        target.style.left = spot.x;
        target.style.top = spot.y;
        target.style.visibility = Visibility.Visible;
    }

    /// <summary>
    /// In below mode the card is left-aligned 4 units under the tile and flips above it if it would
    /// cross the bottom margin. In side mode it sits right of the tile and flips left on overflow.
    /// For example, with tile xMax 700, width 300 and area xMax 900, 712 + 300 exceeds 888, so x
    /// becomes tile.xMin − 312. Max keeps each clamp range valid, pinning an oversized card to the
    /// top-left margin.
    /// </summary>
    public static Vector2 Spot(Rect tile, Rect area, float width, float height, bool below)
    {
        float x, y;
        if (below)
        {
            x = tile.xMin;
            y = tile.yMax + 4f;
            if (y + height > area.yMax - CardEdge)
            {
                y = tile.yMin - 4f - height;
            }
        }
        else
        {
            x = tile.xMax + CardEdge;
            if (x + width > area.xMax - CardEdge)
            {
                x = tile.xMin - CardEdge - width;
            }
            y = tile.yMin;
        }

        var xMin = area.xMin + CardEdge;
        var yMin = area.yMin + CardEdge;
        return new Vector2(
            Mathf.Clamp(x, xMin, Mathf.Max(xMin, area.xMax - width - CardEdge)),
            Mathf.Clamp(y, yMin, Mathf.Max(yMin, area.yMax - height - CardEdge)));
    }
}
