/*
 * Hosts a standalone UI Toolkit panel that shows the local player's moderation strikes, reusing
 * another document's tree asset with its own panel settings at a high sorting order. Open shows
 * the view and starts a request through the player's PlayerAccountInfo. Receive ends that request
 * and passes the JSON to the view, while LateUpdate answers a request older than 65 seconds with
 * an empty reply and keeps the view's viewport in step with the screen. Close is wired to the
 * view, Escape, loss of the local player, disabling and destruction, and undoes the registrations
 * Open made. The row and snapshot classes mirror the server's JSON and derive each strike's
 * status.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

// Window listing the local player's own moderation strikes, requested from the server.
public sealed class StrikesPanelController : MonoBehaviour {
    private UIDocument _document;
    private PanelSettings _settings;
    private StrikesView _view;
    private bool _shown, _registered;
    private float _deadline;
    private (Vector2, Rect, float) viewportInputs;

    public static StrikesPanelController Instance { get; private set; }
    public bool IsShown => _shown;

    public static bool Owns(UIDocument document) =>
        Instance != null && Instance._document == document;

    public static void Install(UIDocument source) {
        // Returns without creating anything if an Instance already exists or the source lacks a
        // tree asset or panel settings.
        if (Instance != null || source?.visualTreeAsset == null
            || source.panelSettings == null) return;
        var host = new GameObject("My strikes");
        var controller = host.AddComponent<StrikesPanelController>();
        Instance = controller;
        // The settings created here belong to this controller and are destroyed in OnDestroy; they
        // draw straight to the screen without clearing it and sort at 550.
        controller._settings = UiScale.CreateSettings(source.panelSettings);
        controller._settings.targetTexture = null;
        controller._settings.clearColor = false;
        UiScale.ConfigureMenu(controller._settings, 0f);
        controller._settings.sortingOrder = 550f;
        controller._document = host.AddComponent<UIDocument>();
        controller._document.panelSettings = controller._settings;
        controller._document.visualTreeAsset = source.visualTreeAsset;
        // The reused tree's settings and bug-report elements are removed from this copy; a null
        // from Q just skips the removal.
        controller._document.rootVisualElement.Q("settings")?.RemoveFromHierarchy();
        controller._document.rootVisualElement.Q("bug-report")?.RemoveFromHierarchy();
        controller._document.rootVisualElement.pickingMode = PickingMode.Position;
        PopupBackdropSkin.Apply(controller._document.rootVisualElement);
        controller.Bind(controller._document);
    }

    public void Bind(UIDocument document) {
        Instance = this;
        _document = document;
        EnsureView();
    }

    /// <summary>
    /// Rebuilds the view only when the my-strikes element has changed. A rebuild forgets any
    /// pending request and the cached viewport, so LateUpdate pushes the viewport again. It closes
    /// the window and returns false when the tree has no my-strikes element, which keeps Open
    /// hidden.
    /// </summary>
    private bool EnsureView() {
        var root = _document?.rootVisualElement?.Q("my-strikes");
        if (_view != null && _view.Root == root) return true;
        _view?.Dispose();
        _view = null;
        viewportInputs = default;
        _deadline = 0;
        if (root == null) {
            Close();
            return false;
        }
        _view = new StrikesView(_document.rootVisualElement, Close, Refresh);
        return true;
    }

    public void Open() {
        if (!EnsureView()) return;
        _shown = true;
        _view.Root.style.display = DisplayStyle.Flex;
        // _registered pairs this registration with the single unregister in Close, even when Open
        // is called while already shown.
        if (!_registered && EventSystemManager.Instance != null) {
            EventSystemManager.Instance.RegisterUIWindow();
            _registered = true;
        }
        MenuEscape.Register(this, EscapeLayer.Overlay, () => _shown, Close,
            () => MenuEscape.SortingOrderOf(_settings));
        Refresh();
    }

    public void Refresh() {
        // A positive _deadline marks a request in flight, so repeated Refresh calls send one
        // request until Receive or the timeout clears it.
        if (_deadline > 0) return;
        _view.Loading();
        _deadline = Time.unscaledTime + 65f;
        var player = ObjectHelper.Current?.LocalPlayerObject;
        // Without a local player or its account component, an empty reply is delivered at once,
        // which also clears the deadline just set.
        if (player == null || player.GetComponent<PlayerAccountInfo>() == null) {
            Receive(string.Empty);
            return;
        }
        player.GetComponent<PlayerAccountInfo>().RequestMyStrikes();
    }

    public void Receive(string json) {
        _deadline = 0;
        // A reply arriving while hidden is dropped, but the deadline is still cleared so a later
        // Refresh can request again.
        if (_shown) _view.Receive(json);
    }

    public void Close() {
        MenuEscape.Unregister(this);
        _shown = false;
        _deadline = 0;
        if (_view != null) _view.Root.style.display = DisplayStyle.None;
        if (_registered && EventSystemManager.Instance != null)
            EventSystemManager.Instance.UnregisterUIWindow();
        _registered = false;
    }

    private void LateUpdate() {
        if (!_shown) return;
        var scale = UiScale.PanelScale(Screen.width);
        var screen = new Vector2(Screen.width, Screen.height);
        var safeArea = Screen.safeArea;
        var inputs = (screen, safeArea, scale);
        // The tuple comparison covers screen size, safe area and scale, so the view is resized
        // only on a change; the default set in EnsureView forces the first push.
        if (inputs != viewportInputs) {
            viewportInputs = inputs;
            _view.SetViewport(screen, safeArea, scale);
        }
        // Timeout path: after 65 unscaled seconds without a reply, the view receives an empty
        // string.
        if (_deadline > 0 && Time.unscaledTime >= _deadline) Receive(string.Empty);
        if (ObjectHelper.Current?.LocalPlayerObject == null) Close();
    }

    private void Update() {
        if (!_shown || !Input.GetKeyDown(KeyCode.Escape)
            || !MenuEscape.TryTakeEscape(this, EscapeLayer.Overlay)) return;
        // Input.ResetInputAxes clears input for the rest of the frame, so other scripts do not
        // also react to this Escape press.
        Input.ResetInputAxes();
        Close();
    }

    private void OnDisable() => Close();

    private void OnDestroy() {
        Close();
        _view?.Dispose();
        // _settings is set only by Install; a controller set up through Bind alone has none to
        // destroy.
        if (_settings != null) Destroy(_settings);
        if (Instance == this) Instance = null;
    }
}

// Field names match the server's JSON.
[Serializable]
public sealed class MyStrikeRow {
    public int strike_id;
    public int count;
    public string public_reason;
    public string issued_at;
    public string expires_at;
    public string revoked_at;
    /// <summary>
    /// Status checks revocation first: a non-empty revoked_at means revoked. Otherwise the strike
    /// is active if permanent, if expires_at is empty, or if expires_at sorts ordinally after now;
    /// anything else is expired, including an expiry equal to now. Ordinal order matches time order
    /// only when both strings share one fixed-width, most-significant-first timestamp format.
    /// </summary>
    public bool permanent;

    // State of the row at the given timestamp.
    public string Status(string now) =>
        !string.IsNullOrEmpty(revoked_at) ? "revoked"
            : permanent || string.IsNullOrEmpty(expires_at)
                || string.CompareOrdinal(expires_at, now) > 0 ? "active" : "expired";
}

[Serializable]
public sealed class MyStrikesSnapshot {
    public string server_utc;
    public string version;
    public int active_count;
    public MyStrikeRow[] strikes;
    /// <summary>
    /// Returns null for malformed JSON (JsonUtility throws ArgumentException), a missing strikes
    /// array, any null row, or an empty server_utc; otherwise it returns the parsed snapshot.
    /// </summary>
    public static MyStrikesSnapshot Read(string json) {
        try {
            var value = JsonUtility.FromJson<MyStrikesSnapshot>(json);
            return value?.strikes == null || !value.strikes.All(row => row != null)
                || string.IsNullOrEmpty(value.server_utc) ? null : value;
        } catch (ArgumentException) { return null; }
    }
}
