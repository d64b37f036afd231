/*
 * Shows the guild panel's records, upgrade, totem-orb and war views. It does this by moving
 * existing named elements out of the legacy tree into `body` and by building new controls around
 * them. Each moved element is logged in `movedActions` with its former parent and index. The honor
 * boards share `honorBoard` and `honorPage` between the board buttons, the header click callbacks
 * and `ApplyRecordHonorPage`, which rebuilds the pager on every call. `RenderRecords` must run its
 * steps in order: add the honor controls, move the content, run the per-tab preparation, then
 * refresh. `EnsureWarContext` rebinds the war event handlers only when the guild or its membership
 * and feature context changes.
 */
using System.Linq;
using UnityEngine.UIElements;

public partial class GuildQuestView {
    /// <summary>
    /// Moves the retained record content for the current `section` into `body` and styles it. It
    /// then runs the per-tab setup and restores the scroll position last saved for this section.
    /// Returns early, leaving `body` without content, when no element named "content-" + section
    /// exists.
    /// </summary>
    private void RenderRecords() {
        Visible(body, true);
        Visible(legacy, false);
        renderedRecord = section;
        // The honor board buttons are added before the content is moved, so they sit above the
        // content inside `body`.
        if (route == GuildPanelController.GuildTab.Honor)
            AddRecordHonorControls();
        var content = MoveRecordControl("content-" + section, body);
        if (content == null)
            return;
        content.AddToClassList("gq-retained-record");
        Visible(content, true);
        // The query result is copied with `ToList` before styling. Buttons carrying
        // "ll-close-button" only get the v3 class, so they keep their own look.
        foreach (var button in content.Query<UnityEngine.UIElements.Button>().ToList()) {
            button.AddToClassList("ll-v3-button");
            if (!button.ClassListContains("ll-close-button")) {
                button.AddToClassList("ll-btn");
                button.AddToClassList("ll-v3-button");
                button.AddToClassList("gq-button");
            }
        }
        foreach (var field in content.Query<UnityEngine.UIElements.TextField>().ToList())
            field.AddToClassList("ll-v3-field");
        if (route == GuildPanelController.GuildTab.Statistics)
            RenderRecordStatistics(content);
        if (route == GuildPanelController.GuildTab.Achievements)
            PrepareRecordAchievements();
        if (route == GuildPanelController.GuildTab.Honor)
            PrepareRecordHonor(content);
        if (route == GuildPanelController.GuildTab.RecentDeaths) {
            MountRecordOverlay("rd-fight-sheet");
            SizeDeathLeaderboards();
        }
        // Only the first ScrollView under the content is tracked. `recordsScroll` stays null when
        // there is none.
        recordsScroll = content.Q<UnityEngine.UIElements.ScrollView>();
        recordsScroll?.AddToClassList("gq-record-scroll");
        RefreshRetainedRecords();
        // The saved offset is applied through the scheduler instead of inline, so it runs on a
        // later tick after the moved content has been laid out. The local copy `scroll` pins the
        // instance the lambda will use.
        if (recordOffsets.TryGetValue(section, out var offset) && recordsScroll != null) {
            var scroll = recordsScroll;
            scroll.schedule.Execute(() => scroll.scrollOffset = offset);
        }
    }

    /// <summary>
    /// Both death leaderboards get a fixed row height that depends on the phone layout. On a phone
    /// the viewport is held at exactly two rows. Otherwise the inline height is cleared so the
    /// stylesheet decides.
    /// </summary>
    private void SizeDeathLeaderboards() {
        bool phone = Root.ClassListContains("gq-phone-floor");
        foreach (var name in new[] { "rd-we-killed-list", "rd-killed-us-list" }) {
            var leaderboard = Root.Q<UnityEngine.UIElements.ListView>(name);
            float rowHeight = phone
                ? touchUnits + DeathLeaderboardTextSpace
                : DeathLeaderboardRowHeight;
            // Skips boards that already use this row height, so repeated renders do not rewrite
            // their style.
            if (UnityEngine.Mathf.Approximately(leaderboard.fixedItemHeight, rowHeight))
                continue;
            var viewportHeight = phone
                ? new UnityEngine.UIElements.StyleLength(rowHeight * 2f)
                : new UnityEngine.UIElements.StyleLength(UnityEngine.UIElements.StyleKeyword.Null);
            // The chained assignment gives `height` and `minHeight` the same value.
            leaderboard.style.height =
            leaderboard.style.minHeight = viewportHeight;
            leaderboard.fixedItemHeight = rowHeight;
        }
    }

