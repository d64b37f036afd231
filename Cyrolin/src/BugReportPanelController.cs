/*
 * Builds and drives the in-game report panel: a page for choosing what to report, a form, a paged
 * list of the player's own reports, and a single-report view where the player can answer a staff
 * question. Most state lives in the fields of this partial class. BindPages wires the named
 * elements of an already loaded visual tree to click handlers and to localization bindings. Many
 * bindings take lambdas that read fields such as _bugs, _one or _view each time they run, so the
 * shown text follows the current state. The rest are small builders and formatters that turn
 * report rows and status codes into localized text.
 */
using System;
using Assets.SimpleLocalization;
using Firebase.Auth;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using Application = UnityEngine.Application;

[DefaultExecutionOrder(-31000)]
public sealed partial class BugReportPanelController : MonoBehaviour
{
    private const double ReadGapSeconds = 1.2;
    private const double ReplyTimeoutSeconds = 10.0;
    private const double AnswerTimeoutSeconds = 75.0;
    private const double LoginCheckDelaySeconds = 20.0;

    /// <summary>
    /// The panel starts on the Ask page, where the player picks a report type.
    /// </summary>
    private Page _page = Page.Ask;
    private bool _reopened;
    private bool _statusOn;
    private Button _back;
    private Button _tabNew;
    private Button _tabMine;
    private Button _answerSend;
    private Button _answerAttach;
    private Button _answerRemove;
    private Button _pagePrev;
    private Button _pageNext;
    private Button _oneRetry;
    private TextField _answer;
    private int _reportTotal;
    /// <summary>
    /// Zero-based index of the list view shown on the Mine page. The pager handlers keep it within
    /// the view count that BugReportStatusRules.Views gives for _reportTotal and RowsPerView.
    /// </summary>
    private int _view;
    private int _serverPage;
    private int _waiting;
    private int _bugs;
    private int _ideas;
    private int _ideasLeft;
    private int _ideasDay;
    private bool _countsKnown;
    private bool _listLoading;
    private bool _listFailed;
    private bool _listWanted;
    private bool _loginAsk;
    private double _listDeadline;
    private double _nextRead;
    private double _loginCheckAt;
    private PlayerGeneral _loginChecked;
    private string _pagesOwner;
    private BugReportStatusRules.Row _one;
    private int _oneIssue;
    private int _answerIssue;
    private int _answerCaptureIssue;
    private int _answerRequestIssue;
    private bool _oneLoading;
    private bool _oneLoaded;
    private bool _oneFailed;
    private bool _answerSending;
    private bool _answerSentPicture;
    private double _oneDeadline;
    private double _answerDeadline;
    private BugReportScreenshot _answerShot;
    private Texture2D _onePicture;
    private bool _answerResume;
    private const int OneTextShown = 280;
    private const int OneTextShownTight = 140;
    private string _answerRequestId;
    private string _answerSentText;
    private (string Key, string Fallback) _answerStatus;
    private float _textFloor;
    private bool _everFloored;
    private static int s_documentsDirtyFrame;
    private static int s_placementVersion;
    private static int s_walkOrder;
    private static int s_documentSearches;
    private static int s_treeWalks;
    private static int s_placementPasses;
    private static int s_backstopScans;
    private const float QuickGap = 4f;
    private string _quickPreferenceState;
    private int _quickPage;
    private Rect _quickLeftBounds;
    private Rect _quickRightBounds;
    private Button _quickNext;
    private Button _quickEditLeft;
    private Button _quickEditRight;
    private VisualElement _quickRail;
    private VisualElement _quickRailLeft;
    private VisualElement _entrySurface;
    private VisualElement _navigationWindow;
    private string _navigationDestination;
    private Button _navigationClose;
    private Button _hudMenuEntry;
    private bool _switchingWindow;
    private (Vector2 Viewport, Rect Safe, float Factor, bool Phone) _entryPlacementInputs;
    private (bool Phone, bool Portrait, bool Entry, bool Surface) _entryPlacementState;
    private bool _entryGeometryDirty;
    private int _placementSnapshot;
    private double _nextBackstopScan;
    private VisualElement _observedSource;
    private Rect _observedSourceBounds;
    private EventCallback<GeometryChangedEvent> _placementGeometryChanged;
    private QuickAccessPreferences _signatureOwner;
    private PlayerGeneral _signaturePlayer;
    private string _quickSignature;
    private static int s_signatureReads;
    private int _builtPages;
    private bool _builtPagerLeft;
    private LocalizedVisualTree _localization;
    private LocalizedVisualTree _entryLocalization;

