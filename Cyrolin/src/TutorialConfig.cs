/*
 * Holds the client's tutorial catalog and the rules that pick which guide step, help topic or hint
 * to show. A static constructor fills a dictionary that maps each topic id to a TutorialData with
 * English fallback text. It then gives every entry its id, so each later read of a title, body or
 * button label goes through the localization catalog and falls back to the built-in text only when
 * no translation exists. Some topics attach a Compose or ComposeKits function that fills slots in
 * the resolved body with live values, such as server feature flags or a profession cap. The other
 * static helpers choose welcome, stats and Harbour guide steps, find zones and positions from the
 * zone-exit and quest-giver tables, and supply fallback strings; the zone indexes are fixed once,
 * when the class is first initialized.
 */
using Assets.SimpleLocalization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Configuration class for tutorial system
/// Contains all tutorial content and definitions
/// </summary>
public static class TutorialConfig
{
    /// <summary>
    /// Welcome steps for a fresh character.
    /// </summary>
    public const string WelcomeBagId = "tutorial_welcome_bag";
    public const string WelcomeHealthId = "tutorial_welcome_health";
    public const string WelcomeManaId = "tutorial_welcome_mana";
    public const string WelcomeExitId = "tutorial_welcome_exit";
    public const string WelcomeMoveId = "tutorial_welcome_move";

    public const float MOVE_GUIDE_DISTANCE = 1.5f;
    public const string WelcomeStatsId = "tutorial_welcome_stats";
    public const string WelcomeStatsAddId = "tutorial_welcome_stats_add";
    public const string WelcomeStatsSaveId = "tutorial_welcome_stats_save";

    public const int STATS_GUIDE_MIN_LEVEL = 2;
    public const string WelcomeClaimPrefix = "tutorial_welcome_claim_";
    public const string WelcomeReturnPrefix = "tutorial_welcome_return_";

    /// <summary>
    /// The openers 1001 to 1005.
    /// </summary>
    public const int GUIDED_QUEST_FIRST = 1001;
    /// <summary>
    /// Inclusive bounds used by IsGuidedQuest, so 1001 and 1005 both count and 1006 does not.
    /// </summary>
    public const int GUIDED_QUEST_LAST = 1005;
    /// <summary>
    /// Also appears as an entry in both Harbour return lists below, so changing it changes those
    /// lists too.
    /// </summary>
    public const int STARTER_QUEST_LAST = 1012;
    /// <summary>
    /// Turned into a zone index once, through StartZone.
    /// </summary>
    public const string START_SCENE = "39_starting_zone";
    /// <summary>
    /// Harbour steps 1 to 8 in lesson order: town square, potion shop, buying,
    /// selling, bank, deposit, quests, setting out.
    /// </summary>
    public const string HarbourPrefix = "tutorial_harbour_";
    /// <summary>
    /// Steps are numbered from 1. The fallback switches below give steps 1 to 7 their own text and
    /// send 8, or any other value, to the default case.
    /// </summary>
    public const int HARBOUR_STEPS = 8;
    /// <summary>
    /// Passed as the level argument of ZoneExits.FirstHop when TryHarbourGate searches for a route
    /// out of the Harbour.
    /// </summary>
    public const int HARBOUR_MAX_LEVEL = 15;
    /// <summary>
    /// Used both to find HarbourZone and, together with the giver id, to pick the Harbour giver out
    /// of QuestGiverLocations.All.
    /// </summary>
    public const string HARBOUR_SCENE = "18_harbour";
    public const string HARBOUR_POTION_TYPE = "Potion";
    public const string HARBOUR_BANK_TYPE = "Bank";
    public const int HARBOUR_POTION_ITEM = 2701;

    public const string HarbourTipId = "tutorial_harbour_tip";

    /// <summary>
    /// Quest giver ids: the Harbour giver and the Fields giver.
    /// </summary>
    private const int HARBOUR_GIVER = 1;
    /// <summary>
    /// Looked up with QuestGiverLocations.Find by id alone, with no scene filter, to learn which
    /// zone the route out of the Harbour should head for.
    /// </summary>
    private const int FIELDS_GIVER = 2;

    /// <summary>
    /// Indexes into ZoneExits.Zones, found by matching the scene name; -1 when
    /// the scene is not listed.
    /// </summary>
    public static readonly int HarbourZone = FindZone(HARBOUR_SCENE);

    /// <summary>
    /// Static readonly fields are set in declaration order during type initialization. These
    /// FindZone calls therefore run once, and a scene added to ZoneExits.Zones afterwards does not
    /// change the stored index.
    /// </summary>
    public static readonly int StartZone = FindZone(START_SCENE);

    public const string RynthiaHintId = "tutorial_rynthia_hint";

    public const string RYNTHIA_SCENE = "21_v2_new_rynthia";
    public const int RYNTHIA_HINT_LEVEL = 70;
    /// <summary>
    /// Stays -1 when RYNTHIA_SCENE is not in the zone table; RynthiaHintDue guards that case.
    /// </summary>
    public static readonly int RynthiaZone = FindZone(RYNTHIA_SCENE);

    /// <summary>
    /// Checked by HarbourClaimLog: only a done log whose id is in this list counts as a claimable
    /// Harbour quest.
    /// </summary>
    private static readonly int[] HarbourReturnQuests = new int[]
        {1006, 1007, 1008, 1009, 1010, 1011, STARTER_QUEST_LAST, 1105, 1106};

    /// <summary>
    /// The same ids plus 1102, scanned in this order by HarbourReturnQuest, so an earlier id wins
    /// when several quests qualify.
    /// </summary>
    private static readonly int[] ReturnQuests = new int[]
        {1006, 1007, 1008, 1009, 1010, 1011, STARTER_QUEST_LAST, 1105, 1106, 1102};

    /// <summary>
    /// Serves both as a dictionary key and as the replacement for the pet menu entry in
    /// MinionHelpTopics.
    /// </summary>
    public const string MinionTopic = "tutorial_minion";

