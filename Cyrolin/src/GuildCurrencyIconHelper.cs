/*
 * Replaces currency icons inside buttons and balance elements with item icons from the resource
 * database, looked up by item id.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Swaps button / balance currency icons for their UITK atlas item icon.
internal static class GuildCurrencyIconHelper
{
    private const float ButtonIconHeight = 28f;

    internal static void ApplyButtonCurrency(Button button, int itemId)
    {
        if (button == null) return;
        VisualElement icon = button.Q<VisualElement>(className: "ll-currency-icon--md");
        Sprite sprite = Apply(icon, itemId);
        // The width keeps the sprite's aspect at a height of 28, so a 64×32 sprite gets width 56;
        // sprites with zero height are skipped.
        if (sprite != null && sprite.rect.height > 0f)
            icon.style.width = ButtonIconHeight * sprite.rect.width / sprite.rect.height;
    }

    internal static void ApplyBalanceCurrency(VisualElement balance, int itemId)
    {
        if (balance == null) return;
        Apply(balance.Q<VisualElement>(className: "ll-currency-icon"), itemId);
    }

    private static Sprite Apply(VisualElement icon, int itemId)
    {
        if (icon == null) return null;
        Sprite sprite = list_of_resourcesDB.instance?.getItemIcon(itemId);
        AtlasIcon.Set(icon, sprite, true);
        return sprite;
    }
}
