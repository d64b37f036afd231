/*
 * Combines a shared AchievementData definition with one player's progress: a progress count, a
 * tier count and an optional unlock time. The read-only properties forward to the definition and
 * return defaults when it is null. currentTier counts the milestones already reached and serves as
 * an index into progressMilestones, which is how the next milestone and the in-tier percentage are
 * worked out. The secret level decides whether a locked entry is listed at all, and whether its
 * name and description are swapped for "???" and the hint.
 */
using System;
using UnityEngine;

[Serializable]
public class ClientAchievementData
{
    public AchievementData definition;

    public long progress;
    public int currentTier;
    public DateTime? unlockedAt;

    /// <summary>
    /// With no definition, id is -1, the text properties are empty and iconName is
    /// "achievement_default", so a default-constructed instance still yields values.
    /// </summary>
    public int id => definition?.id ?? -1;
    public string name => LocalizedPlayerText("name", definition?.name ?? "");

    public string description => LocalizedPlayerText("description", definition?.description ?? "");
    public AchievementCategory category => definition?.category ?? AchievementCategory.Combat;
    public AchievementRarity rarity => definition?.rarity ?? AchievementRarity.Common;
    public long[] progressMilestones => definition?.progressMilestones;
    public AchievementSecretLevel secretLevel => definition?.secretLevel ?? AchievementSecretLevel.None;
    public string hintText => LocalizedPlayerText("hint", definition?.hintText ?? "");
    public string iconName => definition?.iconName ?? "achievement_default";

    /// <summary>
    /// Chooses the key prefix by checking which lookup returns this exact definition object, trying
    /// the guild table first. A definition found in neither table gets the raw fallback text.
    /// Example: player achievement 12's name uses the key "ui.player.achievement.12.name". An empty
    /// fallback returns at once, with no lookup.
    /// </summary>
    string LocalizedPlayerText(string field, string fallback)
    {
        if (string.IsNullOrEmpty(fallback) || definition == null) return fallback;
        string prefix;
        if (ReferenceEquals(definition, AchievementDefinitions.GetGuildAchievement(id))) prefix = "ui.guild.achievement.";
        else if (ReferenceEquals(definition, AchievementDefinitions.GetAchievement(id))) prefix = "ui.player.achievement.";
        else return fallback;
        return CollectionText.Localize(prefix + id + "." + field, fallback);
    }

    public ClientAchievementData() { }

    public ClientAchievementData(AchievementData definition)
    {
        this.definition = definition;
    }

    /// <summary>
    /// Looks the id up only in the player table, so a guild definition has to come in through the
    /// AchievementData constructor.
    /// </summary>
    public ClientAchievementData(int achievementID)
    {
        definition = AchievementDefinitions.GetAchievement(achievementID);
    }

    public int TierCount => definition?.TierCount ?? 0;
    public long GetMilestone(int tier) => definition?.GetMilestone(tier) ?? 0;

    /// <summary>
    /// Example with milestones {10, 50, 100}: tier 0 gives 10, tier 1 gives 50, and tier 3 or
    /// higher is clamped to the last value, 100.
    /// </summary>
    public long GetNextMilestone()
    {
        if (progressMilestones == null || progressMilestones.Length == 0) return 0;
        if (currentTier >= progressMilestones.Length) return progressMilestones[progressMilestones.Length - 1];
        return progressMilestones[currentTier];
    }

    public long MaxMilestone => definition?.MaxMilestone ?? 0;

    /// <summary>
    /// Compares against the definition's TierCount, not the array length. With no definition
    /// TierCount is 0, so the instance counts as fully completed.
    /// </summary>
    public bool IsFullyCompleted => currentTier >= TierCount;
    public bool IsUnlocked => currentTier > 0;

    /// <summary>
    /// Gives the fraction of the way through the current tier, clamped to 0..1. Example with
    /// milestones {10, 50, 100}, tier 1 and progress 30: (30−10)/(50−10) = 0.5.
    /// </summary>
    public float GetProgressPercent()
    {
        if (IsFullyCompleted) return 1.0f;
        if (progressMilestones == null || progressMilestones.Length == 0) return 0f;

        long prevMilestone = currentTier > 0 ? progressMilestones[currentTier - 1] : 0;
        long nextMilestone = GetNextMilestone();

        // Returns full progress when a milestone does not rise above the previous one, instead of
        // dividing by zero or by a negative range.
        if (nextMilestone <= prevMilestone) return 1.0f;

        float tierProgress = (float)(progress - prevMilestone);
        float tierRange = (float)(nextMilestone - prevMilestone);

        return Math.Max(0f, Math.Min(1f, tierProgress / tierRange));
    }

    /// <summary>
    /// A FullyHidden entry stays hidden until it is unlocked, whatever showLocked says. Otherwise
    /// showLocked lists everything, and without it only unlocked entries appear.
    /// </summary>
    public bool IsVisibleInUI(bool showLocked)
    {
        if (secretLevel == AchievementSecretLevel.FullyHidden && !IsUnlocked)
            return false;

        if (showLocked) return true;

        return IsUnlocked;
    }

    /// <summary>
    /// Only HintVisible entries are masked while locked. Other secret levels show the real name and
    /// description.
    /// </summary>
    public string GetDisplayName()
    {
        if (secretLevel == AchievementSecretLevel.HintVisible && !IsUnlocked)
            return "???";
        return name;
    }

    public string GetDisplayDescription()
    {
        if (secretLevel == AchievementSecretLevel.HintVisible && !IsUnlocked)
            return hintText;
        return description;
    }
}
