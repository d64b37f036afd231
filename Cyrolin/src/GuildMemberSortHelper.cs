/*
 * Filters and orders guild member records for display. BuildSortedMembers first narrows the
 * members by online status and then applies one sort mode; each mode has a primary key plus fixed
 * tie-breakers. Results are deferred LINQ sequences, so filtering and sorting run only when the
 * caller enumerates them, and they run again on each enumeration. ParseLastSeen turns last-online
 * text into a DateTime so those values sort by time rather than as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public static class GuildMemberSortHelper
{
    private static readonly CultureInfo InvCulture = CultureInfo.InvariantCulture;
    /// <summary>
    /// Day comes before month, so text in this shape only parses in the first attempt of
    /// ParseLastSeen if it uses this order.
    /// </summary>
    private const string LastSeenFormat = "dd/MM/yy";

    public static IEnumerable<PlayerGuild.GuildMembersInfo> BuildSortedMembers(
        IEnumerable<PlayerGuild.GuildMembersInfo> source,
        MembersSortMode sort,
        MembersOnlineFilter filter)
    {
        // A null source gives an empty sequence instead of throwing inside LINQ.
        if (source == null)
            return Enumerable.Empty<PlayerGuild.GuildMembersInfo>();

        // Filtering comes first, so the sort only sees the members that were kept.
        return ApplySort(ApplyFilter(source, filter), sort);
    }

    private static IEnumerable<PlayerGuild.GuildMembersInfo> ApplyFilter(
        IEnumerable<PlayerGuild.GuildMembersInfo> source,
        MembersOnlineFilter filter)
    {
        switch (filter)
        {
            case MembersOnlineFilter.OnlineOnly:
                // is_online is a string, and only the exact value "1" counts as online.
                return source.Where(m => m.is_online == "1");
            case MembersOnlineFilter.OfflineOnly:
                // Every value other than "1" lands here, including null, "0" or any other text.
                return source.Where(m => m.is_online != "1");
            // Both None and All fall through to here and return the source unchanged.
            default:
                return source;
        }
    }

    private static IEnumerable<PlayerGuild.GuildMembersInfo> ApplySort(
        IEnumerable<PlayerGuild.GuildMembersInfo> source,
        MembersSortMode mode)
    {
        switch (mode)
        {
            case MembersSortMode.OnlineDesc:
                return SortByOnlineGroup(source, descending: true);
            case MembersSortMode.OnlineAsc:
                return SortByOnlineGroup(source, descending: false);

            case MembersSortMode.LevelDesc:
                return SortByAttribute(source, m => m.member_level, descending: true);
            case MembersSortMode.LevelAsc:
                return SortByAttribute(source, m => m.member_level, descending: false);

            case MembersSortMode.RebirthDesc:
                return SortByAttribute(source, m => m.member_rebirth, descending: true);
            case MembersSortMode.RebirthAsc:
                return SortByAttribute(source, m => m.member_rebirth, descending: false);

            case MembersSortMode.ClassDesc:
                return SortByAttribute(source, m => m.member_class, descending: true);
            case MembersSortMode.ClassAsc:
                return SortByAttribute(source, m => m.member_class, descending: false);

            case MembersSortMode.LastSeenDesc:
                return SortByLastSeen(source, descending: true);
            case MembersSortMode.LastSeenAsc:
                return SortByLastSeen(source, descending: false);

            case MembersSortMode.RoleDesc:
                // Role sorting uses the value from TryParseRole, not the raw member_role text.
                return SortByAttribute(source, m => GuildMemberRoleHelper.TryParseRole(m.member_role), descending: true);
            case MembersSortMode.RoleAsc:
                return SortByAttribute(source, m => GuildMemberRoleHelper.TryParseRole(m.member_role), descending: false);

            case MembersSortMode.NameDesc:
                return SortByAttribute(source, m => m.member_name, descending: true);
            case MembersSortMode.NameAsc:
                return SortByAttribute(source, m => m.member_name, descending: false);

            case MembersSortMode.ServerDesc:
                return SortByAttribute(source, m => m.member_server, descending: true);
            case MembersSortMode.ServerAsc:
                return SortByAttribute(source, m => m.member_server, descending: false);

            // None and any unlisted value leave the source in its incoming order.
            default:
                return source;
        }
    }

    private static IEnumerable<PlayerGuild.GuildMembersInfo> SortByOnlineGroup(
        IEnumerable<PlayerGuild.GuildMembersInfo> source,
        bool descending)
    {
        // Ordering on the is_online string puts "1" after "0", so descending lists online members
        // first. Within each group, names ascend, and role and level only break ties between equal
        // names.
        if (descending)
        {
            return source
                .OrderByDescending(m => m.is_online)
                .ThenBy(m => m.member_name)
                .ThenByDescending(m => m.member_role)
                .ThenByDescending(m => m.member_level);
        }

        return source
            .OrderBy(m => m.is_online)
            .ThenBy(m => m.member_name)
            .ThenByDescending(m => m.member_role)
            .ThenByDescending(m => m.member_level);
    }

    /// <summary>
    /// The key is typed as IComparable, so the default comparer calls CompareTo on the key values.
    /// Whichever direction is chosen, level and online flag always break ties in descending order.
    /// </summary>
    private static IEnumerable<PlayerGuild.GuildMembersInfo> SortByAttribute(
        IEnumerable<PlayerGuild.GuildMembersInfo> source,
        Func<PlayerGuild.GuildMembersInfo, IComparable> key,
        bool descending)
    {
        if (descending)
        {
            return source
                .OrderByDescending(key)
                .ThenByDescending(m => m.member_level)
                .ThenByDescending(m => m.is_online);
        }

        return source
            .OrderBy(key)
            .ThenByDescending(m => m.member_level)
            .ThenByDescending(m => m.is_online);
    }

    private static IEnumerable<PlayerGuild.GuildMembersInfo> SortByLastSeen(
        IEnumerable<PlayerGuild.GuildMembersInfo> source,
        bool descending)
    {
        if (descending)
        {
            return source
                .OrderByDescending(m => ParseLastSeen(m.member_last_online))
                .ThenByDescending(m => m.member_level)
                .ThenByDescending(m => m.is_online);
        }

        return source
            .OrderBy(m => ParseLastSeen(m.member_last_online))
            .ThenByDescending(m => m.member_level)
            .ThenByDescending(m => m.is_online);
    }

    /// <summary>
    /// Null, empty or unparsable input gives DateTime.MinValue, so those members sort as the
    /// oldest: last when descending and first when ascending.
    /// </summary>
    public static DateTime ParseLastSeen(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return DateTime.MinValue;

        // The fixed format is tried first. The general parse is a fallback that treats text
        // without a zone as UTC and converts text with a zone to UTC. DateTime comparison uses
        // ticks only and ignores Kind.
        if (DateTime.TryParseExact(raw, LastSeenFormat, InvCulture, DateTimeStyles.None, out var parsed) ||
            DateTime.TryParse(raw, InvCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
        {
            return parsed;
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// None, the default value, leaves the members unsorted.
    /// </summary>
    public enum MembersSortMode
    {
        None = 0,
        OnlineDesc,
        OnlineAsc,
        LevelDesc,
        LevelAsc,
        RebirthDesc,
        RebirthAsc,
        ClassDesc,
        ClassAsc,
        LastSeenDesc,
        LastSeenAsc,
        RoleDesc,
        RoleAsc,
        NameDesc,
        NameAsc,
        ServerDesc,
        ServerAsc,
    }

    public enum MembersOnlineFilter
    {
        /// <summary>
        /// ApplyFilter handles None and All the same way, and neither one removes anyone.
        /// </summary>
        None = 0,
        All,
        OnlineOnly,
        OfflineOnly,
    }
}
