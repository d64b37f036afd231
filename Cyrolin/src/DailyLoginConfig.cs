/*
 * Static daily-login reward tables and streak-milestone helpers. Four weekly sets map days 1 to 7
 * to a base reward and a VIP reward, and GetWeeklyRewardSet falls back to set 1. Three milestones
 * carry a day count and a required VIP tier. GetNextMilestone and GetMilestoneProgress walk them
 * in order using claimed flags like those stored on DailyLoginData. The dictionaries are public
 * mutable statics shared by every caller.
 */
using System.Collections.Generic;

public class DailyLoginConfig
{
    public const int CURRENT_SEASON = 1;

    public const int STREAK_PROTECTION_DAY_DIFFERENCE = 2;
    public const int STREAK_RESET_DAY_DIFFERENCE = 3;

    public const int MILESTONE_1_DAYS = 10;
    public const int MILESTONE_2_DAYS = 20;
    public const int MILESTONE_3_DAYS = 35;

    /// <summary>
    /// Same value as MILESTONE_3_DAYS, but the third milestone's next and progress checks use this
    /// constant, so changing only one would move those checks away from the milestone's
    /// daysRequired.
    /// </summary>
    public const int MAX_STREAK_DAYS = 35;

    public const int WEEKLY_REWARD_SET_COUNT = 4;

    /// <summary>
    /// Matches case 4 of GetWeeklyRewardSet, which returns WeeklyRewardsSet4.
    /// </summary>
    public const int PK_REWARD_SET_ID = 4;

    /// <summary>
    /// Wherever these ids appear in a reward set, the matching material flag is true.
    /// </summary>
    private const int SHARD_A = 75;
    private const int SHARD_B = 76;
    
    /// <summary>
    /// Days 5 to 7 of every set carry id 0 and quantity 0 on the base side, so only the VIP side
    /// has an item on those days.
    /// </summary>
    [System.Serializable]
    public struct DailyReward
    {
        public int itemId;
        public int itemQuantity;
        public int vipItemId;
        public int vipItemQuantity;
        public bool itemIsMaterial;
        public bool vipItemIsMaterial;
        
        /// <summary>
        /// Both material flags default to false, so only shard rewards pass them explicitly.
        /// </summary>
        public DailyReward(int itemId, int itemQuantity, int vipItemId, int vipItemQuantity, 
                          bool itemIsMaterial = false, bool vipItemIsMaterial = false)
        {
            this.itemId = itemId;
            this.itemQuantity = itemQuantity;
            this.vipItemId = vipItemId;
            this.vipItemQuantity = vipItemQuantity;
            this.itemIsMaterial = itemIsMaterial;
            this.vipItemIsMaterial = vipItemIsMaterial;
        }
    }

    [System.Serializable]
    public struct StreakMilestone
    {
        public int daysRequired;
        public int itemId;
        public int itemQuantity;
        public VipTier requiredVipTier;
        public string description;

        public StreakMilestone(int daysRequired, int itemId, int itemQuantity, VipTier requiredVipTier, string description)
        {
            this.daysRequired = daysRequired;
            this.itemId = itemId;
            this.itemQuantity = itemQuantity;
            this.requiredVipTier = requiredVipTier;
            this.description = description;
        }

        /// <summary>
        /// Compares the enum's underlying values, so any tier valued above None counts as VIP-only.
        /// </summary>
        public bool IsVipOnly => requiredVipTier > VipTier.None;

        public string RequiredTierLabel
        {
            get
            {
                // None and any tier not listed fall through to an empty label.
                switch (requiredVipTier)
                {
                    case VipTier.Silver:   return "SILVER VIP+";
                    case VipTier.Gold:     return "GOLD VIP+";
                    case VipTier.Platinum: return "PLATINUM VIP";
                }
                return "";
            }
        }
    }
    
    /// <summary>
    /// Always set 1, whatever activeRewardSetId holds.
    /// </summary>
    public static Dictionary<int, DailyReward> WeeklyRewards => WeeklyRewardsSet1;
    
    /// <summary>
    /// Keys are day numbers 1 to 7.
    /// </summary>
    public static Dictionary<int, DailyReward> WeeklyRewardsSet1 = new Dictionary<int, DailyReward>
    {
        { 1, new DailyReward(29150, 1, 4025, 1, false, false) },
        { 2, new DailyReward(4025, 1, 4023, 1, false, false) },
        { 3, new DailyReward(SHARD_A, 1, 4025, 1, true, false) },
        { 4, new DailyReward(4023, 1, 4023, 1, false, false) },
        { 5, new DailyReward(0, 0, 4025, 1, false, false) },
        { 6, new DailyReward(0, 0, SHARD_B, 1, false, true) },
        { 7, new DailyReward(0, 0, 4023, 1, false, false) }
    };
    
