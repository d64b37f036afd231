/// <summary>
/// Pins the trade post rules: listing fees and premium rates, sale tax by tier, the sales median
/// and price warnings, greying and listing of filters, quality bands, rebirth needs, rounding, and
/// time text. The filter tests start from DefaultFilters and set entries by name through
/// FilterIndex.
/// </summary>
public class TradePostRulesTests
{
    /// <summary>
    /// Plain fees are 1 percent, and premium fees take the rate in basis points, so 1000 bp charges
    /// 100,000 on 1,000,000. At 10,000,000 the cap of 150,000 applies, and 5000 bp grows that cap
    /// five times to 750,000. Ten percent of 10 is 1.
    /// </summary>
    [Theory]
    [InlineData(1_000_000, false, 1000, 10_000)]
    [InlineData(1_000_000, true, 1000, 100_000)]
    [InlineData(10_000_000, true, 1000, 150_000)]
    [InlineData(10_000_000, true, 5000, 750_000)]
    [InlineData(10, true, 1000, 1)]
    [InlineData(0, true, 1000, 0)]
    public void A_premium_fee_takes_its_rate_and_a_cap_that_scales_with_it(int price, bool premium, int bp, int fee)
    {
        Assert.Equal(fee, TradePostRules.Fee(price, premium, bp));
    }

    /// <summary>
    /// Each same-part listing adds 50 bp to 1000, so 10 listings give 1500. A count of 100 would
    /// give 6000 but stops at 5000.
    /// </summary>
    [Theory]
    [InlineData(0, 1000)]
    [InlineData(10, 1500)]
    [InlineData(100, 5000)]
    public void The_premium_rate_rises_50_bp_a_same_part_listing_up_to_50_percent(int sameParts, int bp)
    {
        Assert.Equal(bp, TradePostRules.PremiumBp(sameParts));
    }

    [Fact]
    public void The_sale_tax_follows_the_tier_and_has_no_cap()
    {
        // F2P pays 10 percent and Platinum pays 4 percent. A tier name not in the table falls back
        // to Tiers[0].
        Assert.Equal(100_000, TradePostRules.Tax(1_000_000, TradePostRules.TierOf("F2P")));
        Assert.Equal(40_000, TradePostRules.Tax(1_000_000, TradePostRules.TierOf("Platinum")));
        Assert.Same(TradePostRules.Tiers[0], TradePostRules.TierOf("Diamond"));
    }

    /// <summary>
    /// Odd counts take the middle value after sorting. Even counts average the middle pair and
    /// round halves to even, so 5.5 becomes 6, 4.5 becomes 4 and -5.5 becomes -6. Two int.MaxValue
    /// sales must average without overflow.
    /// </summary>
    [Theory]
    [InlineData(new[] { 9, 1, 4 }, 4)]
    [InlineData(new[] { 6, 5 }, 6)]
    [InlineData(new[] { 3, 6 }, 4)]
    [InlineData(new[] { -5, -6 }, -6)]
    [InlineData(new[] { int.MaxValue, int.MaxValue }, int.MaxValue)]
    public void The_median_averages_the_middle_pair_rounding_halves_to_even(int[] sales, int median)
    {
        Assert.Equal(median, TradePostRules.Median(sales));
    }

    /// <summary>
    /// With ten sales at 1000, a price of 49 warns below, 50 does not, and 20,001 warns above. A
    /// zero price gives no warning, and nine sales are too few to warn at all.
    /// </summary>
    [Theory]
    [InlineData(9, 10, null)]
    [InlineData(10, 49, "below")]
    [InlineData(10, 50, null)]
    [InlineData(10, 20_001, "above")]
    [InlineData(10, 0, null)]
    public void A_price_warns_only_far_from_the_median_of_ten_or_more_sales(int count, int price, string warning)
    {
        int[] sales = new int[count];
        System.Array.Fill(sales, 1000);
        Assert.Equal(warning, TradePostRules.WarnDirection(sales, price));
    }

    /// <summary>
    /// Class greys out when Item part is 9, but not at 8, 16 or 17. Specific augment needs Augments
    /// on. Choosing Premium item greys Rarity but not Max price or itself.
    /// </summary>
    [Theory]
    [InlineData("Class", "Item part", 8, false)]
    [InlineData("Class", "Item part", 9, true)]
    [InlineData("Class", "Item part", 16, false)]
    [InlineData("Class", "Item part", 17, false)]
    [InlineData("Specific augment", "Augments", 0, true)]
    [InlineData("Specific augment", "Augments", 1, false)]
    [InlineData("Rarity", "Premium item", 1, true)]
    [InlineData("Max price", "Premium item", 1, false)]
    [InlineData("Premium item", "Premium item", 1, false)]
    public void Filters_grey_out_by_item_part_parent_and_premium_choice(string key, string set, int value, bool disabled)
    {
        int[] f = TradePostRules.DefaultFilters();
        f[TradePostRules.FilterIndex(set)] = value;
        Assert.Equal(disabled, TradePostRules.FilterDisabled(f, key));
    }

