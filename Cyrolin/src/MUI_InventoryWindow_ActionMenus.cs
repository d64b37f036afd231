using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A popup menu that hangs off a button in the inventory chrome. Each
/// caller turns its current selection into choices and lets the popup
/// toggle them open.
/// </summary>
public sealed class InventoryMenuPopup
{
    public const string PopupName = "Items/Menu";

    /// <summary>Choice row names are ChoicePrefix + Id.</summary>
    public const string ChoicePrefix = "Items/Menu/Choice/";

    private readonly VisualElement host, popup;
    private VisualElement anchor;
    private VisualElement pointerRoot;
    private IVisualElementScheduledItem placement;
    private const float SideMargin = 4f;
    private bool placedAbove;
    private readonly HashSet<VisualElement> geometrySources = new();

    public InventoryMenuPopup(VisualElement host)
    {
        this.host = host;
        popup = new VisualElement { name = PopupName };
        popup.AddToClassList("inv-menu");

        // Starts closed; detaching the popup closes it too.
        popup.style.display = DisplayStyle.None;
        popup.RegisterCallback<DetachFromPanelEvent>(evt => { if (evt.target == popup) Close(); });
        host.Add(popup);
    }

    public bool IsOpen => popup.style.display.value == DisplayStyle.Flex;
    public VisualElement Anchor => anchor;

    /// <summary>Build the popup from choices and open it under the button.</summary>
    public void Toggle(VisualElement button, IList<Choice> choices, bool filterPicker = false)
    {
        // A second press on the same button only closes. A press on another button closes the old
        // menu and opens on the new anchor.
        bool wasOpenHere = IsOpen && anchor == button;
        Close();
        if (wasOpenHere) return;

        anchor = button;
        placedAbove = false;
        popup.Clear();
        popup.EnableInClassList("inv-menu--filters", filterPicker);
        foreach (Choice c in choices)
        {
            Choice picked = c;
            // Closing before Run lets an action that opens a menu keep it open.
            Button row = new Button(() => { Close(); picked.Run?.Invoke(); })
            { name = ChoicePrefix + c.Id, text = c.Label };
            row.AddToClassList("inv-menu-row");
            row.EnableInClassList("inv-menu-row--on", c.Selected);
            if (c.UseTouchFloor && host.panel != null)
            {
                float floor = UiScale.TouchFloor(host.panel.scaledPixelsPerPoint);
                row.style.minHeight = floor;
                row.style.minWidth = floor;
            }
            popup.Add(row);
        }

        // Lay out first, place once, then reveal - so there's no
        // unplaced frame at (0, 0) to flicker.
        popup.style.visibility = Visibility.Hidden;
        popup.style.display = DisplayStyle.Flex;
        popup.BringToFront();
        ItemsUiHost.SetMenuVisible(popup, true);

        pointerRoot = ItemsUiHost.FindDocument(host)?.rootVisualElement ?? host;
        // TrickleDown on the document root sees every press before its target handles it, so
        // outside clicks dismiss even when consumed below.
        pointerRoot.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);

