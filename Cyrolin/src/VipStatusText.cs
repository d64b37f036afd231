using System;
using System.Globalization;
using Assets.SimpleLocalization;

// Subscription status texts: the row badge (the plan, else "not active"), a
// detail line naming the plan and the date it ends, a compact time-left badge,
// and an expiry line for the Account rows.
public static class VipStatusText
{
        // The server's clock (SkinSaleClock) rather than the device's own: the
        // expiry parses as an absolute time already, and device clocks skew.
        public static DateTimeOffset Now() => new DateTimeOffset(DateTime.SpecifyKind(
                SkinSaleClock.UtcNow, DateTimeKind.Utc));

        static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

        // "V.I.P" in the raw plan name is shown as "VIP".
        public static string Plan(string plan) => (plan ?? "").Replace("V.I.P", "VIP");

        // The end instant and the left-to-run time, or false when there is no
        // plan or the expiry does not parse.
        static bool End(string plan, string end, DateTimeOffset now,
                out DateTimeOffset expiry, out TimeSpan left)
        {
                left = TimeSpan.Zero;
                expiry = default;
                // Both outs are set first because the && chain can stop before TryParse or the
                // assignment runs. AssumeUniversal reads an expiry with no offset as UTC. The "is
                // { }" test always holds for a TimeSpan; it only lets left be assigned inside the
                // chain.
                return !string.IsNullOrEmpty(plan) && DateTimeOffset.TryParse(end,
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expiry)
                        && (left = expiry - now) is { };
        }

        // Something is bought, lapsed or not (non-empty plan).
        public static bool Shown(string plan) => !string.IsNullOrEmpty(plan);

        // Compact badge ("29d", "23h"); empty when there is no expiry to count
        // down to. Under a day the hours round up, and a passed expiry reads "<1h".
        public static string Short(string plan, string end, DateTimeOffset now)
        {
                if (!End(plan, end, now, out _, out var left)) return "";
                // Whole days are truncated, so 29.9 days left reads "29d".
                if (left.TotalDays >= 1) return $"{(int)left.TotalDays}d";
                // Hours round up, so 2.2h reads "3h" and 30 minutes reads "1h". Zero or negative
                // time left reads "<1h".
                return left > TimeSpan.Zero ? $"{Math.Max(1, (int)Math.Ceiling(left.TotalHours))}h" : "<1h";
        }

        // Under three days left.
        public static bool Warn(string plan, string end, DateTimeOffset now) =>
                End(plan, end, now, out _, out var left) && left.TotalDays < 3;

        // The game's language for the date: Spanish and Portuguese use their own
        // culture, English and the rest stand on en-GB.
        static CultureInfo Culture()
        {
                // Matched against the localization language names exactly; any other value falls
                // to en-GB.
                string language = LocalizationManager.Language;
                return CultureInfo.GetCultureInfo(
                        language == "Spanish" ? "es-ES" :
                        language == "PortugueseBR" ? "pt-BR" : "en-GB");
        }

        // The expiry line's date, in the local device time.
        public static string When(DateTimeOffset expiry) =>
                expiry.ToLocalTime().ToString("d MMM yyyy, HH:mm", Culture());

        // Detail line: empty without a plan, the plan alone when the expiry is
        // missing, otherwise the plan and the date it ends.
        public static string Detail(string plan, string end, DateTimeOffset now) =>
                !Shown(plan) ? ""
                : !End(plan, end, now, out var expiry, out _) ? Plan(plan)
                : string.Format(L("ui.vip.status.detail", "{0} ends {1}"),
                        Plan(plan), When(expiry));

        // Account rows: "not active" when nothing is bought, otherwise the plan
        // with the time it has left.
        public static string Line(string plan, string end, DateTimeOffset now)
        {
                if (!Shown(plan)) return L("ui.vip.status.none", "VIP · not active");
                if (!End(plan, end, now, out _, out var left)) return Plan(plan);
                // 2.5 days reads "2 days". From one day up to two it uses the singular key.
                if (left.TotalDays >= 2) return string.Format(
                        L("ui.vip.status.days", "{0} · {1} days"),
                        Plan(plan), (int)left.TotalDays);
                if (left.TotalDays >= 1) return string.Format(
                        L("ui.vip.status.day", "{0} · 1 day"), Plan(plan));
                // Hours round up, so 90 minutes reads "2 h". A passed expiry reads "ends today".
                return left > TimeSpan.Zero
                        ? string.Format(L("ui.vip.status.hours", "{0} · {1} h"),
                                Plan(plan), Math.Max(1, (int)Math.Ceiling(left.TotalHours)))
                        : string.Format(L("ui.vip.status.today", "{0} · ends today"), Plan(plan));
        }

        // The Account rows' second line: the moment the plan ends, or empty
        // when there is no plan or no expiry.
        public static string EndLine(string plan, string end, DateTimeOffset now) =>
                End(plan, end, now, out var expiry, out _)
                        ? string.Format(L("ui.vip.status.ends", "Ends {0}"), When(expiry)) : "";

        // The member status (plan, expiry), read from the local player's
        // PlayerStats; empty when there is no local player.
        public static Func<(string plan, string end)> Source = () =>
        {
                // Public and assignable, so another status source can replace this one.
                var member = ObjectHelper.Current != null && ObjectHelper.Current.LocalPlayerObject != null
                        ? ObjectHelper.Current.LocalPlayerObject.GetComponent<PlayerStats>() : null;
                // Null fields become "", so callers never get a null plan or end.
                return member != null
                        ? (member.vip_sub_plan_name ?? "", member.vip_next_billing_time ?? "")
                        : ("", "");
        };
}
