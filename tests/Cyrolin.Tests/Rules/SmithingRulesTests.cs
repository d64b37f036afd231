/*
 * Pins the smithing rules to worked numbers: bar costs and their doubling, needed levels and
 * grades, success and lock chances, kit ids and fit, ore rollover, work XP, item tiers, and the
 * mark kept in item metadata. Each test calls a static SmithingRules member with literal inputs
 * and checks the result against the tables GRADE_LEVELS, BAR_GRADES, WORK_XP, SALVAGE_XP and
 * KIT_ITEM_IDS. The last two tests build a SmithMark, pass it through RememberAttempt or
 * TryWithMark, and read the outcome back through SeenAttempt, IsLocked and ReadKit.
 */
using System.Linq;

public class SmithingRulesTests
{
    /// <summary>
    /// A reroll's base of 4 bars doubles per earlier work. Three works give 4 * 2^3 = 32, a
    /// negative count acts as none and stays at 4, and 28 works give 2^30. At 29 works the 2^31
    /// result is past int range, so -1 is expected. The upgrade row keeps its base of 4 despite
    /// five works.
    /// </summary>
    [Theory]
    [InlineData(SmithAction.Upgrade, 9, 5, 4L)]
    [InlineData(SmithAction.RerollOne, 0, 3, 32L)]
    [InlineData(SmithAction.RerollOne, 0, -2, 4L)]
    [InlineData(SmithAction.RerollOne, 0, 28, 1_073_741_824L)]
    [InlineData(SmithAction.RerollOne, 0, 29, -1L)]
    public void Corrupting_work_doubles_its_bars_per_earlier_work_until_past_int_range(SmithAction action, int upgrade, int works, long bars)
    {
        Assert.Equal(bars, SmithingRules.BarCost(action, upgrade, works));
    }

    /// <summary>
    /// The row pairs mark the steps: +5 is the last free upgrade, +6 and +8 both cost 2, and +9 is
    /// the first to cost 4.
    /// </summary>
    [Theory]
    [InlineData(5, 0)]
    [InlineData(6, 2)]
    [InlineData(8, 2)]
    [InlineData(9, 4)]
    public void Upgrades_cost_no_bars_below_plus_6_then_2_then_4_from_plus_9(int upgrade, int bars)
    {
        Assert.Equal(bars, SmithingRules.BaseBars(SmithAction.Upgrade, upgrade));
    }

    /// <summary>
    /// Upgrade stays at level 1 even at tier 40, and Polish goes from 1 at tier 0 to 20 at tier 10.
    /// The rerolls have high floors: RerollAll needs 60 at tier 0, and RerollOne needs 75 at tier
    /// 10.
    /// </summary>
    [Theory]
    [InlineData(SmithAction.Upgrade, 40, 1)]
    [InlineData(SmithAction.Polish, 0, 1)]
    [InlineData(SmithAction.Polish, 10, 20)]
    [InlineData(SmithAction.RerollAll, 0, 60)]
    [InlineData(SmithAction.RerollAll, 40, 80)]
    [InlineData(SmithAction.RerollOne, 10, 75)]
    public void The_needed_level_follows_the_tier_with_floors_for_the_rerolls(SmithAction action, int tier, int level)
    {
        Assert.Equal(level, SmithingRules.NeededLevel(action, tier));
    }

    // GRADE_LEVELS: 1, 2, 8, 10, 12, 14, ... 84.
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    [InlineData(3, 1)]
    [InlineData(6, 4)]
    [InlineData(7, 5)]
    [InlineData(60, 16)]
    public void The_grade_is_the_highest_whose_level_the_tier_needs(int tier, int grade)
    {
        // Against the listed levels, tier 6 first reaches grade 4 (level 12) and tier 7 reaches
        // grade 5 (level 14). Tier 0 stays at grade 0, and tier 60 stops at grade 16.
        Assert.Equal(grade, SmithingRules.Grade(tier));
    }

    [Fact]
    public void Every_grade_has_a_bar_and_out_of_range_grades_have_none()
    {
        // Every index of GRADE_LEVELS must resolve to a bar, while -1 and BAR_GRADES.Length sit
        // just outside on either side and report false.
        Assert.All(Enumerable.Range(0, SmithingRules.GRADE_LEVELS.Length), g => Assert.True(SmithingRules.BarMaterial(g, out _)));
        Assert.False(SmithingRules.BarMaterial(-1, out _));
        Assert.False(SmithingRules.BarMaterial(SmithingRules.BAR_GRADES.Length, out _));
        // At grade 8 the boolean picks between two materials: false gives mangan_ingot and true
        // gives silver_bar.
        SmithingRules.BarMaterialFor(8, false, out var stopgap);
        SmithingRules.BarMaterialFor(8, true, out var sheet);
        Assert.Equal((material.material_translation.mangan_ingot, material.material_translation.silver_bar), (stopgap, sheet));
    }

