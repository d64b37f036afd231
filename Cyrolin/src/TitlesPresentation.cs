/*
 * Builds the runtime UI Toolkit views for the Titles and Title Shop windows: it restyles buttons,
 * adds caption labels, fills gem icons, applies safe-area insets and rebuilds title cards.
 * Initialize runs the desktop setup, attaches a single SelectorBindings to each root through a
 * weak table, rebinds the picker buttons, then calls Apply. SelectorBindings sizes the close
 * button and header whenever geometry changes, and also on every scheduler tick while KeptWindow
 * reports the window as visible. The picker overlay shows either the category tabs or the rarity
 * filters, and closing it refreshes the picker captions to match the active selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Runtime views for the item-screen Titles and Title Shop windows.</summary>
public static class TitlesPresentation
{
    /// <summary>
    /// Weak keys tie each bindings object to its root's lifetime, and GetValue creates one per
    /// root, so calling Initialize again reuses the existing bindings.
    /// </summary>
    static readonly ConditionalWeakTable<VisualElement, SelectorBindings> Selectors = new ConditionalWeakTable<VisualElement, SelectorBindings>();
    /// <summary>
    /// Static DPI used for phone layouts that render into a target texture; it is shared by every
    /// bindings instance.
    /// </summary>
    static float closeCaptureDpi;

    sealed class SelectorBindings
    {
        readonly VisualElement root;
        readonly Dictionary<Button, Action> callbacks = new Dictionary<Button, Action>();
        readonly PanelSettings settings;
        readonly Button closeButton;
        readonly Button categoryPicker;
        readonly Button rarityPicker;
        readonly List<Button> categories;
        readonly List<Button> rarities;
        readonly IVisualElementScheduledItem scaleWatch;
        float watchedScale;
        float watchedInherited;
        /// <summary>
        /// Last inputs used by LayoutClose; the -1 defaults make the first call run, because the
        /// DPI it computes is never negative.
        /// </summary>
        float closePixels = -1f;
        float closeDpi = -1f;
        float closeHeader = -1f;
        float closeSpace = -1f;

        public SelectorBindings(VisualElement root, PanelSettings settings)
        {
            this.root = root;
            this.settings = settings;
            categoryPicker = root.Q<Button>("category-picker"); rarityPicker = root.Q<Button>("rarity-picker");
            categories = root.Query<Button>(null, "category-tab").ToList(); rarities = root.Query<Button>(null, "rarity-filter-button").ToList();
            // Any root resize re-evaluates the large-PC profile, re-anchors the overlay and
            // re-lays out the close button.
            root.RegisterCallback<GeometryChangedEvent>(_ => { UpdateProfile(); Anchor(); LayoutClose(); });
            root.Q(null, "titles-header")?.RegisterCallback<GeometryChangedEvent>(_ => LayoutClose());
            closeButton = root.Q<Button>("close-button");
            closeButton?.RegisterCallback<GeometryChangedEvent>(_ => LayoutClose());
            watchedScale = settings != null ? settings.scale : 0;
            watchedInherited = ReadInheritedScale();
            // Polls the panel scale each tick but starts paused; visibility events decide when it
            // runs.
            scaleWatch = root.schedule.Execute(WatchPanelScale).Every(0);
            scaleWatch.Pause();
            root.RegisterCallback<AttachToPanelEvent>(_ => ListenKeptWindow());
            // Detaching drops the static event handler, so the static event no longer holds these
            // bindings, and stops polling.
            root.RegisterCallback<DetachFromPanelEvent>(_ => { KeptWindow.VisibilityChanged -= OnKeptWindow; scaleWatch.Pause(); });
            // A root already in a panel gets no AttachToPanelEvent for that attach, so it
            // subscribes now.
            if (root.panel != null) ListenKeptWindow();
            UpdateProfile(); LayoutClose();
        }

        /// <summary>
        /// Returns the smaller absolute axis of the close button's parent world scale, e.g. (0.8,
        /// -1.2) gives 0.8; with no parent the scale is 1.
        /// </summary>
        float ReadInheritedScale()
        {
            var parent = closeButton?.parent;
            if (parent == null) return 1f;
            Vector3 scale = parent.worldTransform.lossyScale;
            return Mathf.Min(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
        }

        void ListenKeptWindow()
        {
            // Removing before adding keeps a single subscription when attach events repeat.
            KeptWindow.VisibilityChanged -= OnKeptWindow; KeptWindow.VisibilityChanged += OnKeptWindow;
            if (KeptWindow.IsHidden(root)) scaleWatch.Pause(); else ResumeScaleWatch();
        }

        void OnKeptWindow(VisualElement window, bool visible)
        {
            // Ignores events for windows that neither are nor contain this root.
            if (window == null || (window != root && !window.Contains(root))) return;
            if (visible && !KeptWindow.IsHidden(root)) ResumeScaleWatch(); else scaleWatch.Pause();
        }

        void ResumeScaleWatch()
        {
            scaleWatch.Resume();
            // Checks at once so a change made while paused is applied without waiting for the next
            // tick.
            WatchPanelScale();
        }

        void WatchPanelScale()
        {
            float scale = settings != null ? settings.scale : 0;
            float inherited = ReadInheritedScale();
            // Approximately absorbs float noise so small jitter does not trigger a relayout.
            if (Mathf.Approximately(scale, watchedScale) && Mathf.Approximately(inherited, watchedInherited)) return;
            watchedScale = scale; watchedInherited = inherited;
            LayoutClose();
        }

        void LayoutClose()
        {
            var close = root.Q<Button>("close-button"); var header = root.Q(null, "titles-header");
            if (close == null || header == null) return;
            // DPI is 0 off phone; on phone, target-texture rendering uses the static capture DPI
            // instead of the screen's.
            float dpi = UiScale.Phone ? (settings != null && settings.targetTexture != null ? closeCaptureDpi : Screen.dpi) : 0;
            // The negated comparison also catches NaN, so any NaN, negative or infinite DPI
            // becomes 0.
            if (!(dpi > 0f) || float.IsInfinity(dpi)) dpi = 0;
            var target = settings != null ? settings.targetTexture : null;
            float captureWidth = target != null ? target.width : Screen.width;
            var viewport = root.panel?.visualTree;
            // Device pixels per panel unit, e.g. a 1920-wide capture over a 960-wide visual tree
            // gives 2; before the first layout it falls back to UiScale.PanelScale.
            float panelScale = viewport != null && viewport.layout.width > 0 ? captureWidth / viewport.layout.width : UiScale.PanelScale(captureWidth);
            Vector3 inherited = close.parent.worldTransform.lossyScale;
            // Multiplying by the smaller inherited axis yields the close button's effective pixel
            // scale.
            float pixels = panelScale * Mathf.Min(Mathf.Abs(inherited.x), Mathf.Abs(inherited.y));
            float headerHeight = header.layout.height;
            float space = PanelScaleControl.HeaderSpace(close);
            // Exact comparison skips repeat work, and it stops the style writes below from
            // retriggering GeometryChanged without end.
            if (pixels == closePixels && dpi == closeDpi && headerHeight == closeHeader && space == closeSpace) return;
            closePixels = pixels; closeDpi = dpi; closeHeader = headerHeight; closeSpace = space;
            // The returned metric is used below as the close slot's side length and as the
            // header's content height.
            float metric = InventoryPresentation.LayoutClose(close, pixels, dpi, 52f);
            // Header minimum height is that metric plus vertical padding and borders, so the
            // button always fits.
            header.style.minHeight = metric + header.resolvedStyle.paddingTop + header.resolvedStyle.paddingBottom + header.resolvedStyle.borderTopWidth + header.resolvedStyle.borderBottomWidth;
            var confirmation = root.Q("purchase-confirmation");
            // Keeps the purchase confirmation directly under the header.
            if (confirmation != null) confirmation.style.top = headerHeight;
            // Centers the button vertically, e.g. header 70 with 1px borders and metric 52 gives
            // (70-2-52)/2 = 8; the result is never below 0.
            float chromeY = Mathf.Max((headerHeight - header.resolvedStyle.borderTopWidth - header.resolvedStyle.borderBottomWidth - metric) / 2f, 0);
            // The close button either sits in its own wrapper or directly in the header, and each
            // case reserves space differently.
            if (close.parent != header)
            {
                close.parent.style.width = close.parent.style.height = metric;
                close.parent.style.top = chromeY;
                var identity = header.Q(null, "titles-identity");
                if (identity != null) identity.style.marginRight = metric + PanelScaleControl.HeaderSpace(close) + 8f;
            }
            else
            {
                close.style.top = chromeY; close.style.right = 8f;
                var currency = header.Q(null, "currency-section");
                // Reserves the right edge for the button, e.g. metric 52, space 4 and padding 12
                // give 8+52+4+8-12 = 60, never below 0.
                if (currency != null) currency.style.marginRight = Mathf.Max(
                    8f + metric + PanelScaleControl.HeaderSpace(close) + 8f - header.resolvedStyle.paddingRight, 0);
            }
        }

        void UpdateProfile()
        {
            var target = settings != null ? settings.targetTexture : null;
            int width = target != null ? target.width : Screen.width, height = target != null ? target.height : Screen.height;
            // The large-PC class applies only when the width exceeds 2400 and the height exceeds
            // 1080.
            root.parent?.EnableInClassList("titles-pc-large", width > 2400 && height > 1080);
        }

        public void Bind()
        {
            // Unhooks the previous handlers so repeated Bind calls do not stack clicks; the
            // queries run fresh to pick up rebuilt buttons.
            foreach (var pair in callbacks) pair.Key.clicked -= pair.Value;
            callbacks.Clear();
            Add(root.Q<Button>("category-picker"), () => Open(true));
            Add(root.Q<Button>("rarity-picker"), () => Open(false));
            Add(root.Q<Button>("titles-picker-close"), Close);
            foreach (Button tab in root.Query<Button>(null, "category-tab").ToList()) Add(tab, Close);
            foreach (Button filter in root.Query<Button>(null, "rarity-filter-button").ToList()) Add(filter, Close);
        }

        void Add(Button button, Action action)
        {
            if (button == null) return;
            button.clicked += action;
            // Each button can be registered once per Bind; a second Add for the same button makes
            // the dictionary throw.
            callbacks.Add(button, action);
        }

        void Open(bool category)
        {
            // The shop uses a differently named rarity container, so that name is the fallback.
            var tabs = root.Q("category-tabs"); var rarity = root.Q("rarity-filters") ?? root.Q("shop-rarity-filters");
            if (tabs != null) tabs.style.display = category ? DisplayStyle.Flex : DisplayStyle.None;
            if (rarity != null) rarity.style.display = category ? DisplayStyle.None : DisplayStyle.Flex;
            // The title reads Category for the category picker, Rarity in the shop, and Show
            // titles in the titles window.
            CollectionText.Set(root.Q<Label>("titles-picker-title"), () => category ? CollectionText.Localize("ui.collections.category", "Category") : root.name == "title-shop-root" ? CollectionText.Localize("ui.collections.rarity", "Rarity") : CollectionText.Localize("ui.collections.show.titles", "Show titles"));
            Anchor();
            root.Q("titles-picker-overlay").RemoveFromClassList("hidden");
        }

        void Anchor()
        {
            var bar = root.Q(null, "titles-selector-bar");
            if (bar == null || float.IsNaN(bar.worldBound.yMax)) return;
            // Desktop converts the selector bar's bottom through WorldToLocal so transforms count;
            // otherwise it subtracts world Y values; both remove the top border.
            root.Q("titles-picker-overlay").style.top = root.parent.ClassListContains("titles-desktop")
                ? root.WorldToLocal(new Vector2(bar.worldBound.xMin, bar.worldBound.yMax)).y - root.resolvedStyle.borderTopWidth
                : bar.worldBound.yMax - root.worldBound.yMin - root.resolvedStyle.borderTopWidth;
        }

        public void RefreshText()
        {
            // Shows the active tab's text, or the localized All when no tab is active.
            if (categoryPicker != null)
                SetPickerText(categoryPicker, CollectionText.Format("ui.titles.category", "Category: {0}  ▾", categories.FirstOrDefault(button => button.ClassListContains("active-tab"))?.text ?? CollectionText.Localize("ui.collections.all", "All")));
            if (rarityPicker != null)
                SetPickerText(rarityPicker, CollectionText.Format(root.name == "title-shop-root" ? "ui.titles.rarity" : "ui.titles.show", root.name == "title-shop-root" ? "Rarity: {0}  ▾" : "Show: {0}  ▾", rarities.FirstOrDefault(button => button.ClassListContains("active-filter"))?.text ?? CollectionText.Localize("ui.collections.all", "All")));
        }

        static void SetPickerText(Button button, string text)
        {
            button.text = text;
            // The overlay caption must mirror the button text, because Chrome makes the button's
            // own text transparent.
            var caption = button.Q<Label>("Titles/ButtonCaption");
            if (caption != null) caption.text = text;
        }

        void Close()
        {
            root.Q("titles-picker-overlay").AddToClassList("hidden");
            // A tab or filter click may have changed the active selection, so the picker labels
            // refresh on close.
            RefreshLocalizedText(root);
        }
    }

    public static void Initialize(VisualElement root, UIDocument document)
    {
        var settings = TitlesDesktopPresentation.Initialize(root, document);
        // Any titles screen not marked desktop is treated as phone.
        root.parent?.EnableInClassList("titles-phone", !root.parent.ClassListContains("titles-desktop"));
        Selectors.GetValue(root, value => new SelectorBindings(value, settings)).Bind();
        Apply(root);
    }

    public static void RefreshLocalizedText(VisualElement root)
    {
        if (Selectors.TryGetValue(root, out var bindings)) bindings.RefreshText();
        // Copies each button's text to its caption label so both stay in sync.
        foreach (Label label in root.Query<Label>("Titles/ButtonCaption").ToList())
            if (label.parent is Button button) label.text = button.text;
    }

    public static void Apply(VisualElement root)
    {
        RefreshLocalizedText(root);
        var screen = root.parent;
        // userData serves as a one-time flag, so the safe-area callback is registered only once
        // per screen.
        if (screen != null && screen.ClassListContains("titles-screen") && screen.userData == null && !screen.ClassListContains("titles-desktop"))
        {
            screen.userData = true;
            screen.RegisterCallback<GeometryChangedEvent>(_ => ApplySafeArea(screen, Screen.safeArea, new Vector2(Screen.width, Screen.height)));
            ApplySafeArea(screen, Screen.safeArea, new Vector2(Screen.width, Screen.height));
        }
        var buttons = root.Query<Button>();
        foreach (Button button in buttons.ToList())
        {
            // Face buttons and panel-scale controls keep their own look; the close button gets
            // only a tooltip.
            if (button.ClassListContains("titles-button-face") || button.name.StartsWith("panel-scale-", StringComparison.Ordinal)) continue;
            if (button.name == "close-button") { CollectionText.Tooltip(button, () => CollectionText.Localize("ui.collections.close", "Close")); continue; }
            Label caption = button.Q<Label>("Titles/ButtonCaption");
            if (caption == null)
            {
                // Ignoring picking lets clicks on the caption reach the button.
                caption = new Label(button.text){ name = "Titles/ButtonCaption", pickingMode = PickingMode.Ignore};
                caption.AddToClassList("titles-button-caption");
                button.Add(caption);
            }
            else caption.text = button.text;
            bool selectedTab = button.ClassListContains("active-tab") || button.ClassListContains("active-filter");
            bool main = button.ClassListContains("title-equip-button") || button.ClassListContains("confirm-button");
            // Active tabs, active filters, equip and confirm buttons are styled as primary.
            button.EnableInClassList("titles-primary", selectedTab || main);
            Chrome(button, selectedTab, main);
        }
        foreach (VisualElement icon in root.Query(null, "gem-icon").ToList()) SetGemIcon(icon);
        foreach (VisualElement icon in root.Query(null, "gem-icon-small").ToList()) SetGemIcon(icon);
    }

    internal static void Chrome(Button button, bool selectedTab, bool main = false)
    {
        if (button == null) return;
        button.AddToClassList("ll-btn"); button.AddToClassList("ll-v3-button");
        button.EnableInClassList("ll-tab-selected", selectedTab);
        button.EnableInClassList("ll-btn-main", main);
        // Clear text color hides the built-in label, leaving only the caption visible.
        button.style.color = Color.clear;
        Button face = button.Q<Button>("Titles/ButtonFace");
        if (face != null) face.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Regroups a title card: the name and header go into a heading, followed by the description,
    /// and the group is inserted as the card's first child before Apply restyles it.
    /// </summary>
    public static void Card(VisualElement card)
    {
        var words = new VisualElement();
        words.AddToClassList("title-words");
        var header = card.Q(null, "title-card-header");
        var heading = new VisualElement();
        heading.AddToClassList("title-card-heading");
        var name = card.Q<Label>(null, "title-name-label");
        if (name != null) { CollectionText.Tooltip(name, () => name.text); heading.Add(name); }
        if (header != null)
        {
            var rarity = header.Q<Label>(null, "title-rarity-label");
            // The header copies the first rarity- class from the rarity label so it can be styled
            // by rarity.
            string rarityClass = rarity?.GetClasses().FirstOrDefault(value => value.StartsWith("rarity-"));
            if (rarityClass != null) header.AddToClassList(rarityClass);
            heading.Add(header);
        }
        words.Add(heading);
        // Only direct children are searched, and a hint label serves when there is no description.
        Label description = card.Children().OfType<Label>().FirstOrDefault(label => label.ClassListContains("title-description-label") || label.ClassListContains("title-hint-label"));
        if (description != null) { CollectionText.Tooltip(description, () => description.text); words.Add(description); }
        card.Insert(0, words);
        Apply(card);
    }


    /// <summary>
    /// Converts a bottom-left-origin safe rect into percent insets; for a 2400-high viewport with
    /// safe yMax 2300, top is 100*100/2400, about 4.17%.
    /// </summary>
    public static void ApplySafeArea(VisualElement screen, Rect safe, Vector2 viewport)
    {
        if (screen == null || viewport.x <= 0f || viewport.y <= 0f) return;
        // The desktop handler takes over whenever it reports it applied the area.
        if (TitlesDesktopPresentation.ApplySafeArea(screen, safe, viewport)) return;
        screen.style.left = Length.Percent(100f * safe.xMin / viewport.x);
        screen.style.right = Length.Percent(100f * (viewport.x - safe.xMax) / viewport.x);
        screen.style.top = Length.Percent(100f * (viewport.y - safe.yMax) / viewport.y);
        screen.style.bottom = Length.Percent(100f * safe.yMin / viewport.y);
    }

    static void SetGemIcon(VisualElement element)
    {
        // Passes a null icon when the resources database instance is missing.
        var db = list_of_resourcesDB.instance;
        AtlasIcon.Set(element, db?.getItemIcon(7701), true);
    }

}
