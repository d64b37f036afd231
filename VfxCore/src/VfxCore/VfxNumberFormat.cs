using System;

namespace VfxCore
{
    public enum VfxNumberIcon : byte { None, Miss, Dodge, Block, Immortal, Reflect }
    public enum VfxNumberStyle : byte { Normal, Taken, Crit, Heal, Mana, Exp, Yellow = Normal, Red = Taken }

    /// <summary>
    /// Damage-number text for the combat atlas. Numbers are drawn as sprites
    /// rather than a font, so this file decides which sprite each character
    /// becomes and how wide a glyph is in world units.
    /// </summary>
    public static class VfxNumberFormat
    {
        public const long FULL_DIGITS_MAX = 99999L;   // up to five digits shows in full
        public const long K_MAX           = 999999L;  // up to six digits: thousands
        public const int  MAX_GLYPHS      = 16;

        /// <summary>
        /// Formats the magnitude of a value into a caller-owned char buffer,
        /// so nothing is allocated per number. Returns the length written.
        /// </summary>
        public static int Format(long value, char[] buffer)
        {
            // Negating long.MinValue overflows, so long.MaxValue stands in for it. The sign is
            // never written here; SignFor supplies it per style.
            long magnitude = value < 0 ? (value == long.MinValue ? long.MaxValue : -value) : value;

            char suffix = (char)0;
            // Division truncates without rounding. 1,234,567 gives "1M", 999,999 gives "999k",
            // 123,456 gives "123k", and 99,999 stays "99999".
            if (magnitude > K_MAX)
            {
                magnitude /= 1000000L;
                suffix = 'M';
            }
            else if (magnitude > FULL_DIGITS_MAX)
            {
                magnitude /= 1000L;
                suffix = 'k';
            }

            int n = 0;
            if (magnitude == 0)
            {
                buffer[n++] = '0';
            }
            else
            {
                int digits = 0;
                // The digits are counted first so they can be written right to left into place.
                // The longest output is long.MaxValue / 1,000,000, which is 13 digits plus 'M', 14
                // chars in all, within MAX_GLYPHS.
                for (long m = magnitude; m > 0; m /= 10) digits++;
                for (int i = digits - 1; i >= 0; i--)
                {
                    buffer[n + i] = (char)('0' + (int)(magnitude % 10));
                    magnitude /= 10;
                }
                n += digits;
            }

            if (suffix != 0) buffer[n++] = suffix;
            return n;
        }

        public static string Format(long value)
        {
            // This overload allocates a buffer and a string on every call.
            var buffer = new char[MAX_GLYPHS];
            return new string(buffer, 0, Format(value, buffer));
        }

        /// <summary>
        /// Words that show as an icon instead of text; anything else goes
        /// through the glyph path.
        /// </summary>
        public static VfxNumberIcon IconFor(string word)
        {
            if (string.IsNullOrEmpty(word)) return VfxNumberIcon.None;
            // Matching ignores case, so "MISS" maps to Miss as well.
            if (Same(word, "miss"))    return VfxNumberIcon.Miss;
            if (Same(word, "Dodged"))  return VfxNumberIcon.Dodge;
            // Two words share the Block icon.
            if (Same(word, "Absorbed") || Same(word, "Blocked!")) return VfxNumberIcon.Block;
            if (Same(word, "Immortal")) return VfxNumberIcon.Immortal;
            if (Same(word, "reflect")) return VfxNumberIcon.Reflect;
            return VfxNumberIcon.None;
        }

        /// <summary>The sign, when a style carries one.</summary>
        public static char SignFor(VfxNumberStyle style)
        {
            switch (style)
            {
                case VfxNumberStyle.Heal:
                case VfxNumberStyle.Mana:
                case VfxNumberStyle.Exp: return '+';
                // Normal, Taken and Crit carry no sign and return char 0.
                default: return (char)0;
            }
        }

        /// <summary>
        /// World advance of one glyph:
        /// advance = (width - outline) / pixelsPerUnit * scale.
        /// </summary>
        public static float AdvanceUnits(float widthPx, int outlinePx, float pixelsPerUnit, float scale)
        {
            // For example, a 20 px width with a 2 px outline at 100 px per unit and scale 1 gives
            // 0.18 units, so neighbouring glyphs overlap by the outline.
            return (widthPx - outlinePx) / pixelsPerUnit * scale;
        }

        public static string StyleKey(VfxNumberStyle style)
        {
            // Indexed by enum value, so StyleKeys must stay in VfxNumberStyle order.
            return StyleKeys[(int)style];
        }

        public static string IconKey(VfxNumberIcon icon)
        {
            // Indexed by enum value, so IconKeys must stay in VfxNumberIcon order.
            return IconKeys[(int)icon];
        }

        public static string GlyphSpriteName(VfxNumberStyle style, char glyph)
        {
            // For example, Crit with '7' gives "num_crit_7".
            return "num_" + StyleKey(style) + "_" + glyph;
        }

        public static string IconSpriteName(VfxNumberStyle style, VfxNumberIcon icon)
        {
            return "num_" + StyleKey(style) + "_" + IconKey(icon);
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static readonly string[] StyleKeys = { "normal", "taken", "crit", "heal", "mana", "exp" };
        static readonly string[] IconKeys  = { "", "miss", "dodge", "block", "immortal", "reflect" };
    }
}
