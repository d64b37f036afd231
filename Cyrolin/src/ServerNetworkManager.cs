using System;
using UnityEngine;
using Mirror;
using System.Collections;
using UnityEngine.SceneManagement;
using kcp2k;
using Mirror.RemoteCalls;
using Assets.SimpleLocalization;

public class ServerNetworkManager : NetworkManager
{
    /// <summary>
    /// Seconds a join attempt may stall before it falls back or returns to the lobby.
    /// </summary>
    internal const float CONNECTION_TIMEOUT_SECONDS = 30f;  // Match server connection timeout
    /// <summary>
    /// Set only around deliberate StopClient calls, so that OnClientDisconnect takes its quiet
    /// branch instead of scheduling a return.
    /// </summary>
    public bool intentionalDisconnect = false;  // Flag to track intentional disconnects

    private const string MainScene = "0_mainScene";

    private string ipAddress;
    public string AttemptIp { get; private set; } = "";

    // The port in use for the current connection attempt.
    public int AttemptPort { get; private set; }

    // Which transport has been attempted during the current JoinGame sequence
    public ConnectionChoice.Type CurrentConnectionType { get; private set; } = ConnectionChoice.Type.TCP;

    // Fallback endpoint pre-computed by JoinGame when the preference is Automatic
    // or .Fallback. Nil when the player picked a single concrete transport.
    private ConnectionChoice.Endpoint? fallbackEndpoint = null;
    private Coroutine pendingFallback = null;

    public ObjectHelper ObjectHelper;

    internal const int FIRST_KCP_PORT = 31470;

    public GameObject PortalViewPrefab;

    // Connection state tracking
    public bool is_connected = false;
    private Coroutine connectionTimer;

    // Claim ordinary disconnect messages from being shown and canceling a
    // reason that was already chosen for the lobby.
    private Coroutine pendingReturn;
    private bool returnRequested = false;

    // The explanation for the pending path back to the lobby. Kept native and
    // localized after the new scene loads.
    private Func<string> _disconnectExplanation;

    // Server reason key for the active return. Ban gate reasons differ only in
    // this key while their lobby text is the same fallback+reason sentence.
    private string _disconnectRefusalCode;
    // When the game last went to the background; used to extend the scene deadline.
    private DateTime pausedAtUtc;

    // Copied into the lobby panel after the game session has been closed.
    private static string returnReason;
    /// <summary>
    /// Written by CarryReturnReason before the lobby scene loads, and read once by the lobby
    /// through TakeReturnReason.
    /// </summary>
    private static string returnRefusalCode;

    public static string TakeReturnReason() => TakeReturnReason(out var unused);

    /// <summary>
    /// Consumes the reason: a second call returns null until a new return stores one.
    /// </summary>
    public static string TakeReturnReason(out string refusalCode)
    {
        var reason = returnReason;
        refusalCode = returnRefusalCode;
        returnReason = null;
        returnRefusalCode = null;
        return reason;
    }

