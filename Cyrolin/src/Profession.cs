/*
 * Holds a player's saved profession state and keeps it within range. Skill rows are found or
 * created on demand by Get. Confirmed levels live in a separate runtime-only map that Confirm only
 * ever raises, and LevelSnapshot produces input for it. Normalize rebuilds every list and array
 * from whatever was loaded, so it should run before the data is trusted for play.
 */
using System;
using System.Collections.Generic;

[System.Serializable]
public class ProfessionData
{
    public List<ProfessionSkillEntry> Skills = new List<ProfessionSkillEntry>();
    public long Paid;
    public long PaidAlchemy;
    public long PaidTailoring;

    // Five sets of up to 90 steps each.
    public int[] SatchelSteps = new int[5];

    // Ore pieces per bar grade.
    public int[] OrePieces = new int[SmithingRules.BAR_GRADES.Length];

    /// <summary>
    /// Normalize clamps this value to 0..1800.
    /// </summary>
    public int MealLeft;   // 0..1800
    public int MealGen;

    /// <summary>
    /// NonSerialized, like the fields below, so the serializer does not write it; these values
    /// exist only at runtime.
    /// </summary>
    [NonSerialized] public int MealSaved;

    [NonSerialized] public int SaveGeneration = -1;

    [NonSerialized] public int SaveSequence;
    [NonSerialized] public int ConfirmedSequence;

    [NonSerialized] public bool TakenOver;
    [NonSerialized] public bool HandedOff;
    // Skill -> highest confirmed level.
    [NonSerialized] private Dictionary<int, int> _confirmed;

    /// <summary>
    /// Lookup has a side effect: an unknown skill gets a new row appended to Skills. Level and any
    /// other reader therefore grow the list too.
    /// </summary>
    public ProfessionSkillEntry Get(ProfessionSkill skill)
    {
        ProfessionSkillEntry entry = Skills.Find(s => s.Skill == (int)skill);
        if (entry == null)
        {
            entry = new ProfessionSkillEntry { Skill = (int)skill };
            Skills.Add(entry);
        }
        return entry;
    }

    public int Level(ProfessionSkill skill) { return Get(skill).Level; }

    /// <summary>
    /// A skill that was never confirmed reports level 1, not 0.
    /// </summary>
    public int ConfirmedLevel(ProfessionSkill skill)
    {
        int level;
        return _confirmed == null || !_confirmed.TryGetValue((int)skill, out level) ? 1 : level;
    }

    /// <summary>
    /// If Skills holds duplicate rows for a skill, the later row's level overwrites the earlier one
    /// in the snapshot.
    /// </summary>
    public Dictionary<int, int> LevelSnapshot()
    {
        Dictionary<int, int> snapshot = new Dictionary<int, int>();
        foreach (ProfessionSkillEntry entry in Skills) snapshot[entry.Skill] = entry.Level;
        return snapshot;
    }

    /// <summary>
    /// Merges per skill and keeps the larger value, so a stale or lower snapshot can never lower a
    /// confirmed level.
    /// </summary>
    public void Confirm(Dictionary<int, int> levels)
    {
        if (_confirmed == null) _confirmed = new Dictionary<int, int>();
        foreach (KeyValuePair<int, int> pair in levels)
        {
            int existing;
            _confirmed[pair.Key] = _confirmed.TryGetValue(pair.Key, out existing)
                ? Math.Max(existing, pair.Value) : pair.Value;
        }
    }

    // Drops null, unknown and duplicate skill rows, and clamps XP, satchel
    // steps, meal time and ore pieces to their valid ranges.
    public void Normalize()
    {
        List<ProfessionSkillEntry> normalized = new List<ProfessionSkillEntry>();
        // A null Skills list is treated as empty rather than throwing.
        foreach (ProfessionSkillEntry entry in Skills ?? new List<ProfessionSkillEntry>())
        {
            // Enum.IsDefined checks the stored int against the ProfessionSkill values, so rows
            // with retired or corrupt ids are dropped.
            if (entry == null || !Enum.IsDefined(typeof(ProfessionSkill), entry.Skill)) continue;
            // Only the first row for each skill survives.
            if (normalized.Exists(s => s.Skill == entry.Skill)) continue;
            entry.Xp = Math.Max(0L, Math.Min(ProfessionRules.TotalXpForLevel(ProfessionRules.MAX_LEVEL), entry.Xp));
            // The stored Level is discarded and recomputed from the clamped XP, so XP is the
            // source of truth.
            entry.Level = ProfessionRules.LevelForXp(entry.Xp);
            normalized.Add(entry);
        }
        Skills = normalized;
        // Always rebuilt at length 5: a loaded array of 3 leaves sets 3 and 4 at zero, and a
        // longer one is truncated.
        int[] steps = new int[5];
        for (int i = 0; SatchelSteps != null && i < steps.Length && i < SatchelSteps.Length; i++)
            steps[i] = Math.Max(0, Math.Min(90, SatchelSteps[i]));
        SatchelSteps = steps;
        MealLeft = Math.Max(0, Math.Min(1800, MealLeft));
        MealGen = Math.Max(0, MealGen);
        // The ore array is resized to the current grade count the same way, and each entry is
        // clamped to 0..9.
        int[] ore = new int[SmithingRules.BAR_GRADES.Length];
        for (int i = 0; OrePieces != null && i < ore.Length && i < OrePieces.Length; i++)
            ore[i] = Math.Max(0, Math.Min(9, OrePieces[i]));
        OrePieces = ore;
    }
}

[System.Serializable]
public class ProfessionDataResponse
{
    public bool success;
    public string data;
    public string result;
    public string error;
}
