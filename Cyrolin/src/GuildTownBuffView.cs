/*
 * Builds UI Toolkit buff cards for the town totems a guild holds, and supplies the icon, town name
 * and bonus text used on them. AddOwnedBuffs walks the guild's town rows and keeps those for
 * recognised towns whose owner id equals the guild's id. It appends one card per kept row to the
 * given container. Each card takes its icon through GetIcon and IconName, its title from
 * FormatBonus, and its other lines from GuildUiLocalization with English fallbacks.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

public static class GuildTownBuffView
{
    // Town icons come from the UI2 atlas; the abyss town uses the gold item icon.
    public static string IconName(string town)
    {
        // The abyss check runs before TownTotems.IsTown, so abyss gets an icon name whatever
        // IsTown says; any other unrecognised town yields null.
        if (town == "abyss") return "items_icon_gold";
        return TownTotems.IsTown(town) ? "guild_buff_totem_" + town : null;
    }

    public static Sprite GetIcon(string town)
    {
        // The null-conditional yields a null sprite when the resources database instance is not
        // set.
        return list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas(IconName(town));
    }

    public static string TownName(string town)
    {
        // The key is built from the raw town id, e.g. ui.town.name.abyss; the fallback is Grimhold
        // for abyss and the id itself for every other town.
        string fallback = town == "abyss" ? "Grimhold" : town;
        return GuildUiLocalization.Localize("ui.town.name." + town, fallback);
    }

    public static void AddOwnedBuffs(VisualElement bag, PlayerGuild guild)
    {
        // No guild, or a guild id of zero or below, leaves the container untouched.
        if (guild == null || guild.PlayerGuildID <= 0) return;

        foreach (TownRowWire row in guild.TownRows)
        {
            if (row == null || !TownTotems.IsTown(row.town)) continue;
            // Rows held by other guilds are skipped, so only totems this guild owns become cards.
            if (row.guildId != guild.PlayerGuildID) continue;

            bag.Add(BuildCard(row));
        }
    }

    static VisualElement BuildCard(TownRowWire row)
    {
        VisualElement card = new VisualElement();
        card.AddToClassList("buff-slot-rich");
        card.AddToClassList("town-buff");

        // Ignoring picking on the icon and labels lets pointer hover fall through to the card,
        // which carries the tooltip.
        VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("buff-slot__icon");
        Sprite sprite = GetIcon(row.town);
        AtlasIcon.Set(icon, sprite, true);
        card.Add(icon);

        VisualElement info = new VisualElement();
        info.AddToClassList("buff-slot__info");

        string townName = TownName(row.town);
        // A null or empty server name shows the localized Unknown text instead.
        string serverName = string.IsNullOrEmpty(row.server)
            ? GuildUiLocalization.Localize("ui.guild.towns.unknown", "Unknown")
            : row.server;
        string source = GuildUiLocalization.LocalizeFormat(
            "ui.guild.towns.buff.source", "{0} totem · {1}", townName, serverName);
        string duration = GuildUiLocalization.Localize(
            "ui.guild.towns.buff.duration", "Global · Active while your guild owns this totem.");

        AddLabel(info, FormatBonus(row.town), "buff-slot__title");
        AddLabel(info, source, "buff-slot__expiry");
        AddLabel(info, duration, "buff-slot__expiry");
        // The tooltip repeats the three label lines separated by newlines; for a bonus kind
        // FormatBonus does not handle, the title and the first tooltip line are empty.
        card.tooltip = FormatBonus(row.town) + "\n" + source + "\n" + duration;

        card.Add(info);
        return card;
    }

    static void AddLabel(VisualElement parent, string text, string className)
    {
        // Rich text is off so names and server text are shown literally rather than parsed as
        // markup.
        Label label = new Label(text) { enableRichText = false, pickingMode = PickingMode.Ignore };
        label.AddToClassList(className);
        // Normal white space lets long lines wrap inside the card.
        label.style.whiteSpace = WhiteSpace.Normal;
        parent.Add(label);
    }

    /// <summary>
    /// Formats the town's bonus as a localized percentage derived from its
    /// bonus factor.
    /// </summary>
    public static string FormatBonus(string town)
    {
        string prefix;
        string fallback;
        // Each supported bonus kind picks a localization key and an English template with one
        // placeholder for the percentage.
        switch (TownTotems.BonusKind(town))
        {
            case Guild.bonus.walking_speed:
                prefix = "ui.guild.towns.bonus.walking_speed";
                fallback = "+{0}% movement speed";
                break;
            case Guild.bonus.damage:
                prefix = "ui.guild.towns.bonus.damage";
                fallback = "+{0}% damage to monsters";
                break;
            case Guild.bonus.exp_player:
                prefix = "ui.guild.towns.bonus.exp_player";
                fallback = "+{0}% monster-kill experience";
                break;
            case Guild.bonus.exp_training:
                prefix = "ui.guild.towns.bonus.exp_training";
                fallback = "+{0}% training experience";
                break;
            case Guild.bonus.attack_speed:
                prefix = "ui.guild.towns.bonus.attack_speed";
                fallback = "+{0}% attack speed";
                break;
            case Guild.bonus.monster_gold:
                prefix = "ui.guild.towns.bonus.monster_gold";
                fallback = "+{0}% gold from monsters";
                break;
            default:
                // Other bonus kinds give an empty string rather than any template text.
                return string.Empty;
        }

        // The factor is a multiplier: 1.15f minus 1 is about 0.15, times 100 is about 14.99999,
        // and the whole-number format rounds that to 15, giving "+15% movement speed" with the
        // fallback template; the invariant culture keeps the digits independent of the player's
        // locale.
        string percent = ((TownTotems.BonusFactor(town) - 1f) * 100f)
            .ToString("0", CultureInfo.InvariantCulture);
        return GuildUiLocalization.LocalizeFormat(prefix, fallback, percent);
    }
}
