/*
 * Lays out and restyles the settings panel for the current viewport, safe area and panel scale,
 * and handles the toast and key capture input. SetViewport is the main entry point. It insets Root
 * to the safe area and places the window and close buttons. It derives touch and tab sizes, sizes
 * every button and toggle, then calls ApplyPresentation. ApplyPresentation returns early while any
 * ancestor is hidden. Otherwise it syncs the HUD or PC controls and re-walks the element tree only
 * when a cached size input has changed. Tick expires the toast, and the capture handlers turn key
 * and navigation events into CompleteKeyCapture calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;
using Cyrolin.UI.Hud;

public sealed partial class SettingsView : IDisposable
{
    #region Layout constants

    private static readonly string[] ConnectionCaptions = { "Automatic", "TCP", "UDP" };
    /// <summary>
    /// Wraps each ApplyPresentation run so its cost shows in the Unity profiler under this name.
    /// </summary>
    private static readonly ProfilerMarker PresentationMarker = new("SettingsView.ApplyPresentation");
    private static readonly int[] DesktopFpsLimits = { 30, 60, 90, 120, 144, -1 };
    /// <summary>
    /// Each entry pairs a localization code with the text to show when that code has no
    /// translation.
    /// </summary>
    private static readonly (string Code, string Fallback)[] ScreenShakeChoices =
    {
        ("ui.settings.screen.shake.off", "Off"),
        ("ui.settings.screen.shake.low", "Low"),
        ("ui.settings.screen.shake.normal", "Normal")
    };
    /// <summary>
    /// Holds the list reference HudView exposes at type initialization, so settings shortcuts share
    /// the HUD's ordering.
    /// </summary>
    private static readonly IReadOnlyList<string> ShortcutIds = HudView.SettingsShortcutIds;

    #endregion

    #region Layout and coherence

    /// <summary>
    /// Root insets convert safe-area pixels to panel units by dividing by scale. Top uses pixels.y
    /// - safe.yMax because the safe rect's origin is bottom-left. Example: a 1920x1080 viewport
    /// with safe (0,0,1920,1000) at scale 2 gives top 40 and bottom 0.
    /// </summary>
    public void SetViewport(Vector2 pixels, Rect safe, float scale)
    {
        bool scaleChanged = panelScale != scale;
        bool viewportChanged = viewportPixels != pixels;
        panelScale = scale;
        viewportPixels = pixels;
        viewportSafe = safe;
        if (viewportChanged && category == "pc") localization.Refresh();
        Root.style.left = safe.xMin / scale;
        Root.style.right = (pixels.x - safe.xMax) / scale;
        Root.style.top = (pixels.y - safe.yMax) / scale;
        Root.style.bottom = safe.yMin / scale;
        // A non-negative captureDpi overrides Screen.dpi on phones, and desktops always get 0.
        var phoneDpi = phone ? (captureDpi >= 0f ? captureDpi : Screen.dpi) : 0f;
        // The negated comparison also maps NaN, zero and negative DPI to 0.
        if (!(phoneDpi > 0f)) phoneDpi = 0f;
        PanelWindowSizing.Place(window, new Rect(Vector2.zero, safe.size / scale), safe.size / scale);
        // Close buttons are re-laid out only when scale or DPI differs from the values cached by
        // LayoutCloses' last run.
        if (scale != closeScale || phoneDpi != closeDpi) LayoutCloses(scale, phoneDpi);
        LayoutQuickAccess(scale);
        // Keeps touch targets near 48 physical pixels: at scale 0.5 this is 96 panel units, never
        // below DESKTOP_DISPLAY_TARGET.
        touchHeight = Mathf.Max(DESKTOP_DISPLAY_TARGET, 48f / scale);
        languageTouchHeight = MenuLanguageControl.TargetSize(scale);
        // Width stays 210 until 136/scale exceeds it, which happens below a scale of about 0.648.
        tabWidth = Mathf.Max(210f, 136f / scale);
        // Forced so tab widths pick up a changed tabWidth even when the column count is unchanged.
        ApplyTabColumns(true);
        Root.EnableInClassList("settings-touch-expanded", scale < 1f);
        Root.EnableInClassList("settings-desktop-compact", !phone && scale < UiScale.MenuMin);
        if (category == "audio")
            page.Query<Slider>(null, TouchFloorClass).ForEach(FloorAudioSlider);
        // Walks every Button or Toggle except the two close buttons. Scale-control buttons become
        // fixed squares and skip all later sizing.
        foreach (var element in Root.Query<VisualElement>().ToList())
        {
            if (element is not (Button or UnityEngine.UIElements.Toggle) || element.name == "settings-close" || element.name == "settings-dismiss")
                continue;
            if (element.parent.ClassListContains("settings-scale-controls"))
            {
                var controlSize = ScaleControlSize;
                element.style.minHeight = controlSize;
                element.style.width = controlSize;
                continue;
            }
            element.style.minHeight = element.ClassListContains("settings-tab") ? TabHeight
                : element.ClassListContains("menu-language-choice") ? languageTouchHeight : touchHeight;
            if (element.ClassListContains(DesktopDisplayControlClass))
                SizeDesktopDisplayControl(element);
            if (element.ClassListContains(TouchFloorClass))
                FloorTouch(element);
            // && binds tighter than ||, so settings-option-number elements get this width whatever
            // their select classes.
            if (element.ClassListContains("settings-select") && !element.ClassListContains("settings-select-medium")
                || element.ClassListContains("settings-option-number"))
                element.style.minWidth = Mathf.Max(80f, touchHeight);
            // Minimap buttons are identified by their grandparent's class, not their own.
            if (element.parent?.parent?.ClassListContains("settings-minimap-row") == true)
                SizeMinimapButton(element);
            if (element.parent.ClassListContains("settings-np-order") || element.ClassListContains("settings-np-locked"))
                element.style.minWidth = touchHeight;
        }
        ApplyPresentation();
        // The nameplate preview image depends on panelScale, so it is regenerated only when the
        // scale actually changed.
        if (scaleChanged && category == "nameplates")
        {
            var image = page.Q<Image>("np-preview-tag");
            if (image != null)
                NameplatePreview.UpdateImage(image, source.Owner, previewSubject, panelScale);
        }
    }

    /// <summary>
    /// Sets width and height to the same floor, so the control is at least a square of
    /// UiScale.TouchFloor for this scale.
    /// </summary>
    private void FloorTouch(VisualElement element)
    {
        var touchFloor = UiScale.TouchFloor(panelScale);
        element.style.minWidth = element.style.minHeight = touchFloor;
    }

    private void SizeMinimapButton(VisualElement button)
    {
        // At scale 1 this is DESKTOP_DISPLAY_TARGET; at 0.8 it grows by 1.25x, rounded up to a
        // whole unit.
        var size = Mathf.Ceil(Mathf.Max(DESKTOP_DISPLAY_TARGET, DESKTOP_DISPLAY_TARGET / panelScale));
        button.style.minWidth = size;
        button.style.height = size;
    }

    /// <summary>
    /// Only desktop builds on the movement tab show this label; its text comes from source.
    /// </summary>
    private void RefreshMovementLabel()
    {
        if (phone || category != MovementTab) return;
        movementLabel = source.KeyboardMovementLabel;
        ShowMovementLabel();
    }

    private void ShowMovementLabel()
    {
        // Unchanged text is not reassigned, so repeated ApplyPresentation calls cost nothing here.
        if (movementLabelButton == null || movementLabelButton.text == movementLabel) return;
        movementLabelButton.text = movementLabelButton.tooltip = movementLabel;
    }

    /// <summary>
    /// Adapts the keybind-changed event signature to the parameterless refresh.
    /// </summary>
    private void MovementBindingChanged(string action, KeyBindEntry binding) => RefreshMovementLabel();

    /// <summary>
    /// Enabled state and the selected class are only written when they differ, so unchanged states
    /// cause no style change.
    /// </summary>
    private static void EnabledIfChanged(VisualElement element, bool enabled)
    {
        if (element != null && element.enabledSelf != enabled) element.SetEnabled(enabled);
    }

    private static void SelectedIfChanged(VisualElement element, bool selected)
    {
        if (element != null && element.ClassListContains("selected") != selected)
            element.EnableInClassList("selected", selected);
    }

    private void ApplyPresentation()
    {
        // Climbs from Root through its ancestors and stops all work if any is display:none. An
        // inline display value is used when one is set; otherwise the resolved style decides.
        for (var display = Root as VisualElement; display != null; display = display.parent)
        {
            var style = display.style.display;
            var displayStyle = style.keyword == StyleKeyword.Undefined ? style.value : display.resolvedStyle.display;
            if (displayStyle == DisplayStyle.None) return;
        }
        using var presentation = PresentationMarker.Auto();
        ShowMovementLabel();
        var hud = source.Hud;
        var liveHud = hud != null;
        if (category == "hud")
        {
            EnabledIfChanged(shareLayoutButton, liveHud);
            EnabledIfChanged(editLayoutButton, liveHud);
            for (var i = 0; i < shortcutButtons.Length; i++) EnabledIfChanged(shortcutButtons[i], liveHud);
            // Without a live HUD every minimap button is disabled, and button 1 is marked selected
            // by default.
            var minimapAvailable = hud?.SettingsMinimapSizeAvailable == true;
            var selectedMinimapSize = hud?.SettingsMinimapSize ?? 1;
            for (var i = 0; i < minimapButtons.Length; i++)
            {
                EnabledIfChanged(minimapButtons[i], minimapAvailable);
                SelectedIfChanged(minimapButtons[i], selectedMinimapSize == i);
            }
        }
        else if (category == "pc")
            RefreshWindowControls();
        ApplyPresentationChildrenIfChanged();
    }

    /// <summary>
    /// Re-walks the whole tree only when marked dirty or when scale, text factor or either touch
    /// height differs from the values last applied.
    /// </summary>
    private void ApplyPresentationChildrenIfChanged()
    {
        var textFactor = UiScale.TextFactor;
        if (!presentationChildrenDirty
            && panelScale == presentedPanelScale
            && textFactor == presentedTextFactor
            && touchHeight == presentedTouchHeight
            && languageTouchHeight == presentedLanguageTouchHeight)
            return;
        presentationChildrenDirty = false;
        presentedPanelScale = panelScale;
        presentedTextFactor = textFactor;
        presentedTouchHeight = touchHeight;
        presentedLanguageTouchHeight = languageTouchHeight;
        ApplyPresentationChildren(Root);
    }

    /// <summary>
    /// Compares window size, mode and monitor resolution with the last shown tuple. A monitor
    /// resolution change dismisses open UI and rebuilds the page. Other changes only re-enable the
    /// size control and refresh text.
    /// </summary>
    private void RefreshWindowControls()
    {
        var res = Screen.currentResolution;
        var current = (Screen.width, Screen.height, Screen.fullScreenMode, res.width, res.height);
        if (current == shownWindow) return;
        var resolutionChanged = shownWindow.Item4 != res.width || shownWindow.Item5 != res.height;
        shownWindow = current;
        if (resolutionChanged)
        {
            Dismiss();
            Refresh();
            return;
        }
        // Window size can only be chosen in windowed mode and when a windowed choice exists.
        windowSizeControl.SetEnabled(current.fullScreenMode == FullScreenMode.Windowed && hasWindowedChoice);
        localization.Refresh();
    }

    internal static string ModeLabel()
        => SettingsCopy.Text(Screen.fullScreenMode == FullScreenMode.Windowed ? "Windowed" : "Borderless");

    /// <summary>
    /// Splits phone tabs into pages. The gap is the first visible tab's bottom margin, and maxRows
    /// is at least 3. Example: height 400, gap 8, TabHeight 48 gives 7 rows; 10 tabs fit in two
    /// pages of 6, so tabsPerPage is 6 and pageCount is 2.
    /// </summary>
    private void ApplyTabPages()
    {
        var height = tabs.contentRect.height;
        if (height <= 0f || tabOrder.Count == 0) return;
        var gap = 0f;
        foreach (VisualElement child in tabs.Children())
        {
            if (child.resolvedStyle.display == DisplayStyle.None) continue;
            gap = child.resolvedStyle.marginBottom;
            break;
        }
        var maxRows = Mathf.Max(3, Mathf.FloorToInt((height + gap) / (TabHeight + gap)));
        var tabCount = tabOrder.Count;
        tabsPerPage = tabCount <= maxRows ? tabCount
            : tabCount <= 2 * (maxRows - 1) ? maxRows - 1 : maxRows - 2;
        // The page jumps to the selected tab only when asked. The flag is then cleared so later
        // layout passes keep the page the user chose.
        if (tabPageFollowsSelection && tabButtons.TryGetValue(category, out var selected))
            tabPage = tabOrder.IndexOf(selected) / tabsPerPage;
        tabPageFollowsSelection = false;
        var pageCount = (tabCount + tabsPerPage - 1) / tabsPerPage;
        // Clamping keeps the page valid if the tab count or row count shrank.
        tabPage = Mathf.Clamp(tabPage, 0, pageCount - 1);
        for (var i = 0; i < tabCount; i++)
            tabOrder[i].style.display = i / tabsPerPage == tabPage ? DisplayStyle.Flex : DisplayStyle.None;
        tabsPrevious.style.display = tabPage > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        tabsNext.style.display = tabPage < pageCount - 1 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void ShowSelectedTabPage()
    {
        if (!phone) return;
        tabPageFollowsSelection = true;
        ApplyTabPages();
    }

    /// <summary>
    /// Windows PCs use a fixed size. Phones never go below the touch floor, and other desktops
    /// never go below the display target in panel units.
    /// </summary>
    private float TabHeight
        => windowsPc ? DesktopControlSize
            : phone ? Mathf.Max(touchHeight, UiScale.TouchFloor(panelScale))
            : Mathf.Max(touchHeight, DESKTOP_DISPLAY_TARGET / panelScale);

    /// <summary>
    /// Phones page their tabs and always use one column. On desktop, two columns are used when the
    /// stacked tabs (count × (height + gap) − gap) exceed the container. Example: 12 tabs of 40
    /// with gap 4 need 524, so a 500-high container gets two columns.
    /// </summary>
    private void ApplyTabColumns(bool force)
    {
        if (phone) ApplyTabPages();
        var height = tabs.contentRect.height;
        var gap = tabs.childCount > 0 ? tabs[0].resolvedStyle.marginBottom : 0f;
        var columns = !phone && height > 0f && tabs.childCount * (TabHeight + gap) - gap > height ? 2 : 1;
        if (columns == tabColumns && !force) return;
        tabColumns = columns;
        Root.EnableInClassList("settings-tabs-two-columns", columns == 2);
        tabs.style.width = tabWidth * columns;
        tabs.style.flexDirection = columns == 2 ? FlexDirection.Row : FlexDirection.Column;
        tabs.style.flexWrap = columns == 2 ? Wrap.Wrap : Wrap.NoWrap;
        tabs.style.alignContent = Align.FlexStart;
        tabs.style.justifyContent = columns == 2 ? Justify.SpaceBetween : Justify.FlexStart;
        foreach (var element in tabs.Children())
            element.style.width = columns == 2 ? new Length(49f, LengthUnit.Percent) : new StyleLength(StyleKeyword.Null);
    }

    /// <summary>
    /// Recurses through the full hierarchy, including non-content children. Labels get a
    /// class-based font size raised to 16/(scale × text factor). At scale 0.5 and factor 1 that
    /// raises every label to 32, above even the title's 28.
    /// </summary>
    private void ApplyPresentationChildren(VisualElement parent)
    {
        presentationChildrenRuns++;
        for (var i = 0; i < parent.hierarchy.childCount;)
        {
            var child = parent.hierarchy[i];
            if (child is TextElement label)
            {
                var size = 20f;
                if (label.ClassListContains("settings-title"))
                    size = 28f;
                else if (label.ClassListContains("settings-heading") || label.ClassListContains("settings-value")
                         || label.ClassListContains("settings-dialog-title"))
                    size = 18f;
                else if (label.ClassListContains("settings-note") || label.ClassListContains("settings-np-empty")
                         || label.ClassListContains("settings-layout-feedback") || label.ClassListContains("settings-quick-page")
                         || label.parent?.ClassListContains("settings-quick-choice") == true
                         || label.parent?.ClassListContains("settings-quick-row") == true)
                    size = 16f;
                MenuTextStyles.SetFontSize(label, Mathf.Max(size, 16f / (panelScale * UiScale.TextFactor)), 0f);
                if (label.ClassListContains("settings-value") && !parent.ClassListContains("settings-audio-controls"))
                    label.style.minWidth = Mathf.Max(120f, 120f / panelScale);
                if (label.ClassListContains("settings-scale-value"))
                    label.style.minWidth = Mathf.Max(64f, 64f / panelScale);
            }
            if (child is Button buttonChild && buttonChild.name != "settings-close" && buttonChild.name != "settings-dismiss"
                && buttonChild.parent?.ClassListContains("settings-scale-controls") != true)
            {
                buttonChild.style.minHeight = buttonChild.ClassListContains("settings-tab") ? TabHeight
                    : buttonChild.ClassListContains("menu-language-choice") ? languageTouchHeight : touchHeight;
                if (buttonChild.ClassListContains(TouchFloorClass))
                    FloorTouch(buttonChild);
                if (buttonChild.ClassListContains("settings-select") && !buttonChild.ClassListContains("settings-select-medium")
                    || buttonChild.ClassListContains("settings-option-number"))
                    buttonChild.style.minWidth = Mathf.Max(80f, touchHeight);
                if (buttonChild.parent?.ClassListContains("settings-np-order") == true || buttonChild.ClassListContains("settings-np-locked"))
                    buttonChild.style.minWidth = touchHeight;
            }
            // Children named with the np- prefix that are buttons get a square of at least
            // 53/scale, rounded up.
            if (child.name?.StartsWith("np-", StringComparison.Ordinal) == true)
            {
                var size = Mathf.Max(DESKTOP_DISPLAY_TARGET, Mathf.Ceil(53f / panelScale));
                if (child is Button)
                {
                    child.style.minHeight = size;
                    child.style.minWidth = size;
                }
            }
            // The slider's inner input element is sized too, so its hit area matches the outer
            // control.
            if (child is SliderInt sliderChild
                && (child.name?.StartsWith("np-", StringComparison.Ordinal) == true || child.ClassListContains(TouchFloorClass)))
            {
                var size = Mathf.Max(DESKTOP_DISPLAY_TARGET, Mathf.Ceil(53f / panelScale));
                sliderChild.style.minHeight = sliderChild.style.minWidth = size;
                var input = sliderChild.Q(null, "unity-base-slider__input");
                if (input != null) input.style.minHeight = input.style.minWidth = size;
            }
            ApplyPresentationChildren(child);
            i++;
        }
    }

    /// <summary>
    /// Caches the scale and DPI it ran with so SetViewport can skip repeat runs. Each close
    /// button's parent takes the height computed by InventoryPresentation. The inline left margin
    /// is cleared so the stylesheet value applies.
    /// </summary>
    private void LayoutCloses(float scale, float dpi)
    {
        closeScale = scale;
        closeDpi = dpi;
        foreach (var name in new[] { "settings-close", "settings-dismiss" })
        {
            var close = Root.Q<Button>(name);
            var computed = InventoryPresentation.LayoutClose(close, scale, dpi, DESKTOP_DISPLAY_TARGET);
            close.style.marginLeft = new StyleLength(StyleKeyword.Null);
            close.parent.style.minHeight = computed;
        }
    }

    /// <summary>Hides the toast after five seconds.</summary>
    public void Tick()
    {
        // While quick access is open on the HUD tab, the page is rebuilt once its state or either
        // catalog no longer matches what was built.
        if (quickAccessOpen && !modal && category == "hud"
            && (quickAccessState != QuickAccessState || !QuickAccessCatalogCurrent(quickAccessLeftCatalog, true)
                || !QuickAccessCatalogCurrent(quickAccessRightCatalog, false)))
            Refresh();
        // A toastUntil of 0 means no toast is pending.
        if (toastUntil > 0f && Time.unscaledTime > toastUntil)
        {
            Root.Q("settings-toast").style.display = DisplayStyle.None;
            toastUntil = 0f;
        }
    }

    public void SetPresentationShown(bool shown)
    {
        if (shown)
        {
            presentation.Resume();
            return;
        }
        presentation.Pause();
    }

    /// <summary>
    /// Removes the handlers this view registered. NameplatePrefs and FeatureStateReader events are
    /// reached through their types, so they would otherwise keep referencing this view.
    /// </summary>
    public void Dispose()
    {
        if (movementKeys != null)
        {
            movementKeys.OnKeybindChanged -= MovementBindingChanged;
            movementKeys.OnBindingsReset -= RefreshMovementLabel;
        }
        presentation.Pause();
        localization.Dispose();
        CancelKeyCapture();
        NameplatePrefs.Changed -= NameplateChanged;
        FeatureStateReader.Changed -= FeatureStateChanged;
    }

    #endregion

    #region Controls

    /// <summary>
    /// The localization binding re-resolves the caption into the tooltip whenever text refreshes.
    /// </summary>
    private void BindOwned(TextElement label, string caption)
        => localization.Bind(label, () => label.tooltip = SettingsCopy.Text(caption));

    private void Toast(string text) => Toast(() => SettingsCopy.Text(text));

    /// <summary>
    /// The toast label stays bound to the resolver, so its text follows language changes while
    /// shown. The deadline uses unscaled time, so game pauses do not extend it.
    /// </summary>
    private void Toast(Func<string> resolve)
    {
        localization.Bind(Root.Q<Label>("settings-toast"), resolve);
        Root.Q("settings-toast").style.display = DisplayStyle.Flex;
        toastUntil = Time.unscaledTime + 5f;
    }

    /// <summary>
    /// Classes are separated by single spaces in the string.
    /// </summary>
    private static VisualElement Element(string classes, VisualElement parent)
    {
        var element = new VisualElement();
        foreach (var className in classes.Split(' '))
            element.AddToClassList(className);
        parent.Add(element);
        return element;
    }

    private Label Heading(VisualElement parent, string text)
    {
        var heading = new Label(text);
        heading.AddToClassList("settings-heading");
        parent.Add(heading);
        BindOwned(heading, text);
        return heading;
    }

    private void Note(VisualElement parent, string text)
    {
        var note = new Label(text);
        note.AddToClassList("settings-note");
        parent.Add(note);
        BindOwned(note, text);
    }

    private VisualElement Row(VisualElement parent, string text)
    {
        var row = Element("settings-row", parent);
        var label = new Label(text) { tooltip = text };
        label.AddToClassList("settings-label");
        row.Add(label);
        BindOwned(label, text);
        return row;
    }

    /// <summary>
    /// The row is only added when a local player object exists. The click re-reads the current
    /// helper, closes the settings panel, then opens first setup for that player.
    /// </summary>
    private void FirstSetupRow(VisualElement parent)
    {
        var helper = ObjectHelper.Current;
        if (helper == null || helper.LocalPlayerObject == null) return;
        var button = MakeButton("Open", "first-setup-open", () =>
        {
            var current = ObjectHelper.Current;
            if (current == null) return;
            if (SettingsPanelController.Instance != null) SettingsPanelController.Instance.Close();
            FirstSetupWindowController.Open(current, current.PlayerGeneral);
        });
        button.AddToClassList("settings-row-action");
        button.AddToClassList(TouchFloorClass);
        FloorTouch(button);
        Row(parent, "Make it fit your screen").Add(button);
    }

    /// <summary>
    /// Uses the touch height current at creation unless one is given; later SetViewport passes
    /// resize it.
    /// </summary>
    private Button MakeButton(string text, string name, Action action, float? minHeight = null)
    {
        var button = new Button(action) { text = text, name = name };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.style.minHeight = minHeight ?? touchHeight;
        BindOwned(button, text);
        return button;
    }

    #endregion

    #region Key capture

    /// <summary>
    /// A modifier press is only remembered, so a following key is captured together with its
    /// modifiers.
    /// </summary>
    private void OnCaptureKeyDown(KeyDownEvent evt)
    {
        if (capturing == null || evt.keyCode == KeyCode.None) return;
        evt.StopImmediatePropagation();
        if (IsModifier(evt.keyCode))
        {
            pendingModifier = evt.keyCode;
            return;
        }
        CompleteKeyCapture(evt.keyCode, evt.modifiers);
    }

    /// <summary>
    /// Releasing the remembered modifier without another key captures the modifier itself, with its
    /// own flag removed from the modifier set.
    /// </summary>
    private void OnCaptureKeyUp(KeyUpEvent evt)
    {
        if (capturing == null || pendingModifier == KeyCode.None || evt.keyCode != pendingModifier) return;
        evt.StopImmediatePropagation();
        CompleteKeyCapture(evt.keyCode, evt.modifiers & ~ModifierFlag(evt.keyCode));
    }

    /// <summary>
    /// During capture, navigation events are consumed and bound as keys: cancel becomes Escape, and
    /// submit and move follow the same pattern.
    /// </summary>
    private void OnCaptureCancel(NavigationCancelEvent evt)
    {
        if (capturing == null) return;
        evt.StopImmediatePropagation();
        CompleteKeyCapture(KeyCode.Escape, evt.modifiers);
    }

    private void OnCaptureSubmit(NavigationSubmitEvent evt)
    {
        if (capturing == null) return;
        evt.StopImmediatePropagation();
        CompleteKeyCapture(KeyCode.Return, evt.modifiers);
    }

    private void OnCaptureMove(NavigationMoveEvent evt)
    {
        if (capturing == null) return;
        // Directions other than the four arrows map to None and are left to normal navigation.
        var key = evt.direction == NavigationMoveEvent.Direction.Left ? KeyCode.LeftArrow
            : evt.direction == NavigationMoveEvent.Direction.Right ? KeyCode.RightArrow
            : evt.direction == NavigationMoveEvent.Direction.Up ? KeyCode.UpArrow
            : evt.direction == NavigationMoveEvent.Direction.Down ? KeyCode.DownArrow
            : KeyCode.None;
        if (key == KeyCode.None) return;
        evt.StopImmediatePropagation();
        CompleteKeyCapture(key, evt.modifiers);
    }

    #endregion
}
