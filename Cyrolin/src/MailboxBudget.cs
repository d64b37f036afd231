/*
 * Maps a plan name to a VIP tier from 0 to 3 by its prefix, and that tier indexes fixed tables of
 * item, gold and daily-mail limits.
 */
using System;

public static class MailboxBudget
{
    public static int Tier(string plan)
    {
        if (string.IsNullOrEmpty(plan)) return 0;
        if (plan.StartsWith("Platinum")) return 3;
        if (plan.StartsWith("Gold")) return 2;
        if (plan.StartsWith("Silver")) return 1;
        return 0;
    }

    public static int Items(int tier) => new[] { 1, 2, 4, 6 }[tier];
    public static int Gold(int tier) => new[] { 0, 50000, 250000, 1000000 }[tier];
    public static int Daily(int tier) => new[] { 2, 5, 10, 20 }[tier];

    public static int Fee(int gold)
    {
        if (gold <= 0) return 0;
        // One percent of the gold, rounded up, kept between 10 and 5000: 250 gold gives 3, which
        // is raised to 10.
        return Math.Min(5000, Math.Max(10, (int)((gold + 99L) / 100L)));
    }
}
