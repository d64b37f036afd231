/*
 * Drives a UI Toolkit tab that shows 19 guild achievements as cards, a summary card for the latest
 * unlock, and six group rails. Init caches elements under a content root, and a session then calls
 * RequestServerData. That call renders an all-locked view for unguilded players, reuses a JSON
 * bundle cached for 30 s, or sends a server command at most once per 2 s while a spinner runs.
 * ApplyOverviewJson caches a bundle and parses it into a DTO, and ApplyDeltas patches that DTO's
 * rows in place. Both paths end in Refresh, which binds the summary, cards, rails and
 * dungeon-group visibility and keeps the DTO for language changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Guild Achievements tab logic.
///
/// Renders the 19-achievement catalog from an overview DTO and live-applies
/// incremental deltas. Cards carry name + description + rarity + icon +
/// progress block (bar + numbers or snapshot trio) + status + optional
/// timestamp. Six group-rail progress readouts bind independently.
/// </summary>
public class GuildAchievementsTab : MonoBehaviour
{
    /// <summary>
    /// Summary-card elements for the most recent unlock; the section is hidden whenever the DTO
    /// carries no valid recent ID.
    /// </summary>
    private UnityEngine.UIElements.VisualElement _recentSection;
    private UnityEngine.UIElements.VisualElement _recentIcon;
    private UnityEngine.UIElements.Label _recentDesc;
    /// <summary>
    /// Group order shared by GroupIdStart, GroupIdEnd and the three per-group arrays below: index g
    /// means the same group in all of them, and the slug builds element names such as
    /// ach-group-citadel-progress.
    /// </summary>
    private static readonly string[] GroupSlugs = { "treasury", "halls", "banners", "citadel", "veteran", "towns" };
    /// <summary>
    /// Inclusive first and last achievement ID per group. A group's total is end - start + 1, so
    /// banners (7..10) counts 4 and towns (19..19) counts 1.
    /// </summary>
    private static readonly int[] GroupIdStart = { 1, 4, 7, 11, 15, 19 };
    private static readonly int[] GroupIdEnd = { 3, 6, 10, 14, 18, 19 };
    private readonly UnityEngine.UIElements.Label[] _groupDesc = new UnityEngine.UIElements.Label[6];
    private readonly UnityEngine.UIElements.Label[] _groupProgress = new UnityEngine.UIElements.Label[6];
    private readonly UnityEngine.UIElements.VisualElement[] _groupBarFill = new UnityEngine.UIElements.VisualElement[6];

    /// <summary>
    /// Per-card caches sized 20 so they are indexed directly by achievement ID 1..19, with slot 0
    /// left null. Progress number labels stay null for snapshot cards, and snapshot labels stay
    /// null for the others.
    /// </summary>
    private readonly VisualElement[] _achCard = new VisualElement[20];
    private readonly VisualElement[] _achIcon = new VisualElement[20];
    private readonly Label[] _achName = new Label[20];
    private readonly Label[] _achDesc = new Label[20];
    private readonly Label[] _achRarity = new Label[20];
    private readonly Label[] _achProgressCur = new Label[20];
    private readonly Label[] _achProgressThr = new Label[20];
    private readonly VisualElement[] _achProgressFill = new VisualElement[20];
    private readonly Label[] _achStatus = new Label[20];
    private readonly Label[] _achTimestamp = new Label[20];
    private readonly Label[] _snapBestLbl = new Label[20];
    private readonly Label[] _snapBestVal = new Label[20];
    private readonly Label[] _snapCurLbl = new Label[20];
    private readonly Label[] _snapCurVal = new Label[20];
    private readonly Label[] _snapReqLbl = new Label[20];
    private readonly Label[] _snapReqVal = new Label[20];

    /// <summary>
    /// Cache lifetime and minimum gap between server requests, both measured in seconds of
    /// Time.unscaledTime.
    /// </summary>
    private const float ACH_CACHE_TTL_SECONDS = 30f;
    private const float ACH_DISPATCH_RATE_LIMIT = 2f;
    /// <summary>
    /// A start value of -999 makes the first TryGetAchCache see a stale cache and lets the first
    /// RequestServerData pass the rate limit; ApplyDeltas writes -999 back to force staleness.
    /// </summary>
    private float _achCachedAtTime = -999f;
    private string _achCachedJson = null;
    private float _achLastDispatch = -999f;
    /// <summary>
    /// _renderedDto is the last DTO parsed from a server bundle and the one ApplyDeltas mutates.
    /// _localizedView is whatever Refresh rendered last, including the unguilded DTO, and it is
    /// re-rendered on a language change.
    /// </summary>
    private GuildAchievementsTabDto _renderedDto = null;
    private GuildAchievementsTabDto _localizedView = null;

    // Atlas icon names per achievement ID (1-based); index 0 unused.
    private static readonly string[] IconNames = new string[]
    {
        "", // 0 unused
        "guild_ach_treasury_patron", "guild_ach_treasury_treasury", "guild_ach_treasury_pillar_of_gold",
        "guild_ach_halls_dungeon_crew", "guild_ach_halls_vault_breakers", "guild_ach_halls_apex_crew",
        "guild_ach_banners_standard_bearers", "guild_ach_banners_bannermen", "guild_ach_banners_war_chest", "guild_ach_banners_sanctum_keepers",
        "guild_ach_citadel_recruitment_drive", "guild_ach_citadel_grand_hall", "guild_ach_citadel_mega_roster", "guild_ach_citadel_citadel",
        "guild_ach_veteran_roll_call", "guild_ach_veteran_champion_assembly", "guild_ach_veteran_elite_convergence", "guild_ach_veteran_legend_roundtable",
        "guild_ach_towns_three_banners"
    };

    // Rarity css class by ID (1-based); index 0 empty.
    private static readonly string[] RarityClass = new string[]
    {
        "", // 0 unused
        "ll-rarity-text--uncommon", "ll-rarity-text--rare", "ll-rarity-text--epic",            // 1-3
        "ll-rarity-text--uncommon", "ll-rarity-text--rare", "ll-rarity-text--epic",            // 4-6
        "ll-rarity-text--uncommon", "ll-rarity-text--rare", "ll-rarity-text--epic", "ll-rarity-text--legendary", // 7-10
        "ll-rarity-text--uncommon", "ll-rarity-text--rare", "ll-rarity-text--epic", "ll-rarity-text--legendary", // 11-14
        "ll-rarity-text--uncommon", "ll-rarity-text--rare", "ll-rarity-text--epic", "ll-rarity-text--legendary", "ll-rarity-text--legendary"  // 15-19
    };

    // Achievements 11-19 show a snapshot readout; 1-10 show progress numbers.
    private static readonly bool[] IsSnapshot = new bool[]
    {
        false, // 0 unused
        false, false, false, // 1-3
        false, false, false, // 4-6
        false, false, false, false, // 7-10
        true, true, true, true, // 11-14
        true, true, true, true, true // 15-19
    };

    /// <summary>
    /// Upper bound for every ID loop and range check; the per-ID tables above hold
    /// TOTAL_ACHIEVEMENTS + 1 entries.
    /// </summary>
    private const int TOTAL_ACHIEVEMENTS = 19;

    private VisualElement _contentRoot;
    private VisualElement _summaryBarFill;
    private Label _summaryCount;

    private Label _recentSectionTitle;
    private Label _recentName;
    private Label _recentRarity;
    private Label _recentTimestamp;

    /// <summary>
    /// The rotation schedule and safety coroutine are kept so SetLoading and OnDisable can stop
    /// them; _spinnerRotateDeg holds the current icon angle.
    /// </summary>
    private VisualElement _achSpinner;
    private VisualElement _achSpinnerIcon;
    private Label _achSpinnerLabel;
    private IVisualElementScheduledItem _spinnerRotateSchedule;
    private Coroutine _spinnerSafetyTimeout;
    private float _spinnerRotateDeg;

    /// <summary>
    /// Set once a session has dispatched its first data request. OnDisable and ForceRebind clear
    /// it, so the next enable or Init fetches again.
    /// </summary>
    private bool _sessionStarted = false;
    /// <summary>
    /// Static, so the missing-icon warning is logged once across all instances and across both the
    /// card and summary icon paths.
    /// </summary>
    private static bool _achIconMissingLogged = false;

    /// <summary>
    /// Caches the spinner, summary card, group rail and per-card elements.
    /// </summary>
    private void QueryElements()
    {
        _achSpinner = this.Q<VisualElement>("ach-spinner");
        // Icon and label go through _contentRoot directly rather than the logging Q helper, so
        // their absence produces no warning.
        _achSpinnerIcon = _contentRoot?.Q<VisualElement>("ach-spinner-icon");
        _achSpinnerLabel = _contentRoot?.Q<Label>("ach-spinner-label");

        _summaryCount = this.Q<Label>("ach-summary-count");
        _summaryBarFill = this.Q<VisualElement>("ach-summary-bar-fill");

        _recentSection = this.Q<VisualElement>("ach-recent-section");
        _recentIcon = this.Q<VisualElement>("ach-summary-icon");
        _recentSectionTitle = this.Q<Label>("ach-recent-section-title");
        _recentName = this.Q<Label>("ach-recent-name");
        _recentRarity = this.Q<Label>("ach-recent-rarity");
        _recentDesc = this.Q<Label>("ach-recent-desc");
        _recentTimestamp = this.Q<Label>("ach-recent-timestamp");

        QueryGroupRailElements();

        // IDs start at 1 to line up with the per-ID arrays.
        for (int id = 1; id <= TOTAL_ACHIEVEMENTS; id++) {
            QueryCardElements(id);
        }
    }

    /// <summary>
    /// Per-card element queries, resolved by ID-suffixed element names.
    /// </summary>
    private void QueryCardElements(int id)
    {
        _achCard[id] = this.Q<VisualElement>($"ach-card-{id}");
        _achIcon[id] = this.Q<VisualElement>($"ach-icon-{id}");
        _achName[id] = this.Q<Label>($"ach-name-{id}");
        _achDesc[id] = this.Q<Label>($"ach-desc-{id}");
        _achRarity[id] = this.Q<Label>($"ach-rarity-{id}");

        // Snapshot cards (ID 11-19) have no progress numbers, so they are not
        // queried and produce no missing-element warnings.
        if (!IsSnapshot[id]) {
            _achProgressCur[id] = this.Q<Label>($"ach-progress-cur-{id}");
            _achProgressThr[id] = this.Q<Label>($"ach-progress-thr-{id}");
        }
        // Every card, snapshot or not, has a bar fill, a status tag and a timestamp.
        _achProgressFill[id] = this.Q<VisualElement>($"ach-progress-fill-{id}");
        _achStatus[id] = this.Q<Label>($"ach-status-{id}");
        _achTimestamp[id] = this.Q<Label>($"ach-timestamp-{id}");

        if (IsSnapshot[id]) {
            QuerySnapshotElements(id);
        }
    }

    /// <summary>
    /// Caches the label/value pairs of the Best, Current and Need readout; QueryCardElements calls
    /// it only for snapshot IDs.
    /// </summary>
    private void QuerySnapshotElements(int id)
    {
        _snapBestLbl[id] = this.Q<Label>($"ach-snap-best-lbl-{id}");
        _snapBestVal[id] = this.Q<Label>($"ach-snap-best-val-{id}");
        _snapCurLbl[id] = this.Q<Label>($"ach-snap-cur-lbl-{id}");
        _snapCurVal[id] = this.Q<Label>($"ach-snap-cur-val-{id}");
        _snapReqLbl[id] = this.Q<Label>($"ach-snap-req-lbl-{id}");
        _snapReqVal[id] = this.Q<Label>($"ach-snap-req-val-{id}");
    }

    /// <summary>
    /// Resolves per-group rail elements (description, progress label + bar fill).
    /// </summary>
    private void QueryGroupRailElements()
    {
        for (int g = 0; g < GroupSlugs.Length; g++) {
            // Names are built from the slug, e.g. ach-group-treasury-desc; a missing element is
            // logged by Q and left null.
            _groupDesc[g] = this.Q<Label>("ach-group-" + GroupSlugs[g] + "-desc");
            _groupProgress[g] = this.Q<Label>("ach-group-" + GroupSlugs[g] + "-progress");
            _groupBarFill[g] = this.Q<VisualElement>("ach-group-" + GroupSlugs[g] + "-bar-fill");
        }
    }

    /// <summary>
    /// Binds per-group rail progress (unlocked count + progress bar) from the overview DTO.
    /// </summary>
    private void BindGroupRailProgress(GuildAchievementsTabDto dto)
    {
        // Without an achievement list, the rails keep their previous text and width.
        if (dto.Achievements == null) return;
        Dictionary<int, GuildAchievementsTabDto.AchievementProgressRow> lookup = BuildProgressLookup(dto.Achievements);
        string progressFormat = GuildUiLocalization.Localize("ui.guild.achievements.group.progress_format", "{0} of {1} unlocked");
        for (int g = 0; g < GroupSlugs.Length; g++) {
            // A group without a progress label is skipped entirely, its bar included.
            if (_groupProgress[g] == null) continue;
            int start = GroupIdStart[g];
            int end = GroupIdEnd[g];
            int total = end - start + 1;
            int unlocked = 0;
            for (int id = start; id <= end; id++) {
                // Only rows with status Unlocked count, and IDs with no row count as not unlocked.
                // Example: treasury with IDs 1 and 3 unlocked reads 2 of 3 with a 66.7% bar.
                if (lookup.TryGetValue(id, out GuildAchievementsTabDto.AchievementProgressRow row)
                    && row.Status == GuildAchievementsTabDto.AchievementStatus.Unlocked) {
                    unlocked++;
                }
            }
            _groupProgress[g].text = string.Format(progressFormat, unlocked, total);
            SetBarFillWidth(_groupBarFill[g], unlocked, total);
        }
    }

    /// <summary>
    /// Fills the summary count and bar and the most-recent-unlock section. While the dungeon group
    /// is hidden, the total drops by its 3 IDs (4-6), so 5 unlocked of 19 reads 5 / 16 and fills
    /// 31.25% of the bar.
    /// </summary>
    private void BindSummaryCard(GuildAchievementsTabDto dto)
    {
        int displayTotal = DungeonGroupHidden(dto) ? (dto.TotalCount - 3) : dto.TotalCount;
        if (_summaryCount != null) _summaryCount.text = $"{dto.UnlockedCount} / {displayTotal}";
        SetBarFillWidth(_summaryBarFill, dto.UnlockedCount, displayTotal);

        // Valid recent IDs are 1..19. Anything else, 0 included, hides the section and clears the
        // description and icon so old content does not linger.
        bool hasRecent = dto.MostRecentUnlockedId >= 1
                         && dto.MostRecentUnlockedId <= TOTAL_ACHIEVEMENTS;
        if (_recentSection != null) _recentSection.style.display = hasRecent ? DisplayStyle.Flex : DisplayStyle.None;
        if (!hasRecent) {
            if (_recentDesc != null) _recentDesc.text = string.Empty;
            if (_recentIcon != null) _recentIcon.style.backgroundImage = StyleKeyword.None;
            return;
        }

        int recentId = dto.MostRecentUnlockedId;
        BindSummaryIcon(recentId);
        if (_recentName != null) {
            // Bind receives a delegate rather than a finished string, with recentId captured as a
            // local copy.
            GuildUiLocalization.Bind(_recentName, () => GuildUiLocalization.Localize(
                $"ui.guild.achievement.{recentId}.name",
                $"Achievement {recentId}"));
        }
        if (_recentRarity != null) {
            _recentRarity.text = GetRarityLabel(recentId);
            ApplyRarityClass(_recentRarity, recentId);
        }
        if (_recentDesc != null) {
            GuildUiLocalization.Bind(_recentDesc, () => GuildUiLocalization.Localize(
                $"ui.guild.achievement.{recentId}.description",
                string.Empty));
        }
        // The timestamp is written only when the DTO carries a non-default time. It is converted
        // with ToLocalTime and formatted in the language's culture as a two-digit day, abbreviated
        // month and 24-hour time.
        if (_recentTimestamp != null && dto.MostRecentUnlockedAt != default(DateTime))
            _recentTimestamp.text = dto.MostRecentUnlockedAt.ToLocalTime().ToString("dd MMM · HH:mm", GetTimestampCulture());
    }


    /// <summary>
    /// Binds all 19 cards from one ID lookup. An ID with no row gets a null row, which BindCard
    /// renders as Locked with zero progress.
    /// </summary>
    private void BindAllCards(GuildAchievementsTabDto dto)
    {
        Dictionary<int, GuildAchievementsTabDto.AchievementProgressRow> progressLookup =
            BuildProgressLookup(dto.Achievements);

        for (int id = 1; id <= TOTAL_ACHIEVEMENTS; id++) {
            progressLookup.TryGetValue(id, out GuildAchievementsTabDto.AchievementProgressRow row);
            BindCard(id, row);
        }
    }

    /// <summary>
    /// Skips IDs whose card element is missing. Order of binding: status classes, icon, rarity,
    /// progress and status tag, timestamp, then the snapshot readout for IDs 11-19.
    /// </summary>
    private void BindCard(int id, GuildAchievementsTabDto.AchievementProgressRow row)
    {
        if (_achCard[id] == null) return;

        // A null row counts as Locked.
        GuildAchievementsTabDto.AchievementStatus status = row?.Status ?? GuildAchievementsTabDto.AchievementStatus.Locked;
        ApplyCardStatusClass(_achCard[id], status);
        BindAchievementIcon(id);
        ApplyRarityClass(_achRarity[id], id);
        if (_achRarity[id] != null) _achRarity[id].text = GetRarityLabel(id);

        BindCardProgress(id, row, status);
        BindCardTimestamp(id, row, status);

        if (IsSnapshot[id]) BindSnapshotReadout(id, row);
    }

    /// <summary>
    /// Progress block + status footer for a card. A missing row falls back to
    /// threshold 1, and thresholds below 1 are clamped to 1 so the bar width
    /// stays defined.
    /// </summary>
    private void BindCardProgress(int id, GuildAchievementsTabDto.AchievementProgressRow row, GuildAchievementsTabDto.AchievementStatus status)
    {
        long progress = row?.Progress ?? 0L;
        long threshold = row?.Threshold ?? 1L;
        // Example: progress 250 with threshold 0 becomes 250 of 1, a full bar; with no row the
        // result is 0 of 1, an empty bar.
        if (threshold < 1L) threshold = 1L;

        if (!IsSnapshot[id]) {
            // Compact number text goes only to non-snapshot cards; snapshot cards show their
            // numbers in the readout instead.
            if (_achProgressCur[id] != null) _achProgressCur[id].text = ProgressionFormat.Compact(progress);
            if (_achProgressThr[id] != null) _achProgressThr[id].text = ProgressionFormat.Compact(threshold);
        }
        if (_achStatus[id] != null) {
            _achStatus[id].text = GetStatusLabel(status);
            ApplyStatusTagClass(_achStatus[id], status);
        }
        SetBarFillWidth(_achProgressFill[id], progress, threshold);
        // Unlocked cards also get the success fill class; this call only enables it.
        if (status == GuildAchievementsTabDto.AchievementStatus.Unlocked && _achProgressFill[id] != null)
            _achProgressFill[id].EnableInClassList("ll-progress-bar__fill--success", true);
    }

    private void BindCardTimestamp(int id, GuildAchievementsTabDto.AchievementProgressRow row, GuildAchievementsTabDto.AchievementStatus status)
    {
        if (_achTimestamp[id] == null) return;

        // The timestamp shows only for Unlocked rows with a non-default UnlockedAt. Otherwise the
        // element is hidden and its earlier text is left in place.
        bool showTimestamp = status == GuildAchievementsTabDto.AchievementStatus.Unlocked
                             && row != null
                             && row.UnlockedAt != default(DateTime);
        _achTimestamp[id].style.display = showTimestamp ? DisplayStyle.Flex : DisplayStyle.None;
        if (showTimestamp) _achTimestamp[id].text = row.UnlockedAt.ToLocalTime().ToString("dd MMM · HH:mm", GetTimestampCulture());
    }

    /// <summary>
    /// Snapshot readout ("Best record / Current / Need") in compact form.
    /// Current shows "?" when the server snapshot value is negative.
    /// </summary>
    private void BindSnapshotReadout(int id, GuildAchievementsTabDto.AchievementProgressRow row)
    {
        // Best is the row's Progress, Current is SnapshotCurrent and Need is Threshold, which is
        // not clamped here as it is in BindCardProgress. A missing row shows 0, 0 and 1.
        long progress = row?.Progress ?? 0L;
        long snapshotCurrent = row?.SnapshotCurrent ?? 0L;
        long threshold = row?.Threshold ?? 1L;
        string snapshotCurrentDisplay = snapshotCurrent < 0L
            ? "?"
            : ProgressionFormat.Compact(snapshotCurrent);

        if (_snapBestVal[id] != null)
            _snapBestVal[id].text = ProgressionFormat.Compact(progress);
        if (_snapCurVal[id] != null)
            _snapCurVal[id].text = snapshotCurrentDisplay;
        if (_snapReqVal[id] != null)
            _snapReqVal[id].text = ProgressionFormat.Compact(threshold);
    }

    /// <summary>
    /// Sets a card's icon from the atlas by its IconNames entry. IDs outside 1..19 return without
    /// touching the element. A missing resource database or sprite sets the fallback image and logs
    /// the one-time warning.
    /// </summary>
    private void BindAchievementIcon(int id)
    {
        if (_achIcon[id] == null) return;
        if (id < 1 || id >= IconNames.Length) {
            return;
        }
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null) {
            AtlasIcon.Set(_achIcon[id], null, fallback: true);
            if (!_achIconMissingLogged) {
                _achIconMissingLogged = true;
                LogWarning("BindAchievementIcon", $"ach_icon_missing id={id} name={IconNames[id]} (db null)");
            }
            return;
        }
        string iconName = IconNames[id];
        Sprite sprite = db.getSpriteFromAllAtlas(iconName);
        if (sprite == null) {
            AtlasIcon.Set(_achIcon[id], null, fallback: true);
            if (!_achIconMissingLogged) {
                _achIconMissingLogged = true;
                LogWarning("BindAchievementIcon", $"ach_icon_missing id={id} name={iconName}");
            }
            return;
        }
        AtlasIcon.Set(_achIcon[id], sprite, fallback: true);
    }

    /// <summary>
    /// Same lookup as BindAchievementIcon, but it targets the summary card's icon for the most
    /// recent unlock.
    /// </summary>
    private void BindSummaryIcon(int id)
    {
        if (_recentIcon == null) return;
        if (id < 1 || id >= IconNames.Length) {
            return;
        }
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null) {
            AtlasIcon.Set(_recentIcon, null, fallback: true);
            if (!_achIconMissingLogged) {
                _achIconMissingLogged = true;
                LogWarning("BindSummaryIcon", $"ach_icon_missing id={id} name={IconNames[id]} (db null)");
            }
            return;
        }
        string iconName = IconNames[id];
        Sprite sprite = db.getSpriteFromAllAtlas(iconName);
        if (sprite == null) {
            AtlasIcon.Set(_recentIcon, null, fallback: true);
            if (!_achIconMissingLogged) {
                _achIconMissingLogged = true;
                LogWarning("BindSummaryIcon", $"ach_icon_missing id={id} name={iconName}");
            }
            return;
        }
        AtlasIcon.Set(_recentIcon, sprite, fallback: true);
    }

    /// <summary>
    /// Culture for all achievement timestamps: pt-BR/es-ES/en-US by current language.
    /// </summary>
    private static CultureInfo GetTimestampCulture()
    {
        // Any language other than the two listed, English included, uses en-US.
        switch (LocalizationManager.Language) {
            case "PortugueseBR": return CultureInfo.GetCultureInfo("pt-BR");
            case "Spanish": return CultureInfo.GetCultureInfo("es-ES");
            case "English":
            default: return CultureInfo.GetCultureInfo("en-US");
        }
    }

    /// <summary>
    /// Indexes rows by ID for direct lookup. Null rows and IDs outside 1..19 are dropped, and with
    /// duplicate IDs the later row wins. A null list yields an empty map, so every card then binds
    /// as Locked.
    /// </summary>
    private static Dictionary<int, GuildAchievementsTabDto.AchievementProgressRow> BuildProgressLookup(List<GuildAchievementsTabDto.AchievementProgressRow> rows)
    {
        Dictionary<int, GuildAchievementsTabDto.AchievementProgressRow> map =
            new Dictionary<int, GuildAchievementsTabDto.AchievementProgressRow>(TOTAL_ACHIEVEMENTS);
        if (rows == null) return map;
        foreach (GuildAchievementsTabDto.AchievementProgressRow row in rows) {
            if (row == null) continue;
            if (row.Id < 1 || row.Id > TOTAL_ACHIEVEMENTS) continue;
            map[row.Id] = row;
        }
        return map;
    }

    /// <summary>
    /// Sets a fill width as a percentage of its parent. The ratio is clamped to 0..1 and max &lt;=
    /// 0 gives 0: 3 of 4 is 75%, 9 of 4 is 100%. A null fill is ignored.
    /// </summary>
    private static void SetBarFillWidth(VisualElement fill, long current, long max)
    {
        if (fill == null) return;
        float pct = max > 0 ? Mathf.Clamp01((float)current / (float)max) : 0f;
        fill.style.width = new StyleLength(new Length(pct * 100f, LengthUnit.Percent));
    }

    /// <summary>
    /// Each class is toggled by its own comparison, so at most one of the three is on and a status
    /// change removes the old class. The card must be non-null; BindCard checks this.
    /// </summary>
    private static void ApplyCardStatusClass(VisualElement card, GuildAchievementsTabDto.AchievementStatus s)
    {
        card.EnableInClassList("ach-card--locked", s == GuildAchievementsTabDto.AchievementStatus.Locked);
        card.EnableInClassList("ach-card--in-progress", s == GuildAchievementsTabDto.AchievementStatus.InProgress);
        card.EnableInClassList("ach-card--unlocked", s == GuildAchievementsTabDto.AchievementStatus.Unlocked);
    }

    private static void ApplyStatusTagClass(Label label, GuildAchievementsTabDto.AchievementStatus s)
    {
        label.EnableInClassList("ach-card__status-tag--locked", s == GuildAchievementsTabDto.AchievementStatus.Locked);
        label.EnableInClassList("ach-card__status-tag--in-progress", s == GuildAchievementsTabDto.AchievementStatus.InProgress);
        label.EnableInClassList("ach-card__status-tag--unlocked", s == GuildAchievementsTabDto.AchievementStatus.Unlocked);
    }

    /// <summary>
    /// Removes every rarity class before adding the one for the ID, so a reused label such as the
    /// summary's never holds two. An out-of-range ID leaves the label with none.
    /// </summary>
    private static void ApplyRarityClass(Label label, int id)
    {
        if (label == null) return;
        label.RemoveFromClassList("ll-rarity-text--uncommon");
        label.RemoveFromClassList("ll-rarity-text--rare");
        label.RemoveFromClassList("ll-rarity-text--epic");
        label.RemoveFromClassList("ll-rarity-text--legendary");
        if (id >= 1 && id <= TOTAL_ACHIEVEMENTS)
            label.AddToClassList(RarityClass[id]);
    }

    /// <summary>
    /// Maps the ID's rarity class to a localized, upper-cased label by the word in the class name;
    /// IDs outside 1..19 give an empty string.
    /// </summary>
    private static string GetRarityLabel(int id)
    {
        if (id < 1 || id > TOTAL_ACHIEVEMENTS) return "";
        string className = RarityClass[id];
        if (className.Contains("uncommon")) return GuildUiLocalization.Localize("ui.guild.achievements.rarity.uncommon", "UNCOMMON").ToUpper();
        if (className.Contains("rare")) return GuildUiLocalization.Localize("ui.guild.achievements.rarity.rare", "RARE").ToUpper();
        if (className.Contains("epic")) return GuildUiLocalization.Localize("ui.guild.achievements.rarity.epic", "EPIC").ToUpper();
        if (className.Contains("legendary")) return GuildUiLocalization.Localize("ui.guild.achievements.rarity.legendary", "LEGENDARY").ToUpper();
        return "";
    }

    /// <summary>
    /// Any status other than Unlocked or InProgress shows the Locked text.
    /// </summary>
    private static string GetStatusLabel(GuildAchievementsTabDto.AchievementStatus s)
    {
        switch (s) {
            case GuildAchievementsTabDto.AchievementStatus.Unlocked: return GuildUiLocalization.Localize("ui.guild.achievements.row.unlocked", "UNLOCKED").ToUpper();
            case GuildAchievementsTabDto.AchievementStatus.InProgress: return GuildUiLocalization.Localize("ui.guild.achievements.row.in_progress", "IN PROGRESS").ToUpper();
            default: return GuildUiLocalization.Localize("ui.guild.achievements.row.locked", "LOCKED").ToUpper();
        }
    }

    // ── Cache helpers ──────────────────────────────────────────────────────

    /// <summary>
    /// Returns true and sets json only when the cached bundle exists and is
    /// within ACH_CACHE_TTL_SECONDS.
    /// </summary>
    private bool TryGetAchCache(out string json)
    {
        // json is null on every false return. Example: a bundle stored at 100 s is served up to
        // 130 s and is stale just after.
        json = null;
        if (_achCachedJson == null) return false;
        if (Time.unscaledTime - _achCachedAtTime > ACH_CACHE_TTL_SECONDS) return false;
        json = _achCachedJson;
        return true;
    }

    /// <summary>
    /// Stamps the bundle with the current unscaled time, restarting the 30 s lifetime.
    /// </summary>
    private void StoreAchCache(string json)
    {
        _achCachedJson = json;
        _achCachedAtTime = Time.unscaledTime;
    }

    // ── Data-flow entry points ─────────────────────────────────────────────

    private PlayerGuild GetLocalPlayerGuild()
    {
        // Returns null when there is no local player or it lacks PlayerGeneral; RequestServerData
        // treats null like an unguilded player.
        NetworkIdentity localPlayer = NetworkClient.localPlayer;
        if (localPlayer == null) return null;
        PlayerGeneral general = localPlayer.GetComponent<PlayerGeneral>();
        return general != null ? general.PlayerGuild : null;
    }

    /// <summary>
    /// Renders locked cards when unguilded, otherwise applies a fresh cached
    /// bundle or asks the server for the overview (rate-limited).
    /// </summary>
    private void RequestServerData()
    {
        PlayerGuild pg = GetLocalPlayerGuild();
        // A guild ID of 0 counts as unguilded. The all-locked DTO is rendered without touching the
        // cache or server, and any spinner is cleared.
        if (pg == null || pg.PlayerGuildID == 0) {
            Log("RequestServerData", "unguilded — rendering locked cards");
            SetLoading(false);
            Refresh(BuildUnguildedDto());
            return;
        }

        // A cache hit renders through ApplyAchOverviewJson rather than ApplyOverviewJson, so the
        // cache is not re-stamped and the 30 s window still runs from when the bundle was stored.
        if (TryGetAchCache(out string cachedPayload)) {
            Log("RequestServerData", "cache_hit — applying cached json");
            ApplyAchOverviewJson(cachedPayload);
            return;
        }

        float now = Time.unscaledTime;
        // Within 2 s of the last dispatch, the call does nothing and leaves the view and spinner
        // as they are. Example: a dispatch at 10.0 s makes a retry at 11.5 s a no-op, while one at
        // 12.0 s goes out.
        if (now - _achLastDispatch < ACH_DISPATCH_RATE_LIMIT) {
            Log("RequestServerData", $"dispatch_throttled elapsed={now - _achLastDispatch:F2}s");
            return;
        }
        // The dispatch time is recorded before the command is sent, and the spinner is shown.
        // ApplyAchOverviewJson or the 5 s safety routine hides it.
        _achLastDispatch = now;
        Log("RequestServerData", "dispatching_CmdRequestGuildAchievementsOverview");
        SetLoading(true);
        pg.CmdRequestGuildAchievementsOverview();
    }

    /// <summary>
    /// Stores the overview JSON bundle in the cache and renders it.
    /// </summary>
    public void ApplyOverviewJson(string jsonBundle)
    {
        // Null or empty input is ignored and leaves both the cache and the view untouched.
        if (string.IsNullOrEmpty(jsonBundle)) {
            LogWarning("ApplyOverviewJson", "received_empty_json — skipping");
            return;
        }
        // Cached first, so tab activations within the next 30 s reuse this bundle instead of
        // asking the server.
        StoreAchCache(jsonBundle);
        ApplyAchOverviewJson(jsonBundle);
    }

    private void ApplyAchOverviewJson(string jsonBundle)
    {
        // Parsing and rendering are wrapped so that a malformed bundle logs a warning and clears
        // the spinner instead of throwing out of the caller.
        try {
            GuildAchievementsTabDto dto = ParseBundle(jsonBundle);
            if (dto == null) {
                LogWarning("ApplyOverviewJson", "parse_returned_null — skipping");
                return;
            }
            // Only server-parsed DTOs become _renderedDto, the base that ApplyDeltas patches; the
            // unguilded DTO never does.
            _renderedDto = dto;
            Log("ApplyOverviewJson", $"overview_applied unlocked={dto.UnlockedCount}/19 recent_id={dto.MostRecentUnlockedId}");
            Refresh(dto);
            SetLoading(false);
        }
        catch (Exception ex) {
            LogWarning("ApplyOverviewJson", $"parse_failed ex={ex.Message}");
            SetLoading(false);
        }
    }

    /// <summary>
    /// Mirror of the bundle JSON for JsonUtility, which needs a Serializable class whose public
    /// fields are named exactly like the JSON keys.
    /// </summary>
    [Serializable]
    private class AchBundleWrapper
    {
        public GuildAchievementRowDto[] rows;
        public int unlocked_count;
        public int total_count;
        public int current_member_size;
        public int current_r30_online;
        public int most_recent_unlock_id;
        public long most_recent_unlock_utc;
    }

    private static GuildAchievementsTabDto ParseBundle(string json)
    {
        // JsonUtility throws on malformed JSON, and ApplyAchOverviewJson catches the exception.
        AchBundleWrapper wrapper = JsonUtility.FromJson<AchBundleWrapper>(json);
        if (wrapper == null) return null;

        // A total_count of 0 or less falls back to 19, and a recent ID of 0 or less becomes null.
        GuildAchievementsTabDto dto = new GuildAchievementsTabDto
        {
            UnlockedCount = wrapper.unlocked_count,
            TotalCount = wrapper.total_count > 0 ? wrapper.total_count : TOTAL_ACHIEVEMENTS,
            CurrentMemberSize = wrapper.current_member_size,
            CurrentR30OnlineCount = wrapper.current_r30_online,
            MostRecentUnlockId = wrapper.most_recent_unlock_id > 0
                ? (int?)wrapper.most_recent_unlock_id : null,
            MostRecentUnlockUtc = wrapper.most_recent_unlock_utc,
            Rows = wrapper.rows
        };
        // BuildAchievements runs after Rows is set and takes the member size and online count from
        // the bundle.
        dto.BuildAchievements(wrapper.current_member_size, wrapper.current_r30_online);
        return dto;
    }

    /// <summary>
    /// Synthesizes a fully-locked all-cards DTO for unguilded clients so every
    /// card renders the locked state instead of a spinner.
    /// </summary>
    private static GuildAchievementsTabDto BuildUnguildedDto()
    {
        // Builds IDs 1..19 with progress 0 and threshold 1, so every bar is empty. The unlocked
        // count is 0 and no recent-unlock fields are set.
        GuildAchievementRowDto[] rows = new GuildAchievementRowDto[TOTAL_ACHIEVEMENTS];
        for (int i = 0; i < TOTAL_ACHIEVEMENTS; i++)
            rows[i] = new GuildAchievementRowDto { Id = i + 1, Progress = 0, Threshold = 1 };
        GuildAchievementsTabDto dto = new GuildAchievementsTabDto
        {
            UnlockedCount = 0,
            TotalCount = TOTAL_ACHIEVEMENTS,
            CurrentMemberSize = 0,
            CurrentR30OnlineCount = 0,
            Rows = rows
        };
        dto.BuildAchievements(0, 0);
        return dto;
    }

    /// <summary>
    /// Live-apply incremental deltas to the rendered DTO and re-render the
    /// cards + summary card. Tolerates null args (no-op) and unknown
    /// IDs (skipped silently).
    /// </summary>
    public void ApplyDeltas(int[] ids, long[] progresses, int[] tiers, long[] firstUnlockedAtUtcs, long[] lastUnlockedAtUtcs)
    {
        // Null or empty ids is a no-op. Otherwise the cache is invalidated first, even when
        // nothing can be patched, so the next RequestServerData or tab activation goes to the
        // server.
        if (ids == null || ids.Length == 0) return;
        _achCachedAtTime = -999f;
        // Without a server-parsed DTO there is nothing to patch.
        if (_renderedDto == null || _renderedDto.Rows == null) {
            Log("ApplyDeltas", "no_rendered_dto — cache_invalidated only; next_tab_open will fetch");
            return;
        }

        bool anyUnlockedCrossed = false;
        // For each delta, the first row with a matching ID gets the new progress and last-unlock
        // time, and IDs with no row are skipped. progresses and lastUnlockedAtUtcs are read at the
        // same index as ids.
        for (int i = 0; i < ids.Length; i++) {
            int id = ids[i];
            for (int r = 0; r < _renderedDto.Rows.Length; r++) {
                GuildAchievementRowDto row = _renderedDto.Rows[r];
                if (row == null || row.Id != id) continue;
                row.Progress = progresses[i];
                row.UnlockedAtUtc = lastUnlockedAtUtcs[i];
                // threshold crossing?
                if (row.Progress >= row.Threshold && !row.Unlocked) {
                    // A row flips to Unlocked once progress reaches its threshold, e.g. 500 of
                    // 500; rows already unlocked are never flipped back here.
                    row.Unlocked = true;
                    anyUnlockedCrossed = true;
                }
                break;
            }
        }

        // The unlocked count and most recent unlock are recomputed over all rows only when some
        // row crossed. The most recent is the unlocked row with the largest time, and on a tie the
        // earlier row keeps it. If no unlocked row has a time above 0, the recent ID becomes null.
        if (anyUnlockedCrossed) {
            int unlocked = 0;
            int newRecentId = 0;
            long newRecentUtc = 0L;
            for (int r = 0; r < _renderedDto.Rows.Length; r++) {
                GuildAchievementRowDto row = _renderedDto.Rows[r];
                if (row == null || !row.Unlocked) continue;
                unlocked++;
                if (row.UnlockedAtUtc > newRecentUtc) {
                    newRecentUtc = row.UnlockedAtUtc;
                    newRecentId = row.Id;
                }
            }
            _renderedDto.UnlockedCount = unlocked;
            _renderedDto.MostRecentUnlockId = newRecentId > 0 ? (int?)newRecentId : null;
            _renderedDto.MostRecentUnlockUtc = newRecentUtc;

        }

        // BuildAchievements runs after every delta batch, whether or not a row crossed, with the
        // stored member counts, just as ParseBundle calls it.
        _renderedDto.BuildAchievements(_renderedDto.CurrentMemberSize, _renderedDto.CurrentR30OnlineCount);
        Log("ApplyDeltas", $"delta_applied ids={ids.Length} tier_crossed={anyUnlockedCrossed} unlocked={_renderedDto.UnlockedCount}/19");
        // Re-renders only after Init; before that, the patched DTO waits for the next Refresh.
        if (_contentRoot != null) Refresh(_renderedDto);
    }

    /// <summary>
    /// RecordsView is the last DTO passed to Refresh, and RecordsRevision is a counter bumped on
    /// every Refresh, so readers can tell a new render happened.
    /// </summary>
    internal GuildAchievementsTabDto RecordsView => _localizedView;

    internal int RecordsRevision { get; private set; }

    /// <summary>
    /// Re-applies static label text, then re-renders the last view so the rarity, status,
    /// group-progress and summary text computed during binding is rebuilt in the new language.
    /// </summary>
    public void RefreshLanguage()
    {
        BindLocalization();
        if (_localizedView != null) {
            Refresh(_localizedView);
        }
    }

    /// <summary>
    /// Binds the tab to its content root: queries elements, applies the
    /// default dungeon-group visibility and localized text, and starts a
    /// session when the component is active.
    /// </summary>
    public void Init(VisualElement contentRoot)
    {
        // A null root logs a warning and stops before any query, leaving the element caches as
        // they were.
        _contentRoot = contentRoot;
        if (_contentRoot == null)
        {
            LogWarning("Init", "content root missing");
            return;
        }
        QueryElements();
        ShowDungeonGroup(null); // Parked default: row ids 4-6 hidden until a DTO says otherwise.
        BindLocalization();
        // Starts the first fetch only when the component is active and no session is running;
        // otherwise OnEnable or OnTabActivated starts it later.
        if (isActiveAndEnabled && !_sessionStarted)
        {
            BeginActiveSession();
        }
    }

    public void ForceRebind(VisualElement contentRoot)
    {
        // Clearing the flag lets Init start a fresh session, so rebinding to a new root also
        // triggers a new fetch when the component is active.
        _sessionStarted = false;
        Init(contentRoot);
    }

    public void OnTabActivated()
    {
        // Nothing happens before Init. The first activation starts a session; later activations
        // fetch again only when the 30 s cache has expired or been invalidated.
        if (_contentRoot == null) return;
        if (!_sessionStarted)
        {
            BeginActiveSession();
            return;
        }
        if (!TryGetAchCache(out _))
        {
            Log("OnTabActivated", "cache_stale — re-dispatching");
            RequestServerData();
        }
    }

    /// <summary>
    /// Refreshes all visible elements (summary card, per-card progress, group rail).
    /// Null-guard keeps the pre-Init render safe while elements are still null.
    /// </summary>
    public void Refresh(GuildAchievementsTabDto dto)
    {
        if (dto == null)
        {
            LogWarning("Refresh", "dto is null — skipping");
            return;
        }

        // Stored before binding so RefreshLanguage and RecordsView see this DTO.
        _localizedView = dto;
        RecordsRevision++;
        // Dungeon visibility is applied after the cards, but the summary total already accounts
        // for it through DungeonGroupHidden.
        BindSummaryCard(dto);
        BindAllCards(dto);
        BindGroupRailProgress(dto);
        ShowDungeonGroup(dto);
        Log("Refresh", $"achievements_refreshed unlocked={dto.UnlockedCount}/{dto.TotalCount}");
    }

    private void ShowDungeonGroup(GuildAchievementsTabDto dto)
    {
        // The halls group container (IDs 4-6) is looked up on each call. Passing null, as Init
        // does, hides it whenever DungeonPark.Parked is set.
        VisualElement group = _contentRoot?.Q<VisualElement>("ach-group-halls");
        if (group == null) return;
        bool hidden = DungeonGroupHidden(dto);
        group.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private static bool DungeonGroupHidden(GuildAchievementsTabDto dto)
    {
        // The group is hidden only while DungeonPark.Parked is set, and even then it reappears as
        // soon as any row with ID 4-6 is unlocked.
        if (!DungeonPark.Parked) return false;
        if (dto?.Rows == null) return true; // no DTO yet (e.g. unguilded render): still hide
        return !System.Linq.Enumerable.Any(dto.Rows, row => row != null && row.unlocked && row.id >= 4 && row.id <= 6);
    }

    private void OnEnable()
    {
        // An enable after Init starts a new session; before Init the root is null and Init starts
        // the session instead.
        if (_contentRoot != null)
        {
            BeginActiveSession();
        }
    }

    private void OnDisable()
    {
        // Stops the safety coroutine and spinner rotation and clears the session flag, so the next
        // OnEnable fetches again, subject to the cache.
        _sessionStarted = false;
        StopSpinnerSafety();
        _spinnerRotateSchedule?.Pause();
        _spinnerRotateSchedule = null;
    }

    private void BeginActiveSession()
    {
        // The guard makes repeated calls from Init, OnEnable and OnTabActivated dispatch only once
        // per session.
        if (_sessionStarted) return;
        _sessionStarted = true;
        Log("BeginActiveSession", "session_started dispatching_server_fetch");
        RequestServerData();
    }

    /// <summary>
    /// Toggles the overlay spinner for in-flight server requests. The icon turns
    /// 6deg every 16 ms via UI Toolkit schedule; the rotation resets when loading
    /// starts. Idempotent. While loading, a safety timeout force-clears the
    /// spinner after 5 s.
    /// </summary>
    internal void SetLoading(bool loading)
    {
        if (_achSpinner != null)
            _achSpinner.style.display = loading ? DisplayStyle.Flex : DisplayStyle.None;

        if (loading)
        {
            // Restarts from 0 degrees and pauses any previous rotation schedule so two schedules
            // never turn the icon at once.
            _spinnerRotateDeg = 0f;
            _spinnerRotateSchedule?.Pause();
            if (_achSpinnerIcon != null)
            {
                _spinnerRotateSchedule = _achSpinnerIcon.schedule.Execute(() =>
                {
                    // 6 degrees per 16 ms tick, wrapping at 360, so one full turn takes 60 ticks,
                    // about 0.96 s.
                    _spinnerRotateDeg = (_spinnerRotateDeg + 6f) % 360f;
                    _achSpinnerIcon.style.rotate =
                        new StyleRotate(new Rotate(new Angle(_spinnerRotateDeg)));
                }).Every(16);
            }
            // Any earlier timeout is stopped before a new one starts, so the 5 s window restarts
            // with each loading call.
            StopSpinnerSafety();
            _spinnerSafetyTimeout = StartCoroutine(SpinnerSafetyRoutine());
        }
        else
        {
            // Clears both the schedule and the timeout; the icon keeps its last angle until
            // loading starts again.
            _spinnerRotateSchedule?.Pause();
            _spinnerRotateSchedule = null;
            StopSpinnerSafety();
        }
    }

    private void StopSpinnerSafety()
    {
        if (_spinnerSafetyTimeout != null)
        {
            StopCoroutine(_spinnerSafetyTimeout);
            _spinnerSafetyTimeout = null;
        }
    }

    private IEnumerator SpinnerSafetyRoutine()
    {
        // If SetLoading(false) has not run within 5 s, the spinner is hidden anyway; the request
        // is not retried.
        yield return new WaitForSeconds(5f);
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildAchievementsTab][SpinnerSafetyRoutine] cmd_timeout — force_clearing_spinner");
        SetLoading(false);
    }

    /// <summary>
    /// Assigns localized text to static labels. Called from Init and
    /// RefreshLanguage. Dynamic values use GuildUiLocalization.Bind.
    /// </summary>
    public void BindLocalization()
    {
        // Before Init there are no cached labels to fill.
        if (_contentRoot == null) return;

        // The Loading and Need labels have explicit English fallbacks, while the SetText helper
        // passes the key itself as the fallback for the rest.
        GuildUiLocalization.SetText(_achSpinnerLabel, "ui.guild.achievements.loading", "Loading…");
        SetText(_recentSectionTitle, "ui.guild.achievements.recent.section_title");
        SetGroupLabel("ach-group-treasury-name", "ui.guild.achievements.section.treasury");
        SetGroupLabel("ach-group-halls-name", "ui.guild.achievements.section.halls_conquered");
        SetGroupLabel("ach-group-banners-name", "ui.guild.achievements.section.banners_raised");
        SetGroupLabel("ach-group-citadel-name", "ui.guild.achievements.section.citadel_walls");
        SetGroupLabel("ach-group-veteran-name", "ui.guild.achievements.section.veteran_lines");
        SetGroupLabel("ach-group-towns-name", "ui.guild.achievements.section.towns");
        // Group descriptions are addressed by index in GroupSlugs order, from 0 for treasury to 5
        // for towns.
        SetText(_groupDesc[5], "ui.guild.achievements.group.towns.desc");
        SetText(_groupDesc[0], "ui.guild.achievements.group.treasury.desc");
        SetText(_groupDesc[1], "ui.guild.achievements.group.halls_conquered.desc");
        SetText(_groupDesc[2], "ui.guild.achievements.group.banners_raised.desc");
        SetText(_groupDesc[3], "ui.guild.achievements.group.citadel_walls.desc");
        SetText(_groupDesc[4], "ui.guild.achievements.group.veteran_lines.desc");

        for (int id = 1; id <= TOTAL_ACHIEVEMENTS; id++)
        {
            SetText(_achName[id], $"ui.guild.achievement.{id}.name");
            SetText(_achDesc[id], $"ui.guild.achievement.{id}.description");
        }

        // Snapshot readout labels exist only for IDs 11-19, matching IsSnapshot.
        for (int id = 11; id <= TOTAL_ACHIEVEMENTS; id++)
        {
            SetText(_snapBestLbl[id], "ui.guild.achievements.row.snapshot_best_format");
            SetText(_snapCurLbl[id], "ui.guild.achievements.row.snapshot_current_format");
            GuildUiLocalization.SetText(_snapReqLbl[id], "ui.guild.achievements.row.snapshot_req_format", "Need:");
        }
    }

    /// <summary>
    /// Queries the label on every call through Q, so a missing group name logs a warning each time.
    /// </summary>
    private void SetGroupLabel(string elementName, string localeKey)
        => SetText(this.Q<Label>(elementName), localeKey);

    /// <summary>
    /// Ignores null labels and uses the locale key as its own fallback text.
    /// </summary>
    private static void SetText(Label label, string localeKey)
    {
        if (label == null) return;
        GuildUiLocalization.SetText(label, localeKey, localeKey);
    }

    /// <summary>
    /// Lookup helper used as this.Q. It returns null before Init and logs a warning for each
    /// element name that is not found.
    /// </summary>
    private T Q<T>(string name) where T : VisualElement
    {
        if (_contentRoot == null) return null;
        T element = _contentRoot.Q<T>(name);
        if (element == null) LogWarning("Q", "missing_element name=" + name);
        return element;
    }

    /// <summary>
    /// Log lines carry level, scene name, class and method, e.g.
    /// [INFO][scene][GuildAchievementsTab][Refresh].
    /// </summary>
    private void Log(string method, string message)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildAchievementsTab][{method}] {message}");
    }

    private void LogWarning(string method, string message)
    {
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildAchievementsTab][{method}] {message}");
    }
}
