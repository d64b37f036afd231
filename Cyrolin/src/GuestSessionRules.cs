/*
 * Decision helpers for guest (anonymous) sessions and for linking a guest to a Google account,
 * plus a tracker for link attempts. The static methods decide sign-out and resume, read whether
 * guest play is offered from the first remote feed entry, map server refusal text to UI keys, and
 * compare a Google ID token's subject with a provider user id. LinkGuestAsync checks ownership
 * first, then, inside the sign-in queue's exclusive section, links or confirms an earlier link,
 * turning each failure into an AuthFailure carrying a UI key. GuestGoogleLinkAttempts uses a
 * generation counter so only the latest browser attempt can deliver a token or start the backend
 * step.
 */
using System;
using System.Threading.Tasks;
using Assets.SimpleSignIn.Google.Scripts;
using Newtonsoft.Json.Linq;

public static class GuestSessionRules
{
    public const string GuestMethod = "guest";
    public const string LinkFree =
        "guest-link-free", LinkTaken = "guest-link-taken", LinkDone = "guest-link-done";
    /// <summary>
    /// Guests may sign out only on an explicit leave; non-anonymous sessions always may.
    /// </summary>
    public static bool MaySignOut(bool anonymous, bool explicitLeave) =>
        !anonymous || explicitLeave;
    /// <summary>
    /// Guests always resume; others need the remember flag and a non-empty email.
    /// </summary>
    public static bool ResumeAllowed(bool anonymous, string email, bool remember) =>
        anonymous || (remember && !string.IsNullOrEmpty(email));

    // Snapshot only; the server remains the enforcement authority.
    public static bool GuestPlayAllowed(System.Collections.Generic.IList<RemoteData> feed) =>
        feed != null && feed.Count > 0 && feed[0] != null && feed[0].guest_play_allowed;
    /// <summary>
    /// When guest play is closed, signIn is not called and a faulted task is returned, so the
    /// failure surfaces when the caller awaits.
    /// </summary>
    public static Task StartGuest(System.Collections.Generic.IList<RemoteData> feed,
        Func<Task> signIn) =>
        GuestPlayAllowed(feed)
            ? signIn()
            : Task.FromException(new FirebaseAuthService.AuthFailure(
                "ui.frontdoor.guest.closed", null));

    /// <summary>
    /// True only when the late id is set, differs from the earlier id, matches the current one, and
    /// the current session is anonymous.
    /// </summary>
    public static bool IsNewGuest(string late, string before, string current,
        bool currentAnonymous) =>
        !string.IsNullOrEmpty(late) && late != before && late == current && currentAnonymous;

