/*
 * Shows the Skills screen on a second UIDocument cloned from a source one and keeps it bound as
 * documents and panels come and go. Install copies the source's panel settings into an overlay
 * drawn above the menu, and Bind attaches a SkillsPanelView to the clone's "skills-screen"
 * element. EnsureView checks that binding before each use and rebuilds it when the root or source
 * detaches. Open shows the view, registers it as a UI window and binds the local player's
 * PlayerSkills. While shown, LateUpdate tracks the player, retries stalled builds, and follows
 * language and screen changes. Updates that arrive while hidden only mark the screen stale for the
 * next Open.
 */
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

/// <summary>
/// The Skills screen at menu scale, layered over the menu on its own UIDocument so the
/// in-game panel stack stays untouched. The equipped bars live on the action bar already,
/// so this screen edits them, and the skill and modifier changes flow from here.
/// </summary>
public sealed class SkillsPanelController : MonoBehaviour
{
    /// <summary>
    /// Set by Bind and cleared in OnDestroy only while it still points at this controller.
    /// </summary>
    public static SkillsPanelController Instance { get; private set; }

    public bool IsShown { get; private set; }

    /// <summary>
    /// True once this screen has been shown and hidden again while its view is still bound,
    /// so a show repaints instead of rebuilding.
    /// </summary>
    public static bool IsBuilt
    {
        get
        {
            return Instance != null
                && !Instance.IsShown
                && Instance._openedOnce
                && Instance._boundRoot != null
                && Instance._boundRoot.panel != null
                && Instance._view != null;
        }
    }

    private UIDocument _document;
    private UIDocument _source;
    private GameObject _documentHost;
    private VisualElement _sourceRoot;
    private PanelSettings _settings;
    private SkillsPanelView _view;
    private PlayerSkills _player;
    private bool _registered;
    private VisualElement _boundRoot;
    private EventSystemManager _windowManager;
    private string _language;
    private Vector2 _pixels;
    private Rect _safe;
    private float _scale;
    private float _text;
    /// <summary>
    /// Negative means no pending build is being timed; otherwise it is the unscaled time the wait
    /// began or was last retried.
    /// </summary>
    private float _pendingSince = -1f;
    private int _pendingRetries;
    private const float PendingRetrySeconds = 10f;
    /// <summary>
    /// Starts true so the first Open does a full refresh.
    /// </summary>
    private bool _changedWhileHidden = true;
    private bool _openedOnce;

    /// <summary>
    /// One-time wiring: create the screen's own document from the source one, then bind this screen.
    /// </summary>
    public static void Install(UIDocument source)
    {
        // Returns without creating anything when a screen already exists or the source lacks
        // settings, an asset or a "skills-screen" element.
        if (Instance != null || source?.panelSettings == null || source.visualTreeAsset == null
            || source.rootVisualElement?.Q("skills-screen") == null) return;
        var host = new GameObject("Skills screen");
        // Parented under the source so the host goes away when the source object is destroyed.
        host.transform.SetParent(source.transform, false);
        SkillsPanelController controller = host.AddComponent<SkillsPanelController>();
        controller._source = source;
        controller._settings = UiScale.CreateSettings(source.panelSettings);
        // A non-clearing overlay with sorting order 30 draws over the menu instead of wiping it.
        controller._settings.clearColor = false;
        UiScale.ConfigureMenu(controller._settings, 0f);
        controller._settings.sortingOrder = 30f;

        controller._documentHost = new GameObject("Skills document");
        // The document host stays at the scene root but joins the source's scene so it unloads
        // with it.
        SceneManager.MoveGameObjectToScene(controller._documentHost, source.gameObject.scene);
        controller._document = controller._documentHost.AddComponent<UIDocument>();
        controller._document.panelSettings = controller._settings;
        controller._document.visualTreeAsset = source.visualTreeAsset;
        // Drops the cloned copy of the game menu so this document holds only the skills screen.
        controller._document.rootVisualElement?.Q("game-menu")?.RemoveFromHierarchy();

        controller.Bind(controller._document);
    }

    public void Bind(UIDocument document)
    {
        // Teardown closes and drops the old player, and ReleaseView clears the bound root, so
        // EnsureView must build a fresh view on the new document.
        Teardown();
        Instance = this;
        _document = document;
        ReleaseView();
        EnsureView();
    }

