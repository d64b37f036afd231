/*
 * Builds a recolour map for a palette by working in CIE L*a*b*: each colour is moved toward a
 * named dye while keeping its offset from its group's weighted average. Lut gathers count-weighted
 * statistics per group in one pass, then sends each colour through DyeColour and back through
 * ToRgb. GlowStep and GlowPhase turn elapsed time into a phase that Lut uses to brighten the
 * accent group.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Palette recolour preview.
/// </summary>
public static class SkinDye {
    /// <summary>
    /// One palette entry: L, A and B are its L*a*b* coordinates, and Count weights it in its
    /// group's averages.
    /// </summary>
    public readonly struct Colour {
        public readonly int Hex;
        public readonly int Count;
        public readonly string Group;
        public readonly double L, A, B;

        public Colour(int hex, string group, int count, double l, double a, double b) {
            Hex = hex;
            Group = group;
            Count = count;
            L = l;
            A = a;
            B = b;
        }
    }

    /// <summary>
    /// Dyes for the main and accent groups; a dye name missing from this table leaves the colour
    /// unmapped.
    /// </summary>
    public static readonly Dictionary<string,int> Cloth = new Dictionary<string,int> {
        {"ash",0x76767E}, {"umber",0x5A3E2A}, {"bone",0xB0A68C},
        {"moss",0x4E6A2A}, {"ochre",0x867A3A}, {"copper",0x94582E},
        {"teal",0x2A6266}, {"midnight",0x1E2450}, {"rose",0x9A5A66},
        {"blood",0x6A1018}, {"scarlet",0xC03A34}, {"wine",0x6A1A48},
        {"saffron",0xC89A30}, {"mint",0x6A9A7A}, {"sky",0x6AA0D0},
        {"cobalt",0x2A5AB0}, {"void",0x5E2A70}, {"mauve",0x7A5A7A},
        {"obsidian",0x221E26}
    };

    /// <summary>
    /// Dyes for every group other than main, accent and locked.
    /// </summary>
    public static readonly Dictionary<string,int> Metal = new Dictionary<string,int> {
        {"silver",0xB8BCC6}, {"rust",0x7A3E24}, {"gold",0xB8923E},
        {"blackened",0x221E26}, {"bone",0xB0A68C}
    };

    static double Clamp(double x, double lo, double hi) {
        return Math.Max(lo, Math.Min(hi, x));
    }

    static double Chroma(double a, double b) {
        return Math.Sqrt(a * a + b * b);
    }

    static double Linear(double c) {
        var s = c / 255.0;

        return s <= 0.04045
            ? s / 12.92
            : Math.Pow((s + 0.055) / 1.055, 2.4);
    }

    static double F(double t) {
        return t > 0.008856
            ? Math.Pow(t, 1.0 / 3.0)
            : 7.787 * t + 16.0 / 116.0;
    }

    static double Fi(double t) {
        return t * t * t > 0.008856
            ? t * t * t
            : (t - 16.0 / 116.0) / 7.787;
    }

    static int Gamma(double v) {
        var s = v <= 0.0031308
            ? 12.92 * v
            : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;

        // Rounds to nearest by flooring value plus 0.5, then clamps, so out-of-gamut values
        // saturate at 0 or 255 instead of spilling into neighbouring bytes of the packed hex.
        return (int)Clamp(Math.Floor(255.0 * s + 0.5), 0, 255);
    }

    /// <summary>sRGB 0xRRGGBB -> CIE L*a*b*, D65.</summary>
    public static double[] ToLab(int hex) {
        var r = Linear((hex >> 16) & 255);
        var g = Linear((hex >> 8) & 255);
        var b = Linear(hex & 255);
        var x = F((0.4124 * r + 0.3576 * g + 0.1805 * b) / 0.95047);
        var y = F(0.2126 * r + 0.7152 * g + 0.0722 * b);
        var z = F((0.0193 * r + 0.1192 * g + 0.9505 * b) / 1.08883);

        return new[] {116 * y - 16, 500 * (x - y), 200 * (y - z)};
    }

    /// <summary>CIE L*a*b* -> sRGB 0xRRGGBB, clamped per channel.</summary>
    public static int ToRgb(double l, double a, double b) {
        var y = (l + 16) / 116.0;
        var x = Fi(y + a / 500) * 0.95047;
        var z = Fi(y) * 1.0;
        var w = Fi(y - b / 200) * 1.08883;
        int R = Gamma(3.2406 * x - 1.5372 * z - 0.4986 * w);
        int G = Gamma(-0.9689 * x + 1.8758 * z + 0.0415 * w);
        int B = Gamma(0.0557 * x - 0.2040 * z + 1.0570 * w);

        return (R << 16) | (G << 8) | B;
    }

    /// <summary>dye map: original hex -> recoloured hex.</summary>
    public static Dictionary<int,int> Lut(Colour[] palette, string[] dyes, double phase) {
        // Per group: total count, then count-weighted sums of L, chroma, a and b; DyeColour
        // divides these by the total to get averages.
        var sample = new Dictionary<string,double[]>();

        foreach (var c in palette) {
            double[] s;
            if (!sample.TryGetValue(c.Group, out s))
                sample[c.Group] = s = new double[5];

            s[0] += c.Count;
            s[1] += c.Count * c.L;
            s[2] += c.Count * Chroma(c.A, c.B);
            s[3] += c.Count * c.A;
            s[4] += c.Count * c.B;
        }

        var m = new Dictionary<int,int>();

        foreach (var c in palette) {
            if (c.Group == "locked") continue;

            // Any unlocked group other than main and accent uses dye slot 2, so dyes needs at
            // least three entries.
            int g = c.Group == "main" ? 0 : (c.Group == "accent" ? 1 : 2);
            var name = dyes[g];
            // Only accent colours glow, and a negative phase turns glow off.
            bool glows = g == 1 && phase >= 0;

            // Undyed colours stay out of the map unless they glow, in which case they get only the
            // glow brightening.
            if (string.IsNullOrEmpty(name) || name == "keep") {
                if (glows)
                    m[c.Hex] = ToRgb(
                        Math.Min(98, c.L + 36 * phase),
                        c.A * (1 + 0.7 * phase),
                        c.B * (1 + 0.7 * phase)
                    );
                continue;
            }

            int hex;
            var target = (g == 2 ? Metal : Cloth).TryGetValue(name, out hex) ? ToLab(hex) : null;
            if (target == null) continue;

            // Keyed by original hex, so palette entries that share a hex keep the last one's
            // result.
            m[c.Hex] = DyeColour(
                c,
                sample[c.Group],
                target,
                glows ? phase : 0,
                glows
            );
        }

        return m;
    }

    static int DyeColour(Colour c, double[] s, double[] d, double phase, bool glow) {
        double L = s[1] / s[0], K = s[2] / s[0];
        double C = Chroma(c.A, c.B);
        // Scales the dye's chroma by this colour's saturation relative to its group's mean: C=20
        // and K=12 give 28/20 = 1.4, kept within 0.5 to 1.5.
        double TC = Chroma(d[1], d[2]) * Clamp((C + 8) / (K + 8), 0.5, 1.5);
        double dh = Math.Atan2(c.B, c.A) - Math.Atan2(s[4], s[3]);
        // The colour's hue offset from its group's mean hue is wrapped into -π..π, and half of it
        // is kept; if either chroma is 6 or less, the hue is unreliable and the offset is dropped.
        double dH = K > 6 && C > 6
            ? Math.Atan2(Math.Sin(dh), Math.Cos(dh))
            : 0;
        double TH = Math.Atan2(d[2], d[1]) + 0.5 * dH;
        double t = d[0] - L;
        // Darkening covers 75% of the lightness gap, lightening only 35%.
        double TL = t * (t < 0 ? 0.75 : 0.35);
        // When darkening, shades near L 14 barely move: c.L 30 in a group averaging 50 gets 16/36
        // ≈ 0.44 of the shift.
        double flat = TL < 0
            ? Clamp((c.L - 14) / Math.Max(1, L - 14), 0, 1)
            : 1;
        // Caps lightness at 92, or at 100 for highlights already above 88.
        double TF = Math.Min(c.L > 88 ? 100 : 92, c.L + TL * flat);

        // For dark dyes, colours that end up lighter than the dye lose chroma, down to 35%.
        if (d[0] < 50 && TF > d[0])
            TC *= Math.Max(0.35, (100 - TF) / (100 - d[0]));
        // Highlights fade toward grey linearly, reaching zero chroma at L 100.
        if (c.L > 88)
            TC *= Math.Max(0, (100 - c.L) / 12);
        // Lightness, a and b each move only halfway from the original toward the computed target.
        TL = c.L + 0.5 * (TF - c.L);

        double A = c.A + 0.5 * (TC * Math.Cos(TH) - c.A);
        double B = c.B + 0.5 * (TC * Math.Sin(TH) - c.B);

        if (glow) {
            TL = Math.Min(98, TL + 36 * phase);
            A *= 1 + 0.7 * phase;
            B *= 1 + 0.7 * phase;
        }

        return ToRgb(TL, A, B);
    }

    /// <summary>
    /// Steps 0 to 5 map to phases 0 to 1.
    /// </summary>
    public static double GlowPhase(int step) {
        return step / 5.0;
    }

    /// <summary>
    /// A raised cosine with a 1.6 s period, scaled to 0..5 and rounded: 0 s gives step 0 and 0.8 s
    /// gives step 5.
    /// </summary>
    public static int GlowStep(double seconds) {
        double w = 1.6;

        return (int)Math.Floor(
            (1 - Math.Cos(2 * Math.PI * (seconds % w) / w)) / 2 * 5 + 0.5
        );
    }
}
