/*
 * Runs the bug report panel's lifecycle around one MonoBehaviour: it turns send results into
 * localized status keys, expires sends and parked drafts that pass their deadline, scales the
 * report window to the viewport, and places the floating entry button clear of other UI.
 * LateUpdate drives the per-frame work. RefreshViewport feeds SetViewport, which updates entry
 * placement on every call but redoes window layout only when its scale inputs change. BeginModal
 * saves the caller's focus, selection and input state, and CloseReport restores them only when the
 * active scene is still the one that was saved. OnDestroy releases the owned resources and
 * unsubscribes from every event hooked here.
 */
using System;
using System.Collections.Generic;
using Cyrolin.UI.Hud;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.UI;
using Assets.SimpleLocalization;
using Object = UnityEngine.Object;
using Button = UnityEngine.UIElements.Button;
using Toggle = UnityEngine.UIElements.Toggle;

public sealed partial class BugReportPanelController : MonoBehaviour
{
    static readonly string[] ChipKinds = { "sent", "seen", "ask", "ok", "off" };
    public static readonly string SupportPageUrl = "";

    /// <summary>
    /// Per-document placement record holding the document, its root, a shape value, a child count
    /// that starts at -1, a dirty flag that starts true, and a reusable candidate list.
    /// </summary>
    sealed class PlacementDocument
    {
        public UIDocument Document;
        public VisualElement Root;
        public int Shape;
        public int PanelChildren = -1;
        public bool Dirty = true;
        public readonly List<PlacementCandidate> Candidates = new();
    }

    /// <summary>
    /// Data attached to one report. DisposeParkedDrafts disposes the Screenshot, so a parked
    /// draft's evidence owns that screenshot.
    /// </summary>
    sealed class Evidence
    {
        public BugReportScreenshot Screenshot;
        public BugReportDevice Device;
        public string Owner;
        public string Log;
        public string Context;
        public string Utc;
        public string Previous;
        public string PreviousUtc;
        public bool LogTruncated;
    }

    string _type = "bug";
    readonly VisualElement[] _pages = new VisualElement[4];
    readonly List<BugReportStatusRules.Row> _reports = new();
    int _quickPages = 1;
    readonly Dictionary<string, Button> _quickButtons = new();
    bool _entryPlacementDirty = true;
    int _entryPlacementFrame = -1;
    int _placementVersionSeen = -1;
    /// <summary>
    /// Exact root names, plus one slash-separated path, compared with the default comparer, so
    /// matching is case-sensitive and ordinal.
    /// </summary>
    static readonly HashSet<string> HUD_MENU_PROTECTED_ROOTS = new()
    {
        "trade-root",
        "death-overlay",
        "pets-overlay",
        "settings-overlay",
        "armory-dialog",
        "guild-create-overlay",
        "purchase-confirmation",
        "tp-dialog",
        "Items/Inventory/ExpandPopup",
        "craft-overlay",
        "eu-confirm",
        "friends-overlay",
        "classes-overlay",
        "members-action-popup",
        "titles-picker-overlay",
        "lore-popup",
        "chat-player-overlay",
        "chat-tooltip-overlay",
        "potion-infusion-overlay",
        "match-overlay-root",
        "ready-overlay-root"
    };
    /// <summary>
    /// Static and not readonly, so every panel instance shares these two lists and they can be
    /// replaced as whole objects.
    /// </summary>
    static List<PlacementDocument> s_placementDocuments = new();
    static List<PlacementDocument> s_placementSpare = new();
    static readonly List<PlacementDocument> s_placementSorted = new();
    static readonly List<Rect> s_actionScratch = new();
    static readonly List<CanvasGroup> s_canvasGroups = new();
    static readonly Vector3[] s_corners = new Vector3[4];
    static Selectable[] s_selectables = new Selectable[64];
    readonly List<VisualElement> _placementGeometry = new();
    readonly List<Rect> _snapshotRects = new();
    static bool s_documentsDirty = true;
    int _signatureVersion = -1;
    int _builtPage = -1;
    readonly List<string> _builtLeft = new();
    readonly List<string> _builtRight = new();
    readonly List<string> _quickIdsLeft = new();
    readonly List<string> _quickIdsRight = new();
    readonly List<string> _quickPageLeft = new();
    readonly List<string> _quickPageRight = new();
    readonly List<Rect> _quickObstacles = new();
    /// <summary>
    /// Shared buffer that EntryObstacles clears, fills and returns; a caller must finish with it
    /// before the next EntryObstacles call overwrites it.
    /// </summary>
    static readonly List<Rect> s_entryObstacles = new();
    readonly Rect[] _menuPositions = new Rect[5];
    /// <summary>
    /// Current status as key, fallback text and format arguments, written by Status and replayed by
    /// NotifyIfClosed.
    /// </summary>
    string _statusKey = "empty";
    string _statusFallback = "Tell us what happened.";
    object[] _statusArgs = Array.Empty<object>();
    bool _includeLog = true;
    string _category = "bug";
    /// <summary>
    /// Keys are compared ignoring case, so two keys that differ only in letter case share one
    /// parked draft.
    /// </summary>
    readonly Dictionary<string, Draft> _parkedDrafts = new(StringComparer.OrdinalIgnoreCase);
    bool _attachChoice = true;
    /// <summary>
    /// -1 means no DPI has been captured or applied yet. LayoutClose only produces a DPI of 0 or
    /// more, so the first LayoutClose call always sees a change.
    /// </summary>
    float _captureDpi = -1f;
    float _closeDpi = -1f;
    StyleLength _touchMin = StyleKeyword.Null;