    // Min augment value needs Specific augment, which needs Augments.
    [Fact]
    public void Greying_passes_down_a_chain_of_parents()
    {
        // Setting the middle link alone still greys the child until its own parent is set.
        int[] f = TradePostRules.DefaultFilters();
        f[TradePostRules.FilterIndex("Specific augment")] = 3;
        Assert.True(TradePostRules.FilterDisabled(f, "Min augment value"));
        f[TradePostRules.FilterIndex("Augments")] = 1;
        Assert.False(TradePostRules.FilterDisabled(f, "Min augment value"));
    }

    /// <summary>
    /// The defaults list nothing and leave the level unbounded; Max level option 12 reads as 150.
    /// </summary>
    [Fact]
    public void Only_filters_off_their_default_are_listed_and_any_max_level_is_unbounded()
    {
        int[] f = TradePostRules.DefaultFilters();
        Assert.Empty(TradePostRules.ActiveFilters(f));
        Assert.Equal(int.MaxValue, TradePostRules.MaxLevel(f));
        f[TradePostRules.FilterIndex("Max level")] = 12;
        f[TradePostRules.FilterIndex("Min price")] = 500;
        Assert.Equal(150, TradePostRules.MaxLevel(f));
        Assert.Equal(new[] { "Max level: 150", "Min price: 500" }, TradePostRules.ActiveFilters(f));
    }

    /// <summary>
    /// Qualities 5, 20, 35 and 50 open bands 1 to 4, 80 is still band 5, and 81 is band 6.
    /// </summary>
    [Theory]
    [InlineData(4, 0)]
    [InlineData(5, 1)]
    [InlineData(19, 1)]
    [InlineData(20, 2)]
    [InlineData(35, 3)]
    [InlineData(50, 4)]
    [InlineData(80, 5)]
    [InlineData(81, 6)]
    public void Quality_bands_start_after_each_threshold(int quality, int tier)
    {
        Assert.Equal(tier, TradePostRules.QualityTier(quality));
    }

    /// <summary>
    /// Quality 81 needs 30 + 1 = 31 rebirths, while 80 needs none.
    /// </summary>
    [Theory]
    [InlineData(80, 0)]
    [InlineData(81, 31)]
    public void Quality_past_80_needs_a_rebirth_a_point_on_top_of_30(int quality, int rebirths)
    {
        Assert.Equal(rebirths, TradePostRules.RebirthFor(quality));
    }

    /// <summary>
    /// 45,678 rounds up to 45,700. 45,650 is an exact half and goes to 45,700, and its negative
    /// mirrors to -45,700. 999 already has three digits and is unchanged.
    /// </summary>
    [Theory]
    [InlineData(45_678L, 45_700L)]
    [InlineData(45_650L, 45_700L)]
    [InlineData(-45_650L, -45_700L)]
    [InlineData(999L, 999L)]
    public void Rounding_to_three_significant_digits_takes_halves_away_from_zero(long value, long rounded)
    {
        Assert.Equal(rounded, TradePostRules.RoundSig(value, 3));
    }

    /// <summary>
    /// Zero hours shows Ended and under an hour shows &lt;1h. 47.9 hours truncates to 47h, and 50
    /// hours shows as 2d.
    /// </summary>
    [Theory]
    [InlineData(0f, "Ended")]
    [InlineData(0.5f, "<1h left")]
    [InlineData(47.9f, "47h left")]
    [InlineData(50f, "2d left")]
    public void Time_left_shows_hours_under_two_days_then_whole_days(float hours, string text)
    {
        Assert.Equal(text, TradePostRules.TimeLeft(hours));
    }

    /// <summary>
    /// 167 hours stays in hours, and 240 hours becomes 10 days.
    /// </summary>
    [Theory]
    [InlineData(167, "167 h")]
    [InlineData(240, "10 d")]
    public void Durations_from_a_week_show_in_days(int hours, string text)
    {
        Assert.Equal(text, TradePostRules.HoursText(hours));
    }

    /// <summary>
    /// A null item or an unmatched slot such as SkillMain falls to part 12, and potions go to 10.
    /// An item open to two classes sorts to 1, Wizard alone sorts to 4, and an item with no class
    /// requirement sorts to 0.
    /// </summary>
    [Fact]
    public void Items_sort_into_parts_and_classes_with_others_and_any_as_fallbacks()
    {
        Assert.Equal(12, TradePostRules.PartOf(null));
        Assert.Equal(10, TradePostRules.PartOf(new Item { useAs = Item.UseAs.HPPotion }));
        Assert.Equal(12, TradePostRules.PartOf(new Item { useAs = Item.UseAs.SkillMain }));
        Assert.Equal(1, TradePostRules.ClassOf(new Item { requiredClass = new[] { PlayerStats.PlayerClass.Warrior, PlayerStats.PlayerClass.Hunter } }));
        Assert.Equal(4, TradePostRules.ClassOf(new Item { requiredClass = new[] { PlayerStats.PlayerClass.Wizard } }));
        Assert.Equal(0, TradePostRules.ClassOf(new Item()));
    }
}
