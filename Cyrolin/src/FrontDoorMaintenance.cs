/*
 * Tracks, per ObjectHelper, whether the server's login policy has closed the front door, and
 * retries until it reopens. ApplyStartup and CheckRefusal feed policy data into SetGate.
 * KeepChecking then starts at most one AutoRetry coroutine, which waits a FrontDoorRetry backoff
 * and runs RetryRoutine while Blocks stays true. RetryRoutine re-downloads all startup data until
 * a startup response has allowed login, and after that it re-reads only the policy. The pending,
 * auto and retryAt flags keep manual and automatic retries apart and feed the countdown.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

public static class FrontDoorMaintenance
{
    private sealed class State
    {
        public bool closed;
        public bool pending;
        public bool startupReady;
        public bool auto;
        public float retryAt;
        public string message;
        public int attempts;
    }
    private static readonly ConditionalWeakTable<ObjectHelper, State> states = new ConditionalWeakTable<ObjectHelper, State>();
    private const string StandardUpdateMessage = "Server update. Back in about 10 minutes.";

    public static bool Blocks(ObjectHelper owner)
    {
        // A null server manager counts as not connected, so a closed gate still blocks in that
        // case.
        return states.GetOrCreateValue(owner).closed && !DevBypass(owner)
            // A server already signed in is not the public login screen and must not be logged out.
            && (owner._ServerNetworkManager == null || !owner._ServerNetworkManager.is_connected);
    }

    private static bool DevBypass(ObjectHelper owner)
    {
        return false;
    }

    public static string Message(ObjectHelper owner)
    {
        string supplied = states.GetOrCreateValue(owner).message;
        // An empty or whitespace message falls back to the generic login-server text. The standard
        // update text is swapped for its localized form, and any other server text is shown as
        // sent.
        if (string.IsNullOrWhiteSpace(supplied)) return FrontDoorSource.L("error.loginserver.down", "The login server is unavailable.");
        return string.Equals(supplied, StandardUpdateMessage, StringComparison.Ordinal)
            ? FrontDoorSource.L("ui.frontdoor.maintenance.server.update", StandardUpdateMessage)
            : supplied;
    }

    public static bool Pending(ObjectHelper owner)
    {
        return states.GetOrCreateValue(owner).pending;
    }

    public static bool Retried(ObjectHelper owner)
    {
        return states.GetOrCreateValue(owner).attempts > 0;
    }

    public static string StatusKey(bool pending, bool retried)
    {
        if (pending)
        {
            return "ui.frontdoor.maintenance.checking";
        }

        // Returns null when the gate is neither pending nor retried, so no status line is shown.
        return retried ? "ui.frontdoor.maintenance.still" : null;
    }

    public static string RetryIn(ObjectHelper owner)
    {
        State state = states.GetOrCreateValue(owner);
        // Returns empty while a retry runs or once the deadline has passed. Otherwise it asks
        // FrontDoorRetry for a countdown to retryAt.
        return state.pending || state.retryAt <= Time.realtimeSinceStartup ? "" : FrontDoorRetry.Countdown(state.retryAt);
    }

    public static bool ApplyStartup(ObjectHelper owner, RemoteData data)
    {
        State state = states.GetOrCreateValue(owner);
        FrontDoorVersion.Apply(owner, data, Application.version);
        owner.LoginForm.GuestAllowed = data.guest_play_allowed;
        SetGate(state, data);
        // This is OR-assigned, so a later closed response never clears startupReady. Once it is
        // set, RetryRoutine switches to policy-only checks.
        state.startupReady |= data.global_login_allowed;
        KeepChecking(owner, state);
        return data.global_login_allowed || DevBypass(owner);
    }

    private static void SetGate(State state, RemoteData data)
    {
        state.closed = !data.global_login_allowed;
        state.message = data.global_login_message;
    }

    // Used by sign-in attempts and Retry. A malformed policy response keeps the gate closed.
    public static IEnumerator CheckRefusal(ObjectHelper owner, Func<bool> owns)
    {
        return ReadPolicy(owner, owns, data =>
        {
            State state = states.GetOrCreateValue(owner);
            SetGate(state, data);
            KeepChecking(owner, state);
        });
    }

    public static IEnumerator ReadPolicy(ObjectHelper owner, Func<bool> owns, Action<RemoteData> use)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(owner._endpoint_base + "/download.php?v=" + Application.version))
        {
            request.timeout = 15;
            yield return request.SendWebRequest();
            // A failed request, or a caller that no longer owns it, applies nothing, and the gate
            // keeps its previous state.
            if (!owns() || request.result != UnityWebRequest.Result.Success) yield break;
            // LoadDataFromXML can throw on malformed XML. An unhandled exception would escape the
            // coroutine and leave Blocks(owner) true forever, freezing login with no retry path.
            System.Collections.Generic.List<RemoteData> data = null;
            try { data = owner.LoadDataFromXML(request.downloadHandler.text); }
            catch (Exception) { }
            // Only the first record is used. An empty list or a null first entry leaves the state
            // untouched.
            if (data != null && data.Count > 0 && data[0] != null) use(data[0]);
        }
    }

    private static void KeepChecking(ObjectHelper owner, State state)
    {
        // Returns early when a loop already runs, the gate is open, or the owner is inactive and
        // cannot host the coroutine.
        if (state.auto || !Blocks(owner) || !owner.isActiveAndEnabled) return;
        state.auto = true;
        owner.StartCoroutine(AutoRetry(owner, state));
    }

    private static IEnumerator AutoRetry(ObjectHelper owner, State state)
    {
        try
        {
            for (int attempt = 0; owner != null && Blocks(owner); attempt++)
            {
                state.retryAt = Time.realtimeSinceStartup + FrontDoorRetry.Delay(attempt);
                while (owner != null && Blocks(owner) && Time.realtimeSinceStartup < state.retryAt) yield return null;
                state.retryAt = 0;
                // The refresh is skipped while a manual Retry is pending, so two refreshes never
                // overlap. The loop then re-checks Blocks and waits the next, longer delay.
                if (owner != null && Blocks(owner) && !state.pending) yield return RetryRoutine(owner);
            }
        }
        finally
        {
            // Cleared in finally so that KeepChecking can start a new loop and the countdown stops
            // showing.
            state.auto = false;
            state.retryAt = 0;
        }
    }

    public static void ContinueDownload(ObjectHelper owner, int attempt)
    {
        if (!Pending(owner) && owner.isActiveAndEnabled) owner.StartCoroutine(owner.DownloadData(attempt));
    }

    public static void Retry(ObjectHelper owner)
    {
        if (!Blocks(owner) || Pending(owner)) return;
        owner.StartCoroutine(RetryRoutine(owner));
    }

    private static IEnumerator RetryRoutine(ObjectHelper owner)
    {
        State state = states.GetOrCreateValue(owner);
        // Both fields are set before the first yield, so Pending and Retried report the retry at
        // once. The finally block clears pending when the routine ends or throws.
        state.pending = true;
        state.attempts++;
        try
        {
            // Until startup data has been read, retry the full download rather than the policy alone.
            if (!state.startupReady)
            {
                yield return owner.DownloadData(0);
            }
            else
            {
                yield return CheckRefusal(owner, () => owner != null);
                // Only a reopened gate reorders the menu and re-enables the login form.
                if (!Blocks(owner)) { owner.re_order_login_menu(); owner.LoginForm.Enabled = true; }
            }
        }
        finally { state.pending = false; }
    }
}
