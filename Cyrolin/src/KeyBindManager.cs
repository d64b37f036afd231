/*
 * Maps named game actions to keys with optional modifiers, keeps those bindings in PlayerPrefs,
 * and answers key queries only while the player is not typing. One persistent instance loads the
 * defaults, overlays the saved rows, and serves GetKey, GetKeyDown and GetAxis. SetBinding and
 * ImportFromJson go through the static Rebind, so a key taken from one action hands that action
 * the rebinding action's old key, or none. Typing is detected from an input-ownership set, focused
 * UGUI input fields, and focus-hooked UI Toolkit panels that are rescanned when scenes or panels
 * change, with the answer cached per frame.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;

/// <summary>
/// Runs as one instance that survives scene loads; binding queries go through Instance, while input
/// ownership, focus detection and the rebinding rules are static and work without it.
/// </summary>
public class KeyBindManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to Awake; any later copy destroys its own GameObject.
    /// </summary>
    public static KeyBindManager Instance { get; private set; }

    /// <summary>
    /// Raised with the action and its new entry after SetBinding or ClearBinding has saved it.
    /// </summary>
    public event Action<string, KeyBindEntry> OnKeybindChanged;
    /// <summary>
    /// Raised after whole-table changes: ResetToDefaults, ReloadSaved, and an import that applied
    /// at least one entry.
    /// </summary>
    public event Action OnBindingsReset;
    /// <summary>
    /// Raised once for each action Rebind displaced, with the entry it was left with, before the
    /// matching OnKeybindChanged.
    /// </summary>
    public event Action<string, KeyBindEntry> OnKeybindSwapped;

    // Monotonic; bumped on base load and every rebind so consumers can detect
    // rebinds without subscribing or comparing dictionaries.
    public static int Version { get; private set; }

    /// <summary>
    /// Filled by LoadBindings with one entry per default action; an entry whose Key is KeyCode.None
    /// means the action is unbound.
    /// </summary>
    private Dictionary<string, KeyBindEntry> _bindings = new Dictionary<string, KeyBindEntry>();
    
    // We use a unique prefix for PlayerPrefs to avoid conflicting with game data
    private const string PREFS_PREFIX = "keybind_";

    /// <summary>
    /// Written into the version field of every export.
    /// </summary>
    private const int EXPORT_VERSION = 1;
    
    /// <summary>
    /// Cache for IsInputFieldFocused: the last selected UGUI object and whether it carries an input
    /// field, so GetComponent runs only when the selection changes.
    /// </summary>
    private GameObject _lastSelectedGameObject;
    private bool _lastSelectedIsInputField;

    // Actions that are not in use with the current skill layout.
    public static bool Unused(string action)
    {
        // With six skills on, only skill_swap is unused; otherwise skills four to six are unused
        // and skill_swap is in use.
        if (CodeSwitches.SixSkillsOn) return action == "skill_swap";
        return ExtraSkill(action);
    }

    private static bool ExtraSkill(string action) =>
        action == "skill_four" || action == "skill_five" || action == "skill_six";

    // True when two actions compete for the same key.
    public static bool RunTogether(string a, string b)
    {
        // An action never competes with itself, and skill_swap never competes with skills four to
        // six, because Unused always rules out one side, so skill_swap and skill_four may share a
        // key; every other pair competes.
        if (a == b) return false;
        if (a == "skill_swap" && ExtraSkill(b)) return false;
        if (b == "skill_swap" && ExtraSkill(a)) return false;
        return true;
    }

    // Move newEntry onto action.  Every competing entry bound to the new
    // key takes action's old bind, or none when another competitor already
    // holds that bind.  An entry that does not match the new key keeps it.
    //
    // Does not save.  Returns the displaced actions, those in use first.
    public static List<string> Rebind(Dictionary<string, KeyBindEntry> bindings, string action, KeyBindEntry newEntry)
    {
        // Read before any change, because action keeps holding it while the displaced entries are
        // reassigned.
        KeyBindEntry oldEntry = bindings[action];
        var displaced = new List<string>();

        // First pass collects every competitor of action bound to the new key and modifiers,
        // before anything is rewritten.
        foreach (var pair in bindings)
        {
            if (RunTogether(action, pair.Key) && pair.Value.Matches(newEntry.Key, newEntry.Modifiers))
            {
                displaced.Add(pair.Key);
            }
        }

        // Trace from the defaults, Rebind(hp_potion, Alpha1): oldEntry is Q, skill_one matches
        // Alpha1 and is displaced, no other competitor of skill_one holds Q, so skill_one gets Q
        // and hp_potion gets Alpha1.
        foreach (string a in displaced)
        {
            // The old bind is only handed over when nothing this entry
            // competes with already holds it.
            bool exact = false;
            foreach (var pair in bindings)
            {
                // action is skipped because it still holds oldEntry until the end. Displaced
                // entries handled earlier already hold oldEntry, so when two displaced actions
                // compete with each other the first takes the old bind and the second is left with
                // none.
                if (pair.Key != action
                    && RunTogether(a, pair.Key)
                    && pair.Value.Matches(oldEntry.Key, oldEntry.Modifiers))
                {
                    exact = true;
                }
            }
            bindings[a] = exact ? new KeyBindEntry(KeyCode.None, EventModifiers.None) : oldEntry;
        }

        // Assigned last so the checks above saw action still holding oldEntry.
        bindings[action] = newEntry;

        // false sorts before true, so actions in use come first; SetBinding reads displaced[0] on
        // that basis.
        displaced.Sort((x, y) => Unused(x).CompareTo(Unused(y)));
        return displaced;
    }

    // Default bindings
    public static IReadOnlyDictionary<string, KeyBindEntry> Defaults => DefaultBindings;

    /// <summary>
    /// LoadBindings, GetAllActions, SavedKeys, import and both resets all iterate these keys, so
    /// this table fixes which actions exist. Every key here is distinct and has no modifiers.
    /// </summary>
    private static readonly Dictionary<string, KeyBindEntry> DefaultBindings = new Dictionary<string, KeyBindEntry>
    {
        { "move_up", new KeyBindEntry(KeyCode.W, EventModifiers.None) },
        { "move_down", new KeyBindEntry(KeyCode.S, EventModifiers.None) },
        { "move_left", new KeyBindEntry(KeyCode.A, EventModifiers.None) },
        { "move_right", new KeyBindEntry(KeyCode.D, EventModifiers.None) },
        { "skill_one", new KeyBindEntry(KeyCode.Alpha1, EventModifiers.None) },
        { "skill_two", new KeyBindEntry(KeyCode.Alpha2, EventModifiers.None) },
        { "skill_three", new KeyBindEntry(KeyCode.Alpha3, EventModifiers.None) },
        { "skill_four", new KeyBindEntry(KeyCode.Alpha4, EventModifiers.None) },
        { "skill_five", new KeyBindEntry(KeyCode.Alpha5, EventModifiers.None) },
        { "skill_six", new KeyBindEntry(KeyCode.Alpha6, EventModifiers.None) },
        { "skill_swap", new KeyBindEntry(KeyCode.Tab, EventModifiers.None) },
        { "hp_potion", new KeyBindEntry(KeyCode.Q, EventModifiers.None) },
        { "mp_potion", new KeyBindEntry(KeyCode.E, EventModifiers.None) },
        { "open_inv", new KeyBindEntry(KeyCode.I, EventModifiers.None) },
        { "open_menu", new KeyBindEntry(KeyCode.M, EventModifiers.None) },
        { "open_chat", new KeyBindEntry(KeyCode.C, EventModifiers.None) },
        { "open_quest_log", new KeyBindEntry(KeyCode.BackQuote, EventModifiers.None) },
        { "open_pet_menu", new KeyBindEntry(KeyCode.P, EventModifiers.None) },
        { "open_achievements", new KeyBindEntry(KeyCode.Y, EventModifiers.None) },
        { "pick_up_item", new KeyBindEntry(KeyCode.Space, EventModifiers.None) },
        { "auto_aim", new KeyBindEntry(KeyCode.F, EventModifiers.None) }
    };

    // UI display info for each action: (Display Name, Category)
    public static readonly Dictionary<string, (string Display, string Category)> ActionDisplayInfo = new Dictionary<string, (string, string)>
    {
        { "move_up", ("Move Up", "Movement") },
        { "move_down", ("Move Down", "Movement") },
        { "move_left", ("Move Left", "Movement") },
        { "move_right", ("Move Right", "Movement") },
        { "skill_one", ("Skill 1", "Skills") },
        { "skill_two", ("Skill 2", "Skills") },
        { "skill_three", ("Skill 3", "Skills") },
        { "skill_four", ("Skill 4", "Skills") },
        { "skill_five", ("Skill 5", "Skills") },
        { "skill_six", ("Skill 6", "Skills") },
        { "skill_swap", ("Swap Skills", "Skills") },
        { "hp_potion", ("HP Potion", "Potions") },
        { "mp_potion", ("MP Potion", "Potions") },
        { "open_inv", ("Inventory", "Menus") },
        { "open_menu", ("Menu", "Menus") },
        { "open_chat", ("Toggle Chat", "Menus") },
        { "open_quest_log", ("Quest Log", "Menus") },
        { "open_pet_menu", ("Pet Menu", "Menus") },
        { "open_achievements", ("Achievements", "Menus") },
        { "pick_up_item", ("Pick Up Item", "Actions") },
        { "auto_aim", ("Auto Aim", "Actions") }
    };

    // ── Input ownership ──────────────────────────────────────────────
    //
    // Screens own input transitions with scope-level owners. Boolean
    // assignments from a stale hide path can no longer win.

    private static bool _inputBefore;

    // Set while a UI Toolkit screen holds input; gameplay ignores keys
    // meanwhile.
    public static bool UIToolkitInputActive { get; set; }

    /// <summary>
    /// Objects currently holding input; being a set, holding twice with one owner needs only one
    /// release.
    /// </summary>
    private static readonly HashSet<object> _inputOwners = new HashSet<object>();

    public static void HoldInput(object owner)
    {
        // Only the first owner records the flag's prior value, so nested holds restore what it was
        // before any of them.
        if (_inputOwners.Count == 0) _inputBefore = UIToolkitInputActive;
        _inputOwners.Add(owner);
        UIToolkitInputActive = true;
    }

    public static void ReleaseInput(object owner, bool restore = true)
    {
        // Releasing an owner that holds nothing changes nothing, and the flag stays true while any
        // other owner remains.
        if (!_inputOwners.Remove(owner)) return;
        if (_inputOwners.Count > 0) return;
        // With restore false the flag ends false, whatever it was before the first hold.
        UIToolkitInputActive = restore && _inputBefore;
    }

    // ── Text-field focus detection ───────────────────────────────────
    //
    // These walks run on every IsInputFieldFocused() call, and the answer
    // cannot change until focus moves or a frame passes, so the scan is
    // cached per frame.  The EventSystem half is one field read.

    private static readonly ProfilerMarker DocumentScanMarker =
        new ProfilerMarker("KeyBindManager.ScanUIDocuments");

    /// <summary>
    /// Uses reflection to find a field named CacheInvalidated on FormUtil and store
    /// InvalidateDocumentCache in it; if no such field exists the ?. skips the assignment, and the
    /// null target works only for a static field.
    /// </summary>
    static KeyBindManager()
    {
        // Shared by the scene-level form cache, which clears it at the
        // start of every ScanAll.
        typeof(FormUtil).GetField("CacheInvalidated")
            ?.SetValue(null, new Action(InvalidateDocumentCache));
    }
    /// <summary>
    /// Last result of the UIDocument scan, replaced wholesale by RefreshDocuments.
    /// </summary>
    private static UIDocument[] _docs = Array.Empty<UIDocument>();
    /// <summary>
    /// Panels whose visual tree root carries this class's focus callbacks and a MenuEscape
    /// registration; AttachPanel keeps it free of duplicates.
    /// </summary>
    private static readonly List<IPanel> _attachedPanels = new List<IPanel>();
    /// <summary>
    /// Held in static fields so registration and unregistration hand over the same delegate
    /// instances.
    /// </summary>
    private static readonly EventCallback<FocusInEvent> OnPanelFocusIn = OnFocusChanged;
    private static readonly EventCallback<FocusOutEvent> OnPanelFocusOut = OnFocusChanged;
    /// <summary>
    /// Install-once guards for the SceneManager hooks and the runtime panel hooks.
    /// </summary>
    private static bool _sceneHooksInstalled;
    private static bool _panelHooksInstalled;
    /// <summary>
    /// Set when scenes or documents may have changed; the next focus query then rescans
    /// UIDocuments.
    /// </summary>
    private static bool _needsDocumentScan = true;
    /// <summary>
    /// Frame whose answer is cached in _uiToolkitTextFocused; -1 never equals Time.frameCount, so
    /// it forces a fresh check.
    /// </summary>
    private static int _focusFrame = -1;
    private static bool _uiToolkitTextFocused;

    private void Awake()
    {
        // Removes the whole duplicate GameObject, not only this component, and returns before any
        // state or bindings are touched.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Keeps the bindings and the singleton alive across scene changes.
        DontDestroyOnLoad(gameObject);
        // Forces the first focus query to scan for UIDocuments.
        InvalidateDocumentCache();
        _lastSelectedGameObject = null;
        _lastSelectedIsInputField = false;
        // Unity axes are blocked while the player is typing.
        SimpleInput.UnityAxesBlocked = () => Typing;
        // LoadBindings bumps Version and writes rows for any actions that have no saved binding.
        LoadBindings();
    }

    /// <summary>True while the player is typing into ANY text field — a
    /// chat box or a name prompt.  World input (movement, skills, potions) must
    /// check this and skip processing, otherwise typing "ww" moves the
    /// character.</summary>
    public bool IsInputFieldFocused()
    {
        // UI Toolkit first: a held input scope or a focused editable text field counts as typing
        // without consulting the EventSystem.
        if (UIToolkitInputActive || UIToolkitTextFocused()) return true;

        EventSystem es = EventSystem.current;
        // With no EventSystem there is no UGUI selection, so only the UI Toolkit checks above can
        // report typing.
        if (es == null) return false;

        GameObject selected = es.currentSelectedGameObject;
        if (selected == null)
        {
            // Clearing the cache here makes a reselected object get checked again.
            _lastSelectedGameObject = null;
            _lastSelectedIsInputField = false;
            return false;
        }

        if (selected != _lastSelectedGameObject)
        {
            _lastSelectedGameObject = selected;
            // Both TextMeshPro and legacy UGUI input fields count.
            _lastSelectedIsInputField = selected.GetComponent<TMP_InputField>() != null ||
                                        selected.GetComponent<InputField>() != null;
        }

        return _lastSelectedIsInputField;
    }

    /// <summary>Convenience check for the same condition used by keybind consumers.</summary>
    public static bool Typing => Instance != null && Instance.IsInputFieldFocused();

    /// <summary>Drop the cached answer when the UI itself changed — a panel
    /// opened, closed, or was rebuilt — so the next query sees it.</summary>
    public static void InvalidateDocumentCache()
    {
        // Only marks state stale; the rescan happens lazily on the next UIToolkitTextFocused call.
        _needsDocumentScan = true;
        _focusFrame = -1;
    }

    /// <summary>
    /// Runs before the first scene loads when play starts, so state kept by the editor between play
    /// sessions is unhooked and cleared. The install flags are not cleared, so the Ensure calls
    /// install only hooks not yet installed.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStaticFocusCache()
    {
        DetachTrackedPanels();
        _docs = Array.Empty<UIDocument>();
        _needsDocumentScan = true;
        _focusFrame = -1;
        _uiToolkitTextFocused = false;
        EnsureSceneHooks();
        EnsurePanelHooks();
    }

    private static void EnsureSceneHooks()
    {
        if (_sceneHooksInstalled) return;
        _sceneHooksInstalled = true;
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    private static void EnsurePanelHooks()
    {
        if (_panelHooksInstalled) return;
        // The runtime panel create and destroy events live on an internal UI Toolkit type, so they
        // are found by name through reflection. Any failed lookup returns before the flag is set,
        // so the next RefreshDocuments tries again.
        Type runtimeUtility = typeof(UIDocument).Assembly.GetType("UnityEngine.UIElements.UIElementsRuntimeUtility");
        if (runtimeUtility == null) return;
        var createEvent = runtimeUtility.GetEvent("onCreatePanel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var destroyEvent = runtimeUtility.GetEvent("onWillDestroyPanel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        if (createEvent == null || destroyEvent == null) return;
        var onCreate = typeof(KeyBindManager).GetMethod(nameof(OnRuntimePanelCreated), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var onDestroy = typeof(KeyBindManager).GetMethod(nameof(OnRuntimePanelWillDestroy), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        if (onCreate == null || onDestroy == null) return;
        // Delegates are built for each event's own handler type from the two static methods below.
        createEvent.AddEventHandler(null, Delegate.CreateDelegate(createEvent.EventHandlerType, onCreate));
        destroyEvent.AddEventHandler(null, Delegate.CreateDelegate(destroyEvent.EventHandlerType, onDestroy));
        _panelHooksInstalled = true;
    }

    private static void OnRuntimePanelCreated(IPanel panel)
    {
        // Attaches panels created after the last scan without waiting for a rescan; dropping the
        // frame cache lets the new panel count this frame.
        AttachPanel(panel);
        _focusFrame = -1;
    }

    private static void OnRuntimePanelWillDestroy(IPanel panel)
    {
        // Removes the panel from tracking and MenuEscape and drops the frame cache.
        DetachPanel(panel);
        _focusFrame = -1;
    }

    /// <summary>
    /// A scene change may add or remove UIDocuments, so the next query rescans.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => InvalidateDocumentCache();
    private static void OnSceneUnloaded(Scene scene) => InvalidateDocumentCache();

    /// <summary>
    /// Focus moving in any attached panel drops the frame cache, so a later query in the same frame
    /// sees the new focus.
    /// </summary>
    private static void OnFocusChanged(FocusInEvent evt) => _focusFrame = -1;
    private static void OnFocusChanged(FocusOutEvent evt) => _focusFrame = -1;

    private static void RefreshDocuments()
    {
        // Hooks are ensured here too, so they get installed even if the startup reset could not.
        // Dead panels are pruned before the live documents attach.
        EnsureSceneHooks();
        EnsurePanelHooks();
        using (DocumentScanMarker.Auto())
        {
            // Finds every UIDocument in the loaded scenes, unsorted, timed under the profiler
            // marker.
            _docs = FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
        }
        _needsDocumentScan = false;
        PruneDetachedPanels();

        for (int i = 0; i < _docs.Length; i++)
        {
            UIDocument doc = _docs[i];
            if (doc != null && doc.isActiveAndEnabled)
            {
                // Shared helper attaches Return/Escape to every text box;
                // without it only the chat box submits on Enter.
                FormUtil.Attach(doc);
                // Documents that share one panel attach it once, because AttachPanel ignores
                // panels already tracked.
                AttachPanel(doc.rootVisualElement?.panel);
            }
        }
    }

    private static void AttachPanel(IPanel panel)
    {
        // Skips missing panels, panels without a visual tree, and any panel UiDepthClear.Owns; the
        // linear search below keeps the list free of duplicates.
        if (panel == null || panel.visualTree == null || UiDepthClear.Owns(panel)) return;
        for (int i = 0; i < _attachedPanels.Count; i++)
            if (_attachedPanels[i] == panel) return;
        // Registered on the root with TrickleDown, so focus changes on any descendant reach the
        // callback on their way down.
        panel.visualTree.RegisterCallback(OnPanelFocusIn, TrickleDown.TrickleDown);
        panel.visualTree.RegisterCallback(OnPanelFocusOut, TrickleDown.TrickleDown);
        // Escape handling is registered once per panel, on first attach.
        MenuEscape.RegisterPanel(panel);
        _attachedPanels.Add(panel);
    }

    private static void DetachPanel(IPanel panel)
    {
        if (panel == null) return;
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = _attachedPanels.Count - 1; i >= 0; i--)
        {
            if (_attachedPanels[i] != panel) continue;
            // Callbacks can only be removed while the visual tree exists; the panel leaves the
            // list and MenuEscape either way.
            if (panel.visualTree != null)
            {
                panel.visualTree.UnregisterCallback(OnPanelFocusIn, TrickleDown.TrickleDown);
                panel.visualTree.UnregisterCallback(OnPanelFocusOut, TrickleDown.TrickleDown);
            }
            MenuEscape.UnregisterPanel(panel);
            _attachedPanels.RemoveAt(i);
        }
    }

    private static void PruneDetachedPanels()
    {
        // Drops panels whose visual tree is gone; without a tree their callbacks cannot be
        // unregistered.
        for (int i = _attachedPanels.Count - 1; i >= 0; i--)
        {
            IPanel panel = _attachedPanels[i];
            if (panel == null || panel.visualTree == null)
                _attachedPanels.RemoveAt(i);
        }
    }

    private static void DetachTrackedPanels()
    {
        // Unhooks every tracked panel that still has a visual tree, releases each from MenuEscape,
        // then empties the list.
        for (int i = 0; i < _attachedPanels.Count; i++)
        {
            IPanel panel = _attachedPanels[i];
            if (panel?.visualTree != null)
            {
                panel.visualTree.UnregisterCallback(OnPanelFocusIn, TrickleDown.TrickleDown);
                panel.visualTree.UnregisterCallback(OnPanelFocusOut, TrickleDown.TrickleDown);
            }
            MenuEscape.UnregisterPanel(panel);
        }
        _attachedPanels.Clear();
    }

    internal static bool UIToolkitTextFocused()
    {
        // One answer per frame: repeated calls return the cached value unless a focus or panel
        // event reset _focusFrame to -1.
        int frame = Time.frameCount;
        if (_focusFrame == frame) return _uiToolkitTextFocused;

        if (_needsDocumentScan) RefreshDocuments();

        bool focused = false;
        // Backwards so dead panels can be removed in place; the first panel whose focused element
        // is an editable text field ends the search.
        for (int i = _attachedPanels.Count - 1; i >= 0; i--)
        {
            IPanel panel = _attachedPanels[i];
            if (panel == null || panel.visualTree == null)
            {
                _attachedPanels.RemoveAt(i);
                continue;
            }
            // A focused element that is not a VisualElement casts to null, and IsTypingTarget
            // returns false for it.
            if (IsTypingTarget(panel.focusController?.focusedElement as VisualElement))
            {
                focused = true;
                break;
            }
        }
        _uiToolkitTextFocused = focused;
        _focusFrame = frame;
        return focused;
    }

    public static bool IsTypingTarget(VisualElement focused)
    {
        // Counts only an element that is attached, enabled, not hidden, shown with nonzero opacity
        // all the way up, and inside a field whose inner input is editable.
        if (focused == null || focused.panel == null || !focused.enabledInHierarchy)
            return false;

        // Skip inert fields by reading resolved style before walking the
        // hierarchy. This does not alter focus state or add callbacks.
        if (focused.resolvedStyle.visibility == Visibility.Hidden)
            return false;

        bool hasField = false;
        VisualElement current = focused;
        while (current != null)
        {
            // Any hidden ancestor in the chain, even one above the text field, rules the element
            // out.
            if (current.resolvedStyle.display == DisplayStyle.None
                || current.resolvedStyle.opacity <= 0f)
                return false;

            // The first ancestor with the base text-field class decides, unless its inner input is
            // read-only, when a higher field may still be checked. Example: focus on the inner
            // text of an editable TextField walks up to the field, sets hasField, and keeps
            // walking to check the remaining ancestors.
            if (!hasField && current.ClassListContains("unity-base-text-field"))
            {
                ITextEdition input = current.Q<TextElement>(
                    className: "unity-text-element--inner-input-field-component");
                hasField = input != null && !input.isReadOnly;
            }
            current = current.hierarchy.parent;
        }
        return hasField;
    }

    public bool GetKeyDown(string action)
    {
        // Gameplay keys read false while typing, so key presses in a text box do not trigger
        // actions.
        if (IsInputFieldFocused()) return false;

        // Unknown action names log a warning on every call and read as not pressed.
        if (!_bindings.TryGetValue(action, out KeyBindEntry entry))
        {
            Debug.LogWarning($"[WARNING] [KeyBindManager] Unknown action: {action}");
            return false;
        }

        // KeyCode.None marks an unbound action, which never fires.
        if (entry.Key == KeyCode.None) return false;

        // The key must go down this frame and entry.MatchesCurrentInput must also hold.
        return Input.GetKeyDown(entry.Key) && entry.MatchesCurrentInput();
    }

    public bool GetKey(string action)
    {
        // Held-key version of GetKeyDown, with the same typing, unknown-action and unbound checks.
        if (IsInputFieldFocused()) return false;

        if (!_bindings.TryGetValue(action, out KeyBindEntry entry))
        {
            Debug.LogWarning($"[WARNING] [KeyBindManager] Unknown action: {action}");
            return false;
        }

        if (entry.Key == KeyCode.None) return false;

        return Input.GetKey(entry.Key) && entry.MatchesCurrentInput();
    }

    public float GetAxis(string axisName)
    {
        // Pressing both keys of a pair gives 0, as does any axis name other than Horizontal or
        // Vertical, and so does typing. Example: move_left and move_up held gives Horizontal -1
        // and Vertical 1.
        float val = 0f;

        if (axisName == "Horizontal")
        {
            if (GetKey("move_left")) val -= 1f;
            if (GetKey("move_right")) val += 1f;
        }
        else if (axisName == "Vertical")
        {
            if (GetKey("move_down")) val -= 1f;
            if (GetKey("move_up")) val += 1f;
        }

        return val;
    }

    public KeyBindEntry GetBinding(string action)
    {
        if (_bindings.TryGetValue(action, out KeyBindEntry entry))
        {
            return entry;
        }
        // Unknown actions get an unbound entry rather than null.
        return new KeyBindEntry(KeyCode.None, EventModifiers.None);
    }

    public IReadOnlyDictionary<string, KeyBindEntry> GetAllBindings()
    {
        // Returns the live dictionary behind a read-only interface, so later rebinds show through
        // it.
        return _bindings;
    }

    public IEnumerable<string> GetAllActions()
    {
        // Lists actions in the order DefaultBindings enumerates them.
        return DefaultBindings.Keys;
    }

    public string SetBinding(string action, KeyBindEntry newEntry)
    {
        // Unknown actions return null with nothing changed.
        if (!_bindings.ContainsKey(action))
        {
            Debug.LogWarning($"[WARNING] [KeyBindManager] Cannot set binding for unknown action: {action}");
            return null;
        }

        // Rebind changes _bindings in memory only; saving and events follow here, displaced
        // actions first.
        List<string> displaced = Rebind(_bindings, action, newEntry);
        foreach (string a in displaced)
        {
            SaveBinding(a, _bindings[a]);
            OnKeybindSwapped?.Invoke(a, _bindings[a]);
        }
        SaveBinding(action, newEntry);

        // Example from the defaults, binding hp_potion to Alpha1: skill_one is saved as Q with
        // OnKeybindSwapped, then hp_potion is saved, this event fires, and skill_one is returned.
        OnKeybindChanged?.Invoke(action, newEntry);

        // First displaced action that is in use, or none.
        return displaced.Count > 0 && !Unused(displaced[0]) ? displaced[0] : null;
    }

    /// <summary>Clear every saved binding so PlayerPrefs reflect defaults
    /// instead of stale player-keybind rows from a previous account.</summary>
    public static void ResetSavedBindings()
    {
        // With a live instance every row is rewritten with its default; without one the rows are
        // deleted, so the next LoadBindings treats each action as unsaved and gives it
        // FirstBinding.
        if (Instance != null)
        {
            Instance.ResetToDefaults();
            return;
        }

        foreach (string action in DefaultBindings.Keys)
            PlayerPrefs.DeleteKey(PREFS_PREFIX + action);
        PlayerPrefs.Save();
    }

    /// <summary>Every key SetBinding writes, from the fixed default set, so
    /// a save can tell its own keys from a predecessor's.</summary>
    public static IEnumerable<string> SavedKeys()
    {
        // Lazily yields PREFS_PREFIX plus each default action name, such as keybind_move_up.
        foreach (string action in DefaultBindings.Keys)
            yield return PREFS_PREFIX + action;
    }

    /// <summary>True when the saved row under key holds exactly the
    /// default binding of its action.</summary>
    internal static bool IsSavedDefault(string key)
    {
        // Example: keybind_move_up holding W|None is a saved default; any other stored text, or a
        // key outside the prefix or the action set, is not.
        if (!key.StartsWith(PREFS_PREFIX, StringComparison.Ordinal)) return false;
        return DefaultBindings.TryGetValue(key.Substring(PREFS_PREFIX.Length), out KeyBindEntry entry)
            && PlayerPrefs.GetString(key) == SerializeBinding(entry);
    }

    /// <summary>Re-read saved overrides and notify UI (after player save load).</summary>
    public static void ReloadSaved()
    {
        if (Instance == null) return;
        // LoadBindings refills the defaults before overlaying the saved rows, so the table is
        // complete again after clearing.
        Instance._bindings.Clear();
        Instance.LoadBindings();
        Instance.OnBindingsReset?.Invoke();
    }

    public void ResetToDefaults()
    {
        // Every action is written back, each write flushing PlayerPrefs and bumping Version;
        // listeners get one OnBindingsReset rather than per-action events.
        _bindings.Clear();
        foreach (var kvp in DefaultBindings)
        {
            _bindings[kvp.Key] = kvp.Value;
            SaveBinding(kvp.Key, kvp.Value);
        }
        OnBindingsReset?.Invoke();
    }

    public void ClearBinding(string action)
    {
        // Unknown actions are ignored silently; unlike SetBinding, clearing displaces no other
        // action.
        if (_bindings.ContainsKey(action))
        {
            _bindings[action] = new KeyBindEntry(KeyCode.None, EventModifiers.None);
            SaveBinding(action, _bindings[action]);
            OnKeybindChanged?.Invoke(action, _bindings[action]);
        }
    }

    public string ExportToJson(string profileName)
    {
        // Builds the JSON by hand as profileName, version and a bindings object of action to
        // entry, each value from the entry's own ToJson; only the profile name is escaped.
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("{");
        sb.Append($"\"profileName\":\"{EscapeJsonString(profileName)}\",");
        sb.Append($"\"version\":{EXPORT_VERSION},");
        sb.Append("\"bindings\":{");
        bool first = true;
        foreach (var kvp in _bindings)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append($"\"{kvp.Key}\":{kvp.Value.ToJson()}");
        }
        sb.Append("}}");
        return sb.ToString();
    }

    public (bool success, int importedCount, int errorCount, string errorMessage) ImportFromJson(string json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json))
                return (false, 0, 0, "Empty input");

            if (!json.Contains("\"bindings\""))
                return (false, 0, 0, "Invalid format: missing 'bindings' section");

            int bindingsStart = json.IndexOf("\"bindings\"");
            if (bindingsStart < 0)
                return (false, 0, 0, "Invalid format: cannot find bindings");

            // The bindings object runs from the first { after the bindings name to the point where
            // counting every { and } brings the count back to zero.
            int jsonStart = json.IndexOf("{", bindingsStart);
            if (jsonStart < 0)
                return (false, 0, 0, "Invalid format: malformed bindings");

            int braceCount = 0;
            int jsonEnd = -1;
            for (int i = jsonStart; i < json.Length; i++)
            {
                if (json[i] == '{') braceCount++;
                else if (json[i] == '}') braceCount--;
                if (braceCount == 0) { jsonEnd = i; break; }
            }

            if (jsonEnd < 0)
                return (false, 0, 0, "Invalid format: unclosed bindings");

            string bindingsJson = json.Substring(jsonStart, jsonEnd - jsonStart + 1);

            int importedCount = 0;
            int errorCount = 0;

            // Each default action is looked up inside the bindings object; an action that is
            // missing or not followed by an object counts as an error, and JSON keys that are not
            // actions are never read.
            foreach (string action in DefaultBindings.Keys)
            {
                int valueStart = KeyBindEntry.FindJsonValueStart(
                    bindingsJson, action, StringComparison.Ordinal);
                if (valueStart < 0 || valueStart >= bindingsJson.Length || bindingsJson[valueStart] != '{')
                {
                    errorCount++;
                    continue;
                }

                // An entry ends at the first } after its start, so entry objects are read as flat.
                int valueEnd = bindingsJson.IndexOf("}", valueStart);
                if (valueEnd < 0)
                {
                    errorCount++;
                    continue;
                }

                string keyObjJson = bindingsJson.Substring(valueStart, valueEnd - valueStart + 1);
                if (KeyBindEntry.TryFromJson(keyObjJson, out KeyBindEntry entry))
                {
                    // Applied through ClearBinding or SetBinding, so each import saves, raises
                    // events and can displace other actions; actions later in DefaultBindings
                    // order can displace ones imported earlier.
                    if (entry.Key == KeyCode.None)
                        ClearBinding(action);
                    else
                        SetBinding(action, entry);
                    importedCount++;
                }
                else
                {
                    errorCount++;
                }
            }

            if (importedCount > 0)
                OnBindingsReset?.Invoke();

            // Success means at least one entry applied, even with errors alongside; errorMessage
            // is null on this path.
            return (importedCount > 0, importedCount, errorCount, null);
        }
        catch (Exception e)
        {
            // Any exception reports zero counts, while bindings applied before it stay applied and
            // saved.
            return (false, 0, 0, $"Parse error: {e.Message}");
        }
    }

    private string EscapeJsonString(string str)
    {
        // Null or empty gives an empty string; backslash is escaped first so the backslashes added
        // for quotes and line breaks are not doubled.
        if (string.IsNullOrEmpty(str)) return "";
        return str.Replace("\\", "\\\\")
                  .Replace("\"", "\\\"")
                  .Replace("\n", "\\n")
                  .Replace("\r", "\\r");
    }

    private void LoadBindings()
    {
        // Also runs on an existing table from ReloadSaved, so the defaults are written first and
        // then overlaid.
        Version++;
        // Start with defaults
        foreach (var kvp in DefaultBindings)
        {
            _bindings[kvp.Key] = kvp.Value;
        }

        // Load saved bindings, noting actions that have no saved row.
        List<string> unbound = new List<string>();
        foreach (string action in DefaultBindings.Keys)
        {
            // A missing row and an empty row both count as unsaved.
            string saved = PlayerPrefs.GetString(PREFS_PREFIX + action, null);
            if (!string.IsNullOrEmpty(saved))
            {
                string[] parts = saved.Split('|');
                KeyCode key;
                // Rows are Key|Modifiers, both parsed case-insensitively; a row whose key does not
                // parse keeps the default and is not rewritten.
                if (parts.Length >= 2 && Enum.TryParse(parts[0], true, out key))
                {
                    EventModifiers mods = EventModifiers.None;
                    if (parts[1] != "None")
                    {
                        // Several modifiers arrive comma-separated, as a flags enum prints them,
                        // such as Alpha1|Shift, Control; pieces that do not parse are skipped.
                        string[] modParts = parts[1].Split(',');
                        foreach (string mp in modParts)
                        {
                            EventModifiers mod;
                            if (Enum.TryParse(mp.Trim(), true, out mod))
                            {
                                mods |= mod;
                            }
                        }
                    }
                    _bindings[action] = new KeyBindEntry(key, mods);
                }
            }
            else
            {
                unbound.Add(action);
            }
        }

        // Actions without a saved row get their default unless a competing
        // action already holds that key, and are saved right away so a later
        // clearing sticks.
        foreach (string action in unbound)
        {
            // Example: a saved row gives hp_potion Alpha1 and skill_one has no row; skill_one's
            // default Alpha1 is held by a competing action, so skill_one gets none, and that is
            // saved.
            _bindings[action] = FirstBinding(action, _bindings);
            SaveBinding(action, _bindings[action]);
        }
    }

    // The default bind for action, or none when a competing action already
    // holds that key.
    public static KeyBindEntry FirstBinding(string action,
        IReadOnlyDictionary<string, KeyBindEntry> bindings)
    {
        // RunTogether skips the action's own entry, and actions still at their default count as
        // holders too.
        KeyBindEntry entry = DefaultBindings[action];
        foreach (var pair in bindings)
        {
            if (RunTogether(action, pair.Key)
                && pair.Value.Matches(entry.Key, entry.Modifiers))
                return new KeyBindEntry(KeyCode.None, EventModifiers.None);
        }
        return entry;
    }

    // Pipe-joined so KeyCode|modifier tells the two apart whatever is bound.
    private static string SerializeBinding(KeyBindEntry entry)
    {
        // Uses enum names, so Alpha1 with Shift gives Alpha1|Shift; LoadBindings and
        // IsSavedDefault read this form.
        return $"{entry.Key}|{entry.Modifiers}";
    }

    private void SaveBinding(string action, KeyBindEntry entry)
    {
        // Every save bumps Version and flushes PlayerPrefs at once.
        Version++;
        PlayerPrefs.SetString(PREFS_PREFIX + action, SerializeBinding(entry));
        PlayerPrefs.Save();
    }
}
