using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

// A material, drawn in the item description template: the same count tile an inventory paints, the
// material's localized name, and its description together with any note about its holding limit.

#pragma warning disable CS0618

public sealed class MaterialsView
{
    /// <summary>
    /// Tile names are built from this prefix.
    /// </summary>
    public const string TilePrefix = "Items/Materials/Tile/";
    public const string CountName = "Items/Materials/Count";

    private const string TileName = "Items/Description/Tile";
    private const string DescriptionAsset = "ItemDescriptionPanel";
    private TemplateContainer container;
    private material shownMaterial;
    private LocalizedVisualTree localization;
    private VisualElement icon;
    private Label nameLabel, descriptionLabel;

    public void Show(material entry, VisualElement parent)
    {
        if (entry == null || parent == null)
            return;

        // The panel is built only once. If the asset fails to load, the container stays null and
        // each later Show tries again.
        if (container == null && !Build())
            return;

        shownMaterial = entry;
        // Adding a container that already has a different parent moves it. Hide leaves the parent
        // null, so the next Show re-attaches it.
        if (container.parent != parent)
            parent.Add(container);
        container.style.display = DisplayStyle.Flex;
        RefreshText();
        ShowSlot(entry);
    }

    private void ShowSlot(material entry)
    {
        // Clearing drops the previous tile and its geometry callback, so repeated Show calls leave
        // exactly one tile.
        icon.Clear();

        Button tile = InventoryGridView.BuildCountTile(TileName, Icon(entry.Material_name),
            entry.Amount_held, CountName);
        tile.AddToClassList("items-inspector-tile");

        // One surface for picking. A material opens nothing, but the player's click must still walk
        // to the slot underneath rather than being swallowed by the tile or its art.
        tile.pickingMode = PickingMode.Ignore;
        // Every element inside the tile must ignore picking too. Otherwise the art would still
        // catch the click.
        tile.Query<VisualElement>().ForEach(child => child.pickingMode = PickingMode.Ignore);
        tile.focusable = false;

        // The tile's flow is applied again once its geometry is known.
        tile.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            InventoryTilePresentation.ApplyFlow(tile, false, true, false);
        });

        icon.Add(tile);
        // Also applied right away, so the tile is laid out before its first geometry event
        // arrives.
        InventoryTilePresentation.ApplyFlow(tile, false, true, false);
    }

    private void RefreshText()
    {
        if (shownMaterial == null)
            return;

        int key = (int)shownMaterial.Material_name;
        nameLabel.text = Name(shownMaterial.Material_name);

        // The holding limit honours its feature flag: with the flag off the count is the raw amount
        // and there is no cap or note anywhere below.
        PlayerGeneral general = ItemsGameData.Helper?.PlayerGeneral;
        bool durabilityOn = general?.FeatureOn("material_limit_v1") ?? false;
        int[] steps = general?.Professions?.SatchelSteps;

        // A description that resolves to its own key or to the not-found text counts as none; a
        // limit note, when there is one, is shown above it.
        ((TextElement)container.Q<Label>("item-description-quality"))
            .text = durabilityOn ? CountText(shownMaterial, true, steps) : "x" + shownMaterial.Amount_held;
        // This must match the key format in Description. A missing translation falls back to the
        // key itself, and this equality is how that case is detected.
        string translationKey = string.Format("material.desc.{0}", key);
        string text = Description(shownMaterial.Material_name);
        bool hasDescriptionText = text != translationKey && text != "...";
        // For example, holding 120 with a limit of 100 gives the over note with an extra of 20.
        // Holding exactly 100 gives the full note. Holding 99 gives no note.
        string note = durabilityOn ? LimitNote(shownMaterial, steps) : "";
        if (note != "")
        {
            text = hasDescriptionText ? note + "\n\n" + text : note;
            hasDescriptionText = true;
        }
        descriptionLabel.text = hasDescriptionText ? text : string.Empty;
        descriptionLabel.style.display = hasDescriptionText ? DisplayStyle.Flex : DisplayStyle.None;

        // With a long-description block, the block follows the text and the requirements line is
        // hidden.
        VisualElement longDescription = container.Q("Items/Description/LongDescription");
        if (longDescription != null)
        {
            longDescription.style.display = hasDescriptionText ? DisplayStyle.Flex : DisplayStyle.None;
            container.Q("Items/Description/Section/Requirements").style.display = DisplayStyle.None;
        }
        else if (InventoryPresentation.IsPilot(container))
        {
            // A pilot shows the requirements line only when there is text, with its body visible.
            container.Q("Items/Description/Section/Requirements").style.display = hasDescriptionText
                ? DisplayStyle.Flex : DisplayStyle.None;
            container.Q("Items/Description/Section/Requirements/Body").style.display = DisplayStyle.Flex;
        }
    }

    public void Dispose()
    {
        localization?.Dispose();
    }

    public void Hide()
    {
        // Only detaches the container. Bindings stay live until Dispose.
        container?.RemoveFromHierarchy();
    }

    private bool Build()
    {
        VisualTreeAsset asset = Resources.Load<VisualTreeAsset>(DescriptionAsset);
        if (asset == null)
        {
            Debug.LogError("[ERROR][MaterialsView][Build] ItemDescriptionPanel.uxml not found.");
            return false;
        }

        container = asset.Instantiate();
        // Rerunning RefreshText on a language change rewrites every label. It returns early until
        // a material has been shown.
        localization = new LocalizedVisualTree(container, RefreshText);
        icon = container.Q<VisualElement>("item-description-icon");
        nameLabel = container.Q<Label>("item-description-name");
        descriptionLabel = container.Q<Label>("item-description-text");

        // A material has no metadata and no mods, so the separator and the mods line are hidden.
        container.Q<VisualElement>(null, "items-inspector-metadata-separator")
            .style.display = DisplayStyle.None;
        container.Q<VisualElement>("item-description-mods").style.display = DisplayStyle.None;
        return true;
    }

    public static string CountText(material entry, bool limitsOn, int[] steps)
    {
        int limit = MaterialCaps.Limit(entry.Material_name, limitsOn, steps);
        // A limit of int.MaxValue means uncapped. Like a disabled flag, it shows the plain count
        // with no grouping.
        if (!limitsOn || limit == int.MaxValue)
            return entry.Amount_held.ToString();

        // For example, 1234 held against a limit of 1000 reads "1,234 · Max 1,000", with
        // separators following the current culture.
        return entry.Amount_held.ToString("N0") + " · "
            + string.Format(Localize2("ui.items.material.max", "Max {0}"), limit.ToString("N0"));
    }

    // The note for a material at or over its limit; empty otherwise.
    public static string LimitNote(material entry, int[] steps)
    {
        int limit = MaterialCaps.Limit(entry.Material_name, true, steps);
        // Below the limit, or with no cap, there is no note.
        if (limit == int.MaxValue || entry.Amount_held < limit)
            return "";
        if (entry.Amount_held == limit)
            return string.Format(
                Localize2("ui.items.material.full", "Full. You pick up no more until you use some (limit {0})."),
                limit.ToString("N0"));
        return string.Format(
            Localize2("ui.items.material.over",
                "Over the limit of {0}. You keep the extra {1}, but pick up no more until you have fewer than {0}."),
            limit.ToString("N0"), (entry.Amount_held - limit).ToString("N0"));
    }

    private static string Localize2(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    public static string Name(material.material_translation key)
    {
        return Localize(string.Format("material.name.{0}", (int)key));
    }

    public static string Description(material.material_translation key)
    {
        return Localize(string.Format("material.desc.{0}", (int)key));
    }

    public static Sprite Icon(material.material_translation key)
    {
        // Null when the resource database has no instance yet.
        return list_of_resourcesDB.instance != null ? list_of_resourcesDB.instance.getItemIcon(key) : null;
    }

    // The fallback is the key itself.
    private static string Localize(string key)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, key);
    }
}
