/*
 * Posts a system chat line about a VIP plan's remaining time, at most once per plan and end value
 * in a row. Show remembers the last "plan|end" pair it posted in a static field, and Reset clears
 * it so the same pair posts again. Text builds localized wording and returns null once the end has
 * passed.
 */
using System;
using System.Globalization;

public static class VipLoginLine
{
    private static string shown;

    public static void Show(IRC_engine chat, string[] vars)
    {
        var plan = vars != null && vars.Length > 0 ? vars[0] ?? "" : "";
        var end = vars != null && vars.Length > 1 ? vars[1] ?? "" : "";
        if (chat == null || plan.Length == 0 || shown == plan + "|" + end) return;
        shown = plan + "|" + end;
        var text = Text(plan, end, DateTime.Now);
        if (text != null) chat.injectChat_text(text, "System", "system");
    }

    public static void Reset() => shown = null;

    public static string Text(string plan, string end, DateTime now)
    {
        if (!DateTimeOffset.TryParse(end, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var utc))
            return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.vip.login.active", "{0} active"), plan);
        if (utc <= new DateTimeOffset(now)) return null;
        // Days count local calendar dates, not hours: ending tomorrow at 01:00 with now at 23:00
        // gives 1 day left.
        var days = (utc.LocalDateTime.Date - now.Date).Days;
        if (days <= 0) return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.vip.login.today", "{0} ends today"), plan);
        return days == 1 ? string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.vip.login.day", "{0} active: 1 day left"), plan) : string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.vip.login.days", "{0} active: {1} days left"), plan, days);
    }
}
