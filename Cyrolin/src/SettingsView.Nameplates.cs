/*
 * Builds parts of the settings page: the two quick-access destination columns, on/off switches
 * with optional padlock locking, multi-choice button rows, the screen-shake row and the player
 * side of the nameplates page. Every control reads its state once while it is built, so selected
 * classes, numbering and enabled states show the state at build time. Click handlers write through
 * source, NameplatePrefs or ScreenShake and then call Refresh or RefreshAfterWrite. Scroll offsets
 * are captured before a rebuild and restored through the scheduler. On the nameplates page a
 * change is routed through NameplateChanged, which only redraws the preview image while a slider
 * is being dragged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Cyrolin.UI.Hud;

public sealed partial class SettingsView : IDisposable
{
    /// <summary>
    /// Builds one quick-access column. The left flag picks the catalog, heading, CSS classes and
    /// element names, so both columns share this code.
    /// </summary>
    private ScrollView QuickAccessColumn(VisualElement columns, bool left, Vector2 offset)
    {
        var column = Element(left
            ? "settings-column settings-first settings-quick-column"
            : "settings-column settings-quick-column", columns);
        Heading(column, left ? "Left group" : "Right group");
        var list = new ScrollView(ScrollViewMode.Vertical)
        {
            name = "quick-access-list-" + (left ? "left" : "right"),
            verticalScrollerVisibility = ScrollerVisibility.Auto
        };
        list.AddToClassList("settings-combat-scroll");
        list.AddToClassList("ll-scroll-v3-body");
        column.Add(list);
        // The previous scroll position is applied through the scheduler instead of at once, so it
        // lands after the new content has been added.
        list.schedule.Execute(() => list.scrollOffset = offset).ExecuteLater(1);
        var destinations = left ? quickAccessLeftCatalog : quickAccessRightCatalog;
        // Intersect keeps the group's saved order, drops duplicates and drops ids missing from
        // this catalog. For example, group [map, bag, x] with catalog [bag, map] gives active
        // [map, bag], so map is ranked 0 and shown as "1.".
        var active = source.QuickAccess.Group(left).Intersect(destinations).ToArray();
        // Every catalog destination gets a row in catalog order, whether or not it is selected.
        foreach (var destination in destinations)
            AddQuickAccessChoice(list.contentContainer, destination, active, left);
        return list;
    }

    private void AddQuickAccessChoice(VisualElement parent, string id,
        string[] selected, bool left)
    {
        // First throws if the id is not in GameMenuCatalog.Entries, so every catalog id must also
        // be an entry there.
        var entry = GameMenuCatalog.Entries.First(candidate => candidate.Item1 == id);
        // A rank of -1 means not selected. The rank drives the selected class, the number prefix,
        // On/Off and which move buttons are enabled.
        var rank = Array.IndexOf(selected, id);
        var prefix = left ? "quick-access-left-" : "quick-access-right-";
        var row = Element("settings-quick-row", parent);
        // Names start with "quick-access-" so that LayoutQuickAccess can find and resize these
        // buttons.
        var toggle = MakeButton("", prefix + "toggle-" + id,
            () =>
            {
                source.QuickAccess.ToggleInGroup(id, left);
                Refresh();
            });
        toggle.AddToClassList("settings-quick-choice");
        toggle.EnableInClassList("selected", rank >= 0);
        var icon = Element("settings-quick-icon", toggle);
        icon.pickingMode = PickingMode.Ignore;
        AtlasIcon.Set(icon, GameMenuCatalog.HeaderIcon(id), true);

        var name = new Label { pickingMode = PickingMode.Ignore };
        name.AddToClassList("settings-quick-name");
        toggle.Add(name);
        // The closure captures the rank from build time. The number shown only changes once
        // Refresh builds the row again.
        localization.Bind(name, () =>
            (rank >= 0 ? (rank + 1) + ". " : "")
            + GameMenuCatalog.DestinationName(id, entry.Item4));
        var state = new Label{ name = prefix + "state-" + id, pickingMode = PickingMode.Ignore };
        state.AddToClassList("settings-quick-state");
        state.EnableInClassList("on", rank >= 0);
        toggle.Add(state);
        localization.Bind(state, () => SettingsCopy.Text(rank >= 0 ? "On" : "Off"));
        toggle.SetEnabled(source.QuickAccess.CanSave);
        row.Add(toggle);

        foreach (var step in new[] { -1, 1 })
        {
            var move = MakeButton(
                step < 0 ? "↑" : "↓",
                prefix + (step < 0 ? "up-" : "down-") + id,
                () =>
                {
                    // The displayed order is passed along, so the move is computed against what
                    // the user sees.
                    source.QuickAccess.MoveInGroup(id, step, selected);
                    Refresh();
                });
            localization.Bind(move, () =>
            {
                move.tooltip = SettingsCopy.Text(step < 0 ? "Move earlier" : "Move later");
                return step < 0 ? "↑" : "↓";
            });
            // A move is only enabled for a selected entry whose target slot stays inside the list.
            // With three selected, rank 0 can only move down (-1 is out of range), and rank 2 can
            // only move up (3 is not below 3).
            move.SetEnabled(source.QuickAccess.CanSave && rank >= 0
                && rank + step >= 0 && rank + step < selected.Length);
            row.Add(move);
        }
    }

    /// <summary>
    /// The button size never drops below 56: scale 0.5 gives 48/0.5 = 96, and scale 1 gives 48,
    /// which is raised to 56. The text size works the same way: scale 0.8 with TextFactor 1 gives
    /// 20, and scale 2 gives 8, which is raised to 16.
    /// </summary>
    private void LayoutQuickAccess(float scale)
    {
        quickAccessScale = scale;
        var size = Mathf.Max(56f, 48f / scale);
        var text = Mathf.Max(16f, 16f / (scale * UiScale.TextFactor));
        // The query is copied with ToList before filtering. It matches the toggles and move
        // buttons by their name prefix, plus the single choose-quick-access button.
        foreach (var button in Root.Query<Button>().ToList().Where(button =>
            button.name != null
            && (button.name.StartsWith("quick-access-")
                || button.name == "choose-quick-access")))
        {
            button.style.minWidth = size;
            button.style.minHeight = size;
            MenuTextStyles.SetFontSize(button, text);
            foreach (var label in button.Query<Label>().ToList())
                MenuTextStyles.SetFontSize(label, text);
        }
        // The first pass skips labels that are not yet attached to a panel. The scheduled second
        // pass catches them once the root is on a panel.
        FitQuickAccessStates();
        if (Root.panel != null)
            Root.schedule.Execute(FitQuickAccessStates).ExecuteLater(1);
        var rail = UiScale.QuickNavigationRailWidth * scale;
        // The margin is half of the safe width left beside a 1480-unit-wide area scaled to pixels.
        // It uses viewportSafe once viewportPixels is known and Screen.safeArea otherwise. For
        // example, width 1920 at scale 1 gives (1920 - 1480) / 2 = 220.
        var horizontal = BugReportPanelController.QuickAccessClearancePixels(
            ((viewportPixels.x > 0f ? viewportSafe.width : Screen.safeArea.width)
                - 1480f * scale) / 2f);
        // Up to three sample elements are sized. Any index with no matching element is skipped.
        for (var i = 0; i < 3; i++)
        {
            var sample = Root.Q("quick-access-sample-" + i);
            if (sample == null) continue;
            // The pixel size from the controller is divided by scale so that the style value
            // matches the scaled panel.
            var sampleSize = BugReportPanelController.QuickAccessSidePixels(i, rail, horizontal) / scale;
            sample.style.width = sampleSize;
            sample.style.height = sampleSize;
        }
    }

    private void FitQuickAccessStates()
    {
        // The padding factor shrinks as text gets larger, but never below 1. TextFactor 1 gives
        // 1.4, TextFactor 2 gives 0.7, which is raised to 1, and any factor under 0.9 counts as
        // 0.9, which gives about 1.56.
        var padding = Mathf.Max(1f, 1.4f / Mathf.Max(0.9f, UiScale.TextFactor));
        foreach (var state in page.Query<Label>(className: "settings-quick-state").ToList())
        {
            if (state.panel == null || string.IsNullOrEmpty(state.text)) continue;
            var measured = state.MeasureTextSize(state.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
            // The padded width is rounded up, with a floor of 48. For example, measured 30 × 1.4 =
            // 42 becomes 48, and measured 40 × 1.4 = 56 stays 56.
            state.style.minWidth = Mathf.Ceil(Mathf.Max(48f, measured * padding));
        }
    }

    private void Toggle(VisualElement parent, string id, string text)
    {
        var legacy = source.Toggles[id];
        // The write ignores the requested value and calls source.Toggle, so each click flips the
        // stored toggle once.
        Switch(parent, id, text, () => legacy.isOn, _ => source.Toggle(id), source.CanChange(id));
    }

    private void Switch(VisualElement parent, string id, string text,
        Func<bool> read, Action<bool> write, bool enabled = true, string lockKey = null)
    {
        Switch(parent, id, () => SettingsCopy.Text(text), read, write, enabled, lockKey);
    }

    private void Switch(VisualElement parent, string id,
        Func<string> resolve, Func<bool> read, Action<bool> write,
        bool enabled, string lockKey = null)
    {
        var row = Row(parent, "");
        // A switch only counts as locked when it is disabled and has a lock key. A disabled switch
        // without a key is simply greyed out.
        var locked = !enabled && !string.IsNullOrEmpty(lockKey);
        var toggle = MakeSwitch(id, read, write, enabled, lockKey);
        row.Add(toggle);
        if (locked) row.Insert(0, Padlock(id + "-lock"));
        var label = row.Q<Label>();
        // Text and tooltip are evaluated in a single pass.
        localization.Bind(label, () =>
        {
            var caption = resolve();
            // The label and the switch share one tooltip. A locked switch shows the lock reason
            // instead of its caption.
            label.tooltip = toggle.tooltip = locked ? LockedReason(lockKey) : caption;
            return caption;
        });
    }

    private Button MakeSwitch(string id, Func<bool> read,
        Action<bool> write, bool enabled, string lockKey, string caption = null)
    {
        var locked = !enabled && !string.IsNullOrEmpty(lockKey);
        // Each click writes the negation of the current read value. A locked switch only shows a
        // toast with the reason and never writes.
        var button = new Button(() =>
        {
            if (locked) { Toast(() => LockedReason(lockKey)); return; }
            write(!read());
            RefreshAfterWrite();
        }) { name = id };
        var captionLabel = new Label { pickingMode = PickingMode.Ignore };
        button.Add(captionLabel);
        button.style.minHeight = touchHeight;
        button.AddToClassList("settings-switch");
        button.EnableInClassList("on", read());
        // A locked switch stays enabled so that its click can still explain the lock.
        button.SetEnabled(enabled | locked);
        var mark = Element("settings-switch-mark", button);
        Element("settings-switch-thumb", mark);
        // A locked switch explains itself with the padlock styling.
        if (locked) LockControl(button, lockKey);
        // With no fixed caption, the label shows On or Off from read() each time the binding runs.
        localization.Bind(captionLabel, () => SettingsCopy.Text(caption
            ?? (read() ? "On" : "Off")));
        return button;
    }

    private void LockControl(Button button, string lockKey)
    {
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("ll-btn-locked");
        button.tooltip = LockedReason(lockKey);
    }

    /// <summary>
    /// Locks a selector-style button and puts a padlock where its arrow was.
    /// </summary>
    private void LockedChoicePadlock(Button button, string lockKey)
    {
        LockControl(button, lockKey);
        // The closed state must not pretend that the ordinary selector can
        // still expand.
        button.Q("settings-select-arrow")?.RemoveFromHierarchy();
        var lockIcon = Padlock(button.name + "-lock");
        // The padlock is taken out of the flow and centred vertically: top 50% plus a -50%
        // translate, 8 from the right edge. The inline margin from Padlock is cleared.
        lockIcon.style.marginRight = 0;
        lockIcon.style.position = Position.Absolute;
        lockIcon.style.right = 8;
        lockIcon.style.top = Length.Percent(50);
        lockIcon.style.translate = new Translate(0, Length.Percent(-50));
        button.Add(lockIcon);
    }

    private VisualElement Padlock(string name)
    {
        var icon = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        // The icon grows as the panel scale shrinks. panelScale 1 gives 18, 0.5 gives 36, and
        // anything under 0.5 is treated as 0.5, so the icon is at most 36. panelScale 2 gives 9,
        // which is raised to 16.
        var size = Mathf.Ceil(Mathf.Max(16f, 18f / Mathf.Max(0.5f, panelScale)));
        icon.style.width = size;
        icon.style.height = size;
        icon.style.flexShrink = 0;
        icon.style.marginRight = 6;
        InventoryPresentation.Sprite(icon, "lock");
        return icon;
    }

    private static string LockedReason(string lockKey)
    {
        // An empty lock key gives an empty reason rather than a looked-up text.
        return string.IsNullOrEmpty(lockKey) ? string.Empty : SettingsCopy.Text(lockKey);
    }

    /// <summary>
    /// Builds one button per caption, with the default captions used when none are passed. Button i
    /// writes i and is marked selected when read() returns i, so the number of captions sets the
    /// range of values.
    /// </summary>
    private void ThreeWay(VisualElement parent, string id, string text,
        Func<int> read, Action<int> write, params string[] captions)
    {
        if (captions.Length == 0) captions = new[] { "All", "Others", "None" };
        var label = new Label(text);
        label.AddToClassList("settings-label");
        parent.Add(label);
        BindOwned(label, text);
        var row = Element("settings-choice-row", parent);
        for (var i = 0; i < captions.Length; i++)
        {
            // The loop variable is copied because a C# for-loop variable is shared by all
            // closures; without the copy, every button would write captions.Length.
            var index = i;
            var button = MakeButton(captions[i], id + "-" + i,
                () => { write(index); RefreshAfterWrite(); });
            button.AddToClassList("settings-flex-button");
            button.EnableInClassList("selected", read() == i);
            row.Add(button);
        }
    }

    private void ScreenShakeRow(VisualElement parent)
    {
        var root = new VisualElement { name = "screen-shake-row" };
        parent.Add(root);
        var label = new Label("Screen shake");
        label.AddToClassList("settings-label");
        root.Add(label);
        BindOwned(label, "Screen shake");
        var row = Element("settings-choice-row", root);
        // Reduced motion locks every choice.
        var locked = Cyrolin.UI.Hud.HudRuntimeController.ReducedMotion;
        // Choice i is selected when the effective level converts to i. Clicking writes
        // (ScreenShakeLevel)i, so the order of ScreenShakeChoices must follow the enum values.
        var level = (int)ScreenShake.EffectiveLevel;
        for (var i = 0; i < ScreenShakeChoices.Length; i++)
        {
            var index = i;
            var (title, description) = ScreenShakeChoices[i];
            var button = MakeButton("", "screen-shake-" + i,
                () =>
                {
                    // ReducedMotion is checked again at click time because the row shows its state
                    // from when it was built.
                    if (Cyrolin.UI.Hud.HudRuntimeController.ReducedMotion) return;
                    ScreenShake.Level = (ScreenShakeLevel)index;
                    RefreshAfterWrite();
                });
            localization.Bind(button, title, description);
            button.AddToClassList("settings-flex-button");
            button.AddToClassList(TouchFloorClass);
            FloorTouch(button);
            button.EnableInClassList("selected", level == i);
            button.SetEnabled(!locked);
            row.Add(button);
        }
    }

    private void BuildNameplates()
    {
        // The offset is read from the previous scroll view before it is replaced. It is zero on
        // the first build and after a tab switch, because ShowNameplateTab clears nameplateScroll.
        var offset = nameplateScroll?.scrollOffset ?? Vector2.zero;
        var tabs = Element("settings-choice-row settings-np-tabs", page);
        var players = MakeButton("Players", "np-tab-players",
            () => ShowNameplateTab(false));
        var enemies = MakeButton("Enemies", "np-tab-enemies",
            () => ShowNameplateTab(true));
        players.EnableInClassList("selected", !nameplateEnemiesTab);
        enemies.EnableInClassList("selected", nameplateEnemiesTab);
        tabs.Add(players);
        tabs.Add(enemies);
        var reset = MakeButton("Reset to default", "np-reset", () =>
        {
            source.Owner.ResetNameplates();
            Toast("Nameplate settings reset to defaults.");
        });
        // The auto left margin pushes the reset button to the far end of the tab row.
        reset.style.marginLeft = StyleKeyword.Auto;
        tabs.Add(reset);
        nameplateScroll = new ScrollView(ScrollViewMode.Vertical)
        {
            name = "nameplates-scroll",
            verticalScrollerVisibility = ScrollerVisibility.Auto
        };
        nameplateScroll.AddToClassList("settings-combat-scroll");
        nameplateScroll.AddToClassList("ll-scroll-v3-body");
        page.AddToClassList("ll-scroll-v3");
        page.Add(nameplateScroll);
        nameplateScroll.schedule.Execute(() => nameplateScroll.scrollOffset = offset).ExecuteLater(1);
        var grid = Element("settings-columns settings-np-columns", nameplateScroll.contentContainer);
        var left = Element("settings-column settings-first", grid);
        var right = Element("settings-column", grid);
        // The tab flag picks the builder that fills both columns.
        if (nameplateEnemiesTab) BuildEnemyNameplates(left, right);
        else BuildPlayerNameplates(left, right);
    }

    private void ShowNameplateTab(bool enemies)
    {
        // Picking the tab that is already open does nothing, so the scroll position is kept.
        if (nameplateEnemiesTab == enemies) return;
        nameplateEnemiesTab = enemies;
        nameplateScroll = null;
        Refresh();
    }

    private void RefreshAfterWrite()
    {
        // Does nothing on the nameplates page. There, NameplateChanged is the method that calls
        // Refresh.
        if (category != "nameplates") Refresh();
    }

    private void NameplateChanged()
    {
        if (category != "nameplates") return;
        // Dragging a slider must not recreate the slider — only its picture
        // changes meanwhile.
        if (!writingNameplateSlider)
        {
            Refresh();
            return;
        }
        // While a slider is being dragged, only the preview image is redrawn, and only if it can
        // be found on the page.
        var preview = page.Q<Image>("np-preview-tag");
        if (preview != null)
            NameplatePreview.UpdateImage(preview, source.Owner, previewSubject, panelScale);
    }

    // When the own tag is hidden, the preview shows another player's tag.
    private void ShowVisibleNameplateSample()
    {
        // Only acts when the preview shows the player's own tag and that tag is hidden. The
        // selected class is moved by hand instead of through Refresh.
        if (previewSubject != NameplatePreview.Subject.Self || !NameplatePrefs.HideOwnTag)
            return;
        previewSubject = NameplatePreview.Subject.Other;
        page.Q<Button>("np-preview-self")?.RemoveFromClassList("selected");
        page.Q<Button>("np-preview-other")?.AddToClassList("selected");
    }

    private void BuildPlayerNameplates(VisualElement left, VisualElement right)
    {
        // The switch shows the opposite of the stored toggle and writes back its opposite.
        var pets = source.Toggles["petnames"];
        // The stored toggle is inverted.
        Switch(left, "petnames", "Pet names", () => !pets.isOn,
            on => { pets.isOn = !on; Refresh(); }, source.CanChange("petnames"));
        Switch(left, "np-hide-own-tag", "Hide my nameplate", () => NameplatePrefs.HideOwnTag,
            value => { previewSubject = NameplatePreview.Subject.Self; NameplatePrefs.HideOwnTag = value; }, true);
        // One row per place, grouped above the head and below the feet.
        var stack = NameplatePrefs.Stack;
        // Runs for above (true) and then below (false). Each slot in the stack goes to the group
        // given by IsAbove, in stack order. A group with no slots gets a placeholder label
        // instead.
        var above = NameplatePrefs.Above;
        foreach (var group in new[] { true, false })
        {
            var section = Element("settings-np-section", left);
            Heading(section, group ? "Above the head" : "Below the feet");
            if (!stack.Any(slot => PlayerTagLayout.IsAbove(above, slot) == group))
            {
                var empty = new Label { name = group ? "np-empty-above" : "np-empty-below" };
                empty.AddToClassList("settings-np-safety");
                empty.AddToClassList("settings-np-empty");
                section.Add(empty);
                localization.Bind(empty, "ui.settings.np.place.empty", "Nothing here");
            }
            foreach (var slot in stack)
                if (PlayerTagLayout.IsAbove(above, slot) == group)
                    NameplatePlaceRow(section, slot, group);
        }
        var note = new Label { name = "np-place-note" };
        note.AddToClassList("settings-note");
        note.AddToClassList("settings-np-place-note");
        left.Add(note);
        localization.Bind(note, "ui.settings.np.places.note",
            "Tap a player for details.");

        Switch(left, "np-guild-initials-only", "Guild initials only", () => NameplatePrefs.GuildInitialsOnly,
            value => { previewSubject = NameplatePrefs.HideOwnTag
                ? NameplatePreview.Subject.Self : NameplatePreview.Subject.Other;
                NameplatePrefs.GuildInitialsOnly = value; }, true);
        Switch(left, "np-lighter-far-panels", "Lighter panels on far players", () => NameplatePrefs.LighterFarPanels,
            value => { previewSubject = NameplatePreview.Subject.Far; NameplatePrefs.LighterFarPanels = value; }, true);
        foreach (var (pref, label) in new[] { ("np_jewel", "Tier jewel"), ("np_power", "Level / rebirth arrows") })
        {
            var row = Row(left, label);
            row.AddToClassList("settings-np-order");
            NameplateSwitchButton(row, pref, label);
        }

        var presetGroup = Element("settings-np-preset", right);
        presetGroup.name = "np-preset";
        // The indices 0, 1 and 2 map to Full, Compact and Minimal. The heading shows Custom when
        // the current prefs match no preset. The preview switches to a visible tag before the
        // preset is written.
        ThreeWay(presetGroup, "np-preset",
            NameplatePrefs.Current == NameplatePrefs.Preset.Custom ? "Preset: Custom" : "Preset",
            () => source.NameplatePreset,
            preset => { ShowVisibleNameplateSample(); source.NameplatePreset = preset; },
            "Full", "Compact", "Minimal");
        var looks = Element("settings-choice-row settings-np-looks", right);
        looks.name = "np-looks";
        foreach (var (text, id, apply) in new (string Text, string Id, Action Apply)[]
        {
            ("Name below", "np-layout-split", NameplatePrefs.UseSplitLayout),
            ("Classic", "np-layout-classic", NameplatePrefs.UseClassicLayout)
        })
        {
            var action = apply;
            var button = MakeButton(text, id, () =>
            {
                ShowVisibleNameplateSample();
                action();
            });
            button.AddToClassList("settings-flex-button");
            looks.Add(button);
        }
        NameplateSizeRow(right);
        OpacityRow(right, "np-text-opacity", "Text", () => NameplatePrefs.TextOpacity,
            value => NameplatePrefs.TextOpacity = value, 40);
        OpacityRow(right, "np-panel-opacity", "Panel", () => NameplatePrefs.PanelOpacity,
            value => NameplatePrefs.PanelOpacity = value, 0);

        Heading(right, "Preview").AddToClassList("settings-np-preview-heading");
        var whose = Element("settings-choice-row", right);
        foreach (var (subject, id, label) in new[]
        {
            (NameplatePreview.Subject.Self, "np-preview-self", "My tag"),
            (NameplatePreview.Subject.Other, "np-preview-other", "Sample"),
            (NameplatePreview.Subject.Far, "np-preview-far", "Far player")
        })
        {
            var choice = subject;
            // Picking a preview subject stores it and calls Refresh, so the preview below is built
            // again for that subject.
            var button = MakeButton(label, id, () => { previewSubject = choice; Refresh(); });
            button.EnableInClassList("selected", previewSubject == choice);
            button.AddToClassList("settings-flex-button");
            whose.Add(button);
        }
        right.Add(NameplatePreview.Players(source.Owner, previewSubject, panelScale));
        NameplateHpRow(right);
    }
}
