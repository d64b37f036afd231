using System;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

// Reward chooser: a modal listing rewards that stays open until the player
// EXPLICITLY picks one, or until its owner goes away. There is NO dismiss/skip/close
// affordance: the backdrop only swallows pointer input, there is no close button and
// no Escape/Back binding. UI-only — every server reward path is untouched and remains
// the sole authority. Each reward is named and shown next to its icon or item tile;
// all text is localized.
public sealed class InstanceRewardChoice : MonoBehaviour
{
    public const string RootName = "InstanceReward/Root";
    public const string RowName = "InstanceReward/Row";
    public const string PickName = "InstanceReward/Pick";

    // Ceiling for the chooser's own sorting order; documents at or above it are
    // ignored when stacking.
    private const float MaxSortingOrder = 199f;

    // At most one reward chooser is open at a time.
    private static InstanceRewardChoice instance;

    // Panel settings for this chooser; created here unless the caller supplies
    // them (then the caller owns their lifetime).
    private UnityEngine.UIElements.PanelSettings settings;
    private UnityEngine.UIElements.VisualElement root;
    private UnityEngine.UIElements.VisualElement safeArea;
    private UnityEngine.UIElements.Label title;
    private RewardItemPreview preview;
    private System.Func<bool> keepOpen;
    private bool consumed;
    private bool ownsSettings;

    // Viewport size and safe area: from the render target when there is one,
    // otherwise from the screen.
    private Vector2 viewportPixels;
    private Rect safeAreaPixels;

    private readonly List<(Entry entry, Label name, Button pick)> textRows = new List<(Entry entry, Label name, Button pick)>();
    private readonly List<Button> itemSlots = new List<Button>();

    private static readonly Color PanelColor = new Color32(11, 39, 59, 255);
    private static readonly Color GoldColor = new Color32(216, 183, 106, 255);
    private static readonly Color QuietColor = new Color32(53, 91, 114, 255);
    private static readonly Color TextColor = new Color32(234, 240, 245, 255);

    public static Entry FromReward(InventoryItem reward, ObjectHelper owner, bool best)
    {
        Item def = owner.ItemDatabase.FetchItemByID(reward.itemID);
        string rarityColor = owner.Inventory.getItemRarityColor(
            reward.itemUpgrade, reward.itemMods.Count, def.ItemID);
        // The rarity color and upgrade suffix are fixed when the entry is made; only the localized
        // name is looked up again on each display. Example: upgrade 3 appends "+3", upgrade 0
        // appends nothing.
        string localizationKey = "item.name." + def.ItemID;
        string suffix = reward.itemUpgrade > 0 ? "+" + reward.itemUpgrade : "";
        return new Entry
        {
            ResolveName = () => rarityColor + "[" + LocalizationManager.Localize(localizationKey) + "]"
                + suffix,
            Item = reward,
            Owner = owner,
            Best = best,
        };
    }

    // Root element of the open chooser, or null.
    public static VisualElement CurrentRoot => instance != null ? instance.root : null;

    public struct Entry
    {
        public string Name;
        // When set, evaluated per display (localization switches rename in place);
        // Name is the fallback.
        public System.Func<string> ResolveName;
        public Sprite Icon;
        public bool Best;
        public InventoryItem Item;
        public ObjectHelper Owner;
    }

    // keepOpen: caller declares whether the modal's owner still stands. If not,
    // the prompt closes without firing the pick.
    public static void Show(IReadOnlyList<Entry> entries, System.Action<int> pick,
        System.Func<bool> keepOpen = null, PanelSettings settingsOverride = null)
    {
        // Null or empty input shows nothing and leaves an already open chooser untouched, because
        // Hide is not reached.
        if (entries == null || entries.Count == 0)
        {
            return;
        }
        Hide();

        var host = new GameObject("InstanceRewardChoice");
        var controller = host.AddComponent<InstanceRewardChoice>();
        // The static is set before Build, because the click guard compares against it.
        instance = controller;
        controller.keepOpen = keepOpen;
        controller.ownsSettings = settingsOverride == null;
        controller.settings = settingsOverride ?? ItemsUiHost.CreateSettings();
        // Configure the viewport FIRST so the tree builds at its true viewport size.
        controller.ApplyViewport();
        if (controller.ownsSettings)
        {
            // Owned settings stack one above the highest other document that is
            // below the ceiling, never past the ceiling.
            float above = 0f;
            foreach (var other in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                if (other.panelSettings != null
                    && other.panelSettings.sortingOrder < MaxSortingOrder)
                {
                    above = Mathf.Max(above, other.panelSettings.sortingOrder);
                }
            }
            // Stacks one above the highest other document below the ceiling. With others at 10 and
            // 250, the 250 is ignored and the order becomes 11. With one at 198.5 it becomes 199,
            // and it never goes past 199.
            controller.settings.sortingOrder = Mathf.Min(above + 1f, MaxSortingOrder);
        }
        var document = host.AddComponent<UIDocument>();
        document.panelSettings = controller.settings;
        controller.root = controller.Build(document.rootVisualElement, entries, pick);
        // Subscriptions come after Build, so RefreshText always finds the title and rows. Cleanup
        // removes both.
        LocalizationManager.LocalizationChanged += controller.RefreshText;
        ItemsUiFlags.DetailedSlotsChanged += controller.RefreshSlots;
        Debug.Log($"[INSTANCE_REWARD] shown options={entries.Count}");
    }

