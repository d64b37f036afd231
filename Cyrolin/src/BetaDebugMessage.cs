/*
 * Defines the request and state records that carry beta debug tool actions and the resulting
 * player state, plus the limits and validators that check a request. The validators are pure
 * functions that read a request, an item or a database and return true only when every checked
 * field is within bounds. ValidPotions reuses ValidGear with a quality cap of zero, and ValidGear
 * checks both mod lists through ValidMods.
 */
using System;
using System.Linq;
using Mirror;

[Serializable]
public class BetaDebugRequest
{
    public BetaDebugAction action;
    public int value;
    public int[] itemIds;
    public int quality;
    public int upgrade;
    public int temper;
    public int[] normalMods;
    public int[] elementMods;
    public int[] levelStats;
    public int[] rebirthStats;
    public bool confirmed;
    public int gearPreset;
    public int pointPreset;
    public int questId;
    public int taskIndex;
    public int enchant;
}

[Serializable]
public class BetaDebugState
{
    public bool allowed;
    public bool busy;
    public int difficultyStep;
    public int playerClass;
    public int temperMinLevel;
    public int level;
    public int rebirths;
    public int levelCap;
    public int qualityCap;
    public int minRebirths;
    public int freeBagSlots;
    public int levelPoints;
    public int rebirthPoints;
    public int[] levelStats;
    public int[] rebirthStats;
    public int[] townIds;
    public string[] townNames;
    public int[] questIds;
    public int[] questStatus;
    public int[] questDs;
    public int difficultyUnlocked;
    public string[] questProgress;
    public string messageKey;
    public string[] messageArgs;
}

public static class BetaDebugRules
{
    public const int MAX_ITEMS = 10;
    public const int MAX_GOLD = 500000000;
    public const int MAX_GEMS = 100000;
    /// <summary>Ledger source for every beta-tools gem grant.</summary>
    public const string GEM_REASON = "beta_tools";
    /// <summary>Ledger source tag for minion-bag seeding.</summary>
    public const string MINION_SEED_SOURCE = "beta_tools";
    public const int MAX_KARMA = 1000000;
    public const int MAX_UPGRADE = 15;
    public const int MAX_TEMPER = 3;
    public const int MAX_QUEST_PROGRESS = 1000;
    public const int FISHING_NODE_BASE = 1000;
    public const float NODE_SPAWN_DISTANCE = 0.64f;
    public const int MAX_REBIRTH = 79;
    public const string REBIRTH_CAP_FLAG = "beta_rebirth_cap_v1";
    public const string GEAR_ENCHANT_FLAG = "beta_gear_enchant_v1";

    public static bool ValidKarma(int karma)
    {
        // Accepts the closed range from -1,000,000 to 1,000,000.
        return karma >= -MAX_KARMA && karma <= MAX_KARMA;
    }

    public static int ServerMaxRebirth(bool serverReportsCap)
    {
        // With the cap flag reported the ceiling is MAX_REBIRTH (79); otherwise it is 9000.
        return serverReportsCap ? MAX_REBIRTH : 9000;
    }

    public static bool CanHoldEnchant(Item item)
    {
        // Relies on the declaration order of Item.UseAs: every value from RightHand through
        // HPPotion inclusive may hold an enchant.
        return item != null && item.useAs >= Item.UseAs.RightHand && item.useAs <= Item.UseAs.HPPotion;
    }

    public static bool ValidEnchant(int enchantId, Item item, enchantsDB database)
    {
        // && binds tighter than ||, so enchant 0 passes for any item or database, while a nonzero
        // id needs an enchant-capable item and a base record in the database.
        return enchantId == 0
            || CanHoldEnchant(item) && database != null && database.FetchEnchantBase(enchantId) != null;
    }

    public static int LevelCap(int rebirths)
    {
        // Thirty or more rebirths raise the level cap from 150 to 9000.
        return rebirths >= 30 ? 9000 : 150;
    }

