/*
 * A fixed table of scene names and the monster ids each scene spawns, with lookups by scene and by
 * monster, and a sorted list of every distinct id in the table. The data lives in All; AllMobIds
 * is computed from it once, when the class is first initialized, so editing a row is enough to
 * update both.
 */
using System.Collections.Generic;

/// <summary>Scene name to the ids of the monsters that spawn there.</summary>
public static class BestiarySpawnMap
{
    /// <summary>One scene's static spawner set.</summary>
    public sealed class SceneRow
    {
        public readonly string Scene;
        public readonly int[] MobIds;
        public SceneRow(string scene, int[] mobIds) { Scene = scene; MobIds = mobIds; }
    }

    public static SceneRow Find(string scene)
    {
        // A linear, case-sensitive exact match on the scene name; the first matching row wins and
        // an unknown scene gives null, so callers must check.
        for (int i = 0; i < All.Length; i++)
            if (All[i].Scene == scene) return All[i];
        return null;
    }

    public static bool Spawns(int mobId)
    {
        // Scans every row, so an id listed on any scene, including instance scenes, counts as
        // spawning.
        for (int i = 0; i < All.Length; i++)
            for (int j = 0; j < All[i].MobIds.Length; j++)
                if (All[i].MobIds[j] == mobId) return true;
        return false;
    }

    /// <summary>
    /// Ids repeat across rows, e.g. 300 to 304 in abyss_open_world and most instances, and 1 and 2
    /// in both 39_starting_zone and 7_S1; Find, Spawns and BuildAllMobIds all cope with this.
    /// </summary>
    public static readonly SceneRow[] All = new SceneRow[]
    {
        new SceneRow("19_obs", new[] { 28, 29 }),
        new SceneRow("21_v2_new_rynthia", new[] { 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70, 99, 100 }),
        new SceneRow("22_v2_new_rynth_cave1", new[] { 71, 72, 101 }),
        new SceneRow("23_v2_new_rynth_cave2", new[] { 73, 74, 102 }),
        new SceneRow("24_v2_new_rynth_cave3", new[] { 75, 76, 103 }),
        new SceneRow("2_big_laby_cave", new[] { 26, 27, 57, 58 }),
        new SceneRow("39_starting_zone", new[] { 1, 2 }),
        new SceneRow("3_cave_passage", new[] { 16, 17 }),
        new SceneRow("5_desert_dungeon", new[] { 24, 25 }),
        new SceneRow("6_newbie_cave", new[] { 5, 6 }),
        new SceneRow("7_S1", new[] { 1, 2, 3, 4, 7, 8, 10, 11, 12, 13, 14, 15, 18, 19, 20, 21, 22, 23 }),
        new SceneRow("8_snow_labyrinth_novendors", new[] { 30, 31 }),
        new SceneRow("9_windmill", new[] { 9 }),
        new SceneRow("abyss_open_world", new[] { 300, 301, 302, 303, 304, 305, 380, 381, 382, 383, 384, 385, 386, 387, 388, 389 }),
        new SceneRow("cemetery_open_world", new[] { 330, 331, 332, 333, 334, 335, 336, 337, 338, 339, 340, 341, 342, 343, 344, 345, 346 }),
        new SceneRow("instances/abyss_defense", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_defense2", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_defense3", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_defense4", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_boss", new[] { 305 }),
        new SceneRow("instances/abyss_killall_dungeon1", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_dungeon2", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_dungeon3", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_dungeon4", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_dungeon5", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_dungeon6", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_dungeon7", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_dungeon8", new[] { 300, 301, 302, 303, 304 }),
        new SceneRow("instances/abyss_killall_dungeon9", new[] { 301, 302, 303 }),
        new SceneRow("volcano_open_world", new[] { 350, 351, 352, 353, 354, 355, 356, 357, 358, 359, 360, 361, 366, 367, 368, 369, 370, 371, 372 }),
    };

    /// <summary>Every mob id that appears on at least one map, sorted.</summary>
    public static readonly int[] AllMobIds = BuildAllMobIds();

    /// <summary>
    /// Static field initializers run in textual order, so All must stay declared above AllMobIds;
    /// if it were moved below, All would still be null here and type initialization would fail.
    /// </summary>
    static int[] BuildAllMobIds()
    {
        // The set collapses repeats such as 300, which appears in many scenes, before the ids are
        // sorted ascending.
        var set = new HashSet<int>();
        for (int i = 0; i < All.Length; i++)
            for (int j = 0; j < All[i].MobIds.Length; j++) set.Add(All[i].MobIds[j]);
        var ids = new List<int>(set);
        ids.Sort();
        return ids.ToArray();
    }
}
