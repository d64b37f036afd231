/*
 * Drives the email-and-password sign-up panel that sits over the login form. Submit checks the
 * fields and the entry gates, then starts the Create coroutine. Create first asks the login server
 * whether the email may register, then creates the Firebase user and polls it against a deadline.
 * Busy stays true from Submit until Fail, success or a hand-back to the login form clears it, so
 * Open, Back and CanSubmit refuse to act in between. Status messages are stored as delegates and
 * evaluated on every read, so localized text follows the current language.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using static ObjectHelper;
using Assets.SimpleLocalization;

public class RegisterAccount : MonoBehaviour
{
    public ObjectHelper ObjectHelper;
    [NonSerialized] public string Email = string.Empty;
    [NonSerialized] public string ConfirmEmail = string.Empty;
    [NonSerialized] public string Password = string.Empty;
    [NonSerialized] public string Confirmation = string.Empty;
    /// <summary>
    /// Limit for the Firebase create call in Create, measured in real time so a changed
    /// Time.timeScale does not stretch or shrink it.
    /// </summary>
    double timeoutSeconds = 20;
    Func<string> status;
    /// <summary>
    /// When set, replaces CheckEmail in Create; when createUser is set and this is not, the server
    /// email check is skipped.
    /// </summary>
    Func<string, Action<string>, IEnumerator> checkEmail;
    Func<string, string, Task> createUser;
    public string Status
    {
        // Calls the stored delegate on each read, so the text is localized at display time rather
        // than when the message was set.
        get { return status == null ? string.Empty : status(); }
    }
    public bool StatusIsError { get; private set; }
    public bool Busy { get; private set; }
    public bool Visible { get; private set; }

    public void Open()
    {
        // Refused while a request is running or when the login form says it cannot act, so an open
        // panel keeps its state.
        if (Busy || !ObjectHelper.LoginForm.CanAct(ObjectHelper)) return;
        status = null;
        StatusIsError = false;
        // Both password fields are cleared on every open and every exit so typed secrets never
        // carry over between visits.
        Password = Confirmation = string.Empty;
        ObjectHelper.LoginForm.ManualVisible = false;
        ObjectHelper.LoginForm.GoogleVisible = false;
        Visible = true;
    }

    public void Back()
    {
        if (Busy || !ObjectHelper.LoginForm.CanAct(ObjectHelper)) return;
        Password = Confirmation = string.Empty;
        ShowAccountForm();
    }

    /// <summary>
    /// Hands the user back to the login form with an explanation. For an email already in use, the
    /// login form is prefilled for a password sign-in with that email. For any other key,
    /// ShowLegacyRecoveryForm sets up the form and returns the key to display.
    /// </summary>
    void ShowOnAccountForm(string email, string key)
    {
        var login = ObjectHelper.LoginForm;
        if (key == "ui.frontdoor.auth.email.used")
        {
            login.Email = email;
            login.Password = string.Empty;
            login.Method = "password";
            login.EmailOpen = true;
            login.SupportVisible = false;
        }
        else
        {
            key = ShowLegacyRecoveryForm(login, "password", email);
        }
        // The message is written to the login form, not this panel, because this panel is hidden
        // right after.
        login.Write(() => "<color=red>" + FirebaseAuthService.Text(key) + "</color>");
        status = null;
        StatusIsError = false;
        Busy = false;
        Password = Confirmation = string.Empty;
        ShowAccountForm();
    }

    void ShowAccountForm()
    {
        Visible = false;
        ObjectHelper.LoginForm.ManualVisible = true;
        ObjectHelper.LoginForm.GoogleVisible = false;
    }

    public bool CanSubmit
    {
        get
        {
            // Every gate must hold: panel shown, no request running, login form able to act, news
            // accepted and start gate ready.
            return Visible && !Busy && ObjectHelper.LoginForm.CanAct(ObjectHelper)
                && FrontDoorNews.HasAccepted(ObjectHelper) && FrontDoorStartGate.Ready();
        }
    }

    public void Submit(string email, string password, string confirm)
    {
        if (!CanSubmit) return;
        // Only the email is trimmed; passwords are compared exactly as typed.
        Email = (email ?? string.Empty).Trim();
        if (Email == string.Empty || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirm))
        {
            Password = Confirmation = string.Empty;
            Fail(() => LocalizationManager.Localize("error.manualreg.empty.fields"));
            return;
        }
        if (!string.Equals(Email, (ConfirmEmail ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Fail(() => LocalizationManager.Localize("error.manualreg.email.match"));
            return;
        }
        // Cleared before the mismatch check so the stored fields are empty on every path from here
        // on, including the failing one.
        Password = Confirmation = string.Empty;
        if (password != confirm)
        {
            Fail(() => LocalizationManager.Localize("error.manualreg.pass.match"));
            return;
        }
        // FrontDoorStartGate.Pass is only reached after all local checks succeed; if it refuses, a
        // request-failed message is shown.
        if (!FrontDoorStartGate.Pass()) { Fail(() => LocalizationManager.Localize("error.manualreg.requestfailed")); return; }
        Busy = true;
        StartCoroutine(Create(Email, password));
    }

    /// <summary>
    /// Ends the request with an error: stores the message delegate, marks it as an error and
    /// releases Busy.
    /// </summary>
    void Fail(Func<string> message)
    {
        status = message;
        StatusIsError = true;
        Busy = false;
    }

    /// <summary>
    /// Maps the registration check reply to a text key, or null when registration may go ahead.
    /// &amp;&amp; binds tighter than ||, so 404 alone is enough, while 200 needs the exact body
    /// "registration-allowed". Example: 409 with "#Error#legacy_account" gives the legacy key; 200
    /// with any other body, or 500, gives the network key.
    /// </summary>
    static string CheckReply(long code, string text)
    {
        if (code == 404 || code == 200 && text == "registration-allowed") return null;
        if (code == 409 && (text == "#Error#legacy_account" || text == "#Error#Sign in, reset, or contact support."))
            return "ui.frontdoor.auth.legacy.account";
        return "ui.frontdoor.auth.network";
    }

    IEnumerator CheckEmail(string email, Action<string> complete)
    {
        var body = JsonUtility.ToJson(new RegistrationCheckRequest { email = email });
        using var request = new UnityWebRequest(
            ObjectHelper._endpoint_LoginServer.TrimEnd('/') + "/auth/registration_check.php", "POST",
            new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)));
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("X-Cyrolin-Auth-Reply", "legacy_account");
        // UnityWebRequest.timeout is in seconds.
        request.timeout = 20;
        yield return request.SendWebRequest();
        // The callback receives the mapped key, so a null argument means the email may register.
        complete(CheckReply(request.responseCode, request.downloadHandler.text));
    }

    IEnumerator Create(string email, string password)
    {
        StatusIsError = false;
        status = () => LocalizationManager.Localize("ui.manualreg.loading.warning");
        if (checkEmail != null || createUser == null)
        {
        // Starts as the network key, so a check delegate that ends without calling back counts as
        // a network failure.
        string error = "ui.frontdoor.auth.network";
        yield return (checkEmail ?? CheckEmail)(email, key => error = key);
        if (error != null)
        {
            // A legacy account sends the user back to the login form; every other error stays on
            // this panel.
            if (error == "ui.frontdoor.auth.legacy.account") ShowOnAccountForm(email, error);
            else Fail(() => FirebaseAuthService.Text(error));
            yield break;
        }
        }
        var request = FirebaseAuthService.Observe((createUser ?? FirebaseAuthService.CreateUserWithEmailAsync)(email, password));
        var deadline = Time.realtimeSinceStartupAsDouble + timeoutSeconds;
        while (!request.IsCompleted && Time.realtimeSinceStartupAsDouble < deadline) yield return null;
        if (!request.IsCompleted)
        {
            // A task that misses the deadline is abandoned and reported as a network error, even
            // if it would finish later.
            FirebaseAuthService.Abandon();
            Fail(() => FirebaseAuthService.Text("ui.frontdoor.auth.network"));
            yield break;
        }
        if (request.IsCompletedSuccessfully)
        {
            status = null;
            Busy = false;
            // On success the login form is prefilled with this email and the password method
            // before the signed-in handler runs.
            ObjectHelper.LoginForm.Email = email;
            ObjectHelper.LoginForm.Method = "password";
            ShowAccountForm();
            ObjectHelper.FirebaseLoginSignedIn();
            yield break;
        }
        var key = FirebaseAuthService.Key(request.Exception);
        // An email already in use goes back to the login form like a legacy account; other
        // Firebase errors stay here.
        if (key == "ui.frontdoor.auth.email.used") ShowOnAccountForm(email, key);
        else Fail(() => FirebaseAuthService.Text(key));
    }

    [Serializable]
    struct RegistrationCheckRequest
    {
        public string email;
    }
}
