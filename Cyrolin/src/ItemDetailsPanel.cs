/*
 * Builds an item details overlay that shows a material or item description in a content column,
 * next to a rail of action buttons. The rail comes from the linked ItemQuickView popup, with Back
 * and optional Close buttons added. Show or ShowBound store the shown data, popup and back
 * callback, then make the root visible. Hide and ReturnToPopup undo that, and ReturnToPopup also
 * calls the back callback. While the panel is open, a scheduled refresh runs every tick. It
 * rebuilds the rail whenever the popup's ActionsVersion changes and updates button sizing when the
 * display scale changes.
 */
using System;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class ItemDetailsPanel : IDisposable
{
    public const string Name = "Items/Info";
    public const string BoxName = "Items/Info/Box";
    public const string ContentName = "Items/DescriptionColumn";
    public const string RailName = "Items/Info/Rail";
    public const string CloseName = "Items/Info/Close";
    public const string BackName = "Items/Info/Back";
    public const string RailCloseName = "Items/Info/RailClose";
    private readonly VisualElement root;
    private readonly VisualElement content;
    private readonly VisualElement rail;
    private readonly ItemDescriptionView description = new ItemDescriptionView();
    private readonly MaterialsView materials = new MaterialsView();
    private readonly bool inspectingOtherPlayer;
    private readonly LocalizedVisualTree localization;
    private readonly IVisualElementScheduledItem refresh;
    private ItemQuickData shown;
    private ItemQuickView quick;
    private ItemDescriptionView attachedDescription;
    private Action back;
    private int? railVersion;
    public Action CloseAll;
    private float readingScale;
    private VisualElement readingRail;

    /// <summary>
    /// Creates the bare element tree. The constructor later finds the content, rail and close
    /// elements by these names, so renaming a constant changes both places together.
    /// </summary>
    public static VisualElement Build()
    {
        var panel = Element(Name, "inv-info");
        var box = Element(BoxName, "ll-panel-frame ll-v3-panel inv-info-box items-full-info");
        panel.Add(box);
        var body = Element(null, "inv-info-body"); box.Add(body);
        body.Add(Element(ContentName, "inv-info-content"));
        body.Add(Element(RailName, "inv-info-rail"));
        var head = Element(null, "inv-info-head"); box.Add(head);
        var close = new Button { name = CloseName };
        close.AddToClassList("inv-close");
        head.Add(close);
        return panel;
    }

    public ItemDetailsPanel(VisualElement host) : this(host, false) { }
    internal ItemDetailsPanel(VisualElement host, bool inspectingOtherPlayer)
    {
        this.inspectingOtherPlayer = inspectingOtherPlayer;
        root = Build();
        // Stores the panel on its root element, so code holding the element can reach this
        // instance.
        root.userData = this;
        root.style.display = DisplayStyle.None;
        root.AddToClassList("inv-window");
        root.AddToClassList("ll-scroll-v3");
        foreach (var sheet in ItemsWindowController.WindowSheets())
            root.styleSheets.Add(sheet);
        content = root.Q(ContentName);
        rail = root.Q(RailName);
        rail.RegisterCallback<GeometryChangedEvent>(
            _ => InventoryPresentation.SizeTouchButtons(rail));
        var close = root.Q<Button>(CloseName);
        InventoryPresentation.BindFlowClose(close, close.parent, 52f);
        close.clicked += ReturnToPopup;
        // Only presses that land on the root itself, the backdrop, return to the popup. Presses
        // inside the box target child elements and are ignored.
        root.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.target == root)
                ReturnToPopup();
        });
        host.Add(root);
        MenuTextStyles.Attach(root);
        // Runs again when the language changes. The rail is rebuilt at once. The shown data is
        // rebuilt from its material or item on a later tick, so the description text picks up the
        // new language. IsOpen is checked again there because the panel may close in between.
        localization = new LocalizedVisualTree(root, () =>
        {
            close.tooltip = L("ui.close", "Close");
            if (IsOpen)
                FillRail();
            if (IsOpen)
                root.schedule.Execute(() =>
                {
                    if (IsOpen)
                    {
                        shown = shown.IsMaterial ? ItemQuickData.BuildMaterial(shown.Material)
                            : ItemQuickData.Build(shown.Item, shown.Instance, ItemsGameData.Inventory);
                        InventoryFullDescriptionView.Apply(content, shown);
                        FillRail();
                    }
                });
        });
        close.tooltip = L("ui.close", "Close");
        // Every(0) repeats on each scheduler update. It is paused straight away and only resumed
        // by Show or ShowBound.
        refresh = root.schedule.Execute(() =>
        {
            if (!IsOpen)
                return;
            // Example: the rail was built at version 3 and the popup moves to 4, so the next tick
            // rebuilds it. With no popup, nothing is rebuilt.
            if (quick != null && railVersion != quick.ActionsVersion)
                FillRail();
            LayoutReadingSize();
        }).Every(0);
        refresh.Pause();
    }

    public VisualElement Root => root;
    internal bool RefreshScheduled => refresh.isActive;
    public bool IsOpen => root.style.display == DisplayStyle.Flex;
    /// <summary>
    /// Returns null while the panel is closed, even though the field still holds the last data.
    /// </summary>
    public ItemQuickData Shown => IsOpen ? shown : null;
    private static string L(string key, string fallback)
        => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    public void Show(ItemQuickData data, ItemQuickView popup, Action onBack)
    {
        // Data that is null, or a non-material entry missing Item or Instance, is ignored and the
        // panel is left unchanged.
        if (data == null || (!data.IsMaterial && (data.Item == null || data.Instance == null)))
            return;
        shown = data;
        quick = popup;
        back = onBack;
        // Releases any description that ShowBound moved in before this panel's own views take over
        // the content column.
        attachedDescription?.Hide();
        attachedDescription = null;
        description.Hide();
        materials.Hide();
        if (data.IsMaterial)
            materials.Show(data.Material, content);
        else if (inspectingOtherPlayer)
            description.ShowInspection(
                data.Item,
                data.Instance,
                content,
                ItemsGameData.Helper);
        else
            description.ShowReadOnly(data.Item, data.Instance, content, ItemsGameData.Helper);
        InventoryFullDescriptionView.Apply(content, data);
        FillRail();
        root.style.display = DisplayStyle.Flex;
        ItemsUiHost.SetMenuVisible(root, true);
        root.BringToFront();
        refresh.Resume();
    }
    /// <summary>
    /// Shows the caller's existing description view by moving it into the content column, instead
    /// of filling this panel's own view. Its actions element is hidden, so the rail is the only
    /// place actions appear.
    /// </summary>
    internal void ShowBound(ItemQuickData data, ItemDescriptionView model, ItemQuickView popup,
        Action onBack)
    {
        if (data == null || model?.Panel == null)
            return;
        shown = data;
        quick = popup;
        back = onBack;
        description.Hide();
        materials.Hide();
        attachedDescription = model;
        model.MoveTo(content);
        model.Panel.Q("Items/Description/Actions").style.display = DisplayStyle.None;
        InventoryFullDescriptionView.Apply(content, data);
        FillRail();
        root.style.display = DisplayStyle.Flex;
        ItemsUiHost.SetMenuVisible(root, true);
        root.BringToFront();
        refresh.Resume();
    }
    /// <summary>
    /// Skips the work when the panel has no scale yet, or when neither the scale nor the rail's
    /// first child has changed. Each FillRail creates a new first child, so a rebuilt rail is
    /// always resized.
    /// </summary>
    private void LayoutReadingSize()
    {
        float scale = root.panel?.scaledPixelsPerPoint ?? 0f;
        if (scale <= 0f || (scale == readingScale && readingRail == rail[0]))
            return;
        readingScale = scale;
        readingRail = rail[0];
        float touch = UiScale.TouchFloor(scale);
        foreach (VisualElement child in readingRail.Children())
            if (child is Button button)
            {
                button.style.minHeight = touch;
                // Example: at scale 2 the second size argument is 16 / 2 = 8.
                MenuTextStyles.SetFontSize(button, 20f, 16f / scale);
            }
        root.EnableInClassList("inv-info-small-scale", scale < 1f);
    }
    private void FillRail()
    {
        // The version is stored before the rail is built, so the refresh check compares against
        // the actions shown here.
        railVersion = quick?.ActionsVersion;
        rail.Clear();
        var buttons = quick != null ? quick.BuildRail() : new VisualElement();
        var back = new Button(ReturnToPopup) { name = BackName };
        back.text = L("ui.back", "Back");
        back.AddToClassList("inv-button");
        back.AddToClassList("ll-btn");
        back.AddToClassList("ll-v3-button");
        // Back always goes first. Close takes index 1 only when CloseAll is set.
        buttons.Insert(0, back);
        if (CloseAll != null)
        {
            // CloseAll is read when the button is clicked, not when it is built.
            var close = new Button(() => { Hide(); CloseAll?.Invoke(); }) { name = RailCloseName };
            close.text = L("ui.close", "Close");
            close.AddToClassList("inv-button");
            close.AddToClassList("ll-btn");
            close.AddToClassList("ll-v3-button");
            buttons.Insert(1, close);
        }
        rail.Add(buttons);
        InventoryPresentation.SizeTouchButtons(rail);
        LayoutReadingSize();
    }
    /// <summary>
    /// The IsOpen guard runs the back callback only once, even if both the backdrop and a button
    /// are pressed.
    /// </summary>
    private void ReturnToPopup()
    {
        if (!IsOpen)
            return;
        Hide();
        back?.Invoke();
    }

    public void Hide()
    {
        // The refresh is paused before the open check, so it stops even when the panel is already
        // hidden.
        refresh.Pause();
        if (!IsOpen)
            return;
        ItemsUiHost.SetMenuVisible(root, false);
        description.Hide();
        materials.Hide();
        attachedDescription?.Hide();
        attachedDescription = null;
        root.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Hides first so all views are released, then disposes the localization hook and views, and
    /// finally detaches the root from its host.
    /// </summary>
    public void Dispose()
    {
        Hide();
        localization.Dispose();
        description.Dispose();
        materials.Dispose();
        root.RemoveFromHierarchy();
    }

    /// <summary>
    /// The class string is split on single spaces, one class per word. A null name leaves the
    /// element unnamed.
    /// </summary>
    private static VisualElement Element(string name, string classes)
    {
        var element = new VisualElement { name = name };
        foreach (string value in classes.Split(' '))
            element.AddToClassList(value);
        return element;
    }
}