    /// <summary>
    /// Rebuilds the heading from the selected row's title label. The subtitle comes from the honor
    /// tab's own header on the Honor tab and from the player's guild name elsewhere. Any missing
    /// piece becomes an empty string. Achievements and honor paging are reapplied, so this can be
    /// called again without a full render.
    /// </summary>
    private void RefreshRetainedRecords() {
        var selected = Root.Q<UnityEngine.UIElements.Button>("Guild/Row/" + section);
        var title = selected?.Q<UnityEngine.UIElements.Label>(null, "gq-row-title")?.text ?? "";
        var subtitle = route == GuildPanelController.GuildTab.Honor
            ? Root.Q<UnityEngine.UIElements.Label>("honor-tab-header-subtitle")?.text ?? ""
            : guildSource()?.PlayerGuildName ?? "";
        Heading(L("ui.guild.quest.records", "Records"), title, subtitle);
        if (route == GuildPanelController.GuildTab.Achievements)
            PrepareRecordAchievements();
        if (route == GuildPanelController.GuildTab.Honor)
            ApplyRecordHonorPage();
    }

    /// <summary>
    /// Makes every achievement card visible. Throws if "content-achievements" is not present.
    /// </summary>
    private void PrepareRecordAchievements() {
        foreach (var card in Root.Q("content-achievements").Query(null, "ach-card").ToList())
            Visible(card, true);
    }

    /// <summary>
    /// Adds one button per honor board, named "Guild/HonorBoard/0" to "/2". `ApplyRecordHonorPage`
    /// finds these by name to mark the selected one.
    /// </summary>
    private void AddRecordHonorControls() {
        var boards = RecordElement("gq-record-controls", "Guild/HonorBoards");
        boards.AddToClassList("gq-honor-boards");
        body.Add(boards);
        string[] titles = { "ui.guild.honor.weeklytop3.title",
            "ui.guild.honor.weeklytopgivers.title", "ui.guild.honor.monthlytop.title" };
        for (int i = 0; i < titles.Length; i++) {
            // The copy is needed because C# lambdas capture the `for` variable itself. Without it,
            // all three buttons would see i == 3 after the loop and index past the board list.
            int board = i;
            boards.Add(RecordButton("HonorBoard/" + i, L(titles[i], ""), () => {
                // Switching boards always returns to the first page.
                honorBoard = board; honorPage = 0; ApplyRecordHonorPage();
            }));
        }
    }

    /// <summary>
    /// Hides the honor tab's own header and moves its reminder toggle into the detail heading. The
    /// summary and the pager container are built only on the first run, so repeated renders reuse
    /// them.
    /// </summary>
    private void PrepareRecordHonor(UnityEngine.UIElements.VisualElement content) {
        Visible(content.Q("honor-tab-header"), false);
        MoveRecordControl("honor-reminder-toggle", Q("DetailHeading"));
        var page = content.Q<UnityEngine.UIElements.ScrollView>();
        var summary = content.Q("Guild/HonorSummary");
        // The summary is created once. Its token strip and stats grid are moved out of the content
        // and in front of the scroll page.
        if (summary == null) {
            summary = RecordElement("gq-native-honor-summary", "Guild/HonorSummary");
            page.Insert(0, summary);
            summary.Add(content.Q("honor-token-strip"));
            summary.Add(content.Q(null, "honor-stats-grid"));
        }
        // `recordSortHeaders.Add` returns false for a header it already holds. This registers each
        // header's click callback only once across renders.
        foreach (var name in HonorBoards)
            foreach (var header in content.Q(name).Query<UnityEngine.UIElements.Label>(null,
                         "ll-grid__header-cell").ToList())
                if (recordSortHeaders.Add(header))
                    header.RegisterCallback<UnityEngine.UIElements.ClickEvent>(
                        _ => Root.schedule.Execute(ApplyRecordHonorPage));
        if (body.Q("Guild/RecordPages") == null)
            body.Add(RecordElement("gq-record-controls", "Guild/RecordPages"));
    }

