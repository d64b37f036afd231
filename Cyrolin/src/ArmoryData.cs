using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

/// <summary>
/// A single loadout slot — 19 equipment entries + optional name + lock.
/// </summary>
[Serializable]
public class ArmoryLoadoutSlot
{
    public int slotIndex;
    public string loadoutName;               // Max 24 chars
    /// <summary>
    /// The length 19 is written out rather than taken from ArmoryConstants.GEAR_SLOT_COUNT. The two
    /// must stay equal.
    /// </summary>
    public int[] itemUids = new int[19];     // Item UIDs per gear slot
    /// <summary>
    /// Has no initializer, so this is null until filled.
    /// </summary>
    public ArmorySnapshotItem[] itemMetadata; // Extra item data (enchants, mods, ++) for saved loadouts
    public ArmorySlotStatus status;
    public bool isUnlocked;
    public ArmorySlotSource source;

    // ── Per-slot build ─────────────────────────────────────────────
    // Each slot owns its own skill build.
    // [OptionalField(VersionAdded = 1)] keeps old saves loadable.
    [OptionalField(VersionAdded = 1)]
    public int skillBuildVersion;
    /// <summary>
    /// Data saved before these fields loads with skillBuildVersion 0 and skillBuild null, and
    /// readers must handle both.
    /// </summary>
    [OptionalField(VersionAdded = 1)]
    public SkillBuildData skillBuild;
}

/// <summary>
/// All armory data for a single character.
/// </summary>
[Serializable]
public class ArmoryPlayerData
{
    /// <summary>
    /// This sets capacity only. The list starts empty.
    /// </summary>
    public List<ArmoryLoadoutSlot> slots = new List<ArmoryLoadoutSlot>(ArmoryConstants.MAX_SLOTS);
    public bool dataLoaded;

    public ArmoryLoadoutSlot GetSlot(int index)
    {
        // The index is the list position, not the slotIndex field. A null list or an out-of-range
        // index gives null instead of throwing.
        if (slots == null || index < 0 || index >= slots.Count) return null;
        return slots[index];
    }

    public bool IsSlotUnlocked(int index)
    {
        var slot = GetSlot(index);
        return slot != null && slot.isUnlocked;
    }
}
