/*
 * Shows reward notices in a card at the top right of a UI Toolkit layer and auto-dismisses each
 * after five seconds. Entries are queued in notices of at most four, and one notice is shown at a
 * time; a 33 ms scheduled Tick drives the countdown bar and label. Layout turns the screen safe
 * area into layout units, chooses compact or normal spacing, and rebuilds the rows when sizes
 * change. FitPage then drops entries from the page until the card fits, and Dismiss shows the
 * dropped entries as the next page. Opening an item preview freezes the countdown, and
 * EndInspection adds the frozen time to the deadline.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Short stackable item/currency reward list.</summary>
public sealed class RewardNotificationView : System.IDisposable
{
    public const string CardName = "Rewards/Notification";
    public const string CloseName = "Rewards/Close";
    /// <summary>
    /// Lifetime of one page in seconds, in the same units as the clock (realtime seconds by
    /// default).
    /// </summary>
    const double Duration = 5.0;
    static readonly Color PanelColor = new Color32(11, 39, 59, 255);
    static readonly Color GoldColor = new Color32(216, 183, 106, 255);
    static readonly Color TextColor = new Color32(234, 240, 245, 255);
    static readonly Color MutedColor = new Color32(170, 191, 206, 255);
    static readonly Color DividerColor = new Color32(39, 70, 87, 255);
    /// <summary>
    /// Localizes a key and falls back to the given English text.
    /// </summary>
    static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    /// <summary>
    /// Origin is a function so the source text can be evaluated again after a language change;
    /// Entries holds one to four entries with positive amounts.
    /// </summary>
    sealed class Notice { public Func<string> Origin; public List<RewardNotificationEntry> Entries; }
    readonly Queue<Notice> pending = new Queue<Notice>();
    readonly VisualElement root, card, rows, fill, header, footer;
    readonly Label origin, remaining, waiting;
    readonly Button close;
    readonly Func<double> clock;
    readonly IVisualElementScheduledItem timer;
    readonly RewardItemPreview preview;
    readonly VisualElement previewBounds;
    /// <summary>
    /// Clock time when a preview opened; while set, Tick measures time left from this moment, so
    /// the countdown stands still.
    /// </summary>
    double? inspectionStartedAt;
    readonly LocalizedVisualTree localization;
    Notice active;
    /// <summary>
    /// Absolute clock time at which the current page closes.
    /// </summary>
    double deadline;
    /// <summary>
    /// Time left saved by Suspend and turned back into a deadline by Resume.
    /// </summary>
    double remainingDuration;
    bool disposed, compact, suspended = false;
    /// <summary>
    /// Safe area and screen size in pixels, as last passed to SetViewport.
    /// </summary>
    Rect safe;
    Vector2 pixels;
    /// <summary>
    /// Cached measurements; Layout compares them with fresh values to decide whether the rows must
    /// be rebuilt.
    /// </summary>
    float lastWidth, lastHeight, availableHeight, pageWidth, slotSize = RewardItemPresentation.TouchSize(1f);
    /// <summary>
    /// pageStart indexes the first displayed entry of the active notice and pageCount is how many
    /// follow it on this page.
    /// </summary>
    int pageStart, pageCount;
    /// <summary>
    /// -1 forces the next Tick to rewrite the countdown label.
    /// </summary>
    double displayedSecond = -1;
    /// <summary>
    /// A non-negative value replaces the DPI that LayoutClose would otherwise read from the screen.
    /// </summary>
    float captureDpi = -1;

    public bool IsVisible => !suspended && active != null;
    /// <summary>
    /// Counts queued notices plus one if the active notice still has entries after this page; with
    /// 4 entries and a 3-entry page, 0 + 3 &lt; 4 adds one.
    /// </summary>
    public int PendingCount => pending.Count + (active != null && pageStart + pageCount < active.Entries.Count ? 1 : 0);

    public RewardNotificationView(VisualElement parent, Func<double> clock = null)
    {
        // Without a clock the view uses unscaled realtime, so the countdown keeps running while
        // game time is paused.
        this.clock = clock ?? (() => Time.realtimeSinceStartupAsDouble);
        root = new VisualElement { name = "Rewards/Layer", pickingMode = PickingMode.Ignore };
        foreach (StyleSheet sheet in ItemsWindowController.WindowSheets())
        {
            // Only these three named sheets are copied onto the layer.
            if (sheet != null && (sheet.name == "_tokens" || sheet.name == "_components" || sheet.name == "_patterns"))
                root.styleSheets.Add(sheet);
        }
        root.AddToClassList("ll-font-regular");
        UiPalette.Attach(root);
        root.style.position = Position.Absolute;
        // The layer covers its parent but ignores picking, so only the card catches pointer input.
        root.style.right = root.style.bottom = root.style.top = root.style.left = 0;
        parent.Add(root);
        card = new VisualElement { name = CardName, pickingMode = PickingMode.Position };
        card.style.position = Position.Absolute;
        TokenColor(card, "--guide-panel", PanelColor, color => card.style.backgroundColor = color);
        TokenColor(card, "--guide-gold", GoldColor,
            color => card.style.borderTopColor = card.style.borderBottomColor = card.style.borderRightColor = card.style.borderLeftColor = color);
        card.style.borderTopWidth = card.style.borderBottomWidth = card.style.borderRightWidth = card.style.borderLeftWidth = 1;
        card.style.display = DisplayStyle.None;
        // Stops pointer events at the card so elements behind it do not react to presses on it.
        card.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
        card.RegisterCallback<PointerUpEvent>(e => e.StopPropagation());
        root.Add(card);
        previewBounds = new VisualElement { pickingMode = PickingMode.Ignore };
        previewBounds.style.position = Position.Absolute;
        root.Add(previewBounds);
        preview = new RewardItemPreview(previewBounds, null, root);
        // Each change in card size lets FitPage check whether the page still fits.
        card.RegisterCallback<GeometryChangedEvent>(_ => FitPage());

        header = new VisualElement { name = "Rewards/Header", pickingMode = PickingMode.Ignore };
        header.style.flexShrink = 0;
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.marginBottom = 8;
        card.Add(header);
        VisualElement titles = new VisualElement { pickingMode = PickingMode.Ignore };
        titles.style.flexGrow = 1;
        titles.style.flexShrink = 1;
        titles.style.minWidth = 0;
        header.Add(titles);
        Label title = Text(L("ui.rewards.received", "Rewards received"), 18, true, "--guide-text");
        title.name = "Rewards/Title";
        titles.Add(title);
        origin = Text("", 16, false, "--guide-muted");
        origin.name = "Rewards/Origin";
        origin.style.marginTop = 4;
        titles.Add(origin);
        // The close button goes through Dismiss, which shows the next page or the next notice.
        close = new Button(Dismiss) { name = CloseName, tooltip = L("ui.rewards.dismiss", "Dismiss rewards") };
        header.Add(close);
        // Placeholder scale of zero until Layout knows the real pixel-to-layout ratio.
        LayoutClose(0);

        // Only the current page is measured and visible. Dismiss discards the
        // displayed page and builds the next page; it never calls ScrollTo,
        // reveals an overflowing reward, or snaps the current page back.
        rows = new VisualElement { name = "Rewards/Rows", pickingMode = PickingMode.Ignore };
        rows.style.flexShrink = 0;
        card.Add(rows);
        footer = new VisualElement { name = "Rewards/Footer", pickingMode = PickingMode.Ignore };
        footer.style.flexShrink = 0;
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.justifyContent = Justify.SpaceBetween;
        footer.style.marginTop = 12;
        remaining = Text("", 16, false, "--guide-muted");
        remaining.name = "Rewards/Remaining";
        footer.Add(remaining);
        waiting = Text("", 16, false, "--guide-muted");
        waiting.name = "Rewards/Waiting";
        footer.Add(waiting);
        card.Add(footer);
        VisualElement track = new VisualElement { name = "Rewards/Timer", pickingMode = PickingMode.Ignore };
        track.style.flexShrink = 0;
        track.style.height = 3;
        track.style.marginTop = 6;
        TokenColor(track, "--guide-divider", DividerColor, color => track.style.backgroundColor = color);
        card.Add(track);
        fill = new VisualElement { name = "Rewards/TimerFill", pickingMode = PickingMode.Ignore };
        fill.style.height = 3;
        TokenColor(fill, "--guide-gold", GoldColor, color => fill.style.backgroundColor = color);
        track.Add(fill);
        localization = new LocalizedVisualTree(root, RefreshLocalizedText);
        localization.Bind(title, "ui.rewards.received", "Rewards received");
        // Runs about thirty times a second; Suspend pauses it and Resume restarts it.
        timer = root.schedule.Execute(Tick).Every(33);
        // The root has no size at construction, so Layout returns early and reruns from this
        // callback once it has been measured.
        root.RegisterCallback<GeometryChangedEvent>(_ => Layout());
        SetViewport(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        // Rebuilds tiles when the detailed-slot setting changes; Dispose removes this handler.
        ItemsUiFlags.DetailedSlotsChanged += RefreshSlots;
    }

    /// <summary>
    /// Removes anything between angle brackets, so "&lt;b&gt;Chest&lt;/b&gt;" becomes "Chest"; null
    /// becomes an empty string.
    /// </summary>
    static string Plain(string value) => Regex.Replace(value ?? "", "<[^>]*>", "");
    static void TokenColor(VisualElement element, string token, Color fallback, Action<Color> apply)
    {
        var property = new CustomStyleProperty<Color>(token);
        void Apply()
        {
            // Uses the USS custom property when one resolves, otherwise the fallback color.
            apply(element.customStyle.TryGetValue(property, out Color color) ? color : fallback);
        }
        element.RegisterCallback<CustomStyleResolvedEvent>(_ => Apply());
        // Applies the fallback at once, so the element is colored before any style resolution.
        Apply();
    }
    static Label Text(string value, int size = 16, bool bold = false, string token = "--guide-text")
    {
        // Rich text is off because the tags were already stripped by Plain.
        Label label = new Label(Plain(value)) { pickingMode = PickingMode.Ignore, enableRichText = false };
        MenuTextStyles.SetFontSize(label, size, 16f);
        // Only the muted token gets the muted fallback; any other token falls back to the text
        // color.
        TokenColor(label, token, token == "--guide-muted" ? MutedColor : TextColor, color => label.style.color = color);
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom =
            label.style.paddingLeft = label.style.paddingRight = label.style.paddingTop = label.style.paddingBottom = 0;
        if (bold)
            label.AddToClassList("ll-font-bold");
        return label;
    }

    public void Enqueue(string source, IReadOnlyList<RewardNotificationEntry> entries)
    {
        EnqueueLocalized(() => source, entries);
    }

    /// <summary>
    /// Ends any inspection first, so preview time is added to the deadline before the remaining
    /// time is taken from it.
    /// </summary>
    public void Suspend()
    {
        if (disposed || suspended)
            return;
        EndInspection();
        suspended = true;
        // With a deadline of 12.0 and a clock of 10.5, 1.5 seconds are saved; with no active
        // notice a full Duration is saved.
        remainingDuration = active == null ? Duration : Math.Max(0, deadline - clock());
        timer.Pause();
        card.style.display = DisplayStyle.None;
    }

    public void Resume()
    {
        if (disposed || !suspended)
            return;
        suspended = false;
        if (active != null)
        {
            // Recomputes the deadline from now, so time spent suspended is not counted.
            deadline = clock() + remainingDuration;
            card.style.display = DisplayStyle.Flex;
        }
        timer.Resume();
        // Updates the bar at once and dismisses if nothing was left.
        Tick();
    }

    /// <summary>
    /// Skips null entries and entries whose amount is zero or less, and splits the rest into
    /// notices of four with the same origin: nine valid entries give notices of 4, 4 and 1.
    /// </summary>
    public void EnqueueLocalized(Func<string> source, IReadOnlyList<RewardNotificationEntry> entries)
    {
        if (disposed || entries == null)
            return;
        var valid = new List<RewardNotificationEntry>();
        foreach (var entry in entries)
        {
            if (entry == null || entry.Amount <= 0)
                continue;
            valid.Add(entry);
            if (valid.Count == 4)
            {
                pending.Enqueue(new Notice { Origin = source, Entries = valid });
                valid = new List<RewardNotificationEntry>();
            }
        }
        if (valid.Count > 0)
            pending.Enqueue(new Notice { Origin = source, Entries = valid });
        // A notice already on screen keeps its place; new notices wait in the queue.
        if (active == null)
            ShowNext();
        UpdateWaiting();
    }

    /// <summary>
    /// Pages always start with every entry of the notice; Layout and FitPage trim the page to what
    /// fits.
    /// </summary>
    void ShowNext()
    {
        EndInspection();
        if (pending.Count == 0)
        {
            active = null;
            card.style.display = DisplayStyle.None;
            return;
        }
        active = pending.Dequeue();
        pageStart = 0;
        pageCount = active.Entries.Count;
        deadline = clock() + Duration;
        // Resets the saved time as well, so a notice started while suspended gets the full five
        // seconds on Resume.
        remainingDuration = Duration;
        origin.text = Plain(active.Origin());
        // A notice can become active while suspended but stays hidden until Resume.
        card.style.display = suspended ? DisplayStyle.None : DisplayStyle.Flex;
        BuildRows();
        Layout();
        Tick();
        UpdateWaiting();
    }

    internal static string FormatAmountText(long amount)
    { return amount <= 0 ? string.Empty : "+" + amount.ToString("N0"); }

    void BuildRows()
    {
        EndInspection();
        // Unbinds the old labels before clearing them so the localization tree no longer refreshes
        // removed labels.
        localization.Unbind(rows);
        rows.Clear();
        // In compact layout with more than two entries, rows become 50% wide cells, two per line.
        bool columns = compact && pageCount > 2;
        rows.style.flexDirection = columns ? FlexDirection.Row : FlexDirection.Column;
        rows.style.flexWrap = columns ? Wrap.Wrap : Wrap.NoWrap;
        for (int offset = 0; offset < pageCount; offset++)
        {
            int index = pageStart + offset;
            RewardNotificationEntry entry = active.Entries[index];
            VisualElement row = new VisualElement { name = "Rewards/Row/" + offset, pickingMode = PickingMode.Ignore };
            row.RegisterCallback<GeometryChangedEvent>(_ => FitPage());
            row.style.flexShrink = 0;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.minHeight = compact ? 32 : 36;
            row.style.marginTop = offset == 0 ? 0 : (compact ? 6 : 8);
            if (columns)
            {
                row.style.width = Length.Percent(50);
                row.style.alignItems = Align.FlexStart;
                // In two columns the first two entries make up the top line, so neither gets a top
                // margin.
                row.style.marginTop = offset < 2 ? 0 : 8;
                // Gaps the left column from the right one.
                row.style.paddingRight = offset % 2 == 0 ? 12 : 0;
            }
            VisualElement icon;
            // Items and materials get clickable tiles that open the preview; any other entry gets
            // a plain icon.
            if (entry.Item != null || entry.Material != null)
            {
                var slot = entry.Material != null
                    ? RewardItemPresentation.MaterialTile(entry.Icon, entry.Material.Amount_held)
                    : RewardItemPresentation.ItemTile(entry.Item, ItemsGameData.Helper, entry.Icon);
                RewardItemPresentation.SizeTile(slot, slotSize, entry.Material != null);
                slot.clicked += () =>
                {
                    preview.Show(slot, entry.Item, entry.Material);
                    // Only the first open is recorded, so moving from one tile to another does not
                    // restart the measured time.
                    if (preview.IsOpen && !inspectionStartedAt.HasValue)
                        inspectionStartedAt = clock();
                };
                icon = slot;
            }
            else
            {
                icon = new Image { sprite = AtlasIcon.Resolve(entry.Icon), scaleMode = ScaleMode.ScaleToFit,
                    pickingMode = PickingMode.Ignore };
                icon.style.width = icon.style.height = columns ? 28 : 32;
            }
            icon.name = "Rewards/Icon/" + offset;
            icon.style.flexShrink = 0;
            icon.style.marginRight = columns ? 8 : 12;
            row.Add(icon);
            Label name = Text("", 16, false, "--guide-text");
            name.enableRichText = true;
            // Binds through a function so the name follows language changes; unlike the other
            // labels it keeps rich text.
            localization.Bind(name, () => entry.Name);
            name.name = "Rewards/Name/" + offset;
            name.style.flexGrow = 1;
            name.style.flexShrink = 1;
            name.style.minWidth = 0;
            string amount = FormatAmountText(entry.Amount);
            Label count = string.IsNullOrEmpty(amount) ? null : Text(amount, 16, true, "--guide-text");
            if (count != null)
            {
                count.name = "Rewards/Amount/" + offset;
                count.style.whiteSpace = WhiteSpace.NoWrap;
            }
            // In columns the amount sits under the name instead of beside it.
            if (columns)
            {
                VisualElement text = new VisualElement { pickingMode = PickingMode.Ignore };
                text.style.flexGrow = 1;
                text.style.flexShrink = 1;
                text.style.minWidth = 0;
                name.style.flexGrow = 0;
                text.Add(name);
                if (count != null)
                {
                    count.style.marginTop = 3;
                    text.Add(count);
                }
                row.Add(text);
            }
            else
            {
                row.Add(name);
                if (count != null)
                {
                    count.style.marginLeft = 12;
                    row.Add(count);
                }
            }
            rows.Add(row);
        }
    }

    public void SetViewport(Rect safeArea, Vector2 screenSize)
    {
        // Returns early only when the safe area, the screen size and the root size are all
        // unchanged.
        if (safe == safeArea && pixels == screenSize && lastWidth == root.layout.width && lastHeight == root.layout.height)
            return;
        safe = safeArea;
        pixels = screenSize;
        Layout();
    }

    void Layout()
    {
        float width = root.layout.width, height = root.layout.height;
        // Waits until the root has a finite positive size and a screen size is known.
        if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0 || height <= 0)
            return;
        if (pixels.x <= 0 || pixels.y <= 0)
            return;
        lastWidth = width;
        lastHeight = height;
        float layoutPerPixelX = width / pixels.x;
        float layoutPerPixelY = height / pixels.y;
        // Screen.safeArea has its origin at the bottom left, so the top and right insets come from
        // the far edges; with 960 layout units over 1920 pixels and safe.xMax 1840, the right
        // inset is 80 × 0.5 = 40.
        float right = Math.Max(height > 540 ? 16 : 12, (pixels.x - safe.xMax) * layoutPerPixelX);
        float top = Math.Max(height > 540 ? 16 : 12, (pixels.y - safe.yMax) * layoutPerPixelY);
        float left = Math.Max(12, safe.xMin * layoutPerPixelX);
        float bottom = Math.Max(height > 540 ? 16 : 12, safe.yMin * layoutPerPixelY);
        float usable = Math.Max(0, height - top - bottom);
        // Compact when 400 or fewer layout units of height are usable.
        bool compactNow = usable <= 400f;
        // Caps the card at 348 units in compact layout, else 388 for notices with more than two
        // entries and 368 otherwise.
        float maximum = compactNow ? 348f : ((active != null && active.Entries.Count > 2) ? 388f : 368f);
        float cardWidth = Math.Min(maximum, width - left - right);
        // Tile size follows the number of pixels per layout unit.
        float tile = RewardItemPresentation.TouchSize(pixels.x / width);
        // Approximate comparisons keep float noise from rebuilding the rows on every geometry
        // event.
        bool rebuild = compact != compactNow
            || !Mathf.Approximately(availableHeight, usable)
            || !Mathf.Approximately(pageWidth, cardWidth)
            || !Mathf.Approximately(slotSize, tile);
        compact = compactNow;
        availableHeight = usable;
        pageWidth = cardWidth;
        slotSize = tile;
        card.style.right = right;
        card.style.top = top;
        card.style.width = cardWidth;
        previewBounds.style.left = left;
        previewBounds.style.right = right;
        previewBounds.style.top = top;
        previewBounds.style.bottom = bottom;
        header.style.marginBottom = compact ? 6 : 8;
        footer.style.marginTop = compact ? 8 : 12;
        card.style.paddingLeft = card.style.paddingRight = compact ? 12 : 16;
        card.style.paddingTop = compact ? 10 : 12;
        card.style.paddingBottom = compact ? 8 : 10;
        LayoutClose(pixels.x / width);
        if (rebuild && active != null)
        {
            // Rebuilding puts every remaining entry on the page, so FitPage can trim again for the
            // new height.
            pageCount = active.Entries.Count - pageStart;
            BuildRows();
            UpdateWaiting();
        }
    }

    /// <summary>
    /// Removes one entry per pass; the rebuild fires new geometry events, which call this again
    /// until the card fits or one entry is left. With four entries, a 460-unit card and 400 usable
    /// units, the page drops to three and is measured again.
    /// </summary>
    void FitPage()
    {
        if (disposed || active == null || availableHeight <= 0 || pageCount <= 1)
            return;
        // Detached/first-frame rows report NaN or 0; keep the pending Layout
        // retry as the authority until every row has a measured height.
        foreach (VisualElement child in rows.Children())
        {
            float childHeight = child.layout.height;
            if (!float.IsFinite(childHeight) || childHeight <= 0)
                return;
        }
        float height = card.layout.height;
        // A 0.1-unit margin avoids trimming because of rounding.
        if (!float.IsFinite(height) || height <= availableHeight + 0.1f)
            return;
        pageCount--;
        BuildRows();
        UpdateWaiting();
    }

    void LayoutClose(float pixelsPerUnit)
    {
        // A NaN DPI fails the greater-than test and falls back to zero, as does a non-phone
        // screen.
        float dpi = captureDpi >= 0 ? captureDpi : (UiScale.Phone ? Screen.dpi : 0);
        if (!(dpi > 0) || float.IsInfinity(dpi))
            dpi = 0;
        InventoryPresentation.LayoutClose(close, pixelsPerUnit, dpi, 52f);
        close.style.marginLeft = 12;
    }

    void Tick()
    {
        if (disposed || suspended || active == null)
            return;
        if (!preview.IsOpen)
            EndInspection();
        // While inspecting, time left is measured from the inspection start: a deadline of 20 with
        // an inspection started at 17 holds at 3 seconds.
        double left = Math.Max(0, deadline - (inspectionStartedAt ?? clock()));
        fill.style.width = Length.Percent((float)(left / Duration * 100.0));
        // Rounds up, so 0.2 seconds shows as 1s; the label is rewritten only when this whole
        // number changes.
        double seconds = Math.Ceiling(left);
        if (displayedSecond != seconds)
        {
            displayedSecond = seconds;
            remaining.text = string.Format(L("ui.rewards.closesin", "Closes in {0}s"), seconds);
        }
        // Ending the time pages forward or shows the next notice, as the close button does.
        if (left <= 0)
            Dismiss();
    }

    void RefreshSlots()
    {
        // BuildRows also ends any inspection, which closes the preview.
        if (!disposed && active != null)
            BuildRows();
    }

    void EndInspection()
    {
        if (!inspectionStartedAt.HasValue)
            return;
        // Add the full focused time. Do not cap or reset: repeated focus on
        // successive rewards can legitimately keep the queue open for a long
        // time.
        deadline += clock() - inspectionStartedAt.Value;
        inspectionStartedAt = null;
        preview.Hide();
    }

    void RefreshLocalizedText()
    {
        // Forces Tick to rewrite the countdown in the new language.
        displayedSecond = -1;
        close.tooltip = L("ui.rewards.dismiss", "Dismiss rewards");
        if (active != null)
            origin.text = Plain(active.Origin());
        Tick();
        UpdateWaiting();
    }

    void UpdateWaiting()
    {
        waiting.text = PendingCount == 0 ? "" : string.Format(L("ui.rewards.more", "{0} more"), PendingCount);
    }

    /// <summary>
    /// Ignored while suspended. On the last page it moves to the next notice; otherwise the next
    /// page gets every remaining entry and a fresh five seconds, and FitPage trims it.
    /// </summary>
    public void Dismiss()
    {
        if (disposed || suspended || active == null)
            return;
        if (pageStart + pageCount >= active.Entries.Count)
        {
            ShowNext();
            return;
        }
        // Paginate and resume auto-dismiss, but never scroll or highlight a
        // partially hidden row beyond the fitted page.
        pageStart += pageCount;
        pageCount = active.Entries.Count - pageStart;
        EndInspection();
        deadline = clock() + Duration;
        BuildRows();
        Tick();
        UpdateWaiting();
    }

    /// <summary>
    /// A second call does nothing; removing the root takes the card and preview bounds out of the
    /// parent.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        ItemsUiFlags.DetailedSlotsChanged -= RefreshSlots;
        preview.Dispose();
        localization.Dispose();
        timer.Pause();
        pending.Clear();
        active = null;
        root.RemoveFromHierarchy();
    }
}
