using System;

/// <summary>One particle layer. Effect names the sprite; Per100 is the expected alive count per 100
/// viewport cells; Max caps the count. Light draws additive; Hop marks a layer whose particles snap to
/// new positions instead of drifting.</summary>
[Serializable]
public sealed class AmbienceParticles
{
    public string Effect;
    public float Per100;
    public int Max;
    public float DriftX;
    public float DriftY;
    public float SpeedSpread;
    public float SwayUnits;
    public float SwaySeconds;
    public float FadeSeconds;
    public bool Light;
    public bool Hop;
    public float Parallax = 1f;
}

/// <summary>One screen-filling sheet: Effect tiles across the viewport at Scale, faded by Alpha and
/// drifting at DriftX/DriftY, with Parallax relative to the camera.</summary>
[Serializable]
public sealed class AmbienceSheet
{
    public string Effect;
    public float DriftX;
    public float DriftY;
    public float Alpha = 1f;
    public float Scale = 1f;
    public float Parallax = 1f;
}

/// <summary>Critters crossing the visible area in flocks of Flock, one flock every
/// MinGapSeconds-MaxGapSeconds, moving at Speed.</summary>
[Serializable]
public sealed class AmbienceCritters
{
    public string Effect;
    public float MinGapSeconds;
    public float MaxGapSeconds;
    public float Speed;
    public int Flock = 1;
}

/// <summary>One map's ambience, keyed by MapId: a tone tint plus its particle layers, sheets and
/// critters.</summary>
[Serializable]
public sealed class AmbienceProfile
{
    public string MapId;
    public float ToneR;
    public float ToneG;
    public float ToneB;
    public float ToneAlpha;
    public AmbienceParticles[] Particles = Array.Empty<AmbienceParticles>();
    public AmbienceSheet[] Sheets = Array.Empty<AmbienceSheet>();
    public AmbienceCritters[] Critters = Array.Empty<AmbienceCritters>();
}

/// <summary>The ambience core: static math over the ambience profiles, with no clock and no
/// rendering.</summary>
public static class Ambience
{
    public const string MEADOW_ID = "S1-1";

    /// <summary>Particles live up to this far off-viewport before wrapping to the other edge.</summary>
    public const float MARGIN_UNITS = 0.6f;

    /// <summary>The fade duration in seconds from 0 to full strength.</summary>
    public const float FADE_SECONDS = 5f;

    public const string RAIN_STORM = "RainStorm";

    public const string SNOW = "Snow";

    /// <summary>The weather id for a map's weather layer: "MapId.WeatherKind".</summary>
    public static string WeatherId(string mapId, string weatherKind)
    {
        return mapId + "." + weatherKind;
    }

    /// <summary>One step of an intensity toward its target, moving at most deltaTime / 5 in either
    /// direction and never overshooting the target.</summary>
    public static float FadeStep(float strength, float target, float deltaTime)
    {
        // Dividing by 5 matches FADE_SECONDS, so a full 0-to-1 fade takes 5 seconds.
        float maxStep = deltaTime / 5f;
        if (target > strength)
        {
            return Math.Min(target, strength + maxStep);
        }

        return Math.Max(target, strength - maxStep);
    }

    /// <summary>An area-proportional count, rounded and clamped to [0, Max]. Off yields 0; Low halves
    /// the count before rounding.</summary>
    public static int Count(AmbienceParticles kind, float viewWidth, float viewHeight, AmbienceQuality quality)
    {
        if (quality == AmbienceQuality.Off)
        {
            return 0;
        }

        float area = kind.Per100 * viewWidth * viewHeight / 100f;
        if (quality == AmbienceQuality.Low)
        {
            area = area * 0.5f;
        }

        // Math.Round rounds halves to even: 2.5 becomes 2. For example, Per100 3 over 10x6 gives
        // 1.8; Low makes it 0.9, which rounds to 1.
        int count = (int)Math.Round(area);
        // A negative Max or Per100 yields 0, not a negative count.
        return Math.Max(0, Math.Min(kind.Max, count));
    }

    /// <summary>Wraps a seeded position plus travel into the band [-size / 2, +size / 2).</summary>
    public static float Wrap(float seed, float travel, float size)
    {
        // C# % keeps the dividend's sign, so negative travel lands below zero. For example, seed
        // 0.25, size 4, travel -3 gives -2, then 2, then 0. A zero size yields NaN.
        float offset = (seed * size + travel) % size;
        if (offset < 0f)
        {
            offset += size;
        }

        return offset - size * 0.5f;
    }

    /// <summary>A flock is gone once its last bird is past either horizontal edge, or the flock is
    /// wholly past the top or bottom edge, by the margin.</summary>
    public static bool FlockGone(float lastX, float lowY, float highY, float halfWidth, float halfHeight)
    {
        float margin = halfHeight + MARGIN_UNITS;
        return Math.Abs(lastX) > halfWidth + MARGIN_UNITS || lowY > margin || highY < -margin;
    }

    /// <summary>How many tile-spaced copies of a sheet span the viewport along one axis, plus one
    /// spare.</summary>
    public static int Tiles(float viewLength, float tile)
    {
        // The spare covers the overhang from the first tile starting below the edge. For example,
        // length 10, tile 4 gives 4.
        return (int)Math.Ceiling(viewLength / tile) + 1;
    }

    /// <summary>The position of the first tile at or below the viewport's minimum edge.</summary>
    public static float FirstTile(float viewMin, float pattern, float tile)
    {
        // Floor, not truncation, keeps negative offsets at or below viewMin. For example, pattern
        // 1, tile 4, viewMin -6 gives -7.
        return pattern + (float)Math.Floor((viewMin - pattern) / tile) * tile;
    }

    /// <summary>A doubled sine pulse clamped to [0,1]; a non-positive cycle reads as fully on.</summary>
    public static float Fade(float time, float cycleSeconds, float phase)
    {
        if (cycleSeconds <= 0f)
        {
            return 1f;
        }

        // Doubling the sine then clamping gives a ramp up over 1/12 of a cycle, full for 1/3, a
        // ramp down over 1/12, and off for the negative half.
        float cycles = time / cycleSeconds + phase;
        float raw = (float)Math.Sin(cycles * 2d * Math.PI) * 2f;
        if (raw < 0f)
        {
            return 0f;
        }

        if (raw > 1f)
        {
            return 1f;
        }

        return raw;
    }

    /// <summary>A multiplicative 32-bit hash of index and salt, reduced to 24 bits and scaled to
    /// [0,1).</summary>
    public static float Hash01(int index, int salt)
    {
        // Int multiplication here relies on wrapping; a checked context would throw
        // OverflowException instead.
        int spread = index * 374761393 + salt * 668265263;
        // >>> is the unsigned shift, so high bits fold down without sign extension on negative
        // values.
        int folded = (spread ^ spread >>> 13) * 1274126177;
        // 24 bits fit exactly in a float mantissa, so the result never rounds up to 1: 0xFFFFFF /
        // 16777216 = 0.99999994.
        uint bits = (uint)((folded ^ folded >>> 16) & 0x00FFFFFF);
        return bits / 16777216f;
    }
}
