using System;
using System.Collections.Generic;
using UnityEngine;

// item-gathering nodes (mining stones, herb patches). a node is a frozen asset at a
// fixed spot on a map. stand near it (idle) and it flashes "working" as a progress
// bar fills; on success the player gets the node's item and XP, and once its yields
// are used up the node vanishes, then regrows after a while.
// chance to succeed = f(mining/herbalism level, node's threshold).
public static class GatheringNodeKinds {
    // first id of the fibre kinds built from the tailoring table; Spawns() lets them
    // spawn only when tailoring is on.
    public const int FIRST_FIBRE_ID = 37;

    // herb node that stands in while the new herbs are off - public so code that
    // withholds it from map spreads agrees on the id.
    public const int STAND_IN_HERB_ID = 2;
    // yields per depletion/refill cycle.
    public const int ORE_YIELDS = 3;
    public const int HERB_YIELDS = 1;
    // ore yields the older node visuals were drawn for (see VisualYieldLimit).
    const int LEGACY_ORE_YIELDS = 5;

    public const float ORE_ACTION_SECONDS = 3f;
    public const float ORE_REGEN_SECONDS = 120f;
    public const float HERB_ACTION_SECONDS = 1.8f;
    public const float HERB_REGEN_SECONDS = 90f;

    // chance to succeed = clamp(at_needed + (level - needed) * per_level, 0, max).
    public const double CHANCE_AT_NEEDED = 0.6;
    public const double CHANCE_PER_LEVEL = 0.0175;
    public const double CHANCE_MAX = 0.95;

    public const string FLAG = "gathering_nodes_v1";

    // ---- pace mode (flag gathering_pace_v2) -------------------------------
    public const string PACE_FLAG = "gathering_pace_v2";
    // pace mode: each grade adds a fixed step to the swing time.
    public const float ORE_SECONDS_PER_GRADE = 0.375f;
    public const float HERB_SECONDS_PER_GRADE = 0.225f;
    // how many skill levels it takes for pace XP to double.
    public const double PACE_XP_DOUBLING_LEVELS = 11d;
    // pace XP per grade, before the level factor.
    public static readonly double[] PACE_HERB_XP = { 10.38, 10.59, 11.00, 11.27, 11.56, 11.85, 12.16, 12.49, 12.82, 13.18, 13.54, 14.11, 15.05, 16.41, 18.28, 19.83, 21.56 };
    public static readonly double[] PACE_ORE_XP = { 2.78, 2.96, 3.34, 3.60, 3.87, 4.17, 4.48, 4.81, 5.16, 5.54, 5.94, 6.58, 7.74, 9.62, 12.58, 15.29, 18.62 };

    // a swing that worked pays both rewards right away.
    public struct Gain {
        public int Items;
        public double Xp;
        public bool Any { get { return Items > 0; } }
    }

    // why a swing stopped; CheckAction tests them in a fixed order.
    public enum Stop { None, NodeGone, TooFar, Moved, Afk, LevelTooLow, BagFull, Dead }
    public const float GATHER_RANGE = 1.2f;
    // anchor-based movement trip-wire (see MoveWatch).
    public const float MOVE_STOP = 0.3f;

    // tracks the farthest the player got from where the swing started.
    public struct MoveWatch {
        public float StartX;
        public float StartY;
        public float Farthest;

        public MoveWatch(float x, float y) {
            StartX = x;
            StartY = y;
            Farthest = 0f;
        }

        /// <summary>
        /// only the maximum is kept, so walking back to the start does not clear Moved.
        /// </summary>
        public void See(float x, float y) {
            float dx = x - StartX;
            float dy = y - StartY;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            if (distance > Farthest) Farthest = distance;
        }

        public bool Moved { get { return Farthest > MOVE_STOP; } }
    }

    // one herb kind per tailoring grade, placed on that grade's map.
    static GatheringNodeKind[] BuildFibres() {
        var rows = craftingRecipesDatabase.TailoringGrades;
        var kinds = new GatheringNodeKind[rows.Count];
        for (int i = 0; i < rows.Count; i++) {
            // Item1 is the map, Item2 the item, Item4 the needed level and Item5 the xp. ids run
            // from FIRST_FIBRE_ID in table order, so reordering the tailoring table renumbers the
            // fibres.
            kinds[i] = Herb(FIRST_FIBRE_ID + i, rows[i].Item2, rows[i].Item4,
                            rows[i].Item5, rows[i].Item1);
            kinds[i].Fibre = true;
        }
        return kinds;
    }

