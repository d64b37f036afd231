/*
 * Builds and refreshes the Armory's item-icon layers and mod text in UI Toolkit, and offers small
 * lookups for the local player and the gem count. ApplyItemIconBackground rebuilds a container's
 * three stacked layers. GetItemIconForeground later finds the top layer so a caller can put the
 * real icon on it. AddModLabels merges mod lines from ArmoryModTextHelper with elemental lines
 * from ItemElementalDisplay into one group of labels. Both builders first remove what they made
 * before through RemoveChildrenByClass, so calling them again replaces content instead of stacking
 * copies.
 */
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public static class ArmoryIconHelper
{
    /// <summary>
    /// Class names mark the elements this helper creates, so later calls can find them again by
    /// class and remove them.
    /// </summary>
    private const string ICON_BG_CLASS = "armory-icon-bg";
    private const string ICON_RARITY_LAYER_CLASS = "armory-rarity-layer";
    private const string ICON_FOREGROUND_CLASS = "armory-icon-foreground";

    public static void ApplyItemIconBackground(VisualElement iconContainer)
    {
        if (iconContainer == null)
        {
            LogError("ApplyItemIconBackground", "Icon container is null.");
            return;
        }

        // Removing the old layers first keeps repeated calls from piling up duplicate backgrounds,
        // rarity layers or foregrounds in the same container.
        RemoveChildrenByClass(iconContainer, ICON_BG_CLASS);
        RemoveChildrenByClass(iconContainer, ICON_RARITY_LAYER_CLASS);
        RemoveChildrenByClass(iconContainer, ICON_FOREGROUND_CLASS);

        // Relative positioning makes the container the reference for any absolutely positioned
        // layer, and hidden overflow clips those layers at its edges.
        iconContainer.style.position = Position.Relative;
        iconContainer.style.overflow = Overflow.Hidden;

        VisualElement iconBackground = new VisualElement ();
        iconBackground.AddToClassList(ICON_BG_CLASS);

        Sprite backgroundSprite = ArmorySpriteHelper.ResolveBrownBackgroundSprite();
        // If no sprite resolves, the background element is still added without an image, so the
        // layer order stays the same.
        if (backgroundSprite != null)
        {
            iconBackground.style.backgroundImage = new StyleBackground(backgroundSprite);
            iconBackground.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        }

        // Children are added in drawing order: background first, then rarity layer, then
        // foreground, so each later layer is drawn over the earlier ones.
        iconContainer.Add(iconBackground);

        VisualElement rarityLayer = new VisualElement ();
        rarityLayer.AddToClassList(ICON_RARITY_LAYER_CLASS);
        iconContainer.Add(rarityLayer);

        VisualElement foreground = new VisualElement ();
        foreground.AddToClassList(ICON_FOREGROUND_CLASS);
        // The foreground starts with no icon and the fallback flag set; the real icon is assigned
        // later through the element returned by GetItemIconForeground.
        AtlasIcon.Set(foreground, null, fallback: true);
        iconContainer.Add(foreground);
    }

    public static VisualElement GetItemIconForeground(VisualElement iconContainer)
    {
        if (iconContainer == null)
        {
            return null;
        }

        // Returns the first element in the container's tree that carries the foreground class, or
        // null if ApplyItemIconBackground has not run on it.
        return iconContainer.Q<VisualElement>(className: ICON_FOREGROUND_CLASS);
    }

    public static void AddModLabels(VisualElement parent, Item item, InventoryItem instance, int season)
    {
        if (parent == null)
        {
            LogError("AddModLabels", "Parent is null.");
            return;
        }

        // The old group is removed before the null checks, so passing a null item or instance
        // clears the labels shown before.
        RemoveChildrenByClass(parent, "armory-mod-labels");

        if (item == null || instance == null)
        {
            return;
        }

        var temperToken = Inventory.ResolveDisplayTemperToken(instance.meta_data, season);
        var labels = ArmoryModTextHelper.BuildModDescriptionLines(
            instance.itemMods,
            item.ItemLevel,
            instance.quality,
            temperToken
        );

        // Elemental lines follow the mod lines, so they always appear below them in the group.
        labels.AddRange(ItemElementalDisplay.BuildLines(item, instance, season, ObjectHelper.Current));

        if (labels.Count == 0)
        {
            return;
        }

        VisualElement modGroup = new VisualElement ();
        modGroup.AddToClassList("armory-mod-labels");

        for (int i = 0; i < labels.Count; i++)
        {
            string label = labels[i];

            // Blank lines are skipped. A group whose lines were all blank is never attached, so no
            // empty box is left behind.
            if (string.IsNullOrWhiteSpace(label))
            {
                continue;
            }

            Label modLabel = new Label(label);
            modLabel.AddToClassList("armory-mod-label");
            // Rich text is on because tempered mod lines arrive wrapped in color tags.
            modLabel.enableRichText = true;
            modGroup.Add(modLabel);
        }

        if (modGroup.childCount > 0)
        {
            parent.Add(modGroup);
        }
    }

    private static void RemoveChildrenByClass(VisualElement parent, string className)
    {
        if (parent == null || string.IsNullOrWhiteSpace(className))
        {
            return;
        }

        // Matches are collected first so the parent's children are not changed while they are
        // being enumerated.
        var toRemove = new System.Collections.Generic.List<VisualElement>();

        foreach (var child in parent.Children())
        {
            if (child.ClassListContains(className))
            {
                toRemove.Add(child);
            }
        }

        for (int i = 0; i < toRemove.Count; i++)
        {
            parent.Remove(toRemove[i]);
        }
    }

    public static PlayerGeneral FindLocalPlayer(ObjectHelper objectHelper)
    {
        // Falls back to ObjectHelper.Current when no helper is passed. The player is taken from
        // the local player object's PlayerGeneral if it has one, otherwise from the helper's own
        // PlayerGeneral.
        ObjectHelper target = objectHelper != null ? objectHelper : ObjectHelper.Current;
        if (target == null)
        {
            return null;
        }

        if (target.LocalPlayerObject != null)
        {
            PlayerGeneral local = target.LocalPlayerObject.GetComponent<PlayerGeneral>();
            if (local != null)
            {
                return local;
            }
        }

        return target.PlayerGeneral;
    }

    public static void UpdateGemCountLabel(Label gemCountLabel, PlayerGeneral localPlayer)
    {
        if (gemCountLabel == null)
        {
            return;
        }

        int gems = localPlayer != null && localPlayer.PlayerAccountInfo != null
            ? localPlayer.PlayerAccountInfo.PlayerIAPcurrency
            : 0;

        // "N0" prints a whole number with the current culture's group separators, for example
        // 12500 as "12,500" under en-US. A missing player or missing account info shows 0.
        gemCountLabel.text = gems.ToString("N0");
    }

    private static void LogError(string methodName, string message)
    {
        string scene = SceneManager.GetActiveScene().name;
        // Produces lines such as "[ERROR][SceneName][ArmoryIconHelper][AddModLabels] Parent is
        // null." so the active scene is shown with the failing method.
        Debug.LogError($"[ERROR][{scene}][ArmoryIconHelper][{methodName}] {message}");
    }
}
