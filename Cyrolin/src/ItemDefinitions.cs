/// <summary>
/// Questions about an item definition as a kind of gear.
/// </summary>
public static class ItemDefinitions
{
    /// <summary>A weapon: gear worn in the weapon hand.</summary>
    public static bool IsWeaponLike(Item definition) =>
        definition != null && ItemModDefinitions.IsWeaponSlot(definition.useAs);
}
