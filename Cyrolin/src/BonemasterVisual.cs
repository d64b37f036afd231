/*
 * Declares the catalogue that the other bombardment visuals read: one FxRow per effect, indexed by
 * the FX_ and CLIP_ constants, plus the spacings, lags, offsets and blink windows they use. Rows
 * whose Asset is ATLAS are looked up in the fight art under "Art_clip" names. Other rows name a
 * separate asset, which is played as an effect or parsed as an animation type. Sizes given in
 * source pixels become world units through SHEET_PX.
 */
using Mirror;
using UnityEngine;


/// <summary>Client visuals for the boss's bombardment; this part holds the effect catalogue.</summary>
public static partial class BonemasterVisual
{
    /// <summary>Catalogue row for one bombardment object. `Clips` are read as `clip frames [loop] [sheet start]`.</summary>
    public struct FxRow
    {
        /// <summary>
        /// Prefix of the fight-art clip names; Art joins it to a clip with an underscore, so row
        /// fx_wisp with clip hover looks up "fx_wisp_hover".
        /// </summary>
        public string Art;
        /// <summary>
        /// ATLAS sends lookups to the fight art, and any other value makes Art return no frames.
        /// Such a row's Asset is then used as an effect or animation name where the code supports
        /// it, and an empty value means none.
        /// </summary>
        public string Asset;
        /// <summary>
        /// Frame size and foot point in source pixels; for the chain, its 8-pixel cell times
        /// SHEET_PX matches the 0.16 CHAIN_TILE spacing.
        /// </summary>
        public Vector2Int Cell;
        public Vector2Int Pivot;
        /// <summary>
        /// Each entry reads as name, frame count and "loop" for repeating clips; e.g. "back_hold 6
        /// loop" is six looping frames, and BEAM_HIT_FRAME 4 falls inside it.
        /// </summary>
        public string[] Clips;
        /// <summary>
        /// Frames per second for every clip of the row; Play raises anything below 1 to 1, so a row
        /// left at 0 would play one frame a second.
        /// </summary>
        public float Fps;
        public bool Body;
    }

    /// <summary>
    /// Asset value marking rows that live in the fight-art atlas; Art compares each row's Asset
    /// against it.
    /// </summary>
    public const string ATLAS = "atlas";

    /// <summary>Art bundle holding the fight's bodies and effects.</summary>
    public const int FIGHT_ART = 3050;
    /// <summary>The fight art is released after this long without a message.</summary>
    const float FIGHT_ART_IDLE = 120f;

    /// <summary>
    /// Row indices into FX: each constant must equal its row's position in the table, 0 to 23,
    /// since every lookup is FX[constant]. CometImpact also relies on the three impact rows being
    /// consecutive.
    /// </summary>
    public const int FX_BEAM = 0;
    public const int FX_WISP = 1;
    public const int FX_FALSE_WISP = 2;
    public const int FX_TRAIL = 3;
    public const int FX_PLATE_TRUE = 4;
    public const int FX_PLATE_FALSE = 5;
    public const int FX_AURA = 6;
    public const int FX_ANCHOR = 7;
    public const int FX_CHAIN = 8;
    public const int FX_SHACKLE = 9;
    public const int CLIP_LIGHTSTRUCK = 10;
    public const int CLIP_ORBCAST = 11;
    public const int FX_SHIELD = 12;
    public const int FX_BEAM_COLUMN = 13;
    public const int FX_BEAM_PORTAL = 14;
    public const int FX_BURST = 15;
    public const int FX_COMET = 16;
    public const int FX_COMET_IMPACT_1 = 17;
    public const int FX_COMET_IMPACT_2 = 18;
    public const int FX_COMET_IMPACT_3 = 19;
    public const int FX_RING = 20;
    public const int FX_SCORCH = 21;
    public const int FX_BLESSED = 22;
    public const int FX_SOUL_POOL = 23;

