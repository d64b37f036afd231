/*
 * Runs the game HUD as a UI Toolkit document. It also hides the buff and debuff canvas graphics
 * while the document is installed and restores them when it is released. Each LateUpdate checks
 * the local player held by the ObjectHelper on the same object. Once that player's server load has
 * finished, it installs the document, reads game state through GameReadState into one
 * HudPresentationData object and pushes it into HudView. Slower reads (party, quest, pets, chat,
 * menu availability, world labels) run on a staggered scan grid, not every frame. Actions from the
 * view come back as strings to Route. Static caches for preferences, effect keys and scroll rows
 * are shared through the class, and Release undoes every hook, object and hidden graphic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud {

/// Native replacement for the runtime-owned HUD. The authored UXML/USS are not legacy assets.
[DefaultExecutionOrder(10000)]
public sealed class HudRuntimeController : MonoBehaviour {
    /// <summary>
    /// Indexed by TargetingSettings.PickArea and halved for the cone, so index 1 gives 180 degrees
    /// and a 90 degree half-cone on each side of the facing.
    /// </summary>
    static readonly float[] PickAreaDegrees = { 90f, 180f, 360f };
    /// <summary>
    /// Live invites with their callbacks and an absolute expiry in unscaled time. An expiry of 0
    /// means the invite never times out. Offer keeps at most one entry per kind and sender.
    /// </summary>
    readonly List<(HudInvite invite, Action accept, Action decline, float expiresAt)> invites = new();
    /// <summary>
    /// Array handed to the view. ReadInvites keeps the same array while the list holds the same
    /// invite objects in the same order, so the view can compare it by reference.
    /// </summary>
    HudInvite[] inviteData = Array.Empty<HudInvite>();
    /// <summary>
    /// Rows for the tracked quest in task order. questOrder holds the same row objects with
    /// unfinished tasks first, and questKeyTasks keeps the task ids that SameQuest compares.
    /// </summary>
    HudQuestTask[] questTasks = Array.Empty<HudQuestTask>();
    HudQuestTask[] questOrder = Array.Empty<HudQuestTask>();
    int[] questKeyTasks = Array.Empty<int>();
    /// <summary>
    /// Party rows are reused in place and reallocated only when the member count changes.
    /// </summary>
    HudPartyMember[] partyRows = Array.Empty<HudPartyMember>();
    readonly ChatSenderPresentation senderPresentation = new ChatSenderPresentation();
    /// <summary>
    /// Item link codes found in the chat lines currently shown. They decide which name answers mark
    /// the chat dirty and which names are asked for again.
    /// </summary>
    readonly HashSet<string> chatLinkCodes = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// -1 marks that no service rows have been built yet, so the first OwnedServices call builds
    /// them.
    /// </summary>
    int serviceMask = -1;
    HudPet[] serviceRows = Array.Empty<HudPet>();
    /// <summary>
    /// One label source per world component, keyed by that component. A full scan adds new ones and
    /// disposes the ones whose component disappeared.
    /// </summary>
    readonly Dictionary<Component, HudWorldLabelSource> _worldSources = new Dictionary<Component, HudWorldLabelSource>();
    readonly List<HudWorldLabelData> _worldLabels = new List<HudWorldLabelData>();
    int inviteSerial;
    /// <summary>
    /// Scratch collections reused by every world scan so a scan does not allocate new sets or
    /// lists.
    /// </summary>
    readonly HashSet<Component> _worldSeen = new HashSet<Component>();
    readonly List<Component> _worldGone = new List<Component>();
    /// <summary>
    /// The target the portrait renderer was last resolved for. The component lookups rerun only
    /// when the target object changes.
    /// </summary>
    GameObject pictureTarget;
    SpriteRenderer pictureRenderer;
    /// <summary>
    /// Counts frames that projected the pick cone.
    /// </summary>
    internal int coneProjections;
    /// <summary>
    /// Scene name seen on the previous refresh. A different scene closes the emote wheel.
    /// </summary>
    string lastEmoteScene = "";
    /// <summary>
    /// Cache for the guide hint text, keyed by hint id and language, so the hint is fetched again
    /// only when either changes.
    /// </summary>
    string guideHintId;
    string guideHint;
    string guideHintLanguage;
    /// <summary>
    /// Reader bound to the current player. It is rebuilt when the player or spectator mode changes,
    /// and cleared by Release.
    /// </summary>
    GameReadState gameRead;

    /// <summary>
    /// Incremented by Inventory.ListsChanged (see the static constructor). PotionLocked compares it
    /// to tell when a cached lock state is stale.
    /// </summary>
    static int lockListVersion;
    /// <summary>
    /// Per potion slot (0 HP, 1 MP): the item unique id and list version the cached lock state was
    /// computed for. -1 means nothing is cached.
    /// </summary>
    static readonly int[] lockUid = { -1, -1 };
    static readonly int[] lockVersion = { -1, -1 };
    static readonly bool[] lockState = new bool[2];
    static Inventory lockOwner;
    /// <summary>
    /// The six skill cooldown keys, built once so ReadAbility gets no new strings every frame.
    /// </summary>
    static readonly string[] skillCooldownKeys = CreateSkillCooldownKeys();
    /// <summary>
    /// When the status text contains this token, Effects adds the debuff_9020 key.
    /// </summary>
    const string ModifierDotToken = "{{debuff.9020}}";
    /// <summary>
    /// Joins element and token details in EffectDetail and the two numbers in ExpPairText.
    /// </summary>
    const string EffectDetailSeparator = " / ";
    /// <summary>
    /// CachedEffects cache: the conditions component it belongs to, its personal element component,
    /// the status text reference, the hash and the resulting key array. EffectDetail also reads
    /// effectsOwner.
    /// </summary>
    static PlayerConditions effectsOwner;
    static PersonalElementVisuals effectsPersonal;
    static string effectsStatus;
    static int effectsHash;
    static string[] effectKeys;
    /// <summary>
    /// Every PersistentBuffType value, in the order Enum.GetValues returns. Index i is bit i of the
    /// scroll mask and also indexes scrollKeys, scrollSource, scrollIsPotion and scrollArt.
    /// </summary>
    static readonly PersistentBuffType[] infusionTypes = (PersistentBuffType[])Enum.GetValues(typeof(PersistentBuffType));
    /// <summary>
    /// Rows returned by InfusionsAt. The array is replaced only when the number of active infusions
    /// changes.
    /// </summary>
    static HudInfusion[] infusionData = Array.Empty<HudInfusion>();
    public const string ScrollPrefix = "scroll_";
    public const string ServerExpScroll = "scroll_exp";
    public const int ServerExpPercent = 50;
    public const int ServerExpIconItem = 29422;
    public const int FirstScrollItem = 29400;
    public const long ScrollBlinkSeconds = 300;
    /// <summary>
    /// Bit 30 of the scroll mask marks the server EXP scroll, apart from the per-type bits taken
    /// from each type's index.
    /// </summary>
    const int ServerExpBit = 1 << 30;
    /// <summary>
    /// Effect key per buff type, the prefix plus the numeric enum value. A type with value 3 gives
    /// "scroll_3".
    /// </summary>
    static readonly string[] scrollKeys = Array.ConvertAll(infusionTypes, type => ScrollPrefix + (int)type);
    /// <summary>
    /// State WithScrollsAt leaves behind for ScrollSprite, ScrollSecondsLeft and ScrollDetail,
    /// which take only a key.
    /// </summary>
    static ObjectHelper scrollHelper;
    static PlayerBuffData scrollBuffs;
    static float scrollExpSeconds;
    static int scrollMask;
    static string[] scrollBase;
    static string[] scrollMerged;
    /// <summary>
    /// Source item id each slot was last classified for. -1 forces ClassifyScroll to classify the
    /// slot again.
    /// </summary>
    static readonly int[] scrollSource = Array.ConvertAll(infusionTypes, _ => -1);
    static readonly bool[] scrollIsPotion = new bool[infusionTypes.Length];
    static readonly Sprite[] scrollArt = new Sprite[infusionTypes.Length];
    static Sprite serverExpArt;
    public const string ChillEffect = "debuff_chill";
    public const string LowHealthWarningOffKey = "hud.lowHealthWarning.off";
    public const string ReducedMotionKey = "hud.reducedMotion";
    /// <summary>
    /// Preference caches. -1 means not yet read from PlayerPrefs. Otherwise they hold the stored
    /// value (0 or 1 for the flags).
    /// </summary>
    static int warningOffPref = -1;
    static int reducedMotionPref = -1;
    public const string ExpBarPositionKey = "hud.expBarPosition";
    public const int ExpBarOwnRow = 0;
    public const int ExpBarBottom = 1;
    static int expBarPositionPref = -1;
    public const string ExpNumbersAlwaysKey = "hud.expNumbers.always";
    static int expNumbersPref = -1;
    public const string HudOpacityKey = "hud.opacity";
    const int HudOpacityDefault = 100;
    /// <summary>
    /// The only opacity percentages allowed. A stored value outside this list reads back as 100.
    /// </summary>
    static readonly int[] HudOpacityPercents = { 40, 55, 70, 85, HudOpacityDefault };
    static int hudOpacityPref = -1;
    public const string LayoutKey = "HudToolkitLayout";

    /// <summary>
    /// Reads one player's state. Components are fetched once in the constructor, and Read fills the
    /// same HudPresentationData object on every call. RefreshFromGame detects a rebuilt reader by
    /// comparing that reference.
    /// </summary>
    sealed class GameReadState {
        public readonly GameObject Local;
        public readonly PlayerStats Stats;
        public readonly PlayerGeneral General;
        public readonly PlayerTargetController Target;
        public readonly CustomJoystick.PlayerManualMov Movement;
        readonly PlayerAccountInfo account;
        readonly PlayerInventory inventory;
        readonly PlayerSkills skills;
        readonly PlayerDeath death;
        readonly PlayerGuild guild;
        readonly PlayerPVPDamage pvp;
        readonly PlayerConditions conditions;
        readonly HudPresentationData data = new HudPresentationData();
        readonly InventoryGridView.PotionChargeCache[] potionCharges = new InventoryGridView.PotionChargeCache[2];
        readonly InventoryItem[] potionItems = new InventoryItem[2];
        readonly Item[] potionDefinitions = new Item[2];
        readonly MapAreaTracker places = new MapAreaTracker();
        ItemDatabase fetchOwner;
        Func<int, Item> fetchItem;
        bool textReady;
        long gold, gems, recovery;
        string map, language;
        /// <summary>
        /// Optional components may be null, and Read checks each one. Stats and account are used
        /// without checks; Install requires PlayerStats and PlayerAccountInfo before building a
        /// reader.
        /// </summary>
        public GameReadState(GameObject local) {
            Local = local;
            Stats = local.GetComponent<PlayerStats>();
            account = local.GetComponent<PlayerAccountInfo>();
            inventory = local.GetComponent<PlayerInventory>();
            skills = local.GetComponent<PlayerSkills>();
            death = local.GetComponent<PlayerDeath>();
            General = local.GetComponent<PlayerGeneral>();
            guild = local.GetComponent<PlayerGuild>();
            pvp = local.GetComponent<PlayerPVPDamage>();
            conditions = local.GetComponent<PlayerConditions>();
            Target = local.GetComponent<PlayerTargetController>();
            Movement = local.GetComponent<CustomJoystick.PlayerManualMov>();
            // Six skill slots and two potion slots (0 HP, 1 MP), allocated once. Read overwrites
            // them in place.
            data.skills = new HudAbility[6];
            data.potions = new HudAbility[2];
            for (int i = 0; i < data.skills.Length; i++)
                data.skills[i] = new HudAbility();
            for (int j = 0; j < data.potions.Length; j++)
                data.potions[j] = new HudAbility();
        }
        /// <summary>
        /// Compares the spectator flag from the last Read with the live account flag. On a mismatch
        /// RefreshFromGame builds a new reader.
        /// </summary>
        public bool SpectatorChanged => data.spectator != account.spectatorMode;
        public string Scene => guild == null ? null : guild.player_location_scene_name;
        /// <summary>
        /// Fills the shared data object from the components, the ObjectHelper and the stats cache.
        /// Formatted strings are rebuilt only when their source value or the language changed, or
        /// on the first read. Numbers are copied every call.
        /// </summary>
        public HudPresentationData Read(ObjectHelper helper) {
            HudPresentationData d = data;
            PlayerStatsCache cache = PlayerStatsCache.Instance;
            string lang = LocalizationManager.Language;
            // A language change forces every cached text below to be formatted again.
            bool languageChanged = language != lang;
            long nextGold = inventory == null ? 0 : inventory.Gold;
            long nextGems = account.PlayerIAPcurrency;
            long nextRecovery = inventory == null ? 0 : inventory.RecoveringGold;
            string nextMap = guild == null ? null : guild.player_location_scene_name;
            // Gold text is empty without an inventory. Otherwise it is Compact, so 1550 shows as
            // "1.5k".
            if (!textReady || gold != nextGold || languageChanged) d.gold = inventory == null ? "" : HudRuntimeController.Compact(nextGold);
            if (!textReady || gems != nextGems || languageChanged) d.gems = HudRuntimeController.Compact(nextGems);
            if (!textReady || recovery != nextRecovery || languageChanged) d.recoveringGold = inventory == null ? "" : GoldPresentation.RecoveryText(nextRecovery, HudRuntimeController.Compact(nextRecovery));
            if (!textReady || map != nextMap || languageChanged) d.mapName = NewMapsMapNames.MapName(nextMap);
            Vector3 position = Local.transform.position;
            // The area tracker follows the map and world x/y position over unscaled time. The
            // place id it yields decides whether the place text and town snow are updated.
            MapArea area = places.Follow(nextMap, position.x, position.y, Time.unscaledTime);
            string nextPlace = area == null ? "" : area.Id;
            // The place is written again on the first read, on a map or language change, or when
            // the tracked area id moves. TownSnow receives null when no area matches.
            if (!textReady || map != nextMap || languageChanged || d.placeId != nextPlace) {
                d.SetPlace(area);
                TownSnow.SetPlace(nextMap, area != null ? area.Id : null);
            }
            // These ticks run on every read whether or not anything changed.
            TownSnow.Tick();
            ChristmasProps.Tick(nextMap);
            ChristmasEasterEggs.Tick(Local.transform, nextMap, ChristmasEasterEggs.Safe(
                Stats.CurrentHP,
                Stats.MaxHealth,
                death == null || !death.isPlayerDead,
                General != null && General.IsInCombat,
                helper.PVPmodeOn == "PKMode" || (pvp != null && (pvp.isPVPenabled || pvp.isInArena))));
            // Stored only after all the comparisons above, so the next read compares against this
            // frame's values.
            gold = nextGold;
            gems = nextGems;
            recovery = nextRecovery;
            map = nextMap;
            language = lang;
            textReady = true;
            // Everything from here on is copied every read without change detection.
            d.playerName = account.PlayerNickname;
            d.level = Stats.PlayerLevel;
            d.rebirth = Stats.Total_rebirths;
            d.vipPlan = Stats.vip_sub_plan_name ?? "";
            d.vipEnd = Stats.vip_next_billing_time ?? "";
            d.tier = cache.DifficultyStep;
            d.unlockedTier = cache.DifficultyUnlocked;
            // -1 when there is no PlayerGeneral.
            d.partyPaidTier = General == null ? -1 : General.PartyPaidTierFor(cache.DifficultyStep);
            d.hp = Stats.CurrentHP;
            d.maxHp = Stats.MaxHealth;
            d.mp = Stats.CurrentMP;
            d.maxMp = Stats.MaxMana;
            d.maxLevel = HudRuntimeController.AtLevelCap(Stats.PlayerLevel, Stats.Total_rebirths, Stats.nextLevelExp);
            d.experience = HudRuntimeController.ExperienceProgress(d.maxLevel, Stats.thisLevelExp, Stats.Exp100);
            d.expInLevel = Stats.thisLevelExp;
            d.expForLevel = Stats.Exp100;
            d.expNumbers = HudRuntimeController.ExpNumbersAlways;
            d.alive = death == null || !death.isPlayerDead;
            // "PKMode" maps to "PK" and "PassiveMode" to "Passive". Any other value maps to
            // "Hunt".
            d.mode = helper.PVPmodeOn == "PKMode" ? "PK" : helper.PVPmodeOn == "PassiveMode" ? "Passive" : "Hunt";
            d.sixSkills = CodeSwitches.SixSkillsOn;
            // Set 0 whenever six skills are on, the skills component is missing or the main toggle
            // is set. Set 1 only when the alternate set is selected.
            d.skillSet = d.sixSkills || skills == null || skills.main_skills_toggle ? 0 : 1;
            d.inCombat = General != null && General.IsInCombat;
            d.minionWindowAvailable = General != null && General.FeatureOn("minions_window");
            PetSystem ownMinion = PetSystem.OwnMinion(account.PlayerNickname);
            d.minionSheet = ownMinion != null ? ownMinion.pet_ID : 0;
            d.pvpAvailable = pvp != null && pvp.isPVPenabled && !pvp.isInArena;
            d.pvpModeLocked = pvp != null && !pvp.isInArena && !pvp.isPVPenabled
                && General != null && General.serverPvpEnabled;
            d.spectator = account.spectatorMode;
            d.minimapVisible = account.minimapVisible;
            d.expBuffSeconds = account.player_exp_buff_seconds_remaining;
            d.mealSeconds = WorkMealHud.SecondsLeft;
            d.mailUnread = General == null ? 0 : General.MailUnread;
            d.instanceLeave = helper.InstanceLeaveAvailable;
            d.instanceTitle = helper.TrackerEnabled && helper.InstanceTrackerVisible ? helper.instanceStatsTitle : null;
            d.instanceSubtitle = helper.instanceStatsSubtitle;
            d.instanceLines = helper.instanceStatsLines;
            d.leader = General != null && General.isPartyLeader;
            d.canTransferLeadership = d.leader && CodeSwitches.PartyHandoverOn;
            d.raid = General != null && General.isPartyRaid;
            d.notice = General == null ? null : General.PartyRaidNotice;
            // Tap movement when PlayerGeneral reports the joystick disabled, else "dpad" when the
            // manual mover has the D-pad on, else "joystick".
            d.movement = General != null && !General.joystickenabled ? "tap" : Movement != null && Movement.Dpad_enabled ? "dpad" : "joystick";
            d.warningOff = HudRuntimeController.LowHealthWarningOff;
            d.reducedMotion = HudRuntimeController.ReducedMotion;
            d.expBarPosition = HudRuntimeController.ExpBarPosition;
            d.outlaw = account.isPlayerPK;
            d.karma = account.PlayerKarma;
            // Eligible either when already an outlaw, or when gold reaches the remote
            // pvp_gold_required value. With no remote vars only the outlaw case applies.
            d.pkEligible = account.isPlayerPK || (inventory != null && helper.variables_puller != null
                && helper.variables_puller.RemoteVars != null
                && inventory.Gold >= helper.variables_puller.RemoteVars.pvp_gold_required);
            // Fills the six skill slots from cooldowns, equipped skills and conditions.
            for (int i = 0; i < d.skills.Length; i++) {
                HudAbility slot = d.skills[i];
                // The comparison binds as (i < 3) == toggle. With six skills off and the toggle
                // true, slots 0-2 are usable; with the toggle false, slots 3-5. Example: toggle
                // false, i = 4 gives false == false, so usable.
                HudRuntimeController.ReadAbility(slot, helper, HudRuntimeController.skillCooldownKeys[i],
                    skills != null && (d.sixSkills || i < 3 == skills.main_skills_toggle),
                    HudRuntimeController.SkillSprite(helper, skills, i));
                skill selected = skills == null || i >= skills.equipped_skills.Count ? null : skills.equipped_skills[i];
                // Blocked while stunned, silenced, or short of the mana the equipped skill costs.
                // Empty slots are never blocked.
                slot.blocked = selected != null && conditions != null
                    && (conditions.stunned || conditions.silence || Stats.CurrentMP < ObjectHelper.SkillManaUsage(selected, Stats, conditions));
                int nextSkill = skills == null || i >= skills.equipped_skills.Count || skills.equipped_skills[i] == null
                    ? 0 : skills.equipped_skills[i].SkillID;
                // The skill name is localized again only when the slot's skill id or the language
                // changes. Id 0 gives an empty name.
                if (languageChanged || slot.nameId != nextSkill) {
                    slot.nameId = nextSkill;
                    slot.name = nextSkill == 0 ? "" : SkillsScreenText.SkillName(nextSkill);
                }
            }
            int season = InventoryGridView.AlchemySeason(General);
            // The lookup delegate is created again only when the item database instance changes,
            // so no delegate is allocated on every read.
            if (fetchOwner != helper.ItemDatabase) {
                fetchOwner = helper.ItemDatabase;
                fetchItem = fetchOwner == null ? null : new Func<int, Item>(fetchOwner.FetchItemByID);
            }
            // Finds the first equipped HP and MP potions into the reader's scratch arrays. Slot 0
            // is HP and slot 1 is MP.
            HudRuntimeController.FirstPotions(helper.Inventory == null ? null : helper.Inventory.EquippedList,
                fetchItem, potionItems, potionDefinitions);
            for (int j = 0; j < d.potions.Length; j++) {
                Item.UseAs use = j == 0 ? Item.UseAs.HPPotion : Item.UseAs.MPPotion;
                InventoryItem equipped = potionItems[j];
                Item source = potionDefinitions[j];
                // With no potion in a slot, the inventory's empty potion background is shown, or
                // nothing without an inventory.
                Sprite icon = source == null ? helper.Inventory == null ? null : helper.Inventory.empty_bg_potions
                    : HudRuntimeController.ItemSprite(helper, source);
                // A potion slot is usable only with an equipped item of durability above 0 and no
                // running cooldown for its use type.
                HudRuntimeController.ReadAbility(d.potions[j], helper, ObjectHelper.PotionCooldownKey(use), equipped != null && equipped.itemDurability > 0, icon);
                // The per-slot charge cache is passed by reference, so ChargeCount can reuse work
                // between reads of the same item.
                d.potions[j].count = InventoryGridView.ChargeCount(source, equipped, season, ref potionCharges[j]);
                // The item is exposed only when its definition resolved, so an unknown item id
                // shows as an empty slot.
                d.potions[j].item = source == null ? null : equipped;
                d.potions[j].locked = HudRuntimeController.PotionLocked(helper.Inventory, j, equipped);
                int nextPotion = source == null ? 0 : source.ItemID;
                if (languageChanged || d.potions[j].nameId != nextPotion) {
                    d.potions[j].nameId = nextPotion;
                    d.potions[j].name = nextPotion == 0 ? ""
                        : ArmoryLocalizationHelper.LocalizeWithFallback(
                            "item.name." + nextPotion.ToString(), nextPotion.ToString());
                }
            }
            // One Unix time for both infusions and scrolls, so both lists agree on which buffs
            // have expired.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            d.infusions = HudRuntimeController.InfusionsAt(helper, cache.ScrollBuffs, now);
            // Condition effect keys come from the static CachedEffects cache. Active scroll keys
            // are then appended by WithScrollsAt.
            d.effects = HudRuntimeController.WithScrollsAt(conditions == null ? Array.Empty<string>()
                : HudRuntimeController.CachedEffects(conditions), helper, cache.ScrollBuffs, d.expBuffSeconds, now);
            // Target fields are cleared every read. They are filled from EnemyStats first, else
            // from PlayerStats.
            d.targetName = null;
            d.targetLevel = 0;
            d.targetHp = 0;
            d.targetMaxHp = 0;
            GameObject target = Target == null ? null : Target.GetCurrentTarget();
            if (target != null && target.TryGetComponent(out EnemyStats enemy)) {
                d.targetName = enemy.NameplateName;
                d.targetLevel = enemy.Level;
                d.targetHp = enemy.CurrentHP;
                d.targetMaxHp = enemy.MaxHP;
            } else if (target != null && target.TryGetComponent(out PlayerStats stats)) {
                d.targetName = target.GetComponent<PlayerAccountInfo>()?.PlayerNickname;
                d.targetLevel = stats.PlayerLevel;
                d.targetHp = stats.CurrentHP;
                d.targetMaxHp = stats.MaxHealth;
            }
            return d;
        }
    }
    /// <summary>
    /// Original enabled and raycast state of each legacy Graphic that SuppressLegacy turned off.
    /// Release restores it.
    /// </summary>
    readonly Dictionary<Graphic, (bool enabled, bool raycast)> graphics = new Dictionary<Graphic, (bool, bool)>();
    readonly List<Transform> hiddenRoots = new List<Transform>();
    readonly List<Graphic> hiddenGraphics = new List<Graphic>();
    /// <summary>
    /// Pet action keys as they were when the HUD rows were read. Route compares them with the
    /// current keys before invoking a pet action.
    /// </summary>
    readonly Dictionary<int, string[]> petActions = new Dictionary<int, string[]>();
    /// <summary>
    /// Element names reported as quick-access obstacles. Their order matches quickAccessObstacles
    /// and quickAccessObstacleMissing.
    /// </summary>
    static readonly string[] QuickAccessObstacleIds = {
        "joystick", "skill0", "skill1", "skill2", "skill3", "skill4", "skill5",
        "hp-potion", "mp-potion", "swap", "target", "loot"
    };
    readonly VisualElement[] quickAccessObstacles = new VisualElement[QuickAccessObstacleIds.Length];
    readonly bool[] quickAccessObstacleMissing = new bool[QuickAccessObstacleIds.Length];
    VisualElement menuButton, reportButton, quickAccessRoot;
    bool menuButtonMissing, reportButtonMissing;
    /// <summary>
    /// quickAccessVersion is the View.WidgetVersion the element caches were filled for.
    /// chatPendingEpoch is the ItemLinkNames epoch the chat rows were built against.
    /// </summary>
    int quickAccessVersion, chatPendingEpoch;
    internal int quickAccessLookups;
    GameMenuController menu;
    CanvasGroup frontChat;
    readonly List<string> hiddenMenu = new List<string>();
    readonly List<string> disabledMenu = new List<string>();
    /// <summary>
    /// nativeMenu mirrors whether the HUD shows the menu panel. failed stops all further work after
    /// an exception in LateUpdate.
    /// </summary>
    bool nativeMenu, failed, chatLinksDirty, chatLinksHooked, townTravelLocked;
    const bool controllerState = true;
    Vector2 movement;
    Vector2Int pixels;
    Rect safeArea;
    Rect screenSafeArea;
    long experience;
    /// <summary>
    /// Next due times on the scan grid for the collections read and the menu availability read.
    /// </summary>
    double nextCollections, nextMenuAccess;
    bool forceCollections;
    /// <summary>
    /// Scan grid: a 0.2 s period, with a due time at least 0.05 s ahead. Slot offsets are 0, 0.067
    /// and 0.133 s after the origin.
    /// </summary>
    internal const double ScanPeriod = .2;
    internal const double ScanGap = .05;
    internal const int CollectionsSlot = 0, MenuAccessSlot = 1, WorldScanSlot = 2;
    /// <summary>
    /// scanOrigin anchors all slot phases. scanClock is the last time read, and a clock that moves
    /// backwards restarts the grid.
    /// </summary>
    double scanOrigin, scanClock;
    /// <summary>
    /// Quest row cache keys (the identity, and the language, features and rebirths names were
    /// resolved for), plus the chat text and language the chat rows came from.
    /// </summary>
    string questIdentity, questNameLanguage, questNameFeatures,
        chatSource, chatLanguage;
    int questKeyId, questKeySt, questKeyDs, questNameRebirths;
    /// <summary>
    /// Unscaled-time deadlines for the coordinate, memory and network readouts, plus the FPS
    /// sampling accumulators.
    /// </summary>
    float nextCoordinates, fpsElapsed, nextMemory, nextNetwork;
    int fpsFrames;
    HudPresentationData data;
    HudMapBanner mapBanner;
    /// <summary>
    /// UiScale.HudFactor at the last Resize. A change triggers another resize.
    /// </summary>
    float hudFactor;
    Label coordinatesLabel, fpsLabel;
    string hardwareLine, memoryLine;
    /// <summary>
    /// Seconds without a server message before NetworkWarning returns text.
    /// </summary>
    public const float SilentSeconds = 3f;
    string netWarning;
    GameObject _noticeObject;
    PanelSettings _noticeSettings;
    UIDocument _noticeDocument;
    HudToastView _toasts;
    UIWarningsHandlers _warnings;
    PlayerGeneral _orbEventPlayer;
    double _nextWorldScan;
    bool forceWorldScan;
    public VisualTreeAsset documentAsset;
    MinimapDrawing minimap;
    VisualElement minimapImage;
    float nextMinimap;
    public const string Preference = "HudToolkitEnabled";
    const bool EditorDisabled = false;
    /// <summary>
    /// Last display written to the root. null forces the next ApplyRootDisplay to write.
    /// </summary>
    DisplayStyle? appliedRootDisplay;
    /// <summary>
    /// UIDocuments this class created (the HUD and the notice layer), shared by every instance.
    /// Owns lets other code ask about a document.
    /// </summary>
    static readonly HashSet<UIDocument> OwnedDocuments = new HashSet<UIDocument>();
    ObjectHelper owner;
    GameObject player;
    GameObject documentObject;
    FrameRateReport.StillTracker heroStillTracker;
    PanelSettings settings;
    PanelTextSettings hudTextSettings;
    UIDocument document;
    /// <summary>
    /// Panel and retain state that SyncMenuFromView last applied. RefreshFromGame syncs again when
    /// either differs.
    /// </summary>
    string syncedPanel;
    bool syncedRetain;
    /// <summary>
    /// Counts how many legacy roots SuppressLegacy has scanned.
    /// </summary>
    internal int legacyGraphicScans;

    /// <summary>
    /// Destinations that OpenDestination opens itself. Every other id goes through the game menu
    /// controller.
    /// </summary>
    static bool DirectDestination(string id) {
        switch (id) {
        case "ChatBtn":
        case "Quests":
        case "PetMenuMinimap":
        case "Achivements":
        case "PvPInstance":
        case "DailyRewards":
        case "Titles":
            return true;
        default:
            return false;
        }
    }

    /// <summary>
    /// Opens a destination directly on the ObjectHelper. Ids outside the switch do nothing.
    /// </summary>
    void OpenDestination(string id) {
        switch (id) {
        case "ChatBtn": owner._s_chat(true); break;
        case "Quests": owner.populate_current_quests(); break;
        case "PetMenuMinimap": owner.TogglePetList(); break;
        case "Achivements": owner.AchievementPanelController.Toggle(); break;
        case "PvPInstance": owner.IRC_commands.IRCCommand("/arena"); break;
        case "DailyRewards": owner.DailyLoginUI.Toggle(); break;
        case "Titles": owner.TitlesPanelController.Toggle(); break;
        }
    }

    void PetGoneNotice() {
        owner.NotificationHandler?.UpdateLocalizedWarnings(()
            => ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.hud.pet.gone", "This pet is no longer out. Open the pet panel again."));
    }

    /// <summary>
    /// Queues an invite on the HUD of this helper and returns false when no HUD is active, so the
    /// caller can present it another way. An earlier invite of the same kind from the same sender
    /// is replaced. Ids come from an increasing serial, and seconds at or below 0 make the invite
    /// never expire. Example: 30 seconds at unscaled time 100 expires at 130.
    /// </summary>
    public static bool Offer(ObjectHelper helper, string kind, string from, string detail,
        float seconds, Action accept, Action decline, string detailKey = null, string[] detailArgs = null) {
        HudRuntimeController hud = helper == null ? null : helper.GetComponent<HudRuntimeController>();
        if (hud == null || !hud.Active)
            return false;
        // Removing first keeps one entry per kind and sender. The replaced invite's callbacks are
        // dropped without being called.
        hud.invites.RemoveAll(i => i.invite.kind == kind && i.invite.from == from);
        hud.invites.Add((new HudInvite {
            id = (++hud.inviteSerial).ToString(), kind = kind, from = from, detail = detail,
            detailKey = detailKey, detailArgs = detailArgs, duration = seconds
        }, accept, decline, seconds > 0f ? Time.unscaledTime + seconds : 0f));
        return true;
    }

    /// <summary>
    /// Drops every invite of a kind without calling any callback. A missing HUD is ignored.
    /// </summary>
    public static void RemoveInvites(ObjectHelper helper, string kind) {
        HudRuntimeController hud = helper == null ? null : helper.GetComponent<HudRuntimeController>();
        if (hud != null)
            hud.invites.RemoveAll(i => i.invite.kind == kind);
    }

    /// <summary>
    /// Only party and guild invites are filtered by the chat block list.
    /// </summary>
    static bool IsBlockedInviteKind(string kind) {
        return kind == "Party" || kind == "Guild";
    }

    /// <summary>
    /// An invite counts as blocked only when the chat UI exists and hides its sender.
    /// </summary>
    bool IsBlockedInvite(HudInvite invite) {
        return invite != null && IsBlockedInviteKind(invite.kind)
            && owner != null && owner.IRC_UI != null && owner.IRC_UI.HidesBlocked(invite.from);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries still to be checked. When something was
    /// removed and the HUD is active, the invite list is pushed to the view at once instead of
    /// waiting for the next refresh.
    /// </summary>
    public static void RemoveBlockedInvites(ObjectHelper helper) {
        HudRuntimeController hud = helper == null ? null : helper.GetComponent<HudRuntimeController>();
        if (hud == null)
            return;
        bool removed = false;
        for (int i = hud.invites.Count - 1; i >= 0; i--) {
            if (!hud.IsBlockedInvite(hud.invites[i].invite))
                continue;
            hud.invites.RemoveAt(i);
            removed = true;
        }
        if (removed && hud.Active && hud.data != null) {
            hud.data.invites = hud.ReadInvites();
            hud.View.RefreshLive(hud.data);
        }
    }

    /// <summary>
    /// Prunes expired invites and refreshes each invite's remaining time. It returns an array the
    /// view may compare by reference.
    /// </summary>
    HudInvite[] ReadInvites() {
        float now = Time.unscaledTime;
        for (int i = invites.Count - 1; i >= 0; i--)
            if (invites[i].expiresAt > 0f && now >= invites[i].expiresAt)
                invites.RemoveAt(i);
        bool identity = inviteData.Length != invites.Count;
        for (int i = 0; i < invites.Count; i++) {
            var live = invites[i];
            // The tuple is a copy, but its invite field refers to the shared object, so this
            // updates the invite the view holds.
            live.invite.remaining = live.expiresAt > 0f ? live.expiresAt - now : 0f;
            if (!identity && !ReferenceEquals(inviteData[i], live.invite))
                identity = true;
        }
        // A new array is built only when the count changed or some position holds a different
        // invite. Otherwise the remaining times were already updated in place.
        if (identity) {
            inviteData = new HudInvite[invites.Count];
            for (int i = 0; i < invites.Count; i++)
                inviteData[i] = invites[i].invite;
        }
        return inviteData;
    }

    /// <summary>
    /// Handles every action string the view raises. Nothing runs without a player and view, or
    /// while the player is dead. Prefixes are tested in order, so an earlier branch hides later
    /// ones: any action starting with "pet" is dropped here when minions_v1 is on.
    /// </summary>
    void Route(string action) {
        if (player == null || View == null || !data.alive)
            return;
        // The text after "layout:" is saved verbatim and later read by ImportLayout in Install and
        // ReloadSaved.
        if (action.StartsWith("layout:", StringComparison.Ordinal)) {
            PlayerPrefs.SetString(LayoutKey, action.Substring(7));
            PlayerPrefs.Save();
            return;
        }
        PlayerGeneral general = player.GetComponent<PlayerGeneral>();
        // Quick-navigation shortcut. A visible achievements panel is hidden unless it is the
        // target. Non-direct ids and the pet minimap go through the menu controller's quick
        // navigation. Direct ids close the HUD panel and sync the menu before opening, and only
        // when the exit panel is not up and the controller allows the id.
        if (action.StartsWith("shortcut:", StringComparison.Ordinal)) {
            string id = action.Substring(9);
            if (id != "Achivements" && owner.AchievementPanelController != null
                && owner.AchievementPanelController.IsVisible)
                owner.AchievementPanelController.Hide();
            menu?.Refresh();
            if (!DirectDestination(id) || id == "PetMenuMinimap") {
                menu?.InvokeFromQuickNavigation(id);
            } else if (View.OpenPanel != "exit" && menu != null && menu.QuickNavigationCanUse(id)) {
                View.ShowPanel("");
                SyncMenuFromView();
                OpenDestination(id);
            }
        } else if (action.StartsWith("invite:", StringComparison.Ordinal)) {
            // Expects "invite:accept:<id>" or "invite:decline:<id>". Any word other than "accept"
            // selects decline.
            string[] parts = action.Split(':');
            int i = parts.Length == 3 ? invites.FindIndex(live => live.invite.id == parts[2]) : -1;
            if (i < 0)
                return;
            var invite = invites[i];
            // The invite is removed before its callback runs, so it cannot be chosen twice. A
            // blocked one is dropped without calling either callback.
            invites.RemoveAt(i);
            if (IsBlockedInvite(invite.invite))
                return;
            Action chosen = parts[1] == "accept" ? invite.accept : invite.decline;
            if (chosen != null)
                chosen();
        } else if (action.StartsWith("menu:", StringComparison.Ordinal)) {
            // Game menu entry. The pet minimap and map bosses are left to other handling.
            string id = action.Substring(5);
            if (id == "PetMenuMinimap" || id == "MapBosses")
                return;
            menu?.Refresh();
            if (DirectDestination(id)) {
                // A direct destination opens from the menu only while the menu panel is open and
                // the controller allows the id. The panel is closed and synced first.
                if (nativeMenu && View.OpenPanel == "menu" && menu != null && menu.HudCanUse(id)) {
                    View.ShowPanel("");
                    SyncMenuFromView();
                    OpenDestination(id);
                }
            } else {
                menu?.InvokeFromHud(id);
            }
            if (View == null || owner == null)
                return;
            // If the menu controller did not stay shown after the action, the HUD closes its panel
            // instead of syncing a menu that is gone.
            if (nativeMenu && (menu == null || !menu.IsShown)) {
                View.ShowPanel("");
                return;
            }
            SyncMenuFromView();
        } else if (action == "open-chat") {
            OpenDestination("ChatBtn");
        } else if (action == "minions-team") {
            MinionWindowController.TryOpen(owner, false, MinionWindowView.Tab.Team);
        } else if (action.StartsWith("emote:", StringComparison.Ordinal)) {
            PlayerAnimatorC animator = player.GetComponent<PlayerAnimatorC>();
            if (animator != null && !animator.PlayEmoteCommand(action.Substring(6)))
                owner.NotificationHandler?.UpdateLocalizedWarnings(
                    () => ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.hud.emote.refused", "Stand still and stop fighting to use an emote."));
        } else if (action.StartsWith("quest-ready:", StringComparison.Ordinal)) {
            // Opens the quest panel only for a tracked quest whose log reached done and whose
            // quest data is present.
            if (int.TryParse(action.Substring(12), out int id) && general != null && general.PlayerQuestInfo?.QuestLogs?.Any(q => q.id == id && q.tr && q.log == QuestLogs.status.done && q.Quest != null) == true)
                QuestsPanelController.Open(owner).ShowQuest(id);
        } else if (action == "quest-guide") {
            if (owner.tutorialPopup != null)
                owner.tutorialPopup.RestoreGuidance();
        } else if (action == "instance-leave") {
            owner.dc_back_to_open_world_ask();
        } else if (action == "quests") {
            OpenDestination("Quests");
        } else if (action.StartsWith("mode:", StringComparison.Ordinal)) {
            // The mode word is suffixed, so "mode:PK" requests "PKMode".
            owner.PKToggleNow(action.Substring(5) + "Mode");
        } else if (action == "mode-area-locked") {
            // Chooses between two warnings: one when the player stands in a place where PK stays
            // locked, one for any other place outside a PvP area.
            PlayerMPSync sync = player.GetComponent<PlayerMPSync>();
            bool safePlace = PlayerPVPDamage.InSafePlace(player.transform.position,
                sync != null ? sync.LatestTeleportPos : Vector3.zero,
                general != null && general.PlayerGuild != null
                    ? general.PlayerGuild.player_location_scene_name : null);
            owner.NotificationHandler?.UpdateLocalizedWarnings(() => safePlace
                ? ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.hud.pk.safe_locked", "Safe place: walk out to use PK.")
                : ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.hud.pk.area_locked", "Go to a PvP area to use PK."));
        } else if (action == "karma-info") {
            KarmaText.ShowRules(owner, KarmaText.OwnKarma.Invoke(), 0);
        } else if (action == "mode-unavailable") {
            // The gold figure comes from remote vars and is 0 when they are missing. It is
            // captured for the localized message.
            int gold = owner.variables_puller != null && owner.variables_puller.RemoteVars != null
                ? owner.variables_puller.RemoteVars.pvp_gold_required : 0;
            owner.NotificationHandler?.UpdateLocalizedWarnings(() =>
                string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.hud.pk.need_gold", "You need {0} gold to turn on PK mode."), gold));
        } else if (action.StartsWith("skill:", StringComparison.Ordinal)) {
            // The slot number is passed on as parsed. Range checks are left to UseSkill.
            if (int.TryParse(action.Substring(6), out int slot))
                owner.UseSkill(slot);
        } else if (action.StartsWith("potion:", StringComparison.Ordinal)) {
            // Only 0 (HP) and 1 (MP) are accepted.
            if (int.TryParse(action.Substring(7), out int kind) && kind >= 0 && kind < 2)
                player.GetComponent<PlayerInventory>().UsePotion(kind == 0 ? Item.UseAs.HPPotion : Item.UseAs.MPPotion);
        } else if (action == "swap") {
            owner.swap_skills(null);
        } else if (action == "target") {
            owner.autoAim(null);
        } else if (action == "target-clear-explicit") {
            player.GetComponent<PlayerTargetController>()?.ManualClear();
        } else if (action == "target-clear") {
            // A tap on the target bar clears the target only when the targeting setting allows it.
            // The explicit variant above always clears.
            if (TargetingSettings.TapBarClears)
                player.GetComponent<PlayerTargetController>()?.ManualClear();
        } else if (action == "loot") {
            owner.pickUp(null);
        } else if (DirectDestination(action)) {
            OpenDestination(action);
        } else if (action.StartsWith("service:", StringComparison.Ordinal)) {
            string[] parts = action.Split(':');
            if (!(parts.Length == 3 && int.TryParse(parts[1], out int flag)
                && int.TryParse(parts[2], out int job) && owner.InvokeHudServiceAction(flag, job))) {
                owner.NotificationHandler?.UpdateLocalizedWarnings(() =>
                    ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.hud.service.not_owned", "You do not own this service."));
                owner.IAPmanager?.OpenRemoteServicesShop();
                forceCollections = true;
            }
        } else if (action.StartsWith("pet", StringComparison.Ordinal) && general.FeatureOn("minions_v1")) {
            return;
        } else if (action == "pet-check-all") {
            foreach (int uid in general.pets_alive_UID.ToArray())
                owner.checkin_pet(uid);
        } else if (action.StartsWith("pet-check:", StringComparison.Ordinal)) {
            // A pet that is no longer alive gets the gone notice instead of a check-in.
            if (int.TryParse(action.Substring(10), out int check) && general.pets_alive_UID.Contains(check))
                owner.checkin_pet(check);
            else
                PetGoneNotice();
        } else if (action.StartsWith("pet:", StringComparison.Ordinal)) {
            // Expects "pet:<uid>:<slot>". The action runs only when the slot exists in both the
            // keys read for the HUD and the current keys, the two keys match and the helper
            // accepts it. This stops a press on a stale row from running a different action.
            string[] parts = action.Split(':');
            if (parts.Length == 3 && int.TryParse(parts[1], out int uid) && int.TryParse(parts[2], out int slot)) {
                string[] visibleKeys = owner.HudPetActionKeys(uid);
                if (!(petActions.TryGetValue(uid, out string[] readKeys) && slot >= 0
                        && slot < visibleKeys.Length && slot < readKeys.Length
                        && visibleKeys[slot] == readKeys[slot]
                        && owner.InvokeHudPetAction(uid, readKeys[slot]))) {
                    owner.NotificationHandler?.UpdateLocalizedWarnings(() =>
                        ArmoryLocalizationHelper.LocalizeWithFallback(
                            "ui.pets.no.longer.out", "That pet is no longer out. Summon it from the Pet Book."));
                    forceCollections = true;
                }
            } else
                PetGoneNotice();
        } else if (action.StartsWith("party:", StringComparison.Ordinal)) {
            // Splits into at most three parts, so a player name containing ':' stays whole in
            // parts[2].
            string[] parts = action.Split(new[] { ':' }, 3);
            if (parts.Length != 3)
                return;
            // Invite always goes through. Leave needs a party. Kick and transfer need leadership
            // and a named member who is not the player. Transfer also needs the handover switch.
            if (parts[1] == "invite")
                general.InviteToParty(parts[2]);
            if (parts[1] == "leave" && general.PartyList.Count > 0)
                general.CmdLeaveParty();
            if (parts[1] == "kick" && general.isPartyLeader && general.PartyList.Any(m => m.PlayerName == parts[2] && m.PlayerName != data.playerName))
                general.CmdKickParty(parts[2]);
            if (parts[1] == "transfer" && CodeSwitches.PartyHandoverOn && general.isPartyLeader && general.PartyList.Any(m => m.PlayerName == parts[2] && m.PlayerName != data.playerName))
                general.RequestPartyHandover(parts[2]);
        }
    }

    /// <summary>
    /// The view's target source. It returns an empty signal when there is no player, panel or
    /// camera, otherwise target position, portrait and, while the pick cone shows, its geometry.
    /// </summary>
    HudTargetSignal ReadTargetSignal(VisualElement layer) {
        var signal = new HudTargetSignal();
        if (player == null || layer.panel == null)
            return signal;
        Camera camera = owner.GetTrackedMainCamera();
        if (camera == null)
            return signal;
        // The cone radius is the horizontal screen distance between the player and a point
        // PickRangeUnits to the camera's right. Example: player at x 400 and edge at 520 give a
        // radius of 120.
        if (View != null && View.PickConeActive) {
            coneProjections++;
            Vector3 source = player.transform.position;
            signal.playerOnScreen = HudWorldLabelSource.TryProject(camera, layer, source, Screen.height, safeArea, out signal.playerAt);
            HudWorldLabelSource.TryProject(camera, layer,
                source + camera.transform.right * TargetingSettings.PickRangeUnits,
                Screen.height, safeArea, out Vector2 edge);
            signal.pickRadius = Mathf.Abs(edge.x - signal.playerAt.x);
            signal.facing = AutoTargeting.Facing(player);
            signal.halfConeDegrees = PickAreaDegrees[TargetingSettings.PickArea] * .5f;
        }
        // Reuses the reader's controller for the same player to skip a GetComponent call.
        PlayerTargetController controller = gameRead != null && gameRead.Local == player ? gameRead.Target
            : player.GetComponent<PlayerTargetController>();
        GameObject target = controller == null ? null : controller.GetCurrentTarget();
        // Without a target the portrait cache is cleared, so a later target resolves its renderer
        // again.
        if (target == null) {
            pictureTarget = null;
            pictureRenderer = null;
            return signal;
        }
        signal.target = target;
        signal.isPlayer = target.GetComponent<PlayerStats>() != null;
        signal.targetOnScreen = HudWorldLabelSource.TryProject(camera, layer, target.transform.position, Screen.height, safeArea, out signal.targetAt);
        // The renderer is resolved only when the target changes: a player body renderer first,
        // then an enemy sprite renderer, then any child SpriteRenderer. The sprite itself is read
        // every call so animation frames follow.
        if (target != pictureTarget) {
            pictureTarget = target;
            PlayerAnimatorC playerAnimator = target.GetComponent<PlayerAnimatorC>();
            EnemyAnimator enemyAnimator = target.GetComponent<EnemyAnimator>();
            pictureRenderer = playerAnimator != null && playerAnimator.body_renderer != null ? playerAnimator.body_renderer
                : enemyAnimator != null && enemyAnimator.spriteRenderer != null ? enemyAnimator.spriteRenderer
                : target.GetComponentInChildren<SpriteRenderer>();
        }
        signal.picture = pictureRenderer != null ? pictureRenderer.sprite : null;
        return signal;
    }

    /// <summary>
    /// Fills the guide fields. The first report tip takes precedence over tutorial guidance and
    /// shows without a hint or an open card.
    /// </summary>
    void ReadGuide(HudPresentationData d) {
        TutorialPopupController guide = owner == null ? null : owner.tutorialPopup;
        PlayerGeneral general = gameRead == null ? null : gameRead.General;
        if (general != null && general.ShowFirstReportTip(d.alive && !d.spectator, View.OpenPanel)) {
            d.guideId = "report-first-tip";
            (d.guideTitle, d.guideText) = PlayerGeneral.FirstReportTipCopy();
            d.guideHint = null;
            d.guideCardOpen = false;
            return;
        }
        string id = guide == null ? null : guide.GuidanceId;
        d.guideId = id;
        if (id == null) {
            d.guideTitle = d.guideText = d.guideHint = null;
            d.guideCardOpen = false;
            return;
        }
        d.guideTitle = guide.GuidanceTitle;
        d.guideText = guide.GuidanceInstruction;
        // The card counts as open either while shown or while the guidance waits.
        d.guideCardOpen = guide.GuidanceCardShown || guide.GuidanceWaits;
        string hintId = guide.GuidanceHintId;
        string language = LocalizationManager.Language;
        // The hint text is fetched again only when the hint id or the language changes. A null id
        // clears it.
        if (hintId != guideHintId || language != guideHintLanguage) {
            guideHintId = hintId;
            guideHintLanguage = language;
            guideHint = hintId == null ? null : guide.GuidanceHint;
        }
        d.guideHint = guideHint;
    }

    /// <summary>
    /// One-off read with a fresh reader. It shares no change caches with the live HUD, so every
    /// text is formatted.
    /// </summary>
    public static HudPresentationData Snapshot(ObjectHelper helper, GameObject local) {
        return new GameReadState(local).Read(helper);
    }

    /// <summary>
    /// The cap is level 150 below 30 rebirths and 9000 from 30 rebirths on. A next-level
    /// requirement of long.MaxValue also counts. Example: level 150 with 10 rebirths is capped;
    /// with 30 rebirths it is not.
    /// </summary>
    internal static bool AtLevelCap(int level, int rebirths, long nextLevelExp) {
        return level >= (rebirths < 30 ? 150 : 9000)
            || nextLevelExp == long.MaxValue;
    }

    /// <summary>
    /// Full at the cap, 0 when the requirement is zero or negative, otherwise the clamped ratio in
    /// double. Example: 250 of 1000 gives 0.25.
    /// </summary>
    internal static float ExperienceProgress(bool maxLevel, long thisLevelExp, long expForLevel) {
        return maxLevel ? 1f : expForLevel <= 0 ? 0f : Mathf.Clamp01((float)((double)thisLevelExp / expForLevel));
    }

    /// <summary>
    /// Clamps the EXP into [0, requirement]. Example: 1200 of 1000 gives 1000, and -5 gives 0.
    /// </summary>
    internal static long ExpInLevel(long thisLevelExp, long expForLevel) {
        return expForLevel <= 0 || thisLevelExp < 0 ? 0 : thisLevelExp > expForLevel ? expForLevel : thisLevelExp;
    }

    /// <summary>
    /// Percent with one decimal from truncated tenths. Only a full bar reaches 1000, so a nearly
    /// full bar shows 99.9. Example: 1234 of 5000 gives 246 tenths, "24.6 %".
    /// </summary>
    internal static string ExpPercentTenths(long thisLevelExp, long expForLevel) {
        long into = ExpInLevel(thisLevelExp, expForLevel);
        long tenths = expForLevel <= 0 ? 0 : into >= expForLevel ? 1000
            : Math.Min(999, (long)((double)into / expForLevel * 1000d));
        return (tenths / 10) + "." + (tenths % 10) + " %";
    }

    /// <summary>
    /// Compact amount and requirement plus the percent, as "a / b (p %)".
    /// </summary>
    internal static string ExpPairText(long thisLevelExp, long expForLevel) {
        return ProgressionFormat.Compact(ExpInLevel(thisLevelExp, expForLevel)) + EffectDetailSeparator
            + ProgressionFormat.Compact(Math.Max(0, expForLevel))
            + " (" + ExpPercentTenths(thisLevelExp, expForLevel) + ")";
    }

    /// <summary>
    /// Localized EXP readout. At the cap it shows the max-level text instead.
    /// </summary>
    internal static string ExpNumbersText(bool maxLevel, long thisLevelExp, long expForLevel) {
        return maxLevel ? ExpMaxLevelText() : string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.exp.numbers", "{0} / {1} EXP ({2})"),
            ProgressionFormat.Compact(ExpInLevel(thisLevelExp, expForLevel)),
            ProgressionFormat.Compact(Math.Max(0, expForLevel)),
            ExpPercentTenths(thisLevelExp, expForLevel));
    }

    /// <summary>
    /// Remaining EXP to the next level, the requirement minus the clamped amount. Empty at the cap.
    /// </summary>
    internal static string ExpToNextText(bool maxLevel, long thisLevelExp, long expForLevel) {
        return maxLevel ? "" : string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.exp.tonext", "to next level: {0}"),
            ProgressionFormat.Compact(Math.Max(0, expForLevel) - ExpInLevel(thisLevelExp, expForLevel)));
    }

    internal static string ExpMaxLevelText() {
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.exp.max", "Max level");
    }

    /// <summary>
    /// Uses the pair form while it fits in ExpBarTextMaxChars characters, otherwise only the
    /// percent.
    /// </summary>
    internal static string ExpBarText(bool maxLevel, long thisLevelExp, long expForLevel) {
        if (maxLevel)
            return ExpMaxLevelText();
        string pair = ExpPairText(thisLevelExp, expForLevel);
        return pair.Length <= ExpBarTextMaxChars ? pair : ExpPercentTenths(thisLevelExp, expForLevel);
    }

    internal const int ExpBarTextMaxChars = 24;

    /// <summary>
    /// Finds the first HP potion and the first MP potion in equipped order, into slots 0 and 1.
    /// Both slots are cleared first, so a missing list or fetcher leaves them null. The scan stops
    /// once both are found, and later potions of a filled kind are skipped.
    /// </summary>
    internal static void FirstPotions(List<InventoryItem> equippedList, Func<int, Item> fetch,
        InventoryItem[] items, Item[] definitions) {
        items[0] = items[1] = null;
        definitions[0] = definitions[1] = null;
        if (equippedList == null || fetch == null)
            return;
        for (int i = 0; i < equippedList.Count && (items[0] == null || items[1] == null); i++) {
            InventoryItem candidate = equippedList[i];
            if (candidate == null)
                continue;
            Item item = fetch(candidate.itemID);
            int kind = item == null ? -1 : item.useAs == Item.UseAs.HPPotion ? 0
                : item.useAs == Item.UseAs.MPPotion ? 1 : -1;
            if (kind >= 0 && items[kind] == null) {
                items[kind] = candidate;
                definitions[kind] = item;
            }
        }
    }

    /// <summary>
    /// Subscribed once for the life of the class, so every inventory list change invalidates the
    /// potion lock caches.
    /// </summary>
    static HudRuntimeController() {
        Inventory.ListsChanged += () => lockListVersion++;
    }

    /// <summary>
    /// Returns the cached lock state unless the inventory, the item unique id or the list version
    /// changed since the slot was computed. A new inventory also invalidates the other slot.
    /// </summary>
    static bool PotionLocked(Inventory inventory, int slot, InventoryItem equipped) {
        if (equipped == null || inventory == null)
            return false;
        bool stale = lockOwner != inventory || lockUid[slot] != equipped.itemUniqueID
            || lockVersion[slot] != lockListVersion;
        if (stale) {
            if (lockOwner != inventory) {
                lockOwner = inventory;
                lockVersion[0] = lockVersion[1] = -1;
            }
            lockUid[slot] = equipped.itemUniqueID;
            lockVersion[slot] = lockListVersion;
            lockState[slot] = inventory.locked_items_UID.Contains(equipped.itemUniqueID);
        }
        return lockState[slot];
    }

    static string[] CreateSkillCooldownKeys() {
        var keys = new string[6];
        for (int i = 0; i < keys.Length; i++)
            keys[i] = ObjectHelper.SkillCooldownKey(i);
        return keys;
    }

    /// <summary>
    /// Builds effect keys as "buff_&lt;id&gt;" and "debuff_&lt;id&gt;", then adds chill, poison,
    /// bleed and status-token keys. Distinct drops repeats, for example chill from both the
    /// difficulty slow and the personal ice value.
    /// </summary>
    public static string[] Effects(PlayerConditions conditions, PersonalElementVisuals personal) {
        List<string> keys = conditions.buffs.Select(id => "buff_" + id)
            .Concat(conditions.de_buffs.Select(id => "debuff_" + id)).ToList();
        bool hasPersonal = personal != null;
        if (conditions.difficultyIceSlow || hasPersonal && personal.Ice > 0)
            keys.Add(ChillEffect);
        if (hasPersonal && personal.Poison > 0)
            keys.Add("debuff_9010");
        if (hasPersonal && personal.Blood > 0)
            keys.Add("debuff_9030");
        if (conditions.statusText != null && conditions.statusText.Contains(ModifierDotToken))
            keys.Add("debuff_9020");
        return keys.Distinct().ToArray();
    }

    /// <summary>
    /// Tooltip text for one effect key. Scroll keys go to ScrollDetail. Other keys start from the
    /// effect name plus time left, then look in the status text for a part carrying the element
    /// mark or the token mark. Detail relies on effectsOwner, which CachedEffects sets, so without
    /// it the bare name is returned.
    /// </summary>
    public static string EffectDetail(string key) {
        if (IsScroll(key))
            return ScrollDetail(key);
        string name = HudDrawing.EffectName(key);
        if (key == null || effectsOwner == null)
            return name;
        // Maps a key to its status token, so "debuff_12" becomes "debuff.12".
        string token = key.Replace("debuff_", "debuff.").Replace("buff_", "buff.");
        string element = key == ChillEffect ? "chill" : key == "debuff_9010" ? "poison" : key == "debuff_9030" ? "bleed" : null;
        // Time left is read by element name first for the three element effects, then by token.
        string left = (element == null ? null : effectsOwner.TimeLeft(element)) ?? effectsOwner.TimeLeft(token);
        if (left != null)
            name = name + " " + left;
        string status = effectsOwner.ShownStatusText();
        if (string.IsNullOrEmpty(status))
            return name;
        string tokenMark = "{{" + token + "}}";
        string elementMark = element == null ? null : "{{" + element + "}}";
        string tokenPart = null, elementPart = null;
        // Status lines split further on the dot separator. The first part carrying each mark wins.
        foreach (string line in status.Split('\n'))
            foreach (string part in line.Split(new[] { "  ·  " }, StringSplitOptions.RemoveEmptyEntries)) {
                if (elementPart == null && elementMark != null && part.Contains(elementMark))
                    elementPart = part;
                if (tokenPart == null && part.Contains(tokenMark))
                    tokenPart = part;
            }
        string elementText = FormatEffectDetail(elementPart);
        string tokenText = FormatEffectDetail(tokenPart);
        // Returns element and token detail joined, either one alone, or the name when neither part
        // was found.
        if (elementText.Length == 0)
            return tokenText.Length != 0 ? tokenText : name;
        return tokenText.Length != 0 ? elementText + EffectDetailSeparator + tokenText : elementText;
    }

    /// <summary>
    /// Localizes one status part, strips rich-text tags and trims a leading "+ " or "- ". Example:
    /// "&lt;b&gt;+ 5% speed&lt;/b&gt;" gives "5% speed" after localization.
    /// </summary>
    static string FormatEffectDetail(string part) {
        if (part == null)
            return "";
        string text = Regex.Replace(PlayerStatusText.Localize(part, DifficultyPanelController.Localize), "<[^>]+>", "").Trim();
        return text.StartsWith("+ ", StringComparison.Ordinal) || text.StartsWith("- ", StringComparison.Ordinal)
            ? text.Substring(2) : text;
    }

    /// <summary>
    /// Returns the cached keys while the conditions object, the effect hash and the status text
    /// reference all match. A different conditions object clears the cache, and the personal
    /// element component is looked up again until found.
    /// </summary>
    static string[] CachedEffects(PlayerConditions conditions) {
        if (effectsOwner != conditions) {
            effectsOwner = conditions;
            effectsPersonal = null;
            effectKeys = null;
        }
        if (effectsPersonal == null)
            conditions.TryGetComponent(out effectsPersonal);
        int hash = EffectHash(conditions, effectsPersonal);
        if (effectKeys != null && hash == effectsHash && ReferenceEquals(effectsStatus, conditions.statusText))
            return effectKeys;
        effectsHash = hash;
        effectsStatus = conditions.statusText;
        return effectKeys = Effects(conditions, effectsPersonal);
    }

    /// <summary>
    /// Order-sensitive hash of buff ids, debuff ids, their counts, the ice slow flag and the
    /// personal element values when present. Unchecked integer overflow simply wraps.
    /// </summary>
    static int EffectHash(PlayerConditions conditions, PersonalElementVisuals personal) {
        int hash = 17;
        foreach (int id in conditions.buffs)
            hash = hash * 31 + id;
        hash = hash * 31 + conditions.buffs.Count;
        foreach (int id in conditions.de_buffs)
            hash = hash * 37 + id;
        hash = hash * 31 + conditions.de_buffs.Count;
        hash = hash * 31 + (conditions.difficultyIceSlow ? 1 : 0);
        if (personal != null)
            hash = ((hash * 31 + personal.Ice) * 31 + personal.Poison) * 31 + personal.Blood;
        return hash;
    }

    /// <summary>
    /// Same as InfusionsAt at the current Unix time.
    /// </summary>
    public static HudInfusion[] Infusions(ObjectHelper helper, PlayerBuffData buffs) {
        return InfusionsAt(helper, buffs, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Two passes: count active potion infusions, then fill reused row objects in enum order. The
    /// returned array is shared static state and stays the same object while the count is
    /// unchanged.
    /// </summary>
    internal static HudInfusion[] InfusionsAt(ObjectHelper helper, PlayerBuffData buffs, long now) {
        int count = 0;
        foreach (PersistentBuffType type in infusionTypes)
            if (InfusionItem(helper, buffs?.GetBuff(type), now) != null)
                count++;
        if (infusionData.Length != count) {
            infusionData = new HudInfusion[count];
            for (int i = 0; i < count; i++)
                infusionData[i] = new HudInfusion();
        }
        int next = 0;
        foreach (PersistentBuffType type in infusionTypes) {
            PersistentBuff buff = buffs?.GetBuff(type);
            Item source = InfusionItem(helper, buff, now);
            if (source == null)
                continue;
            HudInfusion row = infusionData[next++];
            row.type = (int)type;
            row.sourceItemId = source.ItemID;
            row.expiresAt = buff.expiresAtTimestamp;
            row.sprite = ItemSprite(helper, source);
        }
        return infusionData;
    }

    /// <summary>
    /// An infusion counts only while unexpired and while its source item resolves to an HP or MP
    /// potion. A missing helper, database or resource database yields none.
    /// </summary>
    static Item InfusionItem(ObjectHelper helper, PersistentBuff buff, long now) {
        if (buff == null || buff.expiresAtTimestamp <= now || helper == null
            || helper.ItemDatabase == null || helper.list_of_resourcesDB == null)
            return null;
        Item item = helper.ItemDatabase.FetchItemByID(buff.sourceItemId);
        return item != null && (item.useAs == Item.UseAs.HPPotion || item.useAs == Item.UseAs.MPPotion) ? item : null;
    }

    /// <summary>
    /// Classifies a slot again only when its source id changed, and returns true then. When the
    /// source item is missing, the art falls back to FirstScrollItem + 2 × enum value, so a type
    /// with value 3 uses item 29406.
    /// </summary>
    static bool ClassifyScroll(ObjectHelper helper, int index, int sourceId) {
        if (sourceId == scrollSource[index])
            return false;
        scrollIsPotion[index] = false;
        scrollArt[index] = null;
        if (helper == null || helper.ItemDatabase == null || helper.list_of_resourcesDB == null)
            return false;
        Item source = helper.ItemDatabase.FetchItemByID(sourceId);
        scrollIsPotion[index] = source != null
            && (source.useAs == Item.UseAs.HPPotion || source.useAs == Item.UseAs.MPPotion);
        Item art = source ?? helper.ItemDatabase.FetchItemByID(FirstScrollItem + 2 * (int)infusionTypes[index]);
        scrollArt[index] = art == null ? null : ItemSprite(helper, art);
        scrollSource[index] = sourceId;
        return true;
    }

    /// <summary>
    /// Scroll keys are recognized by prefix only.
    /// </summary>
    public static bool IsScroll(string key) {
        return key != null && key.StartsWith(ScrollPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same as WithScrollsAt at the current Unix time.
    /// </summary>
    public static string[] WithScrolls(string[] effects, ObjectHelper helper, PlayerBuffData buffs, float expSeconds) {
        return WithScrollsAt(effects, helper, buffs, expSeconds, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Appends a key for each active scroll buff that is not a potion, plus the server EXP key
    /// while expSeconds is above 0. It also records the helper, buffs and seconds that the other
    /// static scroll methods read.
    /// </summary>
    internal static string[] WithScrollsAt(string[] effects, ObjectHelper helper, PlayerBuffData buffs, float expSeconds, long now) {
        // A different helper may resolve items differently, so every slot classification and the
        // server art are reset.
        if (!ReferenceEquals(helper, scrollHelper)) {
            for (int i = 0; i < scrollSource.Length; i++)
                scrollSource[i] = -1;
            serverExpArt = null;
        }
        scrollHelper = helper;
        scrollBuffs = buffs;
        scrollExpSeconds = expSeconds;
        int mask = expSeconds > 0f ? ServerExpBit : 0;
        bool reclassified = false;
        for (int i = 0; i < infusionTypes.Length; i++) {
            PersistentBuff buff = buffs?.GetBuff(infusionTypes[i]);
            if (buff == null || buff.expiresAtTimestamp <= now)
                continue;
            reclassified |= ClassifyScroll(helper, i, buff.sourceItemId);
            if (!scrollIsPotion[i])
                mask |= 1 << i;
        }
        // Returns the previous merged array when no slot was classified again, the mask is
        // unchanged and the effects array is the same reference. CachedEffects returns the same
        // reference while nothing changed.
        if (!reclassified && scrollMerged != null && mask == scrollMask && effects == scrollBase)
            return scrollMerged;
        scrollMask = mask;
        scrollBase = effects;
        // Without any scroll the input array itself is returned.
        if (mask == 0)
            return scrollMerged = effects;
        var merged = new List<string>(effects);
        for (int i = 0; i < infusionTypes.Length; i++)
            if ((mask & 1 << i) != 0)
                merged.Add(scrollKeys[i]);
        if ((mask & ServerExpBit) != 0)
            merged.Add(ServerExpScroll);
        return scrollMerged = merged.ToArray();
    }

    /// <summary>
    /// The server key maps to ExpGain. Any other key must be one of scrollKeys.
    /// </summary>
    static PersistentBuffType ScrollType(string key) {
        return key == ServerExpScroll ? PersistentBuffType.ExpGain : infusionTypes[Array.IndexOf(scrollKeys, key)];
    }

    /// <summary>
    /// Per-type art comes from ClassifyScroll. The server EXP art is loaded once from item
    /// ServerExpIconItem and retried while it stays null.
    /// </summary>
    public static Sprite ScrollSprite(string key) {
        if (key != ServerExpScroll) {
            int index = Array.IndexOf(scrollKeys, key);
            return index >= 0 ? scrollArt[index] : null;
        }
        if (serverExpArt == null && scrollHelper != null && scrollHelper.ItemDatabase != null
            && scrollHelper.list_of_resourcesDB != null) {
            Item item = scrollHelper.ItemDatabase.FetchItemByID(ServerExpIconItem);
            if (item != null)
                serverExpArt = ItemSprite(scrollHelper, item);
        }
        return serverExpArt;
    }

    /// <summary>
    /// Server EXP seconds are rounded up, so 0.2 s left shows as 1.
    /// </summary>
    public static long ScrollSecondsLeft(string key) {
        if (key == ServerExpScroll)
            return (long)Mathf.Ceil(Mathf.Max(0f, scrollExpSeconds));
        return scrollBuffs == null ? 0 : scrollBuffs.GetRemainingSeconds(ScrollType(key));
    }

    /// <summary>
    /// Buff name, effect percent with one decimal and remaining time. The server scroll always
    /// reports ServerExpPercent.
    /// </summary>
    public static string ScrollDetail(string key) {
        PersistentBuffType type = ScrollType(key);
        float value = key == ServerExpScroll ? ServerExpPercent : scrollBuffs == null ? 0f : scrollBuffs.GetEffectValue(type);
        return PotionInfusionPresentation.BuffName(type) + " +" + PlayerStatsFormat.Decimal(value, 1) + "%  "
            + ScrollTime(ScrollSecondsLeft(key));
    }

    /// <summary>
    /// Under an hour it shows minutes and seconds, otherwise hours and minutes. Examples: 725 gives
    /// "12m 5s", and 3725 gives "1h 2m".
    /// </summary>
    public static string ScrollTime(long seconds) {
        return seconds < 3600
            ? string.Format("{0}m {1}s", seconds / 60, seconds % 60)
            : string.Format("{0}h {1}m", seconds / 3600, seconds % 3600 / 60);
    }

    public static bool LowHealthWarningOff {
        get { return Pref(LowHealthWarningOffKey, ref warningOffPref); }
        set { SetPref(LowHealthWarningOffKey, ref warningOffPref, value); }
    }

    public static bool ReducedMotion {
        get { return Pref(ReducedMotionKey, ref reducedMotionPref); }
        set { SetPref(ReducedMotionKey, ref reducedMotionPref, value); }
    }

    /// <summary>
    /// Clamped to ExpBarOwnRow..ExpBarBottom on read and write, so an out-of-range stored value
    /// reads as the nearest end.
    /// </summary>
    public static int ExpBarPosition {
        get {
            if (expBarPositionPref < 0)
                expBarPositionPref = Mathf.Clamp(PlayerPrefs.GetInt(ExpBarPositionKey, ExpBarOwnRow), ExpBarOwnRow, ExpBarBottom);
            return expBarPositionPref;
        }
        set {
            expBarPositionPref = Mathf.Clamp(value, ExpBarOwnRow, ExpBarBottom);
            PlayerPrefs.SetInt(ExpBarPositionKey, expBarPositionPref);
            PlayerPrefs.Save();
        }
    }

    public static bool ExpNumbersAlways {
        get { return Pref(ExpNumbersAlwaysKey, ref expNumbersPref); }
        set { SetPref(ExpNumbersAlwaysKey, ref expNumbersPref, value); }
    }

    /// <summary>
    /// Highest valid index into HudOpacityPercents.
    /// </summary>
    public static int HudOpacityLastStep => HudOpacityPercents.Length - 1;

    public static int HudOpacityPercentAt(int step) {
        return HudOpacityPercents[step];
    }

    /// <summary>
    /// Index of the current opacity in the allowed list. The getter always yields a listed value,
    /// so this is a valid index.
    /// </summary>
    public static int HudOpacityStep => Array.IndexOf(HudOpacityPercents, HudOpacity);

    public static int HudOpacity {
        get {
            // Loaded once, defaulting to 100. A stored value outside the list is replaced by 100
            // in the cache but not in PlayerPrefs.
            if (hudOpacityPref < 0)
                hudOpacityPref = PlayerPrefs.GetInt(HudOpacityKey, HudOpacityDefault);
            if (Array.IndexOf(HudOpacityPercents, hudOpacityPref) < 0)
                hudOpacityPref = HudOpacityDefault;
            return hudOpacityPref;
        }
        set {
            // Values outside the list, and the current value, are ignored. A change is saved and
            // applied to the current helper's HUD at once.
            if (Array.IndexOf(HudOpacityPercents, value) < 0 || value == HudOpacity)
                return;
            hudOpacityPref = value;
            PlayerPrefs.SetInt(HudOpacityKey, value);
            PlayerPrefs.Save();
            ApplyHudOpacity(ObjectHelper.Current);
        }
    }

    /// <summary>
    /// Applies the opacity as a 0–1 factor to the HUD on the helper, when one exists.
    /// </summary>
    static void ApplyHudOpacity(ObjectHelper helper) {
        if (helper != null && helper.TryGetComponent(out HudRuntimeController hud))
            hud.View?.SetWidgetOpacity(HudOpacity / 100f);
    }

    /// <summary>
    /// Deletes every HUD preference, resets the caches to -1 so the next reads use defaults, and
    /// applies default opacity. With a live view it also resets the layout and applies the keyboard
    /// preset off phones.
    /// </summary>
    public static void ResetToDefaults(ObjectHelper helper) {
        PlayerPrefs.DeleteKey(LayoutKey);
        PlayerPrefs.DeleteKey(LowHealthWarningOffKey);
        PlayerPrefs.DeleteKey(ReducedMotionKey);
        PlayerPrefs.DeleteKey(ExpBarPositionKey);
        PlayerPrefs.DeleteKey(ExpNumbersAlwaysKey);
        PlayerPrefs.DeleteKey(HudOpacityKey);
        PlayerPrefs.Save();
        warningOffPref = reducedMotionPref = expBarPositionPref = expNumbersPref = hudOpacityPref = -1;
        ApplyHudOpacity(helper);
        if (helper != null && helper.TryGetComponent(out HudRuntimeController hud) && hud.View != null) {
            hud.View.ResetLayout();
            hud.UsePcStartLayout();
        }
    }

    /// <summary>
    /// Drops the cached preferences so they are read from PlayerPrefs again, then reapplies opacity
    /// and the saved layout. An empty layout resets to defaults. An invalid one is logged and
    /// leaves positions as they are.
    /// </summary>
    public static void ReloadSaved(ObjectHelper helper) {
        warningOffPref = reducedMotionPref = expBarPositionPref = expNumbersPref = hudOpacityPref = -1;
        ApplyHudOpacity(helper);
        if (helper == null || !helper.TryGetComponent(out HudRuntimeController hud) || hud.View == null)
            return;
        string layout = PlayerPrefs.GetString(LayoutKey, "");
        if (layout.Length == 0) {
            hud.View.ResetLayout();
            hud.UsePcStartLayout();
            return;
        }
        try {
            hud.View.ImportLayout(layout);
        } catch (ArgumentException) {
            Debug.LogWarning("[WARNING][HudRuntimeController][ReloadSaved] Saved HUD layout was invalid; kept the current positions.");
        }
    }

    /// <summary>
    /// -1 means not loaded. Missing keys read as 0 (false).
    /// </summary>
    static bool Pref(string key, ref int cache) {
        if (cache < 0)
            cache = PlayerPrefs.GetInt(key, 0);
        return cache != 0;
    }

    /// <summary>
    /// Writes through to PlayerPrefs and saves at once.
    /// </summary>
    static void SetPref(string key, ref int cache, bool value) {
        cache = value ? 1 : 0;
        PlayerPrefs.SetInt(key, cache);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Full opacity when there is no chat UI.
    /// </summary>
    float ReadChatOpacity() {
        return owner.IRC_UI == null ? 1f : owner.IRC_UI.FrontChatOpacity;
    }

    /// <summary>
    /// Compact number with one truncated decimal. Example: 1550 becomes 15 tenths, "1.5k". 999999
    /// gives "999.9k". 2340000 gives "2.3m". Values below 1000, negatives included, are printed as
    /// they are.
    /// </summary>
    static string Compact(long value) {
        if (value < 1000)
            return value.ToString();
        if (value < 1000000)
            return (value / 100 / 10d).ToString("0.#") + "k";
        return (value / 100000 / 10d).ToString("0.#") + "m";
    }

    /// <summary>
    /// A slot is usable only with no cooldown running. Remaining time is floored at 0, and the
    /// duration lets the view draw the sweep.
    /// </summary>
    static void ReadAbility(HudAbility ability, ObjectHelper helper, string key, bool available, Sprite sprite) {
        ObjectHelper.ActionCooldown cooldown = helper.ActionCooldownFor(key);
        ability.sprite = sprite;
        ability.available = cooldown == null && available;
        ability.remaining = cooldown == null ? 0f : Mathf.Max(0f, cooldown.remaining);
        ability.duration = cooldown == null ? 0f : cooldown.duration;
    }

    /// <summary>
    /// Skill icons are cached per skill id. A cached null is looked up again. Out-of-range slots or
    /// a missing resource database give null.
    /// </summary>
    public static Sprite SkillSprite(ObjectHelper helper, PlayerSkills skills, int index) {
        skill equipped = skills == null || index < 0 || index >= skills.equipped_skills.Count ? null : skills.equipped_skills[index];
        if (equipped == null || helper.list_of_resourcesDB == null)
            return null;
        if (!skillIcons.TryGetValue(equipped.SkillID, out Sprite icon) || icon == null)
            skillIcons[equipped.SkillID] = icon = AtlasIcon.Resolve(
                helper.list_of_resourcesDB.getSkillIcon(equipped.SkillID, equipped.classRequired));
        return icon;
    }

    /// <summary>
    /// Item icons are cached per item id. The resource database must exist; InfusionItem and
    /// ClassifyScroll check for it before calling.
    /// </summary>
    static Sprite ItemSprite(ObjectHelper helper, Item item) {
        if (!itemIcons.TryGetValue(item.ItemID, out Sprite icon) || icon == null)
            itemIcons[item.ItemID] = icon = helper.list_of_resourcesDB.getItemIcon(item);
        return icon;
    }

    static readonly Dictionary<int, Sprite> skillIcons = new Dictionary<int, Sprite>();
    static readonly Dictionary<int, Sprite> itemIcons = new Dictionary<int, Sprite>();
    /// <summary>
    /// Stable partition: unfinished tasks first, then finished, each group in original order. order
    /// must be as long as tasks. Example: progress 2/5, 5/5 and 0/1 gives tasks 0, 2, 1.
    /// </summary>
    internal static void OrderUnfinishedFirst(HudQuestTask[] tasks, HudQuestTask[] order) {
        int n = 0;
        for (int i = 0; i < tasks.Length; i++)
            if (tasks[i].current < tasks[i].required)
                order[n++] = tasks[i];
        for (int i = 0; i < tasks.Length; i++)
            if (tasks[i].current >= tasks[i].required)
                order[n++] = tasks[i];
    }

    /// <summary>
    /// Slow read run on the collections slot or when forced: party rows, the tracked quest, pets or
    /// services, and chat lines.
    /// </summary>
    void ReadCollections(HudPresentationData d) {
        PlayerGeneral general = gameRead != null && gameRead.Local == player
            ? gameRead.General : player.GetComponent<PlayerGeneral>();
        if (general == null)
            return;
        ReadParty(general, d);
        d.pets = Array.Empty<HudPet>();
        QuestLogs quest = TrackedQuest(general);
        var rows = quest?.Quest._tasks_to_complete;
        // Quest rows are rebuilt only when the tracked quest's identity changed. The required
        // amounts use the Ds value read at rebuild time.
        if (!SameQuest(quest)) {
            questTasks = Array.Empty<HudQuestTask>();
            questOrder = Array.Empty<HudQuestTask>();
            questIdentity = null;
            questNameLanguage = null;
            if (quest != null) {
                int ds = QuestsPanelView.Ds(quest.Quest, quest);
                questKeyId = quest.id;
                questKeySt = quest.st;
                questKeyDs = ds;
                questKeyTasks = new int[rows.Count];
                questTasks = new HudQuestTask[rows.Count];
                questOrder = new HudQuestTask[rows.Count];
                for (int i = 0; i < rows.Count; i++) {
                    var row = rows[i];
                    questKeyTasks[i] = row.task_id;
                    questTasks[i] = new HudQuestTask {
                        required = row.RequiredAmount(ds),
                        resolveName = () => QuestsPanelView.TrackedTaskName(quest, row, general)
                    };
                }
                questIdentity = quest.id + ":" + quest.st;
            }
        }
        if (quest != null) {
            string nameLanguage = LocalizationManager.Language;
            string features = general.enabledFeatures;
            // Rebirths affect task names only for tier quests. For other categories the key stays
            // 0.
            int rebirths = quest.Quest.category == Quest.quest_categories.tier
                ? general.PlayerStats?.Total_rebirths ?? 0 : 0;
            // Features are compared by reference, so any new features string resolves the names
            // again.
            if (nameLanguage != questNameLanguage || !ReferenceEquals(features, questNameFeatures)
                || rebirths != questNameRebirths) {
                questNameLanguage = nameLanguage;
                questNameFeatures = features;
                questNameRebirths = rebirths;
                // Task names scan quest data; resolve them only when their inputs change,
                // not once per rendered HUD frame.
                for (int i = 0; i < questTasks.Length; i++)
                    questTasks[i].name = questTasks[i].resolveName();
            }
            // Progress comes by index from quest.tp. A task without an entry counts 0. It is
            // refreshed on every collections read.
            for (int i = 0; i < questTasks.Length; i++)
                questTasks[i].current = i < quest.tp.Count ? quest.tp[i] : 0;
            OrderUnfinishedFirst(questTasks, questOrder);
        }
        // Tasks are shown only while the tracker is enabled.
        d.tasks = owner.TrackerEnabled && quest != null ? questOrder : Array.Empty<HudQuestTask>();
        d.questId = quest?.id ?? 0;
        d.questIdentity = questIdentity;
        d.questReady = quest?.log == QuestLogs.status.done;
        // Without minions_v1, pet rows come from living pets. Their action keys are recorded in
        // petActions, so Route can check them when a button is pressed.
        if (!general.FeatureOn("minions_v1") && owner.Inventory != null && owner.ItemDatabase != null)
            d.pets = owner.pet_data_constructor(general.pets_alive_UID.ToList()).Select(p => {
                int uid = p.InventoryItem.itemUniqueID;
                string[] keys = owner.HudPetActionKeys(uid);
                string[] actions = Array.ConvertAll(keys, LocalizationManager.Localize);
                petActions[uid] = keys;
                Sprite[] art = owner.list_of_resourcesDB.get_pet_ui_sprites("ui_pet_" + p.InventoryItem.itemID);
                return new HudPet {
                    id = uid.ToString(), name = p.Given_name,
                    species = LocalizationManager.Localize("item.name." + p.InventoryItem.itemID),
                    speciesKey = "item.name." + p.InventoryItem.itemID, actionKeys = keys, role = "",
                    sprite = art != null && art.Length != 0 ? art[0] : null, actions = actions
                };
            }).ToArray();
        // With minions_v1 the rows are owned services instead.
        if (general.FeatureOn("minions_v1"))
            d.pets = OwnedServices(general);
        string chat = owner.IRC_UI == null ? "" : owner.IRC_UI.FrontChatText;
        string language = LocalizationManager.Language;
        // While chat is visible, item names are asked for again on every collections read.
        if (IsVisible && ReadChatOpacity() > 0.01f)
            foreach (string code in chatLinkCodes)
                ItemLinkNames.Ask(code);
        if (d.chat != null && ReferenceEquals(chat, chatSource) && !chatLinksDirty
            && language == chatLanguage && chatPendingEpoch == ItemLinkNames.PendingEpoch)
            return; // The immutable row array already describes this exact chat text and language.
        chatSource = chat;
        chatLinksDirty = false;
        chatLanguage = language;
        chatPendingEpoch = ItemLinkNames.PendingEpoch;
        d.chat = BuildChatLines(chat, senderPresentation);
        CollectChatLinkCodes(d.chat, chatLinkCodes);
        if (chatLinkCodes.Count > 0 && !chatLinksHooked) {
            ItemLinkNames.Answered += OnChatLinkAnswered;
            ItemLinkNames.Reset += OnChatLinksReset;
            chatLinksHooked = true;
        }
    }

    /// Reads the live rows in place. The controller owns the row objects, while their immutable
    /// strings describe the current snapshot; the view does not retain either between ticks.
    void ReadParty(PlayerGeneral general, HudPresentationData d) {
        List<PartyClient> members = general.PartyList;
        if (partyRows.Length != members.Count) {
            partyRows = new HudPartyMember[members.Count];
            for (int i = 0; i < partyRows.Length; i++)
                partyRows[i] = new HudPartyMember();
        }
        for (int i = 0; i < partyRows.Length; i++) {
            PartyClient member = members[i];
            HudPartyMember row = partyRows[i];
            float raidHealth = 0f;
            // In a raid, a member on the low-health list shows that value and the low flag instead
            // of the party HP.
            bool raidLow = general.isPartyRaid && general.PartyRaidLowHealth.TryGetValue(member.PlayerName, out raidHealth);
            row.name = member.PlayerName;
            row.level = member.PlayerLevel;
            row.rebirth = member.rebirths;
            row.tier = member.tier;
            row.health = raidLow ? raidHealth : member.PlayerHP;
            row.leader = member.isLeader;
            row.self = member.PlayerName == d.playerName;
            row.low = raidLow;
            row.outlaw = false;
        }
        // Outlaw flags are rebuilt every read from live world label sources, matched by nickname.
        foreach (Component source in HudWorldLabelSource.Live)
            if (source is PlayerAccountInfo account && account != null && account.isPlayerPK)
                foreach (HudPartyMember row in partyRows)
                    if (row.name == account.PlayerNickname)
                        row.outlaw = true;
        d.party = partyRows;
    }

    /// <summary>
    /// The first log whose tr flag is set, whose status is not logged and whose quest data is
    /// present.
    /// </summary>
    static QuestLogs TrackedQuest(PlayerGeneral general) {
        var logs = general.PlayerQuestInfo?.QuestLogs;
        if (logs == null)
            return null;
        for (int i = 0; i < logs.Count; i++) {
            QuestLogs quest = logs[i];
            if (quest.tr && quest.log != QuestLogs.status.logged && quest.Quest != null)
                return quest;
        }
        return null;
    }

    /// <summary>
    /// Two empty states count as the same. Otherwise the quest must match on id, st, Ds value and
    /// the exact sequence of task ids.
    /// </summary>
    bool SameQuest(QuestLogs quest) {
        if (quest == null || questIdentity == null)
            return quest == null && questIdentity == null && questTasks.Length == 0;
        var rows = quest.Quest._tasks_to_complete;
        if (quest.id != questKeyId || quest.st != questKeySt
            || QuestsPanelView.Ds(quest.Quest, quest) != questKeyDs
            || rows.Count != questKeyTasks.Length)
            return false;
        for (int i = 0; i < rows.Count; i++)
            if (rows[i].task_id != questKeyTasks[i])
                return false;
        return true;
    }

    /// <summary>
    /// Builds service rows from the services the helper offers. The travel row is locked when the
    /// town-only feature is on and the player stands outside town. Rows are rebuilt only when the
    /// offered mask or the lock changes.
    /// </summary>
    HudPet[] OwnedServices(PlayerGeneral general) {
        int mask = 0;
        for (int i = 0; i < MinionRules.SERVICE_OWNED_FLAGS.Length; i++)
            if (ObjectHelper.HudOffersService(general, i))
                mask |= 1 << i;
        bool locked = (mask & (1 << (int)MinionRules.Service.Travel)) != 0
            && general.FeatureOn("town_travel_town_only_v1")
            && !TownTravel.Contains(general.transform.position);
        if (mask == serviceMask && locked == townTravelLocked)
            return serviceRows;
        serviceMask = mask;
        townTravelLocked = locked;
        serviceRows = Enumerable.Range(0, MinionRules.SERVICE_OWNED_FLAGS.Length)
            .Where(i => (mask & 1 << i) != 0)
            .Select(i => {
                string[] keys = ObjectHelper.JobActionKeys(MinionRules.SERVICE_JOBS[i]);
                var signed = (MinionRules.Service)i;
                return new HudPet {
                    id = i.ToString(), service = true, name = MinionWindowView.ServiceName(signed),
                    speciesKey = "ui.minions.service." + i, icon = ServiceArt(signed),
                    actionKeys = keys, actions = Array.ConvertAll(keys, LocalizationManager.Localize),
                    townTravelLocked = signed == MinionRules.Service.Travel && locked
                };
            }).ToArray();
        return serviceRows;
    }

    /// <summary>
    /// Icon name from the pets shop tab list, offset by one. Sell and Quest use the name as it is;
    /// the rest get an "item:" prefix.
    /// </summary>
    internal static string ServiceArt(MinionRules.Service service) {
        string name = PetsShopView.TabIconNames[(int)service + 1];
        return service == MinionRules.Service.Sell || service == MinionRules.Service.Quest
            ? name : "item:" + name;
    }

    /// <summary>
    /// Takes the last two non-blank chat lines and keeps their original order. Example: "a\n\nb\nc"
    /// yields b then c. Each line is parsed for sender and context, and its body is formatted with
    /// item link names.
    /// </summary>
    internal static HudChatLine[] BuildChatLines(string chat, ChatSenderPresentation presentation) {
        return Enumerable.Reverse(Enumerable.Take(Enumerable.Reverse(
            (chat ?? "").Split('\n').Where(s => !string.IsNullOrWhiteSpace(s))), 2))
            .Select(line => {
                ChatSenderPresentation.Message message = presentation.Parse(line, true);
                return new HudChatLine {
                    raw = line, name = message.Name, role = message.Context,
                    message = ItemLinkNames.Format(message.Body), sender = message
                };
            }).ToArray();
    }

    /// <summary>
    /// Replaces the code set with the link codes found in the raw lines. Null lines leave the set
    /// empty.
    /// </summary>
    internal static void CollectChatLinkCodes(HudChatLine[] lines, HashSet<string> codes) {
        codes.Clear();
        if (lines == null)
            return;
        foreach (HudChatLine line in lines)
            foreach (string code in ItemLinkNames.Codes(line.raw))
                codes.Add(code);
    }

    /// <summary>
    /// Only answers for codes in the shown chat rebuild the chat rows on the next collections read.
    /// </summary>
    void OnChatLinkAnswered(string code) {
        if (chatLinkCodes.Contains(code))
            chatLinksDirty = true;
    }

    void OnChatLinksReset() {
        chatLinksDirty = true;
    }

    /// <summary>
    /// Unhooks the link events and forgets the codes.
    /// </summary>
    void ReleaseChatLinks() {
        if (chatLinksHooked) {
            ItemLinkNames.Answered -= OnChatLinkAnswered;
            ItemLinkNames.Reset -= OnChatLinksReset;
            chatLinksHooked = false;
        }
        chatLinkCodes.Clear();
    }

    /// <summary>
    /// Puts notices in a separate document at sorting order 32768, above the HUD. The style sheets
    /// of the HUD root and its ancestors are copied so toasts match the HUD look. The document is
    /// added to OwnedDocuments and the notices are claimed from the warnings handler. Nothing is
    /// created without a notification handler.
    /// </summary>
    void InstallNotices() {
        _warnings = owner.NotificationHandler;
        if (_warnings == null)
            return;
        _noticeSettings = Instantiate(settings);
        _noticeSettings.name = "HUD notice settings";
        _noticeSettings.sortingOrder = 32768;
        _noticeObject = new GameObject("HUD notices");
        _noticeObject.transform.SetParent(documentObject.transform.parent, false);
        _noticeDocument = _noticeObject.AddComponent<UIDocument>();
        _noticeDocument.panelSettings = _noticeSettings;
        VisualElement host = _noticeDocument.rootVisualElement;
        host.pickingMode = PickingMode.Ignore;
        for (VisualElement ancestor = View.Root; ancestor != null; ancestor = ancestor.parent)
            for (int i = 0; i < ancestor.styleSheets.count; i++)
                if (!host.styleSheets.Contains(ancestor.styleSheets[i]))
                    host.styleSheets.Add(ancestor.styleSheets[i]);
        host.AddToClassList("hud-root");
        OwnedDocuments.Add(_noticeDocument);
        _warnings.ClaimHudNotices();
        _toasts = CreateNoticeToast(host, _warnings.Notices, View);
        ResizeNotices();
    }

    /// <summary>
    /// Creates the toast view and subscribes it to placement changes. ReleaseNoticeToast undoes
    /// both.
    /// </summary>
    public static HudToastView CreateNoticeToast(VisualElement root, HudNoticeQueue queue, HudView view) {
        var toasts = new HudToastView(root, queue) { HudRoot = view.Root };
        view.NoticePlacementChanged += toasts.InvalidatePlacement;
        return toasts;
    }

    public static void ReleaseNoticeToast(HudView view, HudToastView toasts) {
        if (toasts == null)
            return;
        if (view != null)
            view.NoticePlacementChanged -= toasts.InvalidatePlacement;
        toasts.Dispose();
    }

    /// <summary>
    /// Converts the pixel safe area, which has a bottom-left origin, into panel units with a
    /// top-left origin. Example: height 1080, safe yMax 1040 and scale 2 give a top of 20.
    /// </summary>
    void ResizeNotices() {
        if (_toasts == null)
            return;
        _toasts.MenuOpen = View.OpenPanel == "menu" || View.OpenPanel == "exit";
        _noticeSettings.scale = settings.scale;
        float scale = settings.scale;
        _toasts.Resize(new Rect(safeArea.x / scale, (pixels.y - safeArea.yMax) / scale,
            safeArea.width / scale, safeArea.height / scale));
    }

    /// <summary>
    /// Hands notices back to the warnings handler, then destroys the notice document and its
    /// settings copy.
    /// </summary>
    void ReleaseNotices() {
        ReleaseNoticeToast(View, _toasts);
        _toasts = null;
        if (_warnings != null)
            _warnings.HudOwnsNotices = false;
        _warnings = null;
        if (_noticeDocument != null)
            OwnedDocuments.Remove(_noticeDocument);
        if (_noticeObject != null) Destroy(_noticeObject);
        if (_noticeSettings != null) Destroy(_noticeSettings);
        _noticeObject = null;
        _noticeSettings = null;
        _noticeDocument = null;
    }

    /// <summary>
    /// Cancels input, closes the emote wheel and clears queued notices, then refreshes the toasts
    /// so cleared ones disappear.
    /// </summary>
    void SuspendPresentation() {
        View?.CancelInput();
        View?.CloseEmotes();
        _warnings?.Notices.Clear();
        _toasts?.Refresh();
    }

    /// <summary>
    /// The PlayerGeneral is looked up again only when the cached one belongs to another object or
    /// was destroyed.
    /// </summary>
    void RefreshOrbEvents() {
        if (_orbEventPlayer == null || (UnityEngine.Object)_orbEventPlayer.gameObject != (UnityEngine.Object)player)
            _orbEventPlayer = player.GetComponent<PlayerGeneral>();
        View.RefreshOrbEvents(_orbEventPlayer?.OrbEvents, _orbEventPlayer?.OrbEventsNow ?? 0,
            _orbEventPlayer != null && _orbEventPlayer.OrbEventsStale);
    }

    /// <summary>
    /// On a scan, the set of live sources (plus player portals, if any exist) is rebuilt. Sources
    /// that went away are disposed and new ones created, and each seen source is read and
    /// suppressed. Projection runs every call, so labels follow movement between scans.
    /// </summary>
    void RefreshWorldLabels(bool scan, double now) {
        if (scan) {
            forceWorldScan = false;
            // The next world scan is placed on its own grid slot.
            _nextWorldScan = NextScan(now, scanOrigin, WorldScanSlot);
            _worldSeen.Clear();
            foreach (Component source in HudWorldLabelSource.Live)
                if (source != null)
                    _worldSeen.Add(source);
            if (PlayerPortalView.Count > 0)
                foreach (PlayerPortalView portal in
                    UnityEngine.Object.FindObjectsByType<PlayerPortalView>(FindObjectsSortMode.None))
                    _worldSeen.Add(portal);
            _worldGone.Clear();
            foreach (Component owner in _worldSources.Keys)
                if (owner == null || !_worldSeen.Contains(owner))
                    _worldGone.Add(owner);
            foreach (Component owner in _worldGone) {
                _worldSources[owner].Dispose();
                _worldSources.Remove(owner);
            }
            foreach (Component owner in _worldSeen) {
                if (!_worldSources.TryGetValue(owner, out HudWorldLabelSource source)) {
                    source = new HudWorldLabelSource(owner);
                    _worldSources[owner] = source;
                }
                source.Read(player);
                source.Suppress();
            }
        }
        _worldLabels.Clear();
        ProjectWorldLabels(_worldSources, owner.GetTrackedMainCamera(), View.Root,
            Screen.height, safeArea, _worldLabels);
        View.RefreshWorldLabels(_worldLabels);
    }

    /// <summary>
    /// Adds a label for each source that is visible, has a row to show and projects on screen.
    /// Without a camera or panel each source is disposed instead.
    /// </summary>
    public static void ProjectWorldLabels(Dictionary<Component, HudWorldLabelSource> sources,
        Camera camera, VisualElement root, float screenHeight, Rect safeArea,
        List<HudWorldLabelData> labels) {
        foreach (HudWorldLabelSource source in sources.Values) {
            if (source.Owner == null || source.Anchor == null)
                continue;
            if (camera == null || root.panel == null) {
                source.Dispose();
                continue;
            }
            if (source.Data.visible && HasHudRow(source.Data)
                && source.Project(camera, root, screenHeight, safeArea))
                labels.Add(source.Data);
        }
    }

    /// <summary>
    /// A label has a row when any text, orb, badge or effect is present.
    /// </summary>
    static bool HasHudRow(HudWorldLabelData data) {
        return !string.IsNullOrEmpty(data.name) || !string.IsNullOrEmpty(data.title) || !string.IsNullOrEmpty(data.status)
            || !string.IsNullOrEmpty(data.debuffs) || data.orbCount > 0
            || data.badges.Length > 0 || data.effects.Length > 0;
    }

    /// <summary>
    /// Disposes all label sources and forces a scan on the next refresh.
    /// </summary>
    void ReleaseWorldLabels() {
        foreach (HudWorldLabelSource source in _worldSources.Values)
            source.Dispose();
        _worldSources.Clear();
        _worldLabels.Clear();
        forceWorldScan = true;
    }

    public HudView View { get; private set; }
    public bool Active { get { return View != null; } }
    /// Non-zero while this runtime owns `View`. Input guards compare it with a handler-cached
    /// value so destroyed trees never short-circuit ahead of a newly installed HUD.
    public static int ViewVersion { get; private set; }
    public bool IsVisible { get; private set; }
    /// <summary>
    /// True only for the HUD and notice documents this class created.
    /// </summary>
    public static bool Owns(UIDocument candidate) {
        return OwnedDocuments.Contains(candidate);
    }
    public static bool ActiveFor(ObjectHelper helper) {
        HudRuntimeController hud;
        return helper != null && helper.TryGetComponent(out hud) && hud.Active;
    }
    /// Exactly one plane claims an emote command. Reading only the open panel lets the legacy
    /// wheel queue a second, normally invisible command while the native window is open.
    public static bool EmotesOwnsSubmit(ObjectHelper helper) {
        HudRuntimeController hud;
        return helper != null && helper.TryGetComponent(out hud) && hud.View != null
            && (hud.View.OpenPanel == "emotes" || hud.View.ConsumedEmoteSubmitThisFrame);
    }

    public static void CloseEmotesFor(ObjectHelper helper) {
        HudRuntimeController hud;
        if (helper != null && helper.TryGetComponent(out hud) && hud.View != null
            && hud.View.OpenPanel == "emotes")
            hud.View.CloseEmotes();
    }

    /// The lead button of a game menu category as a screen rectangle, for the
    /// first-sight tutorial card. False when the category is closed or absent.
    public static bool TryLeadScreenRect(ObjectHelper helper, string id, out Rect rect) {
        VisualElement unused;
        return TryLeadScreenElement(helper, id, out rect, out unused);
    }

    /// <summary>
    /// Finds the first shown candidate among the LeadNames element names. Its panel bound is
    /// converted to screen pixels with a bottom-left origin. Example: y 10, height 40, scale 2 and
    /// screen height 1080 give y 980.
    /// </summary>
    public static bool TryLeadScreenElement(ObjectHelper helper, string id, out Rect rect, out VisualElement lead) {
        rect = default;
        lead = null;
        if (!ActiveFor(helper) || !helper.TryGetComponent(out HudRuntimeController hud))
            return false;
        var entry = GameMenuCatalog.Entries.FirstOrDefault(e => e.id == id);
        if (entry.id == null || hud.View.Root.resolvedStyle.display == DisplayStyle.None)
            return false;
        VisualElement root = hud.View.Root;
        lead = LeadNames(id, entry.category).Select(name => root.Q(name)).FirstOrDefault(Shown);
        if (lead == null)
            return false;
        Rect local = lead.worldBound;
        float scale = hud.settings.scale;
        rect = new Rect(local.x * scale, Screen.height - local.yMax * scale, local.width * scale, local.height * scale);
        return true;
    }

    /// <summary>
    /// Candidates in order: the destination button, the category button, a shortcut button when the
    /// id has one, then the menu button.
    /// </summary>
    public static string[] LeadNames(string id, int category) {
        string short_ = HudView.ShortcutButtonName(id);
        return short_ != null
            ? new[] { "hud-destination-" + id, "hud-menu-category-" + category, short_, "hud-open-menu" }
            : new[] { "hud-destination-" + id, "hud-menu-category-" + category, "hud-open-menu" };
    }

    /// <summary>
    /// Shown needs a panel, a positive width, and no ancestor whose resolved display is none or
    /// visibility hidden.
    /// </summary>
    static bool Shown(VisualElement e) {
        if (e == null || e.panel == null || e.worldBound.width <= 0f)
            return false;
        for (; e != null; e = e.parent)
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden)
                return false;
        return true;
    }

    /// <summary>
    /// Screen-pixel HUD area from the last Resize. It is reset on Release.
    /// </summary>
    internal static Rect ScreenArea { get; private set; }

    public void UseControllerState() {
    }

    /// <summary>
    /// Install path for callers outside LateUpdate.
    /// </summary>
    public bool InstallNative(ObjectHelper helper, GameObject local) {
        UseControllerState();
        return Install(helper, local);
    }

    /// The first scan tick more than `ScanGap` after `now` on a fixed grid. Slot phases sit a
    /// third of a period apart, so every slot is processed on its own rendered frame.
    internal static double NextScan(double now, double origin, int slot) {
        double phase = origin + slot * (ScanPeriod / 3);
        long index = (long)Math.Floor((now + ScanGap - phase) / ScanPeriod) + 1;
        double due = phase + index * ScanPeriod;
        while (due <= now + ScanGap)
            due = phase + ++index * ScanPeriod;
        return due;
    }

    /// <summary>
    /// Returns unscaled time. A clock lower than the last reading restarts the grid from now.
    /// </summary>
    double ScanClock() {
        double now = Time.unscaledTimeAsDouble;
        if (now < scanClock)
            StartScanGrid(now);
        scanClock = now;
        return now;
    }

    /// <summary>
    /// Re-anchors the grid and schedules every slot from now.
    /// </summary>
    void StartScanGrid(double now) {
        scanOrigin = scanClock = now;
        nextCollections = NextScan(now, now, CollectionsSlot);
        nextMenuAccess = NextScan(now, now, MenuAccessSlot);
        _nextWorldScan = NextScan(now, now, WorldScanSlot);
    }

    /// <summary>
    /// Frame pacing stays on while the player is loading. After a failure nothing more runs. The
    /// HUD is released when the player changes, vanishes or is still loading. Any exception
    /// releases the HUD for good and logs it.
    /// </summary>
    void LateUpdate() {
        if (owner == null) owner = GetComponent<ObjectHelper>();
        GameObject local = owner == null ? null : owner.LocalPlayerObject;
        PlayerGeneral exitLoadingGeneral = local == null ? null
            : gameRead != null && gameRead.Local == local ? gameRead.General
            : local.GetComponent<PlayerGeneral>();
        if (exitLoadingGeneral == null || !exitLoadingGeneral.server_load_finish)
            FramePacing.Apply(true);
        if (failed)
            return;
        if (local == null || (local != player && Active)) {
            Release();
            return;
        }
        PlayerGeneral general = local.GetComponent<PlayerGeneral>();
        if (general == null || !general.server_load_finish) {
            Release();
            return;
        }
        try {
            if (!Active && !Install(owner, local))
                return;
            RefreshFromGame();
            FirstSetupWindowController.Tick(owner, general);
        } catch (Exception exception) {
            Release();
            failed = true;
            Debug.LogWarning("[WARNING][HudRuntimeController] Native HUD stopped; original HUD restored. " + exception);
        }
    }

    /// <summary>
    /// Builds the HUD only when the helper, the player, the document asset, the resource database
    /// and shared panel settings all exist. The player must also carry PlayerStats and
    /// PlayerAccountInfo. Order matters: the view and hooks exist before the first read, and the
    /// first read fills every collection before Bind.
    /// </summary>
    public bool Install(ObjectHelper helper, GameObject local) {
        if (Active)
            return true;
        if (helper == null || local == null || documentAsset == null || list_of_resourcesDB.instance == null)
            return false;
        PanelSettings shared = ObjectHelper.FindSharedPanelSettings();
        if (shared == null || local.GetComponent<PlayerStats>() == null || local.GetComponent<PlayerAccountInfo>() == null)
            return false;
        owner = helper;
        player = local;
        gameRead = new GameReadState(local);
        hiddenRoots.Clear();
        // The buff and debuff parents become the roots that SuppressLegacy hides.
        PlayerConditions conditions = local.GetComponent<PlayerConditions>();
        if (conditions != null) {
            if (conditions.buffParent != null) hiddenRoots.Add(conditions.buffParent.transform);
            if (conditions.de_buffParent != null) hiddenRoots.Add(conditions.de_buffParent.transform);
        }
        menu = owner.GetComponentInChildren<GameMenuController>(true);
        // A private copy of the shared settings, so changing sorting and scale does not affect
        // other panels.
        settings = UnityEngine.Object.Instantiate(shared);
        settings.name = "HUD runtime settings";
        settings.sortingOrder = -1; // Keeps original OptionsManager/game menus above this native plane.
        settings.scaleMode = PanelScaleMode.ConstantPixelSize;
        ChatPanelController.EnsureEmojiFallbacks(settings);
        // The text settings are kept for destruction only when they are not the shared object.
        hudTextSettings = settings.textSettings != shared.textSettings ? settings.textSettings : null;
        documentObject = new GameObject("Native game HUD");
        documentObject.transform.SetParent(null, false);
        document = documentObject.AddComponent<UIDocument>();
        document.panelSettings = settings;
        document.visualTreeAsset = documentAsset;
        // Destroyed documents are dropped before the new one is added.
        OwnedDocuments.RemoveWhere(d => d == null);
        OwnedDocuments.Add(document);
        document.rootVisualElement.pickingMode = PickingMode.Ignore;
        View = new HudView(document.rootVisualElement) { Settings = settings, LiveRefreshDriven = true };
        View.SetWidgetOpacity(HudOpacity / 100f); // Applied before the first frame draws
        // A new version tells input guards that handlers cached for an older view no longer apply.
        ViewVersion++;
        appliedRootDisplay = null;
        syncedPanel = null;
        // Escape is stopped on the way down the tree, so controls inside the HUD never act on it.
        // HandleEscapeKey takes it through MenuEscape instead.
        View.Root.RegisterCallback<KeyDownEvent>(BlockEscape, TrickleDown.TrickleDown);
        MenuEscape.Register(this, EscapeLayer.Hud, () => Active && View != null && (nativeMenu || View.Editing || View.OpenPanel != ""),
            HandleEscapeKey, () => MenuEscape.SortingOrderOf(settings));
        View.ActionRequested += Route;
        View.TargetSource = ReadTargetSignal;
        ObjectHelper.AttackPressed += View.ShowPickCone;
        View.MenuRequested += OpenMenu;
        View.PanelChanged += SyncMenuFromView;
        View.MovementChanged += SetMovement;
        View.CoordinatesRequested += RevealCoordinates;
        minimap ??= new MinimapDrawing();
        View.Minimap = minimap.Texture;
        nextMinimap = 0;
        // The grid starts before the first read, so the scheduled reads have due times.
        StartScanGrid(Time.unscaledTimeAsDouble);
        // A full first read, collections and menu availability included, so Bind never sees empty
        // rows.
        data = gameRead.Read(owner);
        ReadCollections(data);
        RefreshMenuAvailability(data);
        data.chatOpacity = ReadChatOpacity();
        // The collections were just read, so the flag is cleared, while world labels are forced on
        // the first refresh.
        forceCollections = false;
        forceWorldScan = true;
        View.Bind(data);
        Resize();
        // A saved layout is applied. An invalid one is logged and defaults stay. With no saved
        // layout, the keyboard preset applies off phones.
        string layout = PlayerPrefs.GetString(LayoutKey, "");
        if (layout.Length > 0) {
            try {
                View.ImportLayout(layout);
            } catch (System.ArgumentException) {
                Debug.LogWarning("[WARNING][HudRuntimeController] Saved HUD layout was invalid; used default positions.");
            }
        } else UsePcStartLayout();
        // Starting EXP, so the first refresh plays no gain animation.
        experience = gameRead.Stats.CurrentEXP;
        InstallNotices();
        SuppressLegacy();
        return true;
    }

    internal void UsePcStartLayout() {
        if (!UiScale.Phone)
            View.ApplyStartPreset("Keyboard");
    }

    /// <summary>
    /// Recomputes the HUD area from the safe area and cutouts, the panel scale, and view sizes in
    /// panel units. It skips zero-sized screens or safe areas, and then keeps the previous values.
    /// </summary>
    void Resize() {
        if (Screen.width <= 0 || Screen.height <= 0 || Screen.safeArea.width <= 0f || Screen.safeArea.height <= 0f)
            return; // A transient resize can expose an unusable intermediate safe area.

        pixels = new Vector2Int(Screen.width, Screen.height);
        screenSafeArea = Screen.safeArea;
        hudFactor = UiScale.HudFactor;
        Rect[] nativeCutouts = Screen.cutouts;
        safeArea = HudLayoutRules.HudArea(screenSafeArea, pixels, nativeCutouts);
        ScreenArea = safeArea;
        float scale = HudView.ScaleFor(pixels.x, pixels.y, true);
        settings.scale = scale;
        View.SetCutouts(HudLayoutRules.CutoutObstacles(safeArea, nativeCutouts, scale));
        View.Resize(pixels.x / scale, pixels.y / scale,
            new Rect(safeArea.x / scale, safeArea.y / scale, safeArea.width / scale, safeArea.height / scale));
        ResizeNotices();
    }

    /// <summary>
    /// Per-frame refresh. It reads the state, runs scheduled reads, syncs the menu and panels,
    /// draws the minimap, updates readouts and world labels, plays the EXP gain and suppresses
    /// legacy graphics again.
    /// </summary>
    public void RefreshFromGame() {
        if (!Active || player == null)
            return;
        HudPresentationData before = data;
        string previousMovement = before.movement;
        // A new player or a spectator change gets a fresh reader, with cleared text caches.
        if (gameRead == null || gameRead.Local != player || gameRead.SpectatorChanged)
            gameRead = new GameReadState(player);
        HudPresentationData d = gameRead.Read(owner);
        double now = ScanClock();
        // A new read state starts without the collections the read does not fill; carry them over.
        if (!ReferenceEquals(before, d)) {
            d.party = before.party;
            d.tasks = before.tasks;
            d.pets = before.pets;
            d.chat = before.chat;
            d.questId = before.questId;
            d.questIdentity = before.questIdentity;
            d.questReady = before.questReady;
            d.hiddenMenu = before.hiddenMenu;
            d.disabledMenu = before.disabledMenu;
        }
        data = d;
        // Invites are pruned and their remaining times updated every frame.
        d.invites = ReadInvites();
        if (forceCollections || now >= nextCollections) {
            forceCollections = false;
            ReadCollections(d);
            nextCollections = NextScan(now, scanOrigin, CollectionsSlot);
        }
        // With minions on, the pets panel closes unless the first row is a service row.
        if (View.OpenPanel == "pets" && owner.MinionsEnabled) {
            if (d.pets == null || d.pets.Length == 0 || !d.pets[0].service)
                View.ShowPanel("");
        }
        d.chatOpacity = ReadChatOpacity();
        // A change of movement mode cancels input held by the old control.
        if (d.movement != previousMovement)
            View.CancelInput();
        // Any change in screen size, safe area or HUD factor cancels input and resizes.
        if (pixels.x != Screen.width || pixels.y != Screen.height
            || screenSafeArea != Screen.safeArea || !Mathf.Approximately(hudFactor, UiScale.HudFactor)) {
            View.CancelInput();
            Resize();
        }
        menu?.Refresh();
        bool open = menu != null && menu.IsShown;
        // Follows the menu controller when something outside the HUD opened or closed the menu.
        if (open != nativeMenu) {
            nativeMenu = open;
            View.ShowPanel(open ? "menu" : "");
        }
        if (Input.GetKeyDown(KeyCode.Escape))
            HandleEscapeKey();

        // Syncs again when the open panel, the controller's shown state or the retain flag drifted
        // from what was last applied.
        bool openMenu = View.OpenPanel == "menu" || View.OpenPanel == "exit";
        if (View.OpenPanel != syncedPanel || (menu != null && menu.IsShown) != openMenu
            || (menu != null && menu.HidePresentationForHud()) != syncedRetain)
            SyncMenuFromView();

        SettingsPanelController settingsPanel = SettingsPanelController.Instance;
        // Frame pacing is on while the menu or the settings panel is shown.
        bool paced = FramePacing.Apply(nativeMenu || settingsPanel != null && settingsPanel.IsShown);
        if (now >= nextMenuAccess) {
            RefreshMenuAvailability(d);
            nextMenuAccess = NextScan(now, scanOrigin, MenuAccessSlot);
        }
        ReadGuide(d);
        // Visible while alive and not behind the front-door loader.
        IsVisible = d.alive && !FrontDoorLoad.Get(owner).Visible;
        // The minimap redraws at most every 0.1 s, and only while visible, enabled, out of
        // spectator mode and with no menu.
        if (IsVisible && d.minimapVisible && !d.spectator && !nativeMenu && Time.unscaledTime >= nextMinimap) {
            nextMinimap = Time.unscaledTime + .1f;
            DrawMinimap();
        }
        if (!IsVisible) {
            View.CancelInput();
            if (View.OpenPanel == "emotes")
                View.CloseEmotes();
        }
        // A menu, a scene handoff or another open window closes the emote wheel.
        if (View.OpenPanel == "emotes"
            && (nativeMenu || lastEmoteScene != gameRead.Scene || EventSystemManager.Instance != null && EventSystemManager.Instance.HasActiveUIWindows()))
            View.CloseEmotes();
        // Recorded after the check, so the next frame compares against this scene.
        lastEmoteScene = gameRead.Scene;
        ApplyRootDisplay(IsVisible);
        View.RefreshLive(d);
        (mapBanner ?? (mapBanner = new HudMapBanner(View.Root))).Refresh(
            gameRead.Scene, d.placeId, d.placeName,
            IsVisible && View.OpenPanel == "" && !nativeMenu);
        Rect professionSource = PanelWindowSizing.ProfessionWindowPixels();
        View.ApplyProfessionWindow(professionSource, settings.scale);
        StationCameraShift.Follow(professionSource);
        RefreshCoordinates();
        RefreshFps(IsVisible, Time.unscaledDeltaTime);
        // Tracks whether the hero stays still over fixed steps. The frame-rate sample uses it.
        bool heroStill = player != null && heroStillTracker.Step(player.transform.position,
            Time.fixedTime, Time.fixedDeltaTime);
        if (FrameRateReport.Sample(Time.unscaledDeltaTime,
                IsVisible && paced, ChatPanelController.Instance?.IsShown ?? false, heroStill))
            SendFrameRateReport();
        RefreshOrbEvents();
        // World labels refresh every frame while any exist, and scan only when due or forced.
        bool worldDue = forceWorldScan || now >= _nextWorldScan;
        if (worldDue || _worldSources.Count > 0 || _worldLabels.Count > 0)
            RefreshWorldLabels(worldDue, now);
        // F8 toggles layout editing while visible, with no menu and no text field focused. Leaving
        // goes through RequestEditDeparture.
        if (Input.GetKeyDown(KeyCode.F8) && IsVisible && !nativeMenu && !TypingInField()) {
            if (View.Editing)
                View.RequestEditDeparture();
            else
                View.BeginEdit();
        }
        long experienceNow = gameRead.Stats.CurrentEXP;
        // Plays the gain only on an increase from a nonzero previous value. The icon starts at the
        // player's projected head, or at screen center when projection fails.
        if (experienceNow > experience && experience > 0) {
            Vector2 bar = new Vector2(View.Root.layout.width / 2f, View.Root.layout.height / 2f);
            Vector2 icon = bar;
            Camera camera = owner != null ? owner.GetTrackedMainCamera() : null;
            if (player != null && camera != null && View.Root.panel != null
                && HudWorldLabelSource.TryProject(camera, View.Root, player.transform.position + new Vector3(0f, .3f, 0f),
                    Screen.height, safeArea, out Vector2 head))
                icon = head;
            View.PlayExperienceGain(bar, icon);
        }
        experience = experienceNow;
        SuppressLegacy();
    }

    /// Writes the root's display only when it changes; rewriting the same value every frame
    /// would recomposite the whole document.
    void ApplyRootDisplay(bool visible) {
        // Example: two frames in a row with visible true write the style only once.
        DisplayStyle display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (appliedRootDisplay == display && View.Root.style.display == display)
            return;
        appliedRootDisplay = display;
        View.Root.style.display = display;
    }

    /// <summary>
    /// Finds the minimap image again when the cache was detached. It redraws in pixels and skips
    /// sizes of 0 or over 1024. The texture is handed to the view only when Redraw reports a
    /// change, and the element repaints when the image changed.
    /// </summary>
    void DrawMinimap() {
        if (minimapImage == null || minimapImage.panel == null || !View.Root.Contains(minimapImage))
            minimapImage = View.Root.Q("minimap-image");
        if (minimapImage == null)
            return;
        Rect r = minimapImage.worldBound;
        int w = Mathf.RoundToInt(r.width * settings.scale);
        int h = Mathf.RoundToInt(r.height * settings.scale);
        if (w <= 0 || h <= 0 || w > 1024 || h > 1024) return;
        PlayerGeneral general = gameRead != null ? gameRead.General : null;
        if (minimap.Redraw(w, h, player.transform.position,
                general != null ? general.MinimapIndicator : null, MinimapPicture.Current, out bool imageChanged))
            View.Minimap = minimap.Texture;
        if (imageChanged)
            minimapImage.MarkDirtyRepaint();
    }

    void RevealCoordinates() {
        RefreshCoordinates(true);
    }

    /// <summary>
    /// Re-queries a label when the cached one was detached or belongs to another tree.
    /// </summary>
    Label CachedLabel(ref Label cache, string name) {
        if (View == null)
            return cache = null;
        if (cache == null || cache.panel == null || !View.Root.Contains(cache))
            cache = View.Root.Q<Label>(name);
        return cache;
    }
    /// <summary>
    /// Writes the player's coordinates at most every 3 s unless forced. A hidden label or ancestor
    /// resets the timer, so the text refreshes as soon as it shows again. Example output: "x:12.35
    /// y:-4.1".
    /// </summary>
    void RefreshCoordinates(bool force = false) {
        if (View == null || !View.CoordinatesVisible || View.Editing || player == null)
            return;
        Label label = CachedLabel(ref coordinatesLabel, "minimap-coordinates");
        if (label == null || label.panel == null) {
            nextCoordinates = 0;
            return;
        }
        for (VisualElement ancestor = label; ancestor != null; ancestor = ancestor.parent)
            if (ancestor.style.display.value == DisplayStyle.None || ancestor.style.visibility.value == Visibility.Hidden) {
                nextCoordinates = 0;
                return;
            }
        float now = Time.unscaledTime;
        if (!force && now < nextCoordinates)
            return;
        Vector3 position = player.transform.position;
        View.RefreshCoordinates(string.Format("x:{0} y:{1}", (float)Math.Round(position.x, 2), (float)Math.Round(position.y, 2)));
        nextCoordinates = now + 3;
    }

    /// <summary>
    /// Sends the frame-rate summary only when the switch is on, frames were sampled and a
    /// PlayerGeneral exists. Otherwise the sample is skipped.
    /// </summary>
    void SendFrameRateReport() {
        PlayerGeneral general = gameRead == null ? null : gameRead.General;
        if (!CodeSwitches.FrameRateReportOn || !FrameRateReport.HasFrames || general == null) {
            FrameRateReport.Skip();
            return;
        }
        var summary = FrameRateReport.Take();
        general.CmdReportFrameRate(summary.AvgFps, summary.LowFps, summary.ChatFps,
            summary.TargetFps, Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value),
            FrameRateReport.Device());
    }

    /// <summary>
    /// Shows the network warning alone when FPS display is off. Otherwise it averages frames over
    /// at least 0.5 s, e.g. 31 frames in 0.52 s gives 60, followed by hardware and memory details.
    /// </summary>
    void RefreshFps(bool shown, float frameSeconds) {
        Label label = CachedLabel(ref fpsLabel, "hud-fps");
        bool fpsOn = shown && PrefsCache.GetInt("show_fps", 0) == 1;
        // Network health is a local meter, independent of the FPS preference.
        string warning = shown ? CurrentNetworkWarning() : null;
        if (label == null || !ShowFpsLine(label, fpsOn, warning)) {
            ResetFps();
            return;
        }
        if (!fpsOn) {
            // Warning-only: the line otherwise belongs to the debug readout.
            string line = warning;
            if (label.text != line)
                label.text = line;
            fpsElapsed = fpsFrames = 0;
            hardwareLine = null;
            return;
        }
        if (frameSeconds <= 0f)
            return;
        fpsElapsed += frameSeconds;
        fpsFrames++;
        if (fpsElapsed >= .5f) {
            if (hardwareLine == null)
                hardwareLine = HardwareLine();
            label.text = FpsLine(warning, Mathf.RoundToInt(fpsFrames / fpsElapsed), hardwareLine + MemoryLine());
            fpsElapsed = 0f;
            fpsFrames = 0;
        }
    }

    // SystemInfo identifiers overflow a HUD line on a phone.
    static string Cut(string text) {
        // Example: a 25-character model name keeps its first 18 characters.
        return text != null && text.Length > 18 ? text.Substring(0, 18) : text;
    }

    /// <summary>
    /// Device, GPU, memory rounded to GB, resolution and refresh rate. It is built once per display
    /// period and reset by ResetFps.
    /// </summary>
    static string HardwareLine() {
        return Cut(SystemInfo.deviceModel) + " · " + Cut(SystemInfo.graphicsDeviceName)
            + " · " + Mathf.RoundToInt(SystemInfo.systemMemorySize / 1024f) + " GB · "
            + Screen.width + "x" + Screen.height + "@"
            + Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value);
    }

    /// <summary>
    /// Refreshed at most once per second. The total bytes shift right by 20 bits to give MB.
    /// </summary>
    string MemoryLine() {
        float now = Time.unscaledTime;
        if (now < nextMemory)
            return memoryLine;
        nextMemory = now + 1f;
        // Only in the editor or the development build.
        if (!Application.isEditor && Application.identifier != "com.syrezo.syrezodev")
            return memoryLine = "";
        long bytes = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong()
            + UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong();
        return memoryLine = " · Mem " + (bytes >> 20) + " MB";
    }

    /// <summary>
    /// Refreshed at most every 0.5 s. It measures seconds since the last message on the client
    /// connection and is null when not connected.
    /// </summary>
    string CurrentNetworkWarning() {
        float now = Time.unscaledTime;
        if (now < nextNetwork)
            return netWarning;
        nextNetwork = now + .5f;
        NetworkConnection link = NetworkClient.isConnected ? NetworkClient.connection : null;
        return netWarning = link == null ? null : NetworkWarning(Time.time - link.lastMessageTime);
    }

    // The warning sits ahead of the rate because the rate alone does not reveal a stall.
    public static bool ShowFpsLine(Label label, bool fpsOn, string warning) {
        // Hides the line when neither FPS nor a warning is shown, and marks the warning style.
        bool visible = fpsOn || warning != null;
        label.EnableInClassList("hud-fps-hidden", !visible);
        label.EnableInClassList("hud-fps-warn", warning != null);
        return visible;
    }

    public static string FpsLine(string warning, int fps, string details) {
        return warning == null
            ? "FPS " + fps + " · " + details
            : warning + " · FPS " + fps;
    }

    /// <summary>
    /// Example: 4.7 silent seconds gives "No server reply: 4 s". Anything under SilentSeconds gives
    /// null.
    /// </summary>
    public static string NetworkWarning(float silentSeconds) {
        return silentSeconds >= SilentSeconds
            ? string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.hud.net.silent", "No server reply: {0} s"), Mathf.FloorToInt(silentSeconds))
            : null;
    }

    void ResetFps() {
        fpsElapsed = 0f;
        fpsFrames = 0;
        memoryLine = null;
        // Measure the hardware again, so a resized window or another display is not misreported.
        hardwareLine = null;
        nextMemory = 0f;
        Label label = CachedLabel(ref fpsLabel, "hud-fps");
        if (label == null)
            return;
        label.text = "";
        label.AddToClassList("hud-fps-hidden");
    }

    /// <summary>
    /// Does nothing without a local player or while the nickname gate is up. A bug report being
    /// written is asked to close first, and the menu opens in its callback.
    /// </summary>
    public void OpenMenu() {
        if (owner == null || owner.LocalPlayerObject == null || owner.NicknameGateActive) return;
        // A composing bug report awaits a deliberate close; never discard it.
        if (BugReportPanelController.Instance != null) {
            BugReportPanelController.Instance.CloseWindowBefore(
                () => { if (View != null) View.ShowPanel("menu"); });
            return;
        }
        View?.ShowPanel("menu");
    }

    /// The MENU button in output pixels under this panel's scale. False when the HUD does not
    /// share the output's target or the button is not shown.
    internal bool TryMenuButtonBounds(PanelSettings output, out Rect bounds) {
        if (View == null || settings == null || output == null
            || settings.targetTexture != output.targetTexture
            || settings.targetDisplay != output.targetDisplay) {
            bounds = default;
            return false;
        }
        var button = QuickAccessElement(ref menuButton, ref menuButtonMissing, "hud-open-menu") as UnityEngine.UIElements.Button;
        if (!Shown(button) || !button.enabledInHierarchy) {
            bounds = default;
            return false;
        }
        bounds = new Rect(button.worldBound.position * settings.scale,
            button.worldBound.size * settings.scale);
        return true;
    }

    internal bool ReportButtonShown {
        get {
            var button = View == null ? null : QuickAccessElement(ref reportButton,
                ref reportButtonMissing, "hud-report") as UnityEngine.UIElements.Button;
            return Shown(button) && button.enabledInHierarchy;
        }
    }

    /// <summary>
    /// Element lookup cached per slot. All caches clear when the root or widget version changes. An
    /// id found missing is not queried again until that happens, and each query increments
    /// quickAccessLookups.
    /// </summary>
    VisualElement QuickAccessElement(ref VisualElement slot, ref bool missing, string id) {
        if (quickAccessRoot != View.Root || quickAccessVersion != View.WidgetVersion) {
            quickAccessRoot = View.Root;
            quickAccessVersion = View.WidgetVersion;
            Array.Clear(quickAccessObstacles, 0, quickAccessObstacles.Length);
            Array.Clear(quickAccessObstacleMissing, 0, quickAccessObstacleMissing.Length);
            menuButton = reportButton = null;
            menuButtonMissing = reportButtonMissing = false;
        }
        if (missing)
            return null;
        if (slot == null || slot.panel == null || !View.Root.Contains(slot)) {
            quickAccessLookups++;
            slot = View.Root.Q(id);
            missing = slot == null;
        }
        return slot;
    }

    /// <summary>
    /// Collects shown obstacle elements on the same target as the output. Bounds are converted by
    /// the HUD's pixels per point over the output's scale.
    /// </summary>
    internal void CollectQuickAccessObstacles(PanelSettings output, List<Rect> into) {
        if (View == null || settings == null || output == null
            || settings.targetTexture != output.targetTexture
            || settings.targetDisplay != output.targetDisplay)
            return;
        for (int i = 0; i < QuickAccessObstacleIds.Length; i++) {
            VisualElement element = QuickAccessElement(ref quickAccessObstacles[i],
                ref quickAccessObstacleMissing[i], QuickAccessObstacleIds[i]);
            if (!Shown(element))
                continue;
            Rect local = element.worldBound;
            float factor = element.panel.scaledPixelsPerPoint / output.scale;
            into.Add(new Rect(local.position * factor, local.size * factor));
        }
    }

    /// <summary>
    /// True when the current helper's HUD shares the output's target and has the menu or exit panel
    /// open.
    /// </summary>
    internal static bool MenuOwnsInput(PanelSettings output) {
        ObjectHelper helper = ObjectHelper.Current;
        var hud = helper != null ? helper.GetComponent<HudRuntimeController>() : null;
        return hud?.View != null && hud.settings != null && output != null
            && hud.settings.targetTexture == output.targetTexture
            && hud.settings.targetDisplay == output.targetDisplay
            && (hud.View.OpenPanel == "menu" || hud.View.OpenPanel == "exit");
    }

    /// <summary>
    /// Opens or closes the menu controller to match the view's panel. A menu that failed to show
    /// closes the panel again. Otherwise availability is refreshed and rescheduled, the synced
    /// state recorded, and the sorting order dropped to -2 while the menu hides the HUD
    /// presentation.
    /// </summary>
    void SyncMenuFromView() {
        bool open = View.OpenPanel == "menu" || View.OpenPanel == "exit";
        nativeMenu = open;
        if (open)
            menu?.OpenMenu();
        else
            menu?.CloseMenu();
        if (open && (menu == null || !menu.IsShown)) {
            View.ShowPanel("");
            return;
        }
        menu?.Refresh();
        RefreshMenuAvailability(View.Data);
        nextMenuAccess = NextScan(ScanClock(), scanOrigin, MenuAccessSlot);
        bool retainFrame = menu != null && menu.HidePresentationForHud();
        syncedPanel = View.OpenPanel;
        syncedRetain = retainFrame;
        settings.sortingOrder = retainFrame ? -2 : -1;
        ResizeNotices();
    }

    bool LegacyMenuOpen() {
        return menu != null && menu.IsShown;
    }

    static bool TypingInField() {
        return KeyBindManager.Typing;
    }

    /// <summary>
    /// Rebuilds the hidden and disabled menu id lists from every catalog entry. Without a menu
    /// controller all entries are hidden and disabled.
    /// </summary>
    void RefreshMenuAvailability(HudPresentationData target) {
        hiddenMenu.Clear();
        disabledMenu.Clear();
        foreach (var entry in GameMenuCatalog.Entries) {
            bool available = menu != null && menu.HudAvailable(entry.id);
            if (!available)
                hiddenMenu.Add(entry.id);
            if (menu == null || !menu.HudCanUseResolved(entry.id, available))
                disabledMenu.Add(entry.id);
        }
        target.hiddenMenu = ReuseMenuArray(target.hiddenMenu, hiddenMenu);
        target.disabledMenu = ReuseMenuArray(target.disabledMenu, disabledMenu);
    }

    /// Keeps the previous array when the entries are unchanged; on a change the entire list
    /// is republished.
    static string[] ReuseMenuArray(string[] previous, List<string> entries) {
        // Example: ["a","b"] against the entries a, b returns the same array.
        if (previous != null && previous.Length == entries.Count) {
            int i = 0;
            while (i < previous.Length && previous[i] == entries[i])
                i++;
            if (i == previous.Length)
                return previous;
        }
        return entries.ToArray();
    }

    // Closes whatever this document has open.
    internal bool HandleEscapeKey() {
        // Returns false when nothing here is open or MenuEscape gives the key to another layer.
        // Otherwise it leaves editing, closes emotes or closes the panel, in that order of
        // preference.
        if (View == null || (!nativeMenu && !View.Editing && View.OpenPanel == ""))
            return false;
        if (!MenuEscape.TryTakeEscape(this, EscapeLayer.Hud))
            return false;
        View.CancelInput();
        if (View.Editing)
            View.RequestEditDeparture();
        else if (View.OpenPanel == "emotes")
            View.CloseEmotes();
        else
            View.ShowPanel("");
        return true;
    }

    void BlockEscape(KeyDownEvent e) {
        if (e.keyCode == KeyCode.Escape)
            e.StopImmediatePropagation();
    }

    void SetMovement(Vector2 value) {
        movement = value;
    }

    /// <summary>
    /// Feeds the on-screen stick into the manual mover on fixed steps. Tiny inputs, menus, editing
    /// and any keyboard axis input skip it.
    /// </summary>
    void FixedUpdate() {
        if (!Active || movement.sqrMagnitude < .0001f || player == null || nativeMenu || View.Editing)
            return;
        // A keyboard direction takes precedence over the on-screen stick.
        if (KeyBindManager.Instance != null && (Mathf.Abs(KeyBindManager.Instance.GetAxis("Horizontal")) > .001f
                || Mathf.Abs(KeyBindManager.Instance.GetAxis("Vertical")) > .001f))
            return;
        gameRead?.Movement?.OutsideMove(movement);
    }

    /// <summary>
    /// Runs every refresh, so graphics added under the legacy roots later are caught too. Each
    /// graphic's first-seen state is recorded once, before it is turned off, so Release can restore
    /// it.
    /// </summary>
    void SuppressLegacy() {
        foreach (Transform root in hiddenRoots) {
            if (root == null || !root.gameObject.activeInHierarchy)
                continue;
            legacyGraphicScans++;
            root.GetComponentsInChildren(true, hiddenGraphics);
            foreach (Graphic graphic in hiddenGraphics) {
                if (!graphics.ContainsKey(graphic))
                    graphics[graphic] = (graphic.enabled, graphic.raycastTarget);
                if (graphic.enabled || graphic.raycastTarget) {
                    if (graphic.enabled) graphic.enabled = false;
                    if (graphic.raycastTarget) graphic.raycastTarget = false;
                }
            }
        }
    }

    /// <summary>
    /// Undoes Install in full: escape registration, readouts, world labels, notices, chat hooks,
    /// view handlers and the view itself. It bumps the view version, restores hidden graphics,
    /// clears caches, closes the menu and destroys the created document and settings. Safe to call
    /// repeatedly, since each step checks what exists.
    /// </summary>
    public void Release() {
        MenuEscape.Unregister(this);
        IsVisible = false;
        ScreenArea = default;
        appliedRootDisplay = null;
        minimap?.Dispose();
        minimap = null;
        minimapImage = null;
        ResetFps();
        FrameRateReport.Reset();
        ReleaseWorldLabels();
        ReleaseNotices();
        ReleaseChatLinks();
        senderPresentation.Dispose();
        if (View != null) {
            View.Root.UnregisterCallback<KeyDownEvent>(BlockEscape, TrickleDown.TrickleDown);
            View.CoordinatesRequested -= RevealCoordinates;
            View.ActionRequested -= Route;
            ObjectHelper.AttackPressed -= View.ShowPickCone;
            View.MenuRequested -= OpenMenu;
            View.PanelChanged -= SyncMenuFromView;
            View.Dispose();
            View = null;
            ViewVersion++;
        }
        movement = Vector2.zero;
        nextCoordinates = 0;
        // Restores the enabled and raycast state recorded before suppression. Destroyed graphics
        // are skipped.
        foreach (var pair in graphics) {
            if (pair.Key != null) {
                pair.Key.enabled = pair.Value.enabled;
                pair.Key.raycastTarget = pair.Value.raycast;
            }
        }
        graphics.Clear();
        hiddenRoots.Clear();
        hiddenGraphics.Clear();
        hiddenMenu.Clear();
        disabledMenu.Clear();
        petActions.Clear();
        invites.Clear();
        inviteData = Array.Empty<HudInvite>();
        gameRead = null;
        data = null;
        mapBanner = null;
        pictureTarget = null;
        pictureRenderer = null;
        _orbEventPlayer = null;
        questTasks = Array.Empty<HudQuestTask>();
        questIdentity = null;
        chatSource = null;
        menu?.CloseMenu();
        if (document != null)
            OwnedDocuments.Remove(document);
        // Emoji fallbacks are released before the settings copy is destroyed.
        if (settings != null)
            ChatPanelController.ReleaseEmojiFallbacks(settings);
        if (documentObject != null) Destroy(documentObject);
        if (settings != null) Destroy(settings);
        if (hudTextSettings != null) Destroy(hudTextSettings);
        documentObject = null;
        document = null;
        settings = null;
        hudTextSettings = null;
        player = null;
        menu = null;
        frontChat = null;
        nativeMenu = false;
    }

    // Losing focus or pausing cancels input, closes the emote wheel and clears the notices.
    void OnApplicationFocus(bool focused) { if (!focused) SuspendPresentation(); }
    void OnApplicationPause(bool paused) { if (paused) SuspendPresentation(); }
    /// <summary>
    /// Disabling or destroying the component releases the HUD, restoring legacy graphics and
    /// removing the document.
    /// </summary>
    void OnDisable() { Release(); }
    void OnDestroy() { Release(); }
}

}
