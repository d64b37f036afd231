/*
 * Runs a singleton ready-check overlay built on UI Toolkit. Clicking its button sends a READY
 * command through the local player's ArenaInstanceProtocol, and the overlay hides itself when its
 * countdown runs out. Awake claims the singleton, loads the overlay tree into the UIDocument root,
 * binds localized texts and ArenaUIStyle, and leaves the overlay hidden. Show resets state and
 * starts a coroutine that ticks once per second, then calls Hide. Hide, OnDisable and
 * ResetOverlayState each stop that coroutine. ArenaUIStyle skins buttons and icons, sizes the
 * close button and turns the screen safe area into insets, and reapplies this whenever the root's
 * geometry changes.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public class ArenaReadyOverlay : MonoBehaviour
{
    /// <summary>
    /// Created in InitializeUI before any label field is assigned, so the label null checks in
    /// later methods also guard its use.
    /// </summary>
    private LocalizedVisualTree _localization;
    [SerializeField] private UIDocument _uiDocument;
    [SerializeField] private VisualTreeAsset _overlayAsset;

    private VisualElement _root;
    private VisualElement _overlayRoot;
    private VisualElement _overlayContent;
    private Label _titleLabel;
    private Label _countdownLabel;
    private Label _readiedLabel;
    private Button _readyBtn;
    /// <summary>
    /// Non-null while a countdown may be running; every path that stops it also nulls it.
    /// </summary>
    private Coroutine _countdownCoroutine;
    private bool _isVisible;
    private bool _hasReadied;
    /// <summary>
    /// Whole seconds are subtracted once per tick, so a fractional timeout goes below zero instead
    /// of landing on it.
    /// </summary>
    private float _timeRemaining;
    private string _sceneName;
    /// <summary>
    /// Static and reused by every tick of every instance, so the loop does not allocate a new wait
    /// each second.
    /// </summary>
    private static readonly WaitForSeconds _oneSecondWait = new WaitForSeconds(1f);

    public static ArenaReadyOverlay Instance { get; private set; }
    public bool IsVisible => _isVisible;
    public bool HasReadied => _hasReadied;

    private void Awake()
    {
        // A second overlay destroys its own GameObject and leaves the existing Instance in place.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        _sceneName = gameObject.scene.name;

        // InitializeUI repeats this lookup and logs the unrecoverable case, so Awake only logs a
        // successful recovery.
        if (_uiDocument == null)
        {
            _uiDocument = GetComponent<UIDocument>();
            if (_uiDocument != null)
                Debug.LogWarning($"[WARNING][{_sceneName}][ArenaReadyOverlay][Awake] UIDocument reference was missing — recovered via GetComponent");
        }

        InitializeUI();
    }

    private void OnDisable()
    {
        // Disabling the component stops the countdown and hides the overlay, so re-enabling never
        // resumes a stale check.
        ResetOverlayState();
    }

    private void OnDestroy()
    {
        _localization?.Dispose();
        if (_countdownCoroutine != null)
        {
            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }

        // Unhooks the click handler that InitializeUI attached.
        if (_readyBtn != null)
            _readyBtn.clicked -= OnReadyClicked;

        // Clears Instance only when it points here, so a destroyed duplicate cannot clear the live
        // singleton.
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// The timeout is in seconds. With zero or less, the loop never runs, so the coroutine hides
    /// the overlay again while it is being started.
    /// </summary>
    public void Show(float timeout)
    {
        if (_overlayRoot == null)
        {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArenaReadyOverlay][Show] Overlay root is null");
            return;
        }

        // Clear any prior-session countdown coroutine before showing fresh.
        ResetOverlayState(logReset: false);

        // This comes after the reset because the reset sets the root's display to None.
        _overlayRoot.style.display = DisplayStyle.Flex;
        _isVisible = true;
        _timeRemaining = timeout;
        _countdownCoroutine = StartCoroutine(CountdownRoutine());
        Debug.Log($"[INFO][{_sceneName}][ArenaReadyOverlay][Show] Ready check displayed, timeout={timeout}s");
    }

    /// <summary>
    /// Leaves _hasReadied and the label texts unchanged; only ResetOverlayState and Show restore
    /// them.
    /// </summary>
    public void Hide()
    {
        if (_countdownCoroutine != null)
        {
            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }

        if (_overlayRoot != null)
            _overlayRoot.style.display = DisplayStyle.None;

        _isVisible = false;
        Debug.Log($"[INFO][{_sceneName}][ArenaReadyOverlay][Hide] Hiding overlay");
    }

    /// <summary>
    /// Public entry point that logs. Internal callers use the private overload with logging off.
    /// </summary>
    public void ResetOverlayState()
    {
        ResetOverlayState(logReset: true);
    }

    private void InitializeUI()
    {
        if (_uiDocument == null)
        {
            _uiDocument = GetComponent<UIDocument>();
            if (_uiDocument != null)
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaReadyOverlay][InitializeUI] UIDocument reference was missing — recovered via GetComponent");
            else
            {
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaReadyOverlay][InitializeUI] UIDocument is null — assign the component on the ArenaReadyOverlay GameObject");
                return;
            }
        }

        _root = _uiDocument.rootVisualElement;

        if (_root == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaReadyOverlay][InitializeUI] Root visual element is null — ensure the UIDocument has a valid visual tree source");
            return;
        }

        // With an asset assigned, its clone replaces whatever the document's own source produced.
        // Without one, the document's existing tree is queried.
        if (_overlayAsset != null)
        {
            _root.Clear();
            _overlayAsset.CloneTree(_root);
        }

        // Runs after cloning so its button and icon queries see the overlay's elements.
        ArenaUIStyle.Bind(_uiDocument);

        // Disposes the previous binder before a new one replaces it.
        _localization?.Dispose();
        _localization = new LocalizedVisualTree(_root, null);
        _localization.Bind(_root.Q<TextElement>("ready-overlay-title"), "ui.arena.are.you.ready", "Are you ready?");
        _localization.Bind(_root.Q<TextElement>("arena-caption-1"), "ui.arena.prepare.to.fight", "Prepare to fight");
        _localization.Bind(_root.Q<TextElement>("arena-caption-2"), "ui.arena.beta.expect.issues.no.exp.gold.item.or.karma.loss", "Beta · Expect issues. No EXP, gold, item, or karma loss.");
        // ResetOverlayState, called at the end of this method, binds this button again with the
        // key that has no number.
        _localization.Bind(_root.Q<TextElement>("btn-ready"), "ui.arena.ready.30", "Ready (30)");

        // The root and the overlay root ignore the pointer, and only the content block uses
        // Position picking. Clicks outside that block therefore reach the UI underneath.
        _root.pickingMode = PickingMode.Ignore; // transparent — only overlay area is clickable

        _overlayRoot = _root.Q<VisualElement>("ready-overlay-root");
        // Found by class name, not element name, and left out of the missing-element warnings
        // below.
        _overlayContent = _root.Q<VisualElement>(className: "ready-overlay-content");
        _titleLabel = _root.Q<Label>("ready-overlay-title");
        _readyBtn = _root.Q<Button>("btn-ready");
        _countdownLabel = _root.Q<Label>("ready-overlay-countdown");
        _readiedLabel = _root.Q<Label>("ready-overlay-readied");

        if (_overlayRoot != null)
            _overlayRoot.pickingMode = PickingMode.Ignore;

        if (_overlayContent != null)
            _overlayContent.pickingMode = PickingMode.Position;

        if (_overlayRoot == null)
            LogMissing("ready-overlay-root");
        if (_titleLabel == null)
            LogMissing("ready-overlay-title");
        if (_readyBtn == null)
            LogMissing("btn-ready");
        if (_countdownLabel == null)
            LogMissing("ready-overlay-countdown");
        if (_readiedLabel == null)
            LogMissing("ready-overlay-readied");

        // Register button click
        if (_readyBtn != null)
        {
            // Removing before adding keeps a repeated InitializeUI from subscribing the handler
            // twice.
            _readyBtn.clicked -= OnReadyClicked;
            _readyBtn.clicked += OnReadyClicked;
        }

        // Start hidden
        if (_overlayRoot != null)
            _overlayRoot.style.display = DisplayStyle.None;

        ResetOverlayState(logReset: false);
    }

    /// <summary>
    /// Returns the overlay to its pre-show look: the countdown is stopped, the flags are cleared
    /// and the root is hidden. The button is shown and enabled again, the countdown label is shown
    /// but empty, and the readied label is hidden.
    /// </summary>
    private void ResetOverlayState(bool logReset)
    {
        if (_countdownCoroutine != null)
        {
            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }

        _hasReadied = false;
        _isVisible = false;
        _timeRemaining = 0f;

        if (_overlayRoot != null)
            _overlayRoot.style.display = DisplayStyle.None;

        if (_titleLabel != null)
            _localization.Bind(_titleLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.are.you.ready", "Are you ready?"));

        if (_readyBtn != null)
        {
            _readyBtn.style.display = DisplayStyle.Flex;
            _readyBtn.SetEnabled(true);
            _localization.Bind(_readyBtn, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.ready", "Ready"));
        }

        if (_countdownLabel != null)
        {
            _countdownLabel.style.display = DisplayStyle.Flex;
            _localization.Bind(_countdownLabel, () => string.Empty);
        }

        if (_readiedLabel != null)
        {
            _readiedLabel.style.display = DisplayStyle.None;
            _localization.Bind(_readiedLabel, () => string.Empty);
        }

        if (logReset)
            Debug.Log($"[INFO][{_sceneName}][ArenaReadyOverlay][ResetOverlayState] Ready check UI reset");
    }

    /// <summary>
    /// The _hasReadied guard lets only one command through. The flag is set only after the command
    /// is sent, so each early return leaves the button clickable for another try.
    /// </summary>
    private void OnReadyClicked()
    {
        if (_hasReadied)
            return;

        // Resolve the local player via the Current pointer (ObjectHelper.Current).
        GameObject localPlayer = ObjectHelper.Current != null ? ObjectHelper.Current.LocalPlayerObject : null;
        if (localPlayer == null)
        {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArenaReadyOverlay][OnReadyClicked] Local player is not available yet — READY could not be sent. Wait for the player object to finish spawning, then tap READY again.");
            return;
        }

        // ArenaInstanceProtocol on the local player is the [Command] host for the READY RPC.
        var protocol = localPlayer.GetComponent<ArenaInstanceProtocol>();
        if (protocol == null)
        {
            Debug.LogError($"[ERROR][{_sceneName}][ArenaReadyOverlay][OnReadyClicked] Local player exists but is missing ArenaInstanceProtocol — READY cannot be sent. Ensure the local player prefab includes ArenaInstanceProtocol, then tap READY again.");
            return;
        }

        protocol.CmdArenaReady();
        _hasReadied = true;

        // Update UI to show waiting state
        if (_readyBtn != null)
            _readyBtn.SetEnabled(false);

        if (_readiedLabel != null)
        {
            _readiedLabel.style.display = DisplayStyle.Flex;
            _localization.Bind(_readiedLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.ready.waiting.for.opponent", "Ready! Waiting for opponent..."));
        }

        Debug.Log($"[INFO][{_sceneName}][ArenaReadyOverlay][OnReadyClicked] Player readied up");
    }

    /// <summary>
    /// Each tick shows the remaining time rounded up. For a timeout of 2.5, the ticks show 3, 2 and
    /// 1, with 2.5, 1.5 and 0.5 left. The value then reaches -0.5, and Hide runs after about three
    /// seconds.
    /// </summary>
    private IEnumerator CountdownRoutine()
    {
        while (_timeRemaining > 0f)
        {
            int seconds = Mathf.CeilToInt(_timeRemaining);

            if (_readyBtn != null && !_hasReadied)
                _localization.Bind(_readyBtn, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.ready.0", "Ready ({0})"), seconds));

            if (_countdownLabel != null)
                _localization.Bind(_countdownLabel, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.time.remaining.0.s", "Time remaining: {0}s"), seconds));

            yield return _oneSecondWait;
            _timeRemaining -= 1f;
        }

        Debug.Log($"[INFO][{_sceneName}][ArenaReadyOverlay][CountdownRoutine] Timeout reached");
        // A timeout only hides the overlay; nothing is sent and _hasReadied stays as it was.
        Hide();
    }

    private void LogMissing(string elementName)
    {
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaReadyOverlay][InitializeUI] {elementName} not found");
    }
}
public static class ArenaUIStyle
{
    /// <summary>
    /// Skins every button except the one named close-button, and reapplies its fill whenever custom
    /// styles resolve. The close button is laid out first with a scale of 0. Refresh later lays it
    /// out again with the real pixel ratio, once when scheduled and again on each geometry change.
    /// </summary>
    public static void Bind(UIDocument document)
    {
        var root = document.rootVisualElement;
        MenuTextStyles.Attach(root);
        root.pickingMode = PickingMode.Ignore;
        foreach (var button in root.Query<Button>().ToList())
        {
            if (button.name != "close-button")
            {
                InventoryPresentation.Sprite(button, "button");
                button.RegisterCallback<CustomStyleResolvedEvent>(_ => RefreshFill(button));
                RefreshFill(button);
            }
        }
        LayoutClose(root, 0f);
        BindIcon(root, "sword", "menu_v3_pvpinstance");
        // BindIcon has already set the sword sprite on every sword element; the one inside the
        // header is then removed.
        root.Q(className: "arena-header")?.Q(className: "arena-sprite-sword")?.RemoveFromHierarchy();
        PanelWindowSizing.HeaderIdentity(root.Q(className: "arena-header")?.Q<Label>("arena-caption-1"), "PvPInstance");
        BindIcon(root, "team", "menu_v3_friendssection");
        BindIcon(root, "banner", "menu_v3_myguild");
        BindIcon(root, "shield", "stat_physical_defense");
        BindIcon(root, "clock", "stat_cooldown_reduction");
        root.RegisterCallback<GeometryChangedEvent>(_ => Refresh(document));
        root.schedule.Execute(() => Refresh(document));
    }
    static void RefreshFill(Button button)
    {
        // Buttons with the arena-primary class use the selected-fill colour, and all others use
        // the guide-panel colour. If the stylesheet does not define the property, no fill is
        // applied.
        CustomStyleProperty<Color> key = new(button.ClassListContains("arena-primary") ? "--color-v3-selected-fill" : "--guide-panel");
        if (button.customStyle.TryGetValue(key, out Color tone))
            InventoryButtonFill.Apply(button, tone, 1f);
    }
    static void BindIcon(VisualElement root, string role, string spriteName)
    {
        List<VisualElement> icons = root.Query<VisualElement>(className: "arena-sprite-" + role).ToList();
        // Nothing happens when no element carries the class or the resource database is absent.
        if (icons.Count == 0 || list_of_resourcesDB.instance == null)
            return;
        Sprite sprite = list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(spriteName);
        foreach (var icon in icons)
            icon.style.backgroundImage = new StyleBackground(sprite);
    }
    /// <summary>
    /// A panel that renders into a texture uses the texture size, with the whole texture as its
    /// safe area; otherwise the screen size and Screen.safeArea are used. The close button's
    /// pixels-per-unit is the screen width divided by the root width, so 1920 px over a 960-unit
    /// root gives 2.
    /// </summary>
    static void Refresh(UIDocument document)
    {
        if (document == null || document.panelSettings == null)
            return;
        var target = document.panelSettings.targetTexture;
        Vector2 screen = target != null ? new Vector2(target.width, target.height) : new Vector2(Screen.width, Screen.height);
        ApplySafeArea(document, target != null ? new Rect(Vector2.zero, screen) : Screen.safeArea, screen);
        var root = document.rootVisualElement;
        if (root.resolvedStyle.width > 0f)
            LayoutClose(root, screen.x / root.resolvedStyle.width);
    }
    /// <summary>
    /// A negative value means no override. Zero or more is used as the DPI directly, and zero then
    /// falls back to 160.
    /// </summary>
    static float captureDpi = -1f;
    static void LayoutClose(VisualElement root, float pixelsPerUnit)
    {
        Button close = root.Q<Button>("close-button");
        if (close == null)
            return;
        // Screen.dpi is only used on phones; elsewhere 0 leads to the 160 fallback. Written as
        // !(dpi > 0f), the check also catches NaN.
        float dpi = captureDpi >= 0f ? captureDpi
            : (UiScale.Phone ? Screen.dpi : 0f);
        if (!(dpi > 0f) || float.IsInfinity(dpi))
            dpi = 160f;
        float inset = InventoryPresentation.LayoutClose(close, pixelsPerUnit, dpi, 52f);
        // Pads the header by the inset that the close-button layout returns, so the header's
        // content stays clear of the button.
        if (close.parent?.Q(className: "arena-header") is VisualElement headerRight)
            headerRight.style.paddingRight = inset;
    }
    /// <summary>
    /// Turns a safe rectangle given in pixels into layout-unit insets. The rectangle's y origin is
    /// at the bottom, so top comes from yMax. Example: a 2000x1000 screen with a 1000x500 root
    /// gives 0.5 units per pixel on each axis. A safe area with xMin 80, xMax 1920, yMin 0 and yMax
    /// 950 then gives left 40, right 40, top 25 and bottom 0.
    /// </summary>
    public static void ApplySafeArea(UIDocument document, Rect safePixels, Vector2 screenPixels)
    {
        var root = document.rootVisualElement;
        var inset = root.Q(className: "arena-v3");
        if (inset == null || screenPixels.x <= 0f || screenPixels.y <= 0f || root.resolvedStyle.width <= 0f)
            return;
        float unitsPerX = root.resolvedStyle.width / screenPixels.x;
        float unitsPerY = root.resolvedStyle.height / screenPixels.y;
        inset.style.left = safePixels.xMin * unitsPerX;
        inset.style.right = (screenPixels.x - safePixels.xMax) * unitsPerX;
        inset.style.top = (screenPixels.y - safePixels.yMax) * unitsPerY;
        inset.style.bottom = safePixels.yMin * unitsPerY;
        // The large-PC class applies only from 2500 pixels of width up, so the 2000-wide example
        // stays without it.
        inset.EnableInClassList("arena-pc-large", screenPixels.x >= 2500f);
    }
}
