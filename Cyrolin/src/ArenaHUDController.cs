/*
 * Drives the arena match HUD built with Unity UI Toolkit: a pre-match countdown, a running score
 * line with a match clock, a respawn countdown overlay and an end-of-match result overlay. Awake
 * keeps one live instance and builds the element tree, caches the named elements and starts with
 * everything hidden. Each timed display runs in its own coroutine held in a field, so calling the
 * same method again stops the old run before starting a new one. Text is supplied through closures
 * bound on a LocalizedVisualTree. _hudVisible records whether the HUD was shown on purpose, and
 * _countdownTemporarilyShowingHud records whether a countdown showed the root only for its own
 * duration.
 */
using System.Collections;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Singleton MonoBehaviour exposed through Instance; other scripts call its Show/Hide methods.
/// </summary>
public class ArenaHUDController : MonoBehaviour {
    /// <summary>
    /// Set in Awake by the first instance and cleared in OnDestroy only if it still points to that
    /// instance.
    /// </summary>
    public static ArenaHUDController Instance { get; private set; }

    /// <summary>
    /// True only after ShowHUD or ShowMatchHUD and until HideHUD; a countdown that shows the root
    /// only for its own duration does not set it.
    /// </summary>
    public bool IsMatchHudVisible => _hudVisible;

    private LocalizedVisualTree _localization;
    [SerializeField] private UIDocument _uiDocument;
    [SerializeField] private VisualTreeAsset _hudAsset;

    private VisualElement _root;
    private VisualElement _hudRoot;
    private VisualElement _respawnOverlay;
    private VisualElement _resultOverlay;
    private Label _respawnText;
    private Label _resultTitle;
    private Label _resultScores;
    private Label _countdownCenterLabel;
    private Label _scoreLabel;

    /// <summary>
    /// Each coroutine handle is set to null when its routine ends or is stopped, so a non-null
    /// value means the routine is still running.
    /// </summary>
    private Coroutine _respawnCoroutine;
    private Coroutine _resultCoroutine;
    private Coroutine _countdownCenterCoroutine;
    private Coroutine _scoreCoroutine;
    /// <summary>
    /// These score fields are what the score label's closure reads, so changing them and calling
    /// Refresh updates the text without binding again.
    /// </summary>
    private int _scoreYourKills;
    private int _scoreOpponentKills;
    private int _scoreSecondsLeft;
    /// <summary>
    /// Set when a countdown had to show a hidden root itself, so that RestoreHudAfterCountdown
    /// hides the root again afterwards.
    /// </summary>
    private bool _countdownTemporarilyShowingHud;
    private bool _hudVisible;
    private string _sceneName;

