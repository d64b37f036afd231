/*
 * Handles the login front door: resuming a saved session, password, guest, Google and legacy
 * sign-ins, the exchange of the resulting credential with the login server, and the join to a game
 * server. Each flow takes a number from BeginAuthenticationAttempt and tests
 * OwnsAuthentication(attempt) after its waits, so starting a newer attempt makes older coroutines
 * stop quietly. Provider sign-ins end in FirebaseLoginRoutine, which waits for the provider task
 * within AUTHENTICATION_TIMEOUT_SECONDS and then runs SendLoginRequest. SendLoginRequest retries a
 * transport failure once and leaves its outcome in _lastLoginSucceeded and _lastLoginFailReason.
 * ConnectToServerRoutine reads those fields after unloading scenes and refreshing the token, then
 * joins an instance or the open world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using TMPro;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Linq;
using kcp2k;

public partial class ObjectHelper : MonoBehaviour
{
    /// <summary>
    /// Runs once until _sessionResumeAttempted is reset; tapped is true only from
    /// ContinueSavedSession. An automatic run stops if the player stayed signed out, if the account
    /// is already known and no hero reopen is pending, or if the lock or login checks refuse. A
    /// pending hero reopen goes straight to the exchange. Otherwise the saved session is resumed
    /// within the timeout, and only a tapped run goes on to the guest explanation or the Google
    /// silent renewal after a failed resume.
    /// </summary>
    private IEnumerator ResumeFirebaseSessionRoutine(bool tapped = false)
    {
        if (_sessionResumeAttempted) yield break;
        _sessionResumeAttempted = true;
        if (FrontDoorPreferences.StayedSignedOut)
        {
            // The reopen flag is deleted before it is read below, so after the player stays signed
            // out even a tapped resume never takes the hero-reopen path.
            PlayerPrefs.DeleteKey("frontdoor.open.heroes"); PlayerPrefs.Save();
            ServerNetworkManager.ClearReturnReason();
            if (!tapped) yield break;
        }
        var reopenHeroes = PlayerPrefs.GetInt("frontdoor.open.heroes", 0) == 1;
        // On an automatic start with a known account, nothing resumes unless the hero screen was
        // asked to reopen; the player has to act through the form instead.
        if (!tapped && !reopenHeroes && LoginForm.KnownAccount) yield break;
        if (!ServerLockKick.AllowsAutomaticSignIn(tapped)) yield break;
        if (!FrontDoorLoginState.LoginAllowed(this)) yield break;
        // A resume needs Remember, the guest method or a pending hero reopen, and never runs while
        // the network manager is already connected.
        var resumeAttempted = LoginForm.Remember || LoginForm.GuestMethod || reopenHeroes;
        if (!resumeAttempted || _ServerNetworkManager.is_connected) yield break;
        // A tapped resume stores -1 in _automaticSignInAttempt, so that field names only attempts
        // started without a tap.
        var attempt = BeginAuthenticationAttempt(); _automaticSignInAttempt = tapped ? -1 : attempt;
        SetLoginControls(false);
        if (reopenHeroes)
        {
            // The completed task means FirebaseLoginRoutine skips its waits and goes straight to
            // the token exchange with whatever session is current.
            yield return FirebaseLoginRoutine(Task.CompletedTask, attempt);
        }
        else
        {
            var resume = FirebaseAuthService.ResumeSessionAsync();
            FirebaseAuthService.Observe(resume);
            // The deadline uses realtime since startup, so pausing or scaling game time does not
            // stretch the timeout.
            var deadline = Time.realtimeSinceStartupAsDouble + AUTHENTICATION_TIMEOUT_SECONDS;
            while (OwnsAuthentication(attempt) && !resume.IsCompleted && Time.realtimeSinceStartupAsDouble < deadline) yield return null; if (!OwnsAuthentication(attempt)) yield break;
            SetLoginControls(true);
            // Expiry is judged after the loop, so a resume that finishes on the same frame the
            // deadline passes is still treated as expired and discarded.
            var expired = Time.realtimeSinceStartupAsDouble >= deadline;
            // A null result, or a session that ResumeAllowed refuses for its anonymity, email and
            // Remember setting, drops to the fallback branches below.
            if (!expired && resume.IsCompletedSuccessfully
                && (resume.Result != null && GuestSessionRules.ResumeAllowed(resume.Result.IsAnonymous, resume.Result.Email,
                    LoginForm.Remember)))
            {
                var resumeEmail = resume.Result.Email ?? string.Empty;
                var resumeMethod = FirebaseAuthService.Method(resume.Result);
                // An empty method string leaves the form's existing method in place.
                if (resumeMethod.Length > 0) LoginForm.Method = resumeMethod;
                LoginForm.Email = resumeEmail;
                // Login permission is checked again because the state may have changed while the
                // resume was pending.
                if (!FrontDoorLoginState.LoginAllowed(this)) yield break;
                SetLoginControls(false);
                LoginForm.Write(LoggingInWarningText); yield return FirebaseLoginRoutine(resume, attempt);
            }
            else if (!tapped) yield break;
            else if (LoginForm.GuestMethod) { FrontDoorPreferences.ExplainGuestResumeFailure(this, resume, !expired); yield break; }
            else
            {
                // Silent renewal is tried only when the Google helper exists and the last method
                // saved was "google"; otherwise renew stays null and the session is reported as
                // expired.
                Task renew = LoginCenterGoogle != null && FrontDoorPreferences.LastMethod(this) == "google" ? LoginCenterGoogle.SilentSignIn(LoginForm.Account) : null;
                var resumed = false;
                if (renew != null)
                {
                    FirebaseAuthService.Observe(renew);
                    SetLoginControls(false);
                    LoginForm.Write(LoggingInWarningText);
                    var renewDeadline = Time.realtimeSinceStartupAsDouble + AUTHENTICATION_TIMEOUT_SECONDS;
                    while (OwnsAuthentication(attempt) && !renew.IsCompleted && Time.realtimeSinceStartupAsDouble < renewDeadline) yield return null;
                    if (!OwnsAuthentication(attempt)) yield break;
                    resumed = Time.realtimeSinceStartupAsDouble < renewDeadline && renew.IsCompletedSuccessfully
                        && FrontDoorLoginState.LoginAllowed(this);
                    SetLoginControls(true);
                    // On a timeout or a failure both the silent sign-in and the pending auth work
                    // are abandoned, so a late completion does not sign the player in.
                    if (!resumed) { LoginCenterGoogle.AbandonSilentSignIn(); FirebaseAuthService.Abandon(); }
                    else
                    {
                        var actualEmail = FirebaseAuthService.CurrentEmail;
                        // A renewal counts only if the signed-in email matches the remembered
                        // account; any other account is signed out and reported as expired.
                        resumed = global::LoginCenterGoogle.SameAccount(actualEmail, LoginForm.Account);
                        if (resumed) LoginForm.Email = actualEmail;
                        else FirebaseAuthService.SignOut(false);
                    }
                }
                if (!resumed) { FrontDoorPreferences.ExplainExpiredSession(this); yield break; }
                LoginForm.Method = "google"; glog_is_user_glogged = true;
                SetLoginControls(false);
                yield return FirebaseLoginRoutine(renew, attempt);
            }
        }
        // Reached after the exchange paths. If this attempt still owns authentication and failed,
        // the controls come back and only the generic logging-in text is cleared, so a specific
        // error message stays visible.
        if (OwnsAuthentication(attempt) && !_lastLoginSucceeded) { SetLoginControls(true); if (LoginForm.Text == LoggingInWarningText()) LoginForm.Text = string.Empty; }
    }

    /// <summary>
    /// Clears the once-only flag so a tap can retry a resume after an automatic one has already run
    /// or stopped.
    /// </summary>
    public void ContinueSavedSession()
    {
        if (!LoginForm.CanAct(this)) return;
        if (!FrontDoorStartGate.Pass()) return;
        _sessionResumeAttempted = false;
        StartCoroutine(ResumeFirebaseSessionRoutine(true));
    }

    /// <summary>
    /// Picks one of three routes: continuing a Google sign-in when the method is Google and no
    /// password is typed, opening the returning-player page for input that IsUsername accepts
    /// (behind the start gate), or an email and password sign-in.
    /// </summary>
    public void LoginAttempt(bool reconnect = false)
    {
        if (!LoginForm.CanAct(this)) return;
        if (ContinuesGoogleSignIn(LoginForm)) { LoginCenterGoogle.G_login(); return; }
        if (FirebaseAuthService.IsUsername(LoginForm.Email))
        {
            if (!FrontDoorStartGate.Pass()) { LoginForm.Write(() => FrontDoorCopy.Text("Read news  →")); return; }
            FirebaseAuthService.OpenReturningPlayerPage(_endpoint_LoginServer);
            LoginForm.Write(() => FirebaseAuthService.Text("ui.frontdoor.auth.returning")); return;
        }
        // The lambda runs only after FirebaseLoginAfterProvider passes its checks; it reads the
        // password, clears it from the form, and only then starts the sign-in task.
        FirebaseLogin(() => { var account = LoginForm.Email.Trim(); var password = LoginForm.Password;
            LoginForm.Method = "password"; LoginForm.Password = string.Empty;
            return FirebaseAuthService.SignInWithEmailAsync(account, password); });
    }

    public void GuestLoginAttempt()
    {
        if (!LoginForm.CanAct(this)) return;
        // Guest play is refused by the remote data list before any sign-in work starts.
        if (!GuestSessionRules.GuestPlayAllowed(RemoteData_list))
        {
            LoginForm.Write(() => FirebaseAuthService.Text("ui.frontdoor.guest.closed"));
            return;
        }
        FirebaseLoginAfterProvider(FirebaseAuthService.SignInAsGuestAsync, null);
    }

    /// <summary>
    /// True for the Google method with an empty password; in any other case LoginAttempt treats the
    /// form as an email sign-in.
    /// </summary>
    public static bool ContinuesGoogleSignIn(FrontDoorLoginState form)
    { return form.GoogleMethod && form.Password.Length == 0; }

    /// <summary>
    /// Sends the typed email and password through the older form-post endpoint; sendLogin starts a
    /// new attempt that supersedes any running one.
    /// </summary>
    public void LegacyLoginAttempt()
    {
        if (!LoginForm.CanAct(this)) return;
        ServerNetworkManager.ClearReturnReason(); SetLoginControls(false);
        LoginForm.Write(() => Assets.SimpleLocalization.LocalizationManager.Localize(
            "ui.login.logging-in.warning"));
        login_method_used = login_type.manual_account;
        StartCoroutine(sendLogin(login_method_used));
    }

    public void FirebaseLogin(System.Func<Task> signIn)
    {
        FirebaseLoginAfterProvider(signIn, null, false);
    }

    /// <summary>
    /// For a provider that has already signed in: the completed task and signedIn = true skip the
    /// start gate, skip the sign-out, and go straight to the exchange.
    /// </summary>
    public void FirebaseLoginSignedIn()
    {
        FirebaseLoginAfterProvider(() => Task.CompletedTask, null, true);
    }

    /// <summary>
    /// Runs checks and preparation in order: form and start gate, clearing the return reason,
    /// signing out first when Remember is off (unless already signed in), saving rememberMe,
    /// disabling the controls, and then taking a new attempt number before signIn() is called.
    /// signIn therefore runs only after all the refusals have been passed.
    /// </summary>
    public void FirebaseLoginAfterProvider(System.Func<Task> signIn, System.Func<bool> providerReady, bool signedIn = false)
    {
        if (!LoginForm.CanAct(this)) return;
        if (!signedIn && !FrontDoorStartGate.Pass())
        {
            LoginForm.Write(() => FrontDoorCopy.Text("Read news  →"));
            return;
        }
        ServerNetworkManager.ClearReturnReason();
        if (!LoginForm.Remember && !signedIn) FirebaseAuthService.SignOut();
        PlayerPrefs.SetInt("rememberMe", LoginForm.Remember ? 1 : 0); PlayerPrefs.Save(); SetLoginControls(false);
        LoginForm.AttemptStarted(); LoginForm.Write(() => Assets.SimpleLocalization.LocalizationManager.Localize(
            "ui.login.logging-in.warning"));
        var attempt = BeginAuthenticationAttempt();
        StartCoroutine(FirebaseLoginRoutine(FirebaseAuthService.Observe(signIn()), attempt, providerReady));
    }

    /// <summary>
    /// Waits twice. The first wait has no time limit and lasts while providerReady returns false; a
    /// null providerReady gives null, which is not equal to false, so that loop is skipped. The
    /// second wait is bounded by the timeout. Only a successful task moves on to the exchange.
    /// </summary>
    private IEnumerator FirebaseLoginRoutine(Task signIn, int attempt, System.Func<bool> providerReady = null)
    {
        while (OwnsAuthentication(attempt) && !signIn.IsCompleted && providerReady?.Invoke() == false) yield return null; if (!OwnsAuthentication(attempt)) yield break;
        var deadline = Time.realtimeSinceStartupAsDouble + AUTHENTICATION_TIMEOUT_SECONDS;
        while (OwnsAuthentication(attempt) && !signIn.IsCompleted
            && Time.realtimeSinceStartupAsDouble < deadline) yield return null; if (!OwnsAuthentication(attempt)) yield break;
        // On a timeout the pending auth work is abandoned before the network error is shown, so a
        // late completion cannot sign the player in.
        if (Time.realtimeSinceStartupAsDouble >= deadline) { FirebaseAuthService.Abandon(); FirebaseAuthFailed("ui.frontdoor.auth.network"); yield break; }
        if (!signIn.IsCompletedSuccessfully) { FirebaseAuthFailed(FirebaseAuthService.Key(signIn.Exception)); yield break; }
        login_method_used = login_type.firebase;
        // The method is set to "guest" from the session itself, so a guest resume is remembered as
        // a guest even when the form held another method.
        if (FirebaseAuthService.IsGuest) { LoginForm.Method = "guest"; FrontDoorPreferences.RememberGuest(); }
        yield return SendLoginRequest(login_method_used, attempt);
    }

    public void FirebaseForgotPassword()
    {
        if (LoginForm.CanAct(this)) FirebaseAuthService.OpenRecoveryPage(_endpoint_LoginServer);
    }

    /// <summary>
    /// Marks the login as failed, shows the localized text for the key in red, and re-enables the
    /// form. The disabled-account key always becomes an "account_banned" support refusal; any other
    /// key becomes a "firebase_auth" refusal only when its text mentions support.
    /// </summary>
    private void FirebaseAuthFailed(string key)
    {
        _lastLoginSucceeded = false;
        _lastLoginFailReason = "firebase " + key;
        var refusal = FirebaseAuthService.Text(key);
        if (string.Equals(key, "ui.frontdoor.auth.disabled", StringComparison.Ordinal))
        {
            SupportContact.NoteServerReply("firebase_auth", key);
            LoginForm.SetSupportRefusal("account_banned", key, refusal);
        }
        else if (SupportContact.MentionsSupport(refusal))
        {
            SupportContact.NoteServerReply("firebase_auth", key);
            LoginForm.SetSupportRefusal("firebase_auth", key, refusal);
        }
        LoginForm.Write(() => "<color=red>" + refusal + "</color>");
        SetLoginControls(true);
    }

    private void SetLoginControls(bool enabled) { LoginForm.Enabled = enabled; }

    /// <summary>
    /// Passes no connection preference, so an open-world join uses the one saved in
    /// ClientPreferences.
    /// </summary>
    public IEnumerator connect_to_server(bool connect_to_instance = false)
    {
        return ConnectToServerRoutine(connect_to_instance, null);
    }

    /// <summary>
    /// Runs in this order: clear cooldowns, take a connection attempt, cancel scene work, reset the
    /// arena UI, unload scenes, refresh the login token if needed, check login success, handle news
    /// on first entry, then join. _firstEntryJoin is consumed at the start, so only the first call
    /// refreshes or holds for news.
    /// </summary>
    private IEnumerator ConnectToServerRoutine(bool connect_to_instance, ConnectionChoice.Preference? preference = null)
    {
        Debug.LogWarning($"[WARNING] [SCENE_DEBUG] connect_to_server ENTER connect_to_instance={connect_to_instance} is_connected={_ServerNetworkManager.is_connected} intentionalDisconnect={_ServerNetworkManager.intentionalDisconnect} instance_ip='{current_instance_ip}' instance_port={current_instance_port} open_ip='{last_open_world_server_ip}' open_port={last_open_world_server_port} loaded_scenes={GetLoadedScenesDebugString()} frame={Time.frameCount}\nStackTrace: {Environment.StackTrace}");

        // A pending return stops the connect before any state is changed.
        if (_returnPending) yield break;
        ClearActionCooldowns();
        var firstEntry = _firstEntryJoin; _firstEntryJoin = false;
        var attempt = BeginConnectionAuthenticationAttempt();
        UIWarningsHandlers.StartConnectQuiet();
        CancelSceneWork(false, false);
        if (PlayerGeneral != null) PlayerGeneral.server_load_finish = false;
        Debug.Log("[SCENE_DEBUG] connect_to_server CLEARED all scene coroutines, scene_load_status and server_load_finish");
        if (PlayerGeneral != null)
        {
            PlayerGeneral.server_load_finish = false;
        }
        ResetArenaReconnectUi();
        yield return unload_all_scenes_except_essential();
        if (!OwnsAuthentication(attempt)) yield break;
        Debug.Log($"[SCENE_DEBUG] connect_to_server unload_all_scenes_except_essential DONE loaded_scenes={GetLoadedScenesDebugString()} frame={Time.frameCount}");
        SetLoadingBlockActive(true);
        LoginForm.Write(() => Assets.SimpleLocalization.LocalizationManager.Localize(
            "ui.login.logging-in.warning"));
        // When no refresh is needed, the check below reads _lastLoginSucceeded from the earlier
        // login. While an exchange runs here, _joinExchangeAttempt holds this attempt's number and
        // is set back to -1 afterwards.
        if (LoginTokenNeedsRefresh(_loginTokenUnused, _loginTokenMintedAt,
                Time.realtimeSinceStartupAsDouble))
        {
            _joinExchangeAttempt = attempt;
            yield return SendLoginRequest(login_method_used, attempt);
            _joinExchangeAttempt = -1;
        }
        if (!OwnsAuthentication(attempt)) yield break;
        Debug.Log($"[SCENE_DEBUG] connect_to_server sendLogin DONE, success={_lastLoginSucceeded} connect_to_instance={connect_to_instance} frame={Time.frameCount}");
        if (!_lastLoginSucceeded)
        {
            Debug.LogError("[ERROR][0_mainScene][ObjectHelper][connect_to_server] sendLogin failed (" + (_lastLoginFailReason ?? "unknown") + ") — aborting connection to prevent stale token");
            var loginAttemptError = LoginForm.Text;
            // The form's text counts as a specific error only if it is not blank, has no raw
            // "#Error#" marker, and is not the logging-in warning; otherwise the generic
            // session-ended message is shown before the game reloads in 4 seconds.
            var hasSpecificAttempt = !string.IsNullOrWhiteSpace(loginAttemptError)
                && !loginAttemptError.Contains("#Error#")
                && loginAttemptError != Assets.SimpleLocalization.LocalizationManager.Localize(
                    "ui.login.logging-in.warning");
            FrontDoorLoad.Get(this).Write(
                hasSpecificAttempt
                    ? () => loginAttemptError
                    : () => ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.frontdoor.session.ended", "Your session ended. Sign in again."),
                true);
            _ServerNetworkManager.reload_game_in_time(4.0f);
            yield break;
        }
        if (firstEntry)
        {
            yield return RefreshNewsBeforeJoin(attempt);
            if (!OwnsAuthentication(attempt)) yield break;
        }
        // On first entry the start gate can hold the join so the news is shown; the join is not
        // attempted in that case.
        if (firstEntry && FrontDoorStartGate.HoldsEntry())
        {
            HoldJoinForNews();
            yield break;
        }
        PauseNewsForWorld();
        if (connect_to_instance)
        {
            Debug.Log($"[SCENE_DEBUG] connect_to_server JoinGame INSTANCE ip='{current_instance_ip}' port={current_instance_port}");
            _ServerNetworkManager.GetComponent<ServerNetworkManager>().JoinGame(current_instance_ip, current_instance_port);
        }
        else
        {
            Debug.Log($"[SCENE_DEBUG] connect_to_server JoinGame OPEN_WORLD ip='{last_open_world_server_ip}' port={last_open_world_server_port}");
            JoinOpenWorld(preference);
        }
    }

    /// <summary>
    /// Falls back to a plain ip and port join when connection choice is off, no open-world server
    /// is recorded, or that server is not current. In Automatic mode with a fallback available, a
    /// remembered UDP type makes it resolve again asking for TCP; for example, Automatic plus
    /// remembered UDP ends in Resolve(..., TCP).
    /// </summary>
    private void JoinOpenWorld(ConnectionChoice.Preference? preference)
    {
        if (!ConnectionChoiceAllowed || _lastOpenWorldServer == null || !IsCurrentServer(_lastOpenWorldServer))
        {
            _ServerNetworkManager.JoinGame(last_open_world_server_ip, last_open_world_server_port);
            return;
        }
        var resolvedPreference = preference ?? ClientPreferences.ConnectionPreference;
        var connection = ConnectionChoice.Resolve(_lastOpenWorldServer, resolvedPreference, true, null);
        if (resolvedPreference == ConnectionChoice.Preference.Automatic && connection.Fallback.HasValue)
        {
            var remembered = ClientPreferences.RememberedConnectionType();
            if (remembered == ConnectionChoice.Type.UDP)
                connection = ConnectionChoice.Resolve(_lastOpenWorldServer, resolvedPreference, true,
                    ConnectionChoice.Type.TCP);
        }
        _ServerNetworkManager.JoinGame(last_open_world_server_ip, connection);
    }

    /// <summary>
    /// Hides each arena overlay, panel and HUD that exists and resets the local player's ready
    /// check; a missing piece is skipped. The ready overlay is searched for in the scene when its
    /// static Instance is null.
    /// </summary>
    private void ResetArenaReconnectUi()
    {
        if (ArenaMatchFoundOverlay.Instance != null)
        {
            ArenaMatchFoundOverlay.Instance.Hide();
        }

        if (global::ArenaPanelController.Instance != null)
        {
            global::ArenaPanelController.Instance.ForceHide();
        }

        if (ArenaHUDController.Instance != null)
        {
            ArenaHUDController.Instance.HideHUD();
        }

        if (LocalPlayerObject != null)
        {
            var arenaInstanceProtocol = LocalPlayerObject.GetComponent<ArenaInstanceProtocol>();
            if (arenaInstanceProtocol != null)
            {
                InvokeArenaReadyCheckReset(arenaInstanceProtocol);
            }
        }

        var readyOverlay = ArenaReadyOverlay.Instance;
        if (readyOverlay == null)
        {
            readyOverlay = FindObjectOfType<ArenaReadyOverlay>();
        }
        if (readyOverlay != null)
        {
            readyOverlay.ResetOverlayState();
        }
    }

    /// <summary>
    /// Tries three method names in turn; the first two are looked up only as public and the third
    /// also as non-public. It invokes the first one found if its parameters are empty, (string), or
    /// (string, bool); for example, a (string, bool) method gets ("ObjectHelperCleanup", false). If
    /// no name is found or the signature does not match, it tries the non-public
    /// InvalidateReadyCheckRequest with the same string.
    /// </summary>
    private void InvokeArenaReadyCheckReset(ArenaInstanceProtocol arenaInstanceProtocol)
    {
        var resetMethod = typeof(ArenaInstanceProtocol).GetMethod("ResetReadyCheckUI",
            BindingFlags.Instance | BindingFlags.Public);
        if (resetMethod == null)
        {
            resetMethod = typeof(ArenaInstanceProtocol).GetMethod("CancelReadyCheckUI",
                BindingFlags.Instance | BindingFlags.Public);
        }
        if (resetMethod == null)
        {
            resetMethod = typeof(ArenaInstanceProtocol).GetMethod("CancelAndResetReadyCheckUI",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        if (resetMethod != null)
        {
            var parameters = resetMethod.GetParameters();
            if (parameters.Length == 0)
            {
                resetMethod.Invoke(arenaInstanceProtocol, null);
                return;
            }

            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
            {
                resetMethod.Invoke(arenaInstanceProtocol, new object[] { "ObjectHelperCleanup" });
                return;
            }

            if (parameters.Length == 2
                && parameters[0].ParameterType == typeof(string)
                && parameters[1].ParameterType == typeof(bool))
            {
                resetMethod.Invoke(arenaInstanceProtocol, new object[] { "ObjectHelperCleanup", false });
                return;
            }
        }

        var invalidateMethod = typeof(ArenaInstanceProtocol).GetMethod("InvalidateReadyCheckRequest",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (invalidateMethod != null)
        {
            invalidateMethod.Invoke(arenaInstanceProtocol, new object[] { "ObjectHelperCleanup" });
        }
    }

    /// <summary>
    /// The HashSet merges duplicate names from the three sources, so each scene is unloaded once,
    /// one after another, and the next unload starts only when the previous unloading coroutine has
    /// ended.
    /// </summary>
    private IEnumerator unload_all_scenes_except_essential()
    {
        var scene_amount = SceneManager.sceneCount;

        // Build the list of non-essential scene names
        var scenesToUnload = new HashSet<string>();

        // Include scenes still tracked (may be pending load or unload)
        scenesToUnload.UnionWith(_sceneLoads.Keys);
        scenesToUnload.UnionWith(_sceneUnloads);

        // Include any other loaded scenes that are not the essential one
        for (var i = 0; i < scene_amount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            var sceneName = scene.name;
            // Only "0_mainScene" is spared among loaded scenes; names taken from the tracking
            // collections are added whatever they are.
            if (sceneName != "0_mainScene")
            {
                scenesToUnload.Add(sceneName);
            }
        }

        // Issue unloads and wait for convergence
        foreach (var sceneName in scenesToUnload)
        {
            yield return StartCoroutine(unloading(sceneName));
        }
    }

    public void RefreshSession(Action<bool> done)
    {
        StartCoroutine(RefreshSessionRoutine(done));
    }

    /// <summary>
    /// Reuses the current generation instead of taking a new one, so any newer attempt makes the
    /// callback report false. Only the firebase method refreshes; for any other method
    /// _lastLoginSucceeded was just cleared, so done(false) is called.
    /// </summary>
    private IEnumerator RefreshSessionRoutine(Action<bool> done)
    {
        var attempt = _authenticationGeneration;
        _lastLoginSucceeded = false;
        if (login_method_used == login_type.firebase && OwnsAuthentication(attempt))
        {
            yield return SendLoginRequest(login_type.firebase, attempt);
        }
        done(OwnsAuthentication(attempt) && _lastLoginSucceeded);
    }

    /// <summary>
    /// Public wrapper that starts a new authentication attempt, so calling it cancels any exchange
    /// already running.
    /// </summary>
    public IEnumerator sendLogin(login_type login_method_used)
    {
        return SendLoginRequest(login_method_used, BeginAuthenticationAttempt());
    }

    /// <summary>
    /// The first try may mark a transport failure and return without applying a response; the
    /// second try runs with retries disabled, so its failure is applied as final. Failures that are
    /// not transport failures are never retried.
    /// </summary>
    private IEnumerator SendLoginRequest(login_type login_method_used, int attempt)
    {
        _lastLoginFailReason = "not sent";
        yield return SendLoginRequestOnce(login_method_used, attempt, true);
        if (!_loginTransportFailed || !OwnsAuthentication(attempt)) yield break;
        Debug.LogWarning("[WARNING][0_mainScene][ObjectHelper][SendLoginRequest] login exchange failed (" + _lastLoginFailReason + "), retrying once");
        yield return SendLoginRequestOnce(login_method_used, attempt, false);
    }

    /// <summary>
    /// Builds one request: a JSON token exchange for the firebase method, or a legacy form post for
    /// google or manual_account. Any other method leaves uwr null and returns without touching
    /// _lastLoginSucceeded. The request is sent through LoginCapture and waited on against a
    /// deadline, and the reply is applied by ApplyLoginResponse.
    /// </summary>
    private IEnumerator SendLoginRequestOnce(login_type login_method_used, int attempt, bool retryAllowed)
    {
        _loginTransportFailed = false;
        if (OwnsAuthentication(attempt))
        {
            if (!FrontDoorLoginState.LoginAllowed(this)) yield break;
            var guestExchange = false;
            var uniqueHWid = SystemInfo.deviceUniqueIdentifier;
            UnityWebRequest uwr = null;
            if (login_method_used == login_type.firebase)
            {
                // The ID token is fetched under the same timeout as the sign-in; a timeout or a
                // fault goes through FirebaseAuthFailed before any request is made.
                var idToken = FirebaseAuthService.GetIdTokenAsync(false);
                FirebaseAuthService.Observe(idToken);
                var tokenDeadline = Time.realtimeSinceStartupAsDouble + AUTHENTICATION_TIMEOUT_SECONDS;
                while (OwnsAuthentication(attempt) && !idToken.IsCompleted
                    && Time.realtimeSinceStartupAsDouble < tokenDeadline) yield return null;
                if (!OwnsAuthentication(attempt)) yield break;
                if (!FrontDoorLoginState.LoginAllowed(this)) yield break;
                if (Time.realtimeSinceStartupAsDouble >= tokenDeadline)
                {
                    FirebaseAuthFailed("ui.frontdoor.auth.network");
                    yield break;
                }
                if (!idToken.IsCompletedSuccessfully)
                {
                    FirebaseAuthFailed(FirebaseAuthService.Key(idToken.Exception));
                    yield break;
                }
                guestExchange = FirebaseAuthService.IsGuestExchangeToken(idToken.Result);
                var jsonBody = FirebaseExchangeBody(idToken.Result, uniqueHWid, Application.version);
                uwr = new UnityWebRequest(_endpoint_LoginServer + "/auth/exchange", "POST",
                    new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody)));
                uwr.SetRequestHeader("Content-Type", "application/json");
                uwr.SetRequestHeader("X-Cyrolin-Auth-Reply", "legacy_account");
            }
            switch (login_method_used)
            {
                case login_type.google:
                    uwr = CreateLegacyLoginRequest(login_method_used, glog_user_id, glog_client_token,
                        uniqueHWid, Application.platform.ToString());
                    break;
                case login_type.manual_account:
                    uwr = CreateLegacyLoginRequest(login_method_used, LoginForm.Email,
                        LoginForm.Password, uniqueHWid, Application.platform.ToString());
                    break;
            }
            if (uwr == null) yield break;
            // _authenticationRequest records which request this call owns; the finally block
            // disposes of uwr only while it is still the recorded one.
            _authenticationRequest = uwr;
            try
            {
                // The request has its own timeout and is also aborted by the manual deadline in
                // the loop, which catches a send that never finishes.
                uwr.timeout = AUTHENTICATION_TIMEOUT_SECONDS;
                var tokenDeadline = Time.realtimeSinceStartupAsDouble + AUTHENTICATION_TIMEOUT_SECONDS;
                var request = LoginCapture.SendCapturedWebRequest(uwr, "yes");
                var expired = false;
                while (OwnsAuthentication(attempt) && !LoginCapture.IsDone(request))
                {
                    if (Time.realtimeSinceStartupAsDouble >= tokenDeadline)
                    {
                        expired = true;
                        uwr.Abort();
                        break;
                    }
                    yield return null;
                }
                if (!OwnsAuthentication(attempt)) yield break;
                // Only an expiry or a ConnectionError counts as a transport failure; HTTP and
                // protocol errors go on to ApplyLoginResponse without a retry.
                var transportFailed = expired || uwr.result == UnityWebRequest.Result.ConnectionError;
                // A request that finished after the deadline is also treated as expired, which
                // turns a late success into a transport failure.
                if (Time.realtimeSinceStartupAsDouble >= tokenDeadline)
                {
                    expired = true;
                    uwr.Abort();
                }
                if (retryAllowed && transportFailed)
                {
                    _loginTransportFailed = true;
                    _lastLoginFailReason = expired ? "timeout"
                        : "connection error: " + uwr.error;
                    yield break;
                }
                // A successful reply that carries "#Error#" is first checked by
                // FrontDoorMaintenance for a maintenance refusal, with a predicate that stops the
                // check once this attempt is superseded.
                if (!expired && uwr.result == UnityWebRequest.Result.Success
                    && uwr.downloadHandler.text.Contains("#Error#")) yield return FrontDoorMaintenance.CheckRefusal(this,
                        () => OwnsAuthentication(attempt));
                ApplyLoginResponse(uwr, LoginForm, attempt, expired);
                // The guest-token flag is stored only after a successful exchange that this
                // attempt still owns.
                if (OwnsAuthentication(attempt) && _lastLoginSucceeded) GuestLoginToken = guestExchange;
            }
            finally
            {
                if (ReferenceEquals(_authenticationRequest, uwr))
                {
                    _authenticationRequest = null;
                    try
                    {
                        // Aborting before disposing stops a request that is still in flight.
                        if (!uwr.isDone) uwr.Abort();
                    }
                    finally
                    {
                        uwr.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every request carries conn, client_build and platform. Google adds version "3", the token as
    /// g_token and glog "true"; manual_account adds user and pass. Any other method throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private UnityWebRequest CreateLegacyLoginRequest(login_type method, string username, string credential,
        string hardwareId, string platform)
    {
        var values = new Dictionary<string, string>
        {
            ["conn"] = hardwareId,
            ["client_build"] = Application.version,
            ["platform"] = platform
        };
        switch (method)
        {
            case login_type.google:
                values["version"] = "3"; values["g_token"] = credential; values["glog"] = "true";
                break;
            case login_type.manual_account:
                values["user"] = username; values["pass"] = credential;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(method));
        }
        var request = UnityWebRequest.Post(
            _endpoint_LoginServer + "/wp-content/AOO/auth_v2/login.php", values);
        request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
        return request;
    }

    /// <summary>
    /// JsonUtility writes the FirebaseExchangeRequest fields, so id_token, conn, version and
    /// platform are the JSON keys the exchange endpoint receives.
    /// </summary>
    public static string FirebaseExchangeBody(string idToken, string hardwareId, string clientVersion)
    {
        return JsonUtility.ToJson(new FirebaseExchangeRequest
        {
            id_token = idToken, conn = hardwareId, version = clientVersion,
            platform = Application.platform.ToString()
        });
    }

    /// <summary>
    /// Strips an optional "#Error#" prefix and any colons or spaces after it. For example "#Error#:
    /// legacy_account" becomes "legacy_account" and returns true; null becomes "" and returns
    /// false.
    /// </summary>
    public static bool IsLegacyAccountRefusal(string reply)
    {
        var message = (reply ?? "").Trim();
        if (message.StartsWith("#Error#", StringComparison.Ordinal))
            message = message.Substring("#Error#".Length).TrimStart(':', ' ').Trim();
        return message == "legacy_account" || message == "Sign in, reset, or contact support.";
    }

    /// <summary>
    /// Always clears the password, marks another account, and returns the key. Google accounts keep
    /// the email field closed and show a support refusal. For other methods, the gmail key switches
    /// the form to Google with no refusal; any other key switches to password, fills in the trimmed
    /// email, opens the email field and shows a support refusal.
    /// </summary>
    public static string ShowLegacyRecoveryForm(FrontDoorLoginState form, string method, string email)
    {
        var key = FirebaseAuthService.LegacyAccountKeyFor(method, email);
        form.Password = string.Empty; form.OtherAccount = true;
        if (method == "google")
        {
            form.EmailOpen = false; form.SupportVisible = true;
            form.SetSupportRefusal("legacy_account",
                "legacy_account", FirebaseAuthService.Text(key));
            return key;
        }
        if (key == "ui.frontdoor.auth.legacy.gmail")
        {
            form.Method = "google"; form.EmailOpen = false; form.ClearSupportRefusal();
            return key;
        }
        if (!string.IsNullOrWhiteSpace(email)) form.Email = email.Trim();
        form.Method = "password"; form.EmailOpen = true; form.SupportVisible = true;
        form.SetSupportRefusal("legacy_account",
            "legacy_account", FirebaseAuthService.Text(key));
        return key;
    }
}
