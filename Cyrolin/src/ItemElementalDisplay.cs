/*
 * Works out the elemental mod values an item instance displays and formats them. Resolve reads the
 * elemental block from the instance's meta data, keeps the weapon or armour ids, applies temper
 * tiers and scales weapon values for upgrades. BuildLines colours those values as text, and Totals
 * with Compare add them into twelve buckets and list the differences.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ItemElementalDisplay
{
    public struct ModValue
    {
        public int mod;
        public int tier;
        public float value;
    }

    public static List<ModValue> Resolve(Item item, InventoryItem instance, int season, ObjectHelper helper)
    {
        List<ModValue> values = new List<ModValue>();
        if (item == null || instance == null || !ItemElementalReader.TryParse(instance.meta_data, out ItemElementalBlock block)) return values;
        SeasonalItemToken token = Inventory.ResolveDisplayTemperToken(instance.meta_data, season);
        bool weapon = ItemModDefinitions.IsWeaponSlot(item.useAs);
        // Tiers from the temper token for this season, if any, feed the resolver.
        ItemElementalReader.ResolveElementalMods(block, token != null ? token.tiers : null, item.ItemLevel, instance.quality,
            weapon, out ElementalDamage[] weaponMods, out ElementResistances armorMods);
        // Returns an empty list when the resolver yields nothing for the item's category.
        if (weapon ? weaponMods.Length == 0 : armorMods == null) return values;

        // Upgrade multiplier for weapons: a stat increase of 20 gives 1.2, so a value of 15
        // becomes Mathf.Round(18) = 18.
        float total = weapon && instance.itemUpgrade > 0 && helper != null
            ? 1f + helper.item_upgrade_stat_increase(instance.itemUpgrade, instance.quality) / 100f : 1f;
        int[] elementalIds = ItemElementalReader.ToElementalModIds(block);
        for (int index = 0; index < elementalIds.Length; index++)
        {
            int id = elementalIds[index];
            // Ids of 30 or less are weapon mods and the rest armour mods; each item keeps only its
            // own kind.
            if (weapon != (id <= 30)) continue;
            // The tier for the index-th elemental id sits at position 3 + index in the token's
            // tiers, and is 0 when absent.
            int tier = token != null && token.tiers.Length > 3 + index ? token.tiers[3 + index] : 0;
            if (!ItemModDefinitions.ResolveFinalValue(id, item.ItemLevel, instance.quality, tier, out float value)) continue;
            if (weapon && instance.itemUpgrade > 0) value = Mathf.Round(value * total);
            values.Add(new ModValue { mod = id, tier = tier, value = value });
        }
        return values;
    }

    public static List<string> BuildLines(Item item, InventoryItem instance, int season, ObjectHelper helper)
    {
        List<string> lines = new List<string>();
        foreach (ModValue value in Resolve(item, instance, season, helper))
        {
            if (!ArmoryModTextHelper.TryResolveDescriptionText(value.mod, out string name)) continue;
            // Tempered values take their tier colour; untempered ones are orange for ids up to 30
            // and blue above.
            string color = value.tier > 0 ? ArmoryColorHelper.GetTemperTierColorHex(value.tier)
                : value.mod <= 30 ? "ff8000" : "00b0ff";
            lines.Add($"<color=#{color}>{value.value:0.##} {name}</color>");
        }
        return lines;
    }

    /// <summary>
    /// Bucket index is mod id minus 25, so ids 25 to 36 fill buckets 0 to 11, and id 37 is added to
    /// every bucket from 6 to 11. A mod 31 value of 5 adds 5 to bucket 6.
    /// </summary>
    public static float[] Totals(List<ModValue> values)
    {
        float[] totals = new float[12];
        foreach (ModValue value in values)
        {
            if (value.mod == 37) for (int index = 6; index < totals.Length; index++) totals[index] += value.value;
            else totals[value.mod - 25] += value.value;
        }
        return totals;
    }

    /// <summary>
    /// Differences under 0.005 are left out; each line is coloured and signed by direction, so 12
    /// against 10 gives "+2". The result ends with a newline, or is empty when nothing differs.
    /// </summary>
    public static string Compare(float[] candidate, float[] equipped)
    {
        List<string> lines = new List<string>();
        for (int index = 0; index < candidate.Length; index++)
        {
            float difference = candidate[index] - equipped[index];
            if (Mathf.Abs(difference) < 0.005f || !ArmoryModTextHelper.TryResolveDescriptionText(index + 25, out string name)) continue;
            string color = difference > 0f ? "green" : "red";
            string sign = difference > 0f ? "+" : string.Empty;
            lines.Add($"<color={color}>{sign}{difference:0.##} {name}</color>");
        }
        return lines.Count > 0 ? string.Join("\n", lines) + "\n" : string.Empty;
    }
}
