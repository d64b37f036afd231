/*
 * Holds the current inventory sort state (Key, Ascending and the menu heading in Chosen) and
 * orders lists of InventoryItem by it. Choose, ReloadSaved and ResetToDefaults all go through
 * ApplyMenu, which checks the heading, records it in Chosen and sets Key and Ascending through
 * Set. Only Choose writes the heading to PlayerPrefs, and ResetToDefaults deletes it. Apply,
 * ForMenu and ForMenuWithScores then use that state or an explicit key and hand off to Order or
 * BestForMe. Order builds per-item key functions from the item database and inventory and chains
 * fixed tie-breakers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
///  Inventory sort: which key and direction. Null key = recency.
/// </summary>
public static class InventorySort
{
    /// <summary>
    /// PlayerPrefs key under which Choose stores the validated menu heading and from which Saved
    /// reads it.
    /// </summary>
    public const string Preference = "Items.Bag.Sort.v1";
    public static readonly string[] Keys = { "Level", "Rarity", "Quality", "Part", "Class" };
    public const string DefaultKey = "Best for me";
    public static readonly string[] MenuKeys =
    {
        "Best for me",
        "Recent",
        "Rarity",
        "Name",
        "Level",
        "Value"
    };
    /// <summary>
    /// Changed only through Set; a null Key makes Apply return the input list itself, unsorted.
    /// </summary>
    public static string Key { get; private set; }
    public static string Chosen { get; private set; } = DefaultKey;
    public static bool Ascending { get; private set; }

    /// <summary>
    /// Fires when the sort is reloaded or reset, so an open grid can re-sort on its own.
    /// </summary>
    public static event System.Action Changed;

    /// <summary>
    /// Changes only Key and Ascending, leaving Chosen and PlayerPrefs as they are and not raising
    /// Changed.
    /// </summary>
    public static void Set(string key, bool ascending)
    {
        Key = key;
        Ascending = ascending;
    }

    /// <summary>The player's own choice. Unlike Set, this is remembered.</summary>
    public static void Choose(string menuKey)
    {
        ApplyMenu(menuKey);
        // The comparison uses Chosen after ApplyMenu has checked it, so an unknown heading is
        // stored as Best for me; an unchanged value skips the write and Save.
        if (PlayerPrefs.GetString(Preference, null) == Chosen)
        {
            return;
        }

        PlayerPrefs.SetString(Preference, Chosen);
        PlayerPrefs.Save();
    }

    /// <summary>Last saved choice, or Best for me.</summary>
    public static string Saved()
    {
        var saved = PlayerPrefs.GetString(Preference, DefaultKey);
        // Any stored string that is not one of MenuKeys falls back to DefaultKey, so ApplyMenu
        // always receives a known heading.
        return Array.IndexOf(MenuKeys, saved) < 0 ? DefaultKey : saved;
    }

    public static void ReloadSaved()
    {
        ApplyMenu(Saved());
        Changed?.Invoke();
    }

    public static void ResetToDefaults()
    {
        // With the preference deleted, a later Saved call returns DefaultKey until Choose runs
        // again.
        PlayerPrefs.DeleteKey(Preference);
        ApplyMenu(DefaultKey);
        Changed?.Invoke();
    }

    /// <summary>Map a menu heading onto the sort keys.</summary>
    private static void ApplyMenu(string menuKey)
    {
        if (Array.IndexOf(MenuKeys, menuKey) < 0) menuKey = DefaultKey;
        Chosen = menuKey;
        // For example, "Recent" gives Key null and descending, "Name" gives Key "Name" ascending
        // (A to Z), and every other heading, such as "Level", sorts descending, highest first.
        Set(menuKey == "Recent" ? null : menuKey, menuKey == "Name");
    }

    /// <summary>
    ///  Sorted copy of the grid, or the same list when no sort applies.
    /// </summary>
    public static List<InventoryItem> Apply(List<InventoryItem> items) =>
        Key == null ? items : Order(items, Key, Ascending);

    /// <summary>
    ///  Menu content, newest first for Recent, otherwise in the order of the given key.
    /// </summary>
    public static List<InventoryItem> ForMenu(List<InventoryItem> items, string key)
    {
        if (items == null) return new List<InventoryItem>();
        // Drops nulls and reverses the remaining input order, so [a, b, c] becomes [c, b, a] in a
        // new list.
        if (key == null || key == "Recent")
        {
            var recent = items.Where(i => i != null).ToList();
            recent.Reverse();
            return recent;
        }

        // Only Name sorts ascending, the same direction ApplyMenu picks for that heading.
        return Order(items, key, key == "Name");
    }

    /// <summary>
    ///  Like ForMenu, but Best for me uses the precomputed scores.
    /// </summary>
    public static List<InventoryItem> ForMenuWithScores(
        List<InventoryItem> items,
        string key,
        Dictionary<int, ItemUpgradeScore.Result> scores)
    {
        if (key != DefaultKey) return ForMenu(items, key);
        if (items == null) return new List<InventoryItem>();

        // Every non-null item's itemUniqueID must be in scores, or the dictionary indexer throws
        // KeyNotFoundException.
        return BestForMe(items.Where(i => i != null), i => scores[i.itemUniqueID]);
    }

    private static List<InventoryItem> BestForMe(
        IEnumerable<InventoryItem> source,
        System.Func<InventoryItem, ItemUpgradeScore.Result> score)
    {
        // Sorts by Group ascending, then by Score descending for usable results only (the rest tie
        // at 0), then by quality descending for gear only. LINQ ordering is stable, so items still
        // tied keep their source order.
        return source
            .Select(i => new { Instance = i, Result = score(i) })
            .OrderBy(i => i.Result.Group)
            .ThenByDescending(i => i.Result.Usable ? i.Result.Score : 0f)
            .ThenByDescending(i => i.Result.Gear ? i.Instance.quality : 0)
            .Select(i => i.Instance)
            .ToList();
    }

    public static List<InventoryItem> Order(List<InventoryItem> items, string key, bool ascending)
    {
        if (items == null) return new List<InventoryItem>();
        var helper = ItemsGameData.Helper;
        var inventory = ItemsGameData.Inventory;
        // Returns null when the helper or its database is missing. Each key function below maps
        // that null to a default: level 0, part RightHand, class Any.
        System.Func<InventoryItem, Item> def =
            i => helper == null || helper.ItemDatabase == null ? null : helper.ItemDatabase.FetchItemByID(i.itemID);

        System.Func<InventoryItem, int> level = i => def(i)?.ItemLevel ?? 0;
        System.Func<InventoryItem, Item.UseAs> part = i => def(i)?.useAs ?? Item.UseAs.RightHand;
        System.Func<InventoryItem, PlayerStats.PlayerClass> cls = i =>
        {
            var definition = def(i);
            return definition == null || definition.requiredClass == null
                   || definition.requiredClass.Length == 0
                ? PlayerStats.PlayerClass.Any
                : definition.requiredClass[0];
        };
        // Rarity is computed from the upgrade, the mod count (0 when itemMods is null) and the
        // item ID, and is 0 when no inventory exists.
        System.Func<InventoryItem, int> rarity = i =>
            inventory == null ? 0 : inventory.getItemRarity(i.itemUpgrade, i.itemMods != null ? i.itemMods.Count : 0, i.itemID);

        // Secondary keys are fixed, so ties never fall back to grid order.
        var rows = items.Where(i => i != null);
        // Any key not listed below returns the non-null items in their input order.
        switch (key)
        {
            case DefaultKey:
                // The season is resolved once per call and reused for every item's evaluation.
                int season = Inventory.ResolveDisplaySeason();
                return BestForMe(rows, i => ItemUpgradeScore.Evaluate(i, def(i), inventory, season));
            case "Level":
                // In ascending order, ties on level are broken by rarity before part. In
                // descending order, part comes before rarity.
                return ascending
                    ? rows.OrderBy(level).ThenByDescending(rarity).ThenByDescending(part).ThenByDescending(i => i.itemID).ToList()
                    : rows.OrderByDescending(level).ThenByDescending(part).ThenByDescending(rarity).ThenByDescending(i => i.itemID).ToList();
            case "Rarity":
                return rows.By(rarity, ascending).ThenByDescending(level).ThenByDescending(i => i.itemID).ToList();
            case "Quality":
                return rows.By(i => i.quality, ascending).ThenByDescending(rarity).ThenByDescending(level)
                    .ThenByDescending(i => i.itemID).ToList();
            case "Part":
                return rows.By(part, ascending).ThenByDescending(rarity).ThenByDescending(level)
                    .ThenByDescending(i => i.itemID).ToList();
            case "Name":
                return rows.By(ItemName, ascending).ThenByDescending(i => i.itemID).ToList();
            case "Value":
                // The remote sale percent is read once per call. Items with no definition, refused
                // by vendors, or with a null price all count as 0.
                int remotePercent = helper != null ? helper.RemoteNpcSalePercent() : 0;
                return rows.By(i =>
                {
                    var definition = def(i);
                    if (definition == null || definition.VendorRefuses || helper == null) return 0;
                    return ObjectHelper.NpcSalePrice(definition, i, remotePercent) ?? 0;
                }, ascending).ThenByDescending(rarity).ThenByDescending(i => i.itemID).ToList();
            case "Class":
                return rows.By(cls, ascending).ThenByDescending(rarity).ThenByDescending(level)
                    .ThenByDescending(i => i.itemID).ToList();
        }
        return rows.ToList();
    }

    private static string ItemName(InventoryItem instance) =>
        InventoryGridView.PlainItemName(instance.itemID);

    /// <summary>
    /// The direction applies to the primary key only; every tie-breaker chained after it in Order
    /// stays descending.
    /// </summary>
    private static System.Linq.IOrderedEnumerable<InventoryItem> By<T>(this IEnumerable<InventoryItem> source,
        System.Func<InventoryItem, T> primary, bool ascending) =>
        ascending ? source.OrderBy(primary) : source.OrderByDescending(primary);
}