    static GatheringNodeKind[] Concat(GatheringNodeKind[] a, GatheringNodeKind[] b) {
        var all = new GatheringNodeKind[a.Length + b.Length];
        a.CopyTo(all, 0);
        b.CopyTo(all, a.Length);
        return all;
    }

    // fibre kinds follow the tailoring flag alone; among herbs the stand-in spawns only
    // while the new herbs are off, the others only while they are on.
    public static bool Spawns(GatheringNodeKind kind, bool newHerbs, bool tailoring = false) {
        return kind.Fibre ? tailoring
                          : kind.Skill != ProfessionSkill.Herbalism
                            || !((kind.Id == STAND_IN_HERB_ID) == newHerbs);
    }

    static GatheringNodeKind Ore(int id, material.material_translation item, int level, double xp, params string[] maps) {
        return new GatheringNodeKind {
            Id = id, Skill = ProfessionSkill.Mining, Item = item, NeededLevel = level,
            ChanceAtNeeded = CHANCE_AT_NEEDED, ChancePerLevel = CHANCE_PER_LEVEL,
            ChanceMax = CHANCE_MAX, XpPerSuccess = xp,
            Yields = ORE_YIELDS,
            ActionSeconds = ORE_ACTION_SECONDS, RegenSeconds = ORE_REGEN_SECONDS, Maps = maps,
            Clips = new[] { "full", "half" }, ActionClip = "hit", SpawnClip = "spawn",
            VanishClip = "vanish"
        };
    }

    static GatheringNodeKind Herb(int id, material.material_translation item, int level, double xp, params string[] maps) {
        return new GatheringNodeKind {
            Id = id, Skill = ProfessionSkill.Herbalism, Item = item, NeededLevel = level,
            ChanceAtNeeded = CHANCE_AT_NEEDED, ChancePerLevel = CHANCE_PER_LEVEL,
            ChanceMax = CHANCE_MAX, XpPerSuccess = xp,
            Yields = HERB_YIELDS,
            ActionSeconds = HERB_ACTION_SECONDS, RegenSeconds = HERB_REGEN_SECONDS, Maps = maps,
            Clips = new[] { "grown" }, ActionClip = "rustle", SpawnClip = "spawn", VanishClip = "vanish"
        };
    }

    public static GatheringNodeKind Get(int id) {
        // the map is built on first use and published only once it is complete. a repeated id
        // keeps the later kind, and an unknown id returns null.
        if (_byId == null) {
            var built = new Dictionary<int, GatheringNodeKind>();
            foreach (var kind in AllWithFibres) {
                built[kind.Id] = kind;
            }
            _byId = built;
        }
        GatheringNodeKind kind2;
        return _byId.TryGetValue(id, out kind2) ? kind2 : null;
    }

    static Dictionary<int, GatheringNodeKind> _byId;

    // yields the node's visuals count down from; ore keeps the legacy count unless round3.
    public static int VisualYieldLimit(GatheringNodeKind kind, bool round3) {
        return round3 || kind.Skill != ProfessionSkill.Mining ? kind.Yields : LEGACY_ORE_YIELDS;
    }

    // the resting clip: the second clip once at most half the yields are left.
    public static string StillClip(GatheringNodeKind kind, int yieldsLeft, int? fullYields = null) {
        if (kind == null || kind.Clips == null || kind.Clips.Length == 0) return null;
        // with 3 ore yields, 1 left gives 2 <= 3 and shows "half", while 2 left gives 4 > 3 and
        // shows "full". passing the legacy 5 as fullYields makes 2 left show "half".
        if (kind.Clips.Length > 1 && yieldsLeft * 2 <= (fullYields ?? kind.Yields)) return kind.Clips[1];
        return kind.Clips[0];
    }