    private UIDocument _document;
    private UIDocument _entryDocument;
    private PanelSettings _ownedSettings;
    private PanelSettings _entrySettings;
    private Button _entry;
    private Button _newReport;
    private bool _hasDraft;
    private bool _confirmNew;
    private bool _modal;
    private bool _previousInput;
    private bool _sourceInputSaved;
    private int _sourceScene;
    private VisualElement _sourceFocus;
    private UnityEngine.GameObject _sourceSelection;
    private Vector2 _viewportPixels;
    private Rect _viewportSafe;
    private PlayerGeneral _player;
    private BugReportScreenshot _screenshot;
    private TextField _title;
    private TextField _text;
    private Button _close;
    private Button _contactSupport;
    private VisualElement _root;
    private BugReportDevice _device;
    private string _log;
    private string _context;
    private string _capturedUtc;
    private string _previous;
    private string _previousUtc;
    private string _owner;
    private bool _logTruncated;
    private bool _includePrevious;
    private Toggle _includeLogToggle;
    private Toggle _includePreviousToggle;
    private string _requestId;
    private bool _resend;
    private bool _retryFailed;
    private string _target;

    private const string BugDraftKey = "";
    private const string FeedbackDraftKey = "\nfeedback";
    private bool _feedbackWanted;
    private int _createdIssue;
    private bool _shown;
    private bool _sending;
    private bool _sent;
    private bool _attach;
    private bool _registered;
    private bool _opening;
    private bool _blocking;
    private bool _unresolved;
    private bool _resultWhileClosed;
    private double _deadline;
    private const double RetryWaitSeconds = 300;
    private float _closeScale;
    private static PlayerGeneral _keyPlayer;
    private static PlayerAccountInfo _keyAccount;
    private (Vector2 Viewport, Rect Safe, float Factor, float ScaleFactor, bool Phone) _scaleInputs;
    private const float F3Units = 50.0f;

    /// <summary>
    /// The number of list rows per view depends on the bug-report-tight class on the root: 5 when
    /// it is present, 7 otherwise. The pager bounds, the page counter and ListNote all read this
    /// value. Toggling the class changes the view count without resetting _view.
    /// </summary>
    private int RowsPerView => _root.ClassListContains("bug-report-tight")
        ? 5
        : 7;

    /// <summary>
    /// A question is shown only when a row has loaded and it carries non-empty question text.
    /// AnswerOpen checks only the row's question flag, so the answer area can be open while the
    /// heading still shows the status line.
    /// </summary>
    private bool HasQuestion => _oneLoaded && _one != null && !string.IsNullOrEmpty(_one.question_text);
    private bool AnswerOpen => _oneLoaded && _one != null && _one.question;

