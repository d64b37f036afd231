/*
 * Maps an integer item quality to a named tier, a display label and a stat value. Qualities 0–80
 * fall into fixed bands, and each band has a multiplier in QualityMultipliers; above 80 the stat
 * value grows logarithmically from its value at 80. GetUpgradeScale and GetBoundedQualityScore
 * both derive from GetStatMultiplierForQuality, so changing a band multiplier or a log constant
 * shifts all three. The band bounds are public mutable statics read at call time, and
 * QualityMultipliers is built from their values when the class initializes.
 */
using System;
using System.Runtime.CompilerServices;
using Mirror.RemoteCalls;
using UnityEngine;

public class QualityVariables
{
	// 80 counts qualities 0-80 in GetQualityLevel and GetQualityRange.
	public const int QUALITY_TABLE_MAX = 80;
	/// <summary>
	/// Scale of the tail above 80, which adds QUALITY_LOG_A * ln(1 + (q − 80) / QUALITY_LOG_S).
	/// </summary>
	private const double QUALITY_LOG_A = 315.0;
	/// <summary>
	/// Distance above 80 at which the log argument reaches 2, so quality 120 adds 315 * ln 2 ≈
	/// 218.3.
	/// </summary>
	private const double QUALITY_LOG_S = 40.0;
	// Quality levels
	public static int poorLowStart = 0;
	public static int poorLowEnd = 0;     // 0
	public static int poorMidStart = 1;
	public static int poorMidEnd = 2;   // 1-2
	public static int poorHighStart = 3;
	public static int poorHighEnd = 4;  // 3-4

	public static int standardLowStart = 5;
	public static int standardLowEnd = 9;    // 5-9
	public static int standardMidStart = 10;
	public static int standardMidEnd = 14;  // 10-14
	public static int standardHighStart = 15;
	public static int standardHighEnd = 19; // 15-19

	public static int fineLowStart = 20;
	public static int fineLowEnd = 24;    // 20-24
	public static int fineMidStart = 25;
	public static int fineMidEnd = 29;  // 25-29
	public static int fineHighStart = 30;
	public static int fineHighEnd = 34; // 30-34

	public static int masterworkLowStart = 35;
	public static int masterworkLowEnd = 39;    // 35-39
	public static int masterworkMidStart = 40;
	public static int masterworkMidEnd = 44;  // 40-44
	public static int masterworkHighStart = 45;
	public static int masterworkHighEnd = 49; // 45-49

	public static int supremeLowStart = 50;
	public static int supremeLowEnd = 54;    // 50-54
	public static int supremeMidStart = 55;
	public static int supremeMidEnd = 59;  // 55-59
	public static int supremeHighStart = 60;
	public static int supremeHighEnd = 64; // 60-64

	public static int ascendantLowStart = 65;
	public static int ascendantLowEnd = 69;     // 65-69
	public static int ascendantMidStart = 70;
	public static int ascendantMidEnd = 74;   // 70-74
	public static int ascendantHighStart = 75;
	public static int ascendantHighEnd = 79;  // 75-79
	/// <summary>
	/// A single-value band, so quality 80 gets its own multiplier of 2.5.
	/// </summary>
	public static int ascendantUltraStart = 80;
	public static int ascendantUltraEnd = 80; // 80

	// Resource-grade stat multipliers by natural band.
	public static QualityMultiplier[] QualityMultipliers =
	{
		new(poorLowStart, poorLowEnd, 0.0f),      // poorLow
		new(poorMidStart, poorMidEnd, 0.5f),      // poorMid
		new(poorHighStart, poorHighEnd, 0.6f),      // poorHigh

		new(standardLowStart, standardLowEnd, 0.8f),      // standardLow
		new(standardMidStart, standardMidEnd, 0.9f),     // standardMid
		new(standardHighStart, standardHighEnd, 1.0f),     // standardHigh

		new(fineLowStart, fineLowEnd, 1.2f),      // fineLow
		new(fineMidStart, fineMidEnd, 1.3f),      // fineMid
		new(fineHighStart, fineHighEnd, 1.4f),      // fineHigh

		new(masterworkLowStart, masterworkLowEnd, 1.5f),      // masterworkLow
		new(masterworkMidStart, masterworkMidEnd, 1.6f),      // masterworkMid
		new(masterworkHighStart, masterworkHighEnd, 1.7f),      // masterworkHigh

		new(supremeLowStart, supremeLowEnd, 1.7f),      // supremeLow
		new(supremeMidStart, supremeMidEnd, 1.8f),      // supremeMid
		new(supremeHighStart, supremeHighEnd, 1.9f),      // supremeHigh

		new(ascendantLowStart, ascendantLowEnd, 2.0f),      // ascendantLow
		new(ascendantMidStart, ascendantMidEnd, 2.2f),      // ascendantMid
		new(ascendantHighStart, ascendantHighEnd, 2.3f),      // ascendantHigh
		new(ascendantUltraStart, ascendantUltraEnd, 2.5f)      // ascendantUltra
	};