    /// <summary>
    /// Maps a delivery result code to a localization key, English fallback and format arguments.
    /// "created" counts only with a positive issue number: ("created", 42) gives "Report #{0}
    /// sent." with 42, while ("created", 0), null or any unknown code falls to the "timeout"
    /// default.
    /// </summary>
    static (string Key, string Text, object[] Args) DeliveryStatus(string code, int issue)
    {
        switch (code)
        {
            case "created" when issue > 0:
                return ("created", "Report #{0} sent.", new object[] { issue });
            case "rate_limited_idea":
                return ("ideaLimit", "You sent an idea today. Try again tomorrow.", Array.Empty<object>());
            case "rate_limited_feedback":
                return ("feedbackLimit", "You sent your text for today. Thank you.", Array.Empty<object>());
            case "dry_run":
                return ("dryRun", "Test mode. No GitHub issue was created.", Array.Empty<object>());
            case "rate_limited_player":
                return ("playerLimit", "Too many reports. Wait before you try again.", Array.Empty<object>());
            case "rate_limited_global":
                return ("globalLimit", "The report limit is reached. Try again later.", Array.Empty<object>());
            case "invalid_request":
                return ("invalid", "Check your text and the screen picture.", Array.Empty<object>());
            case "busy":
                return ("busy", "The report service is busy. Try again later.", Array.Empty<object>());
            default:
                return ("timeout", "Delivery unknown. Draft kept. Copy the report. Wait a few minutes then send again.", Array.Empty<object>());
        }
    }

    static (string key, string fallback, object[] args) RetryFailedStatus()
    {
        return ("retryFailed", "Delivery unknown. Copy the report or start a new one.", Array.Empty<object>());
    }

    /// <summary>
    /// Ends a parked draft's send. Uncertain decides from the key and the Resend flag whether
    /// delivery is still unknown. If it is, a new retry deadline starts; if not, the RequestId is
    /// dropped. A draft already marked RetryFailed shows the retry-failed status in place of the
    /// one passed in.
    /// </summary>
    static void ResolveParked(Draft draft, (string key, string fallback, object[] args) status)
    {
        draft.Sending = false;
        draft.Unresolved = Uncertain(status.key, draft.Resend);
        if (draft.Unresolved)
            draft.Deadline = Time.realtimeSinceStartupAsDouble + RetryWaitSeconds;
        else
            draft.RequestId = null;
        draft.Status = draft.RetryFailed ? RetryFailedStatus() : status;
    }

    /// <summary>
    /// Acts only on a draft that is still sending and past its deadline. The null code resolves to
    /// the "timeout" status, which Notify then turns into the closed-panel notice.
    /// </summary>
    void CheckParkedDeadline(Draft draft)
    {
        if (!draft.Sending || Time.realtimeSinceStartupAsDouble <= draft.Deadline)
            return;
        var status = DeliveryStatus(null, 0);
        ResolveParked(draft, status);
        Notify(status.Key, status.Text, status.Args);
    }

