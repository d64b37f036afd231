/*
 * Holds client-side switch state and pushes it into other game systems' static settings.
 * ApplyFlags runs at login with callbacks that give each flag's state and JSON payload.
 * ApplyMessage runs on each in-session switch message and sets many of the same targets from a
 * base64 JSON "@states:" entry. ResetSession clears most session values on the return to the menu.
 * LaunchHold forces dungeons, arena and PvP gear parked on both paths. The Read helpers parse one
 * field from a JSON object string and fall back instead of throwing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

/// <summary>Live code-switch state. It is applied at login (<see cref="ApplyFlags"/>) and
/// mid-session (<see cref="ApplyMessage"/>). <see cref="LaunchHold"/> keeps the parked
/// systems parked whatever the switches say.</summary>
public static class CodeSwitches
{
    /// <summary>The dungeon switch's flag key; dungeons stay parked while it is off.</summary>
    public const string DUNGEONS_FLAG = "dungeons_v1";

    /// <summary>The arena switch's flag key; the arena stays parked while it is off.</summary>
    public const string ARENA_FLAG = "arena_v1";

    /// <summary>The PvP gear switch's flag key; PvP gear stays parked while it is off.</summary>
    public const string PVP_GEAR_FLAG = "pvp_gear_v1";

    /// <summary>Launch skin sets: the payload lists the released skin set ids.</summary>
    public const string SKIN_SETS_FLAG = "launch_skin_sets_v1";

    /// <summary>Launch pet kinds: the payload lists the released pet kinds (see <see cref="SKIN_SETS_FLAG"/>).</summary>
    public const string PET_KINDS_FLAG = "launch_pet_kinds_v1";

    /// <summary>The AFK-timeout switch's flag key: its payload carries the non-combat
    /// auto-retaliation window in seconds (10-3600, default 60).</summary>
    public const string AFK_FLAG = "afk_seconds_v1";

    /// <summary>The bestiary switch's flag key.</summary>
    public const string BESTIARY_FLAG = "bestiary_v1";

    /// <summary>
    /// Set from BESTIARY_FLAG at login and from the bestiary_v1 live switch in session; cleared by
    /// ResetSession.
    /// </summary>
    public static bool BestiaryOn;

    /// <summary>Daily mood vote switch; off by default.</summary>
    public static bool DailyMoodVoteOn;

    /// <summary>NPC job icon switch; off by default.</summary>
    public const string NPC_JOB_ICONS_FLAG = "npc_job_icons_v1";
    public static bool NpcJobIconsOn;

    /// <summary>Six-skill HUD switch; off by default.</summary>
    public const string SIX_SKILLS_FLAG = "six_skill_hud_v1";
    public static bool SixSkillsOn;

    public const string ABYSS_CRYPT_FLAG = "abyss_crypt_v1";
    /// <summary>
    /// Set only at login. In session the abyss_crypt_v1 live switch instead adds an entry to
    /// ZoneExits.OpenSwitches, and ResetSession leaves this value as it is.
    /// </summary>
    public static bool AbyssCryptOn;

    /// <summary>Christmas event window. The payload's start/end are day-granular UTC dates;
    /// missing fields fall back to Dec 10 through Jan 1. Off by default.</summary>
    public const string CHRISTMAS_FLAG = "christmas_v1";
    /// <summary>
    /// Half-open range: the start is inclusive and the end exclusive. With both bounds 0 (switch
    /// off or reset), no time satisfies it, so the event is off.
    /// </summary>
    public static bool ChristmasOn(long unixNow) { return unixNow >= ChristmasStartUnix && unixNow < ChristmasEndUnix; }
    public static bool ChristmasOnNow { get { return ChristmasOn(UnixNow()); } }
    /// <summary>
    /// Unix seconds. ApplyFlags sets them from whole UTC days, while ApplyMessage takes integer
    /// live values, giving 0 when a value is absent or outside 1..int.MaxValue.
    /// </summary>
    public static long ChristmasStartUnix;
    public static long ChristmasEndUnix;
    public static readonly DateTime CHRISTMAS_DEFAULT_START = new DateTime(2026, 12, 10, 0, 0, 0, DateTimeKind.Utc);
    public static readonly DateTime CHRISTMAS_DEFAULT_END = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public const string ZOMBIE_HALL_CEMETERY_ROUTE = "zombie_hall_cemetery";

    /// <summary>
    /// Prefix of feature keys that name new maps. The rest of the key plus "_open_world" names the
    /// map closed in ZoneExits.
    /// </summary>
    private const string NEW_MAP_PREFIX = "new_maps_v1:";
    private const string MINING_ROUND3 = "mining_round3";
    private const string NEW_HERO_MARKER = "new_hero_marker";
    private const string QUEST_LADDER_OLD_HERO = "quest_ladder_old_hero";
    private const string RYNTHIA_HINT = "rynthia_hint";
    private const string PARTY_HANDOVER = "party_handover";
    private const string BUG_REPORT_STATUS = "bug_report_status";
    private const string QUEST_AT_GIVER = "quest_at_giver";
    private const string CONNECTION_SWITCH_REPORT = "connection_switch_report";
    private const string FRAME_RATE_REPORT = "frame_rate_report";
    private const string NET_DEBUG = "net_debug";
    private const string NET_STALL_REPORT = "net_stall_report";
    private const string APP_PAUSED_REPORT = "app_paused_report";
    private const string EARLY_DAILIES = "early_dailies";
    /// <summary>
    /// Session flags set from the live state in ApplyMessage and cleared in ResetSession.
    /// </summary>
    public static bool NewHeroMarkerOn;
    public static bool QuestLadderOldHeroExceptionOn;
    public static bool RynthiaHintOn;
    public static bool PartyHandoverOn;
    public static bool BugReportStatusOn;
    public static bool QuestAtGiverOn;
    public static bool ConnectionSwitchReportOn;
    public static bool FrameRateReportOn;
    public static bool NetDebugOn;
    public static bool AppPausedReportOn;
    public static bool NetStallReportOn;
    public static bool EarlyDailiesOn;

    /// <summary>The non-combat retaliation window (<see cref="RetaliationInputRules.AFK_SECONDS"/>)
    /// when the afk_seconds switch is off: 1 minute.</summary>
    public const double DEFAULT_AFK_SECONDS = 60.0;

    /// <summary>Town quest roster switch, read from the in-session switch message.</summary>
    public static bool TownQuestRosterOn { get; private set; }

    /// <summary>Mining round 3 switch.</summary>
    public static bool MiningRound3On { get; private set; }

    /// <summary>Remote NPC sale percent (1-99); 0 when unset.</summary>
    public static int RemoteNpcSalePercent { get; private set; }

    /// <summary>Consecutive hunts switch; off by default.</summary>
    public static bool ConsecutiveHuntsOn { get; private set; }

    /// <summary>Login-time application of the switch state.
    /// In-session updates arrive via <see cref="ApplyMessage"/>.</summary>
    public static void ApplyFlags(Func<string, bool> isOn, Func<string, string> payload)
    {
        // A LaunchHold of true overrides the switch; otherwise the system is parked while its flag
        // is off.
        DungeonPark.Parked = LaunchHold || !isOn(DUNGEONS_FLAG);
        ArenaPark.Parked = LaunchHold || !isOn(ARENA_FLAG);
        PvpEquipment.PARKED = LaunchHold || !isOn(PVP_GEAR_FLAG);
        // An off flag passes null to SetReleased, as does a payload that isn't a strict array of
        // the right element type.
        LaunchRelease.SetReleased(isOn(SKIN_SETS_FLAG) ? Strings(payload(SKIN_SETS_FLAG), "skin_sets") : null, isOn(PET_KINDS_FLAG) ? Ints(payload(PET_KINDS_FLAG), "pet_kinds") : null);
        // A payload like {"seconds":120} gives 120. A value outside 10..3600, a non-integer or bad
        // JSON gives 60, and an off switch gives DEFAULT_AFK_SECONDS.
        RetaliationInputRules.AFK_SECONDS = isOn(AFK_FLAG) ? ReadInt(payload(AFK_FLAG), "seconds", 10, 3600, 60) : DEFAULT_AFK_SECONDS;
        DifficultyTable.LateTiersOn = isOn("world_hunts_200");
        // Late tiers imply quality ranges here, so either flag turns quality ranges on.
        TierRewardRules.QualityRangesOn = DifficultyTable.LateTiersOn || isOn("quality_ranges_v1");
        FishingSkillRules.On = isOn("fishing_levels_v1");
        // With the switch off the payload is null, so both reads below fall back to their defaults
        // (10 seconds, multiplier 10).
        string fishingPayload = FishingSkillRules.On ? payload("fishing_levels_v1") : null;
        FishingSkillRules.MinCastSeconds = ReadInt(fishingPayload, "min_cast_seconds", 4, 60, 10);
        FishingSkillRules.XpMultiplier = ReadInt(fishingPayload, "xp_multiplier", 1, 100, 10);
        NpcSellPrice.ApplyPayload(isOn("npc_sell_price_v1"), payload("npc_sell_price_v1"));
        // Tier zero is set on at login whatever the flags say; ApplyMessage later sets it from the
        // live state.
        ProfessionRules.TierZeroOn = true;
        BestiaryOn = isOn(BESTIARY_FLAG);
        DailyMoodVoteOn = isOn("daily_mood_vote_v1");
        NpcJobIconsOn = isOn(NPC_JOB_ICONS_FLAG);
        SixSkillsOn = isOn(SIX_SKILLS_FLAG);
        AbyssCryptOn = isOn(ABYSS_CRYPT_FLAG);
        bool christmasOn = isOn(CHRISTMAS_FLAG);
        string christmasPayload = christmasOn ? payload(CHRISTMAS_FLAG) : null;
        // With the switch off both bounds are 0, which ChristmasOn never matches. With it on,
        // missing or unreadable fields take the default days.
        ChristmasStartUnix = christmasOn ? ReadDay(christmasPayload, "start", CHRISTMAS_DEFAULT_START) : 0L;
        ChristmasEndUnix = christmasOn ? ReadDay(christmasPayload, "end", CHRISTMAS_DEFAULT_END) : 0L;
    }

    /// <summary>Operations snapshot of the locally resolved names only; no credentials, device
    /// identifiers, inventory values, or arbitrary unseen switch names.</summary>
    public static JObject Snapshot()
    {
        // Reads back the current static values for reporting. Several keys are written as a
        // constant true instead of being read from state.
        return new JObject
        {
            ["dungeons_parked"] = DungeonPark.Parked,
            ["arena_parked"] = ArenaPark.Parked,
            ["pvp_gear_parked"] = PvpEquipment.PARKED,
            ["skin_sets"] = new JArray(LaunchRelease.ReleasedSkinSets),
            ["pet_kinds"] = new JArray(LaunchRelease.ReleasedNewPets),
            ["afk_seconds"] = (int)RetaliationInputRules.AFK_SECONDS,
            ["quality_ranges"] = TierRewardRules.QualityRangesOn,
            ["consecutive_hunts"] = true,
            ["combat_training"] = true,
            ["late_tier_scaling"] = DifficultyTable.LateTiersOn,
            ["world_hunts_200"] = QuestsCenter.LateHuntsOn,
            ["fishing_levels"] = FishingSkillRules.On,
            ["fishing_min_cast"] = FishingSkillRules.MinCastSeconds,
            ["tier_cap_200"] = DifficultyTable.LateTiersOn,
            ["polish_late_top"] = true,
            [MINING_ROUND3] = true,
            [NEW_HERO_MARKER] = true,
            [QUEST_LADDER_OLD_HERO] = true,
            [RYNTHIA_HINT] = true,
            [PARTY_HANDOVER] = true,
            [BUG_REPORT_STATUS] = true,
            [QUEST_AT_GIVER] = true,
            [CONNECTION_SWITCH_REPORT] = true,
            [FRAME_RATE_REPORT] = true,
            [NET_DEBUG] = true,
            [NET_STALL_REPORT] = true,
            [APP_PAUSED_REPORT] = true,
            [EARLY_DAILIES] = true,
            ["box_sale_refused"] = true,
            ["npc_sell_price"] = NpcSellPrice.Snapshot(),
            ["profession_tier0"] = ProfessionRules.TierZeroOn,
            ["bestiary_v1"] = BestiaryOn,
            ["daily_mood_vote"] = DailyMoodVoteOn,
            [NPC_JOB_ICONS_FLAG] = NpcJobIconsOn,
            [SIX_SKILLS_FLAG] = SixSkillsOn,
            [ZOMBIE_HALL_CEMETERY_ROUTE] = true,
            [ABYSS_CRYPT_FLAG] = AbyssCryptOn,
            ["christmas_start"] = ChristmasStartUnix,
            ["christmas_end"] = ChristmasEndUnix
        };
    }

    /// <summary>In-session update from the server's switch message. Parked objects hide now.</summary>
    public static void ApplyMessage(string message)
    {
        // Wrapping the message in commas lets a whole-token search match the first and last
        // entries too: "a,town_quest_roster_v1" becomes ",a,town_quest_roster_v1," and matches.
        TownQuestRosterOn = string.Concat(",", message, ",").Contains(",town_quest_roster_v1,");
        // These two are inverted: each restriction holds while its named switch is absent from the
        // message.
        TownQuestRoster.BrannOldSpotOnly = !string.Concat(",", message, ",").Contains(",brann_pier_v1,");
        TownQuestRoster.StarterMarenOnly = !string.Concat(",", message, ",").Contains(",starter_harbour_v1,");
        JObject s = null;
        JArray features = null;
        try
        {
            // Each "@states:" entry is base64 UTF-8 JSON after the 8-character prefix, and if
            // several appear the last wins. Any decode or parse error leaves both switches and
            // features null, so every live read below falls back.
            foreach (string raw in (message ?? "").Split(','))
            {
                if (!raw.StartsWith("@states:", StringComparison.Ordinal)) continue;
                var states = JObject.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(raw.Substring(8))));
                s = states["switches"] as JObject;
                features = states["features"] as JArray;
            }
        }
        catch (Exception) { s = null; features = null; }
        // Unparked only when the live value is boolean false. A missing or non-boolean value keeps
        // the system parked.
        DungeonPark.Parked = LaunchHold || !LiveUnparked("dungeons_parked");
        ArenaPark.Parked = LaunchHold || !LiveUnparked("arena_parked");
        PvpEquipment.PARKED = LaunchHold || !LiveUnparked("pvp_gear_parked");
        // LiveField rewraps the single value as {"skin_sets": [...]}, so the same payload readers
        // used at login apply here.
        LaunchRelease.SetReleased(Strings(LiveField("skin_sets"), "skin_sets"), Ints(LiveField("pet_kinds"), "pet_kinds"));
        RetaliationInputRules.AFK_SECONDS = ReadInt(LiveField("afk_seconds"), "afk_seconds", 10, 3600, 60);
        TierRewardRules.QualityRangesOn = s?["quality_ranges"]?.Type == JTokenType.Boolean && (bool)s["quality_ranges"];
        CombatTraining.ClientRulesOn = s?["combat_training"]?.Type == JTokenType.Boolean && (bool)s["combat_training"];
        // Late tiers need the tier cap, late scaling and world hunts switches together, plus quality ranges.
        DifficultyTable.LateTiersOn = LiveFlag("tier_cap_200") && LiveFlag("late_tier_scaling") && LiveFlag("world_hunts_200") && TierRewardRules.QualityRangesOn;
        ConsecutiveHuntsOn = LiveFlag("consecutive_hunts");
        SmithingRules.LatePolishTopOn = LiveFlag("polish_late_top");
        MiningRound3On = LiveFlag(MINING_ROUND3);
        NewHeroMarkerOn = LiveFlag(NEW_HERO_MARKER);
        // Depends on NewHeroMarkerOn, so it is set after it and is off whenever the marker is off.
        QuestLadderOldHeroExceptionOn = NewHeroMarkerOn && LiveFlag(QUEST_LADDER_OLD_HERO);
        RynthiaHintOn = LiveFlag(RYNTHIA_HINT);
        PartyHandoverOn = LiveFlag(PARTY_HANDOVER);
        BugReportStatusOn = LiveFlag(BUG_REPORT_STATUS);
        QuestAtGiverOn = LiveFlag(QUEST_AT_GIVER);
        ConnectionSwitchReportOn = LiveFlag(CONNECTION_SWITCH_REPORT);
        FrameRateReportOn = LiveFlag(FRAME_RATE_REPORT);
        NetDebugOn = LiveFlag(NET_DEBUG);
        NetStallReportOn = LiveFlag(NET_STALL_REPORT);
        AppPausedReportOn = LiveFlag(APP_PAUSED_REPORT);
        EarlyDailiesOn = LiveFlag(EARLY_DAILIES);
        ProfessionRules.TierZeroOn = LiveFlag("profession_tier0");
        Item.CraftableBoxSaleRefusedOn = LiveFlag("box_sale_refused");
        NpcSellPrice.ApplySnapshot(s?["npc_sell_price"]);
        RemoteNpcSalePercent = ReadInt(LiveField("npc_remote_sale_percent"), "npc_remote_sale_percent", 1, 99, 0);
        // Also requires FishingSkillRules.BuildSupports to accept the running app version.
        FishingSkillRules.On = s?["fishing_levels"]?.Type == JTokenType.Boolean && (bool)s["fishing_levels"] && FishingSkillRules.BuildSupports(UnityEngine.Application.version);
        FishingSkillRules.MinCastSeconds = ReadInt(LiveField("fishing_min_cast"), "fishing_min_cast", 4, 60, 10);
        BestiaryOn = LiveFlag(BESTIARY_FLAG);
        DailyMoodVoteOn = LiveFlag("daily_mood_vote");
        NpcJobIconsOn = LiveFlag(NPC_JOB_ICONS_FLAG);
        // Read through ReadInt, so only values from 1 to int.MaxValue are taken; anything else
        // gives 0.
        ChristmasStartUnix = ReadInt(LiveField("christmas_start"), "christmas_start", 1, int.MaxValue, 0);
        ChristmasEndUnix = ReadInt(LiveField("christmas_end"), "christmas_end", 1, int.MaxValue, 0);
        SixSkillsOn = LiveFlag(SIX_SKILLS_FLAG);
        // Cleared and rebuilt on each message, so a switch that turns off drops its open exit.
        ZoneExits.OpenSwitches.Clear();
        string[] openSwitches = { ZOMBIE_HALL_CEMETERY_ROUTE, ABYSS_CRYPT_FLAG };
        for (int switchIndex = 0; switchIndex < openSwitches.Length; switchIndex++)
            if (LiveFlag(openSwitches[switchIndex]))
                ZoneExits.OpenSwitches.Add(openSwitches[switchIndex]);
        ZoneExits.ClosedMaps.Clear();
        // Each feature key with the new_maps_v1: prefix whose state is not "on" closes its map.
        // For example, key "new_maps_v1:frost" with state "off" adds "frost_open_world".
        if (features != null) foreach (var feature in features)
        {
            string key = (feature as JObject)?["key"]?.ToString() ?? "";
            if (!key.StartsWith(NEW_MAP_PREFIX, StringComparison.Ordinal) || (string)feature["state"] == "on") continue;
            ZoneExits.ClosedMaps.Add(key.Substring(NEW_MAP_PREFIX.Length) + "_open_world");
        }

        // These local functions read the captured s, so they see the state parsed above. Each
        // requires a boolean token and treats anything else as missing.
        bool LiveUnparked(string key)
        {
            return s?[key]?.Type == JTokenType.Boolean && !(bool)s[key];
        }

        bool LiveFlag(string key)
        {
            return s?[key]?.Type == JTokenType.Boolean && (bool)s[key];
        }

        string LiveField(string key)
        {
            // A missing key gives null, which the Read helpers turn into their fallback.
            return s?[key] == null ? null
                : new JObject { [key] = s[key].DeepClone() }.ToString();
        }
    }

    /// <summary>Clears the session switches on the return to the menu.</summary>
    public static void ResetSession()
    {
        // Clears the in-session values. The parking state, released lists, AFK window and
        // AbyssCryptOn keep their last values.
        TierRewardRules.QualityRangesOn = false;
        CombatTraining.ClientRulesOn = false;
        ConsecutiveHuntsOn = false;
        FishingSkillRules.On = false;
        DifficultyTable.LateTiersOn = false;
        SmithingRules.LatePolishTopOn = false;
        Item.CraftableBoxSaleRefusedOn = false;
        MiningRound3On = false;
        NewHeroMarkerOn = false;
        QuestLadderOldHeroExceptionOn = false;
        RynthiaHintOn = false;
        PartyHandoverOn = false;
        QuestAtGiverOn = false;
        ConnectionSwitchReportOn = false;
        FrameRateReportOn = false;
        NetDebugOn = false;
        NetStallReportOn = false;
        AppPausedReportOn = false;
        EarlyDailiesOn = false;
        TownQuestRosterOn = false;
        BugReportStatusOn = false;
        DailyMoodVoteOn = false;
        ProfessionRules.TierZeroOn = false;
        BestiaryOn = false;
        NpcJobIconsOn = false;
        SixSkillsOn = false;
        ZoneExits.OpenSwitches.Clear();
        ZoneExits.ClosedMaps.Clear();
        RemoteNpcSalePercent = 0;
        ChristmasStartUnix = ChristmasEndUnix = 0L;
        NpcSellPrice.Set(0, 1);
    }

    /// <summary>
    /// Returns the integer field of a JSON object string when it lies within min..max, else
    /// fallback. A non-integer token such as 120.5 or "120", an empty payload or a parse error also
    /// gives fallback. Reading as long keeps large values from wrapping before the range check.
    /// </summary>
    public static int ReadInt(string payload, string field, int min, int max, int fallback)
    {
        try
        {
            JToken token = string.IsNullOrEmpty(payload)
                ? null
                : JObject.Parse(payload)[field];
            if (token == null || token.Type != JTokenType.Integer)
                return fallback;
            long value = (long)token;
            return value < min || value > max ? fallback : (int)value;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>Current UTC time in Unix seconds; assignable.</summary>
    public static Func<long> UnixNow = delegate { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); };

    /// <summary>Reads one UTC-day field from the JSON payload, with caller fallback.</summary>
    public static long ReadDay(string payload, string field, DateTime fallback)
    {
        // A JSON date token is cut to its day. A string must match yyyy-MM-dd exactly and is read
        // as UTC midnight. Anything else keeps the fallback.
        DateTime value = fallback;
        try
        {
            JToken raw = string.IsNullOrEmpty(payload) ? null : JObject.Parse(payload)[field];
            if (raw != null && raw.Type == JTokenType.Date) value = ((DateTime)raw).Date;
            else if (raw != null && raw.Type == JTokenType.String
                && DateTime.TryParseExact((string)raw, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsedDay))
                value = parsedDay;
        }
        catch (Exception) { value = fallback; }
        // The kind is set to UTC before conversion, so a date token's day components are taken as
        // a UTC day even if it was parsed with a local kind.
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeSeconds();
    }

    /// <summary>Reads the strict string array; wrong elements/type give null.</summary>
    private static List<string> Strings(string payload, string field)
    {
        // One non-string element rejects the whole list and returns null instead of a partial
        // list. An empty array gives an empty list.
        try
        {
            JArray arr = string.IsNullOrEmpty(payload) ? null : JObject.Parse(payload)[field] as JArray;
            if (arr == null) return null;
            var list = new List<string>();
            foreach (JToken t in arr)
            {
                if (t.Type != JTokenType.String)
                    return null;
                list.Add((string)t);
            }
            return list;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Reads the strict int array; wrong elements/type give null.</summary>
    private static List<int> Ints(string payload, string field)
    {
        try
        {
            JArray arr = string.IsNullOrEmpty(payload) ? null : JObject.Parse(payload)[field] as JArray;
            if (arr == null) return null;
            var list = new List<int>();
            foreach (JToken t in arr)
            {
                if (t.Type != JTokenType.Integer)
                    return null;
                // Casting an integer beyond int range to int throws, and the catch turns that into
                // null.
                list.Add((int)t);
            }
            return list;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Build-level hold: while true, dungeons, arena and PvP gear stay parked whatever
    /// the switches say.</summary>
    public static bool LaunchHold = true;

    /// <summary>Flags this build knows but holds off by default.</summary>
    public static readonly HashSet<string> LaunchHeldFlags = new HashSet<string>
    {
        DUNGEONS_FLAG, ARENA_FLAG, PVP_GEAR_FLAG, "orb_events_v1",
        "orb_loop_v1", "orb_totem_v1", "orb_eggs_v1"
    };
}
