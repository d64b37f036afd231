/*
 * Builds and refreshes the item tiles of a UI Toolkit inventory grid, and holds the static filter,
 * density and season state that the bag reads while deciding what to show. Items pass through
 * Matches, which applies the rarity filter first and then the group and name checks in
 * MatchesName. Tiles are made by NewTile and filled by UpdateTile, which redraws every marker only
 * when a key built from the item's visible fields changes. The lock badge and the tempered badge
 * are updated on every call. Potion charge helpers read infusion charges from item metadata, and
 * paging helpers turn scroll offsets into page numbers.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class InventoryGridView
{
public const string CountName = "Items/Inventory/Count";
public const string GridName = "Items/Inventory/Grid";
public const string TilePrefix = "Items/Inventory/Tile/";

/// <summary>
/// Every localized string in this type goes through here, with the English text passed as the
/// fallback.
/// </summary>
private static string L(string key, string fallback)
{
    return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
}

public static readonly string[] SortLabels = new[] { "Level", "Rarity", "Quality", "Type", "Class" };
/// <summary>
/// Indexed in parallel with SortLabels, so both arrays must keep the same order and length; the
/// Type label uses a "part" key.
/// </summary>
private static readonly string[] SortKeys = new[] { "ui.inventory.sort.level", "ui.inventory.sort.rarity",
    "ui.inventory.sort.quality", "ui.inventory.sort.part", "ui.inventory.sort.class" };
public const string LockName = "Items/Tile/Lock";
public const string RarityName = "Items/Tile/Rarity";
public const string UpgradeName = "Items/Tile/Upgrade";
public const string AugmentsName = "Items/Tile/Augments";
public const string EnchantName = "Items/Tile/Enchant";
public const string TileCountName = "Items/Tile/Count";
public const string EquippedName = "Items/Tile/Equipped";
public const string TemperedName = "Items/Tile/Tempered";
public const string SkillBookName = "Items/Tile/SkillBook";
public const string EmptyTileName = "Items/Inventory/EmptyTile";
public const string TemperedSprite = "items_bound";
public const string InsetSprite = "items_tile_inset";
public const string AugmentSprite = "items_augment_pip";
public const string EnchantSprite = "items_enchant_star";
public const string CorruptionSprite = "items_corruption_rune";

public const string SortBarName = "Items/Inventory/Sort";
public const string BodyName = "Items/Inventory/Body";
public const string HeaderName = "Items/Inventory/Header";
public const string CapacityName = "Items/Inventory/Capacity";
public const string ExpandSlotName = "Items/Inventory/ExpandSlot";
public const int ExpandSlotGoldPrice = 15500;
public const int ExpandSlotGoldMaxCapacity = 60;
public const string LockAllName = "Items/Inventory/LockAll";
public const string SearchName = "Items/Bag/Search";
public const string FilterName = "Items/Bag/Filter";
public const string DensityName = "Items/Bag/Density";
public const string MoreName = "Items/Inventory/More";
public const string MorePanelName = "Items/Inventory/MorePanel";
public const string ShowAllStatsName = "Items/Inventory/More/ShowAllStats";
public const string CheckedClass = "items-more-check--on";
public const string PagerName = "Items/Inventory/Pager";
public const string PagerPrevName = "Items/Inventory/Pager/Prev";
public const string PagerNextName = "Items/Inventory/Pager/Next";
public const string PagerLabelName = "Items/Inventory/Pager/Label";
public const string PagerPrevSprite = "icon_merchant_chevron_left";
public const string PagerNextSprite = "icon_merchant_chevron_right";
public const string DirectionName = "Items/Inventory/Sort/Direction";
private const string CompactClass = "items-bag--compact";
private const float CompactWidth = 1200f;
public const string ListToggleName = "Items/Inventory/Sort/List";

public static readonly string[] Filters = new[] { "All", "Gear", "Skills", "Other" };

/// <summary>
/// Indexed in parallel with Filters, and FilterText reads both with the same index, so valid filter
/// indices are 0 to 3.
/// </summary>
private static readonly string[] FilterKeys = new[]
{
    "ui.temper.rail.filter.all",
    "ui.beta.gear",
    "ui.inventory.equipped.skills.menu",
    "ui.items.filter.other",
};

/// <summary>
/// Index into Filters. A value of 0 turns group filtering off in MatchesName; any other value must
/// equal what Group returns for an item to pass.
/// </summary>
public static int Filter { get; set; }

public static string Search { get; set; } = string.Empty;

public static readonly string[] Rarities = new[] { "All", "Common", "Uncommon", "Rare", "Epic", "Legendary" };

private static readonly string[] RarityKeys = new[]
{
    "ui.temper.rail.filter.all",
    "ui.items.rarity.common",
    "ui.items.rarity.uncommon",
    "ui.items.rarity.rare",
    "ui.items.rarity.epic",
    "ui.items.rarity.legendary",
};

/// <summary>
/// -1 means no rarity filter. Other values are compared directly against the inventory's rarity for
/// the instance.
/// </summary>
public static int Rarity { get; set; } = -1;
public const int ExpandSlotPrice = 200;
public const int ExpandSlotMaxCapacity = 300;
public const string ChipSprite = "items_chip";
public const string GoldSprite = "items_icon_gold";
public const string GemsSprite = "items_icon_gem";
public const string CapacitySprite = "items_icon_capacity";
public const string PlusSprite = "items_icon_plus";
public const string SearchSprite = "items_icon_search";
public const string FilterSprite = "items_icon_filter";
public const string DensityIconSprite = "items_icon_density";
public const string ListSprite = "items_icon_list";
public const string SortArrowSprite = "items_icon_sort_arrow";
public const string LockAllSprite = "items_icon_lock_all";
public const string GoldButtonSprite = "items_button_gold";
public const string GreyButtonSprite = "items_button_grey";
public const string DarkPlaqueSprite = "items_tab_plaque_dark";
private static string FilterText(int index) { return L(FilterKeys[index], Filters[index]); }
/// <summary>
/// Rarities keeps "All" at index 0, so the stored rarity is shifted by one: -1 reads index 0
/// ("All"), and 2 reads index 3 ("Rare").
/// </summary>
private static string RarityText(int rarity) { return L(RarityKeys[rarity + 1], Rarities[rarity + 1]); }
/// <summary>
/// Upgrade pips at this level or higher get the is-max class in DrawMarkers.
/// </summary>
private const int MaxUpgrade = 15;
public const string LockSprite = "items_lock";
private const string SelectedClass = "is-selected";
public const float TilePitch = 83f;
public const float DenseTilePitch = 67f;
public const float CompactTilePitch = 67f;
public const float CompactDenseTilePitch = 55f;
public const int BagColumns = 7;
public const int DenseBagColumns = 9;
public const float BagTileGapRatio = 8f / 112f;
public const float BagRowPitchRatio = 1.1098901f;
public const float MinBagTile = 48f;
private const float BagMockSpan = 686f;
public const string BagTileClass = "items-bag-tile";
public const string CountRowClass = "items-tile--count-row";
public const string EmptyTileSprite = "chrome_tile_empty";
public const string SelectedTileSprite = "chrome_tile_selected";
public const string CaretSprite = "icon_merchant_chevron_down";
public const int AllClasses = -1;

// Class filter menu: choices are the PlayerClass enum values, with two
// menu-only entries beside them.
public const int MyClass = -2;
public const string ClassMenuName = "Items/Bag/Filter/Class";
public const string FilterTabPrefix = "Items/Bag/Filter/Tab/";
public const string RarityMenuName = "Items/Bag/Filter/Menu";
public const string SortButtonName = "Items/Bag/Sort";
public const string BundleCountName = "Items/Tile/BundleCount";

/// <summary>
/// Holds AllClasses, MyClass, or a PlayerStats.PlayerClass value cast to int.
/// </summary>
public static int ClassFilter { get; set; } = AllClasses;

/// <summary>
/// For a real class the key is "class." plus the lower-cased enum name, with the enum name itself
/// as the fallback.
/// </summary>
static string ClassFilterText(int choice)
{
    if (choice == AllClasses) return L("ui.items.filter.class.all", "All classes");
    if (choice == MyClass) return L("ui.items.filter.class.mine", "My class");
    var c = (PlayerStats.PlayerClass)choice;
    return L("class." + c.ToString().ToLowerInvariant(), c.ToString());
}

/// <summary>
/// Falls back to Any when no stats are loaded, and MatchesClass treats an Any target as matching no
/// restricted item.
/// </summary>
private static PlayerStats.PlayerClass CurrentClass
    => ItemsGameData.Stats != null ? ItemsGameData.Stats.PlayerSelectedClass_now
        : PlayerStats.PlayerClass.Any;

/// <summary>
/// Worked case: with the filter set to MyClass and no stats loaded, the target is Any, so gear
/// restricted to a class is hidden while unrestricted gear still shows.
/// </summary>
static bool MatchesClass(Item item)
{
    if (ClassFilter == AllClasses) return true;
    if (item == null) return false;
    var restricted = item.requiredClass;
    if (restricted == null || restricted.Length == 0
        || System.Array.IndexOf(restricted, PlayerStats.PlayerClass.Any) >= 0)
        return true; // class-agnostic gear shows under any filter
    var target = ClassFilter == MyClass ? CurrentClass : (PlayerStats.PlayerClass)ClassFilter;
    return target != PlayerStats.PlayerClass.Any && System.Array.IndexOf(restricted, target) >= 0;
}

public static bool Dense { get; set; }
/// <summary>
/// Written by UpdateTemperedBadges and read by UpdateTile, so tiles built later use the last season
/// that was pushed.
/// </summary>
public static int Season { get; set; }

/// <summary>
/// Matches any angle-bracket tag; PlainItemName removes these so rich-text markup never takes part
/// in search matching.
/// </summary>
private static readonly System.Text.RegularExpressions.Regex Tags
    = new System.Text.RegularExpressions.Regex("<[^>]*>");

/// <summary>
/// A weak table keyed by the tile, so a Button that leaves the UI is not kept alive by its cached
/// render key.
/// </summary>
private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Button, string> TileKeys
    = new System.Runtime.CompilerServices.ConditionalWeakTable<Button, string>();

/// <summary>
/// Returns 0 when the inventory or the instance is missing, and otherwise runs the same rarity
/// lookup that Matches uses for filtering.
/// </summary>
internal static int BagRarity(InventoryItem instance)
{
    var inventory = ItemsGameData.Inventory;
    if (inventory == null || instance == null) return 0;

    return inventory.getItemRarity(
        instance.itemUpgrade,
        instance.itemMods != null ? instance.itemMods.Count : 0,
        instance.itemID);
}

// Name and rarity are AND'd, and group applies on top.
public static bool Matches(Item item, InventoryItem instance)
    => InventoryGridView.Matches(item, instance, Search, Filter, Rarity);

public sealed class FilterState
{
    public string Search = string.Empty;
    public int Group;
    public int Rarity = -1;
}

public static bool Matches(Item item, InventoryItem instance, FilterState state)
    => InventoryGridView.Matches(item, instance, state.Search, state.Group, state.Rarity);

/// <summary>
/// While a rarity filter is active, an item with no instance, or seen while the inventory is not
/// loaded, is excluded before any name check runs.
/// </summary>
static bool Matches(Item item, InventoryItem instance, string search, int group, int rarity)
{
    if (rarity >= 0)
    {
        var inventory = ItemsGameData.Inventory;
        if (instance == null || inventory == null) return false;
        if (inventory.getItemRarity(instance.itemUpgrade,
                instance.itemMods != null ? instance.itemMods.Count : 0, instance.itemID) != rarity)
            return false;
    }

    return MatchesName(item, search, group);
}

/// <summary>
/// Checks group and name only; the rarity filter is not applied on this path.
/// </summary>
public static bool Matches(Item item) => MatchesName(item, Search, Filter);

/// <summary>
/// The key also serves as its own fallback, so an untranslated item yields "item.name.&lt;id&gt;".
/// The regex only runs when the text contains a '&lt;'.
/// </summary>
public static string PlainItemName(int itemID)
{
    var key = "item.name." + itemID;
    var localized = ArmoryLocalizationHelper.LocalizeWithFallback(key, key);
    if (localized != null && localized.IndexOf('<') >= 0)
    {
        return Tags.Replace(localized, string.Empty);
    }

    return localized;
}

/// <summary>
/// The group check runs before the search. An empty or whitespace-only query then accepts the item,
/// and a null item only reaches that point when the group is 0.
/// </summary>
static bool MatchesName(Item item, string search, int group)
{
    if (group != 0 && (item == null || Group(item.useAs) != group)) return false;

    var query = search?.Trim();
    if (string.IsNullOrEmpty(query)) return true;
    if (item == null) return false;

    var name = PlainItemName(item.ItemID);
    if (name != null && name.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0)
        return true;
    // A query can also match the localized use-type label, so searching a slot word finds every
    // item used that way.
    var use = L("item.useas." + item.useAs.ToString().ToLowerInvariant(), item.useAs.ToString());
    if (use != null && use.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
    // Summons also match the localized word "Pet", for example a query of "pet" finds a summon
    // whose name does not contain it.
    var kind = item.useAs == Item.UseAs.Summon ? L("item.useas.pet", "Pet") : null;
    return kind != null && kind.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// Returns 1 when the use type is among the first ten entries of ArmorySlotMapping.Slots and 3
/// otherwise, so Slots must hold at least ten entries.
/// </summary>
internal static int Group(Item.UseAs useAs)
{
    for (var slot = 0; slot < 10; slot++)
        if (ArmorySlotMapping.Slots[slot] == useAs) return 1;
    return 3;
}

public static int PageCount(float contentHeight, float viewportHeight)
{
    if (float.IsNaN(contentHeight) || float.IsNaN(viewportHeight) || viewportHeight <= 0f) return 1;
    // Subtracting 1 stops content that is an exact multiple of the viewport from gaining a page:
    // content 1000 and viewport 500 give ceil(999/500) = 2. NaN input or a non-positive viewport
    // gives 1.
    return Mathf.Max(1, Mathf.CeilToInt((contentHeight - 1f) / viewportHeight));
}

public static int PageOf(float offset, float viewportHeight, int pages)
{
    if (viewportHeight <= 0f || float.IsNaN(offset)) return 0;
    // Rounds to the nearest page and then clamps: offset 740 with viewport 500 gives round(1.48) =
    // 1.
    return Mathf.Clamp(Mathf.RoundToInt(offset / viewportHeight), 0, Mathf.Max(0, pages - 1));
}

// Live scroll offset to page index; at max offset always show the final page.
public static int CurrentPage(float offset, float contentHeight, float viewportHeight)
{
    var pages = PageCount(contentHeight, viewportHeight);
    var max = Mathf.Max(0f, contentHeight - viewportHeight);
    // Content 1200 and viewport 500 give 3 pages and a max offset of 700; at offset 700 PageOf
    // would round 1.4 down to page 1, so this returns page 2. The 0.5 tolerance absorbs fractional
    // scroll positions, and max > 0 keeps content shorter than the viewport on page 0.
    if (offset >= max - 0.5f && max > 0f) return pages - 1;
    return PageOf(offset, viewportHeight, pages);
}

/// <summary>
/// Looks in all atlases first and then in the cached UI atlas; AtlasIcon.Set still receives null
/// when neither has the sprite.
/// </summary>
public static void SetAtlasIcon(VisualElement element, string spriteName)
{
    var resources = list_of_resourcesDB.instance;
    var sprite = resources?.getSpriteFromAllAtlas(spriteName);
    if (sprite == null) sprite = resources?.getCachedSpriteFromUiAtlas(spriteName);
    AtlasIcon.Set(element, sprite, true);
}

/// <summary>
/// When the sprite is not found, the element's current background is left as it was.
/// </summary>
public static void SetUi2Sprite(VisualElement element, string spriteName)
{
    var resources = list_of_resourcesDB.instance;
    if (element == null || resources == null) return;
    var sprite = resources.getCachedSpriteFromUi2Atlas(spriteName);
    if (sprite != null) element.style.backgroundImage = new StyleBackground(sprite);
}

public static VisualElement Divider(string name)
{
    // Ignores picking so the divider never takes pointer events from the controls around it.
    var divider = new VisualElement
    {
        name = name,
        pickingMode = PickingMode.Ignore,
    };
    divider.AddToClassList("items-divider");
    SetUi2Sprite(divider, "items_divider");
    return divider;
}

/// <summary>
/// Creates a bare tile and then fills it through the same UpdateTile path that later refreshes it.
/// </summary>
public static Button BuildTile(
    InventoryItem instance,
    string name,
    System.Func<int, Item> fetchItem,
    System.Func<int, bool> isLocked = null,
    System.Func<int, bool> isEquipped = null)
{
    var tile = NewTile(name);
    UpdateTile(tile, instance, fetchItem, isLocked, isEquipped);
    return tile;
}

public static void UpdateTile(
    Button tile,
    InventoryItem instance,
    System.Func<int, Item> fetchItem,
    System.Func<int, bool> isLocked = null,
    System.Func<int, bool> isEquipped = null)
{
    // UpdateTemperedBadges reads this back through badge.parent.userData. The instance is
    // dereferenced here, so it must not be null.
    tile.userData = instance;
    var equipped = isEquipped != null && isEquipped(instance.itemUniqueID);

    var item = fetchItem != null ? fetchItem(instance.itemID) : null;
    // Any change in these fields causes a full redraw. Lock state and tempered visibility are left
    // out of the key because they are updated below on every call.
    var key = string.Join("|",
        instance.itemID, instance.quality, instance.itemUpgrade, instance.enchants,
        instance.itemDurability, equipped,
        instance.itemMods != null ? string.Join(",", instance.itemMods) : string.Empty,
        instance.meta_data ?? string.Empty);
    if (!TileKeys.TryGetValue(tile, out var previousKey) || previousKey != key)
    {
        // ConditionalWeakTable.Add throws when the key already exists, so the old entry is removed
        // first.
        TileKeys.Remove(tile);
        TileKeys.Add(tile, key);
        // Clearing also drops any lock badge; the lock check below then finds none and adds it
        // again if the item is still locked.
        tile.Clear();
        DrawMarkers(tile, instance, item, equipped);
    }

    // Re-evaluated on every call because Season can change while the render key stays the same.
    var tempered = tile.Q<VisualElement>(TemperedName);
    if (tempered != null) SetTemperedVisible(tempered, instance, Season);

    var locked = isLocked != null && isLocked(instance.itemUniqueID);
    var badge = tile.Q<VisualElement>(LockName);
    // The badge is added or removed only when its presence differs from the locked state, so
    // repeated refreshes never stack badges.
    if (locked && badge == null) tile.Add(BuildLockBadge());
    else if (!locked && badge != null) badge.RemoveFromHierarchy();
}

/// <summary>
/// Children are added in order, so later markers draw over the icon layers. When there is no Item,
/// an icon is shown only for material bundles.
/// </summary>
private static void DrawMarkers(Button tile, InventoryItem instance, Item item, bool equipped)
{
    var resources = list_of_resourcesDB.instance;
    var isBundle = MaterialBoxes.TryGetBundle(instance.itemID,
        out material.material_translation material);
    var icon = item == null
        ? (isBundle ? resources?.getItemIcon(instance.itemID) : null)
        : resources?.getSkillItemIcon(item, instance);
    IconLayers(tile, icon);

    var augments = instance.itemMods != null ? instance.itemMods.Count : 0;
    Marker(tile, null, "armory-quality-frame");
    // RaritySprite maps this color to a gem sprite by exact color equality.
    var rarityColor = ArmoryColorHelper.GetItemRarityColor(instance.itemUpgrade, augments, instance.itemID);

    AtlasIcon.SetUi2(Marker(tile, RarityName, "items-tile-rarity"), RaritySprite(rarityColor));
    if (instance.itemUpgrade > 0)
    {
        var pip = TileLabel(tile, UpgradeName, "+" + instance.itemUpgrade, "items-tile-upgrade");
        pip.EnableInClassList("is-max", instance.itemUpgrade >= MaxUpgrade);
    }

    if (augments > 0)
    {
        var strip = Marker(tile, AugmentsName, "items-tile-augments");
        for (var i = 0; i < augments; i++)
            AtlasIcon.SetUi2(Marker(strip, null, "items-tile-augment"), AugmentSprite);
    }

    // A positive enchant value shows the star, a negative one shows the corruption rune, and zero
    // shows neither.
    if (instance.enchants != 0)
        AtlasIcon.SetUi2(Marker(tile, EnchantName, "items-tile-enchant"),
            instance.enchants > 0 ? EnchantSprite : CorruptionSprite);

    // Always created so that UpdateTile and UpdateTemperedBadges can find it by name;
    // SetTemperedVisible decides whether it is displayed.
    var temperedSprite = Marker(tile, TemperedName, "items-tile-tempered");
    var temperedOrn = TemperedBadgeSprite();
    if (temperedOrn != null)
        temperedSprite.style.backgroundImage = new StyleBackground(temperedOrn);

    var potion = IsDrinkPotion(item) || BetaDebugRules.IsPotion(item);
    var teleport = item != null && item.useAs == Item.UseAs.Teleport;
    // Bundles always show a fixed "x10", and teleports show their durability as a count only while
    // they have no upgrade.
    if (isBundle)
        TileLabel(tile, BundleCountName, "x10", "items-tile-count");
    else if (teleport && instance.itemUpgrade <= 0)
        TileLabel(tile, TileCountName, instance.itemDurability.ToString(), "items-tile-count");
    // Potions and teleports get the count-row class even when no count label was drawn.
    tile.EnableInClassList(CountRowClass, potion || teleport);
    if (equipped) Marker(tile, EquippedName, "items-tile-equipped");
}

/// <summary>
/// Uses a fresh cache for each call. The season is looked up only for drink potions, since other
/// items never read it.
/// </summary>
public static int ChargeCount(Item item, InventoryItem instance)
{
    var cache = new PotionChargeCache();
    var season = IsDrinkPotion(item) ? AlchemySeason(ItemsGameData.Helper?.PlayerGeneral) : 0;
    return ChargeCount(item, instance, season, ref cache);
}

internal static string BottleChargeReading(Item item, InventoryItem instance)
{
    // Negative durability is clamped to 0. Durability 3 with a base of 5 reads "3/5", while 7 with
    // a base of 5 reads just "7". The item must not be null.
    var charges = UnityEngine.Mathf.Max(0, instance.itemDurability);
    var baseCharges = item.ConsumibleCharges;
    return baseCharges > 0 && charges <= baseCharges
        ? charges + "/" + baseCharges
        : charges.ToString();
}

internal static int ActiveInfusionCharges(Item item, InventoryItem instance)
{
    var cache = new PotionChargeCache();
    var season = IsDrinkPotion(item) ? AlchemySeason(ItemsGameData.Helper?.PlayerGeneral) : 0;
    return ActiveInfusionCharges(item, instance, season, ref cache);
}

internal static bool IsDrinkPotion(Item item)
    => item != null && (item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion);

internal static int AlchemySeason(PlayerGeneral player)
    => player != null && player.FeatureOn("alchemy_v1") ? player.seasonalCurrentSeason : 0;

internal static int ChargeCount(
    Item item, InventoryItem instance, int season, ref PotionChargeCache cache)
{
    if (item == null || instance == null) return 0;
    // Items that are not drink potions return their raw durability, which is not clamped. Potions
    // prefer active infusion charges and fall back to clamped durability.
    if (!IsDrinkPotion(item)) return instance.itemDurability;
    var infused = ActiveInfusionCharges(item, instance, season, ref cache);
    return infused > 0 ? infused : UnityEngine.Mathf.Max(0, instance.itemDurability);
}

private static int ActiveInfusionCharges(
    Item item, InventoryItem instance, int season, ref PotionChargeCache cache)
{
    // Infusions need a positive season, a drink potion and remaining durability. The charges then
    // count only if the season parsed from the metadata equals the current season: metadata from
    // season 3 read in season 4 gives 0.
    if (season <= 0 || !IsDrinkPotion(item) || instance == null || instance.itemDurability <= 0)
        return 0;
    var charges = cache.Read(instance.meta_data);
    return cache.Season == season && charges > 0 ? charges : 0;
}

/// <summary>
/// Passed by ref so repeated reads of the same metadata string skip re-parsing. On a fresh cache,
/// reading null returns 0 charges and season 0 without calling AlchemyRules.
/// </summary>
internal struct PotionChargeCache
{
    private string metadata;
    private int charges;
    private int season;
    internal int Season => season;

    internal int Read(string value)
    {
        if (metadata != value)
        {
            metadata = value;
            charges = AlchemyRules.ChargesLeft(value, out season);
        }
        return charges;
    }
}

/// <summary>
/// Built once when the type is initialized. Any color not listed here, including the common one,
/// falls back to the common gem in RaritySprite.
/// </summary>
private static readonly (Color rarity, string gem)[] RarityGems =
{
    (ArmoryColorHelper.GetItemRarityColor(1, 0, 0), "items_gem_uncommon"),
    (ArmoryColorHelper.GetItemRarityColor(7, 0, 0), "items_gem_rare"),
    (ArmoryColorHelper.GetItemRarityColor(10, 0, 0), "items_gem_epic"),
    (ArmoryColorHelper.GetItemRarityColor(13, 0, 0), "items_gem_legendary"),
};

public static string RaritySprite(Color rarity)
{
    foreach (var pair in RarityGems)
        if (pair.rarity == rarity) return pair.gem;
    return "items_gem_common";
}

public static void UpdateTemperedBadges(VisualElement root, int season)
{
    // Season is stored before the null check, so tiles built later use it even when no root is
    // passed.
    Season = season;
    if (root == null) return;
    root.Query<VisualElement>(TemperedName).ForEach(badge =>
        SetTemperedVisible(badge, badge.parent?.userData as InventoryItem, season));
}

private static void SetTemperedVisible(VisualElement badge, InventoryItem instance, int season)
{
    // The badge shows only when its sprite was loaded and the item is fully tempered for the given
    // season.
    var visible = badge.style.backgroundImage.value.sprite != null
        && Inventory.IsItemFullyTempered(instance, season);
    badge.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
}

private static Sprite TemperedBadgeSprite()
{
    var resources = list_of_resourcesDB.instance;
    return resources != null ? resources.getCachedSpriteFromUi2Atlas(TemperedSprite) : null;
}

/// <summary>
/// Count tiles get no userData and no TileKeys entry, so UpdateTile is not meant for them.
/// </summary>
public static Button BuildCountTile(string name, Sprite sprite, int count, string countName)
{
    var tile = NewTile(name);
    IconLayers(tile, sprite);
    TileLabel(tile, countName, count.ToString(), "items-tile-count");
    return tile;
}

private static Button NewTile(string name)
{
    // Empty text so that only the layered child elements draw on the tile.
    var tile = new Button { name = name, text = string.Empty };
    tile.AddToClassList("items-inventory-tile");
    SetUi2Sprite(tile, InsetSprite);
    return tile;
}

private static void IconLayers(Button tile, Sprite sprite)
{
    ArmoryIconHelper.ApplyItemIconBackground(tile);
    PixelPetShopArt.Set(ArmoryIconHelper.GetItemIconForeground(tile), sprite, false);
    // The marker is added after the foreground icon, so it draws above the icon.
    Marker(tile, null, "items-inventory-tile-marker");
}

private static VisualElement Marker(VisualElement tile, string name, string className)
{
    var marker = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
    marker.AddToClassList(className);
    tile.Add(marker);
    return marker;
}

private static void SetTileLabelSize(VisualElement tile, Label label)
{
    // Pilot tiles keep the default size. Otherwise labels shrink to 14 when any ancestor is
    // compact or is a dense inventory grid.
    if (tile.ClassListContains("inventory-pilot-tile")) return;
    var compact = false;
    for (var ancestor = tile; ancestor != null; ancestor = ancestor.parent)
        compact |= ancestor.ClassListContains(CompactClass)
                   || ancestor.ClassListContains("items-equipped--compact")
                   || (ancestor.ClassListContains("items-inventory-grid")
                       && ancestor.ClassListContains("is-dense"));
    MenuTextStyles.SetFontSize(label, compact ? 14 : 16, 0f);
}

private static Label TileLabel(VisualElement tile, string name, string text, string className)
{
    var label = new Label(text)
    {
        name = name,
        pickingMode = PickingMode.Ignore,
    };
    label.AddToClassList("items-tile-label");
    label.AddToClassList(className);
    tile.Add(label);
    // Starts at 16 because ancestors are unknown until the label is attached. The callbacks below
    // recompute the size once the tile is in the tree and whenever its layout changes.
    MenuTextStyles.SetFontSize(label, 16, 0f);
    label.RegisterCallback<AttachToPanelEvent>(_ => SetTileLabelSize(tile, label));
    label.RegisterCallback<GeometryChangedEvent>(_ => SetTileLabelSize(tile, label));
    return label;
}

private static VisualElement BuildLockBadge()
{
    // Named LockName so that UpdateTile can find and remove it with a query by that name.
    var badge = new VisualElement
    {
        name = LockName,
        pickingMode = PickingMode.Ignore,
    };
    badge.AddToClassList("items-tile-lock");
    AtlasIcon.SetUi2(badge, LockSprite);
    return badge;
}
}
