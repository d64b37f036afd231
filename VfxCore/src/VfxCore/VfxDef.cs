namespace VfxCore
{
    public enum VfxPart : byte { Ground, Back, Front, Above, Light,
        FRONT = Front, LIGHT = Light, Lights = Light, HitSparks = Above, Main = Front, Flight = Above,
        Base = Back, Eyes = Front, Fx = Light }

    /// <summary>
    /// One keyed value on the effect's own clock.
    /// </summary>
    public struct VfxKey
    {
        public int   Frame;  // 0-based strip cell the value belongs to
        public float Value;
        public VfxKey(int frame, float value) { Frame = frame; Value = value; }
    }

    /// <summary>Offset from the effect origin.</summary>
    public struct VfxPoint
    {
        public int X, Y;
        public VfxPoint(int x, int y) { X = x; Y = y; }
    }

    /// <summary>
    /// One piece of an effect drawn from its own strip.
    /// </summary>
    public sealed class VfxPieceDef
    {
        public string Name;
        public int    Frames;
        public int    Ms;
        public bool   Loop;
        public int    CellW;
        public int    CellH;
        public int    PivotX;
        public int    PivotY;
        public bool   HasLight;
        /// <summary>
        /// A piece has one row unless set otherwise.
        /// </summary>
        public int    Rows = 1;
    }

    /// <summary>
    /// The flying part of an effect.
    /// </summary>
    public sealed class VfxProjectileDef
    {
        public int    Frames;
        public int    CellW;
        public int    CellH;
        public float  Speed;
        public int    Radius;
        public int    Targets;
        public int    Launch;
        public string Impact;  // burst played at the landing point, or null
        public string Caster;
    }

    public sealed class VfxDef
    {
        public string Id;
        // Atlas names which strip is drawn, defaulting to Family.
        public string Family;
        public string Atlas;
        public int    Frames;          // source strip length
        public int    Ms;              // milliseconds per frame
        public bool   Loop;
        public int    CellW;
        public int    CellH;
        public int    AnchorX;         // origin offset inside the cell
        public int    AnchorY;
        public int    Variants;        // number of rows
        public int    LingerMs;        // fade tail after the last frame or stop
        public int    Segments;
        public int    SegmentRadius;
        public byte   PartMask;
        public int    TrailEveryMs;
        public bool   HasTouch;
        public int    TouchDx;
        public VfxKey[] BodyFlash;
        public VfxKey[] BodyAlpha;
        public VfxPoint[] Copies;      // extra positions the effect repeats on

        public int[]       SizesPx;
        public VfxPieceDef[] Pieces;    // null when the effect is one strip
        public VfxProjectileDef Projectile;
        public int     ImpactFrame;
        public bool[]  RowFlies;        // rows whose atlas is the flying variant
        public int     GroundCentreX;
        public int     GroundCentreY;
        public int     Prewarm;
        public int     Cap;
        public VfxPriority Priority;

        /// <summary>
        /// Only a null Atlas falls back to Family.
        /// </summary>
        public string AtlasFamily { get { return Atlas ?? Family; } }
        /// <summary>
        /// Variants of zero or less read as a single row.
        /// </summary>
        public int    Rows        { get { return Variants <= 0 ? 1 : Variants; } }

        /// <summary>
        /// -1 means no hold. HasHold checks only HoldFrom, so a set hold also needs HoldTo between
        /// HoldFrom and Frames - 1, because SampleHold takes a modulo by HoldTo - HoldFrom + 1.
        /// </summary>
        public int HoldFrom = -1;
        public int HoldTo   = -1;
        public bool HasHold => HoldFrom >= 0;

        /// <summary>
        /// Each VfxPart value owns one bit: Ground is bit 0 and Light is bit 4. Back with Front is
        /// 6.
        /// </summary>
        public bool HasPart(VfxPart part) { return (PartMask & Bit(part)) != 0; }
        /// <summary>
        /// The shift fits in a byte only while VfxPart has eight values or fewer.
        /// </summary>
        public static byte Bit(VfxPart part) { return (byte)(1 << (byte)part); }

        /// <summary>
        /// Value keyed at exactly this frame, or the given fallback when no
        /// key sits there.
        /// </summary>
        public static float ValueAt(VfxKey[] keys, int frame, float fallback)
        {
            if (keys == null) return fallback;

            // Keys are not interpolated. When two keys share a frame, the first one wins.
            for (int i = 0; i < keys.Length; i++)
                if (keys[i].Frame == frame) return keys[i].Value;

            return fallback;
        }

        public bool FliesInRow(int row)
        {
            // Rows outside the array, and a null array, count as not flying.
            return RowFlies != null && row >= 0 && row < RowFlies.Length && RowFlies[row];
        }
    }
}
