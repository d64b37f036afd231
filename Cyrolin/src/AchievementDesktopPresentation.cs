/*
 * Reshapes an existing achievement UI document into a two-column desktop view by moving the list's
 * scroll view into a new body beside a detail pane. Render rebuilds one row per achievement and
 * keeps the selection if it is still present. Activate changes the selection and opens or
 * collapses the selected achievement's tier path in the detail pane. Layout sizes the screen and
 * safe area from the render texture or the screen, then places the notification container. Layout
 * runs on geometry and style changes, on notices for this document, and from a 100 ms poll that
 * pauses while the overlay is closed and resumes when it becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

internal sealed class AchievementDesktopPresentation : IDisposable
{
    /// <summary>
    /// Every element here except detail is looked up by name or class in the constructor; detail is
    /// created there.
    /// </summary>
    private readonly VisualElement document, screen, safeArea, panel, list, detail, tabs, sortButtons, overlay;
    private readonly PanelSettings settings; private readonly List<ClientAchievementData> items = new();
    private readonly Func<string, Sprite> icon; private readonly Func<ClientAchievementData, bool, VisualElement> milestones;
    private readonly Action<VisualElement, int> wireRow;
    private readonly IVisualElementScheduledItem schedule;
    /// <summary>
    /// selected holds an achievement id, or -1 for none. The last* fields cache the previous layout
    /// inputs so Layout can skip work that would not change anything.
    /// </summary>
    private int selected = -1; private bool tiersActivated, tiersCollapsed; private Vector2 lastViewport; private Rect lastSafe; private float lastScale, lastActionSize;

    internal AchievementDesktopPresentation(VisualElement document, PanelSettings settings, Func<string, Sprite> icon, Func<ClientAchievementData, bool, VisualElement> milestones, Action<VisualElement, int> wireRow)
    {
        this.document = document; this.settings = settings; this.icon = icon; this.milestones = milestones; this.wireRow = wireRow;
        screen = document.Q("achievement-root"); safeArea = document.Q("achievement-safe-area");
        panel = document.Q(className: "achievement-panel"); list = document.Q("achievement-list");
        tabs = document.Q(className: "achievement-tabs"); sortButtons = document.Q("sort-buttons"); overlay = document.Q("achievement-overlay");
        document.AddToClassList("achievements-pc");
        VisualElement body = new VisualElement { name = "achievements-pc-body" };
        // The list's scroll view is moved out of its original parent into body, so the list and
        // detail sit side by side inside panel.
        var columnScroll = document.Q<ScrollView>(className: "achievement-list-container");
        columnScroll.RemoveFromHierarchy(); body.Add(columnScroll); InventoryPresentation.SlimScroll(columnScroll);
        detail = new VisualElement { name = "achievements-pc-detail" }; body.Add(detail); panel.Add(body);

        document.RegisterCallback<GeometryChangedEvent>(OnGeometry);
        document.RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
        // Polls Layout every 100 ms; Poll pauses this once the overlay is closed.
        schedule = document.schedule.Execute(Poll).Every(100L);
        KeptWindow.VisibilityChanged += OnVisibility; AchievementNotificationController.NoticeShown += OnNotice; Layout();
    }

    internal void Render(IEnumerable<ClientAchievementData> filtered, Func<string> emptyText = null)
    {
        items.Clear(); items.AddRange(filtered);
        // If the previous selection was filtered out, the first row is selected instead, or -1
        // when the list is empty, and both tier flags reset.
        if (!items.Any(a => a.id == selected)) { selected = items.Count > 0 ? items[0].id : -1; tiersActivated = tiersCollapsed = false; }
        CollectionText.Unbind(list); list.Clear();
        foreach (ClientAchievementData data in items) list.Add(Row(data));
        // emptyText is evaluated lazily; a null delegate or a null result falls back to the
        // localized default.
        if (items.Count == 0) list.Add(Text(() => emptyText?.Invoke() ?? CollectionText.Localize("ui.collections.no.achievements.match.your.filters", "No achievements match your filters."), "no-data-label"));
        RenderDetail(); Layout();
    }

    internal void RefreshLanguage(IEnumerable<ClientAchievementData> sorted)
    {
        // Rows are not rebuilt. BringToFront moves each row to the end of the list in sorted
        // order, so the children end in the new order.
        items.Clear(); items.AddRange(sorted); foreach (ClientAchievementData data in items) list.Q("achievement-" + data.id)?.BringToFront(); Layout();
    }

    private Button Row(ClientAchievementData data)
    {
        Button row = new Button { name = "achievement-" + data.id, tooltip = data.GetDisplayName() }; CollectionText.Tooltip(row, () => data.GetDisplayName());
        // The complete style needs both full completion and an unlocked achievement.
        row.AddToClassList("ach-pc-row"); row.EnableInClassList("ach-pc-selected", data.id == selected); row.EnableInClassList("ach-pc-complete", data.IsFullyCompleted && data.IsUnlocked);
        row.Add(Icon(data, "ach-pc-icon"));
        VisualElement info = new VisualElement(); info.AddToClassList("ach-pc-row-info"); info.Add(Text(() => data.GetDisplayName(), "achievement-name"));
        VisualElement facts = new VisualElement(); facts.AddToClassList("ach-pc-facts");
        Label rarity = Text(() => AchievementHelpers.GetRarityName(data.rarity), "ach-pc-rarity"); rarity.style.color = Rarity(data); facts.Add(rarity);
        // Shows progress against the next milestone with group separators from the current
        // culture, for example 1500 of 2000 as "1,500 / 2,000".
        facts.Add(Text(() => data.IsFullyCompleted && data.IsUnlocked ? CollectionText.Localize("ui.collections.complete", "✓ Complete") : $"{data.progress:N0} / {data.GetNextMilestone():N0}", "ach-pc-count"));
        info.Add(facts);
        VisualElement bar = new VisualElement(); bar.AddToClassList("ach-pc-bar");
        // The progress fraction is scaled to a width percentage, so 0.42 gives a 42% fill.
        VisualElement fill = new VisualElement(); fill.AddToClassList("ach-pc-fill"); fill.style.width = Length.Percent(data.GetProgressPercent() * 100f); bar.Add(fill);
        info.Add(bar);
        row.Add(info);
        // The caller attaches the row's behaviour using the achievement id.
        wireRow(row, data.id);
        if (data.TierCount <= 1) row.focusable = false;
        return row;
    }

    internal VisualElement Activate(int id)
    {
        ClientAchievementData data = items.FirstOrDefault(a => a.id == id); if (data == null) return null;
        // Activating the already-selected multi-tier achievement toggles the collapse. Trace:
        // first call opens the tiers, second sets tiersCollapsed true, third sets it false again.
        // A different id always opens uncollapsed, and single-tier achievements never set
        // tiersActivated.
        tiersCollapsed = id == selected && tiersActivated && !tiersCollapsed; tiersActivated = data.TierCount > 1;
        selected = id;
        foreach (VisualElement row in list.Children()) row.EnableInClassList("ach-pc-selected", row.name == "achievement-" + id);
        RenderDetail();
        // Returns the milestone path only while it is shown; otherwise null.
        return GetOpenTiers(id);
    }

    /// <summary>
    /// Looks up the milestone path by the name RenderDetail gives it, so this depends on
    /// RenderDetail having run for the current selection.
    /// </summary>
    internal VisualElement GetOpenTiers(int id) { return id == selected && tiersActivated && !tiersCollapsed ? detail.Q("achievements-pc-milestones") : null; }

    private void RenderDetail()
    {
        CollectionText.Unbind(detail); detail.Clear();
        ClientAchievementData data = items.FirstOrDefault(a => a.id == selected);
        if (data == null) { detail.Add(Text(() => CollectionText.Localize("ui.achievements.select", "Select an achievement to view its milestones."), "no-data-label")); return; }
        VisualElement identity = new VisualElement { name = "achievements-pc-identity" };
        identity.Add(Icon(data, "ach-pc-detail-icon"));
        VisualElement text = new VisualElement(); text.AddToClassList("ach-pc-identity-info");
        Label name = Text(() => data.GetDisplayName(), "ach-pc-detail-name");
        name.name = "achievements-pc-name"; text.Add(name);
        VisualElement facts = new VisualElement(); facts.AddToClassList("ach-pc-facts");
        Label rarity = Text(() => AchievementHelpers.GetRarityName(data.rarity), "ach-pc-rarity");
        rarity.style.color = Rarity(data); facts.Add(rarity);
        facts.Add(Text(() => $" · {AchievementHelpers.GetCategoryName(data.category)} · {data.currentTier} / {data.TierCount}", "ach-pc-detail-meta"));
        text.Add(facts);
        identity.Add(text); detail.Add(identity);
        Label description = Text(() => data.GetDisplayDescription(), "ach-pc-description");
        description.name = "achievements-pc-description"; detail.Add(description);
        // While collapsed, only the identity block and description are shown.
        if (tiersCollapsed) return;
        VisualElement path = milestones(data, tiersActivated);
        path.name = "achievements-pc-milestones";
        // ToList snapshots the matches before the loop moves elements. Each tier-name label is
        // pulled out of its tier-summary and made the first child of tier-info.
        foreach (var summary in path.Query(className: "tier-info").ToList())
        {
            var label = summary.Q(className: "tier-summary").Q<Label>(className: "tier-name");
            label.RemoveFromHierarchy(); summary.Insert(0, label);
        }
        detail.Add(path);
    }

    private VisualElement Icon(ClientAchievementData data, string css)
    {
        VisualElement iconElement = new VisualElement { pickingMode = PickingMode.Ignore };
        iconElement.AddToClassList(css);
        // The real icon shows when the achievement is unlocked or not secret; otherwise the lock
        // sprite hides it.
        if (data.IsUnlocked || data.secretLevel == AchievementSecretLevel.None) AtlasIcon.Set(iconElement, icon(data.iconName), true);
        else AtlasIcon.SetUi2(iconElement, "inventory_pilot_lock");
        return iconElement;
    }

    private static Label Text(Func<string> text, string css)
    {
        // The text delegate is called for the initial text and tooltip; CollectionText then keeps
        // the delegate for later updates.
        Label label = new Label(text()) { pickingMode = PickingMode.Ignore, tooltip = text() };
        CollectionText.Set(label, text); CollectionText.Tooltip(label, text); label.AddToClassList(css);
        return label;
    }
    private static Color Rarity(ClientAchievementData data) { ColorUtility.TryParseHtmlString(AchievementHelpers.GetRarityColor(data.rarity), out Color color); return color; }
    private float Token(string name, float fallback)
    { return document.customStyle.TryGetValue(new CustomStyleProperty<float>(name), out float value) ? value : fallback; }
    private void OnGeometry(GeometryChangedEvent evt) { Layout(); }
    /// <summary>
    /// Clearing lastScale makes the scale comparison in Layout fail, forcing a full recalculation
    /// with the new style values.
    /// </summary>
    private void OnStyle(CustomStyleResolvedEvent evt) { lastScale = 0f; Layout(); }
    internal void RefreshLayout() { Layout(); }
    /// <summary>
    /// A null overlay means the view never counts as closed, so polling never pauses.
    /// </summary>
    private bool Closed() { return overlay != null && (overlay.style.display == DisplayStyle.None || KeptWindow.IsHidden(overlay)); }
    /// <summary>
    /// The poll pauses itself here; only OnVisibility resumes it.
    /// </summary>
    private void Poll() { if (Closed()) schedule.Pause(); else Layout(); }
    private void OnVisibility(VisualElement root, bool visible) { if (visible && root == overlay) schedule.Resume(); }
    private void OnNotice(VisualElement root) { if (root == document) Layout(); }

    private void Layout()
    {
        RenderTexture unitySurface = settings.targetTexture;
        // When the panel renders into a texture, that texture is the viewport and its whole rect
        // is treated as safe; otherwise the screen and its safe area are used.
        Vector2 viewport = unitySurface != null ? new Vector2(unitySurface.width, unitySurface.height) : new Vector2(Screen.width, Screen.height);
        Rect safe = unitySurface != null ? new Rect(Vector2.zero, viewport) : Screen.safeArea;
        // Returns early until layout has resolved a positive, finite width, which also keeps the
        // division below from producing infinity.
        if (viewport.x <= 0f || document.layout.width <= 0f || !float.IsFinite(document.layout.width)) return;
        // Physical pixels per panel unit, for example a 1920-wide viewport over a 960-wide
        // document gives 2.
        float scale = viewport.x / document.layout.width;
        float minimumTouch = UiScale.TouchFloor(scale);
        SizeActions(minimumTouch);
        // The screen and safe-area geometry is rewritten only when the viewport, safe area or
        // scale changed.
        if (viewport != lastViewport || safe != lastSafe || !Mathf.Approximately(scale, lastScale))
        {
            lastViewport = viewport; lastSafe = safe; lastScale = scale;
            document.EnableInClassList("achievements-pc-small", minimumTouch > 52f);
            screen.style.bottom = screen.style.right = StyleKeyword.Auto;
            screen.style.width = viewport.x / scale; screen.style.height = viewport.y / scale;
            safeArea.style.left = safe.xMin / scale; safeArea.style.right = (viewport.x - safe.xMax) / scale;
            // Screen.safeArea measures y from the bottom, so the top inset is viewport height
            // minus yMax. With height 1080, yMax 1040 and scale 2, top is 40 / 2 = 20.
            safeArea.style.top = (viewport.y - safe.yMax) / scale; safeArea.style.bottom = safe.yMin / scale;
            PanelWindowSizing.Place(panel, new Rect(Vector2.zero, safe.size / scale), safe.size / scale);
        }
        VisualElement notifications = document.Q("achievement-notification-container");
        if (notifications == null) return;
        // gap and pad come from custom style properties with these defaults, and actualPad
        // converts pad into panel units.
        float gap = Token("--achpc-gap", 12f), pad = Token("--achpc-pad", 24f), actualPad = pad / scale;
        VisualElement overlayElement = document.Q("achievement-overlay");
        bool open = overlayElement.resolvedStyle.display != DisplayStyle.None && overlayElement.resolvedStyle.opacity > 0f;
        VisualElement filters = document.Q(className: "achievement-filters");
        Vector2 filterBottom = safeArea.WorldToLocal(new Vector2(filters.worldBound.xMax, filters.worldBound.yMax));
        float panelRight = safeArea.WorldToLocal(panel.worldBound.max).x;
        // While the overlay is visible, notifications sit below the filters and to the right of
        // the panel; otherwise they sit actualPad from the corner.
        float top = open ? filterBottom.y + gap : actualPad;
        float right = open ? safeArea.layout.width - panelRight + pad : actualPad;
        // Styles are written only when the value differs, so repeated polls leave them unchanged.
        if (float.IsFinite(top) && !Mathf.Approximately(notifications.style.top.value.value, top)) notifications.style.top = top;
        if (float.IsFinite(right) && !Mathf.Approximately(notifications.style.right.value.value, right)) notifications.style.right = right;
    }

    private void SizeActions(float size)
    {
        // When there are no sort buttons yet, nothing is recorded, so a later call with the same
        // size still applies it.
        if (size == lastActionSize || sortButtons.childCount == 0) return;
        lastActionSize = size;
        SetActionMinimum(tabs, size);
        SetActionMinimum(sortButtons, size);
        // Each filter row gets the minimum height, and its Toggle gets the minimum width and
        // height.
        foreach (VisualElement row in document.Q(className: "filter-toggles").Children())
        {
            row.style.minHeight = size;
            Toggle toggle = row.Q<Toggle>();
            toggle.style.minWidth = toggle.style.minHeight = size;
        }
    }

    private static void SetActionMinimum(VisualElement row, float size)
    {
        foreach (VisualElement action in row.Children()) action.style.minWidth = action.style.minHeight = size;
    }

    public void Dispose()
    {
        // Undoes the constructor's subscriptions and stops the poll.
        schedule.Pause(); KeptWindow.VisibilityChanged -= OnVisibility; AchievementNotificationController.NoticeShown -= OnNotice;
        document.UnregisterCallback<GeometryChangedEvent>(OnGeometry); document.UnregisterCallback<CustomStyleResolvedEvent>(OnStyle);
    }
}