    /// <summary>
    /// Returns whether _view can be used. For an installed copy it follows the source: a destroyed
    /// source destroys this controller, and an inactive or detached source closes the screen. A
    /// still-attached bound root is reused, and anything else rebinds from scratch.
    /// </summary>
    private bool EnsureView()
    {
        if (_documentHost != null)
        {
            if (_source == null)
            {
                Close();
                Destroy(gameObject);
                return false;
            }
            if (!_source.isActiveAndEnabled)
            {
                Close();
                return false;
            }

            VisualElement sourceRoot = _source.rootVisualElement;
            // Moves the detach hook to the current source root so a replaced source tree still
            // triggers teardown.
            if (sourceRoot != _sourceRoot)
            {
                _sourceRoot?.UnregisterCallback<DetachFromPanelEvent>(SourceDetached);
                _sourceRoot = sourceRoot;
                _sourceRoot?.RegisterCallback<DetachFromPanelEvent>(SourceDetached);
            }

            if (sourceRoot?.panel == null)
            {
                Close();
                return false;
            }
        }

        if (_document == null || !_document.isActiveAndEnabled) return false;
        if (_boundRoot != null && _boundRoot.panel != null) return true;
        // A rebuild installs a fresh document and a destroyed one loses its tree: rebind the
        // screen instead of patching a root that no longer belongs to it.
        VisualElement root = _document.rootVisualElement?.Q("skills-screen");
        if (root == null || root.panel == null) return false;
        if (root == _boundRoot) return true;
        Teardown();
        ReleaseView();
        // Only an installed copy removes the game menu again, since a fresh tree brings it back.
        if (_settings != null) _document.rootVisualElement?.Q("game-menu")?.RemoveFromHierarchy();
        _boundRoot = root;
        // View edits go to the bound player and are dropped while no player is bound.
        _view = new SkillsPanelView(_document.rootVisualElement, new SkillsScreenActions
        {
            Close = RequestClose,
            Refresh = Refresh,
            ChangeSkill = (slot, id) => { if (_player != null) _player.RequestSkillChange(slot, id); },
            ChangeModifier = (slot, modifier, id) =>
            {
                if (_player != null) _player.RequestModifierChange(slot, modifier, id);
            }
        });
        root.RegisterCallback<DetachFromPanelEvent>(Detached);
        // The document root and every ancestor of the view ignore picking, so only the view's own
        // elements take pointer input.
        _document.rootVisualElement.pickingMode = PickingMode.Ignore;
        for (VisualElement e = _view.Root.parent; e != null; e = e.parent) e.pickingMode = PickingMode.Ignore;
        _view.Root.style.display = DisplayStyle.None;
        return true;
    }

    private void Detached(DetachFromPanelEvent evt)
    {
        if (evt.target != _boundRoot) return;
        Teardown();
        ReleaseView();
    }

    private void SourceDetached(DetachFromPanelEvent evt)
    {
        if (evt.target != _sourceRoot) return;
        Teardown();
        ReleaseView();
    }

    /// <summary>Unregister this screen's callbacks before its document or panel is destroyed.</summary>
    private void ReleaseView()
    {
        _boundRoot?.UnregisterCallback<DetachFromPanelEvent>(Detached);
        _boundRoot = null;
        // Resetting these makes the next Open of a new view do a full refresh.
        _openedOnce = false;
        _changedWhileHidden = true;
        _view?.Dispose();
        _view = null;
    }

    /// <summary>Action-bar entry point: bring up the edit screen on its own document.</summary>
    public static void OpenScreen() { Instance?.Open(); }

    public void Open()
    {
        if (!EnsureView()) return;
        IsShown = true;
        _view.Root.style.display = DisplayStyle.Flex;
        KeptWindow.Show(_view.Root);
        // Registers at most once per showing; Close unregisters and clears the flag, so the
        // manager's count stays balanced.
        if (!_registered && EventSystemManager.Instance != null)
        {
            _windowManager = EventSystemManager.Instance;
            _windowManager.RegisterUIWindow();
            _registered = true;
        }
        bool playerChanged = BindPlayer();
        bool languageChanged = _language != LocalizationManager.Language;
        Layout();
        // A full refresh is needed for a new player, a new language, an update missed while
        // hidden, or a first open. Otherwise the painted state is kept and only a new build is
        // requested.
        if (playerChanged || languageChanged || _changedWhileHidden || !_openedOnce)
        {
            _language = LocalizationManager.Language;
            Refresh();
        }
        else if (_player != null)
        {
            _player.RequestSkillBuild();
        }
        _openedOnce = true;
    }

