/*
 * Holds static tables that describe the game menu and resolves how each entry looks. Each entry
 * carries a category index from 0 to 4, an icon name, a fallback name, a description and an action
 * that receives the GameMenuController. The helpers read ObjectHelper.Current and
 * list_of_resourcesDB.instance at each call, so results can change with the current game state.
 * When minions are enabled, the helpers show the PetBook entry as minions instead. HeaderIcon
 * turns an id into a sprite by looking in Entries first and then PanelIcons. The ids in
 * PanelHeaders come from both tables, for example "death-title" maps to "Death", which only
 * PanelIcons defines.
 */
using System;
using UnityEngine;

/// <summary>
/// The game menu entries and their presentation.
/// Each entry has an id, a category, an icon, a fallback name, a description
/// and an action that opens it.
/// </summary>
public static class GameMenuCatalog
{
    /// <summary>Icons of the menu categories, in category order.</summary>
    public static readonly string[] CategoryIcons = new[]
    {
        "menu_v3_quests", "menu_v3_mystats", "menu_v3_friendssection",
        "menu_v3_opencosmetics", "menu_v3_configurations"
    };

    /// <summary>
    /// Icon names for entries that other code refers to directly, kept as constants so callers
    /// don't have to search Entries.
    /// </summary>
    public const string InventoryIcon = "menu_v3_openbag";
    public const string CraftingIcon = "menu_v3_crafting";
    public const string QuestsIcon = "menu_v3_quests";
    /// <summary>
    /// Unlike the menu_v3 names, this name is looked up among the pet UI sprites by MinionSprite,
    /// not in the menu atlases.
    /// </summary>
    public const string MinionIcon = "ui_pet_505";

    /// <summary>
    /// Returns false only for "PetMenuMinimap". Every other string returns true, including ids that
    /// have no entry in Entries.
    /// </summary>
    public static bool InMenu(string id)
    {
        return id != "PetMenuMinimap";
    }

    /// <summary>
    /// Decides whether the PetBook entry stands for minions. Every other id gives false, and so
    /// does a null ObjectHelper.Current, which makes the PetBook entry fall back to plain pets.
    /// </summary>
    internal static bool IsMinionDestination(string id)
    {
        ObjectHelper helper = ObjectHelper.Current;
        return id == "PetBook" && helper != null && helper.MinionsEnabled;
    }

    /// <summary>
    /// Swaps the icon only in the minion case. For example, ("PetBook", "menu_v3_petmenuminimap")
    /// gives "ui_pet_505" when minions are enabled and returns the passed icon unchanged otherwise.
    /// </summary>
    internal static string DestinationIcon(string id, string icon)
    {
        return IsMinionDestination(id) ? MinionIcon : icon;
    }

    /// <summary>
    /// Returns null when the resource database is missing or has no pet sprites under MinionIcon.
    /// Otherwise it returns element 0 of what the database returns.
    /// </summary>
    public static Sprite MinionSprite()
    {
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        return db?.get_pet_ui_sprites(MinionIcon)?[0];
    }

    /// <summary>
    /// Uses the same minion test as DestinationIcon, so the PetBook name and icon always switch
    /// together.
    /// </summary>
    internal static string DestinationName(string id, string fallback)
    {
        // The regular key is built from the id. For example, "Skills" gives
        // "ui.game_menu.Skills.name", with the entry's fallback ("Skills") passed along. The
        // minion case uses a fixed key with "Minions" as its fallback.
        return IsMinionDestination(id)
            ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.title", "Minions")
            : ArmoryLocalizationHelper.LocalizeWithFallback("ui.game_menu." + id + ".name", fallback);
    }