    public static void Hide()
    {
        if (instance == null)
        {
            return;
        }
        instance.Close();
    }

    // Tears the chooser down: after a pick, on Hide, or when the owner is gone.
    private void Close()
    {
        Cleanup();
        Destroy(gameObject);
    }

    /// <summary>
    /// Disabling the host tears the chooser down for good; enabling it again does not restore it.
    /// </summary>
    private void OnDisable()
    {
        // Detach even when the host is disabled or destroyed without a pick.
        Cleanup();
    }

    // Idempotent: Close, OnDisable and OnDestroy may all run it. Detaches every
    // subscription the reward chooser registered.
    private void Cleanup()
    {
        // Marks the chooser spent, so Update never closes it again and pick handlers return early.
        consumed = true;
        LocalizationManager.LocalizationChanged -= RefreshText;
        ItemsUiFlags.DetailedSlotsChanged -= RefreshSlots;
        preview?.Dispose();
        preview = null;
        // Hide the root at once so no stale root stays visible until destroy.
        if (root != null)
        {
            root.style.display = DisplayStyle.None;
            root.SetEnabled(false);
            root.pickingMode = PickingMode.Ignore;
        }
        // The static keeps the last instance until destroy fires; clear only if it
        // is still this one.
        if (instance == this)
        {
            instance = null;
        }
    }

    // With a render target the safe area is the whole target; otherwise it is the
    // screen's safe area.
    private Rect ReadSafeArea(Vector2 pixels)
    {
        return settings.targetTexture != null ? new Rect(Vector2.zero, pixels)
            : Screen.safeArea;
    }

    // Reads the viewport and safe area, configures the panel scale, and re-places
    // the safe-area overlay and reward tiles.
    private void ApplyViewport()
    {
        RenderTexture target = settings.targetTexture;
        viewportPixels = target != null
            ? new Vector2(target.width, target.height)
            : new Vector2(Screen.width, Screen.height);
        safeAreaPixels = ReadSafeArea(viewportPixels);
        UiScale.ConfigureViewport(settings, viewportPixels, safeAreaPixels);
        PlaceSafeArea();
        RefreshSlots();
    }

    // Insets the safe-area overlay, converting pixels to panel units.
    private void PlaceSafeArea()
    {
        if (safeArea == null)
        {
            return;
        }
        float scale = settings.scale;
        // Dividing by the panel scale turns screen pixels into panel units.
        safeArea.style.left = safeAreaPixels.xMin / scale;
        safeArea.style.right = (viewportPixels.x - safeAreaPixels.xMax) / scale;
        // Screen.safeArea measures from the bottom-left, so the top inset is height minus yMax.
        // Example: viewport 2400 px high, yMax 2300, scale 2 gives top = 100 / 2 = 50 units.
        safeArea.style.top = (viewportPixels.y - safeAreaPixels.yMax) / scale;
        safeArea.style.bottom = safeAreaPixels.yMin / scale;
    }

    // Tracks viewport and safe-area changes, and closes without a pick once
    // keepOpen reports that the owner is gone.
    private void Update()
    {
        RenderTexture target = settings != null ? settings.targetTexture : null;
        Vector2 pixels = target != null
            ? new Vector2(target.width, target.height)
            : new Vector2(Screen.width, Screen.height);
        // A rotation or notch change can move the safe area without resizing the viewport, so both
        // are compared.
        if (settings != null && (pixels != viewportPixels
            || ReadSafeArea(pixels) != safeAreaPixels))
        {
            ApplyViewport();
        }
        // When keepOpen is null, the chooser closes only through a pick or Hide.
        if (!consumed && keepOpen != null && !keepOpen())
        {
            Debug.Log("[INSTANCE_REWARD] closed: owner gone");
            Close();
        }
    }

