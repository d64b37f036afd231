using System;

/// <summary>
/// Sequential Craft All submission: one attempt in flight, bounded by an optional overall limit.
/// </summary>
internal sealed class CraftingMaxBatch
{
    private int? remaining;

    public bool Ready { get; private set; } = true;
    public int InFlight { get; private set; }

    public void LimitTo(int amount) => remaining = amount;

    public bool TrySend(int affordable, int limit, Action<int> send)
    {
        // No overall limit means no cap; e.g. remaining 5, affordable 12, limit 10 sends 5.
        int actual = Math.Min(remaining == null ? int.MaxValue : remaining.Value, Math.Min(affordable, limit));
        // Refusing while not Ready keeps one batch in flight.
        if (!Ready || actual < 1) return false;
        InFlight = actual;
        Ready = false;
        send(actual);
        return true;
    }

    public bool Accept(bool accepted)
    {
        // A rejected or empty result leaves Ready false, so nothing more is sent.
        Ready = InFlight > 0 && accepted;
        if (Ready && remaining != null) remaining -= InFlight;
        InFlight = 0;
        return Ready;
    }

    /// <summary>
    /// Sums the fixed number of count fields. Any malformed value yields zero.
    /// </summary>
    public static int CountAttempts(string[] counts, int expectedValues = 2)
    {
        if (counts == null || counts.Length != expectedValues) return 0;
        // Summed as long so large counts cannot wrap; totals past int range yield zero.
        long total = 0;
        foreach (string value in counts)
        {
            int count;
            if (!int.TryParse(value, out count) || count < 0) return 0;
            total += count;
        }
        if (total > int.MaxValue) return 0;
        return (int)total;
    }

    public void Cancel()
    {
        Ready = false;
        InFlight = 0;
    }
}