	/// <summary>
	/// Bands are checked in ascending order; values above 80 are Transcendent, and negative values
	/// fall through to Poor.
	/// </summary>
	public static QualityVariables.QualityLevel GetQualityLevel(int qualityValue)
	{
		// Determine the quality level based on the given quality value
		if (qualityValue >= poorLowStart && qualityValue <= poorHighEnd)
		{
			return QualityVariables.QualityLevel.Poor;
		}
		else if (qualityValue >= standardLowStart && qualityValue <= standardHighEnd)
		{
			return QualityVariables.QualityLevel.Standard;
		}
		else if (qualityValue >= fineLowStart && qualityValue <= fineHighEnd)
		{
			return QualityVariables.QualityLevel.Fine;
		}
		else if (qualityValue >= masterworkLowStart && qualityValue <= masterworkHighEnd)
		{
			return QualityVariables.QualityLevel.Masterwork;
		}
		else if (qualityValue >= supremeLowStart && qualityValue <= supremeHighEnd)
		{
			return QualityVariables.QualityLevel.Supreme;
		}
		else if (qualityValue >= ascendantLowStart && qualityValue <= ascendantUltraEnd)
		{
			return QualityVariables.QualityLevel.Ascendant;
		}
		else if (qualityValue > 80)
		{
			return QualityVariables.QualityLevel.Transcendent;
		}
		else
		{
			return QualityVariables.QualityLevel.Poor;
		}
	}

	public static float GetStatMultiplierForQuality(int qualityLevel)
	{
		foreach (var qualityData in QualityMultipliers)
		{
			if (qualityLevel >= qualityData.Start && qualityLevel <= qualityData.End)
			{
				// Returns the multiplier times the quality, not the multiplier itself: 20 gives
				// 1.2 * 20 = 24, 80 gives 2.5 * 80 = 200, and 0 gives 0.
				return qualityData.StatMultiplier * qualityLevel;
			}
		}

		// Logarithmic tail beyond 80.
		if (qualityLevel > QUALITY_TABLE_MAX)
		{
			// The int difference is divided by a double, so nothing is truncated: quality 120
			// gives x = 1 and a result of 200 + 315 * ln 2 ≈ 418.3.
			double x = (qualityLevel - QUALITY_TABLE_MAX) / QUALITY_LOG_S;
			return (float)(GetStatMultiplierForQuality(QUALITY_TABLE_MAX) + (QUALITY_LOG_A * System.Math.Log(1 + x)));
		}

		// Reached only for negative input, which matches no band.
		return 1f;
	}

	public static float GetUpgradeQualityMultiplier(int quality)
	{
		return GetUpgradeScale(quality);
	}

	public static float GetUpgradeScale(int quality)
	{
		// Zero and negative qualities get a neutral 1 instead of a division by zero.
		if (quality <= 0) return 1.0f;

		if (quality > QUALITY_TABLE_MAX)
		{
			// Above 80 the scale stays at the quality-80 ratio, 200 / 80 = 2.5, and ignores the
			// log tail.
			return GetStatMultiplierForQuality(QUALITY_TABLE_MAX) / QUALITY_TABLE_MAX;
		}

		// Recovers the band multiplier, e.g. 20 gives 24 / 20 = 1.2.
		return GetStatMultiplierForQuality(quality) / quality;
	}

	public static int GetQualityBandIndex(int quality)
	{
		if (quality > QUALITY_TABLE_MAX)
		{
			// Groups of ten above 80: 81–90 give 1 and 91–100 give 2; everything up to 80 gives 0.
			return 1 + (quality - QUALITY_TABLE_MAX - 1) / 10;
		}
		return 0;
	}

	public static int GetBoundedQualityScore(int quality)
	{
		// Input is clamped to 0–9050 before scoring.
		int q = Math.Max(0, Math.Min(9050, quality));
		if (q <= QUALITY_TABLE_MAX) return q;
		double r = GetStatMultiplierForQuality(q) - GetStatMultiplierForQuality(QUALITY_TABLE_MAX);
		// Example: 120 gives 80 + round(418.3 − 200) = 298, with halves rounded away from zero.
		return QUALITY_TABLE_MAX + (int)Math.Round(r, MidpointRounding.AwayFromZero);
	}

	public static string GetQualityLabel(int quality)
	{
		if (quality > QUALITY_TABLE_MAX)
		{
			// Adds the band number, e.g. 95 gives "Transcendent 2 (95)".
			return $"Transcendent {GetQualityBandIndex(quality)} ({quality})";
		}

		// Negative input is labelled Poor and shows its raw value.
		return $"{GetQualityLevel(quality)} ({quality})";
	}

	public static (int, int) GetQualityRange(QualityVariables.QualityLevel qualityLevel)
	{
		// Determine the range based on the provided quality level
		switch (qualityLevel)
		{
			case QualityVariables.QualityLevel.Poor:
				return (poorLowStart, poorHighEnd);
			case QualityVariables.QualityLevel.Standard:
				return (standardLowStart, standardHighEnd);
			case QualityVariables.QualityLevel.Fine:
				return (fineLowStart, fineHighEnd);
			case QualityVariables.QualityLevel.Masterwork:
				return (masterworkLowStart, masterworkHighEnd);
			case QualityVariables.QualityLevel.Supreme:
				return (supremeLowStart, supremeHighEnd);
			case QualityVariables.QualityLevel.Ascendant:
				return (ascendantLowStart, ascendantUltraEnd);
			case QualityVariables.QualityLevel.Transcendent:
				// Open-ended: from 81 up to int.MaxValue.
				return (QUALITY_TABLE_MAX + 1, int.MaxValue);
			default:
				// Values outside the enum get the Poor range.
				return (poorLowStart, poorHighEnd); // Default range
		}
	}

	// Enum for quality levels
	public enum QualityLevel
	{
		Poor,
		Standard,
		Fine,
		Masterwork,
		Supreme,
		Ascendant,
		Transcendent
	}
}
