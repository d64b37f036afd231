/*
 * Checks LevelHundredSets stat sums for each set family. It builds Warrior stat sheets for 2, 4
 * and 8 worn pieces and asserts that going from 4 to 8 pieces adds at least as much to each stat
 * as the 2-piece sheet holds.
 */
using System.Collections.Generic;

public class LevelHundredSetsTests
{
    static Dictionary<string, float> Sheet(int family, int pieces)
    {
        var into = new Dictionary<string, float>();
        float full;
        // A single worn entry with the bonus on; it counts as a full set only at 8 pieces or more.
        var worn = new LevelHundredSets.Active { Family = (L100Family)family, Pieces = pieces, Full = pieces >= 8, BonusOn = true };
        LevelHundredSets.Sum(new List<LevelHundredSets.Active> { worn }, PlayerStats.PlayerClass.Warrior, into, out full);
        return into;
    }

    [Fact]
    public void The_eight_piece_tier_adds_at_least_what_the_two_piece_tier_adds_in_every_family()
    {
        for (int family = 0; family < LevelHundredSets.FAMILY_COUNT; family++)
        {
            var two = Sheet(family, 2);
            var four = Sheet(family, 4);
            var eight = Sheet(family, 8);
            foreach (var stat in two)
                Assert.True(eight[stat.Key] - four[stat.Key] >= stat.Value, $"family {family} {stat.Key}");
        }
    }
}