    /// <summary>
    /// Every id in this table is unique, so the first match in HeaderIcon's scan is the only match.
    /// The category values 0–4 match the five CategoryIcons positions. Some entries share an icon,
    /// such as Crafting and PotionInfusion. Actions that use FindDestination&lt;T&gt;()?. do
    /// nothing when that destination is not found.
    /// </summary>
    public static readonly (string id, int category, string icon, string fallback, string description,
        Action<GameMenuController> open)[] Entries =
    {
        ("MyStats", 1, "menu_v3_mystats", "Character", "Stats, points and training",
            c => PlayerStatsPanelController.Open()),
        ("Difficulty", 0, "menu_v3_difficulty", "Tier progression", "Choose your challenge",
            c => c.OpenDifficulty()),
        ("Achivements", 0, "menu_v3_achivements", "Achievements", "Track milestones and rewards",
            c => ObjectHelper.Current.AchievementPanelController.Toggle()),
        ("OpenBag", 1, "menu_v3_openbag", "Inventory", "Equipment and materials",
            c => c.OpenItems()),
        ("Skills", 1, "menu_v3_skills", "Skills", "Choose skills and modifiers",
            c => SkillsPanelController.OpenScreen()),
        ("Professions", 1, "menu_v3_professions", "Professions", "Levels, XP and how they work",
            c => ProfessionsPanelController.Open()),
        ("ClassChange", 1, "menu_v3_classchange", "Classes", "Choose your combat style",
            c => ObjectHelper.Current.show_class_change_section()),
        ("Quests", 0, "menu_v3_quests", "Quests", "Review your current objectives",
            c => ObjectHelper.Current.populate_current_quests()),
        ("Armory", 1, "menu_v3_armory", "Armory", "Manage your equipment builds",
            c => c.FindDestination<ArmoryPanelController>()?.Toggle()),
        ("Crafting", 0, "menu_v3_crafting", "Crafting", "Browse recipes and craft items",
            c => c.FindDestination<CraftingController>()?.Open()),
        ("PotionInfusion", 0, "menu_v3_crafting", "Potion infusion", "Improve potions with materials",
            c => ObjectHelper.Current.OpenPotionInfusionPanel()),
        ("fish", 0, "menu_v3_fish", "Fishing Book", "Discover fish and collections",
            c => ObjectHelper.Current.ToggleFishBook()),
        ("Bestiary", 0, "statistics_monsters", "Bestiary", "Monsters, drops and where to find them",
            c => BestiaryWindowController.Open(ObjectHelper.Current)),
        ("DailyRewards", 0, "menu_v3_dailyrewards", "Daily rewards", "Check your login rewards",
            c => ObjectHelper.Current.DailyLoginUI.Toggle()),
        ("ActiveEvents", 0, "menu_v3_activeevents", "Active Events", "Server event bonuses",
            c => c.OpenActiveEvents()),
        ("MapBosses", 0, "menu_v3_activeevents", "Map bosses", "Track the map boss fights",
            c => c.OpenHudPanel("map-events")),
        ("FriendsSection", 2, "menu_v3_friendssection", "Friends", "Find friends and party up",
            c => c.FindDestination<showfriends>()?.showFriendsSection()),
        ("MyGuild", 2, "menu_v3_myguild", "My Guild", "Members, buffs and guild progress",
            c => ObjectHelper.Current.OpenGuildPanelEntry()),
        ("Mailbox", 2, "menu_v3_mailbox", "Mailbox", "Read and send player mail",
            c => MailboxController.Open()),
        ("ChatBtn", 2, "menu_v3_chatbtn", "Chat", "Talk to players and your guild",
            c => ObjectHelper.Current._s_chat(true)),
        ("Leaderboards", 2, "menu_v3_leaderboards", "Leaderboards", "See the top players",
            c => c.FindDestination<AOOlinksOfIntereset>()
                ?.openURL("https://game.example/actions.php?action=leaderboards&by=Richest")),
        ("PvPInstance", 2, "menu_v3_pvpinstance", "Arena", "Open competitive battles",
            c => ObjectHelper.Current.IRC_commands.IRCCommand("/arena")),
        ("OpenCosmetics", 3, "menu_v3_opencosmetics", "Pet shop", "Open the pet shop",
            c => ObjectHelper.Current.IAP_store_class.OpenPetsShop()),
        ("SkinBook", 3, "menu_v3_skinbook", "Skin collection", "Browse and manage your looks",
            c => c.FindDestination<SkinBookPanelController>()?.Toggle()),
        ("PetBook", 3, "menu_v3_petmenuminimap", "Pets", "View and summon your owned pets",
            c =>
            {
                // Reads the helper again at click time, so the check reflects the current state
                // rather than the state when the menu was built.
                ObjectHelper helper = ObjectHelper.Current;
                // This is the same condition IsMinionDestination uses, so the window that opens
                // agrees with the minion icon and name shown for this entry.
                if (helper != null && helper.MinionsEnabled)
                {
                    // Opens the minion window in place of the pet book whenever minions are
                    // enabled.
                    MinionWindowController.TryOpen(helper, false);
                }
                else
                {
                    // This branch also runs when helper is null, and the null helper is passed
                    // through to PetBookController.TryOpen.
                    PetBookController.TryOpen(helper);
                }
            }),
        ("PetMenuMinimap", 3, "menu_v3_petmenuminimap", "My pets", "Manage your companions",
            c => ObjectHelper.Current.TogglePetList()),
        ("Titles", 3, "menu_v3_titles", "Titles", "Choose your displayed title",
            c => ObjectHelper.Current.TitlesPanelController.Toggle()),
        ("OpenPremiumShop", 3, "menu_v3_openpremiumshop", "Premium shop", "Browse premium offers",
            c => ObjectHelper.Current.IAPmanager.OpenPremiumShop()),
        ("GemStore", 3, "menu_v3_gemstore", "Buy gems", "Open gem purchase options",
            c => ObjectHelper.Current.OpenGemShop()),
        ("AccountNickname", 4, "menu_v3_accountnickname", "Nickname", "Change your character nickname",
            c => c.OpenAccount("AccountNickname")),
        ("AccountSwitchHero", 4, "menu_v3_classchange", "Switch hero", "Choose your hero without signing out",
            c => c.OpenAccount("AccountSwitchHero")),
        ("AccountServer", 4, "menu_v3_accountserver", "Change server", "Choose a server",
            c => c.OpenAccount("AccountServer")),
        ("MyAccount", 4, "menu_v3_myaccount", "Account", "Account and server information",
            c => ObjectHelper.Current.load_news_and_server_Data()),
        ("Configurations", 4, "menu_v3_configurations", "Settings", "Adjust game preferences",
            c => c.OpenSettings()),
        ("Music", 4, "menu_v3_configurations", "Music", "Songs, albums and the artist",
            c => MusicPlayerWindowController.Open()),
        ("InfoBtn", 4, "menu_v3_infobtn", "Game guide", "Read information about Cyrolin",
            c => c.FindDestination<AOOlinksOfIntereset>()?.OpenGuide()),
        ("Unstuck", 4, "menu_v3_accountserver", "Unstuck", "Move your hero to a safe spot if you are stuck",
            c => SharedPopupController.Show(ObjectHelper.Current, () => new SharedPopupController.Content
            {
                Title = ArmoryLocalizationHelper.LocalizeWithFallback("ui.unstuck.title", "Unstuck"),
                Message = ArmoryLocalizationHelper.LocalizeWithFallback("ui.unstuck.message",
                    "Move your hero to a safe spot? You cannot move for 2 minutes. " +
                    "A player attack or death cancels it."),
                ConfirmFirst = true
            }, () => ObjectHelper.Current.IRC_commands.IRCCommand("/unstuck"))),
    };

