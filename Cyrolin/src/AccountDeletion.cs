/*
 * Maps a back-key press to one named step from the visible screen and its dialogs, then carries
 * that step out. It also sends, and reads the replies of, the account-deletion request. Send
 * starts a coroutine that waits up to 15 real seconds for a Firebase ID token, posts it as JSON,
 * and hands done either the parsed reply or null.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Firebase.Auth;
using UnityEngine;
using UnityEngine.Networking;

public static class FrontDoorBackKey
{
    // The key a back press produces, or "" for one that leaves the screen
    // untouched.
    public static string Action(string state, bool popup, bool updateVisible, bool updateRequired, bool terms, bool emailOpen = false)
    {
        // An open popup or terms screen blocks every other case. The update dialog is checked
        // next, so it takes priority over the screen state. A required update gives no way back
        // from it.
        if (popup || terms)
        {
            return "";
        }

        if (updateVisible)
        {
            return updateRequired ? "" : "later";
        }

        switch (state)
        {
            case "register":
                return "login";

            case "google":
            case "manual":
                // With the email form open, the back press returns to the Google step; for
                // example, state "manual" with emailOpen true gives "google".
                return emailOpen ? "google" : "";

            case "servers":
                return "worlds";

            case "worlds":
                return "heroes";

            case "create":
            case "characters":
                return "close";

            default:
                return "";
        }
    }

    public static void Handle(FrontDoorSource source)
    {
        ObjectHelper helper = source.Owner;

        // The "google" case is enabled only when the email form is open for an account that is not
        // known.
        string action = Action(source.State, source.ConfirmationVisible, FrontDoorVersion.Visible(helper),
            FrontDoorVersion.Required(helper), source.TermsVisible,
            source.Form.EmailOpen && !source.Form.KnownAccount);

        switch (action)
        {
            case "later":
                FrontDoorVersion.Later(helper);
                break;

            case "login":
                source.Registration?.Back();
                break;

            case "google":
                if (source.Form.CanAct(helper))
                {
                    source.Form.BackToGoogle();
                }
                break;

            case "worlds":
                source.Back();
                break;

            case "heroes":
                if (source.CanNavigate)
                {
                    source.Creation.OpenSelection();
                }
                break;

            case "close":
                source.Creation.Close();
                break;
        }
    }
}

// Returns the date the deletion takes effect, or "" for a cancellation, or
// null when the request or its reply cannot be trusted.
public static class AccountDeletion
{
    public const string Path = "/auth/deletion.php";

    /// <summary>
    /// Matches a year-month-day date, optionally followed by a time. Callers keep only the first
    /// ten characters, which drop the time part.
    /// </summary>
    static readonly Regex Date = new Regex(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2})?$");

    public static string FromLogin(string[] reply)
    {
        // Field 13 of the login reply holds the date. A missing field and a malformed value both
        // give "", so the caller cannot tell the two apart.
        return reply != null && reply.Length > 13 && Date.IsMatch(reply[13]) ? reply[13].Substring(0, 10) : "";
    }

    /// <summary>
    /// JsonUtility needs the type to be serializable. It writes the field names as they stand as
    /// JSON keys, so renaming a field changes the request.
    /// </summary>
    [Serializable]
    struct Body
    {
        public string id_token;
        public string action;
    }

    public static string ParseReply(string reply)
    {
        if (reply == null || !reply.StartsWith("deletion,", StringComparison.Ordinal))
        {
            return null;
        }

        // "deletion," is nine characters long, so the rest of the reply starts at index 9. A reply
        // with only blanks after the prefix counts as a cancellation.
        string date = reply.Substring(9).Trim();

        if (date.Length == 0)
        {
            return "";
        }

        return Date.IsMatch(date) ? date.Substring(0, 10) : null;
    }

    public static bool InGame(ObjectHelper owner)
    {
        // Only a Firebase login has an ID token for Send to post, so every other login method
        // gives false.
        return owner != null && owner.login_method_used == ObjectHelper.login_type.firebase;
    }

    public static void Send(ObjectHelper owner, bool cancel, Action<string> done)
    {
        owner.StartCoroutine(SendRoutine(owner, cancel, done));
    }

    static IEnumerator SendRoutine(ObjectHelper owner, bool cancel, Action<string> done)
    {
        Task<string> idToken = FirebaseAuthService.GetIdTokenAsync(false);
        FirebaseAuthService.Observe(idToken);

        // Uses real time, so the wait is not affected by Time.timeScale. When the deadline passes,
        // the token task is left running and its result is ignored.
        float deadline = Time.realtimeSinceStartup + 15f;

        while (!idToken.IsCompleted && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }

        // A token that timed out, faulted or was cancelled ends the routine with null. No request
        // is sent.
        if (!idToken.IsCompleted || idToken.IsFaulted || idToken.IsCanceled)
        {
            done(null);
            yield break;
        }

        string body = JsonUtility.ToJson(new Body() { id_token = idToken.Result, action = cancel ? "cancel" : "request" });

        // TrimEnd avoids a double slash when the configured endpoint already ends with one.
        using (UnityWebRequest request = new UnityWebRequest(owner._endpoint_LoginServer.TrimEnd('/') + Path,
            UnityWebRequest.kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body))))
        {
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = 15;

            yield return request.SendWebRequest();

            // A transport failure and an unrecognised body both come out as null. The warning logs
            // the result and the body so the two cases can be told apart.
            string answer = request.result == UnityWebRequest.Result.Success ? ParseReply(request.downloadHandler.text) : null;

            if (answer == null)
            {
                Debug.LogWarning("[WARNING][AccountDeletion][Send] refused: " + request.result + " " + request.downloadHandler.text);
            }

            done(answer);
        }
    }
}
