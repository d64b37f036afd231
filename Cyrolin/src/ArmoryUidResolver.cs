/*
 * Finds a player's items by unique ID across the equipped, inventory and bank lists, reports which
 * list holds an item, gathers IDs into a set and checks the VIP plan name. Lookups scan the lists
 * in that order and return the first match. Only ResolvePlayerItemByUid falls back to
 * ObjectHelper.Current's inventory. Non-positive IDs never match.
 */
using System.Collections.Generic;

/// <summary>
/// Static utilities for resolving InventoryItems by UID.
/// </summary>
public static class ArmoryUidResolver
{
    public static bool IsPlatinumVip(PlayerGeneral player)
    {
        if (player == null)
        {
            return false;
        }

        string planName = player.PlayerStats?.vip_sub_plan_name ?? string.Empty;
        // Any plan name beginning with "Platinum" counts. Missing stats give an empty name and
        // false.
        return !string.IsNullOrEmpty(planName) && planName.StartsWith("Platinum");
    }

    /// <summary>
    /// Resolves an InventoryItem by unique ID from the player's inventory or ObjectHelper's fallback.
    /// Checks equipped, then inventory, then bank. Returns null if not found or uid is invalid.
    /// </summary>
    public static InventoryItem ResolvePlayerItemByUid(PlayerGeneral player, int itemUniqueId)
    {
        if (itemUniqueId <= 0) return null;

        if (player != null && player.PlayerInventory != null && player.PlayerInventory.Inventory != null)
        {
            Inventory inventory = player.PlayerInventory.Inventory;
            // Equipped is checked before inventory and bank, so an ID present in two lists
            // resolves to the equipped entry.
            InventoryItem item = FindByUid(inventory.EquippedList, itemUniqueId);
            if (item != null) return item;
            item = FindByUid(inventory.InventoryList, itemUniqueId);
            if (item != null) return item;
            item = FindByUid(inventory.BankList, itemUniqueId);
            if (item != null) return item;
        }

        // Fallback to ObjectHelper.Inventory
        if (ObjectHelper.Current != null && ObjectHelper.Current.Inventory != null)
        {
            // Reached when the player or its inventory is missing, or the ID was not found there.
            // The same three lists are searched in the same order.
            Inventory inventory = ObjectHelper.Current.Inventory;
            InventoryItem item = FindByUid(inventory.EquippedList, itemUniqueId);
            if (item != null) return item;
            item = FindByUid(inventory.InventoryList, itemUniqueId);
            if (item != null) return item;
            return FindByUid(inventory.BankList, itemUniqueId);
        }

        return null;
    }

    public static ItemLocationTag ResolveItemLocation(PlayerGeneral player, int itemUniqueId)
    {
        if (player == null || itemUniqueId <= 0)
        {
            return ItemLocationTag.Unknown;
        }

        // Unlike ResolvePlayerItemByUid there is no ObjectHelper fallback here, so an item found
        // only there reports Unknown.
        Inventory inventory = player.PlayerInventory != null ? player.PlayerInventory.Inventory : null;
        if (inventory == null)
        {
            return ItemLocationTag.Unknown;
        }

        if (FindByUid(inventory.EquippedList, itemUniqueId) != null)
        {
            return ItemLocationTag.Equipped;
        }

        if (FindByUid(inventory.InventoryList, itemUniqueId) != null)
        {
            return ItemLocationTag.Inventory;
        }

        if (FindByUid(inventory.BankList, itemUniqueId) != null)
        {
            return ItemLocationTag.Bank;
        }

        return ItemLocationTag.Unknown;
    }

    public static void AddAvailableUids(HashSet<int> uidSet, List<InventoryItem> items)
    {
        if (uidSet == null || items == null) return;
        for (int i = 0; i < items.Count; i++)
        {
            InventoryItem item = items[i];
            if (item == null || item.itemUniqueID <= 0) continue;
            // The set ignores IDs it already holds, so calling this for several lists merges them
            // without duplicates.
            uidSet.Add(item.itemUniqueID);
        }
    }

    private static InventoryItem FindByUid(List<InventoryItem> items, int itemUniqueId)
    {
        if (items == null || itemUniqueId <= 0) return null;
        for (int i = 0; i < items.Count; i++)
        {
            InventoryItem item = items[i];
            // A linear scan in which the first entry with a matching ID wins.
            if (item != null && item.itemUniqueID == itemUniqueId) return item;
        }
        return null;
    }
}
