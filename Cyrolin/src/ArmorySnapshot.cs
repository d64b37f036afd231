using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

/// <summary>
/// A self-contained snapshot of a character's gear and identity for sharing.
/// </summary>
[Serializable]
public class ArmorySnapshotData
{
    public ArmorySnapshotHeader header;
    public List<ArmorySnapshotItem> items = new List<ArmorySnapshotItem>();

    // ── Inspection extras ──────────────────────────────────────────
    // [OptionalField(VersionAdded = 1)] keeps older saves loadable
    // without these fields.
    [OptionalField(VersionAdded = 1)]
    public StatSheetDto inspectionStats;
    /// <summary>
    /// Snapshots written before these fields load with inspectionStats and skillBuild null and
    /// skillBuildVersion 0.
    /// </summary>
    [OptionalField(VersionAdded = 1)]
    public int skillBuildVersion;
    [OptionalField(VersionAdded = 1)]
    public SkillBuildData skillBuild;
}

[Serializable]
public class ArmorySnapshotHeader
{
    public string hash;
    public string playerName;
    public int playerClass;
    public int playerLevel;
    public int rebirths;
}

[Serializable]
public class ArmorySnapshotItem
{
    /// <summary>
    /// Same 0 to 18 index as ArmorySlotMapping.Slots and ArmoryLoadoutSlot.itemUids.
    /// </summary>
    public int slotIndex;           // 0-18 ordering
    public int itemId;
    public int itemUpgrade;
    public string itemMods;         // Serialized mods string
    public int itemEnchants;
    public int itemQuality;
    public int itemElemental;
    public string itemMetaData;     // Serialized metadata
}
