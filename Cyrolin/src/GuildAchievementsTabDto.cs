using System;
using System.Collections.Generic;

// Guilds — DTO and view-model shapes for the Achievements tab.
public class GuildAchievementsTabDto
{
    // ---- Aggregate fields ----
    public int    UnlockedCount;          // 0..TotalCount
    public int    CurrentMemberSize;
    public int    CurrentR30OnlineCount;
    public int TotalCount = 19;        // grand total
    // Most recent unlock — nullable wire pair (0 = no timestamp).
    public int?   MostRecentUnlockId;     // wire: int? (null when no unlock)
    public long   MostRecentUnlockUtc;    // 0 when no unlock / no timestamp

    // Convenience accessors; MostRecentUnlockedAt returns DateTime.MinValue when
    // MostRecentUnlockUtc is not positive.
    public int MostRecentUnlockedId => MostRecentUnlockId ?? 0;
    public DateTime MostRecentUnlockedAt
    {
        get
        {
            // The stored value is read as DateTime ticks (100 ns units from year 1), not Unix
            // seconds; zero or negative means no timestamp, and a value above
            // DateTime.MaxValue.Ticks throws.
            if (MostRecentUnlockUtc <= 0) return DateTime.MinValue;
            return new DateTime(MostRecentUnlockUtc, DateTimeKind.Utc);
        }
    }

    // ---- Per-achievement rows (wire) ----
    public GuildAchievementRowDto[] Rows;

    // ---- View model — built by BuildAchievements() from Rows ----
    public List<AchievementProgressRow> Achievements;

    /// <summary>
    /// Rows is the wire input and Achievements is the output; the two arguments only feed
    /// SnapshotCurrent.
    /// </summary>
    public void BuildAchievements(int currentMemberSize, int currentR30OnlineCount)
    {
        // With no rows, Achievements keeps whatever it held before, which is null if it was never
        // built.
        if (Rows == null)
        {
            return;
        }

        // Each call replaces the list. Null rows are skipped, so a list index need not match the
        // index in Rows.
        Achievements = new List<AchievementProgressRow>(Rows.Length);
        for (int i = 0; i < Rows.Length; i++)
        {
            GuildAchievementRowDto r = Rows[i];
            if (r == null) continue;

            // The ranges are inclusive and don't overlap. Ids outside 11..19 get 0.
            long snapshotCurrent = r.Id switch
            {
                19                => -1L,
                >= 15 and <= 18   => currentR30OnlineCount,
                >= 11 and <= 14   => currentMemberSize,
                _                 => 0L,
            };

            Achievements.Add(new AchievementProgressRow
            {
                Id              = r.Id,
                Status          = DeriveStatus(r),
                Progress        = r.Progress,
                Threshold       = r.Threshold,
                SnapshotCurrent = snapshotCurrent,
                UnlockedAt      = r.UnlockedAtUtc > 0
                                    ? new DateTime(r.UnlockedAtUtc, DateTimeKind.Utc)
                                    : DateTime.MinValue,
            });
        }
    }

    public enum AchievementStatus { Locked, InProgress, Unlocked }

    /// <summary>
    /// The status comes from the Unlocked flag first. Progress is not compared with Threshold, so a
    /// row with Progress at or above Threshold but no flag still reads InProgress. Zero or negative
    /// progress reads Locked.
    /// </summary>
    static AchievementStatus DeriveStatus(GuildAchievementRowDto r)
    {
        if (r.Unlocked)          return AchievementStatus.Unlocked;
        if (r.Progress > 0) return AchievementStatus.InProgress;
        return AchievementStatus.Locked;
    }

    // Consumer-facing row — what the achievements renderer reads.
    public class AchievementProgressRow
    {
        public int                Id;
        public AchievementStatus  Status;
        public long               Progress;
        public long               Threshold;
        public long               SnapshotCurrent; // IDs 11-14 → member size; 15-18 → R30 online; 19 → -1; others 0
        public DateTime           UnlockedAt;     // DateTime.MinValue when no unlock timestamp
    }
}