    private void Awake() {
        // A second instance destroys its own GameObject and returns early, so it never replaces
        // Instance or builds UI.
        if (Instance != null && Instance != this) {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        _sceneName = gameObject.scene.name;
        InitializeUI();
    }

    private void OnDisable() {
        // HideHUD also stops the countdown, score, result and respawn coroutines, so nothing keeps
        // ticking while the component is disabled.
        HideHUD();
    }

    private void OnDestroy() {
        _localization?.Dispose();
        if (_respawnCoroutine != null) StopCoroutine(_respawnCoroutine);
        if (_resultCoroutine != null) StopCoroutine(_resultCoroutine);
        if (_countdownCenterCoroutine != null) StopCoroutine(_countdownCenterCoroutine);
        if (_scoreCoroutine != null) StopCoroutine(_scoreCoroutine);
        // Only the registered instance clears the static reference, so a destroyed duplicate
        // leaves the live instance in place.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Unlike ShowMatchHUD, this also closes both overlays and still sets _hudVisible when the root
    /// is missing.
    /// </summary>
    public void ShowHUD() {
        if (_hudRoot != null)
            _hudRoot.style.display = DisplayStyle.Flex;

        _hudVisible = true;
        HideRespawnOverlay();
        HideResultOverlay();
        Debug.Log($"[INFO][{_sceneName}][ArenaHUDController][ShowHUD] HUD visible");
    }

    public void ShowMatchHUD() {
        if (_hudRoot == null) {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArenaHUDController][ShowMatchHUD] HUD root is null");
            return;
        }

        _hudRoot.style.display = DisplayStyle.Flex;
        _hudVisible = true;
        // Clearing the flag means an active countdown's auto-hide will not hide the root that is
        // now shown on purpose.
        _countdownTemporarilyShowingHud = false;
        Debug.Log($"[INFO][{_sceneName}][ArenaHUDController][ShowMatchHUD] Match HUD visible");
    }

    public void HideHUD() {
        if (_countdownCenterLabel != null)
            _countdownCenterLabel.style.display = DisplayStyle.None;

        if (_countdownCenterCoroutine != null) {
            StopCoroutine(_countdownCenterCoroutine);
            _countdownCenterCoroutine = null;
        }

        if (_scoreCoroutine != null) {
            StopCoroutine(_scoreCoroutine);
            _scoreCoroutine = null;
        }

        if (_scoreLabel != null)
            _scoreLabel.style.display = DisplayStyle.None;

        HideRespawnOverlay();
        HideResultOverlay();

        if (_resultCoroutine != null) {
            StopCoroutine(_resultCoroutine);
            _resultCoroutine = null;
        }

        _countdownTemporarilyShowingHud = false;

        if (_hudRoot != null)
            _hudRoot.style.display = DisplayStyle.None;

        _hudVisible = false;
        Debug.Log($"[INFO][{_sceneName}][ArenaHUDController][HideHUD] HUD hidden");
    }

    /// <summary>
    /// Shows the number for 0.9 seconds. The closure captures secondsRemaining, so a later refresh
    /// still shows this call's number.
    /// </summary>
    public void ShowCountdown(int secondsRemaining) {
        if (_countdownCenterLabel == null) return;

        // Must run before the label is shown, because the label sits inside the HUD root and stays
        // invisible while the root is hidden.
        EnsureCountdownRootVisible();
        _localization.Bind(_countdownCenterLabel, () => secondsRemaining.ToString());
        _countdownCenterLabel.style.display = DisplayStyle.Flex;
        _countdownCenterLabel.RemoveFromClassList("arena-hud-countdown-fight");
        _countdownCenterLabel.AddToClassList("arena-hud-countdown-number");

        // Restarting the timer on rapid calls works as follows: call 3 shows the root and sets the
        // flag; 0.5 seconds later call 2 finds the root already Flex and keeps the flag; only call
        // 2's timer runs, and it hides the root at its end.
        if (_countdownCenterCoroutine != null) StopCoroutine(_countdownCenterCoroutine);
        _countdownCenterCoroutine = StartCoroutine(AutoHideCountdownLabel(0.9f));
        Debug.Log($"[INFO][{_sceneName}][ArenaHUDController][ShowCountdown] {secondsRemaining}");
    }

    public void ShowFightMessage() {
        if (_countdownCenterLabel == null) return;

        EnsureCountdownRootVisible();
        _localization.Bind(_countdownCenterLabel, () =>
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.fight", "FIGHT!"));
        _countdownCenterLabel.style.display = DisplayStyle.Flex;
        _countdownCenterLabel.RemoveFromClassList("arena-hud-countdown-number");
        _countdownCenterLabel.AddToClassList("arena-hud-countdown-fight");

        if (_countdownCenterCoroutine != null) StopCoroutine(_countdownCenterCoroutine);
        _countdownCenterCoroutine = StartCoroutine(AutoHideCountdownLabel(1.5f));
        Debug.Log($"[INFO][{_sceneName}][ArenaHUDController][ShowFightMessage] FIGHT!");
    }

    /// <summary>
    /// A negative secondsLeft is clamped to 0, so the clock shows "0:00" and the countdown loop
    /// never runs.
    /// </summary>
    public void ShowScore(int yourKills, int opponentKills, int secondsLeft) {
        if (_scoreLabel == null) return;

        _scoreYourKills = yourKills;
        _scoreOpponentKills = opponentKills;
        _scoreSecondsLeft = Mathf.Max(0, secondsLeft);
        _localization.Refresh();
        _scoreLabel.style.display = DisplayStyle.Flex;

        if (_scoreCoroutine != null) StopCoroutine(_scoreCoroutine);
        _scoreCoroutine = StartCoroutine(ScoreCountdown());
        Debug.Log($"[INFO][{_sceneName}][ArenaHUDController][ShowScore] " +
                  $"you={yourKills} opponent={opponentKills} secondsLeft={secondsLeft}");
    }

    /// <summary>
    /// Lowers the seconds by one each second and re-renders until zero. The kill counts change only
    /// when ShowScore is called again.
    /// </summary>
    private IEnumerator ScoreCountdown() {
        while (_scoreSecondsLeft > 0) {
            yield return new WaitForSeconds(1f);
            _scoreSecondsLeft--;
            _localization.Refresh();
        }

        _scoreCoroutine = null;
    }

    private static string FormatClock(int seconds) {
        // Minutes and zero-padded seconds, for example 125 gives "2:05" and 59 gives "0:59".
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    public void ShowRespawnOverlay(int seconds) {
        if (_respawnCoroutine != null) StopCoroutine(_respawnCoroutine);
        _respawnCoroutine = StartCoroutine(RespawnCountdown(seconds));
    }

    /// <summary>
    /// TeamAWins is shown as a win, TeamBWins as a defeat, and any other value as a draw, each with
    /// its own USS class.
    /// </summary>
    public void ShowResult(ArenaMatchResult result, int yourKills, int opponentKills) {
        HideRespawnOverlay();

        string titleText;
        string titleClass;
        switch (result) {
            case ArenaMatchResult.TeamAWins:
                titleText = ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.you.win", "YOU WIN!");
                titleClass = "arena-hud-result-title-win";
                break;
            case ArenaMatchResult.TeamBWins:
                titleText = ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.defeat", "DEFEAT!");
                titleClass = "arena-hud-result-title-lose";
                break;
            default:
                titleText = ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.draw", "DRAW!");
                titleClass = "arena-hud-result-title-draw";
                break;
        }

        if (_resultTitle != null) {
            // The binding computes the title again from result each time it is evaluated;
            // titleText is used only in the log line below.
            _localization.Bind(_resultTitle, () => result switch {
                ArenaMatchResult.TeamAWins => ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.arena.you.win", "YOU WIN!"),
                ArenaMatchResult.TeamBWins => ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.arena.defeat", "DEFEAT!"),
                _ => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.draw", "DRAW!")
            });
            // All three result classes are removed first, so a repeated result never keeps a style
            // from an earlier one.
            _resultTitle.RemoveFromClassList("arena-hud-result-title-win");
            _resultTitle.RemoveFromClassList("arena-hud-result-title-lose");
            _resultTitle.RemoveFromClassList("arena-hud-result-title-draw");
            _resultTitle.AddToClassList(titleClass);
        }

        if (_resultScores != null) {
            _localization.Bind(_resultScores, () => string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.arena.kills.0.opponent.1",
                    "Kills: {0} / Opponent: {1}"),
                yourKills,
                opponentKills));
        }

        if (_resultOverlay != null)
            _resultOverlay.style.display = DisplayStyle.Flex;

        if (_resultCoroutine != null) StopCoroutine(_resultCoroutine);
        // The result overlay closes by itself 5 seconds after the most recent ShowResult.
        _resultCoroutine = StartCoroutine(AutoHideResult());
        Debug.Log($"[INFO][{_sceneName}][ArenaHUDController][ShowResult] {titleText}");
    }

    /// <summary>
    /// If either early return runs, _localization and every cached element stay null. Every later
    /// use of _localization sits behind a null check of an element that is assigned only after
    /// _localization is created.
    /// </summary>
    private void InitializeUI() {
        if (_uiDocument == null) {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArenaHUDController][InitializeUI] UIDocument is null — " +
                             $"assign the component on the ArenaHUDController GameObject");
            return;
        }