    /// <summary>
    /// Disposes every parked screenshot before emptying the dictionary, so no screenshot is left
    /// without an owner.
    /// </summary>
    void DisposeParkedDrafts()
    {
        foreach (var draft in _parkedDrafts.Values)
            draft.Evidence.Screenshot?.Dispose();
        _parkedDrafts.Clear();
    }

    void NotifyIfClosed()
    {
        if (!_shown)
            Notify(_statusKey, _statusFallback, _statusArgs);
    }

    /// <summary>
    /// Both unknown-delivery keys become a single notice that sends the player back to the report
    /// panel; every other key passes through unchanged.
    /// </summary>
    static (string key, string fallback) ClosedNotice(string key, string fallback)
    {
        return key == "timeout" || key == "retryFailed"
            ? ("timeoutClosed", "Delivery unknown. Draft kept. Open Report a bug.")
            : (key, fallback);
    }

    /// <summary>
    /// The lambda formats the localized text with the arguments at display time. Nothing is shown
    /// when there is no current helper or notification handler.
    /// </summary>
    static void Notify(string key, string fallback, params object[] args)
    {
        (key, fallback) = ClosedNotice(key, fallback);
        ObjectHelper.Current?.NotificationHandler?.UpdateLocalizedInfoTimed(
            () => string.Format(Local(key, fallback), args), 5f);
    }

    /// <summary>
    /// In-panel counterpart of ResolveParked for the open report: it stops sending, marks delivery
    /// unknown, forgets any created issue, starts the retry wait and shows the "timeout" status.
    /// </summary>
    void Unresolved()
    {
        _sending = false;
        _unresolved = true;
        _createdIssue = 0;
        _deadline = Time.realtimeSinceStartupAsDouble + RetryWaitSeconds;
        var status = DeliveryStatus(null, 0);
        Status(status.Key, status.Text, status.Args);
    }

    /// <summary>
    /// Stores the triple first, then refreshes localization so the visible text is rebuilt from the
    /// new key.
    /// </summary>
    void Status(string key, string fallback, params object[] args)
    {
        _statusKey = key;
        _statusFallback = fallback;
        _statusArgs = args;
        _localization.Refresh();
    }

    /// <summary>
    /// Gives the entry button three emphasis classes and schedules their removal 3000 ms later on
    /// the entry's own scheduler.
    /// </summary>
    internal void HighlightReportEntry()
    {
        if (_entry == null)
            return;
        _entry.AddToClassList("ll-btn");
        _entry.AddToClassList("ll-v3-button");
        _entry.AddToClassList("ll-btn-main");
        _entry.schedule.Execute(() =>
        {
            _entry.RemoveFromClassList("ll-btn-main");
            _entry.RemoveFromClassList("ll-v3-button");
            _entry.RemoveFromClassList("ll-btn");
        }).ExecuteLater(3000);
    }

    /// <summary>
    /// The entry shows only when asked and an authenticated account exists. Hiding sets the whole
    /// entry document root invisible and also collapses the button's layout.
    /// </summary>
    void ShowEntry(bool visible)
    {
        var view = _entryDocument != null ? _entryDocument.rootVisualElement : null;
        if (_entry == null || view == null)
            return;
        visible = visible && HasAuthenticatedAccount();
        var display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        view.style.visibility = visible ? Visibility.Visible : Visibility.Hidden;
        _entry.style.display = display;
    }

    /// <summary>
    /// Without a render target, the screen size is used. While the panel is shown the keyboard-safe
    /// area replaces Screen.safeArea. With a target texture, the stored safe rect is reused only if
    /// the texture size is unchanged; otherwise the whole texture counts as safe.
    /// </summary>
    void RefreshViewport()
    {
        var target = _document.panelSettings.targetTexture;
        if (target == null)
        {
            SetViewport(
                new Vector2(Screen.width, Screen.height),
                _shown ? MailboxController.KeyboardSafeArea() : Screen.safeArea);
            return;
        }
        var pixels = new Vector2(target.width, target.height);
        SetViewport(pixels, pixels == _viewportPixels ? _viewportSafe : new Rect(Vector2.zero, pixels));
    }