    /// <summary>
    /// Shows only the selected board and marks its button, then shows two rows per page and
    /// rebuilds the pager. It reads `honorBoard` and `honorPage` and clamps the page to the last
    /// page that exists.
    /// </summary>
    private void ApplyRecordHonorPage() {
        for (int i = 0; i < HonorBoards.Length; i++) {
            Visible(Root.Q(HonorBoards[i]), i == honorBoard);
            Root.Q("Guild/HonorBoard/" + i)?.EnableInClassList("gq-selected", i == honorBoard);
        }
        var rows = Root.Q(HonorBoards[honorBoard]).Q(null, "honor-board__rows").Children()
            .ToList();
        // Place two ranks on each page.
        int members = rows.Count(r => !r.ClassListContains("honor-board__row--placeholder"));
        // For example, 5 members give (5+1)/2 = 3 pages and 4 give 2. Zero members still give one
        // page through `Max`.
        int pages = System.Math.Max(1, (members + 1) / 2);
        // Only the upper bound is clamped here. The previous button is disabled on page 0, so the
        // page stays at zero or above.
        honorPage = System.Math.Min(honorPage, pages - 1);
        for (int i = 0; i < rows.Count; i++) {
            // Rows 0 and 1 belong to page 0, rows 2 and 3 to page 1, and so on.
            Visible(rows[i], i / 2 == honorPage);
            // The parsed count is stored in `userData`. A row whose count label is missing or not
            // numeric keeps its previous `userData`.
            if (int.TryParse(rows[i].Q<UnityEngine.UIElements.Label>(null,
                    "honor-board__count-label")?.text, out var played))
                rows[i].userData = played;
        }
        var controls = body.Q("Guild/RecordPages");
        // Without the pager container created by `PrepareRecordHonor`, only visibility is updated.
        if (controls == null)
            return;
        // The pager is rebuilt from scratch on each call, so its enabled state and "n / total"
        // text always match the current page.
        controls.Clear();
        var previous = RecordButton("RecordPrevious", "‹", () => {
            honorPage--; ApplyRecordHonorPage();
        });
        previous.SetEnabled(honorPage > 0);
        var next = RecordButton("RecordNext", "›", () => {
            honorPage++; ApplyRecordHonorPage();
        });
        next.SetEnabled(honorPage + 1 < pages);
        controls.Add(previous);
        controls.Add(Text(string.Format("{0} / {1}", honorPage + 1, pages), "gq-record-page"));
        controls.Add(next);
    }

    /// <summary>
    /// Lifts a named overlay to `Root` so it is drawn above the panel, and records where it came
    /// from. Does nothing when the element is absent.
    /// </summary>
    private void MountRecordOverlay(string name) {
        var overlay = Root.Q(name);
        if (overlay == null)
            return;
        movedActions.Add((overlay, overlay.parent, overlay.parent.IndexOf(overlay)));
        overlay.AddToClassList("gq-record-modal");
        Root.Add(overlay);
    }

    /// <summary>
    /// Moves a named element under `parent`, recording its former parent and child index first.
    /// Returns null, and records nothing, when no such element exists.
    /// </summary>
    private UnityEngine.UIElements.VisualElement MoveRecordControl(string name,
        UnityEngine.UIElements.VisualElement parent) {
        var control = Root.Q(name);
        if (control == null)
            return null;
        movedActions.Add((control, control.parent, control.parent.IndexOf(control)));
        parent.Add(control);
        return control;
    }

    private static UnityEngine.UIElements.VisualElement RecordElement(string css, string name = null) {
        var element = new UnityEngine.UIElements.VisualElement { name = name };
        element.AddToClassList(css);
        return element;
    }

    /// <summary>
    /// Every button name is prefixed with "Guild/", which is how lookups such as
    /// "Guild/HonorBoard/0" find them. The phone layout adds touch handling and a minimum width of
    /// `touchUnits`.
    /// </summary>
    private UnityEngine.UIElements.Button RecordButton(string name, string caption,
        System.Action action) {
        var button = new UnityEngine.UIElements.Button(action) {
            name = "Guild/" + name, text = caption };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("gq-button");
        if (Root.ClassListContains("gq-phone-floor")) {
            Touch(button);
            button.style.minWidth = touchUnits;
        }
        return button;
    }

