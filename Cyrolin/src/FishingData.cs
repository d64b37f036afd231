/*
 * Keeps one player's fishing progress and turns it into a save string and back with Unity's
 * JsonUtility. Unity's JsonUtility cannot store dictionaries, so each counter dictionary has a
 * parallel pair list. PrepareForSerialization copies the dictionaries into the lists before
 * saving, and FromSave calls RestoreFromSerialization to rebuild them. The Record methods update
 * the tallies and streaks, split into AFK and manual counts. Catch XP always feeds the old
 * 25-level table. When FishingSkillRules.On is set, it also feeds cumulative SkillXP, which is
 * converted once from the old values. Lure stock and a ledger of crafted lures already granted sit
 * beside these.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A key/value pair that stands in for one Dictionary&lt;int,int&gt; entry inside the saved lists.
/// </summary>
[Serializable]
public class IntIntPair
{
    public int Key;
    public int Value;

    public IntIntPair()
    {
        Key = 0;
        Value = 0;
    }

    public IntIntPair(int key, int value)
    {
        Key = key;
        Value = value;
    }
}

/// <summary>
/// The string-keyed pair used for bait counts, whose dictionary keys are strings.
/// </summary>
[Serializable]
public class StringIntPair
{
    public string Key;
    public int Value;

    public StringIntPair()
    {
        Key = "";
        Value = 0;
    }

    public StringIntPair(string key, int value)
    {
        Key = key;
        Value = value;
    }
}

[Serializable]
public class FishingData
{
    // Dictionaries are rebuilt from the serialised lists after loading.
    [NonSerialized]
    public Dictionary<int, FishRecord> BestCatches;
    public List<FishRecord> BestCatchesList;
    [NonSerialized]
    public Dictionary<int, int> FishSeen;
    public List<IntIntPair> FishSeenList;
    [NonSerialized]
    public Dictionary<int, int> FishCaught;
    public List<IntIntPair> FishCaughtList;

    public int FishingLevel;
    public int FishingXP;
    public int TotalFishingXP;
    public int SkillVersion;
    public long SkillXP;
    public long LastFishingTimestamp;
    public int TotalCasts;
    public int TotalFishCaught;
    public int TotalFishLost;
    public int TotalPerfectCatches;
    public int TotalTreasuresObtained;
    public int LongestCatchStreak;
    public int CurrentCatchStreak;
    public int AfkTotalCasts;
    public int AfkTotalFishCaught;
    public int AfkTotalFishLost;
    public int ManualTotalCasts;
    public int ManualTotalFishCaught;
    public int ManualTotalFishLost;
    public int SuspiciousFishingAttempts;

    [NonSerialized]
    public Dictionary<string, int> BaitUsed;
    public List<StringIntPair> BaitUsedList;
    [NonSerialized]
    public Dictionary<int, int> Lures;
    public List<IntIntPair> LuresList;

    [NonSerialized]
    public int SaveSequence;

    /// <summary>
    /// This list has no dictionary twin and is saved as it is. For each lure id it holds the
    /// crafted total already added to Lures, so ApplyCraftedLures never grants the same lures
    /// twice.
    /// </summary>
    public List<IntIntPair> CraftedLuresList = new List<IntIntPair>();
    [NonSerialized]
    public int SaveGeneration = -1;

    public FishingData()
    {
        BestCatches = new Dictionary<int, FishRecord>();
        FishSeen = new Dictionary<int, int>();
        FishCaught = new Dictionary<int, int>();
        BaitUsed = new Dictionary<string, int>();
        Lures = new Dictionary<int, int>();
        BestCatchesList = new List<FishRecord>();
        FishSeenList = new List<IntIntPair>();
        FishCaughtList = new List<IntIntPair>();
        BaitUsedList = new List<StringIntPair>();
        LuresList = new List<IntIntPair>();
        LastFishingTimestamp = 0L;
        TotalCasts = 0;
        TotalFishCaught = 0;
        TotalFishLost = 0;
        TotalPerfectCatches = 0;
        TotalTreasuresObtained = 0;
        LongestCatchStreak = 0;
        CurrentCatchStreak = 0;
        SuspiciousFishingAttempts = 0;
        AfkTotalCasts = 0;
        AfkTotalFishCaught = 0;
        AfkTotalFishLost = 0;
        ManualTotalCasts = 0;
        ManualTotalFishCaught = 0;
        ManualTotalFishLost = 0;
        FishingLevel = 1;
        FishingXP = 0;
        TotalFishingXP = 0;
    }

    public static FishingData CreateDefault()
    {
        return new FishingData();
    }

    public static FishingData FromSave(string data)
    {
        // A null object serialised to JSON gives the text "null", so that case also falls back to
        // a fresh default record.
        if (string.IsNullOrEmpty(data) || data == "null")
        {
            return CreateDefault();
        }
        FishingData loaded = JsonUtility.FromJson<FishingData>(data);
        // Without this step the dictionaries would not match the loaded lists, and every lookup
        // and Record method would work on stale or empty tables.
        loaded.RestoreFromSerialization();
        return loaded;
    }

    // Saves without a skill version still hold the legacy 25-level progress.
    public long SkillTotalXp()
    {
        if (SkillVersion <= 0)
        {
            // The converted value is worked out on each call and not stored, so an unconverted
            // save still reports skill XP and a level. Only EnsureSkillConverted writes SkillXP.
            return FishingSkillRules.ConvertLegacy(FishingLevel, FishingXP, TotalFishingXP, FishedBefore());
        }
        return SkillXP;
    }

    public bool FishedBefore()
    {
        // The list is checked as well as the dictionary, so a loaded save whose dictionary has not
        // been rebuilt yet still counts as having fished.
        return TotalCasts > 0
            || (FishSeen?.Count ?? 0) > 0
            || (FishSeenList?.Count ?? 0) > 0;
    }

    public int SkillLevel()
    {
        return ProfessionRules.LevelForXp(SkillTotalXp());
    }

    public void EnsureSkillConverted()
    {
        if (!FishingSkillRules.On || SkillVersion > 0)
        {
            return;
        }
        // This runs only once per save. After SkillVersion becomes 1, later changes to the legacy
        // fields no longer affect SkillXP.
        SkillXP = FishingSkillRules.ConvertLegacy(FishingLevel, FishingXP, TotalFishingXP, FishedBefore());
        SkillVersion = 1;
    }

    public void AddCatchXp(int legacyXp, int speciesId, int baseXp, bool afk, int highestTier, float castSeconds)
    {
        bool newRules = FishingSkillRules.On;
        if (newRules)
        {
            // Conversion must happen before this catch's legacy XP is added. Otherwise that XP
            // would count once through the converted legacy total and again through XpAfterCatch.
            EnsureSkillConverted();
        }
        AddFishingXP(legacyXp);
        // Skill XP is only granted for casts that lasted at least MinCastSeconds and for species
        // the player's level already qualifies for. Species missing from NeededLevels need level
        // 100.
        if (newRules
            && castSeconds >= FishingSkillRules.MinCastSeconds
            && SkillLevel() >= FishingSkillRules.NeededLevel(speciesId))
        {
            SkillXP = FishingSkillRules.XpAfterCatch(SkillXP, baseXp, afk, highestTier);
        }
    }

    public int DisplayLevel()
    {
        return FishingSkillRules.On ? SkillLevel() : FishingLevel;
    }

    // `total` is the running count crafted for this lure; only the part not yet
    // granted is added.
    public void ApplyCraftedLures(int lureId, int total)
    {
        if (CraftedLuresList == null)
        {
            CraftedLuresList = new List<IntIntPair>();
        }
        // Example: if 3 lures were already granted and the running total is now 5, AddLures adds 2
        // and the entry becomes 5. A repeat call with 5 or less adds nothing.
        IntIntPair entry = CraftedLuresList.Find(p => p.Key == lureId);
        int granted = entry == null ? 0 : entry.Value;
        if (total <= granted)
        {
            return;
        }
        AddLures(lureId, total - granted);
        if (entry == null)
        {
            CraftedLuresList.Add(new IntIntPair(lureId, total));
            return;
        }
        entry.Value = total;
    }

    public void RecordFishSeen(int speciesID)
    {
        if (FishSeen.ContainsKey(speciesID))
        {
            FishSeen[speciesID]++;
            return;
        }
        FishSeen[speciesID] = 1;
    }

    public bool RecordCatch(CaughtFishInstance fish, bool isAFKMode = false)
    {
        // The quality flag is discarded. The return value still reports any new weight, length or
        // quality record.
        bool isNewQualityRecord;
        return RecordCatch(fish, out isNewQualityRecord, isAFKMode);
    }

    public bool RecordCatch(CaughtFishInstance fish, out bool isNewQualityRecord, bool isAFKMode = false)
    {
        if (FishCaught.ContainsKey(fish.SpeciesID))
        {
            FishCaught[fish.SpeciesID]++;
        }
        else
        {
            FishCaught[fish.SpeciesID] = 1;
        }
        if (!BestCatches.ContainsKey(fish.SpeciesID))
        {
            BestCatches[fish.SpeciesID] = new FishRecord(fish.SpeciesID);
        }
        FishRecord record = BestCatches[fish.SpeciesID];
        record.TimesCaught++;
        if (fish.WasPerfectCatch)
        {
            record.PerfectCatches++;
            TotalPerfectCatches++;
        }

        // Weight and length are stored in hundredths.
        int weight = (int)Math.Round((double)(fish.Weight * 100f));
        int length = (int)Math.Round((double)(fish.Length * 100f));
        bool newWeight = weight > record.BestWeight;
        bool newLength = length > record.BestLength;
        // The check is a strict greater-than, so equalling a best does not count as a record.
        isNewQualityRecord = fish.QualityScore > record.BestQualityScore;
        if (newWeight)
        {
            record.BestWeight = weight;
        }
        if (newLength)
        {
            record.BestLength = length;
        }
        if (isNewQualityRecord)
        {
            record.BestQualityScore = fish.QualityScore;
            // BestCatchDate follows the best-quality catch, not the heaviest or the longest one.
            record.BestCatchDate = fish.DateCaught;
        }

        TotalFishCaught++;
        CurrentCatchStreak++;
        if (CurrentCatchStreak > LongestCatchStreak)
        {
            LongestCatchStreak = CurrentCatchStreak;
        }
        if (fish.TreasureObtained)
        {
            TotalTreasuresObtained++;
        }
        if (isAFKMode)
        {
            AfkTotalFishCaught++;
        }
        else
        {
            ManualTotalFishCaught++;
        }
        LastFishingTimestamp = fish.DateCaught;
        // This is true when any one of the three bests improved, so a catch can be a record in
        // length alone.
        return newWeight || newLength || isNewQualityRecord;
    }

    public void RecordFishLost(bool isAFKMode = false)
    {
        TotalFishLost++;
        // Any lost fish resets the streak. LongestCatchStreak keeps the peak reached so far.
        CurrentCatchStreak = 0;
        if (isAFKMode)
        {
            AfkTotalFishLost++;
            return;
        }
        ManualTotalFishLost++;
    }

    public void RecordCast(int baitMaterialID, bool isAFKMode = false)
    {
        TotalCasts++;
        // Bait is counted under the decimal text of its id, so id 7 is stored as "7".
        string bait = baitMaterialID.ToString();
        if (BaitUsed.ContainsKey(bait))
        {
            BaitUsed[bait]++;
        }
        else
        {
            BaitUsed[bait] = 1;
        }
        if (isAFKMode)
        {
            AfkTotalCasts++;
            return;
        }
        ManualTotalCasts++;
    }

    public int GetUniqueSpeciesSeen()
    {
        return FishSeen.Count;
    }

    public int GetUniqueSpeciesCaught()
    {
        return FishCaught.Count;
    }

    public bool HasSeenSpecies(int speciesID)
    {
        return FishSeen.ContainsKey(speciesID) && FishSeen[speciesID] > 0;
    }

    public bool HasCaughtSpecies(int speciesID)
    {
        return FishCaught.ContainsKey(speciesID) && FishCaught[speciesID] > 0;
    }

    public float GetCatchRate(int speciesID)
    {
        if (!FishSeen.ContainsKey(speciesID) || FishSeen[speciesID] == 0)
        {
            return 0f;
        }
        int caught = FishCaught.ContainsKey(speciesID) ? FishCaught[speciesID] : 0;
        // Example: 4 sightings and 3 catches give 0.75. The value is not clamped, so more recorded
        // catches than sightings gives a value above 1.
        return (float)caught / FishSeen[speciesID];
    }

    // Legacy 25-level progression. Returns true when a level was gained.
    public bool AddFishingXP(int amount)
    {
        if (amount <= 0)
        {
            return false;
        }
        // At the cap the amount is ignored entirely, so TotalFishingXP also stops growing.
        if (FishingLevel >= 25)
        {
            return false;
        }
        int previousLevel = FishingLevel;
        FishingXP += amount;
        TotalFishingXP += amount;
        // One large amount can cross several levels. Example: if level 4 needs 120 and level 5
        // needs 200, then 150 XP at level 3 with none banked reaches level 4 with 30 left over.
        while (FishingLevel < 25)
        {
            int required = FishingConfig.GetXPRequiredForLevel(FishingLevel + 1);
            if (FishingXP < required)
            {
                break;
            }
            FishingXP -= required;
            FishingLevel++;
        }
        // Leftover XP is dropped at the cap, so GetLevelProgress and saves show a clean maximum.
        if (FishingLevel >= 25)
        {
            FishingXP = 0;
        }
        return FishingLevel > previousLevel;
    }

    public float GetLevelProgress()
    {
        if (FishingLevel >= 25)
        {
            return 1f;
        }
        int required = FishingConfig.GetXPRequiredForLevel(FishingLevel + 1);
        // A non-positive requirement from FishingConfig would mean division by zero or a negative
        // ratio, so it reports no progress instead.
        if (required <= 0)
        {
            return 0f;
        }
        return (float)FishingXP / required;
    }

    public int GetLureCount(int lureId)
    {
        if (Lures == null)
        {
            return 0;
        }
        int count;
        return Lures.TryGetValue(lureId, out count) ? count : 0;
    }

    public void AddLures(int lureId, int amount)
    {
        if (amount <= 0)
        {
            return;
        }
        if (Lures == null)
        {
            Lures = new Dictionary<int, int>();
        }
        if (Lures.ContainsKey(lureId))
        {
            Lures[lureId] += amount;
            return;
        }
        Lures[lureId] = amount;
    }

    public bool ConsumeLure(int lureId)
    {
        if (Lures == null)
        {
            return false;
        }
        int count;
        if (!Lures.TryGetValue(lureId, out count) || count <= 0)
        {
            return false;
        }
        // An emptied lure keeps its entry with a count of 0, so it still appears in LuresList.
        Lures[lureId] = count - 1;
        return true;
    }

    public bool HasLure(int lureId)
    {
        return GetLureCount(lureId) > 0;
    }

    /// <summary>
    /// This must run before JsonUtility.ToJson, because the dictionaries are [NonSerialized] and
    /// only these lists reach the save. A null dictionary is written as an empty list.
    /// </summary>
    public void PrepareForSerialization()
    {
        BestCatchesList = new List<FishRecord>();
        if (BestCatches != null)
        {
            foreach (KeyValuePair<int, FishRecord> pair in BestCatches)
            {
                BestCatchesList.Add(pair.Value);
            }
        }
        FishSeenList = new List<IntIntPair>();
        if (FishSeen != null)
        {
            foreach (KeyValuePair<int, int> pair in FishSeen)
            {
                FishSeenList.Add(new IntIntPair(pair.Key, pair.Value));
            }
        }
        FishCaughtList = new List<IntIntPair>();
        if (FishCaught != null)
        {
            foreach (KeyValuePair<int, int> pair in FishCaught)
            {
                FishCaughtList.Add(new IntIntPair(pair.Key, pair.Value));
            }
        }
        BaitUsedList = new List<StringIntPair>();
        if (BaitUsed != null)
        {
            foreach (KeyValuePair<string, int> pair in BaitUsed)
            {
                BaitUsedList.Add(new StringIntPair(pair.Key, pair.Value));
            }
        }
        LuresList = new List<IntIntPair>();
        if (Lures != null)
        {
            foreach (KeyValuePair<int, int> pair in Lures)
            {
                LuresList.Add(new IntIntPair(pair.Key, pair.Value));
            }
        }
    }

    // Entries with a non-positive id or an empty bait key are dropped.
    public void RestoreFromSerialization()
    {
        BestCatches = new Dictionary<int, FishRecord>();
        if (BestCatchesList != null)
        {
            foreach (FishRecord record in BestCatchesList)
            {
                if (record.SpeciesID > 0)
                {
                    // If a list repeats an id, the later entry overwrites the earlier one.
                    BestCatches[record.SpeciesID] = record;
                }
            }
        }
        FishSeen = new Dictionary<int, int>();
        if (FishSeenList != null)
        {
            foreach (IntIntPair pair in FishSeenList)
            {
                if (pair.Key > 0)
                {
                    FishSeen[pair.Key] = pair.Value;
                }
            }
        }
        FishCaught = new Dictionary<int, int>();
        if (FishCaughtList != null)
        {
            foreach (IntIntPair pair in FishCaughtList)
            {
                if (pair.Key > 0)
                {
                    FishCaught[pair.Key] = pair.Value;
                }
            }
        }
        BaitUsed = new Dictionary<string, int>();
        if (BaitUsedList != null)
        {
            foreach (StringIntPair pair in BaitUsedList)
            {
                if (!string.IsNullOrEmpty(pair.Key))
                {
                    BaitUsed[pair.Key] = pair.Value;
                }
            }
        }
        Lures = new Dictionary<int, int>();
        if (LuresList != null)
        {
            foreach (IntIntPair pair in LuresList)
            {
                if (pair.Key > 0)
                {
                    Lures[pair.Key] = pair.Value;
                }
            }
        }
    }
}

[Serializable]
public class FishingDataResponse
{
    public bool success;
    public string data;
    public string error;
}

[Serializable]
public class FishingMinigameData
{
    public int speciesId;
    public string displayName;
    public int rarity;
    public int movementPattern;
    public float baseSpeed;
    public float gravityMultiplier;
    public float difficultyModifier;
    public bool treasureSpawned;
}