    // Atlas icons for panels that are not menu entries.
    public static readonly (string id, string icon)[] PanelIcons =
    {
        ("Fishing", "menu_v3_fish"),
        ("Death", "menu_v3_mystats"),
        ("Inspection", "menu_v3_mystats"),
        ("BuildViewer", "menu_v3_mystats"),
    };

    /// <summary>Sprite for the menu entry or panel menuId, or null when none is registered.</summary>
    public static Sprite HeaderIcon(string menuId)
    {
        // Checks for the resource database before any lookup, because all three atlas lookups
        // below go through it.
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null) return null;

        // Remains null until one of the two tables supplies an icon for menuId.
        string icon = null;
        // Searches menu entries first, so an id that appeared in both tables would take its icon
        // from Entries.
        foreach (var entry in Entries)
        {
            // Compares with ==, which is ordinal and case-sensitive. "Fishing" does not match the
            // entry "fish".
            if (entry.id == menuId) { icon = entry.icon; break; }
        }
        // Reached for ids such as "Death" or "Fishing", which are header-only panels and have no
        // menu entry.
        if (icon == null)
        {
            // Panel ids resolve to menu_v3 icons too. For example, "Death", "Inspection" and
            // "BuildViewer" all use the stats icon.
            foreach (var pair in PanelIcons)
            {
                if (pair.id == menuId) { icon = pair.icon; break; }
            }
        }
        // An id found in neither table, such as "Vendor", returns null without touching any atlas.
        if (icon == null) return null;

