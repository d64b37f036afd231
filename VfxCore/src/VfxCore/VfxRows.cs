using System;

namespace VfxCore
{
    /// <summary>
    /// Strip row layout: one group of rows per facing index, four facings.
    /// </summary>
    public static class VfxRows
    {
        public const int FACINGS        = 4;
        public const int SPAWN_MIX_ROW  = 5;

        /// <summary>
        /// Row index inside a directional atlas: the facing picks the group,
        /// k picks the row inside it.
        /// </summary>
        public static int Facing(int dir, int variants, int k)
        {
            // Rows split evenly across the four facings. With 8 variants there are 2 rows per
            // facing, so dir 3 with k 1 gives 3 * 2 + 1 = 7. Fewer than 4 variants give one row
            // per facing.
            int kCount = Math.Max(1, variants / 4);
            // An out-of-range dir or k is clamped, not wrapped.
            return Clamp(dir, FACINGS - 1) * kCount + Clamp(k, kCount - 1);
        }

        /// <summary>
        /// Whether a spawn burst uses the band row or the mixed row. Bands
        /// run from 1 to 4; anything else takes row 0.
        /// </summary>
        public static int Spawn(int bandElement, bool mix)
        {
            // Mix takes precedence over any band.
            if (mix) return SPAWN_MIX_ROW;
            if (bandElement < 1 || bandElement > 4) return 0;
            return bandElement;
        }

        static int Clamp(int value, int max)
        {
            if (value < 0) return 0;
            if (value > max) return max;
            return value;
        }
    }
}
