using Assets.SimpleSignIn.Google.Scripts;
using Assets.SimpleLocalization;
using Firebase;
using Firebase.Auth;
using Firebase.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

// Firebase Authentication: sign-in, guest linking, sign-out and error keys.
public static class FirebaseAuthService
{
    /// <summary>
    /// Failure carrying a localization key as its message; Key returns it unchanged, so a wrapped
    /// AuthFailure keeps its key through later catch blocks.
    /// </summary>
    public sealed class AuthFailure : Exception
    {
        public readonly string Key;
        public AuthFailure(string key, Exception cause = null) : base(key, cause) { Key = key; }
    }

    /// <summary>
    /// JsonUtility writes public fields under their own names, so renaming a field changes the JSON
    /// body sent to the login server.
    /// </summary>
    [Serializable]
    private struct GuestLinkCheckRequest
    {
        public string id_token;
        public string google_id_token;
        public string platform;
    }

    // Built-in English words used when a key has no localized text.
    private static readonly Dictionary<string, string> _english = new Dictionary<string, string>
    {
        { "ui.frontdoor.auth.invalid.email", "Enter a valid email." },
        { "ui.frontdoor.auth.wrong.credentials", "Wrong email or password." },
        { "ui.frontdoor.auth.weak.password", "Use a password with 6 or more characters." },
        { "ui.frontdoor.auth.network", "No connection. Try again." },
        { "ui.frontdoor.auth.too.many", "Too many attempts. Try again later." },
        { "ui.frontdoor.auth.disabled", "This account is disabled." },
        { "ui.frontdoor.auth.failed", "Sign-in failed. Try again." },
        { "ui.frontdoor.auth.runtime", "Missing Microsoft Visual C++ 2015-2022 runtime. Install it and start the game again." },
        { "ui.frontdoor.auth.first.login", "First time on the new login? Tap Forgot password." },
        { "ui.frontdoor.auth.returning", "Old account? Finish on the web page that opened." },
        { "ui.frontdoor.auth.legacy.account", "This email has an older Cyrolin account. Ask for help in Discord to get it back." },
        { "ui.frontdoor.auth.legacy.gmail", "This Gmail has an older Cyrolin account. Tap Continue with Google and pick this Gmail." },
        { "ui.frontdoor.auth.email.used", "This email already has an account. Sign in or tap Forgot password." },
        { "ui.frontdoor.session.ended", "Your session ended. Sign in again." },
        { "ui.frontdoor.guest.google.used", "This Google account already has a Cyrolin account. Your guest heroes stay here." },
        { "ui.frontdoor.guest.link.check.failed", "Could not check this Google account. Your guest heroes stay here. Try again later." },
        { "ui.frontdoor.guest.closed", "Guest play is closed. Sign in with Google." },
        { "ui.frontdoor.guest.limit", "Too many guest accounts here. Sign in with Google." }
    };

    private static Task<FirebaseAuth> _ready;
    private static Task<DependencyStatus> _dependencies;
    // Anonymous uid the current guest run created and the first exchange has not granted yet
    // (null = none).
    private static string _ungrantedNewGuestUid;
    private static readonly FirebaseSignInQueue _queue = new FirebaseSignInQueue(SignOutUser);

    public const string GoogleUsedKey = "ui.frontdoor.guest.google.used";
    public const string GuestLinkCheckFailedKey = "ui.frontdoor.guest.link.check.failed";
    public const string GuestClosedKey = "ui.frontdoor.guest.closed";
    public const string GuestLimitKey = "ui.frontdoor.guest.limit";
    public const string GuestLinkCheckPath = "/auth/guest_link_check.php";
    public const string FirstLoginKey = "ui.frontdoor.auth.first.login";
    public const string LegacyAccountReplyHeader = "X-Cyrolin-Auth-Reply";
    public const string LegacyAccountReplyCode = "legacy_account";
    public const string LegacyAccountKey = "ui.frontdoor.auth.legacy.account";
    public const string LegacyAccountRecovery = "Sign in, reset, or contact support.";
    public const string LegacyAccountHelp = "This email has an older Cyrolin account. Ask for help in Discord to get it back.";
    public const string LegacyGmailKey = "ui.frontdoor.auth.legacy.gmail";
    public const string LegacyGmailHelp = "This Gmail has an older Cyrolin account. Tap Continue with Google and pick this Gmail.";
    public const string EmailUsedKey = "ui.frontdoor.auth.email.used";
    public const string RuntimeKey = "ui.frontdoor.auth.runtime";
    private const string WrongCredentialsKey = "ui.frontdoor.auth.wrong.credentials";