    /// <summary>
    /// Salvage gives 0 one level under its need, 0.725 ten levels over, and caps at 0.95 by level
    /// 60. EnchantMove's chance at level 1 depends on sameSlot. Temper gives 2/3 at its needed
    /// level but 0 at level 0, and Upgrade gives 0 at any level.
    /// </summary>
    [Theory]
    [InlineData(SmithAction.Salvage, 19, 20, true, 0.0)]
    [InlineData(SmithAction.Salvage, 30, 20, true, 0.725)]
    [InlineData(SmithAction.Salvage, 60, 20, true, 0.95)]
    [InlineData(SmithAction.Polish, 100, 60, true, 0.61)]
    [InlineData(SmithAction.EnchantMove, 1, 1, false, 0.36)]
    [InlineData(SmithAction.EnchantMove, 100, 1, true, 0.95)]
    [InlineData(SmithAction.Temper, 1, 1, true, 2.0 / 3)]
    [InlineData(SmithAction.Temper, 100, 1, true, 0.95)]
    [InlineData(SmithAction.Temper, 0, 1, true, 0.0)]
    [InlineData(SmithAction.Upgrade, 50, 1, true, 0.0)]
    public void Success_rises_from_the_needed_level_to_each_actions_end(SmithAction action, int level, int needed, bool sameSlot, double chance)
    {
        // Nine decimal places let 2.0 / 3 match without an exact floating-point comparison.
        Assert.Equal(chance, SmithingRules.SuccessChance(action, level, needed, sameSlot), 9);
    }

    /// <summary>
    /// Each work adds 5 percent to the level part. Two works lift RerollAll at its needed level to
    /// 0.40, and a level-100 RerollAll with no works falls to 0.08. Three works give AddMod 0.15
    /// below its need, and 30 works clamp at 1.0.
    /// </summary>
    [Theory]
    [InlineData(SmithAction.RerollAll, 60, 60, 2, 0.40)]
    [InlineData(SmithAction.RerollAll, 100, 60, 0, 0.08)]
    [InlineData(SmithAction.AddMod, 10, 20, 3, 0.15)]
    [InlineData(SmithAction.AddMod, 20, 20, 30, 1.0)]
    [InlineData(SmithAction.Upgrade, 20, 1, 5, 0.0)]
    public void The_lock_chance_falls_with_level_and_adds_5_percent_a_work(SmithAction action, int level, int needed, int works, double chance)
    {
        Assert.Equal(chance, SmithingRules.LockChance(action, level, needed, works), 9);
    }

    [Fact]
    public void Kit_ids_map_one_to_one_onto_the_kit_actions()
    {
        var kits = new[] { SmithAction.RerollAll, SmithAction.RerollOne, SmithAction.Polish, SmithAction.AddMod, SmithAction.EnchantMove };
        // Both directions are checked in KIT_ITEM_IDS order, so each id must sit at the same index
        // as its action in kits.
        Assert.Equal(SmithingRules.KIT_ITEM_IDS, kits.Select(SmithingRules.KitItemId));
        Assert.Equal(kits, SmithingRules.KIT_ITEM_IDS.Select(SmithingRules.KitActionOf));
        // Upgrade has no kit id and returns -1, and 29805 is not a kit id. RerollOne kits carry 8
        // bars, while Temper carries none.
        Assert.Equal(-1, SmithingRules.KitItemId(SmithAction.Upgrade));
        Assert.False(SmithingRules.IsKit(29805));
        Assert.Equal((8, 0), (SmithingRules.KitBars(SmithAction.RerollOne), SmithingRules.KitBars(SmithAction.Temper)));
    }

    // Grade 4 is level 12, reached at tier 6; tier 7 needs grade 5 and level 14.
    [Fact]
    public void A_kit_fits_up_to_the_tier_its_grade_and_level_both_reach()
    {
        var kit = new SmithKit { g = 4, lv = 12 };
        // A level of 10 holds the kit back one tier, to 5. RerollAll's floor of 60 is above level
        // 12, so no tier fits and -1 comes back, as it also does for a missing kit.
        Assert.Equal(6, SmithingRules.KitTopTier(SmithAction.Polish, kit));
        Assert.Equal(5, SmithingRules.KitTopTier(SmithAction.Polish, new SmithKit { g = 4, lv = 10 }));
        Assert.Equal(-1, SmithingRules.KitTopTier(SmithAction.RerollAll, kit));
        Assert.Equal(-1, SmithingRules.KitTopTier(SmithAction.Polish, null));
        // The crafting level follows the grade, with RerollAll raised to its floor of 60 and grade
        // 99 clamped to the last level, 84.
        Assert.Equal(60, SmithingRules.KitCraftLevel(SmithAction.RerollAll, 4));
        Assert.Equal(84, SmithingRules.KitCraftLevel(SmithAction.Polish, 99));
    }

