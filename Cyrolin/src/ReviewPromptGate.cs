/// <summary>
/// Decides whether to show a review prompt. A missing manager always blocks, force overrides every
/// other rule, then a guided start, an earlier attempt this session and a review already done today
/// each skip in that order. Day strings are compared exactly.
/// </summary>
public static class ReviewPromptGate
{
    public enum Decision
    {
        Attempt,
        SkipManagerMissing,
        SkipAttemptedThisSession,
        SkipDoneToday,
        SkipGuidedStart
    }

    public static Decision Decide(bool force, bool managerReady, bool attemptedThisSession, string lastReviewDay, string todayDay, bool guidedStart)
    {
        if (!managerReady) return Decision.SkipManagerMissing;
        if (force) return Decision.Attempt;
        if (guidedStart) return Decision.SkipGuidedStart;
        if (attemptedThisSession) return Decision.SkipAttemptedThisSession;
        if (lastReviewDay == todayDay) return Decision.SkipDoneToday;
        return Decision.Attempt;
    }
}
