using System;
using UnityEngine;

/// <summary>
/// An item definition, as listed by ItemDatabase. A held item is an InventoryItem that names one
/// of these by ItemID.
/// </summary>
[Serializable]
public class Item
{
    public int ItemID;
    public string name;
    public UseAs useAs;
    public PlayerStats.PlayerClass[] requiredClass = new PlayerStats.PlayerClass[0];
    /// <summary>
    /// Base stats, one value per stat index.
    /// </summary>
    public float[] ItemStats = new float[0];
    public int ItemLevel;
    public Restrictions[] restrictions = new Restrictions[0];
    /// <summary>
    /// Extra values whose meaning depends on useAs; for a summon the first is its pet ability.
    /// </summary>
    public int[] misc_data = new int[0];
    public int ConsumibleCharges;
    public float UseCoolDown;
    public bool isPremium;
    public bool isStackable;
    public bool isItemArrow;
    public int rarity;
    public UniqueEquipmentPower uniquePower;

    /// <summary>Set from the live switches: vendors refuse craftable material boxes.</summary>
    public static bool CraftableBoxSaleRefusedOn;

    public const int MINION_SEED_ITEM = 29817;

    /// <summary>
    /// Upgrade stones that shards replaced. They stay in bags but are no longer used.
    /// </summary>
    static readonly int[] RetiredUpgradeStones = { 3000, 3001, 3002 };

    /// <summary>
    /// The first ten values are the worn slots, in gear slot order, then the two potions. Their
    /// order is read by range checks and used as an index, so new values go at the end. Names
    /// form localization keys, so no value has a second name.
    /// </summary>
    public enum UseAs
    {
        RightHand,
        LeftHand,
        Helmet,
        Belt,
        Chest,
        Gloves,
        Pants,
        Boots,
        Neck,
        Ring,
        HPPotion,
        MPPotion,
        SkillMain,
        SkillSecondary,
        SafeGuardStone,
        UpgradeStone,
        Consumable,
        Teleport,
        Summon,
        RewardChest,
        SkinBody,
        SkinWeapon,
        SkinBodyV2,
        SkinWeaponV2,
        Egg,
        Misc,
        Shoulders,
        Bracers,
        PowerStone
    }

    public enum Restrictions
    {
        tradeable,
        NOT_tradeable,
        NOT_monster_dropable,
        seasonal_item,
        ten_day_expiry,
        rebirth_25_required,
    }

    /// <summary>Seed data kept in the meta_data of a minion seed item.</summary>
    [Serializable]
    public class MinionSeedData
    {
        public int body;
        public bool red;
        public bool gold;
    }

    public Item() { }

    /// <summary>A bare definition with only a level and a slot, for rules that read just those.</summary>
    public Item(int ItemLevel, UseAs useAs)
    {
        this.ItemLevel = ItemLevel;
        this.useAs = useAs;
    }

    public Item(int ItemID, UseAs useAs, PlayerStats.PlayerClass[] requiredClass, float[] ItemStats, int ItemLevel, params Restrictions[] restrictions)
    {
        this.ItemID = ItemID;
        this.useAs = useAs;
        this.requiredClass = requiredClass;
        this.ItemStats = ItemStats;
        this.ItemLevel = ItemLevel;
        this.restrictions = restrictions;
    }

    public string itemName => name;

    /// <summary>
    /// True for a craftable material box while box sales are refused.
    /// </summary>
    public bool VendorRefuses => CraftableBoxSaleRefusedOn
        && MaterialBoxes.TryGetMaterial(ItemID, out material.material_translation boxed)
        && MaterialBoxes.IsCraftable(boxed);

    /// <summary>Premium items can't be marked as trash.</summary>
    public bool TrashMarkable => !isPremium;

    /// <summary>Worn slots whose items carry a quality.</summary>
    public static bool IsQualityGearSlot(UseAs slot) => slot >= UseAs.RightHand && slot <= UseAs.Ring;

    public static bool IsRetiredUpgradeStone(int itemID) => Array.IndexOf(RetiredUpgradeStones, itemID) >= 0;

    /// <summary>
    /// The seed a minion seed item holds, or null for any other item or unreadable meta_data.
    /// </summary>
    public static MinionSeedData ReadMinionSeed(int itemID, string meta_data)
    {
        if (itemID != MINION_SEED_ITEM || string.IsNullOrEmpty(meta_data) || !meta_data.StartsWith("{")) return null;
        try
        {
            return JsonUtility.FromJson<MinionSeedData>(meta_data);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
