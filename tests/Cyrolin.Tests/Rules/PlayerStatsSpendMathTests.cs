/*
 * Checks how a Strength sheet value splits into level points and mods: the cache gets 100 level
 * points, then a sheet entry that carries the case's ledger lines.
 */
using System.Linq;

public class PlayerStatsSpendMathTests
{
    // Strength with 100 level points and no rebirths or training: its mod-free state total is 100.
    // Ledger lines are kind:value; kind 6 is a mod line, kind 0 a mod-free one.
    [Theory]
    [InlineData("", 120f, 20f)]
    [InlineData("", 90f, -10f)]
    [InlineData("0:99.5,6:20", 120f, 20.1005f)]
    [InlineData("0:90,6:20", 120f, 20f)]
    [InlineData("0:0", 120f, 0f)]
    public void Mods_come_from_the_ledger_rescaled_when_it_matches_the_state_and_back_solved_only_without_lines(string ledger, float sheet, float mods)
    {
        var cache = new PlayerStatsCache();
        cache.IngestPoints(new[] { 100, 0, 0, 0, 0, 0, 0, 0, 0 }, 0, null, 0);
        // RemoveEmptyEntries turns an empty ledger into no lines, the back-solved case: 120 − 100
        // gives 20, and 90 − 100 gives −10. The invariant culture keeps 99.5 parsing on any
        // locale.
        var lines = ledger.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(':'))
            .Select(p => new StatSourceLine { kind = (StatSourceKind)int.Parse(p[0]), value = float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) }).ToArray();
        cache.IngestSheet(new StatSheetDto
        {
            protocol = 1, seq = 1, full = true,
            entries = new[] { new StatSheetEntry { key = PlayerStatKey.Str, value = sheet, sourceCount = (byte)lines.Length } },
            sources = lines,
        });

        var inputs = PlayerStatsSpendMath.BuildBaseInputs(cache, 0, sheet);

        Assert.Equal(100, inputs.levelPoints);
        Assert.Equal(0, inputs.rebirthPoints);
        // The check is to three decimals. With mod-free lines summing to 99.5 against a state of
        // 100, the expected 20.1005 is 20 × 100 / 99.5.
        Assert.Equal(mods, inputs.mods, 3);
    }
}
