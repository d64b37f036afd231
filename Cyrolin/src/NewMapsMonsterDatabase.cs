/*
 * Holds a fixed table of monster rows for the newer maps and answers lookups over it. Each row is
 * built from an id, a name, two further numbers and an eight-value Stats array, plus attack speed,
 * attack range, respawn time and, for a few rows, an aggro area. Two side tables link rows by
 * look. AbyssBaseOf maps each rift id from 380 to 389 to one base row, and VolcanoFamilyOf groups
 * volcano ids in threes. LooksOf picks whichever of the two links applies to an id. Find fetches
 * one row by id. Every lookup walks All from the start.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class NewMapsMonsterDatabase
{
    // The base row each rift look (ids 380-389) repeats, and the volcano
    // families whose members stand in for each other.
    private static readonly int[] ABYSS_LOOK_BASE = { 300, 300, 304, 304, 301, 301, 303, 303, 302, 302 };
    /// <summary>
    /// Five groups of three ids. The ids 362 to 365 lie inside the 350–368 span that
    /// VolcanoFamilyOf checks but belong to no group, so they get an empty family. Every listed id
    /// has a row in All. Members of one group carry different numbers: 350 repeats 307's stats and
    /// 351 repeats 308's.
    /// </summary>
    private static readonly int[][] VOLCANO_FAMILIES =
    {
        new[] { 350, 351, 352 },
        new[] { 353, 354, 355 },
        new[] { 356, 357, 358 },
        new[] { 359, 360, 361 },
        new[] { 366, 367, 368 }
    };
    /// <summary>
    /// Rows are not kept in id order (306 comes after 390), so lookups scan the whole array rather
    /// than indexing it. Each rift row from 380 to 389 copies its base's constructor numbers and
    /// Stats exactly; for example, 384 repeats 301. Row 390 also has 300's numbers, but it sits
    /// outside the rift range, so AbyssBaseOf gives it 0. Only 369 to 372 set AggroArea; the other
    /// rows keep the type's default. Ids must stay unique, because Find returns the first match.
    /// </summary>
    public static readonly NewMapMonsterData[] All =
    {
        new NewMapMonsterData(300, "Boneblade", 140, 4) { Stats = new float[] { 2349, 7.04f, 2349, 9708, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(301, "Cryptic Seer", 140, 5) { Stats = new float[] { 3230, 7.04f, 3230, 7060, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(302, "Crimson Phantom", 140, 4) { Stats = new float[] { 3040, 7.04f, 3040, 7501, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(303, "Seer Protector", 140, 3) { Stats = new float[] { 1988, 7.04f, 1988, 11473, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(304, "Boneblade Protector", 140, 6) { Stats = new float[] { 2584, 7.04f, 2584, 8825, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(305, "Bonemaster", 150, 10) { Stats = new float[] { 5725, 8.5f, 5725, 150000, 90000, 1200, 1300, 8.5f }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 1100f },
        new NewMapMonsterData(380, "Abyssal Boneblade", 140, 4) { Stats = new float[] { 2349, 7.04f, 2349, 9708, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(381, "Ancient Boneblade", 140, 4) { Stats = new float[] { 2349, 7.04f, 2349, 9708, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(382, "Rotten Protector", 140, 6) { Stats = new float[] { 2584, 7.04f, 2584, 8825, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(383, "Abyssal Protector", 140, 6) { Stats = new float[] { 2584, 7.04f, 2584, 8825, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(384, "Blood Seer", 140, 5) { Stats = new float[] { 3230, 7.04f, 3230, 7060, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(385, "Void Seer", 140, 5) { Stats = new float[] { 3230, 7.04f, 3230, 7060, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(386, "Plague Protector", 140, 3) { Stats = new float[] { 1988, 7.04f, 1988, 11473, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(387, "Blood Protector", 140, 3) { Stats = new float[] { 1988, 7.04f, 1988, 11473, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(388, "Pale Phantom", 140, 4) { Stats = new float[] { 3040, 7.04f, 3040, 7501, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(389, "Bile Phantom", 140, 4) { Stats = new float[] { 3040, 7.04f, 3040, 7501, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(390, "Bone Anchor", 140, 4) { Stats = new float[] { 2349, 7.04f, 2349, 9708, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(306, "Lava Crawler", 140, 4) { Stats = new float[] { 2473, 7.04f, 2473, 9222, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(307, "Ash Seer", 140, 5) { Stats = new float[] { 3400, 7.04f, 3400, 6707, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(308, "Ember Phantom", 140, 4) { Stats = new float[] { 3200, 7.04f, 3200, 7126, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(309, "Basalt Guardian", 140, 3) { Stats = new float[] { 2092, 7.04f, 2092, 10899, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(312, "Magma Sentinel", 140, 6) { Stats = new float[] { 2720, 7.04f, 2720, 8384, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(313, "Stalker", 140, 4) { Stats = new float[] { 1988, 7.04f, 1988, 17210, 5043, 531, 424, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 1500f },
        new NewMapMonsterData(315, "Volcano Warden", 150, 10) { Stats = new float[] { 5725, 8.5f, 5725, 150000, 90000, 1200, 1300, 8.5f }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 1100f },
        new NewMapMonsterData(320, "Grave Crawler", 140, 4) { Stats = new float[] { 2237, 7.04f, 2237, 10193, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(321, "Tomb Seer", 140, 5) { Stats = new float[] { 3076, 7.04f, 3076, 7413, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(322, "Grave Phantom", 140, 4) { Stats = new float[] { 2895, 7.04f, 2895, 7877, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(323, "Crypt Guardian", 140, 3) { Stats = new float[] { 1893, 7.04f, 1893, 12046, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(324, "Bone Sentinel", 140, 6) { Stats = new float[] { 2461, 7.04f, 2461, 9267, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(325, "Cemetery Warden", 150, 10) { Stats = new float[] { 5725, 8.5f, 5725, 150000, 90000, 1200, 1300, 8.5f }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 1100f },
        new NewMapMonsterData(330, "Grave Crow", 140, 4) { Stats = new float[] { 2895, 7.04f, 2895, 7877, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(331, "Carrion Crow", 140, 3) { Stats = new float[] { 1893, 7.04f, 1893, 12046, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(332, "Mourning Gull", 140, 4) { Stats = new float[] { 2895, 7.04f, 2895, 7877, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(333, "Night Screamer", 140, 3) { Stats = new float[] { 1893, 7.04f, 1893, 12046, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(334, "Gibbet Lantern", 140, 5) { Stats = new float[] { 3076, 7.04f, 3076, 7413, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(335, "Hanged Gibbet", 140, 6) { Stats = new float[] { 2461, 7.04f, 2461, 9267, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(336, "Witch Lantern", 140, 5) { Stats = new float[] { 3076, 7.04f, 3076, 7413, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(337, "Crypt Lantern", 140, 6) { Stats = new float[] { 2461, 7.04f, 2461, 9267, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(338, "Grave Ooze", 140, 4) { Stats = new float[] { 2237, 7.04f, 2237, 10193, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(339, "Bile Ooze", 140, 3) { Stats = new float[] { 1893, 7.04f, 1893, 12046, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(340, "Hex Ooze", 140, 5) { Stats = new float[] { 3076, 7.04f, 3076, 7413, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(341, "Rot Ooze", 140, 6) { Stats = new float[] { 2461, 7.04f, 2461, 9267, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(342, "Tar Ooze", 140, 4) { Stats = new float[] { 2237, 7.04f, 2237, 10193, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(343, "Cleaver Worm", 140, 4) { Stats = new float[] { 2895, 7.04f, 2895, 7877, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(344, "Corpse Worm", 140, 4) { Stats = new float[] { 2237, 7.04f, 2237, 10193, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(345, "Quill Ooze", 150, 10) { Stats = new float[] { 5725, 8.5f, 5725, 150000, 90000, 1200, 1300, 8.5f }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 1100f },
        new NewMapMonsterData(346, "Buried Knight", 150, 10) { Stats = new float[] { 5725, 8.5f, 5725, 150000, 90000, 1200, 1300, 8.5f }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 1100f },
        new NewMapMonsterData(347, "Oozeling", 140, 4) { Stats = new float[] { 2237, 7.04f, 2237, 10193, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(348, "Green Oozeling", 140, 4) { Stats = new float[] { 2237, 7.04f, 2237, 10193, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(350, "Magma Drake", 140, 5) { Stats = new float[] { 3400, 7.04f, 3400, 6707, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(351, "Ash Drake", 140, 4) { Stats = new float[] { 3200, 7.04f, 3200, 7126, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(352, "Obsidian Drake", 140, 3) { Stats = new float[] { 2092, 7.04f, 2092, 10899, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(353, "Magma Serpent", 140, 4) { Stats = new float[] { 2473, 7.04f, 2473, 9222, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(354, "Ash Serpent", 140, 3) { Stats = new float[] { 2092, 7.04f, 2092, 10899, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(355, "Obsidian Serpent", 140, 6) { Stats = new float[] { 2720, 7.04f, 2720, 8384, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(356, "Obsidian Shardling", 140, 5) { Stats = new float[] { 3400, 7.04f, 3400, 6707, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(357, "Smoke Shardling", 140, 4) { Stats = new float[] { 3200, 7.04f, 3200, 7126, 5043, 438, 350, 3 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(358, "Violet Shardling", 140, 5) { Stats = new float[] { 3400, 7.04f, 3400, 6707, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(359, "Burning Skull", 140, 4) { Stats = new float[] { 2473, 7.04f, 2473, 9222, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(360, "Ash Skull", 140, 3) { Stats = new float[] { 2092, 7.04f, 2092, 10899, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(361, "Sulphur Skull", 140, 6) { Stats = new float[] { 2720, 7.04f, 2720, 8384, 5043, 461, 369, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(366, "Ember Eye", 140, 3) { Stats = new float[] { 2092, 7.04f, 2092, 10899, 5043, 531, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(367, "Ash Eye", 140, 4) { Stats = new float[] { 2473, 7.04f, 2473, 9222, 5043, 508, 350, 1 }, AttackSpeed = 0.9f, AttackRange = 0.6f, RespawnTime = 20f },
        new NewMapMonsterData(368, "Sulphur Eye", 140, 5) { Stats = new float[] { 3400, 7.04f, 3400, 6707, 5043, 415, 424, 1 }, AttackSpeed = 1f, AttackRange = 2.6f, RespawnTime = 20f },
        new NewMapMonsterData(369, "Ashen Vanguard", 150, 10) { Stats = new float[] { 2300, 8.5f, 2300, 37500, 22500, 1200, 1300, 8.5f }, AttackSpeed = 1f, AttackRange = 0.9f, RespawnTime = 1100f, AggroArea = 4f },
        new NewMapMonsterData(370, "Cinder Templar", 150, 10) { Stats = new float[] { 1700, 8.5f, 1700, 37500, 22500, 1200, 1300, 8.5f }, AttackSpeed = 1.2f, AttackRange = 0.9f, RespawnTime = 1100f, AggroArea = 4f },
        new NewMapMonsterData(371, "Ember Stalker", 150, 10) { Stats = new float[] { 2000, 8.5f, 2000, 37500, 22500, 1200, 1300, 8.5f }, AttackSpeed = 1.1f, AttackRange = 3f, RespawnTime = 1100f, AggroArea = 4f },
        new NewMapMonsterData(372, "Pyre Magus", 150, 10) { Stats = new float[] { 2000, 8.5f, 2000, 37500, 22500, 1200, 1300, 8.5f }, AttackSpeed = 1.3f, AttackRange = 3f, RespawnTime = 1100f, AggroArea = 4f }
    };

    // The base row a rift look reskins, or 0 for a monster that keeps its id.
    public static int AbyssBaseOf(int mobId)
    {
        // The base table has ten entries, which line up with the 380–389 test, so the index mobId
        // - 380 stays within 0 to 9. Example: 385 gives index 5, which reads 301. Any id outside
        // the range, such as 379 or 390, returns 0, which the other lookups treat as having no
        // base.
        return mobId >= 380 && mobId <= 389 ? ABYSS_LOOK_BASE[mobId - 380] : 0;
    }

    // Every rift row that reskins the given base, as grouped by ABYSS_LOOK_BASE.
    public static IEnumerable<NewMapMonsterData> AbyssLooksOf(int baseId)
    {
        // The baseId > 0 guard matters here. Every non-rift row has an AbyssBaseOf of 0, so asking
        // for 0 without the guard would return nearly the whole table. Example: 304 yields 382 and
        // 383. Passing a rift id such as 380 yields nothing, since no row maps to a rift id. The
        // result is a lazy Where over All, so the filter runs again on each enumeration.
        return baseId > 0
            ? All.Where(monster => AbyssBaseOf(monster.Id) == baseId)
            : Enumerable.Empty<NewMapMonsterData>();
    }

    /// <summary>
    /// Returns the group that holds mobId, or an empty array when there is none. The array returned
    /// is the group's own array from VOLCANO_FAMILIES, not a copy.
    /// </summary>
    public static int[] VolcanoFamilyOf(int mobId)
    {
        // Rejects at once any id outside the span that the groups cover, 350 to 368.
        if (mobId < 350 || mobId > 368)
        {
            return System.Array.Empty<int>();
        }
        // Groups are searched in table order. No id appears in two groups, so the first match is
        // the only one.
        foreach (int[] candidate in VOLCANO_FAMILIES)
        {
            // Array.IndexOf returns -1 on a miss. Example: 357 is found in the third group, so {
            // 356, 357, 358 } comes back.
            if (System.Array.IndexOf(candidate, mobId) >= 0)
            {
                return candidate;
            }
        }
        // Reached for 362 to 365, which pass the range check but belong to no group.
        return System.Array.Empty<int>();
    }

    // The rows a monster's looks are chosen among: the rest of its volcano
    // family, or the rift reskins of its base.
    public static IEnumerable<NewMapMonsterData> LooksOf(int baseId)
    {
        // Zero or a negative id means no base, which matches the 0 that AbyssBaseOf returns for
        // non-rift monsters.
        if (baseId <= 0)
        {
            return Enumerable.Empty<NewMapMonsterData>();
        }
        // Volcano groups are tried first. A volcano id never falls in the 300–304 bases that rift
        // rows point to, so at most one of the two branches can yield rows for a given id.
        int[] family = VolcanoFamilyOf(baseId);
        if (family.Length > 0)
        {
            // The base itself is left out, so 351 gives 350 and 352. Rows come out in All's order,
            // not in the group's order, and the result stays a lazy sequence.
            return All.Where(monster =>
                monster.Id != baseId
                && System.Array.IndexOf(family, monster.Id) >= 0);
        }
        // Ids without a volcano group fall back to rift reskins: 302 gives 388 and 389, while 305,
        // which has no reskins, gives an empty sequence. No self-exclusion is needed here, because
        // a base id is never itself a rift id.
        return AbyssLooksOf(baseId);
    }

    public static NewMapMonsterData Find(int id)
    {
        // Scans All from the start and stops at the first row with this id. An unknown id returns
        // the default value of NewMapMonsterData.
        return All.FirstOrDefault(row => row.Id == id);
    }
}