    /// <summary>
    /// Help topics in menu order.
    /// </summary>
    public static readonly string[] HelpTopics = new string[] {
        "tutorial_quest",
        "tutorial_inventory",
        "tutorial_stat_points",
        "tutorial_skills",
        "tutorial_closesttarget",
        "tutorial_chat",
        "tutorial_npc_shop",
        "tutorial_bank",
        "tutorial_upgrade",
        "tutorial_enchant",
        "tutorial_smith",
        "tutorial_crafting",
        "tutorial_armory",
        "tutorial_pet_menu",
        "tutorial_pet_book",
        "tutorial_party_trade",
        "tutorial_trade_post",
        "tutorial_mail",
        "tutorial_report",
        "tutorial_guild",
        "tutorial_pvp_basics",
        "tutorial_pvp_karma",
        "tutorial_pvp_penalties",
        "tutorial_pkmode",
        "tutorial_volcano_gate"
    };

    /// <summary>
    /// The help topics with minions on: the pet menu becomes the minion topic
    /// and the pet book is dropped.
    /// </summary>
    private static readonly string[] MinionHelpTopics = HelpTopics
        .Where(id => id != "tutorial_pet_book")
        .Select(id => id == "tutorial_pet_menu" ? MinionTopic : id)
        .ToArray();

    /// <summary>
    /// Duel rules, inside the PVP topic when duels are on.
    /// </summary>
    public const string DuelTopic = "tutorial_duel";

    // Tutorial data dictionary
    private static readonly Dictionary<string, TutorialData> Tutorials;

    public static string HarbourId(int step)
    {
        // Appends the step number to the prefix; step 3 gives "tutorial_harbour_3". The step is
        // not range-checked.
        return HarbourPrefix + step;
    }

    /// <summary>
    /// The hint is due once, in the Rynthia zone, below the hint level.
    /// </summary>
    public static bool RynthiaHintDue(int zone, int level, bool seen)
    {
        // The zone >= 0 test matters when RYNTHIA_SCENE is missing: RynthiaZone is then -1, and a
        // caller passing -1 for an unknown zone would otherwise match it. With zone equal to
        // RynthiaZone and the hint not yet seen, level 69 gives true and level 70 gives false.
        return !seen && zone >= 0 && zone == RynthiaZone && level < RYNTHIA_HINT_LEVEL;
    }

    private static int FindZone(string scene)
    {
        // Linear scan in table order. The first zone whose Scene equals the name exactly wins, so
        // a scene name listed twice resolves to its lower index.
        for (int i = 0; i < ZoneExits.Zones.Length; i++)
        {
            if (ZoneExits.Zones[i].Scene == scene)
                return i;
        }
        // -1 tells callers that the scene is not listed.
        return -1;
    }

    /// <summary>
    /// Where the Harbour quest giver stands.
    /// </summary>
    public static bool TryHarbourSquare(out Vector2 square)
    {
        foreach (QuestGiverLocation giver in QuestGiverLocations.All)
        {
            // Both the giver id and the scene must match, so the same giver id placed in another
            // scene is ignored; the first entry that matches is used.
            if (giver.NpcId == HARBOUR_GIVER && giver.Scene == HARBOUR_SCENE)
            {
                square = new Vector2(giver.X, giver.Y);
                return true;
            }
        }
        // On failure the out value is the zero vector, and only the false return marks it as
        // invalid.
        square = default(Vector2);
        return false;
    }

    /// <summary>
    /// The first Harbour exit on the way to the Fields giver.
    /// </summary>
    public static bool TryHarbourGate(Vector2 from, out Vector2 gate)
    {
        // The Fields giver's X and Y are turned into a zone by ZoneExits.ZoneAt; that zone is
        // where the route should end.
        QuestGiverLocation fields = QuestGiverLocations.Find(FIELDS_GIVER);
        // FirstHop receives the Harbour zone, that target zone, the hero's current x and y, and
        // the Harbour level limit. A negative result means no exit was found.
        int exit = ZoneExits.FirstHop(HarbourZone, ZoneExits.ZoneAt(fields.X, fields.Y), from.x, from.y, HARBOUR_MAX_LEVEL);
        // A non-negative result indexes ZoneExits.All, and that exit's X and Y become the gate
        // position.
        gate = exit >= 0
            ? new Vector2(ZoneExits.All[exit].X, ZoneExits.All[exit].Y)
            : default(Vector2);
        return exit >= 0;
    }

    /// <summary>
    /// The vendor for steps 2 to 4 and the banker for steps 5 and 6.
    /// </summary>
    public static bool TryHarbourNpcPlace(int step, out Vector2 place)
    {
        // Steps 2, 3 and 4 get the vendor position. Every other step, including 1, 7 and 8, gets
        // the banker position.
        place = step >= 2 && step <= 4
            ? new Vector2(-33.75f, -488.088f)
            : new Vector2(-47.72f, -482.41f);
        // Only steps 2 to 6 report true. For step 7, place holds the banker position, but the
        // false return says the step has no NPC place.
        return step >= 2 && step <= 6;
    }

    public static bool IsStatsStep(string id)
    {
        // Exactly the three welcome stats ids count; any other id, including null, gives false.
        return id == WelcomeStatsId || id == WelcomeStatsAddId || id == WelcomeStatsSaveId;
    }

    public static string StatsPart(string id)
    {
        // Maps each stats step to a part name that the two fallback methods below accept. Any id
        // that is neither the add step nor the save step, including the opening step, unknown ids
        // and null, yields "open".
        if (id == WelcomeStatsAddId)
            return "add";
        if (id == WelcomeStatsSaveId)
            return "save";
        return "open";
    }

    public static string StatsTitleFallback(string part)
    {
        // "open" and any part name not listed here share the last line.
        if (part == "add")
            return "Add a point";
        if (part == "save")
            return "Save";
        return "Stat points";
    }

    public static string StatsTextFallback(string part)
    {
        if (part == "add")
            return "Tap + on a stat to add a point.";
        if (part == "save")
            return "Tap Confirm to keep your points.";
        return "Open Character.";
    }

