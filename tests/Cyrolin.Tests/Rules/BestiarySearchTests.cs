/*
 * BestiarySearch.Fold lowercases, strips accents, trims and collapses runs of spaces. Run matches
 * a folded query against a model's catalogue and returns monster and place hits, each with an id
 * made of its kind and key joined by a slash.
 */
using System.Linq;

public class BestiarySearchTests
{
    [Theory]
    [InlineData("  \u00c9CLAIR   Noir ", "eclair noir")]
    [InlineData("   ", "")]
    [InlineData("INDIGO", "indigo")]
    public void A_query_folds_caps_accents_and_runs_of_spaces(string text, string folded)
    {
        Assert.Equal(folded, BestiarySearch.Fold(text));
    }

    [Fact]
    public void A_place_hit_brings_its_met_monsters_once_and_hides_unmet_ones()
    {
        var model = new BestiaryClientModel();
        var message = new BestiaryMessage();
        message.Catalogue.Add(new BestiaryCatalogueEntry { MobId = 90001, Name = "Webhollow Lurker", MapIds = new[] { "6_newbie_cave" } });
        message.Catalogue.Add(new BestiaryCatalogueEntry { MobId = 90002, Name = "Webhollow Shade", MapIds = new[] { "6_newbie_cave" } });
        message.Counters.Rows.Add(new BestiaryMonsterRow { MobId = 90001, Kills = 1 });
        model.ApplyMessage(message);

        // Both names match, but only 90001, which has a kill, is listed, and the cave that both
        // live in appears once.
        Assert.Equal(new[] { "Monster/90001", "Place/6_newbie_cave" },
            BestiarySearch.Run(model, "WEBHOLLOW ").Select(hit => hit.Id));
        // A matching place where no catalogued monster lives is no hit.
        Assert.DoesNotContain("Place/7_S1", BestiarySearch.Run(model, "Libra").Select(hit => hit.Id));
    }
}
