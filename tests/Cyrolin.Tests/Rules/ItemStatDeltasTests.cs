/*
 * Checks how item detail rows become character stat changes. A base:n or mod:n row id maps to a
 * stat, the largest rows are picked for display, changes on pinned stats are summed per stat and
 * kind, and a change is printed with its sign. Row builds an entry with current and previous
 * values, a percent flag and whether a change applies.
 */
using System.Collections.Generic;
using System.Linq;
using Entry = InventoryDetailPresentation.Entry;

public class ItemStatDeltasTests
{
    static Entry Row(string id, float value, float previous, bool percent = false, bool applies = true) =>
        new Entry { Id = id, Value = value, Previous = previous, Percent = percent, DeltaApplicable = applies };

    [Theory]
    [InlineData("base:3", PlayerStatKey.MaxHp)]
    [InlineData("base:8", PlayerStatKey.None)]
    [InlineData("mod:12", PlayerStatKey.Health)]
    [InlineData("mod:99", PlayerStatKey.None)]
    [InlineData("gem:3", PlayerStatKey.None)]
    [InlineData("mod:x", PlayerStatKey.None)]
    [InlineData("quality", PlayerStatKey.None)]
    public void A_row_id_maps_to_its_character_stat_or_to_none(string id, PlayerStatKey stat)
    {
        // Known numbers map for both base and mod. Unknown numbers, other prefixes, a non-numeric
        // suffix and ids without a colon map to None.
        Assert.Equal(stat, ItemStatDeltas.StatOf(Row(id, 0f, 0f)));
    }

    [Fact]
    public void The_largest_rows_rank_by_size_of_change_or_of_value_and_skip_quality()
    {
        var rows = new List<Entry>
        {
            Row("quality", 90f, 0f), Row("mod:4", 3f, 0f), Row("mod:5", 1f, 6f),
            Row("mod:6", 4f, 4f), Row("mod:7", 50f, 0f, applies: false),
        };

        // Ranking by change puts mod:5's drop of 5 before mod:4's gain of 3. Mod:6 does not change
        // and mod:7's change does not apply, so only two of the three rows asked for come back.
        Assert.Equal(new[] { "mod:5", "mod:4" }, ItemStatDeltas.Largest(rows, true, 3).Select(r => r.Id));
        // Ranking by value puts mod:7's 50 first, because applicability does not matter here, and
        // quality is skipped although its 90 is the largest.
        Assert.Equal(new[] { "mod:7", "mod:6" }, ItemStatDeltas.Largest(rows, false, 2).Select(r => r.Id));
    }

    [Fact]
    public void Pinned_changes_total_per_stat_and_kind_and_drop_what_cancels_out()
    {
        var rows = new List<Entry>
        {
            Row("base:1", 7f, 5f), Row("mod:12", 10f, 0f), Row("mod:12", 2f, 0f, percent: true),
            Row("base:3", 14f, 10f), Row("base:3", 0f, 4f), Row("mod:9", 5f, 0f),
        };
        var pins = new HashSet<PlayerStatKey> { PlayerStatKey.CritChance, PlayerStatKey.Health, PlayerStatKey.MaxHp };

        // The two MaxHp rows change by +4 and -4 and cancel out. Mod:12 stays split into a plain
        // 10 and a percent 2, mod:9 adds nothing, and with the flag false no changes come back.
        Assert.Equal(new[] { (PlayerStatKey.CritChance, 2f, true), (PlayerStatKey.Health, 10f, false), (PlayerStatKey.Health, 2f, true) },
            ItemStatDeltas.PinnedChanges(rows, true, pins));
        Assert.Empty(ItemStatDeltas.PinnedChanges(rows, false, pins));
    }

    [Theory]
    [InlineData(0.5f, true, "+0.5%")]
    [InlineData(-2f, false, "-2")]
    [InlineData(0f, false, "0")]
    [InlineData(1.234f, false, "+1.23")]
    public void A_change_shows_its_sign_and_at_most_two_decimals(float change, bool percent, string text)
    {
        // Zero carries no sign, and 1.234 is cut to two decimals.
        Assert.Equal(text, ItemStatDeltas.SignedText(change, percent));
    }
}