    /// <summary>
    /// Null elements are ignored, so a query that found nothing can be passed in directly. Hiding
    /// uses display None, which takes the element out of layout instead of removing it from the
    /// tree.
    /// </summary>
    private static void Show(VisualElement element, bool shown)
    {
        if (element != null)
        {
            element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>
    /// The classes argument is space-separated. Picking is ignored, so pointer events pass through
    /// to the elements beneath. Without a parent the element is returned detached.
    /// </summary>
    private static VisualElement Part(string classes, VisualElement parent = null)
    {
        var element = new VisualElement { pickingMode = PickingMode.Ignore };
        foreach (var one in classes.Split(' '))
        {
            element.AddToClassList(one);
        }

        parent?.Add(element);
        return element;
    }

    /// <summary>
    /// Same as Part, but it makes a Label whose text comes from the resolver through _localization.
    /// _localization must therefore be assigned first, and unlike Part, parent must not be null.
    /// </summary>
    private Label Text(string classes, VisualElement parent, Func<string> resolve)
    {
        var label = new Label { pickingMode = PickingMode.Ignore };
        foreach (var one in classes.Split(' '))
        {
            label.AddToClassList(one);
        }

        parent.Add(label);
        _localization.Bind(label, resolve);
        return label;
    }

    /// <summary>
    /// Adds the two shared button classes plus any space-separated extras, then returns the same
    /// button so it can be built inline, as AskCard and the retry button do.
    /// </summary>
    private static Button F3(Button button, string extra = null)
    {
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        if (extra != null)
        {
            foreach (var one in extra.Split(' '))
            {
                button.AddToClassList(one);
            }
        }

        return button;
    }

    /// <summary>
    /// Expects _root, _localization and _answer to be assigned beforehand. Every queried name must
    /// exist in the tree: Q returns null for a missing name, and the event subscriptions below
    /// would then throw.
    /// </summary>
    private void BindPages()
    {
        // The page table is indexed by casting the Page value to int, so each page element sits at
        // its enum position.
        _pages[(int)Page.Ask] = _root.Q("bug-report-ask");
        _pages[(int)Page.Form] = _root.Q("bug-report-form");
        _pages[(int)Page.Mine] = _root.Q("bug-report-mine");
        _pages[(int)Page.One] = _root.Q("bug-report-one");

        _back = _root.Q<Button>("bug-report-back");
        _back.clicked += Back;
        AtlasIcon.SetUi2(_root.Q("bug-report-back-glyph"), "icon_merchant_chevron_left");
        _tabNew = _root.Q<Button>("bug-report-tab-new");
        // When a draft exists, the tab returns to the Form page if the form draft has content and
        // to Ask otherwise, keeping the draft. Only when there is no draft does it call
        // Recapture(false).
        _tabNew.clicked += () =>
        {
            if (_hasDraft)
            {
                ShowPage(HasFormDraft() ? Page.Form : Page.Ask);
                return;
            }
            Recapture(false);
        };
        _tabMine = _root.Q<Button>("bug-report-tab-mine");
        _tabMine.clicked += ShowMine;
        _localization.Bind(_tabNew, "ui.bugreport.newReport", "New report");
        _localization.Bind(_root.Q<Label>("bug-report-tab-mine-label"), "ui.bugreport.myReports", "My reports");

        _localization.Bind(_root.Q<Label>("bug-report-ask-heading"), "ui.bugreport.ask", "What do you want to tell us?");
        var cards = _root.Q("bug-report-ask-cards");
        // Three cards are built. The bug and idea cards pass their type string to ChooseType, the
        // help card calls Help, and the last card gets an extra modifier class.
        AskCard(cards, "bug", "bug_report_v3", "askBug", "Something is broken", "askBugNote", "Bug, glitch or crash", () => ChooseType("bug"));
        AskCard(cards, "idea", "menu_v3_quests", "askIdea", "I have an idea", "askIdeaNote", "Make the game better", () => ChooseType("idea"));
        AskCard(cards, "help", "menu_v3_mailbox", "askHelp", "I need help", "askHelpNote", "Account, ban or payment", Help).AddToClassList("bug-report-ask-card--last");
        AtlasIcon.SetUi2(_root.Q("bug-report-saved-icon"), "inventory_pilot_check");
        AtlasIcon.SetUi2(_root.Q("bug-report-rank-foot-icon"), "menu_v3_titles");
        _localization.Bind(_root.Q<Label>("bug-report-rank-line"), "ui.bugreport.yourRankLine", "Your rank:");
        // RankName gives an empty string when the rank is below zero. This footer then shows no
        // name, while the rank panel further down shows the noRank text instead.
        _localization.Bind(_root.Q<Label>("bug-report-rank-foot-name"), () => RankName(BugReportStatusRules.Rank(_bugs)));
        _localization.Bind(_root.Q<Label>("bug-report-rank-foot-count"), () => string.Format(Local("bugsCount", "Confirmed bugs: {0}"), _bugs));

        // The Feedback flag is read each time the lambda runs, so the same labels switch between
        // the idea and feedback texts without being rebound.
        _localization.Bind(_root.Q<Label>("bug-report-idea-heading"), () => Feedback ? Local("feedbackHow", "How this works") : Local("ideaHow", "How ideas work"));
        var ideaLines = _root.Q("bug-report-idea-lines");
        var ideaKeys = new[] { "ideaHow1", "ideaHow2", "ideaHow3" };
        var ideaFallbacks = new[] { "We read every idea.", "An accepted idea counts for your rank.", "The best ideas come in the news." };
        var feedbackKeys = new[] { "feedbackHow1", "feedbackHow2", "feedbackHow3" };
        var feedbackFallbacks = new[] { "Your vote for today already counts.", "Staff read this with the bug reports and ideas.", "You can leave the text empty." };
        // Builds one numbered line per key, three in all. The loop variable i is shared by every
        // iteration of a for loop. The keys are therefore copied into per-iteration locals,
        // because a lambda indexing the arrays with i would see i equal to 3 and index past the
        // end.
        for (var i = 0; i < ideaKeys.Length; i++)
        {
            var line = Part("bug-report-idea-line", ideaLines);
            // The line is new, so line[0] is the number label just added, and the chip classes
            // land on it.
            line.Add(new Label((i + 1).ToString()) { pickingMode = PickingMode.Ignore });
            line[0].AddToClassList("ll-v3-chip");
            line[0].AddToClassList("ll-v3-chip--gold");
            line[0].AddToClassList("bug-report-idea-number");
            var key = ideaKeys[i];
            var fallback = ideaFallbacks[i];
            var feedbackKey = feedbackKeys[i];
            var feedbackFallback = feedbackFallbacks[i];
            Text("bug-report-wrap bug-report-grow", line,
                () => Feedback ? Local(feedbackKey, feedbackFallback) : Local(key, fallback));
        }

        _localization.Bind(_root.Q<Label>("bug-report-ideas-left-label"), () => Feedback ? Local("voteToday", "Your vote today") : Local("ideasLeft", "Ideas left today"));
        // In feedback mode a fixed text is shown. Otherwise the remaining ideas over the daily
        // allowance appear, for example "2 / 3" with _ideasLeft 2 and _ideasDay 3.
        _localization.Bind(_root.Q<Label>("bug-report-ideas-left-value"), () => Feedback ? Local("voteDown", "Not happy") : _ideasLeft + " / " + _ideasDay);

        AtlasIcon.SetUi2(_root.Q("bug-report-success-icon"), "inventory_pilot_check");
        _localization.Bind(_root.Q<Label>("bug-report-success-heading"), "ui.bugreport.sentHeading", "Report sent");
        _localization.Bind(_root.Q<Label>("bug-report-success-note"), "ui.bugreport.mailNoteShort", "We tell you by mail when it changes.");
        var successMine = _root.Q<Button>("bug-report-success-mine");
        _localization.Bind(successMine, "ui.bugreport.myReports", "My reports");
        // FinishSent runs before ShowMine, so the sent state is closed before the list page opens.
        successMine.clicked += () =>
        {
            FinishSent();
            ShowMine();
        };

        _localization.Bind(_root.Q<Label>("bug-report-rank-tab"), "ui.bugreport.yourRank", "Your rank");
        AtlasIcon.SetUi2(_root.Q("bug-report-rank-icon"), "menu_v3_titles");
        // The rank panel falls back to the noRank text when Rank(_bugs) is negative. Rank is
        // evaluated twice per call.
        _localization.Bind(_root.Q<Label>("bug-report-rank-name"),
            () => BugReportStatusRules.Rank(_bugs) < 0 ? Local("noRank", "No title yet") : RankName(BugReportStatusRules.Rank(_bugs)));
        _localization.Bind(_root.Q<Label>("bug-report-rank-count"), () => string.Format(Local("bugsCount", "Confirmed bugs: {0}"), _bugs));

        _localization.Bind(_root.Q<Label>("bug-report-ladder-tab"), "ui.bugreport.titlesToWin", "Titles to win");

        _localization.Bind(_root.Q<Label>("bug-report-list-note"), ListNote);
        _pagePrev = _root.Q<Button>("bug-report-page-prev");
        _pageNext = _root.Q<Button>("bug-report-page-next");
        AtlasIcon.SetUi2(_root.Q("bug-report-page-prev-glyph"), "icon_merchant_chevron_left");
        AtlasIcon.SetUi2(_root.Q("bug-report-page-next-glyph"), "icon_merchant_chevron_right");
        // Moves back only when a previous view exists, then renders the list rows before
        // refreshing the rest of the panel.
        _pagePrev.clicked += () =>
        {
            if (_view > 0)
            {
                _view--;
                RenderMine();
                Refresh();
            }
        };
        // Moves forward only while a further view exists. For example, if Views returns 3, _view
        // goes 0, 1, 2 and then stops.
        _pageNext.clicked += () =>
        {
            if (_view + 1 < BugReportStatusRules.Views(_reportTotal, RowsPerView))
            {
                _view++;
                RenderMine();
                Refresh();
            }
        };
        // Shows the view number one-based, for example "1 / 3" when _view is 0.
        _localization.Bind(_root.Q<Label>("bug-report-page-count"), () => (_view + 1) + " / " + BugReportStatusRules.Views(_reportTotal, RowsPerView));

        _localization.Bind(_root.Q<Label>("bug-report-one-tab"), "ui.bugreport.yourReport", "Your report");
        // Empty while no report row is held.
        _localization.Bind(_root.Q<Label>("bug-report-one-meta"), () => _one == null ? "" : Date(_one.created) + " · " + KindText(_one));
        AtlasIcon.SetUi2(_root.Q("bug-report-question-icon"), "menu_v3_mailbox");
        // The heading, body and date switch together on HasQuestion, showing either the staff
        // question or the status line. The date stays empty when question_at is zero or less.
        _localization.Bind(_root.Q<Label>("bug-report-question-heading"), () => HasQuestion ? Local("teamAsks", "The Cyrolin team asks") : Local("statusHeading", "Status"));
        _localization.Bind(_root.Q<Label>("bug-report-question"), () => HasQuestion ? _one.question_text : StatusLine());
        _localization.Bind(_root.Q<Label>("bug-report-question-date"), () => HasQuestion && _one.question_at > 0 ? string.Format(Local("asked", "Asked {0}"), Date(_one.question_at)) : "");
        _localization.Bind(_root.Q<Label>("bug-report-one-chip"), () => ChipText(_one));

        _localization.Bind(_root.Q<Label>("bug-report-answer-heading"), "ui.bugreport.yourAnswer", "Your answer");
        // A stored answer is shown as text, with the picture note appended after a blank line when
        // the answer had a screenshot.
        _localization.Bind(_root.Q<Label>("bug-report-answer-sent"), () => _one == null || string.IsNullOrEmpty(_one.answer_text) ? "" :
            _one.answer_screenshot ? _one.answer_text + "\n\n" + Local("answerPicture", "Screen picture attached.") : _one.answer_text);
        // The counter shows the current answer length against a fixed 500.
        _localization.Bind(_root.Q<Label>("bug-report-answer-count"), () => _answer.value.Length + " / " + 500);
        // Any edit clears _answerStatus to default, so a status left from an earlier send attempt
        // disappears as soon as the text changes.
        _answer.RegisterValueChangedCallback(_ =>
        {
            _answerStatus = default;
            Refresh();
        });
        _answerAttach = _root.Q<Button>("bug-report-answer-attach");
        _answerAttach.clicked += AttachAnswerPicture;
        _localization.Bind(_answerAttach, () => _answerShot == null ? Local("attach", "Attach screenshot") : Local("newPicture", "New picture"));
        _answerRemove = _root.Q<Button>("bug-report-answer-remove");
        AtlasIcon.SetUi2(_root.Q("bug-report-answer-remove-glyph"), "inventory_pilot_close");
        // The screenshot is disposed before the reference is dropped, and Refresh then updates the
        // attach label back to "Attach screenshot".
        _answerRemove.clicked += () =>
        {
            _answerShot?.Dispose();
            _answerShot = null;
            Refresh();
        };
        _answerSend = _root.Q<Button>("bug-report-answer-send");
        _answerSend.clicked += SendAnswer;
        _localization.Bind(_answerSend, "ui.bugreport.sendAnswer", "Send answer");
        // The retry button is created in code and placed beside the send button. Its lambda reads
        // _oneIssue when clicked, so it reopens whichever report was last requested.
        _oneRetry = F3(new Button(() => ShowOne(_oneIssue)) { name = "bug-report-one-retry" }, "ll-btn-main bug-report-send");
        _answerSend.parent.Add(_oneRetry);
        _localization.Bind(_oneRetry, "ui.bugreport.retryOpen", "Retry");
    }

    /// <summary>
    /// Builds a card from a stage with the icon picture and stand, a heading and a note, then adds
    /// it to the parent. The card is returned so the caller can add modifier classes.
    /// </summary>
    private Button AskCard(VisualElement parent, string id, string icon, string key, string fallback,
        string noteKey, string noteFallback, Action chosen)
    {
        var card = F3(new Button(chosen) { name = "bug-report-ask-" + id }, "bug-report-ask-card");
        var stage = Part("ll-v3-stage bug-report-ask-stage", card);
        AtlasIcon.SetUi2(Part("bug-report-ask-picture", stage), icon);
        Part("ll-v3-stage__stand", stage);
        Text("ll-v3-heading bug-report-center bug-report-wrap", card, () => Local(key, fallback));
        Text("ll-v3-note bug-report-ask-note bug-report-center bug-report-wrap", card, () => Local(noteKey, noteFallback));
        parent.Add(card);
        return card;
    }

    /// <summary>
    /// Marks the host as a switch and nests a thumb inside a mark element inside the host.
    /// </summary>
    private static void AddSwitch(VisualElement host)
    {
        host.AddToClassList("bug-report-switch");
        Part("bug-report-switch-thumb", Part("bug-report-switch-mark", host));
    }

    /// <summary>
    /// A rank below zero gives an empty string. Otherwise the rank must be a valid index into
    /// Ladder, and the title name is localized by the ladder entry's Id, with its Name as the
    /// fallback.
    /// </summary>
    private static string RankName(int rank) => rank < 0
        ? ""
        : ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.titles.content." + BugReportStatusRules.Ladder[rank].Id + ".name",
            BugReportStatusRules.Ladder[rank].Name);

    /// <summary>
    /// Zero or negative seconds give an empty string. Otherwise the local date is formatted as day
    /// and short month in the current culture, for example "5 Mar" in an English culture.
    /// </summary>
    private static string Date(long unixSeconds) => unixSeconds <= 0
        ? ""
        : DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The checks run in order: a null row, then fixed without a build number (plain "Fixed"), then
    /// the old-version case. Only then is the chip text for the status used, with row.build passed
    /// as its {0} argument.
    /// </summary>
    private static string ChipText(BugReportStatusRules.Row row)
    {
        if (row == null)
        {
            return "";
        }

        if (row.status == "fixed" && row.build <= 0)
        {
            return Local("stepFixed", "Fixed");
        }
        if (row.IsOldVersion)
        {
            return Local("statusOldVersion", "Old version");
        }

        var chip = BugReportStatusRules.Chip(row.status);
        return string.Format(Local(chip.Key, chip.Fallback), row.build);
    }

    /// <summary>
    /// The idea and feedback flags win over the category. Any category not listed, including null,
    /// falls to the generic "Bug" text.
    /// </summary>
    private static string KindText(BugReportStatusRules.Row row)
    {
        if (row.IsIdea)
        {
            return Local("typeIdea", "Idea");
        }
        if (row.IsFeedback)
        {
            return Local("typeFeedback", "Feedback");
        }

        switch (row.category)
        {
            case "bug": return Local("kindGameplay", "Gameplay");
            case "ui": return Local("kindScreen", "Screen");
            case "performance": return Local("kindSlow", "Slow");
            case "crash": return Local("crash", "Crash");
            case "player": return Local("player", "Player");
            case "other": return Local("other", "Other");
            default: return Local("typeBug", "Bug");
        }
    }

    /// <summary>
    /// A non-blank title is used as is. Otherwise the kind and date are joined with a middle dot.
    /// If the created time is zero or less, so that Date is empty, the title falls back to "Report
    /// #" plus the issue number.
    /// </summary>
    private static string ReportTitle(BugReportStatusRules.Row row)
    {
        if (!string.IsNullOrWhiteSpace(row.title))
        {
            return row.title;
        }

        var date = Date(row.created);
        return date.Length > 0
            ? KindText(row) + " · " + date
            : string.Format(Local("reportNumber", "Report #{0}"), row.issue);
    }

    /// <summary>
    /// Fixed and need_info get their own step wording. Every other status uses the chip's key and
    /// fallback.
    /// </summary>
    private static string StepText(string status)
    {
        if (status == "fixed")
        {
            return Local("stepFixed", "Fixed");
        }
        if (status == "need_info")
        {
            return Local("stepNeedInfo", "Need info");
        }

        var chip = BugReportStatusRules.Chip(status);
        return Local(chip.Key, chip.Fallback);
    }

    /// <summary>
    /// Enables the modifier class for the status's chip kind and disables every other kind in
    /// ChipKinds, so a reused chip never carries classes from an earlier status.
    /// </summary>
    private static void PaintChip(VisualElement chip, string status)
    {
        var kind = BugReportStatusRules.Chip(status).Kind;
        foreach (var one in ChipKinds)
        {
            chip.EnableInClassList("bug-report-chip--" + one, one == kind);
        }
    }

    /// <summary>
    /// The checks run in order: a load failure, then still loading, then old version (with or
    /// without a target build), then the status code. The seen and need_info statuses share one
    /// line, and any unknown status shows the generic "sent" line.
    /// </summary>
    private string StatusLine()
    {
        if (_oneFailed)
        {
            return Local("loadFailedOne", "Could not load this report.");
        }
        if (_one == null)
        {
            return Local("loading", "Loading…");
        }
        if (_one.IsOldVersion)
        {
            return _one.build <= 0
                ? Local("lineOldVersionUpdate", "You sent this report from an old version. The game changed since. Please update the game and report again if it still happens.")
                : string.Format(Local("lineOldVersion", "You sent this report from an old version. The game changed since. Please update to version {0} and report again if it still happens."), _one.build);
        }

        switch (_one.status)
        {
            case "seen":
            case "need_info":
                return Local("lineSeen", "A person read your report.");
            case "confirmed":
                return Local("lineConfirmed", "We confirmed this bug. A fix is on the way.");
            case "accepted":
                return Local("lineAccepted", "We accepted your idea.");
            case "fixed":
                return Local("lineFixed", "Fixed. Thank you for your help!");
            case "not_a_bug":
                return Local("lineNotBug", "This works as planned. Thank you for telling us.");
            case "not_now":
                return Local("lineNotNow", "Not now. We keep your idea on the list.");
            case "known":
                return Local("lineKnown", "We know this one already. Thank you.");
            case "read":
                return Local("lineRead", "Thank you, we read it.");
            default:
                return Local("lineSent", "We have your report. A person reads it soon.");
        }
    }

    /// <summary>
    /// Empty off the Mine page. "Loading" appears only while no row is held for the current view.
    /// For example, view 1 with 7 rows per view needs 8 rows, so with 5 reports held, 7 &gt;= 5
    /// shows "Loading". A zero total shows the empty-list hint.
    /// </summary>
    private string ListNote()
    {
        if (_page != Page.Mine)
        {
            return "";
        }
        if (_listFailed)
        {
            return Local("loadFailed", "Could not load your reports. Try again later.");
        }
        if (_listLoading && _view * RowsPerView >= _reports.Count)
        {
            return Local("loading", "Loading…");
        }
        if (_reportTotal == 0)
        {
            return Local("noReports", "No reports yet. Tap New report when something is wrong.");
        }
        return "";
    }

    /// <summary>
    /// On the Form page, a set _target makes the heading mirror the title field. Otherwise the
    /// heading follows the feedback flag or the chosen type. The One page shows the report number,
    /// and every other page shows the generic "Report".
    /// </summary>
    private string HeadingText()
    {
        switch (_page)
        {
            case Page.Form:
                if (_target != null)
                {
                    return _title.value;
                }
                return Feedback
                    ? Local("askFeedback", "I am not happy")
                    : _type == "idea"
                        ? Local("askIdea", "I have an idea")
                        : Local("askBug", "Something is broken");
            case Page.One:
                return string.Format(Local("reportNumber", "Report #{0}"), _oneIssue);
            default:
                return Local("entry", "Report");
        }
    }

}
