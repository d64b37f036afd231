using System;
using System.Collections.Generic;

[Serializable]
public class FishSpecies
{
    public int ID;
    public string DisplayName;
    public string LoreDescription;
    public FishRarity Rarity;

    public List<string> AllowedServers; // Which servers this fish can spawn on
    public List<string> AllowedBiomes; // Which biomes this fish can spawn in
    public string RequiredWeather; // "" = any, "rain", "snow", "sunny", etc.
    public int ActiveTimeStartUTC; // Hour of day (0-23), -1 = all day
    public int ActiveTimeEndUTC; // Hour of day (0-23), -1 = all day

    public int RequiredLureMaterial; // Material ID, -1 for generic tools/bait
    public List<int> AlternativeLureMaterials; // Other materials that work

    public float MinCastDistance;
    public float MaxCastDistance;

    public float MinWeight; // kg
    public float MaxWeight; // kg
    public float MinLength; // cm
    public float MaxLength; // cm

    public FishMovementPattern MovementPattern;
    public float MovementSpeed; // Multiplier for fish erratic behavior
    public float GravityWeight; // How much it pulls the bobber down

    public float BaseDifficulty; // Multiplier for line tension stress

    public int ExperienceYield; // Fishing XP gained on successful catch
    public float PerfectCatchXPMultiplier; // Bonus for "golden" catches

    // Calculate sprite reference
    public string IconReference => $"fish_{ID}";

    /// <summary>
    /// Lists start empty rather than null so spawn filters can be read and extended without null
    /// checks.
    /// </summary>
    public FishSpecies()
    {
        ID = 0;
        DisplayName = "Unknown Fish";
        LoreDescription = "";
        Rarity = FishRarity.Common;
        AllowedServers = new List<string>();
        AllowedBiomes = new List<string>();
        RequiredWeather = "";
        // -1 for both hours means the fish is active all day.
        ActiveTimeStartUTC = -1;
        ActiveTimeEndUTC = -1;
        // -1 means generic tools or bait rather than a specific material.
        RequiredLureMaterial = -1;
        AlternativeLureMaterials = new List<int>();
        MinCastDistance = 0f;
        // The defaults give the valid ranges 0–1 cast distance, 0.1–5 kg and 10–50 cm. Each
        // minimum stays below its maximum.
        MaxCastDistance = 1f;
        MinWeight = 0.1f;
        MaxWeight = 5f;
        MinLength = 10f;
        MaxLength = 50f;
        MovementPattern = FishMovementPattern.Smooth;
        MovementSpeed = 1f;
        GravityWeight = 1f;
        BaseDifficulty = 1f;
        ExperienceYield = 10;
        PerfectCatchXPMultiplier = 1.5f;
    }
}

[Serializable]
public class CaughtFishInstance
{
    public int SpeciesID;
    public float Weight;
    public float Length;
    public int QualityScore;
    public long DateCaught;
    public string CaughtBy;
    public bool WasPerfectCatch;
    public bool TreasureObtained;
    public string CaughtInServer;
    public string CaughtInBiome;

    public CaughtFishInstance()
    {
        SpeciesID = 0;
        Weight = 0f;
        Length = 0f;
        QualityScore = 0;
        DateCaught = 0;
        // Strings start empty rather than null.
        CaughtBy = "";
        WasPerfectCatch = false;
        TreasureObtained = false;
        CaughtInServer = "";
        CaughtInBiome = "";
    }
}

[Serializable]
public class FishRecord
{
    public int SpeciesID;
    /// <summary>
    /// Weight and length are stored as whole hundredths so records compare exactly. For example,
    /// 3.2 kg is stored as 320.
    /// </summary>
    public int BestWeight;      // Fixed-point: 1 unit = 0.01 kg
    public int BestLength;      // Fixed-point: 1 unit = 0.01 cm
    public int BestQualityScore;
    public long BestCatchDate;
    public int TimesCaught;
    public int PerfectCatches;

    // Helper methods (convert fixed-point back to float for display)
    public float GetBestWeight() => BestWeight / 100f; // Convert back to kg
    /// <summary>
    /// Math.Round sends midpoints to the even neighbour. 0.125 kg becomes 12.5, which rounds to 12
    /// and reads back as 0.12.
    /// </summary>
    public void SetBestWeight(float kg) => BestWeight = (int)Math.Round(kg * 100f); // Convert to fixed-point
    public float GetBestLength() => BestLength / 100f; // Convert back to cm
    public void SetBestLength(float cm) => BestLength = (int)Math.Round(cm * 100f); // Convert to fixed-point

    public FishRecord()
    {
        SpeciesID = 0;
        BestWeight = 0;
        BestLength = 0;
        BestQualityScore = 0;
        BestCatchDate = 0;
        TimesCaught = 0;
        PerfectCatches = 0;
    }

    /// <summary>
    /// A new record starts all-zero, so the first real catch beats it on weight, length and
    /// quality.
    /// </summary>
    public FishRecord(int speciesID)
    {
        SpeciesID = speciesID;
        BestWeight = 0;
        BestLength = 0;
        BestQualityScore = 0;
        BestCatchDate = 0;
        TimesCaught = 0;
        PerfectCatches = 0;
    }
}
