/*
 * Fills a UI Toolkit button with a label, an inline icon and a second label in place of plain
 * button text, so a price can show with an icon between its words. The button's text and children
 * are cleared first, and every added child ignores picking so clicks still reach the button.
 */
using UnityEngine.UIElements;

public static class ArmoryPurchaseHelper
{
    private const string INLINE_GEM_ICON_CLASS = "armory-gem-icon-inline";
    public static void SetPurchaseButtonContentWithGem(Button button, string prefix, int amount, string suffix)
    {
        if (button == null)
        {
            return;
        }

        button.text = string.Empty;
        button.Clear();

        Label prefixLabel = new Label(prefix + amount.ToString());
        prefixLabel.AddToClassList("armory-inline-currency-text");
        prefixLabel.pickingMode = PickingMode.Ignore;

        Label suffixLabel = new Label(suffix);
        suffixLabel.AddToClassList("armory-inline-currency-text");
        suffixLabel.pickingMode = PickingMode.Ignore;

        button.Add(prefixLabel);
        button.Add(CreateInlineGemIcon());
        button.Add(suffixLabel);
    }

    public static VisualElement CreateInlineGemIcon()
    {
        VisualElement icon = new VisualElement();
        icon.AddToClassList(INLINE_GEM_ICON_CLASS);
        icon.pickingMode = PickingMode.Ignore;
        // The sprite is fetched by a fixed key from all atlases, and the null-conditional leaves
        // it null when the resource database has no instance.
        AtlasIcon.Set(icon, list_of_resourcesDB.instance?.getSpriteFromAllAtlas("7701"), true);
        return icon;
    }
}
