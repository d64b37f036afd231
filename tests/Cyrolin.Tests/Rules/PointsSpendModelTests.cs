/// <summary>
/// Checks PointsSpendModel, which holds pending level and rebirth points per stat until a save.
/// Each Set call is clamped to what its pool has left. BeginSave and CompleteSave or CheckTimedOut
/// move the model between Saving and Idle, and a rejected save trims pending points to the fresh
/// pool sizes.
/// </summary>
public class PointsSpendModelTests
{
    [Fact]
    public void Pending_points_stay_within_what_the_other_stats_leave_of_their_own_pool()
    {
        var model = new PointsSpendModel();
        // The level pool is 10, so stat 0 gets all 6 it asks for.
        Assert.Equal(6, model.SetPendingLevel(0, 6, 10));
        // Stat 1 asks for 7, but stat 0 already holds 6, so only 4 of the 10 remain.
        Assert.Equal(4, model.SetPendingLevel(1, 7, 10));
        // A negative request clamps to 0.
        Assert.Equal(0, model.SetPendingLevel(2, -3, 10));
        // The rebirth pool is separate, so 7 fit despite the 10 level points pending.
        Assert.Equal(7, model.SetPendingRebirth(1, 7, 10));
        // Stat 8 is in range, but the level pool is already spent (6 + 4).
        Assert.Equal(0, model.SetPendingLevel(8, 5, 10));
        // Index -1 is refused and gets 0.
        Assert.Equal(0, model.SetPendingLevel(-1, 5, 10));
        // Stat 1 holds 4 level points plus 7 rebirth points.
        Assert.Equal(11, model.TotalPending(1));

        model.BuildCommandArrays(out int[] level, out int[] rebirth);
        // Both arrays have nine entries, one per stat index 0 to 8.
        Assert.Equal(new[] { 6, 4, 0, 0, 0, 0, 0, 0, 0 }, level);
        Assert.Equal(new[] { 0, 7, 0, 0, 0, 0, 0, 0, 0 }, rebirth);
    }

    [Theory]
    [InlineData(600, 400, false)]
    [InlineData(600, 401, true)]
    public void Only_a_spend_above_a_thousand_points_across_both_pools_asks_for_confirmation(int level, int rebirth, bool confirm)
    {
        var model = new PointsSpendModel();
        model.AddAllLevel(0, level);
        model.AddAllRebirth(3, rebirth);
        // 600 + 400 = 1000 does not need confirmation; 1001 does.
        Assert.Equal(confirm, model.NeedsConfirm());
    }

    [Fact]
    public void A_rejected_save_cuts_the_pending_points_into_the_fresh_pool_and_an_accepted_one_clears_them()
    {
        var model = new PointsSpendModel();
        model.SetPendingLevel(0, 6, 10);
        model.SetPendingLevel(1, 4, 10);
        model.SetPendingRebirth(2, 3, 3);
        model.BeginSave(0f);

        // The fresh pools of 10 and 3 fit all pending points, so the failed save keeps them
        // unchanged and the state returns to Idle.
        model.CompleteSave(false, 10, 3);
        Assert.Equal(SpendModelState.Idle, model.State);
        Assert.Equal((6, 4, 3), (model.PendingLevel(0), model.PendingLevel(1), model.PendingRebirth(2)));
        model.CompleteSave(false, 5, 3);
        // A level pool of 5 cuts the 10 pending level points to 5 in total; only the sum is
        // asserted, not the split.
        Assert.Equal(5, model.PendingLevel(0) + model.PendingLevel(1));
        Assert.Equal(3, model.PendingRebirth(2));

        model.CompleteSave(true, 5, 3);
        Assert.False(model.HasPending());
    }

    [Fact]
    public void A_save_without_an_answer_times_out_after_ten_seconds_and_keeps_the_pending_points()
    {
        var model = new PointsSpendModel();
        model.SetPendingLevel(0, 2, 2);
        // Nothing is saving yet, so no timeout is reported however late it is.
        Assert.False(model.CheckTimedOut(100f));
        model.BeginSave(5f);
        Assert.False(model.CheckTimedOut(14.9f));
        Assert.Equal(SpendModelState.Saving, model.State);
        // BeginSave at 5 gives a deadline of 15. 14.9 is still saving, and 15 itself counts as
        // timed out.
        Assert.True(model.CheckTimedOut(15f));
        Assert.Equal(SpendModelState.Idle, model.State);
        Assert.Equal(2, model.PendingLevel(0));
    }

    [Fact]
    public void The_preview_adds_the_stats_pending_points_before_the_stat_formula()
    {
        var model = new PointsSpendModel();
        model.SetPendingLevel(5, 3, 10);
        model.SetPendingRebirth(5, 2, 10);
        var inputs = new StatAllocation.StatTotalInputs { levelPoints = 10, trainingDivisorPerLevel = 5f };
        // Defence points weigh 4: (10 + 3 + 2) * 4.
        Assert.Equal(60f, model.PreviewTotal(5, inputs));
        // Stat 4 has no pending points and gives 10 from the same inputs.
        Assert.Equal(10f, model.PreviewTotal(4, inputs));
    }
}
