/*
 * Downloads the remote world list at startup, shows worlds and servers, measures their
 * reachability with timed TCP connects, and commits the player's server choice before starting the
 * connection coroutine. DownloadData fills RemoteData_list and hands it to
 * FrontDoorMaintenance.ApplyStartup, which decides whether CompleteFrontDoorStartup runs; that
 * step fills the world list and starts ping measurement. Any download failure writes one error
 * into the startup text and schedules RetryDownloadLater, which calls back into the download with
 * the next attempt number. TrySelectServer writes the selection fields (_lastOpenWorldServer,
 * last_open_world_server_ip and port), and IsCurrentServer, ServerAllowed and the reconnect checks
 * read them. The class also routes Unity log events into the bug-report ring and holds chat, bag
 * and menu toggles, cooldown lookups and gem purchase confirmations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using kcp2k;
using Cyrolin.UI.Hud;
using Mirror;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class ObjectHelper : MonoBehaviour
{
    /// <summary>
    /// The _logListenerRegistered latch makes repeat calls do nothing, so each handler is
    /// subscribed once and BugReportLog.Init runs only on the first call; a folder passed to a
    /// later call is ignored.
    /// </summary>
    public void RegisterLogListener(string folder)
    {
        if (!_logListenerRegistered)
        {
            Application.logMessageReceived += OnLogMessageReceived;
            _logListenerRegistered = true;
            BugReportLog.Init(folder, DateTime.UtcNow);
            Application.quitting += PersistBugReportOnQuit;
            Application.focusChanged += PersistBugReportOnFocusLoss;
        }
    }

    // SEQ-1363: write the bug-report ring before the process can be terminated.
    static void PersistBugReportOnQuit()
    {
        BugReportLog.Persist(CurrentAccountName(), DateTime.UtcNow);
    }

    // SEQ-1363: Android reports quit-on-close as focus loss, not quitting; checkpoint the ring on every focus loss.
    static void PersistBugReportOnFocusLoss(bool focused)
    {
        // Only losing focus (focused == false) writes the ring; regaining focus writes nothing.
        if (!focused)
        {
            BugReportLog.Persist(CurrentAccountName(), DateTime.UtcNow);
        }
    }

    // Active shard owner from the live local player; null off the game scene.
    internal static string CurrentAccountName()
    {
        // Current is checked first because the quit and focus handlers are static and can fire
        // when no helper instance exists.
        return Current == null ? null : Current.LocalAccountName();
    }

    // Nickname of this client's local player.
    public string LocalAccountName()
    {
        PlayerAccountInfo account = LocalAccountInfo();
        return account == null ? null : account.PlayerNickname;
    }

    // Cached per player object, so the account info is looked up again only when the local player object changes.
    PlayerAccountInfo LocalAccountInfo()
    {
        // When the local player object is gone, both cache fields are cleared so a later player
        // object is never compared against a stale owner.
        GameObject owner = LocalPlayerObject;
        if (owner == null)
        {
            _accountOwner = null;
            _accountInfo = null;
            return null;
        }
        // Checking _accountInfo for null as well means an owner that lacked the component is
        // queried again on every call until GetComponent finds it.
        if (owner != _accountOwner || _accountInfo == null)
        {
            _accountOwner = owner;
            _accountInfo = owner.GetComponent<PlayerAccountInfo>();
        }
        return _accountInfo;
    }

    /// <summary>
    /// The owner, possibly null, is bound to the log and support contact on every call, but the
    /// ring is written only when BugReportLog.PersistDue reports it is time, so this can be called
    /// often.
    /// </summary>
    void PersistBugReportLog()
    {
        PlayerAccountInfo account = LocalAccountInfo();
        string owner = account != null ? account.PlayerNickname : null;
        BugReportLog.Bind(owner);
        SupportContact.BindAccount(SupportContact.AccountKeyFor(account));
        if (BugReportLog.PersistDue(DateTime.UtcNow))
        {
            BugReportLog.Persist(owner, DateTime.UtcNow);
        }
    }

    void ResetMenuAndUI()
    {
        // The true argument includes inactive children, so a menu whose object is currently hidden
        // is still found and closed. Each lookup is null-checked, so this runs on setups without a
        // menu or HUD.
        GameMenuController gameMenu = GetComponentInChildren<GameMenuController>(true);
        if (gameMenu != null)
        {
            gameMenu.CloseMenu();
        }
        HudRuntimeController hudController = GetComponent<HudRuntimeController>();
        if (hudController != null && hudController.View != null)
        {
            hudController.View.ShowPanel("");
        }
    }

    /// <summary>
    /// The font filter applies only to warnings that contain both phrases. The audio listener
    /// filter has no type condition, so that message is dropped at any log level. Everything else
    /// goes to BugReportLog.Record.
    /// </summary>
    static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
    {
        // Suppress font asset warnings to prevent bug report spam
        if (type == LogType.Warning && condition.Contains("was not found in the") && condition.Contains("font asset"))
        {
            return; // Don't record font asset warnings
        }
        // Suppress AudioListener spam - game works without audio listener in dev scenes
        if (condition.Contains("There are no audio listeners in the scene"))
        {
            return; // Don't record AudioListener warnings
        }

        BugReportLog.Record(condition, stackTrace, type);
    }

    public void CopyBugReportToClipboard()
    {
        // Builds the same runtime context used for a chat bug report and copies only the message
        // body. The log line records the length, not the content.
        SupportContact.SupportMessage message = SupportContact.Compose(SupportContact.BuildRuntimeContext(
            this, "chat_bugreport", "", "", null, true));
        GUIUtility.systemCopyBuffer = message.Body;
        Debug.Log($"[BugReport] Copied to clipboard, length={message.Body.Length}");
    }

    void ShowDownloadError(Func<string> detail, long responseCode)
    {
        // downloadErrorWritten latches after the first failure, so later retry attempts do not
        // write their errors into the startup text again.
        if (downloadErrorWritten)
        {
            return;
        }
        downloadErrorWritten = true;
        WriteDownloadError(detail, responseCode);
    }

    // SEQ-1210: the failure is written into the one startup Info Text, keeping the previous story as history below.
    void WriteDownloadError(Func<string> detail, long responseCode)
    {
        // Both parts are delegates, so FrontDoorNews can rebuild the text on demand. previous is
        // captured before the write, so it still yields the story that was shown before the error
        // replaced it.
        Func<string> previous = FrontDoorNews.Capture(this);
        FrontDoorNews.Write(this, () => FormatDownloadErrorText(detail(), previous()));
    }

    // Maps request-level failures (connectivity, HTTP protocol, downloaded data) to server-independent copy.
    // Protocol is the reachable-but-unhealthy case (DNS/TLS OK, HTTP status error).
    internal static (string Key, string Fallback) GetDownloadRequestErrorLocalization(UnityWebRequest.Result result)
    {
        // Any result not listed, including ConnectionError, falls to the connection message.
        switch (result)
        {
            case UnityWebRequest.Result.ProtocolError:
                return ("ui.frontdoor.news.protocol.error", "The server returned an error. Please try again shortly.");
            case UnityWebRequest.Result.DataProcessingError:
                return ("ui.frontdoor.news.data.error", "Could not process the server response. Please try again shortly.");
            default:
                return ("ui.frontdoor.news.connection.error", "Could not reach the server. Check your internet connection.");
        }
    }

    internal static string LocalizeDownloadRequestError(UnityWebRequest.Result result)
    {
        (string key, string fallback) = GetDownloadRequestErrorLocalization(result);
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    internal static string LocalizeDownloadXmlParseError()
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.news.xml.parse.error", "Could not read the server data. Please try again shortly.");
    }

    /// <summary>
    /// Example: ("Timed out", "News") gives "Timed out\nNews"; (null, "News") gives "News"; (null,
    /// null) gives an empty string, never null.
    /// </summary>
    internal static string FormatDownloadErrorText(string detail, string previous)
    {
        if (string.IsNullOrEmpty(previous))
        {
            return detail ?? string.Empty;
        }
        if (string.IsNullOrEmpty(detail))
        {
            return previous;
        }
        return detail + "\n" + previous;
    }

    void SetNewsDownloadError()
    {
        FrontDoorNews.Fail(this, () => Assets.SimpleLocalization.LocalizationManager.Localize("error.loading.news"));
    }
    /// <summary>
    /// Exits at once when startup.Waiting is true and leaves RetryAt untouched. Otherwise it counts
    /// down on the unscaled real-time clock and then restarts the download.
    /// </summary>
    IEnumerator RetryDownloadLater(int attempt)
    {
        FrontDoorStartup startup = FrontDoorStartup.Get(this);
        if (startup.Waiting)
        {
            yield break;
        }

        // realtimeSinceStartup ignores Time.timeScale, so a paused or slowed game still reaches
        // the retry.
        startup.RetryAt = Time.realtimeSinceStartup + FrontDoorRetry.Delay(attempt);
        // The countdown is derived from RetryAt each time the text is built, so it shrinks as time
        // passes without this coroutine rewriting it.
        startup.Write(() => Assets.SimpleLocalization.LocalizationManager.Localize("error.server.unreachable") + "\n" + FrontDoorRetry.Countdown(startup.RetryAt), true);
        while (Time.realtimeSinceStartup < startup.RetryAt)
        {
            yield return null;
        }
        // RetryAt is reset to -1 before continuing, which marks that no countdown is pending.
        startup.RetryAt = -1f;
        // Passing attempt + 1 lets FrontDoorRetry.Delay see the growing attempt count on the next
        // failure.
        FrontDoorMaintenance.ContinueDownload(this, attempt + 1);
    }

    /// <summary>
    /// Fetches and validates the startup XML in stages: request failure, a response without XML
    /// markers, a parse exception, and empty worlds each show an error and schedule a retry with
    /// the same attempt number. Only a fully valid list reaches ApplyStartup.
    /// </summary>
    public IEnumerator DownloadData(int attempt)
    {
        FrontDoorStartup startup = FrontDoorStartup.Get(this);
        startup.Visible = true;
        string url = _endpoint_base + "/download.php?v=" + Application.version;
        UnityWebRequest uwr = UnityWebRequest.Get(url);
        // UnityWebRequest.timeout is in seconds, so the request is aborted after 15 seconds.
        uwr.timeout = 15;

        // The int overload of Random.Range excludes its upper bound, so the caption key ends in a
        // number from 1 to 10.
        string initialLoadCaptionKey = $"ui.login.loadtext.{UnityEngine.Random.Range(1, 11)}";
        startup.Write(() => "(0) " + Assets.SimpleLocalization.LocalizationManager.Localize(initialLoadCaptionKey), false);
        startup.Progress = 0.25f;
        yield return LoginCapture.SendCapturedWebRequest(uwr, "yes");
        yield return new WaitForSeconds(0.1f);

        if (uwr.result == UnityWebRequest.Result.ConnectionError
            || uwr.result == UnityWebRequest.Result.ProtocolError
            || uwr.result == UnityWebRequest.Result.DataProcessingError)
        {
            // The result is copied into a local so the error delegate captures that value rather
            // than the request object.
            UnityWebRequest.Result requestResult = uwr.result;
            Debug.LogWarning($"[WARNING][0_mainScene][ObjectHelper][DownloadData] Startup download failed: result={requestResult}, responseCode={uwr.responseCode}, error={uwr.error}");
            ShowDownloadError(() => LocalizeDownloadRequestError(requestResult), uwr.responseCode);
            StartCoroutine(RetryDownloadLater(attempt));
            yield break;
        }

        string serverLoadCaptionKey = $"ui.login.loadtext.{UnityEngine.Random.Range(1, 11)}";
        startup.Write(() => "(1) " + Assets.SimpleLocalization.LocalizationManager.Localize(serverLoadCaptionKey), false);
        startup.Progress = 0.3f;
        yield return new WaitForSeconds(0.1f);

        string response = uwr.downloadHandler != null ? uwr.downloadHandler.text : string.Empty;
        // Either marker is enough: the root element name anywhere in the text, or an XML
        // declaration after leading whitespace.
        bool validXmlResponse = !string.IsNullOrEmpty(response)
            && (response.Contains("<ArrayOfRemoteData") || response.TrimStart().StartsWith("<?xml"));
        if (!validXmlResponse)
        {
            Debug.LogWarning($"[WARNING][0_mainScene][ObjectHelper][DownloadData] Invalid XML response: responseCode={uwr.responseCode}");
            ShowDownloadError(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.news.invalid.xml", "Invalid XML response"), uwr.responseCode);
            StartCoroutine(RetryDownloadLater(attempt));
            yield break;
        }

        bool xmlParseFailed = false;
        try
        {
            RemoteData_list = LoadDataFromXML(response);
        }
        catch (Exception exception)
        {
            xmlParseFailed = true;
            // The log keeps at most the first 200 characters of the response.
            string responsePreview = string.IsNullOrEmpty(response) ? string.Empty : response.Substring(0, Mathf.Min(200, response.Length));
            Debug.LogError($"[ERROR][0_mainScene][ObjectHelper][DownloadData] XML parse failed: responseCode={uwr.responseCode}, error={exception.Message}, response: {responsePreview}");
        }

        if (xmlParseFailed)
        {
            ShowDownloadError(LocalizeDownloadXmlParseError, uwr.responseCode);
            StartCoroutine(RetryDownloadLater(attempt));
            yield break;
        }

        // Every link down to the first world list must exist and hold at least one world; a parsed
        // but empty document is treated like a failed download.
        if (RemoteData_list == null || RemoteData_list.Count < 1 || RemoteData_list[0] == null || RemoteData_list[0].all_worlds == null || RemoteData_list[0].all_worlds.Count < 1)
        {
            Debug.LogWarning($"[WARNING][0_mainScene][ObjectHelper][DownloadData] Parsed remote data is empty or missing worlds (responseCode={uwr.responseCode}), retrying download.");
            ShowDownloadError(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.news.empty.data", "Parsed data empty"), uwr.responseCode);
            StartCoroutine(RetryDownloadLater(attempt));
            yield break;
        }

        // When ApplyStartup returns false, startup is not completed here.
        if (FrontDoorMaintenance.ApplyStartup(this, RemoteData_list[0]))
        {
            CompleteFrontDoorStartup();
        }
    }

    // SEQ-1210: when no blocker is showing, the loader continues exactly as the original success path did.
    internal void CompleteFrontDoorStartup()
    {
        // A translation download starts only when the helper is active, none is already running,
        // and the remote localization value parses and differs from the version in use. With
        // AllowDecimalPoint and the invariant culture, "1.5" parses, while "1,5" or "-1" fails and
        // skips the download.
        FrontDoorStartup startup = FrontDoorStartup.Get(this);
        startup.Progress = 0.6f;
        if (isActiveAndEnabled && _translationDownload == null
            && float.TryParse(RemoteData_list[0].localization, System.Globalization.NumberStyles.AllowDecimalPoint,
                              System.Globalization.CultureInfo.InvariantCulture, out float remote_version)
            && remote_version != ServerManager.localization_version_in_use)
        {
            // The coroutine is stored so a second completion cannot start another download while
            // this one runs.
            _translationDownload = StartCoroutine(DownloadTranslations());
        }
        startup.Progress = 1f;
        startup.Visible = false;
        re_order_login_menu();
        populateWorlds();
        if (isActiveAndEnabled)
        {
            // StartCoroutine needs an active behaviour, so the session resume is skipped when the
            // helper is inactive.
            StartCoroutine(ResumeFirebaseSessionRoutine(false));
        }
    }

    public void populateWorlds()
    {
        // Pings are measured before the list is drawn, so ping rounds begin as soon as the rows
        // exist.
        MeasureWorldPings();
        FrontDoorSource.ShowWorlds(this);
    }

    public void MeasureWorldPings()
    {
        // The new round is taken before the guard, so routines from the previous round see a
        // changed Round and stop even when this call returns early.
        int round = FrontDoorWorldPing.NewRound();
        if (!isActiveAndEnabled || RemoteData_list == null || RemoteData_list.Count == 0 || RemoteData_list[0]?.all_worlds == null)
        {
            return;
        }

        foreach (RemoteData.Worlds world in RemoteData_list[0].all_worlds)
        {
            // Only the first server of each world is probed for the world's ping.
            RemoteData.Servers server = world?.servers?.FirstOrDefault();
            if (server != null)
            {
                StartCoroutine(MeasureWorldPingRoutine(server, round));
            }
        }
    }

    /// <summary>
    /// Takes up to three timed connects, each bounded by SERVER_PROBE_TIMEOUT_MS. A failure or
    /// timeout is recorded as -1 and the samples go to Median. The loop stops early once a newer
    /// round has begun, and nothing is written for a stale round.
    /// </summary>
    IEnumerator MeasureWorldPingRoutine(RemoteData.Servers server, int round)
    {
        if (!string.IsNullOrWhiteSpace(server.IP) && ushort.TryParse(server.port, out ushort port) && port != 0)
        {
            // When ConnectionChoiceAllowed is false, ports at or above 31470 are not probed and no
            // ping is recorded.
            if (!ConnectionChoiceAllowed && port >= 31470)
            {
                yield break;
            }
            List<int> samples = new(3);
            for (int sample = 0; sample < 3 && round == FrontDoorWorldPing.Round; sample++)
            {
                using TcpClient client = new();
                Task<int> probe = TimeConnectAsync(client, server.IP, port);
                Task deadline = Task.Delay(SERVER_PROBE_TIMEOUT_MS);
                while (!probe.IsCompleted && !deadline.IsCompleted)
                {
                    yield return null;
                }
                samples.Add(probe.IsCompleted ? probe.Result : -1);
            }
            if (round == FrontDoorWorldPing.Round)
            {
                FrontDoorWorldPing.Set(FrontDoorSource.ServerKey(server), FrontDoorWorldPing.Median(samples));
            }
        }
    }

    // The clock starts before ConnectAsync and robs nothing from the socket: the probe still owns the same TcpClient.
    static async Task<int> TimeConnectAsync(TcpClient client, string host, int port)
    {
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        bool? reachable = await ConnectToServerEndpointAsync(client, host, port).ConfigureAwait(false);
        // Both false and null map to -1, so the median cannot tell refused from unknown.
        return reachable == true ? (int)watch.ElapsedMilliseconds : -1;
    }

    // Shows the world's servers and probes each of their endpoints.
    public void populateServers(RemoteData.Worlds world)
    {
        // The revision returned by ShowServers is passed to each probe so a probe can tell whether
        // its server list is still the one on screen.
        int revision = FrontDoorSource.ShowServers(this, world);
        if (world?.servers == null || !isActiveAndEnabled)
        {
            return;
        }
        foreach (RemoteData.Servers server in world.servers)
        {
            StartCoroutine(ProbeServerEndpointRoutine(world, server, revision));
        }
    }

    public bool IsCurrentServer(RemoteData.Servers server)
    {
        // A port that fails to parse becomes 0. Example: port "7777" with
        // last_open_world_server_port 7777 and the same IP returns true at once, while a blank
        // port on both sides falls through to the UDP comparison below.
        if (server == null || last_open_world_server_ip != server.IP)
        {
            return false;
        }

        int.TryParse(server.port, out int tcpPort);
        if (tcpPort != last_open_world_server_port)
        {
            return false;
        }
        if (tcpPort != 0)
        {
            return true;
        }

        // SEQ-1284: the UdpOnly branch also requires the same UDP port, so two free-* rows sharing the
        // default IP can no longer select each other (IP plus blank TCP alone selected both rows).
        return ConnectionChoiceAllowed
            && _lastOpenWorldServer != null
            && ushort.TryParse(server.udp_port, out ushort udpPort)
            && udpPort != 0
            && ushort.TryParse(_lastOpenWorldServer.udp_port, out ushort openUdpPort)
            && udpPort == openUdpPort;
    }

    public bool CanSelectServer(RemoteData.Servers server)
    {
        return ServerAllowed(server, false);
    }

    // Current server, under-rebirth and unprobed are real selection results, while a measured-full world is
    // blocked only at tap time — an active pass may still start the join.
    public bool CanTapServer(RemoteData.Servers server)
    {
        return ServerAllowed(server, true);
    }

    /// <summary>
    /// A server passes only with an IP, a nonzero primary port from the automatic connection plan,
    /// enough rebirths, not being the current server, and either spare population or, on a tap, a
    /// full-world pass. A blank or unparsable req_rebirth becomes 0, so any rebirth level passes.
    /// </summary>
    bool ServerAllowed(RemoteData.Servers server, bool tap)
    {
        if (server == null || string.IsNullOrEmpty(server.IP))
        {
            return false;
        }
        if (ConnectionChoice.Resolve(server, ConnectionChoice.Preference.Automatic, ConnectionChoiceAllowed, null).Primary.Port == 0)
        {
            return false;
        }

        int.TryParse(server.req_rebirth, out int requiredRebirth);
        return login_rebirth >= requiredRebirth
            && !IsCurrentServer(server)
            && (!FrontDoorLoadText.IsFull(server.population) || (tap && FullWorldPass.Allows(this, server)));
    }

    public bool TrySelectServer(RemoteData.Worlds world, RemoteData.Servers server)
    {
        // Contains rejects a server object that does not belong to the given world, and
        // CanTapServer applies the tap-time rules, including the full-world pass.
        if (FrontDoorVersion.Required(this) || world == null || world.servers == null || !world.servers.Contains(server) || !CanTapServer(server))
        {
            FrontDoorSteps.Step("world", "refused");
            return false;
        }

        LoginForm.ManualVisible = false;
        LoginForm.GoogleVisible = false;
        // The selection is recorded before connecting, because IsCurrentServer and the reconnect
        // checks read these fields.
        _lastOpenWorldServer = server;
        last_open_world_server_ip = server.IP;
        int.TryParse(server.port, out last_open_world_server_port);
        // An existing connection is torn down as a server switch; otherwise the join is marked as
        // the first entry.
        if (_ServerNetworkManager.is_connected)
        {
            PrepareServerSwitch();
        }
        else
        {
            _firstEntryJoin = true;
        }
        FrontDoorSteps.Step("world", "allowed");
        FrontDoorSource.HideSelection(this);
        StartCoroutine(connect_to_server());
        return true;
    }

    // Records the committed world choice into the client's last-used-world preference, held as the
    // IP:port world identity taken from the committed selection (_lastOpenWorldServer).
    internal void RememberOpenWorld()
    {
        FrontDoorWorldPing.RememberLastWorld(OpenWorldServerKey);
    }

    /// <summary>
    /// The port is kept as its raw string, so a server with a blank TCP port gives a key ending in
    /// ":". Without a selection the key is an empty string.
    /// </summary>
    internal string OpenWorldServerKey => _lastOpenWorldServer != null
        ? _lastOpenWorldServer.IP + ":" + _lastOpenWorldServer.port
        : "";

    // True when the plan chosen at join time has the other transport as its fallback, authentication has not
    // completed (current_instance_port is still zero), and world and instance are committed.
    internal bool CanReconnectWithOtherType => !_returnPending && current_instance_port == 0
        && PlayerGeneral != null && PlayerGeneral.server_load_finish
        && _lastOpenWorldServer != null && IsCurrentServer(_lastOpenWorldServer)
        && ConnectionChoice.Resolve(_lastOpenWorldServer, ConnectionChoice.Preference.Automatic, ConnectionChoiceAllowed, null).Fallback != null;

    internal bool TryReconnectWithConnectionPreference(ConnectionChoice.Preference preference)
    {
        // Also refused while the local player is in combat.
        if (!CanReconnectWithOtherType || PlayerGeneral.IsInCombat)
        {
            return false;
        }
        // SEQ-1335: same teardown as a normal server switch, then connect again with the requested transport.
        PrepareServerSwitch();
        // The loading block is shown before the game connection closes, and the new connection
        // routine receives the requested transport as an explicit preference.
        SetLoadingBlockActive(true);
        ServerNetworkManager.CloseGameConnection();
        StartCoroutine(ConnectToServerRoutine(false, new ConnectionChoice.Preference?(preference)));
        return true;
    }

    void PrepareServerSwitch()
    {
        // _serverSwitchJoin marks the next join as a switch before authentication is cancelled and
        // the menu and HUD are reset.
        _serverSwitchJoin = true;
        CancelAuthentication();
        ResetMenuAndUI();
    }

    /// <summary>
    /// Marks the endpoint as pending (null) first, then writes the probe result. A timeout is
    /// reported as false. On every frame it checks that its list revision still owns the ping, and
    /// it exits without writing once a newer list has replaced it.
    /// </summary>
    IEnumerator ProbeServerEndpointRoutine(RemoteData.Worlds world, RemoteData.Servers server, int revision)
    {
        if (server != null)
        {
            if (!FrontDoorSource.OwnsPing(this, revision, world))
            {
                yield break;
            }
            FrontDoorSource.SetEndpointStatus(this, revision, world, server, null);
            if (!string.IsNullOrWhiteSpace(server.IP)
                && ushort.TryParse(server.port, out ushort port)
                && port != 0)
            {
                // Same port rule as the ping routine: a port at or above 31470 is skipped entirely
                // while ConnectionChoiceAllowed is false, so the endpoint stays pending.
                if (!ConnectionChoiceAllowed && port >= 31470)
                {
                    yield break;
                }
                using TcpClient client = new();
                Task<bool?> probe = ConnectToServerEndpointAsync(client, server.IP, port);
                Task deadline = Task.Delay(SERVER_PROBE_TIMEOUT_MS);
                while (!probe.IsCompleted && !deadline.IsCompleted)
                {
                    if (!FrontDoorSource.OwnsPing(this, revision, world))
                    {
                        yield break;
                    }
                    yield return null;
                }
                FrontDoorSource.SetEndpointStatus(this, revision, world, server, probe.IsCompleted ? probe.Result : false);
            }
        }
    }

    /// <summary>
    /// Returns true on connect, false when the host refuses or times out, and null for other socket
    /// errors or a disposed client. Other exception types propagate to the awaiting task.
    /// </summary>
    static async Task<bool?> ConnectToServerEndpointAsync(TcpClient client, string host, int port)
    {
        try
        {
            await client.ConnectAsync(host, port).ConfigureAwait(false);
            return true;
        }
        catch (SocketException error)
        {
            return error.SocketErrorCode == SocketError.ConnectionRefused || error.SocketErrorCode == SocketError.TimedOut
                ? false
                : null;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    public void OpenGemShop()
    {
        // Opening the shop is blocked while the nickname gate is active.
        if (NicknameGateActive)
        {
            return;
        }

        IAPmanager?.OpenGemShop();
    }

    void CloseChatItemPreview()
    {
        // Falls back to a component lookup when the cached PlayerGeneral is not set.
        PlayerGeneral player = PlayerGeneral != null ? PlayerGeneral : LocalPlayerComponent<PlayerGeneral>();
        player?.CancelItemLinkPreview();
        ItemDescriptionBridge.HideChatPreview();
    }

    public void _s_chat(bool opening)
    {
        // On close, the item preview and panel are hidden before is_chat_open is cleared. On open,
        // the flag is set first, then the server is notified and the panel opened.
        if (!opening)
        {
            CloseChatItemPreview();
            ChatPanelController.TryHide(IRC_UI);
        }
        IRC_UI.is_chat_open = opening;
        if (opening)
        {
            LocalPlayerObject.GetComponent<PlayerGeneral>().CmdStats(0, 0, 1, 0, 0);
            ChatPanelController.TryOpen(IRC_UI);
        }
    }

    public void _s_bag()
    {
        LocalPlayerObject.GetComponent<PlayerGeneral>().CmdStats(0, 0, 0, 1, 0);
        is_inventory_open = true;
    }

    public void _s_menu()
    {
        LocalPlayerObject.GetComponent<PlayerGeneral>().CmdStats(0, 0, 0, 0, 1);
    }

    public static string SkillCooldownKey(int slot)
    {
        return "skill" + slot;
    }

    public static string PotionCooldownKey(Item.UseAs potionType)
    {
        // Any potion type other than HPPotion shares the "potion1" key.
        return potionType == Item.UseAs.HPPotion ? "potion0" : "potion1";
    }

    public bool ActionReady(string key)
    {
        // A key counts as ready exactly when actionCooldowns has no entry for it.
        return !actionCooldowns.ContainsKey(key);
    }

    // Badges read the whole cooldown record through one ObjectHelper call.
    public ActionCooldown ActionCooldownFor(string key)
    {
        return actionCooldowns.TryGetValue(key, out ActionCooldown action) ? action : null;
    }

    public void ClearActionCooldowns()
    {
        // Running cooldown routines are stopped before the dictionaries are cleared, so no stopped
        // routine is left acting on removed entries.
        foreach (Coroutine cooldown in actionCooldownRoutines.Values)
        {
            if (cooldown != null)
            {
                StopCoroutine(cooldown);
            }
        }
        actionCooldownRoutines.Clear();
        actionCooldowns.Clear();
        predictedSkillCasts.Clear();
    }

    void ShowGemPurchaseBlocked(PlayerAccountInfo account)
    {
        if (account == null)
        {
            return;
        }
        NotificationHandler?.UpdateLocalizedInfo(() => account.GemPurchaseBlockedNotice());
    }

    public void buyNickChange()
    {
        // The gem balance is checked on the client before confirming. The confirmation callback
        // sends the purchase request and shows the blocked notice when RequestGemPurchase returns
        // false; with too few gems, the shop opens with a warning instead. The purchase methods
        // below follow the same pattern.
        int iap_price = 456;
        PlayerAccountInfo player_account_info = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (player_account_info.PlayerIAPcurrency >= iap_price)
        {
            // The text is a delegate, so the localized string is formatted with the price when the
            // confirmation is shown.
            Func<string> text_to_show = () => string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.buynickchange"), iap_price);
            ShowBuyConfirmation(text_to_show, () =>
            {
                if (!player_account_info.RequestGemPurchase("nickname"))
                {
                    ShowGemPurchaseBlocked(player_account_info);
                }
            });
        }
        else
        {
            OpenGemShop();
            NotificationHandler.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.not.enoughgems"));
        }

    }

    public void buyResetStats(string premium_purchase)
    {
        // Price 380; unlike the other purchases, the purchase key is the caller's premium_purchase
        // argument.
        int iap_price = 380;
        PlayerAccountInfo player_account_info = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (player_account_info.PlayerIAPcurrency >= iap_price)
        {
            Func<string> text_to_show = () => string.Format("You are about to spend {0} gems on this premium item", iap_price);
            ShowBuyConfirmation(text_to_show, () =>
            {
                if (!player_account_info.RequestGemPurchase(premium_purchase))
                {
                    ShowGemPurchaseBlocked(player_account_info);
                }
            });
        }
        else
        {
            OpenGemShop();
            NotificationHandler.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.not.enoughgems"));
        }

    }

    // Server-wide EXP buff purchases
    public void buyExpBuff20min()
    {
        // Price 180 for the 20-minute buff, sent as "exp_buff_20min".
        int iap_price = 180;
        PlayerAccountInfo player_account_info = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (player_account_info.PlayerIAPcurrency >= iap_price)
        {
            Func<string> text_to_show = () => $"Activate 20-minute server-wide EXP buff (1.5x) for {iap_price} gems?\n\nAll players will receive bonus EXP!";
            ShowBuyConfirmation(text_to_show, () =>
            {
                if (!player_account_info.RequestGemPurchase("exp_buff_20min"))
                {
                    ShowGemPurchaseBlocked(player_account_info);
                }
            });
        }
        else
        {
            OpenGemShop();
            NotificationHandler.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.not.enoughgems"));
        }
    }

    public void buyExpBuff60min()
    {
        // Price 450 for the 60-minute buff.
        int iap_price = 450;
        PlayerAccountInfo player_account_info = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (player_account_info.PlayerIAPcurrency >= iap_price)
        {
            Func<string> text_to_show = () => $"Activate 60-minute server-wide EXP buff (1.5x) for {iap_price} gems?\n\nAll players will receive bonus EXP!";
            ShowBuyConfirmation(text_to_show, () =>
            {
                if (!player_account_info.RequestGemPurchase("exp_buff_60min"))
                {
                    ShowGemPurchaseBlocked(player_account_info);
                }
            });
        }
        else
        {
            OpenGemShop();
            NotificationHandler.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.not.enoughgems"));
        }
    }

    public void buyExpBuff120min()
    {
        // Price 780 for the 120-minute buff.
        int iap_price = 780;
        PlayerAccountInfo player_account_info = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (player_account_info.PlayerIAPcurrency >= iap_price)
        {
            Func<string> text_to_show = () => $"Activate 120-minute server-wide EXP buff (1.5x) for {iap_price} gems?\n\nAll players will receive bonus EXP!";
            ShowBuyConfirmation(text_to_show, () =>
            {
                if (!player_account_info.RequestGemPurchase("exp_buff_120min"))
                {
                    ShowGemPurchaseBlocked(player_account_info);
                }
            });
        }
        else
        {
            OpenGemShop();
            NotificationHandler.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.not.enoughgems"));
        }
    }

    public void buyExpBuff240min()
    {
        // Price 1320 for the 240-minute buff.
        int iap_price = 1320;
        PlayerAccountInfo player_account_info = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (player_account_info.PlayerIAPcurrency >= iap_price)
        {
            Func<string> text_to_show = () => $"Activate 240-minute server-wide EXP buff (1.5x) for {iap_price} gems?\n\nAll players will receive bonus EXP!";
            ShowBuyConfirmation(text_to_show, () =>
            {
                if (!player_account_info.RequestGemPurchase("exp_buff_240min"))
                {
                    ShowGemPurchaseBlocked(player_account_info);
                }
            });
        }
        else
        {
            OpenGemShop();
            NotificationHandler.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.not.enoughgems"));
        }
    }

    public void buyExpBuff360min()
    {
        // Price 3000 for the 360-minute buff.
        int iap_price = 3000;
        PlayerAccountInfo player_account_info = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        if (player_account_info.PlayerIAPcurrency >= iap_price)
        {
            Func<string> text_to_show = () => $"Activate 360-minute server-wide EXP buff (1.5x) for {iap_price} gems?\n\nAll players will receive bonus EXP!\n\nBEST VALUE!";
            ShowBuyConfirmation(text_to_show, () =>
            {
                if (!player_account_info.RequestGemPurchase("exp_buff_360min"))
                {
                    ShowGemPurchaseBlocked(player_account_info);
                }
            });
        }
        else
        {
            OpenGemShop();
            NotificationHandler.UpdateLocalizedWarnings(() => Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.not.enoughgems"));
        }
    }

    void _s_autoaim()
    {
        // Each _s_ method sends CmdStats with a single 1 in a different argument position; this
        // one uses the first.
        LocalPlayerObject.GetComponent<PlayerGeneral>().CmdStats(1, 0, 0, 0, 0);
    }

    void _s_skill()
    {
        LocalPlayerObject.GetComponent<PlayerGeneral>().CmdStats(0, 1, 0, 0, 0);
    }

    public void resetUI()
    {
        // Only the hotkey lock is cleared here.
        are_hotkeys_locked = false;
    }
}