    /// <summary>
    /// Entry placement is refreshed before the early return, so it runs on every call even when the
    /// window layout is skipped.
    /// </summary>
    public void SetViewport(Vector2 pixels, Rect safe)
    {
        RefreshEntryPlacement(pixels, safe);
        var inputs = (pixels, safe, UiScale.Factor,
            UiScale.TextFactor, UiScale.Phone);
        // Tuple equality compares all five inputs, so any change in size, safe rect, scale factors
        // or phone mode triggers a relayout.
        if (_scaleInputs == inputs) return;
        _scaleInputs = inputs;
        _viewportPixels = pixels;
        _viewportSafe = safe;
        var scale = UiScale.ConfigureViewport(_document.panelSettings, pixels, safe);
        _root.RemoveFromClassList("bug-report-phone");
        _root.style.left = 0;
        _root.style.right = 0;
        _root.style.top = 0;
        _root.style.bottom = 0;
        // The window is placed in panel units: with scale 2, a safe rect at (0,40) sized 1920x1040
        // becomes (0,20) sized 960x520.
        PanelWindowSizing.PlaceImmediate(_root.Q("bug-report-window"), new Rect(
            safe.position / scale,
            safe.size / scale), pixels / scale);
        LayoutTouchTargets(scale, safe);
        LayoutClose(scale);
    }

    /// <summary>
    /// Sets touch-target minimums in panel units. With scale 0.5, minimum = ceil(52/0.5) = 104;
    /// with scale 2 it is 26. Minimums apply only on phones where this value exceeds F3Units. There
    /// the window also grows to at least 1480x780, or the safe size minus 32.
    /// </summary>
    void LayoutTouchTargets(float scale, Rect safe)
    {
        var minimum = Mathf.Ceil(52f / Mathf.Max(scale, .01f));
        var tight = UiScale.Phone && minimum > F3Units;
        _touchMin = tight ? minimum : StyleKeyword.Null;
        var windowElement = _root.Q("bug-report-window");
        if (tight)
        {
            windowElement.style.width = Mathf.Max(1480f, safe.width / scale - 32f);
            windowElement.style.height = Mathf.Max(780f, safe.height / scale - 32f);
        }
        // Text floor example: scale 0.8 gives 16.01/0.8 ≈ 20.01. On a phone with TextFactor 1 this
        // beats 16, so it is kept; otherwise the floor is 0.
        var floor = 16.01f / Mathf.Max(scale, .01f);
        _textFloor = UiScale.Phone && floor > 16f * UiScale.TextFactor ? floor : 0f;
        var notices = _root.Q("bug-report-notices");
        // Notices go under the copy section when tight and under the attachment section otherwise.
        // They are moved only if not already there.
        var destination = _root.Q(null, tight ? "bug-report-copy" : "bug-report-attachment");
        if (notices != null && notices.parent != destination)
            destination.Add(notices);
        // ToList snapshots the query before styles change. The close button is left out because
        // LayoutClose sizes it.
        foreach (var candidate in windowElement.Query<VisualElement>().Where(e =>
            (e is Button || e is Toggle) && e != _close).ToList())
        {
            candidate.style.minHeight = _touchMin;
            if (candidate.ClassListContains("ll-v3-icon-button"))
                candidate.style.minWidth = _touchMin;
        }
        windowElement.Q(null, "bug-report-footer").style.minHeight = tight
            ? minimum + 4f : StyleKeyword.Null;
        _root.EnableInClassList("bug-report-tight", tight);
        // Rerenders only once _back exists. Page One is rerendered only when it is the current
        // page, so the new minimum sizes reach built content.
        if (_back != null)
        {
            RenderMine();
            if (_page == Page.One) RenderOne();
            Refresh();
        }
        FloorText(windowElement);
    }

