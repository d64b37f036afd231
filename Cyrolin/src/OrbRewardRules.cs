/// <summary>
/// Decides whether reward items, one material and one mod are visible or can be created, based on
/// feature flags that OrbRewardFeatureState reads. RequiredFlag maps each item id to its flag, and
/// the other checks are built on top of that mapping. Staff can create loop and totem items even
/// while they are hidden, but not rare items.
/// </summary>
public static class OrbRewardRules
{
    public const string LOOP_FLAG = "orb_loop_v1";
    public const string TOTEM_FLAG = "orb_totem_v1";
    public const string RARE_FLAG = "rare_monsters_v1";

    /// <summary>
    /// Each id here maps to the loop or totem flag in RequiredFlag. The rare-flag ids are not
    /// listed.
    /// </summary>
    public static readonly int[] ItemIds =
    {
        2060,
        1961,
        1662,
        2061,
        1962,
        1663,
        29321,
    };

    public static bool RareOn { get { return OrbRewardFeatureState.IsEnabled(RARE_FLAG); } }

    public static string RequiredFlag(int itemId)
    {
        switch (itemId)
        {
            // An id with no case returns null, which IsDefinition and IsHidden treat as ungated.
            case 1662: case 1961: case 2060: case 29321: return LOOP_FLAG;
            case 1663: case 1962: case 2061: return TOTEM_FLAG;
            case 4130: case 4131: return RARE_FLAG;
            default: return null;
        }
    }

    public static bool IsDefinition(Item item)
    {
        return item != null && RequiredFlag(item.ItemID) != null;
    }

    public static bool IsHidden(int itemId)
    {
        string flag = RequiredFlag(itemId);
        return flag != null && !OrbRewardFeatureState.IsEnabled(flag);
    }

    public static bool IsMaterialHidden(material.material_translation key)
    {
        return key == material.material_translation.orb_charge && !OrbRewardFeatureState.IsEnabled(LOOP_FLAG);
    }

    public static bool IsModHidden(int mod)
    {
        return mod == 53 && !OrbRewardFeatureState.IsEnabled(LOOP_FLAG);
    }

    public static bool CanRollMod(int mod) { return !IsModHidden(mod); }

    public static bool CanCreate(int itemId, bool staff)
    {
        // For example, a hidden totem id can be created by staff. A hidden rare id can be created
        // by no one until its flag is on.
        return !IsHidden(itemId) || (staff && RequiredFlag(itemId) != RARE_FLAG);
    }

    public static bool CanGrantMaterial(material.material_translation key, int amount, bool staff)
    {
        // A zero or negative amount always passes, whatever the flag state.
        return amount <= 0 || staff || !IsMaterialHidden(key);
    }
}
