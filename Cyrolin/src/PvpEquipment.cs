/*
 * Defines a block of 50 item ids starting at 87,000, each a copy of one existing source item.
 * Position i in the table links id 87,000 + i to its source, so ids 87,000..87,049 map back
 * through SourceItemId. RegisterDefinitions must run against the item list before SlotPool can
 * find any of these items by slot and class.
 */
using System;
using System.Collections.Generic;

public static class PvpEquipment
{
    /// <summary>
    /// Mutable static flag; IsParked reports true only while it is set and the id is in range.
    /// </summary>
    public static bool PARKED = true;
    public const int FIRST_ITEM_ID = 87_000;
    private static readonly int[] SOURCE_ITEM_IDS = new int[]
    {
        1114, 1212, 1647, 1751, 2047, 2144, 1845, 1948,
        1414, 12_034, 1650, 1753, 2051, 2146, 1847, 1951,
        1311, 12_036, 1654, 1758, 2053, 2151, 1851, 1955,
        1514, 1658, 1764, 2058, 2155, 1856, 1957,
        2206, 2207, 2208, 2209, 2210, 2211, 2212, 2213, 2214,
        2307, 2308, 2309, 2310, 2311, 2312, 2313, 2314, 2315, 12_052
    };

    public static bool IsParked(int itemId)
    {
        return PARKED && itemId >= FIRST_ITEM_ID && itemId < FIRST_ITEM_ID + SOURCE_ITEM_IDS.Length;
    }

    public static bool IsDefinition(Item definition)
    {
        return definition != null && definition.ItemID >= FIRST_ITEM_ID && definition.ItemID < FIRST_ITEM_ID + SOURCE_ITEM_IDS.Length;
    }

    public static int SourceItemId(int itemId)
    {
        int index = itemId - FIRST_ITEM_ID;
        // Example: 87,001 maps to 1212. Ids outside the block are returned unchanged.
        return index >= 0 && index < SOURCE_ITEM_IDS.Length ? SOURCE_ITEM_IDS[index] : itemId;
    }

    // Adds one definition per source item, copied from that source item.
    public static void RegisterDefinitions(List<Item> items)
    {
        // Every definition is built before AddRange, so a clash or a bad source throws before the
        // list is changed.
        if (items == null) throw new ArgumentNullException("items");
        List<Item> additions = new List<Item>(SOURCE_ITEM_IDS.Length);
        for (int i = 0; i < SOURCE_ITEM_IDS.Length; i++)
        {
            int itemId = FIRST_ITEM_ID + i;
            if (items.Exists(item => item.ItemID == itemId))
                throw new InvalidOperationException("Egg equipment ID is already registered: " + itemId);
            // Find runs immediately inside the iteration, so the lambda reads the current i.
            Item source = items.Find(item => item.ItemID == SOURCE_ITEM_IDS[i]);
            additions.Add(CreateDefinition(itemId, source));
        }
        items.AddRange(additions);
    }

    // Items for the slot that the class, or any class, may use.
    public static List<Item> SlotPool(ItemDatabase database, Item.UseAs slot, PlayerStats.PlayerClass playerClass)
    {
        if (database == null) throw new ArgumentNullException("database");
        // An item qualifies if its required classes include the given class or PlayerClass.Any.
        return database.items.FindAll(item => IsDefinition(item) && item.useAs == slot &&
            (Array.IndexOf(item.requiredClass, playerClass) >= 0 || Array.IndexOf(item.requiredClass, PlayerStats.PlayerClass.Any) >= 0));
    }

    private static Item CreateDefinition(int itemId, Item source)
    {
        // A source must be level 100, usable as equipment, have exactly 9 stats and list at least
        // one class; otherwise registration fails for that id.
        if (source == null || source.ItemLevel != 100 || !TierRewardRules.IsEquipment(source.useAs) ||
            source.ItemStats == null || source.ItemStats.Length != 9 || source.requiredClass == null || source.requiredClass.Length == 0)
            throw new InvalidOperationException("Egg equipment source definition is unavailable: " + itemId);
        // The class and stat arrays are cloned so the copy does not share them with its source.
        // The copy always gets level 100 and the same fixed four restrictions.
        return new Item(itemId, source.useAs, (PlayerStats.PlayerClass[])source.requiredClass.Clone(),
            (float[])source.ItemStats.Clone(), 100, new Item.Restrictions[]
                { Item.Restrictions.tradeable, Item.Restrictions.NOT_monster_dropable,
                  Item.Restrictions.seasonal_item, Item.Restrictions.ten_day_expiry });
    }
}
