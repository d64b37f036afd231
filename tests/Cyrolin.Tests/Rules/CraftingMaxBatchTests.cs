/*
 * CraftingMaxBatch lets one crafting batch be in flight at a time. TrySend hands a size to the
 * callback, and Accept records the server's answer before the next send may go. LimitTo sets an
 * overall count that accepted batches use up, and CountAttempts sums two count strings.
 */
using System.Collections.Generic;

public class CraftingMaxBatchTests
{
    /// <summary>
    /// The size sent is the least of the three values: 10, 3 and 5 in these rows.
    /// </summary>
    [Theory]
    [InlineData(null, 12, 10, 10)]
    [InlineData(null, 3, 10, 3)]
    [InlineData(5, 12, 10, 5)]
    public void A_batch_sends_the_least_of_the_limit_the_affordable_and_what_is_left(int? left, int affordable, int limit, int sent)
    {
        var batch = new CraftingMaxBatch();
        if (left != null) batch.LimitTo(left.Value);
        var sends = new List<int>();
        Assert.True(batch.TrySend(affordable, limit, sends.Add));
        Assert.Equal(new[] { sent }, sends);
    }

    [Fact]
    public void Only_one_batch_is_in_flight_and_a_rejected_one_stops_the_run()
    {
        var batch = new CraftingMaxBatch();
        var sends = new List<int>();
        Assert.True(batch.TrySend(4, 10, sends.Add));
        // A second send before Accept is refused and sends nothing. A rejected batch, reported by
        // Accept returning false, blocks every later send.
        Assert.False(batch.TrySend(4, 10, sends.Add));
        Assert.True(batch.Accept(true));
        Assert.True(batch.TrySend(4, 10, sends.Add));
        Assert.False(batch.Accept(false));
        Assert.False(batch.TrySend(4, 10, sends.Add));
        Assert.Equal(new[] { 4, 4 }, sends);
    }

    [Fact]
    public void An_overall_limit_is_used_up_by_accepted_batches()
    {
        var batch = new CraftingMaxBatch();
        batch.LimitTo(7);
        var sends = new List<int>();
        Assert.True(batch.TrySend(5, 10, sends.Add));
        batch.Accept(true);
        Assert.True(batch.TrySend(5, 10, sends.Add));
        batch.Accept(true);
        // A limit of 7 allows 5 and then the 2 left, then nothing, and with nothing affordable no
        // batch is sent.
        Assert.False(batch.TrySend(5, 10, sends.Add));
        Assert.False(new CraftingMaxBatch().TrySend(0, 10, sends.Add));
        Assert.Equal(new[] { 5, 2 }, sends);
    }

    /// <summary>
    /// A single field, a non-number, a negative value, a sum past int.MaxValue or a null array each
    /// give 0.
    /// </summary>
    [Theory]
    [InlineData(new[] { "3", "4" }, 7)]
    [InlineData(new[] { "3" }, 0)]
    [InlineData(new[] { "3", "x" }, 0)]
    [InlineData(new[] { "-1", "4" }, 0)]
    [InlineData(new[] { "2147483647", "1" }, 0)]
    [InlineData(null, 0)]
    public void Attempt_counts_sum_two_fields_and_any_malformed_value_gives_zero(string[] counts, int total)
    {
        Assert.Equal(total, CraftingMaxBatch.CountAttempts(counts));
    }
}
