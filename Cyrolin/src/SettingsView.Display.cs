/*
 * Rebuilds the settings page from scratch for the selected category. Refresh clears the page and
 * its localization bindings, then picks a builder. The keyboard, combat, nameplates and HUD
 * quick-access views return early through their own builders; every other category fills a shared
 * two-column layout, and the HUD one sits inside a scroll view whose offset is carried across
 * rebuilds. Every path ends in ApplyPresentation. Handlers that change a choice shown on the page
 * (movement, quick-access size or reset, opening or closing quick access) call Refresh again, so
 * the page is rebuilt rather than patched in place.
 */
using System;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class SettingsView : IDisposable
{
    public void Refresh()
    {
        // Any key capture in progress is cancelled first, because the controls on the page are
        // about to be rebuilt.
        CancelKeyCapture();
        // Bindings under page are dropped before its children are removed, so removed elements do
        // not stay bound to localization.
        localization.Unbind(page);
        page.Clear();
        // Cached control references from the previous build are cleared here. Only the builder
        // that creates a control assigns it again, so other categories leave these empty or null.
        shortcutButtons = minimapButtons = Array.Empty<Button>();
        shareLayoutButton = editLayoutButton = movementLabelButton = null;
        movementLabel = null;
        // Tells the presentation pass that ends every path that the page's children have changed.
        presentationChildrenDirty = true;
        // After a 1 ms scheduler delay, every element under page is marked for repaint once the
        // rebuild has settled.
        page.schedule.Execute(() => page.Query<VisualElement>().ForEach(element => element.MarkDirtyRepaint())).ExecuteLater(1);
        foreach (var title in tabButtons) title.Value.EnableInClassList("selected", title.Key == category);
        // Shows the caption for the current category, or the "Keyboard" caption when tabCaptions
        // has no entry for it.
        localization.Bind(Root.Q<Label>("settings-context"), () => SettingsCopy.Text(tabCaptions.TryGetValue(category, out var caption) ? caption : "Keyboard"));
        page.EnableInClassList("settings-hud-page", category == "hud");
        page.EnableInClassList("ll-scroll-v3", category == "hud");
        // hudScroll is kept only while staying on the HUD tab, so its offset can be restored
        // below. Leaving the tab discards it, and coming back starts at the top.
        if (category != "hud")
            hudScroll = null;
        if (category == "keyboard")
        {
            BuildKeyboard();
            ApplyPresentation();
            return;
        }
        if (category == "combat")
        {
            BuildCombat();
            ApplyPresentation();
            return;
        }
        if (category == "nameplates")
        {
            BuildNameplates();
            ApplyPresentation();
            return;
        }
        // quickAccessOpen only matters under the HUD category; on any other tab it is ignored.
        if (category == "hud" && quickAccessOpen)
        {
            BuildQuickAccess();
            ApplyPresentation();
            return;
        }
        // Most categories build straight into page. The HUD category builds into the content of a
        // fresh scroll view instead.
        VisualElement content = page;
        if (category == "hud")
        {
            // The old view's offset is read before it is replaced. A Refresh triggered by a HUD
            // switch therefore keeps the user at the same scroll position.
            Vector2 offset = hudScroll?.scrollOffset ?? Vector2.zero;
            hudScroll = new ScrollView(ScrollViewMode.Vertical) { name = "hud-scroll" };
            hudScroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
            hudScroll.AddToClassList("settings-combat-scroll");
            hudScroll.AddToClassList("ll-scroll-v3-body");
            page.Add(hudScroll);
            // The offset is applied on a later tick, after the new scroll view has been laid out.
            // Setting it immediately would be clamped against empty content.
            hudScroll.schedule.Execute(() => hudScroll.scrollOffset = offset).ExecuteLater(1);
            content = hudScroll.contentContainer;
        }
        var columns = Element(category == "hud" ? "settings-columns settings-np-columns" : "settings-columns", content);
        var left = Element("settings-column settings-first", columns);
        var right = Element("settings-column", columns);
        if (category == "gameplay")
        {
            Choice(left, "language", "Language");
            Note(left, "Other languages are in beta. Some text may not fit.");
            Choice(left, "quality", "Sell quality filter");
            Note(left, "Sell Unlocked sells +0 items below this quality.");
            // Records whether the report-tips row was built, based on ReportTeachingOn at build
            // time.
            reportTipsRowShown = ReportTeachingOn;
            if (reportTipsRowShown) Toggle(left, "reportTips", "Report tips");
            Switch(right, "sit-when-idle", "Sit when idle", () => PlayerAnimatorC.SitWhenIdle, on => PlayerAnimatorC.SitWhenIdle = on, true);
            // Switch creates a Button named after its key; it is fetched back by that name to add
            // the touch-floor class.
            var sitWhenIdle = right.Q<Button>("sit-when-idle");
            sitWhenIdle.AddToClassList(TouchFloorClass);
            FloorTouch(sitWhenIdle);
            Toggle(right, "invites", "Ignore non-guild requests");
            Note(right, "Applies to trade and party requests.");
            ConnectionRow(right);
            // The button does nothing if no settings panel instance exists.
            var bugReport = MakeButton("Report a bug", "open-bug-report",
                () => { var panel = SettingsPanelController.Instance; if (panel != null) panel.OpenBugReport(); });
            var rights = Element("settings-row-action settings-pair-row", right);
            rights.Add(bugReport);
            // The button is created with empty text; its caption comes from the localization
            // binding on the next line.
            var strikesButton = MakeButton("", "open-my-strikes",
                () => StrikesPanelController.Instance?.Open());
            localization.Bind(strikesButton, () => StrikesView.Text("title", "My strikes"));
            strikesButton.AddToClassList("settings-pair-second");
            rights.Add(strikesButton);
            // Each pair row holds two buttons, and the second one gets settings-pair-second.
            var settingsRow = Element("settings-row-action settings-pair-row", right);
            settingsRow.Add(MakeButton("Export settings", "export-settings", ExportSettings));
            var importSettings = MakeButton("Import settings", "import-settings", ImportSettings);
            importSettings.AddToClassList("settings-pair-second");
            settingsRow.Add(importSettings);
            // On phones the movement choice lives on the controls tab (see MovementTab), so the
            // gameplay tab shows it only on other platforms.
            if (!phone) BuildMovement(left);
            var resetAll = MakeButton("Reset all settings", "reset-all-settings", ShowResetAll);
            resetAll.AddToClassList("settings-row-action");
            left.Add(resetAll);
        }
        if (category == "account")
        {
            // Guest-specific actions are added only for guest accounts.
            if (GuestAccount.IsGuest) GuestActions(left);
            var delete = MakeButton("Delete account", "open-account-deletion", ShowAccountDeletion);
            delete.AddToClassList("ll-btn-delete");
            delete.AddToClassList("settings-row-action");
            delete.AddToClassList(TouchFloorClass);
            FloorTouch(delete);
            left.Add(delete);
            Note(left, "Your account and heroes are deleted after 30 days. Sign in again before then to cancel.");
            // The account page uses a single column, so the empty right column is removed.
            right.RemoveFromHierarchy();
        }
        if (category == "audio")
        {
            if (phone) right.AddToClassList("settings-audio-secondary");
            // The left column gets the larger half, rounded up. For example, 5 audio rows gives
            // leftCount 3: rows 0 to 2 go left and rows 3 and 4 go right.
            int leftCount = (SettingsSource.AudioRows.Length + 1) / 2;
            for (int i = 0; i < SettingsSource.AudioRows.Length; i++)
            {
                var (bus, key, label) = SettingsSource.AudioRows[i];
                // The mute toggle uses the same key as the row. The embedded switch reads and
                // writes its isOn directly, and the volume range is keyed key + "Volume".
                var mute = source.Toggles[key];
                var control = MakeSwitch(key, () => mute.isOn, value => mute.isOn = value, true, null, "Mute");
                control.AddToClassList(TouchFloorClass);
                FloorTouch(control);
                Range(i < leftCount ? left : right, key + "Volume", label, true, control);
            }
            Toggle(right, "muteInBackground", "Mute when the game is in the background");
            var background = right.Q<Button>("muteInBackground");
            background.AddToClassList(TouchFloorClass);
            FloorTouch(background);
            // Added to page rather than to a column, after the columns element, so it sits below
            // both columns.
            Switch(page, "music-popup", "Show the song name when the music changes",
                () => MusicLibrary.ShowPopup, on => MusicLibrary.ShowPopup = on, true);
            var musicPopup = page.Q<Button>("music-popup");
            musicPopup.AddToClassList(TouchFloorClass);
            FloorTouch(musicPopup);
            // The music player row is built only when the player can be opened.
            if (MusicPlayerWindowController.CanOpen)
            {
                var playerButton = MakeButton("Open the music player", "open-music-player",
                    () => MusicPlayerWindowController.Open());
                playerButton.AddToClassList("settings-row-action");
                playerButton.AddToClassList(TouchFloorClass);
                FloorTouch(playerButton);
                Row(page, "Music by Tobin Marsh").Add(playerButton);
            }
        }
        if (category == "display")
        {
            Heading(left, "Display");
            var zoom = new VisualElement();
            left.Add(zoom);
            // The current index is the first Zoom toggle that is on; FindIndex returns -1 when
            // none is on. Choosing an option turns the toggle at that index on.
            ThreeWay(zoom, "zoom", "Camera zoom", () => Array.FindIndex(source.Zoom, setting => setting.isOn),
                index => source.Zoom[index].isOn = true, "Near", "Medium", "Far");
            // These scale and first-setup rows appear here only when windowsPc is false. The pc
            // category builds the same rows in its own layout.
            if (!windowsPc)
            {
                ScaleRow(left, "ui-size", "UI size", () => UiScale.Factor, UiScale.Set);
                ScaleRow(left, "text-size", "Text size", () => UiScale.TextFactor, UiScale.SetText);
                FirstSetupRow(left);
            }
            Switch(left, "hud-reduced-motion", "Reduced motion",
                () => Cyrolin.UI.Hud.HudRuntimeController.ReducedMotion,
                on =>
                {
                    Cyrolin.UI.Hud.HudRuntimeController.ReducedMotion = on;
                    // Turning reduced motion on also stops any screen shake already running.
                    if (on) ScreenShake.CancelActive();
                }, true);
            ScreenShakeRow(left);
            // Desktop frame-rate controls appear on this tab only when the device is neither a
            // phone nor windowsPc.
            if (!phone && !windowsPc)
            {
                Heading(right, "PC display");
                BuildDesktopFrameRateControls(right);
            }
            var ambienceQuality = new VisualElement();
            right.Add(ambienceQuality);
            // The option index is cast straight to AmbienceQuality, through byte when writing. The
            // labels Full, Low and Off must stay in the enum's order.
            ThreeWay(ambienceQuality, "ambience", WorldEffectsCaption,
                () => (int)AmbienceLayer.Quality,
                index => AmbienceLayer.Quality = (AmbienceQuality)(byte)index,
                "Full", "Low", "Off");
            // ThreeWay names its options "ambience-0" to "ambience-2". The loop count must match
            // the three labels passed above.
            for (int i = 0; i < 3; i++)
            {
                var option = ambienceQuality.Q<Button>("ambience-" + i);
                option.AddToClassList(TouchFloorClass);
                FloorTouch(option);
            }
            Heading(right, "Windows");
            WindowOpacity(right);
            Choice(right, "slotsize", "Inventory slot size");
            Switch(right, "item-slots-detailed", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.slots.detailed", "Detailed item slots"),
                () => ItemsUiFlags.DetailedSlots,
                on => ItemsUiFlags.DetailedSlots = on, true);
        }
        if (category == "pc")
        {
            // Opening the pc tab marks the window-resolution hint as seen.
            WindowResolution.MarkHintSeen();
            BuildWindowControls(left);
            BuildDesktopFrameRateControls(left);
            ScaleRow(right, "text-size", "Text size", () => UiScale.TextFactor, UiScale.SetText);
            ScaleRow(right, "ui-size", "UI size", () => UiScale.Factor, UiScale.Set);
            FirstSetupRow(right);
        }
        if (category == "controls")
        {
            BuildMovement(left);
            Switch(left, "chat-close-on-hit", "Close chat keyboard when hit",
                () => ChatPanelController.CloseKeyboardOnHit,
                on => ChatPanelController.CloseKeyboardOnHit = on, true);
            if (phone)
            {
                Heading(right, "Joystick");
                // Joystick options appear only while Joystick (Movement[0]) is selected. Picking a
                // movement calls Refresh, so this branch updates after each choice.
                if (source.Movement[0].isOn)
                {
                    Toggle(right, "hide", "Hide when released");
                    Toggle(right, "base", "Move base");
                    Toggle(right, "snap", "Snap to finger");
                    Range(right, "travel", "Movement range", false);
                }
                else Note(right, "Select Joystick to change its controls.");
            }
            else right.RemoveFromHierarchy();
        }
        if (category == "hud")
        {
            var hud = source.Hud;
            right.AddToClassList("settings-hud-layout");
            Heading(left, "HUD shortcuts");
            Element("settings-heading", right);
            // The first four shortcuts go in the left column and the rest go right. Each button is
            // cached in shortcutButtons at the same index as its id.
            var ids = ShortcutIds;
            shortcutButtons = new Button[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                string id = ids[i];
                // When source.Hud is null, the getter reads false, the setter does nothing, and
                // the switch is built disabled.
                Switch(i < 4 ? left : right, "hud-shortcut-" + id, () => Cyrolin.UI.Hud.HudView.SettingsShortcutLabel(id),
                    () => source.Hud?.HasShortcut(id) == true,
                    on => source.Hud?.SetSettingsShortcut(id, on), hud != null);
                shortcutButtons[i] = page.Q<Button>("hud-shortcut-" + id);
            }
            Toggle(left, "fps", "FPS and hardware info");
            Toggle(left, "loot", "Show loot button");
            // The switch shows the inverse of LowHealthWarningOff, and its setter stores the
            // inverse back.
            Switch(left, "low-health-warning", "Low-health warning",
                () => !Cyrolin.UI.Hud.HudRuntimeController.LowHealthWarningOff,
                on => Cyrolin.UI.Hud.HudRuntimeController.LowHealthWarningOff = !on, true);
            HudOpacity(left);
            Heading(right, "HUD layout");
            ScaleRow(right, "hud-size", "HUD size", () => UiScale.HudFactor, UiScale.SetHud);
            var minimapSizeRow = Element("settings-row settings-minimap-row", right);
            // With no HUD, the selector shows index 1 (Normal).
            ThreeWay(minimapSizeRow, "minimap-size", "Minimap", () => source.Hud?.SettingsMinimapSize ?? 1,
                index => source.Hud?.SetSettingsMinimapSize(index), "Small", "Normal", "Large");
            // The choice row that ThreeWay creates is found by its class, and its children are
            // cached as the minimap buttons. Any child that is not a Button is stored as null.
            var minimapChoices = minimapSizeRow.Q(null, "settings-choice-row");
            minimapButtons = new Button[minimapChoices.childCount];
            for (int i = 0; i < minimapButtons.Length; i++)
            {
                minimapButtons[i] = minimapChoices[i] as Button;
                SizeMinimapButton(minimapChoices[i]);
            }
            var expBar = new VisualElement();
            right.Add(expBar);
            ThreeWay(expBar, "exp-bar-position", "EXP bar position",
                () => Cyrolin.UI.Hud.HudRuntimeController.ExpBarPosition,
                index => Cyrolin.UI.Hud.HudRuntimeController.ExpBarPosition = index,
                "Under HP and MP", "Bottom of the screen");
            Switch(right, "exp-numbers-always", "Always show EXP numbers on the bar",
                () => Cyrolin.UI.Hud.HudRuntimeController.ExpNumbersAlways,
                on => Cyrolin.UI.Hud.HudRuntimeController.ExpNumbersAlways = on, true);
            var expNumbers = right.Q<Button>("exp-numbers-always");
            expNumbers.AddToClassList(TouchFloorClass);
            FloorTouch(expNumbers);
            AddQuickAccessEntry(right);
            // Layout editing and sharing are disabled when there is no HUD. Both buttons are kept
            // in fields after they are built.
            var edit = MakeButton("Edit HUD layout", "edit-layout", beginLayout);
            edit.SetEnabled(hud != null);
            edit.AddToClassList("settings-row-action");
            left.Add(edit);
            editLayoutButton = edit;
            var share = MakeButton("Share layout", "share-layout", ShowShareLayout);
            share.SetEnabled(hud != null);
            share.AddToClassList("settings-row-action");
            left.Add(share);
            shareLayoutButton = share;
        }
        ApplyPresentation();
    }

    void BuildWindowControls(VisualElement column)
    {
        var resolution = Screen.currentResolution;
        // Snapshot of the window size, full-screen mode and monitor resolution at the moment these
        // controls were built.
        shownWindow = (Screen.width, Screen.height, Screen.fullScreenMode, resolution.width, resolution.height);
        // Window sizes that IsNotFullscreen rejects are dropped. If none remain, only the
        // borderless mode is offered.
        var sizes = WindowResolution.Choices(resolution.width, resolution.height)
            .Where(IsNotFullscreen).ToArray();
        hasWindowedChoice = sizes.Length > 0;
        var choices = new ResolutionChoices { owner = this, sizes = sizes };
        var modeLabels = hasWindowedChoice
            ? new Func<string>[] { BorderlessLabel, WindowedLabel }
            : new Func<string>[] { BorderlessLabel };
        // The caption reads "Windowed" only for FullScreenMode.Windowed; every other mode is shown
        // as "Fullscreen".
        Selector(column, "window-mode", "Window mode", modeLabels,
            choices.ModeIndex, SelectWindowMode,
            () => SettingsCopy.Text(Screen.fullScreenMode == FullScreenMode.Windowed ? "Windowed" : "Fullscreen"));
        StyleDesktopSelector(column.Q<Button>("window-mode"));
        Selector(column, "window-size", "Window size",
            sizes.Select(ResolutionLabel).ToArray(),
            choices.SizeIndex, choices.SelectSize,
            choices.Caption);
        windowSizeControl = column.Q<Button>("window-size");
        StyleDesktopSelector(windowSizeControl);
        // The selector's arrow element is moved out of the button and into the button's parent.
        windowSizeControl.parent.Add(windowSizeControl.Q(null, "settings-select-arrow"));
        // The size selector is usable only in windowed mode and only when at least one windowed
        // size exists.
        windowSizeControl.SetEnabled(Screen.fullScreenMode == FullScreenMode.Windowed && hasWindowedChoice);
    }

    void BuildDesktopFrameRateControls(VisualElement column)
    {
        Switch(column, "pc-vsync", "VSync", () => FramePacing.VSyncEnabled, FramePacing.SetVSync, true);
        var vsync = column.Q<Button>("pc-vsync");
        vsync.AddToClassList(DesktopDisplayControlClass);
        SizeDesktopDisplayControl(vsync);
        int savedLimit = FramePacing.FpsLimit;
        // -1 means unlimited. Any other value below 1 falls back to DefaultFps(false); for
        // example, a saved 0 is replaced by that default.
        if (savedLimit < 1 && savedLimit != -1)
            savedLimit = FramePacing.DefaultFps(false);
        // A saved limit missing from the presets is put at the front so the selector can still
        // show it. For example, a saved 75 that is not a preset yields [75, presets...].
        int[] limits = DesktopFpsLimits.Contains(savedLimit)
            ? DesktopFpsLimits
            : DesktopFpsLimits.Prepend(savedLimit).ToArray();
        Selector(column, "pc-fps-limit", "FPS limit",
            limits.Select<int, Func<string>>(fps => () => fps == -1
                ? SettingsCopy.Text("Unlimited")
                : fps.ToString()).ToArray(),
            () => Array.IndexOf(limits, savedLimit),
            index => FramePacing.SetFpsLimit(limits[index]));
        var limit = column.Q<Button>("pc-fps-limit");
        StyleDesktopSelector(limit);
        // The limit is disabled while VSync is on, and the note text is chosen from the VSync
        // state at build time.
        limit.SetEnabled(!FramePacing.VSyncEnabled);
        Note(column, FramePacing.VSyncEnabled
            ? "VSync overrides FPS limits."
            : "FPS drops in menus and when idle.");
    }

    void StyleDesktopSelector(Button button)
    {
        button.AddToClassList(DesktopDisplayControlClass);
        button.AddToClassList("settings-select-medium");
        SizeDesktopDisplayControl(button);
    }

    /// <summary>
    /// Rounds 53 divided by panelScale up, but never goes below touchHeight. For example,
    /// panelScale 2 gives 26.5, rounded to 27; with a touchHeight of 44, the result is 44.
    /// </summary>
    float DesktopControlSize => Mathf.Max(touchHeight, Mathf.Ceil(
        53f / panelScale));

    /// <summary>
    /// Scale rows on the pc tab use the desktop control size; everywhere else they use touchHeight.
    /// </summary>
    float ScaleControlSize => category == "pc" ? DesktopControlSize : touchHeight;

    void SizeDesktopDisplayControl(VisualElement control)
    {
        float size = DesktopControlSize;
        control.style.height = size;
        // Switches also get the size as a minimum width.
        if (control.ClassListContains("settings-switch"))
            control.style.minWidth = size;
    }

    string MovementTab => phone ? "controls" : "gameplay";

    void BuildMovement(VisualElement left)
    {
        Heading(left, "Movement");
        var row = Element("settings-choice-row", left);
        var labels = new[] { "Joystick", "D-pad", "Tap" };
        // Phones offer Joystick, D-pad and Tap in that order. Other platforms offer Tap (labelled
        // "Click to walk") and then Joystick (labelled with the keyboard movement label); D-pad is
        // not offered.
        int[] options = phone ? new[] { 0, 1, 2 } : new[] { 2, 0 };
        for (int o = 0; o < options.Length; o++)
        {
            int i = options[o];
            var label = phone ? labels[i] : i == 2 ? "Click to walk" : source.KeyboardMovementLabel;
            // i is a per-iteration copy, so each click handler turns on its own Movement toggle
            // and then rebuilds the page.
            var button = MakeButton(label, "movement-" + i, () => { source.Movement[i].isOn = true; Refresh(); });
            // On non-phone platforms, the keyboard-movement button's tooltip is rebound so it
            // follows the current label through localization.
            if (!phone && i == 0) localization.Bind(button, () => button.tooltip = source.KeyboardMovementLabel);
            button.AddToClassList("settings-flex-button");
            button.EnableInClassList("selected", source.Movement[i].isOn);
            // Enabled only when a local player object exists and the matching toggle is
            // interactable.
            button.SetEnabled(source.Owner.ObjectHelper.LocalPlayerObject != null && source.Movement[i].interactable);
            row.Add(button);
        }
        Note(left, phone ? "Tap mode moves toward the point you select." : "Click to walk moves toward the point you select.");
        // Non-phone platforms keep the movement-0 button and its text as they were at build time;
        // on phones both are null.
        movementLabelButton = phone ? null : page.Q<Button>("movement-0");
        movementLabel = movementLabelButton?.text;
    }

    void AddQuickAccessEntry(VisualElement column)
    {
        var button = MakeButton("Quick access buttons", "choose-quick-access", ShowQuickAccess);
        button.AddToClassList("settings-row-action");
        column.Add(button);
    }

    internal void ShowQuickAccess()
    {
        // Dismiss runs first, then the HUD tab is selected. The flag is set before Refresh so
        // Refresh takes the quick-access branch.
        Dismiss();
        category = "hud";
        ShowSelectedTabPage();
        quickAccessOpen = true;
        // Clearing the scroll views makes BuildQuickAccess start both columns at the top.
        quickAccessLeftScroll = quickAccessRightScroll = null;
        Refresh();
    }

    void CloseQuickAccess()
    {
        quickAccessOpen = false;
        // With the flag cleared, Refresh builds the normal HUD page again.
        Refresh();
    }

    void BuildQuickAccess()
    {
        // The offsets are read before the rebuild replaces the scroll views; they are zero when
        // ShowQuickAccess has just cleared them.
        var leftPosition = quickAccessLeftScroll?.scrollOffset ?? Vector2.zero;
        var rightPosition = quickAccessRightScroll?.scrollOffset ?? Vector2.zero;
        quickAccessLeftCatalog = QuickAccessCatalog(true);
        quickAccessRightCatalog = QuickAccessCatalog(false);
        quickAccessState = QuickAccessState;
        // When saving is unavailable, the size options and the reset button are disabled and a
        // sign-in note is shown.
        bool canSave = source.QuickAccess.CanSave;
        var top = Element("settings-choice-row settings-quick-top", page);
        top.Add(MakeButton("Back", "quick-access-back", CloseQuickAccess));
        var sizeLabel = new Label();
        sizeLabel.AddToClassList("settings-quick-size-label");
        top.Add(sizeLabel);
        BindOwned(sizeLabel, "Button size");
        var sizes = new[] { "Small", "Normal", "Large" };
        for (int i = 0; i < sizes.Length; i++)
        {
            // size is a per-iteration copy for the click handler, which sets the size and rebuilds
            // the page.
            int size = i;
            var option = MakeButton("", "quick-access-size-" + i, () => { source.QuickAccess.SetSize(size); Refresh(); });
            option.AddToClassList("settings-quick-size");
            option.EnableInClassList("selected", size == source.QuickAccess.Size);
            option.SetEnabled(canSave);
            var sample = Element("settings-quick-sample", option);
            sample.name = "quick-access-sample-" + i;
            // The sample ignores picking so that clicks on it reach the option button.
            sample.pickingMode = PickingMode.Ignore;
            AtlasIcon.Set(Element("settings-quick-icon", sample), GameMenuCatalog.HeaderIcon("Configurations"), true);
            var label = new Label { pickingMode = PickingMode.Ignore };
            option.Add(label);
            BindOwned(label, sizes[i]);
            top.Add(option);
        }
        var reset = MakeButton("Reset defaults", "quick-access-reset", () =>
        {
            source.QuickAccess.Reset();
            Refresh();
        });
        reset.SetEnabled(canSave);
        reset.AddToClassList("settings-quick-reset");
        top.Add(reset);
        if (!canSave)
            Note(page, "Sign in to save quick-access panels.");
        var columns = Element("settings-columns settings-quick-columns", page);
        page.AddToClassList("ll-scroll-v3");
        // Each column is rebuilt at the scroll position saved above.
        quickAccessLeftScroll = QuickAccessColumn(columns, true, leftPosition);
        quickAccessRightScroll = QuickAccessColumn(columns, false, rightPosition);
        // Applies the current quickAccessScale to the freshly built columns.
        LayoutQuickAccess(quickAccessScale);
    }
}
