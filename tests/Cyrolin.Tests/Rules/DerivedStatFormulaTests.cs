/*
 * Tests DerivedStatFormula. ChanceCurve squeezes a raw chance toward CHANCE_HARD_CAP and ChanceRaw
 * inverts it, while ChanceFinal applies buffs and debuffs. Rates and RateFor give each class's
 * rate per point, and PreviewFromSheet recomputes a derived stat from sheet lines when one
 * attribute's points change.
 */
using System.Globalization;
using System.Linq;

public class DerivedStatFormulaTests
{
    /// <summary>
    /// A raw 150 curves to 25, and 25 inverts back to 150. A negative input passes through
    /// unchanged, and the inverse returns 50 as is.
    /// </summary>
    [Theory]
    [InlineData(false, 150f, 25f)]
    [InlineData(false, -5f, -5f)]
    [InlineData(true, 25f, 150f)]
    [InlineData(true, 50f, 50f)]
    public void The_chance_curve_saturates_toward_its_cap_and_its_inverse_leaves_values_at_the_cap_alone(bool inverse, float input, float output)
    {
        float result = inverse
            ? DerivedStatFormula.ChanceRaw(input, DerivedStatFormula.CHANCE_HARD_CAP, DerivedStatFormula.CHANCE_SATURATION_K)
            : DerivedStatFormula.ChanceCurve(input, DerivedStatFormula.CHANCE_HARD_CAP, DerivedStatFormula.CHANCE_SATURATION_K);
        Assert.Equal(output, result, 4);
    }

    /// <summary>
    /// 45 plus a 10 buff is capped at 50 before the -5 debuff brings it to 45. A positive debuff
    /// changes nothing, and a debuff that goes past zero stops at 0.
    /// </summary>
    [Theory]
    [InlineData(45f, 10f, -5f, 45f)]
    [InlineData(30f, 0f, 5f, 30f)]
    [InlineData(10f, 0f, -20f, 0f)]
    [InlineData(12.34567f, 0f, 0f, 12.3457f)]
    public void A_buff_is_capped_before_a_debuff_lowers_it_to_no_less_than_zero(float curve, float buff, float debuff, float final)
    {
        Assert.Equal(final, DerivedStatFormula.ChanceFinal(curve, buff, debuff, 50f), 4);
    }

    [Theory]
    [InlineData("Warrior", PlayerStatKey.Str, 3.15f)]
    [InlineData("Warrior", PlayerStatKey.Int, 1f)]
    [InlineData("Mage", PlayerStatKey.Int, 3.15f)]
    [InlineData("Archer", PlayerStatKey.Dex, 0.025f)]
    [InlineData("Support", PlayerStatKey.Sta, 34f)]
    [InlineData("Nobody", PlayerStatKey.Str, 1f)]
    [InlineData("Nobody", PlayerStatKey.Sta, 0f)]
    [InlineData("Warrior", PlayerStatKey.Luck, 0f)]
    public void Each_class_and_its_alias_rates_its_own_damage_attribute_and_unknown_classes_rate_nothing(string cls, PlayerStatKey attribute, float rate)
    {
        Assert.Equal(rate, DerivedStatFormula.RateFor(DerivedStatFormula.Rates(cls), attribute), 4);
    }

    // Sheet lines are kind:value (0 base, 3 bonus, 5 optional field, 8 minion passive bonus).
    [Theory]
    [InlineData(PlayerStatKey.MaxHp, "0:1000,3:200", 10f, 12f, 40f, 1296f)]
    [InlineData(PlayerStatKey.CritChance, "0:25,3:10", 0f, 150f, 1f, 43.3333f)]
    [InlineData(PlayerStatKey.Dodge, "0:25,8:1", 5f, 5f, 1f, 33.3333f)]
    [InlineData(PlayerStatKey.PhysicalDamage, "0:100,5:15", 10f, 12f, 3f, 124f)]
    [InlineData(PlayerStatKey.PhysicalDamage, "0:100,5:15", 0f, 2f, 3f, 121f)]
    public void A_preview_swaps_the_attributes_share_inside_the_sheets_own_bonuses(PlayerStatKey derived, string sheet, float now, float after, float rate, float preview)
    {
        var lines = sheet.Split(',').Select(l => l.Split(':')).Select(p => new StatSourceLine
        {
            kind = (StatSourceKind)int.Parse(p[0]), value = float.Parse(p[1], CultureInfo.InvariantCulture),
        }).ToArray();
        // In the MaxHp row, 10 points at rate 40 are 400 of the 1000 base, and at 12 points they
        // are 480, giving 1080. The sheet's 200 bonus on 1000, a factor of 1.2, lifts that to the
        // expected 1296.
        Assert.Equal(preview, DerivedStatFormula.PreviewFromSheet(derived, 0f, lines, now, after, rate), 3);
    }
}
