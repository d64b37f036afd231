/*
 * Decides whether ambient snow shows and which look and strength it uses. The player's choice is
 * stored in PlayerPrefs as follow-the-event, off or on. In follow mode On takes its value from
 * CodeSwitches.ChristmasOnNow. SetPlace turns a scene and area into a look and strength, and only
 * scenes that MapSnow marks as open air get a look. The result is pushed to AmbienceLayer when it
 * changes. Tick pushes again when On changes, and Toggle stores an explicit choice. look, strength
 * and shown keep what was last pushed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TownSnow
{
    public const string PrefKey = "town_snow.choice";    
    public const string HARBOUR_SCENE = "18_harbour";
    public const string HARBOUR_LOOK = "S1-9";
    public const string FIELD_LOOK = "S1-9";
    public const float TOWN_STRENGTH = 1f;
    public const float FIELD_STRENGTH = 0.5f;

    public const string OPEN_AIR = "open air";
    public const string CAVE = "cave";
    public const string DUNGEON = "dungeon";
    public const string INDOOR = "indoor";
    public const string LAVA = "lava";
    public const string ARENA = "arena";
    public const string START_AREA = "start area";
    
    
    /// <summary>
    /// Area ids that count as town alongside the harbour scene.
    /// </summary>
    static readonly string[] TownAreas = { "S1-9", "RH-1" };
        
    /// <summary>
    /// Scenes missing here never snow; only OPEN_AIR entries give snow, the other categories only
    /// label the scene.
    /// </summary>
    public static readonly Dictionary<string, string> MapSnow = new Dictionary<string, string>
    {
        { "39_starting_zone",       START_AREA },
        
        { "18_harbour",             OPEN_AIR },
        { "7_S1",                   OPEN_AIR },
        { "19_obs",                 OPEN_AIR },
        { "8_snow_labyrinth_novendors", OPEN_AIR },
        { "21_v2_new_rynthia",      OPEN_AIR },
        { "cemetery_open_world",    OPEN_AIR },
        { "volcano_open_world",     LAVA },

        
        { "abyss_open_world",       DUNGEON },
        { "6_newbie_cave",          CAVE },
        { "3_cave_passage",         CAVE },
        { "2_big_laby_cave",        CAVE },
        { "22_v2_new_rynth_cave1",  CAVE },
        { "23_v2_new_rynth_cave2",  CAVE },
        { "24_v2_new_rynth_cave3",  CAVE },
        { "5_desert_dungeon",       DUNGEON },

        
        { "9_windmill",             INDOOR },
        { "13_h_blacksmith_house_T2", INDOOR },
        { "15_h_witch_house_T1",    INDOOR },

        
        { "1_arena",                ARENA },
        { "pvp-arena-dm-01",        ARENA },

        { "A_abyss_start",          DUNGEON },
        { "abyss_defense",          DUNGEON },
        { "abyss_defense2",         DUNGEON },
        { "abyss_defense3",         DUNGEON },
        { "abyss_defense4",         DUNGEON },
        { "abyss_killall_boss",     DUNGEON },
        { "abyss_killall_dungeon1", DUNGEON },
        { "abyss_killall_dungeon2", DUNGEON },
        { "abyss_killall_dungeon3", DUNGEON },
        { "abyss_killall_dungeon4", DUNGEON },
        { "abyss_killall_dungeon5", DUNGEON },
        { "abyss_killall_dungeon6", DUNGEON },
        { "abyss_killall_dungeon7", DUNGEON },
        { "abyss_killall_dungeon8", DUNGEON },
        { "abyss_killall_dungeon9", DUNGEON },
        { "Z_abyss_final",          DUNGEON },
    };
                    
    const int UNREAD = int.MinValue;
    const int FOLLOW_EVENT = -1;
    const int CHOSE_OFF = 0;
    const int CHOSE_ON = 1;
    static int choice = UNREAD;
    static int Choice
    {
        // A missing key means follow the event; stored values outside -1..1 are clamped.
        get { if (choice == UNREAD) choice = Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, FOLLOW_EVENT), FOLLOW_EVENT, CHOSE_ON); return choice; }
    }
    public static bool On => Choice == FOLLOW_EVENT ? CodeSwitches.ChristmasOnNow : Choice == CHOSE_ON;
    public static bool ChristmasMode => On;
    public static int ModeVersion { get; private set; }
    public static bool Toggle()
    {
        // Once toggled, the choice is explicit, so the event switch no longer decides On.
        choice = On ? CHOSE_OFF : CHOSE_ON;
        PlayerPrefs.SetInt(PrefKey, choice);
        PlayerPrefs.Save();
        // Rises by one on each toggle, so a stored copy that differs shows a change.
        ModeVersion++;
        Push();
        return On;
    }
    static string look;                
    static float strength;
    static bool shown;
    public static void Tick()
    {
        // A null look means the current place has no snow; otherwise this pushes only when On
        // changed since the last push.
        if (look != null && On != shown) Push();
    }
    public static void SetPlace(string scene, string areaId)
    {
        string l = Look(scene, areaId);
        float s = Strength(scene, areaId);
        // Re-entering the same look and strength sends nothing.
        if (l == look && s == strength) return;
        look = l;
        strength = s;
        // Leaving snow (look null) is sent with atOnce true.
        bool atOnce = look == null;
        Push(atOnce);
    }
    
    public static bool Snows(string scene)
    {
        return scene != null && MapSnow.TryGetValue(scene, out var snow) && snow == OPEN_AIR;
    }

    static bool InTown(string scene, string areaId)
    {
        return scene == HARBOUR_SCENE
            || (areaId != null && Array.IndexOf(TownAreas, areaId) >= 0);
    }

    public static string Look(string scene, string areaId)
    {
        // Example: harbour gives HARBOUR_LOOK; an open-air scene in area "RH-1" gives "RH-1"; any
        // other open-air place gives FIELD_LOOK.
        if (!Snows(scene)) return null;
        if (scene == HARBOUR_SCENE) return HARBOUR_LOOK;
        if (!InTown(scene, areaId)) return FIELD_LOOK;
        return areaId;
    }

    public static float Strength(string scene, string areaId)
    {
        // Computed even where it does not snow: town places 1, all others 0.5.
        if (!InTown(scene, areaId)) return FIELD_STRENGTH;
        return TOWN_STRENGTH;
    }

    static void Push(bool atOnce = false)
    {
        shown = On;
        // When off, a null look is sent while strength is kept.
        AmbienceLayer.SetTownSnow(shown ? look : null, strength, atOnce);
    }
}
