/*
 * Names the six central towns, maps scenes to towns, and gives each town a guild bonus kind and
 * factor. It also holds totem tuning constants, a capped monster gold bonus, town centre
 * coordinates, and a lookup from a position to a town. Every member is static and read-only apart
 * from the helper methods, so nothing here holds mutable state.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

// The six central towns and their totem tuning.
public static class TownTotems
{
    public const string TOWN_HARBOUR = "harbour", TOWN_DESERT = "desert",
                        TOWN_RYNTHIA = "rynthia", TOWN_VOLCANO = "volcano",
                        TOWN_CEMETERY = "cemetery", TOWN_ABYSS = "abyss";
    /// <summary>
    /// This order sets the priority of the scans in IsTown and TownForPosition.
    /// </summary>
    public static readonly string[] TOWNS =
    {
        TOWN_HARBOUR, TOWN_DESERT, TOWN_RYNTHIA, TOWN_VOLCANO, TOWN_CEMETERY, TOWN_ABYSS
    };

    // Scene -> town.
    public static readonly Dictionary<string, string> MAP_TO_TOWN = new Dictionary<string, string>
    {
        { "18_harbour", TOWN_HARBOUR },
        { "5_desert_dungeon", TOWN_DESERT },
        { "21_v2_new_rynthia", TOWN_RYNTHIA },
        { "volcano_open_world", TOWN_VOLCANO },
        { "cemetery_open_world", TOWN_CEMETERY },
        { "abyss_open_world", TOWN_ABYSS },
    };

    // Town -> the guild bonus the town grants.
    public static Guild.bonus BonusKind(string town)
    {
        // Any string that is not one of the six town constants, null included, maps to none.
        switch (town)
        {
            case TOWN_HARBOUR: return Guild.bonus.walking_speed;
            case TOWN_DESERT: return Guild.bonus.damage;
            case TOWN_RYNTHIA: return Guild.bonus.exp_player;
            case TOWN_VOLCANO: return Guild.bonus.exp_training;
            case TOWN_CEMETERY: return Guild.bonus.attack_speed;
            case TOWN_ABYSS: return Guild.bonus.monster_gold;
            default: return Guild.bonus.none;
        }
    }

    // The factor a town's bonus scales by.
    public static float BonusFactor(string town)
    {
        // Harbour scales by 1.1 and the other five towns by 1.05. Anything else returns the
        // neutral 1, matching BonusKind's none.
        switch (town)
        {
            case TOWN_HARBOUR: return 1.1f;
            case TOWN_DESERT:
            case TOWN_RYNTHIA:
            case TOWN_VOLCANO:
            case TOWN_CEMETERY:
            case TOWN_ABYSS: return 1.05f;
            default: return 1f;
        }
    }

    public const int IMMUNITY_SECONDS = 300;
    public const int ALERT_QUIET_SECONDS = 300;

    public const int TOTEM_HP = 5000000;  // 5M

    public const float TOTEM_PROJECTILE_DAMAGE = 1500f, TOTEM_PROJECTILE_MAX_HP_SHARE = 0.08f,
        TOTEM_ATTACK_SECONDS = 1.5f, TOTEM_ATTACK_RANGE = 8f,
        TOTEM_ZAP_RANGE = 2.5f, TOTEM_ZAP_INTERVAL_SECONDS = 4f,
        TOTEM_ZAP_CHARGE_SECONDS = 0.6f, TOTEM_ZAP_HP_SHARE = 0.12f;
    public const int TOTEM_ZAP_CAPABILITY = -6385,
        TOTEM_ZAP_PROTOCOL = 1;

    public const float TOTEM_AREA_HP_SHARE = 0.2f;     // 20% of max HP
    public const int TOTEM_AREA_MAX_CIRCLES = 12;
    public const int TOTEM_AREA_CIRCLES_PER_PLAYER = 1;
    public const int TOTEM_AREA_CIRCLES_NEAR_TOTEM = 2;
    public const int TOTEM_AREA_PLACEMENT_ATTEMPTS = 24;
    public const float TOTEM_AREA_SPREAD = 1.1f;
    public const float TOTEM_AREA_RADIUS = 0.55f;
    public const float TOTEM_AREA_WARNING_SECONDS = 0.9f;
    public const float TOTEM_AREA_MIN_SECONDS = 2f, TOTEM_AREA_MAX_SECONDS = 3f;
    public const float TOTEM_REGEN_PCT_PER_10S = 1f,
        TOTEM_REGEN_IDLE_SECONDS = 30f, TOTEM_REGEN_PERIOD_SECONDS = 10f,
        TOTEM_AGGRO_EXPIRE_SECONDS = 20f, TOWN_RADIUS = 40f, TABLE_POLL_SECONDS = 60f,
        PLANT_COMMAND_COOLDOWN_SECONDS = 5f;
    public const int TOTEM_MOB_ID = 310;
    public const int DORMANT_MOB_ID = 311; // totem mob while no alive totem
    // Abyss monster gold bonus, in percent.
    private const int ABYSS_MONSTER_GOLD_PERCENT = 5;
    public const int ABYSS_ROW_MIN_CLIENT_BUILD = 400290;

    public static int ApplyMonsterGoldBonus(int amount)
    {
        if (amount <= 0) return amount;
        // Doing the multiplication in long avoids overflow, and integer division truncates.
        // Example: 30 gives 30*5/100=1, so 31; 19 gives 0, so 19 is returned unchanged.
        long bonus = (long)amount * ABYSS_MONSTER_GOLD_PERCENT / 100L;
        // Clamping keeps results near int.MaxValue from wrapping negative; zero and negative
        // amounts have already returned unchanged.
        return (int)Math.Min((long)int.MaxValue, amount + bonus);
    }

    public static readonly Dictionary<string, float[]> TOWN_CENTER = new Dictionary<string, float[]>
    {
        { TOWN_HARBOUR, new[] { 37.35f, -520.33f } },
        { TOWN_DESERT, new[] { 110.88f, -564.58f } },
        { TOWN_RYNTHIA, new[] { 283.68f, -525.92f } },
        { TOWN_VOLCANO, new[] { 864.24f, -531.96f } },
        { TOWN_CEMETERY, new[] { 991.85f, -521.66f } },
        { TOWN_ABYSS, new[] { 1112.72f, -549.24f } },
    };

    /// <summary>
    /// A linear scan with exact, case-sensitive comparison; null is never a town.
    /// </summary>
    public static bool IsTown(string town) { for (int i = 0; i < TOWNS.Length; i++) if (TOWNS[i] == town) return true; return false; }

    // The central town whose center lies within TOWN_RADIUS of a position,
    // or null outside every town.
    public static string TownForPosition(float x, float y)
    {
        // The limit is the squared radius (1600) and never shrinks, so the first town within range
        // in TOWNS order wins, not the nearest. Example: (40,-520) against harbour gives
        // 2.65²+0.33²≈7.13 ≤ 1600, so "harbour" is returned.
        float bestDistance = TOWN_RADIUS * TOWN_RADIUS;
        for (int i = 0; i < TOWNS.Length; i++)
        {
            float[] c;
            // Towns without a centre, or with fewer than two coordinates, are skipped rather than
            // failing.
            if (!TOWN_CENTER.TryGetValue(TOWNS[i], out c) || c == null || c.Length < 2) continue;
            float dx = x - c[0];
            float dy = y - c[1];
            if (dx * dx + dy * dy <= bestDistance) return TOWNS[i];
        }
        return null;
    }
}
