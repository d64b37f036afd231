/*
 * Turns armory item lists into a nine-slot stat total and a quality score, and draws them as
 * label/value rows in a UI Toolkit container. Stats come either from snapshot items or from a
 * loadout whose UIDs are first resolved against the local player's items into snapshot items. Each
 * stat adds an upgrade bonus and a quality bonus to the item's base value, then rounds per stat
 * index. The quality score averages bounded quality over twelve parts and counts only the gear
 * types accepted by IsQualityScoreGearUseAs.
 */
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Computes aggregate stats from snapshot items and renders stat row visual elements
/// using the reusable chrome-style stat display (buildviewer-stat-item pattern).
/// </summary>
public static class ArmoryStatHelper
{
    /// <summary>
    /// This divisor matches the twelve gear types accepted by IsQualityScoreGearUseAs. Missing gear
    /// adds nothing but still counts in the divisor, so it lowers the average.
    /// </summary>
    private const int TOTAL_QUALITY_PARTS = 12;

    /// <summary>
    /// Computes total stat values from snapshot items using item stats + upgrade bonus + quality bonus.
    /// </summary>
    public static float[] ComputeStats(List<ArmorySnapshotItem> items, ObjectHelper objectHelper)
    {
        // Missing input yields nine zeros rather than null, so callers can index the result
        // directly.
        float[] totals = new float[9];
        if (items == null || objectHelper == null || objectHelper.ItemDatabase == null)
        {
            return totals;
        }

        for (int i = 0; i < items.Count; i++)
        {
            ArmorySnapshotItem snapshotItem = items[i];
            if (snapshotItem == null || snapshotItem.itemId <= 0) continue;

            Item dbItem = objectHelper.ItemDatabase.FetchItemByID(snapshotItem.itemId);
            if (dbItem == null || dbItem.ItemStats == null) continue;

            // Only the first nine base stats are read, and a shorter stat array fills only its own
            // indices.
            for (int j = 0; j < Mathf.Min(9, dbItem.ItemStats.Length); j++)
            {
                float baseStat = dbItem.ItemStats[j];
                // Zero base stats are skipped because both bonuses would be zero as well.
                if (Mathf.Approximately(baseStat, 0f)) continue;

                // Both bonuses are percentages of the base, rounded through decimal to two places
                // away from zero. For example, base 7 with a 10% upgrade and 5% quality gives 0.7
                // + 0.35, so 8.05.
                float upgradeBonus = (float)System.Math.Round(
                    (decimal)(baseStat * (objectHelper.item_upgrade_stat_increase(snapshotItem.itemUpgrade, snapshotItem.itemQuality) / 100f)), 2, System.MidpointRounding.AwayFromZero);
                float qualityBonus = (float)System.Math.Round(
                    (decimal)(baseStat * (QualityVariables.GetStatMultiplierForQuality(snapshotItem.itemQuality) / 100f)), 2, System.MidpointRounding.AwayFromZero);
                float effectiveStat = baseStat + upgradeBonus + qualityBonus;

                // No rounding for criticalDamagePercentage (index 1)
                // and dodgeChance (index 7); all other stats use Mathf.Round (0 decimals)
                switch (j)
                {
                    case 1: // criticalDamagePercentage
                        break;
                    case 7: // dodgeChance
                        break;
                    default:
                        // Mathf.Round sends halves to the even integer. The 8.05 above becomes 8
                        // here, but stays 8.05 at index 1 or 7.
                        effectiveStat = Mathf.Round(effectiveStat);
                        break;
                }

                // Each item is rounded before it is added, so totals are sums of already-rounded
                // values.
                totals[j] += effectiveStat;
            }
        }

        return totals;
    }

    /// <summary>
    /// Populates a stat row container with stat-item elements using the reusable chrome-style
    /// stat display (buildviewer-stat-item pattern).
    /// </summary>
    public static void PopulateStats(VisualElement statsRow, float[] totals)
    {
        // Forwards -1, so no quality row is added.
        PopulateStats(statsRow, totals, -1, "buildviewer");
    }

