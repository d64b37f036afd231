/*
 * Serializable record that ties a group of item IDs to bonuses on main stats and on augment stats
 * keyed by int; it holds data only.
 */
using System.Collections.Generic;

[System.Serializable]
public class ItemSet
{
    public int[] set_of_itemIDs;
    public float[] bonus_on_main_stats;
    public Dictionary<int, float> bonus_on_augment_stats;

    // Constructor
    public ItemSet() { }

    public ItemSet(int[] set_of_itemIDs, float[] bonus_on_main_stats, Dictionary<int, float> bonus_on_augment_stats)
    {
        this.set_of_itemIDs = set_of_itemIDs;
        this.bonus_on_main_stats = bonus_on_main_stats;
        this.bonus_on_augment_stats = bonus_on_augment_stats;
    }
}
