/// <summary>
/// Wording rule for the gold balance and any outstanding gold debt being recovered.
/// </summary>
public static class GoldPresentation
{
	/// <summary>
	/// A zero or negative debt gives empty text. Otherwise debt is formatted with N0 in the current
	/// culture, for example 1234567 becomes "1,234,567" in English, unless formattedAmount is
	/// given.
	/// </summary>
	public static string RecoveryText(long debt, string formattedAmount = null)
	{
		if (debt <= 0)
			return string.Empty;
		return string.Format(
			ArmoryLocalizationHelper.LocalizeWithFallback("ui.gold.recovering", "Recovering: {0}"),
			formattedAmount ?? debt.ToString("N0"));
	}

	public static string Format(long gold, long debt)
	{
		string text = gold.ToString("N0");
		if (debt <= 0)
			return text;
		// The recovery line uses a rich-text size tag, so the target label must accept rich text.
		return text + "\n<size=16>" + RecoveryText(debt) + "</size>";
	}
}