    /// <summary>
    /// 24 rows in index order. Rows 10 and 11 carry no Fps or cell because PlayClip parses their
    /// Asset as an animation name on the boss's own animator. Row 12 has an empty Art, and ShieldOn
    /// plays its Asset as an effect. Row 15's Asset is the effect SuccessBurst falls back to.
    /// </summary>
    public static readonly FxRow[] FX = new[]
    {
        new FxRow { Art = "fx_light_beam", Asset = ATLAS, Cell = new Vector2Int(224, 240), Pivot = new Vector2Int(112, 228), Fps = 10f, Body = true,
            Clips = new[] { "back_start 4", "back_hold 6 loop", "back_fade 4", "front_start 4", "front_hold 6 loop", "front_fade 4" } },
        new FxRow { Art = "fx_wisp", Asset = ATLAS, Cell = new Vector2Int(32, 32), Pivot = new Vector2Int(16, 30), Fps = 10f, Body = true,
            Clips = new[] { "fly_right 6 loop", "fly_up 6 loop", "fly_down 6 loop", "hover 6 loop", "burst 6" } },
        new FxRow { Art = "fx_false_wisp", Asset = ATLAS, Cell = new Vector2Int(32, 32), Pivot = new Vector2Int(16, 30), Fps = 10f, Body = true,
            Clips = new[] { "fly_right 6 loop", "fly_up 6 loop", "fly_down 6 loop", "hover 6 loop", "burst 6" } },
        new FxRow { Art = "fx_trail", Asset = ATLAS, Cell = new Vector2Int(5, 3), Pivot = new Vector2Int(2, 1), Fps = 4f,
            Clips = new[] { "gold 4 loop", "false 4 loop", "violet 4 loop" } },
        new FxRow { Art = "fx_plate_true", Asset = ATLAS, Cell = new Vector2Int(48, 64), Pivot = new Vector2Int(24, 52), Fps = 8f,
            Clips = new[] { "land 5", "idle 6 loop", "fill_1 1", "fill_2 1", "fill_3 1", "fill_4 1", "fill_5 1", "done 6" } },
        new FxRow { Art = "fx_plate_false", Asset = ATLAS, Cell = new Vector2Int(48, 64), Pivot = new Vector2Int(24, 52), Fps = 8f,
            Clips = new[] { "land 5", "idle 12 loop", "revealed 6 loop", "burn 6 loop", "done 5" } },
        new FxRow { Art = "fx_boss_aura", Asset = ATLAS, Cell = new Vector2Int(272, 160), Pivot = new Vector2Int(136, 92), Fps = 10f, Body = true,
            Clips = new[] { "back_1 6 loop", "back_2 6 loop", "back_3 6 loop", "front_1 6 loop", "front_2 6 loop", "front_3 6 loop",
                "back_r1 6 loop", "back_r2 6 loop", "back_r3 6 loop", "front_r1 6 loop", "front_r2 6 loop", "front_r3 6 loop" } },
        new FxRow { Art = "fx_anchor", Asset = ATLAS, Cell = new Vector2Int(32, 40), Pivot = new Vector2Int(16, 34), Fps = 8f, Body = true,
            Clips = new[] { "rise 5", "idle 4 loop", "crack_1 1", "crack_2 1", "break 6" } },
        new FxRow { Art = "fx_chain", Asset = ATLAS, Cell = new Vector2Int(8, 4), Pivot = new Vector2Int(0, 2), Fps = 4f,
            Clips = new[] { "loop 2 loop" } },
        new FxRow { Art = "fx_shackle", Asset = ATLAS, Cell = new Vector2Int(32, 24), Pivot = new Vector2Int(16, 17), Fps = 8f, Body = true,
            Clips = new[] { "on 4", "idle 4 loop", "off 4" } },
        new FxRow { Art = "lightstruck", Asset = "lightstruck", Clips = new[] { "lightstruck 8 (sheet start 486)" } },
        new FxRow { Art = "orbcast", Asset = "orbcast", Clips = new[] { "orbcast 6 (sheet start 494)" } },
        new FxRow { Art = "", Asset = "st_shield", Body = true },
        new FxRow { Art = "fx_light_beam_column", Asset = ATLAS, Cell = new Vector2Int(224, 240), Pivot = new Vector2Int(112, 240), Fps = 10f, Body = true,
            Clips = new[] { "start 4", "hold 6 loop", "fade 4" } },
        new FxRow { Art = "fx_light_portal", Asset = "", Cell = new Vector2Int(128, 56), Pivot = new Vector2Int(64, 30), Fps = 10f,
            Clips = new[] { "back_open 4", "back_hold 6 loop", "back_close 4", "front_open 4", "front_hold 6 loop", "front_close 4" } },
        new FxRow { Art = "fx_wisp burst + fx_plate_true done", Asset = "gr_burst_spark" },
        new FxRow { Art = "fx_comet", Asset = ATLAS, Cell = new Vector2Int(96, 40), Pivot = new Vector2Int(74, 20), Fps = 12f,
            Clips = new[] { "fly_1 6 loop", "fly_2 6 loop", "fly_3 6 loop", "fly_1_broken 6 loop", "fly_2_broken 6 loop", "fly_3_broken 6 loop",
                "fly_1_enraged 6 loop", "fly_2_enraged 6 loop", "fly_3_enraged 6 loop" } },
        new FxRow { Art = "fx_comet_impact_1", Asset = ATLAS, Cell = new Vector2Int(174, 222), Pivot = new Vector2Int(87, 135), Fps = 12f,
            Clips = new[] { "hit 8", "hit_broken 8", "hit_enraged 8" } },
        new FxRow { Art = "fx_comet_impact_2", Asset = ATLAS, Cell = new Vector2Int(248, 296), Pivot = new Vector2Int(124, 172), Fps = 12f,
            Clips = new[] { "hit 8", "hit_broken 8", "hit_enraged 8" } },
        new FxRow { Art = "fx_comet_impact_3", Asset = ATLAS, Cell = new Vector2Int(324, 372), Pivot = new Vector2Int(162, 210), Fps = 12f,
            Clips = new[] { "hit 8", "hit_broken 8", "hit_enraged 8" } },
        new FxRow { Art = "fx_light_ring", Asset = ATLAS, Cell = new Vector2Int(216, 76), Pivot = new Vector2Int(108, 38), Fps = 10f,
            Clips = new[] { "hit 6" } },
        new FxRow { Art = "fx_light_scorch", Asset = ATLAS, Cell = new Vector2Int(48, 20), Pivot = new Vector2Int(24, 10), Fps = 4f,
            Clips = new[] { "cool 8" } },
        new FxRow { Art = "fx_blessed", Asset = ATLAS, Cell = new Vector2Int(40, 64), Pivot = new Vector2Int(20, 52), Fps = 10f, Body = true,
            Clips = new[] { "on 4", "idle 6 loop", "block 6" } },
        new FxRow { Art = "fx_soul_pool", Asset = ATLAS, Cell = new Vector2Int(166, 190), Pivot = new Vector2Int(83, 107), Fps = 10f,
            Clips = new[] { "start 4", "loop 6 loop", "end 5", "start_broken 4", "loop_broken 6 loop", "end_broken 5",
                "start_enraged 4", "loop_enraged 6 loop", "end_enraged 5" } },
    };