    // Touch floor in panel units. DpiOverride replaces the engine dpi when set;
    // -1 = engine dpi (phones only).
    public static float DpiOverride = -1f;

    private float TouchUnits()
    {
        // A scale of zero or less, or missing settings, counts as 1 so the division below stays
        // finite.
        float scale = settings != null && settings.scale > 0f ? settings.scale : 1f;
        // Any override of 0 or more wins over the engine dpi, even on non-phones.
        float pixels = DpiOverride >= 0f ? DpiOverride : (UiScale.Phone ? Screen.dpi : 0f);
        // The dpi floor is 48 points at the 160 dpi baseline, in panel units. Example: 480 dpi at
        // scale 2 gives 48 * 480 / 160 / 2 = 72 units. With dpi 0 (unknown, non-phone, or an
        // override of 0) only TouchSize applies.
        return Mathf.Max(RewardItemPresentation.TouchSize(scale),
            pixels > 0f ? 48f * pixels / 160f / scale : 0f);
    }

    private VisualElement Build(VisualElement parent, IReadOnlyList<Entry> entries,
        System.Action<int> pick)
    {
        float touch = TouchUnits();
        var rootElement = new VisualElement { name = RootName, pickingMode = PickingMode.Position };
        foreach (StyleSheet sheet in ItemsWindowController.WindowSheets())
        {
            // Only these three named sheets are applied; other window sheets are skipped.
            if (sheet != null && (sheet.name == "_tokens" || sheet.name == "_components"
                || sheet.name == "_patterns"))
            {
                rootElement.styleSheets.Add(sheet);
            }
        }
        rootElement.AddToClassList("ll-font-regular");
        rootElement.style.position = Position.Absolute;
        rootElement.style.left = rootElement.style.top = rootElement.style.right = rootElement.style.bottom = 0;
        rootElement.style.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
        // The backdrop stops pointer events so input never reaches what lies
        // behind the modal.
        rootElement.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
        rootElement.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation());
        parent.Add(rootElement);

        // Safe-area overlay that centers the card; it takes no pointer input itself.
        safeArea = new VisualElement
        {
            name = "InstanceReward/SafeArea",
            pickingMode = PickingMode.Ignore,
        };
        safeArea.AddToClassList("ll-safe-area");
        safeArea.style.justifyContent = Justify.Center;
        safeArea.style.alignItems = Align.Center;
        rootElement.Add(safeArea);
        PlaceSafeArea();
        preview = new RewardItemPreview(safeArea, null, null);

        // A fixed-width modal (560 units, at most 94% of the area), height to
        // content, centered: it never resizes with reward count.
        var panel = new VisualElement
        {
            name = "InstanceReward/Card",
            pickingMode = PickingMode.Position,
        };
        panel.AddToClassList("ll-scroll-v3");
        panel.style.width = 560;
        panel.style.maxWidth = Length.Percent(94);
        panel.style.maxHeight = Length.Percent(94);
        panel.style.paddingLeft = panel.style.paddingRight = panel.style.paddingTop = panel.style.paddingBottom = 12;
        panel.style.backgroundColor = PanelColor;
        Border(panel, GoldColor, 1f);
        safeArea.Add(panel);

        title = MakeLabel(ArmoryLocalizationHelper.LocalizeWithFallback("ui.autogen.Rewards", "Rewards"), 28);
        title.name = "InstanceReward/Title";
        title.AddToClassList("ll-font-bold");
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.marginBottom = 8;
        title.style.flexShrink = 0;
        panel.Add(title);

        // Reward list: its own scroll view, so every row stays reachable when
        // the list is longer than the card.
        var listScroll = new ScrollView(ScrollViewMode.Vertical);
        // Shrinks to fit the card; names wrap instead of widening it.
        listScroll.style.flexShrink = 1;
        listScroll.style.flexGrow = 0;
        listScroll.AddToClassList("ll-scroll-v3-body");
        panel.Add(listScroll);

