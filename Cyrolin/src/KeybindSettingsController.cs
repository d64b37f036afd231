/*
 * Drives the keybinding settings page: it clones a UXML tree into a UIDocument, localizes its
 * fixed captions, builds one row per bindable action into per-category containers, and lets the
 * player rebind an action by clicking its button and pressing a key. KeyBindManager owns the
 * bindings; this controller reads them, writes through SetBinding, ResetToDefaults and the JSON
 * import and export calls, and repaints buttons when the manager's change, swap and reset events
 * fire. Capture state lives in three fields that StartCapture sets and CancelCapture or
 * CompleteCapture clear, and the key, navigation and focus handlers check it before acting. When a
 * SettingsPanelController exists, Show hands off to its keyboard page; otherwise the controller
 * toggles its own overlay.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Linq;
using System.Collections.Generic;
using EventModifiers = UnityEngine.EventModifiers;

/// <summary>
/// Controller for the Keybind Settings UI.
/// Handles rebinding actions, detecting duplicates, and UI navigation.
/// </summary>
public class KeybindSettingsController : MonoBehaviour
{
    /// <summary>
    /// Document whose root is cleared and refilled from keybindSettingsAsset; if it is unassigned,
    /// InitializeUI logs an error and leaves every UI field null.
    /// </summary>
    [Header("UI References")]
    [SerializeField] private UIDocument uiDocument;
    /// <summary>
    /// Optional; when null, the document's existing tree is queried as is instead of being
    /// replaced.
    /// </summary>
    [SerializeField] private VisualTreeAsset keybindSettingsAsset;

    /// <summary>
    /// Also serves as the run-once flag for InitializeUI: once it is non-null, later calls return
    /// immediately.
    /// </summary>
    private Assets.SimpleLocalization.LocalizedVisualTree _localization;

    // Singleton
    public static KeybindSettingsController Instance { get; private set; }

    // UI Elements (queried in InitializeUI)
    private VisualElement _root;
    private VisualElement _overlay;
    /// <summary>
    /// Maps manager action ids to their row buttons; rebuilt from scratch by BuildKeybindRows and
    /// used by the change handlers and RefreshAllBindings to repaint text.
    /// </summary>
    private Dictionary<string, Button> _keybindButtons = new Dictionary<string, Button>();

    // Capture state
    private bool _isCapturing = false;
    /// <summary>
    /// Set together with _capturingButton and _isCapturing in StartCapture, and cleared together,
    /// so a non-null value means a capture is in progress for that action.
    /// </summary>
    private string _capturingAction = null;
    private Button _capturingButton = null;

    // Toast state
    private VisualElement _toastContainer;
    private Label _toastMessage;
    /// <summary>
    /// Absolute Time.unscaledTime at which the toast hides; 0 means no hide is pending.
    /// </summary>
    private float _toastHideTime = 0f;

    // Export/Import dialog state
    private VisualElement _exportDialog;
    private VisualElement _importDialog;
    private TextField _profileNameField;
    private TextField _importJsonField;

    // True once BuildKeybindRows() has run, so we rebuild if the available actions
    // change (skills bound after the page was first opened).
    private bool _rowsBuilt;

    // Rows live on the shared category page now (they used to be a separate overlay).
    public bool IsVisible => (SettingsPanelController.Instance != null && SettingsPanelController.Instance.IsShown && SettingsPanelController.Instance.View.Category == "keyboard") || (_overlay != null && _overlay.resolvedStyle.display == DisplayStyle.Flex);

    // Page order must match the document's section children.
    private static readonly string[] Categories = { "movement", "skills", "potions", "menus", "actions" };

    /// <summary>
    /// Returns the actions that get a row: every default action that is not marked unused and has
    /// display info, in the order the Defaults dictionary enumerates. Show compares this set with
    /// the built buttons to detect newly available actions.
    /// </summary>
    public static List<string> RowActions()
    {
        var result = new List<string>();
        foreach (string action in KeyBindManager.Defaults.Keys)
        {
            if (KeyBindManager.Unused(action)) continue;
            if (!KeyBindManager.ActionDisplayInfo.ContainsKey(action)) continue;
            result.Add(action);
        }
        return result;
    }

    /// <summary>
    /// Keeps only the first instance; a later duplicate destroys its whole GameObject before it can
    /// initialize UI or subscribe to events.
    /// </summary>
    void Awake()
    {
        // Singleton pattern
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    /// <summary>
    /// Subscriptions happen only if the manager already exists at Start; if it does not, later
    /// binding changes are not pushed to the buttons and only Show or imports repaint them.
    /// </summary>
    void Start()
    {
        InitializeUI();

        // Subscribe to keybind changes
        if (KeyBindManager.Instance != null)
        {
            KeyBindManager.Instance.OnKeybindChanged += OnKeybindChanged;
            KeyBindManager.Instance.OnBindingsReset += OnBindingsReset;
            KeyBindManager.Instance.OnKeybindSwapped += OnKeybindSwapped;
        }
    }

    /// <summary>
    /// Uses unscaled time so the toast still disappears when the game's time scale is 0, for
    /// example while paused.
    /// </summary>
    void Update()
    {
        // Check toast auto-hide
        if (_toastHideTime > 0 && Time.unscaledTime >= _toastHideTime)
        {
            HideToast();
            _toastHideTime = 0f;
        }
    }

    /// <summary>
    /// Disabling the component closes the page, cancels any capture and hides both dialogs.
    /// </summary>
    void OnDisable()
    {
        Hide();
    }

    void OnDestroy()
    {
        // Releases the caption bindings made for the page, rows and toast.
        _localization?.Dispose();
        if (KeyBindManager.Instance != null)
        {
            KeyBindManager.Instance.OnKeybindChanged -= OnKeybindChanged;
            KeyBindManager.Instance.OnBindingsReset -= OnBindingsReset;
            KeyBindManager.Instance.OnKeybindSwapped -= OnKeybindSwapped;
        }
    }

    // ==================== PUBLIC API ====================

    public void Show()
    {
        // With the shared settings panel present, none of the steps below run; the panel opens its
        // keyboard category instead.
        if (SettingsPanelController.Instance != null) { SettingsPanelController.Instance.OpenKeyboard(); return; }

        if (_overlay == null)
        {
            InitializeUI();
        }

        // Build rows once keybind manager is ready
        // Always try to build rows, even if KeyBindManager wasn't ready before
        if (!_rowsBuilt || !new HashSet<string>(_keybindButtons.Keys).SetEquals(RowActions()))
        {
            if (KeyBindManager.Instance != null)
            {
                BuildKeybindRows();
            }
            else
            {
                Debug.LogError("[KeybindSettingsController] Cannot build rows - KeyBindManager.Instance is NULL! Make sure KeyBindManager is in the scene.");
            }
        }

        // Refresh all keybind buttons
        RefreshAllBindings();

        // Overlay is shown only after the text refresh, so the page never appears with stale
        // bindings.
        _overlay.style.display = DisplayStyle.Flex;
    }

    public void Hide()
    {
        // Closes the shared panel only while it is showing the keyboard page, so hiding from
        // another category leaves that page open.
        if (SettingsPanelController.Instance != null && SettingsPanelController.Instance.IsShown && SettingsPanelController.Instance.View.Category == "keyboard") { SettingsPanelController.Instance.Close(); }
        // Capture is cancelled before the dialogs close so the capturing button gets its current
        // binding text back.
        CancelCapture();
        HideExportDialog();
        HideImportDialog();

        if (_overlay != null)
        {
            _overlay.style.display = DisplayStyle.None;
        }
    }

    public void Toggle()
    {
        if (IsVisible)
            Hide();
        else
            Show();
    }

    // ==================== UI SETUP ====================

    private void InitializeUI()
    {
        if (uiDocument == null)
        {
            // Returning here leaves _localization null, so a later Show tries InitializeUI again.
            Debug.LogError("[KeybindSettingsController] UIDocument not assigned!");
            return;
        }

        // SettingsPanel clones this at RUNTIME, it never instantiates it as an asset,
        // so Awake (and every query below) never ran: no category was ever selected,
        // and the page showed the uxml's default, which is movement's bindings.
        if (_localization != null) return;
        // Everything below runs once per controller; the guard above stops repeated clones from
        // duplicating handlers.
        _root = uiDocument.rootVisualElement;
        if (keybindSettingsAsset != null)
        {
            _root.Clear();
            keybindSettingsAsset.CloneTree(_root);
        }

        // Captions are fixed strings in the uxml. Everything that builds UI at runtime
        // registers itself in SettingsCopy, but these never did, which is why the whole
        // page stayed English in every language.
        _localization = new Assets.SimpleLocalization.LocalizedVisualTree(_root);
        foreach (var label in _root.Query<TextElement>().ToList())
        {
            // Text elements inside a TextField hold what the user typed, so they are skipped to
            // keep localization from overwriting input.
            if (label.GetFirstAncestorOfType<TextField>() != null) continue;
            if (string.IsNullOrEmpty(label.text)) continue;
            // Each caption is resolved through LegacyCaption once and captured per iteration, so
            // the binding keeps re-reading the same SettingsCopy id when the language changes.
            string caption = LegacyCaption(label.text);
            _localization.Bind(label, () => SettingsCopy.Text(caption));
        }

        // Any of these queries can return null; later code checks the overlay, toast and dialog
        // references before use.
        _overlay = _root.Q("keybind-overlay");
        // Identity row like SettingsPanel, same pattern as account/sound,
        // so this page's content opens below it like every other page.
        PanelWindowSizing.HeaderIdentity(_root.Q<Label>("title"), "Configurations");
        _toastContainer = _root.Q("toast-container");
        _toastMessage = _root.Q<Label>("toast-message");
        _exportDialog = _root.Q("export-dialog");
        _importDialog = _root.Q("import-dialog");
        _profileNameField = _root.Q<TextField>("profile-name-field");
        _importJsonField = _root.Q<TextField>("import-json-field");

        // Handlers need the queried elements, and rows need _localization, so both steps come
        // after the queries above.
        SetupEventHandlers();

        // Try to build rows now if KeyBindManager is already available
        if (KeyBindManager.Instance != null)
        {
            BuildKeybindRows();
        }

        // Overlay starts hidden; Show is what makes it visible.
        if (_overlay != null) _overlay.style.display = DisplayStyle.None;
    }

    private void SetupEventHandlers()
    {
        foreach (string cat in Categories)
        {
            // Each closure captures its own category name for its button's click.
            string page = cat;
            _root.Q<Button>($"category-{page}")?.RegisterCallback<ClickEvent>(evt => SelectCategory(page));
        }
        // Forces a known starting page so exactly one section is visible regardless of the uxml
        // defaults.
        SelectCategory("movement");

        _root.Q<Button>("close-button")?.RegisterCallback<ClickEvent>(evt => Hide());
        _root.Q<Button>("reset-button")?.RegisterCallback<ClickEvent>(evt => OnResetClicked());
        _root.Q<Button>("export-button")?.RegisterCallback<ClickEvent>(evt => ShowExportDialog());
        _root.Q<Button>("import-button")?.RegisterCallback<ClickEvent>(evt => ShowImportDialog());

        _root.Q<Button>("export-cancel-button")?.RegisterCallback<ClickEvent>(evt => HideExportDialog());
        _root.Q<Button>("export-confirm-button")?.RegisterCallback<ClickEvent>(evt => OnExportConfirm());

        _root.Q<Button>("import-cancel-button")?.RegisterCallback<ClickEvent>(evt => HideImportDialog());
        _root.Q<Button>("import-confirm-button")?.RegisterCallback<ClickEvent>(evt => OnImportConfirm());

        // Trickle-down registration lets the overlay see key and navigation events before the
        // focused binding button does, so the handlers can stop them from also moving focus or
        // re-clicking the button.
        _overlay?.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        _overlay?.RegisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);
        _overlay?.RegisterCallback<NavigationCancelEvent>(OnNavigationCancel, TrickleDown.TrickleDown);
        _overlay?.RegisterCallback<NavigationSubmitEvent>(OnNavigationSubmit, TrickleDown.TrickleDown);
    }

    /// <summary>
    /// Shows the section named section-{category} and highlights its button by toggling classes on
    /// all five pages; an unknown name hides every section.
    /// </summary>
    private void SelectCategory(string category)
    {
        // Cancelled first because the capturing button may be on a page that is about to be
        // hidden.
        CancelCapture();
        foreach (string c in Categories)
        {
            bool on = c == category;
            _root.Q($"section-{c}")?.EnableInClassList("category-page-hidden", !on);
            _root.Q<Button>($"category-{c}")?.EnableInClassList("category-button-selected", on);
        }
    }

    // ==================== KEYBIND ROWS ====================

    // Action IDs are the manager's, not display names, so reworded captions keep working.
    // Split into one container per category page.
    private void BuildKeybindRows()
    {
        // Clears _keybindButtons and refills it, so after a rebuild the dictionary holds only the
        // freshly created buttons.
        if (KeyBindManager.Instance == null)
        {
            Debug.LogError("[KeybindSettingsController] KeyBindManager not found!");
            return;
        }

        _keybindButtons.Clear();

        // Keys must match ActionDisplayInfo categories exactly; an action whose category is not
        // one of these five gets no row.
        var groups = new Dictionary<string, List<string>>
        {
            { "Movement", new List<string>() },
            { "Skills",   new List<string>() },
            { "Potions",  new List<string>() },
            { "Menus",    new List<string>() },
            { "Actions",  new List<string>() },
        };

        foreach (string action in RowActions())
        {
            if (KeyBindManager.ActionDisplayInfo.TryGetValue(action, out var info) && groups.ContainsKey(info.Category))
                groups[info.Category].Add(action);
        }

        foreach (var kvp in groups)
        {
            // Derives the container id from the group key, e.g. "Movement" becomes
            // "movement-bindings".
            string containerName = kvp.Key.ToLower() + "-bindings";
            var container = _root.Q<VisualElement>(containerName);
            if (container == null)
            {
                Debug.LogWarning($"[WARNING][KeybindSettingsController] Container not found: {containerName}");
                continue;
            }

            // ScrollView.Clear() removes content, not the bindings behind it, so every
            // rebuild piled another set onto the same live buttons.
            _localization.Unbind(container);
            container.Clear();

            foreach (string action in kvp.Value)
            {
                var row = CreateKeybindRow(action);
                container.Add(row);
            }
        }

        // Set even when some containers were missing, so Show falls back on the set comparison to
        // rebuild.
        _rowsBuilt = true;
    }

    /// <summary>
    /// Builds one row for an action: a localized label and a focusable button whose click starts
    /// capture for that action, registered in _keybindButtons under the action id.
    /// </summary>
    private VisualElement CreateKeybindRow(string action)
    {
        var row = new VisualElement();
        row.AddToClassList("keybind-row");
        row.name = $"row-{action}";

        // Row label: the friendly name the uxml hardcoded, not the internal action id.
        string caption = action;
        // Falls back to the raw action id when no display info exists.
        if (KeyBindManager.ActionDisplayInfo.TryGetValue(action, out var info)) caption = info.Display;
        var label = new Label(caption);
        label.AddToClassList("keybind-label");
        row.Add(label);
        _localization.Bind(label, () => SettingsCopy.Text(caption));

        var button = new Button();
        button.AddToClassList("keybind-button");
        button.name = $"btn-{action}";
        button.focusable = true;

        var entry = KeyBindManager.Instance.GetBinding(action);
        // Initial text; the localization binding below recomputes it whenever the language
        // changes.
        button.text = entry.Key != KeyCode.None ? entry.ToString() : SettingsCopy.Text("Not Set");

        button.clicked += () => StartCapture(action, button);

        // Losing focus during capture cancels it after 100 ms; the delay and the repeated check
        // let a key press that completes the capture, or a click on another row, win first, so
        // only a capture still pending for this action is cancelled.
        button.RegisterCallback<FocusOutEvent>(evt =>
        {
            if (_isCapturing && _capturingAction == action)
            {
                _root.schedule.Execute(() =>
                {
                    if (_isCapturing && _capturingAction == action) CancelCapture();
                }).ExecuteLater(100);
            }
        });

        row.Add(button);
        _keybindButtons[action] = button;
        // Resolver reads capture state and the manager on each refresh, so a language change
        // mid-capture still shows the prompt instead of the binding.
        _localization.Bind(button, () =>
        {
            if (_isCapturing && _capturingAction == action) return SettingsCopy.Text("Press a key…");
            return KeyBindManager.Instance.GetBinding(action).Key != KeyCode.None
                ? KeyBindManager.Instance.GetBinding(action).ToString()
                : SettingsCopy.Text("Not Set");
        });

        return row;
    }

    // ==================== KEY CAPTURE ====================

    private void StartCapture(string action, Button button)
    {
        // Ends any earlier capture first, restoring that button's text, so only one button is ever
        // in the capturing state.
        CancelCapture();

        _isCapturing = true;
        _capturingAction = action;
        _capturingButton = button;

        button.AddToClassList("capturing");
        button.text = SettingsCopy.Text("Press a key…");

        // Focusing the button routes keyboard and navigation events through the overlay's
        // trickle-down handlers and lets its FocusOut handler notice when the user tabs or clicks
        // away.
        button.Focus();
    }

    /// <summary>
    /// No-op when not capturing; otherwise restores the button's text from the manager's current
    /// binding and clears all three capture fields.
    /// </summary>
    private void CancelCapture()
    {
        if (!_isCapturing)
            return;

        if (_capturingButton != null)
        {
            _capturingButton.RemoveFromClassList("capturing");
            var entry = KeyBindManager.Instance.GetBinding(_capturingAction);
            _capturingButton.text = entry.Key != KeyCode.None ? entry.ToString() : SettingsCopy.Text("Not Set");
        }

        _isCapturing = false;
        _capturingAction = null;
        _capturingButton = null;
    }

    /// <summary>
    /// Applies the pressed key with its modifiers to the capturing action; does nothing unless a
    /// capture is active.
    /// </summary>
    private void CompleteCapture(KeyCode key, EventModifiers modifiers)
    {
        if (!_isCapturing || string.IsNullOrEmpty(_capturingAction))
            return;

        var newEntry = new KeyBindEntry(key, modifiers);

        // Show warning if using reserved key (but still allow binding)
        string warning = newEntry.GetReservedKeyWarning();
        // Reserved keys only warn; the binding below still goes through.
        if (!string.IsNullOrEmpty(warning))
        {
            ShowToast(warning, ToastType.Warning, 3f);
        }

        // Try to set binding (will swap if duplicate)
        string swappedAction = KeyBindManager.Instance.SetBinding(_capturingAction, newEntry);

        // Text is set from the new entry directly; the manager's change events may also repaint it
        // with the same value.
        if (_capturingButton != null)
        {
            _capturingButton.RemoveFromClassList("capturing");
            _capturingButton.text = newEntry.ToString();
        }

        // A swap toast replaces the reserved-key warning on the same label: with both, the swap
        // message shows and hides after 2 s instead of 3 s.
        if (!string.IsNullOrEmpty(swappedAction))
        {
            string swappedName = swappedAction;
            if (KeyBindManager.ActionDisplayInfo.TryGetValue(swappedAction, out var info)) swappedName = info.Display;
            var swappedBinding = KeyBindManager.Instance.GetBinding(swappedAction);

            // The other action's binding is read once here, so switching language re-renders the
            // message with that same value.
            ShowToast(() => string.Format(SettingsCopy.Text("Swapped: {0} → {1}"), SettingsCopy.Text(swappedName), swappedBinding), ToastType.Info, 2f);
        }

        // Capture state is cleared directly, not through CancelCapture, so the text just set is
        // not recomputed.
        _isCapturing = false;
        _capturingAction = null;
        _capturingButton = null;
    }

    private void OnKeyDown(KeyDownEvent evt)
    {
        if (!_isCapturing)
            return;

        // Modifier keys alone never finish a capture; holding Ctrl and pressing K arrives here as
        // K with the Control flag in evt.modifiers.
        if (IsModifierKey(evt.keyCode))
            return;

        evt.StopImmediatePropagation();

        // If the same key press also produces a navigation event, whichever handler runs first
        // completes the capture and the other sees _isCapturing false and returns.
        CompleteCapture(evt.keyCode, evt.modifiers);
    }

    private void OnNavigationMove(NavigationMoveEvent evt)
    {
        if (!_isCapturing)
            return;

        // Stopped even for unmapped directions, so focus never moves away during capture and the
        // capture stays open.
        evt.StopImmediatePropagation();

        KeyCode key = evt.direction switch
        {
            UnityEngine.UIElements.NavigationMoveEvent.Direction.Up => KeyCode.UpArrow,
            UnityEngine.UIElements.NavigationMoveEvent.Direction.Down => KeyCode.DownArrow,
            UnityEngine.UIElements.NavigationMoveEvent.Direction.Left => KeyCode.LeftArrow,
            UnityEngine.UIElements.NavigationMoveEvent.Direction.Right => KeyCode.RightArrow,
            _ => KeyCode.None
        };

        if (key != KeyCode.None)
        {
            CompleteCapture(key, evt.modifiers);
        }
    }

    /// <summary>
    /// Cancel is bound as Escape rather than aborting the capture; there is no key that cancels
    /// capture without binding.
    /// </summary>
    private void OnNavigationCancel(NavigationCancelEvent evt)
    {
        if (!_isCapturing)
            return;

        evt.StopImmediatePropagation();
        CompleteCapture(KeyCode.Escape, evt.modifiers);
    }

    /// <summary>
    /// Submit binds Return; stopping the event keeps the focused button from treating it as a click
    /// and starting capture again.
    /// </summary>
    private void OnNavigationSubmit(NavigationSubmitEvent evt)
    {
        if (!_isCapturing)
            return;

        evt.StopImmediatePropagation();
        CompleteCapture(KeyCode.Return, evt.modifiers);
    }

    /// <summary>
    /// True for Control, Shift, Alt, Command/Apple and AltGr keys, which OnKeyDown treats as part
    /// of a combination rather than a binding.
    /// </summary>
    private bool IsModifierKey(KeyCode key)
    {
        return key == KeyCode.LeftControl || key == KeyCode.RightControl ||
               key == KeyCode.LeftShift || key == KeyCode.RightShift ||
               key == KeyCode.LeftAlt || key == KeyCode.RightAlt ||
               key == KeyCode.LeftCommand || key == KeyCode.RightCommand ||
               key == KeyCode.LeftApple || key == KeyCode.RightApple ||
               key == KeyCode.AltGr;
    }

    // ==================== EVENT HANDLERS ====================

    private void OnKeybindChanged(string action, KeyBindEntry entry)
    {
        // Actions without a row on this page are ignored.
        if (_keybindButtons.TryGetValue(action, out var button))
        {
            button.text = entry.Key != KeyCode.None ? entry.ToString() : SettingsCopy.Text("Not Set");
        }
    }

    /// <summary>
    /// Reached through the Start subscription, which is also how the Reset button's call produces
    /// this refresh and toast.
    /// </summary>
    private void OnBindingsReset()
    {
        RefreshAllBindings();
        ShowToast("All keybindings reset to defaults", ToastType.Success, 2f);
    }

    /// <summary>
    /// Repaints the action that lost its key in a swap, with the same "Not Set" fallback used
    /// elsewhere.
    /// </summary>
    private void OnKeybindSwapped(string action, KeyBindEntry entry)
    {
        if (_keybindButtons.TryGetValue(action, out var button))
        {
            button.text = entry.Key != KeyCode.None ? entry.ToString() : SettingsCopy.Text("Not Set");
        }
    }

    /// <summary>
    /// Repaints every built button from the manager; does nothing when the manager is missing or no
    /// rows exist yet.
    /// </summary>
    private void RefreshAllBindings()
    {
        if (KeyBindManager.Instance == null) return;

        foreach (var kvp in _keybindButtons)
        {
            var entry = KeyBindManager.Instance.GetBinding(kvp.Key);
            var button = kvp.Value;
            button.text = entry.Key != KeyCode.None ? entry.ToString() : SettingsCopy.Text("Not Set");
        }
    }

    private void OnResetClicked()
    {
        // Only asks the manager to reset; the page updates through OnBindingsReset.
        KeyBindManager.Instance?.ResetToDefaults();
    }

    // ==================== TOAST ====================

    private enum ToastType { Info, Warning, Success, Error }

    // The page's fixed captions, mapped onto the ids SettingsCopy has always had.
    private static string LegacyCaption(string caption) => caption switch
    {
        "⌨ Keybindings" => "Keyboard",
        "Keybindings" => "Keyboard",
        "Reset to Defaults" => "Reset defaults",
        "📥 Import" => "Import",
        "📤 Export" => "Export",
        "Export Keybindings" => "Export keybindings",
        "Import Keybindings" => "Import keybindings",
        "Enter a name for this profile:" => "Profile name",
        "Copy to Clipboard" => "Copy to clipboard",
        "Paste the keybind profile JSON:" => "Paste the keybind profile JSON",
        _ => caption,
    };

    /// <summary>
    /// Treats the message as a SettingsCopy id and resolves it lazily, so the toast follows
    /// language changes while visible.
    /// </summary>
    private void ShowToast(string message, ToastType type, float duration) => ShowToast(() => SettingsCopy.Text(message), type, duration);

    /// <summary>
    /// Shows one toast at a time on a shared label: a new call replaces the text, style and hide
    /// time of any toast already shown.
    /// </summary>
    private void ShowToast(System.Func<string> resolve, ToastType type, float duration)
    {
        if (_toastContainer == null || _toastMessage == null)
            return;

        _localization.Bind(_toastMessage, resolve);

        // All three style classes are removed before one is added, so an Info toast shows in the
        // base style.
        _toastMessage.RemoveFromClassList("toast-warning");
        _toastMessage.RemoveFromClassList("toast-success");
        _toastMessage.RemoveFromClassList("toast-error");

        switch (type)
        {
            case ToastType.Warning:
                _toastMessage.AddToClassList("toast-warning");
                break;
            case ToastType.Success:
                _toastMessage.AddToClassList("toast-success");
                break;
            case ToastType.Error:
                _toastMessage.AddToClassList("toast-error");
                break;
        }

        _toastContainer.style.display = DisplayStyle.Flex;
        // Picked up by Update, e.g. a 2 s toast shown at unscaled time 10 hides at 12.
        _toastHideTime = Time.unscaledTime + duration;
    }

    private void HideToast()
    {
        if (_toastContainer != null)
        {
            _toastContainer.style.display = DisplayStyle.None;
        }
    }

    // ==================== EXPORT DIALOG ====================

    private void ShowExportDialog()
    {
        // The name field is assumed present whenever the dialog exists.
        if (_exportDialog == null)
            return;

        // Pre-fills a localized default profile name each time the dialog opens.
        _profileNameField.value = SettingsCopy.Text("My Keybinds");
        _exportDialog.style.display = DisplayStyle.Flex;
        _profileNameField.Focus();
    }

    private void HideExportDialog()
    {
        if (_exportDialog != null)
        {
            _exportDialog.style.display = DisplayStyle.None;
        }
    }

    private void OnExportConfirm()
    {
        if (KeyBindManager.Instance == null)
            return;

        // Fallback applies only when the field is missing; an empty name is passed through as is.
        string profileName = _profileNameField?.value ?? SettingsCopy.Text("My Keybinds");
        // The JSON goes to the system clipboard rather than a file.
        string json = KeyBindManager.Instance.ExportToJson(profileName);

        // Copy to clipboard
        GUIUtility.systemCopyBuffer = json;

        HideExportDialog();
        ShowToast("Keybindings copied to clipboard!", ToastType.Success, 2f);
    }

    // ==================== IMPORT DIALOG ====================

    private void ShowImportDialog()
    {
        if (_importDialog == null)
            return;

        // Try to paste from clipboard
        _importJsonField.value = GUIUtility.systemCopyBuffer ?? "";
        _importDialog.style.display = DisplayStyle.Flex;
        _importJsonField.Focus();
    }

    private void HideImportDialog()
    {
        if (_importDialog != null)
        {
            _importDialog.style.display = DisplayStyle.None;
        }
    }

    /// <summary>
    /// Sends the field's text to the manager and reports the imported and skipped counts or the
    /// error in a toast.
    /// </summary>
    private void OnImportConfirm()
    {
        if (KeyBindManager.Instance == null)
            return;

        string json = _importJsonField?.value ?? "";
        var (success, imported, skipped, errorMessage) = KeyBindManager.Instance.ImportFromJson(json);

        // Dialog closes for both outcomes; a failed import requires reopening it to retry.
        HideImportDialog();

        if (success)
        {
            // Repaints all rows after a successful import, independent of whichever change events
            // the import raised.
            RefreshAllBindings();
            ShowToast(() => string.Format(SettingsCopy.Text("Imported {0} keybindings ({1} skipped)"), imported, skipped), ToastType.Success, 3f);
        }
        else
        {
            // The manager's error text is localized through SettingsCopy.Error before being
            // formatted into the message.
            ShowToast(() => string.Format(SettingsCopy.Text("Import failed: {0}"), SettingsCopy.Error(errorMessage)), ToastType.Error, 3f);
        }
    }
}