    /// <summary>
    /// World units per source pixel, so 50 pixels make one unit. Disc uses 1 / SHEET_PX as pixels
    /// per unit, and PlaceBeam turns BEAM_TOP_PX and COLUMN_PX into world heights with it, e.g. 240
    /// × 0.02 = 4.8 units per column piece.
    /// </summary>
    const float SHEET_PX = 0.02f;
    /// <summary>Beam frame where the shaft reaches the ground.</summary>
    public const int BEAM_HIT_FRAME = 4;
    /// <summary>
    /// World distance between trail dots; MakePlate fits floor(distance / 0.24) dots, capped at 60,
    /// so a 3-unit flight gets 12.
    /// </summary>
    const float TRAIL_GAP = 0.24f;
    /// <summary>
    /// Boss travel, in world units, between scorch marks left under the beam.
    /// </summary>
    const float SCORCH_GAP = 0.32f;
    /// <summary>
    /// Spacing of chain tiles along the chain; TickShackle shows ceil(length / 0.16) of them.
    /// </summary>
    const float CHAIN_TILE = 0.16f;
    /// <summary>Offset above the caster where true wisps leave the beam.</summary>
    static readonly Vector2 BEAM_TOP = new Vector2(0f, 1.6f);
    /// <summary>Offset of the casting hand from the boss, where the orb and false wisps leave.</summary>
    static readonly Vector2 ORB_HAND = new Vector2(0.35f, 0.9f);
    /// <summary>Height of the column base above the beam foot, source pixels.</summary>
    public const float BEAM_TOP_PX = 228f;
    /// <summary>Artwork size of each beam segment, source pixels.</summary>
    public const float COLUMN_PX = 240f;
    const float ANCHOR_RING_PX = 25f;
    const float SHACKLE_RING_PX = 2f;
    /// <summary>Beam pieces that make one continuous column.</summary>
    public const int COLUMN_PIECES = 2;

    /// <summary>Stand-in colours.</summary>
    static readonly Color GOLD = new Color(1f, 0.84f, 0.35f, 1f);
    static readonly Color VIOLET = new Color(0.62f, 0.30f, 0.90f, 1f);
    static readonly Color AURA = new Color(0.80f, 0.20f, 0.50f, 1f);
    static readonly Color WARNING = new Color32(0xD0, 0x60, 0x2A, 0xE6);
    /// <summary>Most chain tiles between the anchor and the player.</summary>
    const int CHAIN_TILES_MAX = 48;
    // Stand-in aura alpha per step.
    static readonly float[] AURA_ALPHA = { 0f, 0.18f, 0.28f, 0.40f };

    /// <summary>Beam and column trail the boss by these lags.</summary>
    public const float BEAM_LAG = 0.12f;
    /// <summary>The column trails the boss by this more.</summary>
    public const float COLUMN_LAG = 0.6f;
    /// <summary>Stand-in blink windows: the false plate ring is on from 1 to 1.25 of each 1.5 s, the false wisp from 0.4 to 0.5 of each 0.6 s.</summary>
    public const float FLICKER_PERIOD = 1.5f;
    public const float FLICKER_FROM = 1f;
    public const float FLICKER_TO = 1.25f;
    public const float BLINK_PERIOD = 0.6f;
    public const float BLINK_FROM = 0.4f;
    public const float BLINK_TO = 0.5f;
}
