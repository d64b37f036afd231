/*
 * Checks SkillBuildCatalog. It decides when a Warrior skill unlocks and validates a full build of
 * six skill slots and three modifier bindings, reporting its first fault. It also checks which
 * modifiers fit which skills, and computes cooldowns, Long durations, Leech healing and
 * per-modifier target falloff and caps.
 */
using System;
using System.Linq;
using Class = PlayerStats.PlayerClass;
using Error = SkillBuildValidationError;

public class SkillProgressionAuthorityTests
{
    /// <summary>
    /// Any rebirth unlocks the skill even at level 1, but level 0 stays locked despite 3 rebirths.
    /// Class.Any and Wizard never unlock it.
    /// </summary>
    [Theory]
    [InlineData(Class.Warrior, 9, 0, false)]
    [InlineData(Class.Warrior, 10, 0, true)]
    [InlineData(Class.Warrior, 1, 1, true)]
    [InlineData(Class.Wizard, 150, 5, false)]
    [InlineData(Class.Warrior, 0, 3, false)]
    [InlineData(Class.Any, 150, 0, false)]
    public void A_skill_unlocks_at_its_level_or_after_any_rebirth_but_only_for_its_own_class(Class cls, int level, int rebirth, bool unlocked)
    {
        // 61004 is the Warrior's level-10 skill.
        Assert.Equal(unlocked, SkillBuildCatalog.IsSkillUnlocked(61004, new SkillUnlockContext(cls, level, rebirth)));
    }

    // Skills are listed by slot (0-2 Main, 3-5 Secondary); modifiers as Name:skill.
    [Theory]
    [InlineData(150, "61001,61016,61025,61006,61020,61024", "Heavy:61001;Area:61016;Long:61025", Error.None)]
    [InlineData(150, "0,0,0,0,0,0", "", Error.None)]
    [InlineData(0, "0,0,0,0,0,0", "", Error.InvalidProgress)]
    [InlineData(150, "0,0,0,0,0", "", Error.InvalidSkillCount)]
    [InlineData(150, "0,0,0,0,0,0", "two slots", Error.InvalidModifierCount)]
    [InlineData(150, "-1,0,0,0,0,0", "", Error.UnknownSkill)]
    [InlineData(150, "62006,0,0,0,0,0", "", Error.WrongClass)]
    [InlineData(9, "61004,0,0,0,0,0", "", Error.SkillLocked)]
    [InlineData(150, "61006,0,0,0,0,0", "", Error.WrongSlot)]
    [InlineData(150, "0,0,0,61001,0,0", "", Error.WrongSlot)]
    [InlineData(150, "61001,61001,0,0,0,0", "", Error.DuplicateSkill)]
    [InlineData(150, "61001,0,0,0,0,0", "None:61001", Error.InvalidBinding)]
    [InlineData(150, "61001,0,0,0,0,0", "Heavy:0", Error.InvalidBinding)]
    [InlineData(150, "61001,0,0,0,0,0", "99:61001", Error.UnknownModifier)]
    [InlineData(15, "61001,0,0,0,0,0", "Lingering:61001", Error.ModifierLocked)]
    [InlineData(150, "61001,0,0,0,0,0", "Heavy:61016", Error.TargetNotEquipped)]
    [InlineData(150, "61001,61016,0,0,0,0", "Heavy:61001;Heavy:61016", Error.DuplicateModifier)]
    [InlineData(150, "61001,0,0,0,0,0", "Heavy:61001;Leech:61001", Error.DuplicateModifiedSkill)]
    [InlineData(150, "61001,0,0,0,0,0", "Area:61001", Error.ModifierNotAllowed)]
    public void A_build_reports_its_first_fault(int level, string skills, string modifiers, Error expected)
    {
        // Bindings are separated by ";" and written as name:skill. "99:61001" parses because
        // Enum.Parse accepts numeric text, giving an undefined modifier 99.
        var bindings = modifiers.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(b => b.Split(':'))
            .Select(p => new SkillModifierBinding(Enum.Parse<SkillModifierId>(p[0]), int.Parse(p[1])));
        // 0 marks an empty skill slot. Parsed bindings are padded with default entries to exactly
        // three. "two slots" instead gives two default bindings, to hit InvalidModifierCount.
        var build = new SkillBuildData
        {
            SkillIds = skills.Split(',').Select(int.Parse).ToArray(),
            Modifiers = modifiers == "two slots" ? new SkillModifierBinding[2] : bindings.Concat(new SkillModifierBinding[3]).Take(3).ToArray(),
        };
        // Always a Warrior at rebirth 0, so level 0 is InvalidProgress. 61006 fails in slot 0 but
        // passes in slot 3, while 61001 fails in slot 3. Each modifier may bind once, and each
        // skill may take only one modifier.
        Assert.Equal(expected, SkillBuildCatalog.ValidateBuild(build, new SkillUnlockContext(Class.Warrior, level, 0)));
    }