        var buttons = new System.Collections.Generic.List<Button>();
        for (int i = 0; i < entries.Count; i++)
        {
            // Copies the loop variable, so each click reports its own row rather than the final
            // count.
            int index = i;
            Entry entry = entries[i];
            var row = new VisualElement { name = RowName };
            row.style.flexShrink = 0;
            // Row height is the touch size plus the 6-unit top and bottom padding.
            row.style.minHeight = touch + 12f;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 8;
            row.style.paddingTop = row.style.paddingBottom = 6;
            row.style.paddingLeft = row.style.paddingRight = 6;
            Border(row, entry.Best ? GoldColor : QuietColor, 1f);

            // Real item tile for a reward item; a bare sprite only when there is
            // no item.
            VisualElement icon;
            if (entry.Item != null)
            {
                icon = BuildRewardSlot(entry, touch);
            }
            else
            {
                icon = new VisualElement();
                icon.name = "InstanceReward/Icon";
                icon.pickingMode = PickingMode.Ignore;
            }
            var slot = icon;
            // Bare sprites get a fixed 48-unit box; item tiles are sized from the touch value
            // instead.
            if (entry.Item == null) { slot.style.width = 48; slot.style.height = 48; if (entry.Icon != null) { slot.style.backgroundImage = new StyleBackground(entry.Icon); } }
            slot.style.flexShrink = 0;
            slot.style.marginRight = 10;
            row.Add(slot);

            // Wrapping name block: auto height grows the row; rich text carries
            // the rarity color.
            var name = MakeLabel(entry.ResolveName != null ? entry.ResolveName() : entry.Name, 18);
            name.name = "InstanceReward/Name";
            // MakeLabel turns rich text off; names turn it back on so the rarity color markup
            // renders.
            name.enableRichText = true;
            name.style.flexGrow = 1;
            name.style.flexShrink = 1;
            // A zero minimum width lets the name shrink below its text width and wrap instead of
            // pushing the button out.
            name.style.minWidth = 0;
            row.Add(name);

            var selectButton = new Button { name = PickName };
            selectButton.text = ArmoryLocalizationHelper.LocalizeWithFallback("ui.select", "Select");
            selectButton.style.height = touch;
            selectButton.style.minHeight = touch;
            selectButton.style.flexShrink = 0;
            // The button is at least 96 units wide, and never narrower than the touch size.
            selectButton.style.minWidth = Mathf.Max(96f, touch);
            MenuTextStyles.SetFontSize(selectButton, 18f, 16f);
            selectButton.style.color = TextColor;
            selectButton.style.borderLeftWidth = selectButton.style.borderRightWidth = selectButton.style.borderTopWidth = selectButton.style.borderBottomWidth = 0;
            selectButton.style.unitySliceScale = 0.5f;
            InventoryPresentation.Sprite(selectButton, "button");
            InventoryButtonFill.Apply(selectButton, PanelColor, 1f);
            selectButton.clicked += () =>
            {
                // Stops a second click in the same frame, or a click on a chooser that has been
                // replaced, from reporting another pick.
                if (consumed || instance != this)
                {
                    return;
                }
                // Every select button is disabled, not just the clicked one, so no other row can
                // still answer.
                foreach (var button in buttons)
                {
                    button.SetEnabled(false);
                }
                // The explicit answer is the ONLY path out: close first, then report the pick.
                Close();
                pick?.Invoke(index);
            };
            buttons.Add(selectButton);
            textRows.Add((entry, name, selectButton));
            row.Add(selectButton);
            listScroll.Add(row);
        }
        return rootElement;
    }

    // Real inventory tile for a reward item; tapping it opens the item preview.
    private Button BuildRewardSlot(Entry entry, float touch)
    {
        Button slot = RewardItemPresentation.ItemTile(entry.Item, entry.Owner);
        RewardItemPresentation.SizeTile(slot, touch, false);
        // The preview shows the tapped tile's own item.
        slot.clicked += () => preview.Show(slot, entry.Item, null);
        itemSlots.Add(slot);
        return slot;
    }

    // Resizes the reward tiles to the current touch size.
    private void RefreshSlots()
    {
        float touch = TouchUnits();
        foreach (Button slot in itemSlots)
        {
            RewardItemPresentation.SizeTile(slot, touch, false);
        }
    }

    // Re-localizes the title, names and buttons when the language changes.
    private void RefreshText()
    {
        title.text = ArmoryLocalizationHelper.LocalizeWithFallback("ui.autogen.Rewards", "Rewards");
        foreach (var row in textRows)
        {
            row.name.text = row.entry.ResolveName != null
                ? row.entry.ResolveName() : row.entry.Name;
            row.pick.text = ArmoryLocalizationHelper.LocalizeWithFallback("ui.select", "Select");
        }
    }

    private static Label MakeLabel(string text, int size)
    {
        // Non-interactive: labels never consume pointer input.
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.enableRichText = false;
        MenuTextStyles.SetFontSize(label, size, 16f);
        label.style.color = TextColor;
        label.style.whiteSpace = WhiteSpace.Normal;
        return label;
    }

    private static void Border(VisualElement element, Color color, float width)
    {
        element.style.borderTopColor = element.style.borderBottomColor = element.style.borderRightColor = element.style.borderLeftColor = color;
        element.style.borderTopWidth = element.style.borderBottomWidth = element.style.borderRightWidth = element.style.borderLeftWidth = width;
    }

    // Destroys the panel settings only when this chooser created them.
    private void OnDestroy()
    {
        Cleanup();
        // Settings supplied by a caller are left for the caller to destroy.
        if (ownsSettings && settings != null)
        {
            Destroy(settings);
        }
    }
}

