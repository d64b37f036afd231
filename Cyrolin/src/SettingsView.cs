/*
 * Builds the Combat and Keyboard settings pages and a connection-preference row, and runs the
 * key-rebinding capture. Combat controls never hold values themselves: each one gets a getter and
 * setter lambda over TargetingSettings and hands them to the Switch and Selector helpers.
 * Dependent controls are disabled or padlocked from values read while the page is built. Rebinding
 * is a small state machine around `capturing`: StartKeyCapture sets it and takes an input hold
 * from KeyBindManager, and CompleteKeyCapture or CancelKeyCapture clear it and give the hold back.
 * The import and export dialog also takes that same hold.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

public sealed partial class SettingsView : IDisposable
{
    ScrollView combatScroll;
    /// <summary>
    /// Passed as lock keys to LockedReason for controls that depend on the "A second monster hits
    /// you" choice.
    /// </summary>
    const string LockInterrupt = "First set A second monster hits you to Switch to the attacker.";
    const string LockAutoPlayers = "First turn on Auto-target players.";
    /// <summary>
    /// Toasted as-is when a connection type the current server does not offer is tapped, and also
    /// given to LockControl.
    /// </summary>
    const string ConnectionLockedReason = "This server does not offer this type.";
    /// <summary>
    /// Action key of the binding being captured; null when no capture is running.
    /// </summary>
    string capturing;
    /// <summary>
    /// Reset to KeyCode.None whenever a capture ends, so a modifier pressed during one capture
    /// cannot carry over into the next.
    /// </summary>
    KeyCode pendingModifier;
    /// <summary>
    /// Tracks whether this view holds KeyBindManager input, so the hold is taken and released at
    /// most once.
    /// </summary>
    bool heldInput;
    bool modal;
    VisualElement pickerAnchor;
    bool pickerOpen;
    readonly LocalizedVisualTree localization;
    readonly SettingsSource source;
    readonly bool phone;
    readonly bool windowsPc;
    readonly Action close;
    readonly Action beginLayout;
    readonly VisualElement window;
    readonly VisualElement page;
    readonly VisualElement tabs;
    readonly VisualElement overlay;
    readonly VisualElement dialogBody;
    readonly VisualElement dialogActions;
    float toastUntil;
    bool nameplateEnemiesTab;
    bool quickAccessOpen;
    ScrollView quickAccessLeftScroll;
    ScrollView quickAccessRightScroll;
    ScrollView hudScroll;
    string quickAccessState;
    float closeScale;
    const string DesktopDisplayControlClass = "settings-pc-display-control";
    const float DESKTOP_DISPLAY_TARGET = 52f;
    Vector2 viewportPixels;
    Rect viewportSafe;
    readonly IVisualElementScheduledItem presentation;
    Button shareLayoutButton;
    Button editLayoutButton;
    Button movementLabelButton;
    string movementLabel;
    float presentedPanelScale;
    float presentedTextFactor;
    float presentedTouchHeight;
    float presentedLanguageTouchHeight;
    int presentationChildrenRuns;
    readonly KeyBindManager movementKeys;
    bool reportTipsRowShown;
    const int UNLIMITED_FPS = -1;
    internal const string WorldEffectsCaption = "Weather and world effects";
    ScrollView nameplateScroll;
    NameplatePreview.Subject previewSubject;
    bool writingNameplateSlider;
    const string TouchFloorClass = "settings-touch-floor";
    (int, int, FullScreenMode, int, int) shownWindow;
    Button windowSizeControl;
    bool hasWindowedChoice;
    Button tabsPrevious;
    Button tabsNext;
    int tabPage;
    int tabsPerPage;

    void BuildCombat()
    {
        // Saved before the page is rebuilt so the scroll position survives a Refresh; it is null
        // on the first build, which gives the top.
        var offset = combatScroll?.scrollOffset ?? Vector2.zero;
        var reset = MakeButton("Reset to defaults", "combat-reset",
            () => { TargetingSettings.ResetToDefaults(); Refresh(); Toast("Combat settings reset to defaults."); });
        var presets = Element("settings-choice-row", page);
        presets.style.flexWrap = Wrap.Wrap;
        presets.Add(reset);
        foreach (var preset in TargetingSettings.PresetNames)
        {
            var name = preset;
            // The element name is derived from the preset, so a preset named "Two Hands" gets the
            // button "combat-preset-two-hands".
            presets.Add(MakeButton(preset, "combat-preset-" + preset.Replace(' ', '-').ToLowerInvariant(), () =>
            {
                TargetingSettings.ApplyPreset(name);
                Refresh();
                // The message is passed as a function, so the format string and preset name go
                // through SettingsCopy.Text whenever Toast evaluates it, not once here.
                Toast(() => string.Format(SettingsCopy.Text("Preset applied: {0}"), SettingsCopy.Text(name)));
            }));
        }
        combatScroll = new ScrollView(ScrollViewMode.Vertical) { name = "combat-scroll" };
        combatScroll.AddToClassList("settings-combat-scroll");
        combatScroll.AddToClassList("ll-scroll-v3-body");
        page.AddToClassList("ll-scroll-v3");
        page.Add(combatScroll);
        // Restoring is deferred by at least 1 ms so the offset is applied after the new scroll
        // view is in the panel and has content, not to a view that has not been laid out.
        combatScroll.schedule.Execute(() => combatScroll.scrollOffset = offset).ExecuteLater(1);
        var columns = Element("settings-columns", combatScroll.contentContainer);
        var left = Element("settings-column settings-first", columns);
        var right = Element("settings-column", columns);
        Heading(left, "Attack button");
        CombatChoice(left, "afterKill", "After the target dies", () => TargetingSettings.AfterKill, value => TargetingSettings.AfterKill = value,
            true, new[] { "Stop and wait", "Attack the next one" });
        CombatChoice(left, "pressWithTarget", "Attack press when you have a target", () => TargetingSettings.PressWithTarget, value => TargetingSettings.PressWithTarget = value,
            true, new[] { "Keep target", "Pick the next one" });
        CombatSwitch(left, "attackWhileWalking", "Attack while walking", () => TargetingSettings.AttackWhileWalking, value => TargetingSettings.AttackWhileWalking = value);
        CombatSwitch(left, "skillsAutoPick", "Skills pick a target automatically", () => TargetingSettings.SkillsAutoPick, value => TargetingSettings.SkillsAutoPick = value);
        CombatSwitch(left, "dropOnLeave", "Stop when the target leaves range or sight", () => TargetingSettings.DropOnLeave, value => TargetingSettings.DropOnLeave = value);
        Heading(left, "Pick");
        CombatChoice(left, "pickArea", "Pick area", () => TargetingSettings.PickArea, value => TargetingSettings.PickArea = value,
            true, new[] { "Front only (90°)", "Front half (180°)", "All around (360°)" });
        CombatChoice(left, "pickRange", "Max pick range", () => TargetingSettings.PickRange, value => TargetingSettings.PickRange = value,
            true, new[] { "Short (3)", "Normal (5)", "Long (7)" });
        CombatChoice(left, "priority", "Pick priority (monsters)", () => TargetingSettings.Priority, value => TargetingSettings.Priority = value,
            true, new[] { "Closest", "Lowest health", "Highest threat", "The one hitting me" });
        CombatChoice(left, "mixed", "Monsters and players both in front", () => TargetingSettings.Mixed, value => TargetingSettings.Mixed = value,
            true, new[] { "Closest", "Monsters first", "Players first" });
        CombatSwitch(left, "pickBehindObstacles", "Pick targets behind obstacles", () => TargetingSettings.PickBehindObstacles, value => TargetingSettings.PickBehindObstacles = value);
        CombatSwitch(left, "showPickArea", "Show the pick area on press", () => TargetingSettings.ShowPickArea, value => TargetingSettings.ShowPickArea = value);
        Heading(left, "Interruptions");
        // Read once at build time: index 0 is "Keep current target", so the switch delay and
        // finish-low controls are live only when switching to the attacker is chosen.
        var monsterRace = TargetingSettings.Interrupt != 0;
        CombatChoice(left, "interrupt", "A second monster hits you", () => TargetingSettings.Interrupt, value => TargetingSettings.Interrupt = value,
            true, new[] { "Keep current target", "Switch to the attacker" });
        CombatChoice(left, "switchDelay", "Switch delay", () => TargetingSettings.SwitchDelay, value => TargetingSettings.SwitchDelay = value,
            monsterRace, new[] { "Instant", "0.5 s", "1 s", "2 s" }, LockInterrupt);
        CombatSwitch(left, "finishLow", "Finish low targets first", () => TargetingSettings.FinishLow, value => TargetingSettings.FinishLow = value,
            monsterRace, LockInterrupt);
        Heading(left, "Hit back");
        CombatSwitch(left, "hitBackMonsters", "Hit back monsters", () => TargetingSettings.HitBackMonsters, value => TargetingSettings.HitBackMonsters = value);
        CombatSwitch(left, "hitBackPlayers", "Hit back players", () => TargetingSettings.HitBackPlayers, value => TargetingSettings.HitBackPlayers = value);
        CombatChoice(left, "hitBackDelay", "Hit back delay", () => TargetingSettings.HitBackDelay, value => TargetingSettings.HitBackDelay = value,
            true, new[] { "Instant", "0.5 s", "1 s" });
        CombatSwitch(left, "hitBackWhileMoving", "Hit back while moving", () => TargetingSettings.HitBackWhileMoving, value => TargetingSettings.HitBackWhileMoving = value);

        Heading(right, "Players");
        CombatSwitch(right, "autoPlayers", "Auto-target players", () => TargetingSettings.AutoPlayers, value => TargetingSettings.AutoPlayers = value);
        // Enabled only if Auto-target players was on when the page was built; otherwise it is
        // padlocked with LockAutoPlayers.
        CombatChoice(right, "bluePicks", "Blue picks", () => TargetingSettings.BluePicks, value => TargetingSettings.BluePicks = value,
            TargetingSettings.AutoPlayers, new[] { "Outlaws and flagged players", "Outlaws only" }, LockAutoPlayers);
        CombatSwitch(right, "neverGuild", "Never my guild", () => TargetingSettings.NeverGuild, value => TargetingSettings.NeverGuild = value);
        CombatSwitch(right, "neverParty", "Never my party", () => TargetingSettings.NeverParty, value => TargetingSettings.NeverParty = value);
        CombatSwitch(right, "neverAllies", "Never guild allies", () => TargetingSettings.NeverAllies, value => TargetingSettings.NeverAllies = value);
        CombatSwitch(right, "neverFriends", "Never friends", () => TargetingSettings.NeverFriends, value => TargetingSettings.NeverFriends = value);
        CombatSwitch(right, "neverWhite", "Never White players", () => TargetingSettings.NeverWhite, value => TargetingSettings.NeverWhite = value);
        CombatSwitch(right, "onlyAttackers", "Only players who hit me first", () => TargetingSettings.OnlyAttackers, value => TargetingSettings.OnlyAttackers = value);
        CombatChoice(right, "levelGap", "Skip much lower players", () => TargetingSettings.LevelGap, value => TargetingSettings.LevelGap = value,
            true, new[] { "Off", "10 levels", "20 levels", "50 levels" });
        Heading(right, "Tap and clear");
        CombatSwitch(right, "tapLocks", "A tapped target stays", () => TargetingSettings.TapLocks, value => TargetingSettings.TapLocks = value);
        CombatSwitch(right, "tapBarClears", "Tap the target bar to clear", () => TargetingSettings.TapBarClears, value => TargetingSettings.TapBarClears = value);
        CombatSwitch(right, "groundTapClears", "Tap on the ground clears the target", () => TargetingSettings.GroundTapClears, value => TargetingSettings.GroundTapClears = value);
        Heading(right, "Target signal");
        // Goes through the shared Toggle helper under the plain key "range", so it gets no
        // "combat-" prefix.
        Toggle(right, "range", "Show skill range");
        CombatSwitch(right, "targetBar", "Target bar", () => TargetingSettings.TargetBar, value => TargetingSettings.TargetBar = value);
        CombatSwitch(right, "buttonPicture", "Target picture on the Attack button", () => TargetingSettings.ButtonPicture, value => TargetingSettings.ButtonPicture = value);
        CombatSwitch(right, "sound", "Sound on a new target", () => TargetingSettings.Sound, value => TargetingSettings.Sound = value);
        CombatSwitch(right, "outline", "Red outline on the target", () => TargetingSettings.Outline, value => TargetingSettings.Outline = value);
    }

    /// <summary>
    /// Adds the "combat-" prefix to the element name and otherwise forwards to Switch unchanged.
    /// </summary>
    void CombatSwitch(VisualElement parent, string key, string text, Func<bool> read, Action<bool> write,
        bool enabled = true, string lockKey = null)
    {
        Switch(parent, "combat-" + key, text, read, write, enabled, lockKey);
    }

    /// <summary>
    /// A disabled choice with a lock key stays clickable behind a padlock and explains itself on
    /// tap. A disabled choice without a lock key is only greyed out. For example, switchDelay with
    /// Interrupt at 0 comes in with enabled false and LockInterrupt, so it is locked.
    /// </summary>
    void CombatChoice(VisualElement parent, string key, string text, Func<int> read, Action<int> write,
        bool enabled, string[] options, string lockKey = null)
    {
        var locked = !enabled && !string.IsNullOrEmpty(lockKey);
        // Each caption is wrapped in a function so SettingsCopy.Text is looked up every time the
        // selector shows it.
        Func<string>[] choices = options.Select<string, Func<string>>(option => () => SettingsCopy.Text(option)).ToArray();
        Selector(parent, "combat-" + key, text, choices, read, write, null,
            locked ? (Action)(() => Toast(() => LockedReason(lockKey))) : null);
        // Looks up the Button that Selector just created under parent, using the same "combat-"
        // name.
        var choice = parent.Q<Button>("combat-" + key);
        choice.AddToClassList("settings-select-stacked");
        choice.parent.AddToClassList("settings-row-stacked");
        // Locked choices skip SetEnabled(false) on purpose: a disabled element receives no clicks,
        // so the tap that toasts the lock reason would never fire.
        if (locked)
        {
            LockedChoicePadlock(choice, lockKey);
            return;
        }
        choice.SetEnabled(enabled);
    }

    /// <summary>
    /// Adds nothing when there is no owner helper or its ConnectionChoiceAllowed is false.
    /// Otherwise it shows one button per entry of ConnectionCaptions, with unoffered types
    /// padlocked.
    /// </summary>
    void ConnectionRow(VisualElement parent)
    {
        var owner = source.Owner != null ? source.Owner.ObjectHelper : null;
        if (owner == null || !owner.ConnectionChoiceAllowed)
        {
            return;
        }
        Offers(owner, out var tcp, out var udp);
        var section = new VisualElement { name = "connection-row" };
        parent.Add(section);
        parent = section;
        var heading = new Label("Connection");
        heading.AddToClassList("settings-label");
        parent.Add(heading);
        BindOwned(heading, "Connection");
        var row = Element("settings-choice-row", parent);
        // The current preference is read once, so the "selected" class reflects the value at build
        // time; RefreshAfterWrite runs after each change.
        var chosen = (int)ClientPreferences.ConnectionPreference;
        for (var value = 0; value < ConnectionCaptions.Length; value++)
        {
            var option = value;
            // Option 0 is always offered, option 1 depends on the TCP port, and every later option
            // depends on the UDP port.
            var offered = value == 0 || (value == 1 ? tcp : udp);
            var button = MakeButton(ConnectionCaptions[value], "connection-" + value, () =>
            {
                // The handler checks the offer again and toasts instead of writing, so an
                // unoffered preference is never stored from this row.
                if (!offered)
                {
                    Toast(ConnectionLockedReason);
                    return;
                }
                ClientPreferences.ConnectionPreference = (ConnectionChoice.Preference)option;
                RefreshAfterWrite();
            });
            button.AddToClassList("settings-flex-button");
            button.EnableInClassList("selected", chosen == value);
            if (!offered)
            {
                LockControl(button, ConnectionLockedReason);
                button.Insert(0, Padlock(button.name + "-lock"));
            }
            row.Add(button);
        }
        Note(parent, "A change applies when you are out of a fight.");
    }

    /// <summary>
    /// Both flags start true. A missing RemoteData_list, or no entry that IsCurrentServer accepts,
    /// leaves every type offered. Null remotes, worlds and servers are skipped.
    /// </summary>
    static void Offers(ObjectHelper helper, out bool tcp, out bool udp)
    {
        tcp = udp = true;
        if (helper.RemoteData_list == null)
        {
            return;
        }
        foreach (var remote in helper.RemoteData_list)
        {
            if (remote?.all_worlds == null)
            {
                continue;
            }
            foreach (var world in remote.all_worlds)
            {
                if (world?.servers == null)
                {
                    continue;
                }
                foreach (var server in world.servers)
                {
                    if (server == null || !helper.IsCurrentServer(server))
                    {
                        continue;
                    }
                    // A port counts only if it parses as a ushort other than 0. For example, port
                    // "7777" with udp_port "" gives tcp true and udp false, and a negative or
                    // over-65535 text is false.
                    tcp = ushort.TryParse(server.port, out var port) && port != 0;
                    udp = ushort.TryParse(server.udp_port, out var udpPort) && udpPort != 0;
                    // Stops at the first matching server, so later duplicates of the current
                    // server are ignored.
                    return;
                }
            }
        }
    }

    void BuildKeyboard()
    {
        // Cleared first so buttons from an earlier build cannot be targeted by a capture after the
        // page is rebuilt.
        keyButtons.Clear();
        if (phone || KeyBindManager.Instance == null)
        {
            Note(page, phone ? "Keyboard controls are available on PC." : "Keyboard controls are not available yet.");
            return;
        }
        var columns = Element("settings-columns settings-key-columns", page);
        // Three columns, each taking one or two categories in order. The headings array must line
        // up index for index with groups.
        var groups = new[] { new[] { "Movement", "Actions" }, new[] { "Skills", "Potions" }, new[] { "Menus" } };
        var headings = new[] { "Movement & actions", "Skills & potions", "Menus" };
        for (var groupIndex = 0; groupIndex < groups.Length; groupIndex++)
        {
            var column = Element("settings-column" + (groupIndex < 2 ? " settings-first" : ""), columns);
            Heading(column, headings[groupIndex]);
            foreach (var category in groups[groupIndex])
            {
                // Each category scans the whole ActionDisplayInfo, so rows appear in that
                // collection's order, filtered by category.
                foreach (var action in KeyBindManager.ActionDisplayInfo)
                {
                    // Skips actions of other categories, actions KeyBindManager reports as unused,
                    // and open_pet_menu while the current ObjectHelper has minions enabled.
                    if (action.Value.Category != category || (action.Key == "open_pet_menu" && ObjectHelper.Current != null && ObjectHelper.Current.MinionsEnabled) || KeyBindManager.Unused(action.Key))
                    {
                        continue;
                    }
                    var row = Row(column, action.Value.Display);
                    row.AddToClassList("settings-key-row");
                    var button = MakeButton(BindingText(action.Key), "key-" + action.Key, () => StartKeyCapture(action.Key));
                    button.AddToClassList("settings-key-button");
                    keyButtons[action.Key] = button;
                    row.Add(button);
                    // While this action is being captured the bound text reads "Press a key…";
                    // otherwise it shows the current binding.
                    localization.Bind(button, () => capturing == action.Key ? SettingsCopy.Text("Press a key…") : BindingText(action.Key));
                    // On losing focus, the cancel is checked again after 100 ms and happens only
                    // if this same action is still being captured. A capture that has finished, or
                    // moved to another action in the meantime, is left alone.
                    button.RegisterCallback<FocusOutEvent>(_ => Root.schedule.Execute(() => { if (capturing == action.Key) CancelKeyCapture(); }).ExecuteLater(100));
                }
            }
        }
        var footer = Element("settings-key-footer", page);
        var reset = MakeButton("Reset defaults", "keys-reset", () =>
        {
            KeyBindManager.Instance.ResetToDefaults();
            Refresh();
            Toast("All keybindings reset to defaults");
        });
        reset.AddToClassList("settings-destructive");
        footer.Add(reset);
        footer.Add(MakeButton("Import", "keys-import", () => ShowKeyDialog(false)));
        footer.Add(MakeButton("Export", "keys-export", () => ShowKeyDialog(true)));
    }

    void BindKeyInput()
    {
        // Key events are taken in the trickle-down phase, so Root sees them before the focused
        // button or field does. Navigation events are handled in the bubble phase.
        Root.RegisterCallback<KeyDownEvent>(OnCaptureKeyDown, TrickleDown.TrickleDown);
        Root.RegisterCallback<KeyUpEvent>(OnCaptureKeyUp, TrickleDown.TrickleDown);
        Root.RegisterCallback<NavigationCancelEvent>(OnCaptureCancel, TrickleDown.NoTrickleDown);
        Root.RegisterCallback<NavigationSubmitEvent>(OnCaptureSubmit, TrickleDown.NoTrickleDown);
        Root.RegisterCallback<NavigationMoveEvent>(OnCaptureMove, TrickleDown.NoTrickleDown);
    }

    /// <summary>
    /// Idempotent: a second call while the hold is taken does nothing, so KeyBindManager is not
    /// asked for a hold twice.
    /// </summary>
    void HoldInput()
    {
        if (heldInput)
        {
            return;
        }
        KeyBindManager.HoldInput(this);
        heldInput = true;
    }

    /// <summary>
    /// Ends any capture and lets go of the input hold. The flag is cleared even when nothing was
    /// held.
    /// </summary>
    public void ReleaseInput()
    {
        CancelKeyCapture();
        if (heldInput)
        {
            KeyBindManager.ReleaseInput(this, true);
        }
        heldInput = false;
    }

    /// <summary>
    /// Restores the old button's text and look, then releases the input hold whether a capture or
    /// the key dialog took it. Safe to call with no capture running.
    /// </summary>
    void CancelKeyCapture()
    {
        if (capturing != null && keyButtons.TryGetValue(capturing, out var previous))
        {
            previous.text = BindingText(capturing);
            previous.RemoveFromClassList("selected");
        }
        if (heldInput)
        {
            KeyBindManager.ReleaseInput(this, true);
            heldInput = false;
        }
        capturing = null;
        pendingModifier = KeyCode.None;
    }

    string BindingText(string action)
    {
        var binding = KeyBindManager.Instance.GetBinding(action);
        // An unbound action, meaning KeyCode.None, shows the localized "Not Set"; any other
        // binding shows its own ToString.
        return binding.Key == KeyCode.None ? SettingsCopy.Text("Not Set") : binding.ToString();
    }

    /// <summary>
    /// Precondition: the action must have a button from BuildKeyboard, because the indexer throws
    /// for an unknown key.
    /// </summary>
    void StartKeyCapture(string action)
    {
        // Cancelling first restores a previously capturing button and drops its hold; HoldInput
        // then takes the hold again for this capture.
        CancelKeyCapture();
        capturing = action;
        HoldInput();
        var button = keyButtons[action];
        button.text = SettingsCopy.Text("Press a key…");
        button.AddToClassList("selected");
        // Focus is what lets the FocusOut handler from BuildKeyboard cancel the capture when the
        // user clicks elsewhere.
        button.Focus();
    }

    void CompleteKeyCapture(KeyCode key, EventModifiers modifiers)
    {
        // Copied before CancelKeyCapture, which sets capturing to null.
        var action = capturing;
        var entry = new KeyBindEntry(key, modifiers);
        // A non-empty result names another action whose binding was swapped with this one; it is
        // looked up in ActionDisplayInfo for the toast.
        var swapped = KeyBindManager.Instance.SetBinding(action, entry);
        var warning = entry.GetReservedKeyWarning();
        capturedFrame = Time.frameCount;
        CancelKeyCapture();
        // Refresh may rebuild the key buttons, so the button to refocus is looked up again
        // afterwards with TryGetValue, which tolerates a missing entry.
        Refresh();
        if (keyButtons.TryGetValue(action, out var focused))
        {
            focused.Focus();
        }
        // Only one toast is shown: the swap report wins over a reserved-key warning.
        if (!string.IsNullOrEmpty(swapped))
        {
            Toast(() => string.Format(SettingsCopy.Text("Swapped: {0} → {1}"), SettingsCopy.Text(KeyBindManager.ActionDisplayInfo[swapped].Display), BindingText(swapped)));
        }
        else if (!string.IsNullOrEmpty(warning))
        {
            Toast(warning);
        }
    }

    /// <summary>
    /// Matches left and right Shift, Control, Alt and Command, plus AltGr.
    /// </summary>
    static bool IsModifier(KeyCode key) => key == KeyCode.LeftShift || key == KeyCode.RightShift ||
        key == KeyCode.LeftControl || key == KeyCode.RightControl || key == KeyCode.LeftAlt || key == KeyCode.RightAlt ||
        key == KeyCode.LeftCommand || key == KeyCode.RightCommand || key == KeyCode.AltGr;

    /// <summary>
    /// Maps a modifier key to its EventModifiers flag, with AltGr counting as Alt; for example
    /// RightControl gives Control. Any other key gives None.
    /// </summary>
    static EventModifiers ModifierFlag(KeyCode key) => key switch
    {
        KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.AltGr => EventModifiers.Alt,
        KeyCode.LeftControl or KeyCode.RightControl => EventModifiers.Control,
        KeyCode.LeftShift or KeyCode.RightShift => EventModifiers.Shift,
        KeyCode.LeftCommand or KeyCode.RightCommand => EventModifiers.Command,
        _ => EventModifiers.None,
    };

    void ShowKeyDialog(bool export)
    {
        ShowDialog(export ? "Export keybindings" : "Import keybindings");
        var prompt = new Label(export ? "Profile name" : "Paste the keybind profile JSON");
        dialogBody.Add(prompt);
        BindOwned(prompt, export ? "Profile name" : "Paste the keybind profile JSON");
        // Export prefills a localized profile name on one line. Import prefills the clipboard
        // text, or an empty string when the clipboard is null, in a multiline field.
        var field = new TextField { name = "key-profile-input", multiline = !export, value = export ? SettingsCopy.Text("My Keybinds") : (GUIUtility.systemCopyBuffer ?? "") };
        field.AddToClassList(export ? "settings-text" : "settings-json");
        dialogBody.Add(field);
        // Holds input so that typing in the field does not also fire game keybindings.
        HoldInput();
        field.Focus();
        dialogActions.Add(MakeButton("Cancel", "key-dialog-cancel", () => Dismiss()));
        dialogActions.Add(MakeButton(export ? "Copy to clipboard" : "Import", "key-dialog-confirm", () =>
        {
            if (export)
            {
                // The field text is the profile name handed to ExportToJson, and the JSON goes to
                // the system clipboard.
                GUIUtility.systemCopyBuffer = KeyBindManager.Instance.ExportToJson(field.value);
                Dismiss();
                Toast("Keybindings copied to clipboard!");
            }
            else
            {
                var result = KeyBindManager.Instance.ImportFromJson(field.value);
                Dismiss();
                // Refresh runs after the import so the key buttons show the new bindings. The
                // toast reports the imported and skipped counts on success, or the localized error
                // on failure.
                Refresh();
                Toast(() => result.success ? string.Format(SettingsCopy.Text("Imported {0} keybindings ({1} skipped)"), result.importedCount, result.errorCount) : string.Format(SettingsCopy.Text("Import failed: {0}"), SettingsCopy.Error(result.errorMessage)));
            }
        }));
    }
}
