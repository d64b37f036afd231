/*
 * Builds the guild home screen, the management screen and the member-list controls of the guild
 * quest panel out of UI Toolkit elements. RenderHome reads the guild from guildSource, writes a
 * heading, then fills body, footer and actions according to the section string ("home", "notice",
 * "buffs", "totems", "eggs"). RenderManagement checks the player's role against the current
 * section and route and falls back to "ranks" when they do not match. It then either draws into
 * body or shows the legacy forms and moves their buttons. Click handlers change shared fields such
 * as section, buffPage, page, memberRank or signature and then call Render.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GuildQuestView
{
    private void RenderHome()
    {
        var guild = guildSource();
        // The eggs section returns before the heading is drawn, and it is reached even while guild
        // is still null.
        if (section == "eggs") { RenderGuildEggs(guild); return; }
        // Any section other than buffs, totems, notice or eggs, including "home", gets the "Guild
        // home" title.
        var detail = section == "buffs" ? L("ui.guild.activebuffs", "Active buffs")
            : section == "totems" ? L("ui.guild.quest.totems", "Totems")
            : section == "notice" ? L("ui.guild.quest.notice", "Guild notice") : L("ui.guild.quest.guildhome", "Guild home");
        // With a null guild both the name and the stats line are empty strings. Example: level 4.7
        // with 12 of 20 members gives "Level 4 · 12 / 20 Members", because FloorToInt drops the
        // fraction.
        Heading(detail, guild == null ? "" : guild.PlayerGuildName, guild == null ? "" : L("ui.guild.quest.level", "Level") + " " + Mathf.FloorToInt(guild.Guild_level).ToString() + " · " + guild.PlayerGuildMembers.ToString() + " / " + guild.PlayerGuildSize_v2.ToString() + " " + L("ui.guild.tab.members", "Members"));
        // Returning here means no content, action buttons or Discord link exist while the guild is
        // loading.
        if (guild == null) { body.Add(Text(L("ui.guild.loading", "Loading..."), "gq-muted")); return; }
        // The buffs page returns early, so it gets neither the Donate action nor the Discord link.
        if (section == "buffs") { RenderBuffsPage(guild); return; }
        if (section == "home" || section == "notice")
        {
            // An empty notice falls back to the placeholder text. Rich text is enabled, so markup
            // tags in the notice are rendered rather than shown.
            var content = new Label(string.IsNullOrEmpty(guild.Guild_motd) ? L("ui.motd.empty", "No message set.") : guild.Guild_motd) { name = "Guild/Notice", enableRichText = true };
            content.AddToClassList("gq-notice");
            // The notice section wraps the message in a vertical scroll so a long notice can
            // scroll. On home it sits inline above the columns.
            if (section == "notice")
            {
                var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "Guild/NoticeScroll", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
                scroll.Add(content);
                body.Add(scroll);
            }
            else body.Add(content);
        }
        // The notice section shows only the message, so the columns, bank and totem lists are
        // skipped.
        if (section != "notice")
        {
        var columns = new VisualElement();
        columns.AddToClassList("gq-columns");
        body.Add(columns);
        // On the totems page the primary column must scroll because it lists every town. Elsewhere
        // it is a plain element holding the buffs.
        var primary = section == "totems" ? (VisualElement)new ScrollView(ScrollViewMode.Vertical) { name = "Guild/TotemScroll", horizontalScrollerVisibility = ScrollerVisibility.Hidden } : new VisualElement();
        primary.AddToClassList("gq-grow");
        columns.Add(primary);
        if (section == "totems")
        {
            RenderTowns(primary, false);
            // The help text depends on FeatureStateReader.OrbHidden for "orb_totem_v1". When it
            // returns true, the wording leaves out orb delivery. If the guild has no PlayerGeneral
            // component, ?. passes null as the feature list.
            primary.Add(Text(FeatureStateReader.OrbHidden(guild.GetComponent<PlayerGeneral>()?.enabledFeatures, "orb_totem_v1") ? L("ui.guild.towns.defense.noorbs", "Town defense applies against players who attack your totem until they leave its area. These fights cause no karma change.") : L("ui.guild.towns.defense", "Town defense applies against players who attack your totem or deliver enemy orbs to it until they leave its area. These fights cause no karma change."), "gq-help"));
        }
        else
        {
            // Home layout: buffs go in the growing primary column, and a scrolling side rail holds
            // the owned totems and orb delivery.
            var rail = new ScrollView(ScrollViewMode.Vertical) { name = "Guild/TotemRail", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            rail.AddToClassList("gq-rail");
            columns.Add(rail);
            RenderBuffs(primary, guild);
            RenderTowns(rail, true);
            RenderTotemOrbDelivery(rail, guild);
            // The bank is added to body rather than to columns, so it appears below both columns.
            RenderHomeBank(body, guild);
        }
        }
        // Donate appears on every section that reaches this point: home, notice and totems.
        Action("Donate", L("ui.guild.quest.donate", "Donate"), () => Go(GuildPanelController.GuildTab.Donations));
        // Role 3 or higher unlocks notice editing and buff buying. This is the same threshold
        // ManagementEntries uses for "notice-edit".
        if (guild.PlayerGuildRole >= 3)
        {
            Action("EditNotice", L("ui.guild.quest.notice", "Guild notice"), () => Go(GuildPanelController.GuildTab.ModPanel));
            Action("BuyBuffs", L("ui.guild.quest.buybuffs", "Buy buffs"), () => Home("buffs"));
        }
        // A link that is empty or only whitespace counts as absent, so no Discord button is made.
        if (!string.IsNullOrWhiteSpace(guild.Guild_discord_invite_link))
        {
            var link = new Button(() => Application.OpenURL(guild.Guild_discord_invite_link)) { name = "Guild/Discord" };
            DiscordLinkButton.Decorate(link, null);
            DiscordLinkButton.Caption(link, L("ui.guild.modpanel.section.discord", "Discord"));
            // The phone layout is detected by the gq-phone-floor class on Root. There the link
            // gets touch sizing and a minimum width of touchUnits.
            if (Root.ClassListContains("gq-phone-floor"))
            {
                Touch(link);
                link.style.minWidth = touchUnits;
            }
            footer.Add(link);
        }
    }

    /// <summary>
    /// Gold and gems get one row each. 7700 and 7701 are passed on only as the item ids used to
    /// look up each row's icon.
    /// </summary>
    private void RenderHomeBank(VisualElement parent, PlayerGuild guild)
    {
        var bank = new VisualElement { name = "Guild/Bank" };
        bank.AddToClassList("gq-bank");
        parent.Add(bank);
        AddHomeBankCurrency(bank, "Gold", 7700, guild.Guild_bank_gold, L("ui.guild.dashboard.section.gold", "Gold"), L("ui.guild.quest.bank.gold.help", "Members donate gold. Moderators and leaders buy buffs. Only the leader buys member capacity and guild levels."));
        AddHomeBankCurrency(bank, "Gems", 7701, guild.Guild_bank_IAP_gems, L("ui.guild.statistics.currency.gems", "Gems"), L("ui.guild.quest.bank.gems.help", "Members donate gems. Moderators and leaders buy buffs. Only the leader buys member capacity and guild levels."));
    }

    /// <summary>
    /// Element names derive from the currency string. For example, "Gold" yields
    /// "Guild/BankGoldRow", "Guild/BankGold", "Guild/BankGoldIcon", "Guild/BankGoldCurrency",
    /// "Guild/BankGoldBalance" and "Guild/BankGoldHelp". The whole button opens the Donations tab.
    /// </summary>
    private void AddHomeBankCurrency(VisualElement bank, string currency, int itemId, long balance, string title, string help)
    {
        var prefix = "Guild/Bank" + currency;
        var row = new VisualElement { name = prefix + "Row" };
        row.AddToClassList("gq-bank-row");
        bank.Add(row);
        var button = new Button(() => Go(GuildPanelController.GuildTab.Donations)) { name = prefix };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("gq-button");
        button.AddToClassList("gq-bank-button");
        row.Add(button);
        // If list_of_resourcesDB.instance is null, ?. hands null to AtlasIcon.Resolve.
        button.Add(SpriteIcon(AtlasIcon.Resolve(list_of_resourcesDB.instance?.getItemIcon(itemId)), prefix + "Icon"));
        // Ignoring picking keeps the text container from taking pointer events, so clicks on the
        // text reach the button.
        var copy = new VisualElement { pickingMode = PickingMode.Ignore };
        copy.AddToClassList("gq-bank-copy");
        button.Add(copy);
        var currencyLabel = Text(title, "gq-bank-currency");
        currencyLabel.name = prefix + "Currency";
        copy.Add(currencyLabel);
        // "N0" adds group separators and no decimals; in an English culture 1234567 shows as
        // "1,234,567".
        var amountLabel = Text(balance.ToString("N0"), "gq-value");
        amountLabel.name = prefix + "Balance";
        copy.Add(amountLabel);
        var helpLabel = Text(help, "gq-bank-help");
        helpLabel.name = prefix + "Help";
        row.Add(helpLabel);
        // On phone layouts the help text is also attached as a tooltip on the button.
        if (Root.ClassListContains("gq-phone-floor"))
        {
            button.tooltip = help;
        }
    }

    /// <summary>
    /// Buffs are shown two per page. pageCount is ceil(total / 2) with a minimum of 1: 0 buffs give
    /// 1 page, 3 give (3+1)/2 = 2, and 4 give (4+1)/2 = 2.
    /// </summary>
    private void RenderBuffs(VisualElement parent, PlayerGuild guild)
    {
        var total = guild.guildBonuses.Count;
        var pageCount = Math.Max(1, (total + 2 - 1) / 2);
        // Clamping pulls buffPage back into range when the buff list has shrunk since the page was
        // chosen.
        buffPage = Mathf.Clamp(buffPage, 0, pageCount - 1);
        RenderBuffsHeading(parent, pageCount);
        // With zero buffs, start and end are both 0, so only this message is drawn.
        if (total == 0)
        {
            parent.Add(Text(L("ui.guild.quest.nobuffs", "No active buffs."), "gq-help"));
        }

        // Example: buffPage 1 with 3 buffs gives start 2 and end min(3, 4) = 3, so only the third
        // buff is shown.
        var start = buffPage * 2;
        var end = Math.Min(total, start + 2);
        for (var index = start; index < end; index++)
        {
            var bonus = guild.guildBonuses[index];
            // The numeric ID is cast to the Guild.bonus enum, which selects both the sprite and
            // the percentage text.
            var kind = (Guild.bonus)bonus.ID;
            var row = new VisualElement { name = "Guild/Buff/" + bonus.ID.ToString() };
            row.AddToClassList("gq-data-row");
            row.Add(SpriteIcon(GuildBuffsTab.GetGuildBuffSprite(kind), "Guild/BuffIcon/" + bonus.ID.ToString()));
            // The percentage is computed from the buff kind, the floored guild level and the
            // member capacity.
            var magnitude = Text(GuildBuffPercentageCalculator.FormatBonusPct(kind, Mathf.FloorToInt(guild.Guild_level), guild.PlayerGuildSize_v2), "gq-grow");
            row.Add(magnitude);
            // expiry_date is compared with the current Unix time in seconds. Once the buff has
            // expired, the difference passed to RemainingText is negative.
            row.Add(Text(RemainingText(bonus.expiry_date - DateTimeOffset.UtcNow.ToUnixTimeSeconds()), "gq-muted"));
            row.tooltip = GuildBuffPercentageCalculator.Tooltip(kind, bonus.expiry_date);
            parent.Add(row);
        }
    }

    /// <summary>
    /// total here is the page count, not the buff count. A single page gets a plain section
    /// heading, while several pages add a Next button. Its label is 1-based, for example "Next · 1
    /// / 2".
    /// </summary>
    private void RenderBuffsHeading(VisualElement parent, int total)
    {
        var title = L("ui.guild.activebuffs", "Active buffs");
        if (total == 1)
        {
            Section(parent, title);
            return;
        }

        var heading = new VisualElement();
        heading.AddToClassList("gq-section");
        heading.AddToClassList("gq-buffs-heading");
        heading.Add(Text(title, "gq-grow"));
        // The modulo wraps the page index, so with 2 pages clicks go 0 → 1 → 0. buffPage is read
        // at click time, and Render redraws with the new page.
        Button pageButton = new Button(() => { buffPage = (buffPage + 1) % total; Render(); })
        {
            name = "Guild/BuffPage",
            text = L("ui.next", "Next") + " · " + (buffPage + 1).ToString() + " / " + total.ToString()
        };
        pageButton.AddToClassList("ll-btn");
        pageButton.AddToClassList("ll-v3-button");
        pageButton.AddToClassList("gq-button");
        heading.Add(pageButton);
        parent.Add(heading);
    }

    /// <summary>
    /// compact selects owned towns only, for the home rail; otherwise every town is listed, for the
    /// totems page. compact also picks the heading, the empty message and the footnotes.
    /// </summary>
    private void RenderTowns(VisualElement parent, bool compact)
    {
        Section(parent, compact ? L("ui.guild.quest.ownedtotems", "Owned totems") : L("ui.guild.quest.totems", "Totems"));
        var towns = compact ? OwnedTowns() : AllTowns();
        foreach (var town in towns)
        {
            AddTownRow(parent, town, compact);
        }
        // The empty message is added after the loop, which adds no rows in that case.
        if (towns.Count == 0)
        {
            parent.Add(Text(compact ? L("ui.guild.quest.nototems", "Your guild owns no totems.") : L("ui.guild.towns.empty", "No town data available."), "gq-help"));
        }
        parent.Add(Text(compact ? L("ui.guild.towns.buff.duration", "Global · Active while your guild owns this totem.") : L("ui.guild.towns.scope", "Bonuses apply to all owner-guild members on every map and server."), "gq-help"));
        if (!compact)
        {
            parent.Add(Text(L("ui.guild.towns.capture", "Capture is free. Fight an owned totem on its listed server. Other servers show its banner."), "gq-help"));
        }
    }

    /// <summary>
    /// Each row collects display name, owner, server and bonus strings and joins them on separate
    /// lines as the row tooltip. A guildId above 0 counts as owned.
    /// </summary>
    private void AddTownRow(VisualElement parent, TownRowWire town, bool compact)
    {
        var display = GuildTownBuffView.TownName(town.town);
        var bonus = GuildTownBuffView.FormatBonus(town.town);
        var owner = string.IsNullOrEmpty(town.guildName) ? L("ui.guild.towns.unknown", "Unknown") : town.guildName;
        var owned = town.guildId > 0;
        // The owner text reads "Your guild" when the id matches the player's guild. If guildSource
        // returns null, the comparison is false and the generic "Owner" form is used.
        var ownerLabel = owned
            ? GuildUiLocalization.LocalizeFormat(town.guildId == guildSource()?.PlayerGuildID ? "ui.guild.towns.owner.you" : "ui.guild.towns.owner.label", town.guildId == guildSource()?.PlayerGuildID ? "Your guild: {0}" : "Owner: {0}", owner)
            : L("ui.guild.towns.unclaimed", "Unclaimed — defeat to capture");
        // Unowned totems show "Any PvP server". An owned totem with no server name shows
        // "Unknown".
        var server = !owned ? L("ui.guild.towns.server.unclaimed", "Any PvP server") : string.IsNullOrEmpty(town.server) ? L("ui.guild.towns.unknown", "Unknown") : town.server;
        var serverLabel = GuildUiLocalization.LocalizeFormat("ui.guild.towns.server", "Totem server: {0}", server);
        var row = new VisualElement { name = "Guild/Totem/" + town.town, tooltip = display + "\n" + ownerLabel + "\n" + serverLabel + "\n" + bonus };
        row.AddToClassList("gq-data-row");
        row.AddToClassList("gq-totem-row");
        if (!compact) row.AddToClassList("gq-world-totem-row");
        row.Add(SpriteIcon(GuildTownBuffView.GetIcon(town.town), "Guild/TotemIcon/" + town.town));
        var copy = new VisualElement();
        copy.AddToClassList("gq-grow");
        copy.AddToClassList("gq-totem-copy");
        copy.Add(Text(display, "gq-row-title"));
        if (compact)
        {
            // The compact note uses the raw town.server, not the localized server label. An empty
            // server therefore leaves only the bonus.
            copy.Add(Text(CompactTownNote(town.server, bonus), "gq-row-note"));
        }
        else
        {
            AddTownLine(copy, ownerLabel, "Guild/TotemOwner/" + town.town);
            AddTownLine(copy, serverLabel, "Guild/TotemServer/" + town.town);
            AddTownLine(copy, bonus, "Guild/TotemBonus/" + town.town);
        }
        row.Add(copy);
        parent.Add(row);
    }

    /// <summary>
    /// Example: ("S1", "+5%") returns "S1 · +5%", while a null or empty server returns just the
    /// bonus.
    /// </summary>
    public static string CompactTownNote(string server, string bonus)
    {
        return string.IsNullOrEmpty(server) ? bonus : server + " · " + bonus;
    }

    private static void AddTownLine(VisualElement parent, string text, string name)
    {
        var line = Text(text, "gq-row-note");
        line.name = name;
        parent.Add(line);
    }

    /// <summary>
    /// Does nothing for a null guild. Otherwise it writes a section titled with the guild name and
    /// four stat rows, with bank values formatted using "N0".
    /// </summary>
    private static void GuildStats(VisualElement parent, PlayerGuild guild)
    {
        if (guild == null) { return; }
        Section(parent, guild.PlayerGuildName);
        Stat(parent, L("ui.guild.quest.level", "Level"), Mathf.FloorToInt(guild.Guild_level).ToString());
        Stat(parent, L("ui.guild.tab.members", "Members"), guild.PlayerGuildMembers.ToString() + " / " + guild.PlayerGuildSize_v2.ToString());
        Stat(parent, L("ui.guild.dashboard.section.gold", "Gold"), guild.Guild_bank_gold.ToString("N0"));
        Stat(parent, L("ui.guild.dashboard.section.gems", "Premium"), guild.Guild_bank_IAP_gems.ToString("N0"));
    }

    /// <summary>
    /// Role gates: ranks, logs and leave appear for everyone, including role 0 when guild is null.
    /// Invite needs role above 0, notice-edit role 3 or more, and capacity, level, Discord,
    /// webhooks and ownership role 7. War depends only on WarEntryAvailable.
    /// </summary>
    private void ManagementEntries(PlayerGuild guild)
    {
        var role = guild?.PlayerGuildRole ?? 0;
        Entry("ranks", L("ui.guild.quest.ranks", "Ranks"), L("ui.guild.quest.fixedranks", "Fixed guild ranks"), "guild_v3_options", () => Manage("ranks", GuildPanelController.GuildTab.Actions));
        if (role > 0)
        {
            Entry("invite", L("ui.guild.actions.section.invite", "Invite a player"), L("ui.guild.actions.invite.placeholder", "Player name"), "guild_v3_members", () => Manage("invite", GuildPanelController.GuildTab.Actions));
        }
        if (role >= 3)
        {
            Entry("notice-edit", L("ui.guild.quest.notice", "Guild notice"), L("ui.motd", "Message of the day"), "guild_v3_logs", () => Manage("notice-edit", GuildPanelController.GuildTab.ModPanel));
        }
        if (role == 7)
        {
            Entry("capacity", L("ui.guild.actions.section.membersize", "Upgrade Member Capacity"), "", "guild_v3_members", () => Manage("capacity", GuildPanelController.GuildTab.Actions));
            Entry("level", L("ui.guild.actions.section.boostlevel", "Boost Guild Level"), "", "guild_v3_level", () => Manage("level", GuildPanelController.GuildTab.Actions));
        }
        if (WarEntryAvailable)
        {
            Entry("war", L("ui.guild.war.title", "War"), "", "guild_v3_deaths", OpenWar);
        }
        if (role == 7)
        {
            Entry("discord", L("ui.guild.modpanel.section.discord", "Discord"), "", "guild_v3_options", () => Manage("discord", GuildPanelController.GuildTab.ModPanel));
            Entry("webhook", L("ui.guild.modpanel.section.dwhook", "Guild Logs Webhook"), "", "guild_v3_logs", () => Manage("webhook", GuildPanelController.GuildTab.ModPanel));
            Entry("kill-webhook", L("ui.guild.modpanel.section.dkillwh", "Kill-log Webhook"), "", "guild_v3_deaths", () => Manage("kill-webhook", GuildPanelController.GuildTab.ModPanel));
            Entry("ownership", L("ui.guild.modpanel.section.danger", "Ownership"), "", "guild_v3_options", () => Manage("ownership", GuildPanelController.GuildTab.ModPanel));
        }
        // Logs switches the controller tab directly and leaves section unchanged.
        Entry("logs", L("ui.guild.tab.logs", "Logs"), "", "guild_v3_logs", () => controller.SwitchTab(GuildPanelController.GuildTab.Logs));
        Entry("leave", L("ui.guild.leave.btn", "Leave Guild"), "", "guild_v3_options", () => Manage("leave", GuildPanelController.GuildTab.Actions));
    }

    /// <summary>
    /// section is assigned after SwitchTab, so the value set here is the one Render sees.
    /// followSelected is also set before Render runs.
    /// </summary>
    private void Manage(string next, GuildPanelController.GuildTab tab)
    {
        controller.SwitchTab(tab);
        section = next;
        followSelected = true;
        Render();
    }

    private void RenderManagement()
    {
        var guild = guildSource();
        var role = guild?.PlayerGuildRole ?? 0;
        // A war request is only honoured when WarEntryAvailable is true; otherwise it falls
        // through to ranks.
        if (IsWar && WarEntryAvailable)
        {
            RenderWar();
            return;
        }
        if (IsWar)
        {
            section = "ranks";
        }

        // Access rules: capacity and level need role 7. On the ModPanel route, role below 3 is
        // blocked, roles 3 to 6 may only use notice-edit, and role 7 may use everything. On the
        // Actions route, ranks and leave are always allowed, invite needs role above 0 and other
        // sections need role above 1. Example: role 3 on ModPanel with "discord" is restricted and
        // falls back to ranks.
        var restricted = ((section == "capacity" || section == "level") && role != 7)
            || (route == GuildPanelController.GuildTab.ModPanel && (role < 3 || (section != "notice-edit" && role != 7)))
            || (route == GuildPanelController.GuildTab.Actions && section != "ranks" && section != "leave" && (section == "invite" ? role <= 0 : role <= 1));
        if (restricted)
        {
            section = "ranks";
        }

        // Other routes use the key "ui.guild.tab." plus the lowercased route name, so Donations
        // looks up "ui.guild.tab.donations" with "Donations" as fallback.
        var title = section == "ranks" ? L("ui.guild.quest.ranks", "Ranks")
            : route == GuildPanelController.GuildTab.Actions ? L("ui.guild.quest.management", "Guild management")
            : route == GuildPanelController.GuildTab.ModPanel ? L("ui.guild.quest.notice", "Guild notice")
            : L("ui.guild.tab." + route.ToString().ToLowerInvariant(), route.ToString());
        // The subtitle is taken from the gq-row-title label of the row named "Guild/Row/" plus
        // section. If either the row or the label is missing, it falls back to title.
        var rowTitle = rows.FirstOrDefault(row => row.name == "Guild/Row/" + section)?.Q<Label>(className: "gq-row-title")?.text ?? title;
        var managing = route == GuildPanelController.GuildTab.Actions || route == GuildPanelController.GuildTab.ModPanel;
        // A null guild makes the concatenation start with an empty name, giving " · " followed by
        // the role.
        Heading(managing ? L("ui.guild.quest.management", "Management") : title, rowTitle, guild?.PlayerGuildName + " · " + Role(role.ToString()));
        // Ranks and upgrades draw into body and hide legacy. All other sections show the legacy
        // forms and hide body and the dashboard and member content.
        if (section == "ranks")
        {
            Visible(body, true);
            Visible(legacy, false);
            RenderRanks(guild);
            return;
        }
        if (section == "capacity" || section == "level")
        {
            Visible(body, true);
            Visible(legacy, false);
            RenderUpgrade(guild);
            MoveFormActions(role);
            // ToList snapshots the query before each footer button, including those just moved by
            // MoveFormActions, gets touch sizing.
            foreach (var button in footer.Query<Button>().ToList())
            {
                Touch(button);
            }
            return;
        }

        Visible(body, false);
        Visible(legacy, true);
        Visible(Root.Q("content-dashboard"), false);
        Visible(Root.Q("content-members"), false);
        ConfigureActionForms();
        ConfigureModeratorForms();
        MoveFormActions(role);
        // On phone layouts an empty footer is hidden entirely.
        if (Root.ClassListContains("gq-phone-floor") && footer.childCount == 0)
        {
            Visible(footer, false);
        }
        if (section == "ownership")
        {
            // Ownership gets touch sizing on the transfer input and on the transfer and disband
            // buttons.
            foreach (var name in new[] { "modpanel-transfer-input", "modpanel-transfer-btn", "modpanel-disband-btn" })
            {
                Touch(Root.Q(name));
            }
        }
    }

    /// <summary>
    /// Donations moves both donate buttons. Actions moves either the leave button or, for role 7
    /// only, the gold and IAP buttons of the chosen upgrade. Example: section "level" moves
    /// "act-upgrade-boostlevel-gold-btn" and "act-upgrade-boostlevel-iap-btn".
    /// </summary>
    private void MoveFormActions(int role)
    {
        if (route == GuildPanelController.GuildTab.Donations)
        {
            MoveAction("donate-gold-btn", true);
            MoveAction("donate-gems-btn", true);
        }
        if (route != GuildPanelController.GuildTab.Actions)
        {
            return;
        }
        if (section == "leave")
        {
            MoveAction("act-leave-guild-btn", false);
            return;
        }
        if (role == 7 && (section == "capacity" || section == "level"))
        {
            var upgrade = section == "capacity" ? "membersize" : "boostlevel";
            MoveAction("act-upgrade-" + upgrade + "-gold-btn", false);
            MoveAction("act-upgrade-" + upgrade + "-iap-btn", false);
        }
    }

    private void ConfigureActionForms()
    {
        // Any section other than capacity, level or leave maps to the invite form, so exactly one
        // of the four forms is visible.
        var active = section == "capacity" ? "membersize" : section == "level" ? "boostlevel" : section == "leave" ? "leave" : "invite";
        foreach (var form in new[] { "invite", "membersize", "boostlevel", "leave" })
        {
            Visible(Root.Q("act-section-" + form), form == active);
        }
    }

    /// <summary>
    /// Each of the three moderator sections is hidden by toggling the gq-form-hidden class. The
    /// Discord sub-blocks are chosen by query order: index 0 for discord, 1 for webhook and 2 for
    /// kill-webhook.
    /// </summary>
    private void ConfigureModeratorForms()
    {
        ConfigureNoticePreview();
        var discord = section == "discord" || section == "webhook" || section == "kill-webhook";
        Root.Q("modpanel-section-motd").EnableInClassList("gq-form-hidden", section != "notice-edit");
        Root.Q("modpanel-section-discord").EnableInClassList("gq-form-hidden", !discord);
        Root.Q("modpanel-section-danger").EnableInClassList("gq-form-hidden", section != "ownership");
        var blocks = Root.Q("modpanel-section-discord").Query(className: "modpanel-discord-subblock").ToList();
        var selected = section == "webhook" ? 1 : section == "kill-webhook" ? 2 : 0;
        for (var index = 0; index < blocks.Count; index++)
        {
            Visible(blocks[index], index == selected);
        }
    }

    private void ConfigureNoticePreview()
    {
        var form = Root.Q("modpanel-section-motd");
        var previewButton = form.Q<Button>("modpanel-motd-preview-btn");
        // The preview button's presence marks the setup as already done, so later renders reuse
        // the existing controls instead of building them again.
        if (previewButton == null)
        {
            form.AddToClassList("gq-notice-form");
            var input = form.Q<TextField>("modpanel-motd-input");
            var preview = new Label { name = "modpanel-motd-preview", enableRichText = true };
            preview.AddToClassList("gq-notice");
            preview.AddToClassList("gq-notice-preview");
            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "modpanel-motd-preview-scroll", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            scroll.AddToClassList("gq-notice-preview-scroll");
            scroll.Add(preview);
            // Clicking copies the input's current text into the rich-text preview, with null
            // becoming an empty string.
            previewButton = new Button(() => preview.text = input.value ?? string.Empty) { name = "modpanel-motd-preview-btn" };
            previewButton.AddToClassList("ll-btn");
            previewButton.AddToClassList("ll-v3-button");
            previewButton.AddToClassList("gq-button");
            var actions = new VisualElement { name = "modpanel-motd-actions" };
            actions.AddToClassList("gq-notice-actions");
            var saveButton = form.Q<Button>("modpanel-motd-save-btn");
            // The insert uses the save button's current index. It must run before actions.Add
            // re-parents the save button, after which the form no longer contains it.
            form.Insert(form.IndexOf(saveButton), actions);
            actions.Add(previewButton);
            actions.Add(saveButton);
            form.Add(scroll);
        }
        // The caption is reassigned on every call, not only when the button is first built.
        previewButton.text = L("ui.preview", "Preview");
        if (Root.ClassListContains("gq-phone-floor"))
        {
            Touch(previewButton);
        }
    }

    private void BindMemberControls()
    {
        // "All" clears both the rank filter and the online-only presence filter.
        Bind("MemberAll", () =>
        {
            memberRank = null;
            SetMemberPresence(GuildMemberSortHelper.MembersOnlineFilter.All);
        });
        // Toggles between OnlineOnly and All. With a null MemberController the comparison is
        // false, so OnlineOnly is chosen.
        Bind("MemberOnline", () => SetMemberPresence(
            MemberController?.QuestFilter == GuildMemberSortHelper.MembersOnlineFilter.OnlineOnly
                ? GuildMemberSortHelper.MembersOnlineFilter.All : GuildMemberSortHelper.MembersOnlineFilter.OnlineOnly));
        foreach (var rank in MemberRanks)
        {
            var captured = rank;
            // Clicking the active rank chip clears the filter, and clicking another selects it.
            // Either way the member list returns to page 0 before Render.
            var chip = new Button(() => { memberRank = memberRank == captured ? null : captured; page = 0; Render(); }) { name = "Guild/MemberRank/" + rank };
            chip.AddToClassList("ll-btn");
            chip.AddToClassList("ll-v3-button");
            chip.AddToClassList("gq-sheet-chip");
            Q("MemberRankChips").Add(chip);
        }
        foreach (var column in MemberColumns)
        {
            var captured = column;
            var sort = new Button(() => SortMemberColumn(captured)) { name = "Guild/MemberSort/" + column };
            sort.AddToClassList("ll-btn");
            sort.AddToClassList("ll-v3-button");
            sort.AddToClassList("gq-button");
            sort.AddToClassList("gq-sheet-header");
            sort.AddToClassList("gq-col-" + column);
            // Each sort header starts with an empty caption label and an empty arrow label.
            sort.Add(Text(string.Empty, "gq-sheet-caption"));
            sort.Add(Text(string.Empty, "gq-sort-arrow"));
            Q("MemberHeaders").Add(sort);
        }
        var refreshButton = (Button)Q("MemberRefresh");
        refreshButton.text = string.Empty;
        refreshButton.Add(SpriteIcon(list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("refresh"), "Guild/MemberRefreshIcon"));
        // A refresh asks the controller to reload members and clears signature before calling
        // Render.
        Bind("MemberRefresh", () => { MemberController?.RefreshQuestMembers(); signature = null; Render(); });
    }
}
