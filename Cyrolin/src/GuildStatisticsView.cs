using System;
using System.Collections.Generic;

/// <summary>
/// View model of the Guild Statistics screen: the selected period and
/// currency, the viewer's own card, the KPI block, the leaderboard, the
/// member list and the donation event feeds.
/// </summary>
public sealed class GuildStatisticsView {
    /// <summary>
    /// Week to Day give ordinals 0 to 4, which match the wire timeframe codes. Conversion still
    /// goes through the explicit switches in GuildStatsCodeTranslator, so reordering or appending
    /// members here does not change what goes on the wire.
    /// </summary>
    public enum Period   { Week, Month, ThreeMonths, AllTime, Day }
    /// <summary>
    /// The ordinals are 0 and 1, but the wire codes are 7700 and 7701, so casting this enum
    /// straight to int gives a code the translator would reject.
    /// </summary>
    public enum Currency { Gold, Gems }

    public Period   SelectedPeriod;
    public Currency SelectedCurrency;
    public DateTime LastUpdatedUtc;

    public ViewerCard     Viewer;
    /// <summary>
    /// KPI block for the chosen period.
    /// </summary>
    public KpiSet         Totals;
    /// <summary>
    /// Leaderboard rows for <see cref="SelectedPeriod"/>.
    /// </summary>
    public List<DonorRow> Leaderboard;

    /// <summary>
    /// Count of leaderboard members past the rendered rows.
    /// </summary>
    public int            LeaderboardOverflowCount;
    /// <summary>
    /// Every guild member for <see cref="SelectedPeriod"/>, donors and
    /// non-donors.
    /// </summary>
    public List<MemberRow> AllMembers;
    /// <summary>
    /// Viewer's own donation events within <see cref="SelectedPeriod"/>.
    /// </summary>
    public List<DonationEvent> ViewerHistory;
    /// <summary>
    /// Recent donation events for <see cref="SelectedPeriod"/>.
    /// </summary>
    public List<DonationFeedEvent> RecentDonations;

    /// <summary>
    /// Donation events for the AllTime period.
    /// </summary>
    public List<DonationFeedEvent> AllTimeDonations;

    /// <summary>
    /// Card identifying the local viewer inside the currently selected
    /// guild.
    /// </summary>
    public sealed class ViewerCard {
        public string   PlayerName;
        public long     GoldAmount;      // viewer's gold donation in selected period
        public long     GemsAmount;
        public int      GoldRank;        // 1-based rank among donors
        public int      GemsRank;
        public int      TotalDonors;     // donor count for the period
        public int      DonationCount;
        public long     LastDonationGold;  // viewer's most recent donation, gold
        public long     LastDonationGems;
        public DateTime LastDonationTime;
        public bool     HasLastDonation;

        /// <summary>Gold delta vs previous period; null when no prior data.</summary>
        public long?    GoldDelta;
        public long?    GemsDelta;
        public int?     GoldRankDelta;
        public int?     CountDelta;
    }

    public sealed class KpiSet {
        public long TotalGold;
        public long TotalGems;
        public int  DonorCount;
        public int  TotalMemberCount;
        public long AverageGold;
        public long AverageGems;
        public long LargestGold;
        public string LargestGoldByName;
        public DateTime LargestGoldTime;
        public long LargestGems;
        public string LargestGemsByName;
        public DateTime LargestGemsTime;

        /// <summary>Delta vs previous period; null when no prior data exists.</summary>
        public long? TotalGoldDelta;
        public long? TotalGemsDelta;
        public int?  DonorCountDelta;
        public long? AverageGoldDelta;
        public long? AverageGemsDelta;
        public long? LargestGoldDelta;
        public long? LargestGemsDelta;
    }

    public sealed class DonorRow {
        public int    Rank;
        public string AccountId;
        public string PlayerName;
        public string Role;
        public long   GoldAmount;
        public long   GemsAmount;
        public int    DonationCount;
        public DateTime LastDonation;
        public DateTime MemberSince;
        public bool   IsViewer;
        public float  GoldSharePercent;
        public float  GemsSharePercent;
    }

