/*
 * Drives Google sign-in for the login form and hands the resulting ID token to Firebase. An
 * interactive attempt runs inside ObjectHelper.FirebaseLoginAfterProvider: the delegate creates a
 * provider task, and the chain from Google's callback through JWT validation to a Firebase
 * coroutine resolves that task. Each callback carries the attempt number it started with and
 * checks Current, so results from a superseded or timed-out attempt are dropped. Separate paths
 * reuse a saved grant for silent sign-in, guarded by a generation counter, and link an anonymous
 * Firebase guest to Google through guestLinkAttempts.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Assets.SimpleSignIn.Google.Scripts;
using Firebase.Auth;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class LoginCenterGoogle : MonoBehaviour
{
    public GoogleAuth GoogleAuth;
    public ObjectHelper ObjectHelper;
    /// <summary>
    /// Counts token-recovery retries. It is reset when a new interactive sign-in begins and again
    /// once the limit is hit.
    /// </summary>
    private int _retryAttempts = 0;
    private const int MAX_RETRY_ATTEMPTS = 2;
    /// <summary>
    /// The pending result of the interactive attempt. Current treats the attempt as live only while
    /// this task is incomplete.
    /// </summary>
    private TaskCompletionSource<bool> provider;
    /// <summary>
    /// The authentication attempt number taken from ObjectHelper when sign-in begins. Callbacks
    /// compare their own captured copy against it to ignore stale deliveries.
    /// </summary>
    private int attempt;
    /// <summary>
    /// The realtime cutoff for the attempt. It is infinite during the Google step and becomes 20
    /// seconds after a successful Google return.
    /// </summary>
    private double deadline;
    private SavedAuth savedAuth;
    /// <summary>
    /// Set when the form is re-enabled while Google keeps the attempt open across focus changes, so
    /// that OnSignIn knows to disable it again.
    /// </summary>
    private bool formKeptUsable;

    private const float RESUME_GATE_CHECK_SECONDS = 0.25f;
    /// <summary>
    /// LinkGuestWithGoogle uses this to refuse a second concurrent link and to route the token
    /// callback to the attempt that asked for it.
    /// </summary>
    private readonly GuestGoogleLinkAttempts guestLinkAttempts = new();

    /// <summary>
    /// Start replaces any GoogleAuth assigned earlier with a fresh instance.
    /// </summary>
    public void Start() => GoogleAuth = new GoogleAuth();

    /// <summary>
    /// Polls every 0.25 s of real time until the startup screen is hidden, the form can act and the
    /// start gate reports ready, then tries the return link once. It stops without acting if
    /// ObjectHelper goes away or the gate has already been passed.
    /// </summary>
    private IEnumerator ResumeWhenLoginIsReady(string returnLink)
    {
        WaitForSecondsRealtime nextCheck = new(RESUME_GATE_CHECK_SECONDS);
        while (ObjectHelper != null && !FrontDoorStartGate.Passed)
        {
            if (!FrontDoorStartup.Get(ObjectHelper).Visible &&
                ObjectHelper.LoginForm.CanAct(ObjectHelper) &&
                FrontDoorStartGate.Ready())
            {
                if (GoogleAuth.CanResume(returnLink)) BeginGoogleSignIn(returnLink);
                yield break;
            }
            yield return nextCheck;
        }
    }

    /// <summary>
    /// An attempt is live only while ObjectHelper still owns it, the deadline has not passed and
    /// the provider task is pending. Once any stage resolves the task, later callbacks become
    /// no-ops.
    /// </summary>
    private bool Current => ObjectHelper != null &&
                            ObjectHelper.AuthenticationOwned(attempt) &&
                            Time.realtimeSinceStartupAsDouble < deadline &&
                            provider?.Task.IsCompleted == false;

    public void G_login() => BeginGoogleSignIn();

    private void BeginGoogleSignIn(string returnLink = null)
    {
        // The delegate runs when ObjectHelper starts the login, so state is reset and the attempt
        // number is captured at that moment. The returned provider task is handed back to
        // ObjectHelper.
        ObjectHelper.FirebaseLoginAfterProvider(delegate
        {
            _retryAttempts = 0;
            formKeptUsable = false;
            ObjectHelper.LoginForm.Method = "google";
            attempt = ObjectHelper.AuthenticationAttempt;
            // An infinite deadline makes the provider step observe but never
            // own failure. The backend exchange starts only after Google
            // returns, so timing out here would cancel the real sequence.
            deadline = double.PositiveInfinity;
            provider = new();
            RequestGoogleSignIn(returnLink);
            return provider.Task;
        },
        // Terminate only if Google starts the provider cycle and never
        // returns here.
        () => !double.IsPositiveInfinity(deadline),
        false);
    }

    private void RequestGoogleSignIn(string returnLink)
    {
        ObjectHelper.LoginForm.Write(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.signing.in", "Signing in..."));
        // If the attempt was cancelled or superseded before this point, nothing is sent to Google.
        if (!Current) return;

        // Only deliver results that still belong to this request.
        int requestAttempt = attempt;
        // A return link continues a sign-in begun earlier. If GoogleAuth cannot resume it, the
        // provider task is cancelled so the attempt ends instead of waiting.
        if (returnLink != null)
        {
            if (!GoogleAuth.TryResumeFromLink(returnLink,
                (success, error, userInfo) =>
                {
                    if (Current && requestAttempt == attempt)
                        OnSignIn(success, error, userInfo);
                }, null, null))
            {
                provider.TrySetCanceled();
            }
            return;
        }

        savedAuth = SavedAuth.GetInstance(GoogleAuth.ClientId);
        // When GoogleAuth keeps the attempt alive while the app loses focus, the form stays
        // enabled during the wait.
        if (GoogleAuth.KeepsAttemptThroughFocus)
        {
            formKeptUsable = true;
            ObjectHelper.LoginForm.Enabled = true;
        }
        // The second argument is true unless a saved token is known to be expired. With no saved
        // grant at all, the null chain also yields true.
        GoogleAuth.SignIn((success, error, userInfo) =>
        {
            if (Current && requestAttempt == attempt)
                OnSignIn(success, error, userInfo);
        }, savedAuth?.TokenResponse?.Expired != true);
    }

    private void OnSignIn(bool success, string error, UserInfo userInfo)
    {
        if (!Current) return;
        if (formKeptUsable)
        {
            formKeptUsable = false;
            ObjectHelper.LoginForm.Enabled = false;
        }
        // On failure the error is shown and the provider task faults, which ends the attempt.
        if (!success)
        {
            ObjectHelper.LoginForm.Write(() =>
                string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.signin.failed", "Sign-in failed: {0}"), error));
            provider.TrySetException(new Exception(error));
            UnityEngine.Debug.LogError("[ERROR][LoginCenterGoogle][OnSignIn] " + error);
            return;
        }

        ObjectHelper.LoginForm.Email = userInfo.email;

        // The saved grant is read again here. Its ID token, not the callback's user info, is what
        // gets validated and sent to Firebase.
        savedAuth = SavedAuth.GetInstance(GoogleAuth.ClientId);
        if (savedAuth != null && savedAuth.TokenResponse != null &&
            !string.IsNullOrEmpty(savedAuth.TokenResponse.IdToken))
        {
            // From here validation and Firebase get 20 seconds of real time. For example, a return
            // at 100.0 s sets a cutoff of 120.0 s, after which Current fails and late callbacks
            // are ignored.
            deadline = Time.realtimeSinceStartupAsDouble + 20d;
            JWT jwt = new(savedAuth.TokenResponse.IdToken);
            int requestAttempt = attempt;
            jwt.ValidateSignature(GoogleAuth.ClientId, (ok, message) =>
            {
                if (Current && requestAttempt == attempt)
                    OnValidateSignature(ok, message);
            });
        }
        else
        {
            UnityEngine.Debug.LogError("[ERROR][LoginCenterGoogle][OnSignIn] No valid token found after sign-in");
            // A successful Google return with no stored ID token goes to the retry logic instead
            // of failing outright.
            HandleTokenRecovery();
        }
    }

    private void OnValidateSignature(bool success, string error)
    {
        if (!Current) return;
        if (success)
        {
            // The Firebase result is polled in a coroutine, so each frame it can be discarded if
            // the attempt went stale.
            StartCoroutine(CompleteFirebase(savedAuth.TokenResponse.IdToken));
        }
        else
        {
            provider.TrySetException(new Exception(error));
            UnityEngine.Debug.LogError("JWT validation failed: " + error);
        }
    }

    /// <summary>
    /// Takes a token supplied from outside and goes straight to Firebase, skipping the provider
    /// step. It does nothing unless the form can act, and it sets the Google-logged flag before the
    /// Firebase call resolves.
    /// </summary>
    public void GoogleSignIn(string client_token)
    {
        if (!ObjectHelper.LoginForm.CanAct(ObjectHelper)) return;
        ObjectHelper.glog_is_user_glogged = true;
        ObjectHelper.FirebaseLogin(() => FirebaseAuthService.SignInWithGoogleAsync(client_token));
    }

    private IEnumerator CompleteFirebase(string token)
    {
        int requestAttempt = attempt;
        Task signIn = FirebaseAuthService.Observe(
            FirebaseAuthService.SignInWithGoogleAsync(token));
        // Checked once per frame. If the attempt goes stale, the loop exits and the result is
        // discarded; the Firebase task itself is not cancelled here.
        while (Current && requestAttempt == attempt && !signIn.IsCompleted)
            yield return null;
        if (!Current || requestAttempt != attempt) yield break;
        // Maps the Firebase outcome onto the provider task. Success also sets the Google-logged
        // flag, while cancellation and faults are passed on as they are.
        if (signIn.IsCompletedSuccessfully)
        {
            ObjectHelper.glog_is_user_glogged = true;
            provider.TrySetResult(true);
        }
        else if (signIn.IsCanceled)
        {
            provider.TrySetCanceled();
        }
        else
        {
            provider.TrySetException(signIn.Exception);
        }
    }

    // The email the Google grant resolved to — userinfo when present,
    // token claims otherwise.
    public static string GrantEmail(SavedAuth saved)
    {
        if (!string.IsNullOrWhiteSpace(saved?.UserInfo?.email))
            return saved.UserInfo.email.Trim();
        return TokenEmail(saved?.TokenResponse?.IdToken);
    }

    public static string TokenEmail(string idToken)
    {
        // Returns empty when the token is missing, cannot be parsed or has no string email claim,
        // so callers compare against empty rather than catch.
        if (string.IsNullOrEmpty(idToken)) return string.Empty;
        try
        {
            return (string)JObject.Parse(new JWT(idToken).Payload)["email"] ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public static bool SameAccount(string a, string b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    // The saved Google grant; the overrides replace the saved grant and the
    // token and Firebase calls when set.
    private SavedAuth grantOverride;
    private Action<Action<bool, string, TokenResponse>> requestToken;
    private Func<string, Task> firebaseSignIn;
    /// <summary>
    /// The override wins whenever it is set. Otherwise the grant comes from GoogleAuth, which is
    /// null until Start runs.
    /// </summary>
    private SavedAuth SavedGrant => grantOverride ?? GoogleAuth?.SavedAuth;

    /// <summary>
    /// A grant counts only if its token is unexpired or refreshable and its email matches the
    /// account. For example, an expired token with no refresh token returns false even for the
    /// right email.
    /// </summary>
    public bool HasSavedGrantFor(string account)
    {
        SavedAuth saved = SavedGrant;
        TokenResponse token = saved?.TokenResponse;
        return token != null &&
               (!token.Expired || !string.IsNullOrEmpty(token.RefreshToken)) &&
               SameAccount(GrantEmail(saved), account);
    }

    // Invalidates a pending silent sign-in.
    private int silentGeneration;

    /// <summary>
    /// Bumping the counter makes any callback still holding the old generation cancel its task.
    /// </summary>
    public void AbandonSilentSignIn() => silentGeneration++;

    public Task SilentSignIn(string account)
    {
        // Returns null, not a completed task, when no usable grant exists, so callers must check
        // for null before awaiting.
        if (!HasSavedGrantFor(account)) return null;

        // Each call takes a new generation, so starting a second silent sign-in makes the first
        // one cancel when its token arrives.
        int generation = ++silentGeneration;
        int owner = ObjectHelper.AuthenticationAttempt;
        TaskCompletionSource<bool> done = new();
        (requestToken ?? GoogleAuth.GetTokenResponse)((success, error, token) =>
            OnSilentToken(generation, owner, account, success, error, token, done));
        return done.Task;
    }

    private void OnSilentToken(int generation, int owner, string account,
        bool ok, string error, TokenResponse token,
        TaskCompletionSource<bool> done)
    {
        // A superseded generation, a missing ObjectHelper or a lost authentication attempt all end
        // as cancellation rather than failure.
        if (generation != silentGeneration ||
            ObjectHelper == null ||
            !ObjectHelper.AuthenticationOwned(owner))
        {
            done.TrySetCanceled();
            return;
        }
        if (!ok || string.IsNullOrEmpty(token?.IdToken))
        {
            done.TrySetException(new Exception(error ?? "no Google ID token"));
            return;
        }
        // The returned token's own email claim is checked again, so a token for a different
        // account is rejected before it reaches Firebase.
        if (!SameAccount(TokenEmail(token.IdToken), account))
        {
            done.TrySetException(new Exception("the Google grant is another account"));
            return;
        }
        (firebaseSignIn ?? FirebaseAuthService.SignInWithGoogleAsync).Invoke(token.IdToken)
            .ContinueWith(signIn =>
            {
                // The continuation copies the sign-in outcome into the silent task. No generation
                // check happens after this point.
                if (signIn.IsCompletedSuccessfully) done.TrySetResult(true);
                else if (signIn.IsCanceled) done.TrySetCanceled();
                else done.TrySetException(signIn.Exception);
            });
    }

    public async Task LinkGuestWithGoogle()
    {
        // Throws cancellation at once when no ObjectHelper is assigned.
        if (ObjectHelper == null) throw new OperationCanceledException();
        int ownerAttempt = ObjectHelper.AuthenticationAttempt;
        int attempt;
        TaskCompletionSource<string> token;
        // This attempt is a local from guestLinkAttempts, separate from the field used by
        // interactive sign-in. A second concurrent link is rejected here.
        if (!guestLinkAttempts.TryBegin(GoogleAuth.Cancel, out attempt, out token))
            throw new InvalidOperationException("Google link already in progress");
        try
        {
            FirebaseUser ambient = await FirebaseAuthService.ResumeSessionAsync();
            // Linking requires an existing anonymous Firebase session with a user id. Anything
            // else fails with the generic auth-failed key.
            if (ambient?.IsAnonymous != true || string.IsNullOrEmpty(ambient.UserId))
                throw new FirebaseAuthService.AuthFailure("ui.frontdoor.auth.failed", null);
            if (!guestLinkAttempts.Accepts(attempt)) throw new OperationCanceledException();
            string guestUid = ambient.UserId;
            // Google is signed out without forgetting saved tokens before a fresh token tied to
            // the guest uid is requested.
            GoogleAuth.SignOut(false);
            GoogleAuth.GetTokenResponse((ok, error, response) =>
                guestLinkAttempts.TryDeliverToken(attempt, ok, response, error), guestUid);
            string idToken = await token.Task;
            // After the token arrives, the link is abandoned if the attempt has ended, this
            // component was destroyed (Unity's null check), or another authentication now owns the
            // form.
            if (!guestLinkAttempts.Accepts(attempt) ||
                this == null || ObjectHelper == null || !ObjectHelper.AuthenticationOwned(ownerAttempt))
            {
                throw new OperationCanceledException();
            }
            // Marks the move to the Firebase link call. A refusal here is reported as a link
            // already in progress.
            if (!guestLinkAttempts.TryBeginBackend(attempt))
                throw new InvalidOperationException("Google link already in progress");
            await FirebaseAuthService.LinkWithGoogleAsync(idToken, guestUid);
        }
        finally
        {
            // Runs after success, exception or cancellation, so the link attempt is closed even
            // when linking throws.
            guestLinkAttempts.End(attempt);
        }
    }

    public void G_out() => SignOut(true);

    /// <summary>
    /// Saved credentials are kept only when the caller does not ask to forget them and the form's
    /// Remember option is on. G_out passes true, so keepSaved is false there.
    /// </summary>
    public void SignOut(bool forgetSavedSession = false)
    {
        bool keepSaved = !forgetSavedSession && ObjectHelper.LoginForm.Remember;
        FrontDoorPreferences.MarkSignedOut();
        // Cancelling the login and the provider task first marks the provider task complete, so
        // any in-flight callback fails the Current check.
        ObjectHelper.CancelLoginAuthentication();
        provider?.TrySetCanceled();
        GoogleAuth?.SignOut(!keepSaved);
        // Firebase is signed out only when saved credentials are being forgotten.
        if (!keepSaved) FirebaseAuthService.SignOut(false);
        ObjectHelper.glog_user_id = ObjectHelper.glog_client_token = string.Empty;
        ObjectHelper.glog_is_user_glogged = false;
        ObjectHelper.LoginForm.SignedOut();
        ObjectHelper.re_order_login_menu();
        FrontDoorSource.HideSelection(ObjectHelper);
    }

    private void HandleTokenRecovery()
    {
        // The first and second calls delete the saved grant and sign in again. The third call,
        // with MAX_RETRY_ATTEMPTS at 2, faults the provider task and resets the counter.
        _retryAttempts++;
        if (_retryAttempts <= MAX_RETRY_ATTEMPTS)
        {
            ObjectHelper.LoginForm.Write(() =>
                string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.retry.authentication", "Retrying authentication... ({0}/{1})"),
                    _retryAttempts, MAX_RETRY_ATTEMPTS));

            // Clear stale tokens and try again
            SavedAuth savedAuth = SavedAuth.GetInstance(GoogleAuth.ClientId);
            if (savedAuth != null)
            {
                savedAuth.Delete();
            }

            StartCoroutine(RetryAuthentication());
        }
        else
        {
            UnityEngine.Debug.LogError($"[ERROR][LoginCenterGoogle][HandleTokenRecovery] Max retry attempts ({MAX_RETRY_ATTEMPTS}) exceeded");
            ObjectHelper.LoginForm.Write(() =>
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.authentication.failed", "Authentication failed. Please try again later."));
            _retryAttempts = 0; // Reset for next manual attempt
            provider.TrySetException(new Exception("Google authentication failed"));
        }
    }

    private IEnumerator RetryAuthentication()
    {
        int requestAttempt = attempt;
        yield return new WaitForSeconds(1f); // Brief delay before retry
        // Both waits use scaled game time, unlike the realtime deadline. Each wait is followed by
        // a staleness check, so a sign-out or newer attempt during the pause stops the retry.
        if (!Current || requestAttempt != attempt) yield break;

        // Ensure GoogleAuth is clean before retry
        GoogleAuth.SignOut(false);
        yield return new WaitForSeconds(0.5f); // Small delay to ensure cleanup
        if (!Current || requestAttempt != attempt) yield break;

        GoogleAuth.SignIn((success, error, userInfo) =>
        {
            if (Current && requestAttempt == attempt)
                OnSignIn(success, error, userInfo);
        }, false); // false = don't attempt refresh, force re-auth
    }
}