    /// <summary>
    /// Hides the entry while the panel is opening or shown. If quick navigation handles the layout,
    /// or the HUD shows its own report button, no free placement is done.
    /// </summary>
    void LayoutEntry(Vector2 pixels, Rect safe)
    {
        if (_entry == null)
            return;
        ShowEntry(!_opening && !_shown);
        UiScale.ConfigureViewport(_entrySettings, pixels, safe);
        var scale = _entryDocument.panelSettings.scale;
        if (LayoutQuickNavigation(pixels, safe, scale))
            return;
        var owner = _navigationWindow == null && ObjectHelper.Current != null
            ? ObjectHelper.Current.GetComponent<HudRuntimeController>()
            : null;
        if (owner != null && owner.ReportButtonShown)
        {
            EntryCoversAction = false;
            ShowEntry(false);
            return;
        }
        // Keeps the target at least 48 units, then snaps it so target*scale is whole pixels. With
        // scale 0.75: max(48, 64) = 64, and 64*0.75 = 48 stays 64. The width floor of 120 becomes
        // 90 px and stays 120.
        var targetSize = Mathf.Max(48f, 48f / scale);
        targetSize = Mathf.Ceil(targetSize * scale) / scale;
        var minimumWidth = Mathf.Ceil(Mathf.Max(120f, targetSize) * scale) / scale;
        var gap = _entry.customStyle.TryGetValue(
            new CustomStyleProperty<float>("--space-sm"), out var spacing)
            ? Mathf.Max(8f, spacing) : 8f;
        var obstacles = EntryObstacles(pixels, false, scale, gap);
        // Screen safe rects are bottom-up, panel coordinates top-down. With a height of 1080, safe
        // y from 0 to 1040, scale 1 and gap 8, the area runs from y 48 to 1072.
        var area = Rect.MinMaxRect(
            safe.xMin / scale + gap,
            (pixels.y - safe.yMax) / scale + gap,
            safe.xMax / scale - gap,
            (pixels.y - safe.yMin) / scale - gap);
        // Three tries. First the wide labeled size; then a square target; then the square again,
        // avoiding only close-button obstacles. If every try fails, place stays at the area's
        // top-left corner, and EntryCoversAction reports that the entry may overlap other UI.
        var hasPlace = FindEntryPosition(area, new Vector2(minimumWidth, targetSize),
            obstacles, out var place);
        EntryCoversAction = !hasPlace;
        if (!hasPlace)
        {
            minimumWidth = targetSize;
            if (!FindEntryPosition(area, new Vector2(minimumWidth, targetSize), obstacles, out place))
                FindEntryPosition(area, new Vector2(minimumWidth, targetSize),
                    EntryObstacles(pixels, true, scale, gap), out place);
        }
        var wide = hasPlace;
        _entry.Q("report-bug-entry-label").style.display = wide ? DisplayStyle.Flex : DisplayStyle.None;
        _entry.style.left = place.x;
        _entry.style.top = place.y;
        _entry.style.minWidth = minimumWidth;
        _entry.style.minHeight = targetSize;
        _entry.style.width = minimumWidth;
        _entry.style.height = targetSize;
    }

    /// <summary>
    /// Converts pixel bounds to panel units and grows each rect by gap on every side.
    /// (100,100)-(200,150) with scale 2 and gap 8 becomes (42,42)-(108,83).
    /// </summary>
    static List<Rect> EntryObstacles(Vector2 pixels, bool closeOnly, float scale, float gap)
    {
        CollectActionBounds(pixels, closeOnly, s_entryObstacles);
        for (var i = 0; i < s_entryObstacles.Count; i++)
        {
            var rect = s_entryObstacles[i];
            // Seal the visible gap against both panels and buttons, never touching them.
            s_entryObstacles[i] = Rect.MinMaxRect(
                rect.xMin / scale - gap, rect.yMin / scale - gap,
                rect.xMax / scale + gap, rect.yMax / scale + gap);
        }
        return s_entryObstacles;
    }

    /// <summary>
    /// Scans rows from the top, stepping size.y+8, and within a row moves right to left. On overlap
    /// it jumps so the slot's right edge meets the leftmost overlapping obstacle. That obstacle's
    /// xMin is below x+size.x, so x always decreases and the loop ends. Returns the first free
    /// slot.
    /// </summary>
    static bool FindEntryPosition(Rect area, Vector2 size, List<Rect> obstacles, out Vector2 position)
    {
        position = area.position;
        for (var y = area.yMin; y + size.y <= area.yMax; y += size.y + 8f)
        {
            var x = area.xMax - size.x;
            while (x >= area.xMin)
            {
                var place = new Rect(new Vector2(x, y), size);
                var blocker = float.PositiveInfinity;
                foreach (var rect in obstacles)
                {
                    if (rect.Overlaps(place) && rect.xMin < blocker)
                        blocker = rect.xMin;
                }
                if (float.IsPositiveInfinity(blocker))
                {
                    position = place.position;
                    return true;
                }
                // If the open lane is too small, move directly to the next free span instead of scanning every pixel.
                x = blocker - size.x;
            }
        }
        return false;
    }

