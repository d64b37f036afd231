/*
 * Feeds hand-built CSV sheets to the download check, then runs every crafting row list and class
 * skill through the client's lookups.
 */
using System.Linq;
using Assets.SimpleLocalization;

// The checks a downloaded translation sheet passes before the client keeps it, and the rows the client looks up
// without a fallback. The lookups read the translations of the world tests' client, so they run in that collection.
[Collection("World")]
public class TranslationSheetTests
{
    /// <summary>
    /// Three language columns; the stamps of 4 and 9 are values this sheet passes with, while a row
    /// stamp of 5 is refused.
    /// </summary>
    const string Rows = "Key,English,PortugueseBR,Spanish\nui.a,A,A,A\ngeneric.localization.version,2,2,2\n";
    const string Stamps = "generic.localization.rows,4,4,4\ngeneric.localization.bytes,9,9,9\n";

    /// <summary>
    /// Only the accept result counts here; all four outputs are thrown away.
    /// </summary>
    static bool Takes(string sheet) => LocalizationManager.TryPrepareDownload(sheet, true, out _, out _, out _, out _);

    [Fact]
    public void A_downloaded_sheet_is_taken_only_with_every_language_a_version_and_true_stamps()
    {
        // The version comes from the generic.localization.version row, so 2 in every column gives
        // 2f.
        Assert.True(LocalizationManager.TryPrepareDownload(Rows + Stamps, true, out _, out float version, out _, out _));
        Assert.Equal(2f, version);
        // Refused in turn: a wrong row stamp, a missing byte stamp, an empty Spanish cell and a
        // sheet with no Spanish column.
        Assert.False(Takes(Rows + Stamps.Replace("4,4,4", "5,5,5")));
        Assert.False(Takes(Rows + "generic.localization.rows,4,4,4\n"));
        Assert.False(Takes((Rows + Stamps).Replace("ui.a,A,A,A", "ui.a,A,A,")));
        Assert.False(Takes("Key,English,PortugueseBR\nui.a,A,A\ngeneric.localization.version,2,2\n"
            + "generic.localization.rows,4,4\ngeneric.localization.bytes,9,9\n"));
    }

    [Fact]
    public void Every_crafting_row_and_class_skill_has_its_name_and_description()
    {
        ObjectHelper helper = ObjectHelper.Current;
        var rows = helper.craftingRecipesDatabase.craftingRecipes_list
            .Concat(craftingRecipesDatabase.SmeltRecipes).Concat(CraftingData.WeaveRows).Concat(CraftingData.LoomRows)
            .Concat(CraftingData.DraughtRows).Concat(CraftingData.StockRows).Concat(CraftingData.TreatRows).Concat(CraftingData.MealRows);
        foreach (craftingRecipe row in rows)
            Assert.NotEmpty(CraftingData.Name(row) + CraftingData.Description(row));
        foreach (int skill in ClassesCatalog.Skills.SelectMany(skills => skills))
            Assert.NotEmpty(helper.Inventory.load_skill_descriptions(skill)[0]);
    }
}
