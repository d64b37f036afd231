using System;
using UnityEngine;

/// <summary>
/// Local view preferences of the items screen: inventory slot size, detailed slot tiles, and whether the
/// item description shows every change or only the compared rows. Local PlayerPrefs only - never
/// persisted in the item/save data.
/// Changes are announced through the events below; the inventory bindings listen and redraw, so the
/// visible state always matches the value without a second render call.
/// </summary>
public static class ItemsUiFlags
{
    public enum InventorySize
    {
        Small = 0,
        Normal = 1,
        Large = 2,
    }

    public const string InventorySizeKey = "ui.items.inventory.size";
    // Each size step scales the tiles by this factor.
    internal const float InventoryTileScaleStep = 1.2f;

    public const string DetailedSlotsKey = "ui.items.slots.detailed";
    public const string ShowAllStatsKey = "ui.items.stats.all";

    public static InventorySize SlotSize
    {
        // The stored int is clamped to 0..2, so a bad pref can never yield an undefined size.
        get => (InventorySize)Mathf.Clamp(PlayerPrefs.GetInt(InventorySizeKey, (int)InventorySize.Normal), (int)InventorySize.Small, (int)InventorySize.Large);
        set
        {
            PlayerPrefs.SetInt(InventorySizeKey, Mathf.Clamp((int)value, (int)InventorySize.Small, (int)InventorySize.Large));
            PlayerPrefs.Save();
            SlotSizeChanged?.Invoke();
        }
    }

    public static event Action SlotSizeChanged;
    public static float InventoryTileScale(bool phone)
    {
        // Each size step multiplies the scale by 1.2: Small gives 1.0, Normal 1.2 and Large 1.44.
        return Mathf.Pow(InventoryTileScaleStep, (float)SlotSize);
    }

    /// <summary>Detailed slots replace the compact tile with stat rows; off (the default) keeps the
    /// compact glyph + arrow.</summary>
    public static bool DetailedSlots
    {
        get => PlayerPrefs.GetInt(DetailedSlotsKey, 0) != 0;
        set
        {
            // Setting the same value returns before saving, so listeners only redraw on a real
            // change.
            if (DetailedSlots == value)
                return;
            PlayerPrefs.SetInt(DetailedSlotsKey, value ? 1 : 0);
            PlayerPrefs.Save();
            DetailedSlotsChanged?.Invoke();
        }
    }

    public static event Action DetailedSlotsChanged;

    public static bool ShowAllStats
    {
        get => PlayerPrefs.GetInt(ShowAllStatsKey, 0) != 0;
        set
        {
            // This setter always saves and fires, even when the value does not change.
            PlayerPrefs.SetInt(ShowAllStatsKey, value ? 1 : 0);
            PlayerPrefs.Save();
            ShowAllStatsChanged?.Invoke();
        }
    }

    public static void ResetToDefaults()
    {
        PlayerPrefs.DeleteKey(InventorySizeKey);
        PlayerPrefs.DeleteKey(ShowAllStatsKey);
        // The flag is read before deletion so the event fires only if the default (off) differs
        // from what was shown.
        var wasDetailed = DetailedSlots;
        PlayerPrefs.DeleteKey(DetailedSlotsKey);
        PlayerPrefs.Save();
        if (wasDetailed) DetailedSlotsChanged?.Invoke();
        // Always fires, since the stored flag may have been on.
        ShowAllStatsChanged?.Invoke();
    }

    /// <summary>Fires both settings events without touching stored values, so freshly built views
    /// sync to the stored flag state.</summary>
    public static void Reload()
    {
        DetailedSlotsChanged?.Invoke();
        ShowAllStatsChanged?.Invoke();
    }

    public static event Action ShowAllStatsChanged;
}
