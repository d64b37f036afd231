/*
 * Builds and runs a UI Toolkit bag panel with three parts: a toolbar (title, slot count, search,
 * trash, sort and settings), a paged category rail, and a windowed scroll grid that shows either
 * item tiles or material tiles. The owner feeds data through Render, SetCount and the selection
 * setters, and listens to the public delegates. Rebuild is the central pass: it rescores upgrades,
 * recounts every rail button, computes the visible list, then either refills the material tiles or
 * moves the item window. Category and search text are static, so every instance shares them, while
 * the rail's choices persist per account in PlayerPrefs. Scroll and geometry callbacks all route
 * through one scheduled pass that fits rows, spaces columns and recycles tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The left side of the inventory: a bag grid with a title bar and a category rail. The owner
/// supplies items, materials and the gear slot capacity; this type owns filtering, sorting,
/// search, scrolling and selection marking, and raises events when the player picks something.
/// Handling an interaction stays with the owner.
/// </summary>
public sealed class InventoryBackpackView
{
    /// <summary>
    /// Fixed element names given to the controls the constructor builds; they are public so outside
    /// code can query the same names.
    /// </summary>
    public const string RootName = "Items/Bag";
    public const string TitleName = "Items/Bag/Title";
    public const string BarName = "Items/Bag/Bar";
    public const string GridName = "Items/Inventory/Grid";
    public const string TilePrefix = "Items/Inventory/Tile/";
    public const string MaterialPrefix = "Items/Materials/Tile/";
    public const string SearchToggleName = "Items/Bag/SearchToggle";
    public const string SearchClearName = "Items/Bag/SearchClear";
    public const string SettingsName = "Items/Bag/Settings";
    public const string EmptyTileName = "Items/Inventory/EmptyTile";

    // Materials that take over the first slots of the materials tab.
    private static readonly HashSet<material.material_translation> PriorityMaterials = new HashSet<material.material_translation>
    {
        material.material_translation.shard_jw_a, material.material_translation.shard_jw_b, material.material_translation.shard_jw_c, material.material_translation.shard_jw_d,
        material.material_translation.shard_cjw_a, material.material_translation.shard_cjw_b, material.material_translation.shard_cjw_c, material.material_translation.shard_cjw_d,
        material.material_translation.shard_fjw_a, material.material_translation.shard_fjw_b, material.material_translation.shard_fjw_c, material.material_translation.shard_fjw_d,
        material.material_translation.shard_pjw_a, material.material_translation.shard_pjw_b, material.material_translation.shard_pjw_c, material.material_translation.shard_pjw_d,
    };

    /// <summary>
    /// Serves both as the category id compared in the switch statements and as the fallback label
    /// text for that category.
    /// </summary>
    public const string NotReviewed = "Not reviewed";
    // Accounts with an already persisted rail get this category added to it once, instead of
    // replacing or ignoring the saved rail.
    private const string NotReviewedAddedPrefix = "Items.Bag.Filters.notreviewed.";
    /// <summary>
    /// When null, the Not reviewed category is dropped from the rail and from the picker. Otherwise
    /// an instance is not reviewed only while neither this nor the lock callback returns true for
    /// its unique id.
    /// </summary>
    public Func<int, bool> IsTrash;

    public const string FilterPickerName = "Items/Bag/FilterPicker";
    /// <summary>
    /// The PlayerPrefs key is this prefix plus the URI-escaped account id, and its value is the
    /// rail ids joined by commas. For example, account "a b" is stored under
    /// "Items.Bag.Filters.v1.a%20b".
    /// </summary>
    public const string FilterPreferencePrefix = "Items.Bag.Filters.v1.";
    /// <summary>
    /// The account whose rail is loaded in railChoices. While filterAccountLoaded is true and the
    /// account is unchanged, RefreshFilterAccount skips the PlayerPrefs read.
    /// </summary>
    private string preferenceAccount;
    private bool filterAccountLoaded;
    /// <summary>
    /// Static, so it is shared by all views. Only a change of local account against this value
    /// resets the active category and the search.
    /// </summary>
    private static string sessionFilterAccount;
    /// <summary>
    /// Static counters bumped by ResetSavedFilters and ReloadSavedFilters. Each view keeps its own
    /// "seen" copy and reloads lazily on its next RefreshFilterAccount once the two differ, so one
    /// static call reaches every open view.
    /// </summary>
    private static int filterResetCount;
    private int filterResetSeen;
    private static int filterReloadCount;
    private int filterReloadSeen;
    public Func<string> AccountIdentity;
    /// <summary>
    /// The rail's ordered ids. After a load, index 0 is always "All". Until the first
    /// RefreshFilterAccount it holds a copy of DefaultFilters.
    /// </summary>
    private readonly List<string> railChoices = new List<string>(DefaultFilters);
    private readonly Button filterPicker;
    /// <summary>
    /// Holds a button and its two labels for every id in Categories, including ids not on the rail.
    /// UpdateFilterPage decides which of them are displayed.
    /// </summary>
    private readonly Dictionary<string, Button> filters = new Dictionary<string, Button>();
    private readonly Dictionary<string, (Label name, Label count)> filterLabels = new Dictionary<string, (Label, Label)>();
    private readonly Button filterPrevious;
    private readonly Button filterNext;
    private readonly VisualElement filterPages;
    /// <summary>
    /// filterPageCapacity counts rail slots including the pinned "All". SetFilterPageCapacity never
    /// lets it drop below 2, so each page shows at least one other choice.
    /// </summary>
    private int filterPage;
    private int filterPageCapacity = 2;
    public const string FiltersName = "Items/Bag/Filters";
    public const string FilterPrefix = "Items/Bag/Filter/";
    private const string SelectedClass = "is-selected";
    private const string SearchClass = "inv-bar--search";
    /// <summary>
    /// Upper bound on the placeholder cells shown for unused bag slots.
    /// </summary>
    private const int MaxEmptyWells = 60;

    private readonly Func<int, Item> fetchItem;
    private readonly Func<int, bool> isLocked;
    private readonly InventoryMenuPopup menu;
    private readonly VisualElement bar;
    private readonly Label title;
    private readonly Label count;
    private readonly TextField search;
    private readonly Button searchToggle;
    private readonly Button searchClear;
    private readonly Button sortButton;
    private readonly Button expandButton;
    private readonly Button settingsButton;
    private readonly VisualElement filterRail;
    private readonly Label filterHelp;
    /// <summary>
    /// The pending auto-hide of the filter help label, and the rail button that the label is placed
    /// beside.
    /// </summary>
    private IVisualElementScheduledItem filterHelpExpiry;
    private Button filterHelpAnchor;
    private const float FilterHelpGap = 4f;
    private bool phone;
    private bool materialsActive;
    private readonly ScrollView grid;
    private readonly Label emptyNote;
    /// <summary>
    /// emptyWells is the number of placeholder cells after the items. windowColumns is the column
    /// count from the last window pass, which ScrollTo reuses.
    /// </summary>
    private int emptyWells;
    private int windowColumns;
    /// <summary>
    /// The tile width and row gap that the current children were sized for. A mismatch with the
    /// live values means the tiles must be resized.
    /// </summary>
    private float sizedTileWidth;
    private float sizedTileRowGap;
    /// <summary>
    /// The height and tile size used for the last founder row fit, kept so small height jitter does
    /// not trigger a refit.
    /// </summary>
    private float founderFitHeight;
    private float founderFitTile;
    /// <summary>
    /// founderGrid is set only by BuildToolbar and switches the rail sizing, the column gap, the
    /// tile margins and the row fitting. updatingWindow blocks re-entry into UpdateItemWindow, and
    /// windowUpdateScheduled merges queued layout passes into one.
    /// </summary>
    private bool founderGrid;
    private bool updatingWindow;
    private bool windowUpdateScheduled;
    /// <summary>
    /// Gear slot count from Render or SetCount. It drives the "used / capacity" text and the number
    /// of empty wells.
    /// </summary>
    private int capacity;
    /// <summary>
    /// SetSelected and SetSelectedMaterial clear the other field when given a non-null value, so a
    /// tile from only one tab is marked at a time.
    /// </summary>
    private int? selectedUniqueID;
    private material.material_translation? selectedMaterial;
    private int usedSlots;
    private int shownMaterialKinds;

    private readonly List<material> shownMaterials = new List<material>();
    /// <summary>
    /// tiles maps unique id to the tile currently in the item window. spareTiles keeps tiles that
    /// scrolled out, so they can be reused while their instance still passes the filters.
    /// </summary>
    private readonly Dictionary<int, Button> tiles = new Dictionary<int, Button>();
    private readonly Dictionary<int, Button> spareTiles = new Dictionary<int, Button>();
    /// <summary>
    /// Empty wells collected from the container at the start of a window rebuild. They are reused
    /// for the new range and the queue is emptied afterwards.
    /// </summary>
    private readonly Queue<VisualElement> spareWells = new Queue<VisualElement>();
    /// <summary>
    /// Per-instance upgrade results keyed by unique id. RefreshUpgradeScores clears and refills it,
    /// and both the filters and the sort read it.
    /// </summary>
    private readonly Dictionary<int, ItemUpgradeScore.Result> upgradeScores = new Dictionary<int, ItemUpgradeScore.Result>();
    private readonly Dictionary<material.material_translation, Button> materialTiles = new Dictionary<material.material_translation, Button>();
    /// <summary>
    /// items and materials are replaced by Render. In filteredItems, cell index i holds
    /// filteredItems[i]; cells past its count are empty wells.
    /// </summary>
    private List<InventoryItem> items = new List<InventoryItem>();
    private List<material> materials = new List<material>();
    private List<InventoryItem> filteredItems = new List<InventoryItem>();
    /// <summary>
    /// The half-open range [firstCell, lastCell) of cells present as grid children; -1 means no
    /// range has been built.
    /// </summary>
    private int firstCell = -1;
    private int lastCell = -1;
    /// <summary>
    /// Default gap below each row. In the founder grid it is replaced by the value
    /// InventoryBackpackGridLayout.FitFounderRows returns.
    /// </summary>
    private float rowGap = 8f;

    /// <summary>
    /// Called with each new material tile and a callback that raises MaterialTapped, so the owner
    /// can attach its own preview gesture.
    /// </summary>
    public Action<VisualElement, Action> BindPreview;
    /// <summary>
    /// ItemTapped is raised on click unless the click ends a hold that already fired. ItemHeld is
    /// raised by a long press or at once by the right mouse button.
    /// </summary>
    public Action<InventoryItem, VisualElement> ItemTapped;
    public Action<InventoryItem> ItemHeld;
    public Action TrashRequested;
    public const string TrashName = "Items/Bag/Trash";
    public Action<material, VisualElement> MaterialTapped;
    public Action ExpandRequested;
    public Action UnlockAllRequested;
    public Func<List<InventoryMenuPopup.Choice>> SettingsChoices;
    public Action SelectionHidden;
    public Action ViewChanged;
    public Action TileLayoutChanged;

    /// <summary>
    /// Every known category id in display order. "Guild egg" is removed when
    /// GuildQuestView.ShowGuildEggPresentation is false at static initialization.
    /// </summary>
    public static readonly string[] Categories = WithoutHiddenEgg(new[]
    {
        "All", "Best for me", "Upgrades", "Not reviewed", "Weapons", "Armour", "Potions",
        "Materials", "Guild egg", "Gear", "Consumables", "Skins", "Premium", "Other",
    });
    public static readonly string[] DefaultFilters = WithoutHiddenEgg(new[]
    {
        "All", "Best for me", "Upgrades", "Not reviewed", "Weapons", "Armour", "Potions", "Materials", "Guild egg",
    });
    /// <summary>
    /// Static, so the active category and search survive the view being recreated.
    /// RefreshFilterAccount resets them only on an account change.
    /// </summary>
    public static string Category { get; set; } = "All";
    public static string SearchText { get; set; } = string.Empty;
    /// <summary>
    /// The last item category, restored when the materials tab is left.
    /// </summary>
    private string itemCategory = "All";

    /// <summary>
    /// The setter toggles the inv-phone class and hides the filter help every time, but it rebuilds
    /// only when the value really changed.
    /// </summary>
    public bool Phone
    {
        get => phone;
        set
        {
            var changed = phone != value;
            phone = value;
            Root.EnableInClassList("inv-phone", value);
            HideFilterHelp();
            if (changed && grid != null) Rebuild(notifyHiddenSelection: true);
        }
    }

    public VisualElement Root { get; }
    public Button TrashButton { get; }

    /// <summary>
    /// Localized text for a key, with the English fallback used when the key cannot be resolved.
    /// </summary>
    private static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    private static string[] WithoutHiddenEgg(string[] ids)
    {
        // Array.FindAll returns a new array without "Guild egg"; otherwise the input array is
        // returned unchanged.
        if (!GuildQuestView.ShowGuildEggPresentation) return Array.FindAll(ids, id => id != "Guild egg");
        return ids;
    }

    /// <summary>Catalog category for an item. Kept separate from useAs, which drives gameplay.</summary>
    public static string CategoryOf(Item item)
    {
        // The checks run in order: null gives "Other", then item id 29322, then group 1 of
        // InventoryGridView.Group gives "Gear" before the useAs switch is reached. Any useAs in
        // that group therefore never becomes Consumables or Skins.
        if (item == null) return "Other";
        if (item.ItemID == 29322)
        {
            if (!GuildQuestView.ShowGuildEggPresentation) return "Other";
            return "Guild egg";
        }
        if (InventoryGridView.Group(item.useAs) == 1) return "Gear";
        switch (item.useAs)
        {
            case Item.UseAs.HPPotion:
            case Item.UseAs.MPPotion:
            case Item.UseAs.Consumable:
            case Item.UseAs.Teleport:
            case Item.UseAs.SafeGuardStone:
            case Item.UseAs.UpgradeStone:
            case Item.UseAs.RewardChest: return "Consumables";
            case Item.UseAs.SkinBody:
            case Item.UseAs.SkinWeapon:
            case Item.UseAs.SkinBodyV2:
            case Item.UseAs.SkinWeaponV2: return "Skins";
            default: return "Other";
        }
    }

    /// <summary>
    /// Ids without their own case, including "All", fall to the All label. "Best for me" borrows
    /// its text from SortLabel so the rail and the sort menu read the same.
    /// </summary>
    public static string CategoryLabel(string id)
    {
        switch (id)
        {
            case "Best for me": return SortLabel("Best for me");
            case "Weapons": return L("ui.items.filter.weapons", "Weapons");
            case "Armour": return L("ui.items.filter.armour", "Armour");
            case "Potions": return L("ui.items.filter.potions", "Potions");
            case "Upgrades": return L("ui.items.filter.upgrades", "Upgrades");
            case NotReviewed: return L("ui.items.filter.notreviewed", NotReviewed);
            case "Skills": return L("ui.autogen.Skills", "Skills");
            case "Guild egg": return L("ui.egg.title", "Guild egg");
            case "Skins": return L("ui.autogen.Skins", "Skins");
            case "Premium": return L("ui.items.filter.premium", "Premium");
            case "Gear": return L("ui.beta.gear", "Gear");
            case "Consumables": return L("ui.items.filter.consumables", "Consumables");
            case "Materials": return L("ui.materials", "Materials");
            case "Other": return L("ui.items.filter.other", "Other");
            default: return L("ui.temper.rail.filter.all", "All");
        }
    }

    /// <summary>
    /// Returns the sprite name for a category's icon; unknown ids, including All and Other, get the
    /// inventory icon. The constructor looks the name up in the resource atlas first, then in the
    /// UI atlas.
    /// </summary>
    private static string FilterIcon(string id)
    {
        // Dedicated arrow sprite for the Upgrades/Best-for-me filter.
        switch (id)
        {
            case "Best for me":
            case "Upgrades":
                return "icon_inventory_arrow_up_green";
            case NotReviewed:
                return "items_icon_search";
            case "Weapons":
            case "Armour": return "menu_armory";
            case "Potions": return "icon_inventory_items_item_red_potion";
            case "Gear": return "menu_armory";
            case "Skills": return "menu_classes";
            case "Consumables": return "icon_inventory_items_item_red_potion";
            case "Skins": return "menu_cosmetics";
            case "Premium": return "menu_premium-shop";
            case "Materials": return "menu_crafting";
            default: return "menu_inventory";
        }
    }

    /// <summary>True for a held-item slot that can only be a shield: no weapon/armor statistic and a defence share.</summary>
    public static bool IsShield(Item item)
    {
        // Only LeftHand items qualify, and their stats array must have at least six entries. For
        // example, stats with 0 at index 0 and index 2 and 3 at index 5 count as a shield, while
        // any positive value at index 0 or 2 does not.
        if (item == null || item.useAs != Item.UseAs.LeftHand) return false;
        var stats = item.ItemStats;
        return stats != null && stats.Length >= 6 && stats[0] <= 0f && stats[2] <= 0f && stats[5] > 0f;
    }

    /// <summary>
    /// "Best for me" and "Upgrades" apply the same test; they differ only in Visible, where "Best
    /// for me" also forces its own sort. Weapons take right-hand items and left-hand non-shields,
    /// while Armour takes shields. Ids without their own branch fall through to CategoryOf
    /// equality, so "Materials" matches no item here.
    /// </summary>
    private bool MatchesCategory(InventoryItem instance, Item item, string category)
    {
        if (category == "All") return true;
        if (category == "Best for me") return LevelAllows(item) && IsUpgrade(instance, item);
        if (category == "Weapons") return item != null && (item.useAs == Item.UseAs.RightHand || (item.useAs == Item.UseAs.LeftHand && !IsShield(item)));
        if (category == "Armour") return item != null && (IsShield(item) || item.useAs == Item.UseAs.Helmet || item.useAs == Item.UseAs.Belt || item.useAs == Item.UseAs.Chest || item.useAs == Item.UseAs.Gloves || item.useAs == Item.UseAs.Pants || item.useAs == Item.UseAs.Boots || item.useAs == Item.UseAs.Neck || item.useAs == Item.UseAs.Ring);
        if (category == "Potions") return IsPotion(item);
        if (category == "Premium") return IsPremiumItem(item);
        if (category == "Upgrades") return LevelAllows(item) && IsUpgrade(instance, item);
        // A null lock or trash callback yields null, which is not true, so that check passes.
        if (category == NotReviewed) return instance != null && isLocked?.Invoke(instance.itemUniqueID) != true && IsTrash?.Invoke(instance.itemUniqueID) != true;
        return CategoryOf(item) == category;
    }

    /// <summary>Premium is the retail catalog's visible shop presentation.</summary>
    public static bool IsPremiumItem(Item item)
    {
        // Summons and every skin slot count as premium even when isPremium is false.
        return item != null && (item.isPremium
            || item.useAs == Item.UseAs.SkinBody
            || item.useAs == Item.UseAs.SkinWeapon
            || item.useAs == Item.UseAs.SkinBodyV2
            || item.useAs == Item.UseAs.SkinWeaponV2
            || item.useAs == Item.UseAs.Summon);
    }

    /// <summary>
    /// HP and MP potions always qualify. Consumables qualify only for ids 29040 to 29044, 29050 to
    /// 29056 or exactly 29150, all inclusive. CategoryOf still files these under "Consumables", so
    /// the two rail counts overlap.
    /// </summary>
    public static bool IsPotion(Item item) => item != null && (item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion || (item.useAs == Item.UseAs.Consumable && IsConsumablePotionId(item.ItemID)));

    // Consumable item ids that are potions; other consumables keep the Consumables category.
    static bool IsConsumablePotionId(int itemId) => (itemId >= 29040 && itemId <= 29044) || (itemId >= 29050 && itemId <= 29056) || itemId == 29150;

    /// <summary>
    /// Reads the cached score only. An instance without a cached score counts as no upgrade.
    /// </summary>
    private bool IsUpgrade(InventoryItem instance, Item item) => instance != null && upgradeScores.TryGetValue(instance.itemUniqueID, out var score) && score.IsUpgrade;

    /// <summary>
    /// False when the inventory or its player stats are unavailable, so upgrade filters and arrow
    /// badges then show nothing.
    /// </summary>
    private static bool LevelAllows(Item item)
    {
        var player = ItemsGameData.Inventory?.PlayerStats;
        return item != null && player != null && player.PlayerLevel >= item.ItemLevel;
    }

    /// <summary>
    /// Blank ids and "Anonimo" in any letter case map to null. A null account means the rail is
    /// neither read from nor written to PlayerPrefs.
    /// </summary>
    private string CurrentFilterAccount()
    {
        var account = AccountIdentity?.Invoke();
        return !string.IsNullOrWhiteSpace(account) && !string.Equals(account, "Anonimo", StringComparison.OrdinalIgnoreCase) ? account : null;
    }

    /// <summary>Reset the persisted filters of one account; open views reload theirs on the next build.</summary>
    public static void ResetSavedFilters(string account)
    {
        // The account key is deleted only for a non-blank account, but Save and the counter bump
        // always run. On their next refresh, other views also delete the key of their current
        // account.
        if (!string.IsNullOrWhiteSpace(account)) UnityEngine.PlayerPrefs.DeleteKey(FilterPreferencePrefix + Uri.EscapeDataString(account));
        UnityEngine.PlayerPrefs.Save();
        filterResetCount++;
    }

    /// <summary>Discard the in-memory rail after a cache clear; the next bag build reads PlayerPrefs again.</summary>
    public static void ReloadSavedFilters() => filterReloadCount++;

    /// <summary>Move a saved rail from a legacy account key to the target account.</summary>
    public static void MigrateSavedFiltersIfNeeded(string legacyAccount, string targetAccount)
    {
        // Migration needs two different, non-blank accounts, neither of them "Anonimo".
        if (string.IsNullOrWhiteSpace(legacyAccount) || string.IsNullOrWhiteSpace(targetAccount)
            || string.Equals(legacyAccount, targetAccount, StringComparison.Ordinal)
            || string.Equals(legacyAccount, "Anonimo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(targetAccount, "Anonimo", StringComparison.OrdinalIgnoreCase)) return;
        var oldKey = FilterPreferencePrefix + Uri.EscapeDataString(legacyAccount);
        if (!UnityEngine.PlayerPrefs.HasKey(oldKey)) return;
        var newKey = FilterPreferencePrefix + Uri.EscapeDataString(targetAccount);
        // An existing target rail wins and is not overwritten. The legacy key is removed in both
        // cases once it existed.
        if (!UnityEngine.PlayerPrefs.HasKey(newKey)) UnityEngine.PlayerPrefs.SetString(newKey, UnityEngine.PlayerPrefs.GetString(oldKey));
        UnityEngine.PlayerPrefs.DeleteKey(oldKey);
        UnityEngine.PlayerPrefs.Save();
    }

    /// <summary>
    /// Brings railChoices, and on an account change the session state, into line with the current
    /// account. UpdateFilters, the picker and ToggleRailFilter all call it first, so no caller can
    /// act on a stale rail.
    /// </summary>
    private void RefreshFilterAccount()
    {
        var account = CurrentFilterAccount();
        // A reload request only marks the rail as unloaded, so it is read again below.
        if (filterReloadSeen != filterReloadCount)
        {
            filterReloadSeen = filterReloadCount;
            filterAccountLoaded = false;
        }
        if (filterResetSeen != filterResetCount)
        {
            filterResetSeen = filterResetCount;
            // Force a default read. Do not rely on account equality after a cache clear.
            filterAccountLoaded = false;
            if (account != null)
            {
                UnityEngine.PlayerPrefs.DeleteKey(FilterPreferencePrefix + Uri.EscapeDataString(account));
                UnityEngine.PlayerPrefs.Save();
            }
        }
        // Past this point the rail is rebuilt from scratch and the rail page returns to the first
        // one.
        if (filterAccountLoaded && account == preferenceAccount) return;
        filterAccountLoaded = true;
        preferenceAccount = account;
        railChoices.Clear();
        filterPage = 0;
        var key = account == null ? null : FilterPreferencePrefix + Uri.EscapeDataString(account);
        // With no account, or no saved key, the default rail is used.
        var saved = key != null && UnityEngine.PlayerPrefs.HasKey(key) ? UnityEngine.PlayerPrefs.GetString(key).Split(',') : DefaultFilters;
        railChoices.Add("All");
        // "All" is forced to the front; unknown ids and repeats are dropped. For example, a saved
        // "Weapons,Foo,Weapons,All" loads as [All, Weapons]. Not reviewed is then removed when no
        // trash source exists.
        foreach (var choice in saved) if (Array.IndexOf(Categories, choice) >= 0 && !railChoices.Contains(choice)) railChoices.Add(choice);
        // Without a trash source there is nothing to review.
        if (IsTrash == null) railChoices.Remove(NotReviewed);
        // Existing accounts already have saved filters and therefore no default seed. Add this
        // category once per account, without overwriting a deliberate choice.
        else if (key != null && UnityEngine.PlayerPrefs.HasKey(key) && UnityEngine.PlayerPrefs.GetInt(NotReviewedAddedPrefix + Uri.EscapeDataString(account), 0) == 0)
        {
            // The per-account flag is set before the insert, so the category is added at most
            // once. If the player later removes it, it does not come back.
            UnityEngine.PlayerPrefs.SetInt(NotReviewedAddedPrefix + Uri.EscapeDataString(account), 1);
            // It is placed at index 1, directly after "All", and the rail string is rewritten with
            // it.
            if (!railChoices.Contains(NotReviewed)) { railChoices.Insert(1, NotReviewed); UnityEngine.PlayerPrefs.SetString(key, string.Join(",", railChoices)); }
        }

        // The active category and the search are session state. Reset them only when the view
        // moves to a different local account, not on every tab open or background refresh.
        if (sessionFilterAccount != account)
        {
            // itemCategory is reset as well, so leaving materials later does not restore the
            // previous account's category.
            sessionFilterAccount = account;
            Category = itemCategory = "All";
            materialsActive = false;
            SearchText = string.Empty;
            search.SetValueWithoutNotify(string.Empty);
        }
    }

    /// <summary>
    /// Builds one checked or unchecked choice per category. Each choice toggles its filter and then
    /// calls this method again, so the menu reflects the new state.
    /// </summary>
    private void OpenFilterPicker()
    {
        HideFilterHelp();
        RefreshFilterAccount();
        var choices = new List<InventoryMenuPopup.Choice>();
        foreach (var category in Categories)
        {
            if (category == NotReviewed && IsTrash == null) continue;
            var picked = category;
            choices.Add(new InventoryMenuPopup.Choice(category, CategoryLabel(category), railChoices.Contains(category), () => { ToggleRailFilter(picked); OpenFilterPicker(); }));
        }
        menu.Toggle(filterPicker, choices, true);
    }

    /// <summary>
    /// Returns false without a persisted account, for "All", or for an unknown id. In those cases
    /// nothing is saved and nothing is rebuilt.
    /// </summary>
    public bool ToggleRailFilter(string id)
    {
        RefreshFilterAccount();
        var account = CurrentFilterAccount();
        if (account == null || account != preferenceAccount || id == "All" || Array.IndexOf(Categories, id) < 0) return false;
        if (railChoices.Contains(id)) railChoices.Remove(id); else railChoices.Add(id);
        UnityEngine.PlayerPrefs.SetString(FilterPreferencePrefix + Uri.EscapeDataString(account), string.Join(",", railChoices));
        UnityEngine.PlayerPrefs.Save();
        // If the active category was just removed from the rail, the view falls back to All. This
        // also covers the materials tab, whose Category is "Materials"; SetCategory("All") then
        // leaves that tab.
        if (!railChoices.Contains(Category)) SetCategory("All");
        Rebuild(notifyHiddenSelection: true);
        return true;
    }

    // Measure the real rail once it is in the tree; the capacity derives from the rail's own
    // rendered rectangle.
    private void MeasureFilterCapacity()
    {
        // The effective scale is the panel's pixels per point times the rail's world x scale. The
        // founder rail has its own whole-row fit.
        var panelScale = filterRail.panel?.scaledPixelsPerPoint ?? 1f;
        if (founderGrid) { FitFounderFilterRail(panelScale); return; }
        const float desktopMinimumSide = 48f;
        var scale = panelScale * Mathf.Abs(filterRail.worldTransform.lossyScale.x);
        if (scale <= 0f || !float.IsFinite(scale)) return;
        var phone = MenuTextStyles.PhoneFloorOn(Root);
        // Phone keeps a 52px floor, desktop 48px.
        var side = Mathf.Ceil(Mathf.Max(phone ? 52f : desktopMinimumSide, desktopMinimumSide * scale) - 0.001f) / scale;
        // Two button sides plus one point, so the rail can hold two columns.
        filterRail.style.minWidth = side * 2f + 1f;
        foreach (var control in filters.Values.Concat(new[] { filterPicker, filterPrevious, filterNext }))
        { control.style.minWidth = side; control.style.minHeight = side; control.style.height = side; }
        var railHeight = filterRail.contentRect.height;
        var railWidth = filterRail.contentRect.width;
        // Uses the laid-out sizes of "All" and the picker, with 48 as a floor, because styles may
        // round or grow the real buttons.
        var actualSide = Mathf.Max(desktopMinimumSide, filters["All"].layout.height, filterPicker.layout.height);
        var actualWidth = Mathf.Max(desktopMinimumSide, filters["All"].layout.width);
        // Before the first layout the rects are NaN or empty, so capacity is left alone until a
        // later geometry callback.
        if (!float.IsFinite(railHeight) || !float.IsFinite(actualSide) || !float.IsFinite(actualWidth) || railHeight <= 0f || railWidth <= 0f) return;
        var unit = scale > 0f && float.IsFinite(scale) ? 1f / scale : 0.01f;
        // One device pixel plus a small epsilon of slack keeps a rail that is exactly N buttons
        // wide from rounding down to N-1 columns.
        var columns = Mathf.Max(1, Mathf.FloorToInt ((railWidth + unit + 0.01f) / actualWidth));
        // Whole rows times columns, minus one slot for the picker. For example, a 300-point rail
        // with 50-point buttons in one column gives 6 - 1 = 5. With 8 choices another row is given
        // to the page arrows, leaving 4.
        var capacity = Mathf.Max(1, Mathf.FloorToInt((railHeight + 0.01f) / actualSide)) * columns - 1;
        if (railChoices.Count > capacity) capacity -= columns;
        SetFilterPageCapacity(capacity);
    }

    /// <summary>
    /// Same pixel rounding as the desktop rail but with a fixed 52 px floor and no epsilon.
    /// </summary>
    private static float FounderFilterSide(float scale) => Mathf.Ceil(Mathf.Max(52f, 48f * scale)) / scale;

    // Same rule as the bag: fit whole rows.
    private void FitFounderFilterRail(float scale)
    {
        // The negated comparisons also reject NaN scale and height.
        if (!(scale > 0f)) return;
        var height = Mathf.Round(filterRail.worldBound.height * scale);
        if (!(height > 0f)) return;
        var side = FounderFilterSide(scale);
        var snapped = Mathf.Round(side * scale);
        // The rail is one button wide plus 12 points. Minimum sizes are cleared so the fixed side
        // alone sets each button's size.
        filterRail.style.width = filterRail.style.minWidth = side + 12f;
        foreach (var button in filters.Values.Concat(new[] { filterPicker, filterPrevious, filterNext }))
        {
            button.style.width = button.style.height = side;
            button.style.minWidth = button.style.minHeight = 0f;
        }
        // Whole button rows in device pixels, minus the picker. For example, 600 px at scale 1
        // gives floor(600 / 52) - 1 = 10 slots, and with 12 choices 2 more are taken for the
        // arrows, leaving 8.
        var available = Mathf.FloorToInt(height / snapped) - 1;
        if (railChoices.Count > available) available -= 2;
        SetFilterPageCapacity(available);
    }

    private void SetFilterPageCapacity(int available)
    {
        // Returns early when nothing changed, so repeated geometry callbacks do not hide the help
        // or reapply the page again.
        var capacity = Mathf.Max(2, available);
        if (filterPageCapacity == capacity) return;
        filterPageCapacity = capacity;
        HideFilterHelp();
        UpdateFilterPage();
    }
    /// <summary>
    /// "All" is pinned on every page, so a page shows capacity - 1 other choices, and the page
    /// count covers only the non-All choices. For example, 8 choices at capacity 4 give 3 per page
    /// and ceil(7 / 3) = 3 pages.
    /// </summary>
    private int FilterPageSize => Mathf.Max(1, filterPageCapacity - 1);
    private int FilterPageCount => Mathf.Max(1, Mathf.CeilToInt((railChoices.Count - 1f) / FilterPageSize));
    private void ChangeFilterPage(int direction)
    {
        // Clamped so the arrows cannot step past either end. Any open menu is closed because its
        // anchor may be hidden.
        filterPage = Mathf.Clamp(filterPage + direction, 0, FilterPageCount - 1);
        menu.Close();
        HideFilterHelp();
        UpdateFilterPage();
    }
    private void UpdateFilterPage()
    {
        // Clamped again because the page count can shrink when the rail or the capacity changes.
        filterPage = Mathf.Clamp(filterPage, 0, FilterPageCount - 1);
        var first = 1 + filterPage * FilterPageSize;
        // Skips "All" at index 0, takes this page's slice, and adds "All" back so it always stays
        // visible.
        var visible = new HashSet<string>(railChoices.Skip(first).Take(FilterPageSize)) { "All" };
        foreach (var filter in filters) filter.Value.style.display = visible.Contains(filter.Key) ? DisplayStyle.Flex : DisplayStyle.None;
        // Bringing each rail button to the front in rail order makes the child order follow
        // railChoices. The picker and the page arrows then go last.
        foreach (var choice in railChoices) filters[choice].BringToFront();
        filterPicker.BringToFront();
        filterPages.BringToFront();
        filterPages.style.display = FilterPageCount > 1 ? DisplayStyle.Flex : DisplayStyle.None;
        // The arrow tooltips carry the page position.
        filterPrevious.SetEnabled(filterPage > 0);
        filterNext.SetEnabled(filterPage + 1 < FilterPageCount);
        // For example, page 2 of 3 gives tooltips "‹ 2 / 3" and "2 / 3 ›".
        var position = $"{(filterPage + 1)} / {FilterPageCount}";
        filterPrevious.tooltip = "‹ " + position;
        filterNext.tooltip = position + " ›";
    }

    /// <summary>
    /// Unknown keys, null among them, give the Recent label.
    /// </summary>
    public static string SortLabel(string key)
    {
        switch (key)
        {
            case "Best for me": return L("ui.items.sort.bestforme", "Best for me");
            case "Rarity": return L("ui.inventory.sort.rarity", "Rarity");
            case "Name": return L("ui.items.sort.name", "Name");
            case "Level": return L("ui.inventory.sort.level", "Level");
            case "Value": return L("ui.items.sort.value", "Value");
            default: return L("ui.items.sort.recent", "Recent");
        }
    }

    private void ToggleSearch()
    {
        HideFilterHelp();
        // Open and closed state lives only in the bar's search class.
        var open = !bar.ClassListContains(SearchClass);
        bar.EnableInClassList(SearchClass, open);
        RefreshTrashBar();
        if (open)
        {
            // Focus is scheduled instead of set at once, so it is applied after the class change
            // has been processed.
            search.schedule.Execute(() => search.Focus());
            return;
        }
        // Closing clears a non-empty search and rebuilds; closing an empty one changes nothing
        // else.
        if (SearchText.Length > 0)
        {
            search.SetValueWithoutNotify(string.Empty);
            SearchText = string.Empty;
            Rebuild(notifyHiddenSelection: true);
            ViewChanged?.Invoke();
        }
    }

    /// <summary>
    /// Recreates a tile for each material with a positive amount whose localized name contains the
    /// search text, ignoring case. Priority materials are inserted at index 0, so among them a
    /// later entry in the list ends up ahead of an earlier one.
    /// </summary>
    private List<VisualElement> MaterialTiles()
    {
        var result = new List<VisualElement>();
        shownMaterials.Clear();
        var keep = new HashSet<material.material_translation>();
        var query = SearchText.Trim();
        if (ShowsMaterials)
        {
            foreach (var entry in materials)
            {
                if (entry == null || entry.Amount_held <= 0) continue;
                var label = L("material.name." + ((int)entry.Material_name).ToString(), entry.Material_name.ToString());
                if (query.Length > 0 && label.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                keep.Add(entry.Material_name);
                if (PriorityMaterials.Contains(entry.Material_name))
                {
                    result.Insert(0, MaterialTile(entry));
                    shownMaterials.Insert(0, entry);
                }
                else
                {
                    result.Add(MaterialTile(entry));
                    shownMaterials.Add(entry);
                }
            }
        }
        // Entries that are no longer shown leave materialTiles, so MaterialTileOf returns null for
        // them and Rebuild can notice a hidden material selection. In items mode nothing is kept,
        // so the map is emptied.
        foreach (var key in materialTiles.Keys.Where(key => !keep.Contains(key)).ToList()) materialTiles.Remove(key);
        return result;
    }

    /// <summary>
    /// Null outside the materials tab or when no material passes the search.
    /// </summary>
    public material FirstVisibleMaterial() => ShowsMaterials && shownMaterials.Count > 0 ? shownMaterials[0] : null;

    public VisualElement MaterialTileOf(material entry)
    {
        return entry != null && materialTiles.TryGetValue(entry.Material_name, out var tile) ? tile : null;
    }

    /// <summary>
    /// Any previous tile for the same material is detached and replaced by a new one. Click and
    /// preview both report the captured entry, together with the new tile.
    /// </summary>
    private Button MaterialTile(material entry)
    {
        var icon = MaterialsView.Icon(entry.Material_name);
        if (materialTiles.TryGetValue(entry.Material_name, out var old)) old.RemoveFromHierarchy();
        var captured = entry;
        var tile = InventoryGridView.BuildCountTile(MaterialPrefix + entry.Material_name, icon, entry.Amount_held, "Items/Materials/Count");
        tile.AddToClassList("items-bag-tile");
        tile.clicked += () => MaterialTapped?.Invoke(captured, tile);
        BindPreview?.Invoke(tile, () => MaterialTapped?.Invoke(captured, tile));
        materialTiles[entry.Material_name] = tile;
        var general = ItemsGameData.Helper?.PlayerGeneral;
        // Limits apply only when the player data has the "material_limit_v1" feature turned on.
        var limitsOn = general?.FeatureOn("material_limit_v1") ?? false;
        BindMaterialLimit(tile, entry, limitsOn, general?.Professions?.SatchelSteps);
        return tile;
    }

    /// <summary>
    /// A limit of int.MaxValue means no cap. "Full" is set when the held amount reaches the cap;
    /// for example, 200 held against a cap of 200 is full. The count text is replaced by the short
    /// form only while limits are on.
    /// </summary>
    public static void BindMaterialLimit(Button tile, material entry, bool limitsOn, int[] steps)
    {
        var label = tile.Q<Label>("Items/Materials/Count");
        var limit = MaterialCaps.Limit(entry.Material_name, limitsOn, steps);
        var full = limitsOn && limit != int.MaxValue && entry.Amount_held >= limit;
        var limited = limitsOn && limit != int.MaxValue;
        if (limitsOn) label.text = CraftingView.ShortCount(entry.Amount_held);
        label.EnableInClassList("items-material-full", full);
        label.EnableInClassList("items-material-limit", limited);
        // -1 skips the band. The presentation is applied now and again on each geometry change, so
        // it follows tile resizes.
        var group = limitsOn ? MaterialCaps.Group(entry.Material_name) : -1;
        void Apply()
        {
            InventoryTilePresentation.ApplyFlow(tile, false, true, true);
            if (group >= 0) InventoryTilePresentation.ApplyMaterialBand(tile, group);
        }
        tile.RegisterCallback<GeometryChangedEvent>(_ => Apply());
        Apply();
    }

    private void MarkSelection()
    {
        // A null selection never equals a key, so every tile is unmarked when nothing is selected.
        foreach (var pair in tiles) Mark(pair.Value, pair.Key == selectedUniqueID);
        foreach (var pair in materialTiles) Mark(pair.Value, pair.Key == selectedMaterial);
    }

    private static void Mark(Button tile, bool on)
    {
        tile.EnableInClassList(SelectedClass, on);
        // The marker child is optional; tiles without one only get the selected class.
        var marker = tile.Q(className: "items-inventory-tile-marker");
        if (marker != null) marker.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void OpenSortMenu()
    {
        // "Best for me" fixes its own sort, so the menu does not open there.
        if (Category == "Best for me") return;
        var choices = new List<InventoryMenuPopup.Choice>();
        foreach (var key in InventorySort.MenuKeys)
        {
            var picked = key;
            choices.Add(new InventoryMenuPopup.Choice(key, SortLabel(key), key == CurrentSort, () => SetSort(picked)));
        }
        menu.Toggle(sortButton, choices);
    }

    private static string SlotSizeLabel(ItemsUiFlags.InventorySize size)
    {
        // The per-size key is the lowercase enum name, and that name is also the fallback text.
        return L("items.slot_size", "Slot size") + ": " + L("items.slot_size." + size.ToString().ToLowerInvariant(), size.ToString());
    }

    private void OpenSettingsMenu()
    {
        // The owner's choices come first, then the detailed-slots toggle, then one choice per slot
        // size. Only a size choice rebuilds the grid here.
        var choices = SettingsChoices?.Invoke() ?? new List<InventoryMenuPopup.Choice>();
        choices.Add(new InventoryMenuPopup.Choice("DetailedSlots", L("ui.items.slots.detailed", "Detailed item slots"),
            ItemsUiFlags.DetailedSlots, () => ItemsUiFlags.DetailedSlots = !ItemsUiFlags.DetailedSlots));
        foreach (ItemsUiFlags.InventorySize size in Enum.GetValues(typeof(ItemsUiFlags.InventorySize)))
        {
            var picked = size;
            choices.Add(new InventoryMenuPopup.Choice("Size/" + size, SlotSizeLabel(size), ItemsUiFlags.SlotSize == size, () =>
            {
                ItemsUiFlags.SlotSize = picked;
                Rebuild(notifyHiddenSelection: true);
                ViewChanged?.Invoke();
            }));
        }
        menu.Toggle(settingsButton, choices);
    }

    /// <summary>
    /// The two properties are exact opposites, so the grid always shows exactly one of items or
    /// materials.
    /// </summary>
    private bool ShowsItems => !materialsActive;
    private bool ShowsMaterials => materialsActive;

    /// <summary>
    /// Rail counts reflect the search only, never the active category, so each number shows what
    /// that filter would list.
    /// </summary>
    private void UpdateFilters()
    {
        RefreshFilterAccount();
        var state = new InventoryGridView.FilterState { Search = SearchText };
        var matchingItems = new List<InventoryItem>();
        var matchingItemData = new List<Item>();
        // Values are fetched once here.
        var empty = string.IsNullOrWhiteSpace(SearchText);
        foreach (var instance in items)
        {
            if (instance == null) continue;
            var item = fetchItem?.Invoke(instance.itemID);
            if (empty || InventoryGridView.Matches(item, instance, state)) { matchingItems.Add(instance); matchingItemData.Add(item); }
        }
        var query = SearchText.Trim();
        // Uses the same amount and localized-name test as MaterialTiles, so the Materials count
        // matches the tiles that tab shows.
        bool MatchesMaterial(material entry) => entry != null && entry.Amount_held > 0
            && (query.Length == 0 || L("material.name." + ((int)entry.Material_name).ToString(), entry.Material_name.ToString())
                .IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
        var materialCount = materials.Count(MatchesMaterial);
        foreach (var pair in filters)
        {
            var button = pair.Value;
            int count;
            if (pair.Key == "All") count = matchingItems.Count;
            else if (pair.Key == "Materials") count = materialCount;
            else { count = 0; for (var i = 0; i < matchingItems.Count; i++) if (MatchesCategory(matchingItems[i], matchingItemData[i], pair.Key)) count++; }
            var title = CategoryLabel(pair.Key);
            var (nameLabel, countLabel) = filterLabels[pair.Key];
            nameLabel.text = title; button.tooltip = title;
            countLabel.text = count.ToString();
            // In materials mode only the Materials button is highlighted, whatever Category held
            // before.
            button.EnableInClassList(SelectedClass, pair.Key == (materialsActive ? "Materials" : Category));
            button.EnableInClassList("is-empty", count == 0);
        }
        shownMaterialKinds = materialCount;
        UpdateCount();
        MeasureFilterCapacity();
        UpdateFilterPage();
        // Sorting applies only to items. It stays visible but disabled under "Best for me".
        sortButton.style.display = ShowsItems ? DisplayStyle.Flex : DisplayStyle.None;
        sortButton.SetEnabled(Category != "Best for me");
    }

    private List<InventoryItem> Visible()
    {
        var state = new InventoryGridView.FilterState { Search = SearchText };
        var result = new List<InventoryItem>();
        // The materials tab yields an empty list.
        if (!ShowsItems) return result;
        var sort = Category == "Best for me" ? "Best for me" : InventorySort.Key;
        // The "Best for me" order needs a score for every instance; one missing score triggers a
        // full rescore.
        if (sort == "Best for me" && MissingUpgradeScore()) RefreshUpgradeScores();
        foreach (var instance in InventorySort.ForMenuWithScores(items, sort, upgradeScores))
        {
            var item = fetchItem?.Invoke(instance.itemID);
            if (MatchesCategory(instance, item, Category) && InventoryGridView.Matches(item, instance, state)) result.Add(instance);
        }
        return result;
    }

    /// <summary>
    /// Rescoring runs before the counts and the visible list, because both of them read
    /// upgradeScores.
    /// </summary>
    private void Rebuild(bool notifyHiddenSelection = true)
    {
        RefreshUpgradeScores();
        UpdateFilters();
        // The menu names the active choice, never the generic keyword "Sort".
        sortButton.text = SortLabel(CurrentSort) + " ▾";
        var visibleIds = new HashSet<int>();
        // Duplicate unique ids are dropped, keeping the first occurrence in sort order.
        var nextVisible = Visible().Where(instance => visibleIds.Add(instance.itemUniqueID)).ToList();
        // Empty cells are shown only for the unfiltered, unsearched item view.
        var nextEmptyWells = ShowsItems && Category == "All" && SearchText.Length == 0
            ? Mathf.Clamp(capacity - items.Count, 0, MaxEmptyWells) : 0;
        // The item window is rebuilt only when the well count or the ordered id sequence differs.
        // Otherwise the existing cells are just refreshed in place.
        var changed = emptyWells != nextEmptyWells || !filteredItems.Select(instance => instance.itemUniqueID).SequenceEqual(nextVisible.Select(instance => instance.itemUniqueID));
        filteredItems = nextVisible;
        emptyWells = nextEmptyWells;

        emptyNote.text = L("ui.items.empty", "No items here.");
        // The note appears only when nothing at all is in the grid, not even empty wells.
        emptyNote.style.display = ShowsItems && filteredItems.Count == 0 && emptyWells == 0 ? DisplayStyle.Flex : DisplayStyle.None;

        // Runs in both modes: in items mode it returns nothing and empties materialTiles.
        var shownTiles = MaterialTiles();
        // Spare tiles whose instances were filtered out are dropped, so only tiles that may scroll
        // back into view are kept.
        foreach (var key in spareTiles.Keys.Where(uid => !visibleIds.Contains(uid)).ToList()) spareTiles.Remove(key);
        if (ShowsMaterials)
        {
            // Reset the item range so returning to Items builds a complete cell range again.
            firstCell = lastCell = -1;
            tiles.Clear();
            spareTiles.Clear();
            grid.contentContainer.Clear();
            // Zero extents remove the item window's padding, so material tiles start at the top.
            InventoryBackpackGridLayout.UpdateExtent(grid.contentContainer, 0f, 0f, 0f);
            foreach (var tile in shownTiles) grid.contentContainer.Add(SizeTile(tile));
            sizedTileWidth = TileWidth;
        }
        else UpdateItemWindow(refresh: true, cellsChanged: changed);
        // Only an id absent from the whole filtered list counts as hidden, not one that is merely
        // scrolled out of the window. Render and RefreshText pass false and keep the mark.
        if ((selectedUniqueID.HasValue && !visibleIds.Contains(selectedUniqueID.Value)
            || selectedMaterial.HasValue && !materialTiles.ContainsKey(selectedMaterial.Value)) && notifyHiddenSelection)
        {
            // Keep the sidebar preview; only the highlight is meaningless here.
            ClearSelection();
            SelectionHidden?.Invoke();
        }
        MarkSelection();
        UpdateColumnSpacing();
        ScheduleColumnSpacing();
    }

    /// <summary>
    /// True as soon as any non-null instance lacks a cached score.
    /// </summary>
    private bool MissingUpgradeScore()
    {
        foreach (var instance in items) if (instance != null && !upgradeScores.ContainsKey(instance.itemUniqueID)) return true;
        return false;
    }

    /// <summary>Score the current bag once; filters and sort both consume this shared state.</summary>
    private void RefreshUpgradeScores()
    {
        upgradeScores.Clear();
        var displaySeason = Inventory.ResolveDisplaySeason();
        List<PlayerStatKey> pins = null;
        Func<List<PlayerStatKey>> baselinePins = () => pins ?? (pins = CharacterPins.Load());
        foreach (var instance in items) if (instance != null) upgradeScores[instance.itemUniqueID] = ItemUpgradeScore.EvaluateWithPinReader(instance, fetchItem?.Invoke(instance.itemID), ItemsGameData.Inventory, displaySeason, baselinePins);
    }

    private void UpdateColumnSpacing()
    {
        // Tiles are square, so the height equals the width.
        var tile = TileHeight;
        if (founderGrid)
        {
            var height = InventoryBackpackGridLayout.AvailableHeight(grid);
            // The founder grid refits rows when the tile size changed, when the height shrank at
            // all, or when it grew by more than 2 points. For example, fitted at 500, a height of
            // 501.5 is kept, while 503 or 499.9 refits.
            if (grid.panel != null && float.IsFinite(height) && height > 0f
                && (tile != founderFitTile || height < founderFitHeight - 0.01f || height - founderFitHeight > 2f))
            {
                founderFitHeight = height;
                founderFitTile = tile;
                rowGap = InventoryBackpackGridLayout.FitFounderRows(grid, tile, height);
            }
            // Item tiles get this margin in SizeTile; material tiles get it here, because the
            // materials path does not go through the item window.
            if (ShowsMaterials) foreach (var child in grid.contentContainer.Children()) child.style.marginBottom = rowGap;
        }
        else InventoryBackpackGridLayout.FitWholeRows(grid, tile + rowGap);
        // The item window is moved after the row fit, because it depends on the row stride.
        if (ShowsItems) UpdateItemWindow();
        InventoryBackpackGridLayout.UpdateSpacing(grid, ColumnGap);
    }

    private void ScheduleColumnSpacing()
    {
        // Several geometry and scroll events in one frame collapse into a single queued pass.
        if (windowUpdateScheduled) return;
        // Never mutate the child list in response to its own geometry notification; the next
        // queued pass uses the settled container.
        windowUpdateScheduled = true;
        grid.schedule.Execute(() => { windowUpdateScheduled = false; UpdateColumnSpacing(); });
    }

    /// <summary>
    /// Keeps only the rows near the viewport as children, and pads the container above and below so
    /// the scroll range matches the full grid. Tiles and wells are reused by unique id, and
    /// updatingWindow stops the child edits from re-entering this method.
    /// </summary>
    private void UpdateItemWindow(bool refresh = false, bool cellsChanged = false)
    {
        if (updatingWindow) return;
        updatingWindow = true;
        try
        {
            var container = grid.contentContainer;
            var cellCount = filteredItems.Count + emptyWells;
            // The first child's real width is used, because styles can make tiles differ from
            // TileWidth. With no children it is NaN.
            var sample = container.childCount > 0 ? container[0] : null;
            float sizedTile = sample != null ? InventoryTilePresentation.BagTileWidth(sample) : float.NaN;
            var widthAvailable = grid.contentViewport.contentRect.width;
            var columns = InventoryBackpackGridLayout.Columns(widthAvailable, sizedTile, ColumnGap);
            var rowStride = TileHeight + rowGap;
            var visibleHeight = grid.contentViewport.contentRect.height;
            var totalRows = Mathf.CeilToInt(cellCount / (float)columns);
            // The offset is clamped to the scrollable range, so a list that shrinks under a deep
            // scroll still maps to existing rows.
            var offset = Mathf.Clamp(grid.scrollOffset.y, 0f, Mathf.Max(0f, totalRows * rowStride - Mathf.Max(0f, visibleHeight)));
            // Keeps one extra row above and below the viewport. For example, stride 80, offset 400
            // and height 300 give rows 4 to 10; with 5 columns that is cells 20 to 50, capped at
            // the cell count.
            var first = Mathf.Max(0, Mathf.FloorToInt(offset / rowStride) - 1);
            var last = Mathf.Min(totalRows, Mathf.CeilToInt((offset + Mathf.Max(0f, visibleHeight)) / rowStride) + 1);
            var newFirst = first * columns;
            var newLast = Mathf.Min(cellCount, last * columns);
            // Without a measured tile or width, a single cell is built so the next pass has a
            // sample to measure.
            if (float.IsNaN(sizedTile) || sizedTile <= 0f || widthAvailable <= 0f) { newFirst = 0; newLast = Mathf.Min(cellCount, 1); }
            // The top padding covers the rows before the window and the bottom padding the rows
            // after it; the last argument is the full content height.
            InventoryBackpackGridLayout.UpdateExtent(container, first * rowStride,
                Mathf.Max(0, totalRows - Mathf.CeilToInt(newLast / (float)columns)) * rowStride, totalRows * rowStride);
            // Normal scrolling usually keeps the same first/last pair. Refreshing the visible
            // children in place is far cheaper than reconstructing the window every scroll.
            var windowChanged = newFirst != firstCell || newLast != lastCell || columns != windowColumns;
            windowColumns = columns;
            // Fast path: the same range, columns and cells. Tiles are updated only on refresh or
            // resized only when the size changed.
            if (!windowChanged && !cellsChanged)
            {
                var sizeChanged = TileWidth != sizedTileWidth || rowGap != sizedTileRowGap;
                for (var cell = newFirst; (refresh || sizeChanged) && cell < newLast && cell - newFirst < container.childCount; cell++)
                {
                    // A refresh rebuilds item cells through ItemTile, which updates and resizes
                    // them. Well cells are only resized.
                    if (refresh && cell < filteredItems.Count) ItemTile(filteredItems[cell]); else SizeTile(container[cell - newFirst]);
                }
                sizedTileWidth = TileWidth;
                sizedTileRowGap = rowGap;
                return;
            }
            var shapingChanged = TileWidth != sizedTileWidth || rowGap != sizedTileRowGap;
            sizedTileWidth = TileWidth;
            sizedTileRowGap = rowGap;
            firstCell = newFirst;
            lastCell = newLast;
            var next = new List<VisualElement>();
            var visible = new HashSet<int>();
            // Keep the empty cells for reuse.
            for (var i = 0; i < container.childCount; i++) if (container[i].name == EmptyTileName) spareWells.Enqueue(container[i]);
            for (var cell = newFirst; cell < newLast; cell++)
            {
                if (cell < filteredItems.Count)
                {
                    var instance = filteredItems[cell]; visible.Add(instance.itemUniqueID);
                    // An existing tile is reused as is only while still in this container and
                    // nothing forces a redraw; otherwise ItemTile updates and resizes it.
                    var reusable = tiles.TryGetValue(instance.itemUniqueID, out var existing) && existing.parent == container;
                    next.Add(reusable && !refresh && !shapingChanged ? existing : ItemTile(instance));
                }
                else if (spareWells.Count > 0)
                {
                    var well = spareWells.Dequeue();
                    next.Add(shapingChanged || well.parent != container ? SizeTile(well) : well);
                }
                else next.Add(SizeTile(InventoryBackpackGridLayout.CreateEmptyWell()));
            }
            // Wells not reused are not retained, so the removal pass below takes them out.
            spareWells.Clear();
            // Keep detached item tiles by their instance id so they snap back when scrolling
            // into the already-explored bag.
            foreach (var key in tiles.Keys.Where(uid => !visible.Contains(uid)).ToList()) { spareTiles[key] = tiles[key]; tiles.Remove(key); }
            var retained = new HashSet<VisualElement>(next);
            // Removing from the end keeps the lower indexes valid during the loop.
            for (var i = container.childCount - 1; i >= 0; i--)
                if (!retained.Contains(container[i]))
                    container.RemoveAt(i);
            for (var index = 0; index < next.Count; index++)
            {
                if (index < container.childCount && container[index] == next[index]) continue;
                // An element already in the container but at the wrong index cannot simply be
                // inserted, so the children are replaced wholesale in the new order.
                if (next[index].parent == container)
                {
                    container.Clear();
                    foreach (var tile in next) container.Add(tile);
                    break;
                }
                container.Insert(index, next[index]);
            }
            MarkSelection();
        }
        finally
        {
            // Always reset, so an exception cannot leave the window frozen.
            updatingWindow = false;
        }
    }

    /// <summary>
    /// A detached root has a pixel scale of 0, and SlotSide then returns the unrounded authored
    /// size.
    /// </summary>
    internal float TileWidth => SlotSide(ItemsUiFlags.InventoryTileScale(Phone), Root.panel?.scaledPixelsPerPoint ?? 0f);

    // The slot is a whole number of device pixels, divided by the panel scale, and never
    // smaller than the 52px minimum.
    internal static float SlotSide(float sizeScale, float pixelsPerUnit)
    {
        // Base side of 72 points times the slot-size scale. The minimum grows with that scale only
        // above 1.2; for example, scale 1.5 gives ceil(52 × 1.25) = 65 px.
        var authored = 72f * sizeScale;
        if (!(pixelsPerUnit > 0f)) return authored;
        var minimumScale = Mathf.Max(1f, sizeScale / 1.2f);
        var minimum = Mathf.Ceil(52f * minimumScale);
        // For example, scale 1 at 1.5 px per point gives round(108) = 108 px, which is 72 points;
        // at 0.5 px per point, 36 px is raised to 52 px, which is 104 points.
        return Mathf.Max(Mathf.Round(authored * pixelsPerUnit), minimum) / pixelsPerUnit;
    }
    private float TileHeight => TileWidth;
    /// <summary>
    /// The founder grid uses tighter 4-point columns.
    /// </summary>
    private float ColumnGap => founderGrid ? 4f : 8f;

    // Mounts the toolbar and the filter rail inside the given window frame.
    internal void BuildToolbar(VisualElement frame)
    {
        // Takes the bar out of the bag column into Root's first slot, and moves sort and settings
        // into their own action group.
        Root.Insert(0, bar);
        var actions = new VisualElement();
        actions.AddToClassList("inv-bar-sort-actions");
        actions.Add(sortButton);
        actions.Add(settingsButton);
        bar.Add(actions);
        // From here on the rail, the gaps, the tile margins and the row fitting all take the
        // founder branches.
        founderGrid = true;
        WirePixelGlyph(expandButton);
        WirePixelGlyph(searchToggle);
        filterRail.AddToClassList("inv-founder-filters");
        // The rail and its help label are moved into the caller's frame, and PlaceFilterHelp then
        // positions against that frame.
        frame.Add(filterRail);
        frame.Add(filterHelp);
    }

    // Square touch targets for the toolbar and search field.
    internal void SetTouchSize()
    {
        // Root must already be on a panel, because its pixel scale is read directly.
        var side = FounderFilterSide(Root.panel.scaledPixelsPerPoint);
        bar.style.minHeight = side;
        foreach (var button in new[] { expandButton, searchToggle, searchClear, TrashButton, sortButton, settingsButton })
        {
            button.style.minWidth = side;
            button.style.minHeight = button.style.height = side;
        }
        search.style.minHeight = search.style.height = side;
        // Lifting only the outer minimum would leave an empty split inside the field.
        var field = search.Q(className: "unity-base-text-field__input");
        field.style.minHeight = field.style.height = side;
        // The rebuild resizes everything against the new bar height.
        Rebuild(notifyHiddenSelection: true);
    }

    // Places the glyph on whole device pixels so it is not blurred by bilinear sampling.
    internal static void WirePixelGlyph(Button button, VisualElement icon = null)
    {
        // The default icon is the button's glyph child. Without a sprite no callback is added.
        icon ??= button.Q(className: "inv-button-glyph");
        var sprite = icon.style.backgroundImage.value.sprite;
        if (sprite == null) return;
        button.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            var ppp = button.panel.scaledPixelsPerPoint;
            // Convert the whole rectangle to device pixels before deriving the integer placement.
            var outer = button.worldBound;
            // Works in device pixels: the sprite's top-left is the button's centre minus half the
            // sprite's pixel size, rounded. For example, ppp 2, a button at x 10.3 points and 40
            // wide, and a 24 px sprite give 48.6, rounded to 49 px, minus the 20.6 px origin,
            // which is 14.2 points.
            var pixelOrigin = outer.min * ppp;
            var desired = outer.center * ppp - sprite.rect.size / 2f;
            desired = new Vector2(Mathf.Round(desired.x), Mathf.Round(desired.y)) - pixelOrigin;
            // The glyph box is the sprite's own pixel size, so it is drawn 1:1 on device pixels.
            InventoryPresentation.Box(icon, desired.x / ppp, desired.y / ppp, sprite.rect.width / ppp, sprite.rect.height / ppp, true);
            icon.style.right = icon.style.bottom = StyleKeyword.Auto;
        });
    }

    // The Size setting changes tile shape; rebuild only when the width really changed.
    public void ApplySlotSize()
    {
        // Rebuilds without dropping the selection, and only when the slot width actually differs
        // from what the tiles were sized for.
        if (TileWidth != sizedTileWidth) Rebuild(notifyHiddenSelection: false);
    }

    private T SizeTile<T>(T tile) where T : VisualElement
    {
        // Fixed width, with min and max equal, keeps tiles square even under flex rules.
        var side = TileWidth;
        tile.style.minWidth = tile.style.maxWidth = side;
        tile.style.width = side;
        if (founderGrid) tile.style.marginBottom = rowGap;
        // The second flag is true for non-item tiles (wells and materials); only item buttons can
        // carry the upgrade arrow.
        InventoryTilePresentation.ApplyFlow(tile, false, !(tile.userData is InventoryItem), true, tile is Button button && TileIsUpgrade(button));
        return tile;
    }
    public void SetTrash(bool shown, string text)
    {
        var wasShown = trashShown;
        trashShown = shown;
        TrashButton.text = text + " ▾";
        // Hiding also restores the title and count that FitTrashBar may have hidden.
        if (!shown) { ShowTrashButtons(false); title.style.display = count.style.display = StyleKeyword.Null; return; }
        // While searching, a button that was already shown is left alone, so a hide done by
        // FitTrashBar for the search field is not undone.
        if (!wasShown || !bar.ClassListContains(SearchClass)) ShowTrashButtons(true);
        // Text can arrive after the layout pass; measure once it has settled.
        bar.schedule.Execute(FitTrashBar);
    }
    private void ShowTrashButtons(bool on) => TrashButton.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    private void RefreshTrashBar()
    {
        // Clear any overflow hiding, then measure again.
        title.style.display = count.style.display = StyleKeyword.Null;
        ShowTrashButtons(trashShown);
        if (trashShown) bar.schedule.Execute(FitTrashBar);
    }

    // When the bar overflows, hide the title first, then the Trash button while searching or
    // the count otherwise.
    private void FitTrashBar()
    {
        // Overflow means the settings button's right edge lies more than half a point beyond the
        // bar's right edge.
        if (!trashShown || TrashButton.resolvedStyle.display == DisplayStyle.None) return;
        if (settingsButton.worldBound.xMax <= bar.worldBound.xMax + 0.5f) return;
        if (title.resolvedStyle.display != DisplayStyle.None)
        {
            // Hides one thing per pass, then measures again after layout. The second step is final
            // and is not rescheduled.
            title.style.display = DisplayStyle.None;
            bar.schedule.Execute(FitTrashBar);
            return;
        }
        if (bar.ClassListContains(SearchClass)) ShowTrashButtons(false);
        else count.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Press-and-hold preview for a bag tile. The click that follows a fired hold is swallowed
    /// by the tile, and a right click previews immediately.
    /// </summary>
    public const long HoldMs = 450;
    private const float HoldSlop = 12f;       // finger travel (points) that means scrolling, not holding
    /// <summary>
    /// The last visibility passed to SetTrash.
    /// </summary>
    private bool trashShown;
    private Button heldTile;                  // the tile whose hold fired, until its release is consumed

    private void WireHold(Button tile)
    {
        // Movement is compared squared: more than 12 points, which is 144 squared, cancels the
        // hold.
        const float slop = HoldSlop;
        IVisualElementScheduledItem timer = null;
        Vector2 start = default;
        void Cancel() { timer?.Pause(); timer = null; }
        tile.RegisterCallback<PointerDownEvent>(evt =>
        {
            // A new press always clears the previous hold marker, so only the press that fired
            // swallows its following click.
            heldTile = null;
            Cancel();
            if (ItemHeld == null) return;
            // Button 1 (right) previews immediately without setting heldTile. Buttons other than 0
            // and 1 do nothing.
            if (evt.button == 1) { ItemHeld(tile.userData as InventoryItem); return; }
            if (evt.button != 0) return;
            start = evt.position;
            // When the timer fires, heldTile is set before ItemHeld runs, so the tile's click
            // handler knows to swallow the release.
            timer = tile.schedule.Execute(() => { timer = null; heldTile = tile; ItemHeld?.Invoke(tile.userData as InventoryItem); }).StartingIn(HoldMs);
        }, TrickleDown.TrickleDown);
        // Trickle-down handlers see the pointer before the tile's children, so child elements
        // cannot block cancelling the timer.
        tile.RegisterCallback<PointerMoveEvent>(evt => { if (timer != null && ((Vector2)evt.position - start).sqrMagnitude > slop * slop) Cancel(); }, TrickleDown.TrickleDown);
        tile.RegisterCallback<PointerUpEvent>(_ => Cancel(), TrickleDown.TrickleDown);
        tile.RegisterCallback<PointerCancelEvent>(_ => Cancel(), TrickleDown.TrickleDown);
        tile.RegisterCallback<PointerCaptureOutEvent>(_ => Cancel());
        tile.RegisterCallback<DetachFromPanelEvent>(_ => Cancel());
    }

    /// <summary>Arrow badges are shown only for upgrades the player's level allows.</summary>
    private bool TileIsUpgrade(Button tile) => tile.userData is InventoryItem id && LevelAllows(fetchItem?.Invoke(id.itemID)) && upgradeScores.TryGetValue(id.itemUniqueID, out var score) && score.IsUpgrade;

    /// <summary>
    /// Looks for an attached tile, then a spare, and builds new only when neither exists. Handlers
    /// are wired only on a new tile, so reuse never adds duplicate callbacks.
    /// </summary>
    private Button ItemTile(InventoryItem instance)
    {
        // Reuse an attached or detached tile for the same instance; only new instances build one.
        if (tiles.TryGetValue(instance.itemUniqueID, out var tile))
            InventoryGridView.UpdateTile(tile, instance, fetchItem, isLocked, isEquipped: null);
        else if (spareTiles.TryGetValue(instance.itemUniqueID, out tile))
        {
            spareTiles.Remove(instance.itemUniqueID);
            tiles[instance.itemUniqueID] = tile;
            InventoryGridView.UpdateTile(tile, instance, fetchItem, isLocked, isEquipped: null);
        }
        else
        {
            tile = InventoryGridView.BuildTile(instance, TilePrefix + instance.itemUniqueID, fetchItem, isLocked, null);
            var owner = tile;
            // userData is read at click time, so the event gets the instance from the latest
            // UpdateTile and not the one the tile was built with.
            tile.clicked += () => { if (heldTile == owner) heldTile = null; else ItemTapped?.Invoke(owner.userData as InventoryItem, owner); };
            WireHold(tile);
            tile.AddToClassList("items-bag-tile");
            tiles[instance.itemUniqueID] = tile;
            tile.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                // Raised on every geometry change; the presentation pass and the scheduled
                // relayout run only when the size changed.
                TileLayoutChanged?.Invoke();
                // Only committed tile resizes need a new presentation pass.
                if (evt.oldRect.size == evt.newRect.size) return;
                InventoryTilePresentation.ApplyFlow(owner, false, false, true, TileIsUpgrade(owner));
                ScheduleColumnSpacing();
            });
        }
        return SizeTile(tile);
    }

    public InventoryBackpackView(Func<int, Item> fetchItem, Func<int, bool> isLocked, InventoryMenuPopup menu, Func<string> accountIdentity = null)
    {
        // The account callback is optional. Without one there is no account, so the rail uses the
        // defaults and cannot be saved.
        AccountIdentity = accountIdentity;
        this.fetchItem = fetchItem;
        this.isLocked = isLocked;
        this.menu = menu;

        Root = new VisualElement { name = RootName };
        Root.AddToClassList("inv-bag");
        // Category is static, so a new view opens on the materials tab if the last view left it
        // there.
        materialsActive = Category == "Materials";

        bar = new VisualElement { name = BarName };
        bar.AddToClassList("inv-bar");

        title = new Label { name = TitleName, pickingMode = PickingMode.Ignore };
        title.AddToClassList("inv-label");
        title.AddToClassList("inv-bar-title");

        count = new Label { name = "Items/Inventory/Count", pickingMode = PickingMode.Ignore };
        count.AddToClassList("inv-label");
        count.AddToClassList("inv-bar-count");

        // The field's name is the toggle's name with "Toggle" removed, which gives
        // "Items/Bag/Search".
        search = new TextField { name = SearchToggleName.Replace("Toggle", "") };
        search.value = SearchText;
        search.AddToClassList("inv-search");
        // Every keystroke stores the text in the static SearchText, rebuilds the grid, and raises
        // ViewChanged.
        search.RegisterValueChangedCallback(evt => { SearchText = evt.newValue ?? string.Empty; Rebuild(notifyHiddenSelection: true); ViewChanged?.Invoke(); });
        search.textEdition.hidePlaceholderOnFocus = true;
        // Block key bindings only while actively typing.
        var blocking = false;
        void StopBlocking() { if (!blocking) return; blocking = false; KeyBindManager.ReleaseInput(this, true); }
        search.RegisterCallback<FocusInEvent>(_ => { blocking = true; KeyBindManager.HoldInput(this); });
        search.RegisterCallback<FocusOutEvent>(_ => StopBlocking());
        search.RegisterCallback<DetachFromPanelEvent>(_ => StopBlocking());
        searchToggle = IconButton(SearchToggleName, "items_icon_search", ToggleSearch);
        searchClear = new Button(ClearSearch) { name = SearchClearName, text = "X" };
        searchClear.AddToClassList("inv-button");
        searchClear.AddToClassList("inv-search-clear");

        sortButton = Dropdown("Items/Bag/Sort", OpenSortMenu);
        TrashButton = Dropdown(TrashName, () => TrashRequested?.Invoke());
        ShowTrashButtons(false);
        // The trash button's own layout change triggers the overflow check, because its text width
        // decides the fit.
        TrashButton.RegisterCallback<GeometryChangedEvent>(_ => FitTrashBar());
        expandButton = IconButton("Items/Inventory/ExpandSlot", "items_icon_plus", () => ExpandRequested?.Invoke());
        settingsButton = new Button(OpenSettingsMenu) { name = SettingsName };
        settingsButton.text = "⋯";
        settingsButton.AddToClassList("inv-button");
        settingsButton.AddToClassList("inv-button--icon");

        foreach (var control in new[] { sortButton, TrashButton, searchToggle, searchClear, settingsButton })
        { control.AddToClassList("ll-btn"); control.AddToClassList("ll-v3-button"); }

        // The expand button follows the slot count.
        var capacity = new VisualElement { name = "Items/Bag/Capacity" };
        capacity.AddToClassList("inv-capacity");
        capacity.Add(count);
        capacity.Add(expandButton);
        var barSpacer = new VisualElement { name = "Items/Bag/BarSpacer", pickingMode = PickingMode.Ignore };
        barSpacer.AddToClassList("inv-bar-spacer");
        foreach (var child in new VisualElement[] { title, capacity, barSpacer, search, searchClear, searchToggle, TrashButton, sortButton, settingsButton }) bar.Add(child);
        // A static search left from before reopens the bar in search mode.
        bar.EnableInClassList(SearchClass, SearchText.Length > 0);

        grid = new ScrollView(ScrollViewMode.Vertical) { name = GridName };
        grid.AddToClassList("items-inventory-grid");
        grid.AddToClassList("inv-grid");
        grid.AddToClassList("ll-scroll-v3-body");
        grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        // Always visible, so the scroller never changes the tile budget at a threshold.
        grid.verticalScrollerVisibility = ScrollerVisibility.AlwaysVisible;
        // Scrolling, viewport and content resizes all go through the one scheduled pass, never
        // straight to UpdateItemWindow.
        grid.verticalScroller.valueChanged += _ => ScheduleColumnSpacing();
        grid.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => ScheduleColumnSpacing());
        grid.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => ScheduleColumnSpacing());

        var body = new VisualElement { name = "Items/Bag/Body" };
        body.AddToClassList("inv-bag-body");

        filterRail = new VisualElement { name = FiltersName };
        filterRail.AddToClassList("inv-filters");
        filterHelp = new Label { name = "Items/Bag/FilterHelp", pickingMode = PickingMode.Ignore };
        filterHelp.AddToClassList("inv-filter-help");
        filterHelp.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (evt.oldRect.size != evt.newRect.size) PlaceFilterHelp();
        });
        foreach (var category in Categories)
        {
            var picked = category;
            // A click selects the category and shows its name beside the rail.
            var filter = new Button(() => { SetCategory(picked); ShowFilterHelp(filters[picked], picked); }) { name = FilterPrefix + category };
            filter.AddToClassList("inv-filter");
            var icon = new VisualElement { name = "Icon", pickingMode = PickingMode.Ignore };
            icon.AddToClassList("inv-filter-icon");
            var glyph = FilterIcon(category);
            var baked = list_of_resourcesDB.instance;
            // The resource atlas is tried first, then the cached UI atlas; if both fail,
            // AtlasIcon.SetUi2 gets the glyph name.
            var sprite = baked != null && baked.all_atlas != null ? baked.getSpriteFromAllAtlas(glyph) : null;
            if (sprite == null && baked != null) sprite = baked.getCachedSpriteFromUiAtlas(glyph);
            if (sprite != null) AtlasIcon.Set(icon, sprite, true);
            else AtlasIcon.SetUi2(icon, glyph);
            filter.Add(icon);
            var name = new Label { name = "Name", pickingMode = PickingMode.Ignore };
            name.AddToClassList("inv-label");
            name.AddToClassList("inv-filter-name");
            filter.Add(name);
            var amount = new Label { name = "Count", pickingMode = PickingMode.Ignore };
            amount.AddToClassList("inv-label");
            amount.AddToClassList("inv-filter-count");
            filter.Add(amount);
            filters[category] = filter;
            filterLabels[category] = (name, amount);
            filterRail.Add(filter);
        }
        filterPicker = new Button(OpenFilterPicker) { name = FilterPickerName, text = "⋯", tooltip = L("ui.items.filter.choose", "Choose filters") };
        filterPicker.AddToClassList("inv-filter");
        filterPicker.AddToClassList("inv-filter-picker-button");
        filterRail.Add(filterPicker);
        filterPages = new VisualElement { name = "Items/Bag/FilterPages" };
        filterPages.AddToClassList("inv-filter-pages");
        filterPrevious = new Button(() => ChangeFilterPage(-1)) { name = "Items/Bag/FilterPrevious", text = "‹" };
        filterNext = new Button(() => ChangeFilterPage(1)) { name = "Items/Bag/FilterNext", text = "›" };
        foreach (var button in new[] { filterPrevious, filterNext }) { button.AddToClassList("inv-filter"); button.AddToClassList("inv-filter-page-button"); filterPages.Add(button); }
        filterRail.Add(filterPages);
        // The rail, "All" and the picker all remeasure capacity after layout, because any of them
        // can change the rows that fit.
        filterRail.RegisterCallback<GeometryChangedEvent>(_ => MeasureFilterCapacity());
        filters["All"].RegisterCallback<GeometryChangedEvent>(_ => MeasureFilterCapacity());
        filterPicker.RegisterCallback<GeometryChangedEvent>(_ => MeasureFilterCapacity());
        body.Add(filterRail);

        var main = new VisualElement();
        main.AddToClassList("inv-bag-column");
        main.Add(bar);

        emptyNote = new Label { name = "Items/Bag/EmptyNote", pickingMode = PickingMode.Ignore };
        emptyNote.AddToClassList("inv-label");
        emptyNote.style.whiteSpace = WhiteSpace.Normal;
        emptyNote.style.unityTextAlign = TextAnchor.MiddleCenter;
        emptyNote.style.paddingTop = emptyNote.style.paddingBottom = 16f;
        emptyNote.style.display = DisplayStyle.None;
        main.Add(emptyNote);

        main.Add(grid);
        main.RegisterCallback<GeometryChangedEvent>(_ => ScheduleColumnSpacing());
        body.Add(main);

        Root.Add(body);
        Root.Add(filterHelp);
        Root.RegisterCallback<DetachFromPanelEvent>(_ => HideFilterHelp());
        // Setting Phone rebuilds only if it differs from the starting false. RefreshText always
        // ends with a rebuild, so the grid is filled either way.
        Phone = UiScale.Phone;
        RefreshText();
    }

    /// <summary>
    /// Cancels the pending expiry so an old timer cannot hide a newer help label.
    /// </summary>
    private void HideFilterHelp() { filterHelpExpiry?.Pause(); filterHelpExpiry = null; filterHelp.RemoveFromClassList("is-visible"); }
    private void ShowFilterHelp(Button button, string id)
    {
        HideFilterHelp();
        filterHelpAnchor = button;
        filterHelp.text = CategoryLabel(id);
        filterHelp.AddToClassList("is-visible");
        filterHelp.BringToFront();
        // Placement waits for layout, because the label's size is unknown until its new text is
        // measured. The label hides itself after 700 ms.
        filterHelp.schedule.Execute(PlaceFilterHelp);
        filterHelpExpiry = filterHelp.schedule.Execute(HideFilterHelp).StartingIn(700);
    }
    private void PlaceFilterHelp()
    {
        var parent = filterHelp.parent;
        if (filterHelpAnchor == null || parent == null) return;
        const float gap = FilterHelpGap;
        // Both rectangles are mapped into the label parent's space, which is the frame after
        // BuildToolbar and Root otherwise.
        var rail = parent.WorldToLocal(filterRail.worldBound);
        var button = parent.WorldToLocal(filterHelpAnchor.worldBound);
        var width = filterHelp.layout.width;
        var height = filterHelp.layout.height;
        // Place beside the rail; switch sides and clamp only at a real edge.
        var left = rail.xMax + gap;
        // Goes right of the rail, or to its left when it would pass the parent's right edge. For
        // example, parent width 800, rail edge 100 and label width 120 give left 104.
        if (left + width > parent.layout.width) left = rail.xMin - gap - width;
        filterHelp.style.left = Mathf.Clamp(left, 0f, Mathf.Max(0f, parent.layout.width - width));
        // Aligned with the pressed button's top, clamped to stay inside the parent.
        filterHelp.style.top = Mathf.Clamp(button.y, 0f, Mathf.Max(0f, parent.layout.height - height));
    }

    private void ClearSearch()
    {
        // With the field already empty the clear button closes the search; otherwise setting the
        // value fires the change callback, which rebuilds.
        if (search.value.Length == 0) { ToggleSearch(); return; }
        search.value = string.Empty;
        search.Focus();
    }

    // The All / Materials buttons drive the one grid: its tiles are the bag's items or
    // materials, never both.
    public void SetMaterialsActive(bool active)
    {
        // The cue, the selection clear and SelectionHidden happen only on a real switch between
        // tabs.
        if (materialsActive != active)
        {
            // Only a real tab switch plays its menu cue.
            ObjectHelper.Current?.trigger_SFX_UI("ui_tab");
            // Selections are per tab; a kept highlight from the other tab means nothing here.
            ClearSelection();
            SelectionHidden?.Invoke();
        }
        // The item category is saved only when entering materials, so leaving restores the
        // category the player last had on items.
        if (active && !materialsActive) itemCategory = Category;
        materialsActive = active;
        Category = active ? "Materials" : itemCategory;
        menu.Close();
        HideFilterHelp();
        Rebuild();
        ViewChanged?.Invoke();
    }

    /// <summary>Bag buttons with an atlas glyph.</summary>
    private Button IconButton(string name, string sprite, Action onClick)
    {
        var button = new Button(onClick) { name = name };
        button.AddToClassList("inv-button");
        button.AddToClassList("inv-button--icon");
        var glyph = new VisualElement { pickingMode = PickingMode.Ignore };
        glyph.AddToClassList("inv-button-glyph");
        AtlasIcon.SetUi2(glyph, sprite);
        button.Add(glyph);
        return button;
    }

    /// <summary>
    /// Text-menu buttons; the caller sets their label later.
    /// </summary>
    private Button Dropdown(string name, Action onClick)
    {
        var button = new Button(onClick) { name = name };
        button.AddToClassList("inv-button");
        button.AddToClassList("inv-button--menu");
        return button;
    }

    /// <summary>
    /// Falls back to "Recent" when InventorySort has no key.
    /// </summary>
    private static string CurrentSort => Category == "Best for me" ? "Best for me" : InventorySort.Key ?? "Recent";

    /// <summary>Select any category. Unknown ids are ignored.</summary>
    public void SetCategory(string id)
    {
        // "Materials" goes through SetMaterialsActive. Unknown ids return before any state change.
        if (id == "Materials") { SetMaterialsActive(true); return; }
        if (Array.IndexOf(Categories, id) < 0) return;
        // Leaving materials here skips SetMaterialsActive's clear; instead Rebuild finds the
        // material tile gone and clears the mark.
        materialsActive = false;
        HideFilterHelp();
        menu.Close();
        if (Category != id) ObjectHelper.Current?.trigger_SFX_UI("ui_tab");
        Category = id;
        itemCategory = id;
        Rebuild();
        ViewChanged?.Invoke();
    }

    /// <summary>Select any sort mode. Unknown keys are ignored.</summary>
    public void SetSort(string key)
    {
        // Unknown keys are ignored, so an outside caller cannot store a sort the menu does not
        // offer.
        if (Array.IndexOf(InventorySort.MenuKeys, key) < 0)
        {
            return;
        }
        InventorySort.Choose(key);
        Rebuild();
        ViewChanged?.Invoke();
    }

    /// <summary>Labels only, resolved through the same string lookup the detail panel uses.</summary>
    public void RefreshText()
    {
        title.text = L("ui.items.backpack", "Backpack");
        search.textEdition.placeholder = L("ui.search", "Search") + "...";
        searchToggle.tooltip = L("ui.search", "Search");
        expandButton.tooltip = L("ui.items.expand.title", "Bag slots");
        settingsButton.tooltip = L("ui.items.bag.settings", "Bag settings");
        filterPicker.tooltip = L("ui.items.filter.choose", "Choose filters");
        MenuTooltipHost.Ask(searchToggle, true);
        MenuTooltipHost.Ask(expandButton, true);
        MenuTooltipHost.Ask(settingsButton, true);
        MenuTooltipHost.Ask(filterPicker, true);
        sortButton.text = SortLabel(CurrentSort) + " ▾";

        // Keep an already-open menu truthful when the texts arrive while it is visible.
        if (menu.IsOpen && (menu.Anchor == sortButton || menu.Anchor == filterPicker || menu.Anchor == settingsButton))
        {
            // The menu lives in the feature's panel, so search upward from this bag's own Root.
            for (var ancestor = Root.parent; ancestor != null; ancestor = ancestor.parent)
            {
                // Stops at the first ancestor containing a menu.
                var openMenu = ancestor.Q("Items/Menu");
                if (openMenu != null)
                {
                    if (menu.Anchor == settingsButton)
                    {
                        var choices = SettingsChoices?.Invoke();
                        if (choices != null) foreach (var choice in choices) { var button = openMenu.Q<Button>("Items/Menu/Choice/" + choice.Id); if (button != null) button.text = choice.Label; }
                        foreach (ItemsUiFlags.InventorySize size in Enum.GetValues(typeof(ItemsUiFlags.InventorySize))) { var button = openMenu.Q<Button>("Items/Menu/Choice/Size/" + size); if (button != null) button.text = SlotSizeLabel(size); }
                        break;
                    }
                    var filterMenu = menu.Anchor == filterPicker;
                    foreach (var key in filterMenu ? (IEnumerable<string>)Categories : InventorySort.MenuKeys) { var button = openMenu.Q<Button>("Items/Menu/Choice/" + key); if (button != null) button.text = filterMenu ? CategoryLabel(key) : SortLabel(key); }
                    break;
                }
            }
        }
        // Tiles in the window are updated first, then the presentation is reapplied, then the grid
        // is rebuilt while keeping the selection.
        foreach (var tile in tiles.Values) if (tile.userData is InventoryItem id) { InventoryGridView.UpdateTile(tile, id, fetchItem, isLocked, null); }
        RefreshPresentation();
        Rebuild(notifyHiddenSelection: false);
    }

    /// <summary>Recompute upgrade scores and reapply the tile presentation.</summary>
    public void RefreshPresentation()
    {
        // Scores are recomputed first because the arrow badges read them.
        RefreshUpgradeScores();
        foreach (var tile in tiles.Values)
        {
            InventoryTilePresentation.ApplyFlow(tile, false, false, true, TileIsUpgrade(tile));
        }
        foreach (var tile in materialTiles.Values)
        {
            InventoryTilePresentation.ApplyFlow(tile, false, true, true);
        }
    }

    /// <summary>
    /// Upgrade scores are recomputed by the rebuild, and a selection that no longer passes the
    /// filters is cleared.
    /// </summary>
    public void RefreshUpgradeComparison() => Rebuild(notifyHiddenSelection: true);

    // ---------------------------------------------------------------- data

    /// <summary>Provide the data for the grid.</summary>
    public void Render(List<InventoryItem> bagItems, List<material> bagMaterials, int bagCapacity)
    {
        // Null lists become empty. The used count is taken from the list length, which SetCount
        // can later override.
        items = bagItems ?? new List<InventoryItem>();
        materials = bagMaterials ?? new List<material>();
        capacity = bagCapacity;
        usedSlots = items.Count;
        // New data rebuilds without raising SelectionHidden, so a refresh does not drop the
        // sidebar's pick.
        Rebuild(notifyHiddenSelection: false);
    }

    /// <summary>Update the count without redrawing when only that changed.</summary>
    public void SetCount(int used, int bagCapacity)
    {
        // Only the label changes; empty wells keep the capacity from the last rebuild until the
        // next one.
        capacity = bagCapacity;
        usedSlots = used;
        UpdateCount();
    }

    private void UpdateCount()
    {
        // The materials tab counts what the bag holds, not the gear slots it has spare.
        count.text = materialsActive ? shownMaterialKinds.ToString() : usedSlots + " / " + capacity;
    }

    /// <summary>Mark one item as selected, or clear the mark with null.</summary>
    public void SetSelected(InventoryItem instance)
    {
        // Null clears only the item mark; a material mark stays.
        selectedUniqueID = instance?.itemUniqueID;
        if (instance != null) selectedMaterial = null;
        MarkSelection();
    }

    /// <summary>Mark the materials tab's pick; only meaningful while that tab is shown.</summary>
    public void SetSelectedMaterial(material entry)
    {
        // Null clears only the material mark; an item mark stays.
        selectedMaterial = entry?.Material_name;
        if (entry != null) selectedUniqueID = null;
        MarkSelection();
    }

    /// <summary>Drop any mark.</summary>
    public void ClearSelection()
    {
        selectedUniqueID = null;
        selectedMaterial = null;
        MarkSelection();
    }

    /// <summary>Tile currently rendered for this instance, or null when the filters hide it.</summary>
    public Button TileOf(int itemUniqueID)
    {
        // tiles holds only window tiles, and the parent check also rejects one that has just been
        // detached.
        return tiles.TryGetValue(itemUniqueID, out var tile) && tile.parent != null ? tile : null;
    }

    /// <summary>Tile only when it is attached and lies wholly inside the clipping viewport.</summary>
    public Button WhollyVisibleTileOf(int itemUniqueID)
    {
        var tile = TileOf(itemUniqueID);
        if (tile == null) return null;
        // One point of tolerance absorbs subpixel rounding at the viewport edges. A zero-width
        // tile is still unlaid, so it counts as not visible.
        var viewport = grid.contentViewport.worldBound; var tileBounds = tile.worldBound;
        const float tolerance = 1f;
        return tileBounds.width > 0f && tileBounds.xMin >= viewport.xMin - tolerance && tileBounds.xMax <= viewport.xMax + tolerance && tileBounds.yMin >= viewport.yMin - tolerance && tileBounds.yMax <= viewport.yMax + tolerance ? tile : null;
    }
    public float ScrollY => grid.scrollOffset.y;
    /// <summary>
    /// Recomputes the list from the current category, sort and search instead of returning the
    /// cached filteredItems.
    /// </summary>
    public List<InventoryItem> VisibleItems() => Visible();
    public int ShownIndexOf(int itemUniqueID) => filteredItems.FindIndex(instance => instance.itemUniqueID == itemUniqueID);
    public InventoryItem ShownAt(int index) => index >= 0 && index < filteredItems.Count ? filteredItems[index] : null;
    public void ScrollTo(int itemUniqueID)
    {
        var index = ShownIndexOf(itemUniqueID);
        // Needs a finished window pass, because the column count comes from windowColumns.
        if (index < 0 || windowColumns <= 0) return;
        var rowStride = TileHeight + rowGap;
        // Top of the item's row: for example, index 13 with 5 columns and stride 80 is row 2 at
        // 160.
        var row = (index / windowColumns) * rowStride;
        var visibleHeight = grid.contentViewport.contentRect.height;
        var offset = grid.scrollOffset.y;
        if (float.IsNaN(visibleHeight) || visibleHeight <= 0f) return;
        // Scrolls up to the row's top, or down just far enough to show its bottom. A fully visible
        // row leaves the offset unchanged.
        if (row < offset) offset = row;
        else if (row + rowStride > offset + visibleHeight) offset = row + rowStride - visibleHeight;
        else return;
        grid.scrollOffset = new Vector2(0f, offset);
        // The window is moved at once so the target tile exists before the next layout.
        UpdateItemWindow();
    }
}