        // Skips the main atlas lookup when all_atlas has not been loaded, instead of calling into
        // an atlas that is missing.
        Sprite sprite = db.all_atlas == null ? null : db.getSpriteFromAllAtlas(icon);
        // Falls through the cached UI atlas and then the second UI atlas, and returns the first
        // non-null sprite. Null is returned only when all three miss.
        return sprite ?? db.getCachedSpriteFromUiAtlas(icon) ?? db.getCachedSpriteFromUi2Atlas(icon);
    }

    // Window headers keyed by element name, each with the menu entry or panel id
    // whose icon it shows and an optional header style.
    public static readonly (string selector, string menuId, string scope, bool descendant)[] PanelHeaders =
    {
        ("difficulty-title", "Difficulty", "", false),
        ("locale-achievements-0", "Achivements", "", false),
        ("Items/Title", "OpenBag", "", false),
        ("Bestiary/Title", "Bestiary", "", false),
        ("skills-title", "Skills", "", false),
        ("armory-title", "Armory", "", false),
        ("potion-infusion-title", "PotionInfusion", "", true),
        ("dailylogin-title", "DailyRewards", "", true),
        ("ActiveEvents/Title", "ActiveEvents", "", false),
        ("guild-panel-title", "MyGuild", "", false),
        ("mail-title", "Mailbox", "", false),
        ("chat-title", "ChatBtn", "", false),
        ("pets-title", "OpenCosmetics", "", false),
        ("pets-book-title", "PetBook", "", false),
        ("panel-title", "SkinBook", "skinbook-header", false),
        ("titles-header-label", "Titles", "", false),
        ("shop-header-label", "Titles", "", false),
        ("shop-title", "OpenPremiumShop", "", false),
        ("nickname-title", "AccountNickname", "", false),
        ("server-switch-title", "AccountServer", "", true),
        ("settings-title", "Configurations", "settings", true),
        ("guide-title", "InfoBtn", "", false),
        ("vendor-title", "OpenBag", "", false),
        ("trade-title", "OpenBag", "trade-header", true),
        ("tp-title", "OpenBag", "", true),
        ("eu-title", "Crafting", "eu-header", true),
        ("temper-title", "Crafting", "", false),
        ("fishing-title", "Fishing", "", true),
        ("tutorial-title", "InfoBtn", "", true),
        ("friends-title", "FriendsSection", "", false),
        ("fishbook-title", "fish", "", true),
        ("prof-title", "Professions", "", false),
        ("lb-title", "Leaderboards", "", false),
        ("gem-shop-title", "GemStore", "", true),
        ("strikes-title", "Configurations", "", false),
        ("death-title", "Death", "", false),
    };
}
