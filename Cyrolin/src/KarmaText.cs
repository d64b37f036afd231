/*
 * Builds localized karma text and a paged rules popup. State maps karma to a tier, and Line adds
 * the formatted number. Pages returns five rule pages for zero or positive karma and ten for
 * negative karma, and the last four are shared. Rules turns a clamped page index into popup
 * content, and ShowRules opens it with a confirm action that reopens the popup on the next page.
 * Every string goes through L with an English fallback.
 */
using System;
using System.Globalization;

public static class KarmaText
{
	const string OutlawRules = "• Below 0 karma, you are an outlaw.\n• You cannot change worn gear or use loadouts.\n• Skins and protection stones still work.";
	const string OutlawTradeRules = "• You cannot offer gold in trades or mail gold.\n• You cannot buy on the Trade Post.\n• Hunt mode: players can attack you at no karma cost.";
	const string DeathRules = "• A regular PvP death can cost you gold:\n• -1 to -500 karma: up to 5%.\n• -501 to -2,499 karma: up to 10%.\n• -2,500 karma or less: up to 15%.";
	const string GoldAmountRules = "• Gold in your bag, trades and Trade Post counts.\n• Only gold in your bag can be lost.\n• You pay nothing if the penalty is 1,000 or less.\n• The penalty is capped at 1,000,000 gold.";
	const string ItemRules = "• At -2,500 karma or less, you can lose one worn item on a regular PvP death.\n• Equip a stone before you die:\n• Guardian Stone: breaks to save that item.\n• Vault Stone: breaks to save your gold.";
	const string SafeDeathRules = "• You keep your gold and gear in guild fights, town totem fights and the arena.\n• You also keep them if a monster kills you.";
	const string CleanRules = "• Below 0 karma, you are an outlaw.\n• Outlaws cannot change worn gear or send gold to others.\n• Outlaws can lose gold if they die in regular PvP.";
	const string ChangeRules = "• Positive karma: lose 1 per monster kill.\n• Below 0: gain 1 per monster kill at your top tier.\n• Below 0, a regular PvP death can give up to 150.\n• These changes stop at 0.";
	const string PotionRules = "• Karma potions can take you above 0.\n• A +500 potion takes -100 to +400.\n• The Karma Reset Potion sets karma to 0.";
	const string KillRules = "• In regular PvP, killing an outlaw can give +50 karma.\n• Repeat kills can block the reward.\n• No reward for kills on the same IP address or against enemy guilds.";
	const string OffenceRules = "• If both of you have 0 karma or more, killing an unmarked player sets yours to -250.\n• As an outlaw, lose 250 per kill of a player with 0 karma or more.";
	/// <summary>
	/// Karma at or below this is Murderer: -2500 gives Murderer and -2499 gives Outlaw.
	/// </summary>
	public const long MurdererKarma = -2500;

	/// <summary>
	/// Returns 0 when the helper, the player data or the account is missing.
	/// </summary>
	static long LiveOwnKarma()
	{
		var helper = ObjectHelper.Current;
		var account = helper != null && helper.PlayerGeneral != null ? helper.PlayerGeneral.PlayerAccountInfo : null;
		return account == null ? 0 : account.PlayerKarma;
	}

	/// <summary>
	/// Callers can assign another function here to change where own karma comes from.
	/// </summary>
	public static System.Func<long> OwnKarma = LiveOwnKarma;

	public static string State(long karma)
	{
		if (karma > 0) return L("ui.karma.state.hero", "Hero");
		if (karma == 0) return L("ui.karma.state.neutral", "Neutral");
		if (karma > MurdererKarma) return L("ui.karma.state.outlaw", "Outlaw");
		return L("ui.karma.state.murderer", "Murderer");
	}

	public static string Line(long karma)
	{
		// N0 with invariant culture gives group separators, for example "Karma -2,500 · Murderer"
		// with the fallback format.
		return string.Format(L("ui.karma.line", "Karma {0} · {1}"), karma.ToString("N0", CultureInfo.InvariantCulture), State(karma));
	}

	public static string[] Pages(long karma)
	{
		// These four pages end both lists.
		var changes = L("ui.karma.rules.change", ChangeRules);
		var potions = L("ui.karma.rules.potions", PotionRules);
		var kills = L("ui.karma.rules.kills", KillRules);
		var offences = L("ui.karma.rules.offences", OffenceRules);

		if (karma >= 0)
		{
			return new string[]
			{
				L("ui.karma.rules.clean", CleanRules),
				changes,
				potions,
				kills,
				offences,
			};
		}

		return new string[]
		{
			L("ui.karma.rules.outlaw", OutlawRules),
			L("ui.karma.rules.outlaw_trades", OutlawTradeRules),
			L("ui.karma.rules.death", DeathRules),
			L("ui.karma.rules.gold_amount", GoldAmountRules),
			L("ui.karma.rules.item", ItemRules),
			L("ui.karma.rules.safe_deaths", SafeDeathRules),
			changes,
			potions,
			kills,
			offences,
		};
	}

	public static SharedPopupController.Content Rules(long karma, int page)
	{
		var pages = Pages(karma);
		// An out-of-range page is clamped: 12 with ten pages becomes 9, and -1 becomes 0.
		page = System.Math.Max(0, System.Math.Min(page, pages.Length - 1));
		return new SharedPopupController.Content
		{
			Title = Line(karma),
			Message = pages[page],
			Detail = (page + 1).ToString(CultureInfo.InvariantCulture) + " / " + pages.Length.ToString(CultureInfo.InvariantCulture),
			Confirm = page + 1 < pages.Length ? L("ui.next", "Next") : L("ui.beta.close", "Close"),
			ConfirmFirst = true,
			SingleAction = true,
			FixedPageLayout = true,
		};
	}

	public static void ShowRules(ObjectHelper helper, long karma, int page = 0)
	{
		Action next = null;
		// The karma passed in is captured, so the page count stays fixed across the chain. The
		// last page gets no next action.
		if (page + 1 < Pages(karma).Length)
		{
			next = () => ShowRules(helper, karma, page + 1);
		}
		SharedPopupController.Show(
			helper,
			() => Rules(karma, page),
			next,
			null);
	}

	static string L(string key, string fallback)
	{
		return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
	}
}
