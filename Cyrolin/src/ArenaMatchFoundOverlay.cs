/*
 * Shows an arena "match found" prompt with accept and decline buttons and a 30-second auto-decline
 * countdown, then reports the player's choice to the server through the local player's
 * ArenaQueueProtocol. Awake keeps a single instance, builds the UI and registers with MenuEscape
 * so Escape declines while the prompt is visible. Show resets the prompt and starts
 * CountdownRoutine. Accepting sends CmdArenaAcceptMatch and locks the buttons. Declining by
 * button, Escape or timeout hides the prompt, raises OnDeclined, posts a notice and sends
 * CmdArenaDeclineMatch. Show, Hide, accepting and OnDestroy each stop any running countdown before
 * going on, so at most one countdown runs.
 */
using System;
using System.Collections;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public class ArenaMatchFoundOverlay : MonoBehaviour
{
    /// <summary>
    /// Shared by every countdown tick so a new wait object isn't allocated each second.
    /// </summary>
    private static readonly WaitForSeconds _oneSecondWait = new WaitForSeconds(1f);

    private LocalizedVisualTree _localization;

    [SerializeField]
    private UIDocument _uiDocument;

    [SerializeField]
    private VisualTreeAsset _overlayAsset;

    private VisualElement _root;

    private VisualElement _overlayRoot;

    private Label _modeLabel;

    private Label _countdownLabel;

    private Label _acceptedLabel;

    private Button _acceptBtn;

    private Button _declineBtn;

    private Coroutine _countdownCoroutine;

    /// <summary>
    /// Read by both the MenuEscape visibility predicate and Update, so Escape only declines while
    /// the prompt is shown.
    /// </summary>
    private bool _isVisible;

    /// <summary>
    /// Set once the accept command has been sent, so a repeated click cannot send it twice; Show
    /// clears it.
    /// </summary>
    private bool _hasAccepted;

    private float _timeRemaining;

    private string _sceneName;

    public static ArenaMatchFoundOverlay Instance { get; private set; }

    public bool IsVisible => _isVisible;

    public event Action OnDeclined;

    public event Action OnAccepted;

    /// <summary>
    /// A duplicate destroys itself before InitializeUI runs, so only the first instance binds the
    /// document and its buttons.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(base.gameObject);
            return;
        }
        Instance = this;
        InitializeUI();
        _sceneName = base.gameObject.scene.name;
        // Registers a visibility predicate, a decline action and the document's sorting order.
        // ResetInputAxes clears input so later checks this frame don't act on the same Escape
        // press.
        MenuEscape.Register(this, EscapeLayer.Overlay, () => _isVisible, delegate
        {
            Decline();
            Input.ResetInputAxes();
        }, () => MenuEscape.SortingOrderOf(_uiDocument));
    }

    /// <summary>
    /// Hides without declining: no OnDeclined event and no server command. It also clears
    /// _isVisible, so a re-enabled object doesn't treat the prompt as open.
    /// </summary>
    private void OnDisable()
    {
        Hide();
    }

    private void OnDestroy()
    {
        MenuEscape.Unregister(this);
        _localization?.Dispose();
        if (_countdownCoroutine != null)
        {
            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }
        if (_acceptBtn != null)
        {
            _acceptBtn.clicked -= OnAcceptClicked;
        }
        if (_declineBtn != null)
        {
            _declineBtn.clicked -= OnDeclineClicked;
        }
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// A null preview or missing overlay root only logs a warning; nothing is shown and no
    /// countdown starts.
    /// </summary>
    public void Show(ArenaMatchData matchPreview)
    {
        if (matchPreview == null || _overlayRoot == null)
        {
            Debug.LogWarning(("[WARNING][" + _sceneName + "][ArenaMatchFoundOverlay][Show] Missing matchPreview or overlay root").ToString());
            return;
        }
        string modeName = FormatModeName(matchPreview.GameMode, matchPreview.TeamSize);
        if (_modeLabel != null)
        {
            // The label gets a callback rather than a fixed string; modeName above is used only
            // for the log line.
            _localization.Bind(_modeLabel, () => FormatModeName(matchPreview.GameMode, matchPreview.TeamSize));
        }
        _overlayRoot.style.display = DisplayStyle.Flex;
        _isVisible = true;
        _hasAccepted = false;
        if (_acceptedLabel != null)
        {
            _acceptedLabel.style.display = DisplayStyle.None;
        }
        if (_countdownLabel != null)
        {
            _countdownLabel.style.display = DisplayStyle.Flex;
        }
        if (_acceptBtn != null)
        {
            _acceptBtn.style.display = DisplayStyle.Flex;
            _acceptBtn.SetEnabled(value: true);
        }
        if (_declineBtn != null)
        {
            _declineBtn.style.display = DisplayStyle.Flex;
            _declineBtn.SetEnabled(value: true);
        }
        // Calling Show while already showing restarts the countdown from 30 instead of running two
        // at once.
        if (_countdownCoroutine != null)
        {
            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }
        _countdownCoroutine = StartCoroutine(CountdownRoutine());
        Debug.Log(("[INFO][" + _sceneName + "][ArenaMatchFoundOverlay][Show] Displaying match found for " + modeName).ToString());
    }

    /// <summary>
    /// Only stops the countdown and hides the overlay; it raises no event and tells the server
    /// nothing.
    /// </summary>
    public void Hide()
    {
        if (_countdownCoroutine != null)
        {
            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }
        if (_overlayRoot != null)
        {
            _overlayRoot.style.display = DisplayStyle.None;
        }
        _isVisible = false;
        Debug.Log(("[INFO][" + _sceneName + "][ArenaMatchFoundOverlay][Hide] Hiding overlay").ToString());
    }

    private void Update()
    {
        // TryTakeEscape decides whether this overlay gets the press at the Overlay layer, so a
        // layer above it can take Escape first.
        if (_isVisible && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Overlay))
        {
            Decline();
            Input.ResetInputAxes();
        }
    }

    /// <summary>
    /// If an overlay asset is set, the root is cleared and the asset is cloned into it, replacing
    /// whatever was there. Otherwise the elements are looked up in the document's existing content.
    /// Missing elements are only logged, and every later use null-checks them.
    /// </summary>
    private void InitializeUI()
    {
        if (_uiDocument == null)
        {
            Debug.LogWarning(("[WARNING][" + base.gameObject.scene.name + "][ArenaMatchFoundOverlay][InitializeUI] UIDocument is null").ToString());
            return;
        }
        _root = _uiDocument.rootVisualElement;
        if (_root == null)
        {
            Debug.LogWarning(("[WARNING][" + base.gameObject.scene.name + "][ArenaMatchFoundOverlay][InitializeUI] Root visual element is null").ToString());
            return;
        }
        if (_overlayAsset != null)
        {
            _root.Clear();
            _overlayAsset.CloneTree(_root);
        }
        ArenaUIStyle.Bind(_uiDocument);
        // Any earlier binder is disposed before a new one is made over the rebuilt root.
        _localization?.Dispose();
        _localization = new LocalizedVisualTree(_root);
        _localization.Bind(_root.Q<TextElement>("arena-caption-1"), "ui.arena.match.found", "Match found");
        _localization.Bind(_root.Q<TextElement>("arena-caption-2"), "ui.arena.beta.expect.issues.no.exp.gold.item.or.karma.loss", "Beta · Expect issues. No EXP, gold, item, or karma loss.");
        _localization.Bind(_root.Q<TextElement>("btn-match-decline"), "ui.arena.decline", "Decline");
        // Gives the accept button its starting text; CountdownRoutine rebinds it with the
        // remaining seconds on every tick.
        _localization.Bind(_root.Q<TextElement>("btn-match-accept"), "ui.arena.accept.30", "Accept (30)");
        _overlayRoot = _root.Q<VisualElement>("match-overlay-root");
        _modeLabel = _root.Q<Label>("match-overlay-mode");
        _countdownLabel = _root.Q<Label>("match-overlay-countdown");
        _acceptedLabel = _root.Q<Label>("match-overlay-accepted");
        _acceptBtn = _root.Q<Button>("btn-match-accept");
        _declineBtn = _root.Q<Button>("btn-match-decline");
        if (_overlayRoot == null)
        {
            LogMissing("match-overlay-root");
        }
        if (_modeLabel == null)
        {
            LogMissing("match-overlay-mode");
        }
        if (_countdownLabel == null)
        {
            LogMissing("match-overlay-countdown");
        }
        if (_acceptedLabel == null)
        {
            LogMissing("match-overlay-accepted");
        }
        if (_acceptBtn == null)
        {
            LogMissing("btn-match-accept");
        }
        if (_declineBtn == null)
        {
            LogMissing("btn-match-decline");
        }
        if (_acceptBtn != null)
        {
            _acceptBtn.clicked += OnAcceptClicked;
        }
        if (_declineBtn != null)
        {
            _declineBtn.clicked += OnDeclineClicked;
        }
        // The overlay starts hidden until Show is called.
        if (_overlayRoot != null)
        {
            _overlayRoot.style.display = DisplayStyle.None;
        }
        if (_acceptedLabel != null)
        {
            _acceptedLabel.style.display = DisplayStyle.None;
        }
        _isVisible = false;
    }

    /// <summary>
    /// Needs a local player object that has an ArenaQueueProtocol. Without one it returns silently
    /// with _hasAccepted still false, so a later click can retry and the countdown keeps running.
    /// </summary>
    private void OnAcceptClicked()
    {
        if (_hasAccepted)
        {
            return;
        }
        GameObject gameObject = ((ObjectHelper.Current != null) ? ObjectHelper.Current.LocalPlayerObject : null);
        if (gameObject == null)
        {
            return;
        }
        ArenaQueueProtocol component = gameObject.GetComponent<ArenaQueueProtocol>();
        if (component == null)
        {
            return;
        }
        component.CmdArenaAcceptMatch();
        // After sending, both buttons are disabled and the countdown is swapped for the waiting
        // label. This class leaves the overlay visible after accepting.
        _hasAccepted = true;
        if (_acceptBtn != null)
        {
            _acceptBtn.SetEnabled(value: false);
        }
        if (_declineBtn != null)
        {
            _declineBtn.SetEnabled(value: false);
        }
        if (_countdownLabel != null)
        {
            _countdownLabel.style.display = DisplayStyle.None;
        }
        if (_acceptedLabel != null)
        {
            _acceptedLabel.style.display = DisplayStyle.Flex;
            _localization.Bind(_acceptedLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.accepted.waiting", "Accepted! Waiting..."));
        }
        if (_countdownCoroutine != null)
        {
            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }
        this.OnAccepted?.Invoke();
        Debug.Log(("[INFO][" + _sceneName + "][ArenaMatchFoundOverlay][OnAcceptClicked] Match accepted").ToString());
    }

    private void OnDeclineClicked()
    {
        Decline();
    }

    /// <summary>
    /// Chooses the timeout or the decline template and fills {0} with 60. For example,
    /// DeclineNotice(true) gives "You did not accept in time. You can queue again in 60 s." when
    /// the fallback text is used.
    /// </summary>
    public static string DeclineNotice(bool timedOut)
    {
        return string.Format(timedOut ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.accept.timed.out.0", "You did not accept in time. You can queue again in {0} s.") : ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.declined.0", "You declined the match. You can queue again in {0} s."), 60);
    }

    /// <summary>
    /// Hide runs first, which stops the countdown. That includes the case where this call comes
    /// from the countdown itself. The decline command is sent only if the local player and its
    /// ArenaQueueProtocol exist; without them the prompt is still hidden and the notice still
    /// posted.
    /// </summary>
    private void Decline(bool timedOut = false)
    {
        Hide();
        this.OnDeclined?.Invoke();
        Debug.Log($"[INFO][{_sceneName}][ArenaMatchFoundOverlay][Decline] Match declined, timedOut={timedOut}");
        if (ObjectHelper.Current != null && ObjectHelper.Current.NotificationHandler != null)
        {
            ObjectHelper.Current.NotificationHandler.UpdateInfo(DeclineNotice(timedOut));
        }
        GameObject gameObject = ((ObjectHelper.Current != null) ? ObjectHelper.Current.LocalPlayerObject : null);
        if (gameObject != null)
        {
            ArenaQueueProtocol component = gameObject.GetComponent<ArenaQueueProtocol>();
            if (component != null)
            {
                component.CmdArenaDeclineMatch();
            }
        }
    }

    /// <summary>
    /// Starts at 30 and waits one second per pass. Passes show 30, 29 … 1; after the pass that
    /// shows 1 the value reaches 0 and the loop ends. That is about 30 seconds before the automatic
    /// decline.
    /// </summary>
    private IEnumerator CountdownRoutine()
    {
        _timeRemaining = 30f;
        while (_timeRemaining > 0f)
        {
            // Copied into a local on each pass so each bound callback formats that pass's number,
            // not a value that keeps changing.
            int seconds = Mathf.CeilToInt(_timeRemaining);
            if (_acceptBtn != null)
            {
                _localization.Bind(_acceptBtn, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.accept.0", "Accept ({0})"), seconds));
            }
            if (_countdownLabel != null)
            {
                _localization.Bind(_countdownLabel, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.auto.declining.in.0.s", "Auto-declining in {0}s"), seconds));
            }
            yield return _oneSecondWait;
            _timeRemaining -= 1f;
        }
        Debug.Log(("[INFO][" + _sceneName + "][ArenaMatchFoundOverlay][CountdownRoutine] Accept timeout reached, auto-declining").ToString());
        Decline(timedOut: true);
    }

    /// <summary>
    /// Both sides use teamSize, so ZoneControl with teamSize 3 gives "3v3 Zone Control". Deathmatch
    /// ignores teamSize, and any other mode gives "Unknown Mode".
    /// </summary>
    private string FormatModeName(ArenaGameMode mode, int teamSize)
    {
        return mode switch
        {
            ArenaGameMode.ZoneControl => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.0.v.1.zone.control", "{0}v{1} Zone Control"), teamSize, teamSize), 
            ArenaGameMode.TeamDeathmatch => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.0.v.1.team.deathmatch", "{0}v{1} Team Deathmatch"), teamSize, teamSize), 
            ArenaGameMode.Deathmatch => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.1v1.deathmatch", "1v1 Deathmatch"), 
            _ => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.unknown.mode", "Unknown Mode"), 
        };
    }

    /// <summary>
    /// Warns that an element name looked up during InitializeUI was not found in the document.
    /// </summary>
    private void LogMissing(string elementName)
    {
        Debug.LogWarning(("[WARNING][" + base.gameObject.scene.name + "][ArenaMatchFoundOverlay][InitializeUI] " + elementName + " not found").ToString());
    }
}
