/*
 * Keeps one player's bestiary counters as a serializable list of rows, one per monster, with a
 * lookup index built lazily from that list. Reads go through Find; writes go through GetOrAdd,
 * which creates a missing row and adds it to both the list and the index so the two stay in step.
 * BestiaryCatalogueEntry holds the static description of a monster, with its regular stats packed
 * into an array read by index.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

/// <summary>One player's knowledge of the monsters, one row per monster, keyed by MobId.</summary>
[Serializable]
public class BestiaryData
{
    public List<BestiaryMonsterRow> Rows = new List<BestiaryMonsterRow>();

    /// <summary>
    /// Not serialized, so a deserialized instance starts with a null index and Find rebuilds it
    /// from Rows on first use.
    /// </summary>
    [NonSerialized] Dictionary<int, BestiaryMonsterRow> _byId;

    public BestiaryMonsterRow Find(int mobId)
    {
        if (_byId == null)
        {
            if (Rows == null) Rows = new List<BestiaryMonsterRow>();
            _byId = new Dictionary<int, BestiaryMonsterRow>(Rows.Count);
            foreach (var row in Rows)
            {
                // Null rows and ids of zero or below are skipped, and of two rows with the same
                // MobId the later one wins. Rows added straight to the list after this build are
                // not seen by Find.
                if (row != null && row.MobId > 0) _byId[row.MobId] = row;
            }
        }

        BestiaryMonsterRow found;
        return _byId.TryGetValue(mobId, out found) ? found : null;
    }

    public int Kills(int mobId)
    {
        // An unknown monster reads as zero kills.
        return Find(mobId)?.Kills ?? 0;
    }

    public void AddKill(int mobId, int step, long utcSeconds)
    {
        var row = GetOrAdd(mobId);
        // GetOrAdd returns null for ids of zero or below, so such kills are dropped.
        if (row == null) return;
        row.Kills++;
        // Only a row with no timestamp yet records one, so later kills never move it; HighestStep
        // keeps the maximum, e.g. steps 3 then 1 leave 3.
        if (row.FirstKillUtc <= 0) row.FirstKillUtc = utcSeconds;
        if (step > row.HighestStep) row.HighestStep = step;
    }

    public void AddDeath(int mobId)
    {
        var row = GetOrAdd(mobId);
        if (row != null) row.Deaths++;
    }

    public bool AddFoundItem(int mobId, int itemId)
    {
        // Returns false for nonpositive ids or an item already recorded, so true means newly
        // found; the id check also guarantees GetOrAdd returns a row.
        if (mobId <= 0 || itemId <= 0 || HasFoundItem(mobId, itemId)) return false;
        var row = GetOrAdd(mobId);
        if (row.FoundItems == null) row.FoundItems = new List<int>();
        row.FoundItems.Add(itemId);
        return true;
    }

    public bool AddFoundMaterial(int mobId, int materialId)
    {
        if (mobId <= 0 || materialId <= 0 || HasFoundMaterial(mobId, materialId)) return false;
        var row = GetOrAdd(mobId);
        if (row.FoundMaterials == null) row.FoundMaterials = new List<int>();
        row.FoundMaterials.Add(materialId);
        return true;
    }

    public bool HasFoundItem(int mobId, int itemId)
    {
        var row = Find(mobId);
        return row != null && row.FoundItems != null && row.FoundItems.Contains(itemId);
    }

    public bool HasFoundMaterial(int mobId, int materialId)
    {
        var row = Find(mobId);
        return row != null && row.FoundMaterials != null && row.FoundMaterials.Contains(materialId);
    }

    /// <summary>Overwrites this monster's counters with the given row's.</summary>
    public void Upsert(BestiaryMonsterRow source)
    {
        if (source == null || source.MobId <= 0) return;
        var row = GetOrAdd(source.MobId);
        if (row == null) return;
        // A plain overwrite, not a merge: a source with fewer kills lowers the stored count.
        row.Kills = source.Kills;
        row.Deaths = source.Deaths;
        row.FirstKillUtc = source.FirstKillUtc;
        row.HighestStep = source.HighestStep;
        // Fresh copies keep this row from sharing lists with the source; a null source list
        // becomes an empty one.
        row.FoundItems = source.FoundItems == null ? new List<int>() : new List<int>(source.FoundItems);
        row.FoundMaterials = source.FoundMaterials == null ? new List<int>() : new List<int>(source.FoundMaterials);
    }

    BestiaryMonsterRow GetOrAdd(int mobId)
    {
        if (mobId <= 0) return null;
        // Calling Find first also builds _byId, which the insert below depends on.
        var row = Find(mobId);
        if (row != null) return row;
        row = new BestiaryMonsterRow { MobId = mobId };
        Rows.Add(row);
        _byId[mobId] = row;
        return row;
    }
}

[Serializable]
public class BestiaryDropEntry
{
    public material.material_translation Material;
    public BestiaryRules.Rarity Rarity;
    public bool Hidden;
}

/// <summary>One monster's static identity. Knowledge travels separately, keyed by MobId.</summary>
[Serializable]
public class BestiaryCatalogueEntry
{
    public const int STAT_PHYSICAL_DAMAGE = 0;
    public const int STAT_CRITICAL_CHANCE = 1;
    public const int STAT_MAGICAL_DAMAGE = 2;
    public const int STAT_HP = 3;
    public const int STAT_MP = 4;
    public const int STAT_PHYSICAL_DEFENSE = 5;
    public const int STAT_MAGICAL_DEFENSE = 6;
    public const int STAT_DODGE_CHANCE = 7;
    public const int STAT_COUNT = 8;

    public int MobId;
    public string Name;
    public int Level;

    // The whole regular stat set: eight numbers, indexed by the STAT_ constants above.
    // Stored as an array so new stats cost no signature churn.
    public float[] Stats;

    public float AttackSpeed;
    public float AttackRange;
    public int Behaviour;

    public bool IsBoss;
    public BestiaryDamageType DamageType;

    // The maps this monster spawns on.
    public string[] MapIds;

    public BestiaryDropEntry[] Drops;
    public float PhysicalDamage => StatAt(STAT_PHYSICAL_DAMAGE);
    public float CriticalChance => StatAt(STAT_CRITICAL_CHANCE);
    public float MagicalDamage => StatAt(STAT_MAGICAL_DAMAGE);
    public float Hp => StatAt(STAT_HP);
    public float Mp => StatAt(STAT_MP);
    public float PhysicalDefense => StatAt(STAT_PHYSICAL_DEFENSE);
    public float MagicalDefense => StatAt(STAT_MAGICAL_DEFENSE);
    public float DodgeChance => StatAt(STAT_DODGE_CHANCE);

    /// <summary>The damage stat that matches the monster's damage type.</summary>
    public float BaseDamage => DamageType == BestiaryDamageType.Magical
        ? MagicalDamage : PhysicalDamage;

    float StatAt(int index)
    {
        // Missing or short Stats arrays read as zero instead of throwing; e.g. a five-element
        // array gives 0 for PhysicalDefense, MagicalDefense and DodgeChance.
        if (Stats == null || index < 0 || index >= Stats.Length) return 0f;
        return Stats[index];
    }

    // Optional, so an older build reads it as absent.
    [OptionalField] public int[] ItemIds;
    // Parallel to ItemIds.
    [OptionalField] public byte[] ItemRarities;
}
