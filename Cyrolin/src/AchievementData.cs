/*
 * Holds achievement definitions whose tiers are an array of progress milestones, plus a per-player
 * record of progress, tier and unlock times. A player's progress is checked against the milestones
 * in array order: GetCurrentTier counts the milestones met before the first one that is not.
 * TierCount, GetMilestone and IsFullyCompleted all treat a null milestone array as zero tiers.
 */
using System;

[Serializable]
public class AchievementData
{
	public int id;
	public string name;
	public string description;
	public AchievementCategory category;
	public AchievementRarity rarity;
	public long[] progressMilestones;
	public StatType trackedStat;
	public AchievementSecretLevel secretLevel;
	public string hintText;
	public int rewardTitleID;
	public string iconName;

	public AchievementData()
	{
		id = -1;
		name = "";
		description = "";
		category = AchievementCategory.Combat;
		rarity = AchievementRarity.Common;
		// A default definition has one tier, reached at a progress of 1.
		progressMilestones = new long[] { 1 };
		trackedStat = StatType.None;
		secretLevel = AchievementSecretLevel.None;
		hintText = "";
		rewardTitleID = -1;
		iconName = "achievement_default";
	}

	public AchievementData(int id, string name, string description, 
		AchievementCategory category, AchievementRarity rarity, long[] goals, StatType trackedStat = StatType.None,
		AchievementSecretLevel secretLevel = AchievementSecretLevel.None, string secretHint = "",
		int rewardTitleID = -1, string iconId = "achievement_default", int soundId = 0)
	{
		this.id = id;
		this.name = name;
		this.description = description;
		this.category = category;
		this.rarity = rarity;
		// The caller's array is stored by reference, so later edits to it change this
		// achievement's tiers.
		this.progressMilestones = goals;
		this.trackedStat = trackedStat;
		this.secretLevel = secretLevel;
		this.hintText = secretHint;
		this.rewardTitleID = rewardTitleID;
		this.iconName = iconId;
	}

	// Tiered achievements: progressMilestones.Length IS the tier count.
	public int TierCount => progressMilestones?.Length ?? 0;

	// Threshold for a 0-based tier index; out-of-range reads as 0.
	public long GetMilestone(int tier) =>
		progressMilestones == null || tier < 0 || tier >= progressMilestones.Length ? 0 : progressMilestones[tier];

	/// <summary>
	/// Reads the last entry, not the largest one; with milestones {10, 50, 100} it is 100, and it
	/// is 0 for a null or empty array.
	/// </summary>
	public long MaxMilestone => progressMilestones?.Length > 0 ? progressMilestones[progressMilestones.Length - 1] : 0;

	/// <summary>
	/// An out-of-range tier has a milestone of 0, so any non-negative progress counts as having
	/// reached it.
	/// </summary>
	public bool HasReachedTier(long progress, int tier) => progress >= GetMilestone(tier);

	// Highest tier whose milestone this progress has reached: 0 = none, N = all.
	public int GetCurrentTier(long progress)
	{
		if (progressMilestones == null) return 0;

		int tier = 0;
		for (int i = 0; i < progressMilestones.Length; i++)
		{
			// Stops at the first unmet milestone, so later entries are never checked. With
			// milestones {10, 50, 100} and progress 60, the tier becomes 1 then 2, then the loop
			// breaks at 100 and returns 2.
			if (progress < progressMilestones[i]) break;
			tier = i + 1;
		}

		return tier;
	}

	/// <summary>
	/// With no milestones, TierCount is 0, so any progress reads as fully completed.
	/// </summary>
	public bool IsFullyCompleted(long progress) => GetCurrentTier(progress) >= TierCount;
}

[Serializable]
public class PlayerAchievementProgress
{
	public int achievementID;
	public long progress;
	/// <summary>
	/// Stored as given and not recomputed from progress here.
	/// </summary>
	public int currentTier;
	public DateTime? firstUnlockedAt;
	public DateTime? lastUnlockedAt;

	public PlayerAchievementProgress()
	{
		this.achievementID = -1;
		this.progress = 0;
		this.currentTier = 0;
		// New records start with no unlock times.
		this.firstUnlockedAt = null;
		this.lastUnlockedAt = null;
	}

	public PlayerAchievementProgress(int achievementID)
	{
		this.achievementID = achievementID;
		this.progress = 0;
		this.currentTier = 0;
		this.firstUnlockedAt = null;
		this.lastUnlockedAt = null;
	}

	public PlayerAchievementProgress(int achievementID, long progress, int currentTier,
		DateTime? firstUnlockedAt, DateTime? lastUnlockedAt)
	{
		this.achievementID = achievementID;
		this.progress = progress;
		this.currentTier = currentTier;
		this.firstUnlockedAt = firstUnlockedAt;
		this.lastUnlockedAt = lastUnlockedAt;
	}
}
