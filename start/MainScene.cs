// 0_mainScene: the builder the engine calls to load it. It creates the scene's GameObjects with the game's own
// components and sets the fields the scene would hold; the endpoints point at the stand-in servers. The maps are
// in the build too, with no builder: they load empty.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.SimpleLocalization;
using Cyrolin.UI.Hud;
using kcp2k;
using Mirror;
using Pathfinding;
using StandIn;
using StandIn.Servers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.U2D;
using UnityEngine.UIElements;

public static class MainScene
{
    public const string Name = "0_mainScene";

    public sealed class Endpoints
    {
        public string Content, Account;
        public int ChatPort;
    }

    public static void Register(Endpoints endpoints, GameObject playerPrefab, List<GameObject> spawnPrefabs)
    {
        Engine.RegisterScene(Name, () => Build(endpoints, playerPrefab, spawnPrefabs));
        foreach (ZoneBox zone in ZoneExits.Zones) Engine.RegisterScene(zone.Scene, null);
    }

    // A view of Resources/Views, as a serialized VisualTreeAsset field holds it.
    public static VisualTreeAsset View(string name) => Resources.Load<VisualTreeAsset>("Views/" + name);

    static void Build(Endpoints endpoints, GameObject playerPrefab, List<GameObject> spawnPrefabs)
    {
        PanelSettings panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
        panelSettings.name = "Panel settings";

        var offlineCamera = new GameObject("OfflineCamera");
        offlineCamera.AddComponent<Camera>().orthographic = true;
        offlineCamera.AddComponent<AudioListener>();

        var eventSystem = new GameObject("EventSystem");
        eventSystem.AddComponent<EventSystem>();
        eventSystem.AddComponent<StandaloneInputModule>();
        eventSystem.AddComponent<EventSystemManager>();

        var lootManager = new GameObject("LootManager");
        var items = lootManager.AddComponent<ItemDatabase>();

        var astar = new GameObject("A*");
        astar.AddComponent<AstarPath>();
        var gridMover = astar.AddComponent<ProceduralGridMover>();

        var go = new GameObject("ObjectHelper") { tag = "clientconfig" };
        var helper = go.AddComponent<ObjectHelper>();
        helper.ConnectTo = ObjectHelper.connection_type.localhost;
        helper._endpoint_base = endpoints.Content;
        helper._endpoint_LoginServer = endpoints.Account;
        helper._endpoint_LocalsURL = endpoints.Content + "/dl/locals/live.csv";
        helper._endpoint_ClientSettings = endpoints.Content + "/dl/client_settings/live.yaml";
        helper._endpoint_IAPshop = endpoints.Content + "/shop";
        Set(helper, "menuPanelTemplate", panelSettings);
        helper.Camera_mainScreen = offlineCamera;
        helper.ItemDatabase = items;
        helper.Astar_object = astar;
        helper.ProceduralGridMover = gridMover;
        helper.CraftingLayout = View("CraftingLayout");
        helper.GameReferences = WorldPrefabs.References;
        Engine.AddResource("GameReferences", helper.GameReferences);
        go.AddComponent<HudRuntimeController>().documentAsset = View("HudDocument");
        var popups = go.AddComponent<SharedPopupController>();
        popups.Layout = View("SharedPopupLayout");
        popups.SharedSettings = panelSettings;
        var links = go.AddComponent<AOOlinksOfIntereset>();
        links.LeaderboardLayout = View("LeaderboardLayout");
        links.GameGuideLayout = View("GameGuideLayout");
        go.AddComponent<RegisterAccount>().ObjectHelper = helper;
        go.AddComponent<ServerLogin>().ObjectHelper = helper;
        helper.ServerManager = go.AddComponent<ServerManager>();
        helper.LocalizationSync = go.AddComponent<LocalizationSync>();
        helper.Translations = go.AddComponent<Translations>();
        helper.LoginCenterGoogle = go.AddComponent<LoginCenterGoogle>();
        helper.LoginCenterGoogle.ObjectHelper = helper;
        helper.Inventory = go.AddComponent<Inventory>();
        helper.Inventory.ObjectHelper = helper;
        helper.NotificationHandler = go.AddComponent<UIWarningsHandlers>();
        helper.NotificationHandler.ObjectHelper = helper;
        helper.list_of_resourcesDB = go.AddComponent<list_of_resourcesDB>();
        // The atlases hold no art here, only blank sprites under the names the HUD draws by (it stops without
        // them); every other sprite lookup finds none.
        foreach (FieldInfo field in typeof(list_of_resourcesDB).GetFields())
            if (field.FieldType == typeof(SpriteAtlas)) field.SetValue(helper.list_of_resourcesDB, new SpriteAtlas());
        helper.list_of_resourcesDB.ui2_atlas = Blank(HudArt.Concat(GameMenuCatalog.CategoryIcons)
            .Concat(GameMenuCatalog.Entries.Select(entry => entry.icon)).Concat(InspectionArt).Concat(PodiumArt));
        helper.list_of_resourcesDB.all_atlas = Blank(HudItemArt);
        // The pet shop and pet book stop without their first tab's pet thumbnail, the HUD menu without the minions one.
        helper.list_of_resourcesDB.pet_thumbnails_atlas = Blank(new[] { "516_0", "505_0" });
        helper.SpriteManager = go.AddComponent<SpriteManager>();
        helper.UserConfigs = go.AddComponent<UserConfigs>();
        helper.UserConfigs.ObjectHelper = helper;
        helper.UserConfigs.SettingsLayout = View("SettingsLayout");
        helper.variables_puller = go.AddComponent<variables_puller>();
        helper.variables_puller.ObjectHelper = helper;
        helper.enchantsDB = go.AddComponent<enchantsDB>();
        helper.skillDB = go.AddComponent<skillDB>();
        helper.rewardDatabase = go.AddComponent<rewardDatabase>();
        helper.QuestsCenter = go.AddComponent<QuestsCenter>();
        helper.IAPmanager = go.AddComponent<IAPmanager>();
        helper.IAPmanager.ObjectHelper = helper;
        helper.IAPmanager.ShopLayout = View("ShopLayout");
        helper.IAPmanager.GemShopLayout = View("GemShopLayout");
        helper.craftingRecipesDatabase = go.AddComponent<craftingRecipesDatabase>();

        // The audio catalog asset (AudioCatalog.Loaded once enabled): the music playlist and one album of songs whose
        // audio is a blank placeholder, the theme in the game and the others to download from the content server.
        var audio = ScriptableObject.CreateInstance<AudioCatalog>();
        var theme = new AudioCatalog.MusicTrack { id = "cyrolin/theme", title = "Cyrolin Theme", album = "cyrolin", seconds = 60,
            bundled = true, officialTheme = true, clip = AudioClip.Create("cyrolin/theme", 60 * 22050, 1, 22050, false),
            maps = new[] { MusicLibrary.TitleSlot, "39_starting_zone" } };
        audio.playlists = new[] { new AudioCatalog.MusicPlaylist { name = MusicLibrary.NormalPlaylist, tracks = new[] { theme.clip } } };
        audio.albums = new[] { new AudioCatalog.MusicAlbum { id = "cyrolin", title = "Cyrolin" } };
        audio.music = new[] { theme, Download("cyrolin/meadow_road", "Meadow Road"), Download("cyrolin/harbor_lights", "Harbor Lights") };

        var chat = new GameObject("Chat");
        chat.transform.SetParent(go.transform, false);
        helper.IRC_engine = chat.AddComponent<IRC_engine>();
        helper.IRC_engine.ObjectHelper = helper;
        helper.IRC_engine.ircURL = "127.0.0.1";
        helper.IRC_engine.serverPort = endpoints.ChatPort;
        helper.IRC_poller = chat.AddComponent<IRC_poller>();
        helper.IRC_UI = chat.AddComponent<IRC_UI>();
        helper.IRC_UI.ChatLayout = View("ChatLayout");
        helper.IRC_commands = chat.AddComponent<IRC_commands>();
        helper.IRC_commands.IRC_engine = helper.IRC_engine;
        helper.IRC_commands.IRC_UI = helper.IRC_UI;
        helper.IRC_commands.IRC_poller = helper.IRC_poller;

        var network = new GameObject("NetworkManager");
        network.AddComponent<TelepathyTransport>();
        network.AddComponent<KcpTransport>();
        var manager = network.AddComponent<ServerNetworkManager>();
        manager.ObjectHelper = helper;
        manager.playerPrefab = playerPrefab;
        manager.spawnPrefabs = spawnPrefabs;

        var frontDoor = new GameObject("FrontDoor").AddComponent<FrontDoorController>();
        frontDoor.Owner = helper;
        frontDoor.Layout = View("FrontDoorLayout");
        frontDoor.SharedSettings = panelSettings;

        var friends = go.AddComponent<showfriends>();
        friends.FriendsLayout = View("FriendsLayout");
        friends.ObjectHelper = helper;

        // The guild panel's art atlas (Addressables "guild-panel-art") holds no art here.
        Engine.AddResource("guild-panel-art", new SpriteAtlas());
        GameObject guildPanel = Document("GuildPanel", panelSettings, View("GuildPanel"), true).gameObject;
        // The panel's tabs are components beside it.
        guildPanel.AddComponent<GuildDashboardTab>();
        guildPanel.AddComponent<GuildMemberListTab>();
        guildPanel.AddComponent<GuildBuffsTab>();
        guildPanel.AddComponent<GuildDonationsTab>();
        guildPanel.AddComponent<GuildStatisticsTab>();
        guildPanel.AddComponent<GuildAchievementsTab>();
        guildPanel.AddComponent<GuildActionsTab>();
        guildPanel.AddComponent<GuildHonorTab>();
        guildPanel.AddComponent<GuildModPanelTab>();
        guildPanel.AddComponent<GuildLogsTab>();
        guildPanel.AddComponent<GuildRecentDeathsTab>();
        helper.GuildPanelController = guildPanel.AddComponent<GuildPanelController>();

        var keybinds = new GameObject("Keybinds").AddComponent<KeybindSystemSetup>();
        keybinds.GetComponent<UIDocument>().panelSettings = panelSettings;
        Set(keybinds, "keybindSettingsAsset", View("KeybindSettings"));

        Window<ArenaPanelController>("Arena panel", panelSettings, "_panelAsset", "ArenaPanel").gameObject.AddComponent<ArenaClientProtocol>();
        Window<ArenaMatchFoundOverlay>("Arena match found", panelSettings, "_overlayAsset", "ArenaMatchFound");
        Window<ArenaReadyOverlay>("Arena ready", panelSettings, "_overlayAsset", "ArenaReady");
        Window<ArenaHUDController>("Arena HUD", panelSettings, "_hudAsset", "ArenaHud");

        // The hero's own windows. Achievements and their notices share one document; titles, the title shop
        // and the skin book wait inactive until opened.
        UIDocument achievements = Document("Achievements", panelSettings, null, true);
        helper.AchievementPanelController = achievements.gameObject.AddComponent<AchievementPanelController>();
        Set(helper.AchievementPanelController, "uiDocument", achievements);
        Set(helper.AchievementPanelController, "achievementPanelAsset", View("AchievementPanel"));
        helper.AchievementNotificationController = achievements.gameObject.AddComponent<AchievementNotificationController>();
        Set(helper.AchievementNotificationController, "uiDocument", achievements);
        helper.DailyLoginUI = Document("Daily login", panelSettings, null, true).gameObject.AddComponent<DailyLoginUIController>();
        helper.DailyLoginUI.dailyLoginAsset = View("DailyLoginLayout");
        helper.tutorialPopup = Document("Tutorial", panelSettings, null, true).gameObject.AddComponent<TutorialPopupController>();
        helper.tutorialPopup.tutorialPopupAsset = View("TutorialPopup");
        UIDocument titles = Document("Titles", panelSettings, View("TitlesPanel"), false);
        helper.TitlesPanelController = titles.gameObject.AddComponent<TitlesPanelController>();
        helper.TitlesPanelController.uiDocument = titles;
        helper.TitlesPanelController.ObjectHelper = helper;
        UIDocument titleShop = Document("Title shop", panelSettings, View("TitleShop"), false);
        helper.TitleShopController = titleShop.gameObject.AddComponent<TitleShopController>();
        helper.TitleShopController.uiDocument = titleShop;
        UIDocument skinBook = Document("Skin book", panelSettings, View("SkinBookPanel"), false);
        var skins = skinBook.gameObject.AddComponent<SkinBookPanelController>();
        Set(skins, "_uiDocument", skinBook);
        Set(skins, "_objectHelper", helper);
        Document("Build viewer", panelSettings, View("BuildViewer"), true).gameObject.AddComponent<BuildViewerController>();
        UIDocument armory = Document("Armory", panelSettings, View("ArmoryPanel"), false);
        var armoryPanel = armory.gameObject.AddComponent<ArmoryPanelController>();
        Set(armoryPanel, "_uiDocument", armory);
        Set(armoryPanel, "_objectHelper", helper);

        // Crafting side windows: the pet shop and pet book source, potion infusion, the fish book and the fishing
        // game (those two take their view before they wake).
        helper.IAP_store_class = go.AddComponent<IAP_store>();
        helper.IAP_store_class.PetsShopLayout = View("PetsShopLayout");
        Set(helper.IAP_store_class, "ObjectHelper", helper);
        helper.PotionInfusionPanelController = Document("Potion infusion", panelSettings, View("PotionInfusionPanel"), true)
            .gameObject.AddComponent<PotionInfusionPanelController>();
        UIDocument fishBook = Document("Fish book", panelSettings, null, false);
        helper.FishBookUIController = fishBook.gameObject.AddComponent<FishBookUIController>();
        Set(helper.FishBookUIController, "fishBookAsset", View("FishBook"));
        fishBook.gameObject.SetActive(true);
        UIDocument fishing = Document("Fishing", panelSettings, null, false);
        helper.FishingMinigameController = fishing.gameObject.AddComponent<FishingMinigameController>();
        Set(helper.FishingMinigameController, "fishingAsset", View("FishingMinigame"));
        fishing.gameObject.SetActive(true);
        // The tempering window waits hidden on its own document; the tempering NPC opens it.
        Document("Tempering", panelSettings, View("TemperingPanel"), true).gameObject.AddComponent<TemperingPanelController>();
    }