    public static string HarbourTitleFallback(int step)
    {
        // Step 8 and every value outside 1 to 7, including 0 and negative steps, fall to the
        // default "Set out".
        switch (step)
        {
            case 1: return "Cyrolin Harbour";
            case 2: return "Potion shop";
            case 3: return "Buy potions";
            case 4: return "Sell loot";
            case 5: return "Bank";
            case 6: return "Store an item";
            case 7: return "Take work";
            default: return "Set out";
        }
    }

    public static string HarbourTextFallback(int step)
    {
        // Steps 2, 5 and 7 carry a {0} slot for an NPC name, and HarbourNpcFallback has a name for
        // exactly those steps. Formatting these three with no argument throws a FormatException;
        // the other steps have no slot.
        switch (step)
        {
            case 1: return "Walk to the town square.";
            case 2: return "Go to {0} and open the potion shop.";
            case 3: return "Buy a health potion.";
            case 4: return "Sell an item you do not need.";
            case 5: return "Go to {0} and open the bank.";
            case 6: return "Deposit one item.";
            case 7: return "Accept the quests {0} offers.";
            default: return "Leave town by the south gate.";
        }
    }

    public static string HarbourNpcFallback(int step)
    {
        // Only steps 7 and 5 have their own names; step 2 and every other value get the potion
        // vendor through the default.
        switch (step)
        {
            case 7: return "the quest giver";
            case 5: return "the banker";
            default: return "the potion vendor";
        }
    }

    /// <summary>
    /// The movement control a hero uses: mode 2 walks by tapping or clicking,
    /// mode 0 on a phone is the d-pad.
    /// </summary>
    public static string MoveControl(bool phone, int mode)
    {
        // Off a phone only mode 2 changes the result: 2 gives "click" and every other mode gives
        // "keys".
        if (!phone)
            return mode == 2 ? "click" : "keys";
        // On a phone, mode 2 gives "tap", 0 gives "dpad", and any other value, such as 1, gives
        // "joystick".
        switch (mode)
        {
            case 2: return "tap";
            case 0: return "dpad";
            default: return "joystick";
        }
    }

    public static string MoveGuideFallback(string control)
    {
        // Takes the names that MoveControl returns; an unknown name gets the joystick line.
        switch (control)
        {
            case "dpad":
                return "Press the arrow buttons to walk. Follow the arrows on the ground.";
            case "tap":
                return "Tap the ground to walk there. Follow the arrows on the ground.";
            case "keys":
                // This line has four slots, {0} to {3}, so string.Format must receive four
                // arguments or it throws.
                return "Press {0} {1} {2} {3} to walk. Follow the arrows on the ground.";
            case "click":
                return "Click the ground to walk there. Follow the arrows on the ground.";
            default:
                return "Drag the joystick to walk. Follow the arrows on the ground.";
        }
    }

    public static string WelcomeId(int questId)
    {
        // Quest 1003 gives "tutorial_welcome_1003".
        return "tutorial_welcome_" + questId;
    }

    public static bool IsGuidedQuest(int questId)
    {
        // Inclusive on both ends.
        return questId >= GUIDED_QUEST_FIRST && questId <= GUIDED_QUEST_LAST;
    }

    /// <summary>
    /// The first Harbour quest the hero can take whose required quest is
    /// claimed and that no other taken quest already follows. 0 when none.
    /// </summary>
    public static int HarbourReturnQuest(List<QuestLogs> logs, Func<int, Quest> fetch, int level)
    {
        // Candidates are tried in ReturnQuests order, and the first one that passes every check is
        // returned.
        foreach (int questId in ReturnQuests)
        {
            Quest quest = fetch(questId);
            // A quest is skipped when fetch returns null, when another giver offers it, or when
            // the level is outside the inclusive range from min_level_required to
            // max_level_allowed. For example, level 5 fails a quest with a minimum of 6.
            if (quest == null || quest.given_by_this_NPC_ID != HARBOUR_GIVER
                || level < quest.min_level_required || level > quest.max_level_allowed)
                continue;
            int required = quest.quest_id_completed_required;
            // The required quest needs a log whose status is logged; HasLog with true checks for
            // that status only.
            if (!HasLog(logs, required, true))
                continue;
            // A candidate counts as taken when any quest in ReturnQuests, the candidate included,
            // has a log not in t_fail and needs the same required quest. If 1006 and 1007 both
            // need quest X and the hero already holds 1006, then 1007 is skipped too.
            bool taken = false;
            foreach (int otherId in ReturnQuests)
            {
                // fetch is called again for each log found. A null quest makes the ?. comparison
                // false, so it never marks a candidate as taken.
                if (HasLog(logs, otherId, false)
                    && fetch(otherId)?.quest_id_completed_required == required)
                    taken = true;
            }
            if (!taken)
                return questId;
        }
        // Also reached when logs is empty, because no required quest can then be found.
        return 0;
    }

    /// <summary>
    /// The finished Harbour quest with the lowest id, or null.
    /// </summary>
    public static QuestLogs HarbourClaimLog(List<QuestLogs> logs)
    {
        // Starts at null, so an empty list, or one with no matching log, returns null.
        QuestLogs lowest = null;
        foreach (QuestLogs log in logs)
        {
            // A log counts only when its status is done, its Quest is set, and its id is in
            // HarbourReturnQuests. Since 1102 is not in that list, it is never returned here.
            if (log.log != QuestLogs.status.done || log.Quest == null
                || Array.IndexOf(HarbourReturnQuests, log.id) < 0)
                continue;
            // Strict less-than keeps the first log seen among equal ids. Done logs 1009 and 1007
            // give 1007.
            if (lowest == null || log.id < lowest.id)
                lowest = log;
        }
        return lowest;
    }

    private static bool HasLog(List<QuestLogs> logs, int id, bool claimed)
    {
        // Every log with the id is checked, so among duplicates one match is enough; an empty list
        // gives false.
        for (int i = 0; i < logs.Count; i++)
        {
            if (logs[i].id != id)
                continue;
            // With claimed true only status logged matches. With false, every status except t_fail
            // matches.
            bool matches = claimed
                ? logs[i].log == QuestLogs.status.logged
                : logs[i].log != QuestLogs.status.t_fail;
            if (matches)
                return true;
        }
        return false;
    }