    public static bool ValidStats(int[] values, int budget)
    {
        // Needs exactly nine non-negative values with the last one zero; a null array or a
        // negative budget fails at once.
        if (values == null || values.Length != 9 || values[8] != 0 || budget < 0) return false;
        // Summing in a long keeps nine large ints from wrapping; e.g. a budget of 10 accepts
        // {3,3,4,0,0,0,0,0,0} and rejects any set that sums to 11.
        long total = 0;
        foreach (int value in values)
        {
            if (value < 0) return false;
            total += value;
        }

        return total <= budget;
    }

    /// <summary>Menu ceiling for one item: equipment below item level 100 tops out
    /// TierRewardRules.QualityTopOffset below the menu cap, everything else at the menu cap.</summary>
    public static int ItemQualityCap(int menuCap, Item item)
    {
        // With menuCap m, equipment at item level 99 gets m minus
        // TierRewardRules.QualityTopOffset, while level 100, non-equipment and a null item all get
        // m.
        return item != null
            && item.ItemLevel < 100
            && TierRewardRules.IsEquipment(item.useAs)
            ? menuCap - TierRewardRules.QualityTopOffset
            : menuCap;
    }

    public static bool ValidGear(BetaDebugRequest request, int qualityCap)
    {
        // One to MAX_ITEMS ids, with quality, upgrade and temper each inside an inclusive range
        // starting at zero.
        if (request == null || request.itemIds == null || request.itemIds.Length < 1 || request.itemIds.Length > MAX_ITEMS
            || request.quality < 0 || request.quality > qualityCap
            || request.upgrade < 0 || request.upgrade > MAX_UPGRADE
            || request.temper < 0 || request.temper > MAX_TEMPER) return false;
        var seen = new System.Collections.Generic.HashSet<int>();
        foreach (int itemId in request.itemIds)
        {
            // Ids must be positive and unique; HashSet.Add returns false on a repeat.
            if (itemId <= 0 || !seen.Add(itemId)) return false;
        }
        return ValidMods(request.normalMods, false, request.quality)
            && ValidMods(request.elementMods, true, request.quality);
    }

    public static bool IsPotion(Item item)
    {
        return item != null && (item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion || item.useAs == Item.UseAs.Consumable);
    }

    public static bool ValidPotions(BetaDebugRequest request)
    {
        // A quality cap of 0 forces quality 0; beyond that, exactly one item, a value from 1 to
        // MAX_ITEMS, and no upgrade, temper, enchant or mods.
        return ValidGear(request, 0)
            && request.itemIds.Length == 1
            && request.value >= 1 && request.value <= MAX_ITEMS
            && request.upgrade == 0 && request.temper == 0 && request.enchant == 0
            && (request.normalMods == null || request.normalMods.Length == 0)
            && (request.elementMods == null || request.elementMods.Length == 0);
    }

    static bool ValidMods(int[] mods, bool elemental, int quality)
    {
        if (mods == null) return true;
        // Null means no mods; otherwise at most three normal or six elemental ids.
        if (mods.Length > (elemental ? 6 : 3)) return false;
        var seen = new System.Collections.Generic.HashSet<int>();
        int magical = 0, hybrid = 0;
        foreach (int modId in mods)
        {
            if (!seen.Add(modId)) return false;
            if (elemental)
            {
                // Elemental ids run from 25 to 37, with 37 allowed only at quality 50 or more; 25
                // to 30 count as magical and 31 to 37 as hybrid, each group capped at three, so
                // {25,26,27,28} fails.
                if (modId < 25 || modId > 37 || (modId == 37 && quality < 50)) return false;
                if (modId <= 30) magical++; else hybrid++;
            }
            else if (!ItemModDefinitions.GetNormalModCandidatePool(quality).Contains(modId))
            {
                // A normal mod must be in the candidate pool for the requested quality; normal
                // mods never touch the magical or hybrid counts.
                return false;
            }
        }

        return magical <= 3 && hybrid <= 3;
    }

    public static readonly string[] FISHING_BIOMES = { "River", "Ocean", "CaveWater", "Swamp", "Frozen" };
}
