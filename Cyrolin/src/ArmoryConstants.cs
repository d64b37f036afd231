/// <summary>
/// Central configuration for the Armory (Gear Snapshot) system.
/// </summary>
public static class ArmoryConstants
{
    /// <summary>
    /// Equals the number of PRESET_NAMES entries and the starting capacity of
    /// ArmoryPlayerData.slots.
    /// </summary>
    public const int MAX_SLOTS = 10;
    /// <summary>
    /// With 10 slots in total, 8 remain beyond the free ones.
    /// </summary>
    public const int FREE_SLOTS = 2;
    public const int GOLD_PRICE_PER_SLOT_BASE = 100_000;
    /// <summary>
    /// Must equal the length of ArmorySlotMapping.Slots and the 19 written into
    /// ArmoryLoadoutSlot.itemUids.
    /// </summary>
    public const int GEAR_SLOT_COUNT = 19;
    public const int GEM_PRICE_PER_SLOT = 565;
    /// <summary>
    /// Same limit as the one noted on ArmoryLoadoutSlot.loadoutName.
    /// </summary>
    public const int MAX_NAME_LENGTH = 24;
    public const float SHARE_COOLDOWN = 30f;
    public const int HASH_LENGTH = 8;
    public const float ITEM_LINK_COOLDOWN = 5f;
    public const int ITEM_LINK_HOURLY_CAP = 30;
    public const string ITEM_LINK_NAMES_FLAG = "item_link_names_v1";
    public const string ITEM_LINK_MARKS_FLAG = "item_link_marks_v1";
    public const string PARTY_PICKUP_FLAG = "party_pickup_server_v1";
    public const string ITEM_LINK_TEXT = "Item Link";

    /// <summary>Preset loadout names available to players</summary>
    public static readonly string[] PRESET_NAMES = new string[]
    {
        "PvP Build",
        "PvE Build",
        "Farming",
        "Boss Run",
        "Tank",
        "DPS",
        "Support",
        "Arena",
        "Leveling",
        "Default"
    };
}

/// <summary>
/// Maps each of the 19 gear slots to a natural Item.UseAs value.
/// Weapons → natural hand slot, accessories → Neck/Ring explicitly.
/// </summary>
public static class ArmorySlotMapping
{
    /// <summary>
    /// The array index is the gear slot number used by itemUids and ArmorySnapshotItem.slotIndex,
    /// so reordering remaps every saved loadout and snapshot. Indices 10 to 12 and 13 to 15 share a
    /// UseAs value, so only the index tells those slots apart.
    /// </summary>
    public static readonly Item.UseAs[] Slots = new Item.UseAs[]
    {
        Item.UseAs.RightHand,       // 0: Weapon
        Item.UseAs.LeftHand,        // 1: Shield
        Item.UseAs.Helmet,          // 2: Helmet
        Item.UseAs.Chest,           // 3: Chest
        Item.UseAs.Gloves,          // 4: Gloves
        Item.UseAs.Belt,            // 5: Belt
        Item.UseAs.Pants,           // 6: Pants
        Item.UseAs.Boots,           // 7: Boots
        Item.UseAs.Neck,            // 8: Neck
        Item.UseAs.Ring,            // 9: Right Ring
        Item.UseAs.SkillMain,       // 10: Skill 1
        Item.UseAs.SkillMain,       // 11: Skill 2
        Item.UseAs.SkillMain,       // 12: Skill 3
        Item.UseAs.SkillSecondary,  // 13: Skill II 1
        Item.UseAs.SkillSecondary,  // 14: Skill II 2
        Item.UseAs.SkillSecondary,  // 15: Skill II 3
        Item.UseAs.SafeGuardStone,  // 16: SafeGuard Stone
        Item.UseAs.HPPotion,        // 17: HP Potion
        Item.UseAs.MPPotion,        // 18: MP Potion
    };
}
