/// <summary>
/// Tests the three BetaDebugRules validators at the edge of each limit. ValidStats checks a stat
/// spread against a point budget, ValidGear checks an item request against a quality cap of 60
/// passed in, and ValidPotions checks a potion request.
/// </summary>
public class BetaDebugRulesTests
{
    /// <summary>
    /// 3+3+4 fills a budget of 10 exactly. Each of these is refused: eleven points, eight values, a
    /// non-zero ninth value, a negative value, a negative budget, and a spread whose int sum would
    /// wrap to 0.
    /// </summary>
    [Theory]
    [InlineData(new[] { 3, 3, 4, 0, 0, 0, 0, 0, 0 }, 10, true)]
    [InlineData(new[] { 3, 3, 5, 0, 0, 0, 0, 0, 0 }, 10, false)]
    [InlineData(new[] { 3, 3, 4, 0, 0, 0, 0, 0 }, 10, false)]
    [InlineData(new[] { 0, 0, 0, 0, 0, 0, 0, 0, 1 }, 10, false)]
    [InlineData(new[] { 5, -1, 0, 0, 0, 0, 0, 0, 0 }, 10, false)]
    [InlineData(new[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 }, -1, false)]
    [InlineData(new[] { int.MaxValue, int.MaxValue, 2, 0, 0, 0, 0, 0, 0 }, int.MaxValue, false)]
    public void A_stat_spread_is_nine_non_negative_values_with_an_empty_ninth_within_the_budget(int[] values, int budget, bool valid)
    {
        Assert.Equal(valid, BetaDebugRules.ValidStats(values, budget));
    }

    /// <summary>
    /// Quality may reach the 60 passed in, upgrade 15 and temper 3. Items must be present, distinct
    /// and non-zero, and eleven of them are refused. Mod 37 needs quality 50 and mod 24 is refused.
    /// The six mods 25, 26, 27, 31, 32, 33 pass while 25 to 28 fail, so the limit is not a plain
    /// count.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1, 2 }, 60, 15, 3, null, true)]
    [InlineData(new int[0], 60, 0, 0, null, false)]
    [InlineData(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }, 0, 0, 0, null, false)]
    [InlineData(new[] { 1 }, 61, 0, 0, null, false)]
    [InlineData(new[] { 1 }, 0, 16, 0, null, false)]
    [InlineData(new[] { 1 }, 0, 0, 4, null, false)]
    [InlineData(new[] { 4, 4 }, 0, 0, 0, null, false)]
    [InlineData(new[] { 0 }, 0, 0, 0, null, false)]
    [InlineData(new[] { 1 }, 50, 0, 0, new[] { 37 }, true)]
    [InlineData(new[] { 1 }, 49, 0, 0, new[] { 37 }, false)]
    [InlineData(new[] { 1 }, 0, 0, 0, new[] { 24 }, false)]
    [InlineData(new[] { 1 }, 0, 0, 0, new[] { 25, 26, 27, 31, 32, 33 }, true)]
    [InlineData(new[] { 1 }, 0, 0, 0, new[] { 25, 26, 27, 28 }, false)]
    [InlineData(new[] { 1 }, 0, 0, 0, new[] { 31, 31 }, false)]
    public void A_gear_request_keeps_to_its_caps_distinct_items_and_elemental_mod_limits(
        int[] itemIds, int quality, int upgrade, int temper, int[] elementMods, bool valid)
    {
        var request = new BetaDebugRequest { itemIds = itemIds, quality = quality, upgrade = upgrade, temper = temper, elementMods = elementMods };
        Assert.Equal(valid, BetaDebugRules.ValidGear(request, 60));
    }

    [Theory]
    [InlineData(new[] { 5 }, 10, 0, 0, true)]
    [InlineData(new[] { 5 }, 11, 0, 0, false)]
    [InlineData(new[] { 5 }, 0, 0, 0, false)]
    [InlineData(new[] { 5, 6 }, 1, 0, 0, false)]
    [InlineData(new[] { 5 }, 1, 1, 0, false)]
    [InlineData(new[] { 5 }, 1, 0, 1, false)]
    public void A_potion_request_is_one_plain_item_and_a_count_from_1_to_10(int[] itemIds, int count, int quality, int upgrade, bool valid)
    {
        var request = new BetaDebugRequest { itemIds = itemIds, value = count, quality = quality, upgrade = upgrade };
        Assert.Equal(valid, BetaDebugRules.ValidPotions(request));
    }
}
