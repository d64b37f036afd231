/*
 * Serializable per-character daily-login state: weekly position, streak counters, and separate
 * normal and VIP claim flags for the three streak milestones. The constructor sets defaults, and
 * CreateDefault simply calls it.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
public class DailyLoginData
{
    // Weekly progression
    public long lastDailyLoginCheck;
    public int currentWeekDay;
    public int totalWeeksCompleted;
    public string lastWeeklyClaimDate;
    /// <summary>
    /// Starts at 0, which is not a set id; GetWeeklyRewardSet maps it to set 1.
    /// </summary>
    public int activeRewardSetId;
    /// <summary>
    /// OptionalField lets data saved without this field deserialize with formatter-based
    /// serialization, leaving it false.
    /// </summary>
    [OptionalField] public bool weeklyVipRewardOwed;

    // Streak progression
    public int consecutiveStreak;
    public int totalStreakDays;
    public long lastStreakCheck;
    public string lastStreakClaimDate;

    // Milestones
    public bool streakMilestone1Claimed;    // 10-day milestone
    public bool streakMilestone2Claimed;    // 20-day milestone
    public bool streakMilestone3Claimed;    // 35-day milestone
    
    // VIP milestone tracking
    public bool streakMilestone1VipClaimed; // Milestone 1 VIP reward claimed
    public bool streakMilestone2VipClaimed; // Milestone 2 VIP reward claimed
    public bool streakMilestone3VipClaimed; // Milestone 3 VIP reward claimed

    /// <summary>
    /// Not set in the constructor, so it starts false, like weeklyVipRewardOwed.
    /// </summary>
    public bool launch3FlagsMigrated;

    public DailyLoginData()
    {
        lastDailyLoginCheck = 0;
        currentWeekDay = 0;
        totalWeeksCompleted = 0;
        // Date fields start empty rather than null.
        lastWeeklyClaimDate = "";
        activeRewardSetId = 0;

        consecutiveStreak = 0;
        totalStreakDays = 0;
        lastStreakCheck = 0;
        lastStreakClaimDate = "";
        streakMilestone1Claimed = false;
        streakMilestone2Claimed = false;
        streakMilestone3Claimed = false;

        streakMilestone1VipClaimed = false;
        streakMilestone2VipClaimed = false;
        streakMilestone3VipClaimed = false;
    }

    public static DailyLoginData CreateDefault()
    {
        return new DailyLoginData();
    }
}
