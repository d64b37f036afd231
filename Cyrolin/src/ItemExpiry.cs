/*
 * Decides whether items with the ten-day expiry restriction are still usable, and stamps a
 * deadline onto new ones. The deadline is stored as the expires_at field in the item's metadata,
 * in Unix seconds. TryStart writes it, TryGetDeadline reads it, and IsUnavailable compares it with
 * Now(). TryReadCreationReply only accepts a creation reply that echoes that same deadline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Ten-day validity rule for items whose definition carries the ten-day expiry restriction.
/// </summary>
public static class ItemExpiry
{
    public const string DEADLINE_KEY = "expires_at";
    /// <summary>
    /// 864000 seconds.
    /// </summary>
    public const long TEN_DAYS_SECONDS = 60L*60L*24L * 10L;
    static readonly HashSet<string> NO_KEYS = new HashSet<string>();
    public static long Now()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
    public static bool RequiresDeadline(Item definition)
    {
        return definition?.restrictions != null && Array.IndexOf(definition.restrictions, Item.Restrictions.ten_day_expiry) >= 0;
    }
    /// <summary>
    /// Returns false on empty metadata or when the quoted key text is absent. The value must be
    /// unsigned digits only, since NumberStyles.None rejects a sign or whitespace, and it must be
    /// positive.
    /// </summary>
    public static bool TryGetDeadline(string metadata, out long deadline)
    {
        deadline = 0;
        if (string.IsNullOrEmpty(metadata) || metadata.IndexOf("\"" + DEADLINE_KEY + "\"", StringComparison.Ordinal) < 0)
        {
            return false;
        }
        var fields = SeasonalItemTokenEnvelope.ExtractUnknownTopLevelFields(metadata, NO_KEYS);
        return fields.TryGetValue(DEADLINE_KEY, out var raw) &&
            long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out deadline) &&
            deadline > 0;
    }
    public static bool IsUnavailable(Item definition, string metadata)
    {
        // A stored deadline decides on its own, and the item is unavailable from the deadline
        // second on: deadline 500 means it is unavailable when Now() is 500. Without a readable
        // deadline, a restricted item counts as unavailable and an unrestricted one as available.
        return TryGetDeadline(metadata, out var deadline) ? Now() >= deadline : RequiresDeadline(definition);
    }
    public static bool TryStart(Item definition, InventoryItem item)
    {
        if (item == null) return false;
        if (TryGetDeadline(item.meta_data, out var deadline)) return Now() < deadline;
        if (!RequiresDeadline(definition)) return true;
        // Only items that have not been saved yet may start a new deadline.
        if (item.itemUniqueID > 0) return false;
        // Refuse any existing metadata that is not an object.
        // Never fall through to replacing empty metadata after such unexpected state.
        var raw = item.meta_data;
        if (!string.IsNullOrEmpty(raw) && (!raw.StartsWith("{") || !raw.EndsWith("}"))) return false;
        var fields = SeasonalItemTokenEnvelope.ExtractUnknownTopLevelFields(raw, NO_KEYS);
        if (fields.ContainsKey(DEADLINE_KEY) || (!string.IsNullOrEmpty(raw) && fields.Count == 0 && raw.Trim() != "{}")) return false;
        // The deadline is Now() plus 864000; for example, 1000 becomes 865000.
        fields.Add(DEADLINE_KEY, (Now() + TEN_DAYS_SECONDS).ToString(CultureInfo.InvariantCulture));
        item.meta_data = SeasonalItemTokenEnvelope.RebuildWithUnknownFields(string.Empty, fields);
        return true;
    }
    /// <summary>
    /// Example: with a deadline of 500, the reply "42%EXPIRY1%500" gives uid 42, and "42" alone is
    /// refused. Without a deadline, the whole reply must parse as a positive int.
    /// </summary>
    public static bool TryReadCreationReply(string reply, string metadata, out int uid)
    {
        uid = 0;
        if (TryGetDeadline(metadata, out var deadline))
        {
            var suffix = "%EXPIRY1%" + deadline.ToString(CultureInfo.InvariantCulture);
            // Accept only a reply that carries the confirmed deadline marker.
            if (reply == null || !reply.EndsWith(suffix, StringComparison.Ordinal)) return false;
            reply = reply.Substring(0, reply.Length - suffix.Length);
        }
        return int.TryParse(reply, out uid) && uid > 0;
    }
}