        // Host, bag and anchor share ancestors; the set registers each element once, so Close
        // removes every callback it added.
        ObserveGeometry(host);
        ObserveGeometry(host.Q("Items/Bag"));
        ObserveGeometry(anchor);
        popup.RegisterCallback<GeometryChangedEvent>(OnPopupGeometryChanged);
        SchedulePlacement();
    }

    public void Close()
    {
        // Pausing stops a pending placement from revealing a closed popup.
        placement?.Pause();
        placement = null;
        popup.UnregisterCallback<GeometryChangedEvent>(OnPopupGeometryChanged);
        foreach (VisualElement source in geometrySources)
        {
            source.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            source.UnregisterCallback<DetachFromPanelEvent>(OnSourceDetached);
        }
        geometrySources.Clear();
        popup.style.display = DisplayStyle.None;
        pointerRoot?.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
        pointerRoot = null;
        ItemsUiHost.SetMenuVisible(popup, false);
        anchor = null;
    }

    // Watch the source and each of its ancestors: a resize anywhere
    // repositions the popup, a detach closes it.
    private void ObserveGeometry(VisualElement source)
    {
        for (; source != null; source = source.parent)
            if (geometrySources.Add(source))
            {
                source.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
                source.RegisterCallback<DetachFromPanelEvent>(OnSourceDetached);
            }
    }

    private void OnSourceDetached(DetachFromPanelEvent evt)
    {
        // Each watched ancestor gets its own detach event; only that element leaving the panel
        // closes the menu.
        if (evt.target == evt.currentTarget) Close();
    }

    // Placement defers a frame, so it re-reads the live geometry when it
    // runs; the scheduled task collapses every wave to one placement.
    private void OnGeometryChanged(GeometryChangedEvent evt)
    {
        SchedulePlacement();
    }

    private void OnPopupGeometryChanged(GeometryChangedEvent evt)
    {
        // Place writes left and top, which fires this again as a pure move; reacting only to size
        // changes keeps placement from feeding itself.
        if (evt.oldRect.size != evt.newRect.size) SchedulePlacement();
    }

    private void SchedulePlacement()
    {
        if (!IsOpen || placement != null) return;
        // The handle is cleared before Place runs, so a geometry change caused by that placement
        // can schedule one more pass instead of being dropped.
        placement = popup.schedule.Execute(() => { placement = null; Place(); });
    }

    // A press inside the popup or on the element that opened it is handled
    // by their own clicks, which toggle it; anything else dismisses.
    private void OnPointerDown(PointerDownEvent evt)
    {
        // Contains is true for the element itself, so pressing the anchor is left to its own
        // click, which toggles.
        if (evt.target is VisualElement target &&
            (popup.Contains(target) || (anchor != null && anchor.Contains(target))))
        {
            return;
        }

        Close();
    }

    /// <summary>Under the anchor, right-aligned to it and clamped to the bag.</summary>
    private void Place()
    {
        if (anchor == null || popup.panel == null) return;

        Rect anchorRect = host.WorldToLocal(anchor.worldBound);
        VisualElement bag = host.Q("Items/Bag");
        Rect bounds = bag != null ? host.WorldToLocal(bag.worldBound) : host.contentRect;
        float width = popup.layout.width, height = popup.layout.height;
        // The negated test also rejects NaN. Before the first layout the popup stays hidden, and
        // its own size change reschedules placement.
        if (!(width > 0f) || !(height > 0f)) return;

        // With anchor xMax 300, width 120 and bag 0..400, left is Clamp(180, 8, 272) = 180. The
        // Max keeps the upper bound from falling under 8 when the popup is wider than the bag,
        // pinning it to the left edge.
        float left = Mathf.Clamp(anchorRect.xMax - width,
            bounds.xMin + 8f, Mathf.Max(bounds.xMin + 8f, bounds.xMax - width - 8f));

        // Hysteresis: only a real shortfall flips above (clearance beyond
        // the gap), and a placement that no longer fits remains flipped.
        float below = anchorRect.yMax + SideMargin;
        float space = bounds.yMax - 8f - below - height;
        // With SideMargin 4, a popup placed below flips only when space drops under 0, and a
        // flipped one returns only once space reaches 4. A space of 2 keeps whichever side it
        // already has.
        placedAbove = space < (placedAbove ? SideMargin : 0f);
        float top = placedAbove ? anchorRect.yMin - SideMargin - height : below;
        top = Mathf.Clamp(top,
            bounds.yMin + 8f, Mathf.Max(bounds.yMin + 8f, bounds.yMax - height - 8f));

        // Both paths reach here on layout events (geometry callback,
        // popup's deferred placement): assigning an unchanged style,
        // or Hidden while already Hidden, still walks the ancestor
        // chain invalidating style + layout - a per-layout-pass
        // writer amplifying whatever drives those passes.
        if (popup.style.left.keyword != StyleKeyword.Undefined || !Mathf.Approximately(popup.style.left.value.value, left))
            popup.style.left = left;
        if (popup.style.top.keyword != StyleKeyword.Undefined || !Mathf.Approximately(popup.style.top.value.value, top))
            popup.style.top = top;
        popup.style.visibility = Visibility.Visible;
    }

    /// <summary>One menu row.</summary>
    public readonly struct Choice
    {
        public readonly string Id, Label;
        public readonly bool Selected;
        public readonly Action Run;

        // Row gets at least the touch-size floor in both directions.
        public readonly bool UseTouchFloor;

        public Choice(string id, string label, bool selected, Action run,
            bool useTouchFloor = false)
        {
            Id = id;
            Label = label;
            Selected = selected;
            Run = run;
            UseTouchFloor = useTouchFloor;
        }
    }
}

