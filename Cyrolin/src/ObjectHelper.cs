/*
 * Holds the client's shared scene references, endpoint settings and session state, and drives the
 * nickname-change screen as a state machine whose flags the UI reads back through properties. A
 * nickname request moves from agreement to input, confirmation and submission, then ends through
 * ReceiveNicknameResult or a timeout, and all of this state resets whenever the local player
 * object changes. Awake publishes the instance as Current, wires back-references and copies live
 * endpoints, while Start installs UI controllers and begins the downloads. Login attempts are
 * numbered by a generation counter so that a cancel invalidates every older attempt at once.
 * Camera helpers and upgrade stat curves sit alongside this state.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using Mirror;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using Firebase.Auth;

public partial class ObjectHelper : MonoBehaviour
{
    #region Nickname Screen State

    /// <summary>
    /// The local player object that the nickname state below belongs to; when LocalPlayerObject
    /// differs, EnforceNicknameGate wipes the state and adopts the new object.
    /// </summary>
    GameObject _nicknamePlayer;
    /// <summary>
    /// True for the first-time nickname flow, where the screen cannot be closed until a name is
    /// accepted and NextNickname then leads on to class selection.
    /// </summary>
    bool _nicknameInitial;
    /// <summary>
    /// Set only by an accepted server reply and cleared only when the local player changes.
    /// </summary>
    bool _nicknameAccepted;
    /// <summary>
    /// Values formatted into the localized reply text; null means the template is shown as it is.
    /// </summary>
    object[] _nicknameReplyArguments;
    public bool NicknameOpen { get; private set; }
    public bool NicknameInitial => _nicknameInitial;
    public bool NicknameAgreed { get; private set; }
    public string NicknameReply
    {
        get
        {
            // With no reply key the property yields an empty string. Otherwise the key is
            // localized, and a missing key falls back to built-in English for the timeout key or
            // to the raw key itself. An accepted reply, for example, stores "ui.nickname.saved"
            // with the server message as its one format argument.
            if (_nicknameReplyKey.Length == 0) return "";
            string template;
            try
            {
                template = Assets.SimpleLocalization.LocalizationManager.Localize(_nicknameReplyKey);
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                template = _nicknameReplyKey == NicknameTimeoutKey
                    ? "The server did not answer. Try again."
                    : _nicknameReplyKey;
            }
            return _nicknameReplyArguments != null ? string.Format(template, _nicknameReplyArguments) : template;
        }
    }
    public bool NicknameConfirmationOpen { get; private set; }
    /// <summary>
    /// Zero when there is no local player object or it has no PlayerAccountInfo, which also keeps
    /// CanSaveNickname false.
    /// </summary>
    public int NicknameCredits => LocalPlayerObject != null ? LocalPlayerObject.GetComponent<PlayerAccountInfo>()?.PlayerNickChangesAvail ?? 0 : 0;
    /// <summary>
    /// The gate holds only while the first-time flow is unfinished and the state still belongs to
    /// the current, non-null local player object.
    /// </summary>
    public bool NicknameGateActive => _nicknameInitial && !_nicknameAccepted && LocalPlayerObject == _nicknamePlayer && _nicknamePlayer != null;
    public bool NicknameRequestPending { get; private set; }
    public bool NicknameRequestFailed { get; private set; }
    /// <summary>
    /// Every flag must line up, so a pending request, an open confirmation, no credits, an invalid
    /// name or an active retry block each disable saving.
    /// </summary>
    public bool CanSaveNickname => NicknameOpen && NicknameAgreed && !NicknameRequestPending && !NicknameConfirmationOpen && NicknameCredits > 0 && IsValidNickname(NicknameInput) && !NicknameRetryBlocked;
    /// <summary>
    /// Seconds to wait for the server's nickname reply before ExpireNicknameRequest marks the
    /// request as failed.
    /// </summary>
    public const float NicknameReplyWaitSeconds = 10f;
    const string NicknameTimeoutKey = "ui.nickname.timeout";
    /// <summary>
    /// Zero means no deadline is armed.
    /// </summary>
    float _nicknameDeadline;
    bool _nicknameTimedOut;
    /// <summary>
    /// After a timeout, saving stays blocked for this long unless a late reply clears the block
    /// first.
    /// </summary>
    public const float NicknameRetryBlockSeconds = 20f;
    float _nicknameRetryBlockedUntil;
    /// <summary>
    /// A stored value of zero means no block is in place.
    /// </summary>
    internal bool NicknameRetryBlocked => _nicknameRetryBlockedUntil > 0f && NicknameNow < _nicknameRetryBlockedUntil;
    internal bool NicknameReplyExpired => NicknameRequestPending && _nicknameDeadline > 0f && NicknameNow >= _nicknameDeadline;
    /// <summary>
    /// Unscaled time, so a paused or slowed timeScale does not stretch the reply wait or the retry
    /// block.
    /// </summary>
    float NicknameNow => Time.unscaledTime;
    public void show_nickname_change(bool is_tutorial)
    {
        // Runs first so that state left over from another player object is wiped before the flags
        // below are derived from it.
        EnforceNicknameGate();
        // Besides an active gate, a player at exactly 1000 EXP who has not yet been accepted also
        // gets the first-time flow.
        _nicknameInitial = NicknameGateActive || (PlayerStats != null && PlayerStats.CurrentEXP == 1000 && !_nicknameAccepted);
        // Agreement is reset only when the screen was closed, so calling this again while it is
        // open keeps the player's agreement.
        if (!NicknameOpen) NicknameAgreed = false;
        NicknameOpen = true;
        if (NicknameGateActive) LogTutorialStage("tutorial_2_nickselection");
    }
    public void EnforceNicknameGate()
    {
        // Reference comparison: a new or respawned local player object starts with a clean
        // nickname state and no pending request.
        if (_nicknamePlayer != LocalPlayerObject)
        {
            _nicknameAccepted = _nicknameInitial = _nicknameTimedOut = NicknameRequestFailed = NicknameRequestPending = NicknameConfirmationOpen = NicknameAgreed = NicknameOpen = false;
            _nicknameDeadline = _nicknameRetryBlockedUntil = 0f;
            NicknameInput = NicknameConfirmation = "";
            ClearNicknameReply();
            _nicknamePlayer = LocalPlayerObject;
        }
        // Re-forces the screen open every time while the gate holds, which undoes any attempt to
        // hide it.
        if (NicknameGateActive) NicknameOpen = true;
        // Lets each call also act as the timeout check for an outstanding request.
        ExpireNicknameRequest(NicknameNow);
    }
    public void ExpireNicknameRequest(float now)
    {
        // Acts only when a request is pending, a deadline is armed and that deadline has passed.
        if (!NicknameRequestPending || _nicknameDeadline <= 0f || now < _nicknameDeadline) return;
        NicknameRequestPending = NicknameConfirmationOpen = false;
        NicknameRequestFailed = _nicknameTimedOut = true;
        _nicknameDeadline = 0f;
        // Example: a request sent at t=100 has its deadline at 110; expiring at now=110.2 blocks
        // retries until 130.2.
        _nicknameRetryBlockedUntil = now + NicknameRetryBlockSeconds;
        _nicknameReplyKey = NicknameTimeoutKey;
        _nicknameReplyArguments = null;
    }
    public void AgreeNickname()
    {
        // Agreement cannot be given while a request is in flight or a confirmation is showing.
        if (NicknameOpen && !NicknameRequestPending && !NicknameConfirmationOpen) NicknameAgreed = true;
    }
    public void SetNicknameInput(string value)
    {
        // Edits are ignored until the player has agreed, and also during confirmation or while a
        // request is pending.
        if (!NicknameOpen || !NicknameAgreed || NicknameRequestPending || NicknameConfirmationOpen) return;
        NicknameInput = value ?? "";
        // Drops the previous server reply so an old message does not sit beside newly typed text.
        ClearNicknameReply();
    }
    void ClearNicknameReply()
    {
        _nicknameReplyKey = "";
        _nicknameReplyArguments = null;
    }
    public static bool IsValidNickname(string value)
    {
        return NicknameRules.IsValid(value);
    }
    public void ConfirmNickname()
    {
        if (!CanSaveNickname) return;
        // Snapshots the input; checkNewNick submits this copy, not NicknameInput.
        NicknameConfirmation = NicknameInput;
        NicknameConfirmationOpen = true;
    }
    public void CancelNicknameConfirmation()
    {
        // Once a request has been sent, the confirmation stays open until a reply or a timeout
        // closes it.
        if (!NicknameRequestPending) NicknameConfirmationOpen = false;
    }
    public void CloseNickname()
    {
        // Closing is refused during the first-time gate and while a request is pending.
        if (NicknameGateActive || NicknameRequestPending) return;
        NicknameConfirmationOpen = NicknameOpen = false;
    }
    public void NextNickname()
    {
        // Only valid in the first-time flow after acceptance; it hands over to the class change
        // section.
        if (!NicknameOpen || !_nicknameInitial || !_nicknameAccepted || NicknameRequestPending || NicknameConfirmationOpen) return;
        NicknameOpen = false;
        show_class_change_section();
    }
    public void checkNewNick()
    {
        PlayerAccountInfo account = LocalPlayerObject != null ? LocalPlayerObject.GetComponent<PlayerAccountInfo>() : null;
        // Re-checks every condition, including the account's remaining changes and the validity of
        // the snapshot, because this can be called directly from the UI.
        if (!NicknameOpen || !NicknameConfirmationOpen || !NicknameAgreed || NicknameRequestPending || account == null || account.PlayerNickChangesAvail <= 0 || !IsValidNickname(NicknameConfirmation)) return;
        NicknameRequestPending = true;
        _nicknameTimedOut = false;
        // Example: sent at t=50, the reply must arrive before t=60 or ExpireNicknameRequest fails
        // the request.
        _nicknameDeadline = NicknameNow + NicknameReplyWaitSeconds;
        ClearNicknameReply();
        // The reply is expected to come back through ReceiveNicknameResult.
        account.CmdSetNewNick(NicknameConfirmation);
    }
    public void ReceiveNicknameResult(bool accepted, string message)
    {
        // A late reply is one that arrives after ExpireNicknameRequest has already failed the
        // request.
        bool lateReply = _nicknameTimedOut && !NicknameRequestPending;
        _nicknameTimedOut = false;
        // Any reply, late ones included, lifts the retry block at once.
        _nicknameRetryBlockedUntil = 0f;
        // A late rejection is dropped so the timeout message stays, while a late acceptance is
        // still applied below.
        if (lateReply && !accepted) return;
        _nicknameDeadline = 0f;
        NicknameRequestPending = false;
        NicknameRequestFailed = !accepted;
        NicknameConfirmationOpen = false;
        if (accepted)
        {
            _nicknameAccepted = true;
            NicknameInput = "";
            // The first-time flow gets its own success text, and the accepted name is passed in as
            // a format argument.
            _nicknameReplyKey = _nicknameInitial ? "ui.nickname.saved.success" : "ui.nickname.saved";
            _nicknameReplyArguments = new object[] { message };
            return;
        }
        // Only the exact server text "Nick already exists" maps to the rejection message; any
        // other text is reported as a general failure.
        _nicknameReplyKey = message == "Nick already exists" ? "ui.nickname.rejected" : "ui.nickname.failed";
        _nicknameReplyArguments = null;
    }
    public void GenerateName(int len)
    {
        System.Random rnd = new System.Random();
        string[] consonants = { "b", "c", "d", "f", "g", "h", "j", "k", "l", "m", "l", "n", "p", "q", "r", "s", "sh", "zh", "t", "v", "w", "x" };
        string[] vowels = { "a", "e", "i", "o", "u", "ae", "y" };
        string name = "";
        name += consonants[rnd.Next(consonants.Length)].ToUpper();
        name += vowels[rnd.Next(vowels.Length)];
        // Counts syllable pieces, not characters, since some pieces are two letters. With len=5
        // the count goes 2, 4, 6, giving three consonant-vowel pairs.
        int count = 2;
        while (count < len)
        {
            name += consonants[rnd.Next(consonants.Length)];
            count++;
            name += vowels[rnd.Next(vowels.Length)];
            count++;
        }
        char first = name[0];
        // Routed through SetNicknameInput, so the same gating applies and the name is dropped if
        // the player has not agreed.
        SetNicknameInput(first.ToString().ToUpper() + name.Substring(1).ToLower());
    }
    #endregion

    #region Camera

    public Camera GetTrackedMainCamera(PlayerGeneral preferredPlayer = null)
    {
        // Returns the cached camera first. Otherwise the local prefab camera is cached and
        // returned, and Camera.main is used as a last resort without being cached.
        if (MainCamera != null) return MainCamera;
        Camera prefabCamera = GetLocalPlayerPrefabCamera(preferredPlayer);
        if (prefabCamera != null)
        {
            MainCamera = prefabCamera;
            return MainCamera;
        }
        return Camera.main;
    }
    public static bool IsOtherHeroCamera(Camera camera, PlayerGeneral self)
    {
        // False for a null camera or one with no PlayerGeneral above it, and true only when that
        // owner is a different hero.
        PlayerGeneral owner = camera != null ? camera.GetComponentInParent<PlayerGeneral>() : null;
        return owner != null && owner != self;
    }
    public Camera GetLocalPlayerPrefabCamera(PlayerGeneral preferredPlayer = null)
    {
        PlayerGeneral player = preferredPlayer != null ? preferredPlayer : PlayerGeneral;
        // Uses only the first entry of local_player_objects_only, and returns null whenever the
        // player, the array or that first entry is missing.
        if (player == null || player.local_player_objects_only == null || player.local_player_objects_only.Length == 0 || player.local_player_objects_only[0] == null) return null;
        return player.local_player_objects_only[0].GetComponent<Camera>();
    }
    public void ApplySavedCameraSize(Camera camera = null)
    {
        Camera target = camera != null ? camera : GetTrackedMainCamera(null);
        if (target == null) return;
        // UserConfigs takes priority; without it the zoom comes from PlayerPrefs, with "C" as the
        // default.
        string zoom = UserConfigs != null ? UserConfigs.ZoomOption : PlayerPrefs.GetString("camera_custom_size", "C");
        switch (zoom)
        {
            case "A":
                target.orthographicSize = 2.4f;
                break;
            case "B":
                target.orthographicSize = 2.8f;
                break;
            case "C":
                target.orthographicSize = 3.2f;
                break;
            // Any unknown value falls back to 2.4, the same as "A", which is the closest zoom
            // since a smaller orthographic size shows less of the world.
            default:
                target.orthographicSize = 2.4f;
                break;
        }
    }

    #endregion

    #region Class Selection State

    public bool ClassSelectionOpen { get; private set; }
    public bool ClassChangeConfirmationOpen { get; private set; }
    public long ClassChangeExpPenalty { get; private set; }
    public int ClassChangeLevelAfter { get; private set; }
    string _classChangeSelection = "";

    #endregion

    #region References

    const int SERVER_PROBE_TIMEOUT_MS = 2000;
    const float DEV_INFUSION_HOTKEY_COOLDOWN_SECONDS = 0.35f;
    float _nextAllowedDevInfusionHotkeyTime;

    [Header("Player")]
    public SpriteManager SpriteManager;
    public GameObject LocalPlayerObject;
    public PlayerStats PlayerStats;
    public PlayerSkills PlayerSkills;
    public PlayerGeneral PlayerGeneral;
    public Camera MainCamera;

    [Header("Network")]
    public ServerNetworkManager _ServerNetworkManager;
    public connection_type ConnectTo;
    public string last_open_world_server_ip;
    public int last_open_world_server_port;
    RemoteData.Servers _lastOpenWorldServer;
    public string current_instance_ip;
    public int current_instance_port;
    public string current_instance_key;
    public string login_token;
    /// <summary>
    /// True while login_token has been issued but not yet consumed; MarkLoginTokenUsed and
    /// CancelAuthentication clear it.
    /// </summary>
    bool _loginTokenUnused;
    public int login_rebirth;

    [Header("EndPoints")]
    public string _endpoint_base;
    public string _endpoint_LoginServer;
    public string _endpoint_ClientSettings;
    public string _endpoint_LocalsURL;
    public string _endpoint_IAPshop;

    [Header("LIVE-EndPoints")]
    bool _lastLoginSucceeded;
    string _lastLoginFailReason;
    bool _loginTransportFailed;
    bool _sessionResumeAttempted;
    internal const int AUTHENTICATION_TIMEOUT_SECONDS = 20;
    /// <summary>
    /// 25 minutes, or 1500 seconds, after which LoginTokenNeedsRefresh treats even an unused token
    /// as stale.
    /// </summary>
    internal const double LOGIN_TOKEN_REFRESH_AFTER_SECONDS = 25.0 * 60.0;
    double _loginTokenMintedAt;
    const double MAP_COMPLETION_TIMEOUT_SECONDS = 60.0;
    /// <summary>
    /// Bumped by every CancelAuthentication; callbacks compare their captured number with it to see
    /// whether they still own the login.
    /// </summary>
    int _authenticationGeneration;
    UnityEngine.Networking.UnityWebRequest _authenticationRequest;
    bool _returnPending;
    internal bool _serverSwitchJoin;

    /// <summary>
    /// Awake copies these into the endpoint fields only when ConnectTo is Live.
    /// </summary>
    const string BASE_URL_LIVE = "https://portal.example";
    const string CHAT_URL_LIVE = "chat.portal.example";
    const string LOGIN_SERVER_LIVE = "https://account.portal.example";
    const int CHAT_PORT_LIVE = 6697;

    [Header("Tutorial Popup (UI Toolkit)")]
    public TutorialPopupController tutorialPopup;

    [Header("Daily Login Rewards (UI Toolkit)")]
    public DailyLoginUIController DailyLoginUI;

    [Header("Quest")]
    public QuestsCenter QuestsCenter;

    [Header("Resources")]
    public list_of_resourcesDB list_of_resourcesDB;
    public GameReferences GameReferences;

    [Header("Player configs")]
    public UserConfigs UserConfigs;
    public variables_puller variables_puller;

    [Header("Enchants")]
    public enchantsDB enchantsDB;

    [Header("Translation")]
    public Translations Translations;
    public Assets.SimpleLocalization.LocalizationSync LocalizationSync;

    [Header("Google Login")]
    public LoginCenterGoogle LoginCenterGoogle;

    public bool GuestLoginToken { get; private set; }

    public bool AutomaticSignIn => !FrontDoorStartGate.Passed && FrontDoorController.UsesMenuBackground;
    /// <summary>
    /// An attempt stops being owned once a return is pending or once any cancel or newer attempt
    /// has moved the generation on.
    /// </summary>
    bool OwnsAuthentication(int attempt) => !_returnPending && attempt == _authenticationGeneration;

    [Header("Manual Login")]
    [Header("Login")]
    public login_type login_method_used;

    [Header("A*")]
    public Pathfinding.ProceduralGridMover ProceduralGridMover;
    public GameObject Astar_object;

    [Header("Inventory Expansion")]

    [Header("Boards Listing")]

    [Header("Server list")]

    [Header("LoginScreen")]
    public GameObject Camera_mainScreen;

    [Header("Item Description section V2")]

    [Header("Notifications")]
    public UIWarningsHandlers NotificationHandler;

    [Header("Inventory")]
    public Inventory Inventory;

    [Header("Chats")]
    public IRC_poller IRC_poller;
    public IRC_engine IRC_engine;
    public IRC_commands IRC_commands;
    public IRC_UI IRC_UI;

    [Header("Guild")]
    public GuildPanelController GuildPanelController;

    [Header("UI")]
    public GameObject UI_FPS;

    [Header("GameManager")]
    public ServerManager ServerManager;

    [Header("IAPstore")]
    public IAPmanager IAPmanager;
    public IAP_store IAP_store_class;

    [Header("Database")]
    public ItemDatabase ItemDatabase;
    public craftingRecipesDatabase craftingRecipesDatabase;
    public rewardDatabase rewardDatabase;

    [Header("Skills")]
    public skillDB skillDB;

    [Header("Spectator")]
    public GameObject[] Spec_hideThese;

    #endregion

    #region Tutorials

    [Header("Tutorials")]
    public bool in_tutorial;

    #endregion

    #region Analytics

    [Header("analytics")]
    public float minutes_played;

    #endregion

    #region Helpers

    [Header("Managers")]
    public AOEManager AOEManager;

    [Header("Fishing")]
    public FishingMinigameController FishingMinigameController;
    public FishBookUIController FishBookUIController;

    [Header("Achievements")]
    public AchievementPanelController AchievementPanelController;
    public AchievementNotificationController AchievementNotificationController;

    [Header("Titles")]
    public TitlesPanelController TitlesPanelController;
    public TitleShopController TitleShopController;

    [Header("Potion Infusion")]
    public PotionInfusionPanelController PotionInfusionPanelController;

    [Header("Arena")]
    public ArenaPanelController ArenaPanelController;

    #endregion

    #region Upgrade Settings

    /// <summary>
    /// Upgrade levels run from 0 to 15, and the three curve functions below return 0 for anything
    /// outside that range.
    /// </summary>
    const int MAX_UPGRADE = 15;
    const float BASE_PRIME = 10f;
    const float BASE_SPIRIT = 20f;
    const float BASE_VOID = 50f;
    const float EXP_PRIME = 1.5f;
    const float EXP_SPIRIT = 1.8f;
    const float EXP_VOID = 2.0f;

    #endregion

    #region Runtime State

    public bool is_inventory_open;
    public bool are_hotkeys_locked;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so a newer
    /// instance is never unset.
    /// </summary>
    public static ObjectHelper Current;
    public static bool ForceHideDeathUiOnNextLocalPlayer;
    Cyrolin.UI.Hud.HudRuntimeController cachedHudRuntime;
    public static AsyncOperation loadingSceneAsync;
    Coroutine _waitForLoadCoroutine;
    Coroutine _loadingNewSceneCoroutine;
    int _sceneGeneration;
    PlayerGeneral _scenePlayer;
    string _sceneName;
    double _sceneDeadline;
    bool _scenePending;
    const float MAP_WATCHDOG_SECONDS = 5f;
    float _nextMapWatchdog;
    GameObject _accountOwner;
    PlayerAccountInfo _accountInfo;
    bool downloadErrorWritten;
    public const float MAX_SKILL_LEAD_SECONDS = 1f;
    const float DungeonJoinCardSeconds = 60f;
    public const string RemoteNpcSaleNoteKey = "ui.vendor.sale.remote_half";
    public const string RemoteNpcSaleNoteText = "Remote sale: half price";
    string _enchantTextLanguage;
    Translations _enchantTextOwner;
    enchantsDB _enchantTextSource;
    Coroutine _translationDownload;
    public bool JoinHeldForNews;
    bool _firstEntryJoin;
    bool _newsPaused;
    IEnumerator _newsDownload;
    public bool requesting_quests;
    bool requesting_quest_from_pet;
    public string instanceStatsTitle;
    public string instanceStatsSubtitle;
    public string glog_client_token;
    public string glog_user_id;
    public bool glog_is_user_glogged;
    public UnityEngine.UIElements.VisualTreeAsset CraftingLayout;
    bool _closeRequested;
    bool _allowQuit;

    #endregion

    public float item_upgrade_stat_increase(int upgrade, int quality)
    {
        if (upgrade < 0 || upgrade > MAX_UPGRADE) return 0f;

        float scale = QualityVariables.GetUpgradeScale(quality);
        float baseProgress = 0f;

        if (upgrade <= 6)
        {
            // Levels 0 to 6 rise as a power curve: level 6 gives 10, and level 3 gives 10·0.5^1.5
            // ≈ 3.54.
            baseProgress = BASE_PRIME * Mathf.Pow(upgrade / 6f, EXP_PRIME);
        }
        else if (upgrade <= 9)
        {
            // Joins the first band at 10 and reaches 20 at level 9.
            baseProgress = BASE_PRIME + BASE_PRIME * Mathf.Pow((upgrade - 6f) / 3f, EXP_SPIRIT);
        }
        else
        {
            // Level 15 gives 20+30 = 50 before the quality scale is applied.
            baseProgress = BASE_SPIRIT + 30f * Mathf.Pow((upgrade - 9f) / 6f, 2f);
        }

        // Example: level 9 at a quality whose scale is 1.2 gives 24.
        return baseProgress * scale;
    }

    public float potions_upgrades_stat_increase(int upgrade, int quality)
    {
        if (upgrade < 0 || upgrade > MAX_UPGRADE) return 0f;

        float scale = QualityVariables.GetUpgradeScale(quality);
        float baseProgress = 0f;

        if (upgrade <= 6)
        {
            // Potions run at three times the item curve in the first band: 30 at level 6.
            baseProgress = 3f * BASE_PRIME * Mathf.Pow(upgrade / 6f, EXP_PRIME);
        }
        else if (upgrade <= 9)
        {
            // 30 at level 6 and 50 at level 9, so the curve stays continuous where the bands meet.
            baseProgress = 3f * BASE_PRIME + BASE_SPIRIT * Mathf.Pow((upgrade - 6f) / 3f, EXP_SPIRIT);
        }
        else
        {
            // Rises from 50 at level 9 to 100 at level 15.
            baseProgress = BASE_VOID + BASE_VOID * Mathf.Pow((upgrade - 9f) / 6f, 2f);
        }

        return baseProgress * scale;
    }

    public float training_stones_upgrades_stat_increase(int upgrade, int quality)
    {
        if (upgrade < 0 || upgrade > MAX_UPGRADE) return 0f;

        float scale = QualityVariables.GetUpgradeScale(quality);
        float baseProgress = 0f;

        if (upgrade <= 6)
        {
            // Training stones reach 6 at level 6, then 12 at level 9 and 25 at level 15.
            baseProgress = 6f * Mathf.Pow(upgrade / 6f, EXP_PRIME);
        }
        else if (upgrade <= 9)
        {
            baseProgress = 6f + 6f * Mathf.Pow((upgrade - 6f) / 3f, EXP_SPIRIT);
        }
        else
        {
            baseProgress = 12f + 13f * Mathf.Pow((upgrade - 9f) / 6f, 2f);
        }

        return baseProgress * scale;
    }

    /// <summary>
    /// Returns null when no instance is current or it has no local player object.
    /// </summary>
    public static T LocalPlayerComponent<T>() where T : Component { var h = Current; if (h == null) return null; var p = h.LocalPlayerObject; return p == null ? null : p.GetComponent<T>(); }

    #region Start/Awake

    void Awake()
    {
        UiScale.Initialize(menuPanelTemplate);
        RegisterLogListener(Application.persistentDataPath);
        // Published before the endpoint and localization steps so that code running from them can
        // already reach the instance.
        Current = this;
        ItemDatabase?.SetLegacyKarmaResetPotionLevel(true);
        PotionPercentHeal.UseLegacyHealEnchantRules = true;
        PotionPercentHeal.UseLegacyEnchantFixes = true;

        if (ConnectTo == connection_type.Live)
        {
            _endpoint_base = BASE_URL_LIVE;
            _endpoint_LoginServer = LOGIN_SERVER_LIVE;

            // IRC_engine must be assigned for Live, since this line writes into it directly.
            IRC_engine.serverPort = CHAT_PORT_LIVE;
            IRC_engine.ircURL = CHAT_URL_LIVE;

            _endpoint_LocalsURL = "https://portal.example/dl/locals/live.csv?v=" + Application.version;
            _endpoint_ClientSettings = ClientSettingsFileUrl(connection_type.Live);

            _endpoint_IAPshop = "https://portal.example/shop?utm_source=iap&utm_medium=in_game&utm_campaign=new_shop_1";
        }
        else
        {
            // Any other connection type keeps the endpoint values that were serialized on the
            // object.
            Debug.LogWarning($"[WARNING] Unhandled connection type: {ConnectTo}");
        }

        localization_awake_checks();
        // These back-references are required: an unassigned list_of_resourcesDB or GameReferences
        // throws here.
        list_of_resourcesDB.ObjectHelper = this;
        GameReferences.ObjectHelper = this;
        GameReferences.SpriteManager = SpriteManager;
    }

    [SerializeField] UnityEngine.UIElements.PanelSettings menuPanelTemplate;
    public static UnityEngine.UIElements.PanelSettings FindSharedPanelSettings() { return UiScale.SharedSettings; }

    public static string ClientSettingsFileUrl(connection_type type)
    {
        // Returns one fixed settings address, which Awake stores as _endpoint_ClientSettings.
        return "https://portal.example/dl/client_settings/live.yaml";
    }

    //Ran on game execution start
    void Start()
    {
        #region Localization Checks

        localization_start_checks();

        #endregion

        StartNewsDownload();
        if (UserConfigs != null) SettingsPanelController.InstallBugReport(UserConfigs);
        GameMenuController.Install(this);
        CraftingController.Install(this);
        ClassesPanelController.Install(this);

        // Looks up the scene object by its exact name "NetworkManager" and throws if it is missing
        // or lacks the component.
        _ServerNetworkManager = GameObject.Find("NetworkManager").GetComponent<ServerNetworkManager>();
        load_news_and_server_Data();
        arm_enchant_descriptions();
        rememberMe();
        // A remembered login that has been cleared also signs out the persisted authentication
        // session.
        if (ClearRememberedSession(LoginForm.Remember))
            FirebaseAuthService.SignOutPersistedSession();
        SetLoadingBlockActive(false);
        Camera_mainScreen.SetActive(true);
        var eventSystem = EventSystemManager.Instance;
        // The harbour scene is loaded additively as a backdrop only when the front door does not
        // supply a menu background.
        if (!FrontDoorController.UsesMenuBackground)
            SceneManager.LoadSceneAsync("18_harbour", LoadSceneMode.Additive);


    }

    /// <summary>
    /// Static, so the value outlives this instance and any scene reload.
    /// </summary>
    static bool _rememberedSessionChecked;

    public void load_news_and_server_Data()
    {
        // The coroutine runs on this behaviour and stops if it is disabled or destroyed.
        base.StartCoroutine(DownloadData(0));
    }

    #endregion

    #region Native Attributes & Stats
    /// <summary>
    /// Only the first RemoteData entry decides, and an empty list or a null entry means no choice
    /// is offered.
    /// </summary>
    public bool ConnectionChoiceAllowed => RemoteData_list != null && RemoteData_list.Count > 0 && (RemoteData_list[0]?.connection_choice_allowed ?? false);
    public void MarkLoginTokenUsed() => _loginTokenUnused = false;
    private void OnEnable()
    {
        FrontDoorPlayUpdate.Busy = false;
        // Paired with the unsubscribe in OnDisable, so enabling the object again never registers
        // the handler twice.
        Application.wantsToQuit += WantsToQuit;
    }
    private void OnDisable()
    {
        Application.wantsToQuit -= WantsToQuit;
        CancelAuthentication();
        // Disabling also abandons any login, scene load, news download and translation download
        // that is in flight.
        CancelSceneWork(false, false);
        StopNewsDownload();
        if (_translationDownload != null) StopCoroutine(_translationDownload);
        _translationDownload = null;
    }
    private void OnDestroy()
    {
        CancelAuthentication();
        CancelSceneWork(false, false);
        if (Current == this) Current = null;
    }

    public void CancelPendingLoginAndSceneWork()
    {
        // Set before cancelling so that any attempt still running loses ownership even before the
        // generation moves.
        _returnPending = true;
        // An unfinished firebase transfer reopens the Heroes list
        // rather than the main menu.
        if (_serverSwitchJoin && login_method_used == login_type.firebase &&
            (PlayerGeneral == null || !PlayerGeneral.server_load_finish))
        {
            UnityEngine.PlayerPrefs.SetInt("frontdoor.open.heroes", 1);
            // Saved at once so the flag persists even if the application closes during the return.
            UnityEngine.PlayerPrefs.Save();
        }
        CancelAuthentication();
        CancelSceneWork(false, false);
    }

    void CancelAuthentication()
    {
        // Incremented first so callbacks of the old attempt already see that they no longer own
        // the login.
        _authenticationGeneration++;
        FirebaseAuthService.Abandon();
        var request = _authenticationRequest;
        // The field is cleared before aborting, so a re-entrant cancel finds nothing left to
        // abort.
        _authenticationRequest = null;
        _lastLoginSucceeded = false;
        // Cancelling aborts an in-flight exchange. A token whose reply was
        // lost must not survive as the next attempt's "reusable" token.
        login_token = string.Empty;
        _loginTokenUnused = false;
        if (request == null) return;
        // Dispose runs even if Abort throws.
        try { request.Abort(); }
        finally { request.Dispose(); }
    }
    int BeginAuthenticationAttempt()
    {
        CancelAuthentication();
        // The returned number identifies the new attempt for later OwnsAuthentication checks.
        return _authenticationGeneration;
    }
    internal static bool LoginTokenNeedsRefresh(bool tokenUnused, double mintedAt, double now)
    {
        // A token too old to be accepted must be refreshed even if nothing
        // ever signalled that it was rejected.
        return !tokenUnused || (mintedAt > 0 && now - mintedAt >= LOGIN_TOKEN_REFRESH_AFTER_SECONDS);
    }

    int BeginConnectionAuthenticationAttempt()
    {
        // Captured before BeginAuthenticationAttempt, because CancelAuthentication wipes
        // login_token.
        string token = _loginTokenUnused ? login_token : null;
        int attempt = BeginAuthenticationAttempt();
        if (!string.IsNullOrEmpty(token))
        {
            // A fresh login still selecting its realm may carry one uncommitted
            // token across the connection probe instead of minting a second one.
            login_token = token;
            _loginTokenUnused = true;
            // Restores the state as a successful, still unused login under the new attempt number.
            _lastLoginSucceeded = true;
        }
        return attempt;
    }

    public void CancelLoginAuthentication()
    {
        CancelAuthentication();
    }

    /// <summary>
    /// Exposes the current generation so outside callers can capture it and later check
    /// AuthenticationOwned.
    /// </summary>
    public int AuthenticationAttempt => _authenticationGeneration;
    public bool AuthenticationOwned(int attempt) => OwnsAuthentication(attempt);

    #endregion

    #region Level Up/Down System

    #endregion

    #region Misc

    #endregion

    #region Pixel Art Layers

    #endregion

    #region Misc

    #endregion
}