    public static void PopulateStats(VisualElement statsRow, float[] totals, int qualityScore = -1, string classPrefix = "buildviewer")
    {
        if (statsRow == null || totals == null) return;
        // A blank prefix falls back to the default, keeping generated class names such as
        // "buildviewer-stat-item" usable.
        if (string.IsNullOrWhiteSpace(classPrefix)) classPrefix = "buildviewer";

        // Existing children are removed first, so repeated calls replace the rows rather than
        // append to them.
        statsRow.Clear();

        for (int i = 0; i < Mathf.Min(9, totals.Length); i++)
        {
            // Index 8 is computed but never shown, so at most eight stat rows appear.
            if (i == 8) continue;

            VisualElement statSlot = new VisualElement();
            statSlot.AddToClassList(classPrefix + "-stat-item");

            Label statName = new Label(LocalizationManager.Localize($"generic.stats.{i}"));
            statName.AddToClassList(classPrefix + "-stat-label");
            statSlot.Add(statName);

            // Values show at most two decimals, for example 8.054 displays as 8.05.
            Label statValue = new Label((Mathf.Round(totals[i] * 100f) / 100f).ToString());
            statValue.AddToClassList(classPrefix + "-stat-value");
            statSlot.Add(statValue);

            statsRow.Add(statSlot);
        }

        // A negative score means no quality row, while zero still shows one.
        if (qualityScore >= 0)
        {
            VisualElement qualitySlot = new VisualElement();
            qualitySlot.AddToClassList(classPrefix + "-stat-item");

            Label qualityLabel = new Label(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.item.quality", "Quality"));
            qualityLabel.AddToClassList(classPrefix + "-stat-label");
            qualitySlot.Add(qualityLabel);

            Label qualityValue = new Label(qualityScore.ToString());
            qualityValue.AddToClassList(classPrefix + "-stat-value");
            qualitySlot.Add(qualityValue);

            statsRow.Add(qualitySlot);
        }
    }

    /// <summary>
    /// Computes total stats from a live loadout by resolving UIDs to snapshot items.
    /// </summary>
    public static float[] ComputeStatsFromLoadout(ArmoryLoadoutSlot slot, ObjectHelper objectHelper)
    {
        if (slot == null || slot.itemUids == null || slot.itemUids.Length == 0 ||
            objectHelper == null || objectHelper.ItemDatabase == null)
        {
            return new float[9];
        }

        PlayerGeneral player = ArmoryIconHelper.FindLocalPlayer(objectHelper);
        // UIDs are resolved against the local player, so without one this returns nine zeros.
        if (player == null) return new float[9];

        List<ArmorySnapshotItem> snapshotItems = new List<ArmorySnapshotItem>(slot.itemUids.Length);
        for (int i = 0; i < slot.itemUids.Length; i++)
        {
            int uid = slot.itemUids[i];
            // Empty positions hold non-positive UIDs and are skipped, as are UIDs that no longer
            // resolve to an item.
            if (uid <= 0) continue;

            InventoryItem inventoryItem = ArmoryUidResolver.ResolvePlayerItemByUid(player, uid);
            if (inventoryItem == null || inventoryItem.itemID <= 0) continue;

            snapshotItems.Add(new ArmorySnapshotItem
            {
                itemId = inventoryItem.itemID,
                itemUpgrade = inventoryItem.itemUpgrade,
                itemQuality = inventoryItem.quality
            });
        }

        return ComputeStats(snapshotItems, objectHelper);
    }

    /// <summary>
    /// Computes the aggregate quality score from snapshot items: rounds(sum of bounded gear qualities / 12).
    /// </summary>
    public static int ComputeQualityScore(List<ArmorySnapshotItem> items, ObjectHelper objectHelper)
    {
        if (items == null || objectHelper == null || objectHelper.ItemDatabase == null)
        {
            return 0;
        }

        long totalQuality = 0; // long prevents overflow with many high-quality items
        for (int i = 0; i < items.Count; i++)
        {
            ArmorySnapshotItem snapshotItem = items[i];
            if (snapshotItem == null || snapshotItem.itemId <= 0) continue;

            Item dbItem = objectHelper.ItemDatabase.FetchItemByID(snapshotItem.itemId);
            // Items of other use types add nothing to the sum.
            if (dbItem == null || !IsQualityScoreGearUseAs(dbItem.useAs)) continue;

            totalQuality += QualityVariables.GetBoundedQualityScore(snapshotItem.itemQuality);
        }

        // For example, twelve gear items with bounded quality 80 give 960 / 12 = 80, and six such
        // items give 40. RoundToInt sends halves to the even integer.
        return Mathf.RoundToInt((float)totalQuality / TOTAL_QUALITY_PARTS);
    }

    /// <summary>
    /// Computes quality score from a live loadout by resolving UIDs to snapshot items.
    /// </summary>
    public static int ComputeQualityScoreFromLoadout(ArmoryLoadoutSlot slot, ObjectHelper objectHelper)
    {
        if (slot == null || slot.itemUids == null || slot.itemUids.Length == 0 ||
            objectHelper == null || objectHelper.ItemDatabase == null)
        {
            return 0;
        }

        PlayerGeneral player = ArmoryIconHelper.FindLocalPlayer(objectHelper);
        if (player == null) return 0;

        long totalQuality = 0; // long prevents overflow with many high-quality items
        for (int i = 0; i < slot.itemUids.Length; i++)
        {
            int uid = slot.itemUids[i];
            if (uid <= 0) continue;

            InventoryItem inventoryItem = ArmoryUidResolver.ResolvePlayerItemByUid(player, uid);
            if (inventoryItem == null || inventoryItem.itemID <= 0)
            {
                // Only unresolved UIDs at positions whose mapped slot type counts toward quality
                // are logged, since those lower the score.
                if (IsQualityScoreSlotIndex(i))
                {
                    Debug.LogWarning($"[WARNING][{UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}][ArmoryStatHelper][ComputeQualityScoreFromLoadout] Quality score: UID {uid} at slot {i} could not be resolved");
                }

                continue;
            }

            Item dbItem = objectHelper.ItemDatabase.FetchItemByID(inventoryItem.itemID);
            if (dbItem == null || !IsQualityScoreGearUseAs(dbItem.useAs)) continue;

            totalQuality += QualityVariables.GetBoundedQualityScore(inventoryItem.quality);
        }

        return Mathf.RoundToInt((float)totalQuality / TOTAL_QUALITY_PARTS);
    }

    private static bool IsQualityScoreGearUseAs(Item.UseAs useAs)
    {
        // Shared by both score methods and by the slot-index check below.
        return useAs is Item.UseAs.Helmet or
                        Item.UseAs.Chest or
                        Item.UseAs.Shoulders or
                        Item.UseAs.Bracers or
                        Item.UseAs.Neck or
                        Item.UseAs.Ring or
                        Item.UseAs.Gloves or
                        Item.UseAs.RightHand or
                        Item.UseAs.Pants or
                        Item.UseAs.Boots or
                        Item.UseAs.Belt or
                        Item.UseAs.PowerStone;
    }

    private static bool IsQualityScoreSlotIndex(int slotIndex)
    {
        // Loadout positions are matched to ArmorySlotMapping.Slots by index, so positions beyond
        // that array never count.
        return slotIndex >= 0 &&
               slotIndex < ArmorySlotMapping.Slots.Length &&
               IsQualityScoreGearUseAs(ArmorySlotMapping.Slots[slotIndex]);
    }
}
