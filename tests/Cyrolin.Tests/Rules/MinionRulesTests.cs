/*
 * Checks the minion rules: awakening from a seed body or a region pool with injected rolls, fight
 * stats by level and egg kind, and levelling from experience and kills. It also covers packing
 * training progress into an int, the training and growth caps, carry products, colour sheets,
 * ability timing and name checks. Awaken takes the roll as a delegate, so the first test can
 * record each bound it asks for and answer from a queue in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StatKind = MinionRules.StatKind;

public class MinionRulesTests
{
    [Fact]
    public void A_red_seed_awakens_its_own_body_in_the_rare_colour_rolling_colour_stats_then_one_ability_a_role()
    {
        // Body 548 is a Fighter/Guardian with three colours.
        var asked = new List<int>();
        var answers = new Queue<int>(new[] { 10, 31, 0, 16, 5, 6, 9 });
        var minion = MinionRules.Awaken("Harbour Fields", "Brenna", 1000L, n => { asked.Add(n); return answers.Dequeue(); }, 548, true, true);

        // The rolls come in a fixed order: one roll of 100, then four rolls of 32 that become the
        // born stats 31, 0, 16 and 5, then two rolls of 10 that pick the abilities.
        Assert.Equal(new[] { 100, 32, 32, 32, 32, 10, 10 }, asked);
        Assert.Equal((548, 2, true, false), (minion.body, minion.colour, minion.red, minion.gold));
        Assert.Equal(new[] { 31, 0, 16, 5 }, minion.born);
        // Pick 6 is rare, pick 9 epic: Pounce for the Fighter, Bulwark for the Guardian.
        Assert.Equal(new[] { 2, 6 }, minion.abilities);
        Assert.Equal(("Brenna", 1000L), (minion.bornBy, minion.bornAt));
    }

    [Theory]
    [InlineData("Harbour Fields", 0, false, false)]
    [InlineData("Harbour Fields", 9999, true, false)]
    [InlineData("Nowhere", 0, true, false)]
    [InlineData("Nowhere", 548, true, true)]
    public void Awakening_needs_a_roll_and_a_known_seed_body_or_a_region_pool(string region, int seedBody, bool rolls, bool awakens)
    {
        Func<int, int> roll = rolls ? n => 0 : null;
        // A null roll never awakens. A region with a pool awakens with seed 0 but not with the
        // unknown body 9999, and a region without a pool needs a known seed body.
        Assert.Equal(awakens, MinionRules.Awaken(region, "", 0L, roll, seedBody) != null);
    }

    // Body 548's base health is 55, its born health 16: (2 * 55 + 16) * level / 100 + 5.
    [Theory]
    [InlineData(50, false, false, 68)]
    [InlineData(0, false, false, 6)]
    [InlineData(50, true, false, 72)]
    [InlineData(50, false, true, 70)]
    [InlineData(50, true, true, 72)]
    public void A_fight_stat_grows_with_level_and_a_red_egg_outranks_a_gold_one(int level, bool red, bool gold, int health)
    {
        var minion = new MinionRecord { body = 548, level = level, red = red, gold = gold, born = new[] { 16, 0, 0, 0 } };
        // At level 50 the plain egg gives (2 × 55 + 16) × 50 / 100 + 5 = 63 + 5 = 68. Level 0
        // still gives 6, and an egg that is both red and gold gets the red value of 72.
        Assert.Equal(health, MinionRules.FightStat(minion, StatKind.Health));
    }

    [Fact]
    public void Experience_climbs_levels_one_step_at_a_time_and_stops_at_level_100()
    {
        var minion = new MinionRecord { level = 3, exp = 25 };
        // Infusing 50 onto 25 takes level 3 to level 5 with 5 left over; negative experience gains
        // nothing and leaves exp unchanged.
        Assert.Equal(2, MinionRules.Infuse(minion, 50));
        Assert.Equal((5, 5L), (minion.level, minion.exp));
        Assert.Equal(0, MinionRules.Infuse(minion, -10));
        Assert.Equal(5L, minion.exp);

        var kill = new MinionRecord { level = 1, exp = 9 };
        // A kill at 9 exp takes level 1 into level 2 and restarts exp at 0.
        Assert.True(MinionRules.AddKill(kill));
        Assert.Equal((2, 0L), (kill.level, kill.exp));

        var top = new MinionRecord { level = 99 };
        // A huge infusion at level 99 rises only one level, to 100, and the leftover is dropped. A
        // kill at level 100 returns false and adds nothing.
        Assert.Equal(1, MinionRules.Infuse(top, 100000));
        Assert.Equal((100, 0L), (top.level, top.exp));
        Assert.False(MinionRules.AddKill(top));
        Assert.Equal(0L, top.exp);
    }

    [Fact]
    public void Training_progress_packs_five_percent_steps_per_stat_and_reads_back_only_from_a_complemented_code()
    {
        int code = MinionRules.PackTrainProgress(0, 1, 37);
        Assert.Equal(256, code);
        code = MinionRules.PackTrainProgress(code, 2, 100);
        // Reads work only on the complemented code. There, 37 comes back rounded down to the 5%
        // step 35, 100 stays 100, and an unset stat reads -1. The plain code reads -1, and a
        // negative percent leaves an empty code at 0.
        Assert.Equal(35, MinionRules.UnpackTrainPercent(~code, 1));
        Assert.Equal(100, MinionRules.UnpackTrainPercent(~code, 2));
        Assert.Equal(-1, MinionRules.UnpackTrainPercent(~code, 0));
        Assert.Equal(-1, MinionRules.UnpackTrainPercent(code, 1));
        Assert.Equal(0, MinionRules.PackTrainProgress(0, 3, -5));
    }

    [Theory]
    [InlineData("64,0,0,0", StatKind.Health, false)]
    [InlineData("64,0,0,0", StatKind.Attack, true)]
    [InlineData("64,63,1,0", StatKind.Speed, false)]
    [InlineData("", StatKind.Speed, true)]
    public void Training_stops_at_64_in_a_stat_or_128_in_all(string trained, StatKind stat, bool trains)
    {
        var minion = new MinionRecord { trained = trained == "" ? null : trained.Split(',').Select(int.Parse).ToArray() };
        // Health at 64 stops while attack still trains, and 64 + 63 + 1 = 128 in total stops
        // speed. A missing array is created, and its fourth slot, speed, counts 1.
        Assert.Equal(trains, MinionRules.AddTrained(minion, stat));
        if (trained == "") Assert.Equal(new[] { 0, 0, 0, 1 }, minion.trained);
    }

    [Fact]
    public void Carry_places_2_to_9_are_sold_under_their_own_product_and_nothing_else_reads_as_one()
    {
        for (int place = 2; place <= MinionRules.CARRY_MAX; place++)
            Assert.Equal(place, MinionRules.CarryProductPlace(MinionRules.CarryProduct(place)));
        Assert.Null(MinionRules.CarryProduct(1));
        Assert.Null(MinionRules.CarryProduct(10));
        Assert.All(new[] { "carry_1", "carry_10", "carry_x", "CARRY_2", null }, p => Assert.Equal(0, MinionRules.CarryProductPlace(p)));
    }

    [Theory]
    [InlineData(548, 2, 200548)]
    [InlineData(548, 3, 548)]
    [InlineData(548, 0, 548)]
    public void A_recoloured_body_gets_its_own_sheet_that_splits_back_into_body_and_colour(int body, int colour, int sheet)
    {
        // Colour 2 gives sheet 200548, which splits back into body 548 and colour 2. Colours 3 and
        // 0 keep the bare body 548, which reads back as colour 0.
        Assert.Equal(sheet, MinionRules.SheetOf(body, colour));
        Assert.Equal(body, MinionRules.BodyOfSheet(sheet));
        Assert.Equal(sheet == body ? 0 : colour, MinionRules.ColourOfSheet(sheet));
    }

    [Theory]
    [InlineData(60, 64, 120, 128, 5, 4)]
    [InlineData(10, 64, 126, 128, 5, 2)]
    [InlineData(10, 64, 100, 128, 5, 5)]
    [InlineData(70, 64, 100, 128, 5, 0)]
    public void Growth_adds_at_most_a_step_without_passing_the_part_or_total_cap(int part, int partMax, int total, int totalMax, int step, int grown)
    {
        // The growth is the smallest of the step, the room left in the part and the room left in
        // the total. So 5, 4 and 8 give 4, the total's room of 2 wins in the second row, and a
        // part already past its cap gives 0 rather than a negative.
        Assert.Equal(grown, MinionRules.Grow(part, partMax, total, totalMax, step));
    }

    [Theory]
    [InlineData(60, 10f)]
    [InlineData(1000, 4f)]
    [InlineData(-50, 16f)]
    public void Abilities_come_faster_with_speed_between_4_and_16_seconds(int speed, float seconds)
    {
        // Speed 60 gives 10 seconds, while very high or negative speeds are held at 4 and 16
        // seconds.
        Assert.Equal(seconds, MinionRules.AbilityInterval(speed), 4);
    }

    [Theory]
    [InlineData("Rex", true)]
    [InlineData("Re", false)]
    [InlineData("Rex456789012", true)]
    [InlineData("Rex4567890123", false)]
    [InlineData("1Rex", false)]
    [InlineData("Admin", false)]
    [InlineData(null, false)]
    public void A_minion_name_is_3_to_12_letters_or_digits_led_by_a_letter_and_not_reserved(string name, bool valid)
    {
        // Names run from 3 to 12 characters; a leading digit is refused, "Admin" is refused as
        // reserved, and null is invalid.
        Assert.Equal(valid, MinionRules.NameValid(name));
    }
}
