/// <summary>
/// How the upgrade panels name their work for a kind of item.
/// </summary>
public static class PanelCategoryRules
{
    /// <summary>Jewellery (rings and amulets) is enchanted rather than upgraded.</summary>
    public static bool UsesEnchantTerminology(Item definition) =>
        definition != null && (definition.useAs == Item.UseAs.Ring || definition.useAs == Item.UseAs.Neck);
}