    /// <summary>
    /// Returns a colon-joined string of every value the orb panel shows, so it changes whenever any
    /// of them changes. The result is empty outside the home view or the "totems"/"home" sections,
    /// or without a guild or inventory.
    /// </summary>
    private string TotemOrbSignature(PlayerGuild guild) {
        if (!IsHome || guild == null || section != "totems" && section != "home")
            return "";
        // Town overview requests go out at most once every 5 seconds of unscaled time, and only
        // from the local player while the network client is active.
        if (Mirror.NetworkClient.active && guild.isLocalPlayer &&
                UnityEngine.Time.unscaledTime >= _nextOrbTownRefresh) {
            _nextOrbTownRefresh = UnityEngine.Time.unscaledTime + 5f;
            guild.CmdRequestTownsOverview();
        }
        var inventory = guild.GetComponent<PlayerInventory>();
        if (inventory == null)
            return "";
        var town = inventory.NearbyOrbTotem();
        // A null nearby totem makes the town and guild segments empty strings, but they keep their
        // separators.
        return inventory.TotemOrbCarryCount + ":" + town?.town + ":" + town?.guildId + ":" +
               inventory.CanRequestTotemOrbs(town) + ":" + inventory.TotemOrbStatusKey + ":" +
               guild.GetComponent<PlayerGeneral>()?.enabledFeatures;
    }

    /// <summary>
    /// Builds the orb delivery rail. It is skipped entirely when the feature state reader hides
    /// "orb_totem_v1", and shows a coming-soon view when the feature is off or `PlayerGeneral` is
    /// missing. Otherwise it shows carry count, town effect, bank note, a request button and the
    /// last reply status.
    /// </summary>
    private void RenderTotemOrbDelivery(UnityEngine.UIElements.VisualElement parent,
        PlayerGuild guild) {
        var general = guild.GetComponent<PlayerGeneral>();
        if (FeatureStateReader.OrbHidden(general == null ? null : general.enabledFeatures,
                "orb_totem_v1"))
            return;
        parent.AddToClassList("gq-orb-delivery-rail");
        Section(parent, L("ui.orb.totem.title", "Orb delivery"));
        if (general == null || !general.FeatureOn("orb_totem_v1")) {
            // The coming-soon view gets a lambda rather than the current features, so it reads
            // them again each time it asks.
            parent.Add(new ComingSoonView("orb_totem_v1",
                () => general == null ? null : general.enabledFeatures, null));
            return;
        }
        var inventory = guild.GetComponent<PlayerInventory>();
        if (inventory == null)
            return;
        int carried = inventory.TotemOrbCarryCount;
        var town = inventory.NearbyOrbTotem();
        OrbText(parent, string.Format(L("ui.orb.totem.carry", "Orbs carried: {0}/{1}"), carried,
            40), "Carry");
        if (town == null)
            OrbText(parent, L("ui.orb.totem.nearby", "Stand next to a claimed totem or banner."),
                "Nearby");
        else {
            OrbText(parent, L("ui.town.name." + town.town, town.town), "Town");
            bool own = town.guildId == guild.PlayerGuildID;
            // The shield amount is the number of carried orbs times 10000. For example, 3 orbs
            // show "30,000" in the current culture's number format.
            OrbText(parent, string.Format(
                L(own ? "ui.orb.totem.own" : "ui.orb.totem.enemy",
                    own ? "Own shield: add up to {0}. Maximum: 1,000,000."
                        : "Enemy shield: remove up to {0}. Health stays unchanged."),
                (carried * 10000).ToString("N0")), "Effect");
            if (!own)
                OrbText(parent, L("ui.orb.totem.exposure",
                    "Town defenders can attack you until you leave the area. Normal PvP area rules apply."),
                    "Exposure");
            OrbText(parent, string.Format(
                L("ui.orb.totem.bank", "On delivery: {0} sealed orbs to your guild bank."),
                carried), "Bank");
        }
        // `town?.town` can be null when no totem is nearby, but the button's enabled state comes
        // from `CanRequestTotemOrbs(town)`. The view is rendered again right after the request.
        var button = new UnityEngine.UIElements.Button(() => {
            inventory.RequestTotemOrbs(town?.town); Render();
        }) { name = "Guild/TotemOrbDelivery",
            text = L("ui.orb.totem.request", "Request delivery") };
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList("gq-button");
        button.AddToClassList("gq-orb-delivery-button");
        button.SetEnabled(inventory.CanRequestTotemOrbs(town));
        parent.Add(button);
        OrbText(parent, L("ui.orb.totem.server_check",
            "Delivery requires server confirmation."), "ServerCheck");
        string status = inventory.TotemOrbStatusKey;
        // A status is shown only after one exists. The status key doubles as its own fallback
        // text.
        if (status != null)
            OrbText(parent, string.Format(L("ui.orb.totem.reply", "Orb request: {0}"),
                L(status, status)), "Status");
    }