    public static string GuestRefusalKey(string reply)
    {
        // A null reply becomes empty and maps to null; an "#Error#" prefix and any following
        // colons or spaces are stripped before the exact ordinal comparisons.
        string n = (reply ?? "").Trim();
        if (n.StartsWith("#Error#", StringComparison.Ordinal))
            n = n.Substring("#Error#".Length).TrimStart(':', ' ').Trim();
        if (n.Equals("Guest play is closed. Sign in with Google.",
            StringComparison.Ordinal)) return "ui.frontdoor.guest.closed";
        if (n.Equals("Too many guest accounts here. Sign in with Google.",
            StringComparison.Ordinal)) return "ui.frontdoor.guest.limit";
        return null;
    }
    public static bool IsGuestExchangeRefusal(string reply)
        => GuestRefusalKey(reply) != null;
    /// <summary>
    /// The token's payload is parsed as JSON and its "sub" claim compared ordinally with the
    /// provider user id; other providers never match.
    /// </summary>
    public static bool MatchesSelectedGoogleAccount(
        string googleIdToken, string providerId, string providerUserId) =>
        providerId == "google.com" && !string.IsNullOrEmpty(providerUserId) &&
        string.Equals(
            (string)JObject.Parse(new JWT(googleIdToken).Payload)["sub"],
            providerUserId, StringComparison.Ordinal);
    public static async Task LinkGuestAsync(
        Func<Task<string>> ownerCheck,
        Func<bool> sameGuest,
        Func<Task> link,
        Func<Task<bool>> linkedAlready,
        FirebaseSignInQueue queue)
    {
        string answer;
        try { answer = await ownerCheck(); }
        catch (Exception error)
        {
            throw new FirebaseAuthService.AuthFailure(
                "ui.frontdoor.guest.link.check.failed", error);
        }
        // Any answer outside LinkTaken, LinkFree and LinkDone is treated as a failed check.
        if (answer == LinkTaken)
            throw new FirebaseAuthService.AuthFailure(
                "ui.frontdoor.guest.google.used", null);
        if (answer != LinkFree && answer != LinkDone)
            throw new FirebaseAuthService.AuthFailure(
                "ui.frontdoor.guest.link.check.failed", null);
        await queue.RunExclusive(async () =>
        {
            // Checked inside the exclusive section so that a session change between the ownership
            // check and the link aborts the link.
            if (!sameGuest())
                throw new FirebaseAuthService.AuthFailure(
                    "ui.frontdoor.session.ended", null);

            // A lost response may mean success; learn the durable result
            // before showing conflict/failure copy. Already linked -> no-op.
            if (answer == LinkDone)
            {
                if (await confirmed()) return;
                throw new FirebaseAuthService.AuthFailure(
                    "ui.frontdoor.guest.link.check.failed", null);
            }
            try { await link(); }
            catch (Exception error)
            {
                // A "google used" key may follow a link that committed before its response was
                // lost, so the durable state is confirmed before reporting the conflict.
                string key = FirebaseAuthService.LinkKey(error);
                if (key == "ui.frontdoor.guest.google.used" && await confirmed())
                    return; // lost response after commit; say nothing scary.
                throw new FirebaseAuthService.AuthFailure(key, error);
            }
        });
        // Turns any error from linkedAlready into a check-failed AuthFailure.
        async Task<bool> confirmed()
        {
            try { return await linkedAlready(); }
            catch (Exception error)
            {
                throw new FirebaseAuthService.AuthFailure(
                    "ui.frontdoor.guest.link.check.failed", error);
            }
        }
    }
}

internal sealed class GuestGoogleLinkAttempts
{
    /// <summary>
    /// Each TryBegin increments this; an attempt number that differs from it is stale and rejected.
    /// </summary>
    int generation;
    bool browserWaiting;
    bool backendInFlight;
    System.Threading.Tasks.TaskCompletionSource<string> browser;
    public bool TryBegin(
        System.Action cancelBrowser,
        out int attempt,
        out System.Threading.Tasks.TaskCompletionSource<string> token)
    {
        attempt = 0; token = null;
        // No new attempt starts while a backend step is running.
        if (backendInFlight) return false;
        // A pending browser wait is cancelled both through its completion source and through the
        // caller's cancel callback.
        if (browserWaiting)
        {
            browserWaiting = false;
            browser?.TrySetCanceled();
            browser = null;
            cancelBrowser();
        }
        attempt = ++generation;
        // Continuations run asynchronously, so awaiting code does not run inline inside
        // TrySetResult or TrySetException.
        token = browser =
            new System.Threading.Tasks.TaskCompletionSource<string>(
                System.Threading.Tasks.TaskCreationOptions
                    .RunContinuationsAsynchronously);
        browserWaiting = true;
        return true;
    }
    public bool Accepts(int attempt) => attempt == generation;
    public bool TryDeliverToken(
        int attempt, bool ok, TokenResponse response, string error)
    {
        // Each attempt delivers at most once: clearing browserWaiting makes a second delivery
        // return false. Example: attempts 1 and 2 start, then a late token for 1 arrives and is
        // rejected.
        if (attempt != generation || !browserWaiting) return false;
        var completion = browser;
        browserWaiting = false;
        browser = null;
        if (ok && !string.IsNullOrEmpty(response?.IdToken))
            completion.TrySetResult(response.IdToken);
        else
            completion.TrySetException(
                new Exception(error ?? "no Google ID token"));
        return true;
    }
    public bool TryBeginBackend(int attempt)
    {
        // The backend step starts once and only for the current attempt, ending its browser wait.
        if (attempt != generation || backendInFlight) return false;
        backendInFlight = true;
        browserWaiting = false;
        browser = null;
        return true;
    }
    public void End(int attempt)
    {
        // End for a stale attempt is ignored so it cannot clear a newer attempt's flags.
        if (attempt != generation) return;
        backendInFlight = false;
        browserWaiting = false;
        browser = null;
    }
}
