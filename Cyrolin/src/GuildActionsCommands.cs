/*
 * Holds the invite-by-name action and the stateless helpers the guild Actions tab uses: regex
 * checks for Discord invite and webhook-style URLs, surrogate-aware truncation and compact cost
 * formatting. SendInviteByName trims the nickname and warns through the owning GuildActionsTab
 * when it is empty. Otherwise it logs the event and asks ObjectHelper to send the invite, clearing
 * the input field only when that call returns true.
 */
using System.Text.RegularExpressions;
using UnityEngine;

public class GuildActionsCommands
{
    /// <summary>
    /// Accepts http or https, an optional www, then discord.com/invite/ or discord.gg/, one code of
    /// letters, digits or hyphens and an optional trailing slash; case is ignored.
    /// </summary>
    static readonly Regex DiscordInviteRegex = new Regex(
        @"^https?://(www\.)?discord\.(com/invite/|gg/)[a-zA-Z0-9\-]+/?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    static readonly Regex DwhookRegex = new Regex(
        @"^https?://discord(app)?\.com/api/webhooks/\d+/[A-Za-z0-9_\-]+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    readonly GuildActionsTab _tab;
    readonly string _sceneName;

    public GuildActionsCommands(GuildActionsTab tab, string sceneName)
    {
        _tab = tab;
        _sceneName = sceneName;
    }

    public void SendInviteByName(ObjectHelper oh, string nickname, UnityEngine.UIElements.TextField sourceField)
    {
        if (!oh) return;
        string nick = nickname?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(nick)) { _tab.Warn(Assets.SimpleLocalization.LocalizationManager.Localize("ui.guild.actions.invite.empty")); return; }
        Debug.Log($"[INFO][{_sceneName}][GuildActionsCommands][SendInviteByName] guild_action_fired event=invite_by_name name={nick}");
        if (oh.invite_to_guild(nick) && sourceField != null) sourceField.SetValueWithoutNotify(string.Empty);
    }

    public static bool IsValidDiscordInvite(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;
        return DiscordInviteRegex.IsMatch(input);
    }

    public static bool IsValidDwhook(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;
        return DwhookRegex.IsMatch(input);
    }

    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength) return value;
        // Steps back one char when the cut would end on a high surrogate, so a pair is never
        // split: a length-4 string with a pair at indexes 2–3 and maxLength 3 returns 2 chars.
        if (maxLength > 0 && char.IsHighSurrogate(value[maxLength - 1])) maxLength--;
        return value.Substring(0, maxLength);
    }

    public static string FormatCost(int cost)
    {
        // Examples: 1_500_000 → "1.5M", 2_000 → "2K", 999 → "999"; the decimal separator follows
        // the current culture.
        if (cost >= 1_000_000) return (cost / (float)1_000_000).ToString("0.#") + "M";
        if (cost >= 1_000) return (cost / 1_000f).ToString("0.#") + "K";
        return cost.ToString();
    }
}