    private static void OrbText(UnityEngine.UIElements.VisualElement parent, string value,
        string name) {
        var label = Text(value, "gq-orb-delivery-text");
        label.name = "Guild/TotemOrb" + name;
        parent.Add(label);
    }

    /// <summary>
    /// Shows a before/after preview for either the guild level or, in the "capacity" section, the
    /// member slots, next to the bank balance and upgrade cost. The compact phone layout applies
    /// only to the level view.
    /// </summary>
    private void RenderUpgrade(PlayerGuild guild) {
        if (guild == null)
            return;
        bool capacity = section == "capacity";
        bool phone = !capacity && Root.ClassListContains("gq-phone-floor");
        if (phone)
            CompactDetails();
        float level = guild.Guild_level;
        string current = capacity
            ? guild.PlayerGuildSize_v2.ToString()
            : level.ToString("0.##");
        string after = capacity
            ? (guild.PlayerGuildSize_v2 + 1).ToString()
            : (level + 0.5f + (level > 0f ? 0.5f / level : 0f)).ToString("0.##");
        var columns = new UnityEngine.UIElements.VisualElement();
        columns.AddToClassList("gq-columns");
        body.Add(columns);
        var main = new UnityEngine.UIElements.VisualElement();
        main.AddToClassList("gq-grow");
        main.AddToClassList("gq-upgrade-main");
        columns.Add(main);
        var bank = new UnityEngine.UIElements.VisualElement();
        bank.AddToClassList("gq-rail");
        bank.AddToClassList("gq-wide-rail");
        columns.Add(bank);
        if (!phone)
            main.Add(Text(capacity
                ? L("ui.guild.quest.members.capacity", "Member capacity")
                : L("ui.guild.quest.purchase.preview", "Purchase preview"), "gq-muted"));
        var numbers = new UnityEngine.UIElements.VisualElement {
            name = "Guild/UpgradeNumbers" };
        numbers.AddToClassList("gq-upgrade-numbers");
        main.Add(numbers);
        numbers.Add(UpgradeNumber("Guild/UpgradeNow", L("ui.guild.quest.now", "Now"), current));
        numbers.Add(Text("→", "gq-upgrade-arrow"));
        numbers.Add(UpgradeNumber("Guild/UpgradeAfter", L("ui.guild.quest.after", "After"),
            after));
        if (!capacity) {
            main.AddToClassList("gq-level-benefits");
            // Benefits are compared at whole levels. A level of 2.75 shows level 2 against level
            // 3.
            int floor = UnityEngine.Mathf.FloorToInt(level);
            var benefits = new UnityEngine.UIElements.VisualElement {
                name = "Guild/LevelBenefits" };
            benefits.AddToClassList("gq-benefit-columns");
            main.Add(benefits);
            if (phone)
                AddCompactLevelBenefits(benefits, floor, guild.PlayerGuildSize_v2);
            else {
                AddLevelBenefits(benefits, "Current",
                    L("ui.guild.quest.benefits.current", "Current level"), floor,
                    guild.PlayerGuildSize_v2);
                AddLevelBenefits(benefits, "Next",
                    L("ui.guild.quest.benefits.next", "Next whole level"), floor + 1,
                    guild.PlayerGuildSize_v2);
            }
            // On a phone the explanations go into `body`, below the columns, instead of into the
            // main column.
            var phoneExplanations = phone ? body : main;
            UpgradeExplanation(phoneExplanations, "BuffRequirement",
                "ui.guild.quest.benefits.purchase",
                "Buy buffs separately to receive these benefits.");
            UpgradeExplanation(phoneExplanations, "CapacityRequirement",
                "ui.guild.quest.benefits.capacity",
                "Member capacity stays unchanged. Buy extra slots separately.");
        }
        if (capacity)
            main.Add(Text(L("ui.guild.tab.members", "Members") + " " +
                guild.PlayerGuildMembers + " / " + guild.PlayerGuildSize_v2, "gq-help"));
        // The selected upgrade decides which gold and premium costs are shown.
        var upgrade = capacity ? Guild.upgrades.member : Guild.upgrades.boost_exp;
        Section(bank, L("ui.guild.quest.bank", "Guild bank"));
        var gold = Text(guild.Guild_bank_gold.ToString("#,##0"), "gq-value");
        gold.name = "Guild/BankGold";
        var gems = Text(guild.Guild_bank_IAP_gems.ToString("#,##0"), "gq-value");
        gems.name = "Guild/BankGems";
        UpgradeCost(bank, L("ui.guild.dashboard.section.gold", "Gold"), gold);
        UpgradeCost(bank, L("ui.guild.dashboard.section.gems", "Premium"), gems);
        Section(bank, L("ui.guild.quest.cost", "Cost"));
        var goldCost = Text(guild.GetUpgradeCost(upgrade, Guild.bonus_currency.gold).ToString(
            "#,##0"), "gq-value");
        goldCost.name = "Guild/UpgradeCostGold";
        var gemCost = Text(guild.GetUpgradeCost(upgrade, Guild.bonus_currency.iap).ToString(
            "#,##0"), "gq-value");
        gemCost.name = "Guild/UpgradeCostGems";
        UpgradeCost(bank, L("ui.guild.dashboard.section.gold", "Gold"), goldCost);
        UpgradeCost(bank, L("ui.guild.dashboard.section.gems", "Premium"), gemCost);
    }

