/*
 * Builds the localized notice shown when adding some units of a material would not fit under the
 * player's cap for it, and wraps notices in colour tags for world or inventory-drop lines. For
 * returns null whenever no notice applies, and IsFull reuses it with a single unit. Version
 * increases whenever the held material lists or the language change, so a saved value that no
 * longer matches marks a built notice as stale.
 */
using UnityEngine;

// Material limit notice formatting. Callers pick the colour line for world pickups or
// inventory drops.
internal static class MaterialLimitNotice
{
    internal static int Version { get; private set; }

    static MaterialLimitNotice()
    {
        // A change of held materials or of the language invalidates shown notices.
        Inventory.ListsChanged += Invalidate;
        Assets.SimpleLocalization.LocalizationManager.LocalizationChanged += Invalidate;
    }

    static void Invalidate() { Version++; }

    // Null means the change fits fully.
    internal static string For(ObjectHelper helper, material.material_translation key,
        int units, string name = null)
    {
        var player = helper != null ? helper.PlayerGeneral : null;
        var materials = helper != null && helper.Inventory != null ? helper.Inventory.MaterialsList : null;
        if (player == null || materials == null) return null;
        int cap = MaterialCaps.Limit(key, player.FeatureOn("material_limit_v1"),
            player.Professions?.SatchelSteps);
        // int.MaxValue marks an uncapped material, so no notice is possible.
        if (cap == int.MaxValue) return null;
        // Only the first entry matching the key decides; a material not held at all gives null.
        foreach (var material in materials)
        {
            if (material == null || material.Material_name != key) continue;
            // Here cap 50, held 45, units 10 with a result below 10 gives the bundle text, while
            // held 50 gives the full text.
            if (MaterialCaps.AcceptChange(cap, material.Amount_held, units, 0) >= units) return null;
            name = name ?? MaterialsView.Name(key);
            return material.Amount_held >= cap
                ? string.Format(Text("ui.material.limit.full", "{0} is full ({1})."), name, cap)
                : string.Format(Text("ui.material.limit.bundle", "{0}: Needs room for {1} (max {2})."),
                    name, units, cap);
        }
        return null;
    }

    /// <summary>
    /// One unit that does not fit means the material is at its cap.
    /// </summary>
    internal static bool IsFull(ObjectHelper helper, material.material_translation key) =>
        For(helper, key, 1) != null;

    internal static string WorldLine(string notice) =>
        "<color=#E0594A>" + notice + "</color>";

    internal static string DropFullLine(string notice) =>
        "<color=#9AA5B1>" + notice + "</color>";

    static string Text(string key, string fallback) =>
        ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
}
