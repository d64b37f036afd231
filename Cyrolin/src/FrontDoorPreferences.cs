using System;
using System.Text;
using System.Threading.Tasks;
using Firebase.Auth;
using UnityEngine;
using UnityEngine.Networking;

[Serializable]
public sealed class FrontDoorHeroData
{
    public int Class;
    public int ArmorSkin;
    public int WeaponSkin;
    public string Name;

    public void Save(string email) { }
}

/// The one place that reads and writes login client preferences for the front door.
/// Password storage is deliberately absent.
public static class FrontDoorPreferences
{
    private const string MethodKey = "lastSignInMethod";
    public static bool Has(string key) { return PlayerPrefs.HasKey(key); }

    /// <summary>
    /// A missing key reads as an empty string.
    /// </summary>
    public static string Read(string key)
    {
        return PlayerPrefs.GetString(key, "");
    }

    public static void Delete(string key)
    {
        PlayerPrefs.DeleteKey(key);
        PlayerPrefs.Save();
    }

    public static void Write(string key, string value)
    {
        PlayerPrefs.SetString(key, value);
        PlayerPrefs.Save();
    }

    public static void Restore(ObjectHelper owner)
    {
        // Removes any stale client copy of a password.
        Delete("rememberMePassword");
        // Remember me is on when the key was never set.
        bool remember = PlayerPrefs.GetInt("rememberMe", 1) == 1;
        string account = remember ? Read("rememberMeUsername") : string.Empty;
        string method = StoredMethod();
        FrontDoorLoginState state = owner.LoginForm;
        state.SessionEnded = false;
        state.Remember = remember;
        state.Account = account;
        state.Method = method;
        // Google leaves email empty so its field hints at the entry point.
        state.Email = state.GoogleMethod ? string.Empty : account;
    }

    public static void Save(ObjectHelper owner)
    {
        FrontDoorLoginState state = owner.LoginForm;
        // A guest keeps no account. A blank email keeps the previous account.
        if (state.GuestMethod) state.Account = string.Empty;
        else if (!string.IsNullOrWhiteSpace(state.Email)) state.Account = state.Email.Trim();
        Write("rememberMeUsername", state.Remember ? state.Account : string.Empty);
        // An empty method never overwrites the stored one.
        if (state.Method.Length > 0) Write(MethodKey, state.Method);
        state.SessionEnded = false;
        Delete("rememberMePassword");
        // A successful save ends any deliberate sign-out, so the next launch may resume.
        Delete("signedOut");
    }

    public static void RememberGuest()
    {
        Delete("rememberMeUsername");
        Write(MethodKey, "guest");
    }

    /// Drops the remembered method without inventing a replacement.
    public static void ForgetMethod() { Delete(MethodKey); }

    // Read the explicit method when present, otherwise the old Google flag.
    private static string StoredMethod()
    {
        string method = Read(MethodKey);
        if (method.Length > 0) return method;
        return Read("loginMethod") == "google" ? "google" : string.Empty;
    }

    public static string LastMethod(ObjectHelper owner)
    {
        // The form's method wins. Otherwise Google is inferred only from a saved grant for this
        // account.
        if (owner.LoginForm.Method.Length > 0) return owner.LoginForm.Method;
        bool linked = owner.LoginCenterGoogle != null && owner.LoginCenterGoogle.HasSavedGrantFor(owner.LoginForm.Account);
        return linked ? "google" : string.Empty;
    }

    /// Names only a proven verdict. A network or backend failure keeps the remembered method so a
    /// player does not pick a new path while the same account may still be signed in.
    public static void ExplainGuestResumeFailure(ObjectHelper owner, Task<FirebaseUser> session, bool beforeDeadline)
    {
        // Only a lookup that succeeded with no user before the deadline proves the session is
        // gone.
        if (beforeDeadline && session.IsCompletedSuccessfully && session.Result == null)
        {
            ForgetMethod();
            owner.LoginForm.Method = string.Empty;
            ExplainExpiredSession(owner);
            return;
        }
        // After the deadline the exception is ignored and a network message is shown.
        string transient = beforeDeadline ? FirebaseAuthService.Key(session.Exception) : "ui.frontdoor.auth.network";
        owner.LoginForm.Write(() => FirebaseAuthService.Text(transient));
    }

    public static void ExplainExpiredSession(ObjectHelper owner)
    {
        FrontDoorLoginState state = owner.LoginForm;
        state.Method = LastMethod(owner);
        state.SessionEnded = true;
        // Keep the verified account even when Remember is off, but reopen password entry only
        // where the remembered password-session audience matches.
        state.EmailOpen = state.Method == "password"
            && StoredMethod() == "password"
            && state.Account.Length > 0
            && string.Equals(state.Account, Read("rememberMeUsername"), StringComparison.OrdinalIgnoreCase);
        if (state.GoogleMethod) state.Email = string.Empty;
        else if (state.EmailOpen) state.Email = state.Account;
        // The last method is named only when it can actually be resumed. Otherwise the generic
        // text is shown.
        string method = state.EmailOpen || state.GoogleMethod ? state.Method : string.Empty;
        state.Write(() => method == "google"
            ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.session.expired.google", "Your session ended. You signed in with Google last time.")
            : method == "password"
            ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.session.expired.password", "Your session ended. You signed in with your email and password last time.")
            : ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.session.expired", "Your session ended. Sign in again."));
    }

    // Survives a deliberate sign-out without clearing Remember me.
    public static bool StayedSignedOut { get { return Read("signedOut") == "1"; } }
    /// <summary>
    /// Stored as "1". Any other value, or none, reads as not signed out.
    /// </summary>
    public static void MarkSignedOut() { Write("signedOut", "1"); }
    public static void ClearSignedOut() { Delete("signedOut"); }

}
