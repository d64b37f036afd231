/// <summary>
/// RarityOf maps a drop chance in basis points to a band whose lower edge is inclusive: 2000 is
/// still Common, 1999 is Uncommon, 100 is Rare, 20 is Very rare and 19.9 is Mythic. A Mythic drop's
/// rarity shows only from 25 kills, while a Common one shows at none. Any drop's source shows from
/// the first kill.
/// </summary>
public class BestiaryRulesTests
{
    [Theory]
    [InlineData(2000f, BestiaryRules.Rarity.Common)]
    [InlineData(1999f, BestiaryRules.Rarity.Uncommon)]
    [InlineData(100f, BestiaryRules.Rarity.Rare)]
    [InlineData(20f, BestiaryRules.Rarity.VeryRare)]
    [InlineData(19.9f, BestiaryRules.Rarity.Mythic)]
    public void Each_rarity_band_starts_at_its_threshold(float basisPoints, BestiaryRules.Rarity rarity)
    {
        Assert.Equal(rarity, BestiaryRules.RarityOf(basisPoints));
    }

    [Theory]
    [InlineData(BestiaryRules.Rarity.Mythic, 24, false, false)]
    [InlineData(BestiaryRules.Rarity.Mythic, 25, true, true)]
    [InlineData(BestiaryRules.Rarity.Common, 0, true, false)]
    [InlineData(BestiaryRules.Rarity.Common, 1, true, true)]
    public void Mythic_drops_wait_for_25_kills_and_every_source_for_the_first_kill(
        BestiaryRules.Rarity rarity, int kills, bool rarityShown, bool sourceShown)
    {
        Assert.Equal(rarityShown, BestiaryRules.IsRarityRevealed(rarity, kills));
        Assert.Equal(sourceShown, BestiaryRules.IsMaterialSourceRevealed(rarity, kills));
    }
}