    public static string Text(string key)
    {
        // Lookup order: localized text, then the built-in English word, then the key itself, so an
        // unknown key still shows something.
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, _english.TryGetValue(key, out var value) ? value : key);
    }

    private static Task<FirebaseAuth> Auth()
    {
        // A pending or successful Init is shared; a faulted or canceled one is replaced, so a
        // failed start can be retried on the next call.
        if (_ready == null || _ready.IsFaulted || _ready.IsCanceled) _ready = Init();
        return _ready;
    }

    // One shared dependency check; it is started again when it did not succeed.
    public static Task<DependencyStatus> Dependencies()
    {
        if (!DependencyCheckReusable(_dependencies)) _dependencies = FirebaseApp.CheckAndFixDependenciesAsync();
        return _dependencies;
    }

    // A successful check may be shared. A canceled, faulted, or unavailable check must not be.
    internal static bool DependencyCheckReusable(Task<DependencyStatus> check)
    {
        // An unfinished check is shared. A finished one is shared only when it ran to completion
        // with Available; for example, a check that completed with any other status starts a new
        // check.
        return check != null && (!check.IsCompleted || (check.Status == TaskStatus.RanToCompletion && check.Result == DependencyStatus.Available));
    }

    private static async Task<FirebaseAuth> Init()
    {
        var status = await Dependencies();
        if (status != DependencyStatus.Available)
            throw new AuthFailure(RuntimeHintApplies ? RuntimeKey : "ui.frontdoor.auth.failed");
        return FirebaseAuth.DefaultInstance;
    }

    public static void Abandon() => _queue.Abandon();

    // Current profile facts; empty before the Auth instance exists.
    public static string CurrentEmail => _ready != null && _ready.Status == TaskStatus.RanToCompletion ? _ready.Result.CurrentUser?.Email ?? "" : "";
    /// <summary>
    /// Both profile properties return "" rather than null while Auth is pending, failed or has no
    /// user.
    /// </summary>
    public static string CurrentUid => _ready != null && _ready.Status == TaskStatus.RanToCompletion ? _ready.Result.CurrentUser?.UserId ?? "" : "";

    // True when the current Auth session is a guest session.
    public static bool IsGuest => _ready != null && _ready.Status == TaskStatus.RanToCompletion && (_ready.Result.CurrentUser?.IsAnonymous ?? false);

    // True while the CURRENT session is an anonymous account this runtime created and that no first
    // exchange has granted yet.
    public static bool IsUngrantedNewGuest => !string.IsNullOrEmpty(_ungrantedNewGuestUid) &&
        IsGuest && string.Equals(CurrentUid, _ungrantedNewGuestUid, StringComparison.Ordinal);

    // The first exchange granted the anonymous account.
    public static void MarkGuestGranted() { _ungrantedNewGuestUid = null; }

    // True when the token names an anonymous sign-in without an email; a token that cannot be
    // decoded is judged by the current session.
    public static bool IsGuestExchangeToken(string idToken)
    {
        try
        {
            // The payload must name the anonymous provider and carry no email; a linked account
            // with an email is not a guest token.
            var payload = JObject.Parse(new JWT(idToken).Payload);
            return (string)payload["firebase"]?["sign_in_provider"] == "anonymous" &&
                string.IsNullOrEmpty((string)payload["email"]);
        }
        catch (Exception) { return IsGuest; }
    }

    private static Task SignIn(Func<FirebaseAuth, Task<Firebase.Auth.FirebaseUser>> call)
        => SignInAs(call, user => user);
    private static Task SignIn(Func<FirebaseAuth, Task<AuthResult>> call)
        => SignInAs(call, result => result?.User);

    // The Auth call, the commit of its uid, and whatever follows are one exclusive step: no second
    // sign-in starts while this one still holds the app's single Auth state.
    private static Task SignInAs<T>(Func<FirebaseAuth, Task<T>> call, Func<T, FirebaseUser> user)
    {
        return _queue.Run(async () =>
        {
            T result;
            // A failure from Auth() is already an AuthFailure, so Key keeps its key here.
            try { result = await call(await Auth()); }
            catch (Exception e) { throw new AuthFailure(Key(e), e); }
            // Any completed sign-in replaces the session, so the previous ungranted-guest marker
            // no longer applies.
            _ungrantedNewGuestUid = null;
            // An empty uid makes the queue sign out and report the session as ended.
            return user(result)?.UserId ?? "";
        });
    }

    // Runs a call on the Auth instance and maps its failure to a key.
    private static async Task Run(Func<FirebaseAuth, Task> call)
    {
        try { await call(await Auth()); }
        catch (Exception e) { throw new AuthFailure(Key(e), e); }
    }

    // Credential values are accepted only from the caller; no token or secret is logged here.
    public static Task SignInWithGoogleAsync(string idToken)
        => SignIn(auth => auth.SignInWithCredentialAsync(GoogleAuthProvider.GetCredential(idToken, null)));

    // Starts a guest session through the guest rules. An anonymous account this run newly created
    // is marked ungranted; one that arrives after its attempt was abandoned goes to DiscardLateGuest.
    public static Task SignInAsGuestAsync()
    {
        return GuestSessionRules.StartGuest(
            ObjectHelper.Current != null ? ObjectHelper.Current.RemoteData_list : null,
            () => { string before = null; return _queue.Run(async () =>
        {
            try
            {
                var auth = await Auth();
                before = auth.CurrentUser?.UserId ?? "";
                var uid = Uid(await auth.SignInAnonymouslyAsync());
                // The marker is set only when GuestSessionRules.IsNewGuest accepts the uid against
                // the uid held before the call.
                if (GuestSessionRules.IsNewGuest(uid, before, auth.CurrentUser?.UserId, auth.CurrentUser?.IsAnonymous ?? false))
                    _ungrantedNewGuestUid = uid;
                return uid;
            }
            catch (Exception e) { throw new AuthFailure(Key(e), e); }
        }, late => DiscardLateGuest(late, before)); });
    }

    // A late guest that is still the new anonymous session goes through the guest sign-out rule.
    private static void DiscardLateGuest(string late, string before)
    {
        // If Auth never became ready, there is no session to discard.
        if (_ready == null || _ready.Status != TaskStatus.RanToCompletion) return;
        var current = _ready.Result.CurrentUser;
        // The sign-out runs only when the current session is still that late guest, with
        // leaveGuest set to true.
        if (GuestSessionRules.IsNewGuest(late, before, current?.UserId, current?.IsAnonymous ?? false))
            SignOutUnlessGuest(_ready.Result, true);
    }

    // Uid of a user or sign-in result; null-safe.
    private static string Uid(FirebaseUser user) => user?.UserId ?? "";
    private static string Uid(AuthResult result) => result?.User?.UserId ?? "";

    // Links the current guest account to a Google credential after the server check. No sign-out
    // precedes or follows the call.
    public static Task LinkWithGoogleAsync(string idToken, string guestUid)
    {
        return Run(auth =>
        {
            var guest = auth.CurrentUser;
            // Linking needs the anonymous user the caller named; any other current user fails with
            // the generic key.
            if (guest == null || !guest.IsAnonymous || guest.UserId != guestUid)
                throw new AuthFailure("ui.frontdoor.auth.failed");
            var expectedUid = guest.UserId;
            // The guest must also be the queue's expected uid; a null expected uid accepts it.
            if (string.IsNullOrEmpty(expectedUid) || !_queue.IsExpected(expectedUid))
                throw new AuthFailure("ui.frontdoor.session.ended");
            return GuestSessionRules.LinkGuestAsync(
                () => CheckGoogleOwnerAsync(guest, idToken),
                () => { var current = auth.CurrentUser; return current != null && current.IsAnonymous && current.UserId == expectedUid && _queue.IsExpected(expectedUid); },
                () => LinkGuestWithCredentialAsync(guest, idToken),
                () => GoogleLinkedAfterReloadAsync(guest, idToken),
                _queue);
        });
    }

    // Sends the guest token and the Google token to the login server and returns its reply text.
    private static async Task<string> CheckGoogleOwnerAsync(FirebaseUser guest, string googleIdToken)
    {
        var owner = ObjectHelper.Current;
        if (owner == null || string.IsNullOrEmpty(owner._endpoint_LoginServer))
            throw new AuthFailure(GuestLinkCheckFailedKey);
        // false allows the cached guest token without a forced refresh.
        var guestToken = await guest.TokenAsync(false);
        var payload = JsonUtility.ToJson(new GuestLinkCheckRequest
        {
            id_token = guestToken,
            google_id_token = googleIdToken,
            platform = Application.platform.ToString()
        });
        using (var request = new UnityWebRequest(
            owner._endpoint_LoginServer.TrimEnd('/') + GuestLinkCheckPath,
            UnityWebRequest.kHttpVerbPOST,
            new DownloadHandlerBuffer(),
            new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(payload))))
        {
        request.SetRequestHeader("Content-Type", "application/json");
        // Seconds; a timeout ends with a non-Success result and the check-failed key.
        request.timeout = 20;
        var done = new TaskCompletionSource<bool>();
        // The completed event is bridged to a Task; TrySetResult ignores a second completion.
        request.SendWebRequest().completed += _ => done.TrySetResult(true);
        await done.Task;
        // Only an exact 200 counts; any other status, including other 2xx codes, fails the check.
        if (request.result != UnityWebRequest.Result.Success || request.responseCode != 200)
            throw new AuthFailure(GuestLinkCheckFailedKey);
        return request.downloadHandler.text.Trim();
        }
    }

    // Links the Google credential, then refreshes the token; a refresh error is only logged.
    private static async Task LinkGuestWithCredentialAsync(FirebaseUser user, string idToken)
    {
        await user.LinkWithCredentialAsync(GoogleAuthProvider.GetCredential(idToken, null));
        // The refresh failing does not undo the link that already succeeded.
        try { await user.TokenAsync(true); }
        catch (Exception e) { Debug.LogWarning("[WARNING][FirebaseAuthService] Token refresh after the guest link failed: " + Key(e)); }
    }

    private static async Task<bool> GoogleLinkedAfterReloadAsync(FirebaseUser user, string googleIdToken)
    {
        // Reload so ProviderData reflects a link whose outcome is unknown.
        await user.ReloadAsync();
        foreach (var data in user.ProviderData ?? new IUserInfo[0])
        {
            if (GuestSessionRules.MatchesSelectedGoogleAccount(googleIdToken, data?.ProviderId, data?.UserId))
            {
                try { await user.TokenAsync(true); }
                catch (Exception e) { Debug.LogWarning("[WARNING][FirebaseAuthService] Token refresh after the guest link reload failed: " + Key(e)); }
                return true;
            }
        }
        return false;
    }

    // Map Firebase error codes to the strings keys shown by the account-link screen. Credentials
    // already in use show the "Google account already used" message; all else falls through to the
    // ordinary keys.
    public static string LinkKey(Exception error)
    {
        var aggregate = error as AggregateException;
        // Only the first inner exception of the flattened aggregate is inspected.
        if (aggregate != null) error = aggregate.Flatten().InnerException;
        if (error is FirebaseException firebaseError)
        {
            switch ((AuthError)firebaseError.ErrorCode)
            {
                // All three codes mean the Google credential already belongs to another account,
                // so they share the Google-used key. EmailAlreadyInUse maps differently in Key.
                case AuthError.AccountExistsWithDifferentCredentials:
                case AuthError.EmailAlreadyInUse:
                case AuthError.CredentialAlreadyInUse:
                    return GoogleUsedKey;
            }
        }
        return Key(error);
    }

    public static bool IsGmail(string email)
    {
        var value = (email ?? "").Trim();
        return value.EndsWith("@gmail.com", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith("@googlemail.com", StringComparison.OrdinalIgnoreCase);
    }

    public static string LegacyAccountKeyFor(string method, string email)
    {
        // The Gmail hint points to Google sign-in, so it is not used when the method already is
        // google.
        return method != "google" && IsGmail(email) ? LegacyGmailKey : LegacyAccountKey;
    }

    // Replaces the wrong-credentials key of a failed call with the given key.
    public static async Task Rekey(Task call, string key)
    {
        try { await call; }
        catch (AuthFailure e) when (e.Key == WrongCredentialsKey) { throw new AuthFailure(key, e.InnerException); }
    }

    // Wrong credentials are shown as the first-login hint.
    public static Task SignInWithEmailAsync(string email, string password)
        => Rekey(SignIn(auth => auth.SignInWithEmailAndPasswordAsync(email, password)), FirstLoginKey);

    public static Task CreateUserWithEmailAsync(string email, string password)
        => SignIn(auth => auth.CreateUserWithEmailAndPasswordAsync(email, password));

    // A username contains no "@"; an email never fits one.
    public static bool IsUsername(string typed)
    {
        var value = (typed ?? "").Trim();
        // For example, "alice" is true, while "a@b" and "   " are false.
        return value.Length > 0 && value.IndexOf('@') < 0;
    }

    // Account pages on the login server.
    private const string RESET_PAGE_PATH = "/auth/reset.php";
    public const string ReturningPlayerPath = "/email";
    public const string ReturningPlayerKey = "ui.frontdoor.auth.returning";

    public static void OpenRecoveryPage(string loginServer)
    {
        OpenAccountPage(loginServer, RESET_PAGE_PATH);
    }

    public static void OpenReturningPlayerPage(string loginServer)
    {
        OpenAccountPage(loginServer, ReturningPlayerPath);
    }

    private static void OpenAccountPage(string loginServer, string path)
    {
        // With no login server, nothing opens.
        if (string.IsNullOrEmpty(loginServer)) return;
        // Any language other than these two opens the English page.
        var language = LocalizationManager.Language == "PortugueseBR" ? "pt-BR" :
            LocalizationManager.Language == "Spanish" ? "es" : "en";
        // TrimEnd avoids a double slash when loginServer ends with "/".
        Application.OpenURL(loginServer.TrimEnd('/') + path + "?lang=" + language);
    }

    // Returns the restored user, if any; the queue adopts its uid.
    public static async Task<FirebaseUser> ResumeSessionAsync()
    {
        try
        {
            var user = (await Auth()).CurrentUser;
            // Adopted only when no uid is expected yet; a later resume does not override it.
            if (user != null) _queue.Resumed(user.UserId);
            return user;
        }
        catch (Exception e) { throw new AuthFailure(Key(e), e); }
    }

    // google | password | guest | "" — the provider that actually signed in this session. Google
    // and email together are reported as Google; an anonymous session is always guest.
    public static string Method(FirebaseUser user)
    {
        var method = string.Empty;
        if (user?.IsAnonymous == true) return "guest";
        foreach (var data in user?.ProviderData ?? new IUserInfo[0])
        {
            // Google returns immediately, so it wins over password in any provider order.
            if (data?.ProviderId == "google.com") return "google";
            if (data?.ProviderId == "password") method = "password";
        }
        return method;
    }

    // Clears the expected uid and signs out as the guest rules allow.
    public static void SignOut(bool leaveGuest = false)
    {
        // Clearing first means the next IsExpected accepts any uid.
        _queue.SignedOut();
        if (_ready != null && _ready.Status == TaskStatus.RanToCompletion) SignOutUnlessGuest(_ready.Result, leaveGuest);
    }

    private static void SignOutUser()
    {
        if (_ready != null && _ready.Status == TaskStatus.RanToCompletion) SignOutUnlessGuest(_ready.Result, false);
    }

    // Signs out when the guest rules allow it; the ungranted-guest marker is cleared once no user
    // remains.
    private static void SignOutUnlessGuest(FirebaseAuth auth, bool leaveGuest)
    {
        if (GuestSessionRules.MaySignOut(auth.CurrentUser?.IsAnonymous ?? false, leaveGuest))
            auth.SignOut();
        // A guest kept by MaySignOut keeps its marker; the marker clears only once no user
        // remains.
        if (auth.CurrentUser == null) _ungrantedNewGuestUid = null;
    }

    // Signs out the restored session now, or once the Auth instance is ready.
    public static void SignOutPersistedSession()
    {
        _queue.SignedOut();
        var task = Auth();
        // If Auth is ready, the sign-out runs now; otherwise it runs on the main thread after
        // Init, and a failed Init signs out nothing.
        if (task.Status == TaskStatus.RanToCompletion) SignOutUnlessGuest(task.Result, false);
        else task.ContinueWithOnMainThread(done => { if (done.IsCompletedSuccessfully) SignOutUnlessGuest(done.Result, false); });
    }

    // Raw token, deliberately not logged. A session that is not the expected one is signed out.
    public static async Task<string> GetIdTokenAsync(bool forceRefresh)
    {
        try
        {
            var user = (await Auth()).CurrentUser;
            if (user == null) throw new AuthFailure("ui.frontdoor.auth.failed");
            // A session other than the expected uid is signed out, and no token is issued for it.
            if (!_queue.IsExpected(user.UserId))
            {
                SignOutUser();
                throw new AuthFailure("ui.frontdoor.session.ended");
            }
            return await user.TokenAsync(forceRefresh);
        }
        catch (Exception e) { throw new AuthFailure(Key(e), e); }
    }

    // Fire-and-forget calls observe their own outcome, so a failure is logged once instead of
    // becoming an unobserved task exception.
    public static Task Observe(Task task)
    {
        // The continuation runs only on fault, and the original task is returned so callers can
        // still await it.
        task.ContinueWith(done => Debug.LogWarning("[WARNING][FirebaseAuthService] Auth call failed: " + Key(done.Exception)),
            TaskContinuationOptions.OnlyOnFaulted);
        return task;
    }

    // `error` is the faulted Task.Exception; FirebaseException.ErrorCode carries the AuthError value.
    public static string Key(Exception error) => Key(error, RuntimeHintApplies);

    // The Visual C++ runtime hint applies to Windows players only.
    public static bool RuntimeHintApplies => Application.platform == RuntimePlatform.WindowsPlayer;

    // Missing Microsoft Visual C++ runtime surfaces as one of these on first use of native code.
    public static bool MissingRuntime(Exception error)
    {
        var aggregate = error as AggregateException;
        if (aggregate != null) error = aggregate.Flatten().InnerException;
        return error is DllNotFoundException ||
               error is BadImageFormatException ||
               error is TypeInitializationException;
    }

    // The runtime hint is chosen via the windowsRuntime flag. AuthFailures keep their keys; native
    // failures explain the missing Microsoft Visual C++ runtime.
    public static string Key(Exception error, bool windowsRuntime)
    {
        var aggregate = error as AggregateException;
        if (aggregate != null) error = aggregate.Flatten().InnerException;
        // Keys already chosen are kept before the runtime check, so an AuthFailure is never
        // rewritten to the runtime hint.
        if (error is AuthFailure fixedFailure) return fixedFailure.Key;
        if (windowsRuntime && MissingRuntime(error)) return RuntimeKey;
        // Non-Firebase errors that are not runtime failures get the generic key.
        if (!(error is FirebaseException firebaseError)) return "ui.frontdoor.auth.failed";
        switch ((AuthError)firebaseError.ErrorCode)
        {
            case AuthError.InvalidEmail:
            case AuthError.MissingEmail:
                return "ui.frontdoor.auth.invalid.email";
            // These codes share one key, so the message does not say whether the email or the
            // password was wrong.
            case AuthError.InvalidCredential:
            case AuthError.WrongPassword:
            case AuthError.UserNotFound:
            case AuthError.MissingPassword:
                return WrongCredentialsKey;
            case AuthError.EmailAlreadyInUse:
                return EmailUsedKey;
            case AuthError.WeakPassword:
                return "ui.frontdoor.auth.weak.password";
            case AuthError.NetworkRequestFailed:
                return "ui.frontdoor.auth.network";
            case AuthError.TooManyRequests:
                return "ui.frontdoor.auth.too.many";
            case AuthError.UserDisabled:
                return "ui.frontdoor.auth.disabled";
            default:
                return "ui.frontdoor.auth.failed";
        }
    }
}