    /// <summary>
    /// What the guide names as the goal of a quest task.
    /// </summary>
    public static string GuidanceTarget(QuestTask task)
    {
        // Read before the switch, so every task needs at least one entry in objectives_meta_data,
        // even task types that never use the value.
        int meta = task.objectives_meta_data[0];
        switch (task.task_type)
        {
            case QuestTask.task_types.npc_talk:
                return LocalizationManager.Localize("ui.tutorial.target.npc");
            // Monster tasks first try a per-monster key built from the first meta value, then fall
            // back to the task's own quest text.
            case QuestTask.task_types.pve_kill_x_y_times:
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.tutorial.target.monster." + meta,
                    LocalizationManager.Localize("quest.task." + task.task_id));
            case QuestTask.task_types.material_collection:
                // For collection tasks, the first meta value is placed in the material name key.
                return LocalizationManager.Localize("material.name." + meta);
            case QuestTask.task_types.level_reached:
                // The localized level line is formatted with the first meta value as {0}; a
                // reach-level-10 task passes 10.
                return string.Format(LocalizationManager.Localize("ui.tutorial.target.level"), meta);
            case QuestTask.task_types.item_equipped:
                return LocalizationManager.Localize("ui.equipment");
            // Any other task type shows the task's own text.
            default:
                return LocalizationManager.Localize("quest.task." + task.task_id);
        }
    }

    /// <summary>
    /// The body to show: the kits body when kits are on and the topic has one,
    /// else the smithing or plain body.
    /// </summary>
    public static string Body(TutorialData data, bool smithingOn, bool smithKitsOn = false)
    {
        // A null topic, which is what GetTutorial returns for an unknown id, gives null instead of
        // throwing.
        if (data == null)
            return null;
        // The kits flag wins only when the topic really has a kits body. Otherwise smithingOn
        // decides, and DescriptionSmith itself falls back to Description for topics without a
        // smith body.
        if (smithKitsOn && data.HasKitsBody)
            return data.DescriptionKits;
        return smithingOn ? data.DescriptionSmith : data.Description;
    }

    /// <summary>
    /// The help topics for the current options; the duel topic follows the
    /// PVP topic when duels are on.
    /// </summary>
    public static string[] HelpTopicsFor(bool minionsOn, bool duelsOn)
    {
        // MinionHelpTopics holds 24 ids against the 25 in HelpTopics: the pet book is removed and
        // the minion topic takes the pet menu's place.
        string[] topics = minionsOn ? MinionHelpTopics : HelpTopics;
        // With duels off, the stored array itself is returned, not a copy.
        if (!duelsOn)
            return topics;
        // Each id maps to itself, except pvp_basics, which becomes itself followed by DuelTopic.
        // So 25 topics become 26, and 24 become 25.
        return topics
            .SelectMany(id => id == "tutorial_pvp_basics" ? new[] { id, DuelTopic } : new[] { id })
            .ToArray();
    }

    static TutorialConfig()
    {
        // The collection initializer calls Add, so a repeated key throws here, and every later use
        // of the class then fails with a TypeInitializationException. Every key must be unique.
        Tutorials = new Dictionary<string, TutorialData>
        {
            { "tutorial_report", new TutorialData(
                "Report a bug",
                "Tap the beetle on the HUD. Tell us where you were and what you did. Keep the screenshot if it shows the problem.",
                "Got it!"
            ) },
            { "tutorial_inventory", new TutorialData(
                "Inventory System",
                "This is your <b>inventory</b>! Here you can manage your items, equipment, and consumables.\n\n<b>Actions:</b>\n• Tap an item, then tap <color=cyan>Equip</color>\n• <color=yellow>Link items</color> to chat\n• And many other actions!",
                "Got it!"
            ) },
            { "tutorial_quest", new TutorialData(
                "Quest System",
                "Quest givers show a <color=orange>scroll icon</color>. Talk to one to accept a quest, finish its tasks, then open <color=cyan>Quests</color> to claim the reward.\n\nTrack a quest to see it on screen.",
                "Got it!"
            ) },
            { "tutorial_guild", new TutorialData(
                "Guild System",
                "Join a <b>guild</b> to access exclusive features and team up with other players!\n\n<b>Guild Benefits:</b>\n• <color=cyan>Special bonuses</color>\n• <color=yellow>Social features</color>\n• <color=orange>Group content</color>",
                "Got it!"
            ) },
            { "tutorial_stat_points", new TutorialData(
                "Stat Points",
                "As your level rises, you earn <b>stat points</b> to spend.\n\n<b>How to spend them:</b>\n• Open <color=cyan>Character</color> and its <color=cyan>Points</color> tab\n• Add points to a stat\n• Tap <color=green>Confirm</color> to keep them",
                "Got it!"
            ) },
            { "tutorial_chat", new TutorialData(
                "Chat System",
                "Use the <b>chat</b> to communicate with other players! You can join different channels for various topics.\n\n<b>Chat Guidelines:</b>\n• Be <color=green>respectful</color> to others\n• Avoid <color=red>spamming</color>\n• Have fun connecting with the community!\n• Ask any questions you may have!",
                "Got it!"
            ) },
            { "tutorial_skills", new TutorialData(
                "Using Skills",
                "You can use your <b>skills</b> by tapping the skill buttons.\n\n<b>Skill Management:</b>\n• Choose your skills in the <color=cyan>Skills</color> menu\n• Manage your <color=#00BFFF>mana</color> carefully\n• Watch skill <color=orange>cooldowns</color>\n\nMaximize your combat efficiency by using skills strategically!",
                "Got it!"
            ) },
            { "tutorial_pet_menu", new TutorialData(
                "Pet System",
                "<b>Pets</b> follow you and keep you company. Some pets also give you their own services.\n\n<b>Pet services:</b>\n• <color=cyan>Bank</color>: deposit and withdraw items\n• <color=cyan>Teleport</color>: travel to towns\n• <color=cyan>Quests</color>: show the quests you can take\n\nYou pick up drops yourself: walk over them.\n\nHave up to <color=yellow>3 pets active</color> at once",
                "Got it!"
            ) },
            { "tutorial_pet_book", new TutorialData(
                "Pet Book",
                "Pets live in your <b>Pet Book</b>.\n\n<b>Here you can:</b>\n• Select a pet, then tap <b>Summon</b>\n• Tap <b>Dismiss</b> to send it home\n• See the pets you bought in the shop",
                "Got it!"
            ) },
            { MinionTopic, new TutorialData(
                "Minions",
                "• Monsters can drop an Egg, a Bone or an Ember.\n• It drops as an item, also when every awakening slot is full.\n• Tap it in your Inventory and choose Plant to put it in a free slot.\n• No free slot? Wait for one to awaken.\n• It awakens after <color=yellow>{0} kills</color>.\n• One Minion follows you and fights. Send out swaps it.\n• Remote services: bank, sell, travel or quests.\n• Use them with <color=cyan>Services</color> (the bank chest on the game screen).\n• Buy them in the Premium shop: gems once per service. Services you already own stay unlocked.",
                "Got it!") { BodyPart = "body_awakening", Compose = MinionBody } },
            { "tutorial_npc_shop", new TutorialData(
                "NPC Shop",
                "Welcome to the <b>shop</b>! Here you can trade with NPC vendors.\n\n<b>Shop Options:</b>\n• <color=cyan>Buy</color> - Purchase items from this vendor\n• <color=yellow>Buy-back</color> - Shows eligible items you sold in the past 5 minutes\n• <color=orange>Sell</color> - Sell individual items for <color=#FFD700>gold</color>\n• <color=green>Sell Unlocked</color> - Sell eligible unlocked items. Your sell quality setting applies.\n\n<b><color=red>Warning:</color></b> Be careful not to sell valuable items by mistake! <color=cyan>Lock important items</color> in your inventory to protect them from being sold accidentally.",
                "Got it!"
            ) },
            { "tutorial_bank", new TutorialData(
                "Bank System",
                "Store your items safely in the <b>bank</b>!\n\n<b>Bank Features:</b>\n• Your bank storage is accessible from <color=cyan>any bank NPC</color>\n• Perfect for keeping <color=yellow>valuable items</color>\n• Great for <color=orange>managing inventory space</color>",
                "Got it!"
            ) },
            { "tutorial_armory", new TutorialData(
                "Armory",
                "Save the equipment you wear as a <b>set</b>.\n\n<b>Uses:</b>\n• Equip a saved set with one tap\n• Keep different sets for different fights\n• You cannot equip a set in combat",
                "Got it!"
            ) },
            { "tutorial_upgrade", new TutorialData(
                "Item Upgrade",
                "<b>Upgrade</b> your equipment with shards!\n\n<b>One try spends:</b>\n• <b>1 shard</b> by level: Prime Shard +0–+5 · Spirit Shard +6–+8 · Void Shard +9–+14\n\n<b><color=red>Failure:</color></b>\nBelow +6 the item keeps its level. A failed try at +6–+8 can drop it 1 level, and from +9 it can drop 2. A failed try spends the shard.\n\n<b>Where they come from:</b>\n• Some monsters drop upgrade shards\n• Bound or tradeable shards both work\n\nA <color=red>corrupted</color> item cannot be upgraded.",
                "Got it!",
                "<b>Upgrade</b> your equipment with shards!\n\n<b>One try spends:</b>\n• <b>1 shard</b> by level: Prime Shard +0–+5 · Spirit Shard +6–+8 · Void Shard +9–+14\n• From +6 a try also costs <b>2 bars of one grade</b> (4 from +9)\n\n<b><color=red>Failure:</color></b>\nBelow +6 the item keeps its level. A failed try at +6–+8 can drop it 1 level, and from +9 it can drop 2. A failed try spends the shard. Your Smithing level gives a chance to get it back (up to 50% at level 100).\n\n<b>Where they come from:</b>\n• Some monsters drop upgrade shards\n• Bound or tradeable shards both work\n• Bars come from smelting ore\n\nA <color=red>corrupted</color> item cannot be upgraded."
            ) },
            { "tutorial_enchant", new TutorialData(
                "Enchant Transfer",
                "<b>Move enchantments</b> from one item to another!\n\n<b>Process:</b>\n• Select a <color=cyan>source item</color> with enchants\n• Choose a <color=yellow>target item</color> to receive them\n\n<b><color=red>Careful:</color></b>\n• The source item is <color=red>destroyed</color>, even when the move fails\n• A failed move spends the source and the target keeps its own enchant\n• A success can <color=red>corrupt</color> the target for good: corruption stops upgrades, tempering and Smith work except salvage\n\n<b>Cost:</b> bars of the target's grade. Each earlier try that could corrupt the item doubles the cost. With move kits on, you spend a kit instead of bars.",
                "Got it!", null,
                "<b>Move enchantments</b> from one item to another!\n\n<b>Process:</b>\n• Select a <color=cyan>source item</color> with enchants\n• Choose a <color=yellow>target item</color> to receive them\n\n<b><color=red>Careful:</color></b>\n• The source item is <color=red>destroyed</color>, even on a fail\n• On a fail, the target keeps its own enchant\n• Each risky try adds {0} points to the next corruption roll\n• A <color=red>corrupted</color> item only accepts salvage for Smith work\n\n<b>Cost:</b>\n• One move kit per try, also on a fail\n• Smiths make kits from bars at a fixed bar cost")
                { ComposeKits = SmithKitsBody } },
            { "tutorial_smith", new TutorialData(
                "Smith work",
                "<b>Smith work</b> changes the mods of your gear with bars from smelting.\n\n<b>What each does:</b>\n• <color=cyan>Reroll all mods</color>: every mod becomes a new one\n• <color=cyan>Reroll one mod</color>: only the mod you tap becomes a new one\n• <color=cyan>Polish</color>: raises quality by 1\n• <color=cyan>Add a third mod</color>: Needs exactly 2 mods and quality 35 or more. You get one try, even if it fails.\n\n<b>Cost:</b> bars of the item's grade. Each earlier try that could corrupt the item doubles the cost. With kits on, you spend a kit instead of bars.\n\n<b>Odds:</b> each try shows its success chance and its corruption chance. A success can <color=red>corrupt</color> the item for good: a corrupted item only accepts salvage for Smith work.",
                "Got it!", null,
                "<b>Smith work</b> changes the mods of your gear with smith kits.\n\n<b>What each does:</b>\n• <color=cyan>Reroll all mods</color>: every mod becomes a new one\n• <color=cyan>Reroll one mod</color>: only the mod you tap becomes a new one\n• <color=cyan>Polish</color>: raises quality by 1\n• <color=cyan>Add a third mod</color>: one try on gear with 2 mods and quality 35+\n\n<b>Cost and odds:</b>\n• One kit per try, also on a fail\n• Smiths make kits from bars at a fixed bar cost\n• Each try adds {0} points to the corruption chance\n• A <color=red>corrupted</color> item only accepts salvage for Smith work")
                { ComposeKits = SmithKitsBody } },
            { "tutorial_closesttarget", new TutorialData(
                "Closest Target",
                "The <b>closest target</b> feature helps you select an enemy you can attack.\n\n<b>How to use:</b>\n• Tap the <color=cyan>Attack</color> button\n• Your character selects a <color=red>nearby enemy</color> it can target\n\nThis is especially useful in <color=orange>hectic combat situations</color> where quick targeting is essential!",
                "Got it!"
            ) },
            { "tutorial_party_trade", new TutorialData(
                "Party & Trade",
                "You can <b>interact</b> with other players!\n\n<b>Party System:</b>\n• Invite players to your <color=cyan>party</color>\n• Team up and share <color=yellow>experience</color>\n\n<b>Trading:</b>\n• Trade <color=orange>items</color> and <color=#FFD700>gold</color> safely with other players",
                "Got it!"
            ) },
            { "tutorial_trade_post", new TutorialData(
                "Trade Post",
                "Talk to a <b>Trade Post</b> keeper in <color=cyan>Cyrolin Harbour</color>, <color=cyan>Fort Libra</color> or <color=cyan>Highland Town</color>.\n\n<b>Here you can:</b>\n• List an item and set a price\n• Buy from other players\n• Post a buy order\n• Listing fee: 3% of the price, at most 10,000 gold. It is not refunded.\n• Up to 5 listings at once (more with VIP).\n\nAll towns share one market. A listing stays for 10 days.",
                "Got it!"
            ) },
            { "tutorial_mail", new TutorialData(
                "Mailbox",
                "Send items, gold and a note to another hero.\n\n<b>Limits (free player):</b>\n• From level 10\n• 2 mails a day, 1 item each\n• Gold needs VIP\n\n<b>Gold fee:</b> 1% of the gold you attach, at least 10, at most 5,000.\n\nBound items cannot be sent.",
                "Got it!"
            ) },
            { "tutorial_pvp_basics", new TutorialData(
                "PVP System",
                "PVP (Player vs Player) lets you fight other players!\n\nBefore attacking, choose your PVP mode:\n• <b><color=cyan>Passive Mode:</color></b> You can defend yourself and attack players with a purple name\n• <b><color=yellow>Hunt Mode:</color></b> You can attack players with negative karma or a purple name\n• <b><color=red>PK Mode:</color></b> You can attack peaceful players where PvP rules allow it\n\n<b>Important:</b> Outside arenas, guild-foe fights and totem fights, a nonlethal hit on an unflagged, peaceful player turns your name <color=purple>purple</color> for <b>10 seconds</b> if your karma is zero or higher. Other players can attack you where PvP rules allow it. Those attacks do not give them a purple name.\n\n<b>Safe rules:</b>\n• Before your first rebirth, you usually have protection from player attacks. PK mode removes this protection. Attacking a player removes it for at least 60 seconds.\n• Cyrolin Harbour and the town safe areas of Fort Libra and Highland Town stop PvP.\n• From a safe place, you cannot heal or buff a player in a PvP fight.\n\n<b>Repeat kills:</b> If you repeatedly kill the same player within 30 min outside an arena, you can be blocked from attacking each other for 30 min.",
                "Got it!"
            ) },
            { DuelTopic, new TutorialData(
                "Duels",
                "Fight another player for fun. Your opponent cannot kill you.\n\n<b>How to duel:</b>\n• Type <b>/duel PLAYER</b> in chat.\n• The other player accepts within 30 seconds.\n• Both heroes stand where PvP is on, outside the town safe areas.\n\n<b>Rules:</b>\n• A duel hit that would kill you ends the duel and leaves you at 1 HP.\n• Duel hits cannot kill you, so you lose no items, gold, EXP or karma.\n• Monsters can still kill you during a duel. Normal death penalties apply.\n• A duel ends after 3 minutes or when a hero leaves.\n• A duel clears the repeat-kill block between the two heroes.\n\n<b>A duel is refused when:</b>\n• A hero is in a town safe area or on ground where PvP is off.\n• A hero is in a dungeon or an arena.\n• A hero is dead or already in a duel.\n• The other player must update the game.",
                "Got it!"
            ) },
            { "tutorial_pvp_karma", new TutorialData(
                "Karma System",
                "Karma tracks your PVP behavior and determines penalties when you die.\n\n<b>Karma Stages:</b>\n<color=#00FFED>Hero</color> (1+) - Positive karma\n<color=green>Neutral</color> (0) - No karma\n<color=#FF9900>PK-1</color> (-1 to -500) - Light offender\n<color=#FF5858>PK-2</color> (-501 to -2499) - Serious offender\n<color=red>Murderer</color> (-2500 or lower) - Extreme offender\n\n<b>How Karma Changes:</b>\n• An eligible kill of a peaceful player sets karma to <b>-250</b>.\n• If your karma is negative, each ordinary PvP kill of a player with zero or higher karma subtracts <b>250</b>, even if their name is purple.\n• If your karma is zero or higher, killing a purple-name player does not change your karma.\n• An eligible PK kill gives <b>+50 karma</b>.\n• An eligible PvP death as PK restores up to <b>150 karma</b>, up to 0.\n• The player with the most damage gets the monster karma change. <color=#00FFED>Hero</color> karma drops by 1.\n• Negative karma goes up by 1 per monster kill, only at your highest tier.",
                "Got it!"
            ) },
            { "tutorial_pvp_penalties", new TutorialData(
                "Death Penalties",
                "When you die in PVP with negative karma, you'll face penalties based on your karma stage:\n\n<color=#FF9900>PK-1 Stage:</color>\nYou drop <b>5% of your gold</b>\n\n<color=#FF5858>PK-2 Stage:</color>\nYou drop <b>10% of your gold</b>\n\n<color=red>Murderer Stage:</color>\nYou drop <b>15% of your gold</b> PLUS a <b>random equipped item</b> from your gear!\n\nThe gold drop is limited to 1,000,000 and the gold you carry. If the gold penalty is 1,000 or less, you drop no gold.\n\n<b>Protection:</b>\nEquip a stone to stop one penalty. The stone is consumed when it protects you:\n• <b>Guardian Stone</b> (keeps your item) stops the item drop\n• <b>Vault Stone</b> (keeps your gold) stops the gold drop\nStock up on these if you plan to PK!",
                "Got it!"
            ) },
            { "tutorial_pkmode", new TutorialData(
                "PK Mode",
                "<b><color=red>WARNING:</color> PK Mode has consequences!</b>\n\nPK Mode lets you attack peaceful players where PvP rules allow it.\n\n<b>Attacking Peaceful Players:</b>\n• Outside arenas, guild-foe fights and totem fights, a nonlethal hit on an unflagged, peaceful player turns your name <color=purple>purple</color> for <b>10 seconds</b> if your karma is zero or higher.\n• Other players can attack you where PvP rules allow it. Those attacks do not give them a purple name.\n\n<b>Killing Peaceful Players:</b>\n• Killing an unflagged, peaceful player in ordinary PvP sets your karma to <color=red>-250</color> if it was zero or higher.\n• This will eventually make you a PK player\n• If your karma is negative, each ordinary PvP kill of a player with zero or higher karma subtracts <b>250</b>, even if their name is purple.\n• If your karma is zero or higher, killing a purple-name player does not change your karma.\n\n<b>Death Penalties (with negative karma):</b>\n• <color=#FF9900>PK-1:</color> Drop 5% gold\n• <color=#FF5858>PK-2:</color> Drop 10% gold\n• <color=red>Murderer:</color> Drop 15% gold; you can also drop one eligible equipped item\n\nThe gold drop is limited to 1,000,000 and the gold you carry. If the gold penalty is 1,000 or less, you drop no gold.\n\n<b>Protection:</b>\nEquip a <b>Guardian Stone</b> (keeps your item) or a <b>Vault Stone</b> (keeps your gold). Each stone stops one penalty and is consumed when it protects you.\n\nMake sure you understand the PVP system before engaging in combat.",
                "Got it!"
            ) },
            { "tutorial_volcano_gate", new TutorialData(
                "Cinderhold Gate",
                "The <b>Cinderhold gate</b> leads into the Cinderhold map.\n\n<b>When it opens:</b>\n• Only from <color=cyan>:00 to :30</color> each hour (server time)\n• When <b>Abelot the Keeper</b> and <b>Alainon the Bane</b> are both dead\n\nIt stays open until :30. Players inside are never moved out.",
                "Got it!"
            ) },
            { "tutorial_crafting", new TutorialData(
                "Crafting System",
                "<b>Craft</b> bars, kits and potions from your materials.\n\n<b>Who makes what:</b>\n• <color=cyan>Mining</color> and <color=cyan>Herbalism</color> mine ore veins and pick herbs in the world. Ores and herbs differ by map, and some maps have none. Professions shows each ore and herb and its map. Monsters also drop crafting materials.\n• <color=cyan>Smithing</color> smelts ore into bars, crafts kits and works on your gear.\n• <color=cyan>Alchemy</color> uses recipe materials to infuse potions.{1}\n\n<b>Level and chance:</b>\n• Each row shows the level it needs. Use a profession to raise its level.\n• Before your first rebirth, your profession level limit is {0}. Check your current limit in Professions.\n• A smelt can fail. The row shows your success chance with any active Work Meal bonus. A fail still uses the materials.\n• A smelt needs Smithing and Mining at the level of the row.")
                { Compose = CraftingBody } },
        };

        // Each entry resolves its localized text by its own key.
        foreach (var entry in Tutorials)
            entry.Value.Id = entry.Key;
    }
    /// <summary>
    /// The minion topic body: the kill count, one role line per role, and the
    /// cage line where the server runs it.
    /// </summary>
    static string MinionBody(string body)
    {
        // The base body, localized or fallback, has a {0} slot in its awakening line. 3000 is
        // written into it, so the line reads "It awakens after 3000 kills".
        string composed = string.Format(body, 3000);
        composed += "\n\n<b>" + ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.tutorial.tutorial_minion.roles", "Roles:") + "</b>";
        // Adds one bullet per value of MinionRules.Role, in the order Enum.GetValues returns them,
        // so a new role appears here without any change to this method.
        foreach (MinionRules.Role role in Enum.GetValues(typeof(MinionRules.Role)))
            composed += "\n• " + MinionWindowView.RoleDescription(role);
        
        // The cage is a server option: only a server that runs it may name it.
        ObjectHelper oh = ObjectHelper.Current;
        // When there is no current ObjectHelper or no player data, the cage line is left out.
        PlayerGeneral gen = oh != null ? oh.PlayerGeneral : null;
        if (gen != null && gen.FeatureOn("minion_cage"))
        {
            composed += "\n" + ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.tutorial_minion.cage",
                "• A <color=cyan>cage</color> makes a Minion a tradeable item.");
        }
        return composed;
    }
    /// <summary>
    /// The crafting topic body: the profession level cap, plus a line for
    /// Cooking and for Tailoring where they are shown.
    /// </summary>
    static string CraftingBody(string body)
    {
        ObjectHelper oh = ObjectHelper.Current;
        PlayerGeneral gen = oh != null ? oh.PlayerGeneral : null;
        // Each extra line is added only when its CraftingData check passes; with neither, markets
        // is empty and {1} disappears. Each line starts with a newline so that it follows the
        // Alchemy bullet in the body.
        string markets = (CraftingData.CookingShown(gen)
            ? "\n" + ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.tutorial_crafting.cooking",
                "• <color=cyan>Cooking</color> makes food. A dish can fail too.")
            : "")
            + (CraftingData.TailoringShown(gen)
            ? "\n" + ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.tutorial_crafting.tailoring",
                "• <color=cyan>Tailoring</color> weaves fibre into cloth.")
            : "");
        // {0} gets the profession cap from ProfessionRules.SkillCap(0) and {1} gets the extra
        // lines. The body is rebuilt on every Description read, so the checks run at read time.
        return string.Format(body, ProfessionRules.SkillCap(0), markets);
    }

    /// <summary>
    /// The kits body with its count filled in as a whole number.
    /// </summary>
    private static string SmithKitsBody(string body)
    {
        // Math.Round(5d) is 5.0, which formats as "5", so the kits line reads "adds 5 points".
        return string.Format(body, Math.Round(5d));
    }

    /// <summary>
    /// Gets tutorial data by ID
    /// </summary>
    public static TutorialData GetTutorial(string tutorialId)
    {
        // A null id makes TryGetValue throw an ArgumentNullException; an unknown id logs an error
        // and returns null.
        if (Tutorials.TryGetValue(tutorialId, out var tutorial))
        {
            return tutorial;
        }
        Debug.LogError($"[ERROR][TutorialConfig][GetTutorial] Tutorial ID '{tutorialId}' not found in configuration!");
        return null;
    }

    /// <summary>
    /// Checks if a tutorial ID exists
    /// </summary>
    public static bool HasTutorial(string tutorialId)
    {
        // Unlike GetTutorial, this logs nothing for an unknown id. Welcome and Harbour step ids,
        // for example, have no entry in the catalog.
        return Tutorials.ContainsKey(tutorialId);
    }

    /// <summary>
    /// Gets all available tutorial IDs
    /// </summary>
    public static IEnumerable<string> GetAllTutorialIds()
    {
        // Returns the dictionary's live key collection, not a copy.
        return Tutorials.Keys;
    }

    /// <summary>
    /// Data class for tutorial content
    /// </summary>
    public class TutorialData
    {
        /// <summary>
        /// Catalog key. Title, body and button label resolve through it at read
        /// time; a TutorialData built outside Tutorials keeps its fallback text.
        /// </summary>
        internal string Id;

        /// <summary>
        /// Built-in English text set by the constructor. It is the fallback for each catalog lookup
        /// and is returned unchanged while Id is null.
        /// </summary>
        private string title;
        private string description;
        private string buttonText;
        /// <summary>
        /// Null when the topic has no smith variant; DescriptionSmith then falls back to
        /// Description.
        /// </summary>
        private string bodySmith;
        /// <summary>
        /// Null when the topic has no kits variant; both HasKitsBody and DescriptionKits test for
        /// this.
        /// </summary>
        private string bodyKits;

        /// <summary>Optional formatting over the resolved body, e.g. {0} slots.</summary>
        internal Func<string, string> Compose;

        /// <summary>
        /// Optional formatting over the resolved kits body.
        /// </summary>
        internal Func<string, string> ComposeKits;

        public string Title
        {
            // Looks up "ui.tutorial.<Id>.title" on every read, for example
            // "ui.tutorial.tutorial_bank.title".
            get => Resolve("title", title);
            set => title = value;
        }

        public string Description
        {
            get
            {
                // BodyPart selects the key, so the minion topic reads
                // "ui.tutorial.tutorial_minion.body_awakening". Compose then runs on the
                // translated text and the fallback alike.
                string text = Resolve(BodyPart, description);
                return Compose != null ? Compose(text) : text;
            }
            set => description = value;
        }

        /// <summary>Description variant when smithing is on; defaults to Description.</summary>
        public string DescriptionSmith
        {
            // A smith body is returned without Compose. Without one, the call goes through
            // Description, and Compose does apply.
            get => bodySmith != null ? Resolve("body_smith", bodySmith) : Description;
            set => bodySmith = value;
        }

        /// <summary>
        /// True when a kits body was given to the constructor or set later.
        /// </summary>
        internal bool HasKitsBody => bodyKits != null;

        /// <summary>
        /// The body while the kit variant is shown. Falls back to Description
        /// for a topic without a kits body. ComposeKits is applied over it.
        /// </summary>
        public string DescriptionKits
        {
            get
            {
                // Without a kits body, the plain Description, with its Compose, is returned and
                // ComposeKits is never called.
                if (bodyKits == null)
                    return Description;
                string text = Resolve("body_kits", bodyKits);
                // ComposeKits runs again on every read.
                return ComposeKits != null ? ComposeKits(text) : text;
            }
            set => bodyKits = value;
        }

        public string ButtonText
        {
            // One shared confirm label for every tutorial in the catalog.
            get => Id != null
                ? LocalizationManager.Localize("ui.tutorial.confirm")
                : buttonText;
            // The stored label is returned only while Id is null.
            set => buttonText = value;
        }

        /// <summary>
        /// The catalog part holding the body. Only the minion topic changes it.
        /// </summary>
        internal string BodyPart = "body";

        private string Resolve(string part, string fallback)
        {
            // With a null Id, the fallback is returned without any lookup. Otherwise the key is
            // "ui.tutorial." + Id + "." + part, and the fallback is used when the catalog lacks
            // it.
            return Id != null
                ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.tutorial." + Id + "." + part, fallback)
                : fallback;
        }

        /// <summary>
        /// Constructor with all parameters
        /// </summary>
        public TutorialData(string title, string description, string buttonText = "Got it!", string descriptionSmith = null, string descriptionKits = null)
        {
            // The setters store the raw strings while Id is still null; the static constructor
            // sets Id later. Object initializers such as Compose or BodyPart run after this body.
            // Passing null for the last two arguments leaves those variants absent.
            Title = title;
            Description = description;
            ButtonText = buttonText;
            DescriptionSmith = descriptionSmith;
            DescriptionKits = descriptionKits;
        }
    }
}