        _root = _uiDocument.rootVisualElement;
        if (_root == null) {
            Debug.LogError($"[ERROR][{_sceneName}][ArenaHUDController][InitializeUI] Root visual element is null — " +
                           $"ensure the UIDocument has a valid visual tree source");
            return;
        }

        if (_hudAsset != null) {
            // A set _hudAsset replaces whatever tree the UIDocument already holds. Without it, the
            // existing tree is searched for the named elements.
            _root.Clear();
            _hudAsset.CloneTree(_root);
        }

        ArenaUIStyle.Bind(_uiDocument);
        // Disposes any earlier instance before building a new one on the current root.
        _localization?.Dispose();
        _localization = new LocalizedVisualTree(_root);

        _localization.Bind(_root.Q<TextElement>("hud-beta-note"),
            "ui.arena.arena.beta.expect.issues.no.exp.gold.item.or.karma.loss",
            "Arena Beta · Expect issues. No EXP, gold, item, or karma loss.");
        _scoreLabel = _root.Q<Label>("hud-score");
        if (_scoreLabel != null) {
            // Ignore keeps the score label from receiving pointer events, so it never blocks
            // clicks on UI below it.
            _scoreLabel.pickingMode = PickingMode.Ignore;
            _scoreLabel.style.display = DisplayStyle.None;
            _localization.Bind(_scoreLabel, () => string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.arena.you.0.opponent.1.2",
                    "You {0} - {1} Opponent · {2}"),
                _scoreYourKills,
                _scoreOpponentKills,
                FormatClock(_scoreSecondsLeft)));
        }

        // Every HUD element is set to ignore pointer events in the same way, so the overlays never
        // capture input meant for the game.
        _root.pickingMode = PickingMode.Ignore;
        _hudRoot = _root.Q<VisualElement>("arena-hud-root");
        _respawnOverlay = _root.Q<VisualElement>("hud-respawn-overlay");
        _respawnText = _root.Q<Label>("hud-respawn-text");
        _resultOverlay = _root.Q<VisualElement>("hud-result-overlay");
        _resultTitle = _root.Q<Label>("hud-result-title");
        _resultScores = _root.Q<Label>("hud-result-scores");
        _countdownCenterLabel = _root.Q<Label>("hud-countdown-center");

        if (_hudRoot != null) _hudRoot.pickingMode = PickingMode.Ignore;
        if (_respawnOverlay != null) _respawnOverlay.pickingMode = PickingMode.Ignore;
        if (_resultOverlay != null) _resultOverlay.pickingMode = PickingMode.Ignore;
        if (_respawnText != null) _respawnText.pickingMode = PickingMode.Ignore;
        if (_resultTitle != null) _resultTitle.pickingMode = PickingMode.Ignore;
        if (_resultScores != null) _resultScores.pickingMode = PickingMode.Ignore;
        if (_countdownCenterLabel != null) _countdownCenterLabel.pickingMode = PickingMode.Ignore;

        if (_countdownCenterLabel != null)
            _countdownCenterLabel.style.display = DisplayStyle.None;

        if (_hudRoot != null)
            _hudRoot.style.display = DisplayStyle.None;

        // The HUD starts hidden until ShowHUD or ShowMatchHUD is called; a countdown may still
        // show the root for a short time.
        _hudVisible = false;
    }

    private IEnumerator RespawnCountdown(int seconds) {
        if (_respawnOverlay != null)
            _respawnOverlay.style.display = DisplayStyle.Flex;

        // The closure captures the loop variable i and reads its value whenever it is evaluated.
        // Each binding happens right before the one-second wait, so seconds = 3 shows 3, 2, 1, and
        // seconds <= 0 closes the overlay at once.
        for (int i = seconds; i > 0; --i) {
            if (_respawnText != null)
                _localization.Bind(_respawnText, () => string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.arena.respawning.in.0",
                        "Respawning in {0}..."),
                    i));
            yield return new WaitForSeconds(1f);
        }

        // HideRespawnOverlay would also stop the coroutine that is running this code. It is called
        // as the routine's last step, and the handle is cleared just after it.
        HideRespawnOverlay();
        _respawnCoroutine = null;
    }

    private IEnumerator AutoHideResult() {
        yield return new WaitForSeconds(5f);
        HideResultOverlay();
        _resultCoroutine = null;
    }

    private IEnumerator AutoHideCountdownLabel(float delay) {
        yield return new WaitForSeconds(delay);
        if (_countdownCenterLabel != null)
            _countdownCenterLabel.style.display = DisplayStyle.None;
        RestoreHudAfterCountdown();
        _countdownCenterCoroutine = null;
    }

    private void HideRespawnOverlay() {
        if (_respawnOverlay != null)
            _respawnOverlay.style.display = DisplayStyle.None;

        // Stopping here means that hiding the overlay from outside also ends a countdown that is
        // still running.
        if (_respawnCoroutine != null) {
            StopCoroutine(_respawnCoroutine);
            _respawnCoroutine = null;
        }
    }

    private void HideResultOverlay() {
        if (_resultOverlay != null)
            _resultOverlay.style.display = DisplayStyle.None;
    }

    private void EnsureCountdownRootVisible() {
        if (_hudRoot == null)
            return;

        // When the HUD was shown on purpose, the flag is cleared so the countdown's auto-hide
        // leaves the root visible.
        if (_hudVisible) {
            _countdownTemporarilyShowingHud = false;
            return;
        }

        var inlineDisplay = _hudRoot.style.display;
        // A keyword of Undefined means an inline value is set, so that value is used; otherwise
        // the computed style is read. After HideHUD the inline value is None, so the root is shown
        // and the flag is set.
        var currentDisplay = inlineDisplay.keyword == StyleKeyword.Undefined
            ? inlineDisplay.value
            : _hudRoot.resolvedStyle.display;
        if (currentDisplay == DisplayStyle.None) {
            _hudRoot.style.display = DisplayStyle.Flex;
            _countdownTemporarilyShowingHud = true;
        }
    }

    /// <summary>
    /// Hides the root again only if this countdown showed it and nobody has since shown the HUD on
    /// purpose.
    /// </summary>
    private void RestoreHudAfterCountdown() {
        if (!_countdownTemporarilyShowingHud)
            return;

        _countdownTemporarilyShowingHud = false;
        if (_hudVisible || _hudRoot == null)
            return;

        _hudRoot.style.display = DisplayStyle.None;
    }
}
