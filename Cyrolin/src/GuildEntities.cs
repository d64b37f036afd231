/*
 * Holds a serializable guild record with its bank balances, logs, timed bonuses and a capped
 * in-memory list of recent kills, plus two static helpers that read no Guild instance.
 * GuildBenefitTable turns a bonus type, guild level and purchased capacity into a rounded fraction
 * or a percentage, and GuildStatsTimeframeWindows turns a stats timeframe into Unix-second start
 * times for the current window and the one just before it.
 */
using System;
using System.Collections.Generic;

[System.Serializable]
public class Guild
{
    public enum upgrades
    {
        none,
        member,
        boost_exp
    }

    public enum bonus
    {
        none,
        //guild member exp boost
        exp_player,
        exp_training,
        walking_speed,
        cave_1,
        cave_2,
        cave_3,
        //all attack damage
        damage,
        attack_speed,
        monster_gold
    }

    public enum bonus_currency
    {
        gold,
        iap,
        mat_a,
        mat_b
    }

    [Serializable]
    public struct logs
    {
        public int ID;
        public string date;
        public string log_text;

        public logs(int iD, string date, string log_text)
        {
            ID = iD;
            this.date = date;
            this.log_text = log_text;
        }
    }

    [Serializable]
    public struct bonuses
    {
        public int ID;

        public long expiry_date; // UnixTimeStamp

        public bonuses(int iD, long expiry_date)
        {
            ID = iD;
            this.expiry_date = expiry_date;
        }
    }

    public int _id;
    public string _name;
    public string _acro;
    public string _owner_id;
    public int _member_size;
    public string _creation_date;
    public List<int> _titles_obtained;
    public int _bank_gold;
    public int _bank_IAP_gems;
    public int _bank_material_a;
    public int _bank_material_b;
    public string _motd;
    public List<logs> _logs;
    public List<bonuses> _active_bonuses;
    public float _level;
    public int _members_count;

    /// <summary>Recent guild kills; not serialized with the guild.</summary>
    [NonSerialized]
    public List<GuildKillLogEntry> recent_kills = new List<GuildKillLogEntry>();

    /// <summary>Client-side cap for the human-facing guild log (newest kept).</summary>
    public const int RECENT_KILLS_MAX = 50;

    /// <summary>
    /// Appends at the end and trims from index 0, so the oldest entries go first; with 50 already
    /// kept, adding one more drops the first. A null list is recreated before the add, so the call
    /// works even when the field was never set.
    /// </summary>
    public void add_kill(GuildKillLogEntry e)
    {
        if (recent_kills == null) recent_kills = new List<GuildKillLogEntry>();
        recent_kills.Add(e);
        while (recent_kills.Count > RECENT_KILLS_MAX)
            recent_kills.RemoveAt(0);
    }

    [Serializable]
    public struct GuildKillLogEntry
    {
        public int victimGuildId;
        public string victimGuildName;
        public string victimGuildAcro;
        public string victimAccountId;
        public string victimNickname;
        public int victimLevel;
        public int victimRebirth;
        public int killerGuildId;
        public string killerGuildName;
        public string killerGuildAcro;
        public string killerAccountId;
        public string killerNickname;
        public int killerLevel;
        public int killerRebirth;
        public string mapSceneName;
        public float worldX;
        public float worldY;
        public long timestampUtc;

        public GuildKillLogEntry(
            int victimGuildId,
            string victimGuildName,
            string victimGuildAcro,
            string victimAccountId,
            string victimNickname,
            int victimLevel,
            int victimRebirth,
            int killerGuildId,
            string killerGuildName,
            string killerGuildAcro,
            string killerAccountId,
            string killerNickname,
            int killerLevel,
            int killerRebirth,
            string mapSceneName,
            float worldX,
            float worldY,
            long timestampUtc)
        {
            // Null strings are stored as empty strings, while ids, levels, rebirths, coordinates
            // and the timestamp are copied exactly as given.
            this.victimGuildId = victimGuildId;
            this.victimGuildName = victimGuildName ?? string.Empty;
            this.victimGuildAcro = victimGuildAcro ?? string.Empty;
            this.victimAccountId = victimAccountId ?? string.Empty;
            this.victimNickname = victimNickname ?? string.Empty;
            this.victimLevel = victimLevel;
            this.victimRebirth = victimRebirth;
            this.killerGuildId = killerGuildId;
            this.killerGuildName = killerGuildName ?? string.Empty;
            this.killerGuildAcro = killerGuildAcro ?? string.Empty;
            this.killerAccountId = killerAccountId ?? string.Empty;
            this.killerNickname = killerNickname ?? string.Empty;
            this.killerLevel = killerLevel;
            this.killerRebirth = killerRebirth;
            this.mapSceneName = mapSceneName ?? string.Empty;
            this.worldX = worldX;
            this.worldY = worldY;
            this.timestampUtc = timestampUtc;
        }
    }