// Shared presentation of inventory items and materials as tiles in reward views.
internal static class RewardItemPresentation
{
    internal const string TileName = "Rewards/ItemSlot";

    internal static float TouchSize(float scale)
    {
        return InventoryPresentation.TouchTargetSize(scale);
    }

    internal static InventoryItem PreviewInstance(int id, int quantity)
    {
        // Zero upgrade, no mods and the given quantity; only the id and count vary.
        return new InventoryItem(id, 0, new System.Collections.Generic.List<int>(),
            0, quantity, 0, 0, 0, string.Empty);
    }

    internal static Button ItemTile(InventoryItem item, ObjectHelper owner, Sprite fallback = null)
    {
        // The definition is missing when there is no owner or database.
        Item definition = owner?.ItemDatabase == null
            ? null : owner.ItemDatabase.FetchItemByID(item.itemID);
        Button tile = InventoryGridView.BuildTile(item, TileName, _ => definition,
            uid => uid != 0 && owner?.Inventory?.locked_items_UID?.Contains(uid) == true, null);
        // The fallback sprite is used only when no definition was found.
        if (definition == null && fallback != null)
        {
            PixelPetShopArt.Set(ArmoryIconHelper.GetItemIconForeground(tile), fallback);
        }
        tile.AddToClassList("items-bag-tile");
        return tile;
    }

    internal static Button MaterialTile(Sprite icon, int quantity)
    {
        Button tile = InventoryGridView.BuildCountTile(TileName, icon, quantity, "Items/Tile/Count");
        tile.AddToClassList("items-bag-tile");
        return tile;
    }

    // Tile outer width only; the tile presentation owns its inner geometry.
    internal static void SizeTile(VisualElement tile, float width, bool material)
    {
        // Zero, negative, NaN or infinite widths leave the tile unsized. For mounted tiles, the
        // geometry callback sizes them once the host has a real layout.
        if (width <= 0f || !float.IsFinite(width))
        {
            return;
        }
        tile.style.width = width;
        tile.style.flexShrink = 0;
        InventoryTilePresentation.ApplyFlow(tile, true, material, false, null, 0f);
    }

    // Mounts a non-interactive tile into a host and keeps it sized to the host.
    internal static void MountDecorative(VisualElement host, Button tile, bool material)
    {
        // Clearing first leaves only this tile in the host, so the lookup by TileName in
        // ResizeTile finds it.
        host.Clear();
        host.style.backgroundImage = new StyleBackground(StyleKeyword.None);
        host.style.backgroundColor = Color.clear;
        host.style.borderLeftWidth = host.style.borderRightWidth = host.style.borderTopWidth = host.style.borderBottomWidth = 0;
        host.style.alignItems = Align.Center;
        host.style.justifyContent = Justify.Center;
        tile.focusable = false;
        tile.pickingMode = PickingMode.Ignore;
        host.Add(tile);
        // Unregistering first means mounting into the same host again keeps a single resize
        // handler.
        host.UnregisterCallback<GeometryChangedEvent>(ResizeTile);
        host.RegisterCallback<GeometryChangedEvent>(ResizeTile);
        // The tile stays square within the host: its width is the smaller host side.
        SizeTile(tile, Mathf.Min(host.layout.width, host.layout.height), material);
    }

    private static void ResizeTile(GeometryChangedEvent evt)
    {
        Button tile = ((VisualElement)evt.currentTarget).Q<Button>(TileName);
        if (tile != null)
        {
            SizeTile(tile, Mathf.Min(evt.newRect.width, evt.newRect.height),
                !(tile.userData is InventoryItem));
        }
    }
}
