/*
 * Checks potion infusion rules. A recipe validates delivered material amounts and rates their
 * quality, which sets the potion value. PotionInfusionData learns recipes from book parts and
 * tidies its saved lists. The AlchemyRules helpers cover charges, herb choice and attempt ids, and
 * PotionPercentHeal covers heal percent by item level.
 */
using System.Collections.Generic;
using M = material.material_translation;

public class PotionInfusionDataTests
{
    static PotionInfusionRecipe Recipe()
    {
        var r = new PotionInfusionRecipe { buffValueMin = 10f, buffValueMax = 20f };
        // Leaf is given amount 0 and does not count as a recipe type: honey and brain alone form a
        // full delivery.
        r.SetMaterials(new Dictionary<M, int> { { M.honey, 4 }, { M.brain, 10 }, { M.leaf, 0 } });
        return r;
    }

    [Theory]
    [InlineData(2, 5, true)]
    [InlineData(4, 10, true)]
    [InlineData(1, 10, false)]
    [InlineData(5, 10, false)]
    public void Each_material_needs_half_its_optimal_rounded_up_and_no_more_than_it(int honey, int brain, bool valid)
    {
        // Half of 4 is 2 and half of 10 is 5, the least allowed; 1 honey falls short and 5 exceeds
        // the optimal 4.
        Assert.Equal(valid, Recipe().AmountsAreValid(new Dictionary<M, int> { { M.honey, honey }, { M.brain, brain } }));
    }

    [Fact]
    public void A_delivery_must_hold_exactly_the_recipes_types()
    {
        Assert.False(Recipe().AmountsAreValid(new Dictionary<M, int> { { M.honey, 4 } }));
        // An extra type is refused even when the recipe's own amounts are exact.
        Assert.False(Recipe().AmountsAreValid(new Dictionary<M, int> { { M.honey, 4 }, { M.brain, 10 }, { M.leaf, 1 } }));
        // A recipe with no materials refuses even an empty delivery.
        Assert.False(new PotionInfusionRecipe().AmountsAreValid(new Dictionary<M, int>()));
    }

    [Theory]
    [InlineData(2, 10, 0.75f, 15f)]
    [InlineData(8, 20, 1f, 20f)]
    [InlineData(0, 0, 0.5f, 10f)]
    public void Quality_is_the_mean_capped_ratio_floored_at_half_and_sets_the_value(int honey, int brain, float quality, float value)
    {
        var r = Recipe();
        // Honey 2/4 = 0.5 and brain 10/10 = 1 average to 0.75. Overdelivery caps each ratio at 1,
        // and 0/0 floors at 0.5, so values run from the buff minimum 10 up to the maximum 20.
        float q = r.ComputeQuality(new Dictionary<M, int> { { M.honey, honey }, { M.brain, brain } });
        Assert.Equal(quality, q, 4);
        Assert.Equal(value, r.ComputeValue(q), 4);
    }

    // Recipe 9 is tier 3: a two-part book, items 29637 and 29638. Recipe 1 is tier 1: one scroll, 29604.
    [Fact]
    public void The_last_part_of_a_book_discovers_its_recipe_and_clears_the_parts()
    {
        var data = new PotionInfusionData();
        // The first part is new and returns true; adding it again returns false.
        Assert.True(data.AddKnownPart(29637));
        Assert.False(data.AddKnownPart(29637));
        Assert.False(data.HasDiscovered(9));
        // Holding both parts discovers recipe 9, and its parts are removed from knownPartIDs.
        Assert.True(data.AddKnownPart(29638));
        Assert.True(data.HasDiscovered(9));
        Assert.Empty(data.knownPartIDs);
        // A part of an already discovered recipe is refused. So are 29604 and 29639.
        Assert.False(data.AddKnownPart(29637));
        Assert.False(data.AddKnownPart(29604));
        Assert.False(data.AddKnownPart(29639));
    }

    [Fact]
    public void Restoring_drops_unknown_recipes_duplicates_and_parts_of_finished_books()
    {
        var data = new PotionInfusionData { discoveredRecipeIDs = new List<int> { 9, 2, 1, 9 }, knownPartIDs = new List<int> { 29638, 29669, 29669, 5 } };
        // Recipe 2 is dropped as unknown and the second 9 as a duplicate, leaving 1 and 9 in
        // ascending order. Part 29638 belongs to the finished book 9, 29669 appears only once, and
        // 5 is dropped.
        data.RestoreFromSerialization();
        Assert.Equal(new[] { 1, 9 }, data.discoveredRecipeIDs);
        Assert.Equal(new[] { 29669 }, data.knownPartIDs);
    }

    [Fact]
    public void Infusion_charges_start_full_on_first_use_and_stop_at_zero()
    {
        int charges = 0, set = 0;
        // With 0 charges and set at 0, the first use fills the charges and spends one.
        Assert.True(AlchemyRules.UseCharge(ref charges, ref set));
        Assert.Equal(AlchemyRules.CHARGES - 1, charges);
        charges = 0;
        // The first call changed set, so 0 charges now count as empty rather than as a first use.
        Assert.False(AlchemyRules.UseCharge(ref charges, ref set));
    }

    // Glowcap (level 48) serves tiers 2 and 3; fireweed (64) serves tier 3.
    [Fact]
    public void The_highest_held_herb_whose_level_is_met_is_picked()
    {
        // Any herb found in held counts as one unit, and a herb's level need is met when it is at
        // most level. PickHerb returns an index into AlchemyRules.Herbs, or -1 when no herb
        // qualifies.
        int Pick(int tier, int level, params M[] held) =>
            AlchemyRules.PickHerb(tier, h => System.Array.IndexOf(held, h) >= 0 ? 1 : 0, need => need <= level);
        Assert.Equal(M.fireweed, AlchemyRules.Herbs[Pick(3, 70, M.glowcap, M.fireweed)].Item);
        // At level 60, fireweed's need of 64 is unmet, so glowcap is picked.
        Assert.Equal(M.glowcap, AlchemyRules.Herbs[Pick(3, 60, M.glowcap, M.fireweed)].Item);
        Assert.Equal(M.glowcap, AlchemyRules.Herbs[Pick(2, 99, M.glowcap, M.fire_lily)].Item);
        // Neither herb serves tier 4.
        Assert.Equal(-1, Pick(4, 99, M.glowcap));
    }

    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef", true)]
    [InlineData("0123456789ABCDEF0123456789abcdef", false)]
    [InlineData("0123456789abcdef0123456789abcde", false)]
    public void Attempt_ids_are_32_lowercase_hex_characters(string id, bool valid)
    {
        // Uppercase hex and a 31-character id are refused.
        Assert.Equal(valid, AlchemyRules.ValidAttemptId(id));
    }

    [Theory]
    [InlineData(19, 20, 14f)]
    [InlineData(20, -3, 10f)]
    [InlineData(99, 0, 15f)]
    [InlineData(100, 0, 16f)]
    public void Heal_percent_steps_up_by_item_level_and_counts_at_most_15_upgrades(int level, int upgrade, float pct)
    {
        // A negative upgrade count gives 10 at level 20, and the heal percent steps from 15 at
        // level 99 to 16 at level 100.
        Assert.Equal(pct, PotionPercentHeal.HealPercent(level, upgrade, 0), 4);
    }
}
