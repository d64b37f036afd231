/*
 * Checks the guest-session rules. These cover recognising the server's guest refusals, refusing a
 * guest start when remote data forbids it, and deciding whether a late guest id is new or a
 * session may resume. They also cover the flow that links a guest to a Google account. That flow
 * takes delegates for the owner check, the same-guest check, the link call and a confirmation
 * read, plus a FirebaseSignInQueue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase;
using Firebase.Auth;

public class GuestSessionRulesTests
{
    [Theory]
    [InlineData("#Error#: Guest play is closed. Sign in with Google.", "ui.frontdoor.guest.closed")]
    [InlineData("  Too many guest accounts here. Sign in with Google. ", "ui.frontdoor.guest.limit")]
    [InlineData("guest play is closed. sign in with google.", null)]
    [InlineData(null, null)]
    public void A_guest_refusal_is_known_only_by_its_exact_server_text(string reply, string key)
    {
        // An "#Error#: " prefix and outer spaces are allowed, but the text is otherwise matched
        // exactly, so a lower-case copy maps to no key.
        Assert.Equal(key, GuestSessionRules.GuestRefusalKey(reply));
    }

    [Fact]
    public void A_closed_guest_door_never_signs_in_and_fails_with_the_closed_key()
    {
        int calls = 0;
        Func<Task> signIn = () => { calls++; return Task.CompletedTask; };

        var closed = GuestSessionRules.StartGuest(new List<RemoteData> { new RemoteData { guest_play_allowed = false } }, signIn);
        // The faulted task wraps the AuthFailure, so the key is read from InnerException.
        Assert.Equal("ui.frontdoor.guest.closed", ((FirebaseAuthService.AuthFailure)closed.Exception.InnerException).Key);
        // An empty remote list also faults, and neither refusal calls signIn.
        Assert.True(GuestSessionRules.StartGuest(new List<RemoteData>(), signIn).IsFaulted);
        Assert.Equal(0, calls);

        GuestSessionRules.StartGuest(new List<RemoteData> { new RemoteData { guest_play_allowed = true } }, signIn);
        Assert.Equal(1, calls);
    }

    [Theory]
    [InlineData("b", "a", "b", true, true)]
    [InlineData("a", "a", "a", true, false)]
    [InlineData("b", "a", "c", true, false)]
    [InlineData("b", "a", "b", false, false)]
    [InlineData("", null, "", true, false)]
    public void A_new_guest_is_a_changed_current_anonymous_id(string late, string before, string current, bool anonymous, bool isNew)
    {
        // A late id counts as new only when it equals the current id, differs from the id before,
        // and belongs to an anonymous user. An empty late id with a null id before is not new.
        Assert.Equal(isNew, GuestSessionRules.IsNewGuest(late, before, current, anonymous));
    }

    [Theory]
    [InlineData(true, null, false, true)]
    [InlineData(false, "a@b.c", true, true)]
    [InlineData(false, "a@b.c", false, false)]
    [InlineData(false, "", true, false)]
    public void Guests_always_resume_and_accounts_only_when_remembered_with_an_email(bool anonymous, string email, bool remember, bool resume)
    {
        // Anonymous users resume regardless; an account needs both a non-empty email and remember
        // set.
        Assert.Equal(resume, GuestSessionRules.ResumeAllowed(anonymous, email, remember));
    }

    // answer "throw" makes the owner check fail; linkError "used" makes the link report the
    // credential as already in use.
    [Theory]
    [InlineData("throw", true, null, false, "ui.frontdoor.guest.link.check.failed", false)]
    [InlineData(GuestSessionRules.LinkTaken, true, null, false, "ui.frontdoor.guest.google.used", false)]
    [InlineData("maybe", true, null, false, "ui.frontdoor.guest.link.check.failed", false)]
    [InlineData(GuestSessionRules.LinkFree, false, null, false, "ui.frontdoor.session.ended", false)]
    [InlineData(GuestSessionRules.LinkFree, true, null, false, null, true)]
    [InlineData(GuestSessionRules.LinkDone, true, null, true, null, false)]
    [InlineData(GuestSessionRules.LinkDone, true, null, false, "ui.frontdoor.guest.link.check.failed", false)]
    [InlineData(GuestSessionRules.LinkFree, true, "used", true, null, true)]
    [InlineData(GuestSessionRules.LinkFree, true, "used", false, "ui.frontdoor.guest.google.used", true)]
    public async Task Linking_a_guest_follows_the_owner_check_and_confirms_lost_replies(
        string answer, bool sameGuest, string linkError, bool linkedAlready, string failureKey, bool linked)
    {
        // The link delegate records whether it ran and, when linkError is set, fails with the
        // credential-in-use Firebase error. The fourth delegate answers whether the account
        // already shows as linked.
        bool linkCalled = false;
        Task task = GuestSessionRules.LinkGuestAsync(
            () => answer == "throw" ? Task.FromException<string>(new Exception("offline")) : Task.FromResult(answer),
            () => sameGuest,
            () =>
            {
                linkCalled = true;
                return linkError == null ? Task.CompletedTask
                    : Task.FromException(new FirebaseException((int)AuthError.CredentialAlreadyInUse, "in use"));
            },
            () => Task.FromResult(linkedAlready),
            new FirebaseSignInQueue(() => { }));

        // Success rows await the task; the other rows must fail with the given AuthFailure key.
        if (failureKey == null) await task;
        else Assert.Equal(failureKey, (await Assert.ThrowsAsync<FirebaseAuthService.AuthFailure>(() => task)).Key);
        // An owner check that throws or gives an unknown answer fails without linking, and a taken
        // answer fails as used. A free answer for a different guest ends the session. A done
        // answer, or an in-use reply to the link, counts as success only when the confirmation
        // shows the link.
        Assert.Equal(linked, linkCalled);
    }
}
