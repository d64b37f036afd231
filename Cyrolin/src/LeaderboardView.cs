/*
 * Builds and updates the Leaderboards modal from a LeaderboardCache. Render is the entry point: it
 * takes a selection code (-2 for the overall ranking, -1 for the overview or a category, otherwise
 * a board index) and an optional class. From these it works out the loading, failed and empty
 * states, shows or hides the matching elements, and rebuilds the standings rows only when the
 * board, page or class has changed. Geometry callbacks rerun tab building, category paging, column
 * widths and the short-screen chip docking as the window resizes. Navigation goes back out through
 * the select, inspect and chooseClass callbacks. Signature strings stop unchanged tabs, cards and
 * chips from being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

// The Leaderboards modal: the overall podium, the category cards and a
// board's standings.
public sealed class LeaderboardView
{
  /// <summary>
  /// Minimum touch size for the close button and the Skills tab or card. It is raised further when
  /// there are fewer than one pixel per point.
  /// </summary>
  private const float MinSkillTargetPixels = 52f;
  /// <summary>
  /// Floor for heading and retry font sizes. PageChips also uses it as spare room when checking
  /// whether the chips fit.
  /// </summary>
  private const float MinHeadingTextPixels = 16f;
  public VisualElement Root { get; }
  /// <summary>
  /// Binds labels to resolver functions so their text follows language changes, and calls
  /// RefreshLanguage for anything else that needs updating.
  /// </summary>
  readonly LocalizedVisualTree localization;

  // -2 is the Overall page, -1 a category, otherwise a board index.
  int selected = -1;
  /// <summary>
  /// Current category index from GroupOf, or -1 for Overview. It persists across Render calls so a
  /// board's back button returns to its category, and ResetNavigation clears it.
  /// </summary>
  int group = -1;
  /// <summary>
  /// Paired with shownPage and shownClass to tell whether the rows on screen already match the
  /// request.
  /// </summary>
  int shownBoard = -1;
  /// <summary>
  /// The select callback receives the same codes as Render: -2 for the overall ranking, -1 for
  /// categories, or a board index.
  /// </summary>
  public LeaderboardView(VisualElement host, Action<int> select, Action close,
      Action website, Action<string> inspect, Action<string> chooseClass)
  {
    this.select = select;
    this.inspect = inspect;
    this.chooseClass = chooseClass;
    Root = host.Q("leaderboard");
    rows = Root.Q<ScrollView>("lb-rows");
    MenuTextStyles.Attach(Root);
    localization = new LocalizedVisualTree(Root, RefreshLanguage);
    loading = Root.Q("lb-loading");
    spinner = loading.Q("lb-spinner");
    localization.Bind(loading.Q<Label>(), () => Text("wait", "Please wait"));
    localization.Bind(Root.Q<Button>("lb-retry"),
        "ui.playerstats.loading.retry", "Retry");
    // Turns 18 degrees every 50 ms, so a full turn takes 20 ticks, about one second. It starts
    // paused, and SetLoading resumes it.
    spinSchedule = spinner.schedule.Execute(() => {
      spinnerAngle = (spinnerAngle + 18f) % 360f;
      spinner.style.rotate = new Rotate(new Angle(spinnerAngle));
    }).Every(50);
    spinSchedule.Pause();
    localization.Bind(Root.Q<Label>("lb-rank-heading"),
        () => Text("rank", "Rank"));
    // Column widths depend on measured text, so they are refitted whenever the heading or the row
    // content is relaid out.
    Root.Q<Label>("lb-rebirth-heading")
        .RegisterCallback<GeometryChangedEvent>(_ => LayoutRebirthColumn());
    rows.contentContainer.RegisterCallback<GeometryChangedEvent>(
        _ => LayoutRebirthColumn());
    Set("lb-title", Text("title", "Leaderboards"));
    Set("lb-player-heading", Text("player", "Player"));
    Set("lb-rebirth-heading", Text("rebirths", "Rebirths"));
    Set("lb-note", Text("automatic_updates",
        "Checks for updates every 15 minutes."));
    Root.Q("lb-emblem").RemoveFromHierarchy();
    PanelWindowSizing.HeaderIdentity(Root.Q<Label>("lb-title"), "Leaderboards");
    var close_button = Root.Q<Button>("lb-close");
    close_button.tooltip = Text("close", "Close Leaderboards");
    close_button.clicked += close;
    // View ranking opens the -2 page, and the back button returns to -1.
    ActionButton("lb-standings", Text("view_ranking", "View ranking"),
        null, () => select(-2));
    ActionButton("lb-back", Text("categories", "‹ Categories"),
        null, () => select(-1));
    // The same button pages either the chips or the category cards, depending on whether the last
    // layout pass paged the chips. Only the lower bound is clamped here; PageChips and
    // RenderBrowse clamp the upper end.
    ActionButton("lb-prev", "‹", null, () =>
    {
      if (chipsPaged)
      {
        chipPage = Mathf.Max(0, chipPage - 1);
        LayoutShort();
        return;
      }
      browsePage--;
      RenderBrowse();
    });
    ActionButton("lb-next", "›", null, () =>
    {
      if (chipsPaged)
      {
        chipPage++;
        LayoutShort();
        return;
      }
      browsePage++;
      RenderBrowse();
    });
    // Back, Prev and Next are sized together by SizeHeadingActions.
    headingActions = new[] { Root.Q<Button>("lb-back"),
        Root.Q<Button>("lb-prev"), Root.Q<Button>("lb-next") };
    Root.Q<Button>("lb-prev").tooltip = Text("previous", "Previous boards");
    Root.Q<Button>("lb-next").tooltip = Text("next", "Next boards");
    // Keeps the category page count in step with the laid-out box.
    Root.Q("lb-browse").RegisterCallback<GeometryChangedEvent>(_ =>
    {
      // Cards are only shown on the -1 page, so only that page needs repaging.
      if (source != null && selected == -1) RenderBrowse();
    });
    ActionButton("lb-website", Text("website", "Website"), null, website);
    Root.Q("lb-classes").RegisterCallback<GeometryChangedEvent>(
        OnChipWidthChanged);
    Root.Q("lb-tabs").RegisterCallback<GeometryChangedEvent>(
        OnChipWidthChanged);
    // Sets lb-short (below 440 high) and lb-desktop (at least 1300 by 700) before calling
    // LayoutShort, because LayoutShort reads lb-short.
    Root.RegisterCallback<GeometryChangedEvent>(_ =>
    {
      if (source != null)
      {
        RenderTabs();
        if (selected == -1) RenderBrowse();
      }
      LayoutRebirthColumn();
      Root.EnableInClassList("lb-short", Root.contentRect.height < 440f);
      Root.EnableInClassList("lb-desktop",
          Root.contentRect.width >= 1300f
          && Root.contentRect.height >= 700f);
      LayoutShort();
    });
  }

  /// <summary>
  /// Renders with no class filter.
  /// </summary>
  public void Render(LeaderboardCache cache, int board)
  {
    Render(cache, board, null);
  }

  /// <summary>
  /// Derives every visible state from the cache on each call, so it can be rerun at any time, as
  /// RefreshLanguage does.
  /// </summary>
  public void Render(LeaderboardCache cache, int board, string cls,
      bool categoryRetry = false)
  {
    source = cache;
    selected = board;
    // Only boards with class pages keep a class. Elsewhere cls is forced to null so neither the
    // cache lookup nor shownClass depends on a stale class.
    var leaderboard_class = board >= 0
        && LeaderboardCache.HasClassPages(cache.Catalog[board].Id);
    if (!leaderboard_class) cls = null;
    selectedClass = cls;
    Display("lb-classes", leaderboard_class);
    if (leaderboard_class) RenderClasses();
    // The group follows the chosen board, so its back button leads to that board's category.
    if (board >= 0) group = GroupOf(cache.Catalog[board].Id);
    // A category without a reachable board would otherwise leave an empty
    // page behind.
    if (group >= 0 && !ReachableBoards(cache).Any(i =>
        GroupOf(cache.Catalog[i].Id) == group)) group = -1;
    // overview is -1 with no group, overall covers both the overview podium and the -2 ranking,
    // and category is -1 with a group chosen.
    var overview = board == -1 && group < 0;
    var overall = overview || board == -2;
    var category = board == -1 && !overview;
    Root.EnableInClassList("lb-overview-screen", overview);
    var entry = board < 0 ? null : cache.Get(board, cls);
    // Counts listed boards that failed: every board on overall pages, or the group's boards on a
    // category page. It stays 0 when a single board is selected.
    var unreadable = board >= 0 ? 0 : Enumerable.Range(0,
        cache.Catalog.Count).Count(i => cache.Catalog[i].Listed
        && (overall || GroupOf(cache.Catalog[i].Id) == group)
        && cache.Get(i).Error != null);
    var categoryable = category && CategoryBoards(cache, group).Any();
    // True while the catalog scan runs with -2 as the active board and no catalog error.
    var retrieving = cache.Scanning && cache.ActiveBoard == -2
        && cache.CatalogError == null;
    // For a board: it has no error and is either loading itself, or a scan or busy period is under
    // way with no wait left. For overall pages: retrieving, or pages missing without a catalog
    // error. For a category: not while a scan is running with some boards unreadable, otherwise
    // retrieving or CategoryLoading.
    var loading_state = board >= 0
        ? (entry.Error == null && (cache.IsLoading(board, cls)
            || ((cache.Scanning || cache.Busy)
                && cache.WaitSeconds(board, cls) == 0)))
        : overall ? retrieving
          || (cache.CatalogError == null && cache.OverallPagesMissing)
        : ((!cache.Scanning || unreadable == 0)
            && (retrieving || CategoryLoading(cache, group, categoryRetry)));
    // Failure is only reported when not loading. A category fails only when some boards are
    // unreadable and none can be shown.
    var failed = !loading_state && (board >= 0
        ? entry.Error != null
        : cache.CatalogError != null
            || (category && unreadable > 0 && !categoryable));
    // RenderBrowse reads this flag and builds no cards while content is blocked.
    contentBlocked = loading_state | failed;
    var podium = board == -1;
    // The overall pages use the aggregated Overall page instead of a board entry.
    var page = contentBlocked ? null : overall ? cache.Overall()
        : entry?.Page;
    // A category counts as unpublished when it has no boards. Any other page counts as unpublished
    // when it has no page or no rows.
    var notPublished = !contentBlocked && (category
        ? !categoryable : page == null || page.Rows.Count == 0);
    // lb-experience (board index 1) makes LayoutRebirthColumn give the right column a fixed width.
    Root.EnableInClassList("lb-experience", board == 1);
    var extraTitle = board < 0 ? null : Extra(cache.Catalog[board].Id);
    Root.EnableInClassList("lb-extra", extraTitle != null);
    Set("lb-rebirth-heading", extraTitle ?? Text("rebirths", "Rebirths"));
    RenderTabs();
    Set("lb-board", podium
        ? group < 0 ? Text("overview", "Overview") : GroupName(group)
        : board == -2 ? Text("overall", "Overall ranking")
        : BoardName(cache.Catalog[board]));
    Set("lb-metric", board == -2 ? Text("points", "Points")
        : board < 0 ? "" : Metric(cache.Catalog[board]));
    Set("lb-note", board == -2 || overview
        ? Text("points_rule",
            "Points: 3 / 2 / 1. Ties: most 1st, then 2nd, then 3rd, then name.")
        : Text("automatic_updates",
            "Checks for updates every 15 minutes."));
    Set("lb-count", page == null ? ""
        : string.Format(CultureInfo.CurrentCulture,
          Text("count", "{0} players"), page.Rows.Count));
    // LayoutShort also reads listShown to decide whether the column headings show.
    listShown = !contentBlocked && !podium && !notPublished;
    Display("lb-content", !contentBlocked && !notPublished);
    Display("lb-columns", listShown);
    Display("lb-rows", listShown);
    Display("lb-empty", failed || (!loading_state && notPublished));
    Display("lb-retry", failed);
    Set("lb-empty-title", failed
        ? Text("failed", "Could not load standings")
        : Text("empty", "No players to show"));
    Display("lb-back", !podium);
    Display("lb-browse", !contentBlocked && podium && !notPublished
        && group >= 0);
    Display("lb-podium", !contentBlocked && overview && !notPublished);
    Display("lb-standings", !contentBlocked && overview && !notPublished);
    // Off the podium, or while blocked, the pager and page number are cleared.
    if (podium && !contentBlocked) RenderBrowse();
    else { Display("lb-prev", false); Display("lb-next", false);
      Set("lb-page", ""); }
    var updated = "";
    // The status line shows, in order: the unreadable count or the board count on overall pages, a
    // hint on the overview or category cards, the empty text, or the publish time formatted in UTC
    // with PublishedDateCulture.
    if (!contentBlocked)
      updated = overall ? unreadable > 0 ? string.Format(
          CultureInfo.CurrentCulture, Text("unreadable_boards",
            "Boards that could not load: {0}"), unreadable)
        : string.Format(CultureInfo.CurrentCulture,
          Text("overall_boards", "Points from {0} boards. Updates every 15 minutes."),
          cache.VisibleBoards.Count)
      : podium && !notPublished ? Text("choose", "Choose a group or a board.")
      : notPublished ? Text("empty", "No players to show")
      : page.Published.HasValue
          ? Text("updated", "Updated") + " "
            + page.Published.Value.UtcDateTime.ToString(
                "dd MMM · HH:mm 'UTC'", PublishedDateCulture())
          : Text("no_time", "Update time unavailable");
    Root.Q<Button>("lb-back").Q<Label>().text = board == -2
        ? Text("back_overview", "‹ Overview") : Text("categories", "‹ Categories");
    Set("lb-status", updated);
    // Rows are rebuilt only when the board, the page object or the class changed, so a repeated
    // Render keeps the scroll position. Bindings are removed before Clear so removed labels are
    // not refreshed. Overview passes -2 so rows use each entry's own Rank.
    if (!contentBlocked
        && (shownBoard != board || shownPage != page || shownClass != cls))
    {
      localization.Unbind(rows);
      rows.Clear();
      rows.scrollOffset = Vector2.zero;
      if (page != null)
        for (int index = 0; index < page.Rows.Count; index++)
          AddRow(page.Rows[index], index, overview ? -2 : board);
      shownPage = page;
      shownBoard = board;
      shownClass = cls;
    }
    // The spinner state is set last, after every display change for this pass.
    SetLoading(loading_state);
    LayoutShort();
    LayoutRebirthColumn();
  }

  // The header never wider than the right column's longest cell.
  void LayoutRebirthColumn()
  {
    // The width is applied only on lb-experience pages; otherwise it is reset to the stylesheet.
    // For example, a 120 px heading gives 128, and an 80 px heading gives the 108 floor.
    var heading = Root.Q<Label>("lb-rebirth-heading");
    var wide = Root.ClassListContains("lb-experience");
    var width = Mathf.Max(108f, TextWidth(heading) + 8f);
    foreach (var label in Root.Query<Label>(null, "lb-rebirth").ToList())
      label.style.width = wide ? new StyleLength(width)
          : new StyleLength(StyleKeyword.Null);
    FitColumn("lb-rank", MinRankWidth);
    FitColumn("lb-value", MinValueWidth);
  }

  /// <summary>
  /// Gives every cell of one column class the same width: the widest cell's content plus 8, but at
  /// least the minimum. Child labels add their text width and other children add IconRoom. For
  /// example, a medal beside a 10 px "2" needs 32 + 10 + 8 = 50, so the rank column stays at 68.
  /// </summary>
  void FitColumn(string column, float minimum)
  {
    var cells = Root.Query(null, column).ToList();
    var width = minimum;
    foreach (var cell in cells)
    {
      var width_needed = cell is Label label ? TextWidth(label) : 0f;
      foreach (var part in cell.Children())
        width_needed += part is Label text ? TextWidth(text) : IconRoom;
      width = Mathf.Max(width, width_needed + 8f);
    }
    foreach (var cell in cells)
      cell.style.width = width;
  }

  /// <summary>
  /// Measures the text with no width or height limit and rounds up to a whole pixel.
  /// </summary>
  static float TextWidth(TextElement text)
  {
    return Mathf.Ceil(text.MeasureTextSize(text.text, 0f,
        MeasureMode.Undefined, 0f, MeasureMode.Undefined).x);
  }

  const float MinRankWidth = 68f;
  const float MinValueWidth = 176f;
  const float IconRoom = 32f;

  /// <summary>
  /// Returns early when the state is unchanged, so the schedule is resumed or paused once per
  /// change.
  /// </summary>
  public void SetLoading(bool busy)
  {
    var display = busy ? DisplayStyle.Flex : DisplayStyle.None;
    if (loading.style.display == display) return;
    loading.style.display = display;
    if (busy) spinSchedule.Resume();
    else spinSchedule.Pause();
  }

  /// <summary>
  /// Unregisters the chip width callbacks, stops the spinner and releases the localization
  /// bindings.
  /// </summary>
  public void Dispose()
  {
    Root.Q("lb-classes").UnregisterCallback<GeometryChangedEvent>(
        OnChipWidthChanged);
    Root.Q("lb-tabs").UnregisterCallback<GeometryChangedEvent>(
        OnChipWidthChanged);
    SetLoading(false);
    localization.Dispose();
  }

  /// <summary>
  /// Chooses the culture used for the month name in the publish time. Any other language uses
  /// en-US.
  /// </summary>
  static System.Globalization.CultureInfo PublishedDateCulture()
  {
    switch (LocalizationManager.Language)
    {
      case "PortugueseBR":
        return System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
      case "Spanish":
        return System.Globalization.CultureInfo.GetCultureInfo("es-ES");
      default:
        return System.Globalization.CultureInfo.GetCultureInfo("en-US");
    }
  }

  /// <summary>
  /// Runs on a language change. Render resets the bound and computed text. Existing rows are not
  /// rebuilt when nothing changed, so their tooltips are rewritten here by looking up the
  /// lb-inspect-N and lb-row-N names.
  /// </summary>
  void RefreshLanguage()
  {
    Set("lb-title", Text("title", "Leaderboards"));
    Set("lb-player-heading", Text("player", "Player"));
    Root.Q<Button>("lb-close").tooltip = Text("close", "Close Leaderboards");
    Root.Q<Button>("lb-prev").tooltip = Text("previous", "Previous boards");
    Root.Q<Button>("lb-next").tooltip = Text("next", "Next boards");
    Root.Q<Button>("lb-standings").Q<Label>().text
        = Text("view_ranking", "View ranking");
    Root.Q<Button>("lb-website").Q<Label>().text
        = Text("website", "Website");
    if (source != null)
    {
      Render(source, selected, selectedClass);
      foreach (var gold in Root.Query(null, "lb-gold").ToList())
        gold.tooltip = Text("gold", "Gold");
      foreach (var player in Root.Query<Button>(null,
          "lb-podium-player").ToList())
        player.tooltip = Text("inspect", "Inspect player") + ": "
            + player.Q<Label>().text;
      if (shownPage != null)
        for (int index = 0; index < shownPage.Rows.Count; index++)
        {
          var row = shownPage.Rows[index];
          var inspect_button = rows.Q<Button>("lb-inspect-" + index);
          if (inspect_button != null)
            inspect_button.tooltip = Text("inspect", "Inspect player") + ": "
                + row.Name;
          // The places tooltip only belongs on rows of the overall ranking page.
          if (rows.Q("lb-row-" + index) is VisualElement row_element
              && selected == -2)
            row_element.tooltip = string.Format(
                Text("places", "1st: {0} · 2nd: {1} · 3rd: {2}"),
                row.Firsts, row.Seconds, row.Thirds);
        }
    }
  }

  // The phone class is always cleared from this modal.
  public void SetPhoneLayout(bool phone)
  {
    Root.RemoveFromClassList("lb-phone");
  }

  /// <summary>
  /// The close target uses the smaller absolute axis of the parent's world scale, so a scaled panel
  /// still meets the pixel target. The parent is made square at that size, and the grandparent's
  /// height is kept at least as tall.
  /// </summary>
  public void LayoutClose(float pixels, float dpi)
  {
    var close = Root.Q<Button>("lb-close");
    var local_scale = close.parent.worldTransform.lossyScale;
    var visual_scale = Mathf.Min(Mathf.Abs(local_scale.x),
        Mathf.Abs(local_scale.y));
    var target = InventoryPresentation.LayoutClose(close,
        pixels * visual_scale, dpi, MinSkillTargetPixels);
    close.parent.style.width = close.parent.style.height = target;
    close.parent.parent.style.minHeight = target;
    // The retry and heading sizes divide by pixels, so a zero or negative value stops here.
    if (pixels <= 0f) return;
    var retry = Root.Q<Button>("lb-retry");
    const float MinRetryTarget = 48f;
    // The size in points that gives at least 48 pixels, never below 48. For example, 0.5 pixels
    // per point gives ceil(96) = 96.
    var retry_target = Mathf.Max(MinRetryTarget,
        Mathf.Ceil(MinRetryTarget / pixels));
    retry.style.minWidth = retry.style.minHeight = retry_target;
    MenuTextStyles.SetFontSize(retry, MinHeadingTextPixels,
        MinHeadingTextPixels / pixels);
    SizeHeadingActions(pixels);
  }

  /// <summary>
  /// Each heading action gets the touch floor as its minimum size and an 18 pt font, never smaller
  /// than MinHeadingTextPixels on screen.
  /// </summary>
  void SizeHeadingActions(float pixels)
  {
    var target = UiScale.TouchFloor(pixels);
    foreach (var button in headingActions)
    {
      button.style.minWidth = button.style.minHeight = target;
      MenuTextStyles.SetFontSize(button.Q<Label>(), 18f,
          MinHeadingTextPixels / pixels);
    }
  }

  /// <summary>
  /// Applies the panel bounds, uses one padding value on all four sides, then resizes the skill
  /// targets, whose size depends on the panel's pixels per point.
  /// </summary>
  public void SetSafeArea(Rect safe, Vector2 viewport)
  {
    PanelWindowSizing.ApplyBounds(Root, safe, viewport);
    var padding = PanelPadding.Get(Root);
    Root.style.paddingLeft = Root.style.paddingRight = Root.style.paddingTop
        = Root.style.paddingBottom = padding;
    SizeSkillTarget(Root.Q<Button>(null, null, "lb-skill-tab"));
    SizeSkillTarget(Root.Q<Button>(null, null, "lb-skill-board"));
  }

  /// <summary>
  /// Pixels per point is taken as 1 without a panel and clamped to 0.01 to keep the division
  /// finite. At 0.5 the minimum becomes ceil(104) = 104; at 2 it stays 52.
  /// </summary>
  void SizeSkillTarget(Button button)
  {
    if (button == null) return;
    var pixels_per_point = Mathf.Max(0.01f,
        Root.panel?.scaledPixelsPerPoint ?? 1f);
    var slider_target = Mathf.Max(MinSkillTargetPixels,
        Mathf.Ceil(MinSkillTargetPixels / pixels_per_point));
    button.style.minWidth = button.style.minHeight = slider_target;
  }

  /// <summary>
  /// Stays null until the first Render. Callbacks check it before building tabs or cards.
  /// </summary>
  LeaderboardCache source;
  string selectedClass;
  /// <summary>
  /// The category card page. RenderBrowse clamps it into range on every call.
  /// </summary>
  int browsePage = 0;
  /// <summary>
  /// The last group tab set (or league) built. The tabs are rebuilt only when it changes.
  /// </summary>
  string tabSignature;
  /// <summary>
  /// The last card or podium content built. Setting it to null forces the next rebuild.
  /// </summary>
  string browseSignature;
  readonly ScrollView rows;
  readonly Action<int> select;
  readonly Action<string> inspect;
  readonly Action<string> chooseClass;
  readonly Button[] headingActions;
  bool listShown;
  bool contentBlocked;
  readonly VisualElement loading;
  readonly VisualElement spinner;
  readonly IVisualElementScheduledItem spinSchedule;
  float spinnerAngle;
  int chipPage = 0;     // first chip index shown during paging
  bool chipsPaged;      // chips overflow and are paged instead
  bool pagerShown;      // pager buttons displayed this layout pass
  string chipChosen;    // which chip chipPage currently reflects
  LeaderboardCache.Page shownPage;  // rows currently on screen
  string shownClass;                // class of those rows

  /// <summary>
  /// For the overall ranking (board -2) the position is the entry's Rank, so tied players share it;
  /// elsewhere it is the row index plus one. Positions 1 to 3 get medals 0 to 2. The right column
  /// is a bound label, so ExtraText is evaluated again on language change, and it falls back to the
  /// rebirth count when ExtraText gives null. Board 0 adds a gold icon beside the value.
  /// </summary>
  void AddRow(LeaderboardCache.Row data, int index, int board)
  {
    var row = new VisualElement { name = "lb-row-" + index };
    row.AddToClassList("lb-row");
    if (index % 2 == 1) row.AddToClassList("lb-alt");
    if (index < 3) row.AddToClassList("lb-top");
    var rank = new VisualElement();
    rank.AddToClassList("lb-rank");
    var position = board == -2 ? data.Rank : index + 1;
    if (position <= 3)
      rank.Add(Medal(position - 1, "lb-rank-medal"));
    rank.Add(Label(position.ToString(), ""));
    row.Add(rank);
    var player = new Button(() => inspect(data.Name))
        { name = "lb-inspect-" + index,
          tooltip = Text("inspect", "Inspect player") + ": " + data.Name };
    player.AddToClassList("lb-name");
    player.AddToClassList("lb-inspect");
    var icon = new VisualElement { pickingMode = PickingMode.Ignore };
    icon.AddToClassList("lb-inspect-icon");
    Art(icon, "player_inspect");
    player.Add(icon);
    player.Add(Label(data.Name, "lb-player-name"));
    if (!string.IsNullOrEmpty(data.Class))
      player.Add(Label(() => ClassName(data.Class), "lb-class"));
    row.Add(player);
    row.Add(Label(() => ExtraText(data, board < 0 ? null
        : source.Catalog[board].Id) ?? data.Rebirth.ToString("N0",
        CultureInfo.CurrentCulture), "lb-rebirth"));
    var value = new VisualElement();
    value.AddToClassList("lb-value");
    value.Add(Label(data.Value.ToString("N0", CultureInfo.CurrentCulture), ""));
    if (board == 0)
    {
      var gold = new VisualElement { pickingMode = PickingMode.Ignore,
          tooltip = Text("gold", "Gold") };
      gold.AddToClassList("lb-gold");
      Art(gold, "items_icon_gold");
      value.Add(gold);
    }
    if (board == -2)
      row.tooltip = string.Format(
          Text("places", "1st: {0} · 2nd: {1} · 3rd: {2}"),
          data.Firsts, data.Seconds, data.Thirds);
    row.Add(value);
    rows.Add(row);
  }

  /// <summary>
  /// Swaps the button's own text for a child label so an optional 24 px icon can sit to its left.
  /// Every call here passes no icon. RefreshLanguage later reaches the text through this child
  /// label.
  /// </summary>
  void ActionButton(string name, string text, string icon, Action action)
  {
    var button = Root.Q<Button>(name);
    button.text = "";
    button.AddToClassList("ll-btn");
    button.AddToClassList("ll-v3-button");
    button.style.flexDirection = UnityEngine.UIElements.FlexDirection.Row;
    button.style.alignItems = UnityEngine.UIElements.Align.Center;
    button.style.justifyContent = UnityEngine.UIElements.Justify.Center;
    if (icon != null)
    {
      var image = new VisualElement
          { pickingMode = PickingMode.Ignore };
      image.style.width = image.style.height = 24f;
      image.style.marginRight = 8f;
      Art(image, icon);
      button.Add(image);
    }
    button.Add(Label(text, ""));
    button.clicked += action;
  }

  /// <summary>
  /// Binds the label to its resolver. The caller must Unbind its container before clearing it, as
  /// every rebuild here does.
  /// </summary>
  Label Label(Func<string> resolve, string style)
  {
    var label = Label(resolve(), style);
    localization.Bind(label, resolve);
    return label;
  }

  /// <summary>
  /// Rich text is off so player names show literally. Ignored picking lets clicks reach the parent
  /// button. An empty style adds no class.
  /// </summary>
  static Label Label(string text, string style)
  {
    var label = new Label(text) { enableRichText = false,
      pickingMode = PickingMode.Ignore };
    if (style.Length > 0) label.AddToClassList(style);
    return label;
  }

  /// <summary>
  /// Buttons are skipped. The sprite comes from the UI atlas through the resource database
  /// instance, and null is passed when that instance is missing.
  /// </summary>
  static void Art(VisualElement element, string sprite)
  {
    if (element is Button) return;
    AtlasIcon.Set(element,
        list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas(sprite),
        true);
  }

  /// <summary>
  /// Turns rich text off on every call, since the text may hold player or board names.
  /// </summary>
  void Set(string name, string text)
  {
    var label = Root.Q<Label>(name);
    label.enableRichText = false;
    label.text = text;
  }

  void Display(string name, bool value)
  {
    Root.Q(name).style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
  }

  /// <summary>
  /// Returns to the Overview tab on the first card page. Clearing browseSignature forces the next
  /// browse pass to rebuild.
  /// </summary>
  public void ResetNavigation()
  {
    group = -1;
    browsePage = 0;
    browseSignature = null;
  }

  public int Group { get { return group; } }

  // Listed boards whose update succeeded but which are not published.
  static IEnumerable<int> UnpublishedBoards(LeaderboardCache cache)
  {
    // A listed board whose entry has no error and whose page reports NotPublished. A null page
    // counts as published.
    return Enumerable.Range(0, cache.Catalog.Count).Where(i =>
        cache.Catalog[i].Listed && cache.Get(i) is var entry
        && entry.Error == null && (entry.Page?.NotPublished ?? false));
  }

  /// <summary>
  /// The boards a category page lists as available. When the sequence is empty, the category shows
  /// as unpublished or failed.
  /// </summary>
  static IEnumerable<int> CategoryBoards(LeaderboardCache cache, int group)
  {
    return cache.VisibleBoards.Concat(UnpublishedBoards(cache))
        .Where(i => GroupOf(cache.Catalog[i].Id) == group);
  }

  // Visible and unpublished boards, plus listed boards whose update failed
  // and the active board while it has no page yet.
  static IEnumerable<int> ReachableBoards(LeaderboardCache cache)
  {
    // Used both for the group tab list and by Render to drop a group with nothing reachable. A
    // board can appear more than once, and RenderTabs removes duplicates.
    return cache.VisibleBoards.Concat(UnpublishedBoards(cache))
        .Concat(Enumerable.Range(0, cache.Catalog.Count).Where(i =>
        cache.Catalog[i].Listed && (cache.Get(i).Error != null
        || (i == cache.ActiveBoard && cache.Get(i).Page == null))));
  }

  // A category page loads while the active board of its group has no page
  // yet; after that board failed, only while a retry was asked for.
  static bool CategoryLoading(LeaderboardCache cache, int group,
      bool categoryRetry)
  {
    // An active board that is out of range, such as -2 during the catalog scan, or unlisted, never
    // makes a category load.
    var current = cache.ActiveBoard;
    if (current < 0 || current >= cache.Catalog.Count
        || !cache.Catalog[current].Listed) return false;
    if (GroupOf(cache.Catalog[current].Id) != group) return false;
    var entry = cache.Get(current);
    if (entry.Error == null) return entry.Page == null;
    return categoryRetry;
  }

  /// <summary>
  /// Maps a board id to the index into Groups. Any unknown id falls into 5, Other. Tabs are sorted
  /// by this number, so Skills (6) comes after Other.
  /// </summary>
  public static int GroupOf(string id)
  {
    switch (id)
    {
      case "Richest": case "Experience": case "Heroes": case "Murderers":
      case "TimePlayed": case "MostPopular": return 0;
      case "MonsterSlayer": case "PvPChampion": case "BossHunter":
      case "DamageDealer": case "CriticalHits": case "MostDeaths":
      case "LongestKillStreak": case "SkillsUsed": return 1;
      case "GoldEarned": case "BrokerSpender": case "ItemsSold":
      case "ItemsCollected": return 2;
      case "MasterAngler": case "PerfectCatcher": case "CatchStreak":
      case "SpeciesCollector": case "TrophyFisher": return 3;
      case "AchievementScore": case "TitleCollector": return 4;
      case "TotalSkillLevel": return 6;
      default: return 5;
    }
  }

  /// <summary>
  /// The order must match the numbers from GroupOf. Each name is both the key suffix and the
  /// fallback text.
  /// </summary>
  static readonly string[] Groups =
      {"Character", "Combat", "Economy", "Fishing", "Collection", "Other", "Skills"};

  static string GroupName(int index)
  { return Text("group." + Groups[index], Groups[index]); }

  // Re-page only when the chip strip's own width changes (window resize);
  // geometry events from chips would otherwise feed back endlessly.
  void OnChipWidthChanged(GeometryChangedEvent change)
  {
    // Changes of half a pixel or less are ignored, and so is a zero width from an unmeasured
    // strip.
    if (change.newRect.width > 0
        && Mathf.Abs(change.oldRect.width - change.newRect.width) > 0.5f)
      LayoutShort();
  }

  // Short screens drop the column headings on every page except a category
  // list, and the subject chips (class or league) move up onto the board
  // heading, paged when they overflow.
  void LayoutShort()
  {
    // on_list is any short-screen page other than a category page. ladder means the selected board
    // belongs to a league.
    var short_height = Root.ClassListContains("lb-short");
    var on_list = short_height && selected != -1;
    var ladder = SelectedLeague >= 0;
    var tabs = Root.Q("lb-tabs");
    var classes = Root.Q("lb-classes");
    var header = Root.Q(null, "lb-header");
    var heading = Root.Q("lb-board").parent;
    Display("lb-columns", listShown && !on_list);
    // On short list pages the league tabs move into the heading. On other short list pages the
    // tabs are hidden.
    Dock(tabs, on_list && ladder, header, heading);
    Display("lb-tabs", !on_list || ladder);
    // The class chips dock on short non-ladder pages. Otherwise they return after the tabs, or
    // after the header when the tabs have been moved into the heading.
    Dock(classes, short_height && !ladder, tabs.parent == Root ? tabs : header,
        heading);
    var subject = on_list && ladder ? tabs
        : short_height && !ladder ? classes : null;
    // Paging only applies to a chip strip that is shown, and never on the category page.
    var paged = subject != null && subject.style.display
        != DisplayStyle.None && selected != -1;
    Root.Q("lb-board").parent.EnableInClassList("lb-class-heading", paged);
    PageChips(paged ? subject : null, ladder);
  }

  // Paging replaces scrolling when the chips cannot fit.
  void PageChips(VisualElement chips, bool leagues)
  {
    if (chips == null)
    {
      chipsPaged = false;
      chipChosen = null;
      chipPage = 0;
      return;
    }
    var buttons = chips.Query<Button>().ToList();
    if (buttons.Count == 0) return;
    // These names match the ones RenderClasses and RenderLeagueTabs give. When the selection
    // changes, the page jumps to the chosen chip, and to 0 if no chip has that name.
    var chosen = !leagues ? selectedClass == null ? "lb-class-all"
        : "lb-class-" + selectedClass : "lb-league-" + SelectedLeague;
    if (chosen != chipChosen)
    {
      chipChosen = chosen;
      chipPage = Mathf.Max(0, buttons.FindIndex(delegate(Button button)
      {
        return button.name == chosen;
      }));
    }
    var container = chips.contentRect.width;
    var total = 0f;
    foreach (var button in buttons) total += ChipWidth(button);
    // Page only on a confirmed overflow: a zero container width means
    // not measured yet (e.g. while the modal is hidden), which no
    // screen proves to overflow.
    chipsPaged = container > 0 && total + MinHeadingTextPixels > container;
    // For example, a 300 px strip holding three 110 px chips needs 330 + 16 > 300, so the chips
    // are paged.
    if (chipsPaged != pagerShown)
    {
      pagerShown = chipsPaged;
      // Prev/Next joining or leaving the header row changes the chips'
      // width in the same pass, which would vote "no overflow" from a
      // stale width. The repeat pass always sees the new header layout.
      chips.schedule.Execute(LayoutShort);
    }
    if (!chipsPaged)
    {
      // Fits: every chip shown, no pager.
      foreach (var button in buttons)
        button.style.display = DisplayStyle.Flex;
      Display("lb-prev", false);
      Display("lb-next", false);
      return;
    }
    // Keeps Next from moving past the last chip, since Next increments without a limit.
    chipPage = Mathf.Clamp(chipPage, 0, buttons.Count - 1);
    // Last chip where another still fits after the pager buttons appear
    // (they take space only when chips are paged).
    var used = 0f;
    var last = chipPage;
    // The first chip on a page is always shown, even if it is too wide. With a 300 px strip and
    // 110 px chips from 0: 110 is added, then 110 + 110 + 16 = 236 fits, then 220 + 110 + 16 = 346
    // does not. Chips 0 and 1 show, and Next stays enabled because 2 < 3.
    for (; last < buttons.Count; last++)
    {
      var width = ChipWidth(buttons[last]);
      if (last > chipPage && used + width + MinHeadingTextPixels > container)
        break;
      used += width;
    }
    for (int index = 0; index < buttons.Count; index++)
      buttons[index].style.display = index >= chipPage && index < last
          ? DisplayStyle.Flex : DisplayStyle.None;
    Display("lb-prev", true);
    Display("lb-next", true);
    Root.Q<Button>("lb-prev").SetEnabled(chipPage > 0);
    Root.Q<Button>("lb-next").SetEnabled(last < buttons.Count);
  }

  // The chip as the strip lays it out: its width, never below its text plus
  // padding and borders, with its margins.
  static float ChipWidth(Button chip)
  {
    // Example: 40 px text plus 8 + 8 padding and 1 + 1 borders gives 58. A resolved width of 70
    // would win, and the margins are added on top.
    var style = chip.resolvedStyle;
    var natural = chip.MeasureTextSize(chip.text, 0f,
        MeasureMode.Undefined, 0f, MeasureMode.Undefined).x;
    var minimum = Mathf.Max(style.minWidth.value,
        natural + style.paddingLeft + style.paddingRight
        + style.borderLeftWidth + style.borderRightWidth);
    return (style.width > minimum ? style.width : minimum)
        + style.marginLeft + style.marginRight;
  }

  // Moves an element onto the board heading row, just after the board name,
  // or back to just after the given element.
  void Dock(VisualElement element, bool inHeading, VisualElement after,
      VisualElement heading)
  {
    // Does nothing when the element is already in place. lb-width is set only while the element is
    // outside the heading.
    if (inHeading == (element.parent == heading)) return;
    if (inHeading)
      heading.Insert(heading.IndexOf(Root.Q("lb-board")) + 1, element);
    else
      after.parent.Insert(after.parent.IndexOf(after) + 1, element);
    element.EnableInClassList("lb-width", !inHeading);
  }

  /// <summary>
  /// Rebuilds only when the selected class changes. The button text is refreshed through the
  /// bindings. The null entry is the All chip, placed first, and chosen is captured so each button
  /// keeps its own class.
  /// </summary>
  void RenderClasses()
  {
    if (classSignature == (selectedClass ?? ""))
      return;
    classSignature = selectedClass ?? "";
    var panel = Root.Q("lb-classes");
    localization.Unbind(panel);
    panel.Clear();
    foreach (var cls in new string[] { null }.Concat(LeaderboardCache.Classes))
    {
      var chosen = cls;
      var choice = new Button(() => chooseClass(chosen))
          { name = cls == null ? "lb-class-all" : "lb-class-" + cls };
      choice.text = cls == null ? Text("class_all", "All") : ClassName(cls);
      choice.AddToClassList("ll-btn");
      choice.AddToClassList("ll-v3-button");
      choice.EnableInClassList("ll-tab-selected", cls == selectedClass);
      localization.Bind(choice, () => chosen == null
          ? Text("class_all", "All") : ClassName(chosen));
      panel.Add(choice);
    }
  }

  string classSignature;

  /// <summary>
  /// The group is set before select(-1) so that the Render this triggers already sees the new
  /// category. Index -1 is the Overview tab.
  /// </summary>
  void ChooseGroup(int index)
  {
    group = index;
    browsePage = 0;
    select(-1);
  }

  /// <summary>
  /// Returns -1 on the -1 and -2 pages. Because selected starts at -1, source is not read before
  /// the first Render.
  /// </summary>
  int SelectedLeague
  { get { return selected < 0 || selected >= source.Catalog.Count ? -1
      : LeaderboardCache.LeagueOfBoard(source.Catalog[selected].Id); } }

  /// <summary>
  /// Gets the player's league from this week's quest logs, the unlocked difficulty and total
  /// rebirths. The logs are null when there is no current account or quest info.
  /// </summary>
  static int OwnLeague
  {
    get {
      var account = ObjectHelper.Current != null
          ? ObjectHelper.Current.PlayerGeneral : null;
      return QuestLadder.LeagueOf(OwnLeagueStep(
          account != null && account.PlayerQuestInfo != null
              ? account.PlayerQuestInfo.QuestLogs : null,
          DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
          PlayerStatsCache.Instance.DifficultyUnlocked,
          PlayerStatsCache.Instance.TotalRebirths));
    }
  }

  // The player's league step for the current week.
  public static int OwnLeagueStep(List<QuestLogs> logs, long nowUnix,
      int unlockedStep, int rebirths)
  {
    return QuestsPanelView.WeeklyLeagueStep(logs,
        QuestReset.WeekStartUnix(nowUnix), unlockedStep, rebirths);
  }

  /// <summary>
  /// While a league board is selected, the tabs show leagues. During a scan the existing tabs are
  /// kept. The signature includes the group so the highlighted tab follows a group change, and -1
  /// is inserted first as the Overview tab.
  /// </summary>
  void RenderTabs()
  {
    var league = SelectedLeague;
    if (league >= 0) { RenderLeagueTabs(league); return; }
    if (source.Scanning) return;  // wait until the scan has completed
    var groups = ReachableBoards(source)
        .Select(i => GroupOf(source.Catalog[i].Id)).Distinct().OrderBy(i => i).ToList();
    var signature = group + ":" + string.Join(",", groups.Select(i => i.ToString()));
    if (signature == tabSignature) return;
    tabSignature = signature;
    var panel = Root.Q("lb-tabs");
    localization.Unbind(panel);
    panel.Clear();
    groups.Insert(0, -1);
    foreach (var index in groups)
    {
      var button = new Button(() => ChooseGroup(index))
          { name = index < 0 ? "lb-overview" : "lb-group-" + index };
      button.text = index < 0 ? Text("overview", "Overview")
          : GroupName(index);
      button.AddToClassList("ll-btn");
      button.AddToClassList("ll-v3-button");
      button.EnableInClassList("ll-tab-selected", index == group);
      // The Skills tab gets the larger touch target here and again in SetSafeArea.
      if (index == GroupOf("TotalSkillLevel"))
      {
        button.AddToClassList("lb-skill-tab");
        SizeSkillTarget(button);
      }
      localization.Bind(button, () => index < 0 ? Text("overview", "Overview")
          : GroupName(index));
      panel.Add(button);
    }
    if (groups.Count == 1)
    {
      // Only the Overview tab: a spacer keeps it at its natural width.
      var space = new VisualElement { pickingMode = PickingMode.Ignore };
      space.AddToClassList("lb-tab-space");
      panel.Add(space);
    }
  }

  // Quest Ladder is not a category: while one of its boards is selected the
  // group tabs become its five league choices.
  void RenderLeagueTabs(int league)
  {
    var signature = "league:" + league;
    if (signature == tabSignature) return;
    tabSignature = signature;
    var panel = Root.Q("lb-tabs");
    localization.Unbind(panel);
    panel.Clear();
    // Each button's target board is captured when the tabs are built. The tabs are rebuilt only
    // when the selected league changes.
    for (int index = 0; index < 5; index++)
    {
      var leagueIndex = index;
      var target = source.LeagueBoardIndex(index);
      var button = new Button(() => select(target))
          { name = "lb-league-" + index };
      button.text = LeagueName(index);
      button.AddToClassList("ll-btn");
      button.AddToClassList("ll-v3-button");
      button.EnableInClassList("ll-tab-selected", index == league);
      localization.Bind(button, () => LeagueName(leagueIndex));
      panel.Add(button);
    }
  }

  void RenderBrowse()
  {
    // While content is blocked, no cards or podium are built. With no group, the overview podium
    // is shown instead.
    if (contentBlocked) return;
    if (group < 0) { RenderPodium(); return; }
    // The category's boards, including those whose load failed. Quest
    // Ladder boards share one card, placed first, for the league board that
    // loaded, is published and is the player's own, in that order.
    var boards = CategoryBoards(source, group)
        .Concat(Enumerable.Range(0, source.Catalog.Count)
        .Where(i => source.Catalog[i].Listed
            && GroupOf(source.Catalog[i].Id) == group
            && source.Get(i).Error != null))
        .ToList();
    // League boards never get their own card. The ordering puts boards without errors first, then
    // published ones, then the player's own league. DefaultIfEmpty gives -1 when the category has
    // no league board.
    var cards = boards.Where(i =>
        LeaderboardCache.LeagueOfBoard(source.Catalog[i].Id) < 0).ToList();
    var ladder_board = boards.Where(i =>
        LeaderboardCache.LeagueOfBoard(source.Catalog[i].Id) >= 0)
        .OrderBy(i => source.Get(i).Error != null)
        .ThenBy(i => source.Get(i).Page?.NotPublished ?? false)
        .ThenBy(i => LeaderboardCache.LeagueOfBoard(source.Catalog[i].Id)
            == OwnLeague ? 0 : 1)
        .DefaultIfEmpty(-1).First();
    if (ladder_board >= 0) cards.Insert(0, ladder_board);
    var panel = Root.Q("lb-browse");
    var short_height = Root.contentRect.height < 440f;
    var columnsPerRow = short_height ? 4 : 3;
    var rowHeight = short_height ? 52 : 56;
    // For example, a 200 px box on a tall screen gives floor(200 / 56) = 3 rows of 3, so 9 cards
    // per page, and 20 cards make (20 + 8) / 9 = 3 pages.
    var maxRows = System.Math.Max(1, Mathf.FloorToInt(
        panel.contentRect.height / rowHeight));
    var pageSize = columnsPerRow * maxRows;
    var pages = System.Math.Max(1, (cards.Count + pageSize - 1) / pageSize);
    browsePage = System.Math.Max(0, System.Math.Min(browsePage, pages - 1));
    Set("lb-count", cards.Count == 0 ? ""
        : string.Format(CultureInfo.CurrentCulture,
          Text("boards", "{0} boards"), cards.Count));
    // The pager and page text are updated before the signature check, so they stay correct even
    // when the cards themselves are unchanged.
    Display("lb-prev", pages > 1);
    Display("lb-next", pages > 1);
    Root.Q<Button>("lb-prev").SetEnabled(browsePage > 0);
    Root.Q<Button>("lb-next").SetEnabled(browsePage + 1 < pages);
    Set("lb-page", pages > 1 ? (browsePage + 1) + " / " + pages : "");
    // The signature includes each board's page hash and error, so a board that finishes loading or
    // fails rebuilds the cards.
    var signature = group + ":" + browsePage + ":" + pageSize + ":"
        + OwnLeague + ":" + string.Join(",", boards.Select(i =>
            source.Catalog[i].Name + ":" + source.Get(i).Page?.GetHashCode()
            + ":" + source.Get(i).Error));
    if (signature == browseSignature) return;
    browseSignature = signature;
    localization.Unbind(panel);
    panel.Clear();
    var page = cards.Skip(browsePage * pageSize).Take(pageSize)
        .ToList();
    // For example, 5 cards on a 3-column page give cells 1/3 wide and 1/2 tall. A last page of 2
    // cards gives halves across a single row.
    var columns = Math.Min(columnsPerRow, page.Count);
    var rows = Math.Max(1, (page.Count + columnsPerRow - 1) / columnsPerRow);
    foreach (var index in page)
    {
      var board = index;
      var entry = source.Get(board);
      var data = entry.Page;
      var failed = entry.Error != null;
      var ladder = LeaderboardCache.LeagueOfBoard(source.Catalog[board].Id) >= 0;
      // The ladder card opens the player's own league board, not necessarily the one whose counts
      // it shows.
      var target = ladder ? source.LeagueBoardIndex(OwnLeague) : index;
      var cell = new VisualElement();
      cell.AddToClassList("lb-card-cell");
      // Cells share the box evenly between the page's columns and rows.
      cell.style.width = UnityEngine.UIElements.Length.Percent(100f / columns);
      cell.style.height = UnityEngine.UIElements.Length.Percent(100f / rows);
      var card = new Button(() => select(target))
          { name = ladder ? "lb-tab-questladder" : "lb-tab-" + index };
      card.AddToClassList("lb-card");
      card.AddToClassList("ll-btn");
      card.AddToClassList("ll-v3-button");
      if (source.Catalog[board].Id == "TotalSkillLevel")
      {
        card.AddToClassList("lb-skill-board");
        SizeSkillTarget(card);
      }
      var heading = new VisualElement();
      heading.AddToClassList("lb-card-heading");
      var trophy = new VisualElement { pickingMode = PickingMode.Ignore };
      trophy.AddToClassList("lb-card-trophy");
      Art(trophy, "leaderboard_trophy");
      heading.Add(trophy);
      heading.Add(Label(() => ladder ? Text("board.questladder", "Quest Ladder")
          : BoardName(source.Catalog[board]), "lb-card-title"));
      card.Add(heading);
      card.Add(Label(() => failed ? Text("failed", "Could not load standings")
          : data.NotPublished ? Text("empty", "No players to show")
          : (ladder ? LeagueName(LeaderboardCache.LeagueOfBoard(
              source.Catalog[board].Id)) + " · " : "")
            + string.Format(CultureInfo.CurrentCulture,
              Text("count", "{0} players"), data.Rows.Count), "lb-muted"));
      // A card with no rows omits the leader line outright.
      if (!failed && data.Rows.Count > 0)
      {
        var leader = "#1 " + data.Rows[0].Name;
        var leader_label = Label(leader, "lb-card-leader");
        leader_label.tooltip = leader;
        card.Add(leader_label);
      }
      cell.Add(card);
      panel.Add(cell);
    }
  }

  /// <summary>
  /// A medal index of 0 to 2 selects sprite 1 to 3.
  /// </summary>
  static VisualElement Medal(int index, string style)
  {
    var medal = new VisualElement { pickingMode = PickingMode.Ignore };
    medal.AddToClassList(style);
    Art(medal, "leaderboard_medal_" + (index + 1));
    return medal;
  }

  /// <summary>
  /// Places the podium as second, first, third from left to right, skipping places beyond the
  /// page's rows. Tied Ranks are clamped, so two rank-1 entries both get the first medal, and the
  /// banner uses Rank up to 3.
  /// </summary>
  void RenderPodium()
  {
    Display("lb-prev", false);
    Display("lb-next", false);
    Set("lb-page", "");
    var page = source.Overall();
    var panel = Root.Q("lb-podium");
    // An empty page clears the podium and resets the signature so the next non-empty page rebuilds
    // it.
    if (page.Rows.Count == 0)
    {
      localization.Unbind(panel);
      panel.Clear();
      browseSignature = null;
      Set("lb-count", "");
      return;
    }
    Set("lb-count", Text("overall", "Overall ranking"));
    var signature = "podium:" + page.GetHashCode();
    if (browseSignature == signature) return;
    browseSignature = signature;
    localization.Unbind(panel);
    panel.Clear();
    foreach (var rank in new[] { 1, 0, 2 })
    {
      if (rank >= page.Rows.Count) continue;
      var row = page.Rows[rank];
      var place = new VisualElement();
      place.AddToClassList("lb-podium-place");
      place.AddToClassList("lb-place-" + Math.Min(2, row.Rank - 1));
      var block = new VisualElement();
      block.AddToClassList("lb-podium-plinth");
      var number = new VisualElement();
      number.AddToClassList("lb-podium-rank");
      number.Add(Medal(Math.Min(2, row.Rank - 1), "lb-podium-medal"));
      number.Add(Label(row.Rank.ToString(), "lb-place-number"));
      block.Add(number);
      var player = new Button(() => inspect(row.Name))
          { name = "lb-podium-player-" + rank,
            tooltip = Text("inspect", "Inspect player") + ": " + row.Name };
      player.AddToClassList("lb-podium-player");
      player.Add(Label(row.Name, "lb-podium-name"));
      block.Add(player);
      block.Add(Label(() => row.Value.ToString("N0", CultureInfo.CurrentCulture)
          + " " + Text("points", "Points"), "lb-podium-score"));
      Art(block, "leaderboard_banner_" + Math.Min(3, row.Rank));
      place.Add(block);
      panel.Add(place);
    }
  }

  /// <summary>
  /// The value column heading: named ids have their own words, every league board and the winners
  /// board use Rung, and any other board uses Score.
  /// </summary>
  static string Metric(LeaderboardCache.Board board)
  {
    if (board.Id == "Experience") return Text("experience", "Experience");
    if (board.Id == "Heroes" || board.Id == "Murderers")
      return Text("karma", "Karma");
    if (board.Id == "Richest") return Text("gold", "Gold");
    if (board.Id == "TotalSkillLevel") return Text("levels", "Levels");
    if (board.Id == "TimePlayed")
      return Text("minutes", "Minutes played");
    if (LeaderboardCache.LeagueOfBoard(board.Id) >= 0
        || board.Id == "QuestLadderWinners")
      return Text("rung", "Rung");
    return Text("score", "Score");
  }

  // The right column's heading for Quest Ladder boards; null elsewhere.
  static string Extra(string id)
  {
    if (LeaderboardCache.LeagueOfBoard(id) >= 0)
      return Text("step_reached", "Step · Reached");
    if (id == "QuestLadderWinners")
      return Text("league_week", "League · Week");
    return null;
  }

  // The right column's text: the step and the time it was reached, or the
  // league and week of a winner.
  static string ExtraText(LeaderboardCache.Row data, string id)
  {
    string time;
    long epoch;
    // ReachedAt is read as unix seconds with no sign or spaces allowed. The limit is the largest
    // value FromUnixTimeSeconds accepts, so larger values are shown as the raw text instead of
    // throwing.
    time = long.TryParse(data.ReachedAt,
            System.Globalization.NumberStyles.None,
            CultureInfo.InvariantCulture, out epoch)
        && epoch <= 253402300799
        ? DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime.ToString(
            "yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)
        : data.ReachedAt;
    // Boards without a step fall through to the final line.
    if (LeaderboardCache.LeagueOfBoard(id) >= 0 && data.Step != null)
      return string.Format(CultureInfo.CurrentCulture,
          Text("step", "Step {0}"), data.Step)
          + (time != null ? " · " + time : "");
    if (id == "QuestLadderWinners")
    {
      var week = QuestLadder.FormatWeekRange(data.Week,
          LocalizationManager.Language);
      int entered_league;
      // Only league numbers 0 to 4 have names. An unreadable league shows just the week, which can
      // be empty.
      return int.TryParse(data.League,
          System.Globalization.NumberStyles.None,
          System.Globalization.CultureInfo.InvariantCulture,
          out entered_league) && entered_league < 5
          ? (week.Length == 0 ? LeagueName(entered_league)
              : LeagueName(entered_league) + " · " + week)
          : week;
    }
    // Other boards show the time, or the week when there is no time, and null leaves AddRow to
    // show the rebirth count.
    return time ?? data.Week;
  }

  /// <summary>
  /// Indexes LEAGUE_KEYS directly, so callers must pass a valid league number.
  /// </summary>
  static string LeagueName(int league)
  { return Text("board.questladder." + QuestLadder.LEAGUE_KEYS[league],
      QuestLadder.LEAGUE_KEYS[league]); }

  /// <summary>
  /// League boards read as Quest Ladder plus the league name. Rebirths shares the key used by the
  /// column heading.
  /// </summary>
  static string BoardName(LeaderboardCache.Board board)
  {
    var league = LeaderboardCache.LeagueOfBoard(board.Id);
    if (league >= 0)
      return Text("board.questladder", "Quest Ladder") + " · "
          + LeagueName(league);
    // Known boards read from their own keys; the configured name is the
    // fallback.
    return Text(board.Id == "Rebirths" ? "rebirths"
        : "board." + board.Id.ToLowerInvariant(), board.Name);
  }

  /// <summary>
  /// Class names come from the class.* keys, with the raw class as fallback, and are trimmed.
  /// </summary>
  static string ClassName(string cls)
  {
    return ArmoryLocalizationHelper.LocalizeWithFallback(
        "class." + cls.ToLowerInvariant(), cls).Trim();
  }

  /// <summary>
  /// Every key here is looked up under ui.leaderboard., with the English text as fallback.
  /// </summary>
  static string Text(string key, string fallback)
  {
    return ArmoryLocalizationHelper.LocalizeWithFallback(
        "ui.leaderboard." + key, fallback);
  }
}
