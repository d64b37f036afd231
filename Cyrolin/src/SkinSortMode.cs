/// <summary>
/// Skin book sort orders, in the order of the sort dropdown.
/// </summary>
public enum SkinSortMode
{
    ByName,
    ByRarity,
    ByNewest,
}