    /// <summary>Re-pull the slot maps.</summary>
    public void Refresh()
    {
        if (!IsShown) return;
        BindPlayer();
        _view.Apply(SkillsScreenState.Read(_player));
        _changedWhileHidden = false;
        // Re-request every refresh: deferred changes ride the build channel, so the equipped
        // maps must keep heartbeating while the window stays open.
        if (_player != null) _player.RequestSkillBuild();
    }

    public void RequestClose()
    {
        // Ignored while the view reports a move in progress.
        if (_view == null || !_view.Moving) Close();
    }

    public void Close()
    {
        IsShown = false;
        _pendingSince = -1f;
        _pendingRetries = 0;
        if (_view != null)
        {
            // Popups closed with unsaved state mark the screen stale for the next Open.
            if (_view.ClosePopups()) _changedWhileHidden = true;
            KeptWindow.Hide(_view.Root);
        }
        if (_registered && _windowManager != null) _windowManager.UnregisterUIWindow();
        _windowManager = null;
        _registered = false;
    }

    private void Teardown()
    {
        Close();
        // Unhooking keeps a replaced or absent player from calling Receive on this screen.
        if (_player != null) _player.SkillBuildUpdated -= Receive;
        _player = null;
        _changedWhileHidden = true;
    }

    /// <summary>
    /// Returns true when the local player's PlayerSkills changed, including to or from null, then
    /// resets the selection and repaints. Callers run it only after _view exists.
    /// </summary>
    private bool BindPlayer()
    {
        PlayerSkills player = ObjectHelper.LocalPlayerComponent<PlayerSkills>();
        if (player == _player) return false;
        if (_player != null) _player.SkillBuildUpdated -= Receive;
        _player = player;
        if (_player != null) _player.SkillBuildUpdated += Receive;
        _view.ResetSelection();
        Receive();
        return true;
    }

    private void Receive()
    {
        if (!IsShown)
        {
            _changedWhileHidden = true;
            return;
        }
        _view.Apply(SkillsScreenState.Read(_player));
        _changedWhileHidden = false;
    }

    void LateUpdate()
    {
        if (!IsShown || !EnsureView()) return;
        // A newly bound player is asked for its build right away.
        if (BindPlayer() && _player != null) _player.RequestSkillBuild();
        // Example with a build stuck pending: timing starts at t=0, the first retry fires after
        // t=10 and restarts the clock, and the second retry cancels the view's move before
        // requesting again. Once nothing is pending, the count resets.
        if (_player == null || !_player.SkillBuildPending)
        {
            _pendingSince = -1f;
            _pendingRetries = 0;
        }
        else if (_pendingSince < 0f) _pendingSince = Time.unscaledTime;
        else if (Time.unscaledTime - _pendingSince > PendingRetrySeconds)
        {
            _pendingSince = Time.unscaledTime;
            if (++_pendingRetries >= 2) _view.CancelMove();
            _player.RequestSkillBuild();
        }
        if (_language != LocalizationManager.Language)
        {
            _language = LocalizationManager.Language;
            Receive();
        }
        Layout();
        // Escape closes only when MenuEscape grants this window the window layer.
        if (Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Window)) RequestClose();
    }

    /// <summary>
    /// Reapplies menu scaling on every call but resizes the view only when pixels, safe area, scale
    /// or text factor change, or the window lacks its panel class.
    /// </summary>
    private void Layout()
    {
        UiScale.ConfigureMenu(_settings ?? _document.panelSettings, 0f);
        Vector2 pixels = new Vector2(Screen.width, Screen.height);
        Rect safe = Screen.safeArea;
        float scale = (_settings ?? _document.panelSettings).scale;
        float text = UiScale.TextFactor;
        if (pixels == _pixels && safe == _safe && scale == _scale && text == _text
            && _view.Window.ClassListContains("ll-window-panel")) return;
        _pixels = pixels;
        _safe = safe;
        _scale = scale;
        _text = text;
        _view.SetViewport(pixels, safe, scale);
    }

    /// <summary>
    /// Disabling drops the player and closes the screen but keeps the view bound.
    /// </summary>
    private void OnDisable() { Teardown(); }

    private void OnDestroy()
    {
        Teardown();
        ReleaseView();
        _sourceRoot?.UnregisterCallback<DetachFromPanelEvent>(SourceDetached);
        _sourceRoot = null;
        if (_documentHost != null)
        {
            // The host is deactivated first so its document stops at once, since Destroy only
            // takes effect at the end of the frame.
            _documentHost.SetActive(false);
            Destroy(_documentHost);
        }
        // Only the settings Install created are destroyed; a bound document's own settings are
        // left alone.
        if (_settings != null) Destroy(_settings);
        if (Instance == this) Instance = null;
    }
}
