/*
 * Runs the page flow of the report panel: the Ask chooser, the Form, the Mine list of the player's
 * reports, and the One view of a single report with its answer composer. Navigation sets _page
 * through ShowPage, which switches the page classes and calls Refresh, and RefreshPages then shows
 * or hides every control from the current state flags. All server reads go through Read, which
 * spaces sends by ReadGapSeconds; replies come back through the player events wired in Hook.
 * TickPages expires list, report and answer requests that pass their deadlines, and starts a
 * delayed list check after login. The static Placement methods bump a shared version counter and
 * mark placement documents dirty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public sealed partial class BugReportPanelController : MonoBehaviour
{
    /// <summary>
    /// Precedence is fixed: a set _target wins over Feedback, and Feedback wins over the bug or
    /// idea type.
    /// </summary>
    private string PromptText()
    {
        if (_target != null) return Local("text", "What happened? How can we repeat it?");
        if (Feedback) return Local("textFeedback", "What makes you unhappy with the game?");
        return _type == "idea"
            ? Local("textIdea", "What should we add or change?")
            : Local("textBug", "Where were you and what did you do?");
    }

    /// <summary>
    /// Ask, Mine and One have their own footer, so only the Form page reaches the status line after
    /// the switch.
    /// </summary>
    private string FooterText()
    {
        switch (_page)
        {
            case Page.Ask:
                return _screenshot == null ? "" : Local("savedPicture", "Screen picture saved before this window opened.");
            case Page.Mine:
                return Local("updatesNote", "Updates arrive when you log in or open this window.");
            case Page.One:
                // A pending or finished answer status, set by SendAnswer or ReceiveAnswer and
                // cleared in ShowOne, replaces the answer note.
                if (_answerStatus.Item1 != null) return Local(_answerStatus.Item1, _answerStatus.Item2);
                return AnswerOpen ? Local("answerNote", "Your answer goes to the same report. One answer per question.") : "";
        }

        // On a fresh Form with an "empty" or "ready" status, a mode hint replaces the status text.
        if (_target == null && (_statusKey == "empty" || _statusKey == "ready"))
        {
            if (Feedback) return Local("feedbackNote", "You can close this window. Your vote stays.");
            if (_type == "idea") return Local("ideaNote", "One idea per day. Make it count.");
            if (_statusOn) return Local("mailNote", "We tell you by mail when your report changes.");
        }
        // The localized status is a format string, filled from _statusArgs.
        return string.Format(Local(_statusKey, _statusFallback), _statusArgs);
    }

    /// <summary>
    /// True when there is a target, a pending request id, an unresolved flag or typed text.
    /// OpenPages uses it to decide whether a preserved reopen goes back to the Form.
    /// </summary>
    private bool HasFormDraft()
    {
        return _target != null || _requestId != null || _unresolved || !string.IsNullOrEmpty(_text.value);
    }

    /// <summary>
    /// _statusOn needs both the feature switch and a hooked player, and it is recomputed on every
    /// open.
    /// </summary>
    private void OpenPages(bool preserve)
    {
        _statusOn = CodeSwitches.BugReportStatusOn && _player != null;
        _reopened = preserve;
        _listWanted = false;
        // The resume flag is read and cleared at once, so it affects only this single opening.
        bool resumeAnswer = _answerResume;
        _answerResume = false;
        // Set after CaptureAnswerThenOpen. The panel jumps straight to the captured issue's One
        // page, and the capture issue is zeroed so it resumes only once.
        if (resumeAnswer && _answerCaptureIssue != 0 && _statusOn && _target == null)
        {
            int issue = _answerCaptureIssue;
            _answerCaptureIssue = 0;
            ShowOne(issue);
            return;
        }
        // A plain bug or idea opening drops any leftover capture issue.
        if (_target == null && !Feedback) _answerCaptureIssue = 0;

        // Example: preserve=true with typed text opens the Form, while preserve=false opens Ask. A
        // target or Feedback always opens the Form.
        ShowPage(_target == null && !Feedback && (!preserve || !HasFormDraft()) ? Page.Ask : Page.Form);
        // Fetches the first list page in the background without marking reports as seen, which
        // fills the counts and the rank.
        if (_statusOn) RequestList(1, false);
    }

    /// <summary>
    /// _pages is indexed by the Page enum's integer value, so its order must match the enum.
    /// </summary>
    private void ShowPage(Page page)
    {
        _page = page;
        for (int i = 0; i < _pages.Length; i++)
            _pages[i].EnableInClassList("bug-report-page--on", i == (int)page);
        Refresh();
    }

    private void Back()
    {
        // One returns to Mine. Targeted or result-awaiting reports have no Ask page, so Back
        // closes the panel instead.
        if (_page == Page.One) { ShowMine(); return; }
        if (_target != null || AwaitsResult) { Close(); return; }
        ShowPage(Page.Ask);
    }

    private void ChooseType(string type)
    {
        // With a target or an awaited result the type is locked, and choosing only moves on to the
        // Form.
        if (_target != null || AwaitsResult)
        {
            ShowPage(Page.Form);
            return;
        }

        // The attach state is reset only on a real switch, so picking the same type again keeps
        // the user's attach choice.
        bool changed = _type != type;
        _type = type;
        if (type == "idea")
        {
            _category = "other";
            if (changed) _attach = false;
        }
        else
        {
            // Leaving idea mode turns the idea-only categories back into "bug" and restores the
            // saved attach choice.
            if (_category == "other" || _category == "player") _category = "bug";
            if (changed) _attach = _attachChoice;
        }
        ShowPage(Page.Form);
    }

    private void Help()
    {
        // A null language becomes an empty string, so the query parameter is still well formed.
        string language = Assets.SimpleLocalization.LocalizationManager.Language ?? "";
        // A configured support page takes priority, and the in-game support flow is the fallback.
        if (SupportPageUrl.Length > 0)
        {
            Application.OpenURL(
                SupportPageUrl + "?r=report_help&l=" +
                Uri.EscapeDataString(language));
            return;
        }
        SupportContact.StartSupportFlow(ObjectHelper.Current, "report_help", "", "");
    }

    private void FinishSent()
    {
        // The sent screenshot is disposed before the draft fields are cleared.
        // SetValueWithoutNotify empties the fields without firing their change handlers.
        _screenshot?.Dispose();
        _screenshot = null;
        _hasDraft = false;
        _sent = false;
        _reopened = false;
        _title.SetValueWithoutNotify("");
        _text.SetValueWithoutNotify("");
        RefreshPreview();
        Status("empty", "Tell us what happened.");
    }

    private void RefreshPages()
    {
        // A null _back means the UI is not built yet, so nothing is refreshed.
        if (_back == null) return;
        bool form = _page == Page.Form;
        bool one = _page == Page.One;
        bool mine = _page == Page.Mine;
        bool ask = _page == Page.Ask;
        bool feedback = Feedback;
        // Feedback is laid out like an idea: no categories, no log toggle and no device block.
        bool idea = _type == "idea" || feedback;
        // Tabs appear only on Ask or Mine, and only when status tracking is on.
        bool tabsVisible = (ask || mine) && _statusOn;

        Show(_back, (form && !feedback) || one);
        Show(_tabNew, tabsVisible);
        Show(_tabMine, tabsVisible);
        _tabNew.EnableInClassList("ll-tab-selected", ask);
        _tabMine.EnableInClassList("ll-tab-selected", mine);

        Label waiting = _root.Q<Label>("bug-report-waiting");
        waiting.text = _waiting.ToString();
        Show(waiting, _waiting > 0);

        AtlasIcon.SetUi2(_root.Q("bug-report-icon"), form && idea && !feedback ? "menu_v3_quests" : "bug_report_v3");
        Show(_root.Q("bug-report-categories"), !idea);
        Show(_root.Q("bug-report-idea-info"), idea && _target == null);
        Show(_root.Q("bug-report-ideas-left"), idea && _target == null && (feedback || _ideasDay > 0));
        _root.Q("bug-report-ideas-left-value").EnableInClassList("bug-report-gold", !feedback);
        Show(_root.Q("bug-report-preview"), _screenshot != null && !feedback && (_attach || !idea));
        Show(_root.Q<Button>("bug-report-attach"), !feedback);
        Show(_includeLogToggle, !idea);
        if (idea) Show(_includePreviousToggle, false);
        Show(_root.Q("bug-report-device"), !idea && !_root.ClassListContains("bug-report-tight"));
        Show(_root.Q("bug-report-saved-icon"), ask && _screenshot != null);
        // The rank badge waits until a list reply has filled the counts and the bug count reaches
        // a rung.
        Show(_root.Q("bug-report-rank"), ask && _statusOn && _countsKnown && BugReportStatusRules.Rank(_bugs) >= 0);
        Show(_root.Q("bug-report-pager"),
            mine && BugReportStatusRules.Views(_reportTotal, RowsPerView) > 1);
        // The pager buttons are bounded by the view count, which Views derives from _reportTotal
        // and RowsPerView.
        _pagePrev.SetEnabled(_view > 0);
        _pageNext.SetEnabled(_view + 1 < BugReportStatusRules.Views(_reportTotal, RowsPerView));
        Show(_root.Q<Button>("bug-report-send"), form);

        // The composer and the sent-answer block are exclusive: a sent answer shows only while the
        // composer is closed.
        bool answerComposer = one && AnswerOpen;
        bool answerSent = one && !answerComposer && _one != null && !string.IsNullOrEmpty(_one.answer_text);
        Show(_root.Q("bug-report-answer-heading"), answerComposer || answerSent);
        Show(_answer, answerComposer);
        Show(_root.Q(null, "bug-report-answer-tools"), answerComposer);
        Show(_root.Q("bug-report-answer-sent"), answerSent);
        Show(_root.Q("bug-report-question-icon"), HasQuestion);
        Show(_answerSend, answerComposer);
        Show(_oneRetry, one && _oneFailed);
        string answer = _answer.value.Trim();
        // The 1 to 500 trimmed-length bound matches the check in SendAnswer, so the button and the
        // method agree.
        _answerSend.SetEnabled(answerComposer && !_answerSending && _player != null &&
            answer.Length > 0 && answer.Length <= 500);
        _answer.SetEnabled(!_answerSending);
        _answerAttach.SetEnabled(!_answerSending);
        Show(_answerRemove, _answerShot != null);
        var previewElement = _root.Q("bug-report-answer-preview");
        previewElement.style.backgroundImage = _answerShot != null
            ? new StyleBackground(_answerShot.Preview)
            : new StyleBackground(StyleKeyword.None);
        Show(previewElement, _answerShot != null);
        // The chip is repainted only on the One page, and a null report passes a null status.
        if (one) PaintChip(_root.Q("bug-report-one-chip"), _one == null ? null : _one.status);
        Show(_root.Q("bug-report-one-chip"), _one != null);

        // The success track and notes are rebuilt only while a just-sent report is being shown.
        if (_sent)
        {
            BuildTrack(_root.Q("bug-report-success-track"), "sent", idea);
            Show(_root.Q("bug-report-success-track"), !feedback);
            Show(_root.Q("bug-report-success-note"), _statusOn && !feedback);
            Show(_root.Q("bug-report-success-mine"), _statusOn);
        }
    }

    /// <summary>
    /// Localization is unbound before Clear, so the removed labels are no longer updated. Track
    /// returns the step keys, the current index and an all-done flag.
    /// </summary>
    private void BuildTrack(VisualElement host, string status, bool idea)
    {
        _localization.Unbind(host);
        host.Clear();
        var track = BugReportStatusRules.Track(status, idea);
        for (int i = 0; i < track.Item1.Length; i++)
        {
            // Example with 3 steps, current index 1 and not complete: step 0 is done, the line
            // into step 1 is done and step 1 is "now", while step 2 and its line stay plain.
            bool done = i < track.Item2 || track.Item3;
            if (i > 0) Part("bug-report-track-line", host).EnableInClassList("bug-report-track--done", done || i == track.Item2);
            VisualElement node = Part("bug-report-track-node", host);
            node.EnableInClassList("bug-report-track--done", done);
            node.EnableInClassList("bug-report-track--now", !done && i == track.Item2);
            Part("bug-report-track-mark", node);
            // The step is copied into a local so each label's lambda keeps its own key.
            string step = track.Item1[i];
            Text("ll-v3-small bug-report-track-label", node, () => StepText(step));
        }
        FloorText(host);
    }

    /// <summary>
    /// The base font size comes from the kit class on the text itself first. Otherwise it walks up
    /// toward the window, and a button or TextField ancestor gives 16, else 20.
    /// </summary>
    private static float KitTextSize(VisualElement text, VisualElement window)
    {
        if (text.ClassListContains("ll-v3-title")) return 28f;
        if (text.ClassListContains("ll-v3-heading")) return 22f;
        if (text.ClassListContains("ll-v3-note") || text.ClassListContains("ll-v3-small") ||
            text.ClassListContains("ll-v3-label-tab") || text.ClassListContains("ll-v3-chip") ||
            text.ClassListContains("ll-v3-paged__count")) return 18f;
        for (VisualElement parent = text; parent != null && parent != window; parent = parent.parent)
            if (parent.ClassListContains("ll-btn") || parent is TextField) return 16f;
        return 20f;
    }

    private void FloorText(VisualElement scope)
    {
        // Nothing runs until a positive floor is seen once. After that _everFloored keeps sizes
        // reapplied even when the floor drops back to zero.
        if (_textFloor <= 0f && !_everFloored) return;
        _everFloored = true;
        VisualElement window = _root.Q("bug-report-window");
        foreach (TextElement text in scope.Query<TextElement>().ToList())
            MenuTextStyles.SetFontSize(text, KitTextSize(text, window), _textFloor);
    }

    /// <summary>
    /// _nextRead is the earliest slot for the next send. Each call takes max(now, _nextRead) and
    /// pushes _nextRead one gap later.
    /// </summary>
    private void Read(Action send)
    {
        // The owner key is fixed on the first read after a reset.
        if (_pagesOwner == null) _pagesOwner = OwnerKey(_player);
        double now = Time.realtimeSinceStartupAsDouble;
        double at = Math.Max(now, _nextRead);
        _nextRead = at + ReadGapSeconds;
        // Example with a 1 s gap: now=10 and _nextRead=10.4 give at=10.4, so the send is scheduled
        // 400 ms later and _nextRead becomes 11.4.
        if (at <= now)
        {
            send();
            return;
        }
        _root.schedule.Execute(send).ExecuteLater((long)((at - now) * 1000.0));
    }

    private void RequestList(int serverPage, bool markSeen)
    {
        // The player is captured, so if _player changes before the delayed send runs, the request
        // is dropped.
        PlayerGeneral player = _player;
        if (player == null) return;
        _listLoading = true;
        _listFailed = false;
        Read(() =>
        {
            if (player != null && player == _player) player.RequestBugReportList(serverPage, markSeen);
        });
        // The deadline counts from _nextRead, which is one gap after this request's slot, plus
        // ReplyTimeoutSeconds.
        _listDeadline = _nextRead + ReplyTimeoutSeconds;
    }

    private void ShowMine()
    {
        // Mine needs status tracking, so the call does nothing without it.
        if (!_statusOn) return;
        // Paging and the cached rows are reset, so the list reloads from server page 1 and marks
        // reports as seen.
        _view = 0;
        _serverPage = 0;
        _reportTotal = 0;
        _reports.Clear();
        _listWanted = true;
        ShowPage(Page.Mine);
        RequestList(1, true);
        RenderMine();
        Refresh();
    }

    private void OnList(string json)
    {
        // A null reply means the JSON could not be parsed. The login flag is consumed either way.
        BugReportStatusRules.ListReply reply = BugReportStatusRules.ParseList(json);
        bool loginAsk = _loginAsk;
        _loginAsk = false;
        if (reply == null)
        {
            // A failure changes state only while a request is in flight, and it shows as failed
            // only if the list is wanted.
            if (_listLoading)
            {
                _listLoading = false;
                _listFailed = _listWanted;
                if (_shown) Refresh();
            }
            return;
        }

        _listLoading = false;
        _listFailed = false;
        _waiting = reply.waiting;
        _bugs = reply.counts.bugs;
        _ideas = reply.counts.ideas;
        _countsKnown = true;
        _ideasDay = reply.ideas_day;
        // Clamped so that ideas left stays within 0..ideas_day.
        _ideasLeft = Mathf.Clamp(reply.ideas_left, 0, reply.ideas_day);
        // News is announced only for the delayed login check and only while the panel is closed.
        if (loginAsk && reply.changed && !_shown) Notify("changed", "Your report has news. Open Report.");
        // Rows are appended only for the next consecutive server page, so repeated or out-of-order
        // pages cannot duplicate rows. The counts above update anyway.
        if (_listWanted && reply.page == _serverPage + 1)
        {
            _serverPage = reply.page;
            _reports.AddRange(reply.reports);
            // An empty page ends paging at the loaded count. Otherwise the total is never below
            // the rows already held, for example a total of 12 with 20 loaded gives 20.
            _reportTotal = reply.reports.Length == 0
                ? _reports.Count
                : Math.Max(reply.total, _reports.Count);
        }
        if (!_shown) return;
        RenderMine();
        Refresh();
    }

    private void RenderMine()
    {
        if (_page != Page.Mine) return;

        // A negative NextRank means the top rung is reached, which gives a full bar and shows the
        // count. Example: 3 bugs toward a rung of 10 gives 30%.
        int next = BugReportStatusRules.NextRank(_bugs);
        _root.Q("bug-report-rank-fill").style.width = Length.Percent(
            next < 0 ? 100f : 100f * _bugs / BugReportStatusRules.Ladder[next].Item2);
        Show(_root.Q("bug-report-rank-count"), next < 0);

        VisualElement ladder = _root.Q("bug-report-ladder");
        _localization.Unbind(ladder);
        ladder.Clear();
        for (int i = 0; i < BugReportStatusRules.Ladder.Length; i++)
        {
            var step = BugReportStatusRules.Ladder[i];
            // Ladder entries carry the threshold in Item2, and Item3 marks idea rungs, which count
            // ideas instead of bugs.
            bool passed = (step.Item3 ? _ideas : _bugs) >= step.Item2;
            VisualElement row = Part("bug-report-ladder-row", ladder);
            AtlasIcon.SetUi2(Part("bug-report-ladder-icon", row), passed ? "inventory_pilot_check" : "inventory_pilot_lock");
            // The index is copied so each rank label's lambda keeps its own rung.
            int title = i;
            Text("bug-report-grow bug-report-wrap" + (passed ? " bug-report-gold" : ""), row, () => RankName(title));
            int have = step.Item3 ? _ideas : _bugs;
            // A passed bug rung shows its threshold, while a passed idea rung shows the idea
            // count. An open rung shows progress, such as "4 / 10".
            string count = passed ? (step.Item3 ? have : step.Item2).ToString() : have + " / " + step.Item2;
            Text("ll-v3-note", row, () => string.Format(Local(step.Item3 ? "needIdeas" : "needBugs", step.Item3 ? "Ideas: {0}" : "Bugs: {0}"), count));
        }

        VisualElement list = _root.Q("bug-report-list");
        _localization.Unbind(list);
        list.Clear();
        // Pulls the view back to the last available view when the total shrinks.
        _view = Math.Min(_view, BugReportStatusRules.Views(_reportTotal, RowsPerView) - 1);
        // Example: with 5 rows per view, view 2 covers rows 10 to 14.
        int first = _view * RowsPerView;
        int end = Math.Min(first + RowsPerView, _reportTotal);
        // Fetches lazily: when the view needs rows beyond those loaded and no request is pending
        // or failed, the next server page is requested, and OnList renders again.
        if (end > _reports.Count && !_listLoading && !_listFailed)
            RequestList(_serverPage + 1, false);
        // Only rows already loaded are drawn. The rest appear when their page arrives.
        for (int i = first; i < end && i < _reports.Count; i++) list.Add(RowElement(_reports[i]));
        FloorText(ladder);
        FloorText(list);
    }

    private VisualElement RowElement(BugReportStatusRules.Row row)
    {
        // The whole row is a Clickable that opens the One page for its issue.
        VisualElement item = new VisualElement { name = "bug-report-row-" + row.issue };
        item.AddToClassList("ll-v3-row");
        item.AddToClassList("bug-report-row");
        item.style.minHeight = _touchMin;
        item.AddManipulator(new Clickable(() => ShowOne(row.issue)));
        item.EnableInClassList("bug-report-row--ask", row.question);
        AtlasIcon.SetUi2(Part("bug-report-row-icon", item), row.IsIdea ? "menu_v3_quests" : "bug_report_v3");
        VisualElement body = Part("bug-report-grow", item);
        Text("bug-report-row-title", body, () => ReportTitle(row));
        // The date label is added after the title, so it is addressed as body[1].
        body.Add(new Label(Date(row.created)) { pickingMode = PickingMode.Ignore });
        body[1].AddToClassList("ll-v3-note");
        body[1].AddToClassList("bug-report-row-date");
        PaintChip(Text("ll-v3-chip bug-report-chip", item, () => ChipText(row)), row.status);
        if (row.question)
        {
            // The answer button ignores picking, so a tap on it reaches the row's Clickable and
            // opens the report.
            Button answer = F3(new Button { pickingMode = PickingMode.Ignore }, "ll-btn-main bug-report-row-answer");
            _localization.Bind(answer, "ui.bugreport.answer", "Answer");
            item.Add(answer);
        }
        return item;
    }

    private void ShowOne(int issue)
    {
        // The answer draft is cleared only when a different issue opens, so reopening the same
        // issue keeps the typed text and picture.
        if (_answerIssue != issue)
        {
            ClearAnswer();
            _answerIssue = issue;
        }
        SetOnePicture(null);
        _oneIssue = issue;
        _one = null;
        _oneLoading = true;
        _oneLoaded = false;
        _oneFailed = false;
        _answerStatus = default;
        // The cached list row serves as a placeholder until the server's open reply arrives.
        foreach (BugReportStatusRules.Row row in _reports)
            if (row.issue == issue) _one = row;
        ShowPage(Page.One);

        PlayerGeneral player = _player;
        // The captured player guards the delayed send against a player change, and the deadline is
        // set as in RequestList.
        Read(() =>
        {
            if (player != null && player == _player) player.RequestBugReportOpen(issue);
        });
        _oneDeadline = _nextRead + ReplyTimeoutSeconds;
        RenderOne();
        Refresh();
    }

    private void OnOpened(string json)
    {
        BugReportStatusRules.Row row = BugReportStatusRules.ParseOpen(json);
        // Replies for other issues are ignored. Only an unparsable reply while loading marks the
        // view as failed.
        if (row == null || row.issue != _oneIssue)
        {
            if (_oneLoading && row == null)
            {
                _oneLoading = false;
                _oneFailed = true;
                if (_shown) Refresh();
            }
            return;
        }
        _one = row;
        _oneLoading = false;
        _oneLoaded = true;
        _oneFailed = false;
        // After decoding, the row's base64 picture is cleared, so the row no longer holds it.
        SetOnePicture(row.picture);
        row.picture = null;
        if (!_shown) return;
        RenderOne();
        Refresh();
    }

    private void RenderOne()
    {
        // The report text is preferred over the generated title. The limit depends on the tight
        // layout, so a 55-character text with a limit of 40 keeps 40 characters plus "…".
        string title = _one == null ? "" :
            (!string.IsNullOrWhiteSpace(_one.text) ? _one.text.Trim() : ReportTitle(_one));
        int shown = _root.ClassListContains("bug-report-tight")
            ? OneTextShownTight
            : OneTextShown;
        if (title != null && title.Length > shown)
            title = title.Substring(0, shown).TrimEnd() + "…";
        _root.Q<Label>("bug-report-one-title").text = title ?? "";
        // Ideas and feedback both use the idea track.
        BuildTrack(_root.Q("bug-report-one-track"), _one != null ? _one.status : null, _one != null && (_one.IsIdea || _one.IsFeedback));
    }

    private void SetOnePicture(string base64)
    {
        // The previous texture is destroyed first, so only one detail picture is ever held.
        if (_onePicture != null)
        {
            Destroy(_onePicture);
            _onePicture = null;
        }
        if (!string.IsNullOrEmpty(base64))
        {
            // LoadImage replaces the 2x2 placeholder. Invalid base64 or a failed decode destroys
            // the texture and leaves no picture.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
            bool loaded = false;
            try { loaded = texture.LoadImage(Convert.FromBase64String(base64), true); }
            catch (FormatException) { }
            if (loaded) _onePicture = texture;
            else Destroy(texture);
        }

        // A null or empty input simply hides the picture element.
        VisualElement picture = _root.Q("bug-report-one-picture");
        picture.style.backgroundImage = _onePicture != null
            ? new StyleBackground(_onePicture) : new StyleBackground(StyleKeyword.None);
        Show(picture, _onePicture != null);
    }

    private void ClearAnswer()
    {
        _answerShot?.Dispose();
        _answerShot = null;
        // _answer may still be null before the UI is built.
        _answer?.SetValueWithoutNotify("");
    }

    /// <summary>
    /// Returns all list, detail and answer state to defaults, including the bug type and the owner
    /// key.
    /// </summary>
    private void ResetPages()
    {
        ClearAnswer();
        SetOnePicture(null);
        _answerResume = false;
        _ideasLeft = _ideasDay = 0;
        _answerIssue = _answerCaptureIssue = _oneIssue = _answerRequestIssue = 0;
        _one = null;
        _pagesOwner = null;
        _answerRequestId = _answerSentText = null;
        _answerSending = _answerSentPicture = _loginAsk = _oneLoaded = false;
        _answerStatus = default;
        _reports.Clear();
        _reportTotal = _view = _serverPage = _waiting = _bugs = _ideas = 0;
        _countsKnown = _listLoading = _listFailed = _listWanted = _oneLoading = _oneFailed = false;
        _type = "bug";
    }

    private void AttachAnswerPicture()
    {
        // Refused while an answer is sending or the question is closed.
        if (_answerSending || !AnswerOpen) return;
        // Remembers the issue and closes the panel. The next opening through CaptureAnswerThenOpen
        // comes back to this issue.
        _answerCaptureIssue = _oneIssue;
        Close();
        Notify("answerCapture", "Go to the place, then tap Report.");
    }

    private System.Collections.IEnumerator CaptureAnswerThenOpen(PlayerGeneral player)
    {
        // A kept draft reuses its screenshot and owner. Otherwise fresh evidence is started with
        // its own capture time and visible screens.
        bool keep = KeepDraft();
        Evidence evidence;
        if (keep)
        {
            evidence = new Evidence { Screenshot = _screenshot, Owner = _owner };
        }
        else
        {
            _hasDraft = false;
            SourceAction = "Report bug";
            CaptureUtc = DateTime.UtcNow.ToString("O");
            SourceScreens = VisibleScreens();
            evidence = Snapshot(player, null);
        }

        // When the panel renders into a target texture, waiting one frame is enough. Screen
        // rendering waits for end of frame, so the capture sees the drawn frame.
        if (_document.panelSettings.targetTexture != null) yield return null;
        else yield return new WaitForEndOfFrame();
        try
        {
            // The old answer picture is disposed before replacing it. For a fresh draft,
            // CaptureSource is called a second time for the report evidence.
            _answerShot?.Dispose();
            _answerShot = null;
            _answerShot = CaptureSource();
            if (!keep) evidence.Screenshot = CaptureSource();
        }
        catch (Exception)
        {
            Debug.LogWarning("[WARNING][BugReportPanelController][CaptureAnswerThenOpen] Screenshot unavailable.");
        }
        // This flag makes OpenPages jump to the captured issue's One page.
        _answerResume = true;
        yield return OpenRoutine(evidence, null);
    }

    private void SendAnswer()
    {
        // The same 1 to 500 trimmed-length bound as the send button, and repeated sends are
        // refused while one is in flight.
        string text = _answer.value.Trim();
        if (_answerSending || _player == null || !AnswerOpen || text.Length == 0 ||
            text.Length > 500) return;

        // A new id per send, so ReceiveAnswer can drop replies to earlier attempts.
        string id = _answerRequestId = Guid.NewGuid().ToString("N");
        PlayerGeneral player = _player;
        int issue = _oneIssue;
        // Player, issue, text and PNG are captured now, so edits made after sending do not change
        // the request.
        byte[] screenshot = _answerShot?.Png;
        _answerSending = true;
        // The sent text and picture flag are kept to fill in the report if the server confirms.
        _answerSentText = text;
        _answerRequestIssue = issue;
        _answerSentPicture = screenshot != null;
        _answerStatus = ("sendingAnswer", "Sending answer…");
        Read(() =>
        {
            if (player != null && player == _player) player.SubmitBugReportAnswer(id, issue, text, screenshot);
        });
        // The answer has its own, separate timeout.
        _answerDeadline = _nextRead + AnswerTimeoutSeconds;
        Refresh();
    }

    private bool ReceiveAnswer(string requestId, string code)
    {
        // Unknown or stale ids return false and change nothing.
        if (_answerRequestId == null || requestId != _answerRequestId) return false;
        _answerRequestId = null;
        _answerSending = false;
        int issue = _answerRequestIssue;
        _answerRequestIssue = 0;
        var status = AnswerStatus(code);
        // The status is shown only if the same issue is still open.
        if (_oneIssue == issue) _answerStatus = status;
        // On success the draft is cleared, the waiting count drops, and every cached copy of the
        // issue loses its question flag and gets the sent answer.
        if (code == "answered")
        {
            if (_answerIssue == issue) ClearAnswer();
            if (_waiting > 0) _waiting--;
            foreach (BugReportStatusRules.Row row in _reports) if (row.issue == issue) row.question = false;
            if (_one != null && _one.issue == issue)
            {
                _one.question = false;
                _one.answer_text = _answerSentText;
                _one.answer_screenshot = _answerSentPicture;
            }
        }
        // With the panel closed, the result becomes a notification instead.
        if (!_shown) Notify(status.Item1, status.Item2);
        else Refresh();
        return true;
    }

    /// <summary>
    /// Maps a server code to a localization key and fallback text. Any other code, including the
    /// null used on timeout, means delivery is unknown.
    /// </summary>
    public static (string, string) AnswerStatus(string code)
    {
        switch (code)
        {
            case "answered":
                return ("answered", "Answer sent. Thank you!");
            case "no_question":
            case "closed":
            case "not_found":
                return ("answerClosed", "This question is closed.");
            case "invalid_request":
                return ("answerInvalid", "Check your answer and the picture.");
            case "busy":
                return ("busy", "The report service is busy. Try again later.");
            default:
                return ("answerUnknown", "Delivery unknown. Open the report later to check.");
        }
    }

    private void Hook(PlayerGeneral player)
    {
        // The previous player is unhooked first, so hooking the same player again still leaves one
        // subscription per event.
        if (_player != null)
        {
            _player.BugReportResult -= Receive;
            _player.BugReportList -= OnList;
            _player.BugReportOpened -= OnOpened;
        }
        _player = player;
        if (_player != null)
        {
            _player.BugReportResult += Receive;
            _player.BugReportList += OnList;
            _player.BugReportOpened += OnOpened;
        }
    }

    private void TickPages(PlayerGeneral player)
    {
        // A new player reference schedules a list check after LoginCheckDelaySeconds. A null
        // player cancels the check, since 0.0 means none is pending.
        if (!ReferenceEquals(player, _loginChecked))
        {
            _loginChecked = player;
            _loginCheckAt = player != null
                ? Time.realtimeSinceStartupAsDouble + LoginCheckDelaySeconds
                : 0.0;
        }

        // Returns early when no check or request is pending.
        if (_loginCheckAt == 0.0 && !_listLoading && !_oneLoading && !_answerSending) return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (_loginCheckAt != 0.0 && now >= _loginCheckAt)
        {
            _loginCheckAt = 0.0;
            // The login check runs only while the panel is neither shown nor opening. _loginAsk
            // lets OnList announce news.
            if (CodeSwitches.BugReportStatusOn && !_shown && !_opening && player != null)
            {
                Hook(player);
                _loginAsk = true;
                RequestList(1, false);
            }
        }
        // A list timeout clears the login flag too, and it shows as failed only when the list is
        // wanted.
        if (_listLoading && now > _listDeadline)
        {
            _listLoading = false;
            _loginAsk = false;
            _listFailed = _listWanted;
            if (_shown) Refresh();
        }
        if (_oneLoading && now > _oneDeadline)
        {
            _oneLoading = false;
            _oneFailed = true;
            if (_shown) Refresh();
        }
        // An answer timeout is handled through ReceiveAnswer with a null code, which gives the
        // unknown-delivery status.
        if (_answerSending && now > _answerDeadline) ReceiveAnswer(_answerRequestId, null);
    }

    internal static void PlacementDocumentsChanged()
    {
        // Marks the whole document set dirty, records the frame, and bumps the version.
        s_documentsDirty = true;
        s_documentsDirtyFrame = Time.frameCount;
        s_placementVersion++;
    }

    internal static void PlacementTreeChanged(VisualElement element)
    {
        // The version always changes, but an element without a panel marks nothing dirty.
        s_placementVersion++;
        if (element == null || element.panel == null) return;
        bool owned = false;
        foreach (PlacementDocument document in s_placementDocuments)
        {
            VisualElement root = document.Root;
            // A document is dirty when its root is the element, contains it, or lies inside it. If
            // no document matches, the whole set is marked dirty.
            if (root != null && (root == element || root.Contains(element) || element.Contains(root)))
                document.Dirty = owned = true;
        }
        if (!owned) s_documentsDirty = true;
    }

    internal static void PlacementPresentationChanged()
    {
        // Presentation changes only bump the version and mark nothing dirty.
        s_placementVersion++;
    }
}
