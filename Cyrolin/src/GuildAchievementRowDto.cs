/*
 * Serializable wire row for one guild achievement: the public fields carry the serialized data,
 * and each PascalCase property reads and writes the matching field, so both names stay in sync.
 */
using System;

// One row of the achievements-tab response.

[Serializable]
public class GuildAchievementRowDto
{
    public int    id;
    public long   progress;
    public long   threshold;
    public bool   unlocked;
    public long   unlockedAtUtc;
    public int Id { get => id; set => id = value; }
    public long Progress { get => progress; set => progress = value; }
    public long Threshold { get => threshold; set => threshold = value; }
    public bool Unlocked { get => unlocked; set => unlocked = value; }
    public long UnlockedAtUtc { get => unlockedAtUtc; set => unlockedAtUtc = value; }
}