public sealed class InventoryPinnedView
{
    public const string NameName = "Items/Equipped/Name";
    public const string SummaryName = "Items/Equipped/Summary";
    public const string PinnedButtonName = "Items/Armory";

    internal const float ReadingFontUnits = 18f;
    internal const float MinDesktopReadingPixels = 16f;

    private readonly Label nameLabel, summary;
    private readonly Button pinnedButton;
    /// <summary>
    /// Minimums are never negative, so -1 makes the first call always apply a font size.
    /// </summary>
    private float readingMinimum = -1f;

    public InventoryPinnedView(VisualElement window)
    {
        nameLabel = window.Q<Label>(NameName);
        nameLabel.pickingMode = PickingMode.Position;
        // Auto-crop ellipsis hid the tail of long names;
        // the tooltip on the full string is the fallback.
        MenuTooltipHost.Ask(nameLabel, true);
        summary = window.Q<Label>(SummaryName);
        pinnedButton = window.Q<Button>(PinnedButtonName);
    }

    private static string L(string key, string fallback) =>
        ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    public void Refresh(ItemQuickData selectedItem)
    {
        RefreshIdentity();
    }

    public void RefreshText()
    {
        pinnedButton.text = L("ui.inspection.stats", "Stats");
        pinnedButton.tooltip = pinnedButton.text;
        RefreshIdentity();
    }

    internal void SetReadingScale(bool phone)
    {
        float points = summary.panel?.scaledPixelsPerPoint ?? 0f;
        // At 2 scaled pixels per point the desktop minimum is 8 units. Phones, and labels not yet
        // in a panel, get 0.
        float minimum = !phone && points > 0f ? MinDesktopReadingPixels / points : 0f;
        if (Mathf.Approximately(readingMinimum, minimum)) return;
        readingMinimum = minimum;
        MenuTextStyles.SetFontSize(summary, ReadingFontUnits, readingMinimum);
    }

    private void RefreshIdentity()
    {
        PlayerStats stats = ItemsGameData.Stats;
        nameLabel.text = ItemsGameData.Nickname ?? string.Empty;
        nameLabel.tooltip = nameLabel.text;

        var parts = new List<string>();
        // A level of 0 or less is left out of the summary. With no parts at all the summary
        // becomes empty.
        if (stats != null && stats.PlayerLevel > 0)
            parts.Add(string.Format(L("ui.inventory.levelshort", "Lv. {0}"), stats.PlayerLevel));

        // A null stats yields class.any, so PlayerSelectedClass is never read from null. An
        // unlocalized class shows its raw name.
        string classKey = stats != null ? ClassKey(stats.PlayerSelectedClass) : "class.any";
        if (classKey != "class.any") parts.Add(L(classKey, stats.PlayerSelectedClass));
        if (stats != null) parts.Add(string.Format(L("ui.items.rebirth.line", "Rebirth {0}"), stats.Total_rebirths));
        summary.text = string.Join(" · ", parts);
    }

    internal static string ClassKey(string selectedClass)
    {
        switch (selectedClass)
        {
            case "Warrior": return "class.warrior";
            case "Archer": return "class.hunter";
            case "Mage": return "class.wizard";
            case "Support": return "class.paladin";
            // Unlisted or null class names fall to class.any, which hides the class part.
            default: return "class.any";
        }
    }
}