    // a kind without maps lives everywhere; otherwise the scene name must start with one of them.
    public static bool LivesOn(GatheringNodeKind kind, string scene) {
        if (kind == null || string.IsNullOrEmpty(scene)) return false;
        if (kind.Maps == null || kind.Maps.Length == 0) return true;
        foreach (var map in kind.Maps) {
            // empty map entries are skipped because StartsWith("") would match every scene. the
            // match is a plain prefix, so "7_S1" also matches any scene name that merely begins
            // with it.
            if (!string.IsNullOrEmpty(map) && scene.StartsWith(map, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// ids must stay unique across All and Fibres, because Get keeps only one kind per id. fibres
    /// start at FIRST_FIBRE_ID, above the highest id here.
    /// </summary>
    public static readonly GatheringNodeKind[] All = new[] {
        Ore(1, material.material_translation.t_ore, 1, 2, "7_S1", "21_v2_new_rynthia"),
        Ore(3, material.material_translation.i_ore, 2, 3, "6_newbie_cave", "7_S1"),
        Ore(5, material.material_translation.tita_ore, 8, 4, "7_S1"),
        Ore(7, material.material_translation.copper_ore, 10, 5, "6_newbie_cave", "7_S1"),
        Ore(9, material.material_translation.chromium_ore, 12, 7, "9_windmill", "7_S1"),
        Ore(11, material.material_translation.gold_nugg, 14, 8, "3_cave_passage", "7_S1"),
        Ore(13, material.material_translation.granite_rock, 16, 10, "2_big_laby_cave", "7_S1"),
        Ore(15, material.material_translation.manganese_ore, 18, 12, "5_desert_dungeon", "7_S1"),
        Ore(17, material.material_translation.silver_ore, 20, 15, "19_obs"),
        Ore(19, material.material_translation.cobalt_ore, 22, 18, "8_snow_labyrinth_novendors"),
        Ore(21, material.material_translation.andes_rock, 24, 24, "21_v2_new_rynthia"),
        Ore(23, material.material_translation.anc_ore, 28, 44, "22_v2_new_rynth_cave1", "21_v2_new_rynthia"),
        Ore(25, material.material_translation.runite_ore, 36, 123, "23_v2_new_rynth_cave2", "21_v2_new_rynthia"),
        Ore(27, material.material_translation.m_ore, 48, 510, "24_v2_new_rynth_cave3"),
        Ore(29, material.material_translation.drag_ore, 64, 1752, "volcano_open_world"),
        Ore(31, material.material_translation.turq_ore, 74, 4717, "cemetery_open_world"),
        Ore(33, material.material_translation.lalaz_ore, 84, 18020, "abyss_open_world"),
        Herb(2, material.material_translation.corrosive_herbs, 1, 3, "7_S1"),
        Herb(36, material.material_translation.marigold, 1, 3, "7_S1"),
        Herb(4, material.material_translation.sea_holly, 2, 5, "6_newbie_cave", "7_S1"),
        Herb(6, material.material_translation.cornflower, 8, 7, "7_S1"),
        Herb(8, material.material_translation.nightshade, 10, 8, "6_newbie_cave", "7_S1"),
        Herb(10, material.material_translation.yarrow, 12, 10, "9_windmill", "7_S1"),
        Herb(12, material.material_translation.moonflower, 14, 12, "3_cave_passage", "7_S1"),
        Herb(14, material.material_translation.cave_moss, 16, 15, "2_big_laby_cave", "7_S1"),
        Herb(16, material.material_translation.desert_aloe, 18, 18, "5_desert_dungeon", "7_S1"),
        Herb(18, material.material_translation.fire_lily, 20, 22, "19_obs"),
        Herb(20, material.material_translation.snow_crocus, 22, 27, "8_snow_labyrinth_novendors"),
        Herb(22, material.material_translation.winterberry, 24, 37, "21_v2_new_rynthia"),
        Herb(24, material.material_translation.mountain_arnica, 28, 68, "22_v2_new_rynth_cave1", "21_v2_new_rynthia"),
        Herb(26, material.material_translation.frost_lichen, 36, 188, "23_v2_new_rynth_cave2", "21_v2_new_rynthia"),
        Herb(28, material.material_translation.glowcap, 48, 787, "24_v2_new_rynth_cave3"),
        Herb(30, material.material_translation.fireweed, 64, 2680, "volcano_open_world"),
        Herb(32, material.material_translation.wolfsbane, 74, 7214, "cemetery_open_world"),
        Herb(34, material.material_translation.bleeding_heart, 84, 27804, "abyss_open_world"),
    };

    // tailoring fibres: one herb node per source grade.
    public static readonly GatheringNodeKind[] Fibres = BuildFibres();

    /// <summary>
    /// static initializers run in textual order, so All and Fibres must stay declared above this
    /// line or Concat receives null.
    /// </summary>
    public static readonly GatheringNodeKind[] AllWithFibres = Concat(All, Fibres);

    // a kind's grade = how many distinct lower needed levels its skill has.
    public static int Grade(GatheringNodeKind kind) {
        return GradesBelow(kind.Skill, kind.NeededLevel);
    }

    /// <summary>
    /// only All is counted, so fibres never shift grades. each skill has 17 distinct levels here,
    /// which give grades 0..16, one per pace table entry. the two level-1 herbs share grade 0.
    /// </summary>
    static int GradesBelow(ProfessionSkill skill, int level) {
        var below = new HashSet<int>();
        foreach (var kind in All) {
            if (kind.Skill == skill && kind.NeededLevel < level) below.Add(kind.NeededLevel);
        }
        return below.Count;
    }

    // base action time = cheap floor + one fixed step per grade.
    public static float ActionSeconds(GatheringNodeKind kind, bool pace) {
        // ore at level 8 is grade 2, so it takes 3 + 2 * 0.375 = 3.75 s. a level-84 herb is grade
        // 16, so it takes 1.8 + 16 * 0.225 = 5.4 s.
        return pace ? kind.ActionSeconds + Grade(kind) * (kind.Skill == ProfessionSkill.Mining
            ? ORE_SECONDS_PER_GRADE : HERB_SECONDS_PER_GRADE)
        : kind.ActionSeconds;
    }

    public static double XpPerSuccess(GatheringNodeKind kind, bool pace, int skillLevel) {
        if (!pace) return kind.XpPerSuccess;
        var paceTable = kind.Skill == ProfessionSkill.Mining ? PACE_ORE_XP : PACE_HERB_XP;
        // level 12 gives 2^(11/11) = 2. levels of 1 or below give a factor of 1.
        var factor = Math.Pow(2.0, (Math.Max(skillLevel, 1) - 1) / PACE_XP_DOUBLING_LEVELS);
        var rank = Grade(kind);
        // this is the index of the highest grade whose needed level is at or below skillLevel. at
        // level 0 it is still 0.
        var firstReachable = Math.Max(GradesBelow(kind.Skill, skillLevel + 1) - 1, 0);
        // rounded values step by at least one per grade away from the highest reachable grade.
        var previous = Math.Floor(paceTable[firstReachable] * factor + 0.5);
        for (var g = firstReachable + 1; g <= rank; g++) {
            previous = Math.Max(previous + 1, Math.Floor(paceTable[g] * factor + 0.5));
        }
        // grades below the reachable one step down by at least one, which can fall under 1. the
        // final Max keeps every success worth at least 1 xp.
        for (var g = firstReachable - 1; g >= rank; g--) {
            previous = Math.Min(previous - 1, Math.Floor(paceTable[g] * factor + 0.5));
        }
        return Math.Max(1, previous);
    }

    // one depletion ledger per spawnable rarity on a map. `target` is the seed count of
    // that rarity - the nodes that exist cold - and `regenSeconds` that rarity's cycle
    // length. a depleted node comes back after a randomly scaled regen time.
    public sealed class MapLedger {
        public const float MinRespawnFactor = 0.7f;
        public const float MaxRespawnFactor = 1.3f;

        public readonly int Target;
        public readonly float RegenSeconds;
        public int Living;
        readonly List<(float due, Vector2 former)> pending = new List<(float due, Vector2 former)>();

        public MapLedger(int target, float regenSeconds) {
            Target = Math.Max(0, target);
            RegenSeconds = regenSeconds;
        }

        public int Waiting { get { return pending.Count; } }

        public void OnDepleted(float now, Vector2 former, float roll) {
            // Living never drops below zero, even if depletions are reported without a matching
            // spawn.
            if (Living > 0) Living--;
            // roll 0..1 maps to 0.7..1.3 times the regen time. a 120 s ore cycle therefore returns
            // after 84 to 156 s.
            float factor = MinRespawnFactor + (MaxRespawnFactor - MinRespawnFactor) * roll;
            pending.Add((now + RegenSeconds * factor, former));
        }

        // true when a node may spawn now; index/former name the due respawn it replaces,
        // or stay -1/null while the map is still below its target.
        public bool TryGetNext(float now, out int index, out Vector2? former) {
            index = -1;
            former = null;
            // pending respawns count toward the target, so a depleted node is not replaced by a
            // fresh spawn before its due time. with target 5, 3 living and 2 pending, a spawn must
            // wait for a due entry.
            if (Living + pending.Count < Target) return true;
            for (int i = 0; i < pending.Count; i++) {
                // the earliest due entry wins, and on a tie the lower index is kept.
                if (pending[i].due <= now && (index < 0 || pending[i].due < pending[index].due)) {
                    index = i;
                }
            }
            if (index < 0) return false;
            former = pending[index].former;
            return true;
        }

        /// <summary>
        /// pass the index from the latest TryGetNext, before any other removal shifts the list.
        /// appends from OnDepleted leave it valid. -1 only adds to Living.
        /// </summary>
        public void Spawned(int index) {
            if (index >= 0) pending.RemoveAt(index);
            Living++;
        }

        public void Reset() {
            Living = 0;
            pending.Clear();
        }
    }

    public const float CLEAR_RADIUS = 0.35f;
    public const float MIN_NODE_GAP = 4f;
    public const float MIN_SPAWN_GAP = 1.5f;
    public const float MIN_PORTAL_GAP = 3f;
    public const int SPOT_TRIES = 40;

    // what a placement probe reports about a candidate spot; IsLegalSpot decides from it.
    public struct SpotProbe {
        public bool Walkable;
        public bool Wall;
        public bool Hazard;
        public bool SafeArea;
        public bool BossRoom;
        public float NearestNode;    // world units to the nearest placed node
        public float NearestSpawn;   // world units to the nearest spawn point
        public float NearestPortal;  // world units to the nearest portal
    }

    public static bool IsLegalSpot(SpotProbe p) {
        // the gaps are inclusive: a spot exactly MIN_NODE_GAP from another node is allowed.
        return p.Walkable && !p.Wall && !p.Hazard && !p.SafeArea && !p.BossRoom
            && p.NearestNode >= MIN_NODE_GAP
            && p.NearestSpawn >= MIN_SPAWN_GAP
            && p.NearestPortal >= MIN_PORTAL_GAP;
    }

    public static bool HasRoom(int freeBagSlots, int pouchAccepts) {
        return freeBagSlots > 0 && pouchAccepts > 0;
    }

    public static Stop CheckAction(bool nodeAlive, float distance, float moved,
                                   bool afk, bool meetsLevel, bool bagRoom, bool alive) {
        // the order decides which reason is shown. a player who walked off reports Moved rather
        // than TooFar, and a dead player always reports Dead.
        if (!alive) return Stop.Dead;
        if (!nodeAlive) return Stop.NodeGone;
        if (moved > MOVE_STOP) return Stop.Moved;
        if (distance > GATHER_RANGE) return Stop.TooFar;
        if (afk) return Stop.Afk;
        if (!meetsLevel) return Stop.LevelTooLow;
        if (!bagRoom) return Stop.BagFull;
        return Stop.None;
    }

    public static Gain ResolveAction(GatheringNodeKind kind, bool success, ref int yieldsLeft,
                                     bool pace = false, int skillLevel = 1) {
        // a failed swing or an empty node costs no yield and pays nothing, so yieldsLeft never
        // goes below zero here.
        if (kind == null || !success || yieldsLeft <= 0) return default(Gain);
        yieldsLeft -= 1;
        return new Gain { Items = 1, Xp = XpPerSuccess(kind, pace, skillLevel) };
    }
}
