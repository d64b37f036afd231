// With no switch on (no hero in the world, or none of these features), every orb reward is hidden.
[Collection("Difficulty switches")]
public class OrbRewardRulesTests
{
    [Theory]
    [InlineData(1663, false, false)]
    [InlineData(1663, true, true)]
    [InlineData(4130, true, false)]
    [InlineData(12345, false, true)]
    public void Staff_may_create_hidden_loop_and_totem_rewards_but_never_a_hidden_rare_monster_item(int itemId, bool staff, bool allowed)
    {
        // 1663 needs staff, 4130 is refused even for staff, and 12345 is allowed without staff.
        Assert.Equal(allowed, OrbRewardRules.CanCreate(itemId, staff));
    }

    [Theory]
    [InlineData(material.material_translation.orb_charge, 0, false, true)]
    [InlineData(material.material_translation.orb_charge, 5, false, false)]
    [InlineData(material.material_translation.orb_charge, 5, true, true)]
    [InlineData(material.material_translation.honey, 5, false, true)]
    public void Orb_charge_is_granted_while_hidden_only_by_staff_or_in_no_amount(material.material_translation key, int amount, bool staff, bool allowed)
    {
        // Orb charge with amount 0 passes for anyone, and amount 5 only for staff. Honey passes at
        // amount 5, so the limit applies only to orb charge.
        Assert.Equal(allowed, OrbRewardRules.CanGrantMaterial(key, amount, staff));
    }

    [Theory]
    [InlineData(53, false)]
    [InlineData(52, true)]
    public void Only_the_loop_mod_is_kept_from_rolls_while_its_switch_is_off(int mod, bool rolls)
    {
        // With its switch off, mod 53 is refused and mod 52 still rolls.
        Assert.Equal(rolls, OrbRewardRules.CanRollMod(mod));
    }
}
