/*
 * Holds a fixed table of rectangular zones and a table of directed exits between them, and finds
 * which zone a point is in and which exit to take next on the shortest route to another zone.
 * FirstHop checks the zone indices, then asks FirstHopAtLevel for a route that honours level
 * limits, and asks again with no level limit if that finds none. FirstHopAtLevel fills the shared
 * Hops buffer with each zone's exit count to the target, then picks the nearest exit out of the
 * current zone that brings that count down by one. Whether a switch-gated exit can be used depends
 * on the mutable OpenSwitches and ClosedMaps sets, so results change as those sets change.
 */
using System.Collections.Generic;

public static class ZoneExits
{
    /// <summary>
    /// A zone's index is its position in this array, and exits refer to zones by that index, so
    /// inserting, removing or reordering entries changes where every exit leads. ZoneAt returns the
    /// first box that matches, so where boxes overlap the earlier entry wins.
    /// </summary>
    public static readonly ZoneBox[] Zones = new ZoneBox[]
    {
        new ZoneBox("13_h_blacksmith_house_T2", 172.45f, -550.72f, 6f, 5f),
        new ZoneBox("15_h_witch_house_T1", 133.7f, -561.8f, 6f, 5f),
        new ZoneBox("18_harbour", -39.25f, -487.79f, 52.1f, 42.44f),
        new ZoneBox("19_obs", 510.8f, -591.8f, 67.6f, 27.6f),
        new ZoneBox("1_arena", 336.9f, -712.4f, 30.44f, 19.71f),
        new ZoneBox("21_v2_new_rynthia", 285.1f, -513.5f, 61.1f, 68.5f),
        new ZoneBox("22_v2_new_rynth_cave1", 271.1f, -590.2f, 38.1f, 35.2f),
        new ZoneBox("23_v2_new_rynth_cave2", 334.4f, -590.2f, 38.1f, 35.2f),
        new ZoneBox("24_v2_new_rynth_cave3", 402.9f, -614.2f, 52.5f, 86.09f),
        new ZoneBox("2_big_laby_cave", 284.68f, -648f, 58.57f, 36.46f),
        new ZoneBox("39_starting_zone", -37.05f, -525.43f, 56.82f, 30.02f),
        new ZoneBox("3_cave_passage", 269.24f, -677.08f, 27.5f, 11.22f),
        new ZoneBox("4_Deathsquare", 264.7f, -711.6f, 18.9f, 15.8f),
        new ZoneBox("5_desert_dungeon", 342f, -681.55f, 54.8f, 21.4f),
        new ZoneBox("6_newbie_cave", 392.2f, -680.7f, 18.9f, 17f),
        new ZoneBox("7_S1", 75.5f, -546.5f, 102f, 64.9f),
        new ZoneBox("8_snow_labyrinth_novendors", 412.4f, -533.6f, 64f, 44f),
        new ZoneBox("9_windmill", 149.44f, -620.16f, 9.6f, 19.2f),
        new ZoneBox("abyss_open_world", 1119.12f, -538.2f, 59.56f, 49.64f),
        new ZoneBox("cemetery_open_world", 991.28f, -538.2f, 59.24f, 49.64f),
        new ZoneBox("volcano_open_world", 863.28f, -533.4f, 59.24f, 40.04f)
    };