    /// <summary>
    /// 99999 is not a known skill, and None fits no skill.
    /// </summary>
    [Theory]
    [InlineData(61016, SkillModifierId.Area, true)]
    [InlineData(61001, SkillModifierId.Area, false)]
    [InlineData(62010, SkillModifierId.Heavy, true)]
    [InlineData(62008, SkillModifierId.Long, true)]
    [InlineData(61025, SkillModifierId.Long, true)]
    [InlineData(99999, SkillModifierId.Heavy, false)]
    [InlineData(61016, SkillModifierId.None, false)]
    public void A_modifier_fits_a_skill_only_when_its_mask_and_type_rule_agree(int skill, SkillModifierId modifier, bool allowed)
    {
        // 62010 sits exactly on Heavy's 2.2 ceiling; 62008's Slow is the one exception Long lets through.
        Assert.Equal(allowed, SkillBuildCatalog.AllowsModifier(skill, modifier));
    }

    [Theory]
    [InlineData(12f, 25f, SkillModifierId.None, 7.5f)]
    [InlineData(12f, 0f, SkillModifierId.Heavy, 16f)]
    [InlineData(12f, 150f, SkillModifierId.None, 1f)]
    public void A_cooldown_scales_by_the_modifier_and_reduction_over_1_2_and_never_drops_below_a_second(float seconds, float reduction, SkillModifierId modifier, float expected)
    {
        // 12 × 0.75 / 1.2 = 7.5. A reduction of 150 pushes the result below a second, so it
        // becomes 1.
        Assert.Equal(expected, SkillBuildCatalog.GetFinalCooldown(seconds, reduction, modifier), 4);
    }

    [Fact]
    public void Cooldown_inputs_that_are_negative_unknown_or_not_finite_are_refused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => SkillBuildCatalog.GetFinalCooldown(-1f, 0f, SkillModifierId.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => SkillBuildCatalog.GetFinalCooldown(10f, float.NaN, SkillModifierId.None));
        // 99 is not a defined SkillModifierId.
        Assert.Throws<ArgumentOutOfRangeException>(() => SkillBuildCatalog.GetFinalCooldown(10f, 0f, (SkillModifierId)99));
    }

    [Theory]
    [InlineData(4f, SkillMechanic.Buff, 6f)]
    [InlineData(10f, SkillMechanic.Debuff, 13f)]
    [InlineData(10f, SkillMechanic.Debuff | SkillMechanic.Stun, 10f)]
    [InlineData(10f, SkillMechanic.Heal, 10f)]
    public void Long_stretches_buffs_and_debuffs_by_half_up_to_three_seconds_but_not_control_effects(float seconds, SkillMechanic effect, float expected)
    {
        // Buff 4 s gains 2. Debuff 10 s would gain 5 but is held to 3. Adding Stun, or being a
        // heal, leaves the duration unchanged.
        Assert.Equal(expected, SkillBuildCatalog.GetLongDuration(seconds, effect), 4);
    }

    [Theory]
    [InlineData(200f, 1000f, 1f, 20f)]
    [InlineData(500f, 1000f, 1f, 40f)]
    [InlineData(200f, 1000f, 0.5f, 10f)]
    public void Leech_heals_a_tenth_of_the_removed_health_capped_at_4_percent_of_max(float removed, float maxHp, float healing, float expected)
    {
        // 200 removed gives 20 healed. 500 would give 50 but stops at 40, 4% of 1000. A healing
        // factor of 0.5 halves 20 to 10.
        Assert.Equal(expected, SkillBuildCatalog.CalculateLeechHeal(removed, maxHp, healing), 4);
    }

    [Theory]
    [InlineData(SkillModifierId.Chain, Class.Wizard, 0, 0.8f, 3)]
    [InlineData(SkillModifierId.Chain, Class.Wizard, 2, 0.3f, 3)]
    [InlineData(SkillModifierId.Chain, Class.Wizard, 3, 0f, 3)]
    [InlineData(SkillModifierId.Heavy, Class.Wizard, 5, 1.3f, 20)]
    [InlineData(SkillModifierId.Heavy, Class.Hunter, -1, 0f, 12)]
    public void Chain_falls_off_over_three_targets_while_other_modifiers_hit_the_class_cap_alike(SkillModifierId id, Class cls, int target, float factor, int cap)
    {
        Assert.True(SkillBuildCatalog.TryGetModifier(id, out var modifier));
        // Chain falls from 0.8 at the first target to 0.3 at the third and 0 from the fourth.
        // Heavy keeps 1.3 at target 5 but gives 0 for target -1.
        Assert.Equal(factor, modifier.TargetDamageFactor(target), 4);
        // Chain keeps its own cap of 3, while Heavy takes the class cap: 20 for Wizard and 12 for
        // Hunter.
        Assert.Equal(cap, modifier.TargetCap(cls));
    }
}
