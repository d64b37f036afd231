/*
 * Checks the queue that runs sign-in calls one at a time. A newer sign-in overtakes an older one
 * still in flight, and a turn that cannot start within the bound fails without running. A sign-in
 * that returns an empty uid calls the sign-out action given to the constructor. ExpectedUid holds
 * the uid of the sign-in that won, or null after a failed one.
 */
using System.Threading.Tasks;

public class FirebaseSignInQueueTests
{
    [Fact]
    public async Task A_sign_in_overtaken_by_a_newer_one_is_discarded_and_fails()
    {
        var queue = new FirebaseSignInQueue(() => { });
        var first = new TaskCompletionSource<string>();
        string discarded = null;
        Task older = queue.Run(() => first.Task, uid => discarded = uid);
        Task newer = queue.Run(() => Task.FromResult("new-uid"));

        // The older sign-in finishes only after the newer one was queued, so its uid goes to the
        // discard callback and its task fails instead of setting ExpectedUid.
        first.SetResult("old-uid");

        Assert.Equal("ui.frontdoor.auth.failed", (await Assert.ThrowsAsync<FirebaseAuthService.AuthFailure>(() => older)).Key);
        Assert.Equal("old-uid", discarded);
        await newer;
        Assert.Equal("new-uid", queue.ExpectedUid);
    }

    [Fact]
    public async Task A_turn_that_waits_past_the_bound_never_runs_its_call()
    {
        // The second constructor argument completes at once, so the waiting turn reaches its bound
        // while the first turn is still held open.
        var queue = new FirebaseSignInQueue(() => { }, () => Task.CompletedTask);
        var hold = new TaskCompletionSource<bool>();
        Task busy = queue.RunExclusive(() => hold.Task);
        bool ran = false;

        Task late = queue.RunExclusive(() => { ran = true; return Task.CompletedTask; });

        Assert.Equal("ui.frontdoor.auth.network", (await Assert.ThrowsAsync<FirebaseAuthService.AuthFailure>(() => late)).Key);
        Assert.False(ran);
        hold.SetResult(true);
        await busy;
    }

    [Fact]
    public async Task A_sign_in_that_yields_no_uid_signs_out_and_ends_the_session()
    {
        int signOuts = 0;
        var queue = new FirebaseSignInQueue(() => signOuts++);

        var failure = await Assert.ThrowsAsync<FirebaseAuthService.AuthFailure>(() => queue.Run(() => Task.FromResult("")));

        Assert.Equal("ui.frontdoor.session.ended", failure.Key);
        Assert.Equal(1, signOuts);
        Assert.Null(queue.ExpectedUid);
    }
}
