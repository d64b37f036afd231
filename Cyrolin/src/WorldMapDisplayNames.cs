/*
 * Maps scene names to a localisation key and an English fallback. TryGet treats a null scene as an
 * empty key, so the lookup fails instead of throwing. TryGetEventMap tries the scene first, then
 * mapKey plus "_open_world". For example, a null scene with "volcano" resolves to
 * "volcano_open_world", which is Cinderhold.
 */
using System.Collections.Generic;

// Scene-identified world-map display names (key, English fallback).
public static class WorldMapDisplayNames
{
    public static bool TryGet(string scene, out (string key, string fallback) name)
        => ByScene.TryGetValue(scene ?? string.Empty, out name);

    // Event rows carry a map key (`map`), not a scene; an unknown scene
    // falls back to the key's open-world scene.
    public static bool TryGetEventMap(string scene, string mapKey, out (string key, string fallback) name)
        => TryGet(scene, out name) || TryGet(mapKey + "_open_world", out name);

    /// <summary>
    /// Uses the default comparer, so scene keys must match exactly, including case.
    /// </summary>
    public static readonly Dictionary<string, (string key, string fallback)> ByScene
        = new Dictionary<string, (string, string)>
        {
            { "39_starting_zone", ("ui.maps.startingzone", "Wakefields") },
            { "18_harbour", ("ui.maps.harbour", "Cyrolin Harbour") },
            { "7_S1", ("ui.maps.town", "Libra") },
            { "6_newbie_cave", ("ui.maps.newbiecave", "Webhollow") },
            { "9_windmill", ("ui.maps.zombiehall", "Zombie Hall") },
            { "3_cave_passage", ("ui.maps.cavepassage", "Windstone Passage") },
            { "2_big_laby_cave", ("ui.maps.biglabyrinthcave", "Twinseal") },
            { "5_desert_dungeon", ("ui.maps.desertdungeon", "Temple of Thieves") },
            { "19_obs", ("ui.maps.obs", "Cyrolin Hills") },
            { "8_snow_labyrinth_novendors", ("ui.maps.snowlabyrinth", "Rynthia") },
            { "21_v2_new_rynthia", ("ui.maps.rynthia", "Rynthia Highlands") },
            { "22_v2_new_rynth_cave1", ("ui.maps.rynthiacave1", "Dohat's Lair") },
            { "23_v2_new_rynth_cave2", ("ui.maps.rynthiacave2", "Zhixhe's Nest") },
            { "24_v2_new_rynth_cave3", ("ui.maps.rynthiacave3", "Utuxl's Cave") },
            { "volcano_open_world", ("ui.maps.volcano", "Cinderhold") },
            { "cemetery_open_world", ("ui.maps.cemetery", "Kings' Graveyard") },
            { "abyss_open_world", ("ui.maps.abyss", "Grimhold") },
            { "13_h_blacksmith_house_T2", ("ui.maps.blacksmith", "Blacksmith") },
            { "15_h_witch_house_T1", ("ui.maps.potionshop", "Potion Shop") },
        };
}