    /// <summary>Bans are handled locally, so never wait for account restoration.</summary>
    public static bool IsBanRefusalCode(string code) => !string.IsNullOrWhiteSpace(code) &&
        ((code = code.Trim()).Equals("banned", StringComparison.OrdinalIgnoreCase) ||
            code.Equals("server.account.banned", StringComparison.OrdinalIgnoreCase) ||
            code.Equals("server.account.tempbanfor", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Also called on every fresh attempt, so an old reason never reaches the next lobby visit.
    /// </summary>
    public static void ClearReturnReason()
    {
        returnReason = null;
        returnRefusalCode = null;
    }

    // Leave only the current world connection open. Preserve reconnect/return
    // control flow so an ordinary disconnect message cannot override the reason.
    public static void CloseGameConnection()
    {
        // CancelFallback runs first, so a queued fallback cannot reopen the connection after this
        // close.
        if (!(NetworkManager.singleton is ServerNetworkManager connection)) return;
        connection.CancelFallback();
        if (connection.mode != NetworkManagerMode.Offline)
        {
            // The flag is raised only for StopClient, so the disconnect callback it may trigger is
            // treated as deliberate.
            connection.intentionalDisconnect = true;
            connection.CancelConnectionTimer();
            connection.StopClient();
            connection.intentionalDisconnect = false;
        }
        // The transport and client are also shut down directly, which covers an offline manager
        // whose transport is still connected.
        if (Transport.active != null && Transport.active.ClientConnected())
            Transport.active.ClientDisconnect();
        if (NetworkClient.active)
            NetworkClient.Shutdown();
        connection.is_connected = false;
    }

    // Explicit gate explanations are not client disconnect noise; retain them
    // before the failed sign-in return or before the server closes the hero.
    public void RetainDisconnectExplanation(string explanation, Func<string> resolve = null,
        string refusalCode = null)
    {
        // Blank text is ignored. A given resolver is kept over the fixed text so the message can
        // be localized when shown, and an existing refusal code is only replaced by a non-blank
        // one.
        if (string.IsNullOrWhiteSpace(explanation)) return;
        _disconnectExplanation = resolve ?? (() => explanation);
        if (!string.IsNullOrWhiteSpace(refusalCode))
            _disconnectRefusalCode = refusalCode;
    }

    public void NoteSignInRefusal(string key, Func<string> resolve)
    {
        // Only exact, case-sensitive matches from SignInRefusals are kept. The key is stored both
        // as the fallback text and as the refusal code.
        if (Array.IndexOf(SignInRefusals, key) < 0) return;
        RetainDisconnectExplanation(key, resolve, key);
        if (IsBanRefusalCode(key))
        {
            SupportContact.NoteServerReply("game_server_ban", key + ": " + (resolve?.Invoke() ?? key));
        }
    }

    public override void Start()
    {
        base.Start();
        find_objects();
    }

    public override void OnDestroy()
    {
        PlayerPortalView.Clear();
        TownMapPortalView.Clear();
        SceneManager.sceneLoaded -= EndReturn;
        base.OnDestroy();
    }

    void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            // Only the first pause is recorded, and default means "not paused".
            if (pausedAtUtc == default) pausedAtUtc = DateTime.UtcNow;
            return;
        }
        if (pausedAtUtc == default) return;
        double seconds = (DateTime.UtcNow - pausedAtUtc).TotalSeconds;
        pausedAtUtc = default;
        // Pauses under one second leave the deadline alone. After a 12.4 s pause, the scene
        // deadline is extended by 12.4 s.
        if (seconds < 1) return;
        find_objects();
        if (ObjectHelper != null) ObjectHelper.ExtendSceneDeadline((float)seconds);
    }

    // ------------------------------------------------------
    // SERVER CONNECTION METHODS
    // ------------------------------------------------------



    public void JoinGame(string ip, int port)
    {
        // Ports below 31470 use TCP and the rest use UDP; for example, 31469 is TCP and 31470 is
        // UDP.
        var connectionType = port < FIRST_KCP_PORT ? ConnectionChoice.Type.TCP : ConnectionChoice.Type.UDP;
        JoinGame(ip, new ConnectionChoice.Plan(
            new ConnectionChoice.Endpoint(connectionType, port)));
    }

    internal void JoinGame(string ip, ConnectionChoice.Plan plan)
    {
        find_objects();
        Debug.LogWarning($"[WARNING][SCENE_DEBUG] JoinGame ENTER ip='{ip}' port={plan.Primary.Port} is_connected={is_connected} intentionalDisconnect={intentionalDisconnect} frame={Time.frameCount}");
        FrontDoorLoad.Get(ObjectHelper).Write(() => LocalizationManager.Localize("ui.server.connecting.success"), false);
        ObjectHelper.SetLoadingBlockActive(true);
        // Must come before fallbackEndpoint is assigned, because CloseGameConnection's
        // CancelFallback clears it.
        CloseGameConnection();
        fallbackEndpoint = plan.Fallback;
        StartEndpoint(ip, plan.Primary);
        FrontDoorSource.HideSelection(ObjectHelper);
        ObjectHelper.LoginForm.ManualVisible = false;
        ObjectHelper.LoginForm.GoogleVisible = false;
    }