    /// <summary>
    /// Lays the benefits out as a grid with one row per benefit and two value columns. The empty
    /// first cell in the heading row lines the headings up above the value columns.
    /// </summary>
    private static void AddCompactLevelBenefits(UnityEngine.UIElements.VisualElement parent,
        int level, int capacity) {
        parent.AddToClassList("gq-benefit-comparison");
        var headings = new UnityEngine.UIElements.VisualElement();
        headings.AddToClassList("gq-benefit-row");
        parent.Add(headings);
        var offset = new UnityEngine.UIElements.VisualElement();
        offset.AddToClassList("gq-benefit-caption");
        headings.Add(offset);
        headings.Add(Text(L("ui.guild.quest.benefits.current", "Current level") + " " + level,
            "gq-benefit-heading"));
        headings.Add(Text(L("ui.guild.quest.benefits.next", "Next whole level") + " " +
            (level + 1), "gq-benefit-heading"));
        foreach (var (name, caption, benefit, type) in LevelBenefits) {
            var row = new UnityEngine.UIElements.VisualElement();
            row.AddToClassList("gq-benefit-row");
            parent.Add(row);
            row.Add(Text(L(caption, benefit), "gq-benefit-caption"));
            row.Add(LevelBenefitValue("Current", name, type, level, capacity));
            row.Add(LevelBenefitValue("Next", name, type, level + 1, capacity));
        }
    }

    /// <summary>
    /// Builds one named list of benefits for a single level. Each value is named
    /// "Guild/Benefits/{id}/{benefit}", so the "Current" and "Next" lists have separate names.
    /// </summary>
    private static void AddLevelBenefits(UnityEngine.UIElements.VisualElement parent, string id,
        string heading, int level, int capacity) {
        var list = new UnityEngine.UIElements.VisualElement { name = "Guild/Benefits/" + id };
        list.AddToClassList("gq-benefit-list");
        parent.Add(list);
        var title = Text(heading + " " + level, "gq-benefit-heading");
        title.name = "Guild/Benefits/" + id + "/Heading";
        list.Add(title);
        foreach (var (name, caption, benefit, type) in LevelBenefits) {
            var row = new UnityEngine.UIElements.VisualElement();
            row.AddToClassList("gq-benefit-row");
            list.Add(row);
            row.Add(Text(L(caption, benefit), "gq-benefit-caption"));
            row.Add(LevelBenefitValue(id, name, type, level, capacity));
        }
    }