    /// <summary>
    /// The lists are kept as passed, not copied, so the caller and the guild share them and later
    /// changes on either side show up in both.
    /// </summary>
    public Guild(
        int id,
        string name,
        string acro,
        string owner_id,
        int member_size,
        string creation_date,
        List<int> titles_obtained,
        int bank_gold,
        int bank_IAP_gems,
        int bank_material_a,
        int bank_material_b,
        string motd,
        List<logs> logs,
        List<bonuses> active_bonuses,
        float level,
        int members_count)
    {
        _id = id;
        _name = name;
        _acro = acro;
        _owner_id = owner_id;
        _member_size = member_size;
        _creation_date = creation_date;
        _titles_obtained = titles_obtained;
        _bank_gold = bank_gold;
        _bank_IAP_gems = bank_IAP_gems;
        _bank_material_a = bank_material_a;
        _bank_material_b = bank_material_b;
        _motd = motd;
        _logs = logs;
        _active_bonuses = active_bonuses;
        _level = level;
        _members_count = members_count;
    }
}

/// <summary>Standalone formulas so tests need no UI wiring.</summary>
public static class GuildBenefitTable
{
    /// <summary>
    /// Only exp_player, exp_training and walking_speed have formulas; every other bonus type
    /// returns 0 without rounding. Level and purchased capacity add linearly, e.g. exp_player at
    /// level 40 with capacity 20 gives 0.0025*40 + 0.0025*20 = 0.15.
    /// </summary>
    public static float CalculateBonus(Guild.bonus type, int guildLevel, int purchasedCapacity)
    {
        float bonus;
        switch (type)
        {
            case Guild.bonus.exp_player:
                bonus = 0.0025f * guildLevel + 0.0025f * purchasedCapacity;
                // Caps the player experience bonus at 1, which a level plus capacity total of 400
                // reaches.
                if (bonus > 1f) bonus = 1f;
                break;
            case Guild.bonus.exp_training:
                bonus = 1f;
                break;
            case Guild.bonus.walking_speed:
                bonus = 0.0017f * guildLevel + 0.0012f * purchasedCapacity;
                // Caps walking speed at 0.2, e.g. level 100 with capacity 30 gives 0.17 + 0.036 =
                // 0.206, which becomes 0.2.
                if (bonus > 0.2f) bonus = 0.2f;
                break;
            default:
                return 0f;
        }

        // Rounds the value expressed as a percent to two decimals through decimal, then scales
        // back, so the fraction keeps four decimals; 0.15 stays 0.15 and 0.123456 becomes 0.1235.
        return (float)Math.Round((decimal)(bonus * 100f), 2) / 100f;
    }

    public static float CalculatePercentage(Guild.bonus type, int guildLevel, int purchasedCapacity)
    {
        // Turns the rounded fraction into a percent with two decimals, e.g. 0.15 becomes 15 and
        // 0.1235 becomes 12.35.
        return UnityEngine.Mathf.Round(CalculateBonus(type, guildLevel, purchasedCapacity) * 10000f) / 100f;
    }
}

/// <summary>
/// Since / previous-since windows for each guild stats timeframe. All time starts
/// at 0 and has no previous window.
/// </summary>
public static class GuildStatsTimeframeWindows {
    /// <summary>
    /// The Day window steps by exactly 86400 seconds, i.e. 24 hours back from now.
    /// </summary>
    private const double DayWindowSeconds = 86400d;

    private static readonly DateTime _unixEpoch =
        new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static void Resolve(
        GuildStatsTimeframe tf, out long sinceUtc, out long previousSinceUtc) {
        // The current time is read once so both bounds of a timeframe measure from the same
        // instant.
        var now = DateTime.UtcNow;
        switch (tf) {
            // Each previous window has the same length and ends where the current one begins, e.g.
            // Week gives now minus 7 days and now minus 14 days.
            case GuildStatsTimeframe.Week: {
                var start = now.AddDays(-7);
                sinceUtc = ToUnixSeconds(start);
                previousSinceUtc = ToUnixSeconds(start.AddDays(-7));
                return;
            }
            case GuildStatsTimeframe.Month: {
                var start = now.AddDays(-30);
                sinceUtc = ToUnixSeconds(start);
                previousSinceUtc = ToUnixSeconds(start.AddDays(-30));
                return;
            }
            case GuildStatsTimeframe.ThreeMonths: {
                var start = now.AddDays(-90);
                sinceUtc = ToUnixSeconds(start);
                previousSinceUtc = ToUnixSeconds(start.AddDays(-90));
                return;
            }
            case GuildStatsTimeframe.Day: {
                var start = now.AddSeconds(-DayWindowSeconds);
                sinceUtc = ToUnixSeconds(start);
                previousSinceUtc = ToUnixSeconds(start.AddSeconds(-DayWindowSeconds));
                return;
            }
            // Any other timeframe, including all time, gets 0 for both values, the Unix epoch
            // itself.
            default:
                sinceUtc = 0;
                previousSinceUtc = 0;
                return;
        }
    }

    private static long ToUnixSeconds(DateTime utc) {
        // The cast truncates fractional seconds toward zero, so a time 0.9 seconds past a whole
        // second maps to that whole second.
        return (long)(utc - _unixEpoch).TotalSeconds;
    }
}
