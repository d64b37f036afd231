/*
 * Tracks which potion infusion recipes and scroll parts a player has found, defines the recipe
 * model with its quality and value math, and holds the alchemy, scroll-id and percent-potion rules
 * that read them. PotionInfusionData keeps a runtime HashSet beside serialized lists:
 * EnsureRuntimeSet rebuilds the set after loading, and PrepareForSerialization writes it back to
 * the sorted lists before saving. Scroll item ids are decoded by PotionInfusionScrolls.TryDecode
 * against PotionInfusionRecipeDatabase, and AddKnownPart turns a full set of parts into a
 * discovery. PotionInfusionRecipe converts its material dictionary to and from parallel lists with
 * the same Prepare/Restore pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class PotionInfusionData
{
    /// <summary>
    /// Not serialized, so after loading it can be null; every method that reads it first calls
    /// EnsureRuntimeSet to rebuild it from discoveredRecipeIDs.
    /// </summary>
    [NonSerialized]
    public HashSet<int> discoveredRecipeSet;
    // Serialized lists; discoveredRecipeIDs is kept id-sorted.
    public List<int> discoveredRecipeIDs = new();
    /// <summary>
    /// Scroll part item ids held for books not yet complete; part-0 scrolls and parts of discovered
    /// recipes are pruned from this list.
    /// </summary>
    public List<int> knownPartIDs = new();
    /// <summary>
    /// Only null-guarded here; no method in this class adds to, reads or clears it.
    /// </summary>
    public List<int> owedScrollUids = new();

    public PotionInfusionData()
    {
        discoveredRecipeSet = new HashSet<int>();
    }

    public static PotionInfusionData CreateDefault()
    {
        return new PotionInfusionData();
    }

    /// <summary>
    /// Calls EnsureRuntimeSet first, so it answers correctly right after deserialization when the
    /// set is still null.
    /// </summary>
    public bool HasDiscovered(int recipeId)
    {
        EnsureRuntimeSet();
        return discoveredRecipeSet.Contains(recipeId);
    }

    /// <summary>
    /// Reads the list directly without rebuilding anything; a null list counts as no parts known.
    /// </summary>
    public bool HasKnownPart(int itemId)
    {
        return knownPartIDs != null && knownPartIDs.Contains(itemId);
    }

    /// <summary>
    /// Resets recipes and parts but leaves owedScrollUids as it is.
    /// </summary>
    public void ClearDiscoveries()
    {
        EnsureRuntimeSet();
        discoveredRecipeSet.Clear();
        discoveredRecipeIDs.Clear();
        knownPartIDs.Clear();
    }

    /// <summary>
    /// Returns true only for a recipe id that exists in the database and was not already
    /// discovered; unknown ids change nothing.
    /// </summary>
    public bool AddDiscovery(int recipeId)
    {
        if (PotionInfusionRecipeDatabase.GetRecipeById(recipeId) == null)
        {
            return false;
        }

        EnsureRuntimeSet();
        bool added = discoveredRecipeSet.Add(recipeId);
        // Appending only when the set accepted the id keeps the list free of duplicates.
        if (added)
            discoveredRecipeIDs.Add(recipeId);
        // Complete books subsume their own part scrolls.
        knownPartIDs.RemoveAll(id =>
            PotionInfusionScrolls.TryDecode(id, out int bookId, out _) && bookId == recipeId);
        return added;
    }

    /// <summary>
    /// Rejects ids that fail to decode, part-0 scrolls, parts of already discovered recipes and
    /// parts already held, returning false for each.
    /// </summary>
    public bool AddKnownPart(int itemId)
    {
        EnsureRuntimeSet();
        if (!PotionInfusionScrolls.TryDecode(itemId, out int recipeId, out int part) ||
            part == 0 || HasDiscovered(recipeId) || knownPartIDs.Contains(itemId))
            return false;

        knownPartIDs.Add(itemId);

        // The last part of a book finishes it.
        int parts = PotionInfusionScrolls.PartCount(
            PotionInfusionRecipeDatabase.GetRecipeById(recipeId).tier);
        for (int i = 1; i <= parts; i++)
        {
            if (!knownPartIDs.Contains(PotionInfusionScrolls.BASE_ID + recipeId * 4 + i))
                return true;
        }
        // All parts are held, so the recipe becomes discovered and AddDiscovery's RemoveAll drops
        // these parts again; the call still reports true.
        AddDiscovery(recipeId);
        return true;
    }

    /// <summary>
    /// Normalizes state first, then hands back a new list so the caller cannot change the stored
    /// one.
    /// </summary>
    public List<int> GetDiscoveredRecipeIds()
    {
        PrepareForSerialization();
        return new List<int>(discoveredRecipeIDs);
    }

    public int[] GetKnownPartIds()
    {
        PrepareForSerialization();
        return knownPartIDs.ToArray();
    }

    /// <summary>
    /// The set must be copied into the list before RestoreFromSerialization runs, because Restore
    /// rebuilds the set from the list and would otherwise discard ids held only in the set.
    /// </summary>
    public void PrepareForSerialization()
    {
        EnsureRuntimeSet();
        discoveredRecipeIDs = new List<int>(discoveredRecipeSet);
        RestoreFromSerialization();
    }

    /// <summary>
    /// Null lists are read as empty, ids missing from the recipe database are dropped and
    /// duplicates collapse in the HashSet before the list is rebuilt in ascending order.
    /// </summary>
    public void RestoreFromSerialization()
    {
        discoveredRecipeSet = new HashSet<int>();
        foreach (int recipeId in discoveredRecipeIDs ?? new List<int>())
        {
            if (PotionInfusionRecipeDatabase.GetRecipeById(recipeId) != null)
                discoveredRecipeSet.Add(recipeId);
        }

        discoveredRecipeIDs = new List<int>(discoveredRecipeSet);
        discoveredRecipeIDs.Sort();

        // Parts are filtered against the freshly rebuilt discovered set, so this must run after
        // the recipe pass above.
        var parts = new HashSet<int>();
        foreach (int itemId in knownPartIDs ?? new List<int>())
        {
            // Drop garbage, zero-ids, and parts of books already complete.
            if (PotionInfusionScrolls.TryDecode(itemId, out int recipeId, out int part) &&
                part > 0 && !discoveredRecipeSet.Contains(recipeId))
                parts.Add(itemId);
        }
        knownPartIDs = new List<int>(parts);
        knownPartIDs.Sort();
        // Leaves owedScrollUids non-null so later code can use it without a check.
        if (owedScrollUids == null) owedScrollUids = new List<int>();
    }

    /// <summary>
    /// Lazily rebuilds the runtime state; a null set triggers a full restore, and null lists become
    /// empty.
    /// </summary>
    private void EnsureRuntimeSet()
    {
        if (discoveredRecipeSet == null)
            RestoreFromSerialization();
        if (discoveredRecipeIDs == null)
            discoveredRecipeIDs = new List<int>();
        if (knownPartIDs == null)
            knownPartIDs = new List<int>();
        // Runs on every call, so any valid id present in the list but not yet in the set is merged
        // in.
        foreach (int recipeId in discoveredRecipeIDs)
        {
            if (PotionInfusionRecipeDatabase.GetRecipeById(recipeId) != null)
                discoveredRecipeSet.Add(recipeId);
        }
    }
}

/// <summary>
/// Recipe definition; materials is the working form, while materialTypes and materialOptimalAmounts
/// carry it through serialization.
/// </summary>
[Serializable]
public class PotionInfusionRecipe
{
    public const int MAX_OPEN_TIER = 2;

    public int ID;
    public int tier;
    // Required material type -> optimal amount. Stacking up to the optimal
    // (never beyond it) yields quality above the minimum.
    [NonSerialized]
    public Dictionary<material.material_translation, int> materials;
    /// <summary>
    /// Parallel to materialOptimalAmounts: index i of both lists describes one material type and
    /// its optimal amount.
    /// </summary>
    public List<int> materialTypes;
    public List<int> materialOptimalAmounts;
    public PersistentBuffType buffType;
    public float buffValueMin;
    public float buffValueMax;
    public long buffDurationMin;
    public long buffDurationMax;
    public int goldCost;
    public int catalystItemId;
    /// <summary>
    /// Non-alchemy gating in AlchemyRules.Open uses this, opening tiers 1 and 2 only.
    /// </summary>
    public bool Available => tier <= MAX_OPEN_TIER;

    public PotionInfusionRecipe()
    {
        materials = new Dictionary<material.material_translation, int>();
        materialTypes = new List<int>();
        materialOptimalAmounts = new List<int>();
    }

    // optimalMaterials maps item type -> optimal amount. Non-positive
    // amounts are dropped.
    public void SetMaterials(Dictionary<material.material_translation, int> optimalMaterials)
    {
        // Replaces any earlier materials wholesale; a null argument leaves the recipe with none.
        materials = new Dictionary<material.material_translation, int>();
        if (optimalMaterials == null) return;
        foreach (var entry in optimalMaterials)
        {
            if (entry.Value <= 0) continue;
            materials[entry.Key] = entry.Value;
        }
    }

    // Each required type needs at least half its optimal (rounded up).
    public static int MinimumAmount(int optimalAmount)
    {
        // Integer division rounds up for odd values: an optimal of 5 needs 3 and an optimal of 4
        // needs 2.
        return (optimalAmount + 1) / 2;
    }

    /// <summary>
    /// The delivery must have exactly as many entries as the recipe, so any extra type fails, and
    /// each required type must lie between MinimumAmount and its optimal, inclusive.
    /// </summary>
    public bool AmountsAreValid(Dictionary<material.material_translation, int> delivered)
    {
        if (materials == null || materials.Count == 0 || delivered == null || delivered.Count != materials.Count)
            return false;

        foreach (var entry in materials)
        {
            if (!delivered.TryGetValue(entry.Key, out int amount) ||
                amount < MinimumAmount(entry.Value) ||
                amount > entry.Value)
                return false;
        }

        return true;
    }

    // Brew quality: mean over required types of min(amount/optimal, 1),
    // clamped to [0.5, 1].
    public float ComputeQuality(Dictionary<material.material_translation, int> delivered)
    {
        // A recipe without materials reports the floor quality.
        if (materials == null || materials.Count == 0)
            return 0.5f;

        float total = 0f;
        foreach (var entry in materials)
        {
            int amount = 0;
            if (delivered != null)
                delivered.TryGetValue(entry.Key, out amount);

            // Example: optimals {A: 4, B: 10} and delivery {A: 2, B: 10} give 0.5 + 1.0 = 1.5,
            // averaged to 0.75; missing or negative amounts count as 0, and overshooting is capped
            // at 1.
            total += Math.Min(Math.Max(amount, 0) / (float)entry.Value, 1f);
        }

        float quality = total / materials.Count;
        return Math.Min(Math.Max(quality, 0.5f), 1f);
    }

    public float ComputeValue(float quality)
    {
        // Linear scale across the value range: quality 0.5 lands on
        // buffValueMin and full quality on buffValueMax, rounded to one decimal.
        float clamped = Math.Min(Math.Max(quality, 0.5f), 1f);
        // Example: with buffValueMin 10 and buffValueMax 20, quality 0.75 gives 10 + 10 * 0.25 /
        // 0.5 = 15.0.
        return (float)Math.Round(buffValueMin + (buffValueMax - buffValueMin) * (clamped - 0.5f) / (1f - 0.5f), 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Marks every result as successful and does not check AmountsAreValid; value scales with
    /// quality while duration is always buffDurationMax.
    /// </summary>
    public PotionInfusionRollResult BuildResult(Dictionary<material.material_translation, int> delivered)
    {
        float quality = ComputeQuality(delivered);
        return new PotionInfusionRollResult
        {
            success = true,
            recipeId = ID,
            tier = tier,
            quality = quality,
            buffType = buffType,
            buffValue = ComputeValue(quality),
            buffDuration = buffDurationMax
        };
    }

    // Some recipes require a special item in addition to the material set.
    public bool RequiresCatalyst()
    {
        return GetAcceptedCatalystIds().Count > 0;
    }

    /// <summary>
    /// Yields at most one id: none when catalystItemId is zero or negative or
    /// Item.IsRetiredUpgradeStone returns true for it.
    /// </summary>
    public List<int> GetAcceptedCatalystIds()
    {
        var accepted = new List<int>();
        if (catalystItemId > 0 && !Item.IsRetiredUpgradeStone(catalystItemId))
            accepted.Add(catalystItemId);
        return accepted;
    }

    /// <summary>
    /// Both lists are reset first so a recipe without materials serializes as two empty lists.
    /// </summary>
    public void PrepareForSerialization()
    {
        materialTypes = new List<int>();
        materialOptimalAmounts = new List<int>();
        if (materials == null || materials.Count == 0) return;

        // Stable ordering (type ascending) keeps the payload deterministic.
        var keys = new List<int>();
        foreach (var entry in materials)
            keys.Add((int)entry.Key);
        keys.Sort();

        foreach (int type in keys)
        {
            material.material_translation key = (material.material_translation)type;
            if (!materials.TryGetValue(key, out int amount) || amount <= 0)
                continue;
            materialTypes.Add(type);
            materialOptimalAmounts.Add(amount);
        }
    }

    public void RestoreFromSerialization()
    {
        materials = new Dictionary<material.material_translation, int>();
        if (materialTypes == null || materialOptimalAmounts == null) return;

        // When the lists differ in length, the extra tail entries of the longer one are ignored.
        int count = Math.Min(materialTypes.Count, materialOptimalAmounts.Count);
        for (int i = 0; i < count; i++)
        {
            int amount = materialOptimalAmounts[i];
            if (amount <= 0) continue;
            var key = (material.material_translation)materialTypes[i];
            materials[key] = amount;
        }
    }
}

/// <summary>
/// Static rules for the alchemy system: per-tier tables, the herb list, metadata parsing and charge
/// counting.
/// </summary>
public static class AlchemyRules
{
    public const string FLAG = "alchemy_v1";
    public const string EXTRACT_AMOUNT_FLAG = "alchemy_extract_amount_v1";
    public const int ALL_HERBS = 0;
    public const int MIN_CLIENT_BUILD = 400291;
    public const int CHARGES = 300;
    public const int ATTEMPTS_KEPT = 16;
    public const int EXTRACTS_PER_INFUSION = 10;
    public const float EXTRACT_SECONDS = 5f;
    public const double CHANCE_AT_NEEDED = 0.6;
    public const double CHANCE_PER_LEVEL = 0.0175;
    public const double CHANCE_MAX = 0.95;

    public static readonly bool EXTRACTS_CONTINUE_AFTER_CLOSE = true;

    // Indexed by tier (1..4); index 0 is the fallback.
    private static readonly int[] LEVEL_BY_TIER = { 0, 1, 20, 50, 80 };
    private static readonly int[] FEE_BY_TIER = { 0, 250, 500, 750, 1000 };
    private static readonly int[] XP_BY_TIER = { 0, 1, 9, 271, 2739 };
    /// <summary>
    /// Index 0 holds empty, which Extract returns for any invalid tier.
    /// </summary>
    private static readonly material.material_translation[] EXTRACT_BY_TIER =
    {
        material.material_translation.empty,
        material.material_translation.herb_extract_1,
        material.material_translation.herb_extract_2,
        material.material_translation.herb_extract_3,
        material.material_translation.herb_extract_4
    };

    // Ascending by level; PickHerb walks from the top down.
    public static readonly Herb[] Herbs =
    {
        new Herb(material.material_translation.marigold, 1, 3, 1),
        new Herb(material.material_translation.sea_holly, 2, 4, 1),
        new Herb(material.material_translation.cornflower, 8, 6, 1),
        new Herb(material.material_translation.nightshade, 10, 7, 1),
        new Herb(material.material_translation.yarrow, 12, 9, 1),
        new Herb(material.material_translation.moonflower, 14, 11, 1),
        new Herb(material.material_translation.cave_moss, 16, 13, 1),
        new Herb(material.material_translation.desert_aloe, 18, 16, 1),
        new Herb(material.material_translation.fire_lily, 20, 19, 2),
        new Herb(material.material_translation.snow_crocus, 22, 23, 2),
        new Herb(material.material_translation.winterberry, 24, 31, 2),
        new Herb(material.material_translation.mountain_arnica, 28, 54, 2),
        new Herb(material.material_translation.frost_lichen, 36, 139, 2),
        new Herb(material.material_translation.glowcap, 48, 543, 2, 3),
        new Herb(material.material_translation.fireweed, 64, 2035, 3),
        new Herb(material.material_translation.wolfsbane, 74, 5478, 3, 4),
        new Herb(material.material_translation.bleeding_heart, 84, 19185, 4)
    };

    // Reads infusion_v from JSON metadata; 0 when absent or unreadable.
    public static int InfusionVersion(string metaData)
    {
        // These cheap string checks skip JSON parsing for metadata that cannot hold the field.
        if (string.IsNullOrEmpty(metaData) || !metaData.StartsWith("{") || !metaData.Contains("infusion_v"))
            return 0;

        try
        {
            // JsonUtility leaves a missing field at 0, and a parse exception also yields 0.
            return JsonUtility.FromJson<InfusionVersionWrapper>(metaData)?.infusion_v ?? 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    // Attempt ids are 32 lowercase hex characters.
    public static bool ValidAttemptId(string id)
    {
        // Uppercase hex letters are rejected, as are null and any length other than 32.
        if (id == null || id.Length != 32)
            return false;

        foreach (char c in id)
        {
            bool digit = c >= '0' && c <= '9';
            bool hex = c >= 'a' && c <= 'f';
            if (!digit && !hex)
                return false;
        }
        return true;
    }

    public static bool ValidTier(int tier)
    {
        return tier >= 1 && tier <= 4;
    }

    public static bool ClientsReady(int clientBuild)
    {
        return clientBuild >= MIN_CLIENT_BUILD;
    }

    public static int LevelForTier(int tier)
    {
        // An invalid tier returns int.MaxValue so no player level can meet it.
        if (!ValidTier(tier)) return int.MaxValue;
        return LEVEL_BY_TIER[tier];
    }

    public static int InfusionXp(int tier)
    {
        if (!ValidTier(tier)) return 0;
        return XP_BY_TIER[tier];
    }

    public static material.material_translation Extract(int tier)
    {
        return EXTRACT_BY_TIER[ValidTier(tier) ? tier : 0];
    }

    /// <summary>
    /// With alchemy off only tiers up to MAX_OPEN_TIER open; with it on any tier from 1 to 4 does.
    /// </summary>
    public static bool Open(PotionInfusionRecipe recipe, bool alchemyOn)
    {
        if (recipe == null) return false;
        if (!alchemyOn) return recipe.Available;
        return ValidTier(recipe.tier);
    }

    /// <summary>
    /// With alchemy on the recipe's own goldCost is ignored in favour of the per-tier fee, and an
    /// invalid tier costs nothing.
    /// </summary>
    public static int GoldCost(PotionInfusionRecipe recipe, bool alchemyOn)
    {
        if (recipe == null) return 0;
        if (!alchemyOn) return recipe.goldCost;
        if (!ValidTier(recipe.tier)) return 0;
        return FEE_BY_TIER[recipe.tier];
    }

    // Index of the highest herb that serves the tier, is held and whose level
    // is met; -1 if none.
    public static int PickHerb(int tier, Func<material.material_translation, int> held, Func<int, bool> meetsLevel)
    {
        // Walking from the end picks the highest-level match; for tier 3 a player holding glowcap
        // and fireweed but below level 64 gets glowcap, as it serves tiers 2 to 3.
        for (int i = Herbs.Length - 1; i >= 0; i--)
        {
            if (Herbs[i].Serves(tier) && held(Herbs[i].Item) > 0 && meetsLevel(Herbs[i].Level))
                return i;
        }
        return -1;
    }

    // Charges start full the first time they are used.
    public static bool UseCharge(ref int charges, ref int chargesSet)
    {
        // chargesSet 0 means never used, so the first call fills to CHARGES and then spends one,
        // leaving 299.
        if (chargesSet == 0)
        {
            charges = CHARGES;
            chargesSet = 1;
        }
        if (charges <= 0)
            return false;
        charges--;
        return true;
    }

    public static int ChargesLeft(string metaData)
    {
        return ChargesLeft(metaData, out _);
    }

    // -1 when the metadata holds no infusion.
    public static int ChargesLeft(string metaData, out int season)
    {
        season = 0;
        if (string.IsNullOrEmpty(metaData) || !metaData.StartsWith("{"))
            return -1;

        try
        {
            ChargeMeta meta = JsonUtility.FromJson<ChargeMeta>(metaData);
            if (meta == null || meta.infusion == null || meta.infusion.recipeId <= 0)
                return -1;

            season = meta.infusion.season;
            // An unset counter reads as full, matching UseCharge, and a negative stored count
            // reads as 0.
            return meta.infusion.chargesSet == 0 ? CHARGES : Math.Max(0, meta.infusion.charges);
        }
        catch (ArgumentException)
        {
            return -1;
        }
    }

    [Serializable]
    private class InfusionVersionWrapper
    {
        public int infusion_v;
    }

    public struct Herb
    {
        public material.material_translation Item;
        public int Level;
        public int ExtractXp;
        public int MinTier;
        public int MaxTier;

        /// <summary>
        /// A maxTier of 0 or less makes the herb serve only its minimum tier.
        /// </summary>
        public Herb(material.material_translation item, int level, int extractXp, int tier, int maxTier = 0)
        {
            Item = item;
            Level = level;
            ExtractXp = extractXp;
            MinTier = tier;
            MaxTier = maxTier > 0 ? maxTier : tier;
        }

        public bool Serves(int tier)
        {
            return tier >= MinTier && tier <= MaxTier;
        }
    }

    [Serializable]
    private class ChargeMeta
    {
        public ChargeFields infusion;
    }

    [Serializable]
    private class ChargeFields
    {
        public int recipeId;
        public int charges;
        public int chargesSet;
        public int season;
    }
}

/// <summary>
/// Output of PotionInfusionRecipe.BuildResult.
/// </summary>
[Serializable]
public class PotionInfusionRollResult
{
    public bool success;
    public int recipeId;
    public int tier;
    public float quality;
    public PersistentBuffType buffType;
    public float buffValue;
    public long buffDuration;
}

// Scroll item ids: BASE_ID + recipeId * 4 + part. Part 0 is the complete
// single-item scroll (tiers 1-2); parts 1..n are the pieces of a multi-part
// book (tiers 3-4).
public static class PotionInfusionScrolls
{
    /// <summary>
    /// Each recipe owns four consecutive ids starting at BASE_ID + recipeId * 4, one for each part
    /// value 0 to 3.
    /// </summary>
    public const int BASE_ID = 29600;

    // 0 for single-item scrolls, 2 parts for tier 3 and 3 for tier 4.
    public static int PartCount(int tier)
    {
        switch (tier)
        {
            case 3: return 2;
            case 4: return 3;
            default: return 0;
        }
    }

    public static bool IsScroll(int itemId)
    {
        return TryDecode(itemId, out _, out _);
    }

    /// <summary>
    /// Example: 29613 gives offset 13, recipe 3 and part 1, which is accepted only if recipe 3
    /// exists and has tier 3 or 4.
    /// </summary>
    public static bool TryDecode(int itemId, out int recipeId, out int part)
    {
        recipeId = 0;
        part = 0;
        if (itemId < BASE_ID || itemId > 29711)
            return false;

        int offset = itemId - BASE_ID;
        PotionInfusionRecipe recipe =
            PotionInfusionRecipeDatabase.GetRecipeById(offset / 4);
        if (recipe == null) return false;

        int recipePart = offset % 4;
        int partCount = PartCount(recipe.tier);
        // Single-item tiers accept part 0 only; multi-part tiers accept 1 through their part
        // count.
        if (partCount == 0 ? recipePart != 0 : recipePart < 1 || recipePart > partCount)
            return false;

        recipeId = recipe.ID;
        part = recipePart;
        return true;
    }

    // Every scroll item id a tier's books can drop as, in DB order.
    public static List<int> GetItemIds(int tier)
    {
        var ids = new List<int>();
        var recipes = PotionInfusionRecipeDatabase.GetAllRecipes();
        for (int i = 0; i < recipes.Count; i++)
        {
            if (recipes[i].tier != tier) continue;
            // Single-item recipes contribute one id and multi-part recipes contribute one id per
            // part.
            int partCount = PartCount(tier);
            if (partCount == 0)
            {
                ids.Add(BASE_ID + recipes[i].ID * 4);
                continue;
            }
            for (int part = 1; part <= partCount; part++)
                ids.Add(BASE_ID + recipes[i].ID * 4 + part);
        }
        return ids;
    }

    // Slot indexes into PotionInfusionRecipe.materialTypes[i] /
    // materialOptimalAmounts[i] for the given scroll item id.
    public static int[] GetMaterialSlots(int itemId)
    {
        // An id that does not decode gets an empty array rather than null.
        if (!TryDecode(itemId, out int recipeId, out int part))
            return new int[0];

        // A complete single scroll covers slots 0 to 2.
        if (part == 0) return new[] { 0, 1, 2 };
        var recipe = PotionInfusionRecipeDatabase.GetRecipeById(recipeId);
        // Tier 3 splits slots across two parts as {0} and {1, 2}; tier 4 gives each of its three
        // parts one slot, part p holding slot p - 1.
        if (recipe.tier == 3)
            return part == 1 ? new[] { 0 } : new[] { 1, 2 };
        return new[] { part - 1 };
    }

    // Drop source -> target tier. Bosses always drop the top tier.
    public static int DropTier(int mobId, int level, bool boss, float roll)
    {
        // A boss flag or the fixed mob id ranges decide the tier before level is considered; roll
        // is compared against the fixed cut-offs.
        if (boss || (mobId >= 300 && mobId <= 389)) return 4;

        if (mobId >= 1 && mobId <= 19)
            return roll < 0.75f ? 1 : 2;
        if (mobId >= 20 && mobId <= 29)
            return roll < 0.9f ? 2 : 3;
        if (mobId == 30 || mobId == 31 || (mobId >= 60 && mobId <= 76))
            return roll < 0.9f ? 3 : 4;

        // Example: a level-60 drop outside the listed ranges with roll 0.95 falls in the second
        // band and returns tier 3.
        if (level < 50) return roll < 0.75f ? 1 : 2;
        if (level < 100) return roll < 0.9f ? 2 : 3;
        if (level < 135) return roll < 0.9f ? 3 : 4;
        return 4;
    }

    // An undiscovered scroll of the tier (all parts of undiscovered recipes),
    // else any scroll of the tier.
    public static int PickItem(int tier, PotionInfusionData owner, Func<int, int, int> randomRange)
    {
        // Each candidate id comes from GetItemIds, so TryDecode succeeds for it and fills recipeId
        // and part.
        var all = GetItemIds(tier);
        var undiscovered = new List<int>();
        for (int i = 0; i < all.Count; i++)
        {
            TryDecode(all[i], out int recipeId, out int part);
            // Without an owner every scroll counts as undiscovered.
            if (owner != null &&
                (owner.HasDiscovered(recipeId) || (part > 0 && owner.HasKnownPart(all[i]))))
                continue;
            undiscovered.Add(all[i]);
        }

        List<int> pool = undiscovered.Count > 0 ? undiscovered : all;
        // randomRange must return an index from 0 up to, but not including, pool.Count; an empty
        // tier returns 0.
        return pool.Count == 0 ? 0 : pool[randomRange(0, pool.Count)];
    }
}

/// <summary>
/// Level starts at 1 and Xp at 0 for a new entry.
/// </summary>
[Serializable]
public class ProfessionSkillEntry
{
    public int Skill;
    public int Level = 1;
    public long Xp;
}

// Percent heal/mana potions: level-scaled base plus an upgrade and quality
// bonus.
public static class PotionPercentHeal
{
    public const float PCT_PER_UPGRADE = 0.4f;
    public const float PCT_PER_QUALITY = 0.03f;
    public const float ENCH_BONUS_CAP_PCT = 25f;
    public const string HEAL_ENCHANT_LIMITS_FLAG = "heal_enchant_limits_v1";
    public const string ENCHANT_FIXES_FLAG = "enchant_fixes_v2";

    /// <summary>
    /// Both default to false, which selects the current rules.
    /// </summary>
    public static bool UseLegacyHealEnchantRules { get; set; }
    public static bool UseLegacyEnchantFixes { get; set; }

    // 0 = legacy heal enchant rules, 1 = legacy enchant fixes, 2 = current.
    public static int EnchantTextVersion =>
        UseLegacyHealEnchantRules ? 0 : UseLegacyEnchantFixes ? 1 : 2;

    /// <summary>
    /// The legacy heal flag takes precedence over the enchant-fixes flag; ids not listed for the
    /// active version fall back to the unversioned key.
    /// </summary>
    public static string EnchantDescKey(int baseEnchantId)
    {
        switch (EnchantTextVersion)
        {
            case 2 when baseEnchantId == 11 || baseEnchantId == -16:
                return "generic.ench.desc." + baseEnchantId + ".v3";
            case 2 when baseEnchantId == -11 || baseEnchantId == 16 || baseEnchantId == 21:
                return "generic.ench.desc." + baseEnchantId + ".v2";
            case 1 when baseEnchantId == 11 || baseEnchantId == -16:
                return "generic.ench.desc." + baseEnchantId + ".v2";
            default:
                return "generic.ench.desc." + baseEnchantId;
        }
    }

    /// <summary>
    /// Version 2, the current rules, uses the v3 key.
    /// </summary>
    public static string SapphireEffectKey()
    {
        switch (EnchantTextVersion)
        {
            case 0: return "ui.inventory.sapphire.effect";
            case 1: return "ui.inventory.sapphire.effect.v2";
            default: return "ui.inventory.sapphire.effect.v3";
        }
    }

    // Level-scaled base: higher tiers of the same potion worth more.
    public static float BasePercent(int itemLevel)
    {
        if (itemLevel >= 100) return 16f;
        if (itemLevel >= 80) return 15f;
        if (itemLevel >= 60) return 13f;
        if (itemLevel >= 40) return 12f;
        if (itemLevel >= 20) return 10f;
        return 8f;
    }

    // The upgrade is clamped to 0..15; quality to 0..80 (0..9050 under the
    // legacy rules).
    public static float HealPercent(int itemLevel, int itemUpgrade, int quality)
    {
        // Example: level 45, upgrade 20 and quality 50 give 12 + 15 * 0.4 + 50 * 0.03 = 19.5.
        int upgrade = Mathf.Clamp(itemUpgrade, 0, 15);
        int qualityCeiling = UseLegacyHealEnchantRules ? 9050 : 80;
        int brewQuality = Mathf.Clamp(quality, 0, qualityCeiling);
        return BasePercent(itemLevel) + (upgrade * PCT_PER_UPGRADE) +
            (brewQuality * PCT_PER_QUALITY);
    }

    // Mana potions mirror the heal tiers (slightly gentler).
    public static float ManaBasePercent(int itemLevel)
    {
        if (itemLevel >= 100) return 14f;
        if (itemLevel >= 80) return 13f;
        if (itemLevel >= 60) return 12f;
        if (itemLevel >= 40) return 11f;
        if (itemLevel >= 20) return 10f;
        return 8f;
    }

    /// <summary>
    /// Same upgrade and quality bonuses as HealPercent on the mana base table; quality is clamped
    /// to 0..9050 in every mode.
    /// </summary>
    public static float ManaPercent(int itemLevel, int itemUpgrade, int quality)
    {
        int upgrade = Mathf.Clamp(itemUpgrade, 0, 15);
        int brewQuality = Mathf.Clamp(quality, 0, 9050);
        return ManaBasePercent(itemLevel) + (upgrade * PCT_PER_UPGRADE) +
            (brewQuality * PCT_PER_QUALITY);
    }
}
