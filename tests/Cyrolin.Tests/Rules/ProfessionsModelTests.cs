/*
 * Checks ProfessionsModel, which builds the profession screen's data. SkillRow and FishingRow turn
 * saved skill data into a row with level, cap, XP within the level and bar fill. Other helpers
 * decide which professions are open, list level-ups between two snapshots, detect the first XP
 * gain and format percentages.
 */
using System.Collections.Generic;

public class ProfessionsModelTests
{
    /// <summary>
    /// Builds ProfessionData from (skill, level, total XP) triples, storing each skill as its int
    /// value.
    /// </summary>
    static ProfessionData Skills(params (ProfessionSkill Skill, int Level, long Xp)[] entries)
    {
        var data = new ProfessionData();
        foreach (var e in entries) data.Skills.Add(new ProfessionSkillEntry { Skill = (int)e.Skill, Level = e.Level, Xp = e.Xp });
        return data;
    }

    // Level 8 totals 1000 XP and level 9 1208.
    [Fact]
    public void A_skill_row_splits_total_xp_into_the_current_level()
    {
        var row = ProfessionsModel.SkillRow("mining", Skills((ProfessionSkill.Mining, 8, 1100)), 50);
        // 1100 − 1000 = 100 XP into level 8, out of 1208 − 1000 = 208. The cap of 100 comes from
        // the third argument, 50.
        Assert.Equal((8, 100, 100L, 208L), (row.Level, row.Cap, row.XpInLevel, row.XpForLevel));
        Assert.Equal(100f / 208, row.Fill, 4);
        var top = ProfessionsModel.SkillRow("mining", Skills((ProfessionSkill.Mining, 100, ProfessionRules.TotalXpForLevel(100) + 5)), 50);
        // At level 100 the surplus XP is not shown, and the bar is full.
        Assert.Equal((100, 0L, 0L, 1f), (top.Level, top.XpInLevel, top.XpForLevel, top.Fill));
        // Null data still gives level 1.
        Assert.Equal(1, ProfessionsModel.SkillRow("smithing", null).Level);
    }

    [Fact]
    public void The_bar_is_full_at_the_cap_and_empty_for_a_zero_size_level()
    {
        // A level at its cap fills the bar even with no XP.
        Assert.Equal(1f, new ProfessionsModel.Row { Level = 6, Cap = 6, MaxLevel = 100, XpInLevel = 0, XpForLevel = 100 }.Fill);
        // A zero-size level gives an empty bar rather than dividing by zero.
        Assert.Equal(0f, new ProfessionsModel.Row { Level = 5, Cap = 6, MaxLevel = 100, XpInLevel = 10, XpForLevel = 0 }.Fill);
        // Overfilled XP clamps the bar to 1.
        Assert.Equal(1f, new ProfessionsModel.Row { Level = 5, Cap = 6, MaxLevel = 100, XpInLevel = 300, XpForLevel = 100 }.Fill);
    }

    // Without the skill rules fishing shows the old 25-level system.
    [Fact]
    public void The_old_fishing_row_clamps_to_levels_1_to_25()
    {
        // Holds only while the skill rules are off; the asserts below depend on it.
        Assert.False(FishingSkillRules.On);
        Assert.Equal((1, 0L), (ProfessionsModel.FishingRow(null).Level, ProfessionsModel.FishingRow(null).XpInLevel));
        var mid = ProfessionsModel.FishingRow(new FishingData { FishingLevel = 10, FishingXP = 500 });
        // Level 10 stays as saved, and its span is 7392 XP.
        Assert.Equal((10, 500L, 7392L), (mid.Level, mid.XpInLevel, mid.XpForLevel));
        var top = ProfessionsModel.FishingRow(new FishingData { FishingLevel = 30, FishingXP = 500 });
        // Level 30 is clamped to 25, the top, which shows a full bar with no span.
        Assert.Equal((25, 0L, 1f), (top.Level, top.XpForLevel, top.Fill));
        // With null data and 0, the total level is 7.
        Assert.Equal(7, ProfessionsModel.TotalLevel(null, 0, null));
    }

    [Theory]
    [InlineData("fishing", false, false, true)]
    [InlineData("mining", false, false, false)]
    [InlineData("herbalism", true, false, true)]
    [InlineData("smithing", true, false, false)]
    [InlineData("alchemy", false, true, true)]
    public void Professions_open_with_their_own_switch_and_fishing_always(string id, bool gathering, bool alchemy, bool live)
    {
        // Smithing stays closed even with gathering on.
        Assert.Equal(live, ProfessionsModel.Live(id, gathering, alchemyOn: alchemy));
    }

    [Fact]
    public void Level_ups_list_each_risen_skill_once_at_its_final_level()
    {
        var before = Skills((ProfessionSkill.Mining, 3, 0), (ProfessionSkill.Smithing, 5, 0));
        var after = Skills((ProfessionSkill.Smithing, 5, 0), (ProfessionSkill.Mining, 7, 0), (ProfessionSkill.Cooking, 2, 0), (ProfessionSkill.Alchemy, 1, 0));
        // Smithing is unchanged and is not listed. Alchemy is new at level 1, which is not a rise,
        // while the new Cooking at 2 is. The order follows after.
        Assert.Equal(new List<(ProfessionSkill, int)> { (ProfessionSkill.Mining, 7), (ProfessionSkill.Cooking, 2) },
            ProfessionsModel.LevelUps(before, after));
        // With no earlier snapshot, nothing counts as a level-up.
        Assert.Empty(ProfessionsModel.LevelUps(null, after));
    }

    [Fact]
    public void First_xp_is_the_move_from_no_progress_to_some()
    {
        var none = new FishingData { FishingLevel = 1 };
        Assert.True(ProfessionsModel.FirstXp(Skills(), none, Skills((ProfessionSkill.Mining, 1, 5)), none));
        // A fishing level above 1 counts as progress too.
        Assert.True(ProfessionsModel.FirstXp(Skills(), none, Skills(), new FishingData { FishingLevel = 2 }));
        // Mining already had XP before, so it is not a first gain.
        Assert.False(ProfessionsModel.FirstXp(Skills((ProfessionSkill.Mining, 1, 5)), none, Skills((ProfessionSkill.Mining, 1, 9)), none));
        // A null earlier snapshot never reports first XP.
        Assert.False(ProfessionsModel.FirstXp(null, none, Skills((ProfessionSkill.Mining, 1, 5)), none));
    }

    [Theory]
    [InlineData(0.125, "12%")]
    [InlineData(0.375, "38%")]
    public void Percentages_round_halves_to_even(double chance, string text)
    {
        // 12.5 rounds to even 12 and 37.5 to even 38.
        Assert.Equal(text, ProfessionsModel.Percent(chance));
    }
}