    private static UnityEngine.UIElements.Label LevelBenefitValue(string id, string benefit,
        Guild.bonus type, int level, int capacity) {
        // The percentage is shown with a plus sign and two decimals. For example, a result of 1.5
        // shows as "+1.50%".
        var value = Text("+" + GuildBenefitTable.CalculatePercentage(type, level, capacity)
            .ToString("0.00") + "%", "gq-benefit-value");
        value.name = "Guild/Benefits/" + id + "/" + benefit;
        return value;
    }

    private static void UpgradeExplanation(UnityEngine.UIElements.VisualElement parent,
        string name, string key, string fallback) {
        var note = Text(L(key, fallback), "gq-benefit-note");
        note.name = "Guild/" + name;
        parent.Add(note);
    }

    private static UnityEngine.UIElements.VisualElement UpgradeNumber(string name, string caption,
        string value) {
        var element = new UnityEngine.UIElements.VisualElement { name = name };
        element.AddToClassList("gq-upgrade-number");
        element.Add(Text(caption, "gq-muted"));
        element.Add(Text(value, "gq-upgrade-value"));
        return element;
    }

    private static void UpgradeCost(UnityEngine.UIElements.VisualElement parent, string caption,
        UnityEngine.UIElements.Label value) {
        var row = new UnityEngine.UIElements.VisualElement();
        row.AddToClassList("gq-data-row");
        var label = Text(caption, "gq-muted");
        label.AddToClassList("gq-grow");
        row.Add(label);
        row.Add(value);
        parent.Add(row);
    }

    private bool IsWar => route == GuildPanelController.GuildTab.Actions && section == "war";
    /// <summary>
    /// War commands count as busy while any lookup, read or write counter is above zero, or until
    /// `_warNextCommand` has passed in unscaled time.
    /// </summary>
    private bool WarBusy =>
        _warLookup > 0 || _warRead > 0 || _warWrite > 0 || UnityEngine.Time.unscaledTime < _warNextCommand;
    private bool WarAvailable => WarPreview || _warGuild?.GetComponent<PlayerGeneral>()
        ?.FeatureOn("guild_war_v1") == true;
    /// <summary>
    /// Entry needs a guild ID above zero and a role above zero, on top of the feature being
    /// available.
    /// </summary>
    private bool WarEntryAvailable => WarAvailable && _warGuild != null &&
        _warGuild.PlayerGuildID > 0 && _warGuild.PlayerGuildRole > 0;
    private bool WarOwner => WarAvailable && _warGuild != null && _warGuild.PlayerGuildRole == 7;

    private static string WarAccount(PlayerGuild guild) =>
        guild?.GetComponent<PlayerAccountInfo>()?.PlayerAccount;
    private bool WarPreview => false;

    /// <summary>
    /// Recomputes a context string from the guild's ID, role, account, membership generations and
    /// state, owner and features. When either the guild instance or that string differs, it unbinds
    /// the old guild, clears `signature`, refreshes the recent-deaths war actions and subscribes to
    /// the new guild's events.
    /// </summary>
    private void EnsureWarContext() {
        // The coming-soon view is released when the war view is not showing or when that view is
        // no longer attached directly to `body`.
        if (!IsWar || _warComingSoon?.parent != body)
            ReleaseWarComingSoon();
        var guild = guildSource();
        string context = guild == null ? "" : guild.PlayerGuildID + ":" + guild.PlayerGuildRole +
            ":" + WarAccount(guild) + ":" + guild.GuildMembershipSessionGeneration + ":" +
            guild.GuildMembershipMutationGeneration + ":" + guild.GuildMembershipGeneration + ":" +
            guild.GuildMembershipState + ":" + guild.PlayerGuildOwnerID_v2 + ":" +
            guild.GetComponent<PlayerGeneral>()?.enabledFeatures;
        // An unchanged guild and context returns here, so the event handlers are not subscribed
        // twice.
        if (_warGuild == guild && _warContext == context)
            return;
        // Unbinding before assigning the new guild keeps handlers from stacking on the old one.
        UnbindWarGuild();
        _warGuild = guild;
        _warContext = context;
        signature = null;
        controller.RecentDeathsTab?.RefreshWarActions();
        // With no guild, the cleared state is kept and nothing is subscribed.
        if (guild == null)
            return;
        guild.GuildRelationsResult += ReceiveWarResult;
        guild.GuildIdentityResult += ReceiveWarIdentity;
        guild.GuildMembershipStateChanged += WarMembershipChanged;
    }
}