    // A song to download: the content server's file for it, named with its length, size and hash.
    static AudioCatalog.MusicTrack Download(string id, string title)
    {
        string file = id + ".wav";
        byte[] data = ContentServer.MusicFile(file);
        return new AudioCatalog.MusicTrack { id = id, title = title, album = "cyrolin", file = file,
            seconds = ContentServer.MusicSeconds[file], bytes = data.Length, sha256 = ContentServer.Sha256(data) };
    }

    // The HUD's art: the UI atlas names, and the item atlas names its "item:" keys read.
    static readonly string[] HudArt =
    {
        "hud_v3_status", "hud_v3_vip", "hud_v3_gold", "hud_v3_frame", "hud_v3_ring", "hud_v3_knob", "hud_v3_panel",
        "hud_v3_menu", "hud_v3_crown", "hud_v3_swap", "hud_v3_target", "hud_v3_loot", "hud_v3_skull_hunt",
        "hud_v3_skull_passive", "hud_v3_skull_pk", "stat_player_level", "stat_rebirth_count", "bug_report_v3",
        "inventory_pilot_lock", "emote_v3_wave", "emote_v3_cheer", "emote_v3_sit", "emote_v3_coward",
        "emote_v3_fakedeath", "emote_v3_comeatme", "emote_v3_teabag",
    };
    // The inspection window stops without its frame art, its action icons and the stat icons of its rows.
    static IEnumerable<string> InspectionArt =>
        new[] { "panel", "corner", "mannequin", "whisper", "friend", "party", "trade", "guild" }
            .Select(name => "inspection_pilot_" + name)
            .Concat(System.Enum.GetValues<PlayerStatKey>().Select(StatIconCatalog.Player).Where(icon => icon != null));
    // The leaderboards' podium places hide without their banners.
    static IEnumerable<string> PodiumArt => Enumerable.Range(1, 3).Select(place => "leaderboard_banner_" + place);
    static readonly string[] HudItemArt = { "2701", "2801", "7701", "aurora_orb" };

    // An atlas of blank sprites under the given names.
    public static SpriteAtlas Blank(IEnumerable<string> names) => new SpriteAtlas(names.Distinct().Select(name =>
    {
        Sprite sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        sprite.name = name;
        return sprite;
    }));

    // A window on its own document: the controller's _uiDocument and the view it clones into it.
    static T Window<T>(string name, PanelSettings settings, string viewField, string view) where T : MonoBehaviour
    {
        UIDocument document = Document(name, settings, null, true);
        var window = document.gameObject.AddComponent<T>();
        Set(window, "_uiDocument", document);
        Set(window, viewField, View(view));
        return window;
    }

    // A scene object with a document on the shared panel settings, showing that view (none: the controller
    // clones its own).
    static UIDocument Document(string name, PanelSettings settings, VisualTreeAsset view, bool active)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        var document = go.AddComponent<UIDocument>();
        document.panelSettings = settings;
        document.visualTreeAsset = view;
        return document;
    }

    // A private serialized field.
    public static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
}