    // Sets the transport for an endpoint and connects with its release timeout.
    // Used by the first JoinGame attempt and by the queued fallback attempt.
    private void StartEndpoint(string ip, ConnectionChoice.Endpoint endpoint)
    {
        ipAddress = ip;
        NetworkManager.singleton.networkAddress = ipAddress;

        var telepathy = GetComponent<TelepathyTransport>();
        var kcp = GetComponent<KcpTransport>();
        // Both transports get the same port. The checked cast throws OverflowException for ports
        // outside 0–65535.
        telepathy.port = kcp.port = checked((ushort)endpoint.Port);
        CurrentConnectionType = endpoint.Type;
        FrontDoorSteps.Step("connect", endpoint.Type == ConnectionChoice.Type.TCP ? "tcp" : "udp");

        Transport.active = endpoint.Type == ConnectionChoice.Type.TCP
            ? telepathy
            : (Transport)kcp;

        // Starting the timer also clears any pending return and retained reason, so it must come
        // before StartClient.
        StartConnectionTimer(CONNECTION_TIMEOUT_SECONDS);
        NetworkManager.singleton.StartClient();
    }

    /// <summary>
    /// A switch is offered only while connected and not already heading to the lobby.
    /// </summary>
    public bool CanSwitchConnectionType =>
        is_connected && !returnRequested && ObjectHelper != null && ObjectHelper.CanReconnectWithOtherType;

    // Called by the UI when the player explicitly clicks "Switch connection type".
    // Delegates to ObjectHelper which re-reads cached server data and reconnects
    // with the opposite transport.
    public bool SwitchConnectionType()
    {
        if (!CanSwitchConnectionType) return false;

        // Invert explicitly: a .Fallback preference means the player switched
        // AWAY from the primary, so we must go back to it. Recomputing via
        // FromConnectionType would send .Automatic back into a fallback loop.
        var preference = CurrentConnectionType == ConnectionChoice.Type.TCP
            ? ConnectionChoice.Preference.UDP
            : ConnectionChoice.Preference.TCP;
        return ObjectHelper.TryReconnectWithConnectionPreference(preference);
    }

    // Hands the pre-computed fallback endpoint to a coroutine. Returns false
    // when there is no fallback to try. Always deferred to a fresh call stack:
    // this runs from OnTransportError/OnClientDisconnect/the timeout coroutine,
    // and no fallback teardown may ever start inside one of those.
    private bool TryQueueFallback()
    {
        // The endpoint is cleared before queuing, so each JoinGame tries at most one fallback.
        if (fallbackEndpoint is not ConnectionChoice.Endpoint endpoint) return false;
        fallbackEndpoint = null;
        pendingFallback = StartCoroutine(FallbackNextFrame(ipAddress, endpoint));
        return true;
    }

    private IEnumerator FallbackNextFrame(string ip, ConnectionChoice.Endpoint endpoint)
    {
        // Waits one frame so the teardown runs outside the callback that queued it.
        yield return null;
        pendingFallback = null;
        Debug.LogWarning($"[WARNING][Client][ServerNetworkManager][JoinGame] fallback from {CurrentConnectionType} to {endpoint.Type}");
        CloseGameConnection();
        StartEndpoint(ip, endpoint);
    }

    private void CancelFallback()
    {
        fallbackEndpoint = null;
        if (pendingFallback == null) return;
        StopCoroutine(pendingFallback);
        pendingFallback = null;
    }

    // ------------------------------------------------------
    // CLIENT LIFECYCLE METHODS
    // ------------------------------------------------------

    public override void OnStartClient()
    {
        CodeSwitches.ResetSession();
        base.OnStartClient();
        NpcSquadVisual.Clear();

        // Register client-side handler for boss pull effects
        BossPullHandler.RegisterHandler();
        NpcSquadVisual.RegisterHandlers();
        CemeteryBossVisual.RegisterHandler();
        BonemasterVisual.RegisterHandler();
        VoidRiftVisual.RegisterHandler();

        AttemptIp = networkAddress;
        // AttemptPort is 0 when the active transport is not a PortTransport.
        AttemptPort = (Transport.active as PortTransport)?.Port ?? 0;
    }

    public override void OnStopClient()
    {
        NpcSquadVisual.Clear();
        base.OnStopClient();
    }