    /// <summary>
    /// Each call adds one piece to the held count. 23 + 1 = 24 gives 2 ores with 4 left, and 9 + 1
    /// = 10 gives exactly 1 with 0 left. A negative -5 counts as none, so only the new piece
    /// remains.
    /// </summary>
    [Theory]
    [InlineData(23, 2, 4)]
    [InlineData(9, 1, 0)]
    [InlineData(-5, 0, 1)]
    public void Ore_pieces_roll_over_into_whole_ores_every_ten(int held, int whole, int left)
    {
        Assert.Equal(left, SmithingRules.AddOrePieces(held, out int ore));
        Assert.Equal(whole, ore);
    }

    [Fact]
    public void Work_xp_uses_the_clamped_grade_and_cheap_upgrades_pay_grade_0()
    {
        int last = SmithingRules.WORK_XP.Length - 1;
        // At +5 an upgrade needs no bars, so it pays WORK_XP[0] whatever the grade; at +6 the
        // grade 5 entry applies. Grade 99 clamps to the last table entry and -3 clamps to entry 0.
        Assert.Equal(SmithingRules.WORK_XP[0], SmithingRules.Xp(SmithAction.Upgrade, 5, 5));
        Assert.Equal(SmithingRules.WORK_XP[5], SmithingRules.Xp(SmithAction.Upgrade, 5, 6));
        Assert.Equal(SmithingRules.SALVAGE_XP[last], SmithingRules.Xp(SmithAction.Salvage, 99, 0));
        Assert.Equal(SmithingRules.WORK_XP[0], SmithingRules.Xp(SmithAction.Polish, -3, 0));
    }

    [Fact]
    public void Items_under_level_100_take_a_tier_from_their_level_clamped_to_50()
    {
        // A null item gives tier 0, level 73 gives tier 7, and level 700 clamps to 50.
        Assert.Equal(0, SmithingRules.ItemTier(null, 0));
        Assert.Equal(7, SmithingRules.ItemTier(new Item(73, Item.UseAs.Helmet), 0));
        Assert.Equal(50, SmithingRules.ItemTier(new Item(700, Item.UseAs.Consumable), 0));
    }

    [Fact]
    public void Only_the_16_newest_attempts_are_remembered()
    {
        var mark = new SmithMark { r = null };
        // Starting from a null list, twenty attempts drop a0 through a3 and keep a4 through a19,
        // oldest first. An empty key is never reported as seen.
        for (int i = 0; i < 20; i++) SmithingRules.RememberAttempt(mark, "a" + i);
        Assert.Equal(Enumerable.Range(4, 16).Select(i => "a" + i), mark.r);
        Assert.True(SmithingRules.SeenAttempt(mark, "a19"));
        Assert.False(SmithingRules.SeenAttempt(mark, "a3"));
        Assert.False(SmithingRules.SeenAttempt(mark, ""));
    }

    [Fact]
    public void A_mark_joins_object_metadata_and_refuses_anything_else()
    {
        var mark = new SmithMark { l = 1 };
        // A mark with l set is written into an existing object without losing its kit, so both
        // IsLocked and ReadKit read the merged text.
        Assert.True(SmithingRules.TryWithMark("{\"kit\":{\"g\":3,\"lv\":20}}", mark, out string meta));
        Assert.True(SmithingRules.IsLocked(meta));
        Assert.Equal(3, SmithingRules.ReadKit(meta).g);
        Assert.True(SmithingRules.TryWithMark(" { } ", mark, out _));
        Assert.True(SmithingRules.TryWithMark(null, mark, out _));
        // Blank objects and null metadata are accepted and a JSON array is refused. Metadata with
        // neither mark nor kit reads as unlocked, and ReadKit returns null for it.
        Assert.False(SmithingRules.TryWithMark("[1,2]", mark, out _));
        Assert.False(SmithingRules.IsLocked("{\"other\":1}"));
        Assert.Null(SmithingRules.ReadKit("{\"other\":1}"));
    }
}
