/*
 * Builds localized display strings for skins: names, set and rarity labels, and availability
 * messages. Every string goes through CollectionText.Localize or Format with a key and an English
 * fallback. Dates use a culture chosen from the current LocalizationManager.Language, and days are
 * clamped to the month's length so an out-of-range stored day shows as the month's last day
 * instead of throwing. Unavailable explains why a skin can't be bought and returns empty when it
 * can. Availability returns a one-line status that shows the price when the skin is purchasable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;

public static class SkinCollectionText
{
    /// <summary>
    /// A null skin gives the generic unknown-skin text. Otherwise the key is built from itemId,
    /// with displayName as the fallback.
    /// </summary>
    public static string Name(SkinBookData skin) =>
        skin != null ? CollectionText.Localize("ui.skinbook.content." + skin.itemId + ".name", skin.displayName)
            : CollectionText.Localize("ui.collections.unknown.skin", "Unknown Skin");

    public static string MayReturn => CollectionText.Localize("ui.skinshop.may.return", "Not in the shop now. It may come back.");
    public static string SetName(string name) => CollectionText.Localize("ui.skinbook.set." + name, name);
    /// <summary>
    /// The lower-cased enum name becomes the key suffix, and the unchanged name is the fallback.
    /// </summary>
    public static string Rarity(SkinRarity rarity) => CollectionText.Localize("ui.collections." + rarity.ToString().ToLowerInvariant(), rarity.ToString());

    /// <summary>
    /// Only PortugueseBR and Spanish get their own cultures; every other language formats dates in
    /// English. The culture is looked up on each access.
    /// </summary>
    private static CultureInfo Culture => CultureInfo.GetCultureInfo(LocalizationManager.Language == "PortugueseBR" ? "pt-BR" : LocalizationManager.Language == "Spanish" ? "es" : "en");
    /// <summary>
    /// A month outside 1..12 or a day below 1 gives the unknown-date text. Otherwise the day is
    /// clamped: year 2023, month 2, day 30 renders as "28 February" in English.
    /// </summary>
    private static string Date(int year, int month, int day) => month is < 1 or > 12 || day < 1 ? CollectionText.Localize("ui.skinbook.unknown.date", "an unknown date") : new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month))).ToString("d MMMM", Culture);

    public static string Unavailable(SkinBookData skin, DateTime now, List<SkinLimitedTimeEntry> entries)
    {
        // An empty string means there is nothing to explain because the skin is on sale.
        if (skin.IsCurrentlyPurchasable(now, entries)) return "";
        switch (skin.availability)
        {
            case SkinAvailability.Seasonal:
                // The date range is shown only when all four season fields are positive. Both ends
                // are formatted in the current year.
                return skin.seasonStartMonth > 0 && skin.seasonStartDay > 0 && skin.seasonEndMonth > 0 && skin.seasonEndDay > 0
                    ? CollectionText.Format("ui.skinbook.season.dates", "This set only sells from {0} to {1}.", Date(now.Year, skin.seasonStartMonth, skin.seasonStartDay), Date(now.Year, skin.seasonEndMonth, skin.seasonEndDay))
                    : CollectionText.Localize("ui.skinbook.season.unavailable", "This seasonal skin is not available right now.");
            case SkinAvailability.LimitedTime:
                // When entries is null, both lookups yield null and the generic limited text is
                // returned. upcoming is this skin's nearest future start, and ended is its latest
                // past end.
                var upcoming = entries?.Where(e => e.skinId == skin.itemId && e.startDate > now).OrderBy(e => e.startDate).FirstOrDefault();
                var ended = entries?.Where(e => e.skinId == skin.itemId && e.endDate < now).OrderByDescending(e => e.endDate).FirstOrDefault();
                // An upcoming entry takes priority, so a skin that ran before and is scheduled
                // again shows "Coming soon".
                if (upcoming != null) return CollectionText.Localize("ui.arena.coming.soon", "Coming soon");
                if (ended != null) return MayReturn;
                return CollectionText.Localize("ui.skinbook.limited.unavailable", "This limited set is not on sale right now.");
            case SkinAvailability.Exclusive:
                return CollectionText.Localize("ui.skinbook.exclusive", "This skin is exclusive and can only be earned from rewards or special events.");
            case SkinAvailability.Hidden:
                return CollectionText.Localize("ui.skinbook.unreleased", "This skin is unreleased.");
            // Availability values not listed here get no explanation.
            default:
                return "";
        }
    }

    public static string Availability(SkinBookData skin, DateTime now, List<SkinLimitedTimeEntry> entries)
    {
        if (skin.IsCurrentlyPurchasable(now, entries)) return CollectionText.Format("ui.skinbook.buy.for", "Buy for {0}", skin.price);
        // Only the start month is named, built on day 1 so any valid month works. An invalid month
        // gives the unknown-date text.
        if (skin.availability == SkinAvailability.Seasonal) return CollectionText.Format("ui.skinbook.season.month", "Seasonal — Available in {0}", skin.seasonStartMonth is >= 1 and <= 12 ? new DateTime(now.Year, skin.seasonStartMonth, 1).ToString("MMMM", Culture) : CollectionText.Localize("ui.skinbook.unknown.date", "an unknown date"));
        if (skin.availability == SkinAvailability.LimitedTime) return CollectionText.Localize("ui.skinbook.limited.label", "Limited Edition — Currently unavailable");
        if (skin.availability == SkinAvailability.Exclusive) return CollectionText.Localize("ui.skinbook.exclusive.label", "Exclusive — Not for sale");
        return "";
    }

    /// <summary>
    /// A month name appears only when the season starts and ends in the same valid month. The fixed
    /// year 2000 only serves to build a DateTime for the month name.
    /// </summary>
    public static string SeasonTitle(SkinBookData skin) =>
        skin.seasonStartMonth is >= 1 and <= 12 && skin.seasonStartMonth == skin.seasonEndMonth
            ? CollectionText.Format("ui.skinshop.season.title", "{0} set", new DateTime(2000, skin.seasonStartMonth, 1).ToString("MMMM", Culture))
            : CollectionText.Localize("ui.skinshop.season.title.generic", "Seasonal set");

    /// <summary>
    /// Returns empty when the end month or day is invalid. The end day is clamped to that year's
    /// month length: day 29, month 2, year 2025 gives "28 Feb".
    /// </summary>
    public static string SeasonUntil(SkinBookData skin, int year) =>
        skin.seasonEndMonth is >= 1 and <= 12 && skin.seasonEndDay >= 1
            ? CollectionText.Format("ui.skinshop.season.until", "Until {0}", new DateTime(year, skin.seasonEndMonth, Math.Min(skin.seasonEndDay, DateTime.DaysInMonth(year, skin.seasonEndMonth))).ToString("d MMM", Culture))
            : "";
}
