using System;
using System.Threading;
using System.Threading.Tasks;

// Process-wide turn-taking for Firebase authentication. The Auth singleton has one signed-in user,
// so two sign-in operations must never overlap. Each operation waits for the previous one (up to a
// bound); a successful one records its uid as the expected uid, and the first resume of a persisted
// session adopts its uid.

public sealed class FirebaseSignInQueue
{
    public string ExpectedUid { get; private set; }
    private readonly Action signOut;

    // Default time a turn waits for the previous one (seconds).
    public const double WaitSeconds = 25.0;
    private readonly Func<Task> bound;

    /// <summary>
    /// bound is the wait limit per turn; the default is a 25-second delay.
    /// </summary>
    public FirebaseSignInQueue(Action signOut, Func<Task> bound = null)
    {
        this.signOut = signOut;
        this.bound = bound ?? (() => Task.Delay(TimeSpan.FromSeconds(WaitSeconds)));
    }

    private int generation;
    /// <summary>
    /// previous is the tail of the chain; each new turn waits on it.
    /// </summary>
    private Task previous = Task.CompletedTask;
    private readonly object previousLock = new object();

    // Invalidates operations that were already started.
    public void Abandon() { Interlocked.Increment(ref generation); }

    // The first resume of a persisted session adopts its uid.
    public void Resumed(string uid) { if (ExpectedUid == null && !string.IsNullOrEmpty(uid)) ExpectedUid = uid; }

    public void SignedOut() => ExpectedUid = null;

    /// <summary>
    /// With no expected uid, any uid is accepted.
    /// </summary>
    public bool IsExpected(string uid) => ExpectedUid == null || ExpectedUid == uid;

    public Task Run(Func<Task<string>> call, Action<string> discardLate = null) {
        // Each Run takes a new generation, so starting a Run also makes every earlier queued or
        // running Run stale.
        var mine = Interlocked.Increment(ref generation);
        return RunExclusive(async () => {
            // A turn that went stale while waiting fails without touching Auth.
            if (Volatile.Read(ref generation) != mine) throw new FirebaseAuthService.AuthFailure("ui.frontdoor.auth.failed");
            var uid = await call();
            // The sign-in finished but was superseded, so its session is discarded or signed out.
            if (Volatile.Read(ref generation) != mine) {
                if (discardLate != null) discardLate(uid);
                else signOut();
                throw new FirebaseAuthService.AuthFailure("ui.frontdoor.auth.failed");
            }
            if (string.IsNullOrEmpty(uid)) {
                signOut();
                throw new FirebaseAuthService.AuthFailure("ui.frontdoor.session.ended");
            }
            ExpectedUid = uid;
        });
    }

    // Runs the call once the previous turn has finished.
    public Task RunExclusive(Func<Task> call)
    {
        Task before;
        var finished = new TaskCompletionSource<bool>();
        // The tail waits for both the earlier chain and this turn, so a turn that timed out still
        // holds later turns behind the one it gave up on.
        lock (previousLock)
        {
            before = previous;
            previous = Task.WhenAll(before, finished.Task);
        }
        return RunInTurn(before, finished, call);
    }

    private async Task RunInTurn(Task before, TaskCompletionSource<bool> finished, Func<Task> call)
    {
        try
        {
            // Waiting is limited by bound; on timeout the call never runs, and the network key is
            // reported.
            if (!before.IsCompleted && !ReferenceEquals(await Task.WhenAny(before, bound()), before))
                throw new FirebaseAuthService.AuthFailure("ui.frontdoor.auth.network");
            await call();
        }
        finally { finished.SetResult(true); }
    }
}