    /// <summary>
    /// Nothing is clamped, so rects that do not overlap produce a negative width or height.
    /// </summary>
    static Rect Intersection(Rect a, Rect b)
    {
        return Rect.MinMaxRect(
            Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin),
            Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));
    }

    /// <summary>
    /// DPI counts only on phones, using the captured value when set and Screen.dpi otherwise. The
    /// negated test also turns NaN or 0 into 0. The close button is resized only when the combined
    /// scale (panel scale times the parent's x scale) or the DPI changes.
    /// </summary>
    void LayoutClose(float scale)
    {
        float dpi = UiScale.Phone ? (_captureDpi >= 0f ? _captureDpi : Screen.dpi) : 0f;
        if (!(dpi > 0f)) dpi = 0f;
        float scaleWithParent = scale * _close.parent.worldTransform.lossyScale.x;
        if (scaleWithParent != _closeScale || dpi != _closeDpi)
        {
            _closeScale = scaleWithParent;
            _closeDpi = dpi;
            _close.parent.style.minHeight =
                InventoryPresentation.LayoutClose(_close, scaleWithParent, dpi, 52f);
        }
    }

    /// <summary>
    /// Does nothing while modal, so CloseReport clears _modal before calling this.
    /// </summary>
    void ReleaseInput()
    {
        if (!_blocking || _modal)
            return;
        _blocking = false;
        SetInputBlock(false);
    }

    void SetInputBlock(bool on)
    {
        if (on)
            KeyBindManager.HoldInput(this);
        else
            KeyBindManager.ReleaseInput(this, _previousInput);
    }

    static bool InputBlocked() => KeyBindManager.UIToolkitInputActive;

    /// <summary>
    /// Runs once per open, because CloseReport resets _sourceInputSaved. It records the scene
    /// handle, the prior input state, the first focused element in another active document (search
    /// order is unsorted) and the EventSystem selection.
    /// </summary>
    void RememberSourceInput()
    {
        if (_sourceInputSaved)
            return;
        _sourceInputSaved = true;
        _sourceScene = (int)SceneManager.GetActiveScene().handle;
        _previousInput = InputBlocked();
        _sourceFocus = null;
        foreach (var document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            if (Owns(document) || !document.isActiveAndEnabled)
                continue;
            if (document.rootVisualElement?.focusController?.focusedElement is VisualElement focus)
            {
                _sourceFocus = focus;
                break;
            }
        }
        var events = EventSystem.current;
        _sourceSelection = events != null ? events.currentSelectedGameObject : null;
    }

    /// <summary>
    /// The snapshot is taken before Blur and deselection, since both would clear the focus and
    /// selection it records. The root is made focusable so it can hold keyboard focus.
    /// </summary>
    void BeginModal()
    {
        RememberSourceInput();
        if (_sourceFocus?.panel != null)
            _sourceFocus.Blur();
        var events = EventSystem.current;
        if (events != null)
            events.SetSelectedGameObject(null);
        _modal = true;
        _blocking = true;
        SetInputBlock(true);
        _root.focusable = true;
        _root.Focus();
    }

    /// <summary>
    /// References from the old scene are dropped and the prior input state is forgotten. An open
    /// modal reasserts its input hold in the new scene.
    /// </summary>
    void SceneChanged(Scene previous, Scene current)
    {
        _entryPlacementDirty = true;
        PlacementDocumentsChanged();
        _sourceFocus = null;
        _sourceSelection = null;
        _previousInput = false;
        if (_modal)
            SetInputBlock(true);
    }

    static void PlacementSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        PlacementDocumentsChanged();
    }

    static void PlacementVisibilityChanged(VisualElement root, bool visible)
    {
        if (visible)
            PlacementTreeChanged(root);
        else
            PlacementPresentationChanged();
    }

    public void Close()
    {
        CloseReport(true);
    }

    void SetRootShown(bool shown)
    {
        _root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        KeptWindow.NotifyVisibility(_root, shown);
    }

    /// <summary>
    /// Restores focus only if the panel was modal and the scene is unchanged. Otherwise the
    /// singleton forgets its saved input state. _modal is cleared before ReleaseInput, which would
    /// do nothing while modal. Saved source state is then cleared so the next open takes a fresh
    /// snapshot.
    /// </summary>
    void CloseReport(bool showEntry)
    {
        if (_root?.focusController?.focusedElement is VisualElement focused &&
            (focused == _root || _root.Contains(focused)))
            focused.Blur();
        var restore = _modal && (int)SceneManager.GetActiveScene().handle == _sourceScene;
        _modal = false;
        if (!restore && ReferenceEquals(Instance, this))
            _previousInput = false;
        ReleaseInput();
        _shown = false;
        if (_root != null)
            SetRootShown(false);
        ShowEntry(showEntry && !_opening);
        if (restore && _sourceSelection != null && _sourceSelection.activeInHierarchy &&
            EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(_sourceSelection);
        if (restore && _sourceFocus?.panel != null)
            _sourceFocus.Focus();
        _sourceInputSaved = false;
        _sourceSelection = null;
        _sourceFocus = null;
        _confirmNew = false;
        if (_newReport!=null)
            _localization.Refresh();
        if (_registered && EventSystemManager.Instance != null)
            EventSystemManager.Instance.UnregisterUIWindow();
        _registered = false;
    }

    /// <summary>
    /// Per-frame driver. A player change while shown rehooks, and a send that loses its player
    /// becomes unresolved. A send past its deadline is marked unresolved; if the panel is closed,
    /// that is recorded and a notice is shown. The != "retry" check lets the retry prompt be set
    /// only once.
    /// </summary>
    void LateUpdate()
    {
        if (_entry != null)
        {
            RefreshViewport();
            var player = CurrentPlayer();
            TrackOwner(player);
            if (_shown && player != _player)
            {
                Hook(player);
                if (_sending && player == null)
                    Unresolved();
                RefreshSendHint();
            }
            TickPages(player);
        }

        if (_sending && Time.realtimeSinceStartupAsDouble > _deadline)
        {
            Unresolved();
            _resultWhileClosed = !_shown;
            Refresh();
            NotifyIfClosed();
        }

        if (_shown && _statusKey != "retry" && RetryReady())
        {
            Status("retry", "You can send the report again.");
            Refresh();
        }

        if (_parkedDrafts.Count != 0)
        {
            foreach (var draft in _parkedDrafts)
                CheckParkedDeadline(draft.Value);
        }

        if (!_shown)
            return;
        if (_entry == null)
            RefreshViewport();
    }

    /// <summary>
    /// Only the registered Instance handles Escape. ResetInputAxes clears this frame's input so
    /// other readers don't also act on the key.
    /// </summary>
    void Update()
    {
        if (!ReferenceEquals(Instance, this)) return;
        if (_shown && Input.GetKeyDown(KeyCode.Escape) &&
            MenuEscape.TryTakeEscape(this, EscapeLayer.Overlay))
        {
            Input.ResetInputAxes();
            HandleEscape();
        }
    }

    /// <summary>
    /// When a text field in the panel holds the keyboard, Escape is consumed but the panel stays
    /// open.
    /// </summary>
    void HandleEscape()
    {
        if (ReportTextFieldOwnsKeyboard())
            return;
        Close();
    }

    bool ReportTextFieldOwnsKeyboard()
    {
        return _root.focusController?.focusedElement is VisualElement focused
            && _root.Contains(focused)
            && KeyBindManager.IsTypingTarget(focused);
    }

    void OnDisable()
    {
        CloseReport(false);
    }

    /// <summary>
    /// Closes without showing the entry, disposes screenshots, textures, parked drafts and
    /// localizers, unsubscribes the three handlers, clears Instance only if it is this object, and
    /// destroys both panel settings.
    /// </summary>
    void OnDestroy()
    {
        MenuEscape.Unregister(this);
        ClearPlacementGeometry();
        CloseReport(false);
        Hook(null);
        _screenshot?.Dispose();
        _answerShot?.Dispose();
        if (_onePicture != null) Destroy(_onePicture);
        DisposeParkedDrafts();
        _localization?.Dispose();
        _entryLocalization?.Dispose();
        SceneManager.activeSceneChanged -= SceneChanged;
        SceneManager.sceneLoaded -= PlacementSceneLoaded;
        KeptWindow.VisibilityChanged -= PlacementVisibilityChanged;
        if (ReferenceEquals(Instance, this))
            Instance = null;
        if (_ownedSettings != null)
            Destroy(_ownedSettings);
        if (_entrySettings != null)
            Destroy(_entrySettings);
    }
}
