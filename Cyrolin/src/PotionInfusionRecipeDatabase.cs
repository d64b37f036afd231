/*
 * Builds a fixed table of potion infusion recipes once, in the static constructor, and answers
 * lookups by id, by tier and by an exact set of three materials. Registration runs through Add,
 * which scales each base material amount by tier and boss status, and then AddRecipe, which
 * rejects bad or clashing entries and fills four shared indexes. After registration the lists are
 * sorted by id and the per-tier counts are checked against 3, 5, 10 and 4, logging rather than
 * throwing on a mismatch. Every public getter reads those indexes only after this setup has
 * finished.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable IDE0044 // Add readonly modifier

/// <summary>
/// The 22 infusion recipes: each one combines 3 distinct ingredients into a buff with a value range and a Gold cost
/// by tier.
/// <para/>
/// Every recipe grants a fixed duration of <see cref="BUFF_DURATION_SECONDS"/> seconds
/// (buffDurationMin == buffDurationMax).
/// </summary>
public static class PotionInfusionRecipeDatabase
{
    #region Consts

    /// <summary>
    /// FindExact, AddRecipe and BuildSignature all rely on this count; BuildSignature reads exactly
    /// three ids, so the other two check the count before calling it.
    /// </summary>
    private const int MATERIALS_PER_RECIPE = 3;
    /// <summary>
    /// only used inside the LogError prefix.
    /// </summary>
    private const string STATIC_SCENE_NAME = "StaticContext";
    private const string SCRIPT_NAME = "PotionInfusionRecipeDatabase";

    /// <summary>
    /// used for both the minimum and the maximum duration, so every recipe gets a fixed 12-second
    /// buff.
    /// </summary>
    public const long BUFF_DURATION_SECONDS = 12L;

    // gold cost and material multiplier, indexed by craft tier (index 0 unused).
    private static readonly int[] GOLD_BY_TIER = { 0, 10_000, 25_000, 50_000, 100_000 };
    /// <summary>
    /// a tier 3 recipe multiplies each base amount by 10, so a base of 3 needs 30 of that material.
    /// </summary>
    private static readonly int[] MATERIAL_MULTIPLIER_BY_TIER = { 0, 5, 10, 20, 30 };

    #endregion

    #region Static

    /// <summary>
    /// filled in registration order and then sorted by id; GetAllRecipes hands out copies of it.
    /// </summary>
    private static readonly List<PotionInfusionRecipe> _allRecipes = new List<PotionInfusionRecipe>();
    private static readonly Dictionary<int, PotionInfusionRecipe> _recipesById = new Dictionary<int, PotionInfusionRecipe>();
    private static readonly Dictionary<int, List<PotionInfusionRecipe>> _recipesByTier = new Dictionary<int, List<PotionInfusionRecipe>>();
    /// <summary>
    /// keyed by the sorted material ids from BuildSignature, so two recipes may never share the
    /// same three materials, whatever their amounts.
    /// </summary>
    private static readonly Dictionary<string, PotionInfusionRecipe> _recipeSignatures = new Dictionary<string, PotionInfusionRecipe>();

    #endregion

    #region Constructors

    /// <summary>
    /// order matters: sorting and validation both read the indexes that RegisterRecipes fills, so
    /// they must come after it.
    /// </summary>
    static PotionInfusionRecipeDatabase()
    {
        RegisterRecipes();
        SortRecipesById();
        ValidateTierDistribution();
    }

    #endregion

    #region Static Methods

    public static PotionInfusionRecipe GetRecipeById(int recipeId)
    {
        // missing ids return null
        if (_recipesById.TryGetValue(recipeId, out PotionInfusionRecipe recipe))
        {
            return recipe;
        }
        return null;
    }

    public static List<PotionInfusionRecipe> GetAllRecipes()
    {
        // a shallow copy, so callers can reorder the returned list without touching the internal
        // order, but the recipe objects themselves are shared.
        return new List<PotionInfusionRecipe>(_allRecipes);
    }

    public static List<PotionInfusionRecipe> GetRecipesByTier(int tier)
    {
        if (_recipesByTier.TryGetValue(tier, out List<PotionInfusionRecipe> recipes))
        {
            // returns a copy for the same reason as GetAllRecipes; an unknown tier gives an empty
            // list, not null.
            return new List<PotionInfusionRecipe>(recipes);
        }
        return new List<PotionInfusionRecipe>();
    }

    public static PotionInfusionRecipe FindExact(Dictionary<material.material_translation, int> playerMaterials)
    {
        // exactly three entries are required; a null map or any other size returns null before
        // BuildSignature is reached.
        if (playerMaterials == null || playerMaterials.Count != MATERIALS_PER_RECIPE)
        {
            return null;
        }

        // only the material types are compared, not the amounts, so this finds the recipe but does
        // not check whether the player has enough of each material.
        string signature = BuildSignature(playerMaterials);
        _recipeSignatures.TryGetValue(signature, out PotionInfusionRecipe recipe);
        return recipe;
    }

    private static void RegisterRecipes()
    {
        // recipe table (id, tier, buff, value range, 3 unique ingredients with base amounts)
        Add(1, 1, PersistentBuffType.HpRegen, 5f, 10f, material.material_translation.slime_core, 8, material.material_translation.honey, 5, material.material_translation.blue_spore, 5);
        // ids are not registered in order (21 and 22 come between 7 and 9), which is why
        // SortRecipesById runs afterwards.
        Add(3, 1, PersistentBuffType.Speed, 5f, 10f, material.material_translation.spider_venom, 6, material.material_translation.brain, 5, material.material_translation.tentacles, 4);
        Add(4, 1, PersistentBuffType.Dodge, 3f, 6f, material.material_translation.snake_egg, 6, material.material_translation.ectoplasm, 5, material.material_translation.s_water, 3);
        Add(5, 2, PersistentBuffType.CritChance, 4f, 7f, material.material_translation.soul, 5, material.material_translation.crys_ball, 4, material.material_translation.eyeball, 3);
        Add(6, 2, PersistentBuffType.AtkSpeed, 5f, 10f, material.material_translation.r_mask, 4, material.material_translation.grn_mush, 4, material.material_translation.leaf, 3);
        Add(7, 2, PersistentBuffType.CastingSpeed, 7f, 15f, material.material_translation.r_staff, 4, material.material_translation.enc_sand, 3, material.material_translation.g_tooth, 3);
        Add(21, 2, PersistentBuffType.PDef, 5f, 10f, material.material_translation.ectoplasm, 5, material.material_translation.sco_tail, 4, material.material_translation.grn_mush, 3);
        Add(22, 2, PersistentBuffType.MDef, 5f, 10f, material.material_translation.bat_blood, 5, material.material_translation.enc_sand, 4, material.material_translation.fire_orb, 3);
        Add(9, 3, PersistentBuffType.CritChance, 6f, 14f, material.material_translation.hybrid_eye, 3, material.material_translation.aurora_orb, 2, material.material_translation.krotax_egg, 3);
        Add(10, 3, PersistentBuffType.Damage, 10f, 20f, material.material_translation.sharp_fangs, 3, material.material_translation.crimson_meat, 2, material.material_translation.hybrid_caterpillar, 3);
        Add(11, 3, PersistentBuffType.Speed, 10f, 20f, material.material_translation.nervous_system, 3, material.material_translation.demo_coin, 1, material.material_translation.azure_star, 3);
        Add(13, 3, PersistentBuffType.HpRegen, 15f, 20f, material.material_translation.frozen_hand, 3, material.material_translation.cyrolin_cross, 2, material.material_translation.i_bracelet, 2);
        Add(14, 3, PersistentBuffType.CritDamage, 10f, 20f, material.material_translation.tongue, 3, material.material_translation.hybrid_arm, 2, material.material_translation.costal_cartilage, 3);
        Add(15, 3, PersistentBuffType.MaxHp, 12f, 24f, material.material_translation.meat_bone, 3, material.material_translation.hybrid_intestine, 2, material.material_translation.pur_cape, 3);
        Add(16, 3, PersistentBuffType.GoldDrop, 20f, 40f, material.material_translation.rynthia_amulet, 2, material.material_translation.bloody_ribcage, 2, material.material_translation.costal_cartilage, 2);
        Add(23, 3, PersistentBuffType.MaxMp, 12f, 24f, material.material_translation.aurora_orb, 3, material.material_translation.frozen_hand, 2, material.material_translation.pur_cape, 3);
        Add(24, 3, PersistentBuffType.Dodge, 5f, 10f, material.material_translation.crimson_meat, 3, material.material_translation.i_bracelet, 2, material.material_translation.hybrid_eye, 3);
        Add(25, 3, PersistentBuffType.AtkSpeed, 10f, 20f, material.material_translation.hybrid_arm, 3, material.material_translation.tongue, 2, material.material_translation.azure_star, 2);
        Add(17, 4, PersistentBuffType.Damage, 15f, 30f, material.material_translation.f_shards, 2, material.material_translation.hell_core, 2, material.material_translation.agony_urn, 2);
        Add(18, 4, PersistentBuffType.ExpGain, 24f, 50f, material.material_translation.sodalite_stone, 2, material.material_translation.finger_tip, 2, material.material_translation.b_necklace, 1);
        Add(19, 4, PersistentBuffType.CdReduction, 10f, 20f, material.material_translation.half_bone, 1, material.material_translation.hybrid_tentacle, 1, material.material_translation.third_eye, 1);
        Add(27, 4, PersistentBuffType.CritDamage, 15f, 30f, material.material_translation.hell_core, 2, material.material_translation.finger_tip, 2, material.material_translation.third_eye, 1);
    }

    private static void Add(
        int id, int tier, PersistentBuffType buff, float min, float max,
        material.material_translation m1, int a1, material.material_translation m2, int a2, material.material_translation m3, int a3)
    {
        // material amount = base amount * tier multiplier (boss ingredients hit harder, 3x)
        int multiplier = MATERIAL_MULTIPLIER_BY_TIER[tier];
        // for example recipe 11 (tier 3) asks for demo_coin base 1, which becomes 1 * 10 * 3 = 30;
        // recipe 1 (tier 1) asks for slime_core base 8, which becomes 8 * 5 = 40.
        a1 *= multiplier * (IsBossMaterial(m1) ? 3 : 1);
        a2 *= multiplier * (IsBossMaterial(m2) ? 3 : 1);
        a3 *= multiplier * (IsBossMaterial(m3) ? 3 : 1);

        // the dictionary initializer calls Add, so passing the same material twice throws an
        // ArgumentException here instead of reaching the logged count check in AddRecipe.
        AddRecipe(
            new PotionInfusionRecipe
            {
                ID = id,
                tier = tier,
                buffType = buff,
                buffValueMin = min,
                buffValueMax = max,
                buffDurationMin = BUFF_DURATION_SECONDS,
                buffDurationMax = BUFF_DURATION_SECONDS,
                goldCost = GOLD_BY_TIER[tier],
                // no catalyst item for any recipe
                catalystItemId = 0
            },
            new Dictionary<material.material_translation, int>
            {
                { m1, a1 },
                { m2, a2 },
                { m3, a3 }
            });
    }

    /// <summary>
    /// these five materials triple the tier multiplier in Add; any other material keeps the plain
    /// multiplier.
    /// </summary>
    private static bool IsBossMaterial(material.material_translation materialType)
    {
        switch (materialType)
        {
            case material.material_translation.demo_coin:
            case material.material_translation.half_bone:
            case material.material_translation.hybrid_tentacle:
            case material.material_translation.third_eye:
            case material.material_translation.b_necklace:
                return true;
            default:
                return false;
        }
    }

    private static void AddRecipe(PotionInfusionRecipe recipe, Dictionary<material.material_translation, int> materials)
    {
        // every rejection logs and returns, so a bad entry is skipped and the remaining recipes
        // still register.
        if (recipe == null)
        {
            LogError(nameof(AddRecipe), "Null recipe rejected.");
            return;
        }

        if (_recipesById.ContainsKey(recipe.ID))
        {
            LogError(nameof(AddRecipe), "Duplicate recipe ID rejected: " + recipe.ID);
            return;
        }

        if (materials == null || materials.Count != MATERIALS_PER_RECIPE)
        {
            LogError(nameof(AddRecipe), "Invalid material count for recipe ID: " + recipe.ID);
            return;
        }

        // the signature check runs before anything is stored, so a rejected recipe leaves every
        // index unchanged.
        string signature = BuildSignature(materials);
        if (_recipeSignatures.ContainsKey(signature))
        {
            LogError(nameof(AddRecipe), "Ambiguous material combination rejected for recipe ID: " + recipe.ID);
            return;
        }

        // the material amounts are attached before PrepareForSerialization runs on the recipe.
        recipe.SetMaterials(materials);
        recipe.PrepareForSerialization();
        _recipeSignatures[signature] = recipe;
        _recipesById[recipe.ID] = recipe;
        _allRecipes.Add(recipe);

        // tier lists are created lazily, so a tier with no registered recipe has no key at all and
        // ValidateTierCount treats it as 0.
        if (!_recipesByTier.ContainsKey(recipe.tier))
        {
            _recipesByTier[recipe.tier] = new List<PotionInfusionRecipe>();
        }
        _recipesByTier[recipe.tier].Add(recipe);
    }

    private static string BuildSignature(Dictionary<material.material_translation, int> materials)
    {
        List<int> sortedMaterialIds = new List<int>();
        foreach (KeyValuePair<material.material_translation, int> entry in materials)
        {
            sortedMaterialIds.Add((int)entry.Key);
        }
        sortedMaterialIds.Sort();
        // for example the material ids 12, 3 and 7 give "3|7|12" in any input order; fewer than
        // three entries would throw, which is why both callers check the count first.
        return sortedMaterialIds[0] + "|" + sortedMaterialIds[1] + "|" + sortedMaterialIds[2];
    }

    private static void SortRecipesById()
    {
        // this restores ascending id order in both the full list and each tier list, since
        // registration order differs from id order.
        _allRecipes.Sort((left, right) => left.ID.CompareTo(right.ID));
        foreach (KeyValuePair<int, List<PotionInfusionRecipe>> entry in _recipesByTier)
        {
            entry.Value.Sort((left, right) => left.ID.CompareTo(right.ID));
        }
    }

    private static void ValidateTierDistribution()
    {
        // the expected counts 3 + 5 + 10 + 4 add up to the total of 22 checked below; changing the
        // recipe table means updating both.
        ValidateTierCount(1, 3);
        ValidateTierCount(2, 5);
        ValidateTierCount(3, 10);
        ValidateTierCount(4, 4);

        // this catches recipes lost to rejection even when every tier count still matches.
        if (_allRecipes.Count != 22)
        {
            LogError(nameof(ValidateTierDistribution), "Invalid total recipe count: " + _allRecipes.Count + " (expected 22)");
        }
    }

    private static void ValidateTierCount(int tier, int expectedCount)
    {
        int actualCount = 0;
        if (_recipesByTier.TryGetValue(tier, out List<PotionInfusionRecipe> recipes))
        {
            actualCount = recipes.Count;
        }

        if (actualCount != expectedCount)
        {
            LogError(nameof(ValidateTierCount), "Invalid recipe count for tier " + tier + ": " + actualCount + " (expected " + expectedCount + ")");
        }
    }

    private static void LogError(string methodName, string message)
    {
        // for example "[ERROR][StaticContext][PotionInfusionRecipeDatabase][AddRecipe] Duplicate
        // recipe ID rejected: 5".
        Debug.LogError("[ERROR][" + STATIC_SCENE_NAME + "][" + SCRIPT_NAME + "][" + methodName + "] " + message);
    }

    #endregion
}
#pragma warning restore IDE0044 // Add readonly modifier