    /// <summary>
    /// Exits are one-way: a route search moves a hop count from an exit's To zone back to its From
    /// zone only, so a two-way link needs an entry in each direction. Where one zone has more than
    /// one usable exit toward the same next zone, FirstHopAtLevel picks the one whose start point
    /// is nearest the caller.
    /// </summary>
    public static readonly ZoneExit[] All = new ZoneExit[]
    {
        new ZoneExit(0, 15, 172.42f, -552.6f, 41.05f, -517.24f, 0, null),
        new ZoneExit(1, 15, 134.9f, -564.02f, 50.11f, -558.9f, 0, null),
        new ZoneExit(2, 4, -40f, -477.38f, 336.14f, -706.12f, 0, null),
        new ZoneExit(2, 15, -38.45f, -501.53f, 50.89f, -515.55f, 0, null),
        new ZoneExit(3, 15, 501.42f, -603.81f, 64.15f, -515.95f, 0, null),
        new ZoneExit(3, 16, 531.39f, -598.09f, 389.24f, -518.78f, 0, null),
        new ZoneExit(4, 2, 336.16f, -704.79f, -40.03f, -478.39f, 0, null),
        new ZoneExit(5, 6, 290.57f, -498.01f, 270.73f, -601.77f, 0, null),
        new ZoneExit(5, 7, 281.64f, -497.33f, 333.92f, -577.85f, 0, null),
        new ZoneExit(5, 8, 258.94f, -530.25f, 386.8f, -623.87f, 0, null),
        new ZoneExit(5, 16, 280.44f, -543.75f, 418.44f, -525.88f, 0, null),
        new ZoneExit(6, 5, 270.43f, -603.71f, 290.01f, -498.74f, 0, null),
        new ZoneExit(7, 5, 333.97f, -575.66f, 280.9f, -497.98f, 0, null),
        new ZoneExit(8, 5, 384.28f, -623.75f, 259.14f, -531.32f, 0, null),
        new ZoneExit(9, 15, 256.58f, -647.94f, 92.5f, -521.03f, 0, null),
        new ZoneExit(9, 20, 292.3f, -631.23f, 861.94f, -551.42f, 0, null),
        new ZoneExit(10, 2, -12.71f, -525.54f, -55.38f, -495.04f, 0, null),
        new ZoneExit(11, 15, 260.16f, -680.62f, 42.61f, -535.96f, 0, null),
        new ZoneExit(11, 15, 280.06f, -680.62f, 63.77f, -535.96f, 0, null),
        new ZoneExit(13, 15, 321.75f, -686.23f, 92.68f, -565.12f, 0, null),
        new ZoneExit(13, 15, 339.34f, -673.42f, 117.3f, -542.66f, 0, null),
        new ZoneExit(14, 15, 386.29f, -681.48f, 39.08f, -528.67f, 0, null),
        new ZoneExit(15, 0, 42.45f, -516.87f, 172.44f, -551.86f, 0, null),
        new ZoneExit(15, 1, 50.12f, -558.36f, 134.9f, -563.46f, 0, null),
        new ZoneExit(15, 2, 50.85f, -514.08f, -38.46f, -498.37f, 0, null),
        new ZoneExit(15, 3, 64.1f, -514.31f, 501.4f, -602.51f, 70, null),
        new ZoneExit(15, 9, 92.53f, -519.94f, 257.28f, -647.97f, 0, null),
        new ZoneExit(15, 11, 42.63f, -535.43f, 261.03f, -680.08f, 0, null),
        new ZoneExit(15, 11, 63.74f, -535.3f, 280.02f, -679.74f, 0, null),
        new ZoneExit(15, 13, 92.74f, -564.2f, 321.38f, -687.16f, 0, null),
        new ZoneExit(15, 13, 117.31f, -541.74f, 339.27f, -674.2f, 0, null),
        new ZoneExit(15, 14, 39.08f, -527.99f, 386.32f, -680.63f, 0, null),
        new ZoneExit(15, 17, 77.01f, -547.52f, 149.6f, -628.64f, 0, null),
        new ZoneExit(16, 3, 389.27f, -517.35f, 531.32f, -596.17f, 0, null),
        new ZoneExit(16, 5, 418.4f, -524.95f, 281.61f, -542.93f, 100, null),
        new ZoneExit(17, 15, 149.6f, -629.28f, 77.01f, -548.16f, 0, null),
        new ZoneExit(17, 19, 149.6f, -611.36f, 975.44f, -550.84f, 100, "zombie_hall_cemetery"),
        new ZoneExit(18, 19, 1097.04f, -561.08f, 1007.12f, -537.4f, 0, "abyss_crypt_v1"),
        new ZoneExit(19, 17, 975.44f, -550.2f, 149.6f, -612f, 0, "zombie_hall_cemetery"),
        new ZoneExit(19, 18, 1007.12f, -536.76f, 1097.04f, -560.12f, 0, "abyss_crypt_v1"),
        new ZoneExit(20, 9, 862.02f, -552.71f, 292.25f, -633.55f, 0, null)
    };

    // A switch-gated exit is open while its switch is listed here and its
    // destination map is not closed.
    public static readonly HashSet<string> OpenSwitches = new HashSet<string>();

