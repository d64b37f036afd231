/// <summary>
/// Recipe list categories of the crafting hub that the code names (craftingRecipe.UI_category).
/// </summary>
public enum CraftingHubCategory
{
    MaterialBoxes = 12,
}