    /// <summary>
    /// Every guild member for the period, donors and non-donors.
    /// </summary>
    public sealed class MemberRow {
        public int      Rank;
        public string   AccountId;
        public string   PlayerName;
        public string   Role;
        public long     GoldAmount;
        public long     GemsAmount;
        public int      DonationCount;
        public DateTime LastDonation;
        /// <summary>False when this member has no donation history, in which
        /// case <see cref="LastDonation"/> holds no meaningful value.</summary>
        public bool     HasLastDonation;
        public DateTime MemberSince;
        public bool     IsViewer;
        /// <summary>True when the member has not donated.</summary>
        public bool     IsZeroDonor;
    }

    public sealed class DonationEvent {
        public int      LogId;
        public DateTime Timestamp;
        public long     GoldAmount;
        public long     GemsAmount;
        public Currency DonationCurrency;
    }

    public sealed class DonationFeedEvent {
        public int LogId;
        public DateTime Timestamp;
        public string DonorName;
        public long GoldAmount;
        public long GemsAmount;
        public Currency DonationCurrency;
    }
}

/// <summary>
/// Translation between the client-facing GuildStatisticsView enums and the
/// integer codes used on the wire (currency codes in the 7700 block).
/// </summary>
public static class GuildStatsCodeTranslator {
    /// <summary>
    /// The explicit switch keeps wire codes independent of declaration order. For example,
    /// Period.Day always becomes 4. A value cast from an int outside the enum lands in default and
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static int ToTimeframeCode(GuildStatisticsView.Period p) {
        switch (p) {
            case GuildStatisticsView.Period.Week:        return 0;
            case GuildStatisticsView.Period.Month:       return 1;
            case GuildStatisticsView.Period.ThreeMonths: return 2;
            case GuildStatisticsView.Period.AllTime:     return 3;
            case GuildStatisticsView.Period.Day:         return 4;
            default: throw new ArgumentOutOfRangeException(nameof(p), p, "Unknown Period value");
        }
    }

    /// <summary>
    /// Gold maps to 7700 and Gems to 7701. Any other value, such as an out-of-range cast, throws
    /// instead of sending a guessed code.
    /// </summary>
    public static int ToCurrencyCode(GuildStatisticsView.Currency c) {
        switch (c) {
            case GuildStatisticsView.Currency.Gold: return 7700;
            case GuildStatisticsView.Currency.Gems: return 7701;
            default: throw new ArgumentOutOfRangeException(nameof(c), c, "Unknown Currency value");
        }
    }

    /// <summary>
    /// A C# cast from int to enum never fails, so a code that matches no member named here reaches
    /// default and throws. Callers decoding server data must be ready for
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static GuildStatisticsView.Period ToPeriod(int timeframeCode) {
        switch ((GuildStatsTimeframe)timeframeCode) {
            case GuildStatsTimeframe.Week:        return GuildStatisticsView.Period.Week;
            case GuildStatsTimeframe.Month:       return GuildStatisticsView.Period.Month;
            case GuildStatsTimeframe.ThreeMonths: return GuildStatisticsView.Period.ThreeMonths;
            case GuildStatsTimeframe.AllTime:     return GuildStatisticsView.Period.AllTime;
            case GuildStatsTimeframe.Day:         return GuildStatisticsView.Period.Day;
            default: throw new ArgumentOutOfRangeException(nameof(timeframeCode), timeframeCode, "Unknown timeframe code");
        }
    }

    /// <summary>
    /// An unmatched code throws here too. There is no fallback to Gold.
    /// </summary>
    public static GuildStatisticsView.Currency ToCurrency(int currencyCode) {
        switch ((GuildStatsCurrency)currencyCode) {
            case GuildStatsCurrency.Gold: return GuildStatisticsView.Currency.Gold;
            case GuildStatsCurrency.Gems: return GuildStatisticsView.Currency.Gems;
            default: throw new ArgumentOutOfRangeException(nameof(currencyCode), currencyCode, "Unknown currency code");
        }
    }
}