    /// <summary>
    /// Holds scene names. A name here shuts every switch-gated exit into that scene even when its
    /// switch is open; exits with no switch ignore this set.
    /// </summary>
    public static readonly HashSet<string> ClosedMaps = new HashSet<string>();

    /// <summary>
    /// Scratch buffer with one slot per zone, holding the number of exits from that zone to the
    /// current target, where int.MaxValue means no route. Every FirstHopAtLevel call overwrites it.
    /// </summary>
    private static readonly int[] Hops = new int[Zones.Length];

    public static bool IsOpen(ZoneExit exit)
    {
        // An exit with no switch is always open. For example, an exit whose switch is in
        // OpenSwitches is still closed if its destination scene is in ClosedMaps.
        return exit.Switch == null ||
               (OpenSwitches.Contains(exit.Switch) && !ClosedMaps.Contains(Zones[exit.To].Scene));
    }

    /// <summary>
    /// Linear scan over Zones. Returns -1 when the point is in no box, and FirstHop turns that -1
    /// into a -1 result.
    /// </summary>
    public static int ZoneAt(float x, float y)
    {
        for (int i = 0; i < Zones.Length; i++)
        {
            if (Zones[i].Contains(x, y)) return i;
        }
        return -1;
    }

    // Relaxes hop counts toward the target zone over exits this level can
    // use, then returns the reachable exit out of the current zone that
    // descends that count with its start point nearest our position.
    public static int FirstHop(int from, int to, float x, float y, int level)
    {
        // Returns -1 for a negative index (such as ZoneAt's -1), an index past the end, or a start
        // that is already the target, so callers get no exit in all of these cases.
        if (from < 0 || to < 0 || from == to || from >= Zones.Length || to >= Zones.Length)
        {
            return -1;
        }

        int result = FirstHopAtLevel(from, to, x, y, level);
        if (result < 0)
        {
            // Second pass with int.MaxValue: no exit's MinLevel can exceed it, so level limits are
            // ignored but switch gating still applies. A route that the level would block is
            // returned rather than none.
            result = FirstHopAtLevel(from, to, x, y, int.MaxValue);
        }

        return result;
    }

    private static int FirstHopAtLevel(int from, int to, float x, float y, int level)
    {
        for (int i = 0; i < Hops.Length; i++)
        {
            Hops[i] = int.MaxValue;
        }

        // Hop counts are worked out backward from the target, which starts at 0.
        Hops[to] = 0;
        bool changed = true;
        // Passes repeat until one makes no change. Counts only ever decrease and never go below 0,
        // so the loop ends. Example: the target T starts at 0; an exit from A into T sets A to 1;
        // an exit from B into A then sets B to 2, in the same pass or a later one depending on
        // where it sits in All.
        while (changed)
        {
            changed = false;
            for (int i = 0; i < All.Length; i++)
            {
                ZoneExit ex = All[i];
                if (ex.MinLevel > level || !IsOpen(ex))
                {
                    continue;
                }
                // Skipping unreached destinations keeps int.MaxValue + 1 from wrapping around to a
                // negative count.
                if (Hops[ex.To] != int.MaxValue && Hops[ex.To] + 1 < Hops[ex.From])
                {
                    Hops[ex.From] = Hops[ex.To] + 1;
                    changed = true;
                }
            }
        }

        // The start zone never got a count, so no usable exits lead from it to the target.
        if (Hops[from] == int.MaxValue)
        {
            return -1;
        }

        int best = -1;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < All.Length; i++)
        {
            ZoneExit ex = All[i];
            // A candidate leaves the start zone, is usable at this level and lands exactly one hop
            // closer. Hops[from] was set through such an exit, so at least one candidate exists.
            if (ex.From != from || ex.MinLevel > level || !IsOpen(ex) ||
                Hops[ex.To] != Hops[from] - 1)
            {
                continue;
            }

            float dx = ex.X - x;
            float dy = ex.Y - y;
            // Compares squared distance, which ranks exits the same as true distance without a
            // square root. Because the test is strict, a tie keeps the exit listed earlier in All.
            float distance = dx * dx + dy * dy;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        // The result is an index into All, not a zone index.
        return best;
    }
}
