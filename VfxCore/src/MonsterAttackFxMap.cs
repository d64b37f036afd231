/*
 * Holds a static table of attack effects, one entry per monster id and attack clip, along with
 * helpers that use it. Each entry has two six-value int arrays and one or more effect parts.
 * TryGet builds a dictionary over the table on first use, and Has and PickClip read through it, so
 * the table is indexed once per process and never rebuilt. ElementRow gives a part's base row,
 * which EffectRow then shifts by facing. PointPx turns a six-value array and a facing into a pixel
 * offset, Release decides each step whether a pending effect fires, waits or drops, and
 * PlaysTargetPart filters strike parts on melee critical hits.
 */
using System.Collections.Generic;

/// <summary>
/// Attack FX data per monster and attack clip, with lookup and picking helpers.
/// </summary>
public static class MonsterAttackFxMap
{
    /// <summary>
    /// Inclusive limit used by PickClip: a distance of exactly 1.0 still counts as close range and
    /// 1.01 does not. Only outside this range does the Close flag steer the choice of clip.
    /// </summary>
    public const float CLOSE_RANGE_UNITS = 1.0f;

    public const int TIER_ROWS = 6;

    /// <summary>
    /// The lookup index is built from the MobId and Clip of these entries, so order matters only
    /// for duplicates: a later entry with the same monster id and clip silently replaces the
    /// earlier one. Entries are grouped by monster id with Attack1 before Attack2, and ids need not
    /// be contiguous, as the jump from 31 to 60 shows. The array is readonly but its slots are not,
    /// and a slot replaced after the first TryGet call is not seen by lookups because the index is
    /// never rebuilt.
    /// </summary>
    public static readonly MonsterAttackFx[] ALL = new MonsterAttackFx[]
    {
        new MonsterAttackFx(1, MonsterAttackClip.Attack1, 3, 6, false,
            new [] {0, 3, 11, 9, 0, 17},
            new [] {0, -2, 12, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_spit", 0, true, false, 0), }),
        new MonsterAttackFx(1, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {0, 4, 16, 5, 0, 6},
            new [] {0, -2, 17, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Front, "en_slam", 0, false, false, 0), }),

        new MonsterAttackFx(2, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {-1, 3, 17, 9, 1, 21},
            new [] {-1, -2, 18, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(2, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {-1, -2, 15, 0, 1, 4},
            new [] {-1, -2, 15, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Point, "en_slam", 0, false, false, 0), }),

        new MonsterAttackFx(3, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {0, 14, 18, 15, 0, 29},
            new [] {0, -2, 19, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 4, false, false, 0), }),
        new MonsterAttackFx(3, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {0, 14, 21, 18, 0, 28},
            new [] {0, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),

        new MonsterAttackFx(4, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {-2, 4, 19, 9, 0, 22},
            new [] {-2, -2, 20, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(4, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {-2, 8, 13, 17, 1, 27},
            new [] {-2, -2, 14, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_spit", 0, true, false, 0), }),

        new MonsterAttackFx(5, MonsterAttackClip.Attack1, 3, 6, false,
            new [] {0, 2, 19, 10, 0, 19},
            new [] {0, -2, 20, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(5, MonsterAttackClip.Attack2, 5, 8, false,
            new [] {0, 2, 21, 10, 0, 19},
            new [] {0, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 4, false, false, 0), }),

        new MonsterAttackFx(6, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {0, 8, 15, 14, 0, 24},
            new [] {0, -2, 16, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(6, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {0, 12, 7, 13, 0, 18},
            new [] {0, -2, 8, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(7, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {0, 20, 1, 20, 0, 20},
            new [] {0, -2, 7, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_spores", 0, true, false, 0), }),
        new MonsterAttackFx(7, MonsterAttackClip.Attack2, 2, 8, true,
            new [] {0, 11, 7, 12, 0, 16},
            new [] {0, -2, 8, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Feet, "en_spores@ring", 0, true, false, 0),
                new MonsterFxPart(MonsterFxPlace.Target, "en_spores_hit", 0, true, false, 240), }),

        new MonsterAttackFx(8, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {0, 6, 21, 13, 0, 21},
            new [] {0, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),
        new MonsterAttackFx(8, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {0, -2, 14, 0, -1, 4},
            new [] {0, -2, 14, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Point, "en_slam", 0, false, false, 0), }),

        new MonsterAttackFx(9, MonsterAttackClip.Attack1, 5, 8, false,
            new [] {0, 12, 22, 13, 0, 17},
            new [] {0, -2, 23, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(9, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {0, 13, 18, 14, 0, 19},
            new [] {0, -2, 19, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(10, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {1, 12, 20, 25, -3, 35},
            new [] {0, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 0, false, false, 0), }),
        new MonsterAttackFx(10, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {0, 14, 22, 17, 0, 32},
            new [] {0, -2, 23, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 1, false, false, 0), }),

        new MonsterAttackFx(11, MonsterAttackClip.Attack1, 2, 8, false,
            new [] {0, 17, 9, 24, -1, 9},
            new [] {0, -2, 10, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_bolt", 0, true, false, 0), }),
        new MonsterAttackFx(11, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {-1, 14, 16, 15, -4, 28},
            new [] {-1, -2, 17, 0, -4, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 3, false, false, 0), }),

        new MonsterAttackFx(12, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {0, 7, 18, 10, 0, 15},
            new [] {0, -2, 19, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 3, false, false, 0), }),
        new MonsterAttackFx(12, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {-1, 10, 9, 10, -1, 13},
            new [] {-1, -2, 10, 0, -1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Feet, "en_ink", 0, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(13, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {0, 22, 14, 18, 1, 26},
            new [] {0, -2, 15, 0, 2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_bolt", 0, true, false, 0), }),
        new MonsterAttackFx(13, MonsterAttackClip.Attack2, 2, 8, false,
            new [] {0, 12, 13, 13, 0, 23},
            new [] {0, -2, 14, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_eruption", 0, true, false, 200), }),

        new MonsterAttackFx(14, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {-8, 3, 20, 14, -1, 20},
            new [] {-2, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_bolt", 0, true, false, 0), }),
        new MonsterAttackFx(14, MonsterAttackClip.Attack2, 2, 8, false,
            new [] {1, 14, 13, 18, 1, 25},
            new [] {1, -2, 14, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Point, "en_bolt", 0, true, false, 0),
                new MonsterFxPart(MonsterFxPlace.Target, "en_eruption", 0, true, false, 200), }),

        new MonsterAttackFx(15, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {-9, 3, 20, 14, -1, 20},
            new [] {-2, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_bolt", 0, true, false, 0), }),
        new MonsterAttackFx(15, MonsterAttackClip.Attack2, 2, 8, false,
            new [] {1, 15, 12, 18, 1, 25},
            new [] {1, -2, 13, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Point, "en_bolt", 0, true, false, 0),
                new MonsterFxPart(MonsterFxPlace.Target, "en_eruption", 0, true, false, 200), }),

        new MonsterAttackFx(16, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {0, 5, 18, 9, -1, 23},
            new [] {1, -2, 19, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 1, false, false, 0), }),
        new MonsterAttackFx(16, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {1, 8, 16, 10, 0, 20},
            new [] {1, -2, 17, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),

        new MonsterAttackFx(17, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {2, 9, 20, 10, 0, 19},
            new [] {2, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(17, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {1, 3, 20, 10, -1, 20},
            new [] {2, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_breath", 0, true, true, 0), }),

        new MonsterAttackFx(18, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {0, -1, 20, 10, -1, 20},
            new [] {0, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 1, false, false, 0), }),
        new MonsterAttackFx(18, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {0, 5, 20, 10, 0, 18},
            new [] {0, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 2, false, false, 0), }),

        new MonsterAttackFx(19, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {0, 9, 17, 11, 0, 18},
            new [] {0, -2, 18, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(19, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {0, 11, 16, 14, 0, 20},
            new [] {0, -2, 17, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 1, false, false, 0), }),

        new MonsterAttackFx(20, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {1, 23, 24, 26, 2, 40},
            new [] {1, -2, 25, 0, 2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "mon_proj_physical", 0, false, false, 0), }),
        new MonsterAttackFx(20, MonsterAttackClip.Attack2, 1, 8, false,
            new [] {2, 24, 18, 27, 0, 35},
            new [] {2, -2, 19, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_eruption", 6, false, false, 200), }),

        new MonsterAttackFx(21, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {1, 17, 25, 18, -1, 28},
            new [] {1, -2, 26, 0, -1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),
        new MonsterAttackFx(21, MonsterAttackClip.Attack2, 6, 8, false,
            new [] {1, -2, 31, 0, 1, 4},
            new [] {1, -2, 31, 0, 2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Point, "en_slam", 1, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(22, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {1, 10, 13, 11, 1, 18},
            new [] {1, -2, 14, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 2, false, false, 0), }),
        new MonsterAttackFx(22, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {1, 11, 11, 11, 1, 21},
            new [] {1, -2, 12, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 4, false, false, 0), }),

        new MonsterAttackFx(23, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {2, 14, 22, 19, 0, 26},
            new [] {2, -2, 23, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "mon_proj_physical", 0, false, false, 0), }),
        new MonsterAttackFx(23, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {-1, -2, 18, 0, 0, 4},
            new [] {0, -2, 18, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Point, "en_slam", 1, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(24, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {2, 2, 35, 1, 5, 29},
            new [] {2, -2, 36, 0, 2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 2, false, false, 0), }),
        new MonsterAttackFx(24, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {-9, 12, 35, 19, 7, 33},
            new [] {-9, -2, 36, 0, 7, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),

        new MonsterAttackFx(25, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {2, 8, 35, 15, 0, 31},
            new [] {2, -2, 36, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),
        new MonsterAttackFx(25, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {-8, 13, 34, 19, 4, 33},
            new [] {-8, -2, 35, 0, 4, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),

        new MonsterAttackFx(26, MonsterAttackClip.Attack1, 5, 8, false,
            new[] {-4, 28, 21, 37, 6, 45},
            new[] {0, -2, 22, 0, 0, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Shot, "en_bolt", 0, true, false, 0), }),
        new MonsterAttackFx(26, MonsterAttackClip.Attack2, 4, 8, false,
            new[] {-6, 19, 23, 20, 0, 31},
            new[] {-6, -2, 24, 0, 0, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "en_eruption", 0, true, false, 200), }),

        new MonsterAttackFx(27, MonsterAttackClip.Attack1, 4, 8, false,
            new[] {2, 10, 28, 12, 0, 25},
            new[] {2, -2, 29, 0, 0, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),
        new MonsterAttackFx(27, MonsterAttackClip.Attack2, 4, 8, false,
            new[] {1, 10, 27, 12, 1, 26},
            new[] {1, -2, 28, 0, 1, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),

        new MonsterAttackFx(28, MonsterAttackClip.Attack1, 4, 8, true,
            new[] {0, 12, 19, 19, 0, 30},
            new[] {0, -2, 20, 0, 0, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(28, MonsterAttackClip.Attack2, 2, 8, false,
            new[] {0, 21, 8, 21, 0, 30},
            new[] {0, -2, 15, 0, 0, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Beam, "en_beam", 0, false, false, 0), }),

        new MonsterAttackFx(29, MonsterAttackClip.Attack1, 4, 8, false,
            new[] {0, 9, 15, 14, 0, 22},
            new[] {0, -2, 16, 0, 0, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(29, MonsterAttackClip.Attack2, 4, 8, false,
            new[] {-1, 9, 18, 14, -1, 22},
            new[] {-1, -2, 19, 0, -1, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(30, MonsterAttackClip.Attack1, 5, 8, false,
            new[] {-4, 28, 21, 37, 6, 45},
            new[] {0, -2, 22, 0, 0, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Shot, "en_bolt", 0, true, false, 0), }),
        new MonsterAttackFx(30, MonsterAttackClip.Attack2, 4, 8, false,
            new[] {-6, 19, 23, 20, 0, 31},
            new[] {-6, -2, 24, 0, 0, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "en_eruption", 0, true, false, 200), }),
        new MonsterAttackFx(31, MonsterAttackClip.Attack1, 4, 8, false,
            new[] {14, 12, 27, 14, -8, 20},
            new[] {14, -2, 28, 0, -8, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),
        new MonsterAttackFx(31, MonsterAttackClip.Attack2, 4, 8, false,
            new[] {1, 12, 34, 14, 2, 20},
            new[] {1, -2, 35, 0, 2, 4},
            new[] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),

        new MonsterAttackFx(60, MonsterAttackClip.Attack1, 2, 8, false,
            new [] {0, 16, 20, 17, 0, 23},
            new [] {0, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 3, false, false, 0), }),
        new MonsterAttackFx(60, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {0, 9, 19, 11, 0, 19},
            new [] {0, -2, 20, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(61, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {8, 13, 17, 22, -1, 27},
            new [] {4, -2, 18, 0, -2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 0, false, false, 0), }),
        new MonsterAttackFx(61, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {-4, 14, 17, 16, 4, 23},
            new [] {-4, -2, 18, 0, 4, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(62, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {-2, -2, 21, 9, 1, 19},
            new [] {0, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 3, false, false, 0), }),
        new MonsterAttackFx(62, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {0, 0, 20, 10, 0, 22},
            new [] {0, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(63, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {3, 18, 20, 15, 1, 32},
            new [] {4, -2, 21, 0, -4, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 0, false, false, 0), }),
        new MonsterAttackFx(63, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {1, 13, 21, 17, 1, 28},
            new [] {1, -2, 22, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 3, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Front, "en_slam", 0, false, false, 0), }),

        new MonsterAttackFx(64, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {0, 6, 19, 11, 0, 21},
            new [] {0, -2, 20, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(64, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {0, 5, 19, 9, 0, 22},
            new [] {0, -2, 20, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(65, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {-2, 7, 21, 11, 0, 22},
            new [] {-2, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 2, false, false, 0), }),
        new MonsterAttackFx(65, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {-2, 4, 21, 8, 0, 20},
            new [] {-2, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(66, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {0, 7, 22, 8, 0, 19},
            new [] {0, -2, 23, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 2, false, false, 0), }),
        new MonsterAttackFx(66, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {0, 7, 19, 6, 0, 17},
            new [] {0, -2, 20, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(67, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {-2, 7, 21, 11, 0, 22},
            new [] {-2, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 2, false, false, 0), }),
        new MonsterAttackFx(67, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {-2, 4, 21, 8, 0, 20},
            new [] {-2, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(68, MonsterAttackClip.Attack1, 4, 8, true,
            new [] {0, 7, 21, 12, 0, 21},
            new [] {0, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(68, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {0, 2, 20, 11, 0, 23},
            new [] {0, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_breath", 0, true, true, 0), }),

        new MonsterAttackFx(69, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {1, 1, 21, 7, 0, 23},
            new [] {0, -2, 22, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 5, false, false, 0), }),
        new MonsterAttackFx(69, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {0, 2, 20, 11, 0, 23},
            new [] {0, -2, 21, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_breath", 0, true, true, 0), }),

        new MonsterAttackFx(70, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {-2, 10, 22, 8, 1, 20},
            new [] {0, -2, 23, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_lob", 4, false, false, 0), }),
        new MonsterAttackFx(70, MonsterAttackClip.Attack2, 4, 8, true,
            new [] {-2, 3, 24, 8, 2, 30},
            new [] {-2, -2, 25, 0, 2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Front, "en_slam", 0, false, false, 0), }),

        new MonsterAttackFx(71, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {-2, 16, 22, 18, 2, 33},
            new [] {-2, -2, 23, 0, 2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),
        new MonsterAttackFx(71, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {1, 4, 20, 10, -1, 39},
            new [] {-2, -2, 25, 0, 2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Point, "en_slam", 0, false, false, 0),
                new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 5, false, false, 0), }),

        new MonsterAttackFx(72, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {4, 9, 23, 21, -4, 41},
            new [] {-2, -2, 32, 0, 2, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Point, "en_spit@streak", 0, true, false, 0),
                new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 4, false, false, 0), }),
        new MonsterAttackFx(72, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {0, 22, 14, 28, 0, 39},
            new [] {0, -2, 23, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_spit", 0, true, false, 0), }),

        new MonsterAttackFx(73, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {0, 7, 22, 12, 0, 22},
            new [] {0, -2, 23, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(73, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {0, 4, 14, 13, 0, 31},
            new [] {0, -2, 15, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_spit", 0, true, false, 0), }),

        new MonsterAttackFx(74, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {0, 7, 22, 12, 0, 22},
            new [] {0, -2, 23, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 0, false, false, 0), }),
        new MonsterAttackFx(74, MonsterAttackClip.Attack2, 3, 8, false,
            new [] {0, 4, 14, 13, 0, 31},
            new [] {0, -2, 15, 0, 0, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Shot, "en_spit", 0, true, false, 0), }),

        new MonsterAttackFx(75, MonsterAttackClip.Attack1, 4, 8, false,
            new [] {-4, 14, 23, 18, 4, 31},
            new [] {-4, -2, 24, 0, 4, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),
        new MonsterAttackFx(75, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {-4, 13, 23, 18, 1, 32},
            new [] {-4, -2, 24, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "hit_physical", 0, false, false, 0), }),

        new MonsterAttackFx(76, MonsterAttackClip.Attack1, 3, 8, false,
            new [] {-5, 14, 18, 18, 4, 28},
            new [] {-5, -2, 19, 0, 4, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 1, false, false, 0), }),
        new MonsterAttackFx(76, MonsterAttackClip.Attack2, 4, 8, false,
            new [] {-4, 14, 18, 18, 1, 28},
            new [] {-4, -2, 19, 0, 1, 4},
            new [] { new MonsterFxPart(MonsterFxPlace.Target, "en_strike", 1, false, false, 0), }),
    };

    /// <summary>
    /// Lazy index from Key values to table entries. It is null until the first TryGet call, then
    /// filled once and kept for the life of the process.
    /// </summary>
    static Dictionary<int, MonsterAttackFx> byKey;

    /// <summary>
    /// Packs a monster id and clip into one int by giving each monster four slots; for monster 7
    /// the key is 28 plus the clip's integer value. Keys stay distinct only while clip values fall
    /// within 0..3, since a larger value would land in the next monster's slots, and very large ids
    /// overflow the int arithmetic.
    /// </summary>
    static int Key(int mobId, MonsterAttackClip clip)
    {
        return mobId * 4 + (int)clip;
    }

    /// <summary>
    /// Looks up the entry for a monster and clip. It returns false with fx left at its default when
    /// nothing matches, as for monster 40 or any other id not in the table.
    /// </summary>
    public static bool TryGet(int mobId, MonsterAttackClip clip, out MonsterAttackFx fx)
    {
        // The first call builds the index, and later calls go straight to the lookup.
        if (byKey == null)
        {
            // The dictionary is filled in a local and published only at the end, so byKey is never
            // seen half built. Two threads racing on the first call may each build a full copy,
            // and the last assignment wins.
            var d = new Dictionary<int, MonsterAttackFx>(ALL.Length);
            foreach (var x in ALL)
            {
                // The indexer assignment overwrites rather than throwing, so a duplicate monster
                // id and clip keeps the last entry in ALL.
                d[Key(x.MobId, x.Clip)] = x;
            }
            byKey = d;
        }
        // Uses the same Key packing as the build, so a lookup matches only an entry whose MobId
        // and Clip both agree.
        return byKey.TryGetValue(Key(mobId, clip), out fx);
    }

    /// <summary>
    /// True when the table has an entry for either clip of the monster; a monster with only an
    /// Attack2 entry still counts.
    /// </summary>
    public static bool Has(int mobId)
    {
        MonsterAttackFx x;
        // Short-circuit evaluation runs the Attack2 lookup only when Attack1 is missing, and x is
        // discarded either way.
        return TryGet(mobId, MonsterAttackClip.Attack1, out x)
            || TryGet(mobId, MonsterAttackClip.Attack2, out x);
    }

    /// <summary>
    /// Picks the attack clip to play. Out of close range a clip marked Close is avoided when only
    /// one of the two is; otherwise the choice is random.
    /// </summary>
    public static MonsterAttackClip? PickClip(int mobId, float distance, bool hasAttack1, bool hasAttack2, float random01)
    {
        // The has flags come from the caller and decide which clips are available; the table only
        // breaks ties when both exist.
        if (!hasAttack1 && !hasAttack2)
        {
            // Null tells the caller that no attack clip can play at all.
            return null;
        }
        // With one clip available it is returned directly, without reading the table or the
        // distance, so a monster absent from the table still gets a clip.
        if (!hasAttack1)
        {
            return MonsterAttackClip.Attack2;
        }
        if (!hasAttack2)
        {
            return MonsterAttackClip.Attack1;
        }
        // Inclusive comparison with CLOSE_RANGE_UNITS, so zero and negative distances also count
        // as close.
        bool inClose = distance <= CLOSE_RANGE_UNITS;
        MonsterAttackFx fx1;
        // A clip without a table entry counts as not close. For an unknown monster both flags are
        // false, and the choice falls to the random branch.
        bool close1 = TryGet(mobId, MonsterAttackClip.Attack1, out fx1) && fx1.Close;
        MonsterAttackFx fx2;
        bool close2 = TryGet(mobId, MonsterAttackClip.Attack2, out fx2) && fx2.Close;
        // Out of range with exactly one clip flagged Close, the other clip is forced: at distance
        // 3.0 with only Attack1 close, Attack2 plays. In range, or when both or neither clips are
        // close, this branch is skipped.
        if (!inClose && close1 != close2)
        {
            return close1 ? MonsterAttackClip.Attack2 : MonsterAttackClip.Attack1;
        }
        // Even split on the caller's random value, expected in 0..1: 0.49 gives Attack1, while
        // exactly 0.5 and anything above gives Attack2.
        return random01 < 0.5f ? MonsterAttackClip.Attack1 : MonsterAttackClip.Attack2;
    }

    /// <summary>
    /// Element row of a part: tiered parts add their row to the band element's spawn row,
    /// others use their own row.
    /// </summary>
    public static int ElementRow(in MonsterFxPart part, int bandElement, bool mix)
    {
        // A tiered part uses Row as an offset from the row VfxRows.Spawn returns for the band
        // element and mix flag; if Spawn returned 12, a tiered part with Row 5 gets 17. An
        // untiered part ignores both arguments and returns Row as is, so 5 stays 5.
        return part.Tier
            ? VfxRows.Spawn(bandElement, mix) + part.Row
            : part.Row;
    }

    /// <summary>
    /// Effect row for a facing: facing parts shift the element row by the clamped facing side
    /// (0..3) times six rows; other parts keep the element row.
    /// </summary>
    public static int EffectRow(in MonsterFxPart part, int elementRow, int facing)
    {
        // A part without Facing keeps one row for every direction, and the facing value is not
        // even clamped.
        if (!part.Facing)
        {
            return elementRow;
        }
        // Clamps facing into 0..3: -1 becomes 0, 7 becomes 3, and 2 stays 2.
        int side = facing < 0 ? 0 : facing >= 4 ? 3 : facing;
        // Each side owns a block of six rows. An element row of 17 at side 2 gives 2*6+17 = 29,
        // and side 0 leaves the row unchanged.
        return side * 6 + elementRow;
    }

    /// <summary>
    /// Pixel offset for a facing: 0 -> (p0,p1), 1 -> (-p2,p3), 3 -> (p4,p5), otherwise (p2,p3);
    /// (0,0) when fewer than six values are given.
    /// </summary>
    public static (int x, int y) PointPx(int[] points, int facing)
    {
        // Guards against a missing or short array so the indexing below never goes out of bounds;
        // any values beyond the sixth are ignored.
        if (points == null || points.Length < 6)
        {
            return (0, 0);
        }
        // Facing 0 takes the first pair unchanged, giving (0, 3) for the array {0, 3, 11, 9, 0,
        // 17}.
        if (facing == 0)
        {
            return (points[0], points[1]);
        }
        if (facing == 1)
        {
            // Facing 1 reuses the third and fourth values but negates x, mirroring the facing 2
            // offset; for {0, 3, 11, 9, 0, 17} it gives (-11, 9).
            return (-points[2], points[3]);
        }
        if (facing == 3)
        {
            return (points[4], points[5]);
        }
        // Facing 2 falls through to here along with any value other than 0, 1 and 3, including
        // negatives, and uses the third and fourth values. The same array gives (11, 9) here,
        // while facing 3 above gives (0, 17).
        return (points[2], points[3]);
    }

    /// <summary>
    /// Release step: drops when the body is gone or dead, fires once the shown clip differs from
    /// the waiting clip or the release frame is reached, otherwise waits until timed out.
    /// </summary>
    public static MonsterReleaseStep Release(bool bodyGone, bool dead, int waitClip, int shownClip,
        int shownFrame, int releaseFrame, bool timedOut = false)
    {
        // Checked first, so a gone or dead body drops the effect even when the release frame has
        // already been reached.
        if (bodyGone || dead)
        {
            return MonsterReleaseStep.Drop;
        }
        // Either condition fires: the shown clip is no longer the one being waited on, or the
        // frame has reached releaseFrame, inclusively. With waitClip 2, shownClip 2 and
        // releaseFrame 8, frame 8 fires, while a switch to shownClip 3 fires at any frame.
        if (waitClip != shownClip || shownFrame >= releaseFrame)
        {
            return MonsterReleaseStep.Fire;
        }
        // The timeout matters only while still waiting. With waitClip 2, shownClip 2, frame 5 and
        // release 8 the result is Wait, or Drop once timedOut is true. A caller that omits
        // timedOut never gets a timeout drop from this branch.
        return timedOut ? MonsterReleaseStep.Drop : MonsterReleaseStep.Wait;
    }

    /// <summary>
    /// A melee critical hit skips strike parts on the target; all other parts always play.
    /// </summary>
    public static bool PlaysTargetPart(string id, bool melee, bool crit)
    {
        // False only when the hit is both melee and critical and the id is a strike id. So
        // "en_strike" is skipped on a melee crit but plays on a ranged crit or a melee non-crit,
        // and "en_eruption" plays even on a melee crit. The part's place is not checked here; only
        // the id decides.
        return !(melee && crit) || !IsStrike(id);
    }

    /// <summary>
    /// Exact, case-sensitive match against the two strike ids, so a null id, or any id that differs
    /// in case or adds a suffix, is not a strike.
    /// </summary>
    static bool IsStrike(string id)
    {
        return id == "en_strike" || id == "hit_physical";
    }
}
