using UnityEngine;
using System.Linq;

/// <summary>
/// Helper class for skin book auto-switching logic.
/// Determines when to auto-switch from Featured to Class tab based on filter state.
/// </summary>
public static class SkinBookAutoSwitchHelper
{
    /// <summary>
    /// Determines if we should auto-switch from Featured to Class tab.
    /// Auto-switches only when: (1) currently on Featured, AND (2) a filter will narrow results.
    /// </summary>
    public static bool TryGetAutoSwitchTargetClass(
        SkinBookTabManager tabManager,
        SkinBookFilterManager filterManager,
        PlayerGeneral localPlayer,
        out SkinBookClass targetClass
    )
    {
        // The out value must be assigned on every path. When the method returns false it carries
        // no meaning.
        targetClass = SkinBookClass.Warrior;

        if (!ShouldAutoSwitchFromFeatured(tabManager, filterManager))
            return false;

        SkinBookClass? playerClass = SkinBookPlayerHelper.GetLocalPlayerClass(localPlayer);
        // Warrior is the target whenever the local player's class cannot be found.
        targetClass = playerClass ?? SkinBookClass.Warrior;
        return true;
    }

    private static bool ShouldAutoSwitchFromFeatured(SkinBookTabManager tabManager, SkinBookFilterManager filterManager)
    {
        if (tabManager == null || filterManager == null)
            return false;

        if (!tabManager.IsFeaturedView)
            return false;

        return HasActiveNarrowingFilter(filterManager);
    }

    private static bool HasActiveNarrowingFilter(SkinBookFilterManager filterManager)
    {
        if (filterManager == null)
            return false;

        // Any single active filter is enough to switch. A search made only of spaces still counts,
        // because only null or empty text is ignored.
        if (filterManager.OwnershipFilter.HasValue)
            return true;

        if (filterManager.ShowOnlyForSale)
            return true;

        if (filterManager.CurrentRarityFilter.HasValue)
            return true;

        return !string.IsNullOrEmpty(filterManager.SearchText);
    }
}
