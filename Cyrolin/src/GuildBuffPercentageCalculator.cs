/*
 * Turns a guild bonus type, guild level and member count into display text. The percentage comes
 * straight from GuildBenefitTable through ComputePct, and FormatBonusPct puts a plus sign in front
 * of it. ShortName and Tooltip give the compact and hover forms of the same bonus, and Tooltip
 * adds a localized expiry line built by FormatExpiryDate. ClassLetter and RoleLetter are
 * independent lookups from string codes to one- or two-letter tags.
 */
using System;
using System.Globalization;
using Assets.SimpleLocalization;

/// <summary>
/// Guild buff percentages and their display text: percentages come from
/// <c>GuildBenefitTable</c>, with short names, tooltips and expiry dates.
/// </summary>
public static class GuildBuffPercentageCalculator
{
    public static string FormatBonusPct(Guild.bonus type, int guildLevel, int memberCount)
    {
        // The number is printed with the current culture's default float format and no fixed
        // decimal count, so 2.5 shows as "+2.5% Player EXP" and a whole 5 as "+5% Player EXP".
        float pct = ComputePct(type, guildLevel, memberCount);
        switch (type)
        {
            case Guild.bonus.exp_player:
                return string.Format("+{0}% {1}", pct, GuildUiLocalization.Localize("ui.guild.buffs.tooltip.exp_player", "Player EXP"));
            case Guild.bonus.exp_training:
                return string.Format("+{0}% {1}", pct, GuildUiLocalization.Localize("ui.guild.buffs.tooltip.exp_training", "Training EXP"));
            case Guild.bonus.walking_speed:
                return string.Format(
                    "+{0}% {1}",
                    pct,
                    GuildUiLocalization.Localize("ui.guild.buffs.tooltip.walk_spd", "Walking SPD"));
            // Any other bonus type gets only the generic label, and the percentage computed above
            // is not shown.
            default:
                return GuildUiLocalization.Localize("ui.guild.buffs.tooltip.generic", "Guild Buff");
        }
    }

    /// <summary>
    /// Returns the table value unchanged. FormatBonusPct goes through this same path, so the raw
    /// number and the formatted text agree.
    /// </summary>
    public static float ComputePct(Guild.bonus type, int guildLevel, int memberCount)
    {
        return GuildBenefitTable.CalculatePercentage(type, guildLevel, memberCount);
    }

    public static string ShortName(Guild.bonus bonus)
    {
        switch (bonus)
        {
            case Guild.bonus.exp_player:
                return GuildUiLocalization.Localize("ui.guild.buffs.short.exp_player", "EXP");
            case Guild.bonus.exp_training:
                return GuildUiLocalization.Localize("ui.guild.buffs.short.exp_training", "TRN");
            case Guild.bonus.walking_speed:
                return GuildUiLocalization.Localize("ui.guild.buffs.short.walk_spd", "SPD");
            default:
                return GuildUiLocalization.Localize("ui.guild.buffs.short.generic", "BUFF");
        }
    }

    /// <summary>
    /// Hover text: the buff name, then its expiry line.
    /// </summary>
    public static string Tooltip(Guild.bonus bonus, long expiryDate)
    {
        // The expiry line is localized with the formatted stamp as its argument, for example
        // "Expires on 05 Mar 18:30" with the English fallback.
        string stamp = FormatExpiryDate(expiryDate);
        string italic = GuildUiLocalization.LocalizeFormat("ui.guild.buffs.expires_on", "Expires on {0}", stamp);
        string upright;
        switch (bonus)
        {
            case Guild.bonus.exp_player:
                upright = GuildUiLocalization.Localize("ui.guild.buffs.tooltip.exp_player", "Player EXP");
                break;
            case Guild.bonus.exp_training:
                upright = GuildUiLocalization.Localize("ui.guild.buffs.tooltip.exp_training", "Training EXP");
                break;
            case Guild.bonus.walking_speed:
                upright = GuildUiLocalization.Localize("ui.guild.buffs.tooltip.walk_spd", "Walking speed");
                break;
            default:
                upright = GuildUiLocalization.Localize("ui.guild.buffs.tooltip.generic", "Guild Buff");
                break;
        }
        // The name comes first and the expiry sits on the second line, joined by a newline.
        return $"{upright}\n{italic}";
    }

    /// <summary>Long form of an expiry stamp for the tooltip line.</summary>
    public static string FormatExpiryDate(long expiryDate)
    {
        CultureInfo culture;
        // Only these two language names pick a culture of their own, and every other language,
        // including an unset one, formats with en-US.
        string language = LocalizationManager.Language;
        if (language == "PortugueseBR")
        {
            culture = CultureInfo.GetCultureInfo("pt-BR");
        }
        else if (language == "Spanish")
        {
            culture = CultureInfo.GetCultureInfo("es-ES");
        }
        else
        {
            culture = CultureInfo.GetCultureInfo("en-US");
        }

        // Seconds since the Unix epoch are converted to the device's local time before formatting,
        // so the same stamp can read differently across time zones. The day and month abbreviation
        // follow the chosen culture. A value outside the range DateTimeOffset supports throws
        // here.
        return DateTimeOffset.FromUnixTimeSeconds(expiryDate).ToLocalTime().ToString("dd MMM HH:mm", culture);
    }

    public static string ClassLetter(string cls)
    {
        switch (cls)
        {
            case "class.warrior":
                return "W";
            case "class.hunter":
                return "H";
            case "class.wizard":
                return "Z";
            case "class.paladin":
                return "P";
            default:
                // Any unrecognized class string, including null, yields a question mark.
                return "?";
        }
    }

    public static string RoleLetter(string role)
    {
        // The role arrives as a numeric string, not an int. Codes other than the five listed, and
        // null, give a question mark.
        switch (role)
        {
            case "7":
                return "Ow";
            case "3":
                return "Mo";
            case "2":
                return "Of";
            case "1":
                return "Mb";
            case "0":
                return "Rc";
            default:
                return "?";
        }
    }
}