    // ------------------------------------------------------
    // CONNECTION TIMER METHODS
    // ------------------------------------------------------

    private void StartConnectionTimer(float timeoutDuration)
    {
        CancelConnectionTimer();
        // Timer is being started for a fresh connection attempt - ensure we're
        // not stuck in a previous "returning to main menu" state
        if (pendingReturn != null)
        {
            StopCoroutine(pendingReturn);
            pendingReturn = null;
        }

        // A return abandoned by this new attempt must not end itself on a later main-scene load.
        SceneManager.sceneLoaded -= EndReturn;

        returnRequested = false;
        _disconnectExplanation = null;
        _disconnectRefusalCode = null;
        ClearReturnReason();
        connectionTimer = StartCoroutine(wait_till_client_connected(timeoutDuration));
    }

    private void CancelConnectionTimer()
    {
        if (connectionTimer != null)
        {
            StopCoroutine(connectionTimer);
            connectionTimer = null;
        }
    }

    private IEnumerator wait_till_client_connected(float timeoutDuration)
    {
        float elapsedTime = 0f;
        while (!is_connected && elapsedTime < timeoutDuration)
        {
            // Counts scaled frame time, so the 30 s limit stretches when timeScale is below 1.
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        if (!is_connected)
        {
            // Cleared before StopClient, so the disconnect it causes is not seen as a joining
            // failure and this running coroutine is not stopped.
            connectionTimer = null;

            if (TryQueueFallback()) yield break;

            FrontDoorSteps.Step("result", "timeout", true);
            Debug.LogWarning($"[WARNING][Client][ServerNetworkManager][JoinGame] Connection timeout after {timeoutDuration} seconds");
            intentionalDisconnect = false;
            // Set before StopClient so a disconnect callback shows the timeout text. If that
            // callback already started a return, returnRequested skips a second one.
            _disconnectExplanation ??= () =>
                DisconnectMessage(joining: true);
            NetworkManager.singleton.StopClient();
            if (!returnRequested)
            {
                FrontDoorLoad.Get(ObjectHelper).Write(_disconnectExplanation, true);
                reload_game_in_time(4f);
            }
        }
    }

    public override void OnClientDisconnect()
    {
        GameAudio.LeaveWorld();
        CodeSwitches.ResetSession();
        FrontDoorStartGate.Reset();
        PlayerPortalView.Clear();
        TownMapPortalView.Clear();
        ZhixheEggVisual.ClearHatchTimes();
        base.OnClientDisconnect();
        // Both flags are read before CancelConnectionTimer nulls the timer and before is_connected
        // is reset. enteringWorld means connected, with no PlayerGeneral yet, while the load panel
        // shows.
        var joining = connectionTimer != null;
        var enteringWorld = !joining && ObjectHelper != null && ObjectHelper.PlayerGeneral == null &&
            FrontDoorLoad.Get(ObjectHelper).Visible;
        is_connected = false;
        CancelConnectionTimer();

        // Check if this is an intentional disconnect
        if (intentionalDisconnect || returnRequested)
        {
            Debug.Log($"[SCENE_DEBUG] OnClientDisconnect INTENTIONAL intentionalDisconnect={intentionalDisconnect} returnRequested={returnRequested} - resetting flag");
            // During a return, the retained explanation replaces whatever the load panel showed.
            if (returnRequested && _disconnectExplanation != null)
            {
                find_objects();
                if (ObjectHelper != null)
                    FrontDoorLoad.Get(ObjectHelper).Write(_disconnectExplanation, true);
            }
            intentionalDisconnect = false;
            return;
        }

        // Only a failure while joining may fall back. A drop while a fallback is queued belongs to
        // the attempt being replaced.
        if (pendingFallback != null || (joining && TryQueueFallback())) return;


        // Logged as, for example, "refused_server.account.banned" or "dropped_none".
        FrontDoorSteps.Step("result", (joining ? "refused_" : "dropped_") + (_disconnectRefusalCode ?? "none"), true);
        find_objects();
        Debug.LogWarning($"[WARNING][SCENE_DEBUG] OnClientDisconnect UNEXPECTED - scheduling reload in 4s loaded_scenes={(ObjectHelper != null ? ObjectHelper.GetLoadedScenesDebugString() : "no ObjectHelper")} frame={Time.frameCount}");

        if (ObjectHelper != null)
        {
            ObjectHelper.SetLoadingBlockActive(true);
            // Message priority: retained explanation first, then the hero-load failure when
            // entering the world, then the generic refused or dropped text.
            FrontDoorLoad.Get(ObjectHelper).Write(_disconnectExplanation ?? (enteringWorld ? (Func<string>)JoinDroppedMessage : () =>
                DisconnectMessage(joining)), true);
        }
        reload_game_in_time(4f);
    }

    // Disconnect text: a refused connection while joining, otherwise an
    // unexpected drop.
    public static string DisconnectMessage(bool joining)
    {
        return joining ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.connect.refused", "Could not connect to the server. It may be full or offline.")
                        : ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.disconnect.unexpected", "Unexpected disconnect - possible network issue or server shutdown");
    }

    // Stays on the login panel while an entered world disconnects.
    public static string JoinDroppedMessage() =>
        ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.join.dropped", "The server could not load your hero. Try again.");

    // ------------------------------------------------------
    // UTILITY METHODS
    // ------------------------------------------------------

    /* Function to reload the game after a specified time using a coroutine. Used to load main menu after failing to connect to server */
    public void reload_game_in_time(float time)
    {
        // The return supersedes any running attempt and any queued fallback.
        CancelConnectionTimer();
        CancelFallback();

        // Already heading to the lobby (e.g. a failed sign-in from OnGameReady)
        // - leave that pending reason intact rather than restarting the return.
        if (returnRequested)
        {
            Debug.Log($"[SCENE_DEBUG] reload_game_in_time({time}) ignored: return to MainScene already requested");
            return;
        }

        returnRequested = true;
        FrontDoorStartGate.Reset();
        // Clears an early ReturnNow request so it cannot shorten this new countdown.
        returnNow = false;
        if (ObjectHelper != null) ObjectHelper.CancelPendingLoginAndSceneWork();

        pendingReturn = StartCoroutine(reload_game(time));
    }

    // Proceed to the lobby now instead of waiting out the delay. Used once the
    // reason has been shown long enough - the countdown is a floor, not a
    // ceiling. Harmless when no return is pending.
    public void ReturnNow()
    {
        if (returnRequested)
        {
            returnNow = true;
            return;
        }
        // With no return pending, starts one with no delay.
        reload_game_in_time(0);
    }

    private bool returnNow;

    private IEnumerator reload_game(float in_time)
    {
        // Yields first so the close happens outside the caller's stack.
        yield return null;
        CloseGameConnection();
        var end = Time.time + in_time;
        // Ends early when ReturnNow is called. Otherwise it waits in scaled time.
        while (!returnNow && Time.time < end)
        {
            yield return null;
        }
        returnNow = false;
        pendingReturn = null;
        // Closes again in case a connection was opened during the wait.
        CloseGameConnection();
        find_objects();
        // Must run before LoadScene, while the current scene's load panel still holds the text.
        if (ObjectHelper != null) CarryReturnReason(FrontDoorLoad.Get(ObjectHelper), _disconnectRefusalCode);
        // Subscribed before loading, so the Single load of the main scene ends the return.
        SceneManager.sceneLoaded += EndReturn;
        SceneManager.LoadScene(MainScene, LoadSceneMode.Single);
    }

    // Reads the lobby-bound reason without consuming it. Shared with the
    // server-initiated disconnect path, which does not pass through
    // reload_game_in_time.
    public static void CarryReturnReason(FrontDoorLoad load, string refusalCode = null)
    {
        // Only error texts are carried. A maintenance or moderator lock clears the reason instead,
        // since the lock has its own message.
        if (load == null || !load.IsError) return;
        if (ServerLockKick.Active)
        {
            returnReason = null;
            returnRefusalCode = null;
            return;
        }
        var reason = FrontDoorSource.Clean(load.Text).Trim();
        // An empty cleaned text falls back to the generic "could not enter" sentence.
        returnReason = string.IsNullOrEmpty(reason)
            ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.join.failed", "Could not enter the world. Try again.") : reason;
        returnRefusalCode = string.IsNullOrWhiteSpace(refusalCode) ? null : refusalCode.Trim();
        // Sets frontdoor.open.heroes to 1 and saves immediately, before the scene changes.
        PlayerPrefs.SetInt("frontdoor.open.heroes", 1);
        PlayerPrefs.Save();
    }

    private void EndReturn(Scene scene, LoadSceneMode mode)
    {
        // Additive loads and other scenes are ignored.
        if (mode != LoadSceneMode.Single || scene.name != MainScene) return;
        SceneManager.sceneLoaded -= EndReturn;
        returnRequested = false;
        _disconnectExplanation = null;
        _disconnectRefusalCode = null;
        if (ObjectHelper == null)
        {
            // A destroyed helper compares equal to null, so the field is refilled only from a
            // helper in the new scene.
            var helper = global::ObjectHelper.Current;
            ObjectHelper = helper != null && helper.gameObject.scene == scene ? helper : null;
        }
    }

    public override void OnClientConnect()
    {
        VfxCombatRules.ResetFastMode();
        GameAudio.BeginWorldJoin();
        PlayerPortalView.Prefab = PortalViewPrefab;
        NetworkClient.RegisterHandler<PortalTravelMessage>(PlayerPortalView.Receive);
        NetworkClient.RegisterHandler<PortalTravelOpenedMessage>(PlayerPortalView.ReceiveOpened);
        NetworkClient.RegisterHandler<PortalTravelRemoveMessage>(PlayerPortalView.Remove);
        VolcanoGateView.Register();
        TownMapPortalView.Register();

        FrontDoorSteps.Step("result", "connected");
        // Setting this ends the timeout loop. The fallback is cancelled so a late failure cannot
        // switch transports.
        is_connected = true;
        CancelConnectionTimer();
        CancelFallback();
        Debug.Log($"[SCENE_DEBUG] OnClientConnect connected to {NetworkManager.singleton.networkAddress} loaded_scenes={ObjectHelper.GetLoadedScenesDebugString()} frame={Time.frameCount}");


        ObjectHelper.Camera_mainScreen.SetActive(false);

        base.OnClientConnect();
        find_objects();

        FrontDoorLoad.Get(ObjectHelper).Write(() => LocalizationManager.Localize("ui.connected-to-gs.success"), false);
    }

    private void find_objects()
    {
        // Searches by name only when the field is null, which includes a helper destroyed with its
        // scene.
        if (ObjectHelper == null)
        {
            GameObject objectHelperGO = GameObject.Find("ObjectHelper");
            if (objectHelperGO != null)
            {
                ObjectHelper = objectHelperGO.GetComponent<ObjectHelper>();
            }
        }
    }

    static readonly string[] SignInRefusals =
    {
        "server.login.hero_online",
        "server.error.login.6000",
        "server.error.login.6069",
        "ui.stats.load.failed",
        "server.material_box.unavailable",
        "$$server.gold.ledger.load_failed",
        "$$server.gold.ledger.login_refused",
        "server.error.login.token_expired",
        "server.account.banned",
        "server.account.tempbanfor",
    };
}

public static class ServerLockKick
{
    /// <summary>
    /// Matched exactly and case-sensitively; a null reason never matches.
    /// </summary>
    private static readonly string[] Reasons = { "maintenance", "server.maintenance", "ui.frontdoor.kicked.moderator" };
    private static bool active;
    private static string message = "";

    public static bool Active => active;
    public static string Message => message;

    public static bool Matches(string reason) =>
        reason != null && Array.IndexOf(Reasons, reason) >= 0;

    public static void Note(string text)
    {
        active = true;
        // Null text is stored as an empty message.
        message = text ?? "";
    }

    public static void Clear()
    {
        active = false;
        message = "";
    }

    // An explicit Play is still the player's own decision. Automatic sign-in
    // must not replace that local lock with a second connection's result.
    public static bool AllowsAutomaticSignIn(bool tapped) => tapped || !active;

    /// <summary>
    /// Resets static state on each play start, including when domain reload is disabled.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        Clear();
    }
}
