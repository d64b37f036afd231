using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The pager for tabs too long for their panel: lays the content out in a clipped
/// view, breaks it into pages of the view's measured height, and shows one page at
/// a time by translating the content, with previous/next arrows and a live count.
/// <para>
/// Pages break only on rows. The lead rows - <see cref="LeadClass"/> - belong to the
/// row below them and join its page.
/// </para>
/// </summary>
public sealed class PagedFlow
{
    /// <summary>Tags a row whose meaning runs on into the row below: it joins that
    /// row's page.</summary>
    public const string LeadClass = "ll-v3-paged__lead";

    /// <summary>Set on the host while the content needs more than one page.</summary>
    const string ManyClass = "ll-v3-paged--many";

    public readonly VisualElement Content;
    readonly VisualElement host, view;
    readonly Button previous, next;
    readonly Label count;

    // One EventCallback for the life of the pager: the watched row is swapped per
    // rebuild, and unregistering it needs the same delegate.
    readonly EventCallback<GeometryChangedEvent> onGeometry;
    VisualElement wanted, watched;

    /// <summary>Page tops, ascending; starts[0] is 0. Built by Layout.</summary>
    readonly System.Collections.Generic.List<float> starts = new System.Collections.Generic.List<float> { 0f };

    public int Page => page;

    public int PageCount => starts.Count;

    int page;

    public PagedFlow(VisualElement host, string contentClass = null)
    {
        this.host = host;
        host.AddToClassList("ll-v3-paged");
        view = new VisualElement { name = host.name + "/View" };
        view.AddToClassList("ll-v3-paged__view");
        Content = new VisualElement { name = host.name + "/Content" };
        Content.AddToClassList("ll-v3-paged__content");
        if (contentClass != null)
            Content.AddToClassList(contentClass);
        view.Add(Content);
        var bar = new VisualElement { name = host.name + "/Pager" };
        bar.AddToClassList("ll-v3-paged__pager");
        previous = Arrow(host.name + "/Previous", "<", -1);
        next = Arrow(host.name + "/Next", ">", 1);
        count = new Label { pickingMode = PickingMode.Ignore };
        count.AddToClassList("ll-v3-paged__count");
        bar.Add(previous);
        bar.Add(count);
        bar.Add(next);
        host.Add(view);
        host.Add(bar);
        // The same delegate serves the view, the content and the watched row.
        onGeometry = _ => Layout();
        view.RegisterCallback(onGeometry);
        Content.RegisterCallback(onGeometry);
    }

    Button Arrow(string name, string glyph, int step)
    {
        // The page may step out of range here; Layout clamps it.
        var button = new Button(() => { page += step; Layout(); }) { name = name, text = glyph };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("ll-v3-icon-button");
        return button;
    }

    /// <summary>After the tab's rows are rebuilt: go to the page a row lives on (when
    /// there is one) or, when asked, to the first page, and watch the last row's
    /// geometry to check the pages again. With no rows, lays out at once.</summary>
    public void Rebuilt(VisualElement show = null, bool firstPage = false)
    {
        if (firstPage)
            page = 0;
        wanted = show;
        watched?.UnregisterCallback(onGeometry);
        // Earlier rows growing or shrinking move the last row, so its geometry event covers
        // changes anywhere in the content.
        watched = Content.childCount > 0 ? Content[Content.childCount - 1] : null;
        watched?.RegisterCallback(onGeometry);
        if (watched == null)
            Layout();
    }

    void Layout()
    {
        var top = view.layout.height;
        if (float.IsNaN(top) || top <= 0f)
            return; // Not yet placed; the next passes will come.
        starts.Clear();
        starts.Add(0f);
        var break_ = 0f;
        VisualElement lead = null;
        foreach (var child in Content.Children())
        {
            var r = child.layout;
            if (float.IsNaN(r.height))
                return; // A section still to measure; check again when it has.
            // A row opens a page when its bottom passes one view height below the current break,
            // unless it already starts at the break; a row taller than the view gets a page of its
            // own rather than an empty one before it. With a 300 view, a row at 280-320 opens a
            // page at 280.
            if (r.yMax - break_ > top + 0.5f && r.yMin > break_ + 0.5f)
            {
                // The page is full and this row opens a new one; a lead row above
                // it opens the page with it.
                break_ = lead != null && lead.ClassListContains(LeadClass) && lead.layout.yMin > break_ + 0.5f
                    ? lead.layout.yMin : r.yMin;
                starts.Add(break_);
            }
            lead = child;
        }
        var many = host.ClassListContains(ManyClass);
        // Before the class is set, any second page sets it; once set, it stays only while the
        // content is taller than the host itself.
        var multiple = starts.Count > 1 && (many
            ? Content.layout.height > host.layout.height + 0.5f
            : true);
        if (multiple != many)
        {
            // The class change moves the View; its geometry event checks again.
            host.EnableInClassList(ManyClass, multiple);
            return;
        }
        if (wanted != null)
        {
            var home = wanted;
            // Pages start on direct children of Content, so a nested row is traced up to its
            // top-level row. A row outside Content leaves the page as it was.
            while (home != null && home.parent != Content)
                home = home.parent;
            if (home != null)
            {
                // Takes the last page whose start is at or above the row's top.
                page = starts.Count - 1;
                while (page > 0 && starts[page] > home.layout.yMin + 0.5f)
                    page--;
            }
            wanted = null;
        }
        // Arrow steps and rebuilds with fewer pages can leave the page out of range.
        page = Mathf.Clamp(page, 0, starts.Count - 1);
        var from = starts[page];
        // The last page runs to the end of the content.
        var to = page + 1 < starts.Count ? starts[page + 1] : float.MaxValue;
        Content.style.translate = new StyleTranslate(new Translate(0f, -from));
        foreach (var child in Content.Children())
        {
            // Rows are sorted by their top only, with half a unit allowed for fractional layout.
            var inPage = child.layout.yMin >= from - 0.5f && child.layout.yMin < to - 0.5f;
            child.style.visibility = inPage ? Visibility.Visible : Visibility.Hidden; // Space, not absence.
        }
        count.text = (page + 1) + " / " + starts.Count;
        previous.SetEnabled(page > 0);
        next.SetEnabled(page + 1 < starts.Count);
    }
}

/// <summary>
/// One panel's internal padding, read from its stylesheet's --space-lg token.
/// </summary>
public static class PanelPadding
{
    static readonly CustomStyleProperty<float> Padding = new CustomStyleProperty<float>("--space-lg");

    /// <summary>The panel's padding, as its stylesheet declares it (16 without one
    /// declared).</summary>
    public static float Get(VisualElement panel) =>
        panel != null && panel.customStyle.TryGetValue(Padding, out var padding) ? padding : 16f;
}