    public static Dictionary<int, DailyReward> WeeklyRewardsSet2 = new Dictionary<int, DailyReward>
    {
        { 1, new DailyReward(4023, 1, 4025, 1, false, false) },
        { 2, new DailyReward(29150, 1, SHARD_B, 1, false, true) },
        { 3, new DailyReward(4025, 1, 4023, 1, false, false) },
        { 4, new DailyReward(4023, 1, 4023, 1, false, false) },
        { 5, new DailyReward(0, 0, SHARD_A, 1, false, true) },
        { 6, new DailyReward(0, 0, 4023, 1, false, false) },
        { 7, new DailyReward(0, 0, 4023, 1, false, false) }
    };
    
    public static Dictionary<int, DailyReward> WeeklyRewardsSet3 = new Dictionary<int, DailyReward>
    {
        { 1, new DailyReward(4025, 1, SHARD_A, 1, false, true) },
        { 2, new DailyReward(4025, 1, 29150, 1, false, false) },
        { 3, new DailyReward(29150, 1, 4025, 1, false, false) },
        { 4, new DailyReward(4025, 1, 4023, 1, false, false) },
        { 5, new DailyReward(0, 0, 4025, 1, false, false) },
        { 6, new DailyReward(0, 0, SHARD_B, 1, false, true) },
        { 7, new DailyReward(0, 0, 4023, 1, false, false) }
    };
    
    public static Dictionary<int, DailyReward> WeeklyRewardsSet4 = new Dictionary<int, DailyReward>
    {
        { 1, new DailyReward(29150, 1, 4025, 1, false, false) },
        { 2, new DailyReward(4025, 1, 4023, 1, false, false) },
        { 3, new DailyReward(29053, 1, 4025, 1, false, false) },
        { 4, new DailyReward(4023, 1, 4023, 1, false, false) },
        { 5, new DailyReward(0, 0, 4025, 1, false, false) },
        { 6, new DailyReward(0, 0, SHARD_B, 1, false, true) },
        { 7, new DailyReward(0, 0, 4023, 1, false, false) }
    };
    
    /// <summary>
    /// Any other id, including the 0 that DailyLoginData starts with, yields set 1.
    /// </summary>
    public static Dictionary<int, DailyReward> GetWeeklyRewardSet(int setId)
    {
        switch (setId)
        {
            case 1: return WeeklyRewardsSet1;
            case 2: return WeeklyRewardsSet2;
            case 3: return WeeklyRewardsSet3;
            case 4: return WeeklyRewardsSet4;
            default: return WeeklyRewardsSet1;
        }
    }

    /// <summary>
    /// Keyed 1 to 3. Milestones 1 and 2 require Gold and Platinum, and milestone 3 requires no
    /// tier.
    /// </summary>
    public static Dictionary<int, StreakMilestone> StreakMilestones =
        new Dictionary<int, StreakMilestone>
        {
            { 1, new StreakMilestone(MILESTONE_1_DAYS, 4020, 1, VipTier.Gold,
                $"{MILESTONE_1_DAYS}-Day Streak!") },
            { 2, new StreakMilestone(MILESTONE_2_DAYS, 4021, 1, VipTier.Platinum,
                $"{MILESTONE_2_DAYS}-Day Streak!") },
            { 3, new StreakMilestone(MILESTONE_3_DAYS, 4022, 1, VipTier.None,
                $"{MILESTONE_3_DAYS}-Day Streak!") }
        };
    
    /// <summary>
    /// Returns the first milestone that is unclaimed and not yet reached. A reached but unclaimed
    /// one is skipped. Example: streak 12 with milestone 1 unclaimed skips it and returns milestone
    /// 2 if that is unclaimed. Returns null once the streak reaches 35 or every earlier case is
    /// claimed or passed.
    /// </summary>
    public static StreakMilestone? GetNextMilestone(int currentStreak, bool milestone1Claimed, bool milestone2Claimed, bool milestone3Claimed)
    {
        if (!milestone1Claimed && currentStreak < MILESTONE_1_DAYS)
            return StreakMilestones[1];

        if (!milestone2Claimed && currentStreak < MILESTONE_2_DAYS)
            return StreakMilestones[2];

        if (!milestone3Claimed && currentStreak < MAX_STREAK_DAYS)
            return StreakMilestones[3];

        return null;
    }
    
    /// <summary>
    /// Ratio toward the first unclaimed milestone, with no clamp and no skipping of reached ones.
    /// Example: streak 15 with milestone 1 unclaimed gives 1.5.
    /// </summary>
    public static float GetMilestoneProgress(int currentStreak, bool milestone1Claimed, bool milestone2Claimed, bool milestone3Claimed)
    {
        if (!milestone1Claimed)
            return (float)currentStreak / MILESTONE_1_DAYS;

        if (!milestone2Claimed)
            return (float)currentStreak / MILESTONE_2_DAYS;

        if (!milestone3Claimed)
            return (float)currentStreak / MAX_STREAK_DAYS;

        return 1f;
    }

    public static bool CanClaimMilestone(int milestoneDays, int currentStreak, bool isClaimed)
    {
        // The boundary counts: milestone 20 with streak 20 and no claim returns true.
        return currentStreak >= milestoneDays && !isClaimed;
    }
    
}
