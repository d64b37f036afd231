/*
 * Manages the bug report panel's draft from capture to delivery result. A capture coroutine takes
 * a screenshot, and OpenRoutine hides the UI for two frames and checks that the account still
 * matches. Open then either keeps the current draft or loads the new evidence into the panel
 * fields. Drafts for other targets are parked in _parkedDrafts and restored by SwitchDraft. Send
 * submits through the owned local player, and Receive matches the answer by request id against the
 * open draft or a parked one. OwnerKey and TrackOwner keep every draft tied to one account key, so
 * drafts and evidence never cross accounts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Mirror;

public sealed partial class BugReportPanelController : MonoBehaviour
{
    /// <summary>
    /// Parks the open draft under its target and type key only when KeepDraft allows it and the
    /// draft is either untargeted or still waiting on a request. Otherwise its screenshot is
    /// disposed. The panel is then reset and the draft parked for the new target, if any, is
    /// restored.
    /// </summary>
    void SwitchDraft(string target, bool feedback = false)
    {
        if (KeepDraft() && (_target == null || _requestId != null))
            _parkedDrafts.Add(DraftKey(_target, _type), new Draft
            {
                Evidence = new Evidence
                {
                    Screenshot = _screenshot, Device = _device, Owner = _owner, Log = _log,
                    LogTruncated = _logTruncated, Context = _context, Utc = _capturedUtc,
                    Previous = _previous, PreviousUtc = _previousUtc
                },
                Title = _title.value, Text = _text.value, Category = _category, Target = _target, Type = _type,
                Screens = SourceScreens, Action = SourceAction, RequestId = _requestId, Attach = _attach,
                IncludeLog = _includeLog, IncludePrevious = _includePrevious, Sending = _sending,
                Unresolved = _unresolved, Deadline = _deadline, Resend = _resend, RetryFailed = _retryFailed,
                Status = (_statusKey, _statusFallback, _statusArgs)
            });
        else
            _screenshot?.Dispose();
        // The screenshot now belongs to the parked draft or has been disposed, so the field is
        // cleared to avoid a second dispose or a later read.
        _screenshot = null;
        _hasDraft = _sending = _sent = _unresolved = _resultWhileClosed = false;
        _target = _requestId = null;
        _type = "bug";
        _resend = _retryFailed = false;
        // A null target looks up the feedback key when feedback is set and the generic key
        // otherwise; the parked entry is removed as it is restored.
        if (_parkedDrafts.Remove(target ?? (feedback ? FeedbackDraftKey : ""), out var parked))
            RestoreDraft(parked);
    }

    /// <summary>
    /// Restores every field saved by SwitchDraft and marks the panel as holding a draft.
    /// </summary>
    void RestoreDraft(Draft draft)
    {
        ReadEvidence(draft.Evidence);
        // CaptureUtc mirrors the restored capture time, which ReadEvidence has just written.
        CaptureUtc = _capturedUtc;
        SourceScreens = draft.Screens;
        SourceAction = draft.Action;
        // SetValueWithoutNotify writes the fields without raising their change events.
        _title.SetValueWithoutNotify(draft.Title);
        _text.SetValueWithoutNotify(draft.Text);
        _category = draft.Category;
        _target = draft.Target;
        // A draft stored without a type comes back as a bug report.
        _type = draft.Type ?? "bug";
        _attach = draft.Attach;
        _includeLog = draft.IncludeLog;
        _includePrevious = draft.IncludePrevious;
        _requestId = draft.RequestId;
        _sending = draft.Sending;
        _unresolved = draft.Unresolved;
        _resend = draft.Resend;
        _deadline = draft.Deadline;
        _retryFailed = draft.RetryFailed;
        (_statusKey, _statusFallback, _statusArgs) = draft.Status;
        _hasDraft = true;
    }

    /// <summary>
    /// When the panel renders to a texture, that texture is read directly and one frame is enough.
    /// A screen capture instead waits for the end of the frame so the frame is fully drawn.
    /// </summary>
    IEnumerator CaptureThenOpen(Evidence evidence, string target)
    {
        if (_document.panelSettings.targetTexture != null)
            yield return null;
        else
            yield return new WaitForEndOfFrame();
        // A failed capture only logs a warning; the form still opens with no screenshot.
        try { evidence.Screenshot = CaptureSource(); }
        catch (Exception) { Debug.LogWarning($"[WARNING][{nameof(BugReportPanelController)}][{nameof(RequestOpen)}] Screenshot unavailable."); }
        yield return OpenRoutine(evidence, target);
    }

    /// <summary>
    /// Opens the form only if the account key at open time matches the one on the evidence.
    /// Evidence without an owner is claimed by the current account.
    /// </summary>
    IEnumerator OpenRoutine(Evidence evidence, string target)
    {
        ShowEntry(false);
        SetRootShown(false);
        // Give the hidden state two frames to apply before continuing.
        yield return null;
        yield return null;
        // The opening flag is cleared before the owner check, so neither the abort path nor the
        // open path leaves it set.
        _opening = false;
        var current = CurrentPlayer();
        var owner = OwnerKey(current);
        if (evidence.Owner == null)
            evidence.Owner = owner;
        else if (owner != evidence.Owner)
        {
            // The account changed since the capture; drop the evidence so it
            // does not carry over to another account.
            evidence.Screenshot?.Dispose();
            // Clearing the source details means the next capture starts from fresh context.
            CaptureUtc = SourceScreens = SourceAction = null;
            _sourceInputSaved = false;
            ShowEntry(true);
            yield break;
        }
        Open(current, evidence, target);
    }

    /// <summary>
    /// Recapture's counterpart to OpenRoutine. It hides the UI for two frames and, for a player
    /// report, aborts if the account changed since the recapture began.
    /// </summary>
    IEnumerator RecaptureRoutine(string target, string owner)
    {
        ShowEntry(false);
        SetRootShown(false);
        yield return null;
        yield return null;
        _opening = false;
        // Untargeted recaptures skip the owner check here; Open compares owners again later.
        if (target != null && owner != OwnerKey(CurrentPlayer()))
        {
            _sourceInputSaved = false;
            ShowEntry(true);
            yield break;
        }
        // Starts a fresh capture for the same target, which leads back into CaptureThenOpen and
        // OpenRoutine.
        RequestOpenFor("New report", target, false);
    }

    /// <summary>
    /// Without a panel render texture, capture is left to BugReportScreenshot.Capture. Otherwise
    /// the texture is copied into a temporary RGB24 image and encoded.
    /// </summary>
    BugReportScreenshot CaptureSource()
    {
        var target = _document.panelSettings.targetTexture;
        if (target == null) return BugReportScreenshot.Capture();
        var old = RenderTexture.active;
        var image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
        try
        {
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            image.Apply();
            return BugReportScreenshot.Encode(image);
        }
        finally
        {
            // The finally block restores the previous active render texture and destroys the
            // temporary image, even when ReadPixels or Encode throws.
            RenderTexture.active = old;
            Destroy(image);
        }
    }

    static bool HasAuthenticatedAccount() => CurrentPlayer() != null;

    /// <summary>
    /// Returns null unless the client is connected and authenticated and the local player object
    /// carries both PlayerGeneral and NetworkIdentity. That identity must also be owned by this
    /// client.
    /// </summary>
    static PlayerGeneral CurrentPlayer()
    {
        var connection = NetworkClient.connection;
        if (!NetworkClient.isConnected || connection == null || !connection.isAuthenticated) return null;
        var helper = ObjectHelper.Current;
        var localPlayer = helper != null ? helper.LocalPlayerObject : null;
        if (localPlayer == null || !localPlayer.TryGetComponent(out PlayerGeneral player)
            || !localPlayer.TryGetComponent(out NetworkIdentity identity)) return null;
        if (!identity.isOwned) return null;
        return player;
    }

    /// <summary>
    /// A result is pending while a send is in flight, while the outcome is uncertain, or while a
    /// request id is still held for a retry.
    /// </summary>
    bool AwaitsResult => _sending || _unresolved || _requestId != null;

    /// <summary>
    /// A new report can start only from an existing draft that is not sending. It must also be
    /// either not awaiting a result or past a failed retry.
    /// </summary>
    bool CanStartNewReport() => _hasDraft && !_sending && (!AwaitsResult || _retryFailed);

    void NewReport()
    {
        if (!CanStartNewReport()) return;
        // The first press only arms a confirmation and refreshes the localized text; a second
        // press recaptures.
        if (!_confirmNew) { _confirmNew = true; _localization.Refresh(); return; }
        Recapture();
    }

    /// <summary>
    /// Closes the panel, clears the draft text and result state, and then starts RecaptureRoutine
    /// with the current target and owner.
    /// </summary>
    void Recapture(bool keepTarget = true)
    {
        Close();
        _hasDraft = _resultWhileClosed = _confirmNew = false;
        _requestId = null;
        _unresolved = _resend = _retryFailed = false;
        _title.SetValueWithoutNotify("");
        _text.SetValueWithoutNotify("");
        // The player target is dropped only when not asked to keep it.
        if (!keepTarget && _target != null) SwitchDraft(null);
        // The source input is remembered before the routine starts.
        RememberSourceInput();
        // The opening flag is set here; the routine clears it after its two hidden frames.
        _opening = true;
        StartCoroutine(RecaptureRoutine(_target, _owner));
    }

    /// <summary>
    /// Lists the UI panels currently visible, to describe the screens shown when the report was
    /// made. Names are cut to 64 characters, and the HashSet drops duplicates.
    /// </summary>
    static string VisibleScreens()
    {
        var names = new HashSet<string>();
        // Only direct children of a document root or of a TemplateContainer
        // count as screens; the listing is capped at 16 names.
        foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            // Documents for which Owns returns true are skipped, along with inactive documents and
            // documents without a root.
            if (Owns(document) || !document.isActiveAndEnabled || document.rootVisualElement == null) continue;
            foreach (var element in document.rootVisualElement.Query().ToList())
            {
                if (element.parent != document.rootVisualElement && !(element.parent is TemplateContainer)) continue;
                if (Visible(element) && !string.IsNullOrEmpty(element.name)) names.Add(BugReportRequest.Cut(element.name, 64));
            }
        }
        foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            if (!canvas.isActiveAndEnabled) continue;
            // A CanvasGroup alpha of 0 makes the panel invisible; one faded
            // anywhere on the path counts, so no compound alpha is needed.
            if (canvas.GetComponentsInParent<CanvasGroup>().All(group => group.alpha > 0))
                names.Add(BugReportRequest.Cut(canvas.name, 64));
        }
        return string.Join(", ", names.Take(16));
    }

    // Visibility can be set on any ancestor, so walk the chain up to the root.
    static bool Visible(VisualElement element)
    {
        for (var current = element; current != null; current = current.parent)
            if (current.resolvedStyle.display == DisplayStyle.None
                || current.resolvedStyle.visibility == Visibility.Hidden || current.resolvedStyle.opacity <= 0)
                return false;
        // Even with no hidden ancestor, an element with zero width or height does not count as
        // shown.
        return element.worldBound.width > 0 && element.worldBound.height > 0;
    }

    public void Open(PlayerGeneral player, BugReportScreenshot screenshot)
    {
        // The public entry point always opens as a bug report, not feedback.
        _feedbackWanted = false;
        Open(player, Snapshot(player, screenshot), null);
    }

    /// <summary>
    /// Either keeps the existing draft or replaces it with the new evidence. In both cases it shows
    /// the panel, registers the window once and enters the form pages.
    /// </summary>
    void Open(PlayerGeneral player, Evidence evidence, string target)
    {
        // Escape is handled only while this is the active instance and the panel is shown.
        MenuEscape.Register(this, EscapeLayer.Overlay, () => Instance == this && _shown, HandleEscape, () => MenuEscape.SortingOrderOf(_document));
        Hook(player);
        // For the active instance, any draft is kept. Otherwise a draft is kept if a result
        // arrived while closed, or if it is unsent and has a request id, title or text. In every
        // case the evidence owner must match the draft owner, unless the draft has no owner yet.
        var keepDraft = (Instance == this ? _hasDraft : _resultWhileClosed
            || !_sent && (_requestId != null || !string.IsNullOrEmpty(_title.value)
                || !string.IsNullOrEmpty(_text.value)))
            && (_owner == null || evidence.Owner == _owner);
        if (keepDraft)
        {
            // When the draft is kept, the newly captured screenshot is discarded, unless it is the
            // very object the draft already holds.
            if (!ReferenceEquals(_screenshot, evidence.Screenshot)) evidence.Screenshot?.Dispose();
            if (_owner == null) _owner = evidence.Owner;
        }
        else
        {
            // Before fresh evidence is loaded, the old screenshot is disposed, unless the evidence
            // reuses it.
            if (!ReferenceEquals(_screenshot, evidence.Screenshot)) _screenshot?.Dispose();
            ReadEvidence(evidence);
            _attach = _attachChoice;
            _sending = _sent = _unresolved = false;
            _requestId = null;
            _resend = _retryFailed = false;
            _target = target;
            // A targeted report is always a player bug report titled from the localized template.
            // For example, target "abc" gives "Player report: abc" with the default text. Feedback
            // is chosen only when untargeted.
            _category = target != null ? "player" : "bug";
            _type = target == null && _feedbackWanted ? "feedback" : "bug";
            _title.SetValueWithoutNotify(
                target == null ? "" : string.Format(Local("playerTitle", "Player report: {0}"), target));
            _text.SetValueWithoutNotify("");
            _includeLog = true;
            _includePrevious = false;
        }
        _hasDraft = true;
        RefreshPreview();
        SetRootShown(true);
        _shown = true;
        _resultWhileClosed = false;
        // The UI window is registered at most once while _registered stays set.
        if (!_registered && EventSystemManager.Instance != null)
        {
            EventSystemManager.Instance.RegisterUIWindow();
            _registered = true;
        }
        RefreshViewport();
        // A fresh draft starts with the empty-text hint. A kept draft re-evaluates its send hint,
        // since the player may have changed.
        if (!keepDraft)
            Status("empty", "Tell us what happened.");
        else
            RefreshSendHint();
        // The modal state starts only for the active instance and only once.
        if (Instance == this && !_modal) BeginModal();
        OpenPages(keepDraft);
    }

    /// <summary>
    /// Copies all evidence fields into the panel; from here on the panel holds and disposes the
    /// screenshot.
    /// </summary>
    void ReadEvidence(Evidence evidence)
    {
        _screenshot = evidence.Screenshot;
        _device = evidence.Device;
        _owner = evidence.Owner;
        _log = evidence.Log;
        _logTruncated = evidence.LogTruncated;
        _context = evidence.Context;
        _capturedUtc = evidence.Utc;
        _previous = evidence.Previous;
        _previousUtc = evidence.PreviousUtc;
    }

    void RefreshPreview()
    {
        _root.Q("bug-report-preview").style.backgroundImage =
            _screenshot != null ? new StyleBackground(_screenshot.Preview) : new StyleBackground(StyleKeyword.None);
    }

    /// <summary>
    /// Builds device details with each string cut to a fixed length. The server is the last server
    /// marked current across the worlds of the first remote data entry, and stays blank when none
    /// is.
    /// </summary>
    internal static BugReportDevice CollectDevice()
    {
        var helper = ObjectHelper.Current;
        var server = "";
        if (helper != null && helper.RemoteData_list != null && helper.RemoteData_list.Count > 0
            && helper.RemoteData_list[0].all_worlds != null)
            foreach (var world in helper.RemoteData_list[0].all_worlds)
                if (world.servers != null)
                    foreach (var candidate in world.servers)
                        if (helper.IsCurrentServer(candidate)) server = candidate.name;
        var device = new BugReportDevice { model = BugReportRequest.Cut(SystemInfo.deviceModel, 64), os = BugReportRequest.Cut(SystemInfo.operatingSystem, 64) };
        // The screen size is written as width x height, for example 1920x1080.
        device.screen = Screen.width + "x" + Screen.height;
        device.client_version = BugReportRequest.Cut(Application.version, 32);
        device.client_build = BugReportRequest.Cut(BuildInfo.Identity, 48);
        device.server = BugReportRequest.Cut(server, 32);
        device.perf = BugReportRequest.Cut(PerfLine(), 160);
        return device;
    }

    // Recent frame rate, server latency, quality tier and battery state.
    static string PerfLine()
    {
        // Round-trip samples are -1 for both average and p95 when there are none. Otherwise the
        // average is the integer mean; for samples 40, 50 and 61 it is 151/3 = 50.
        var rtt = ConnectionQualityMonitor.Instance?.Flow.ReportSamples(DateTime.UtcNow);
        var rttAverage = -1;
        var rttP95 = -1;
        if (rtt != null && rtt.Count > 0)
        {
            var total = 0L;
            foreach (var value in rtt) total += value;
            rttAverage = (int)(total / rtt.Count);
            rttP95 = ConnectionQuality.Measure(rtt).P95Ms;
        }
        // A quality index outside the names table is reported as its number.
        var qualityLevel = QualitySettings.GetQualityLevel();
        var tier = qualityLevel >= 0 && qualityLevel < QualitySettings.names.Length
            ? QualitySettings.names[qualityLevel] : qualityLevel.ToString();
        // A negative battery level means no reading, so only the status is used. A level of 0.756
        // gives "76% " followed by the status.
        var battery = SystemInfo.batteryLevel < 0
            ? SystemInfo.batteryStatus.ToString()
            : Mathf.RoundToInt(SystemInfo.batteryLevel * 100) + "% " + SystemInfo.batteryStatus;
        return FrameRateReport.Line(FrameRateReport.Recent(), rttAverage, rttP95, tier, battery);
    }

    /// <summary>
    /// Gathers key-value context for the report. Any lookup that may throw is guarded so context is
    /// still produced.
    /// </summary>
    string CollectContext(PlayerGeneral player)
    {
        // Prefers the camera tracked by the object helper and falls back to the main camera; any
        // exception yields null.
        Camera TrackedCamera()
        {
            try { return ObjectHelper.Current != null ? ObjectHelper.Current.GetTrackedMainCamera() : Camera.main; }
            catch (Exception) { return null; }
        }

        var position = "unavailable";
        // The position is rounded to whole units; on failure it stays "unavailable".
        try { if (player != null) position = player.transform.position.ToString("F0"); }
        catch (Exception) { }
        return BugReportLog.Context(
            ("platform", Application.platform.ToString()),
            ("ui_scale", UiScale.PanelScale(Screen.width).ToString("0.###")),
            ("scene", SceneManager.GetActiveScene().name),
            ("action", SourceAction),
            ("screens", SourceScreens),
            ("connection", NetworkClient.isConnected ? "connected" : "disconnected"),
            ("player", player != null ? "ready" : "unavailable"),
            ("position", position),
            ("gfx", SystemInfo.graphicsDeviceType + " | " + SystemInfo.graphicsDeviceName),
            ("world_camera", WorldCameraState(TrackedCamera(), Camera.allCamerasCount)),
            ("world_draw", WorldDrawProbe.State(TrackedCamera())));
    }

    /// <summary>
    /// Describes a camera in one line, for example "on 1280x720 size=5.4 output=screen cameras=2".
    /// Sizes are truncated to integers, and the invariant culture keeps the decimal point a dot.
    /// </summary>
    internal static string WorldCameraState(Camera camera, int cameraCount)
    {
        if (camera == null) return "none cameras=" + cameraCount;
        var rect = camera.pixelRect;
        return (camera.isActiveAndEnabled ? "on" : "off")
            + " " + (int)rect.width + "x" + (int)rect.height
            + " size=" + camera.orthographicSize.ToString("0.##", CultureInfo.InvariantCulture)
            + " output=" + (camera.targetTexture != null ? "texture" : "screen")
            + " cameras=" + cameraCount;
    }

    /// <summary>
    /// Only an editable form updates its hint. Text validity is checked before player presence, so
    /// an empty text always shows the empty hint.
    /// </summary>
    void Edited()
    {
        if (!_sending && !_sent && !_unresolved)
        {
            if (!ValidText())
                Status("empty", "Tell us what happened.");
            else if (_player == null)
                Status("offline", "Enter the game to send. Your draft is kept.");
            else
                Status("ready", "Check your report, then select Send.");
        }
        Refresh();
    }

    // The ready and offline hints depend on the player being present, so
    // re-evaluate them; other statuses only need a refresh.
    void RefreshSendHint()
    {
        if (_statusKey == "ready" || _statusKey == "offline")
            Edited();
        else
            Refresh();
    }

    /// <summary>
    /// Applies the draft state to every control. Most controls disable while sending, after
    /// success, or while the outcome is uncertain.
    /// </summary>
    void Refresh()
    {
        _localization.Refresh();
        _root.Q("bug-report-success").style.display = _sent ? DisplayStyle.Flex : DisplayStyle.None;
        if (_newReport != null)
            Show(_newReport, _page == Page.Form && !Feedback && (_reopened || _retryFailed) && CanStartNewReport());
        var editable = !_sending && !_sent && !_unresolved;
        _root.Q("bug-report-form").SetEnabled(editable);
        // Attaching needs a captured screenshot; the log toggles likewise need their logs.
        _root.Q<Button>("bug-report-attach").SetEnabled(editable && _screenshot != null);
        _root.Q<Button>("bug-report-attach").EnableInClassList("selected", _attach);
        _root.Q<Button>("bug-report-attach").EnableInClassList("bug-report-on", _attach && _screenshot != null);
        _includeLogToggle.EnableInClassList("bug-report-on", _includeLog && _log != null);
        _includePreviousToggle.EnableInClassList("bug-report-on", _includePrevious && _previous != null);
        _includeLogToggle.SetValueWithoutNotify(_includeLog && _log != null);
        _includeLogToggle.SetEnabled(editable && _log != null);
        _includePreviousToggle.style.display = _previous != null ? DisplayStyle.Flex : DisplayStyle.None;
        _includePreviousToggle.SetValueWithoutNotify(_includePrevious && _previous != null);
        _includePreviousToggle.SetEnabled(editable && _previous != null);
        // The counter uses the same 2000-character limit as ValidText.
        _root.Q<Label>("bug-report-count").text = _text.value.Length + " / 2000";
        foreach (var button in _root.Q("bug-report-categories").Query<Button>().ToList())
        {
            var selected = button.name == "report-category-" + _category;
            button.EnableInClassList("selected", selected);
            button.EnableInClassList("ll-tab-selected", selected);
            // For a player report every category except the selected one is disabled.
            button.SetEnabled(_target == null || selected);
            // A player report shows only the player category; other reports
            // hide the player and other categories.
            var playerOnly = button.name == "report-category-player";
            Show(button, _target != null ? playerOnly : !playerOnly && button.name != "report-category-other");
        }
        var send = _root.Q<Button>("bug-report-send");
        send.text = SendLabel();
        // Copy stays available while an answer is still pending.
        var copying = _unresolved && !RetryReady();
        // The send button is enabled in copy mode. It is also enabled when the form is editable or
        // unresolved and an owned player is present with valid text.
        send.SetEnabled(copying || ((editable || _unresolved)
            && _player != null && OwnedBy(_player) && ValidText()));
        if (_contactSupport != null)
            Show(_contactSupport, _unresolved && SupportContact.MailOn() && _page == Page.Form);
        RefreshPages();
    }

    void LabelToggles()
    {
        // Before the toggles are built there is nothing to label.
        if (_includeLogToggle == null) return;
        _includeLogToggle.label = _log == null ? Local("noLog", "No recent game logs") : Local("gameLogs", "Game logs");
        _includePreviousToggle.label = string.Format(Local("includePrevious", "Include previous session logs ({0} UTC)"), _previousUtc);
    }

    /// <summary>
    /// Returns the account key for a player; a null player gives the key for no nickname.
    /// </summary>
    static string OwnerKey(PlayerGeneral player)
    {
        // The account component is cached per player object.
        if (!ReferenceEquals(player, _keyPlayer) || (_keyAccount == null && player != null))
        {
            _keyPlayer = player;
            _keyAccount = player != null ? player.GetComponent<PlayerAccountInfo>() : null;
        }
        var account = player != null ? _keyAccount : null;
        // Binding the nickname updates BugReportLog, whose Account value is the key returned.
        BugReportLog.Bind(account != null ? account.PlayerNickname : null);
        return BugReportLog.Account;
    }

    /// <summary>
    /// A draft without an owner counts as owned by anyone.
    /// </summary>
    bool OwnedBy(PlayerGeneral player) => _owner == null || OwnerKey(player) == _owner;

    // A new person on this device must never see what the previous one wrote.
    void TrackOwner(PlayerGeneral player)
    {
        // Nothing is done when there is no draft, no parked draft and no pages owner to protect.
        if (!_hasDraft && _parkedDrafts.Count == 0 && _pagesOwner == null) return;
        var key = OwnerKey(player);
        // An unknown account key leaves everything as it is.
        if (key == null) return;
        // Pages opened by another account are closed and reset.
        if (_pagesOwner != null && key != _pagesOwner)
        {
            if (_shown) CloseReport(true);
            ResetPages();
        }
        if (key == _owner || (!_hasDraft && _parkedDrafts.Count == 0)) return;
        // An unowned draft and all parked drafts are claimed by the first known account.
        if (_owner == null)
        {
            _owner = key;
            foreach (var draft in _parkedDrafts.Values)
                draft.Evidence.Owner = key;
        }
        else
        {
            // A different account wipes the open draft, every parked draft, all evidence and the
            // pages, and restores the default choices.
            if (_shown) CloseReport(true);
            ResetPages();
            DisposeParkedDrafts();
            _screenshot?.Dispose();
            _screenshot = null;
            _hasDraft = false;
            _owner = null;
            _log = _context = _capturedUtc = _previous = _previousUtc = null;
            _logTruncated = false;
            _includeLog = true;
            _includePrevious = false;
            _attachChoice = true;
            _attach = true;
            _category = "bug";
            _target = null;
            _sending = _sent = _unresolved = _resultWhileClosed = false;
            _requestId = null;
            _resend = _retryFailed = false;
            _title.SetValueWithoutNotify("");
            _text.SetValueWithoutNotify("");
            RefreshPreview();
            CaptureUtc = SourceScreens = SourceAction = null;
        }
    }

    /// <summary>
    /// Valid text has some non-whitespace content and at most 2000 characters.
    /// </summary>
    bool ValidText()
        => !string.IsNullOrWhiteSpace(_text.value) && _text.value.Length <= 2000;

    // Generic reports derive the title from the text.
    string ReportTitle()
        => _target != null ? _title.value.Trim() : BugReportStatusRules.TitleFromText(_text.value);

    /// <summary>
    /// A retry is ready when the outcome is uncertain, no retry has failed yet, and the realtime
    /// deadline has passed.
    /// </summary>
    bool RetryReady()
        => _unresolved && !_retryFailed && Time.realtimeSinceStartupAsDouble >= _deadline;

    string SendLabel()
    {
        if (!_unresolved) return Local("send", "Send");
        return RetryReady() ? Local("sendAgain", "Send again") : Local("copy", "Copy report");
    }

    /// <summary>
    /// Sends the draft, retries an uncertain one, or copies it while a retry is not yet allowed.
    /// </summary>
    void Send()
    {
        // TrackOwner runs first, so a new account's data is wiped before any send or copy.
        TrackOwner(_player);
        if (!_hasDraft || !OwnedBy(_player)) return;
        var retry = RetryReady();
        if (_unresolved && !retry)
        {
            // The clipboard gets the title, the text and the request id, separated by blank lines.
            GUIUtility.systemCopyBuffer = ReportTitle() + "\n\n" + _text.value + "\n\n" + _requestId;
            if (_retryFailed)
                Status("retryFailedCopied", "Report copied. You can start a new report.");
            else
                Status("copied", "Report copied. Wait a few minutes then send again.");
            return;
        }
        if (_sending || _sent || _player == null || !OwnedBy(_player) || !ValidText())
            return;
        // A fresh send gets a new id; a retry reuses the id from the uncertain attempt.
        if (!retry)
            _requestId = Guid.NewGuid().ToString("N");
        _resend = retry;
        _createdIssue = 0;
        _unresolved = false;
        _sending = true;
        // The answer timeout is measured in realtime from this send.
        _deadline = Time.realtimeSinceStartupAsDouble + AnswerTimeoutSeconds;
        Status("sending", "Sending report…");
        Refresh();
        // Feedback never carries a screenshot, even when attach is on.
        _player.SubmitBugReport(_requestId, BuildRequest(), _attach && !Feedback ? _screenshot?.Png : null);
    }

    /// <summary>
    /// Maps the draft to the request type: feedback stays feedback, and an untargeted idea becomes
    /// an idea in the other category. Anything else, including a targeted idea, is sent as a bug
    /// with the draft's category.
    /// </summary>
    BugReportRequest BuildRequest()
    {
        var feedback = Feedback;
        // Generic ideas have no category page; send them as an Other idea.
        var idea = feedback || (_type == "idea" && _target == null);
        var request = new BugReportRequest
        {
            type = feedback ? "feedback" : idea ? "idea" : "bug",
            category = idea ? "other" : _category,
            title = ReportTitle(),
            text = _text.value.Trim(),
            device = _device
        };
        bool logLimited;
        // Ideas and feedback carry no logs.
        request.log = BugReportLog.Combine(_includeLog && !idea ? _log : null, _includePrevious && !idea ? _previous : null,
            _previousUtc, out logLimited);
        // The log counts as truncated if the captured log was already truncated and included, or
        // if combining hit a limit.
        request.log_truncated = (_includeLog && !idea && _logTruncated) || logLimited;
        request.context = _context;
        request.captured_utc = BugReportRequest.Cut(_capturedUtc, 40);
        request.target_name = _category == "player" ? _target : null;
        // FitWire runs last, after every field is filled.
        BugReportLog.FitWire(request);
        return request;
    }

    /// <summary>
    /// Handles a delivery answer. Answers handled by ReceiveAnswer, or carrying an empty id, stop
    /// early. Otherwise the answer updates the open draft when the ids match, or the parked draft
    /// with that id.
    /// </summary>
    public void Receive(string requestId, string code, int issue)
    {
        if (string.IsNullOrEmpty(requestId)) return;
        if (ReceiveAnswer(requestId, code)) return;
        TrackOwner(CurrentPlayer());
        var outcome = DeliveryStatus(code, issue);
        // Both created and dryRun count as success.
        var success = outcome.Key == "created" || outcome.Key == "dryRun";
        if (requestId == _requestId)
        {
            var uncertain = Uncertain(outcome.Key, _resend);
            _sending = false;
            _unresolved = uncertain;
            _resultWhileClosed = !_shown;
            // An uncertain outcome keeps the request id and sets a new retry deadline.
            if (uncertain) _deadline = Time.realtimeSinceStartupAsDouble + RetryWaitSeconds;
            _sent = success;
            _createdIssue = outcome.Key == "created" ? issue : 0;
            if (_type == "idea" && _target == null)
            {
                // Idea quota: a success uses one idea, floored at zero, and ideaLimit sets the
                // count to zero.
                if (success || outcome.Key == "ideaLimit")
                    _ideasLeft = success ? Math.Max(0, _ideasLeft - 1) : 0;
            }
            if (!uncertain) _requestId = null;
            // A failed retry stays failed while uncertain; it is set when a resend ends in
            // github_failed.
            _retryFailed = uncertain && (_retryFailed || (_resend && code == "github_failed"));
            if (_retryFailed) outcome = RetryFailedStatus();
            Status(outcome.Key, outcome.Text, outcome.Args);
            Refresh();
            NotifyIfClosed();
            return;
        }
        foreach (var draft in _parkedDrafts.Values)
            if (requestId == draft.RequestId)
            {
                var uncertain = Uncertain(outcome.Key, draft.Resend);
                // A parked draft is dropped after success, or after a definite failure if it has a
                // target. Otherwise it keeps its state and takes the new status.
                if (success || (!uncertain && draft.Target != null))
                {
                    draft.Evidence.Screenshot?.Dispose();
                    _parkedDrafts.Remove(DraftKey(draft.Target, draft.Type));
                }
                else
                {
                    draft.RetryFailed = uncertain && (draft.RetryFailed || (draft.Resend && code == "github_failed"));
                    ResolveParked(draft, outcome);
                    outcome = draft.Status;
                }
                Notify(outcome.Key, outcome.Text, outcome.Args);
                return;
            }
    }

    /// <summary>
    /// A timeout is always uncertain. A busy answer is uncertain only for a resend, so busy on a
    /// first send is a definite result.
    /// </summary>
    static bool Uncertain(string key, bool resend) => key == "timeout" || (resend && key == "busy");
}
