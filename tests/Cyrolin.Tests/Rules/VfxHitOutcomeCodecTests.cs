/// <summary>
/// Pins how one byte code is built from a hit's crit, dodge, damage, block and elemental parts. A
/// dodge gives Miss ahead of a block, and a block gives Block ahead of a crit. A crit gives Crit
/// only when it did damage, so a crit without damage, or no crit, gives Hit. In these cases the
/// blood flag sits beside the kind only for a Blood part with magnitude 5, not 0 or infinity, and
/// never for Fire.
/// </summary>
public class VfxHitOutcomeCodecTests
{
    [Theory]
    [InlineData(true, true, 10L, true, VfxHitOutcome.Miss)]
    [InlineData(true, false, 10L, true, VfxHitOutcome.Block)]
    [InlineData(true, false, 10L, false, VfxHitOutcome.Crit)]
    [InlineData(true, false, 0L, false, VfxHitOutcome.Hit)]
    [InlineData(false, false, 10L, false, VfxHitOutcome.Hit)]
    public void A_dodge_outranks_a_block_which_outranks_a_crit_that_did_damage(bool crit, bool dodged, long damage, bool blocked, VfxHitOutcome kind)
    {
        byte code = VfxHitOutcomeCodec.From(crit, dodged, damage, blocked, null);
        Assert.Equal(kind, VfxHitOutcomeCodec.Kind(code));
        Assert.False(VfxHitOutcomeCodec.IsBlood(code));
    }

    [Theory]
    [InlineData(ElementType.Blood, 5f, true)]
    [InlineData(ElementType.Blood, 0f, false)]
    [InlineData(ElementType.Blood, float.PositiveInfinity, false)]
    [InlineData(ElementType.Fire, 5f, false)]
    public void Blood_rides_beside_the_kind_only_for_a_real_blood_part(ElementType element, float magnitude, bool blood)
    {
        byte code = VfxHitOutcomeCodec.From(false, false, 10L, true, new[] { new ElementalDamage { element = ElementType.Fire, magnitude = 3f }, new ElementalDamage { element = element, magnitude = magnitude } });
        Assert.Equal(blood, VfxHitOutcomeCodec.IsBlood(code));
        Assert.Equal(VfxHitOutcome.Block, VfxHitOutcomeCodec.Kind(code));
    }
}
