/*
 * Decides whether a client update is recommended or required, and opens the update path. Apply
 * compares the numeric client version with the server's recommended build and client_min. A higher
 * minimum, or a refusal through Require, makes the update required and overrides a Later
 * dismissal. Only the recommended flag is kept per owner; the other flags are static and shared.
 * While a minimum is enforced, one Recheck coroutine re-reads the policy with backoff.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

public static class FrontDoorVersion
{
    private sealed class State { public bool recommended; }
    private static readonly ConditionalWeakTable<ObjectHelper, State> states = new ConditionalWeakTable<ObjectHelper, State>();
    private static bool dismissed;
    // Set from a client_min the server returned; false when that minimum is no higher than our client.
    private static bool minimum;
    // Set by Require when the login endpoint refused this client.
    private static bool refused;
    // Only one re-check loop runs at a time.
    private static bool checking;
    private static string servedUrl;

    // A required update stays visible even after an earlier dismissal.
    public static bool Required(ObjectHelper owner) { return minimum || refused; }
    public static bool Visible(ObjectHelper owner)
    { return Required(owner) || (!dismissed && states.GetOrCreateValue(owner).recommended); }

    public static void Apply(ObjectHelper owner, RemoteData data, string ownVersion)
    {
        State state = states.GetOrCreateValue(owner);
        state.recommended = false;
        servedUrl = data.client_update_url;
        int own;
        // A non-numeric version leaves the update unrecommended and skips the client_min check.
        if (!int.TryParse(ownVersion, out own)) return;
        // The flag tells RecommendedClientBuild whether this is a Windows player. For example, if
        // it returns 125 and own is 120, recommended becomes true.
        state.recommended = own < data.RecommendedClientBuild(Application.platform == RuntimePlatform.WindowsPlayer);
        ApplyMinimum(owner, data, own);
    }

    // Its own enforcement flag, fed from a client_min the server has returned.
    internal static void ApplyMinimum(ObjectHelper owner, RemoteData data, int own)
    {
        int floor;
        // An unparsable client_min keeps the previous minimum. For example, a floor of 130 with
        // own 128 requires an update, while own 130 does not.
        if (int.TryParse(data.client_min, out floor)) {
            minimum = own < floor;
            servedUrl = data.client_update_url;
        }
        KeepChecking(owner);
    }

    public static void Require(ObjectHelper owner) { refused = true; }

    // One re-check loop at a time, backed off so the server is not hammered.
    private static void KeepChecking(ObjectHelper owner)
    {
        // The loop starts only while a minimum is enforced, so a recommended-only update is never
        // rechecked. It also needs an active owner to host the coroutine.
        if (checking || !minimum || owner == null || !owner.isActiveAndEnabled) return;
        checking = true;
        owner.StartCoroutine(Recheck(owner));
    }

    private static IEnumerator Recheck(ObjectHelper owner)
    {
        try
        {
            // Each pass waits the next backoff delay and then re-reads the policy. Apply, called
            // through RecheckCallback, refreshes minimum, and the loop ends once the floor no
            // longer exceeds the client.
            for (int attempt = 0; owner != null && minimum; attempt++)
            {
                float at = Time.realtimeSinceStartup + FrontDoorRetry.Delay(attempt);
                while (owner != null && minimum && Time.realtimeSinceStartup < at) yield return null;
                if (owner != null && minimum) yield return Reread(owner);
            }
        }
        finally { checking = false; }
    }

    private static IEnumerator Reread(ObjectHelper owner)
    {
        return FrontDoorMaintenance.ReadPolicy(owner, () => owner != null, RecheckCallback(owner, Application.version));
    }

    private static Action<RemoteData> RecheckCallback(ObjectHelper owner, string ownVersion)
    {
        return data => Apply(owner, data, ownVersion);
    }

    public static void Later(ObjectHelper owner) { if (!Required(owner)) dismissed = true; }

    public static string UpdateUrl(RuntimePlatform platform, string identifier, bool live, string served)
    {
        if (platform != RuntimePlatform.Android) return WindowsUrl;
        return "https://play.google.com/store/apps/details?id=com.example.game";
    }
    public static bool UsesPlay(bool playSupported, bool live) { return playSupported && live; }
    public const string WindowsUrl = "https://gamesite.example/dl/windows/";
    private const string WindowsDownloadPath = "/dl/windows";
    private static bool Live(ObjectHelper owner) { return owner.ConnectTo == ObjectHelper.connection_type.Live; }
    private static string UpdateUrl(ObjectHelper owner)
    { return UpdateUrl(Application.platform, Application.identifier, Live(owner), servedUrl); }

    public static void Update(ObjectHelper owner) { Update(owner, Store(owner)); }

    public static void Update(ObjectHelper owner, Action store)
    {
        if (!Visible(owner)) return;
        bool must = Required(owner);
        if (UsesPlay(FrontDoorPlayUpdate.Supported, Live(owner)))
        {
            owner.StartCoroutine(Update(must,
                FrontDoorPlayUpdate.Run,
                KeepNotice(owner, store)));
            return;
        }
        store();
    }

    // A consent refusal or a thrown session opens the Store once; Later keeps a recommended update banner hidden.
    internal static Action KeepNotice(ObjectHelper owner, Action store)
    {
        bool was = dismissed;
        Later(owner);
        return () =>
        {
            // dismissed was captured before Later so this fallback can restore it. If the in-app
            // flow succeeds, the fallback never runs and the banner stays dismissed.
            dismissed = was;
            store();
        };
    }

    private static Action Store(ObjectHelper owner)
    {
        return () => owner.GetComponentInParent<AOOlinksOfIntereset>(true).openURL(UpdateUrl(owner));
    }

    public static void Install(ObjectHelper owner, Action changed) { }

    // Runs the Play flow once; if it never started or failed, falls back to the Store.
    public static IEnumerator Update(bool must, Func<bool, Action<bool>, IEnumerator> play, Action store)
    {
        // While Busy is set, further calls return at once. The finally block clears it however the
        // flow ends.
        if (FrontDoorPlayUpdate.Busy) yield break;
        FrontDoorPlayUpdate.Busy = true;
        IEnumerator routine = null;
        try
        {
            bool started = false;
            try
            {
                // started becomes true only through the routine's callback. A throw here leaves
                // routine null, so the Store opens.
                routine = play(must, ok => started = ok);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[WARNING] Play in-app update failed: " + error.Message);
            }
            while (routine != null)
            {
                try
                {
                    // C# forbids yield return inside a try that has a catch, so each MoveNext is
                    // wrapped on its own and Current is yielded outside the try.
                    if (!routine.MoveNext()) break;
                }
                catch (Exception error)
                {
                    Debug.LogWarning("[WARNING] Play in-app update failed: " + error.Message);
                    started = false;
                    break;
                }
                yield return routine.Current;
            }
            // A false report, a throw, or a routine that ended without reporting all fall back to
            // the Store.
            if (!started) store();
        }
        finally
        {
            try
            {
                // Disposing the inner iterator lets its finally blocks run when this flow ends
                // before the inner one finished.
                IDisposable disposable = routine as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
            finally { FrontDoorPlayUpdate.Busy = false; }
        }
    }
}
