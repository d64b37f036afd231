/*
 * Holds a serializable float array and checks it after deserialization: Validate applies its rules
 * in order, stops at the first failure and formats that failure with the invariant culture so
 * decimal separators match in every locale.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class ElementResistances
{
    /// <summary>
    /// Both bounds are inclusive: -5 and 5 pass, 5.01 fails.
    /// </summary>
    public const float SANE_BAND_MIN = -5f;
    public const float SANE_BAND_MAX = 5f;

    /// <summary>
    /// Validate accepts it only with exactly 7 entries, each finite and inside the band.
    /// </summary>
    public float[] values;

    /// <summary>
    /// Validates unit shape and values after deserialization. Pure utility: caller logs.
    /// Returns true when valid; otherwise false and report contains a human-readable reason.
    /// </summary>
    public bool Validate(out string report)
    {
        if (values == null)
        {
            report = "[WARNING][ElementResistances][Validate] values array is null";
            return false;
        }
        // The null case has already returned, so reading Length here cannot throw.
        if (values.Length != 7)
        {
            report = string.Format(CultureInfo.InvariantCulture,
                "[WARNING][ElementResistances][Validate] length mismatch expected={0} actual={1}",
                7, values.Length);
            return false;
        }

        for (int i = 0; i < values.Length; i++)
        {
            float value = values[i];
            // This runs before the band test because every comparison with NaN is false, so a NaN
            // would otherwise pass that test.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                report = string.Format(CultureInfo.InvariantCulture,
                    "[WARNING][ElementResistances][Validate] non-finite value at index={0} value={1}",
                    i, value);
                return false;
            }
            if (value < SANE_BAND_MIN || value > SANE_BAND_MAX)
            {
                report = string.Format(CultureInfo.InvariantCulture,
                    "[WARNING][ElementResistances][Validate] value outside sane band expected [{0},{1}] actual index={2} value={3}",
                    SANE_BAND_MIN.ToString("F2", CultureInfo.InvariantCulture),
                    SANE_BAND_MAX.ToString("F2", CultureInfo.InvariantCulture),
                    i, value.ToString("F2", CultureInfo.InvariantCulture));
                return false;
            }
        }

        report = "[INFO][ElementResistances][Validate] ok";
        return true;
    }
}
